/*
 * Checks the Installer against the payload embedded in the test assembly. PayloadApps must name
 * the top-level programs in order, and SilentTest must unpack into a new temporary folder, return
 * 0 and list the entries in payload.txt, or return 1 and write the exception there.
 */
using System.IO;
using System.Linq;
using Dratazo.Setup;
using Xunit;

namespace Dratazo.Tests.Setup
{
    /// <summary>The test assembly embeds Setup/payload/ zipped as "payload.zip", as Setup's own project does.</summary>
    public class SetupTests
    {
        [Fact]
        public void PayloadAppsPicksKnownExesAtTheTopLevelIgnoringCase()
        {
            var apps = Installer.PayloadApps().Select(a => a.Exe).ToList();
            // sub/Pixel.exe is also in the payload but sits below the top level, so it is not
            // listed.
            Assert.Equal(new[] { "Write.exe", "Sheets.exe" }, apps);
        }

        [Fact]
        public void SilentTestUnpacksThePayloadAndListsIt()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Assert.Equal(0, Installer.SilentTest(dir));
            Assert.Equal("a library\n", File.ReadAllText(Path.Combine(dir, "lib", "readme.txt")));
            var lines = File.ReadAllLines(Path.Combine(dir, "payload.txt"));
            // Each line is an entry path, a tab and a number; nested entries keep their
            // forward-slash path.
            Assert.Contains("Write.exe\t6", lines);
            Assert.Contains("sub/Pixel.exe\t22", lines);
        }

        [Fact]
        public void SilentTestReturnsOneAndWritesTheError()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            // A file named lib blocks the lib folder the payload needs, forcing the failure path.
            File.WriteAllText(Path.Combine(dir, "lib"), "a file where the payload needs a folder");
            Assert.Equal(1, Installer.SilentTest(dir));
            Assert.Contains("IOException", File.ReadAllText(Path.Combine(dir, "payload.txt")));
        }
    }
}
