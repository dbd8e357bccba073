// Stand-in for the Windows Phone 7 runtime (Silverlight for Windows Phone): the application,
// its theme resources and screen, and LoadComponent, which builds a component from its XAML.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using System.Windows.Controls;

namespace System.Windows
{
    /// <summary>
    /// The running application.
    /// </summary>
    public class Application
    {
        private static readonly XNamespace Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";

        /// <summary>
        /// Makes this the running application, with the dark theme's background.
        /// </summary>
        public Application()
        {
            _current = this;
            _resources["PhoneBackgroundColor"] = "#FF000000";
        }

        public static Application Current
        {
            get { return _current; }
        }
        private static Application _current;

        /// <summary>
        /// The theme's resources, PhoneBackgroundColor among them.
        /// </summary>
        public ResourceDictionary Resources
        {
            get { return _resources; }
        }
        private ResourceDictionary _resources = new ResourceDictionary();

        public SilverlightHost Host
        {
            get { return _host; }
        }
        private SilverlightHost _host = new SilverlightHost();

        /// <summary>
        /// The page shown; setting it raises Loaded on it and on all that it holds.
        /// </summary>
        public FrameworkElement RootVisual
        {
            get { return _rootVisual; }
            set
            {
                _rootVisual = value;
                _rootVisual.RaiseLoaded(null);
            }
        }
        private FrameworkElement _rootVisual;

        /// <summary>
        /// Builds the component from the XAML embedded as "/Assembly;component/Name.xaml": creates its elements,
        /// names them for FindName, and hooks each event attribute to the component's method of that name.
        /// </summary>
        public static void LoadComponent(object component, Uri resourceLocator)
        {
            string[] parts = resourceLocator.OriginalString.TrimStart('/').Split(new[] { ";component/" }, StringSplitOptions.None);
            XElement root;
            using (Stream stream = Assembly.Load(parts[0]).GetManifestResourceStream(parts[1]))
            {
                root = XElement.Load(stream);
            }
            Build((FrameworkElement)component, root, (FrameworkElement)component);
        }

        private static void Build(FrameworkElement component, XElement xaml, FrameworkElement element)
        {
            foreach (XAttribute attribute in xaml.Attributes())
            {
                EventInfo handled = element.GetType().GetEvent(attribute.Name.LocalName);
                if (attribute.Name == Xaml + "Name")
                {
                    component._names[attribute.Value] = element;
                }
                else if (handled != null)
                {
                    handled.AddEventHandler(element, Delegate.CreateDelegate(handled.EventHandlerType, component, attribute.Value));
                }
            }
            foreach (XElement child in xaml.Elements())
            {
                FrameworkElement item = (FrameworkElement)Activator.CreateInstance(ElementType(child.Name));
                Build(component, child, item);
                if (element is Grid)
                {
                    ((Grid)element).Children.Add(item);
                }
                else
                {
                    ((UserControl)element).Content = item;
                }
            }
        }

        /// <summary>
        /// The type of a XAML element: "clr-namespace:N;assembly=A" names its own, the rest are this runtime's.
        /// </summary>
        private static Type ElementType(XName name)
        {
            if (name.NamespaceName.StartsWith("clr-namespace:"))
            {
                string[] parts = name.NamespaceName.Substring("clr-namespace:".Length).Split(new[] { ";assembly=" }, StringSplitOptions.None);
                return Type.GetType(parts[0] + "." + name.LocalName + ", " + parts[1], true);
            }
            return typeof(Application).Assembly.GetTypes().Single(type => type.Name == name.LocalName && typeof(FrameworkElement).IsAssignableFrom(type));
        }
    }
}
