/*
 * Runs the DradeDex program from the app's Sync folder as a separate process and checks its exit
 * code and output. Passing the wrong number of arguments prints the usage text and exits with 1. A
 * sync server that cannot be reached is reported as a failure, without "Done!", and also exits
 * with 1.
 */
using System.IO;
using DalsaLor.Models;
using Xunit;

namespace DalsaLor.Tests
{
    public class DradeDexTests : TestApp
    {
        static readonly string DradeDex = Path.Combine(AppDir, "Sync/DradeDex");

        [Fact]
        public void WrongNumberOfArgumentsPrintsUsageAndExitsOne()
        {
            var (exitCode, output) = Run(DradeDex, "only-one-argument");

            Assert.Equal(1, exitCode);
            Assert.Contains("Incorrect number of parameters", output);
            Assert.Contains("Example Usage: ./DradeDex <connectionString> <clientID> <syncApiUrl>", output);
        }

        [Fact]
        public void AServerItCannotReachIsAFailureNotDone()
        {
            DBContext.GetInstance();
            // The connection string is quoted so that it stays one argument even if its path
            // contains spaces.
            var (exitCode, output) = Run(DradeDex, $"\"{DBContext.GetConnectionString()}\" 4242 http://127.0.0.1:1/api/sync");

            Assert.Contains("Cannot reach the sync server", output);
            Assert.DoesNotContain("Done!", output);
            Assert.Equal(1, exitCode);
        }
    }
}
