/*
 * Fills an UnattendElement with locale, account, auto-logon and OOBE settings, and with the
 * ordered list of synchronous commands that an unattended Windows setup runs in audit mode.
 * PrepareUnattendElementData is the entry point. It applies the language, then, on a USMT
 * migration with admin users, builds accounts and auto-logon, then calls PrepareAuditInstallation.
 * That method stages installers from a source folder under torritix\apps on the given drive and
 * hands the folders to BuildAppInstallerList. BuildAppInstallerList numbers every command through
 * one Order counter and passes a separate app index to AuditInstaller. Command text always refers
 * to the fixed c:\ root held in m_mainOSDriveName, while staging and file checks use the drive the
 * caller passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnattendUtils;
using UnattendUtils.Components;
using utilities;
using System.Xml.Serialization;
using System.Management;
using Microsoft.WMI.Storage;
using System.Text.RegularExpressions;
using SOSCore;
using USMTUtils;
using CryptoUtilities;
using TorritixExcaliburShare;
using TorritixExcaliburShareWinRE;

namespace OSRIUtils
{
    public class OSRIAppInstallationWrapper
    {
        /// <summary>
        /// Excluded app types keyed case-insensitively by the names listed in the cloud setting,
        /// each mapped to the file name and relative folder that NeedToExclude compares against. It
        /// stays empty when the setting lists nothing valid, and then every file is copied.
        /// </summary>
        private Dictionary<string, AuditInstallerConsts.AppInfo> m_excludedExcaliburApps;
        /// <summary>
        /// Root used inside every generated command line and target path, fixed to c:\ by the
        /// constructor whatever drive the files are staged on. Staged paths are re-rooted onto it
        /// by cutting off their own root, e.g. e:\torritix\apps\dup\a.exe becomes
        /// c:\torritix\apps\dup\a.exe.
        /// </summary>
        private string m_mainOSDriveName;
        /// <summary>
        /// Account used for OOBE auto-logon and for deciding how MSA binding is launched. It is set
        /// only for a USMT migration, so otherwise it stays null and the methods that need it throw
        /// inside their own try blocks.
        /// </summary>
        private LocalUserWithPassword m_autoLogonUser;

        #region public Interface

        /// <summary>
        /// The exclusion list is loaded here, before any copy can run, because CopyInstallerApps
        /// consults it for every file it sees.
        /// </summary>
        public OSRIAppInstallationWrapper()
        {
            m_mainOSDriveName = "c:\\";
            //get excludedExcaliburApplications
            InitializeExcludedExcaliburApps();

            if (DataMigration.Instance.IsUSMT)
            {
                m_autoLogonUser = DataMigration.Instance.GetAutoLogonUser();
            }
        }

        /// <summary>
        /// Runs the steps in a fixed sequence and returns only the result of
        /// PrepareAuditInstallation. A false result from the language, account or auto-logon steps
        /// is logged by that step but does not change the return value. ErrorMessage ends up
        /// holding the audit preparation's message.
        /// </summary>
        public bool PrepareUnattendElementData(UnattendElement unattendEle, string InstallerSourceDir, string OSDriveName, string UnattendXMLSource, string language, out string ErrorMessage)
        {
            ErrorMessage = string.Empty;
            PrepareLaguageOOBE(unattendEle, language);

            // if accounts are not all default, create oobe accounts, bypass oobe app,
            if (DataMigration.Instance.IsUSMT && DataMigration.Instance.GetAdminUsers().Count > 0)
            {
                // OobeBehavior must exist before PrepareOobeBehavior runs, because that method
                // does nothing when it is null. BuildAppInstallerList later reads its two hide
                // flags when it decides how MSA binding is launched.
                unattendEle.OobeBehavior = new OobeBehavior();
                PrepareOobeBehavior(unattendEle);
                PrepareUserAccountOOBE(unattendEle);
                PrepareAuditSystemAutoLogon(unattendEle);
                // OOBE auto-logon is added only when both account screens are hidden by the
                // settings just read. For example, HideLocalAccountScreen true with
                // HideOnlineAccountScreens false leaves AutoLogon_OOBESystem unset.
                if (unattendEle.OobeBehavior.HideLocalAccountScreen && unattendEle.OobeBehavior.HideOnlineAccountScreens)
                {
                    PrepareOobeSystemAutoLogon(unattendEle);
                }
            }

            return PrepareAuditInstallation(unattendEle, InstallerSourceDir, OSDriveName, UnattendXMLSource, out ErrorMessage);
        }

        /// <summary>
        /// Copy failures and empty source folders are only logged. The result and the final message
        /// come from BuildAppInstallerList, which overwrites whatever argErrorMessage the copy
        /// passes left. Folders that end up missing are tolerated later, since each list builder
        /// checks Directory.Exists first.
        /// </summary>
        public bool PrepareAuditInstallation(UnattendElement unattendEle, string argInstallerSourceDir, string argOSDriveName, string argUnattendXMLSource, out string argErrorMessage)
        {
            argErrorMessage = string.Empty;

            //copy installer apps into target drive <target_drive>:\torritix\apps\
            //copy dup* into path :<target_drive>:\torritix\apps\dup\
            string targetDirpath = Path.Combine(argOSDriveName, @"torritix\apps");
            if (!Directory.Exists(targetDirpath))
            {
                Directory.CreateDirectory(targetDirpath);
            }
            // installerCounts is reused by both copy passes, and each CopyInstallerApps call
            // resets it to zero before counting.
            int installerCounts = 0;//coutns
            string targetDirpathDUP = Path.Combine(argOSDriveName, @"torritix\apps\dup");
            // Files from the source folder and all its subfolders are copied flat into the dup
            // folder. A file matches when its lower-cased extension equals one of these entries,
            // so .EXE is copied as well.
            if (CopyInstallerApps(argInstallerSourceDir, targetDirpathDUP, new string[] { ".exe", ".msi" }, out argErrorMessage, out installerCounts))
            {
                if (installerCounts == 0)
                {
                    LogWrapper.Logger.Warn("No exe/msi app installers found in folder : " + argInstallerSourceDir);
                }
            }
            else
            {
                LogWrapper.Logger.Warn("Copy exe/msi app installers failed.");
            }

            string targetDirpathSA = Path.Combine(argOSDriveName, @"torritix\apps\sa");
            string strAppxTargetDir = Path.Combine(argOSDriveName, @"torritix\apps\appx");
            if (CopyInstallerApps(argInstallerSourceDir, targetDirpathSA, new string[] { ".zip" }, out argErrorMessage, out installerCounts))
            {
                if (installerCounts == 0)
                {
                    LogWrapper.Logger.Warn("No SA zip installers found in folder : " + argInstallerSourceDir);
                }
                else
                {
                    // Extraction must run before UpdateDescriptionOfMSI, which scans the
                    // subfolders that extraction creates. Zips holding a .provxml are moved into
                    // the appx folder; the others stay extracted under sa, where the SA install
                    // and patch steps look for their .msi and .msp files.
                    ExtractAllFromZip(targetDirpathSA, strAppxTargetDir);
                    UpdateDescriptionOfMSI(targetDirpathSA);
                }
            }
            else
            {
                LogWrapper.Logger.Warn("Copy zip app installers failed.");
            }

            // actual install list preparation starts here...
            return BuildAppInstallerList(unattendEle, argOSDriveName, targetDirpath, targetDirpathDUP, targetDirpathSA, strAppxTargetDir, argUnattendXMLSource, out argErrorMessage);
        }

        /// <summary>
        /// A null or empty language leaves all four locale fields untouched and still returns true.
        /// Otherwise all four get the language. For USMT, the system, user and input locales are
        /// then replaced from the migration config, so only UILanguage keeps the passed value.
        /// </summary>
        public bool PrepareLaguageOOBE(UnattendElement unattendEle, string language)
        {
            LogWrapper.Logger.Info("PrepareLaguageOOBE: " + language);
            if (string.IsNullOrEmpty(language))
                return true;

            try
            {
                unattendEle.SystemLocale = language;
                unattendEle.UILanguage = language;
                unattendEle.UserLocale = language;
                unattendEle.InputLocale = language;
                if (DataMigration.Instance.IsUSMT)
                {
                    unattendEle.SystemLocale = DataMigration.Instance.CurrentMigrationConfig.SystemLocale;
                    unattendEle.UserLocale = DataMigration.Instance.CurrentMigrationConfig.UserLocale;
                    // Example: UserLocale en-US with SecondInputLocale fr-FR yields InputLocale
                    // en-US;fr-FR, while a blank second locale yields just en-US.
                    if (!string.IsNullOrWhiteSpace(DataMigration.Instance.CurrentMigrationConfig.SecondInputLocale))
                    {
                        unattendEle.InputLocale = DataMigration.Instance.CurrentMigrationConfig.UserLocale + ";" + DataMigration.Instance.CurrentMigrationConfig.SecondInputLocale;
                    }
                    else
                    {
                        unattendEle.InputLocale = DataMigration.Instance.CurrentMigrationConfig.UserLocale;
                    }
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("PrepareLaguageOOBE error" + ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Creates one add action per user marked IsSelected in MigUserInfo and replaces
        /// LocalAccountList with the result. With a null MigUserInfo or no selected users, the
        /// method throws into its own catch, logs, and returns false, leaving LocalAccountList as
        /// it was.
        /// </summary>
        public bool PrepareUserAccountOOBE(UnattendElement unattendEle)
        {
            try
            {
                List<UnattendUtils.Components.LocalAccount> localAccounts = new List<UnattendUtils.Components.LocalAccount>();
                List<LocalUserWithPassword> users = DataMigration.Instance.MigUserInfo?.Where(user => user.IsSelected).ToList();
                if (users == null || users.Count < 1)
                {
                    throw new ArgumentNullException("No user account was selected to create!");
                }

                foreach (LocalUserWithPassword userInfo in users)
                {

                    var accountInfo = new AccountPassword();
                    // The password is stored in the encoded form that EncryptSensitiveData
                    // returns; an empty password leaves Value null.
                    accountInfo.Value = EncryptSensitiveData(
                        CryptoUtils.SecureStringToString(userInfo.SecurePassword),
                        "Password");
                    UnattendUtils.Components.LocalAccount objLocalAccount = new UnattendUtils.Components.LocalAccount();
                    objLocalAccount.Action = "add";
                    // Description, display name and group are assigned only when non-empty, so
                    // blank fields keep their defaults. Name is assigned even when it is null.
                    if (!string.IsNullOrEmpty(userInfo.UserInfo?.Description))
                    {
                        objLocalAccount.Description = userInfo.UserInfo?.Description;
                    }
                    if (!string.IsNullOrEmpty(userInfo.UserInfo?.FullName))
                    {
                        objLocalAccount.DisplayName = userInfo.UserInfo?.FullName;
                    }
                    if (!string.IsNullOrEmpty(userInfo.UserInfo?.Group))
                    {
                        objLocalAccount.Group = userInfo.UserInfo?.Group;
                    }
                    objLocalAccount.Name = userInfo.UserInfo?.Name;
                    objLocalAccount.Password = accountInfo;
                    localAccounts.Add(objLocalAccount);
                }
                unattendEle.LocalAccountList = localAccounts;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("PrepareUserAccountOOBE error" + ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// When no AutoLogon is supplied, audit-mode auto-logon uses the name Administrator and
        /// sets no password. A supplied object is stored as given.
        /// </summary>
        public bool PrepareAuditSystemAutoLogon(UnattendElement unattendEle, AutoLogon objAutoLogon = null)
        {
            LogWrapper.Logger.Info("PrepareAuditSystemAutoLogon start");
            try
            {
                if (objAutoLogon == null)
                {
                    objAutoLogon = new AutoLogon();
                    objAutoLogon.Username = "Administrator";
                }
                unattendEle.AutoLogon_AuditSystem = objAutoLogon;

            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("PrepareAuditSystemAutoLogon error" + ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Without a supplied object, OOBE auto-logon takes the name and encoded password of
        /// m_autoLogonUser. If that user or its UserInfo is missing, the thrown exception is caught
        /// here and the method returns false without touching AutoLogon_OOBESystem.
        /// </summary>
        public bool PrepareOobeSystemAutoLogon(UnattendElement unattendEle, AutoLogon objAutoLogon = null)
        {
            LogWrapper.Logger.Info("PrepareOobeSystemAutoLogon start");
            try
            {
                if (objAutoLogon == null)
                {
                    objAutoLogon = new AutoLogon();
                    if (m_autoLogonUser == null || m_autoLogonUser.UserInfo == null)
                    {
                        throw new ArgumentNullException("can't get valid admin user!");
                    }
                    objAutoLogon.Username = m_autoLogonUser.UserInfo.Name;
                    var accountInfo = new AccountPassword();
                    accountInfo.Value = EncryptSensitiveData(
                        CryptoUtils.SecureStringToString(m_autoLogonUser.SecurePassword),
                        "Password");
                    objAutoLogon.Password = accountInfo;
                }
                unattendEle.AutoLogon_OOBESystem = objAutoLogon;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("PrepareOobeSystemAutoLogon error" + ex);
                return false;
            }
            return true;
        }

        public bool PrepareOobeSystemLogonCommands(UnattendElement unattendEle)
        {
            LogWrapper.Logger.Info("PrepareOobeSystemLogonCommands start");
            try
            {
                uint i = 1;
                List<AsynchronousCommand> logonCommands = new List<AsynchronousCommand>();
                AsynchronousCommand commands = new AsynchronousCommand();
                commands.Action = "add";
                commands.Description = "Set Wallpaper";
                commands.Order = i++;
                commands.CommandLine = Path.Combine(m_mainOSDriveName,  @"torritix\usmt\SetWallpaper.exe");
                logonCommands.Add(commands);
                unattendEle.LogonCommands = logonCommands;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("PrepareOobeSystemLogonCommands error" + ex);
                return false;
            }
            return true;
        }
        #endregion public Interface

        #region private Method
        /// <summary>
        /// Each Hide flag becomes true only when its setting equals true, ignoring case; any other
        /// text gives false. ProtectYourPC keeps its prior value when the setting is not an
        /// integer. It is forced to -1 whenever privacy settings are excluded from migration, which
        /// overrides any parsed value.
        /// </summary>
        private void PrepareOobeBehavior(UnattendElement unattendEle)
        {
            if (unattendEle?.OobeBehavior != null)
            {
                unattendEle.OobeBehavior.HideEULAPage = SysSosSettingsParser.GetInstace().GetValue("oobe.HideEULAPage").Equals("true", StringComparison.InvariantCultureIgnoreCase);
                unattendEle.OobeBehavior.HideLocalAccountScreen = SysSosSettingsParser.GetInstace().GetValue("oobe.HideLocalAccountScreen").Equals("true", StringComparison.InvariantCultureIgnoreCase);
                unattendEle.OobeBehavior.HideOEMRegistrationScreen = SysSosSettingsParser.GetInstace().GetValue("oobe.HideOEMRegistrationScreen").Equals("true", StringComparison.InvariantCultureIgnoreCase);
                unattendEle.OobeBehavior.HideOnlineAccountScreens = SysSosSettingsParser.GetInstace().GetValue("oobe.HideOnlineAccountScreens").Equals("true", StringComparison.InvariantCultureIgnoreCase);
                unattendEle.OobeBehavior.HideWirelessSetupInOOBE = SysSosSettingsParser.GetInstace().GetValue("oobe.HideWirelessSetupInOOBE").Equals("true", StringComparison.InvariantCultureIgnoreCase);
                int protectYourPC;
                if (Int32.TryParse(SysSosSettingsParser.GetInstace().GetValue("oobe.ProtectYourPC"), out protectYourPC))
                {
                    unattendEle.OobeBehavior.ProtectYourPC = protectYourPC;
                }
                if (!DataMigration.Instance.IncludePrivacySettings)
                {
                    unattendEle.OobeBehavior.ProtectYourPC = -1;
                }
            }
        }

        //unattendEle.SynchronousCommand values
        private bool BuildAppInstallerList(UnattendElement unattendEle, string argOSDriveName, string argIntallerDir, string argDUPIntallertDir, string argSAIntallertDir, string strAppxTargetDir, string argUnattendXmlTargetPath, out string argErrorMessage)
        {
            // Order starts at 1 and is bumped for each added command, so Orders stay consecutive
            // whichever steps are skipped. intAppIndex counts only app-installing commands and is
            // passed to AuditInstaller. Most steps require AuditInstaller.exe to pass
            // CustomLauncher's check; without it, only the launcher, the sysprep OOBE call and
            // System Configuration can be added. Any exception yields false with its message and
            // leaves RunSynchronousCommandList unassigned.
            bool retVal = false;
            argErrorMessage = string.Empty;
            try
            {
                string mainOSDriveName = new FileInfo(argUnattendXmlTargetPath).Directory.Root.Name;
                const uint UNATTEND_XML_ELEMENT_COMAND_ORDER_SEED = 1;
                uint index = UNATTEND_XML_ELEMENT_COMAND_ORDER_SEED;
                List<RunSynchronousCommand> runSynCmds = new List<RunSynchronousCommand>();

                //launch audit
                string launcherPath = Path.Combine(m_mainOSDriveName, @"torritix\audit");
                launcherPath = Path.Combine(launcherPath, @"LaunchAudit.exe");

                string launcherPathSrc = Path.Combine(mainOSDriveName, @"torritix\audit", @"LaunchAudit.exe");
                string customAuditPath = Path.Combine(mainOSDriveName, @"torritix\audit", @"CustomAudit.exe");
                // The launcher is queued only if both LaunchAudit.exe and CustomAudit.exe pass the
                // check. Its switches are appended after the description is taken, so the
                // description comes from the bare file name.
                if (CustomLauncher.IsCustomApplicationValid(launcherPathSrc) &&
                    CustomLauncher.IsCustomApplicationValid(customAuditPath))
                {
                    FileInfo oFile = new FileInfo(launcherPath);
                    RunSynchronousCommand cmdLauncher = new RunSynchronousCommand();
                    cmdLauncher.Description = GetInstallerDescription(oFile);
                    cmdLauncher.Order = index++;

                    // Example: with both flags set, the path becomes
                    // c:\torritix\audit\LaunchAudit.exe followed by the secure-erase switch and
                    // then the EULA switch, in that order.
                    if (Utils.IsSecureErase)
                        launcherPath += " " + MainOSContents.SecureEraseArgumentSwitch;

                    if (Utils.IsEulaAccepted)
                        launcherPath += " " + MainOSContents.IsEulaAcceptedArgumentSwitch;

                    cmdLauncher.Path = launcherPath;
                    cmdLauncher.WillReboot = WillReboot.Never;
                    runSynCmds.Add(cmdLauncher);
                }

                bool isAuditInstallerValid = CustomLauncher.IsCustomApplicationValid(Path.Combine(mainOSDriveName, @"torritix\audit", @"AuditInstaller.exe"));

                //restore USMT - run this installer only when USMT was done, otherwise skip
                if (isAuditInstallerValid && DataMigration.Instance.IsUSMT)
                {
                    RunSynchronousCommand cmdUSMT = new RunSynchronousCommand();
                    cmdUSMT.Description = "Restore USMT";
                    cmdUSMT.Order = index++;
                    // A store on an external device is addressed by that drive's unique ID;
                    // otherwise the local store path is re-rooted onto c:\.
                    if (DataMigration.Instance.IsExternalDeviceUsed)
                    {
                        cmdUSMT.Path = BuildInstallerUSMTRestoreFromUSBPath(DataMigration.Instance.ExternalDriveUniqueID);
                    }
                    else
                    {
                        cmdUSMT.Path = BuildInstallerUSMTRestoreFromLocalPath();
                    }
                    cmdUSMT.WillReboot = WillReboot.Never;
                    runSynCmds.Add(cmdUSMT);
                }
                //reset auto logon count to 0
                if (isAuditInstallerValid && DataMigration.Instance.IsUSMT)
                {
                    RunSynchronousCommand cmdrestPath = new RunSynchronousCommand();
                    cmdrestPath.Description = "Reset Logon Count";
                    cmdrestPath.Order = index++;
                    cmdrestPath.Path = BuildInstallerResetLogonCountPath();
                    cmdrestPath.WillReboot = WillReboot.Never;
                    runSynCmds.Add(cmdrestPath);
                }
                //Restore privacy path
                if (isAuditInstallerValid && DataMigration.Instance.IsUSMT && DataMigration.Instance.IncludePrivacySettings)
                {
                    RunSynchronousCommand cmdInstallerRestorePrivacySettings = new RunSynchronousCommand();
                    cmdInstallerRestorePrivacySettings.Description = "Restore Privacy Settings";
                    cmdInstallerRestorePrivacySettings.Order = index++;
                    cmdInstallerRestorePrivacySettings.Path = BuildInstallerRestorePrivacySettingsPath();
                    cmdInstallerRestorePrivacySettings.WillReboot = WillReboot.Never;
                    runSynCmds.Add(cmdInstallerRestorePrivacySettings);
                }

                // The admin user check runs whenever the USMT steps apply, even when no MSA users
                // are selected. A missing auto-logon user therefore throws here and fails the
                // whole list.
                if (isAuditInstallerValid && DataMigration.Instance.IsUSMT)
                {
                    if (m_autoLogonUser == null || m_autoLogonUser.UserInfo == null)
                    {
                        throw new ArgumentNullException("can't get valid admin user!");
                    }
                    List<LocalUserWithPassword> selectedMSAUsers = DataMigration.Instance.GetMSAUsers();
                    if (selectedMSAUsers != null && selectedMSAUsers.Count > 0)
                    {
                        RunSynchronousCommand cmdbindMsa = new RunSynchronousCommand();
                        cmdbindMsa.Description = "Bind MSA";
                        cmdbindMsa.Order = index++;
                        // isAfterLogon requires both account screens to be hidden and the
                        // auto-logon user to be an MSA user; it switches to the nested command
                        // form. The OobeBehavior read here is the one PrepareUnattendElementData
                        // creates on its USMT path.
                        bool isAfterLogon = unattendEle.OobeBehavior.HideLocalAccountScreen && unattendEle.OobeBehavior.HideOnlineAccountScreens && DataMigration.IsMSAUser(m_autoLogonUser);

                        cmdbindMsa.Path = BuildInstallerUSMTBindMsaPath(selectedMSAUsers, isAfterLogon);
                        cmdbindMsa.WillReboot = WillReboot.Never;
                        runSynCmds.Add(cmdbindMsa);
                    }
                }

                //Restore Lock Screens path
                if (isAuditInstallerValid && DataMigration.Instance.IsUSMT && DataMigration.Instance.IncludeLockScreen)
                {
                    RunSynchronousCommand cmdRestoreLockScreens = new RunSynchronousCommand();
                    cmdRestoreLockScreens.Description = "Restore Lock Screen";
                    cmdRestoreLockScreens.Order = index++;
                    cmdRestoreLockScreens.Path = BuildInstallerRestoreLockScreenPath();
                    cmdRestoreLockScreens.WillReboot = WillReboot.Never;
                    runSynCmds.Add(cmdRestoreLockScreens);
                }
                //Restore Avatar path
                if (isAuditInstallerValid && DataMigration.Instance.IsUSMT && DataMigration.Instance.IncludeAvatar)
                {
                    RunSynchronousCommand cmdRestoreAvatar = new RunSynchronousCommand();
                    cmdRestoreAvatar.Description = "Restore Avatar";
                    cmdRestoreAvatar.Order = index++;
                    cmdRestoreAvatar.Path = BuildInstallerRestoreAvatarPath();
                    cmdRestoreAvatar.WillReboot = WillReboot.Never;
                    runSynCmds.Add(cmdRestoreAvatar);
                }

                //Restore Wallpaper path
                if (isAuditInstallerValid && DataMigration.Instance.IsUSMT && DataMigration.Instance.IncludeWallPaper)
                {
                    RunSynchronousCommand cmdRestoreWallpaper = new RunSynchronousCommand();
                    cmdRestoreWallpaper.Description = "Restore Wallpaper";
                    cmdRestoreWallpaper.Order = index++;
                    cmdRestoreWallpaper.Path = BuildInstallerRestoreWallpaperPath();
                    cmdRestoreWallpaper.WillReboot = WillReboot.Never;
                    runSynCmds.Add(cmdRestoreWallpaper);
                }

                //Restore Wifi Settings
                if (isAuditInstallerValid && DataMigration.Instance.IsUSMT && DataMigration.Instance.CurrentMigrationConfig.IncludeWifi)
                {
                    // The wifi data file is generated on the drive being prepared. The restore
                    // step is queued only if the file exists afterwards, so a generation that
                    // writes nothing just drops the step.
                    string wifiDataPath = Path.Combine(argOSDriveName, @"torritix\audit", @"wifisettingsprofile.data");
                    WifiSettingsMigration.GenerateWifiProtoBufferFile(wifiDataPath);
                    if (File.Exists(wifiDataPath))
                    {
                        RunSynchronousCommand cmdRestoreWifiSettings = new RunSynchronousCommand();
                        cmdRestoreWifiSettings.Description = "Restore WIFI Settings";
                        cmdRestoreWifiSettings.Order = index++;
                        cmdRestoreWifiSettings.Path = BuildInstallerRestoreWifiSettingsPath();
                        cmdRestoreWifiSettings.WillReboot = WillReboot.Never;
                        runSynCmds.Add(cmdRestoreWifiSettings);
                    }
                }

                if (isAuditInstallerValid)
                {
                    //hide markhelpmsg RunOnce entry, otherwise interfeare !!! Must do this before Rebooting
                    string hideRunOnceCmd = BuildInstallerAddRegKeyPath(DataMigration.Instance.IsUSMT, Utils.IsSecureErase, Utils.IsTraditionalBackup);
                    RunSynchronousCommand regCmd = new RunSynchronousCommand();
                    regCmd.Description = "Ignore UI";
                    regCmd.Order = index++;
                    regCmd.Path = hideRunOnceCmd;
                    regCmd.WillReboot = WillReboot.Never;
                    runSynCmds.Add(regCmd);
                }

                uint intAppIndex = 0;
                string strAuditFolder = Path.Combine(argOSDriveName, @"torritix\audit");
                if (isAuditInstallerValid)
                {
                    // AfterImage.exe is searched for anywhere under the audit folder. Its command
                    // always carries app index 0; when it is added, both counters advance, so
                    // later app commands start at app index 1.
                    RunSynchronousCommand cmdAfterImage = getRunSynchronousCommand(strAuditFolder, "AfterImage.exe", index);
                    if (cmdAfterImage != null)
                    {
                        runSynCmds.Add(cmdAfterImage);
                        index++;
                        intAppIndex++;
                    }
                }

                // Build Appx Applications List
                if (isAuditInstallerValid)
                {
                    // Appx commands are placed before the sysprep OOBE command, while the plain
                    // installers, DUP and SA commands come after it.
                    BuildAppxAppInstallerList(strAppxTargetDir, ref intAppIndex, ref index, ref runSynCmds);
                }

                //OOBE finally kicks in
                RunSynchronousCommand commandOOBE = new RunSynchronousCommand();
                commandOOBE.Description = "OOBE";
                commandOOBE.Order = index++;
                string strSysprep = Path.Combine(m_mainOSDriveName, @"windows\system32\sysprep\sysprep.exe");
                // /quit makes sysprep exit after setting up the OOBE pass instead of rebooting or
                // shutting down, so the commands queued after this one still run.
                strSysprep += " /oobe /quit";
                commandOOBE.Path = "cmd /c " + strSysprep;
                commandOOBE.WillReboot = WillReboot.Never;
                runSynCmds.Add(commandOOBE);

                // Build Other Applications List
                if (isAuditInstallerValid)
                {
                    // Only the top-level files of the apps folder are listed here, so files in the
                    // dup, sa and appx subfolders are handled by their own steps. The DUP pass
                    // below uses DUP switches and skips the signature check.
                    BuildOtherAppInstallerList(argIntallerDir, ref intAppIndex, ref index, ref runSynCmds);
                    //Delete Run once registry key for Torritix Help(in Seamless Experience Settings design)
                    string deleteUpdateCmd = BuildInstallerDeleteHelpToolRunOncePath();
                    RunSynchronousCommand seamlessSettingsCmd = new RunSynchronousCommand();
                    seamlessSettingsCmd.Description = "Seamless Experience Settings";
                    seamlessSettingsCmd.Order = index++;
                    seamlessSettingsCmd.Path = deleteUpdateCmd;
                    seamlessSettingsCmd.WillReboot = WillReboot.Never;
                    runSynCmds.Add(seamlessSettingsCmd);
                }
                //Build DUP Application List
                if (isAuditInstallerValid)
                {
                    BuildOtherAppInstallerList(argDUPIntallertDir, ref intAppIndex, ref index, ref runSynCmds, true);
                }

                //install SA if exist after DUP
                if (isAuditInstallerValid)
                {
                    // intAppIndex is post-incremented in the call, so the SA slot consumes an app
                    // index even when no .msi is found. index advances only when a command is
                    // actually added.
                    RunSynchronousCommand cmdSA = getSARunSynchronousCommand(argSAIntallertDir, index, intAppIndex++);
                    if (cmdSA != null)
                    {
                        runSynCmds.Add(cmdSA);
                        index++;
                    }
                }

                // added system configuration to avoid the third party apps lunched before the configuration sheet process is ready!!!
                RunSynchronousCommand cmdSysConfiguration = new RunSynchronousCommand();
                cmdSysConfiguration.Description = "System Configuration";
                cmdSysConfiguration.Order = index++;
                cmdSysConfiguration.Path = "cmd /c timeout /t 0"; // NOP
                cmdSysConfiguration.WillReboot = WillReboot.Never;
                runSynCmds.Add(cmdSysConfiguration);

                // Build SA Patch
                if (isAuditInstallerValid && Directory.Exists(argSAIntallertDir))
                {
                    // The patch command, if any .msp exists anywhere under the sa folder, runs
                    // msiexec directly rather than through AuditInstaller, and only the first .msp
                    // found is used.
                    string strSAPatchCmd = BuildSAPatchInstallerPath(argSAIntallertDir);
                    if (!string.IsNullOrWhiteSpace(strSAPatchCmd))
                    {
                        RunSynchronousCommand cmd = new RunSynchronousCommand();
                        cmd.Description = "SupportAssist Patch";
                        cmd.Order = index++;
                        cmd.Path = strSAPatchCmd;
                        cmd.WillReboot = WillReboot.Never;
                        runSynCmds.Add(cmd);
                    }
                }
                //Clean up USMT path
                if (isAuditInstallerValid)
                {
                    // Cleanup, system-time logging and registry-key deletion are appended after
                    // every installer command, so they take the highest Order values.
                    string cleanupUSMTWorkPath = BuildInstallerDirCleanUpUSMTPath();
                    RunSynchronousCommand cleanupCmd = new RunSynchronousCommand();
                    cleanupCmd.Description = "Clean Up USMT";
                    cleanupCmd.Order = index++;
                    cleanupCmd.Path = cleanupUSMTWorkPath;
                    cleanupCmd.WillReboot = WillReboot.Never;
                    runSynCmds.Add(cleanupCmd);
                }

                //Clean up Dir path
                if (isAuditInstallerValid)
                {
                    string cleanupWorkPath = BuildInstallerDirCleanUpPath();
                    RunSynchronousCommand cleanupCmd = new RunSynchronousCommand();
                    cleanupCmd.Description = "Clear Installation Folder";
                    cleanupCmd.Order = index++;
                    cleanupCmd.Path = cleanupWorkPath;
                    cleanupCmd.WillReboot = WillReboot.Never;
                    runSynCmds.Add(cleanupCmd);
                }

                // Build Log sys time Path
                if (isAuditInstallerValid)
                {
                    string logSysTimeCmd = BuildInstallerLogSysTimePath();
                    RunSynchronousCommand cmdLogSysTime = new RunSynchronousCommand();
                    cmdLogSysTime.Description = "Log System Time";
                    cmdLogSysTime.Order = index++;
                    cmdLogSysTime.Path = logSysTimeCmd;
                    cmdLogSysTime.WillReboot = WillReboot.Never;
                    runSynCmds.Add(cmdLogSysTime);
                }

                if (isAuditInstallerValid)
                {
                    string deleteRegCmd = BuildInstallerDeleteRegKeyPath();
                    RunSynchronousCommand deleteCmd = new RunSynchronousCommand();
                    deleteCmd.Description = "Delete Reg Key";
                    deleteCmd.Order = index++;
                    deleteCmd.Path = deleteRegCmd;
                    deleteCmd.WillReboot = WillReboot.Never;
                    runSynCmds.Add(deleteCmd);
                }

                //For Cyberel, replace "Torritix" with "Cyberel" for installers description 
                if (Utils.IsCyberel())
                {
                    // Only descriptions are rewritten, never paths. The match needs Torritix
                    // followed by a space, in any case: TORRITIX Update becomes Cyberel Update,
                    // while TorritixUpdate stays as it is.
                    foreach (RunSynchronousCommand cmd in runSynCmds)
                    {
                        string originalDesc = cmd.Description;
                        if (originalDesc.IndexOf("Torritix ", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            cmd.Description = Regex.Replace(originalDesc, "Torritix ", "Cyberel ",
                                RegexOptions.IgnoreCase);
                        }
                    }
                }

                unattendEle.RunSynchronousCommandList = runSynCmds;
                retVal = true;
            }
            catch (Exception ex)
            {
                argErrorMessage = ex.Message;
            }
            return retVal;
        }

        /// <summary>
        /// Build Path used somewhere in  Command list :RunSynchronousCommand nodes in Unattend.xml
        /// </summary>
        /// <param name="argInstallerFile"></param>
        /// <param name="argInstallerIndex"></param>
        /// <returns></returns>
        private string BuildInstallerPathInUnattendXml(FileInfo argInstallerFile, uint argInstallerIndex, bool isDup = false)
        {
            // Wraps an installer in an AuditInstaller call whose first two arguments are 0 and the
            // app index. Example for e:\torritix\apps\x.msi at index 3:
            // c:\torritix\audit\AuditInstaller.exe 0 3 msiexec.exe /i "c:\torritix\apps\x.msi" /QN
            // /Le "c:\torritix\apps\logs\x.msi.log".
            string strSystemDrive = m_mainOSDriveName;

            string auditInstallerPath = Path.Combine(strSystemDrive, @"torritix\audit");
            auditInstallerPath = Path.Combine(auditInstallerPath, "AuditInstaller.exe");

            StringBuilder sb = new StringBuilder();
            sb.Append(auditInstallerPath);
            sb.Append(" ");
            sb.Append("0");
            sb.Append(" ");
            sb.Append(argInstallerIndex);

            // Re-roots the path by replacing the file's root with c:\, so the staged folder
            // structure is kept. The extension test lowers case, so a .MSI file also takes the
            // msiexec form.
            string strInstallerPath = argInstallerFile.FullName.Replace(argInstallerFile.Directory.Root.Name, strSystemDrive); //get path

            if (argInstallerFile.Extension.ToLower() == ".msi")
            {
                string msiLogPath = BuildInstallerLogPath(strSystemDrive, argInstallerFile.Name);
                sb.Append(" ");
                sb.Append("msiexec.exe");
                sb.Append(" ");
                sb.Append(string.Format("/i \"{0}\" /QN /Le \"{1}\"", strInstallerPath, msiLogPath));
            }
            else
            {
                sb.Append(" ");
                sb.Append("\"" + strInstallerPath + "\"");
                // Non-msi files are quoted and followed by switches: DUP packages get
                // /factoryinstall /s, and other executables get /quiet /s /norestart /install.
                if (isDup)
                {
                    sb.Append(string.Format(" /factoryinstall /s"));
                }
                else
                {
                    sb.Append(string.Format(" /quiet /s /norestart /install"));
                }
            }
            return sb.ToString();
        }
        /// <summary>
        /// Builds AuditInstaller 3, then the boot mode enum name, then optional switches in the
        /// order USMT, secure erase, traditional backup. Boot mode prefers External over RamDisk
        /// and falls back to Local. Example: a local boot with only the USMT flag gives
        /// c:\torritix\audit\AuditInstaller.exe 3 Local followed by the USMT switch.
        /// </summary>
        private string BuildInstallerAddRegKeyPath(bool isUsmtBackupSucceeded = false, bool isSecureErase= false, bool isTraditionalBackupLaunched= false)
        {
            string auditInstallerPath = Path.Combine(m_mainOSDriveName, @"torritix\audit");
            auditInstallerPath = Path.Combine(auditInstallerPath, "AuditInstaller.exe");

            StringBuilder sb = new StringBuilder();

            sb.Append(auditInstallerPath);
            sb.Append(" ");
            sb.Append("3");
            sb.Append(" ");
            SOSBootMode bootMode = SOSSession.IsBootDriveExternal ? SOSBootMode.External : SOSSession.IsBootDriveRamDisk ? SOSBootMode.RamDisk : SOSBootMode.Local;
            sb.Append(bootMode);
            if (isUsmtBackupSucceeded)
            {
                sb.Append(" " + MainOSContents.USMTArgumentSwitch);
                LogWrapper.Logger.Debug("USMT backup has been done and USMT switch '" + (sb.ToString() ?? string.Empty) + "' will be attached to the value of registry key that will be added by command in unattend file to launch Excalibur Help tool.");
            }
            if (isSecureErase)
            {
                sb.Append(" " + MainOSContents.SecureEraseArgumentSwitch);
                LogWrapper.Logger.Debug("Secure Erase has been done and Secure Erase switch '" + (sb.ToString() ?? string.Empty) + "' will be attached to the value of registry key that will be added by command in unattend file to launch Excalibur Help tool.");

            }
            if (isTraditionalBackupLaunched)
            {
                sb.Append(" " + MainOSContents.TraditionalBackupArgumentSwitch);
                LogWrapper.Logger.Debug("Traditional Backup has been done and TraditionalBackup switch '" + (sb.ToString() ?? string.Empty) + "' will be attached to the value of registry key that will be added by command in unattend file to launch Excalibur Help tool.");
            }
            return sb.ToString();
        }
        /// <summary>
        /// Produces the AuditInstaller path followed by the single argument 17, e.g.
        /// c:\torritix\audit\AuditInstaller.exe 17.
        /// </summary>
        private string BuildInstallerDeleteRegKeyPath()
        {
            string auditInstallerPath = Path.Combine(m_mainOSDriveName, @"torritix\audit");
            auditInstallerPath = Path.Combine(auditInstallerPath, "AuditInstaller.exe");

            StringBuilder sb = new StringBuilder();

            sb.Append(auditInstallerPath);
            sb.Append(" ");
            sb.Append("17");

            return sb.ToString();
        }

        /// <summary>
        /// Same single-argument form as the command above, with 18.
        /// </summary>
        private string BuildInstallerDeleteHelpToolRunOncePath()
        {
            string auditInstallerPath = Path.Combine(m_mainOSDriveName, @"torritix\audit");
            auditInstallerPath = Path.Combine(auditInstallerPath, "AuditInstaller.exe");

            StringBuilder sb = new StringBuilder();

            sb.Append(auditInstallerPath);
            sb.Append(" ");
            sb.Append("18");

            return sb.ToString();
        }

        /// <summary>
        /// The argument is 1 normally and 15 when Utils.IsSecureErase is set at the time the list
        /// is built.
        /// </summary>
        private string BuildInstallerDirCleanUpPath()
        {
            StringBuilder sb = new StringBuilder();

            string auditInstallerPath = Path.Combine(m_mainOSDriveName, @"torritix\audit");
            auditInstallerPath = Path.Combine(auditInstallerPath, "AuditInstaller.exe");

            sb.Append(auditInstallerPath);
            sb.Append(" ");
            if (!Utils.IsSecureErase)
            {
                sb.Append("1");
            }
            else
            {
                sb.Append("15");
            }
            return sb.ToString();
        }

        private string BuildInstallerUSMTRestoreFromLocalPath() 
        {
            //restore USMTpath
            string proc = "loadstate.exe";
            string strSystemDrive = m_mainOSDriveName;
            string auditInstallerPath = Path.Combine(m_mainOSDriveName, @"torritix\audit", "AuditInstaller.exe");
            string loadStatePath = Path.Combine(strSystemDrive, $@"torritix\usmt_tool\{proc}");

            StringBuilder sb = new StringBuilder();
            sb.Append(auditInstallerPath);
            sb.Append(" ");
            sb.Append("5");
            sb.Append(" ");
            sb.Append(loadStatePath);

            sb.Append(" ");
            sb.Append(Path.Combine(strSystemDrive, DataMigration.Instance.MigrationStorePath.Substring(Path.GetPathRoot(DataMigration.Instance.MigrationStorePath).Length)));                                            
            return sb.ToString();
        }

        private string BuildInstallerUSMTRestoreFromUSBPath(string uniqueID)
        {
            const string PROCESS_NAME = "loadstate.exe";

            string auditInstallerPath = Path.Combine(m_mainOSDriveName, @"torritix\audit", "AuditInstaller.exe");
            string loadStatePath = Path.Combine(m_mainOSDriveName, $@"torritix\usmt_tool\{PROCESS_NAME}");
            
            StringBuilder sb = new StringBuilder();
            sb.Append(auditInstallerPath);
            sb.Append(" ");
            sb.Append("6");
            sb.Append(" ");
            sb.Append(loadStatePath);                     
            sb.Append(" ");
            sb.Append(uniqueID);
            return sb.ToString();
        }

        /// <summary>
        /// The plain form has PsExec64 run AuditInstaller 7 with -s, which runs it under the SYSTEM
        /// account. The after-logon form prefixes AuditInstaller 10 BindMSA and uses 8. Each MSA
        /// user then adds name, MSA email and provider GUID, space-separated and unquoted, so two
        /// users give 7 &lt;name1&gt; &lt;email1&gt; &lt;guid1&gt; &lt;name2&gt; &lt;email2&gt;
        /// &lt;guid2&gt;.
        /// </summary>
        private string BuildInstallerUSMTBindMsaPath(List<LocalUserWithPassword> selectedMsaUsers, bool isAfterLogon = false)
        {
            string auditInstallerPath = Path.Combine(m_mainOSDriveName, @"torritix\audit", "AuditInstaller.exe");
            string procPath = Path.Combine(m_mainOSDriveName, @"torritix\audit", "PSTools", "PsExec64.exe");
            StringBuilder sb = new StringBuilder();
            if (isAfterLogon)
            {
                sb.Append(auditInstallerPath);
                sb.Append(" ");
                sb.Append("10");
                sb.Append(" ");
                sb.Append("Bind MSA".Replace(" ", ""));
                sb.Append(" ");
            }
            sb.Append(procPath);
            sb.Append(" -accepteula -s ");
            sb.Append(auditInstallerPath);
            sb.Append(" ");
            if (isAfterLogon)
            {
                sb.Append("8");
            }
            else
            {
                sb.Append("7");
            }
            foreach (LocalUserWithPassword user in selectedMsaUsers)
            {
                sb.Append(" ");
                sb.Append(user.UserInfo.Name);
                sb.Append(" ");
                sb.Append(user.UserInfo.MSAEmail);
                sb.Append(" ");
                sb.Append(user.UserInfo.MSAProviderGuid);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Uses the same nested form as after-logon MSA binding: AuditInstaller 10, the label with
        /// spaces removed (ResetLogonCount), then the AuditInstaller path again followed by 9.
        /// </summary>
        private string BuildInstallerResetLogonCountPath()
        {
            string auditInstallerPath = Path.Combine(m_mainOSDriveName, @"torritix\audit", "AuditInstaller.exe");
            StringBuilder sb = new StringBuilder();
            sb.Append(auditInstallerPath);
            sb.Append(" ");
            sb.Append("10");
            sb.Append(" ");
            sb.Append("Reset Logon Count".Replace(" ", ""));
            sb.Append(" ");
            sb.Append(auditInstallerPath);
            sb.Append(" ");
            sb.Append("9");
            return sb.ToString();
        }

        /// <summary>
        /// Runs AuditInstaller 16 through PsExec64 with -accepteula -s.
        /// </summary>
        private string BuildInstallerRestoreLockScreenPath()
        {
            string auditInstallerPath = Path.Combine(m_mainOSDriveName, @"torritix\audit", "AuditInstaller.exe");
            string procPath = Path.Combine(m_mainOSDriveName, @"torritix\audit", "PSTools", "PsExec64.exe");
            StringBuilder sb = new StringBuilder();
            sb.Append(procPath);
            sb.Append(" -accepteula -s ");
            sb.Append(auditInstallerPath);
            sb.Append(" ");
            sb.Append("16");
            return sb.ToString();
        }

        /// <summary>
        /// Same PsExec64 form as the lock-screen command, with argument 11.
        /// </summary>
        private string BuildInstallerRestoreAvatarPath()
        {
            string auditInstallerPath = Path.Combine(m_mainOSDriveName, @"torritix\audit", "AuditInstaller.exe");
            string procPath = Path.Combine(m_mainOSDriveName, @"torritix\audit", "PSTools", "PsExec64.exe");
            StringBuilder sb = new StringBuilder();
            sb.Append(procPath);
            sb.Append(" -accepteula -s ");
            sb.Append(auditInstallerPath);
            sb.Append(" ");
            sb.Append("11");
            return sb.ToString();
        }

        /// <summary>
        /// Same nested form as ResetLogonCount, with the label RestorePrivacySettings and the inner
        /// argument 12.
        /// </summary>
        private string BuildInstallerRestorePrivacySettingsPath()
        {
            string auditInstallerPath = Path.Combine(m_mainOSDriveName, @"torritix\audit", "AuditInstaller.exe");

            StringBuilder sb = new StringBuilder();
            sb.Append(auditInstallerPath);
            sb.Append(" ");
            sb.Append("10");
            sb.Append(" ");
            sb.Append("Restore Privacy Settings".Replace(" ", ""));
            sb.Append(" ");
            sb.Append(auditInstallerPath);
            sb.Append(" ");
            sb.Append("12");

            return sb.ToString();
        }

        /// <summary>
        /// Produces the AuditInstaller path followed by 13.
        /// </summary>
        private string BuildInstallerRestoreWifiSettingsPath()
        {
            string auditInstallerPath = Path.Combine(m_mainOSDriveName, @"torritix\audit");
            auditInstallerPath = Path.Combine(auditInstallerPath, "AuditInstaller.exe");

            StringBuilder sb = new StringBuilder();
            sb.Append(auditInstallerPath);
            sb.Append(" ");
            sb.Append("13");

            return sb.ToString();
        }

        /// <summary>
        /// Produces the AuditInstaller path followed by 14.
        /// </summary>
        private string BuildInstallerRestoreWallpaperPath()
        {
            string auditInstallerPath = Path.Combine(m_mainOSDriveName, @"torritix\audit", "AuditInstaller.exe");

            StringBuilder sb = new StringBuilder();
            sb.Append(auditInstallerPath);
            sb.Append(" ");
            sb.Append("14");

            return sb.ToString();
        }

        /// <summary>
        /// Appends DataMigration.Instance.USMTWorkPath after argument 4 exactly as stored, without
        /// re-rooting it onto c:\ and without quotes.
        /// </summary>
        private string BuildInstallerDirCleanUpUSMTPath()
        {
            StringBuilder sb = new StringBuilder();
            string auditInstallerPath = Path.Combine(m_mainOSDriveName, @"torritix\audit");
            auditInstallerPath = Path.Combine(auditInstallerPath, "AuditInstaller.exe");

            sb.Append(auditInstallerPath);
            sb.Append(" ");
            sb.Append("4");
            sb.Append(" ");
            sb.Append(DataMigration.Instance.USMTWorkPath);

            return sb.ToString();
        }

        /// <summary>
        /// Produces the AuditInstaller path followed by 2.
        /// </summary>
        private string BuildInstallerLogSysTimePath()
        {
            string strSystemDrive = m_mainOSDriveName;

            StringBuilder sb = new StringBuilder();
            string auditInstallerPath = Path.Combine(strSystemDrive, @"torritix\audit");
            auditInstallerPath = Path.Combine(auditInstallerPath, "AuditInstaller.exe");

            sb.Append(auditInstallerPath);
            sb.Append(" ");
            sb.Append("2");
            return sb.ToString();
        }

        /// <summary>
        /// The log name keeps the installer's extension; for example, x.msi with c:\ gives
        /// c:\torritix\apps\logs\x.msi.log.
        /// </summary>
        private string BuildInstallerLogPath(string argMainOSDriveName, string argInstallerName)  //for *.msi which need to be applied "/L"
        {
            string logFolder = Path.Combine(argMainOSDriveName, @"torritix\apps\logs");
            return Path.Combine(logFolder, argInstallerName) + ".log";
        }
        /// <summary>
        /// Cuts the name at its last dot: Setup.v2.exe gives Setup.v2, while .cfg is kept whole
        /// because its dot is at position 0. The result is mapped through the description
        /// dictionary and then truncated to MAX_APP_TITLE_LENGTH plus three dots.
        /// BuildOtherAppInstallerList treats an empty result as do-not-queue.
        /// </summary>
        private string GetInstallerDescription(FileInfo argInstallerFile)
        {
            string strInstallerName = string.Empty;
            int index = argInstallerFile.Name.LastIndexOf('.');
            if (index > 0)
            {
                strInstallerName = argInstallerFile.Name.Substring(0, index);
            }
            else
            {
                strInstallerName = argInstallerFile.Name;
            }
            if (AuditInstallerConsts.APPS_INSTALLER_Description_Dicts.Keys.Contains(strInstallerName))
            {
                //get formal description
                strInstallerName = AuditInstallerConsts.APPS_INSTALLER_Description_Dicts[strInstallerName];
            }

            //hide the message of Torritix Windows Service_Application_x64 in excalibur page2 window, if the partition does not exist
            if (!OSRIPartitionWrapper.HasPartition(PartitionType.RMA))
            {
                // The comparison uses the name after the dictionary lookup but before truncation.
                // So these two apps are hidden only when no RMA partition exists and the mapped
                // name matches exactly.
                if (MainOSContents.WinServiceAppName.CompareTo(strInstallerName) == 0 ||
                    MainOSContents.SAUpdatePluginName.CompareTo(strInstallerName) == 0)
                {
                    return string.Empty;
                }
            }

            if (strInstallerName.Length > AuditInstallerConsts.MAX_APP_TITLE_LENGTH)
            {
                return strInstallerName.Substring(0, AuditInstallerConsts.MAX_APP_TITLE_LENGTH) + "...";
            }
            return strInstallerName;
        }

        /// <summary>
        /// A file matches an excluded type only when its folder path ends with that type's
        /// RelativePath and its name equals the type's Name, both ignoring case. Blank inputs or a
        /// type that is not in the list return false.
        /// </summary>
        private bool NeedToExclude(string fileName, string directoryName, string appType)
        {
            if (string.IsNullOrWhiteSpace(fileName) || string.IsNullOrWhiteSpace(directoryName))
            {
                return false;
            }
            
            if (this.m_excludedExcaliburApps == null || 0 >= this.m_excludedExcaliburApps.Count || !m_excludedExcaliburApps.Keys.Contains(appType))
            {
                return false;
            }

            if (!directoryName.EndsWith(m_excludedExcaliburApps[appType].RelativePath, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return string.Equals(fileName, m_excludedExcaliburApps[appType].Name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tests the file against the Agent, Plugin and Helper entries; the file is excluded if any
        /// one of them matches.
        /// </summary>
        private bool NeedToExclude(FileInfo objFile)
        {
            if (this.m_excludedExcaliburApps == null || 0 >= this.m_excludedExcaliburApps.Count)
            {
                return false;
            }

            string fileName = objFile.Name;
            string directoryName = objFile.DirectoryName;
            return NeedToExclude(fileName, directoryName, ExcaliburAppType.Agent) ||
                   NeedToExclude(fileName, directoryName, ExcaliburAppType.Plugin) ||
                   NeedToExclude(fileName, directoryName, ExcaliburAppType.Helper);
        }
        #endregion
        #region private methods
        /// <summary>
        /// Copies matching files from sourcePath and, recursively, from every subfolder straight
        /// into destinatePath under their own names, adding up the counts. A missing source or an
        /// empty extension list succeeds with zero. The first failed copy stops everything and
        /// returns false with its message; files copied before it remain.
        /// </summary>
        private bool CopyInstallerApps(string sourcePath, string destinatePath, string[] extensions, out string errorMessage, out int installers)
        {
            errorMessage = string.Empty;
            installers = 0;
            if (!Directory.Exists(sourcePath) || extensions.Length == 0)
            {
                return true;
            }
            string[] strInstallerFiles = Directory.GetFiles(sourcePath);
            if (strInstallerFiles != null)
            {
                for (int i = 0; i < strInstallerFiles.Length; i++)
                {
                    FileInfo oFile = new FileInfo(strInstallerFiles[i]);
                    if (NeedToExclude(oFile))
                    {
                        LogWrapper.Logger.Info("[OSRI]: Excalibur application installer " + oFile.Name + " is excluded.");
                        continue;
                    }

                    foreach (string extension in extensions)
                    {
                        if (extension == oFile.Extension.ToLower())
                        {
                            string dest = Path.Combine(destinatePath, oFile.Name);
                            if (FileUtils.CopyFileQuietly(oFile.FullName, dest))
                            {
                                LogWrapper.Logger.Info(string.Format("Installer {0} was copied to {1}.", oFile.Name, destinatePath));
                                installers++;
                            }
                            else
                            {
                                errorMessage = string.Format("Failed to copy installer app {0} to folder {1}.", oFile.Name, destinatePath);
                                return false;
                            }
                        }
                    }
                }
            }

            // try to search in sub-folders
            string[] subFolders = Directory.GetDirectories(sourcePath);
            // A subfolder's count is added only when its call succeeds. A failure returns false at
            // once, carrying the message set by that subfolder's call.
            for (int k = 0; k < subFolders.Length; k++)
            {
                int subInstallers = 0;
                if (CopyInstallerApps(subFolders[k], destinatePath, extensions, out errorMessage, out subInstallers))
                {
                    installers += subInstallers;
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Starts at C and moves one letter on for each partition on a disk numbered below
        /// intTargetDiskNumber that is either active without a GPT type, or GPT with a type equal
        /// to strTorritixOSDiskGUID. Example: target disk 1 with one such partition on disk 0 gives
        /// D:\. A query failure returns false with the exception message.
        /// </summary>
        private bool DetermineMainOSDriveName(int intTargetDiskNumber, out string argMainOSDriveName, out string argErrorMessage)
        {
            bool retVal = false;
            argErrorMessage = string.Empty;
            argMainOSDriveName = string.Empty;
            int driveLetter = 'C';
            // The GUID is braced and upper-cased so that it compares equal to each partition's
            // upper-cased GptType.
            string strTorritixOSDiskGUID = "{" + "EBD0A0A2-B9E5-4433-87C0-68B6B72699C7".ToUpper() + "}";
            try
            {
                foreach (MSFT_PARTITION partition in MSFT_PARTITION.GetInstances())
                {
                    if (string.IsNullOrEmpty(partition.GptType))
                    {
                        if (partition.IsActive && partition.DiskNumber < intTargetDiskNumber)
                        {
                            driveLetter++;
                        }
                    }
                    else
                    {
                        if (partition.DiskNumber < intTargetDiskNumber && partition.GptType.ToUpper() == strTorritixOSDiskGUID)
                        {
                            driveLetter++;
                        }
                    }
                }
                argMainOSDriveName = ((char)driveLetter).ToString() + @":\";
                LogWrapper.Logger.Info(string.Format("The drive name of main OS volume was determined as {0}.", argMainOSDriveName));
                retVal = true;
            }
            catch (Exception err)
            {
                argErrorMessage = err.Message;
            }
            return retVal;
        }

        /// <summary>
        /// Lists only the top-level files of the folder. Outside DUP mode, a file that fails the
        /// signature check is skipped unless it is an .msi, which is still queued after a log
        /// entry. Each queued file takes the next app index and the next Order value.
        /// </summary>
        private void BuildOtherAppInstallerList(string argIntallerDir, ref uint intAppIndex, ref uint index, ref List<RunSynchronousCommand> runsynccmds, bool isDup = false)
        {
            if (!Directory.Exists(argIntallerDir))
            {
                return;
            }
            string[] strInstallerFiles = Directory.GetFiles(argIntallerDir);
            for (int i = 0; i < strInstallerFiles.Length; i++)
            {
                FileInfo oFile = new FileInfo(strInstallerFiles[i]);

                // A file is skipped when its description is empty or already appears inside a
                // queued Path. For example, when the description is the bare name Foo, a
                // dup\Foo.exe is skipped once c:\torritix\apps\Foo.exe has been queued.
                if (!string.IsNullOrEmpty(GetInstallerDescription(oFile)) &&
                    !runsynccmds.Exists(p => p.Path.Contains(GetInstallerDescription(oFile))))
                {
                    //do signature checking
                    if (!isDup && !CustomLauncher.IsCustomApplicationValid(oFile.FullName))
                    {
                        LogWrapper.Logger.Info(string.Format("The file {0} does not pass the signature verification.", oFile.FullName));
                        if (string.Compare(".msi", Path.GetExtension(oFile.FullName), true) != 0)
                        {
                            LogWrapper.Logger.Info(string.Format("Skip the file {0}, as it fails in the signature verification and it is not a *.msi installer.", oFile.FullName));
                            continue;
                        }
                    }
                    string args = BuildInstallerPathInUnattendXml(oFile, intAppIndex++, isDup);
                    RunSynchronousCommand oRunSyn = new RunSynchronousCommand();
                    oRunSyn.Description = GetInstallerDescription(oFile);
                    oRunSyn.Order = index++;
                    oRunSyn.Path = args;
                    oRunSyn.WillReboot = WillReboot.Never;
                    runsynccmds.Add(oRunSyn);
                }
            }
        }
        /// <summary>
        /// Returns a plain msiexec /p command for the first .msp in GetFiles order across all
        /// subfolders, e.g. msiexec.exe /p "c:\torritix\apps\sa\p\fix.msp" /QN /Le
        /// "c:\torritix\apps\logs\fix.msp.log". Returns an empty string when there is none.
        /// </summary>
        private string BuildSAPatchInstallerPath(string argIntallerDir)
        {
            string strSystemDrive = m_mainOSDriveName;
            var patchFiles = Directory.GetFiles(argIntallerDir, "*", SearchOption.AllDirectories);
            foreach (var file in patchFiles)
            {
                //Build path start here!!!
                FileInfo objFile = new FileInfo(file);
                if (@".msp" == objFile.Extension.ToLower())
                {
                    StringBuilder sb = new StringBuilder();
                    string msiLogPath = BuildInstallerLogPath(strSystemDrive, objFile.Name);
                    string strPatchPath = objFile.FullName.Replace(objFile.Directory.Root.Name, strSystemDrive);//get path
                    sb.Append("msiexec.exe");
                    sb.Append(" ");
                    sb.Append(string.Format("/p \"{0}\" /QN /Le \"{1}\"", strPatchPath, msiLogPath));

                    return sb.ToString();
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// For each .provxml found anywhere under the appx folder, turns its Parm entries into a
        /// command built from DISMAppxParameter pieces and writes it to a batch file. It then
        /// queues AuditInstaller 0 &lt;app index&gt; with that batch path. Documents without a
        /// usable package path add nothing. An exception ends the loop, and commands already queued
        /// stay in the list.
        /// </summary>
        private void BuildAppxAppInstallerList(string strAppxTargetDir, ref uint intAppIndex, ref uint index, ref List<RunSynchronousCommand> runsynccmds)
        {
            if (!Directory.Exists(strAppxTargetDir))
            {
                LogWrapper.Logger.Warn("OSRIAppInstallationWrapper BuildAppxAppInstallerList, directory not exist.");
                return;
            }
            try
            {
                AppxProvxmlParameter app = new AppxProvxmlParameter();
                DISMAppxParameter dis = new DISMAppxParameter();
                var parentDir = new DirectoryInfo(strAppxTargetDir);
                IEnumerable<FileInfo> provxmlFiles = parentDir.EnumerateFiles("*" + app.ProvxmlFileSuffix, SearchOption.AllDirectories);
                if (provxmlFiles.Count() <= 0)
                {
                    LogWrapper.Logger.Warn("OSRIAppInstallationWrapper BuildAppxAppInstallerList, can not find any .provxml files!");
                    return;
                }
                List<Wapprovisioningdoc> provxmlEntities = DeserializeProvxmlFile(provxmlFiles);

                if (provxmlEntities == null|| provxmlEntities.Count()<=0)
                {
                    LogWrapper.Logger.Warn("OSRIAppInstallationWrapper BuildAppxAppInstallerList, can not find deserialized .provxml objects!");
                    return;
                }

                for (int i = 0; i < provxmlEntities.Count(); i++)
                {
                    string appxPackPath = null;
                    string applyLicensePath = null;
                    string depPackPath = null;
                    // parmList is read through Characteristic.SubCharacteristic.Parm; a null
                    // anywhere in that chain, or an empty list, skips the document with a warning.
                    var parmList = provxmlEntities[i]?.Characteristic?.SubCharacteristic?.Parm;
                    if (parmList == null ||parmList.Count()<=0)
                    {
                        LogWrapper.Logger.Warn(string.Format("OSRIAppInstallationWrapper BuildAppxAppInstallerList, the parm collection of {0} is null or empty.", provxmlEntities[i]));
                        continue;
                    }
                    var provxmlDir = new DirectoryInfo(Path.GetDirectoryName(provxmlEntities[i].ProvxmlFullName));
                    // Parms with blank values are skipped. A later parm with the same name
                    // overwrites a found package or license slot, while dependency paths keep
                    // accumulating.
                    foreach (var parm in parmList)
                    {
                        if (parm == null || string.IsNullOrWhiteSpace(parm.Value))
                        {
                            LogWrapper.Logger.Warn("OSRIAppInstallationWrapper BuildAppxAppInstallerList, the " + provxmlEntities[i].ProvxmlFullName + " definition invalid!");
                            continue;
                        }
                        // The first search takes only the file name from the parm value and looks
                        // for it anywhere under the appx folder. The fallback is the first
                        // .appxbundle in the .provxml's own folder. When neither finds a file, the
                        // package slot keeps its previous value.
                        if (parm.Name.Equals(app.AppXPath_Parm, StringComparison.OrdinalIgnoreCase))
                        {
                            //obtain path from .provxml definition first!!!
                            //If the doesn't exist, acquire package path via retlative path that .provxml file that store package.
                            string packagePath = parentDir.EnumerateFiles(Path.GetFileName(parm.Value), SearchOption.AllDirectories).FirstOrDefault()?.FullName ??
                                    provxmlDir.EnumerateFiles("*.appxbundle", SearchOption.TopDirectoryOnly).FirstOrDefault()?.FullName;
                            if (packagePath != null)
                            {
                                string targetPkgPath = Path.Combine(m_mainOSDriveName, packagePath.Substring(Path.GetPathRoot(packagePath).Length));
                                appxPackPath = dis.PackagePathCmd + "\"" + targetPkgPath + "\"";
                            }
                        }
                        else if (parm.Name.Equals(app.LicensePath_Parm, StringComparison.OrdinalIgnoreCase))
                        {
                            // The license lookup follows the same two-step search and falls back
                            // to the first .xml beside the .provxml.
                            string licensePath = parentDir.EnumerateFiles(Path.GetFileName(parm.Value), SearchOption.AllDirectories).FirstOrDefault()?.FullName ??
                            provxmlDir.EnumerateFiles("*.xml", SearchOption.TopDirectoryOnly).FirstOrDefault()?.FullName;
                            if (licensePath != null)
                            {
                                string targetLicensePath = Path.Combine(m_mainOSDriveName, licensePath.Substring(Path.GetPathRoot(licensePath).Length));
                                applyLicensePath = dis.LicensePathCmd + "\"" + targetLicensePath + "\"";
                            }
                        }
                        else if (parm.Name.Equals(app.DependencyPackages_Parm, StringComparison.OrdinalIgnoreCase))
                        {
                            // Names are split on the DependencyPackageSparator characters; with a
                            // separator of ;, for example, A;B gives A and B. Each name is
                            // searched for as name plus AppxFileSuffix across the tree, and names
                            // with no file are dropped. When splitting yields nothing, the break
                            // leaves the parm loop, so parms after this one are not read for this
                            // document.
                            string[] depPackages = parm.Value.Split(app.DependencyPackageSparator.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                            if (depPackages.Length==0)
                            {
                                LogWrapper.Logger.Info("OSRIAppInstallationWrapper BuildAppxAppInstallerList, " + provxmlEntities[i].ProvxmlFullName +" does not exist dependency package definition!");
                                break;
                            }

                            foreach (string depPackage in depPackages)
                            {
                                string depPackagePath = parentDir.EnumerateFiles(depPackage + app.AppxFileSuffix, SearchOption.AllDirectories).FirstOrDefault()?.FullName;
                                if (depPackagePath != null)
                                {
                                    string targetDepPkgPath = Path.Combine(m_mainOSDriveName, depPackagePath.Substring(Path.GetPathRoot(depPackagePath).Length));
                                    depPackPath = depPackPath + dis.DependencyPackagePath + "\"" + targetDepPkgPath + "\"";
                                }
                            }
                        }
                        else
                        {
                            LogWrapper.Logger.Debug("OSRIAppInstallationWrapper BuildAppxAppInstallerList, Parm name:" + parm.Name + " this value is not handled.");
                        }
                    }
                    // A document is installed only when a package path was found; a missing
                    // license uses SkipLicenseCmd instead. The command is InstallSyntaxHead, then
                    // package, dependencies, license, then InstallSyntaxTail, with no separators
                    // added between them.
                    if (!String.IsNullOrEmpty(appxPackPath))
                    {
                        if (String.IsNullOrEmpty(applyLicensePath))
                        {
                            applyLicensePath = dis.SkipLicenseCmd;
                        }

                        string cmd = dis.InstallSyntaxHead + appxPackPath + depPackPath + applyLicensePath + dis.InstallSyntaxTail;
                        LogWrapper.Logger.Info("Appx app installation command is:" + cmd);
                        string APPName = GetAppxFileNameByProvxml(provxmlEntities[i].ProvxmlFullName);
                        string installAppxCmd = GetInstallAppxBatchCmd(strAppxTargetDir, APPName, cmd);
                        if (string.IsNullOrWhiteSpace(installAppxCmd))
                        {
                            LogWrapper.Logger.Warn(string.Format("OSRIAppInstallationWrapper BuildAppxAppInstallerList, executable command of {0} generating failed.", provxmlEntities[i]));
                            continue;
                        }

                        string auditInstallerPath = Path.Combine(m_mainOSDriveName, @"torritix\audit");
                        auditInstallerPath = Path.Combine(auditInstallerPath, "AuditInstaller.exe");

                        StringBuilder sb = new StringBuilder();
                        sb.Append(auditInstallerPath);
                        sb.Append(" ");
                        sb.Append("0");
                        sb.Append(" ");
                        // intAppIndex is consumed here, before the length check, so a command
                        // rejected for length still uses up an app index.
                        sb.Append(intAppIndex++);
                        sb.Append(" \"" + installAppxCmd + "\"");                       
                        LogWrapper.Logger.Debug("Appx app:"+APPName+" installation command in unattend.xml is:"+ sb.ToString());

                        // Commands over 259 characters are dropped, and the batch file already
                        // written stays on disk. The length shown in the warning also evaluates to
                        // 259.
                        if (sb.Length > 259)
                        {
                            LogWrapper.Logger.Warn(string.Format("The command line length of install appx app exceeds the maximum length(){0} of <Path> in unattend.xml, and this command is:{1}", "\\0".PadRight(259).Length, sb.ToString()));
                            continue;
                        }

                        RunSynchronousCommand oRunSyn = new RunSynchronousCommand();
                        oRunSyn.Description = APPName;
                        // The description defaults to the name read from the AUMIDs file and is
                        // replaced by the dictionary entry for the .provxml's parent folder name
                        // when one exists.
                        string parentDirName = new FileInfo(provxmlEntities[i].ProvxmlFullName).Directory.Name;
                        if (AuditInstallerConsts.APPS_INSTALLER_Description_Dicts.Keys.Contains(parentDirName))
                        {
                            oRunSyn.Description = AuditInstallerConsts.APPS_INSTALLER_Description_Dicts[parentDirName];
                        }
                        oRunSyn.Order = index++;
                        oRunSyn.Path = sb.ToString();
                        oRunSyn.WillReboot = WillReboot.Never;
                        runsynccmds.Add(oRunSyn);
                    }
                }    
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("OSRIAppInstallationWrapper BuildAppxAppInstallerList, exception detail is " + ex.ToString());
                return;
            }            
        }

        /// <summary>
        /// Reads the AUMIDs file beside the .provxml and returns the trimmed text after its last !,
        /// so Family_x!App gives App; without a ! the whole trimmed text is returned. A missing
        /// file, a file over 259 bytes or a read error keeps the UnknownPreInstalldApp default.
        /// </summary>
        private string GetAppxFileNameByProvxml(string provxmlPath)
        {
            AppxProvxmlParameter pro = new AppxProvxmlParameter();
            string APPName = pro.UnknownPreInstalldApp;//default value
            string relativePath = Path.Combine(Path.GetDirectoryName(provxmlPath), pro.AUMIDsFileName);
            if (!File.Exists(relativePath))
            {
                LogWrapper.Logger.Warn("The AUMIDs file:" + relativePath + " does not exist.");
                return APPName;
            }
            try
            {
                byte[] buffer = null;
                using (FileStream fs = new FileStream(relativePath, FileMode.Open))
                {
                    if (fs.Length <= 259)
                    {
                        buffer = new byte[fs.Length];
                        fs.Read(buffer, 0, buffer.Length);
                        APPName = Encoding.Default.GetString(buffer).Trim();
                        int position = APPName.LastIndexOf("!");
                        if (position != -1)
                        {
                            APPName = APPName.Substring(position + 1);
                        }
                    }
                    else
                    {
                        LogWrapper.Logger.Warn("The appx file name in " + relativePath + " exceeds maximum length.");
                    }
                }
            }         
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("OSRIAppInstallationWrapper GetAppxFileNameByProvxml, failed to obtain file name by " + relativePath+", exception detail is " + ex.ToString());
            }
            return APPName;
        }

        /// <summary>
        /// Writes batContent to &lt;name&gt;&lt;BatchInstall_Suffix&gt; in batSavedPath, replacing
        /// any existing file of that name, and returns its path re-rooted onto c:\. A blank name,
        /// or one with invalid file-name characters, is replaced by a new GUID string. Returns null
        /// if the folder is missing or the write fails.
        /// </summary>
        private string GetInstallAppxBatchCmd(string batSavedPath, string appxFileName, string batContent)
        {
            if (!Directory.Exists(batSavedPath))
            {
                LogWrapper.Logger.Warn("OSRIAppInstallationWrapper GetInstallAppxBatchCmd, " + batSavedPath + " directory that will be saved batch file does not exist.");
                return null;
            }
            string APPName = Guid.NewGuid().ToString();
            if (String.IsNullOrWhiteSpace(appxFileName) || appxFileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                LogWrapper.Logger.Warn("OSRIAppInstallationWrapper GetInstallAppxBatchCmd, The file name of " + appxFileName + " have invalid characters.");
            }
            else
            {
                APPName = appxFileName;
            }
            LogWrapper.Logger.Debug("The appx app name is:"+ APPName);

            DISMAppxParameter dis= new DISMAppxParameter();
            string batFilePath = Path.Combine(batSavedPath, APPName + dis.BatchInstall_Suffix);
            try
            {
                LogWrapper.Logger.Info("The content of batch file is:" + batContent);
                File.WriteAllText(batFilePath, batContent);
                return Path.Combine(m_mainOSDriveName, batFilePath.Substring(Path.GetPathRoot(batFilePath).Length));
            }  
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("OSRIAppInstallationWrapper GetInstallAppxBatchCmd, generating batch file in " + batFilePath + " failed, exception detail is " + ex.ToString());
                return null;
            }           
        }

        /// <summary>
        /// For each direct subfolder of the sa folder whose name is a dictionary key, moves that
        /// description onto the extensionless name of the first .msi found under it. For example,
        /// key Pack with Foo.msi inside becomes key Foo. The shared static dictionary changes for
        /// the whole process. If Foo is already a key, Add throws and the pass ends returning
        /// false.
        /// </summary>
        private bool UpdateDescriptionOfMSI(string srcPath)
        {
            if (!Directory.Exists(srcPath))
            {
                LogWrapper.Logger.Warn("Update the description of .msi apps, directory is not exist!");
                return false;
            }

            try
            {
                var parentDir = new DirectoryInfo(srcPath);
                foreach (var subDir in parentDir.EnumerateDirectories("*", SearchOption.TopDirectoryOnly))
                {
                    LogWrapper.Logger.Info("The directory currently being searching:" + subDir.FullName + "...");
                    //In recursive mode, multiple-level .msi may be existent in some directory, so search at one level.
                    foreach (var subFile in subDir.EnumerateFiles("*.msi", SearchOption.AllDirectories))
                    {
                        //update description of .msi apps
                        LogWrapper.Logger.Info("The description of " + subFile.FullName + " will be updated.");
                        if (AuditInstallerConsts.APPS_INSTALLER_Description_Dicts.Keys.Contains(subDir.Name))
                        {
                            string description = AuditInstallerConsts.APPS_INSTALLER_Description_Dicts[subDir.Name];
                            AuditInstallerConsts.APPS_INSTALLER_Description_Dicts.Remove(subDir.Name);
                            AuditInstallerConsts.APPS_INSTALLER_Description_Dicts.Add(Path.GetFileNameWithoutExtension(subFile.Name), description);
                            break;
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("Update the description of .msi apps, exception is:" + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Extracts each top-level zip in sourcePath into a folder named after it, so sa\pack.zip
        /// goes to sa\pack. Extracted folders holding any .provxml are copied to appxDestPath\pack
        /// and then deleted; the others remain in sa. A failing zip is logged and skipped. The
        /// method returns false only when the folder is missing or enumeration itself throws.
        /// </summary>
        private bool ExtractAllFromZip(string sourcePath, string appxDestPath)
        {
            try
            {
                if (!Directory.Exists(sourcePath))
                {
                    LogWrapper.Logger.Warn("AuditUtils ExtractAllFromZip, " + sourcePath + " directory does not exist!");
                    return false;
                }

                var parentDir = new DirectoryInfo(sourcePath);
                foreach (var zip in parentDir.EnumerateFiles("*.zip"))
                {
                    try
                    {
                        ZipCompress zipCom = new ZipCompress();
                        string zipDestPath = Path.Combine(sourcePath, Path.GetFileNameWithoutExtension(zip.FullName));
                        zipCom.ExtractZipFile(zip.FullName, zipDestPath, true);

                        AppxProvxmlParameter app = new AppxProvxmlParameter();
                        if (Directory.EnumerateFiles(zipDestPath, "*" + app.ProvxmlFileSuffix, SearchOption.AllDirectories).Count() > 0)
                        {
                            string appxSubDestPath = Path.Combine(appxDestPath, Path.GetFileName(zipDestPath));

                            // A failed copy only logs a warning; the extracted folder is deleted
                            // below either way.
                            if (!FileUtils.CopyDirectory(zipDestPath, appxSubDestPath))
                            {
                                LogWrapper.Logger.Warn("AuditUitls ExtractAllFromZip, failed copy " + zipDestPath + " to " + appxSubDestPath + "!");
                            }

                            FileUtils.DeleteDirQuietly(zipDestPath, true);
                        }
                    }
                    catch (Exception ex1)
                    {
                        LogWrapper.Logger.Warn("AuditUtils ExtractAllFromZip, encountered an error when extract file:" + zip.FullName + ", exception detail is " + ex1.ToString());
                        continue;
                    }                    
                }
                LogWrapper.Logger.Info("AuditUtils ExtractAllFromZip, extract zip file success!");
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("AuditUtils ExtractAllFromZip, exception is " + ex.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns one entity per file that deserializes to non-null, each tagged with its source
        /// path so later steps can find files beside it. Files that fail are logged and left out.
        /// Null input or no files returns null.
        /// </summary>
        private List<Wapprovisioningdoc> DeserializeProvxmlFile(IEnumerable<FileInfo> provxmlFiles)
        {
            if (provxmlFiles == null || provxmlFiles.Count() <= 0)
            {
                LogWrapper.Logger.Warn("AuditUtils DeserializeProvxmlFile, There is not exist .provxml files to deserialize!");
                return null;
            }

            var provxmlEntities = new List<Wapprovisioningdoc>();
            foreach (var provxmlFile in provxmlFiles)
            {
                Wapprovisioningdoc provxmlEntity = XMLHelper.Deserialize<Wapprovisioningdoc>(provxmlFile.FullName);
                if (provxmlEntity != null)
                {
                    provxmlEntities.Add(provxmlEntity);
                    provxmlEntity.ProvxmlFullName = provxmlFile.FullName;
                }
                else
                {
                    LogWrapper.Logger.Warn(string.Format("AuditUtils DeserializeProvxmlFile, Failed to deserialize {0}!", provxmlFile));
                }
            }

            return provxmlEntities;
        }

        /// <summary>
        /// Appends suffix to the text, encodes the result as UTF-16 little-endian bytes and returns
        /// them as base64. For example, ab with the default suffix encodes abPassword. Null or
        /// empty input returns null, and the builder is cleared after use.
        /// </summary>
        public static string EncryptSensitiveData(string pwd, string suffix = "Password")
        {
            if (string.IsNullOrEmpty(pwd))
            {
                return null;
            }
            StringBuilder BanLeakAndCoverLogBuilder = new StringBuilder(pwd);
            Byte[] bytes = System.Text.Encoding.Unicode.GetBytes(BanLeakAndCoverLogBuilder.Append(suffix).ToString());
            BanLeakAndCoverLogBuilder.Clear();
            return Convert.ToBase64String(bytes);
        }


        /// <summary>
        /// Splits the excluded-app setting on the configured separators and keeps each entry that
        /// is a key of ExcludedExcaliburAppDict, logging unknown entries with the accepted values.
        /// The same entry listed twice makes Add throw, and that exception leaves the constructor.
        /// A blank setting leaves the dictionary empty.
        /// </summary>
        private void InitializeExcludedExcaliburApps()
        {
            m_excludedExcaliburApps = new Dictionary<string, AuditInstallerConsts.AppInfo>(StringComparer.OrdinalIgnoreCase);
            string strExcaliburAppsExcludedList = CloudSystemSetting.GetInstace().GetValue(SysSettingsConstants.FEATURE_OSRI_APPS_EXCLUEDED, string.Empty).Trim();
            LogWrapper.Logger.Debug("[OSRI_APP_INSTALLATION]: =======excaliburAppExcludedList='" + strExcaliburAppsExcludedList + "'");
            string DefaultMessage = "[OSRI_APP_INSTALLATION]: There are no excluded Excalibur applicaitons.";
            if (string.IsNullOrWhiteSpace(strExcaliburAppsExcludedList))
            {
                LogWrapper.Logger.Info(DefaultMessage);
                return;
            }

            List<string> excaliburAppsExcluded = strExcaliburAppsExcludedList.Split(SysSettingsConstants.FEATURE_OSRI_APPS_EXCLUEDED_VARIABLE_SEPARATORs, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (excaliburAppsExcluded == null || 0 >= excaliburAppsExcluded.Count)
            {
                LogWrapper.Logger.Info(DefaultMessage);
                return;
            }

            excaliburAppsExcluded.ForEach((a) =>
            {
                var excaliburApps = AuditInstallerConsts.ExcludedExcaliburAppDict.Keys;
                if (excaliburApps.Contains(a))
                {
                    m_excludedExcaliburApps.Add(a, AuditInstallerConsts.ExcludedExcaliburAppDict[a]);
                }
                else
                {
                    LogWrapper.Logger.Warn("[OSRI Application Installation]: Invalid Excalibur application type '" + a + "', expected values are '" + string.Join(",", excaliburApps.ToList()) + "'");
                }
            });

            if (0 < m_excludedExcaliburApps.Count)
            {
                string strexcaliburAppList = string.Join(",", m_excludedExcaliburApps.Keys.ToList());
                LogWrapper.Logger.Info("[OSRI Application Installation]: Excluded Excalibur applicaitons are '" + strexcaliburAppList + "'.");
            }
            else
            {
                LogWrapper.Logger.Info(DefaultMessage);
            }

        }

        #endregion

        #region generate RunSynchronousCommand nodes
        /// <summary>
        /// Searches installDir and its subfolders for appName and uses the first hit. It returns a
        /// command only if that file passes the signature check, with app index fixed at 0 and
        /// Order set to index. A missing folder, no match, a failed check or an exception returns
        /// null, and the caller advances its counters only on a non-null result.
        /// </summary>
        private RunSynchronousCommand getRunSynchronousCommand(string installDir, string appName, uint index)
        {
            if (!Directory.Exists(installDir))
            {
                LogWrapper.Logger.Warn("OSRIAppInstallationWrapper getRunSynchronousCommand(string, string, unit), " + installDir + " was not found.");
                return null;
            }
            try
            {
                string[] files = Directory.GetFiles(installDir, appName, SearchOption.AllDirectories);
                if (files == null || files.Length == 0)
                {
                    LogWrapper.Logger.Warn(string.Format("OSRIAppInstallationWrapper getRunSynchronousCommand, [{0}] file doesn't exist in folder of [{1}]!", appName, installDir));
                    return null;
                }
                string filePath = files[0];
                FileInfo objFile = new FileInfo(filePath);
                if (CustomLauncher.IsCustomApplicationValid(filePath))
                {
                    return new RunSynchronousCommand()
                    {
                        Description = GetInstallerDescription(objFile),
                        Order = index,
                        Path = BuildInstallerPathInUnattendXml(objFile, 0),
                        WillReboot = WillReboot.Never
                    };
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("OSRIAppInstallationWrapper getRunSynchronousCommand error, message is " + ex.Message);
                
            }
            return null;
        }

        /// <summary>
        /// Uses the first .msi in GetFiles order anywhere under installDir, with no signature
        /// check. Returns null when there is none or when an exception is caught.
        /// </summary>
        private RunSynchronousCommand getSARunSynchronousCommand(string installDir, uint index, uint intAppIndex)
        {
            if (!Directory.Exists(installDir))
            {
                LogWrapper.Logger.Warn("OSRIAppInstallationWrapper getRunSynchronousCommand(string, unit, unit), " + installDir + " was not found.");
                return null;
            }
            try
            {
                string[] files = Directory.GetFiles(installDir, "*", SearchOption.AllDirectories);
                if (files == null || files.Length == 0)
                {
                    LogWrapper.Logger.Warn(string.Format("OSRIAppInstallationWrapper getRunSynchronousCommand, [{0}] file doesn't exist in folder of [{1}]!", "SupportAssist.msi", installDir));
                    return null;
                }
                foreach (string s in files) 
                {
                    FileInfo objFile = new FileInfo(s);
                    if (@".msi" == objFile.Extension.ToLower())
                    {
                        return new RunSynchronousCommand()
                        {
                            Description = GetInstallerDescription(objFile),
                            Order = index,
                            Path = BuildInstallerPathInUnattendXml(objFile, intAppIndex),
                            WillReboot = WillReboot.Never
                        };
                    }
    
                }

            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("OSRIAppInstallationWrapper getRunSynchronousCommand error, message is " + ex.Message);

            }
            return null;
        }
        #endregion
    }
}
