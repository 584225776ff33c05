/*
 * Shared setup for the provider and DriverQuery tests: each test instance gets a fresh folder
 * under the temp path used as SystemRoot, holding Minidump, System32\drivers and tools\x64 with
 * the built dumpchk.exe. Helpers write text dumps, run one collection and parse its JSON lines,
 * and pick out new Application event log entries.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Providers.DriverCrash;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IXVEVO.TouchpointAnalyticsClient.Tests
{
    /// <summary>
    /// A provider whose checker passes the hash check, so that the stand-in checker runs.
    /// </summary>
    public class SignedDriverCrashProvider : DriverCrashProvider
    {
        protected override bool ExecutableIsSigned() => true;
    }

    /// <summary>
    /// A temporary SystemRoot holding the minidump folder, the stand-in checker, the state file and
    /// DriverQuery's cache file.
    /// </summary>
    public abstract class TestFolder : IDisposable
    {
        /// <summary>
        /// The column header that marks where stack frames start; tests put it ahead of Frame
        /// lines.
        /// </summary>
        public const string CallSiteHeader = "RetAddr           : Args to Child                                                           : Call Site";
        /// <summary>
        /// A GUID-named folder for each test, since xUnit builds a new instance for every test.
        /// </summary>
        protected readonly string Root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        protected readonly string MinidumpFolder;
        protected readonly ProviderStateFile State;

        protected TestFolder()
        {
            MinidumpFolder = Path.Combine(Root, "Minidump");
            Directory.CreateDirectory(MinidumpFolder);
            Directory.CreateDirectory(Path.Combine(Root, "System32", "drivers"));
            Directory.CreateDirectory(Path.Combine(Root, "tools", "x64"));
            // dumpchk.exe must sit in the test output folder; Collect points the provider at
            // Root\tools.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dumpchk.exe"), Path.Combine(Root, "tools", "x64", "dumpchk.exe"));
            State = new ProviderStateFile(Path.Combine(Root, "DriverCrash.state"));
            DriverQuery.m_driverQueryFile = Path.Combine(Root, "DriverCrashQuery.dat");
            // SystemRoot and m_driverQueryFile are process-wide, which is why the assembly setting
            // runs the tests one at a time.
            Environment.SetEnvironmentVariable("SystemRoot", Root);
        }

        public void Dispose() => Directory.Delete(Root, true);

        /// <summary>
        /// Joins the lines with Environment.NewLine and ends with one more; returns the path for
        /// existence checks.
        /// </summary>
        protected string WriteDump(string name, params string[] lines)
        {
            string path = Path.Combine(MinidumpFolder, name);
            File.WriteAllText(path, string.Join(Environment.NewLine, lines) + Environment.NewLine);
            return path;
        }

        /// <summary>
        /// Five bug check lines and the session time, then any stack lines given; Report() alone
        /// has no call-site header.
        /// </summary>
        protected static string[] Report(params string[] stack) => new[]
        {
            "BugCheckCode  1e", "BugCheckParameter1  c0000005", "BugCheckParameter2  fffff80012345678",
            "BugCheckParameter3  0", "BugCheckParameter4  ffffffffffffffff",
            "Debug session time: Wed Dec 23 10:15:30.123 2026 (UTC + 0:00)"
        }.Concat(stack).ToArray();

        protected static string Frame(string callSite) => "fffff800`11111111 : 00000000`00000000 00000000`00000000 : " + callSite;

        /// <summary>
        /// Runs one collection as the start does and returns the records written.
        /// </summary>
        protected List<JObject> Collect(DriverCrashProvider provider)
        {
            provider.ProviderDataSourceFolder = Path.Combine(Root, "tools");
            provider.AdditionalDataFolder = MinidumpFolder;
            StringWriter output = new StringWriter();
            provider.Collect(State, new JsonDataClassCollector(output));
            // RemoveEmptyEntries drops the empty piece after the last line, so a run that writes
            // nothing returns an empty list.
            return output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Select(JObject.Parse).ToList();
        }

        /// <summary>
        /// The event log entries that the action writes.
        /// </summary>
        protected static List<EventLogEntry> NewEvents(Action action)
        {
            // Entries past the count taken before the action are taken as its own; a missing log
            // counts as zero.
            int before = EventLog.Exists("Application") ? new EventLog("Application").Entries.Count : 0;
            action();
            return new EventLog("Application").Entries.Cast<EventLogEntry>().Skip(before).ToList();
        }
    }
}
