/*
 * Checks how a driver crash record is written as JSON and how its equality treats the timestamp.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.DataClasses.DriverCrash;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using Xunit;

namespace IXVEVO.TouchpointAnalyticsClient.Tests
{
    public class DriverCrashDataClassTests
    {
        /// <summary>
        /// Fills the eight fields with one letter each, so that their JSON keys can be checked in
        /// order by concatenation.
        /// </summary>
        private static DriverCrashDataClass Record(DateTime time) => new DriverCrashDataClass
        {
            BugCheckCode = "a", BugCheckParameter1 = "b", BugCheckParameter2 = "c", BugCheckParameter3 = "d",
            BugCheckParameter4 = "e", CausedByDriver = "f", DriverVersion = "g", CrashOffset = "h", DateTime = time
        };

        [Fact]
        public void CollectorWritesNumberedKeysAndEqualityIgnoresDateTime()
        {
            StringWriter output = new StringWriter();
            new JsonDataClassCollector(output).Collect(Record(new DateTime(2026, 1, 2)));
            JObject json = JObject.Parse(output.ToString());
            // The fields come out under "1" to "8" in the order BugCheckCode, the four parameters,
            // CausedByDriver, DriverVersion and CrashOffset, which is why the concatenation reads
            // "abcdefgh".
            Assert.Equal("7.22", (string)json["Key"]);
            Assert.Equal("1.1", (string)json["ClassVersion"]);
            Assert.Equal(new DateTime(2026, 1, 2), (DateTime)json["DateTime"]);
            Assert.Equal("abcdefgh", string.Concat((string)json["1"], (string)json["2"], (string)json["3"], (string)json["4"], (string)json["5"], (string)json["6"], (string)json["7"], (string)json["8"]));

            // Records that differ only in DateTime are equal and hash alike, even at its two
            // extremes, while a changed CrashOffset makes them unequal.
            Assert.Equal(Record(DateTime.MinValue), Record(DateTime.MaxValue));
            Assert.Equal(Record(DateTime.MinValue).GetHashCode(), Record(DateTime.MaxValue).GetHashCode());
            DriverCrashDataClass changed = Record(DateTime.MinValue);
            changed.CrashOffset = "x";
            Assert.NotEqual(Record(DateTime.MinValue), changed);
        }
    }
}
