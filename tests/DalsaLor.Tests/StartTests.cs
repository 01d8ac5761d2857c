/*
 * Launches the built app as a separate mono process with a config file copied in and a new empty
 * HOME, writes three commands to its standard input, and checks what it printed. Standard error
 * carries the version line, and standard output carries the window events and command echoes, from
 * which update-check lines are removed before the checks.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace DalsaLor.Tests
{
    // The start: `mono DalsaLor.exe` from the app's folder, as start-here.sh runs it, on a fresh HOME.
    public class StartTests : TestApp
    {
        [Fact]
        public void StartsLogsItsVersionAndOpensTheLicenceWindowModal()
        {
            File.Copy(Path.Combine(RepoDir, "stubs/Local.config"), Path.Combine(AppDir, "Local.config"), true);
            var start = new ProcessStartInfo("mono", "DalsaLor.exe")
            {
                WorkingDirectory = AppDir, UseShellExecute = false,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            // A new randomly named directory under the temp path is created for each run and
            // handed to the process as HOME.
            start.EnvironmentVariables["HOME"] = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            var app = Process.Start(start);
            // Both streams start reading before any input is written, so neither pipe can fill up
            // and stall the process while the test waits on the other.
            var (output, log) = (app.StandardOutput.ReadToEndAsync(), app.StandardError.ReadToEndAsync());
            app.StandardInput.Write("click btnPreview\nmenu Settings\nclose\n");
            // Closing standard input marks the end of the command list.
            app.StandardInput.Close();
            Assert.True(app.WaitForExit(120000), "DalsaLor did not end");

            // The update check in the background (SparkleSharp) may print at any time.
            string printed = string.Join("\n", output.Result.Split('\n').Where(line => !line.StartsWith("SparkleSharp:")));
            Assert.Contains("DalsaLor - v:1.0.0", log.Result);
            Assert.Contains("window opened: RegisterView (modal)", printed);
            Assert.Contains("window opened: ViewController", printed);
            // The two refused lines show that the click and the menu command are both rejected
            // while the modal licence window is open, and each is echoed before its refusal.
            Assert.Contains("> click btnPreview\nrefused: modal window RegisterView is open\n> menu Settings\nrefused: modal window RegisterView is open", printed);
            Assert.EndsWith("> close\nwindow closed: RegisterView\napp terminated\n", printed);
            Assert.Equal(0, app.ExitCode);
        }
    }
}
