/*
 * Tests the Settings window: choosing the default citation style, adding a style found by search,
 * the screen overlay colour, and checking for updates. Start opens the database, starts the
 * overlay and loads DataStore in that order before any window opens. Seed stores two reference
 * formats with chosen Default flags, and Stored reads the saved list back so each test can compare
 * it after OK. The update test runs a local node server as the appcast feed on a free port and
 * kills it in finally.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using AppKit;
using CalroRo.Helpers;
using DalsaLor.Helpers;
using DalsaLor.Models;
using DalsaLor.Overlay;
using ObjCRuntime;
using SparkleSharp;
using Xunit;

namespace DalsaLor.Tests
{
    // Settings, citation styles and updates, behind the licence window: SettingsView and CitationStyleSelector from Main.storyboard,
    // driven with the stand-in's commands, on what the main window's start leaves (the database opened by the
    // licence check, the overlay started clear, DataStore.OnStartUp).
    public class SettingsJobsTests : TestApp
    {
        /// <summary>
        /// Display names of the two citation styles that the combo lists.
        /// </summary>
        const string Apa = "American Psychological Association 7th edition", Harvard = "Cite Them Right 12th edition (author-date/Harvard)";

        static void Start()
        {
            DBContext.GetInstance();
            OverlayHelper.StartOverlay();
            DataStore.OnStartUp();
        }

        /// <summary>
        /// The reference setting is stored as an XML-serialised list of formats.
        /// </summary>
        static List<ReferenceFormats> Stored() => XmlHelper.XmlDeserializeFromString<List<ReferenceFormats>>(DatabaseHelper.Settings_Get_Reference());

        /// <summary>
        /// The combo's dump line, ending with its items and selected index.
        /// </summary>
        static string Combo() => Regex.Match(Cmd("dump"), "comboBox cmbRefrenceSettings .*").Value;

        /// <summary>
        /// The overlay colour as A:R:G:B text, for example "0.3:1:0:0" for red.
        /// </summary>
        static string Overlay() => RGBA.NSColorToRGBA(OverlayHelper.GetColor()).ToString();

        /// <summary>
        /// defaults[0] sets the first style's Default flag and defaults[1] the second's.
        /// </summary>
        static void Seed(params bool[] defaults) => ReferenceHelper.SetFormats(new List<ReferenceFormats> {
            new ReferenceFormats { Name = Apa, CslName = "apa.csl", Default = defaults[0] },
            new ReferenceFormats { Name = Harvard, CslName = "harvard1.csl", Default = defaults[1] } });

        [Fact]
        public void TheChosenStyleBecomesTheOnlyStoredDefault()
        {
            Start();
            Seed(true, false);
            try
            {
                Open<NSViewController>("SettingsView");
                Assert.EndsWith($"items [{Apa}, {Harvard}] selected 0", Combo());
                Cmd("choose cmbRefrenceSettings " + Harvard);
                Assert.Equal("window closed: SettingsView", Cmd("click OK"));
                // After OK, Harvard is the only stored default, and the APA entry keeps its
                // CslName with Default false.
                Assert.Equal(new[] { "apa.csl False", "harvard1.csl True" }, Stored().Select(f => f.CslName + " " + f.Default));
            }
            finally { CloseAll(); }
        }

        [Fact]
        public void TheOlderJsonValueIsReplacedByTheDefaultList()
        {
            Start();
            // Before Settings opens, the stored value is JSON starting with the APA entry. Opening
            // Settings replaces it with the XML default list holding APA alone as default.
            Assert.StartsWith("[{\"Name\":\"" + Apa, DatabaseHelper.Settings_Get_Reference());
            try
            {
                Open<NSViewController>("SettingsView");
                Assert.EndsWith($"items [{Apa}] selected 0", Combo());
                Assert.Equal(new[] { "apa.csl True" }, Stored().Select(f => f.CslName + " " + f.Default));
            }
            finally { CloseAll(); }
        }

        [Fact]
        public void OkLeavesASingleDefaultWhenSeveralWereStored()
        {
            Start();
            Seed(true, true);
            try
            {
                Open<NSViewController>("SettingsView");
                // With two defaults stored, the combo selects nothing (-1). Choosing index 0 and
                // pressing OK leaves only APA as default.
                Assert.EndsWith("selected -1", Combo());
                Cmd("choose cmbRefrenceSettings 0");
                Cmd("click OK");
                Assert.Equal(new[] { Apa }, Stored().Where(f => f.Default).Select(f => f.Name));
            }
            finally { CloseAll(); }
        }

        [Fact]
        public void AStyleSearchedOnTheCitationServerJoinsTheList()
        {
            Start();
            try
            {
                Open<NSViewController>("SettingsView");
                Cmd("click btnAddStyle");
                // The row count must be at least 1, and the status line must report the same
                // number. A search with "&" finds none, while "harvard" finds exactly one row with
                // none selected.
                string list = Cmd("dump"), rows = Regex.Match(list, "tblResults rows ([1-9]\\d*)").Groups[1].Value;
                Assert.Contains("txtStatus = \"Total Styles Available: " + rows + "\"", list);
                Cmd("type txtSearch harvard & vancouver");
                Cmd("click btnSearch");
                Assert.Contains("tblResults rows 0", Cmd("dump"));
                Cmd("type txtSearch harvard");
                Cmd("click btnSearch");
                Assert.Matches($"tblResults rows 1 selected -1\\s+textField \"{Regex.Escape(Harvard)}\"", Cmd("dump"));
                Cmd("pick tblResults 0");
                Assert.Equal("window closed: CitationStyleSelector", Cmd("click btnSelect"));
                // The picked style joins the combo while the selection stays on APA, and OK stores
                // both CslNames.
                Assert.EndsWith($"items [{Apa}, {Harvard}] selected 0", Combo());
                Cmd("click OK");
                Assert.Equal(new[] { "apa.csl", "harvard1.csl" }, Stored().Select(f => f.CslName));
            }
            finally { CloseAll(); }
        }

        [Fact]
        public void SelectWithNoRowPickedAddsNothing()
        {
            Start();
            try
            {
                Open<NSViewController>("SettingsView");
                Cmd("click btnAddStyle");
                // Select with no row picked still closes the selector but adds nothing.
                Assert.Equal("window closed: CitationStyleSelector", Cmd("click btnSelect"));
                Assert.EndsWith($"items [{Apa}] selected 0", Combo());
            }
            finally { CloseAll(); }
        }

        [Fact]
        public void TheOverlayIsTurnedOnRecolouredWithinItsAlphaBoundAndOff()
        {
            Start();
            try
            {
                Open<NSViewController>("SettingsView");
                Assert.Contains("btnEnableOverlay \"Screen overlay\" off", Cmd("dump"));
                Cmd("check btnEnableOverlay on");
                // Turning the overlay on gives white at alpha 0.3. #FF000080, with alpha 0.5, is
                // held at 0.3, while #00FF0033, with alpha 0.2, keeps it. Turning it off sets
                // alpha 0 and white, and colour changes while it is off are ignored.
                Assert.Equal("0.3:1:1:1", Overlay());
                Cmd("colour clrOverlayColor #FF000080");
                Assert.Equal("0.3:1:0:0", Overlay());
                Cmd("colour clrOverlayColor #00FF0033");
                Assert.Equal("0.2:0:1:0", Overlay());
                Cmd("check btnEnableOverlay off");
                Assert.Equal("0:1:1:1", Overlay());
                Cmd("colour clrOverlayColor #0000FF80");
                Assert.Equal("0:1:1:1", Overlay());
            }
            finally { CloseAll(); }
        }

        [Fact]
        public void SettingsReopenedShowTheOverlayOnInItsColour()
        {
            Start();
            try
            {
                Open<NSViewController>("SettingsView");
                Cmd("check btnEnableOverlay on");
                Cmd("colour clrOverlayColor #0000FF");
                Cmd("click OK");
                Open<NSViewController>("SettingsView");
                // Reopened, the window shows the overlay on in blue, with alpha 0.3 × 255 ≈ 77 =
                // 0x4D.
                Assert.Contains("btnEnableOverlay \"Screen overlay\" on\n  colorWell clrOverlayColor colour #0000FF4D", Cmd("dump"));
            }
            finally { CloseAll(); }
        }

        // The menu's item, sent along the responder chain to a main ViewController that is not shown (shown, it
        // would open the modal licence window, which refuses menu commands); its constructor runs the start's check.
        [Fact]
        public void UpdatesAreCheckedFromTheMenuAndFromSettings()
        {
            Start();
            // Port 0 makes the system pick a free port; it is read and released, then passed to
            // the node server in STUB_PORT, with an appcast version of 1.0.0.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var start = new ProcessStartInfo("node", Path.Combine(RepoDir, "stubs/server/server.js")) { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["STUB_PORT"] = port.ToString();
            start.EnvironmentVariables["STUB_APPCAST_VERSION"] = "1.0.0";
            var feed = Process.Start(start);
            try
            {
                // Blocks until the server writes its first line, before the feed URL is set and
                // any request goes out.
                feed.StandardOutput.ReadLine();
                SUUpdater.SharedUpdater.FeedURL = $"http://127.0.0.1:{port}/appcast.xml";
                string said = Capture(() =>
                {
                    var main = NSStoryboard.MainStoryboard.InstantiateControllerWithIdentifier("ViewController");
                    // Building the ViewController fetches the appcast right away, which shows as
                    // the server's next output line; the test then waits half a second before
                    // sending the menu action.
                    Assert.Equal("GET /appcast.xml", feed.StandardOutput.ReadLine());
                    System.Threading.Thread.Sleep(500);
                    NSApplication.SharedApplication.SendAction(new Selector("checkUpdates:"), main, null);
                });
                Assert.Equal("alert: You're up to date! | DalsaLor 1.0.0 is currently the newest version available.", said.Trim());

                // With FeedURL cleared, the Settings window's button reports version 2.0.0 against
                // the installed 1.0.0.
                SUUpdater.SharedUpdater.FeedURL = null;
                Open<NSViewController>("SettingsView");
                Assert.Equal("alert: A new version 2.0.0 is available | DalsaLor 2.0.0 is now available (you have 1.0.0). Download it from http://127.0.0.1:8765/downloads/DalsaLor-2.0.0.dmg",
                    Cmd("click \"Check for Updates\""));
            }
            finally
            {
                // Clears the feed URL, kills the node process and closes windows even when an
                // assertion fails.
                SUUpdater.SharedUpdater.FeedURL = null;
                feed.Kill();
                CloseAll();
            }
        }
    }
}
