/*
 * Lists the internal disks that can receive a restore, recommends one of them, and offers helpers
 * that read the volumes, partition offsets and DSP partition of a disk. GetValidDisks filters the
 * WMI disk list. It then uses EnumerateVolumeNames and DetectDiskData to learn whether a disk
 * already holds Windows 10 and an ESP, scores each remaining disk with CalculateDiskPoints, and
 * flags the best one. ChooseDisk stores the chosen disk number in static state, and
 * GetDSPPartition reads it, so a disk should be chosen before the DSP drive letter is looked up.
 * The letter found is left in DSPDriveLetter for later callers.
 */
namespace OSRIUtils
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using diskmgmt;
    using TorritixExcaliburShareWinRE;

    using Microsoft.WMI.Storage;
    using utilities;

    /// <summary>
    /// OSRI Pilot Manual Selection disk list and Auto Choice
    /// </summary>
    public class OSRIDiskDetector
    {
        #region Fields

        /// <summary>
        /// Disks below this size are dropped from the list; the size is 55 of the library's
        /// one-gigabyte units.
        /// </summary>
        private const long MINIMAL_SIZE_DESIRED_IN_BYTES = 55 * SizeValueConst.ONE_GB;

        /// <summary>
        /// GPT type that, together with the DSP label, marks the partition whose drive letter
        /// GetDSPPartition records.
        /// </summary>
        private const string WINRE_PARTITION_GUID = "DE94BBA4-06D1-4D40-A16A-BFD50179D6AC";
        
        /// <summary>
        /// Disk picked by the user or by the auto choice; it stays null until ChooseDisk runs.
        /// </summary>
        private static int? s_diskNumber;
        #endregion

        #region Public Methods and Operators
        /// <summary>
        /// The recommended choice is kept in case of Auto mode
        /// </summary>
        /// <param name="argDiskNumber">
        /// </param>
        public static void ChooseDisk(int argDiskNumber)
        {
            s_diskNumber = argDiskNumber;
        }

        /// <summary>
        /// Get the current disk selected
        /// </summary>
        /// <returns> the current disk selected </returns>
        public static int? CurrentDiskNumber()
        {
            // Returns null when ChooseDisk has never been called.
            return s_diskNumber;
        }

        /// <summary>
        /// Set only by GetDSPPartition, and only when a matching partition is found, so a value
        /// from an earlier call stays in place otherwise.
        /// </summary>
        public static string DSPDriveLetter { get; set; }

        /// <summary>
        /// Get Valid Disk List with Advanced WMI queries and Torritix Calculation
        /// </summary>
        /// <param name="argDefaultChoice">
        /// Recommended choice in valid disk list
        /// </param>
        /// <returns>
        /// Valid disk List
        /// </returns>
        public static List<OSRIDiskItem> GetValidDisks(out int argDefaultChoice)
        {
            // Stays -1 when no disk passes the filter, which tells the caller there is nothing to
            // preselect.
            argDefaultChoice = -1;
            
            // Number, type and size of the best disk seen so far; the tie-breaks below compare
            // against these.
            uint diskNumber = 0;
            DiskType diskType = default(DiskType);
            ulong diskSize = 0;

            // Get All Internal Disks larger than 55G
            List<OSRIDiskItem> validDisks = null;      
            validDisks = DiskUtils.GetDiskMOMap<OSRIDiskItem>();

            if (validDisks.Count > 0)
            {
                // Every valid disk scores at least 1, so starting at 0 makes the first valid disk
                // visited the initial best.
                int maxPoints = 0;
                // Walks backwards so that RemoveAt on the current index does not shift the disks
                // still to be visited.
                for (int ii = validDisks.Count - 1; ii >= 0; ii--)
                {
                    if (validDisks[ii].IsInternalDisk && validDisks[ii].Size >= (ulong)MINIMAL_SIZE_DESIRED_IN_BYTES)
                    {
                        if (validDisks[ii].Type == DiskType.HARD_DRIVE || validDisks[ii].Type == DiskType.FLASH)
                        {
                            // The disk is valid
                            bool hasWindows10 = false;
                            bool hasESP = false;
                            // Maps disk numbers to drive roots; a disk with no lettered volume
                            // keeps both flags false.
                            var diskVolumeNames = EnumerateVolumeNames();
                            if (diskVolumeNames.ContainsKey(validDisks[ii].Number))
                            {
                                DetectDiskData(validDisks[ii], diskVolumeNames[validDisks[ii].Number], out hasWindows10, out hasESP);
                            }

                            if (hasWindows10)
                            {
                                validDisks[ii].DataType = OSRIDiskDataType.Windows10;
                            }

                            // Calculate Points, and find the max one to recommend
                            int points = CalculateDiskPoints(validDisks[ii], hasWindows10, hasESP);

                            // A higher score wins outright: for example, a disk with Windows 10
                            // and an ESP (4) beats a blank disk (2), which beats a disk holding
                            // other data (1).
                            if (points > maxPoints)
                            {
                                maxPoints = points;
                                diskNumber = validDisks[ii].Number;
                                diskType = validDisks[ii].Type;
                                diskSize = validDisks[ii].Size;
                            }
                            else if (points == maxPoints)
                            {
                                // On Torritix Supported Platform, efi type is always NVME. hdd type is always SCSI
                                if (validDisks[ii].Type == DiskType.FLASH || diskType == DiskType.FLASH)
                                {
                                    // On a tie between two flash disks the larger one wins; with
                                    // equal sizes the disk visited later, which has the lower
                                    // index, wins because the test uses <=.
                                    if (diskType == DiskType.FLASH && validDisks[ii].Type == DiskType.FLASH)
                                    {
                                        if (diskSize <= validDisks[ii].Size)
                                        {
                                            diskNumber = validDisks[ii].Number;
                                            diskType = validDisks[ii].Type;
                                            diskSize = validDisks[ii].Size;
                                        }
                                    }
                                    else if (diskType != DiskType.FLASH && validDisks[ii].Type == DiskType.FLASH)
                                    {
                                        // A flash disk beats a hard drive on an equal score
                                        // whatever their sizes; in the reverse case the flash disk
                                        // already chosen as best is kept.
                                        diskNumber = validDisks[ii].Number;
                                        diskType = validDisks[ii].Type;
                                        diskSize = validDisks[ii].Size;
                                    }
                                }
                                else
                                // Two efi or two non-efi, larger disk will be recommended     
                                {
                                    // On a tie between two hard drives the larger wins: with a 500
                                    // GB best and a 1 TB candidate, the 1 TB disk becomes the
                                    // best.
                                    if (diskSize <= validDisks[ii].Size)
                                    {
                                        diskNumber = validDisks[ii].Number;
                                        diskType = validDisks[ii].Type;
                                        diskSize = validDisks[ii].Size;
                                    }
                                }
                            }
                            // Skips the RemoveAt below so this disk stays in the list.
                            continue;
                        }
                    }
                    // Reached for external disks, disks under the minimum size, and types other
                    // than hard drive or flash.
                    validDisks.RemoveAt(ii);
                }
            }

            // Finds the index of the best disk in the filtered list; that position is what the
            // caller gets as the default choice.
            for (int ii = 0; ii < validDisks.Count; ii++)
            {
                if (validDisks[ii].Number == diskNumber)
                {
                    validDisks[ii].IsRecommended = true;
                    argDefaultChoice = ii;
                    break;
                }
            }

            LogWrapper.Logger.Info(string.Format("Disk detector has listed {0} for Cloud Restore Disk Selection, {1} is the default choice.", validDisks.Count, argDefaultChoice));

            return validDisks;
        }

        #endregion

        #region Methods

        /// <summary>
        /// The enumerate volume names.
        /// </summary>
        /// <returns>
        /// The <see cref="Dictionary"/>.
        /// </returns>
        public static Dictionary<uint, List<string>> EnumerateVolumeNames()
        {
            // Maps a disk number to drive roots such as C:\, one root per lettered partition.
            var result = new Dictionary<uint, List<string>>();

            var partitionToVolumes = MSFT_PartitionToVolume.GetInstances();
            foreach (var pv in partitionToVolumes)
            {
                var oMSFT_PartitionToVolume = pv as MSFT_PartitionToVolume;
                var partition = new MSFT_PARTITION(oMSFT_PartitionToVolume.Partition);
                // Trims spaces and NUL characters so that a partition without a letter gives an
                // empty string and is skipped.
                string letter = Convert.ToString(partition.DriveLetter).Trim(new Char[] { ' ', '\0' });
                if (!string.IsNullOrEmpty(letter))
                {
                    letter = letter + ":\\";
                    if (result.ContainsKey(partition.DiskNumber))
                    {
                        result[partition.DiskNumber].Add(letter);
                    }
                    else
                    {
                        List<string> letters = new List<string>();
                        letters.Add(letter);
                        result.Add(partition.DiskNumber, letters);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// The enumerate disk schema.
        /// </summary>
        /// <returns>
        /// The a dictionary of disk Number*SerialNumber , Partition Offsets 
        /// </returns>
        public static Dictionary<string, List<UInt64>> EnumerateDiskSchema()
        {
            // Maps disk number to serial number; Add throws if the disk list repeats a number.
            Dictionary<uint, string> diskSerialNumberDictionary = new Dictionary<uint, string>();
            {
                DiskUtils.GetDiskMOMap<OSRIDiskItem>().ForEach(d => diskSerialNumberDictionary.Add(d.Number, d.SerialNumber));
            }

            // Keyed by serial number; partitions on disks missing from the serial map are skipped.
            var diskToPartitionInfo = new Dictionary<string, List<UInt64>>();
            var partitions = MSFT_PARTITION.GetInstances();
            foreach (var pv in partitions)
            {
                var oMSFT_PARTITION = pv as MSFT_PARTITION;
                if (diskSerialNumberDictionary.ContainsKey(oMSFT_PARTITION.DiskNumber))
                {
                    if (diskToPartitionInfo.ContainsKey(diskSerialNumberDictionary[oMSFT_PARTITION.DiskNumber]))
                    {
                        diskToPartitionInfo[diskSerialNumberDictionary[oMSFT_PARTITION.DiskNumber]].Add(oMSFT_PARTITION.Offset);
                    }
                    else
                    {
                        List<UInt64> offSets = new List<UInt64>();
                        offSets.Add(oMSFT_PARTITION.Offset);
                        diskToPartitionInfo.Add(diskSerialNumberDictionary[oMSFT_PARTITION.DiskNumber], offSets);
                    }
                }
            }

            // The keys are ordered and then each disk's offsets are sorted ascending, so
            // partitions appear in on-disk order.
            var result = diskToPartitionInfo.OrderBy(p => p.Key).ToDictionary(p => p.Key, o => o.Value);

            foreach (string st in result.Keys)
            {
                result[st].Sort();
            }

            return result;
        }

        /// <summary>
        /// The detect disk data.
        /// </summary>
        /// <param name="argDisk">
        /// The arg disk.
        /// </param>
        /// <param name="argVolumeNames">
        /// The arg volume names.
        /// </param>
        /// <param name="argHavingWindows10">
        /// The arg having windows 10.
        /// </param>
        /// <param name="argHavingESP">
        /// The arg having esp.
        /// </param>
        public static void DetectDiskData(OSRIDiskItem argDisk, List<string> argVolumeNames, out bool argHavingWindows10, out bool argHavingESP)
        {
            argHavingWindows10 = false;
            argHavingESP = false;
            // The ESP check runs before the settings checks, so argHavingESP can be true even when
            // the Windows 10 test is abandoned.
            var espPartitionNumbers = PartitionUtils.GetSpecialPartitionNumbers(argDisk.Number, PartitionType.ESP);
            if (espPartitionNumbers?.Count > 0)
            {
                argHavingESP = true;
            }

            // The Win10 entry lists relative paths of files whose presence marks a Windows 10
            // volume; when that entry is absent or empty, the disk is reported as not having
            // Windows 10.
            OSCriticalFileSettings settings = new OSCriticalFileSettings();
            if (!settings.ContainsKey("Win10"))
            {
                LogWrapper.Logger.Warn("System cannot identify OS of Win10.");
                return;
            }

            if (settings["Win10"].Count == 0)
            {
                LogWrapper.Logger.Warn("System cannot identify OS of Win10.");
                return;
            }

            // Stops at the first volume that holds any of the listed files.
            for (int ii = 0; ii < argVolumeNames.Count; ii++)
            {
                var volume = argVolumeNames[ii];
                if (IdentifyPartition(volume, settings["Win10"]))
                {
                    argHavingWindows10 = true;
                    break;
                }
            }
        }

        /// <summary>
        /// Linear search of a freshly read disk list; returns null when no disk has the given
        /// number.
        /// </summary>
        public static OSRIDiskItem GetDiskInfo(uint diskNumber)
        {
            List<OSRIDiskItem> allDisks = null;
            allDisks = DiskUtils.GetDiskMOMap<OSRIDiskItem>();
            for (int ii = 0; ii < allDisks.Count; ii++)
            {
                if (allDisks[ii].Number == diskNumber)
                {
                   return allDisks[ii];
                }
            }

            return null;
        }

        #endregion

        /// <summary>
        /// Get DSP partition
        /// </summary>
        public static void GetDSPPartition()
        {
            try
            {
                int diskNO;
                // When no disk has been chosen, the nullable's string is empty, parsing fails and
                // diskNO stays 0, so disk 0 is searched.
                int.TryParse(CurrentDiskNumber().ToString(), out diskNO);
                List<diskmgmt.Partition> diskPartitions = null;
                diskPartitions = PartitionUtils.GetPartitionsOnDisk(diskNO);
                if (diskPartitions != null)
                {
                    // Checks every partition, so if several match, the last one's letter is kept.
                    for (int ii = 0; ii < diskPartitions.Count; ii++)
                    {
                        if (diskPartitions[ii].Label.Equals(diskmgmt.ReservedPartitionNames.DSP, StringComparison.OrdinalIgnoreCase)
                            && Utils.CompareGuids(diskPartitions[ii].GPTGUID, WINRE_PARTITION_GUID))
                        {
                            DSPDriveLetter = diskPartitions[ii].DriveLetter;
                        }
                    }
                }
                LogWrapper.Logger.Debug("GetDSPPartition:" + DSPDriveLetter);
            }
            catch(Exception e)
            {
                // Errors are logged and swallowed; DSPDriveLetter keeps whatever value it already
                // had.
                LogWrapper.Logger.Error("GetDSPPartition Error:" + e.ToString());
            }
        }


        #region Methods

        /// <summary>
        /// Calculate Points for disk selection
        /// </summary>
        /// <param name="argDisk">
        /// The arg disk.
        /// </param>
        /// <param name="argHavingWindows10">
        /// The arg having windows 10.
        /// </param>
        /// <param name="argHavingESP">
        /// The arg having esp.
        /// </param>
        /// <returns>
        /// The <see cref="int"/>.
        /// </returns>
        private static int CalculateDiskPoints(OSRIDiskItem argDisk, bool argHavingWindows10, bool argHavingESP)
        {
            // Starts at the lowest score; a disk scores higher only if it is blank or holds
            // Windows 10.
            int calculatedPoint = DiskPointsForSelection.DISK_HAVING_NO_WINDOWS;

            // A disk is blank when free plus unallocated space covers the whole disk, for example
            // 256 GB free of 256 GB. This test comes first, so a blank disk never scores 3 or 4.
            if (argDisk.FreeSizeInBytes + argDisk.UnallocatedSizeInBytes == argDisk.Size)
            {
                calculatedPoint = DiskPointsForSelection.DISK_BLANK;
            }
            else
            {
                if (argHavingWindows10)
                {
                    calculatedPoint = DiskPointsForSelection.DISK_HAVING_WINDOWS_10_NO_ESP;
                    if (argHavingESP)
                    {
                        calculatedPoint = DiskPointsForSelection.DISK_HAVING_WINDOWS_10_AND_ESP;
                    }
                }
            }

            return calculatedPoint;
        }

        /// <summary>
        /// Static value for disk selector
        /// </summary>
        private struct DiskPointsForSelection
        {
            /// <summary>
            /// Ranked so that GetValidDisks prefers a Windows 10 install with an ESP, then Windows
            /// 10 alone, then a blank disk, then any other disk.
            /// </summary>
            public const int DISK_HAVING_NO_WINDOWS = 1;

            public const int DISK_BLANK = 2;

            public const int DISK_HAVING_WINDOWS_10_NO_ESP = 3;

            public const int DISK_HAVING_WINDOWS_10_AND_ESP = 4;
        }

        /// <summary>
        /// Indentify Fix Partition
        /// </summary>
        /// <param name="argDriveRootName">
        /// Disk Name
        /// </param>
        /// <param name="argCriticalFiles">
        /// Special file List
        /// </param> 
        /// <returns>
        /// Indentified
        /// </returns>
        private static bool IdentifyPartition(string argDriveRootName, List<OSIdentityDatum> argCriticalFiles)
        {
            bool indentified = false;
            // A volume counts as identified when any one of the listed files exists under its
            // root; an empty list gives false.
            for (int ii = 0; ii < argCriticalFiles.Count; ii++)
            {
                var verfyFile = argCriticalFiles[ii].FileRelativePath;
                var verfyPath = Path.Combine(argDriveRootName, verfyFile);
                if (File.Exists(verfyPath))
                {
                    indentified = true;
                    break;
                }
            }
            return indentified;
        }
        #endregion
    }

    /// <summary>
    /// OSRIDiskItem
    /// </summary>
    public class OSRIDiskItem : Disk
    {
        /// <summary>
        /// Holds the enum's default value until GetValidDisks marks the disk as holding Windows 10.
        /// </summary>
        private OSRIDiskDataType m_dataType;
        /// <summary>
        /// OSRIDiskItem
        /// </summary>
        /// <param name="argMSFTDiskObj">MSFT_DISK instance</param>
        /// <param name="argPhysicalDiskObj">MSFT_PHYSICALDISK instance</param>
        public OSRIDiskItem(MSFT_DISK argMSFTDiskObj, MSFT_PHYSICALDISK argPhysicalDiskObj) : base(argMSFTDiskObj, argPhysicalDiskObj)
        {
        }
        /// <summary>
        /// OSRIDiskItem
        /// </summary>
        /// <param name="argWin32DiskDriveObj">Win32_Diskdrive instance</param>
        /// <param name="argPhysicalDiskObj">MSFT_PHYSICALDISK instance</param>
        public OSRIDiskItem(Win32_Diskdrive argWin32DiskDriveObj, MSFT_PHYSICALDISK argPhysicalDiskObj) : base(argWin32DiskDriveObj, argPhysicalDiskObj)
        {
        }

        public OSRIDiskDataType DataType
        {
            get { return this.m_dataType; }
            set { this.m_dataType = value; }
        }

        /// <summary>
        /// Set by GetValidDisks on the single disk it recommends.
        /// </summary>
        public bool IsRecommended { get; set; }

        public ulong UsedSize { get; set; }

        public string FreeOfTotal { get; set; }

        public string DiskTypeDesc { get; set; }

        public string OSDesc { get; set; }

        public override string ToString()
        {
            return this.Model + ", " + FileUtils.GetFileSizeDisplayName((long)this.Size);
        }
    }
}
