/*
 * Folders where the client keeps its files on the machine.
 */
using System;
using System.IO;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Properties
{
    public static class TouchpointAnalyticsClientConstants
    {
        /// <summary>
        /// The client's data folder in CommonApplicationData.
        /// </summary>
        public static readonly string DataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TouchpointAnalyticsClient");

        /// <summary>
        /// Program creates this folder before the run and keeps the DriverCrash state file in it.
        /// </summary>
        public static readonly string DriverCrashDataFolder = Path.Combine(DataFolder, "DriverCrash");
    }
}
