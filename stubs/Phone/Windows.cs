// Stand-in for the Windows Phone 7 runtime (Silverlight for Windows Phone): the plainest
// System.Windows elements that the control's code calls. No layout and no drawing happen.
using System;
using System.Collections.Generic;

namespace System.Windows
{
    /// <summary>
    /// Whether an element is shown.
    /// </summary>
    public enum Visibility
    {
        Visible,
        Collapsed
    }

    /// <summary>
    /// Names a property of an element, for an animation to set.
    /// </summary>
    public class DependencyProperty
    {
        internal readonly string Name;

        internal DependencyProperty(string name)
        {
            Name = name;
        }
    }

    /// <summary>
    /// The path of the property that an animation sets.
    /// </summary>
    public class PropertyPath
    {
        internal readonly DependencyProperty Property;

        public PropertyPath(DependencyProperty property)
        {
            Property = property;
        }
    }

    /// <summary>
    /// The arguments of Loaded.
    /// </summary>
    public class RoutedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// An element of the page: its size, visibility, resources, names and events.
    /// </summary>
    public class FrameworkElement
    {
        public static readonly DependencyProperty HeightProperty = new DependencyProperty("Height");

        /// <summary>
        /// Raised when the element is put on the shown page.
        /// </summary>
        public event EventHandler<RoutedEventArgs> Loaded;

        /// <summary>
        /// Raised when the touch screen is pressed on the element.
        /// </summary>
        public event EventHandler<System.Windows.Input.MouseButtonEventArgs> MouseLeftButtonDown;

        /// <summary>
        /// Raised after a layout pass; nothing lays the page out here, so it is never raised.
        /// </summary>
        public event EventHandler LayoutUpdated { add { } remove { } }

        /// <summary>
        /// The height that the app or an animation sets; NaN stretches it to its parent.
        /// </summary>
        public double Height
        {
            get { return _height; }
            set { _height = value; }
        }
        private double _height = double.NaN;

        /// <summary>
        /// The laid out height: its own, else its parent's, else the screen's.
        /// </summary>
        public double ActualHeight
        {
            get
            {
                // This is never 0 here. The phone's ActualHeight is 0 until a layout pass has
                // measured the element, while this one gives the set height, or the parent's, at
                // once.
                if (!double.IsNaN(_height))
                {
                    return _height;
                }
                return _parent != null ? _parent.ActualHeight : Application.Current.Host.Content.ActualHeight;
            }
        }

        /// <summary>
        /// The laid out width: its parent's, else the screen's.
        /// </summary>
        public double ActualWidth
        {
            get { return _parent != null ? _parent.ActualWidth : Application.Current.Host.Content.ActualWidth; }
        }

        public Visibility Visibility
        {
            get { return _visibility; }
            set { _visibility = value; }
        }
        private Visibility _visibility = Visibility.Visible;

        /// <summary>
        /// The element's own resources, which hold no theme resources.
        /// </summary>
        public ResourceDictionary Resources
        {
            get { return _resources; }
        }
        private ResourceDictionary _resources = new ResourceDictionary();

        /// <summary>
        /// The element that a name in this component's XAML stands for, or null.
        /// </summary>
        public object FindName(string name)
        {
            object element;
            _names.TryGetValue(name, out element);
            return element;
        }
        internal Dictionary<string, object> _names = new Dictionary<string, object>();
        private FrameworkElement _parent;

        /// <summary>
        /// Delivers a tap to the element, as the touch screen does.
        /// </summary>
        public void Touch()
        {
            if (MouseLeftButtonDown != null)
            {
                MouseLeftButtonDown(this, new System.Windows.Input.MouseButtonEventArgs());
            }
        }

        /// <summary>
        /// The elements that this one holds.
        /// </summary>
        internal virtual IEnumerable<FrameworkElement> Items
        {
            get { return new FrameworkElement[0]; }
        }

        /// <summary>
        /// Puts the element and what it holds on the page, and raises Loaded on each.
        /// </summary>
        internal void RaiseLoaded(FrameworkElement parent)
        {
            _parent = parent;
            if (Loaded != null)
            {
                Loaded(this, new RoutedEventArgs());
            }
            foreach (FrameworkElement item in Items)
            {
                item.RaiseLoaded(this);
            }
        }
    }

    /// <summary>
    /// Resources by key: a missing key gives null, as on the phone.
    /// </summary>
    public class ResourceDictionary : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get
            {
                object value;
                TryGetValue(key, out value);
                return value;
            }
            set { base[key] = value; }
        }
    }

    /// <summary>
    /// The size of the phone's screen.
    /// </summary>
    public class Content
    {
        public double ActualWidth
        {
            get { return 480; }
        }

        public double ActualHeight
        {
            get { return 800; }
        }
    }

    /// <summary>
    /// The host of the application: the phone's screen.
    /// </summary>
    public class SilverlightHost
    {
        public Content Content
        {
            get { return _content; }
        }
        private Content _content = new Content();
    }

    /// <summary>
    /// The UI thread's dispatcher of the running application.
    /// </summary>
    public class Deployment
    {
        public static Deployment Current
        {
            get { return _current; }
        }
        private static Deployment _current = new Deployment();

        public System.Windows.Threading.Dispatcher Dispatcher
        {
            get { return _dispatcher; }
        }
        private System.Windows.Threading.Dispatcher _dispatcher = new System.Windows.Threading.Dispatcher();
    }
}

