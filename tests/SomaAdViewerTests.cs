using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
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
    /// Each job of the control, run as an app runs it, against the stand-in ad server.
    /// </summary>
    public class SomaAdViewerTests
    {
        private static readonly Stubs.AdServer Server;
        private static readonly StringWriter Output = new StringWriter();

        static SomaAdViewerTests()
        {
            string folder = Directory.CreateTempSubdirectory("somawp7").FullName;
            WriteImage(Path.Combine(folder, "small.png"), 300, 50);
            WriteImage(Path.Combine(folder, "large.png"), 400, 200);
            File.WriteAllText(Path.Combine(folder, "broken.png"), "no image");
            File.WriteAllLines(Path.Combine(folder, "ads.txt"), new[]
            {
                "201|IMG|small.png|http://ads.example/201",
                "202|TXT|Text ad <b>202</b>|http://ads.example/202",
                "203|TXT|Refresh one|http://ads.example/203",
                "203|TXT|Refresh two|http://ads.example/203",
                "204|IMG|missing.png|http://ads.example/204",
                "204|TXT|Back after a failure|http://ads.example/204",
                "205|TXT|Targeted|http://ads.example/205",
                "207|IMG|small.png|http://ads.example/207?image=1&b=2",
                "207|TXT|Tap text|http://ads.example/207?text=1",
                "208|TXT|Popup|http://ads.example/208",
                "209|TXT|Stop one|http://ads.example/209",
                "209|TXT|Stop two|http://ads.example/209",
                "210|IMG|small.png|http://ads.example/210",
                "211|IMG|large.png|http://ads.example/211",
                "211|IMG|broken.png|http://ads.example/211",
            });
            TcpListener freePort = new TcpListener(IPAddress.Loopback, 0);
            freePort.Start();
            int port = ((IPEndPoint)freePort.LocalEndpoint).Port;
            freePort.Stop();
            Server = new Stubs.AdServer(port, Path.Combine(folder, "ads.txt"));
            Server.Start();
            Environment.SetEnvironmentVariable("SOMA_AD_SERVER", "http://127.0.0.1:" + port + "/");
            new Application();
            Console.SetOut(TextWriter.Synchronized(Output));
        }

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
            viewer.Height = 80;
            Grid page = new Grid();
            page.Children.Add(viewer);
            Application.Current.RootVisual = page;
            viewer.Pub = 1;
            viewer.Adspace = adspace;
            WebBrowser browser = Browser(viewer);
            browser.LoadCompleted += (sender, e) => pages.Add(browser.SaveToString());
            return viewer;
        }

        private static WebBrowser Browser(SomaAdViewer viewer)
        {
            return (WebBrowser)viewer.FindName("webBrowserAdImage");
        }

        private static string Next(BlockingCollection<string> shown)
        {
            string page;
            Assert.True(shown.TryTake(out page, 10000), "no page shown");
            return page;
        }

        /// <summary>
        /// The viewer's SomaAd, for an interval under the viewer's floor of 60000 ms.
        /// </summary>
        private static SomaAd AdsOf(SomaAdViewer viewer)
        {
            return (SomaAd)typeof(SomaAdViewer).GetField("somaAd", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(viewer);
        }

        private static string LastRequest(string adspace)
        {
            lock (Server.Requests)
            {
                return Server.Requests.FindLast(query => query.Contains("adspace=" + adspace + "&"));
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
            Assert.Contains("width=300, height=50,", page);
            Assert.Contains("BGCOLOR=#00000000><img src=\"small.png\"", page);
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
            Assert.Contains("<body>Text ad <b>202</b>", page);
        }

        [Fact]
        public void ImageSizePicksThePageSize()
        {
            BlockingCollection<string> pages = new BlockingCollection<string>();
            SomaAdViewer viewer = Viewer(211, pages);
            viewer.StartAds();
            string large = Next(pages);
            AdsOf(viewer).AdInterval = 300;
            string broken = Next(pages);
            viewer.Dispose();

            Assert.Contains("width=480, height=80,", large);
            Assert.Contains("width=300, height=50,", broken);
        }
    }
}
