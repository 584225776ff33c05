/*
 * Writes each record it gets as one JSON line: its DataClassKey under "Key", then the record's
 * own properties under their JSON names, ClassVersion and DateTime among them.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Reflection;

namespace IXVEVO.TouchpointAnalyticsClient.Commons
{
    public class JsonDataClassCollector : IDataClassCollector
    {
        private readonly TextWriter _writer;

        public JsonDataClassCollector(TextWriter writer)
        {
            _writer = writer;
        }

        public void Collect(DataClass dataClass)
        {
            JObject record = JObject.FromObject(dataClass);
            record.AddFirst(new JProperty("Key", dataClass.GetType().GetCustomAttribute<DataClassKeyAttribute>()?.Key));
            _writer.WriteLine(record.ToString(Formatting.None));
            _writer.Flush();
        }
    }
}
