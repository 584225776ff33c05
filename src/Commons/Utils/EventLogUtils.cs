/*
 * Writes the client's entries into the Application event log under one event source, with the
 * event code as event id and the writing class before the message.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using System.Diagnostics;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public static class EventLogUtils
    {
        public const string EventSource = "TouchpointAnalyticsClient";

        /// <summary>
        /// Writes an entry of entryType, provided it is at least as severe as leastSevereType
        /// (Error, then Warning, then Information).
        /// </summary>
        public static void WriteEntryInEvents(string message, EventLogEntryType leastSevereType, WindowsEventCodes eventCode, string className, EventLogEntryType entryType)
        {
            if (entryType <= leastSevereType)
            {
                EventLog.WriteEntry(EventSource, className + ": " + message, entryType, (int)eventCode);
            }
        }
    }
}
