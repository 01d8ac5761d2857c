/*
 * Tests for capturing the front window and for colour parsing. FrontWindow writes the window's
 * process, title, URL and selected text, or a failure message, as key=value lines to a temporary
 * file. It then points OSASCRIPT_FRONT_WINDOW at that file for the capture code to read. The
 * capture test checks browser detection, commas, several lines, a very long selection, a PDF
 * viewer and a refused request. The colour test checks hex and colon-separated strings in both
 * directions.
 */
using System;
using System.IO;
using AppKit;
using CalroRo.Helpers;
using Xunit;

namespace DalsaLor.Tests
{
    public class CaptureRulesTests : TestApp
    {
        public static void FrontWindow(string process, string title, string url = "https://a.example/page", string text = "Selected words", string fail = null)
        {
            var file = Path.GetTempFileName();
            // Each line of the selection gets its own text= line; for example, "a\nb" is written
            // as "text=a\ntext=b". With fail set, the file holds only the fail= line.
            File.WriteAllText(file, fail != null ? "fail=" + fail : $"process={process}\ntitle={title}\nurl={url}\ntext={text.Replace("\n", "\ntext=")}\n");
            Environment.SetEnvironmentVariable("OSASCRIPT_FRONT_WINDOW", file);
        }

        [Fact]
        public void EachBrowserGivesItsUrlTitleAndSelectedText()
        {
            var windowLib = new MacWindowLib();
            foreach (var (process, browser) in new[] { ("Google Chrome", Browser.Chrome), ("Safari", Browser.Safari), ("Firefox", Browser.Firefox) })
            {
                FrontWindow(process, "Sea levels", "https://" + browser + ".example/", "Text in " + browser);
                var info = windowLib.GetSelectedTextFromActiveWindow();
                Assert.Equal(browser, info.BrowserType);
                Assert.Equal("https://" + browser + ".example/", info.Url);
                // The title is compared after Trim, so surrounding whitespace in the captured
                // title is allowed.
                Assert.Equal("Sea levels", info.WindowTitle.Trim());
                Assert.Equal("Text in " + browser, info.Data);
            }

            // A title with commas, a selection of several lines, and one longer than a pipe holds
            FrontWindow("Safari", "Tides, currents and waves", text: "First line\n\nThird line");
            var lines = windowLib.GetSelectedTextFromActiveWindow();
            Assert.Equal(("Tides, currents and waves", "First line\n\nThird line"), (lines.WindowTitle, lines.Data));
            Assert.Equal("Tides, currents and waves", windowLib.GetBookmark().WindowTitle);
            // At 200000 characters the text is longer than a pipe holds. The read runs on a task
            // with a 30 second limit, so a hang fails the test instead of blocking it.
            string longText = new string('x', 200000);
            FrontWindow("Safari", "Long", text: longText);
            var read = System.Threading.Tasks.Task.Run(() => windowLib.GetSelectedTextFromActiveWindow());
            Assert.True(read.Wait(TimeSpan.FromSeconds(30)), "the capture hangs");
            Assert.Equal(longText, read.Result.Data);

            FrontWindow("Preview", "/Users/me/papers/ocean-report.pdf");
            var pdf = windowLib.GetSelectedTextFromActiveWindow();
            // Preview is not a browser: the expected title is the file name without its folders or
            // extension, and there is no URL.
            Assert.Equal((Browser.Unknown, "ocean-report", (string)null), (pdf.BrowserType, pdf.WindowTitle, pdf.Url));

            FrontWindow(null, null, fail: "Not authorized to send Apple events to System Events.");
            // When the request is refused, both the selection and the bookmark capture return null
            // rather than throwing.
            Assert.Null(windowLib.GetSelectedTextFromActiveWindow());
            Assert.Null(windowLib.GetBookmark());
        }

        [Fact]
        public void ColoursParseFromHexAndFromOlderAlphaRedGreenBlueStrings()
        {
            var hex = RGBA.ParseString("#FF8000");
            // Six hex digits give alpha 1; the G value 0x80 becomes 128/255.
            Assert.Equal((1f, 1f, 128 / 255f, 0f), (hex.A, hex.R, hex.G, hex.B));
            // With eight digits, the first pair is alpha: 0x80 gives 128/255.
            var withAlpha = RGBA.ParseString("#80FF0000");
            Assert.Equal((128 / 255f, 1f, 0f), (withAlpha.A, withAlpha.R, withAlpha.G));
            // The older form is A:R:G:B as fractions.
            var older = RGBA.ParseString("0.5:1:0.25:0");
            Assert.Equal((0.5f, 1f, 0.25f, 0f), (older.A, older.R, older.G, older.B));
            // ToHex drops alpha and truncates: G 0.25 × 255 = 63.75 becomes 63, written as 3F.
            Assert.Equal("#FF3F00", older.ToHex());
            var broken = RGBA.ParseString("1:2:3");
            // A string with three parts is not parsed; the test expects alpha 1 and all three
            // colour channels 0.
            Assert.Equal((1f, 0f, 0f, 0f), (broken.A, broken.R, broken.G, broken.B));

            Assert.Equal("#00FF00", RGBA.NSColorToRGBA(NSColor.FromRgba(0f, 1f, 0f, 1f)).ToHex());
            // ToString gives the colon form A:R:G:B, and dark grey is expected to come out with
            // all colour channels at 0.
            Assert.Equal("1:0:0:0", RGBA.NSColorToRGBA(NSColor.DarkGray).ToString());
        }
    }
}
