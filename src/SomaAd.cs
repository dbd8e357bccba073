using System;
using System.Device.Location;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

namespace SOMAWP7
{
    /// <summary>
    /// Gets ads from the Ralvato ad server, every AdInterval milliseconds, and tells when a new one is available.
    /// </summary>
    public class SomaAd
    {
        public delegate void OnNewAdAvailable(object sender, EventArgs e);
        /// <summary>
        /// Raised on the UI thread after each answer from the server, an ad or an error.
        /// </summary>
        public event OnNewAdAvailable NewAdAvailable;

        private object adLock = new object();
        private Timer adTimer;
        private bool adWaiting;
        private GeoCoordinateWatcher watcher;
        private Settings settings;

        /// <summary>
        /// Constructor: reads or creates the device's identity.
        /// </summary>
        public SomaAd()
        {
            settings = new Settings(this);
        }

        /// <summary>
        /// The ad space number from Ralvato.
        /// </summary>
        public int Adspace
        {
            get { return _adspace; }
            set { _adspace = value; }
        }
        private int _adspace;

        /// <summary>
        /// The publisher number from Ralvato.
        /// </summary>
        public int Pub
        {
            get { return _pub; }
            set { _pub = value; }
        }
        private int _pub;

        public int AdSpaceHeight
        {
            get { return _adSpaceHeight; }
            set { _adSpaceHeight = value; }
        }
        private int _adSpaceHeight;

        public int AdSpaceWidth
        {
            get { return _adSpaceWidth; }
            set { _adSpaceWidth = value; }
        }
        private int _adSpaceWidth;

        /// <summary>
        /// The user's age; 0 sends none.
        /// </summary>
        public int Age
        {
            get { return _age; }
            set { _age = value; }
        }
        private int _age;

        public string Gender
        {
            get { return _gender; }
            set { _gender = value; }
        }
        private string _gender;

        public string Kws
        {
            get { return _kws; }
            set { _kws = value; }
        }
        private string _kws;

        public string Qs
        {
            get { return _qs; }
            set { _qs = value; }
        }
        private string _qs;

        public string City
        {
            get { return _city; }
            set { _city = value; }
        }
        private string _city;

        public string Country
        {
            get { return _country; }
            set { _country = value; }
        }
        private string _country;

        public string Countrycode
        {
            get { return _countrycode; }
            set { _countrycode = value; }
        }
        private string _countrycode;

        public string State
        {
            get { return _state; }
            set { _state = value; }
        }
        private string _state;

        public string Zip
        {
            get { return _zip; }
            set { _zip = value; }
        }
        private string _zip;

        /// <summary>
        /// The user's location as "latitude,longitude"; when unset, the device's goes if LocationUseOK.
        /// </summary>
        public string Gps
        {
            get { return _gps; }
            set { _gps = value; }
        }
        private string _gps;

        /// <summary>
        /// The milliseconds between two ads; a change while ads are fetched times the next one anew.
        /// </summary>
        public int AdInterval
        {
            get { return _adInterval; }
            set
            {
                _adInterval = value;
                lock (adLock)
                {
                    if (adTimer != null && adWaiting)
                    {
                        adTimer.Change(_adInterval, Timeout.Infinite);
                    }
                }
            }
        }
        private int _adInterval = 60000;

        /// <summary>
        /// Composes an error report for each failure.
        /// </summary>
        public bool Debug
        {
            get { return _debug; }
            set { _debug = value; }
        }
        private bool _debug;

        /// <summary>
        /// Allows sending the device's location.
        /// </summary>
        public bool LocationUseOK
        {
            get { return _locationUseOK; }
            set { _locationUseOK = value; }
        }
        private bool _locationUseOK;

        /// <summary>
        /// "success" or "error": how the last ad request ended.
        /// </summary>
        public string Status
        {
            get { return _status; }
        }
        private string _status;

        public string ErrorCode
        {
            get { return _errorCode; }
        }
        private string _errorCode;

        public string ErrorDescription
        {
            get { return _errorDescription; }
        }
        private string _errorDescription;

        /// <summary>
        /// "IMG" or "TXT".
        /// </summary>
        public string AdType
        {
            get { return _adType; }
        }
        private string _adType;

        /// <summary>
        /// The image of an image ad, read from isolated storage.
        /// </summary>
        public BitmapImage AdImage
        {
            get { return _adImage; }
        }
        private BitmapImage _adImage;

        /// <summary>
        /// Where the image of an image ad is stored in isolated storage.
        /// </summary>
        public string AdImageFileName
        {
            get { return _adImageFileName; }
        }
        private string _adImageFileName;

        /// <summary>
        /// The content type of the image of an image ad.
        /// </summary>
        public string ContentType
        {
            get { return _contentType; }
        }
        private string _contentType;

        /// <summary>
        /// The ad's click-through address.
        /// </summary>
        public string Uri
        {
            get { return _uri; }
        }
        private string _uri;

        /// <summary>
        /// The text of a text ad.
        /// </summary>
        public string AdText
        {
            get { return _adText; }
        }
        private string _adText;

