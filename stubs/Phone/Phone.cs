// Stand-in for the Windows Phone 7 runtime: the phone's web browser control, its tasks, its
// application settings, HttpUtility and the device's location. Each does the plainest real work.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Text.Json;
using System.Windows;
using System.Windows.Navigation;

namespace Microsoft.Phone.Controls
{
    /// <summary>
    /// The browser control: shows a page from isolated storage or from a string.
    /// </summary>
    public class WebBrowser : FrameworkElement
    {
        /// <summary>
        /// Raised on the UI thread when the page is shown.
        /// </summary>
        public event EventHandler<NavigationEventArgs> LoadCompleted;

        /// <summary>
        /// The isolated storage folder that relative addresses are read from.
        /// </summary>
        public string Base
        {
            get { return _base; }
            set { _base = value; }
        }
        private string _base = "";

        private string _page = "";

        /// <summary>
        /// Shows the page stored at Base and the relative address.
        /// </summary>
        public void Navigate(Uri uri)
        {
            using (StreamReader reader = new StreamReader(IsolatedStorageFile.GetUserStoreForApplication().OpenFile(_base + uri.OriginalString, FileMode.Open, FileAccess.Read)))
            {
                NavigateToString(reader.ReadToEnd());
            }
        }

        public void NavigateToString(string html)
        {
            _page = html;
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                if (LoadCompleted != null)
                {
                    LoadCompleted(this, new NavigationEventArgs());
                }
            });
        }

        /// <summary>
        /// The page shown.
        /// </summary>
        public string SaveToString()
        {
            return _page;
        }
    }
}

namespace Microsoft.Phone.Tasks
{
    /// <summary>
    /// Opens an address in the phone's browser; here it prints the address that it opens.
    /// </summary>
    public class WebBrowserTask
    {
        /// <summary>
        /// The address that the browser opens.
        /// </summary>
        public string URL
        {
            get { return _url; }
            set { _url = value; }
        }
        private string _url;

        public void Show()
        {
            Console.WriteLine("WebBrowserTask opens " + _url);
        }
    }

    /// <summary>
    /// Composes an e-mail for the user to send; here it prints it.
    /// </summary>
    public class EmailComposeTask
    {
        public string To
        {
            get { return _to; }
            set { _to = value; }
        }
        private string _to;

        public string Subject
        {
            get { return _subject; }
            set { _subject = value; }
        }
        private string _subject;

        public string Body
        {
            get { return _body; }
            set { _body = value; }
        }
        private string _body;

        public void Show()
        {
            Console.WriteLine("EmailComposeTask To: " + _to + "\nSubject: " + _subject + "\nBody: " + _body);
        }
    }
}

namespace System.IO.IsolatedStorage
{
    /// <summary>
    /// The application's settings, kept in a file of the user's isolated storage.
    /// </summary>
    public class IsolatedStorageSettings : Dictionary<string, object>
    {
        private const string FileName = "__ApplicationSettings";

        public static IsolatedStorageSettings ApplicationSettings
        {
            get
            {
                if (_applicationSettings == null)
                {
                    _applicationSettings = new IsolatedStorageSettings();
                    IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
                    if (store.FileExists(FileName))
                    {
                        using (IsolatedStorageFileStream file = store.OpenFile(FileName, FileMode.Open, FileAccess.Read))
                        {
                            foreach (KeyValuePair<string, string> setting in JsonSerializer.Deserialize<Dictionary<string, string>>(file))
                            {
                                _applicationSettings.Add(setting.Key, setting.Value);
                            }
                        }
                    }
                }
                return _applicationSettings;
            }
        }
        private static IsolatedStorageSettings _applicationSettings;

        public bool TryGetValue<T>(string key, out T value)
        {
            object stored;
            bool found = base.TryGetValue(key, out stored);
            value = found ? (T)stored : default(T);
            return found;
        }

        /// <summary>
        /// Writes the settings to isolated storage, each as its text.
        /// </summary>
        public void Save()
        {
            Dictionary<string, string> settings = new Dictionary<string, string>();
            foreach (KeyValuePair<string, object> setting in this)
            {
                // Each value is kept as its text, so after the next load every setting is a
                // string, and TryGetValue with another type throws InvalidCastException. The
                // phone's settings keep each value's type.
                settings[setting.Key] = setting.Value.ToString();
            }
            using (IsolatedStorageFileStream file = IsolatedStorageFile.GetUserStoreForApplication().OpenFile(FileName, FileMode.Create, FileAccess.Write))
            {
                JsonSerializer.Serialize(file, settings);
            }
        }
    }
}

namespace System.Net
{
    /// <summary>
    /// The phone's URL encoding: hands on to .NET's.
    /// </summary>
    public static class HttpUtility
    {
        public static string UrlEncode(string url)
        {
            return WebUtility.UrlEncode(url);
        }
    }
}

namespace System.Device.Location
{
    /// <summary>
    /// A place on the earth, or Unknown.
    /// </summary>
    public class GeoCoordinate
    {
        public static readonly GeoCoordinate Unknown = new GeoCoordinate(double.NaN, double.NaN);

        /// <summary>
        /// There is no range check here. The phone's GeoCoordinate throws
        /// ArgumentOutOfRangeException for a latitude outside -90 to 90 or a longitude outside -180
        /// to 180.
        /// </summary>
        public GeoCoordinate(double latitude, double longitude)
        {
            _latitude = latitude;
            _longitude = longitude;
        }

        public double Latitude
        {
            get { return _latitude; }
        }
        private double _latitude;

        public double Longitude
        {
            get { return _longitude; }
        }
        private double _longitude;

        public bool IsUnknown
        {
            get { return double.IsNaN(_latitude); }
        }
    }

    /// <summary>
    /// A position that the watcher reports.
    /// </summary>
    public class GeoPosition<T>
    {
        public GeoPosition(T location)
        {
            _location = location;
        }

        public T Location
        {
            get { return _location; }
        }
        private T _location;
    }

    /// <summary>
    /// The device's location service: once started, it reports the device's location.
    /// </summary>
    public class GeoCoordinateWatcher
    {
        /// <summary>
        /// Where the device is: set by the example or a test, as the emulator's location tool does.
        /// </summary>
        public static GeoCoordinate DeviceLocation
        {
            get { return _deviceLocation; }
            set { _deviceLocation = value; }
        }
        private static GeoCoordinate _deviceLocation = GeoCoordinate.Unknown;

        private bool _started;

        public void Start()
        {
            _started = true;
        }

        public void Stop()
        {
            _started = false;
        }

        public GeoPosition<GeoCoordinate> Position
        {
            get { return new GeoPosition<GeoCoordinate>(_started ? _deviceLocation : GeoCoordinate.Unknown); }
        }
    }
}
