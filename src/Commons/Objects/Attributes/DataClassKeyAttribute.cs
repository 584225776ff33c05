/*
 * Names the key under which the collector labels each record of a data class, e.g. "7.22".
 */
using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DataClassKeyAttribute : Attribute
    {
        public DataClassKeyAttribute(string key)
        {
            Key = key;
        }

        public string Key { get; }
    }
}
