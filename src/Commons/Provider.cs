/*
 * The base of every provider. The start sets ProviderDataSourceFolder and AdditionalDataFolder and
 * calls Collect, which runs CollectNewDataClasses and turns an exception escaping it into a log
 * line and an error event under the provider's DefaultErrorCode.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using ILog = IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper.ILog;
using LogManager = IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper.LogManager;

namespace IXVEVO.TouchpointAnalyticsClient.Commons
{
    public abstract class Provider
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(Provider));

        public abstract string Name { get; }

        public abstract Type DataClassType { get; }

        public abstract WindowsEventCodes DefaultErrorCode { get; }

        /// <summary>
        /// The folder of the provider's data source tools.
        /// </summary>
        public string ProviderDataSourceFolder { get; set; }

        /// <summary>
        /// The folder of the provider's input data, the minidump folder for DriverCrash.
        /// </summary>
        public string AdditionalDataFolder { get; set; }

        public abstract void CollectNewDataClasses(ProviderStateFile providerStateFile, IDataClassCollector dataClassCollector);

        public void Collect(ProviderStateFile providerStateFile, IDataClassCollector dataClassCollector)
        {
            try
            {
                CollectNewDataClasses(providerStateFile, dataClassCollector);
            }
            catch (Exception ex)
            {
                string desc = string.Format("{0} provider failed: {1}", Name, ex.Message);
                LOG.Error(desc);
                EventLogUtils.WriteEntryInEvents(desc, EventLogEntryType.Information, DefaultErrorCode, Name, EventLogEntryType.Error);
            }
        }

        protected void LogWindowsEventWarning(string message, WindowsEventCodes eventCode)
        {
            EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Information, eventCode, Name, EventLogEntryType.Warning);
        }

        /// <summary>
        /// Hands every record to the collector, then writes the new state, so the state moves on
        /// only after the records are out.
        /// </summary>
        protected void CollectAndSaveInProviderState(IEnumerable<DataClass> dataClasses, ProviderStateFile providerStateFile, IDataClassCollector dataClassCollector, string newState)
        {
            foreach (DataClass dataClass in dataClasses)
            {
                dataClassCollector.Collect(dataClass);
            }
            providerStateFile.WriteFile(newState);
        }
    }
}
