/*
 * Rebuilds the Windows Recovery Environment after an OS is applied. ShrinkOSPartitionForRE shrinks
 * the OS partition to make or resize an NTFS WINRETOOLS recovery partition sized from the OS's
 * winre.wim. Build then copies winre.wim and boot.sdi onto that partition, optionally mounts the
 * image with DISM to inject the redirection utility, and registers everything with reagentc. Both
 * methods share the CloudOSRIPar in _partitions; when the shrink step assigns a new drive letter
 * it writes csWinrePartition, which Build requires. Progress goes to the optional callback: 5 to
 * 50 from the shrink step and 55 to 90 from Build.
 */
using System;
using System.IO;
using System.Text;
using TorritixExcaliburShare;
using TorritixExcaliburShareWinRE;
using LogWrapper;
using Microsoft.Dism;
using Microsoft.Wim;
using SOSCore;
using utilities;
using diskmgmt;
using System.Diagnostics;
using System.Management;
using System.Linq;
using System.Collections.Generic;

namespace OSRIUtils
{
    public class WinreBuilder
    {
        /// <summary>
        /// Each BootMgr object enumerated from the BCD store is compared with this identifier,
        /// ignoring case, to select the boot manager in GetDefaultOSLoaderID.
        /// </summary>
        private const string BootManagerObjectGuid = "{9DEA862C-5CDD-4E70-ACC1-F32B344D4795}";
        /// <summary>
        /// The BCD element read from the selected boot manager object; its Id is returned as the
        /// default OS loader identifier.
        /// </summary>
        private const uint BootManagerDefaultObjectElement = 0x23000003u;

        /// <summary>
        /// CloudOSRIPar is a struct, so this field is this builder's own copy. A csWinrePartition
        /// update made by ShrinkOSPartitionForRE is therefore seen by later Build calls on the same
        /// instance, but not by the caller's variable.
        /// </summary>
        private CloudOSRIPar _partitions;
        /// <summary>
        /// When true, Build takes boot.sdi from csImageFile and the utility package from the DS
        /// partition, instead of using the session's boot location and the running system drive.
        /// </summary>
        private bool _selfUpdate;
        /// <summary>
        /// Collects lines from OutputDataHandler; each line is prefixed with a newline.
        /// </summary>
        private StringBuilder _processOutput;
        private Action<double> _progressUpdate;
        /// <summary>
        /// Set once in the constructor. When true, Build skips the DISM mount, the bootmenu.xml
        /// copy and the /setbootshelllink call, and a missing winre_util.zip does not fail the
        /// build.
        /// </summary>
        private bool _isRedirectionUtilExcluded;

