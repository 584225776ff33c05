/*
 * Holds one driver crash record, serialized to JSON under the short numeric keys "1" to "8": the
 * stop code, its four parameters, the faulting driver, its version and the crash offset. Equality
 * and hashing use only those eight string fields. Two records of the same crash at different
 * times, or with different base-class data, therefore count as equal.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;
using Newtonsoft.Json;
using System;

namespace IXVEVO.TouchpointAnalyticsClient.DataClasses.DriverCrash
{
    [DataClassKey("7.22")]
    public class DriverCrashDataClass : DataClass
    {
        public override string ClassVersion => "1.1";
        /// <summary>
        /// Set by the provider to the crash time parsed from the dump output, or to the dump file's
        /// last write time when that text does not parse.
        /// </summary>
        public override DateTime DateTime { get; set; }

        /// <summary>
        /// The JSON keys are positional numbers, so renaming a property leaves the output unchanged
        /// but changing a key does not.
        /// </summary>
        [JsonProperty("1")]
        public string BugCheckCode { get; set; }

        [JsonProperty("2")]
        public string BugCheckParameter1 { get; set; }

        [JsonProperty("3")]
        public string BugCheckParameter2 { get; set; }

        [JsonProperty("4")]
        public string BugCheckParameter3 { get; set; }

        [JsonProperty("5")]
        public string BugCheckParameter4 { get; set; }

        [JsonProperty("6")]
        public string CausedByDriver { get; set; }

        [JsonProperty("7")]
        public string DriverVersion { get; set; }

        [JsonProperty("8")]
        public string CrashOffset { get; set; }

        /// <summary>
        /// Compares all eight fields with ordinal string equality, where null equals null; DateTime
        /// is deliberately not part of the comparison.
        /// </summary>
        protected bool Equals(DriverCrashDataClass other)
        {
            return string.Equals(BugCheckCode, other.BugCheckCode) && string.Equals(BugCheckParameter1, other.BugCheckParameter1) && string.Equals(BugCheckParameter2, other.BugCheckParameter2) && string.Equals(BugCheckParameter3, other.BugCheckParameter3) && string.Equals(BugCheckParameter4, other.BugCheckParameter4) && string.Equals(CausedByDriver, other.CausedByDriver) && string.Equals(DriverVersion, other.DriverVersion) && string.Equals(CrashOffset, other.CrashOffset);
        }

        /// <summary>
        /// Requires the exact same runtime type, so a subclass instance never equals a
        /// DriverCrashDataClass even when every field matches.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is null)
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            if (obj.GetType() != GetType())
            {
                return false;
            }
            return Equals((DriverCrashDataClass) obj);
        }

        /// <summary>
        /// Combines the same eight fields as Equals, so equal records hash equally. A null field
        /// contributes 0, and unchecked lets the multiply by 397 wrap on overflow instead of
        /// throwing.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = (BugCheckCode != null ? BugCheckCode.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (BugCheckParameter1 != null ? BugCheckParameter1.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (BugCheckParameter2 != null ? BugCheckParameter2.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (BugCheckParameter3 != null ? BugCheckParameter3.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (BugCheckParameter4 != null ? BugCheckParameter4.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (CausedByDriver != null ? CausedByDriver.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (DriverVersion != null ? DriverVersion.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (CrashOffset != null ? CrashOffset.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}
