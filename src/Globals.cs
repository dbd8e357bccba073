using System;

namespace SOMAWP7
{
    /// <summary>
    /// Values that SomaAd and SomaAdViewer share.
    /// </summary>
    class Globals
    {
        /// <summary>
        /// The isolated storage folder of the ad images and html pages.
        /// </summary>
        public static string appPath = "SOMA";

        /// <summary>
        /// The number of the next html page.
        /// </summary>
        public static int htmlFileCount = 0;

        /// <summary>
        /// The SDK assembly's full name, for error reports.
        /// </summary>
        public static string MyFullName = typeof(Globals).Assembly.FullName;

        /// <summary>
        /// The Ralvato ad server; the environment variable SOMA_AD_SERVER points it at another, such as the stand-in.
        /// </summary>
        public static string adServer = Environment.GetEnvironmentVariable("SOMA_AD_SERVER") ?? "http://soma.ralvato.com/";
    }
}