        /// <summary>
        /// Gets an ad now and another every AdInterval milliseconds, until Dispose.
        /// </summary>
        public void GetAd()
        {
            lock (adLock)
            {
                if (adTimer == null)
                {
                    if (_locationUseOK)
                    {
                        watcher = new GeoCoordinateWatcher();
                        watcher.Start();
                    }
                    adWaiting = true;
                    adTimer = new Timer(adTimer_Tick, null, 0, Timeout.Infinite);
                }
            }
        }

        /// <summary>
        /// Ends the fetching of ads.
        /// </summary>
        public void Dispose()
        {
            lock (adLock)
            {
                if (adTimer != null)
                {
                    adTimer.Dispose();
                    adTimer = null;
                }
                if (watcher != null)
                {
                    watcher.Stop();
                }
            }
        }

        /// <summary>
        /// Gets one ad, raises NewAdAvailable on the UI thread, and times the next one.
        /// </summary>
        private void adTimer_Tick(object state)
        {
            lock (adLock)
            {
                if (!adWaiting)
                {
                    return;
                }
                adWaiting = false;
            }
            string response = "";
            try
            {
                WebClient client = new WebClient();
                response = client.DownloadString(RequestAddress());
                XElement answer = XElement.Parse(response);
                _status = (string)answer.Element("status");
                if (_status == "error")
                {
                    _errorCode = (string)answer.Element("error").Element("code");
                    _errorDescription = (string)answer.Element("error").Element("desc");
                }
                else
                {
                    XElement ad = answer.Element("ad");
                    _adType = (string)ad.Attribute("type");
                    _adText = (string)ad.Element("text");
                    _uri = (string)ad.Element("target");
                    if (_adType == "IMG")
                    {
                        StoreImage(client, (string)ad.Element("link"));
                    }
                }
            }
            catch (Exception ex)
            {
                _status = "error";
                _errorCode = ex.GetType().Name;
                _errorDescription = ex.Message;
                ErrorLog.PutError("Failure while getting ad", ex.Message, ex.StackTrace, response, this);
            }
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                if (_status != "error" && _adType == "IMG")
                {
                    using (IsolatedStorageFileStream image = IsolatedStorageFile.GetUserStoreForApplication().OpenFile(_adImageFileName, FileMode.Open, FileAccess.Read))
                    {
                        _adImage = new BitmapImage();
                        _adImage.SetSource(image);
                    }
                }
                if (NewAdAvailable != null)
                {
                    NewAdAvailable(this, new EventArgs());
                }
                lock (adLock)
                {
                    if (adTimer != null)
                    {
                        adWaiting = true;
                        adTimer.Change(_adInterval, Timeout.Infinite);
                    }
                }
            });
        }

        /// <summary>
        /// Downloads the ad's image into isolated storage.
        /// </summary>
        private void StoreImage(WebClient client, string link)
        {
            byte[] image = client.DownloadData(link);
            _contentType = client.ResponseHeaders[HttpResponseHeader.ContentType];
            IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication();
            if (!isoStore.DirectoryExists(Globals.appPath))
            {
                isoStore.CreateDirectory(Globals.appPath);
            }
            _adImageFileName = Globals.appPath + "\\" + Path.GetFileName(new System.Uri(link).AbsolutePath);
            using (IsolatedStorageFileStream imageFile = isoStore.OpenFile(_adImageFileName, FileMode.Create, FileAccess.Write))
            {
                imageFile.Write(image, 0, image.Length);
            }
        }

        /// <summary>
        /// The ad request: the ad space, the device's identity and each targeting value that is set.
        /// </summary>
        private string RequestAddress()
        {
            StringBuilder request = new StringBuilder(Globals.adServer);
            request.Append("?pub=" + _pub + "&adspace=" + _adspace + "&width=" + _adSpaceWidth + "&height=" + _adSpaceHeight);
            request.Append("&ownid=" + HttpUtility.UrlEncode(settings.ownId) + "&hash=" + HttpUtility.UrlEncode(settings.phoneNumberHash));
            AddValue(request, "age", _age != 0 ? _age.ToString() : null);
            AddValue(request, "gender", _gender);
            AddValue(request, "kws", _kws);
            AddValue(request, "qs", _qs);
            AddValue(request, "city", _city);
            AddValue(request, "country", _country);
            AddValue(request, "countrycode", _countrycode);
            AddValue(request, "state", _state);
            AddValue(request, "zip", _zip);
            string gps = _gps;
            if (gps == null && _locationUseOK && watcher != null && !watcher.Position.Location.IsUnknown)
            {
                GeoCoordinate location = watcher.Position.Location;
                gps = location.Latitude.ToString(CultureInfo.InvariantCulture) + "," + location.Longitude.ToString(CultureInfo.InvariantCulture);
            }
            AddValue(request, "gps", gps);
            return request.ToString();
        }

        private static void AddValue(StringBuilder request, string name, string value)
        {
            if (!String.IsNullOrEmpty(value))
            {
                request.Append("&" + name + "=" + HttpUtility.UrlEncode(value));
            }
        }
    }
}
