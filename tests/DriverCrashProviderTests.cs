/*
 * Runs the driver crash provider over text dumps in a temporary minidump folder and checks the
 * JSON records, the state file, which dumps remain, and the event log. Records are read by their
 * numbered keys.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Providers.DriverCrash;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace IXVEVO.TouchpointAnalyticsClient.Tests
{
    public class DriverCrashProviderTests : TestFolder
    {
        [Fact]
        public void CollectsNewDumpsDeletesThemAndKeepsTheirNames()
        {
            string withFrame = WriteDump("A.dmp", Report(CallSiteHeader, Frame("mydrv+0x1a2b")));
            string withoutHeader = WriteDump("B.dmp", Report());

            var records = Collect(new SignedDriverCrashProvider());

            Assert.Equal(2, records.Count);
            foreach (JObject record in records)
            {
                // Keys "1" to "5" hold the five bug check values of Report, and DateTime holds its
                // debug session time, for both dumps.
                Assert.Equal(new[] { "1e", "c0000005", "fffff80012345678", "0", "ffffffffffffffff" }, new[] { "1", "2", "3", "4", "5" }.Select(key => (string)record[key]));
                Assert.Equal(new DateTime(2026, 12, 23, 10, 15, 30, 123), (DateTime)record["DateTime"]);
            }
            // Only A.dmp has a frame: its call site "mydrv+0x1a2b" gives driver "mydrv" under "6"
            // and offset "0x1a2b" under "8", and no mydrv.sys has been written.
            JObject driver = records.Single(record => (string)record["6"] == "mydrv");
            Assert.Equal("0x1a2b", (string)driver["8"]);
            Assert.Equal("Driver Not Found", (string)driver["7"]);
            JObject unknown = records.Single(record => record != driver);
            // B.dmp, with no call-site header, gets "Unable to determine" for driver, version and
            // offset.
            Assert.Equal(new[] { "Unable to determine", "Unable to determine", "Unable to determine" }, new[] { "6", "7", "8" }.Select(key => (string)unknown[key]));
            // Collected dumps are deleted and the state lists their names one per line; sorting
            // keeps the check free of the order they are written in.
            Assert.False(File.Exists(withFrame) || File.Exists(withoutHeader));
            Assert.Equal(new[] { "A.dmp", "B.dmp" }, State.ReadFile().Split(new[] { Environment.NewLine }, StringSplitOptions.None).OrderBy(name => name));
        }

        [Fact]
        public void SkipsDumpsNamedInTheStateAndLeavesTheStateWithoutDumps()
        {
            string known = WriteDump("A.dmp", Report());
            State.WriteFile("A.dmp" + Environment.NewLine + "Gone.dmp");

            // A dump named in the state is skipped and kept, and the rewritten state drops
            // Gone.dmp, which is not in the folder.
            Assert.Empty(Collect(new SignedDriverCrashProvider()));
            Assert.True(File.Exists(known));
            Assert.Equal("A.dmp", State.ReadFile());

            // With the folder empty, the state stays as it was.
            File.Delete(known);
            Collect(new SignedDriverCrashProvider());
            Assert.Equal("A.dmp", State.ReadFile());
        }

        [Fact]
        public void KernelFramesWithTheUnloadedKernelImageGiveNtoskrnl()
        {
            // A line saying ntoskrnl.exe could not be loaded, then eight frames in "nt", give
            // driver "ntoskrnl" and a null offset.
            WriteDump("A.dmp", Report(new[] { @"Unable to load image \SystemRoot\system32\ntoskrnl.exe, Win32 error 0n2", CallSiteHeader }
                .Concat(Enumerable.Repeat(Frame("nt+0x3f5a"), 8)).ToArray()));

            JObject record = Collect(new SignedDriverCrashProvider()).Single();

            Assert.Equal("ntoskrnl", (string)record["6"]);
            Assert.Null((string)record["8"]);
        }

        [Fact]
        public void UnsignedCheckerCollectsNothing()
        {
            string dump = WriteDump("A.dmp", Report());

            // Without the ExecutableIsSigned override nothing is collected, the dump stays and no
            // state is written.
            Assert.Empty(Collect(new DriverCrashProvider()));
            Assert.True(File.Exists(dump));
            Assert.Null(State.ReadFile());
        }

        [Fact]
        public void UnparsableReportIsReportedAndTheOtherRecordsAreStillSaved()
        {
            WriteDump("A.dmp", Report());
            WriteDump("B.dmp", "BugCheckCode");

            var records = new System.Collections.Generic.List<JObject>();
            var events = NewEvents(() => records = Collect(new SignedDriverCrashProvider()));

            // B.dmp's label without a value fails under ERROR_DRIVER_CRASH_PROVIDER, yet A.dmp's
            // record is written, both dumps leave the folder and both names reach the state.
            Assert.Equal("1e", (string)records.Single()["1"]);
            Assert.Contains(events, entry => entry.InstanceId == (long)WindowsEventCodes.ERROR_DRIVER_CRASH_PROVIDER);
            Assert.Empty(Directory.GetFiles(MinidumpFolder));
            Assert.Equal(2, State.ReadFile().Split(new[] { Environment.NewLine }, StringSplitOptions.None).Length);
        }

        [Fact]
        public void ReportsWithoutStopCodeOrUtcMarkerStillGiveRecords()
        {
            // A report with none of the expected lines gives a null bug check code and the dump
            // file's last write time.
            string dump = WriteDump("A.dmp", "Loading Dump File");
            DateTime fileTime = File.GetLastWriteTime(dump);
            JObject record = Collect(new SignedDriverCrashProvider()).Single();
            Assert.Null((string)record["1"]);
            Assert.Equal(fileTime, (DateTime)record["DateTime"]);

            // Cutting each line at its first '(' removes only "(UTC + 0:00)", and the time is
            // still read; Single also shows A.dmp is not collected again.
            WriteDump("B.dmp", Report().Select(line => line.Split('(')[0]).ToArray());
            Assert.Equal(new DateTime(2026, 12, 23, 10, 15, 30, 123), (DateTime)Collect(new SignedDriverCrashProvider()).Single()["DateTime"]);
        }

        [Fact]
        public void StacksWithoutADriverFrameOrOffsetStillGiveRecords()
        {
            // Eight warning lines after the header, or one, give no driver; a bare address as call
            // site becomes the driver, with no offset.
            WriteDump("A.dmp", Report(new[] { CallSiteHeader }.Concat(Enumerable.Repeat("WARNING: Stack unwind information not available.", 8)).ToArray()));
            Assert.Null((string)Collect(new SignedDriverCrashProvider()).Single()["6"]);

            WriteDump("B.dmp", Report(CallSiteHeader, "WARNING: Stack unwind information not available."));
            Assert.Null((string)Collect(new SignedDriverCrashProvider()).Single()["6"]);

            WriteDump("C.dmp", Report(CallSiteHeader, Frame("0xfffff80012345678")));
            JObject record = Collect(new SignedDriverCrashProvider()).Single();
            Assert.Equal("0xfffff80012345678", (string)record["6"]);
            Assert.Null((string)record["8"]);
        }
    }
}
