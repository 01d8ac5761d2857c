using System.IO;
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
    }
}
