/*
 * Static helpers for the removable boot media and the local Image partition. GetBootableDriveName
 * scans USB and SD volumes for boot files and reports the first matching drive root.
 * CleanupImagePartition finds the Image partition on the current disk, formats it when empty, and
 * otherwise deletes files missing from a download list. CopyIconStampToPaths copies an icon and
 * AUTORUN.inf from the drive holding the running program into target folders.
 * CleanAppsAndDriversFromUSB deletes the osri\apps and osri\drivers folders from the NTFS volume
 * on the same USB device as the source drive.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using TorritixExcaliburShareWinRE;

namespace OSRIUtils
{
    public class OSRIUtilities
    {
        /// <summary>
        /// Move to OSRI Util
        /// Get the Name of Bootable drive with "EFI\Boot\bootx64.efi"
        /// </summary>
        /// <param name="argBootableDriveName">Boolean value to indicate if the drive exists.</param>
        /// <returns>Boolean value to indicate if the bootable drive was found.</returns>
        public static bool GetBootableDriveName(out string argBootableDriveName, bool checkLegacyBootDevice = false)
        {
            // The first qualifying volume wins. It needs the EFI loader, or, with
            // checkLegacyBootDevice set, both the WIM image and the SDI file. The out value is a
            // root with a trailing separator such as "E:\", or empty when false is returned.
            const string EFIBootFileName = @"EFI\Boot\bootx64.efi";
            const string SourceWimFileName = @"sources\boot.wim";
            const string WinPESdiFileName = @"boot\boot.sdi";

            bool isFound = false;
            argBootableDriveName = string.Empty;
            List<utilities.Volume> driveList = utilities.Drive_Utilities.findAllVolumes();

            foreach (utilities.Volume volume in driveList)
            {
                // Volumes on other bus types are skipped, and so are volumes without a logical
                // drive letter.
                if (utilities.Drive_Utilities.IsUSBDriver(volume) || utilities.Drive_Utilities.IsSDDriver(volume))
                {
                    string volumeLogicalDrive = volume.logicalDrive;
                    if (!String.IsNullOrEmpty(volumeLogicalDrive))
                    {
                        // The EFI file is checked before the legacy files, so a volume holding
                        // both is reported under the EFI rule; either way the loop stops at the
                        // first hit in list order.
                        if (File.Exists(volumeLogicalDrive + "\\" + EFIBootFileName))
                        {
                            argBootableDriveName = volumeLogicalDrive + "\\";
                            isFound = true;
                            break;
                        }
                        else if (checkLegacyBootDevice && File.Exists(System.IO.Path.Combine(volumeLogicalDrive, SourceWimFileName))
                            && File.Exists(System.IO.Path.Combine(volumeLogicalDrive, WinPESdiFileName)))
                        {
                            // Legacy mode needs copy two files to USB:
                            //  sources\boot.wim
                            //  boot\boot.sdi 
                            argBootableDriveName = volumeLogicalDrive + System.IO.Path.DirectorySeparatorChar;
                            isFound = true;
                            break;
                        }
                    }
                }
            }
            return isFound;
        }
        /// <summary>
        /// Clean the image partition and remove all files that not in downloaded list.
        /// This is to fix the SAOS-1941
        /// </summary>
        /// <param name="downloadList"></param>
        public static void CleanupImagePartition(List<string> downloadList)
        {
            // A null list leaves the partition untouched, while an empty list makes every scanned
            // file a deletion candidate.
            if (downloadList == null)
            {
                return;
            }
            int? diskIdx = OSRIDiskDetector.CurrentDiskNumber();
            uint diskIndex = 0;
            // With no current disk number, disk index 0 is used.
            if (diskIdx.HasValue)
            {
                diskIndex = (uint)diskIdx.Value;
            }

            //Index = 0 for launch the prepare.ps1
            OSRIPartitionCollection osriPartitions = new OSRIPartitionCollection(diskIndex);
            if (osriPartitions.ContainsPartition(diskmgmt.ReservedPartitionNames.IMAGE))
            {
                // Builds a root such as "D:\" from the partition's drive letter.
                string path = osriPartitions[diskmgmt.ReservedPartitionNames.IMAGE].DriveLetter + ":\\";

                var files = utilities.FileSysUtils.ScanFolderFiles(path);
                //Format the Image partition if it is Empty
                if (files == null || files.Count == 0)
                {
                    LogWrapper.Logger.Info("The Image partition is empty, so format it!");
                    // On failure the method returns before the folder pass. On success it
                    // continues, but the deletion loop does nothing because the file list is null
                    // or empty.
                    bool success = diskmgmt.PartitionUtils.FormatVolume(diskIndex, "Image", diskmgmt.FileSystem.NTFS);
                    if (!success)
                    {
                        LogWrapper.Logger.Error("Fail to format the Image partition");
                        return;
                    }
                }

                // List.Contains is an exact, case-sensitive comparison, so downloadList must hold
                // full paths spelled exactly as FileInfo.FullName reports them, such as
                // "D:\img\a.wim".
                foreach (var file in files ?? new List<FileInfo>())
                {
                    if (file.Exists && !downloadList.Contains(file.FullName))
                    {
                        LogWrapper.Logger.Info("Deleting the file: " + file.FullName);
                        utilities.FileUtils.DeleteFileQuietly(file.FullName);
                    }
                }

                // Runs after the deletions, so folders they emptied are among those checked; only
                // folders below the root are passed, and the root itself is never one of them.
                string[] subDirs = System.IO.Directory.GetDirectories(path);
                //delete empty subdirs
                foreach (string subDir in subDirs)
                {
                    LogWrapper.Logger.Info("Checking the subdir of " + subDir);
                    utilities.FileSysUtils.RemoveEmptyFolders(subDir);
                }
            }
        }

        /// <summary>
        /// Copy icons to path specified.
        /// </summary>
        /// <param name="paths"></param>
        public static void CopyIconStampToPaths(string[] paths)
        {
            if (paths == null || paths.Length < 1)
            {
                return;
            }

            // The drive root of the running executable, such as "E:\" for "E:\apps\bin\x.exe", is
            // taken as the media holding the source icon and AUTORUN.inf.
            string bootableUsbDrive = Path.GetPathRoot(Assembly.GetEntryAssembly().Location);
            string sourceAutorunFile = System.IO.Path.Combine(bootableUsbDrive, "apps\\bin\\Images\\AUTORUN.inf");
            if (utilities.Utils.IsCyberel())
            {
                // Both source files are checked before anything is copied; if either is missing, a
                // warning is logged and no path receives anything.
                if (!File.Exists(System.IO.Path.Combine(bootableUsbDrive, @"apps\bin\Images\SAOSCyberel.ico")))
                {
                    LogWrapper.Logger.Warn("Cyberel icon file does not exist in path:" + System.IO.Path.Combine(bootableUsbDrive, @"apps\bin\Images\SAOSCyberel.ico"));
                    return;
                }
                if (!File.Exists(sourceAutorunFile))
                {
                    LogWrapper.Logger.Warn("AutoRun file does not exist in path:" + sourceAutorunFile);
                    return;
                }
                // Replace .ico file
                string autorunText = File.ReadAllText(sourceAutorunFile);
                // Rewrites the source AUTORUN.inf in place to name the alternate icon instead of
                // the default one, so the change stays on the media and is what gets copied to
                // every path.
                autorunText = autorunText.Replace("SAOS.ico", "SAOSCyberel.ico");
                File.WriteAllText(sourceAutorunFile, autorunText);
                //copy files
                foreach (string path in paths)
                {
                    // Copy results are not checked, and the debug line is logged for every path.
                    utilities.FileUtils.CopyFileQuietly(System.IO.Path.Combine(bootableUsbDrive, @"apps\bin\Images\SAOSCyberel.ico"),
                        System.IO.Path.Combine(path, "SAOSCyberel.ico"));
                    utilities.FileUtils.CopyFileQuietly(sourceAutorunFile, System.IO.Path.Combine(path, "AUTORUN.inf"));

                    LogWrapper.Logger.Debug("Cyberel icon and inf copied to path: " + path);
                }
            }
            else
            {
                if (!File.Exists(System.IO.Path.Combine(bootableUsbDrive, @"apps\bin\Images\SAOS.ico")))
                {
                    LogWrapper.Logger.Warn("Icon file does not exist in path:" + System.IO.Path.Combine(bootableUsbDrive, @"apps\bin\Images\SAOS.ico"));
                    return;
                }
                if (!File.Exists(sourceAutorunFile))
                {
                    LogWrapper.Logger.Warn("AutoRun file does not exist in path:" + sourceAutorunFile);
                    return;
                }
                //copy files
                foreach (string path in paths)
                {
                    utilities.FileUtils.CopyFileQuietly(System.IO.Path.Combine(bootableUsbDrive, @"apps\bin\Images\SAOS.ico"),
                        System.IO.Path.Combine(path, "SAOS.ico"));
                    utilities.FileUtils.CopyFileQuietly(sourceAutorunFile, System.IO.Path.Combine(path, "AUTORUN.inf"));

                    LogWrapper.Logger.Debug("Icon and inf copied to path: " + path);
                }
            }
        }


        /// <summary>
        /// Clean Update apps and drivers folder.
        /// </summary>
        public static void CleanAppsAndDriversFromUSB()
        {
            // The source drive comes from PartitionInfoMng; when it is empty nothing is deleted
            // and only an error is logged.
            string bootableUsbDrive = PartitionInfoMng.GetSourceDrive();
            if (!String.IsNullOrEmpty(bootableUsbDrive))
            {
                //Find the logical disk.
                LogWrapper.Logger.Info("Start looking for NTFS partition in USB by the bootable drive " + bootableUsbDrive + ".");
                    
                OSRIPartitionWrapper partitionInfoMng = new OSRIPartitionWrapper();
                int diskNum = -1;
                // Resolves the NTFS volume on the same USB device as the source drive; the disk
                // number returned with it is not used here.
                string volumeName = partitionInfoMng.GetNTFSVolumeLetterInUSB(bootableUsbDrive, out diskNum);
                if (String.IsNullOrEmpty(volumeName))
                {
                    LogWrapper.Logger.Error("System was unable to find bootable USB NTFS volume name when doing the clean-up of apps and drivers folder.");
                    return;
                }
               
                //delete files based on the folder name.
                if (!utilities.FileUtils.DeleteDirQuietly(System.IO.Path.Combine(volumeName, "osri\\apps"), true))
                {
                    LogWrapper.Logger.Error("System was unable to delete existing apps directory from bootable USB NTFS volume.");
                }

                if (!utilities.FileUtils.DeleteDirQuietly(System.IO.Path.Combine(volumeName, "osri\\drivers"), true))
                {
                    LogWrapper.Logger.Error("System was unable to delete existing driver directory from bootable USB NTFS volume.");
                }

                // Logged even when one or both deletions above failed, since each deletion is
                // attempted whatever the other's outcome.
                LogWrapper.Logger.Info("System has finished the clean-up of apps and driver folder from bootable USB NTFS volume " + volumeName + ".");
            }
            else
            {
                LogWrapper.Logger.Error("System was unable to find bootable USB volume name when doing the clean-up of apps and drivers folder.");
            }
        }
    }
}
