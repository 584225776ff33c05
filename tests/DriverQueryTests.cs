/*
 * Checks DriverQuery's search for a driver file under SystemRoot, its encrypted cache of found
 * paths, and its version lookup on a file that is not a real driver.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Providers.DriverCrash;
using System.IO;
using System.Linq;
using Xunit;

namespace IXVEVO.TouchpointAnalyticsClient.Tests
{
    public class DriverQueryTests : TestFolder
    {
        [Fact]
        public void ManualSearchHitIsCachedEncryptedAndFoundAgainInOtherCase()
        {
            string driverFile = Path.Combine(Root, "System32", "drivers", "mydrv.sys");
            File.WriteAllText(driverFile, "driver");

            string found = null;
            // The path is found under the temporary SystemRoot although an
            // ERROR_DRIVERQUERY_NOTFOUND event is logged on the way.
            var events = NewEvents(() => found = new DriverQuery().GetDriverPath("mydrv"));

            Assert.Equal(Path.GetFullPath(driverFile), Path.GetFullPath(found));
            Assert.Contains(events, entry => entry.InstanceId == (long)WindowsEventCodes.ERROR_DRIVERQUERY_NOTFOUND);
            // The cache holds no plain name; with the file deleted, the cached path still comes
            // back for the name in upper case, and an unknown name gives an empty string.
            Assert.DoesNotContain("mydrv", File.ReadAllText(DriverQuery.m_driverQueryFile));
            File.Delete(driverFile);
            Assert.Equal(found, new DriverQuery().GetDriverPath("MYDRV"));
            Assert.Equal(string.Empty, new DriverQuery().GetDriverPath("otherdrv"));
        }

        [Fact]
        public void VersionWithoutMsiIsEmptyAndTheRecordSaysDriverNotFound()
        {
            File.WriteAllText(Path.Combine(Root, "System32", "drivers", "mydrv.sys"), "driver");
            WriteDump("A.dmp", Report(CallSiteHeader, Frame("mydrv+0x10")));

            string version = null;
            // A text file yields an empty version with a GET_DRIVERVERSION_EX event, and the
            // record's "7" says "Driver Not Found".
            var events = NewEvents(() => version = new DriverQuery().GetDriverVersion(Path.Combine(Root, "System32", "drivers", "mydrv.sys")));

            Assert.Equal(string.Empty, version);
            Assert.Contains(events, entry => entry.InstanceId == (long)WindowsEventCodes.ERROR_DRIVERQUERY_GET_DRIVERVERSION_EX);
            Assert.Equal("Driver Not Found", (string)Collect(new SignedDriverCrashProvider()).Single()["7"]);
        }
    }
}
