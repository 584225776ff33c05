/*
 * Finds crash dump files in the additional data folder, runs a dump checker on each one not seen
 * before and turns its text output into driver crash records. CollectNewDataClasses first picks
 * the x64 or x86 checker under the data source folder and stops when ExecutableIsSigned returns
 * false. It then compares the current dump names with the newline-separated list kept in the
 * provider state file. Each new dump goes through ParseMinidump, which reads the stop code lines,
 * the session time and the stack lines under the call-site header to find the driver, its offset
 * and its version, using DriverQuery and the system folders. New dumps are deleted after parsing,
 * and the current file names are handed on as the new state.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.DataClasses.DriverCrash;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using ILog = IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper.ILog;
using LogManager = IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper.LogManager;

namespace IXVEVO.TouchpointAnalyticsClient.Providers.DriverCrash
{
    public class DriverCrashProvider : Provider
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(DriverCrashProvider));

        private const string CONTENT_HASH = "12IgoX25YyDP/209xNsct9k3ZCd5ODho1r+67xH8A8TPKYo2eWhi0qkm8GNciq8e16LM4bauFP7RAx5nOGVFjw==";

        /// <summary>
        /// Assigned at the start of each CollectNewDataClasses call; ExecutableIsSigned and
        /// ParseMinidump both read it, so they only work after that assignment.
        /// </summary>
        private string _minidumpParserPath;

        /// <summary>
        /// Start of a checker output line; when any line begins with it, ParseMinidump keeps
        /// "ntoskrnl" as the fallback driver name for kernel or raw-address frames.
        /// </summary>
        private const string defaultDriverString = "Unable to load image \\SystemRoot\\system32\\ntoskrnl.exe";

        public override string Name => "DriverCrash";

        public override Type DataClassType => typeof(DriverCrashDataClass);

        public override WindowsEventCodes DefaultErrorCode => WindowsEventCodes.ERROR_DRIVER_CRASH_PROVIDER;

        public override void CollectNewDataClasses(ProviderStateFile providerStateFile,
            IDataClassCollector dataClassCollector)
        {
            // Chooses the checker build by OS bitness, e.g. 64-bit Windows gives
            // <ProviderDataSourceFolder>\x64\dumpchk.exe.
            _minidumpParserPath = Path.Combine(ProviderDataSourceFolder, Environment.Is64BitOperatingSystem ? "x64" : "x86", "dumpchk.exe");
            LOG.DebugFormat("Minidump parser path is {0}", _minidumpParserPath);

            if (!ExecutableIsSigned())
            {
                LOG.Warn("Minidump parser is not signed, won't collect data classes");
                return;
            }

            List<FileInfo> files = GetMinidumpFiles();
            List<string> currentFileNames = new List<string>();
            List<DriverCrashDataClass> dataClassesToWrite = new List<DriverCrashDataClass>();
            // With no dump files present, the state file is neither read nor passed on, so the
            // previous list of names is left as it was.
            if (files.Count > 0)
            {
                string data = providerStateFile.ReadFile();
                // The state holds one dump file name per line; empty lines are dropped, and a null
                // read is treated as no dump handled yet.
                List<string> previousFileNames = data != null ? data.Split(new[] {Environment.NewLine}, StringSplitOptions.RemoveEmptyEntries).ToList() : new List<string>();

                foreach (FileInfo fileInfo in files)
                {
                    // Every current name is recorded, handled or not, so the new state lists
                    // exactly the dump files present at this run.
                    currentFileNames.Add(fileInfo.Name);
                    // Names are matched exactly and case-sensitively; a dump already listed is
                    // skipped and stays on disk.
                    if (!previousFileNames.Contains(fileInfo.Name))
                    {
                        DriverCrashDataClass dataClass = null;
                        try
                        {
                            dataClass = ParseMinidump(fileInfo);
                        }
                        catch (Exception e)
                        {
                            // A report that can't be parsed gives no record, and the records of
                            // the other dumps are still saved.
                            LOG.Warn($"Exception while parsing minidump {fileInfo.Name}", e);
                            LogWindowsEventWarning($"Exception while parsing minidump {fileInfo.Name}: {e.Message}", DefaultErrorCode);
                        }
                        if (dataClass != null)
                        {
                            dataClassesToWrite.Add(dataClass);
                        }

                        // The dump is deleted after parsing whether or not a record was added, so
                        // each dump is processed once.
                        fileInfo.Delete();
                    }
                }

                // Passes the new records and the joined current names, e.g. "A.dmp\r\nB.dmp", to
                // the base class, which pairs them with the state file and collector.
                CollectAndSaveInProviderState(dataClassesToWrite, providerStateFile, dataClassCollector, string.Join(Environment.NewLine, currentFileNames));
            }
        }

        /// <summary>
        /// Lists the *.dmp files directly inside AdditionalDataFolder, without subfolders. A
        /// missing folder gives an empty list silently, while a null folder path or an exception
        /// logs a warning and writes a Windows event before returning an empty list.
        /// </summary>
        protected virtual List<FileInfo> GetMinidumpFiles()
        {
            try
            {
                string minidumpFolder = AdditionalDataFolder;
                string minidumpFiles = "*.dmp";

                if (minidumpFolder != null)
                {
                    DirectoryInfo minidumpFolderInfo = new DirectoryInfo(minidumpFolder);
                    return minidumpFolderInfo.Exists ? minidumpFolderInfo.GetFiles(minidumpFiles).ToList() : new List<FileInfo>();
                }
            }
            catch (Exception e)
            {
                LOG.Warn("Exception while finding minidump files", e);
            }

            LOG.Warn("Unable to determine minidump folder from registry");
            LogWindowsEventWarning("Unable to determine minidump folder from registry", WindowsEventCodes.ERROR_UNABLE_TO_DETERMINE_MINIDUMP_FOLDER);
            return new List<FileInfo>();
        }

        /// <summary>
        /// Runs the checker on one dump and builds a record from its standard output alone.
        /// </summary>
        protected virtual DriverCrashDataClass ParseMinidump(FileInfo minidumpFile)
        {
            DirectoryInfo folderInfo = new DirectoryInfo(AdditionalDataFolder);

            if (!folderInfo.Exists)
            {
                // The checker runs with this folder as its working directory, so the folder is
                // created first if it is missing.
                folderInfo.Create();
            }
            // Quotes the full path so that a path containing spaces reaches the checker as a
            // single argument.
            string parserArguments = $@"""{minidumpFile.FullName}""";
            Process parserProcess = Process.Start(new ProcessStartInfo(_minidumpParserPath)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = AdditionalDataFolder,
                Arguments = parserArguments,
                RedirectStandardOutput = true
            });
            string parserStdOutput = string.Empty;
            if (parserProcess != null)
            {
                // Output is read to the end before WaitForExit; waiting first could block once the
                // output pipe buffer fills.
                parserStdOutput = parserProcess.StandardOutput.ReadToEnd();
                parserProcess.WaitForExit();
                parserProcess.Dispose();
            }
            var parserLines = parserStdOutput.Split(new[] { Environment.NewLine }, StringSplitOptions.None).ToList();
            string ntoskrnlDriverName = null;
            
            try
            {
                if (parserLines.Exists(line => line.StartsWith(defaultDriverString)))
                {
                    ntoskrnlDriverName = "ntoskrnl";
                }
            }
            catch (Exception)
            {
                ntoskrnlDriverName = null;
            }

            // Each field takes the second space-separated token of the first line with that
            // prefix, e.g. a line "BugCheckCode  1e" gives "1e", and stays null without such a line.
            DriverCrashDataClass dataClass = new DriverCrashDataClass
            {
                BugCheckCode = parserLines.Find(line => line.StartsWith("BugCheckCode"))?.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1],
                BugCheckParameter1 = parserLines.Find(line => line.StartsWith("BugCheckParameter1"))?.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1],
                BugCheckParameter2 = parserLines.Find(line => line.StartsWith("BugCheckParameter2"))?.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1],
                BugCheckParameter3 = parserLines.Find(line => line.StartsWith("BugCheckParameter3"))?.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1],
                BugCheckParameter4 = parserLines.Find(line => line.StartsWith("BugCheckParameter4"))?.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1],
            };

            var debugSessionTimeIdentifier = "Debug session time:";
            // Without such a line the text is empty, so the file time is used.
            string dateString = parserLines.Find(line => line.StartsWith(debugSessionTimeIdentifier)) ?? debugSessionTimeIdentifier;
            // Cuts the line at "(UTC", when it holds one, and strips the prefix, leaving only the
            // weekday, month, day, time and year text for parsing.
            dateString = dateString.Split(new[] { "(UTC" }, StringSplitOptions.None)[0]; //Truncate UTC bit
            dateString = dateString.Remove(0, debugSessionTimeIdentifier.Length).Trim();
            // The first format takes a day after one space and the second a day after two spaces.
            // FFF accepts zero to three fraction digits, and the result is taken as local time.
            if (!DateTime.TryParseExact(dateString, "ddd MMM d HH':'mm':'ss'.'FFF yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime eventTime))
            {
                if (!DateTime.TryParseExact(dateString, "ddd MMM  d HH':'mm':'ss'.'FFF yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out eventTime))
                {
                    eventTime = minidumpFile.LastWriteTime;
                }
            }

            dataClass.DateTime = eventTime;

            // Index of the exact call-site header of the stack listing, or -1 when the output has
            // none.
            int callsiteLine = parserLines.FindIndex(line => line == "RetAddr           : Args to Child                                                           : Call Site");

            // Only the first 8 lines below the header are scanned for a frame.
            int NoOfLinesToCheck = 8;

            // A header at index 0 is handled like a missing one and falls through to the "Unable
            // to determine" values.
            if (callsiteLine > 0)
            {
                string driver = string.Empty;
                string result = null;

                try {
                    for (int i = 1; i <= NoOfLinesToCheck; i++)
                    {
                        result = parserLines[callsiteLine + i];
                        // Frame lines begin with an fff or 000 address, and the third
                        // colon-separated field is the call site. For example, "mydrv+0x1a2b"
                        // gives driver "mydrv" and offset "0x1a2b".
                        if (result.StartsWith("fff") || result.StartsWith("000"))
                        {
                            driver = result.Split(':')[2].Trim().Split('+')[0];
                            dataClass.CausedByDriver = driver;
                            // A frame in nt or at a raw 0x address is recorded but scanning goes
                            // on; the first other driver ends the loop once a version is found or
                            // the system-folder lookup has run.
                            if (!driver.Equals("nt") && !driver.StartsWith("0x"))
                            {
                                try
                                {
                                    // A call site without '+' throws here and leaves the offset
                                    // null.
                                    dataClass.CrashOffset = result.Split(':')[2].Trim().Split('+')[1];
                                }
                                catch (Exception)
                                {
                                    dataClass.CrashOffset = null;
                                }

                                // The DriverQuery path cache is tried first. Only when it yields
                                // no version are <driver>.sys in the system folder's drivers
                                // subfolder and then in the system folder itself checked.
                                DriverQuery driverQuery = new DriverQuery();
                                string driverPath = driverQuery.GetDriverPath(driver);
                                if (!string.IsNullOrEmpty(driverPath))
                                {
                                    dataClass.DriverVersion = driverQuery.GetDriverVersion(driverPath);
                                }
                                if (!string.IsNullOrEmpty(dataClass.DriverVersion))
                                    break;

                                try
                                {
                                    string fileFullPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", driver + ".sys");

                                    dataClass.DriverVersion = File.Exists(fileFullPath) ? FileVersionInfo.GetVersionInfo(fileFullPath).FileVersion : "Driver Not Found";
                                    if (dataClass.DriverVersion.Equals("Driver Not Found"))
                                    {
                                        LOG.Debug("Trying to find the .sys file in the parent folder as it has not found in Driver folder.");
                                        string fileFullPath1 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), driver + ".sys");
                                        dataClass.DriverVersion = File.Exists(fileFullPath1) ? FileVersionInfo.GetVersionInfo(fileFullPath1).FileVersion : "Driver Not Found";
                                    }

                                    break;
                                }
                                catch (Exception)
                                {
                                    dataClass.DriverVersion = "Driver Not Found";
                                    break;
                                }
                            }
                            
                        }
                        
                    }
                }
                catch (Exception ex)
                {
                    // On any exception during the scan, the driver name is taken again from the
                    // first line below the header, when it has a call-site field.
                    LOG.Warn($"Error occured while traversing through the dump file - 8 lines module. Error: {ex.InnerException}");
                    LogWindowsEventWarning($"Error occured while traversing through the dump file - 8 lines module. Error: {ex.InnerException}", WindowsEventCodes.ERROR_DRIVER_CRASH_8_LINES_PROCESS_MINIDUMP_FILE);
                    result = parserLines[callsiteLine + 1];
                    driver = result.Split(':').ElementAtOrDefault(2)?.Trim().Split('+')[0] ?? driver;
                }
                
                //if unable to parse driver name in 'result var
                if (driver.Equals("nt") || driver.StartsWith("0x") || driver.StartsWith("fff"))
                {
                    if(ntoskrnlDriverName != null)
                    {
                        dataClass.CausedByDriver = ntoskrnlDriverName;
                        dataClass.CrashOffset = null;
                        string fileFullPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), ntoskrnlDriverName + ".exe");
                        dataClass.DriverVersion = File.Exists(fileFullPath) ? FileVersionInfo.GetVersionInfo(fileFullPath).FileVersion : "Driver Not Found";
                        return dataClass;
                    }
                    
                }

                // Otherwise such a frame falls back to the first line below the header: driver
                // before '+', offset after it or null, and version from the drivers subfolder.
                if ((driver.Equals("nt") || driver.StartsWith("0x") || driver.StartsWith("fff")) && ntoskrnlDriverName == null)
                {
                    result = parserLines[callsiteLine + 1];
                    driver = result.Split(':')[2].Trim().Split('+')[0];
                    dataClass.CausedByDriver = driver;
                    dataClass.CrashOffset = result.Split(':')[2].Trim().Split('+').ElementAtOrDefault(1);
                    string fileFullPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", driver + ".sys");

                    dataClass.DriverVersion = File.Exists(fileFullPath) ? FileVersionInfo.GetVersionInfo(fileFullPath).FileVersion : "Driver Not Found";
                    return dataClass;
                }

            }
            else
            {
                // Without a usable call-site header, all three driver fields are set to "Unable to
                // determine".
                dataClass.CausedByDriver = "Unable to determine";
                dataClass.CrashOffset = "Unable to determine";
                dataClass.DriverVersion = "Unable to determine";
            }
            return dataClass;
        }

        /// <summary>
        /// Checks the checker file against CONTENT_HASH through SecurityUtils; being virtual like
        /// GetMinidumpFiles and ParseMinidump, it can be replaced in a subclass.
        /// </summary>
        protected virtual bool ExecutableIsSigned() => SecurityUtils.VerifyFileSignature(new FileInfo(_minidumpParserPath), CONTENT_HASH);
    }
}