        private bool IsWinReUtilityExcluded()
        {
            // An empty or whitespace setting means nothing is excluded. Otherwise the setting is
            // split on the configured separators with empty entries dropped. Only the whole string
            // is trimmed, not each entry, so entries compare exactly apart from case.
            string excaliburAppExcludedList = ((SysSettingsParser)CloudSystemSetting.GetInstace()).GetValue(SysSettingsConstants.FEATURE_OSRI_APPS_EXCLUEDED, string.Empty).Trim();

            LogWrapper.Logger.Debug("[WinRE_Builder]: =======excaliburAppExcludedList='" + excaliburAppExcludedList + "'");

            if (string.IsNullOrWhiteSpace(excaliburAppExcludedList))
            {
                return false;
            }

            List<string> excaliburAppExcludedArray = excaliburAppExcludedList.Split(SysSettingsConstants.FEATURE_OSRI_APPS_EXCLUEDED_VARIABLE_SEPARATORs, StringSplitOptions.RemoveEmptyEntries).ToList<string>();
            if (null != excaliburAppExcludedArray && 0 < excaliburAppExcludedArray.Count)
            {
                foreach (string app in excaliburAppExcludedArray)
                {
                    if (string.Equals(app, ExcaliburAppType.WinreUtility, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Constructor of WinRE Builder.
        /// </summary>
        /// <param name="par">Partition Device Path.</param>
        /// <param name="selfUpdate">If specified, the builder will download self-update content and re-build WinRE toolset.</param>
        /// <param name="progressUpdate">Callback to update progress.</param>
        public WinreBuilder(CloudOSRIPar par, bool selfUpdate = false, Action<double> progressUpdate = null)
        {
            _partitions = par;
            _selfUpdate = selfUpdate;
            _processOutput = new StringBuilder();
            _progressUpdate = progressUpdate;

            // Without a WinRE partition the utility is always treated as excluded, so the system
            // setting is read only when such a partition exists.
            if (OSRIPartitionWrapper.HasPartition(TorritixExcaliburShareWinRE.PartitionType.WinRE))
            {
                _isRedirectionUtilExcluded = IsWinReUtilityExcluded();
            }
            else
            {
                _isRedirectionUtilExcluded = true;
            }

            if (_isRedirectionUtilExcluded)
            {
                LogWrapper.Logger.Info("[WinRE_Builder]: WinRE redireciton utility will NOT be added into Win RE image file.");
            }
        }

        /// <summary>
        /// Receive data from output of process.
        /// </summary>
        /// <param name="sendingProcess"></param>
        /// <param name="outLine"></param>
        private void OutputDataHandler(object sendingProcess, DataReceivedEventArgs outLine)
        {
            // Collect the process output.
            if (!String.IsNullOrEmpty(outLine.Data))
            {
                _processOutput.Append(Environment.NewLine + outLine.Data);
            }
        }

        /// <summary>
        /// Gets the identifier of the default OS loader from the BCD store.
        /// </summary>
        private string GetDefaultOSLoaderID(string BCDPath)
        {
            // Stays empty when no boot manager object matches or it has no default element. Build
            // treats an empty result as "run /enable without /osguid".
            string loaderId = string.Empty;

            if (!File.Exists(BCDPath))
            {
                LogWrapper.Logger.Error("Fail to locate BCD store file");
            }

            WmiBcdstore wmiBCD = new WmiBcdstore(BCDPath);
            // Only objects of the boot manager type are enumerated, and the first one whose Id
            // matches BootManagerObjectGuid is used.
            BCDObject[] recObj = wmiBCD.EnumerateObjects(BCDObjectType.BootMgr);
            BCDObject bootManagerObj = null;
            foreach (var item in recObj)
            {
                if (string.Compare(item.Id, BootManagerObjectGuid, true) == 0)
                {
                    bootManagerObj = item;
                    break;
                }
            }
            if (null == bootManagerObj)
            {
                LogWrapper.Logger.Error("Can't find Windows Boot Manager");
                return loaderId;
            }

            // If the default element is absent, null is returned and loaderId stays empty.
            BcdObjectElement element = (BcdObjectElement)bootManagerObj.GetElement(BootManagerDefaultObjectElement);
            if (null != element)
            {
                loaderId = element.Id;
            }
            return loaderId;
        }

        /// <summary>
        /// Build winre between two partitions.
        /// </summary>
        /// <returns></returns>
        public bool Build()
        {
            LogWrapper.Logger.Info("[WinRE_Builder]: Build begins.");
            // boot.sdi is read from this location, which depends on where the running session
            // booted from. If none of the three session flags is set, the path stays empty and the
            // check below fails the build.
            String imagePath = string.Empty;
            //If OS partition is on USB, the OSRI files are on USBBoot drive
            if (SOSSession.IsBootDriveExternal)
            {
                imagePath = _partitions.csUSBBootDrive;
            }
            //If OS partition is on HD, the OSRI files are DS partition 
            else if (SOSSession.IsBootDriveLocal)
            {
                imagePath = _partitions.csDsPartition;
            }
            //If OSRI is in RamDisk
            else if (SOSSession.IsBootDriveRamDisk)
            {
                imagePath = PartitionUtils.GetDrivePath("\\device\\SOSRamDisk");
                if (string.IsNullOrEmpty(imagePath))
                {
                    LogWrapper.Logger.Error("Failed to find the Ramdisk drive");
                    return false;
                }
                else
                {
                    LogWrapper.Logger.Debug("Ramdisk Path is " + imagePath);
                }
            }

            if (_selfUpdate)
            {
                //When selfupdate flag enable, imagePath needs be reassigned, it will be DS dirive by default. Fix EOSRI-6034.
                imagePath = _partitions.csImageFile;
            }

            // Any missing location returns false before any file or disk is changed.
            if (string.IsNullOrEmpty(_partitions.csOsPartition) || string.IsNullOrEmpty(imagePath) ||
                string.IsNullOrEmpty(_partitions.csEspPartition) || string.IsNullOrEmpty(_partitions.csWinrePartition))
            {
                LogWrapper.Logger.Error("WINRETOOLS cannot be built.");
                return false;
            }

            // Build reports 55 to 90, continuing after the 5 to 50 range from
            // ShrinkOSPartitionForRE.
            if (null != _progressUpdate) _progressUpdate(55.0);

            try
            {
                //system call with %SystemRoot% would return the drive should be DS partition.
                //M$ said that system protect the root of drive that you're not allowed to create and delete/edit/change-permission any files/directories on that root.
                //https://social.msdn.microsoft.com/Forums/vstudio/en-US/3f68d2f9-20ae-4ee3-bf62-913c928cc8c7/accessdenied-while-creating-textbox?forum=csharpgeneral
                //so we have to replace it with c:\ per EOSRI-5247.
                String driveLetter = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
                // With self update the package is read from the DS partition root instead of the
                // running system's drive.
                if (_selfUpdate)
                {
                    driveLetter = _partitions.csDsPartition;
                }
                // For example, with driveLetter C:\ this resolves to
                // C:\apps\bin\osri\winre\winre_util.zip.
                String winreUtilPackagePath = Path.Combine(driveLetter, "apps\\bin\\osri\\winre\\winre_util.zip");
                if (!File.Exists(winreUtilPackagePath))
                {
                    LogWrapper.Logger.Error("Could not find WinRE redirection utility package: winre_util.zip");

                    // A missing package matters only when the utility is to be injected; otherwise
                    // the build continues without it.
                    if (!_isRedirectionUtilExcluded)
                    {
                        return false;
                    }
                }
                else
                {
                    LogWrapper.Logger.Info("[WinRE_Builder]: Found WinRE redirection utility package '" + winreUtilPackagePath + "'.");
                }

                String winreName = "winre.wim";
                // The OS's own winre.wim is the base image and is copied to recovery\windowsre on
                // the WinRE partition. If it is absent, the build fails.
                String osWinreWimPath = Path.Combine(_partitions.csOsPartition, "Windows\\System32\\Recovery", winreName);
                String winreWimFolder = "recovery\\windowsre"; // Recovery\\WindowsRE
                String winreWimPath = Path.Combine(_partitions.csWinrePartition, winreWimFolder, winreName);
                if (File.Exists(osWinreWimPath))
                {
                    if (File.Exists(winreWimPath))
                    {
                        // The attributes are saved, then the read-only, hidden, system and
                        // not-indexed bits are cleared so the copy can overwrite the file, and the
                        // saved attributes are restored afterwards. If the copy fails, the method
                        // returns with those bits still cleared.
                        FileAttributes attr = File.GetAttributes(winreWimPath);
                        FileInfo fileInfo = new FileInfo(winreWimPath);
                        fileInfo.Attributes = fileInfo.Attributes & ~FileAttributes.ReadOnly & ~FileAttributes.Hidden & ~FileAttributes.System & ~FileAttributes.NotContentIndexed;
                        LogWrapper.Logger.Info("Set winre.wim file atttributes:" + winreWimPath + " -h -s - r -i");
                        if (!FileUtils.CopyFileQuietly(osWinreWimPath, winreWimPath))
                        {
                            LogWrapper.Logger.Error("Copy winre.wim file failed.");
                            return false;
                        }
                        File.SetAttributes(winreWimPath, attr);
                        LogWrapper.Logger.Info("Set winre.wim file atttributes:" + winreWimPath);
                    }
                    else
                    {
                        if (!FileUtils.CopyFileQuietly(osWinreWimPath, winreWimPath))
                        {
                            LogWrapper.Logger.Error("Copy winre.wim file failed.");
                            return false;
                        }
                    }


                }
                else
                {
                    LogWrapper.Logger.Error("Cannot find the winreOSFullPath on " + osWinreWimPath);
                    return false;
                }

                // boot.sdi comes from the sources folder of imagePath and is placed beside
                // winre.wim, using the same clear, copy and restore attribute handling.
                String osBootSdiPath = Path.Combine(imagePath, "sources", "boot.sdi");
                String winreSdiPath = Path.Combine(_partitions.csWinrePartition, winreWimFolder, "boot.sdi");
                //winre.wim has been copied into system drive with system attribute 
                //so attribute need be reset in order to copy boot.sdi correctly.
                if (File.Exists(winreSdiPath))
                {
                    FileAttributes attr = File.GetAttributes(winreSdiPath);
                    FileInfo fileInfo = new FileInfo(winreSdiPath);
                    fileInfo.Attributes = fileInfo.Attributes & ~FileAttributes.ReadOnly & ~FileAttributes.Hidden & ~FileAttributes.System & ~FileAttributes.NotContentIndexed;
                    LogWrapper.Logger.Info("Set boot.sdi file atttributes:" + winreSdiPath + " -h -s - r -i");
                    if (!FileUtils.CopyFileQuietly(osBootSdiPath, winreSdiPath))
                    {
                        LogWrapper.Logger.Error("Copy boot.sdi file failed.");
                        return false;
                    }
                    File.SetAttributes(winreSdiPath, attr);
                    LogWrapper.Logger.Info("Set boot.sdi file atttributes:" + winreSdiPath);
                }
                else if (!FileUtils.CopyFileQuietly(osBootSdiPath, winreSdiPath))
                {
                    LogWrapper.Logger.Error("Copy boot.sdi file failed.");
                    return false;
                }

                if (null != _progressUpdate) _progressUpdate(65.0);

                // Both stay null when the utility is excluded, and they are read again only inside
                // the later non-excluded branches.
                String winreUtilPath = null;
                String winreMountTemp = null;

                if (!_isRedirectionUtilExcluded)
                {
                    //Create them under \\Excalibur folder for debug and save unmount link failure.
                    string windowsPath = _partitions.csOsPartition;
                    // The first three characters of the data folder path are dropped so the
                    // remainder can be joined under the OS partition root. The mount folder name
                    // gets a timestamp in the yyyyMMddhhmmss pattern.
                    string excaliburDataFolderName = MainOSContents.ExcaliburDataFolder.Substring(3);
                    string winreMountFolderName = "osri";
                    winreMountTemp = Path.Combine(windowsPath, excaliburDataFolderName, winreMountFolderName + DateTime.Now.ToString("yyyyMMddhhmmss"));
                    String winreMountPath = Path.Combine(winreMountTemp, "winre");
                    if (!FileUtils.CreateDirQuietly(winreMountPath, true))
                    {
                        LogWrapper.Logger.Error("Failed to create winre mount folder.");
                        return false;
                    }

                    // Mounts index 1 of the winre.wim that was just copied to the WinRE partition,
                    // not the OS original. On failure only the temporary folder is removed.
                    if (!DismUtils.Instance.MountImage(winreWimPath, winreMountPath, false, 1))
                    {
                        FileUtils.DeleteDirQuietly(winreMountTemp, true);
                        return false;
                    }

                    if (null != _progressUpdate) _progressUpdate(70.0);

                    // The package is extracted next to the mount point and then copied into the
                    // mounted image. The extracted folder is kept until after /setbootshelllink,
                    // because bootmenu.xml is read from it.
                    winreUtilPath = Path.Combine(winreMountTemp, "winre_util");
                    if (!FileUtils.CreateDirQuietly(winreUtilPath))
                    {
                        LogWrapper.Logger.Error("Failed to create folder for winre util.");
                        FileUtils.DeleteDirQuietly(winreMountTemp, true);
                        return false;
                    }

                    ZipCompress zip = new ZipCompress();
                    zip.ExtractZipFile(winreUtilPackagePath, winreUtilPath);
                    if (!FileUtils.CopyDirectory(winreUtilPath, winreMountPath))
                    {
                        LogWrapper.Logger.Error("Failed to copy winre stuffs.");
                        // This unmount passes false, the opposite flag to the unmount after a
                        // successful copy, and is followed by removing the temporary folder.
                        DismUtils.Instance.UnmountImage(winreMountPath, false);
                        FileUtils.DeleteDirQuietly(winreMountTemp, true);
                        return false;
                    }

                    if (null != _progressUpdate) _progressUpdate(75.0);

                    // After a successful copy the image is unmounted with true, so the changed
                    // winre.wim on the WinRE partition is what reagentc registers next.
                    if (!DismUtils.Instance.UnmountImage(winreMountPath, true))
                    {
                        FileUtils.DeleteDirQuietly(winreMountTemp, true);
                        return false;
                    }
                    LogWrapper.Logger.Info("[WinRE_Builder]: WinRE redirection utility has been added into Win RE image file mount point '" + winreMountPath + "'.");

                    if (null != _progressUpdate) _progressUpdate(80.0);
                }
                else
                {
                    LogWrapper.Logger.Info("[WinRE_Builder]: WinRE redireciton utility is excluded and not added into WinRE image file.");
                }

                //After copying to WinRE Image, reagentc needs to be run to register files and links.
                string defaultosguid = string.Empty;
                // The default loader id is read from the BCD store on the ESP. If it cannot be
                // found, the build goes on and /enable is run without /osguid.
                defaultosguid = GetDefaultOSLoaderID(Path.Combine(_partitions.csEspPartition, "EFI\\Microsoft\\Boot\\BCD"));
                if (!string.IsNullOrWhiteSpace(defaultosguid))
                {
                    LogWrapper.Logger.Info("Succeed in finding the osguid by WMI BCD: " + defaultosguid);
                }
                else
                {
                    LogWrapper.Logger.Error("Fail to find the osguid by WMI BCD");
                }
                // Path.Combine with a single argument returns it unchanged, so csOsPartition must
                // end in a separator: C:\ gives C:\Windows\System32\reagentc.exe.
                String reagentcFile = Path.Combine(_partitions.csOsPartition + "Windows\\System32\\reagentc.exe");
                String argument = "/setreimage /path " + Path.Combine(_partitions.csWinrePartition, "recovery\\WindowsRE") +
                    " /target " + Path.Combine(_partitions.csOsPartition, "Windows");

                // The /setreimage exit code is kept and checked only at the /enable step below.
                int reagentcResult = ProcessHelper.LaunchApp(reagentcFile, argument, 0, null, ".", ProcessWindowStyle.Hidden, true);
                if (null != _progressUpdate) _progressUpdate(85.0);

                if (!_isRedirectionUtilExcluded)
                {
                    // A missing Recovery\OEM folder or bootmenu.xml is created from the extracted
                    // utility; failures here are only logged and do not stop the build.
                    String winRecoveryOEMFoler = Path.Combine(_partitions.csOsPartition, "Recovery\\OEM");
                    String winBootMenuFile = Path.Combine(_partitions.csOsPartition, "Recovery\\OEM\\bootmenu.xml");
                    if (!Directory.Exists(winRecoveryOEMFoler))
                    {
                        LogWrapper.Logger.Info("The Recovery\\OEM folder does not exist, so we create it!");
                        if (!FileUtils.CreateDirQuietly(winRecoveryOEMFoler))
                        {
                            LogWrapper.Logger.Error("Fail to Create the Recovery\\OEM folder");
                        }
                    }
                    if (!File.Exists(winBootMenuFile))
                    {
                        LogWrapper.Logger.Info("There's no bootmenu.xml in the target folder, we need to copy to create it");
                        LogWrapper.Logger.Debug("winreUtilPath is set to " + winreUtilPath);
                        LogWrapper.Logger.Debug("BootMenuFullPath is set to " + winBootMenuFile);

                        if (!FileUtils.CopyFileQuietly(Path.Combine(winreUtilPath, "bootmenu\\bootmenu.xml"), winBootMenuFile))
                        {
                            LogWrapper.Logger.Error("Fail to Create the Recovery\\OEM folder");
                        }
                    }

                    argument = "/setbootshelllink /configfile " + Path.Combine(winreUtilPath, @"bootmenu\bootmenu.xml") +
                               " /target " + Path.Combine(_partitions.csOsPartition, "Windows");
                    // The exit code of /setbootshelllink is ignored. The temporary folder holding
                    // the extracted utility is deleted only after this call, because the call
                    // reads bootmenu.xml from it.
                    ProcessHelper.LaunchApp(reagentcFile, argument, 0, null, ".", ProcessWindowStyle.Hidden);
                    FileUtils.DeleteDirQuietly(winreMountTemp, true);

                    LogWrapper.Logger.Info("[WinRE_Builder]: WinRE redireciton utility related entry has been added into WinRE Reset and Restore page in the boot menu.");
                }
                else
                {
                    LogWrapper.Logger.Info("[WinRE_Builder]: WinRE redireciton utility related entry is not added to WinRE Reset and Restore page in the boot menu.");
                }

                // With a loader id G this gives "/enable /osguid G"; with no id it gives a plain
                // "/enable". Because of short-circuiting, /enable is not launched when /setreimage
                // returned nonzero, and a nonzero code from either call fails the build.
                argument = "/enable" + (string.IsNullOrWhiteSpace(defaultosguid) ? string.Empty : " /osguid " + defaultosguid);
                if (0 != reagentcResult || 0 != ProcessHelper.LaunchApp(reagentcFile, argument, 0, null, ".", ProcessWindowStyle.Hidden, true))
                {
                    LogWrapper.Logger.Error("reagentc failed to register WinRE.");
                    return false;
                }
                if (null != _progressUpdate) _progressUpdate(90.0);
            }
            catch (Exception ex)
            {
                // Any exception from the file, DISM, WMI or process calls ends the build with
                // false.
                LogWrapper.Logger.Info("Build winre exception: " + ex);
                return false;
            }

            LogWrapper.Logger.Info("[WinRE_Builder]: Build end.");
            return true;
        }

        /// <summary>
        /// Ensures the target disk has a WINRETOOLS recovery partition large enough for the OS's
        /// winre.wim, shrinking the OS partition to free the space. It returns the WinRE path to
        /// use. Most failures return the path that was passed in. If an undersized partition cannot
        /// be deleted, it returns an empty string. When a letter is assigned, it returns the new
        /// "X:\" root.
        /// </summary>
        public string ShrinkOSPartitionForRE(int? targetDiskNumber)
        {
            LogWrapper.Logger.Info("[WinRE_Builder]: Start try to shrink WinRE partition from OS partition.");

            string winRETools = _partitions.csWinrePartition;

            // A null or negative disk number, or a missing OS partition path, returns the current
            // WinRE path without touching the disk.
            if (null == targetDiskNumber || 0 > targetDiskNumber || string.IsNullOrEmpty(_partitions.csOsPartition))
            {
                LogWrapper.Logger.Error("[WinRE_Builder]: failed in ShrinkWinREPartitionFromOS() as no target disk selected or no os partition found.");
                return winRETools;
            }

            try
            {
                ulong targetDiskSizeInBytes = DiskUtils.GetDiskTotalSizeInBytes((uint)targetDiskNumber);
                // A reported size below 1 is treated as a failure to read the disk.
                if (1 > targetDiskSizeInBytes)
                {
                    LogWrapper.Logger.Error("[WinRE_Builder]: failed in ShrinkWinREPartitionFromOS() as cannot get target disk size.");
                    return winRETools;
                }

                if (null != _progressUpdate) _progressUpdate(5.0);

                //build WinRE partition logics:
                //0. find openning space for winreps partition as required disk layout;
                //1. shrink os partition for winrets partition beased on the free space;
                //2. copy winreimage to winrets partition root;
                //3. mount winreimg;
                //4. append the winretools in to the mounted folder;
                //5. unmount winreimg and commit the changes;
                //6. run reagentc /setreimg to enable ReAgent
                long size = 0;
                string winreOSDirRelativePath = "Windows\\System32\\Recovery";
                string winreupdFile = "winre.wim";
                string winreWimFullPath = Path.Combine(_partitions.csOsPartition, winreOSDirRelativePath, winreupdFile);
                if (!File.Exists(winreWimFullPath))
                {
                    LogWrapper.Logger.Error("[WinRE_Builder]: failed in ShrinkWinREPartitionFromOS() as the file " + winreWimFullPath + " is not existed.");
                    return winRETools;
                }

                FileInfo reInfo = new FileInfo(winreWimFullPath);
                LogWrapper.Logger.Info(string.Format("[WinRE_Builder]: Get the winre.wim file size is {0}.", reInfo.Length));
                long reWimFileSize = 0;
                // Rounds the wim size down to a whole MiB, so a 400.5 MiB file counts as 400 MiB.
                // A result of 1 MiB or less is rejected.
                if (0 != reInfo.Length % SizeValueConst.ONE_MB)
                {
                    reWimFileSize = reInfo.Length / SizeValueConst.ONE_MB * SizeValueConst.ONE_MB;
                }
                else
                {
                    reWimFileSize = reInfo.Length;
                }
                if (reWimFileSize > SizeValueConst.ONE_MB)
                {
                    LogWrapper.Logger.Info(string.Format("[WinRE_Builder]: Fix the winre.wim file size to {0} for partition shrink size alignment.", reWimFileSize));
                }
                else
                {
                    LogWrapper.Logger.Error(string.Format("[WinRE_Builder]: failed in ShrinkWinREPartitionFromOS() as the winre file fix size {0} is less than 1MB.", reWimFileSize));
                    return winRETools;
                }

                // The partition size is the rounded wim size plus 250 MiB of headroom, with a
                // floor of 990 MiB. A 500 MiB wim gives 750 MiB, so 990 MiB is used. An 800.3 MiB
                // wim clears the floor, giving 800 + 250 = 1050 MiB.
                if (reInfo.Length + 250 * SizeValueConst.ONE_MB > 990 * SizeValueConst.ONE_MB)
                {
                    size = reWimFileSize + 250 * SizeValueConst.ONE_MB;
                }
                else
                {
                    size = 990 * SizeValueConst.ONE_MB;
                }

                LogWrapper.Logger.Info(string.Format("[WinRE_Builder]: winre partition size should be {0}.", size));

                if (1 > size)
                {
                    LogWrapper.Logger.Error("[WinRE_Builder]: failed in ShrinkWinREPartitionFromOS() as cannot make sure winretools partition size.");
                    return winRETools;
                }

                if (null != _progressUpdate) _progressUpdate(15.0);

                // Partitions on the target disk are looked up by reserved name. The OS partition
                // must exist, because it is the one that gets shrunk.
                OSRIPartitionCollection partitions = new OSRIPartitionCollection((uint)targetDiskNumber);

                if (!partitions.ContainsPartition(ReservedPartitionNames.OS))
                {
                    LogWrapper.Logger.Error(string.Format("[WinRE_Builder]: failed in ShrinkWinREPartitionFromOS() as cannot find the os parition on disk {0}.", targetDiskNumber));
                    return winRETools;
                }

                // By default the full size is freed. An existing WINRETOOLS partition reduces that
                // amount only when a WinRE path was also passed in. For example, needing 1050 MiB
                // with a 500 MiB partition gives 550 MiB rounded down plus 1 MiB, so 551 MiB is
                // shrunk; a partition of 1050 MiB or more needs no shrink.
                long bytesNeedShrink = size;
                if (!string.IsNullOrEmpty(winRETools) && partitions.ContainsPartition(ReservedPartitionNames.WINRETOOLS))
                {
                    if (partitions[ReservedPartitionNames.WINRETOOLS].Size >= size)
                    {
                        bytesNeedShrink = 0;
                        LogWrapper.Logger.Info("[WinRE_Builder]: no need to shrink space for winre partition as it is existed and big enough.");
                    }
                    else
                    {
                        bytesNeedShrink = (size - partitions[ReservedPartitionNames.WINRETOOLS].Size) / SizeValueConst.ONE_MB * SizeValueConst.ONE_MB + SizeValueConst.ONE_MB;
                        LogWrapper.Logger.Info(string.Format("[WinRE_Builder]: need to shrink {0} bytes for existed winre partition as it is not big enough.", bytesNeedShrink));
                    }
                }

                // A zero amount skips the shrink call; otherwise the OS partition, found by index,
                // is shrunk by that many bytes.
                if (0 < bytesNeedShrink && !PartitionUtils.ShrinkPartition((int)targetDiskNumber, partitions[ReservedPartitionNames.OS].PartitionIndex, (ulong)bytesNeedShrink))
                {
                    LogWrapper.Logger.Error(string.Format("[WinRE_Builder]: failed in ShrinkWinREPartitionFromOS() as cannot shrink the size {0} for winretools.", bytesNeedShrink));
                    return winRETools;
                }

                if (null != _progressUpdate) _progressUpdate(20.0);

                Partition winrets = null;
                if (partitions.ContainsPartition(ReservedPartitionNames.WINRETOOLS))
                {
                    winrets = partitions[ReservedPartitionNames.WINRETOOLS];
                    // A partition that needed more room is deleted and recreated at its old size
                    // plus the freed bytes, rounded down to a MiB; for example 500 + 551 gives
                    // 1051 MiB. Clearing winRETools makes the code below assign a fresh drive
                    // letter. A partition that was already large enough is reused as it is.
                    if (bytesNeedShrink > 0)
                    {
                        //re-align the partition size as the first shrink size maybe different with partition size.
                        long newSize = winrets.Size + bytesNeedShrink;
                        newSize = (newSize / SizeValueConst.ONE_MB) * SizeValueConst.ONE_MB;

                        LogWrapper.Logger.Info(string.Format("[WinRE_Builder]: need delete the existed winretools {0} to recreate it with new size {1}.", winrets.DriveLetter, newSize));

                        if (winrets.Delete())
                        {
                            winRETools = string.Empty;
                            winrets = PartitionUtils.CreateRecoveryPartition((uint)targetDiskNumber, (ulong)newSize);
                        }
                        else
                        {
                            LogWrapper.Logger.Error(string.Format("[WinRE_Builder]: failed in ShrinkWinREPartitionFromOS() as cannot delete the winretools to recreate it with new size {0}", newSize));
                            // Unlike the other failures, this returns an empty string rather than
                            // the incoming path.
                            return string.Empty;
                        }
                    }
                }
                else
                {
                    // With no existing partition, a recovery partition of the full computed size
                    // is created in the freed space.
                    winrets = PartitionUtils.CreateRecoveryPartition((uint)targetDiskNumber, (ulong)size);
                }

                if (null == winrets)
                {
                    LogWrapper.Logger.Error("[WinRE_Builder]: failed in ShrinkWinREPartitionFromOS() as cannot create winretools partition.");
                    return winRETools;
                }

                if (null != _progressUpdate) _progressUpdate(30.0);

                // Every path that reaches this line formats the partition as NTFS with the
                // WINRETOOLS label, a reused partition included, so its previous contents are
                // erased.
                winrets.Format(FileSystem.NTFS, ReservedPartitionNames.WINRETOOLS);

                // A letter is assigned only when winRETools is empty, which happens after
                // recreation or when no path was passed in. csWinrePartition becomes "X:\" so a
                // later Build on this instance uses it. If no letter is free, the empty path is
                // returned.
                if (string.IsNullOrEmpty(winRETools))
                {
                    string winreDriveLetter = PartitionUtils.GetNextAvailableDriveLetter();
                    if (!string.IsNullOrEmpty(winreDriveLetter))
                    {
                        winrets.AssignLetter(winreDriveLetter);
                        _partitions.csWinrePartition = winreDriveLetter + ":\\";
                        winRETools = _partitions.csWinrePartition;//normalize it
                    }
                    else
                    {
                        LogWrapper.Logger.Warn("[WinRE_Builder]: failed in ShrinkWinREPartitionFromOS() as cannot find a free letter for the new created partition.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and fall through to the normal end. The method then
                // returns whatever winRETools holds at that point and still reports progress 50.
                LogWrapper.Logger.Error(string.Format("[WinRE_Builder]: failed in ShrinkWinREPartitionFromOS() with exception {0}.", ex));
            }

            LogWrapper.Logger.Info("[WinRE_Builder]: Shrink WinRE partition from OS partition end.");

            if (null != _progressUpdate) _progressUpdate(50.0);
            return winRETools;
        }
    }
}
