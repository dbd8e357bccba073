// The example app: does the host's part. It starts the stand-in ad server from an ads file, points
// SomaAd at it, shows a page holding a SomaAdViewer, prints what the viewer and the phone do, taps the ad once,
// then stops. Run: dotnet run --project example -- example/ads.txt [pub] [adspace]
using System;
using System.IO.IsolatedStorage;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using SOMAWP7;

namespace Example
{
    class Program
    {
        static void Main(string[] args)
        {
            // Binding to port 0 lets the system choose a free loopback port; the listener is
            // stopped once the port is read so the ad server can bind it.
            TcpListener freePort = new TcpListener(IPAddress.Loopback, 0);
            freePort.Start();
            int port = ((IPEndPoint)freePort.LocalEndpoint).Port;
            freePort.Stop();
            Stubs.AdServer server = new Stubs.AdServer(port, args[0]);
            server.Start();
            // The address uses the port chosen above, so the viewer's ad requests go to the local
            // server.
            Environment.SetEnvironmentVariable("SOMA_AD_SERVER", "http://127.0.0.1:" + port + "/");

            // Creating the Application makes it Application.Current, which the RootVisual
            // assignment below depends on.
            new Application();
            SomaAdViewer viewer = new SomaAdViewer();
            viewer.Height = 80;
            Grid page = new Grid();
            page.Children.Add(viewer);
            // Setting RootVisual raises Loaded on the page and on everything it holds, including
            // the viewer.
            Application.Current.RootVisual = page;
            // Only the ads file path in args[0] is required; Pub defaults to 1 and Adspace to 101.
            viewer.Pub = args.Length > 1 ? int.Parse(args[1]) : 1;
            viewer.Adspace = args.Length > 2 ? int.Parse(args[2]) : 101;

            // The first ad error or completed browser load sets this event, which releases the
            // wait below.
            AutoResetEvent shown = new AutoResetEvent(false);
            WebBrowser browser = (WebBrowser)viewer.FindName("webBrowserAdImage");
            viewer.NewAdAvailable += (sender, e) => Console.WriteLine("NewAdAvailable");
            viewer.AdClick += (sender, e) => Console.WriteLine("AdClick");
            viewer.AdError += (sender, code, description) =>
            {
                Console.WriteLine("AdError " + code + ": " + description);
                shown.Set();
            };
            browser.LoadCompleted += (sender, e) =>
            {
                Console.WriteLine("The browser shows (" + browser.Visibility + "):\n" + browser.SaveToString());
                shown.Set();
            };

            viewer.StartAds();
            // WaitOne returns false after 10000 ms without a signal, and the run goes on either
            // way.
            if (!shown.WaitOne(10000))
            {
                Console.WriteLine("No ad within 10 s");
            }
            Console.WriteLine("The ad server was asked: " + string.Join(" ", server.Requests));
            Console.WriteLine("Isolated storage holds: " + string.Join(", ", IsolatedStorageFile.GetUserStoreForApplication().GetFileNames()));
            Console.WriteLine("Tapping the ad");
            ((FrameworkElement)viewer.FindName("rectangleForGestures")).Touch();
            viewer.StopAds();
            viewer.Dispose();
            Console.WriteLine("Stopped: Status " + viewer.Status);
            server.Stop();
        }
    }
}
