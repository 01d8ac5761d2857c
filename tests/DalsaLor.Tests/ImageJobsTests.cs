/*
 * Tests the screen snip, the webcam capture, OCR and the ISBN lookup by sending text commands
 * through Cmd and reading the results back from the "dump" text and the database. Seed creates the
 * Thesis project with a Sources category and returns that category's id. MainWindow and
 * ProcessingWindow open a window, run the test's actions, and close every window in a finally
 * block, so a failed assertion does not leave windows behind for later tests. Field pulls a
 * control's quoted value out of the dump, and WaitFor polls until asynchronous work shows up.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using AppKit;
using CalroRo.Helpers;
using CoreGraphics;
using DalsaLor.Helpers;
using DalsaLor.Models;
using Foundation;
using Xunit;

namespace DalsaLor.Tests
{
    // Screen snip, webcam, OCR and ISBN, behind the licence window, driven by the stand-in's commands; screen and camera: stubs/devices.
    public class ImageJobsTests : TestApp
    {
        /// <summary>
        /// Matches a line such as `textField txtTitle = "..."` or the same for a comboBox and
        /// captures the quoted value, including escaped quotes. When no such control is dumped, the
        /// failed match's group gives "", so callers compare against "".
        /// </summary>
        static string Field(string name) => Regex.Match(Cmd("dump"), $"(?:textField|comboBox) {name} = \"((?:[^\"\\\\]|\\\\.)*)\"").Groups[1].Value;

        static List<Content> Stored() => DBContext.GetInstance().Content.ToList();

        // Runs main-thread work until the dump or what was printed shows the text.
        static string WaitFor(string text)
        {
            string seen = "";
            // Allows at most 300 rounds of a 100 ms wait, about 30 seconds. The last text seen is
            // returned even if it never contained the text, so the caller's assertion fails with
            // that text.
            for (int i = 0; i < 300 && !seen.Contains(text); i++) seen = Cmd("wait 100") + Cmd("dump");
            return seen;
        }

        /// <summary>
        /// Returns the id that Category_Add gives for Sources, so tests can compare it with a
        /// stored content's CategoryID.
        /// </summary>
        static string Seed() => DatabaseHelper.Category_Add(DatabaseHelper.Project_Add("Thesis", "11010", Guid.NewGuid().ToString()), "Sources", "#FF0000");

        static void MainWindow(Action drive)
        {
            TestApp.MainWindow();
            try { drive(); }
            finally { CloseAll(); }
        }

        // The processing window as the capture window hands it over.
        static void ProcessingWindow(Action drive)
        {
            // Single() throws unless exactly one project exists, so Seed must run before this.
            // DataStore.OnStartUp then reloads its cached lists from the database.
            var project = DBContext.GetInstance().Projects.ToList().Single().newId;
            DataStore.OnStartUp();
            var view = (ImageProcessingView)NSStoryboard.MainStoryboard.InstantiateControllerWithIdentifier("ImageProcessingID");
            view.CurrentProjectId = project;
            // Gives the view the picture in stubs/devices/camera.png before it is shown, the way
            // the capture window would.
            view.SetImage(new NSImage(NSData.FromFile(Path.Combine(RepoDir, "stubs/devices/camera.png"))));
            NSApplication.ShowViewController(view, true);
            try { drive(); }
            finally { CloseAll(); }
        }

        [Fact]
        public void SnipADraggedRectangleIntoACategory()
        {
            var sources = Seed();
            // Sets the title and link that the front browser window reports; the processing window
            // later fills txtTitle and txtLink from them.
            CaptureRulesTests.FrontWindow("Google Chrome", "Sea levels", "https://journal.example.org/sea");
            MainWindow(() =>
            {
                Assert.Contains("window opened: ScanWindowController", Cmd("click Snip"));
                // A drag with zero width and height prints nothing and opens nothing; only the
                // 360x40 rectangle opens the processing window, with an image of that size.
                Assert.Equal("", Cmd("drag 40 80 0 0"));
                Assert.Contains("window opened: ImageProcessingView (modal)", Cmd("drag 40 80 360 40"));
                Assert.Contains("imageView imgImage image 360x40", Cmd("dump"));
                Assert.Equal(("Sea levels", "https://journal.example.org/sea"), (Field("txtTitle"), Field("txtLink")));
                Cmd("choose cmbCategory Sources");
                Assert.Contains("window closed: ImageProcessingView", Cmd("click Save"));

                var content = Stored().Single();
                Assert.Equal((sources, "Sea levels"), (content.CategoryID, content.Title));
                Assert.StartsWith("image:", content.Data);
                // Stored picture data is "image:" followed by base64 JPEG. Substring(6) skips that
                // six-character prefix, and decoding it checks that the saved picture is still
                // 360x40.
                using (var jpeg = Image.FromStream(new MemoryStream(Convert.FromBase64String(content.Data.Substring(6)))))
                    Assert.Equal(new Size(360, 40), jpeg.Size);
                Assert.Contains("button \"Sources (1)\"", Cmd("dump"));
            });
        }

        [Fact]
        public void WebcamCountsDownTakesClearsAndHandsThePictureOn()
        {
            Seed();
            MainWindow(() =>
            {
                Cmd("click Image");
                // The device list fills in asynchronously, so the test waits for the camera's name
                // to appear.
                Assert.Contains("cboDevices = \"Stand-in Camera\" items [Stand-in Camera] selected 0", WaitFor("Stand-in Camera"));
                // The same device is chosen twice, and then only one preview sublayer may exist,
                // so choosing a device again must not stack a second layer.
                Cmd("choose cboDevices 0\nchoose cboDevices 0");
                var webcam = (NSView)typeof(ImageCaptureView).GetProperty("WebcamSubView", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(NSApplication.FrontWindow.ContentViewController);
                Assert.Single(webcam.Layer.Sublayers);
                Cmd("choose cboCountdown 3");
                Cmd("click Take Capture");
                var counts = new List<string> { Field("lblCountdown") };
                // Polls at most 100 times at 100 ms and records each new countdown label value in
                // order. The expected sequence is 3, 2, 1 and then an empty label once the picture
                // exists.
                for (int i = 0; i < 100 && !Cmd("dump").Contains("imgCapture image"); i++)
                {
                    Cmd("wait 100");
                    if (Field("lblCountdown") != counts.Last()) counts.Add(Field("lblCountdown"));
                }
                Assert.Equal(new[] { "3", "2", "1", "" }, counts);
                Assert.Contains("imageView imgCapture image 480x360", Cmd("dump"));

                Cmd("click Clear Image");
                // Clearing hides the picture and brings back Take Capture, and Use Image stays
                // disabled until another picture is taken.
                Assert.Contains("imageView imgCapture no image hidden", WaitFor("Take Capture"));
                Assert.Contains("\"Use Image\" disabled", Cmd("dump"));
                Cmd("choose cboCountdown -");
                Cmd("click Take Capture");
                WaitFor("Clear Image");
                Assert.Contains("window closed: ImageCaptureView", Cmd("click Use Image"));
                // Use Image closes the capture window and opens the processing window holding the
                // 480x360 picture; Cancel then stores nothing.
                Assert.Contains("front window: ImageProcessingView \"Image\" (modal)\n  imageView imgImage image 480x360", Cmd("dump"));
                Assert.Contains("window closed: ImageProcessingView", Cmd("click Cancel"));
                Assert.Empty(Stored());
            });
        }

        /// <summary>
        /// 800x200 fitted into 400x400: the width ratio is 0.5 and the height ratio is 2, the
        /// smaller one wins, and the result is 400x100, which keeps the 4:1 shape.
        /// </summary>
        [Fact]
        public void APictureShrinksToFitBothBounds() =>
            Assert.Equal(new CGSize(400, 100), new ImageCaptureView(IntPtr.Zero).MaxResizeImage(new NSImage(new CGSize(800, 200)), 400, 400).Size);

        [Fact]
        public void OcrPutsThePrintedWordsInTheTextAndSavesThem()
        {
            Seed();
            ProcessingWindow(() =>
            {
                // With no key, OCR alerts a failure. Next, the private static _url is pointed
                // through reflection at an unreachable loopback port, and the finally block
                // restores the configured address so the later OCR call and other tests use it.
                OCRSpaceHelper.OCR_KEY = null;
                Cmd("click OCR");
                Assert.Contains("alert: OCR failed | ", WaitFor("No API key provided"));
                var url = typeof(OCRSpaceHelper).GetField("_url", BindingFlags.NonPublic | BindingFlags.Static);
                url.SetValue(null, "http://127.0.0.1:1/parse/image");   // the OCR service out of reach
                try { Assert.Contains("alert: OCR failed | ", Cmd("click OCR") + WaitFor("alert: OCR failed")); }
                finally { url.SetValue(null, ConfigurationManager.AppSettings["OCRSpaceAddress"]); }

                // A real key is downloaded from the configured address, and the OCR text of the
                // camera picture must contain each listed phrase.
                OCRSpaceHelper.OCR_KEY = new WebClient().DownloadString(ConfigurationManager.AppSettings["OCRKeyAddress"]);
                Cmd("click OCR");
                WaitFor("Care about your craft.");
                string text = Field("txtOCRText");
                foreach (var words in new[] { "The Pragmatic Programmer", "Care about your craft.", "Think about your work.", "ISBN 020161622X" })
                    Assert.Contains(words, text);
                Cmd("choose cmbCategory Sources");
                // A publish date of "0" is stored as null.
                Cmd("type txtPublishDate 0");
                Cmd("click Save");
                // The dump writes line breaks as \n, so the stored data has its CRs dropped and
                // its LFs turned into a backslash-n before the comparison.
                Assert.Equal(text, Stored().Single().Data.Replace("\r", "").Replace("\n", "\\n"));
                Assert.Null(Stored().Single().PublishDate);
            });
        }

        [Fact]
        public void IsbnFillsTheBookFieldsWhichAreSavedOnlyWithACategory()
        {
            var sources = Seed();
            ProcessingWindow(() =>
            {
                Cmd("type txtISBN 9780000000000");
                // An unknown ISBN alerts and leaves the title empty.
                Assert.Contains("alert: No book found for ISBN 9780000000000", Cmd("click Lookup ISBN"));
                Assert.Equal("", Field("txtTitle"));

                Cmd("type txtISBN 9780201616224");
                Cmd("click Lookup ISBN");
                Assert.Equal(new[] { "The Pragmatic Programmer: From Journeyman to Master", "Andrew Hunt", "Addison-Wesley", "1999", "1st", "Reading, Mass." },
                    new[] { "txtTitle", "txtAuthor", "txtPublisher", "txtPublishDate", "txtEdition", "txtPlaceOfPublication" }.Select(Field));
                // Save without a category alerts and stores nothing. Once a category is chosen,
                // the same fields are saved.
                Assert.Contains("alert: Please choose a category", Cmd("click Save"));
                Assert.Empty(Stored());

                Cmd("choose cmbCategory Sources");
                Cmd("click Save");
                var c = Stored().Single();
                // The year-only date "1999" is stored as 1 January 1999.
                Assert.Equal((sources, "The Pragmatic Programmer: From Journeyman to Master", "Andrew Hunt", "Addison-Wesley", new DateTime(1999, 1, 1), "1st", "Reading, Mass."),
                    (c.CategoryID, c.Title, c.Author, c.Publisher, c.PublishDate, c.Edition, c.PlaceOfPublication));
                Assert.StartsWith("image:", c.Data);
                // The new content also joins DataStore's cached list for its category, not only
                // the database.
                Assert.Equal(c.newId, DataStore.Categories.Single().Value.Single().newId);
            });
        }
    }
}
