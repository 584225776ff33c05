/*
 * Finds the file path and version of a driver by its name. GetDriverPath looks the name up in an
 * encrypted cache file of driver paths. When that file does not exist yet, it is first filled from
 * the verbose list output of the Windows driverquery tool. When the name is still not found, the
 * configured driver folders are probed and any hit is appended to the cache. GetDriverVersion
 * reads a file's version string through the Windows Installer MsiGetFileVersion call, and both
 * public methods catch their exceptions, log them and write Windows events rather than throwing.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using ILog = IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper.ILog;
using LogManager = IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper.LogManager;

namespace IXVEVO.TouchpointAnalyticsClient.Providers.DriverCrash
{
    public class DriverQuery
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(DriverQuery));
        private const string m_className = "DriverQuery";
        /// <summary>
        /// Cache of driver paths, one per line, stored encrypted through CryptoUtils; static, so
        /// every instance shares the same file.
        /// </summary>
        public static string m_driverQueryFile = Path.Combine(TouchpointAnalyticsClientConstants.DriverCrashDataFolder, "DriverCrashQuery.dat");
        /// <summary>
        /// Compared with the return of MsiGetFileVersion, where zero means success.
        /// </summary>
        private const long ERROR_SUCCESS = 0L;
        private const long ERROR_FILE_NOT_FOUND = 2L;
        private const long ERROR_ACCESS_DENIED = 5L;
        private const long ERROR_FILE_INVALID = 1006L;
        private const long ERROR_INVALID_DATATYPE = 1804L;
        private const long E_FAIL = -2147467259L;

        /// <summary>
        /// Windows Installer call that writes the file's version into lpVersionBuf; pcchVersionBuf
        /// holds the buffer size on entry and the version length on return.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int MsiGetFileVersion(string szFilePath, StringBuilder lpVersionBuf, ref int pcchVersionBuf, string lpLangBuf, ref int pcchLangBuf);

        /// <summary>
        /// Tries the cache file if it exists; otherwise it builds the cache and searches it when
        /// driverquery gave at least one path. If that yields nothing, a manual folder search runs
        /// and its hit is appended to the cache, and empty is returned when nothing is found.
        /// </summary>
        public string GetDriverPath(string causedbyDriver)
        {
            string driverPath = string.Empty;
            try
            {
                if (FileSystemUtils.FileExist(m_driverQueryFile))
                {
                    driverPath = SearchDriverPathInQueryFile(causedbyDriver);
                }
                else if (SaveDriverQueryResult() > -1)
                {
                    driverPath = SearchDriverPathInQueryFile(causedbyDriver);
                }
                if (string.IsNullOrEmpty(driverPath))
                {
                    LOG.Info("Driver not found do a manual search and update query file:");
                    driverPath = SearchManual(causedbyDriver);
                    if (!string.IsNullOrEmpty(driverPath))
                    {
                        UpdateQueryFile(driverPath);
                    }
                }
            }
            catch (Exception ex)
            {
                string desc = string.Format("Get driver path.: {0}", ex.Message);
                LOG.Error(desc);
                EventLogUtils.WriteEntryInEvents(desc, EventLogEntryType.Information, WindowsEventCodes.ERROR_DRIVERQUERY_GET_DRIVERPATH_EX, m_className, EventLogEntryType.Error);

            }
            LOG.Debug("Driver path fetched done ::" + driverPath);
            return driverPath;
        }

        /// <summary>
        /// Returns the version text, or empty when the call fails, reports length 0 or throws.
        /// </summary>
        public string GetDriverVersion(string path)
        {
            try
            {
                LOG.Info("Getting driver version");
                int Length = 255;
                StringBuilder VersionBuffer = new StringBuilder(Length);
                int Lang = 0;
                // Strips a leading \??\ prefix, e.g. "\??\C:\Windows\x.sys" becomes
                // "C:\Windows\x.sys", so the API receives a plain path.
                string ntPathPrefix = "\\??\\";
                if (path.StartsWith(ntPathPrefix))
                {
                    path = path.Substring(ntPathPrefix.Length, path.Length - ntPathPrefix.Length);
                }

                // Length starts at 255, the buffer size; on success it holds the version's
                // character count, which ToString then uses.
                int retval = MsiGetFileVersion(path, VersionBuffer, ref Length, null, ref Lang);
                if (retval == ERROR_SUCCESS && Length > 0)
                {
                    string driverVersion = VersionBuffer.ToString(0, Length);
                    LOG.Info("Driver version fetched :" + driverVersion + ":");
                    return driverVersion;
                }
                else
                {
                    string desc = "Get file version failed";
                    LOG.Error(desc);
                    EventLogUtils.WriteEntryInEvents(desc, EventLogEntryType.Information, WindowsEventCodes.ERROR_DRIVERQUERY_GET_DRIVERVERSION_NULL, m_className, EventLogEntryType.Error);
                }
            }
            catch (Exception ex)
            {
                string desc = string.Format("Unable to get file version {0}", ex.Message);
                LOG.Error(desc);
                EventLogUtils.WriteEntryInEvents(desc, EventLogEntryType.Information, WindowsEventCodes.ERROR_DRIVERQUERY_GET_DRIVERVERSION_EX, m_className, EventLogEntryType.Error);
            }
            LOG.Info("Driver version not found");
            return string.Empty;
        }

        /// <summary>
        /// Appends one path by decrypting the whole file, adding "\r\n" and the path, and
        /// encrypting it again. When the file is missing or decrypts to empty, the content starts
        /// with that line break.
        /// </summary>
        private void UpdateQueryFile(string pathTODriver)
        {
            FileInfo m_queryFileInfo = new FileInfo(m_driverQueryFile);
            string dataResult = string.Empty;
            if (m_queryFileInfo.Exists)
            {
                string res = CryptoUtils.DecryptString(File.ReadAllText(m_queryFileInfo.FullName));
                dataResult = string.IsNullOrEmpty(res) ? null : res;
            }
            string data = dataResult + "\r\n" + pathTODriver;
            data = CryptoUtils.EncryptString(data);
            File.WriteAllText(m_queryFileInfo.FullName, data);
        }

        /// <summary>
        /// Probes each configured folder in order, after expanding environment variables, for
        /// &lt;driverName&gt;.sys; the first existing file wins. A folder that throws is logged and
        /// skipped.
        /// </summary>
        private string SearchManual(string driverName)
        {
            var paths = ConfigUtil.Instance.DriverPaths;
            foreach (var path in paths)
            {
                try
                {
                    string fileName = Path.Combine(Environment.ExpandEnvironmentVariables(path), driverName + ".sys");
                    if (FileSystemUtils.FileExist(fileName))
                    {
                        LOG.Info("Manual search  driver path:" + fileName + ":");
                        return fileName;
                    }
                }
                catch (Exception ex)
                {
                    string desc = "Driverpath in manual search {0}" + ex.Message;
                    LOG.Error(desc);
                }
            }
            LOG.Info("Manual search driver path not found");
            return string.Empty;
        }

        /// <summary>
        /// Matches lines by file name without extension, case-insensitively through ToUpper, so
        /// "ACPI" matches "C:\Windows\system32\drivers\acpi.sys". The first match is returned,
        /// otherwise empty.
        /// </summary>
        private string SearchDriverPathInQueryFile(string driverName)
        {
            LOG.Info("Searching the driver path");
            string path = string.Empty;
            try
            {
                FileInfo m_queryFileInfo = new FileInfo(m_driverQueryFile);
                string dataResult = string.Empty;
                if (m_queryFileInfo.Exists)
                {
                    string res = CryptoUtils.DecryptString(File.ReadAllText(m_queryFileInfo.FullName));
                    dataResult = string.IsNullOrEmpty(res) ? null : res;
                }
                List<string> queryResult = dataResult.Split(new[] { Environment.NewLine }, StringSplitOptions.None).ToList();
                foreach (var item in queryResult)
                {
                    try
                    {
                        // Lines that Path rejects throw here and are ignored by the empty catch.
                        if (Path.GetFileNameWithoutExtension(item).ToUpper() == driverName.ToUpper())
                        {
                            LOG.Info("Query search file result driver path:" + item + ":");
                            return item;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                string desc = "Searching in query file.: " + ex.Message;
                LOG.Error(desc);
                EventLogUtils.WriteEntryInEvents(desc, EventLogEntryType.Information, WindowsEventCodes.ERROR_DRIVERQUERY_SEARCHDRIVER_TOP, m_className, EventLogEntryType.Error);
            }
            LOG.Info("Query search file result driver path not found");
            return path;
        }

        /// <summary>
        /// Runs driverquery /v /FO List and keeps the value of each line whose field before the
        /// first colon is exactly "Path". It writes them encrypted to the cache and returns the
        /// number of paths minus one: -2 means driverquery.exe is not in the system folder, and -1
        /// means no path was found or saving failed.
        /// </summary>
        private int SaveDriverQueryResult()
        {
            string driverquery = "";
            long exitcode;
            try
            {
                using (Process p = new Process())
                {
                    // Only the presence of the tool in the system folder is checked; it is then
                    // started by bare file name.
                    if (FileSystemUtils.FileExist(Environment.SystemDirectory + "\\driverquery.exe"))
                    {
                        LOG.Info("Executing  driverquery.exe /v /FO List");
                        p.StartInfo.FileName = "driverquery.exe";
                        p.StartInfo.Arguments = " /v /FO List";
                        p.StartInfo.RedirectStandardOutput = true;
                        p.StartInfo.RedirectStandardError = true;
                        p.StartInfo.RedirectStandardInput = true;
                        p.StartInfo.UseShellExecute = false;
                        p.StartInfo.CreateNoWindow = true;
                        p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        p.Start();
                        // We need to read the output at this point
                        driverquery = p.StandardOutput.ReadToEnd();
                        p.WaitForExit();
                        var exiterror = p.StandardError.ReadToEnd();
                        if (!string.IsNullOrEmpty(exiterror))
                        {
                            driverquery = driverquery + exiterror;
                        }
                    }
                    else
                    {
                        string desc = "Driver query not found";
                        LOG.Error(desc);
                        EventLogUtils.WriteEntryInEvents(desc, EventLogEntryType.Information, WindowsEventCodes.ERROR_DRIVERQUERY_NOTFOUND, m_className, EventLogEntryType.Error);
                        return -2;
                    }
                }
            }
            catch (Exception ex)
            {
                string desc = "Get driver query result {0}" + ex.Message;
                LOG.Error(desc);
                EventLogUtils.WriteEntryInEvents(desc, EventLogEntryType.Information, WindowsEventCodes.ERROR_DRIVERQUERY_GETRESULT_EX, m_className, EventLogEntryType.Error);

            }
            // An exception during the run still falls through to parsing; empty output finds no
            // path and ends with -1.
            exitcode = -1;
            try
            {
                string result = string.Empty;
                var splittedEntries = driverquery.Split(new[] { Environment.NewLine }, StringSplitOptions.None).ToList().FindAll(line => line.Contains("Path"));
                foreach (var item in splittedEntries)
                {
                    var indexofFirstColon = item.IndexOf(':');
                    if (item.IndexOf(':') > -1)
                    {
                        var strfield = item.Substring(0, indexofFirstColon);
                        var strvalue = string.Empty;
                        if (strfield == "Path")
                        {
                            // Takes everything after the first colon, trimmed, so a drive-letter
                            // colon stays intact, e.g. "Path:   C:\Windows\x.sys" gives
                            // "C:\Windows\x.sys".
                            strvalue = item.Substring(indexofFirstColon + 1, item.Length - indexofFirstColon - 1).Trim();
                            exitcode++;
                        }
                        if (string.IsNullOrEmpty(result))
                        {
                            result = strvalue;
                        }
                        else
                        {
                            result = result + "\r\n" + strvalue;
                        }
                    }
                }
                // The file is written only when at least one path was found, so a failed query
                // leaves no cache and the next GetDriverPath call runs driverquery again.
                if (exitcode > -1)
                {
                    FileInfo m_queryFileInfo = new FileInfo(m_driverQueryFile);
                    result = CryptoUtils.EncryptString(result);
                    File.WriteAllText(m_queryFileInfo.FullName, result);
                    LOG.Info("DriverCrashQuery.dat file saved at path :" + m_queryFileInfo.FullName);
                    return (int)exitcode;
                }
            }
            catch (Exception ex)
            {
                string desc = "Save driver query: " + ex.Message;
                LOG.Error(desc);
                EventLogUtils.WriteEntryInEvents(desc, EventLogEntryType.Information, WindowsEventCodes.ERROR_DRIVERQUERY_SAVERESULT_EX, m_className, EventLogEntryType.Error);
            }
            return -1;
        }
    }
}
