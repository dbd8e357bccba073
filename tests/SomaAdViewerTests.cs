/*
 * Runs each feature of SomaAdViewer end to end against a local ad server and records what the
 * control shows and sends. The static constructor runs once before any test. It writes the image
 * files and the ads list, starts Server on a free loopback port, publishes that server's address
 * in SOMA_AD_SERVER, creates the Application and captures console output. Each test builds a
 * viewer through Viewer, waits for shown pages with Next, shortens the refresh through AdsOf, and
 * reads the queries the server received through Requests. Tests run one at a time because they
 * share Server, Output, Application.Current.RootVisual and static settings such as
 * GeoCoordinateWatcher.DeviceLocation.
 */
using System;
using System.Collections.Concurrent;
using System.Device.Location;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using SkiaSharp;
using SOMAWP7;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SOMAWP7.Tests
{
    /// <summary>
    /// Each feature of the control, run as an app runs it, against the stand-in ad server.
    /// </summary>
    public class SomaAdViewerTests
    {
        /// <summary>
        /// Shared by every test; its Requests list holds each query string received, and Requests
        /// reads it under a lock on that list.
        /// </summary>
        private static readonly Stubs.AdServer Server;
        /// <summary>
        /// Collects all console output for the whole run and is never cleared. Tests look in it for
        /// the debug error report and the "WebBrowserTask opens" lines, so they check with
        /// Contains.
        /// </summary>
        private static readonly StringWriter Output = new StringWriter();

        /// <summary>
        /// Runs once, before the first test touches the class.
        /// </summary>
        static SomaAdViewerTests()
        {
            // SomaAd's requests block pool threads; enough of them keep each request from waiting ~0.5 s for a new one.
            ThreadPool.SetMinThreads(16, 16);
            // Each run writes into a new temp folder. The images are real PNGs so
            // BitmapImage.SetSource reads true sizes: 300×50 and 400×200. broken.png holds plain
            // text, so SKCodec.Create gives null and its size stays 0×0.
            string folder = Directory.CreateTempSubdirectory("somawp7").FullName;
            WriteImage(Path.Combine(folder, "small.png"), 300, 50);
            WriteImage(Path.Combine(folder, "large.png"), 400, 200);
            File.WriteAllText(Path.Combine(folder, "broken.png"), "no image");
            // Each line is adspace|kind|content|click address. Lines that share an adspace are
            // answered in turn and wrap round: 203 gives one, two, then one again. The first 204
            // answer names an image that does not exist. Adspace 299 has no line, and the tests
            // expect error 42 for it.
            File.WriteAllLines(Path.Combine(folder, "ads.txt"), new[]
            {
                "201|IMG|small.png|http://ads.example/201",
                "202|TXT|Text ad <b>202</b>|http://ads.example/202",
                "203|TXT|Refresh one|http://ads.example/203",
                "203|TXT|Refresh two|http://ads.example/203",
                "204|IMG|missing.png|http://ads.example/204",
                "204|TXT|Back after a failure|http://ads.example/204",
                "205|TXT|Targeted|http://ads.example/205",
                "206|TXT|Located|http://ads.example/206",
                "207|IMG|small.png|http://ads.example/207?image=1&b=2",
                "207|TXT|Tap text|http://ads.example/207?text=1",
                "208|TXT|Popup|http://ads.example/208",
                "209|TXT|Stop one|http://ads.example/209",
                "209|TXT|Stop two|http://ads.example/209",
                "210|IMG|small.png|http://ads.example/210",
                "211|IMG|large.png|http://ads.example/211",
                "211|IMG|broken.png|http://ads.example/211",
            });
            // Binding port 0 lets the system pick a free port; the listener is stopped so AdServer
            // can bind the same port.
            TcpListener freePort = new TcpListener(IPAddress.Loopback, 0);
            freePort.Start();
            int port = ((IPEndPoint)freePort.LocalEndpoint).Port;
            freePort.Stop();
            Server = new Stubs.AdServer(port, Path.Combine(folder, "ads.txt"));
            Server.Start();
            // The trailing slash is part of the address the control is given.
            Environment.SetEnvironmentVariable("SOMA_AD_SERVER", "http://127.0.0.1:" + port + "/");
            // Application.Current must exist before any viewer: ActualWidth and ActualHeight fall
            // back to its Host, and the tests set RootVisual and Resources through it.
            new Application();
            // Synchronized because the dispatcher thread and pool threads write to the console at
            // once.
            Console.SetOut(TextWriter.Synchronized(Output));
        }

        /// <summary>
        /// Encodes a blank width×height bitmap as PNG, so only its stored size matters to the
        /// tests.
        /// </summary>
        private static void WriteImage(string file, int width, int height)
        {
            using (SKBitmap bitmap = new SKBitmap(width, height))
            using (SKData data = bitmap.Encode(SKEncodedImageFormat.Png, 100))
            {
                File.WriteAllBytes(file, data.ToArray());
            }
        }

        /// <summary>
        /// A viewer on a shown page, 80 high, for the adspace; each page that its browser shows goes into pages.
        /// </summary>
        private static SomaAdViewer Viewer(int adspace, BlockingCollection<string> pages)
        {
            SomaAdViewer viewer = new SomaAdViewer();
            // A height of 80 makes ActualHeight 80. Width has no own value, so it resolves through
            // the grid to the screen's 480.
            viewer.Height = 80;
            Grid page = new Grid();
            page.Children.Add(viewer);
            // Makes the grid the shown page.
            Application.Current.RootVisual = page;
            viewer.Pub = 1;
            viewer.Adspace = adspace;
            WebBrowser browser = Browser(viewer);
            // Each completed load saves the browser's page as a string. The handler may run on any
            // thread, which BlockingCollection allows.
            browser.LoadCompleted += (sender, e) => pages.Add(browser.SaveToString());
            return viewer;
        }

        private static WebBrowser Browser(SomaAdViewer viewer)
        {
            // webBrowserAdImage is the name of the browser in the control's XAML; FindName gives
            // null for an unknown name.
            return (WebBrowser)viewer.FindName("webBrowserAdImage");
        }

        private static string Next(BlockingCollection<string> shown)
        {
            string page;
            // Waits at most 10 s and fails the test if no page arrives by then.
            Assert.True(shown.TryTake(out page, 10000), "no page shown");
            return page;
        }

        /// <summary>
        /// The viewer's SomaAd, for an interval under the viewer's floor of 60000 ms.
        /// </summary>
        private static SomaAd AdsOf(SomaAdViewer viewer)
        {
            // Reads the private field somaAd by reflection. If the field is renamed, GetField
            // returns null and GetValue throws.
            return (SomaAd)typeof(SomaAdViewer).GetField("somaAd", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(viewer);
        }

        private static string[] Requests(string adspace)
        {
            lock (Server.Requests)
            {
                // The trailing "&" keeps adspaces apart: "adspace=20&" does not match
                // "adspace=201&...". ToArray copies the matches while the lock is held.
                return Server.Requests.Where(query => query.Contains("adspace=" + adspace + "&")).ToArray();
            }
        }

        [Fact]
        public void ImageAdIsStoredAndShownAtItsRealSize()
        {
            BlockingCollection<string> pages = new BlockingCollection<string>();
            SomaAdViewer viewer = Viewer(201, pages);
            int newAds = 0;
            viewer.NewAdAvailable += (sender, e) => newAds++;
            viewer.StartAds();
            string page = Next(pages);
            viewer.Dispose();

            Assert.Equal(1, newAds);
            // small.png is 300×50, which fits inside the 480×80 viewer, so the page is expected at
            // the image's own size. The default background is #00000000.
            Assert.Contains("width=300, height=50,", page);
            Assert.Contains("BGCOLOR=#00000000><img src=\"small.png\"", page);
            // The downloaded image is kept in isolated storage under the SOMA folder.
            Assert.True(IsolatedStorageFile.GetUserStoreForApplication().FileExists("SOMA\\small.png"));
            Assert.Equal(Visibility.Visible, Browser(viewer).Visibility);
        }

        [Fact]
        public void TextAdIsShownFromItsText()
        {
            BlockingCollection<string> pages = new BlockingCollection<string>();
            SomaAdViewer viewer = Viewer(202, pages);
            viewer.StartAds();
            string page = Next(pages);
            viewer.Dispose();

            Assert.Contains("<title>Ralvato Ad Text</title>", page);
            // The ad text goes into the body as it was sent, with its <b> tags kept.
            Assert.Contains("<body>Text ad <b>202</b>", page);
        }

        [Fact]
        public void ImageSizePicksThePageSize()
        {
            BlockingCollection<string> pages = new BlockingCollection<string>();
            SomaAdViewer viewer = Viewer(211, pages);
            viewer.StartAds();
            string large = Next(pages);
            // Shortening the interval brings the second line, broken.png, soon.
            AdsOf(viewer).AdInterval = 300;
            string broken = Next(pages);
            viewer.Dispose();

            // 400×200 is taller than the viewer's 80, so the page takes the viewer's 480×80.
            Assert.Contains("width=480, height=80,", large);
            // broken.png reads as 0×0, and the test expects 300×50 for it.
            Assert.Contains("width=300, height=50,", broken);
        }

        [Fact]
        public void AdsRefreshEveryIntervalUntilDispose()
        {
            BlockingCollection<string> pages = new BlockingCollection<string>();
            SomaAdViewer viewer = Viewer(203, pages);
            viewer.StartAds();
            Assert.Contains("Refresh one", Next(pages));
            // Set after the first ad, so the two lines that follow come about 200 ms apart; one,
            // two, one shows the answers rotating.
            AdsOf(viewer).AdInterval = 200;
            Assert.Contains("Refresh two", Next(pages));
            Assert.Contains("Refresh one", Next(pages));
            viewer.Dispose();
            // The 300 ms lets any request already started finish before the count. The 600 ms that
            // follows covers three 200 ms intervals, with no new request expected.
            Thread.Sleep(300);
            int requests = Requests("203").Length;
            Thread.Sleep(600);

            Assert.Equal(requests, Requests("203").Length);
        }

        [Fact]
        public void ServerErrorRaisesAdErrorAndShowsTheErrorPage()
        {
            BlockingCollection<string> pages = new BlockingCollection<string>();
            // 299 has no ad, so the server answers with an error.
            SomaAdViewer viewer = Viewer(299, pages);
            viewer.ShowErrors = true;
            string error = null;
            viewer.AdError += (sender, code, description) => error = code + ": " + description;
            viewer.StartAds();
            string page = Next(pages);
            viewer.Dispose();

            Assert.Equal("42: no ad is available for adspace 299", error);
            // ShowErrors makes the browser show an error page carrying the code.
            Assert.Contains("<p>Error Code: 42</p>", page);
        }

        [Fact]
        public void FailedRequestIsReportedInDebugAndTheNextAnswerShows()
        {
            BlockingCollection<string> pages = new BlockingCollection<string>();
            SomaAdViewer viewer = Viewer(204, pages);
            viewer.Debug = true;
            string error = null;
            viewer.AdError += (sender, code, description) => error = code + ": " + description;
            viewer.StartAds();
            // The first answer names missing.png, so fetching the ad fails with a WebException.
            // The 200 ms interval makes the retry show the next line.
            AdsOf(viewer).AdInterval = 200;
            string page = Next(pages);
            viewer.Dispose();

            Assert.StartsWith("WebException: ", error);
            // Debug writes an error report, including the adspace, to the console.
            Assert.Contains("To: errors@adsdk.example\nSubject: SOMA Error Report\nBody:  SOMA Error ", Output.ToString());
            Assert.Contains("Adspace:204\r\n\r\nError: Failure while getting ad", Output.ToString());
            Assert.Contains("Back after a failure", page);
        }

        [Fact]
        public void TargetingSetBeforeOrAfterStartGoesWithTheRequest()
        {
            BlockingCollection<string> pages = new BlockingCollection<string>();
            SomaAdViewer viewer = Viewer(205, pages);
            viewer.Age = 30;
            viewer.Gender = "f";
            // "x" does not replace "f": the request still carries gender=f.
            viewer.Gender = "x";
            viewer.Kws = "coffee tea";
            viewer.Qs = "latte";
            viewer.Country = "USA";
            viewer.Countrycode = "US";
            viewer.State = "WA";
            viewer.Zip = "98101";
            viewer.StartAds();
            Next(pages);
            // Requests("205").Last() is the query sent for the first ad.
            string before = Requests("205").Last();
            viewer.City = "Seattle";
            viewer.Gps = "47.6,-122.3";
            AdsOf(viewer).AdInterval = 200;
            Next(pages);
            viewer.Dispose();

            // The expected order: pub, adspace, then the screen's 480×800, ownid, hash, and the
            // targeting values. kws has its space encoded as "+".
            Assert.Matches("^\\?pub=1&adspace=205&width=480&height=800&ownid=[^&]+&hash=[^&]+&age=30&gender=f&kws=coffee\\+tea&qs=latte&country=USA&countrycode=US&state=WA&zip=98101$", before);
            // City and Gps set after StartAds go with the next request. City sits between qs and
            // country, and the comma in gps is encoded as %2C.
            Assert.EndsWith("&qs=latte&city=Seattle&country=USA&countrycode=US&state=WA&zip=98101&gps=47.6%2C-122.3", Requests("205").Last());
        }

        [Fact]
        public void DevicePositionGoesAsGpsOnlyWithLocationUseOK()
        {
            // DeviceLocation is static, so the finally block puts it back to Unknown so that later
            // tests see no position.
            GeoCoordinateWatcher.DeviceLocation = new GeoCoordinate(47.61, -122.33);
            try
            {
                BlockingCollection<string> pages = new BlockingCollection<string>();
                SomaAdViewer located = Viewer(206, pages);
                located.StartAds();
                Next(pages);
                located.Dispose();
                // 47.61, -122.33 is sent as gps=47.61%2C-122.33.
                Assert.EndsWith("&gps=47.61%2C-122.33", Requests("206").Last());

                // Reuses pages, which the first viewer's load has already emptied through Next.
                SomaAdViewer unlocated = Viewer(206, pages);
                unlocated.LocationUseOK = false;
                unlocated.StartAds();
                Next(pages);
                unlocated.Dispose();
                Assert.DoesNotContain("gps=", Requests("206").Last());
            }
            finally
            {
                GeoCoordinateWatcher.DeviceLocation = GeoCoordinate.Unknown;
            }
        }

        [Fact]
        public void DeviceIdentityIsStoredAndSentWithEachRequest()
        {
            BlockingCollection<string> pages = new BlockingCollection<string>();
            SomaAdViewer viewer = Viewer(202, pages);
            viewer.StartAds();
            Next(pages);
            viewer.Dispose();
            string first = Requests("202").Last();
            viewer = Viewer(202, pages);
            viewer.StartAds();
            Next(pages);
            viewer.Dispose();

            IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
            // ownid and hash come from the application settings keys ownID and phoneNumberHash.
            Assert.Equal(settings["ownID"], System.Web.HttpUtility.ParseQueryString(first)["ownid"]);
            Assert.Equal(settings["phoneNumberHash"], System.Web.HttpUtility.ParseQueryString(first)["hash"]);
            // The second viewer's request equals the first, so the identity is read back from
            // settings and not made anew.
            Assert.Equal(first, Requests("202").Last());
        }

        [Fact]
        public void TapRaisesAdClickAndOpensTheAdsAddress()
        {
            BlockingCollection<string> pages = new BlockingCollection<string>();
            SomaAdViewer viewer = Viewer(207, pages);
            FrameworkElement rectangle = (FrameworkElement)viewer.FindName("rectangleForGestures");
            int clicks = 0;
            viewer.AdClick += (sender, e) => clicks++;
            viewer.StartAds();
            Next(pages);
            // The first tap is on the image ad, whose address keeps its "&" as sent. The interval
            // is set after the tap, so the text ad shows next and takes the second tap.
            rectangle.Touch();
            AdsOf(viewer).AdInterval = 200;
            Next(pages);
            rectangle.Touch();
            viewer.Dispose();

            Assert.Equal(2, clicks);
            Assert.Contains("WebBrowserTask opens http://ads.example/207?image=1&b=2\n", Output.ToString());
            Assert.Contains("WebBrowserTask opens http://ads.example/207?text=1\n", Output.ToString());
        }

        [Fact]
        public void PopupAdRisesOnLoadAndLowersAfterItsDuration()
        {
            BlockingCollection<string> pages = new BlockingCollection<string>();
            SomaAdViewer viewer = Viewer(208, pages);
            FrameworkElement rectangle = (FrameworkElement)viewer.FindName("rectangleForGestures");
            viewer.PopupAd = true;
            viewer.PopupAdDuration = 1;
            double[] started = null;
            // StartAds runs on the dispatcher thread. That thread runs its actions one after
            // another, so the heights are read before any action StartAds queues can run.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                viewer.StartAds();
                started = new[] { Browser(viewer).Height, rectangle.Height };
            });
            Next(pages);
            double[] risen = { Browser(viewer).Height, rectangle.Height };
            // Waits long enough for the popup to be lowered. Storyboard.Begin sets each To at
            // once, so no animation time passes.
            Thread.Sleep(10500);
            viewer.Dispose();

            Assert.Equal(new double[] { 0, 0 }, started);
            // Once the ad has loaded, both the browser and the tap rectangle stand at 100.
            Assert.Equal(new double[] { 100, 100 }, risen);
            Assert.Equal(new double[] { 0, 0 }, new[] { Browser(viewer).Height, rectangle.Height });
        }

        [Fact]
        public void StoppedViewerShowsNoAdsUntilStartedAgain()
        {
            BlockingCollection<string> pages = new BlockingCollection<string>();
            SomaAdViewer viewer = Viewer(209, pages);
            viewer.StartAds();
            Assert.Contains("Stop one", Next(pages));
            viewer.StopAds();
            AdsOf(viewer).AdInterval = 200;
            // With the interval at 200, 700 ms would have brought several ads if the viewer were
            // still running.
            Thread.Sleep(700);
            Assert.Equal("stopped", viewer.Status);
            Assert.Equal(Visibility.Collapsed, Browser(viewer).Visibility);
            Assert.Empty(pages);

            // Going back to 60000 and waiting 300 ms lets any cycle still on the 200 ms interval
            // pass before the count. A request made by StartAds itself would then show as a
            // change.
            AdsOf(viewer).AdInterval = 60000;
            Thread.Sleep(300);
            int requests = Requests("209").Length;
            viewer.StartAds();
            Thread.Sleep(300);
            Assert.Equal(requests, Requests("209").Length);
            AdsOf(viewer).AdInterval = 200;
            // Either line of 209 may come next, so only "Stop" is checked.
            Assert.Contains("Stop", Next(pages));
            viewer.Dispose();
            // After Dispose the browser is visible again.
            Assert.Equal(Visibility.Visible, Browser(viewer).Visibility);
        }

        [Fact]
        public void BackgroundColourOrThemeFillsTheImagePage()
        {
            BlockingCollection<string> pages = new BlockingCollection<string>();
            SomaAdViewer viewer = Viewer(210, pages);
            viewer.BackgroundColor = "#FF112233";
            viewer.StartAds();
            string colour = Next(pages);
            // "Theme" makes the page take PhoneBackgroundColor from the application's resources,
            // so the second page shows #FFFFFFFF.
            viewer.BackgroundColor = "Theme";
            Application.Current.Resources["PhoneBackgroundColor"] = "#FFFFFFFF";
            AdsOf(viewer).AdInterval = 200;
            string theme = Next(pages);
            viewer.Dispose();
            // Leaves PhoneBackgroundColor at #FF000000 for the tests that follow.
            Application.Current.Resources["PhoneBackgroundColor"] = "#FF000000";

            Assert.Contains("BGCOLOR=#FF112233>", colour);
            Assert.Contains("BGCOLOR=#FFFFFFFF>", theme);
        }
    }
}
