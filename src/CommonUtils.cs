/*
 * Tracks a multi-stage installation in a JSON status file at a fixed folder under the system
 * drive's root, and prepares an offline OS partition for audit mode. InitializeStatusData writes
 * the list of installer stages with the current stage set to zero. UpdateInstallationStatus
 * records one installer's outcome and advances the stage once every entry in it has a result.
 * GetCurrentStatus reads the file back and RemoveStatusData deletes it; these three wait on a
 * shared named mutex before touching the file. AuditUtils.SetupAuditMode extracts archives into
 * the partition, copies migration files and generates the unattend answer file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;
using System.Text;
using static USMTUtils.DataMigration;
using LogWrapper;
using System.Threading;
using utilities;
using WinDefend;
using System.Linq;

namespace OSRIUtils
{
    /// <summary>
    /// AuditInstallerStatusDatum is used to save the audit installation process variables.
    /// </summary>
    [DataContract]
    public class AuditInstallerStatusDatum
    {
        /// <summary>
        /// Position in InstallationResults of the stage still collecting results. Once it reaches
        /// the list's count, UpdateInstallationStatus finds no stage and returns false.
        /// </summary>
        [DataMember]
        public int CurrentInstallerIndex { get; set; }

        /// <summary>
        /// Each element is one stage. The whole object is stored as JSON through
        /// DataContractJsonSerializer.
        /// </summary>
        [DataMember]
        public List<InstallationResult> InstallationResults { get; set; }
    }

    [DataContract]
    public class InstallationInfo
    {
        /// <summary>
        /// Inner index in the installer exe array. If it is less than zero, the name is used to match the result instead.
        /// </summary>
        [DataMember]
        public int InnerIndex { get; set; }

        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Null means no outcome has been reported yet. A stage counts as complete only when every
        /// entry has a value, whether true or false.
        /// </summary>
        [DataMember]
        public bool? Result { get; set; }

        /// <summary>
        /// The default innerIndex of -1 makes UpdateInstallationStatus match this entry by Name
        /// instead of by index.
        /// </summary>
        public InstallationInfo(string name, int innerIndex = -1, bool? result = null)
        {
            this.Name = name;
            this.Result = result;
            this.InnerIndex = innerIndex;
        }
    }

    [DataContract]
    public class InstallationResult
    {
        /// <summary>
        /// UpdateInstallationStatus picks a stage by its position in the list, not by this value.
        /// </summary>
        [DataMember]
        public int Index { get; set; }

        [DataMember]
        public List<InstallationInfo> Results { get; set; }

        public InstallationResult(int index, List<InstallationInfo> results)
        {
            this.Index = index;
            this.Results = results;
        }
    }

    /// <summary>
    /// This class will communicate with the TorritixAuditApp to get the installing status.
    /// </summary>
    public class AuditInstallerAdadpter
    {
        /// <summary>
        /// Relative to the root of the system drive; InitializeStatusDataPath joins it with the
        /// file name below.
        /// </summary>
        private const string AUDIT_STATUS_JSON_PATH = "torritix\\audit";
        private const string AUDIT_STATUS_JSON_NAME = "status.json";
        /// <summary>
        /// The Global prefix makes the mutex visible across sessions, so other processes waiting on
        /// the same name are serialized with these methods.
        /// </summary>
        private const string FM_MUTEXT_TEXT_NAME = @"Global\{DMBFMMu-35C3408D-717A-4BFF-9BC6-FF5DDB803716-sU%$@*G11}";
        /// <summary>
        /// If the mutex is not acquired in this time, the calling operation gives up and reports
        /// failure.
        /// </summary>
        private const Int32 TIMEOUT_FM_INIT_MS = 500; // timeout to initialize the FM 500ms

        /// <summary>
        /// Computed lazily and cached for the life of the process.
        /// </summary>
        private static string s_statusDataPath;

        /// <summary>
        /// Callback function which will be called by the TorritixAuditApp.
        /// </summary>
        /// <returns></returns>
        public bool UpdateInstallationStatus(int argCurrentInnerIndex, bool argInstallationSucceed, string cmdName, out string errorMessage)
        {
            // Under the mutex, reads the file, marks matching entries of the current stage, moves
            // to the next stage when none is pending, then rewrites the file. Example: stage 0
            // holds entries with InnerIndex 0 and 1. Reporting index 0 leaves entry 1 null, so
            // CurrentInstallerIndex stays 0. A later report for index 1 completes the stage and
            // sets it to 1.
            errorMessage = string.Empty;
            Mutex mutex = null;
            bool blnOwned = false;
            try
            {
                // Created without initial ownership; ownership comes only from the WaitOne below.
                mutex = new Mutex(false, FM_MUTEXT_TEXT_NAME);
                // Returns false on timeout, which leads to the "unable to update" result further
                // down.
                blnOwned = mutex.WaitOne(TIMEOUT_FM_INIT_MS);
            }
            catch (AbandonedMutexException)
            {
                // it is fine, if it throws this exception, then continue the job.
                blnOwned = true;
            }
            try
            {
                if (mutex != null)
                {
                    if (blnOwned)
                    {
                        // GetStatusData reads s_statusDataPath, so the path must be set first.
                        InitializeStatusDataPath();
                        AuditInstallerStatusDatum objStatusData = new AuditInstallerStatusDatum();
                        bool blnSuccess = false;
                        // Fails when the file is missing or cannot be read, and returns false with
                        // GetStatusData's message.
                        if (GetStatusData(ref objStatusData, out errorMessage))
                        {
                            List<InstallationResult> currentResults = objStatusData.InstallationResults;
                            int index = objStatusData.CurrentInstallerIndex;
                            // An empty file leaves the list null, and the null-conditional
                            // comparison is then false. An index past the last stage is also
                            // false. Both return false with an empty message.
                            if (currentResults?.Count > index)
                            {
                                bool blnResultCompleted = true;
                                // update all the installer results
                                foreach (InstallationInfo info in currentResults[index].Results)
                                {
                                    // if the inner index is great than 0, then use inner index to compare the result, otherwise, use exe name to compare the result
                                    if (info.InnerIndex >= 0)
                                    {
                                        // Every entry with the reported index is updated, so
                                        // duplicate indexes are all marked.
                                        if (info.InnerIndex.Equals(argCurrentInnerIndex))
                                        {
                                            info.Result = argInstallationSucceed;
                                        }
                                    }
                                    else
                                    {
                                        // Name matching ignores case and applies only to entries
                                        // whose InnerIndex is negative.
                                        if (String.Equals(cmdName, info.Name, StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            info.Result = argInstallationSucceed;
                                        }
                                    }

                                    // Checked after the update, so the current report already
                                    // counts toward completion.
                                    if (!info.Result.HasValue)
                                    {
                                        blnResultCompleted = false;
                                    }
                                }

                                if (blnResultCompleted)
                                {
                                    // The stage advances once all results are present, even if
                                    // some of them are failures.
                                    objStatusData.CurrentInstallerIndex = index + 1;
                                }
                                else
                                {
                                    objStatusData.CurrentInstallerIndex = index;
                                }

                                // currentResults is the same list that was just changed in place.
                                objStatusData.InstallationResults = currentResults;

                                blnSuccess = SaveStatusData(objStatusData, out errorMessage);

                                return blnSuccess;
                            }
                        }
                        return blnSuccess;
                    }
                    // Reached when WaitOne timed out.
                    errorMessage = "System was unable to update status file.";
                    return false;
                }
                errorMessage = "System was unable to update status file.";
                return false;
            }
            catch
            {
                // Any exception, such as a deserialization error, becomes a false result.
                errorMessage = "System was unable to update status file.";
                return false;
            }
            finally
            {
                try
                {
                    // After a timeout the thread does not own the mutex, so ReleaseMutex throws
                    // ApplicationException. The handler below catches it and rewrites the out
                    // message.
                    mutex?.ReleaseMutex();
                }
                catch (ApplicationException)
                {
                    errorMessage = "System was unable to update status file.";
                    // the thread is not an owner of the mutex, so just ignore it
                }
                catch (ObjectDisposedException)
                {
                    errorMessage = "System was unable to update status file.";
                    // if the mutex is disposed, then ignore it.
                }
                finally
                {
                    // Closes this process's handle only. The named mutex stays alive while other
                    // processes hold handles to it.
                    mutex?.Dispose();
                }

            }
        }

        /// <summary>
        /// Save the installation results and reset the current installed index.
        /// The initialized file will be generated when the audit installation starts.
        /// </summary>
        /// <param name="installationResults"></param>
        /// <returns>Succeed or fault</returns>
        public static bool InitializeStatusData(List<InstallationResult> installationResults)
        {
            // Creates the folder if needed, removes any earlier status file and writes a fresh
            // state with stage 0. This method does not take the mutex.
            try
            {
                InitializeStatusDataPath();

                string strFolder = Path.GetDirectoryName(s_statusDataPath);
                if (!Directory.Exists(strFolder))
                {
                    Directory.CreateDirectory(strFolder);
                }
                if (File.Exists(s_statusDataPath))
                {
                    File.Delete(s_statusDataPath);
                }

                AuditInstallerStatusDatum objStatusData = new AuditInstallerStatusDatum();
                objStatusData.CurrentInstallerIndex = 0;
                objStatusData.InstallationResults = installationResults;
                string strErrorMessage = string.Empty;

                // The serializer's error text is discarded; callers get only the bool.
                return SaveStatusData(objStatusData, out strErrorMessage);
            }
            catch (Exception ex)
            {
                // Exceptions from creating the folder, deleting the old file or opening the writer
                // end up logged here.
                Logger.Error("System was unable to create status file: " + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Returns Unstarted when no file exists, Succeed when it was read, and Failed on a read
        /// error or a mutex timeout. Succeed means the file was read, not that the installers
        /// succeeded. objStatusData stays a new empty object unless the read produced data.
        /// </summary>
        public static AuditInstllationStatus GetCurrentStatus(out AuditInstallerStatusDatum objStatusData, out string errorMessage)
        {
            objStatusData = new AuditInstallerStatusDatum();
            errorMessage = string.Empty;
            Mutex mutex = null;
            bool blnOwned = false;

            try
            {
                mutex = new Mutex(false, FM_MUTEXT_TEXT_NAME);
                blnOwned = mutex.WaitOne(TIMEOUT_FM_INIT_MS);
            }
            catch (AbandonedMutexException)
            {
                // it is fine, if it throws this exception, then continue the job.
                blnOwned = true;
            }
            try
            {
                if (mutex != null)
                {
                    if (blnOwned)
                    {
                        InitializeStatusDataPath();
                        AuditInstllationStatus iStatus = AuditInstllationStatus.Failed;
                        // Checking existence first separates "not started" from a read failure;
                        // GetStatusData would report a missing file as failure.
                        if (!File.Exists(s_statusDataPath))
                        {
                            iStatus = AuditInstllationStatus.Unstarted;
                        }
                        else if (GetStatusData(ref objStatusData, out errorMessage))
                        {
                            iStatus = AuditInstllationStatus.Succeed;
                        }
                        else
                        {
                            iStatus = AuditInstllationStatus.Failed;
                        }
                        return iStatus;
                    }
                    errorMessage = "System was unable to access status file.";
                    return AuditInstllationStatus.Failed;
                }
                errorMessage = "System was unable to access status file.";
                return AuditInstllationStatus.Failed;
            }
            catch (Exception)
            {
                errorMessage = "System was unable to access status file.";
                return AuditInstllationStatus.Failed;
            }
            finally
            {
                try
                {
                    mutex?.ReleaseMutex();
                }
                catch (ApplicationException)
                {
                    errorMessage = "System was unable to access status file.";
                    // the thread is not an owner of the mutex, so just ignore it
                }
                catch (ObjectDisposedException)
                {
                    errorMessage = "System was unable to access status file.";
                    // if the mutex is disposed, then ignore it.
                }
                finally
                {
                    mutex?.Dispose();
                }

            }
        }

        /// <summary>
        /// Deletes the status file under the mutex and logs every failure instead of throwing.
        /// </summary>
        public static void RemoveStatusData()
        {
            try
            {
                using (Mutex mutex = new Mutex(false, FM_MUTEXT_TEXT_NAME))
                {
                    try
                    {
                        if (mutex != null)
                        {
                            if (mutex.WaitOne(TIMEOUT_FM_INIT_MS))
                            {
                                InitializeStatusDataPath();
                                // If no earlier call in this process has set the path, the paths
                                // in the log messages below are empty.
                                if (!FileUtils.DeleteFileQuietly(s_statusDataPath))
                                {
                                    Logger.Error($"System was unable to delete audit status file at {s_statusDataPath}.");
                                }
                            }
                            else
                            {
                                Logger.Error($"System was unable to delete audit status file at {s_statusDataPath}.");
                            }
                        }
                        else
                        {
                            Logger.Error($"System was unable to delete audit status file at {s_statusDataPath}.");
                        }
                    }
                    catch (Exception)
                    {
                        Logger.Error($"System was unable to delete audit status file at {s_statusDataPath}.");
                    }
                    finally
                    {
                        // If WaitOne timed out, this release throws, and the outer catch logs it.
                        mutex?.ReleaseMutex();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("RemoveStatusData Exception: " + ex.ToString());
            }
        }
        #region private function
        /// <summary>
        /// Example: system directory C:\Windows\System32 has root C:\, so the file is C:\ plus the
        /// folder constant plus status.json. Because it is set only once, the drive stays fixed for
        /// the process.
        /// </summary>
        private static void InitializeStatusDataPath()
        {
            if (string.IsNullOrEmpty(s_statusDataPath))
            {
                DirectoryInfo d = new DirectoryInfo(Environment.SystemDirectory);
                s_statusDataPath = Path.Combine(d.Root.Name, AUDIT_STATUS_JSON_PATH);
                s_statusDataPath = Path.Combine(s_statusDataPath, AUDIT_STATUS_JSON_NAME);
            }
        }

        /// <summary>
        /// Returns true whenever the read succeeds. For empty content argStatusData is left
        /// unchanged. Errors from opening the reader or from deserialization propagate to the
        /// caller, and every caller catches them.
        /// </summary>
        private static bool GetStatusData(ref AuditInstallerStatusDatum argStatusData, out string errorMessage)
        {
            if (!File.Exists(s_statusDataPath))
            {
                errorMessage = "Installation has not been started yet.";
                return false;
            }

            StreamReader objStreamReader = new StreamReader(s_statusDataPath, Encoding.Default);
            string strJsonMessage = string.Empty;
            errorMessage = string.Empty;
            bool blnSuccess = false;
            try
            {
                strJsonMessage = objStreamReader.ReadToEnd();
                blnSuccess = true;
            }
            catch (Exception ex)
            {
                errorMessage = "Error occured when read audit installer status data. Error: " + ex.Message;
            }
            finally
            {
                objStreamReader.Close();
            }
            // Text is read with the system default encoding, then turned into UTF-8 bytes for the
            // JSON serializer.
            if (blnSuccess && !string.IsNullOrEmpty(strJsonMessage))
            {
                MemoryStream jsonStream = new MemoryStream(Encoding.UTF8.GetBytes(strJsonMessage));
                DataContractJsonSerializer deseralizer = new DataContractJsonSerializer(typeof(AuditInstallerStatusDatum));
                argStatusData = deseralizer.ReadObject(jsonStream) as AuditInstallerStatusDatum;
                jsonStream.Close();
            }

            return blnSuccess;
        }

        /// <summary>
        /// Serializes to a memory buffer first, then writes the text with append set to false,
        /// which replaces the file's contents. Returns true only if the write succeeds.
        /// </summary>
        private static bool SaveStatusData(AuditInstallerStatusDatum argStatusData, out string errorMessage)
        {
            errorMessage = string.Empty;
            bool blnSuccess = false;
            string strJsonMessage = string.Empty;
            using (MemoryStream ms = new MemoryStream())
            {
                try
                {
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(AuditInstallerStatusDatum));
                    serializer.WriteObject(ms, argStatusData);
                    byte[] json = ms.ToArray();
                    ms.Close();
                    strJsonMessage = Encoding.UTF8.GetString(json, 0, json.Length);
                }
                catch (Exception ex)
                {
                    errorMessage = "Error occured when write audit installer status Json serializer. Error: " + ex.Message;
                }
            }

            using (StreamWriter objStreamWriter = new StreamWriter(s_statusDataPath, false, Encoding.Default))
            {
                try
                {
                    objStreamWriter.Write(strJsonMessage);
                    blnSuccess = true;
                }
                catch (Exception ex)
                {
                    errorMessage = "Error occured when write audit installer status data. Error: " + ex.Message;
                }
                finally
                {
                    objStreamWriter.Close();
                }
            }
            return blnSuccess;
        }
        #endregion private function
    }

    public class AuditUtils
    {
        private const string UNATTEND_FILE_NAME = "unattend.xml";
        private const string UNATTEND_SRC_PATH = "osri\\config";
        private const string UNATTEND_DST_PATH = "Windows\\panther";
        private const string APPS_PATH = "torritix\\apps";
        private const string AUDIT_UTIL_APP_SRC_PATH = "osri\\audit\\audit_util.zip";
        private const string AUDIT_APP_DST_PATH = "torritix\\audit";

        private const string USMT_TOOL_SRC_PATH = "osri\\audit\\usmt_tool.zip";
        private const string INSTALLERS_SRC_PATH = @"osri\mainos\installers.zip";
        public const string AUDIT_WALLPAPER_TOOL_DST_PATH = "torritix\\usmt\\SetWallpaper.exe";
        private const string RegDelayedDesktopSwitchTimeoutPath = "Microsoft\\Windows\\CurrentVersion\\Policies\\System";
        private const string RegOfflineLocalMachinePath = "Windows\\System32\\config\\SOFTWARE";
        private const string CATALOG_PROGRAMDATA_DIR = "programdata\\torritix\\saremediation\\usmt\\catalog";

        private const int delayedDesktopSwitchTimeoutValue = 15;

        ///<summary>Setup Audit Mode
        ///pre-condition
        ///1. check the parameters is valid
        ///2. check if the unattend source file is exist
        ///
        ///step detail
        ///1. copy audit util to MainOS
        ///2. copy USMT tool, printer drivers and migrated profile files to MainOS if USMT is used
        ///3. extract the installers to MainOS
        ///4. generate the unattend file at the destination.
        ///</summary>
        /// <param name="osPar"></param>
        /// <param name="downloadRootPath"></param>
        /// <param name="catalogFile"></param>
        /// <param name="lang"></param>
        /// <param name="progressUpdate"></param>
        /// <returns></returns>
        public static bool SetupAuditMode(string osPar, string downloadRootPath, string catalogFile = null, string lang = null, Action<double> progressUpdate = null)
        {
            // Progress goes 20 after the audit utility, 30, 40, 45 and 50 inside the
            // data-migration branch, 60 after the installers, 90 after the unattend step, and 100
            // at the end even on failure. The method returns true only when the unattend file was
            // generated, which requires the audit utility archive to have been extracted. Other
            // extraction failures are only logged.
            string errorMsg = string.Empty;
            bool blRet = false;
            try
            {
                // Both paths are required; otherwise the error is logged and false is returned.
                if (string.IsNullOrWhiteSpace(osPar) || string.IsNullOrWhiteSpace(downloadRootPath))
                {
                    errorMsg = "SetupAuditMode error: OS partition letter or download drive letter can not null.";
                }
                else
                {
                    // Runs before any file work. Failures inside it are logged and swallowed.
                    UpadateDelayedDesktopSwitchTimeoutRegKey(osPar);

                    //get the unattend.xml file from the source location
                    string strSourceUnattendFile = Path.Combine(downloadRootPath,
                        UNATTEND_SRC_PATH, UNATTEND_FILE_NAME);
                    // Without the template answer file nothing is extracted and the method returns
                    // false.
                    if (!File.Exists(strSourceUnattendFile))
                    {
                        errorMsg = string.Format("Can not find unattend file in Download Drive:{0}", strSourceUnattendFile);
                    }
                    else
                    {
                        //get audit util folder from the source location
                        string strAuditUtilSourcePath = Path.Combine(Utils.ApplicationCurrentFolder, AUDIT_UTIL_APP_SRC_PATH);

                        //Prepare Torritix Audit App destination location
                        string strAuditUtilInstallPath = Path.Combine(osPar, AUDIT_APP_DST_PATH);

                        //copy the audit util file
                        bool blnCopyAuditUtilSuccess = ExtractFromExtenalToMainOS(strAuditUtilSourcePath, strAuditUtilInstallPath);

                        if (progressUpdate != null)
                        {
                            progressUpdate(20);
                        }

                        //copy the USMT tool file
                        if (USMTUtils.DataMigration.Instance.IsUSMT)
                        {
                            // Runs only when data migration is in use.
                            string strUSMTSourcePath = Path.Combine(Utils.ApplicationCurrentFolder, USMT_TOOL_SRC_PATH);
                            string strUSMTInstallPath = Path.Combine(osPar, @"torritix\usmt_tool");
                            ExtractFromExtenalToMainOS(strUSMTSourcePath, strUSMTInstallPath);

                            if (progressUpdate != null)
                            {
                                progressUpdate(30);
                            }

                            // Copy driver back to MainOS if needed.
                            string strPrinterDriverUsmtPath = TorritixExcaliburShare.SOSContents.PrinterDriverPathForUsmt;
                            // remove the first 3 charaters, need join seprate SOS&MainOS Path later on.
                            string strPrinterDriverInstallPath = Path.Combine(osPar, TorritixExcaliburShare.MainOSContents.PrinterDriverRestorePath.Substring(3));
                            // The install path above drops the first three characters of the
                            // restore path, e.g. "C:\Drivers" becomes "Drivers" under osPar. The
                            // copy runs only after the drivers were staged to the temporary path.
                            if (USMTUtils.DataMigration.Instance.TransferPrinterDrivertoTempPathComplete)
                            {
                                FileUtils.CopyFile(strPrinterDriverUsmtPath, strPrinterDriverInstallPath, true, true);
                            }

                            if (progressUpdate != null)
                            {
                                progressUpdate(40);
                            }

                            // Copy avatar state file to MainOS for audit mode
                            if (USMTUtils.DataMigration.Instance.IncludeAvatar)
                            {
                                string sourcePath = Path.Combine(USMTUtils.DataMigration.Instance.MigrationStorePath, "oobeprofile.data");
                                string destPath = Path.Combine(strAuditUtilInstallPath, "oobeprofile.data");
                                // The store copy is deleted only after a successful copy, so a
                                // failed copy keeps the original in place.
                                if (FileUtils.CopyFileQuietly(sourcePath, destPath))
                                {
                                    FileUtils.DeleteFileQuietly(sourcePath);
                                }
                            }

                            if (progressUpdate != null)
                            {
                                progressUpdate(45);
                            }

                            // Copy privacy setting file to MainOS
                            if (USMTUtils.DataMigration.Instance.IncludePrivacySettings)
                            {
                                string sourceFullPath = Path.Combine(USMTUtils.DataMigration.Instance.MigrationStorePath, "privacysettingprofile.data");
                                string destFullPath = Path.Combine(strAuditUtilInstallPath, "privacysettingprofile.data");

                                // As with the avatar file, the source is removed only when the
                                // copy succeeded.
                                if (FileUtils.CopyFileQuietly(sourceFullPath, destFullPath))
                                {
                                    FileUtils.DeleteFileQuietly(sourceFullPath);
                                }
                            }

                            if (progressUpdate != null)
                            {
                                progressUpdate(50);
                            }
                        }

                        // extract all the installers files to the folder.
                        string strAppSourcePath = Path.Combine(Utils.ApplicationCurrentFolder, INSTALLERS_SRC_PATH);
                        // Installers are extracted whether or not migration is in use; the result
                        // is not checked.
                        string strInstallerAppDstDir = Path.Combine(osPar, APPS_PATH);
                        ExtractFromExtenalToMainOS(strAppSourcePath, strInstallerAppDstDir);

                        if (progressUpdate != null)
                        {
                            progressUpdate(60);
                        }
                        //create directory first (the source file may be only for audit mode, not for SA offline os installation)
                        string strUnattendPath = Path.Combine(osPar, UNATTEND_DST_PATH);
                        // The panther folder may not exist on the target, and the answer file
                        // cannot be written without it.
                        if (!Directory.Exists(strUnattendPath))
                        {
                            Directory.CreateDirectory(strUnattendPath);
                        }
                        string strUnattendDes = Path.Combine(strUnattendPath, UNATTEND_FILE_NAME);
                        if (blnCopyAuditUtilSuccess)
                        {
                            string downloadOSRIAppsPath = Path.Combine(downloadRootPath, @"osri\apps");

                            // Directory.GetFiles does not guarantee order, so with several .clg
                            // files the choice depends on the file system. If none is found,
                            // catalogFile stays null.
                            if (catalogFile == null)
                            {
                                // No valid clg file path passed in, get clg file path from ProgramData/Torritix/SaRemediation/Usmt/catalog
                                string catalogProgramDataPath = Path.Combine(osPar, CATALOG_PROGRAMDATA_DIR);
                                if (Directory.Exists(catalogProgramDataPath))
                                {
                                    string[] clgFileArray = Directory.GetFiles(catalogProgramDataPath, "*.clg", SearchOption.TopDirectoryOnly);
                                    if (clgFileArray != null && clgFileArray.Length > 0)
                                    {
                                        catalogFile = clgFileArray[0];
                                    }
                                }
                            }
                            // errorMsg is replaced by the generator's message, which is what gets
                            // logged on failure.
                            blRet = GenerateUnattendFile(osPar, downloadRootPath, downloadOSRIAppsPath, lang, strSourceUnattendFile, strUnattendDes, catalogFile, out errorMsg);
                        }

                        if (progressUpdate != null)
                        {
                            progressUpdate(90);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is turned into a logged message that includes the stack trace, and
                // the result stays false.
                errorMsg = "CloudOSRIWrapper.SetupAuditMode ocurr exception: \r\n" + ex.Message + "\r\n" + ex.StackTrace;
            }

            if (!blRet)
            {
                LogWrapper.Logger.Error(errorMsg);
            }

            if (progressUpdate != null)
            {
                // Always reported, so callers see completion even when setup failed.
                progressUpdate(100);
            }

            return blRet;
        }

        private static bool ExtractFromExtenalToMainOS(string strSourcePath, string strDestPath)
        {
            // Returns false without creating the destination when the archive is missing. The log
            // text names the audit utility even for the other archives.
            if (!File.Exists(strSourcePath))
            {
                Logger.Error($"strAuditUtilSourcePath error: strAuditUtilSourcePath ({strSourcePath}) not exist.");
                return false;
            }

            try
            {
                if (!Directory.Exists(strDestPath))
                {
                    // The destination folder is created before extraction.
                    Directory.CreateDirectory(strDestPath);
                }

                ZipCompress sa_zip = new ZipCompress();
                sa_zip.ExtractZipFile(strSourcePath, strDestPath, true);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to extract from " + strSourcePath + "  to " + strDestPath + ": \r\n" + ex.Message + "\r\n" + ex.StackTrace);
                return false;
            }

            return true;
        }

        private static void UpdateUnattendWithKioskAppPath(string kioskAppPath)
        {
            // Do nothing since we have a default AUMID used in kiosk app (to be used when no AUMID set). So, don't need pass UWP AUMID to SOS anymore.
        }

        /// <summary>
        /// Create the unattend.xml based on the current hardware's specification
        /// </summary>
        /// <param name="osPar"></param>
        /// <param name="downloadRootPath"></param>
        /// <param name="strInstallerAppDir"></param>
        /// <param name="language"></param>
        /// <param name="srcUnattendFile"></param>
        /// <param name="destUnattendFile"></param>
        /// <param name="catalogFile"></param>
        /// <param name="ErrorMessage"></param>
        /// <returns>true if the unattend xml file was created, otherwise false</returns>
        static public bool GenerateUnattendFile(string osPar, string downloadRootPath, string strInstallerAppDir, string language, string srcUnattendFile
            , string destUnattendFile, string catalogFile, out string ErrorMessage)
        {
            // Fills an unattend element from the template and catalog, lets the wrapper add
            // installer data, then writes the answer file. The message from
            // PrepareUnattendElementData is passed by reference into CreateAnswerFile. On an
            // exception the method returns false, and ErrorMessage keeps whatever was set earlier.
            ErrorMessage = string.Empty;
            Logger.Info("GenerateUnattendFile start");
            try
            {
                UnattendUtils.UnattendElement objUnattendElement = new UnattendUtils.UnattendElement();
                objUnattendElement.TemplateUnattendFile = srcUnattendFile;
                objUnattendElement.ImageCatalogFile = catalogFile;

                OSRIAppInstallationWrapper appWrapper = new OSRIAppInstallationWrapper();

                appWrapper.PrepareUnattendElementData(objUnattendElement, strInstallerAppDir, osPar, destUnattendFile, language, out ErrorMessage);

                return (new UnattendUtils.UnattendApi()).CreateAnswerFile(objUnattendElement, destUnattendFile, ref ErrorMessage);
            }
            catch (Exception ex)
            {
                Logger.Error("GenerateUnattendFile error" + ex);
            }

            return false;
        }

        /// <summary>
        /// Update Reg Key to avoid desktop black-screen issue
        /// If we receive the xtask desktop switch event in dcaui while desktop is not switched to xtask desktop we will hang switching the desktop
        /// So reducing the DelayedDesktopSwitchTimeout from 1-4 to 15 seconds which puts our app in audit mode and 
        /// start the xtask in SYSTEM mode (on input desktop) and reduce the risk, then we will watch the xtask and switch the desktop and kill the process accordingly
        /// </summary>
        /// <param name="MainOS"></param>
        static private void UpadateDelayedDesktopSwitchTimeoutRegKey(string MainOS)
        {
            // Mounts the target partition's offline SOFTWARE hive and sets the timeout to 15 as a
            // DWORD. It changes the value only when it already exists.
            try
            {
                if (RegistryHelper.LoadOfflineHive(Path.Combine(MainOS, RegOfflineLocalMachinePath)))
                {
                    // Opens HKEY_USERS\OfflineTempHiveRoot plus the policy path, writable, where
                    // the hive loaded above is read. If the key is missing, regParent is null; the
                    // exception from GetValue is logged and the hive is still unloaded.
                    Microsoft.Win32.RegistryKey regParent = Microsoft.Win32.Registry.Users.OpenSubKey(Path.Combine("OfflineTempHiveRoot",
                        RegDelayedDesktopSwitchTimeoutPath), true);
                    try
                    {
                        if (regParent.GetValue("DelayedDesktopSwitchTimeout") != null)
                        {
                            regParent.SetValue("DelayedDesktopSwitchTimeout", delayedDesktopSwitchTimeoutValue, Microsoft.Win32.RegistryValueKind.DWord);
                            Logger.Info($"Updated RegKeyValue Successfully for DelayedDesktopSwitchTimeout to {regParent.GetValue("DelayedDesktopSwitchTimeout")}");
                        }
                        else
                        {
                            //key don't set, not an issue. mainos should follow default policy (below key don't exist by default)
                            Logger.Info("Cannot find the value DelayedDesktopSwitchTimeout in " + regParent.Name);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Failed to update DelayedDesktopSwitchTimeout registry key due to error: " + ex);
                    }
                    finally
                    {
                        regParent?.Close();
                        // Unloading in finally keeps the hive from staying mounted after any
                        // outcome.
                        RegistryHelper.UnLoadOfflineHive();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exception while update DelayedDesktopSwitchTimeout registry key due to error: " + ex);
                //we won't raise this exception upstream since we don't care about the result, not something serious worth to interrupt the running
            }
        }
    }
}
