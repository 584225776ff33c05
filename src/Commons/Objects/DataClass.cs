/*
 * The base of every record a provider collects. The collector writes the record's public fields
 * as JSON, ClassVersion and DateTime among them, labelled with its DataClassKey.
 */
using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    public abstract class DataClass
    {
        public abstract string ClassVersion { get; }

        public abstract DateTime DateTime { get; set; }
    }
}
