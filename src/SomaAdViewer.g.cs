// What the phone's build generates from SomaAdViewer.xaml: the named elements and InitializeComponent.
namespace SOMAWP7
{
    public partial class SomaAdViewer : System.Windows.Controls.UserControl
    {
        internal System.Windows.Controls.Grid LayoutRoot;
        internal Microsoft.Phone.Controls.WebBrowser webBrowserAdImage;
        internal System.Windows.Shapes.Rectangle rectangleForGestures;
        private bool _contentLoaded;

        /// <summary>
        /// Builds the control from its XAML and finds its named elements.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;
            System.Windows.Application.LoadComponent(this, new System.Uri("/SOMAWP7;component/SomaAdViewer.xaml", System.UriKind.Relative));
            this.LayoutRoot = ((System.Windows.Controls.Grid)(this.FindName("LayoutRoot")));
            this.webBrowserAdImage = ((Microsoft.Phone.Controls.WebBrowser)(this.FindName("webBrowserAdImage")));
            this.rectangleForGestures = ((System.Windows.Shapes.Rectangle)(this.FindName("rectangleForGestures")));
        }
    }
}
