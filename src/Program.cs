/*
 * The start: runs one collection of driver crash records and writes each record to standard
 * output as one JSON line. The folders come from App.config, with environment variables expanded;
 * log4net logs to a file, so that standard output carries the records alone.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Providers.DriverCrash;
using System;
using System.Configuration;
using System.IO;

namespace IXVEVO.TouchpointAnalyticsClient
{
    public static class Program
    {
        public static void Main()
        {
            log4net.Config.XmlConfigurator.Configure();
            Directory.CreateDirectory(TouchpointAnalyticsClientConstants.DriverCrashDataFolder);
            DriverCrashProvider provider = new DriverCrashProvider
            {
                ProviderDataSourceFolder = Setting("ProviderDataSourceFolder"),
                AdditionalDataFolder = Setting("MinidumpFolder")
            };
            provider.Collect(new ProviderStateFile(Path.Combine(TouchpointAnalyticsClientConstants.DriverCrashDataFolder, "DriverCrash.state")), new JsonDataClassCollector(Console.Out));
        }

        private static string Setting(string name) => Environment.ExpandEnvironmentVariables(ConfigurationManager.AppSettings[name]);
    }
}
