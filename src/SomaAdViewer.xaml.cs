/*
 * Shows ads in a phone app by driving a SomaAd fetcher and rendering its results in a WebBrowser.
 * StartAds copies the stored settings into the fetcher and calls GetAd. Each NewAdAvailable
 * callback then builds an HTML page and navigates the browser to it: image ads are written as
 * numbered files under Globals.appPath in isolated storage, while text and error pages are passed
 * as strings. LoadCompleted shows the browser and, in popup mode, animates it up and lowers it
 * after a one-shot timer. Taps on the gesture rectangle raise AdClick and open the click-through
 * address. ErrorLog, Settings and SpaceData are static or standalone helpers that SomaAd and this
 * control call.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using System.IO;
using System.Device.Location;
using Microsoft.Phone.Tasks;
using System.Threading;
using System.IO.IsolatedStorage;
using System.Text;


using System.Runtime.InteropServices;

namespace SOMAWP7
{
    /// <summary>
    /// This control gets ads from Ralvato in WP7 Format and displays them in the app.
    /// </summary>
    public partial class SomaAdViewer : UserControl
    {

        /// <summary>
        /// Each of these three events is raised with a freshly created object as sender, not this
        /// control, so a handler cannot use the sender to tell viewers apart.
        /// </summary>
        public delegate void OnAdAvailable(object sender, EventArgs e);
        /// <summary>
        /// This is called when a new Soma ad is availble and can be displayed in the app.
        /// </summary>
        public event OnAdAvailable NewAdAvailable;

        public delegate void OnAdError(object sender, string ErrorCode, string ErrorDescription);
        /// <summary>
        /// This is called when Soma returns an error
        /// </summary>
        public event OnAdError AdError;

        public delegate void OnAdClick(object sender, EventArgs e);
        /// <summary>
        /// This is called when the user clicks on the ad.
        /// </summary>
        public event OnAdClick AdClick;

        /// <summary>
        /// The five showHtml pieces are joined in the order 1, width, 2, height, 3, background
        /// color, 4, image source, 5. The result is a page whose viewport matches the ad size and
        /// whose body shows the image centred on the chosen color.
        /// </summary>
        private const string showHtml1 = @"<html><head><meta name=""viewport"" content="" width=";
        private const string showHtml2 = ", height=";
        private const string showHtml3 = ", initial-scale=1.5, user-scalable=yes\"/><title>Ralvato Ad Image</title></head><p style=\"text-align: center\" /><body BGCOLOR=";
        private const string showHtml4 = "><img src=\"";
        private const string showHtml5 = @""" style=""vertical-align:middle""/></body></html>";

        private string htmlAdFile = "<html><head><meta name='viewport' content='width=480, user-scalable=yes' /></head><body>HTML Text</body></html>";

        /// <summary>
        /// An empty string means a tap opens nothing. The error branch resets it to empty, and each
        /// successful ad sets it.
        /// </summary>
        private string adClickThruUri = "";
        /// <summary>
        /// These are kept as strings because they are spliced straight into the viewport tag. Both
        /// the image page and the blank page built in UserControl_LayoutUpdated read them, so
        /// before the first image ad both are empty.
        /// </summary>
        private string adPixelHeight = "";
        private string adPixelWidth = "";

        private SomaAd somaAd;

        /// <summary>
        /// This is the Ad space Number that is provided to you by Ralvato.
        /// </summary>
        public int Adspace
        {
            get
            {
                return _adspace;
            }
            // Every targeting setter follows this pattern. The value is stored, and if StartAds
            // has already created the fetcher it is also forwarded at once. If the fetcher does
            // not exist yet, StartAds copies the stored value later.
            set
            {
                _adspace = value;
                if (somaAd != null)
                {
                    somaAd.Adspace = _adspace;
                }
            }
        }
        private int _adspace = 0;

        /// <summary>
        /// This is the Publisher Number provided to you by Ralvato.
        /// </summary>      
        public int Pub
        {
            get
            {
                return _pub;
            }
            set
            {
                _pub = value;
                if (somaAd != null)
                {
                    somaAd.Pub = _pub;
                }
            }
        }
        private int _pub = 0;

        /// <summary>
        /// This is the Height of your ad space in pixels.
        /// </summary>
        public int AdSpaceHeight
        {
            get
            {
                return _adSpaceHeight;
            }
            set
            {
                _adSpaceHeight = value;
                if (somaAd != null)
                {
                    somaAd.AdSpaceHeight = _adSpaceHeight;
                }
            }
        }
        private int _adSpaceHeight = 0;

        /// <summary>
        /// This is the width of your ad space in pixels.
        /// </summary>
        public int AdSpaceWidth
        {
            get
            {
                return _adSpaceWidth;
            }
            set
            {
                _adSpaceWidth = value;
                if (somaAd != null)
                {
                    somaAd.AdSpaceWidth = _adSpaceWidth;
                }
            }
        }
        private int _adSpaceWidth = 0;

        /// <summary>
        /// Provides the age of the person viewing the ad.
        /// </summary>
        public int Age
        {
            get
            {
                return _age;
            }
            set
            {
                _age = value;
                if (somaAd != null)
                {
                    somaAd.Age = _age;
                }
            }
        }
        private int _age = 0;

        /// <summary>
        /// Provides the Male (m), female (f) designation of the user viewing the ad.
        /// </summary>  
        public string Gender
        {
            get
            {
                return _gender;
            }
            set
            {
                // Only the exact lowercase strings "m" and "f" are accepted. Any other value,
                // including null or "M", is ignored silently, and the previous value stays.
                if (value == "m" || value == "f")
                {
                    _gender = value;
                    if (somaAd != null)
                    {
                        somaAd.Gender = _gender;
                    }
                }
            }
        }
        private string _gender;

        /// <summary>
        /// Provides the keywords associated with the app which helps Ralvato match more targeted ads.
        /// </summary>
        public string Kws
        {
            get
            {
                return _kws;
            }
            set
            {
                _kws = value;
                if (somaAd != null)
                {
                    somaAd.Kws = _kws;
                }
            }
        }
        private string _kws;

        /// <summary>
        /// Provides a search query string to assist with targeting more acurate ads.
        /// </summary>  
        public string Qs
        {
            get
            {
                return _qs;
            }
            set
            {
                _qs = value;
                if (somaAd != null)
                {
                    somaAd.Qs = _qs;
                }
            }
        }
        private string _qs;

        /// <summary>
        /// Provides the city where the app user is viewing the ad. This is used to target more locally accurate reagional ads.
        /// </summary> 
        public string City
        {
            get
            {
                return _city;
            }
            set
            {
                _city = value;
                if (somaAd != null)
                {
                    somaAd.City = _city;
                }
            }
        }
        private string _city;

        /// <summary>
        /// Provides the country where the app user is viewing the ad. This is used to target more locally accurate regional ads.
        /// </summary>   
        public string Country
        {
            get
            {
                return _country;
            }
            set
            {
                _country = value;
                if (somaAd != null)
                {
                    somaAd.Country = _country;
                }
            }
        }
        private string _country;

        /// <summary>
        /// Provides the country code where the app user is viewing the ad. This is used primarily to target the right Soma server for your app.
        /// </summary>  
        public string Countrycode
        {
            get
            {
                return _countrycode;
            }
            set
            {
                _countrycode = value;
                if (somaAd != null)
                {
                    somaAd.Countrycode = _countrycode;
                }
            }
        }
        private string _countrycode;

        /// <summary>
        /// Provides the state where the app user is viewing the ad. This is used to target more locally accurate regional ads.
        /// </summary>   
        public string State
        {
            get
            {
                return _state;
            }
            set
            {
                _state = value;
                if (somaAd != null)
                {
                    somaAd.State = _state;
                }
            }
        }
        private string _state;

        /// <summary>
        /// Provides the zip code where the app user is viewing the ad. This is used to target more locally accurate regional ads.
        /// </summary>  
        public string Zip
        {
            get
            {
                return _zip;
            }
            set
            {
                _zip = value;
                if (somaAd != null)
                {
                    somaAd.Zip = _zip;
                }
            }
        }
        private string _zip;

        /// <summary>
        /// Provides the location where the app user is viewing the ad. This is used to target more locally accurate regional ads.
        /// </summary> 
        public string Gps
        {
            get
            {
                return _gps;
            }
            set
            {
                _gps = value;
                if (somaAd != null)
                {
                    somaAd.Gps = _gps;
                }
            }
        }
        private string _gps;

        /// <summary>
        /// This is the number of milliseconds before Soma SDK gets a new ad. 
        /// </summary>       
        public int AdInterval
        {
            get
            {
                return _adInterval;
            }
            set
            {
                // 60000 ms is the floor. For example, 30000 and 60000 both store 60000, while
                // 90000 stores 90000.
                if (value > 60000)
                {
                    _adInterval = value;
                }
                else
                {
                    _adInterval = 60000;
                }
                if (somaAd != null)
                {
                    somaAd.AdInterval = _adInterval;
                }
            }
        }
        private int _adInterval = 0;

        /// <summary>
        /// Provides the color used behind the html text ad below each image. Use a string like "#000000" to indicate the hex value of the color.
        /// </summary>  
        public string BackgroundColor
        {
            get
            {
                return _background;
            }
            set
            {
                // The literal "Theme" acts as a sentinel. It makes the image page pick its color
                // from the phone theme instead of using this string. This setter, LocationUseOK
                // and Debug are not forwarded to a running fetcher; StartAds reads them only once.
                _background = value;
            }
        }
        private string _background = "Theme";

        /// <summary>
        /// Allows the app to send the location of the user to Soma. Must be "true" to send gps coordinates. Turn this on if you are App already uses location.
        /// </summary>   
        public bool LocationUseOK
        {
            get
            {
                return _locationUseOK;
            }
            set
            {
                _locationUseOK = value;
            }
        }
        private bool _locationUseOK = true;

        /// <summary>
        /// Shows special conditions to help determine where problems may exist.
        /// </summary>     
        public bool ShowErrors
        {
            get
            {
                return _showErrors;
            }
            set
            {
                _showErrors = value;
            }
        }
        private bool _showErrors = false;

        /// <summary>
        /// Shows special conditions to help determine where problems may exist.
        /// </summary>     
        public bool Debug
        {
            get
            {
                return _debug;
            }
            set
            {
                _debug = value;
            }
        }
        private bool _debug = false;

        /// <summary>
        /// Determines if the Ad will be shown as a popup and how long in milliseconds it will stay there.
        /// </summary>   
        public bool PopupAd
        {
            get
            {
                return _popupAd;
            }
            set
            {
                _popupAd = value;
            }
        }
        private bool _popupAd = false;

        public int PopupAdDuration
        {
            get
            {
                return _popupAdDuration;
            }
            set
            {
                _popupAdDuration = value;
                // Durations below 10000 ms are raised to 10000. For example, 3000 becomes 10000,
                // and 15000 stays 15000.
                if (_popupAdDuration < 10000)
                {
                    _popupAdDuration = 10000;
                }
            }
        }
        private int _popupAdDuration = 10000;

        /// <summary>
        /// Provides the initialization status of this control.
        /// </summary>   
        public string Status
        {
            // StartAds sets this to "started" and StopAds sets it to "stopped". The public setter
            // accepts any string and changes nothing else.
            get
            {
                return _status;
            }
            set
            {
                _status = value;
            }
        }
        private string _status = "stopped";

        /// <summary>
        /// This one-shot timer is created anew on each popup load, and its callback lowers the ad
        /// again.
        /// </summary>
        System.Threading.Timer animationTimer;
        Storyboard popupAd;
        Storyboard lowerAd;
        DoubleAnimation doubleAnimationPopup;
        DoubleAnimation doubleAnimationRectangleUp;
        DoubleAnimation doubleAnimationLower;
        DoubleAnimation doubleAnimationRectangleDown;
        /// <summary>
        /// It is incremented on every fetcher callback, whether the result is an error or an ad.
        /// </summary>
        int adCounter;

        /// <summary>
        /// It serialises building and writing the image page, so the file counter and the pruning
        /// pass run one callback at a time.
        /// </summary>
        object showAdLock = new object();

        /// <summary>
        /// Constructor
        /// </summary>
        public SomaAdViewer()
        {
            InitializeComponent();

            // popupAd grows the browser and the gesture rectangle together from 0 to 100 over 500
            // ms, and lowerAd shrinks both back. Height is declared on FrameworkElement, so the
            // WebBrowser-qualified property path also applies to the rectangle.
            doubleAnimationPopup = new DoubleAnimation();
            doubleAnimationRectangleUp = new DoubleAnimation();
            doubleAnimationLower = new DoubleAnimation();
            doubleAnimationRectangleDown = new DoubleAnimation();

            popupAd = new Storyboard();
            lowerAd = new Storyboard();
            doubleAnimationPopup.From = 0;
            doubleAnimationPopup.To = 100;
            doubleAnimationPopup.Duration = TimeSpan.FromMilliseconds(500);
            Storyboard.SetTarget(doubleAnimationPopup, webBrowserAdImage);
            Storyboard.SetTargetProperty(doubleAnimationPopup, new PropertyPath(WebBrowser.HeightProperty));
            popupAd.Children.Add(doubleAnimationPopup);

            doubleAnimationRectangleUp.From = 0;
            doubleAnimationRectangleUp.To = 100;
            doubleAnimationRectangleUp.Duration = TimeSpan.FromMilliseconds(500);
            Storyboard.SetTarget(doubleAnimationRectangleUp, rectangleForGestures);
            Storyboard.SetTargetProperty(doubleAnimationRectangleUp, new PropertyPath(WebBrowser.HeightProperty));
            popupAd.Children.Add(doubleAnimationRectangleUp);

            doubleAnimationLower.From = 100;
            doubleAnimationLower.To = 0;
            doubleAnimationLower.Duration = TimeSpan.FromMilliseconds(500);
            Storyboard.SetTarget(doubleAnimationLower, webBrowserAdImage);
            Storyboard.SetTargetProperty(doubleAnimationLower, new PropertyPath(WebBrowser.HeightProperty));
            lowerAd.Children.Add(doubleAnimationLower);

            doubleAnimationRectangleDown.From = 100;
            doubleAnimationRectangleDown.To = 0;
            doubleAnimationRectangleDown.Duration = TimeSpan.FromMilliseconds(500);
            Storyboard.SetTarget(doubleAnimationRectangleDown, rectangleForGestures);
            Storyboard.SetTargetProperty(doubleAnimationRectangleDown, new PropertyPath(WebBrowser.HeightProperty));
            lowerAd.Children.Add(doubleAnimationRectangleDown);
        }

        /// <summary>
        /// Sizes the Ad space correctly on load
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Zero means unset, so any size or interval not set before load falls back to the host
            // content's actual size and a 60000 ms interval. Values set earlier are kept.
            if (_adSpaceHeight == 0)
            {
                _adSpaceHeight = (int)Application.Current.Host.Content.ActualHeight;
            }
            if (_adSpaceWidth == 0)
            {
                _adSpaceWidth = (int)Application.Current.Host.Content.ActualWidth;
            }
            if (_adInterval == 0)
            {
                _adInterval = 60000;
            }

        }

        /// <summary>
        /// Starts displaying ads.
        /// </summary>
        public void StartAds()
        {
            _status = "started";

            // In popup mode, the browser and rectangle start collapsed to zero height so the popup
            // storyboard can raise them after the first page loads.
            if(_popupAd)
            {
                webBrowserAdImage.Height = 0;
                rectangleForGestures.Height = 0;
            }
            // The fetcher is created only once, so a restart after StopAds reuses the same
            // instance and its state.
            if (somaAd == null)
            {
                somaAd = new SomaAd();
            }
            // Each call adds one more subscription to the handler, and StopAds and Dispose each
            // remove one. Calling StartAds twice without stopping makes every ad event run the
            // handler twice.
            somaAd.NewAdAvailable += new SomaAd.OnNewAdAvailable(somaAd_NewAdAvailable);
            somaAd.Adspace = _adspace;
            somaAd.Pub = _pub;
            somaAd.AdSpaceHeight = _adSpaceHeight;
            somaAd.AdSpaceWidth = _adSpaceWidth;
            somaAd.AdInterval = _adInterval;
            somaAd.Debug = _debug;
            somaAd.LocationUseOK = _locationUseOK;
            // Optional targeting is copied only when it has been set, meaning non-zero age or
            // non-null strings. Unset values leave whatever the fetcher already holds.
            if (_age != 0)
            {
                somaAd.Age = _age;
            }
            if (_city != null)
            {
                somaAd.City = _city;
            }
            if (_country != null)
            {
                somaAd.Country = _country;
            }
            if (_countrycode != null)
            {
                somaAd.Countrycode = _countrycode;
            }
            if (_gender != null)
            {
                somaAd.Gender = _gender;
            }
            if (_gps != null)
            {
                somaAd.Gps = _gps;
            }
            if (_kws != null)
            {
                somaAd.Kws = _kws;
            }
            if (_qs != null)
            {
                somaAd.Qs = _qs;
            }
            if (_state != null)
            {
                somaAd.State = _state;
            }
            if (_zip != null)
            {
                somaAd.Zip = _zip;
            }
          
                // The request starts only after all settings are copied, so the first request
                // carries them.
                somaAd.GetAd();
           
        }

     
        /// <summary>
        /// Stops display of ads.
        /// </summary>
        public void StopAds()
        {
            _status = "stopped";
            if (somaAd != null)
            {
                // Removing a newly built delegate works because delegate equality compares target
                // and method. Only the handler is detached; the fetcher itself is not told to
                // stop.
                somaAd.NewAdAvailable -= new SomaAd.OnNewAdAvailable(somaAd_NewAdAvailable);
            }
            // Collapsing hides the current ad. LoadCompleted makes it visible again on the next
            // page load.
            webBrowserAdImage.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Disposes of the Soma object cleanly.
        /// </summary>
        public void Dispose()
        {
            if (somaAd != null)
            {
                somaAd.NewAdAvailable -= new SomaAd.OnNewAdAvailable(somaAd_NewAdAvailable);
                // The handler is detached before disposal, so a callback arriving during teardown
                // no longer reaches this control.
                somaAd.Dispose();
            }
        }

              
        /// <summary>
        /// Called when new Ad is availble in the Ad Space;
        /// </summary>
        void somaAd_NewAdAvailable(object sender, EventArgs e)
        {
            try
            {
                adCounter = adCounter + 1;
                // On "error", listeners get the fetcher's code and description. The click-through
                // is cleared so a tap opens no stale address. The browser shows the error page
                // only when ShowErrors is on; otherwise it keeps its previous page.
                if (somaAd.Status == "error")
                {
                    if (AdError != null)
                    {
                        AdError(new object(), somaAd.ErrorCode, somaAd.ErrorDescription);
                    }
                    adClickThruUri = "";
                    if (_showErrors)
                    {
                        string htmlError = @"
          <!DOCTYPE html PUBLIC ""-//W3C//DTD XHTML 1.0 Transitional//EN"" ""http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd"">
          <html>
          <meta name=""viewport"" content=""width=" + AdSpaceWidth + showHtml2 + AdSpaceHeight + @", initial-scale=1.5, user-scalable=no""/>
          <head><title>Ralvato Ad Error</title></head>
          <body>
          <p>Error Code: " + somaAd.ErrorCode + @"</p>
          <p> " + somaAd.ErrorDescription + @"
          </p></body>
          </html>
          ";
                        webBrowserAdImage.NavigateToString(htmlError);
                    }
                }
                else
                {
                    // Listeners are told before the page is built. A failure while rendering still
                    // lands in the catch blocks below after the event has fired.
                    if (NewAdAvailable != null)
                    {
                        NewAdAvailable(new object(), new EventArgs());
                    }

                    lock (showAdLock)
                    {
                        if (somaAd.AdType == "IMG")
                        {

                            // The browser stays hidden from here until
                            // webBrowserAdImage_LoadCompleted runs for the new page.
                            webBrowserAdImage.Visibility = Visibility.Collapsed;
                            // The page size is chosen in three cases. A zero-height image or any
                            // GIF gets a fixed 300 by 50. An image taller than 100 px takes the
                            // browser's current actual size. Anything else keeps its own pixels,
                            // so a 320 by 48 image gives width "320" and height "48".
                            if (somaAd.AdImage.PixelHeight == 0 || somaAd.ContentType == "image/gif")
                            {
                                adPixelHeight = "50";
                                adPixelWidth = "300";
                            }
                            else if (somaAd.AdImage.PixelHeight > 100)
                            {
                                adPixelHeight = webBrowserAdImage.ActualHeight.ToString();
                                adPixelWidth = webBrowserAdImage.ActualWidth.ToString();
                            }
                            else
                            {

                                adPixelHeight = somaAd.AdImage.PixelHeight.ToString();
                                adPixelWidth = somaAd.AdImage.PixelWidth.ToString();
                            }
                            string background;
                            adClickThruUri = somaAd.Uri;
                            // With the "Theme" sentinel, the phone background resource is compared
                            // as a string. On a match the page uses that same color; any other
                            // theme gets a fully transparent background.
                            if (_background != "Theme")
                            {
                                background = _background;
                            }
                            else
                            {
                                if (Application.Current.Resources["PhoneBackgroundColor"].ToString() == "#FFFFFFFF")
                                {
                                    background = "#FFFFFFFF";
                                }
                                else
                                {
                                    background = "#00000000";
                                }
                            }

                            // The image source is the fetcher's AdImageFileName with its first
                            // five characters dropped. A name shorter than five characters makes
                            // Substring throw, and the catch below logs the failure.
                            string showPage = showHtml1 + adPixelWidth + showHtml2 + adPixelHeight + showHtml3 + background + showHtml4 + somaAd.AdImageFileName.Substring(5, somaAd.AdImageFileName.Length - 5) + showHtml5;
                            IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication();
                            if (!isoStore.DirectoryExists(Globals.appPath))
                            {
                                isoStore.CreateDirectory(Globals.appPath);
                            }
                            // Pruning keeps the ten most recent page files. With htmlFileCount at
                            // 25, the cut-off is 15: htmlFile3.html through htmlFile14.html are
                            // deleted, while 15 to 24 stay. A file whose text between "htmlFile"
                            // and the first dot is not a number makes Convert.ToInt32 throw
                            // FormatException, which stops this ad's display.
                            string sFind = Globals.appPath + "\\htmlFile*";
                            string[] files = isoStore.GetFileNames(sFind);
                            int iMinus10 = Globals.htmlFileCount - 10;
                            foreach (string file in files)
                            {
                                if (file.Length > 7)
                                {
                                    if (file.Substring(0, 8) == "htmlFile" && file.IndexOf(".") - 8 > 0)
                                    {
                                        int fileNum = Convert.ToInt32(file.Substring(8, (file.IndexOf(".")) - 8));
                                        if (fileNum < iMinus10)
                                        {
                                            isoStore.DeleteFile(Globals.appPath + "\\" + file);
                                        }
                                    }
                                }
                            }
                            // The current counter value names the file, and the counter is then
                            // incremented. Each ad therefore gets a new file, and the browser
                            // never reloads a cached page under an old name.
                            string htmlFilePath = "\\htmlFile" + Globals.htmlFileCount + ".html";
                            Globals.htmlFileCount = Globals.htmlFileCount + 1;
                            IsolatedStorageFileStream htmlFile = isoStore.OpenFile(Globals.appPath + htmlFilePath, FileMode.Create, FileAccess.Write);
                            StreamWriter htmlFileWriter = new StreamWriter(htmlFile);
                            htmlFileWriter.Write(showPage);
                            htmlFileWriter.Close();
                            htmlFileWriter.Dispose();
                            htmlFile.Close();
                            htmlFile.Dispose();
                            // Base is set to the app folder so both the relative page path and the
                            // image source inside it resolve in isolated storage.
                            webBrowserAdImage.Base = Globals.appPath;
                            webBrowserAdImage.Navigate(new Uri(htmlFilePath, UriKind.Relative));

                        }
                        else
                        {
                            // For text ads, the fetcher's AdText is inserted as raw HTML into a
                            // viewport sized to the ad space, and it is shown from a string with
                            // no file written.
                            string showPage = @"
          <!DOCTYPE html PUBLIC ""-//W3C//DTD XHTML 1.0 Transitional//EN"" ""http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd"">
          <html>
          <meta name=""viewport"" content=""width=" + AdSpaceWidth + showHtml2 + AdSpaceHeight + @", initial-scale=1.5, user-scalable=no""/>
          <head><title>Ralvato Ad Text</title></head>
          <body>" + somaAd.AdText + @"        
          </body>
          </html>
          ";
                            adClickThruUri = somaAd.Uri;
                            webBrowserAdImage.NavigateToString(showPage);
                        }
                    }
                }

            }
            catch (System.SystemException ex)
            {
                ErrorLog.PutError("Failure while displaying ad", ex.Message, ex.StackTrace, "", somaAd);
            }
            catch (IsolatedStorageException ex)
            {
                ErrorLog.PutError("Isolated Storage failure while displaying ad", ex.Message, ex.StackTrace, "", somaAd);
            }
        }
        /// <summary>
        /// This runs for every page, including error and blank pages. In popup mode it raises the
        /// ad and arms a timer that fires once after _popupAdDuration ms, because a period of 0
        /// disables repeats.
        /// </summary>
        private void webBrowserAdImage_LoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            webBrowserAdImage.Visibility = Visibility.Visible;
            if (PopupAd == true)
            {
                popupAd.Begin();
                animationTimer = new System.Threading.Timer(animationTimer_Tick, new object(), _popupAdDuration, 0);
            }
        }
        /// <summary>
        /// The callback runs on a thread-pool thread, so the storyboard is started through the UI
        /// dispatcher. Change(-1, -1) then disables the timer, so it cannot fire again.
        /// </summary>
        private void animationTimer_Tick(object myState)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                lowerAdOnTime();
            });
            animationTimer.Change(-1, -1);
        }
        private void lowerAdOnTime()
        {
            lowerAd.Begin();
        }
        /// <summary>
        /// The event is raised on every tap. The external browser opens only when an ad has set a
        /// non-empty click-through address.
        /// </summary>
        private void rectangle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (AdClick != null)
            {
                AdClick(new object(), new EventArgs());
            }
            if (adClickThruUri != "")
            {
                WebBrowserTask webBrowser = new WebBrowserTask();
                webBrowser.URL = adClickThruUri;
                webBrowser.Show();
            }
        }
        private void UserControl_LayoutUpdated(object sender, EventArgs e)
        {
            LayoutUpdated -= UserControl_LayoutUpdated; // paints the space once, before an ad: a navigation lays the page out again
            // The blank page reuses the image template up to the body's background attribute, so
            // the space shows the theme's background before any ad arrives.
            string background;
            if (Application.Current.Resources["PhoneBackgroundColor"].ToString() == "#FFFFFFFF")
            {
                background = "#FFFFFFFF";
            }
            else
            {
                background = "#00000000";
            }

            string showPage = showHtml1 + adPixelWidth + showHtml2 + adPixelHeight +
                showHtml3 + background + @"> 
              </a>
              </body>
              </html>";
            webBrowserAdImage.NavigateToString(showPage);
        }

    }



    /// <summary>
    /// It wraps the native GetDiskFreeSpaceEx from coredll. The struct is laid out sequentially so
    /// its three 64-bit fields can be passed by reference.
    /// </summary>
    class SpaceData
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct DiskFreeSpace
        {
            public Int64 FreeBytesAvailable;
            public Int64 TotalBytes;
            public Int64 TotalFreeBytes;
        }
        [DllImport("coredll")]
        static extern bool GetDiskFreeSpaceEx(string directoryName,
                  ref Int64 freeBytesAvailable,
                  ref Int64 totalBytes,
                  ref Int64 totalFreeBytes);

        /// <summary>
        /// The native call's return value is ignored. If it fails, the fields keep their initial
        /// zeros, and the caller sees zero free and total bytes.
        /// </summary>
        public static DiskFreeSpace GetDiskFreeSpace(string directoryName)
        {
            DiskFreeSpace diskSpace = new DiskFreeSpace();
            GetDiskFreeSpaceEx(directoryName,
                    ref diskSpace.FreeBytesAvailable,
                    ref diskSpace.TotalBytes,
                    ref diskSpace.TotalFreeBytes);
            return diskSpace;
        }
    }

    class ErrorLog
    {
        public ErrorLog()
        {
        }
        public static bool Initialize()
        {
            return true;
           
        }
        /// <summary>
        /// Error reports are produced only when the fetcher's Debug flag is true. The method then
        /// opens a prefilled email compose task whose body lists a microsecond timestamp,
        /// Globals.MyFullName, Pub, Adspace, the error, the reason, the response and any XML. Every
        /// exception is swallowed, including a NullReferenceException from a null somaAd, so
        /// logging never interrupts the caller.
        /// </summary>
        public static void PutError(string Error, string Reason, string Response, string sXML, SomaAd somaAd)
        {

            try
            {
                string Time;
                if (somaAd.Debug == true)
                {

                    Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffffff");
                    EmailComposeTask email = new EmailComposeTask();
                    email.To = "errors@adsdk.example";
                    email.Subject = "SOMA Error Report";
                    StringBuilder builder = new StringBuilder();
                    builder.Append(" ");
                    builder.Append("SOMA Error " + Time + " - " + Globals.MyFullName + "\r\n\r\n");
                    builder.Append("Pub:" + somaAd.Pub + "\r\n");
                    builder.Append("Adspace:" + somaAd.Adspace + "\r\n\r\n");
                    builder.Append("Error: " + Error + "\r\n\r\n");
                    builder.Append("Reason: " + Reason + "\r\n\r\n");
                    builder.Append("Response: " + Response + "\r\n\r\n");
                    builder.Append(sXML);
                    builder.Append(" ");
                    email.Body = builder.ToString();
                    email.Show();
                }
            }
            catch
            {
            }
        }

        private static   void Close()
        {
          
        }

    }
    /// <summary>
    /// It keeps two per-install values in the application's isolated-storage settings and creates
    /// each one on first use. The static lock serialises construction across all instances.
    /// </summary>
    class Settings
    {
        private const string ownIDName = "ownID";
        private const string phoneNumberHashName = "phoneNumberHash";
        private static object SettingsLock = new object();
        public string ownId;
        public string phoneNumberHash;
        IsolatedStorageSettings mySettings;
        byte[] DeviceUniqueId = new byte[20];

        public Settings(SomaAd somaAd)
        {
            lock (SettingsLock)
            {
                try
                {
                    mySettings = IsolatedStorageSettings.ApplicationSettings;
                    // TryGetValue already fills ownId when the key exists; the indexer then reads
                    // the same value again. On first run, a new GUID string is stored under
                    // "ownID".
                    if (mySettings.TryGetValue<string>(ownIDName,out ownId))
                    {
                        ownId = (string)mySettings[ownIDName];
                    }
                    else
                    {
                        
                        Guid guid = Guid.NewGuid();
                        ownId = guid.ToString();
                        mySettings.Add(ownIDName, ownId);

                    }
                    if (mySettings.TryGetValue<string>(phoneNumberHashName, out phoneNumberHash))
                    {
                        phoneNumberHash = (string)mySettings[phoneNumberHashName];
                    }
                    else
                    {

                        // The stored value is an uppercase hex SHA-256 of a random GUID string
                        // encoded as big-endian UTF-16. Each byte is formatted with "{0:X}"
                        // without padding, so 0x0A becomes "A", and the 32-byte hash yields
                        // between 32 and 64 characters.
                        string hashSeed = Guid.NewGuid().ToString();
                        
                        System.Security.Cryptography.SHA256Managed sha = new System.Security.Cryptography.SHA256Managed();
                        Byte[] hash = sha.ComputeHash(Encoding.BigEndianUnicode.GetBytes(hashSeed));
                        StringBuilder stringBuilder = new StringBuilder();
                        foreach (Byte hashByte in hash)
                            stringBuilder.Append(String.Format("{0:X}", hashByte));
                        phoneNumberHash = stringBuilder.ToString();
                        mySettings.Add(phoneNumberHashName, phoneNumberHash);

                    }
                    // Save writes both keys to storage. Without it, the values added above would
                    // exist only for this run.
                    mySettings.Save();
                }
                catch (IsolatedStorageException ex)
                {
                    // Both catch blocks log the same way. Exception.Data is passed as the response
                    // text and the stack trace in the XML slot, and the constructor then returns
                    // with any value not yet loaded left null.
                    string dataString = "";
                    if (ex.Data != null)
                    {
                        dataString = ex.Data.ToString();
                    }
                    ErrorLog.PutError("Error processing settings.", ex.Message, dataString, ex.StackTrace, somaAd);
                }

                catch (Exception ex)
                {
                    string dataString ="";
                    if (ex.Data != null)
                    {
                        dataString = ex.Data.ToString();
                    }
                    ErrorLog.PutError("Error processing settings.", ex.Message, dataString, ex.StackTrace, somaAd);
                }
            }

        }

        public void Close()
        {
 
        }
    }

}
