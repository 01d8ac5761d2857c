using System;
using System.Diagnostics;
using System.IO;
using DalsaLor.Models;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalsaLor.Tests
{
    // Runs each test in the app's output folder on a fresh database under the temporary HOME that build.sh sets.
    public abstract class TestApp
    {
        public static readonly string RepoDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        public static readonly string AppDir = Path.Combine(RepoDir, "002_DalsaLor/src/bin/Debug/net48");

        protected TestApp()
        {
            Environment.CurrentDirectory = AppDir;
            DBContext.ClearInstance();
            var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalsaLor");
            if (Directory.Exists(dataDir))
                Directory.Delete(dataDir, true);
        }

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
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, output);
        }
    }
}
