/*
 * The client's settings from the program's App.config appSettings.
 */
using System;
using System.Configuration;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public class ConfigUtil
    {
        public static ConfigUtil Instance { get; } = new ConfigUtil();

        /// <summary>
        /// The driver folders from the semicolon-separated DriverPaths value, with environment
        /// variables left unexpanded.
        /// </summary>
        public string[] DriverPaths { get; } = (ConfigurationManager.AppSettings["DriverPaths"] ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
    }
}