namespace System.Windows.Threading
{
    using System.Collections.Concurrent;
    using System.Threading;

    /// <summary>
    /// The UI thread: runs each action handed to it, one after another, in order.
    /// </summary>
    public class Dispatcher
    {
        private BlockingCollection<Action> _actions = new BlockingCollection<Action>();

        internal Dispatcher()
        {
            Thread thread = new Thread(() =>
            {
                foreach (Action action in _actions.GetConsumingEnumerable())
                {
                    action();
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        public void BeginInvoke(Action action)
        {
            _actions.Add(action);
        }
    }
}

namespace System.Windows.Controls
{
    /// <summary>
    /// A control built from its XAML.
    /// </summary>
    public class UserControl : FrameworkElement
    {
        public FrameworkElement Content
        {
            get { return _content; }
            set { _content = value; }
        }
        private FrameworkElement _content;

        internal override IEnumerable<FrameworkElement> Items
        {
            get { return _content != null ? new[] { _content } : new FrameworkElement[0]; }
        }
    }

    /// <summary>
    /// A panel that holds elements.
    /// </summary>
    public class Grid : FrameworkElement
    {
        public List<FrameworkElement> Children
        {
            get { return _children; }
        }
        private List<FrameworkElement> _children = new List<FrameworkElement>();

        internal override IEnumerable<FrameworkElement> Items
        {
            get { return _children; }
        }
    }
}

namespace System.Windows.Shapes
{
    /// <summary>
    /// A rectangle; the control's takes the taps.
    /// </summary>
    public class Rectangle : FrameworkElement
    {
    }
}

namespace System.Windows.Input
{
    /// <summary>
    /// The arguments of MouseLeftButtonDown.
    /// </summary>
    public class MouseButtonEventArgs : RoutedEventArgs
    {
    }
}

namespace System.Windows.Navigation
{
    /// <summary>
    /// The arguments of WebBrowser.LoadCompleted.
    /// </summary>
    public class NavigationEventArgs : EventArgs
    {
    }
}

namespace System.Windows.Media.Animation
{
    /// <summary>
    /// An animation of a number from From to To.
    /// </summary>
    public class DoubleAnimation
    {
        public double? From
        {
            get { return _from; }
            set { _from = value; }
        }
        private double? _from;

        public double? To
        {
            get { return _to; }
            set { _to = value; }
        }
        private double? _to;

        public TimeSpan Duration
        {
            get { return _duration; }
            set { _duration = value; }
        }
        private TimeSpan _duration;

        internal FrameworkElement _target;
        internal PropertyPath _targetProperty;
    }

    /// <summary>
    /// A set of animations: Begin sets each target's property to its end value at once.
    /// </summary>
    public class Storyboard
    {
        public List<DoubleAnimation> Children
        {
            get { return _children; }
        }
        private List<DoubleAnimation> _children = new List<DoubleAnimation>();

        public static void SetTarget(DoubleAnimation animation, FrameworkElement target)
        {
            animation._target = target;
        }

        public static void SetTargetProperty(DoubleAnimation animation, PropertyPath path)
        {
            animation._targetProperty = path;
        }

        public void Begin()
        {
            foreach (DoubleAnimation animation in _children)
            {
                // From and Duration are ignored, and a null To throws here. On the phone, an
                // animation without To runs to the property's base value.
                animation._target.GetType().GetProperty(animation._targetProperty.Property.Name).SetValue(animation._target, animation.To.Value);
            }
        }
    }
}

namespace System.Windows.Media.Imaging
{
    using System.IO;
    using SkiaSharp;

    /// <summary>
    /// An image: its real size is read from its data.
    /// </summary>
    public class BitmapImage
    {
        public int PixelWidth
        {
            get { return _pixelWidth; }
        }
        private int _pixelWidth;

        public int PixelHeight
        {
            get { return _pixelHeight; }
        }
        private int _pixelHeight;

        /// <summary>
        /// Reads the image; data that is no image leaves the size 0, as the phone's ImageFailed does.
        /// </summary>
        public void SetSource(Stream streamSource)
        {
            using (SKCodec codec = SKCodec.Create(streamSource))
            {
                if (codec != null)
                {
                    _pixelWidth = codec.Info.Width;
                    _pixelHeight = codec.Info.Height;
                }
            }
        }
    }
}
