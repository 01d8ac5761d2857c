// Stand-in for SparkleSharp (the Xamarin.Mac binding of Sparkle's SUUpdater), the members DalsaLor calls:
// SUUpdater.SharedUpdater, FeedURL, CheckForUpdatesInBackground() and CheckForUpdates(NSObject).
// FeedURL is Info.plist's SUFeedURL unless the appSetting SUFeedURL is set. A check fetches the appcast and
// compares its newest item's version with Info.plist's CFBundleVersion (dotted numeric parts). CheckForUpdates
// says the outcome in an NSAlert; in the background it is quiet unless a newer version is there.
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using AppKit;
using Foundation;

namespace SparkleSharp
{
    public class SUUpdater
    {
        static readonly XNamespace Sparkle = "http://www.andymatuschak.org/xml-namespaces/sparkle";
        static SUUpdater shared;
        string feedUrl;

        public static SUUpdater SharedUpdater => shared ?? (shared = new SUUpdater());

        public string FeedURL
        {
            get
            {
                if (feedUrl != null) return feedUrl;
                string setting = null;
                try { setting = ConfigurationManager.AppSettings["SUFeedURL"]; } catch (ConfigurationErrorsException) { }
                return string.IsNullOrWhiteSpace(setting) ? Info("SUFeedURL") : setting.Trim();
            }
            set { feedUrl = value; }
        }

        /// <summary>
        /// Sparkle shows its update window when a background check finds a newer version. This stub
        /// only writes a line to the console in that case.
        /// </summary>
        public void CheckForUpdatesInBackground()
        {
            Task.Run(() =>
            {
                try
                {
                    var newest = FetchNewest(out _);
                    if (newest != null && Compare(newest.Version, CurrentVersion) > 0)
                        Console.WriteLine($"SparkleSharp: a new version {newest.Display} of {AppName} is available (you have {CurrentVersion})");
                }
                catch (Exception) { } // a background check stays quiet, as Sparkle's does
            });
        }

        /// <summary>
        /// The appcast is fetched synchronously on the caller's thread. A newer version only gets
        /// an alert naming the download URL. Sparkle checks asynchronously and offers to download
        /// and install the update itself.
        /// </summary>
        public void CheckForUpdates(NSObject sender)
        {
            string current = CurrentVersion;
            Item newest;
            string download;
            try { newest = FetchNewest(out download); }
            catch (Exception ex)
            {
                Alert("Update Error!", "An error occurred in retrieving update information: " + ex.Message, NSAlertStyle.Warning);
                return;
            }
            if (newest != null && Compare(newest.Version, current) > 0)
                Alert($"A new version {newest.Display} is available",
                    $"{AppName} {newest.Display} is now available (you have {current}). Download it from {download}",
                    NSAlertStyle.Informational);
            else
                Alert("You're up to date!", $"{AppName} {current} is currently the newest version available.", NSAlertStyle.Informational);
        }

        class Item { public string Version, Display, Url; }

        Item FetchNewest(out string download)
        {
            string url = FeedURL;
            if (string.IsNullOrWhiteSpace(url)) throw new InvalidOperationException("no feed URL (SUFeedURL) is set");
            var request = WebRequest.Create(url);
            request.Timeout = 15000;
            string xml;
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                xml = reader.ReadToEnd();

            var items = XDocument.Parse(xml).Descendants("item").Select(item =>
            {
                var enclosure = item.Element("enclosure");
                string version = (string)enclosure?.Attribute(Sparkle + "version") ?? (string)item.Element(Sparkle + "version");
                string display = (string)enclosure?.Attribute(Sparkle + "shortVersionString")
                    ?? (string)item.Element(Sparkle + "shortVersionString") ?? version;
                return new Item { Version = version, Display = display, Url = (string)enclosure?.Attribute("url") };
            }).Where(i => !string.IsNullOrWhiteSpace(i.Version)).ToList();

            Item newest = null;
            foreach (var item in items)
                if (newest == null || Compare(item.Version, newest.Version) > 0) newest = item;
            download = newest?.Url;
            return newest;
        }

        // Dotted numeric compare: "1.10" > "1.9", "2.0" == "2", leading digits of each part count.
        static int Compare(string a, string b)
        {
            var x = Parts(a); var y = Parts(b);
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                long p = i < x.Length ? x[i] : 0, q = i < y.Length ? y[i] : 0;
                if (p != q) return p.CompareTo(q);
            }
            return 0;
        }

        static long[] Parts(string v) => (v ?? "").Trim().Split('.').Select(s =>
        {
            string digits = new string(s.Trim().TakeWhile(char.IsDigit).ToArray());
            return digits.Length == 0 ? 0L : long.Parse(digits.Length > 18 ? digits.Substring(0, 18) : digits);
        }).ToArray();

        static string CurrentVersion => Info("CFBundleVersion") ?? "0";

        static string AppName => Info("CFBundleName") ?? "DalsaLor";

        static string Info(string key)
        {
            try
            {
                string value = NSBundle.MainBundle.InfoDictionary[key]?.ToString();
                return string.IsNullOrWhiteSpace(value) ? null : value;
            }
            catch (Exception) { return null; }
        }

        static void Alert(string message, string informative, NSAlertStyle style)
        {
            var alert = new NSAlert { MessageText = message, InformativeText = informative, AlertStyle = style };
            alert.AddButton("OK");
            alert.RunModal();
        }
    }
}
