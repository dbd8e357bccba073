// Stand-in for the Ralvato ad server: answers ad requests on 127.0.0.1 from an ads file,
// one line an ad: adspace|IMG|image file beside the ads file|click-through address,
// or adspace|TXT|text|click-through address. It serves the image files too.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;

namespace Stubs
{
    /// <summary>
    /// The stand-in server: each adspace's ads in turn, errors when pub or adspace is missing or nothing is listed.
    /// </summary>
    public class AdServer
    {
        private HttpListener listener = new HttpListener();
        private Dictionary<string, int> nextAd = new Dictionary<string, int>();
        private string address;
        private string adsFile;

        public AdServer(int port, string adsFile)
        {
            this.adsFile = Path.GetFullPath(adsFile);
            address = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(address);
        }

        /// <summary>
        /// The query of each ad request, in order.
        /// </summary>
        public List<string> Requests
        {
            get { return _requests; }
        }
        private List<string> _requests = new List<string>();

        public static void Main(string[] args)
        {
            AdServer server = new AdServer(int.Parse(args[0]), args[1]);
            server.Start();
            Console.WriteLine("Ad server stand-in on " + server.address + " serving " + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            Thread thread = new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        Answer(listener.GetContext());
                    }
                    catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException)
                    {
                    }
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Answer(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            byte[] body;
            if (path.StartsWith("/images/"))
            {
                string file = Path.Combine(Path.GetDirectoryName(adsFile), Path.GetFileName(path));
                if (!File.Exists(file))
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    return;
                }
                body = File.ReadAllBytes(file);
                context.Response.ContentType = Path.GetExtension(file) == ".gif" ? "image/gif" : Path.GetExtension(file) == ".png" ? "image/png" : "image/jpeg";
            }
            else
            {
                lock (_requests)
                {
                    _requests.Add(context.Request.Url.Query);
                }
                body = Encoding.UTF8.GetBytes(AdAnswer(context.Request.QueryString["pub"], context.Request.QueryString["adspace"]));
                context.Response.ContentType = "text/xml";
            }
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        /// <summary>
        /// The answer in the wire format: the adspace's next ad, or an error.
        /// </summary>
        private string AdAnswer(string pub, string adspace)
        {
            if (String.IsNullOrEmpty(pub) || String.IsNullOrEmpty(adspace))
            {
                return Error("41", "pub and adspace are required");
            }
            string[][] ads = File.ReadAllLines(adsFile).Select(line => line.Split('|')).Where(ad => ad.Length == 4 && ad[0].Trim() == adspace).ToArray();
            if (ads.Length == 0)
            {
                return Error("42", "no ad is available for adspace " + adspace);
            }
            string[] next;
            lock (nextAd)
            {
                int count;
                nextAd.TryGetValue(adspace, out count);
                nextAd[adspace] = count + 1;
                next = ads[count % ads.Length].Select(part => SecurityElement.Escape(part.Trim())).ToArray();
            }
            string content = next[1] == "IMG" ? "<link>" + address + "images/" + next[2] + "</link>" : "<text>" + next[2] + "</text>";
            return "<response><status>success</status><ad type=\"" + next[1] + "\">" + content + "<target>" + next[3] + "</target></ad></response>";
        }

        private static string Error(string code, string description)
        {
            return "<response><status>error</status><error><code>" + code + "</code><desc>" + SecurityElement.Escape(description) + "</desc></error></response>";
        }
    }
}
