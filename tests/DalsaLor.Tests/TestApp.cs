/*
 * Serves as the base for every test class. Its constructor runs before each test and resets the
 * working folder, the app's data folder, the database singleton, the window lists and static
 * handlers. Helpers run piped commands, open storyboard controllers, capture console output and
 * run external programs. Parallel test runs are disabled for the assembly because all of that
 * state is static and process-wide.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using AppKit;
using DalsaLor.Helpers;
using DalsaLor.Models;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalsaLor.Tests
{
    // Runs each test in the app's output folder on a fresh database under the temporary HOME that build.sh sets.
    public abstract class TestApp
    {
        /// <summary>
        /// Goes five folders up from the test binary's base directory.
        /// </summary>
        public static readonly string RepoDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        public static readonly string AppDir = Path.Combine(RepoDir, "DalsaLor/bin/Debug/net48");

        protected TestApp()
        {
            // Relative paths, such as Sync/DradeDex used with AppDir, resolve against the app
            // folder.
            Environment.CurrentDirectory = AppDir;
            DBContext.ClearInstance();
            // The recursive delete removes whatever the previous test left in the DalsaLor folder
            // under ApplicationData.
            var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalsaLor");
            if (Directory.Exists(dataDir))
                Directory.Delete(dataDir, true);

            // What an earlier test left behind: its windows, the main window's handlers, the front window file, the sync timer
            NSApplication.ModalStack.Clear();
            NSApplication.OpenWindows.Clear();
            SyncManager.Stop();
            // Setting the static fields to null by reflection drops every subscriber that earlier
            // tests added, which += and -= from outside cannot do.
            foreach (var (type, name) in new[] { (typeof(DataStore), "onProjectLoad"), (typeof(DataStore), "onNewCategory"),
                (typeof(DataStore), "onRemoveCategory"), (typeof(ViewController), "redrawCall"), (typeof(SyncManager), "_timer") })
                type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            // Leaves onProjectLoad with one empty handler rather than null.
            DataStore.onProjectLoad += p => { };
            DataStore.ClearStore();
            DataStore.MaxCategories = 100;
            ViewController.CurrentProject = null;
            Environment.SetEnvironmentVariable("OSASCRIPT_FRONT_WINDOW", null);
        }

        // Commands, one a line, as piped to the app; what they printed.
        public static string Cmd(string lines) => string.Join("\n", lines.Split('\n').Select(StandInCommands.Execute).Where(s => s != ""));

        /// <summary>
        /// Instantiates the controller by its storyboard id and casts it to T, which throws if the
        /// type differs, then shows it modal unless told otherwise.
        /// </summary>
        public static T Open<T>(string id, bool modal = true) where T : NSViewController
        {
            var controller = (T)NSStoryboard.MainStoryboard.InstantiateControllerWithIdentifier(id);
            NSApplication.ShowViewController(controller, modal);
            return controller;
        }

        // The main window: its licence check opens RegisterView modal; the test forgets that window, never closes it.
        public static ViewController MainWindow()
        {
            var main = (ViewController)NSStoryboard.MainStoryboard.InstantiateControllerWithIdentifier("ViewController");
            // Single throws unless exactly one modal window is open, and removing that window from
            // both lists stops later commands from being refused because of it.
            Assert.Contains("window opened: RegisterView (modal)", Capture(() => NSApplication.ShowViewController(main, false)));
            var register = NSApplication.ModalStack.Single();
            NSApplication.ModalStack.Remove(register);
            NSApplication.OpenWindows.Remove(register);
            return main;
        }

        public static void CloseAll()
        {
            foreach (var window in NSApplication.OpenWindows.ToArray()) window.Close();
        }

        /// <summary>
        /// Console.Out is restored in finally even if the action throws, so later output is not
        /// lost in the buffer.
        /// </summary>
        public static string Capture(Action action)
        {
            var output = new StringWriter();
            var previous = Console.Out;
            Console.SetOut(output);
            try { action(); } finally { Console.SetOut(previous); }
            return output.ToString();
        }

        public static (int exitCode, string output) Run(string file, string arguments)
        {
            var p = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Standard output is read to its end before standard error, so the returned text holds
            // them one after the other rather than interleaved.
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            // Waiting for exit after the reads makes ExitCode available.
            p.WaitForExit();
            return (p.ExitCode, output);
        }
    }
}
