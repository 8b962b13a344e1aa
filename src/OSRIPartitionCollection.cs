/*
 * Reads one disk's partition table once into static state, sorting partitions by label and GPT
 * type GUID into named reserved entries or a list of other basic data partitions, and records
 * whether the ESP, DSP and WinRE partitions sit where expected. All instances share that state:
 * the first constructor fills it under a lock, later constructors do nothing whatever disk number
 * they get, and Clean resets it so the next constructor rescans. The indexer, ContainsPartition,
 * IsTorritixPartitionForCloudSos and the free-space calculation only read that state, so a
 * completed constructor must come first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using utilities;
using diskmgmt;

namespace OSRIUtils
{
    public class OSRIPartitionCollection
    {
        /// <summary>
        /// The ESP counts as correctly placed only when its PartitionIndex equals 1.
        /// </summary>
        const int ESP_PARITION_INDEX = 1;
        /// <summary>
        /// 65536 * 8192 = 536,870,912 bytes (512 MiB), added to the measured folder sizes when
        /// setting the DSP size range.
        /// </summary>
        const Int64 DSP_SIZE_BUFFER = 65536 * 8192;
        /// <summary>
        /// These placement flags are static, shared by all instances, and set only by the
        /// constructor.
        /// </summary>
        private static bool isESPLocationCorrect;
        private static bool isDSPLocationCorrect;
        private static bool isWinReLocationCorrect;

        /// <summary>
        /// Keyed by the ReservedPartitionNames constants using the dictionary's default
        /// case-sensitive comparer.
        /// </summary>
        private static Dictionary<string, Partition> s_partitions;//list of osri reserved paritions 
        private static List<Partition> s_userCreatedPartitions;//list of user created partitions(type is system/primary and GUID is EBD0A0A2-B9E5-4433-87C0-68B6B72699C7)
        private static UInt64 s_targetDiskSize;//size of the selected disk

        /// <summary>
        /// Guard for the double-checked lock in the constructor; Clean sets it back to false.
        /// </summary>
        private static bool s_completed = false;

        public OSRIPartitionCollection(UInt32 diskNumber)
        {
            // The outer check skips locking once the scan is done; the repeat inside the lock
            // stops a thread that waited on the lock from scanning a second time.
            if (!s_completed)
            {
                lock (typeof(OSRIPartitionCollection))
                {
                    if (s_completed) return;

                    // target disk size
                    s_targetDiskSize = DiskUtils.GetDiskTotalSizeInBytes(diskNumber);
                    LogWrapper.Logger.Info(String.Format("Target disk's size = {0} ({1})", s_targetDiskSize, FileUtils.GetFileSizeDisplayName((Int64)s_targetDiskSize)));

                    s_partitions = new Dictionary<string, Partition>();
                    s_userCreatedPartitions = new List<Partition>();

                    List<Partition> partitionsOnDisk = PartitionUtils.GetPartitionsOnDisk((Int32)diskNumber);
                    LogWrapper.Logger.Info(String.Format("OSRI Partition collection has got {0} partitions.", partitionsOnDisk.Count));

                    int winrePartitionIndex=-1, osPartitionIndex = -1, dspPartitionIndex = -1;
                    // Indices start at -1, so a missing OS or WinRE partition makes the WinRE
                    // check false and a missing DSP skips the DSP check below.
                    isWinReLocationCorrect = isDSPLocationCorrect = isESPLocationCorrect = false;
                    for (int i = 0; i < partitionsOnDisk.Count; i++)
                    {
                        // A partition becomes a reserved entry only when both its label and its
                        // GPT type GUID match; Dictionary.Add throws if a second partition matches
                        // the same reserved name.
                        if (partitionsOnDisk[i].Label.Equals(ReservedPartitionNames.DSP, StringComparison.OrdinalIgnoreCase) && Utils.CompareGuids(partitionsOnDisk[i].GPTGUID, "DE94BBA4-06D1-4D40-A16A-BFD50179D6AC"))
                        {
                            s_partitions.Add(ReservedPartitionNames.DSP, partitionsOnDisk[i]);
                            LogWrapper.Logger.Info("OSRI Partition collection has got " + ReservedPartitionNames.DSP + " partitions.");
                            dspPartitionIndex = partitionsOnDisk[i].PartitionIndex;
                            LogWrapper.Logger.Info(String.Format("OSRI Partition collection has found DSP partition index={0}.",dspPartitionIndex));
                        }
                        else if (partitionsOnDisk[i].Label.Equals(ReservedPartitionNames.IMAGE, StringComparison.OrdinalIgnoreCase) && Utils.CompareGuids(partitionsOnDisk[i].GPTGUID, "DE94BBA4-06D1-4D40-A16A-BFD50179D6AC"))
                        {
                            s_partitions.Add(ReservedPartitionNames.IMAGE, partitionsOnDisk[i]);
                            LogWrapper.Logger.Info("OSRI Partition collection has got " + ReservedPartitionNames.IMAGE + " partitions.");
                        }
                        else if (partitionsOnDisk[i].Label.Equals(ReservedPartitionNames.WINRETOOLS, StringComparison.OrdinalIgnoreCase) && Utils.CompareGuids(partitionsOnDisk[i].GPTGUID, "DE94BBA4-06D1-4D40-A16A-BFD50179D6AC"))
                        {
                            s_partitions.Add(ReservedPartitionNames.WINRETOOLS, partitionsOnDisk[i]);
                            winrePartitionIndex = partitionsOnDisk[i].PartitionIndex;
                            LogWrapper.Logger.Info("OSRI Partition collection has got " + ReservedPartitionNames.WINRETOOLS + " partitions.");
                        }
                        else if (partitionsOnDisk[i].Label.Equals(ReservedPartitionNames.ESP, StringComparison.OrdinalIgnoreCase) && Utils.CompareGuids(partitionsOnDisk[i].GPTGUID, "C12A7328-F81F-11D2-BA4B-00A0C93EC93B"))
                        {
                            s_partitions.Add(ReservedPartitionNames.ESP, partitionsOnDisk[i]);
                            LogWrapper.Logger.Info("OSRI Partition collection has got " + ReservedPartitionNames.ESP + " partitions.");
                            isESPLocationCorrect = partitionsOnDisk[i].PartitionIndex == ESP_PARITION_INDEX;
                            LogWrapper.Logger.Info(String.Format("OSRI Partition collection set isESPLocationCorrect={0} as its index is {1}", isESPLocationCorrect, i));
                        }
                        else if (partitionsOnDisk[i].Label.Equals(ReservedPartitionNames.OS, StringComparison.OrdinalIgnoreCase) && Utils.CompareGuids(partitionsOnDisk[i].GPTGUID, "EBD0A0A2-B9E5-4433-87C0-68B6B72699C7"))
                        {
                            s_partitions.Add(ReservedPartitionNames.OS, partitionsOnDisk[i]);
                            osPartitionIndex = partitionsOnDisk[i].PartitionIndex;
                            LogWrapper.Logger.Info("OSRI Partition collection has got " + ReservedPartitionNames.OS + " partitions.");
                        }
                        else if (Utils.CompareGuids(partitionsOnDisk[i].GPTGUID, "E3C9E316-0B5C-4DB8-817D-F92DF00215AE"))
                        {
                            s_partitions[ReservedPartitionNames.MSR] = partitionsOnDisk[i];
                            LogWrapper.Logger.Info("OSRI Partition collection has got " + ReservedPartitionNames.MSR + " partitions.");
                        }
                        else if (Utils.CompareGuids(partitionsOnDisk[i].GPTGUID, "EBD0A0A2-B9E5-4433-87C0-68B6B72699C7")) //if it is data partition
                        {
                            s_userCreatedPartitions.Add(partitionsOnDisk[i]);//possibly user created data partitions (it may also include the OS partition)
                        }

                        // Runs on every pass once the DSP has been found with an index greater
                        // than Count - 2, that is among the last two when indices run 1..Count;
                        // the value set on the last pass is kept. Example with 5 partitions: DSP
                        // at 5 gives 5 == 5, true; DSP at 4 gives false on its own pass, then on
                        // partition 5 the result is whether partition 5 is FAT or FAT32.
                        if (dspPartitionIndex > 0 && dspPartitionIndex > partitionsOnDisk.Count - 2)
                        {
                            if (partitionsOnDisk[i].PartitionIndex > dspPartitionIndex)
                            {
                                isDSPLocationCorrect = partitionsOnDisk[i].FileSystem == FileSystem.FAT || partitionsOnDisk[i].FileSystem == FileSystem.FAT32;
                            }else
                            {
                                isDSPLocationCorrect = dspPartitionIndex == partitionsOnDisk.Count;
                            }
                            LogWrapper.Logger.Info(String.Format("OSRI Partition collection has set isDSPLocationCorrect={0} as the partition {1} which is large than the DSP partition index {2} and its file system is {3}.", isDSPLocationCorrect, partitionsOnDisk[i].PartitionIndex,dspPartitionIndex,partitionsOnDisk[i].FileSystem.ToString()));
                        }
                    }//end: enumerate all volumes

                    // WinRE must directly follow the OS partition, e.g. OS at 3 and WINRETOOLS at
                    // 4; if either is missing, the -1 start value makes this false.
                    isWinReLocationCorrect = (winrePartitionIndex == osPartitionIndex + 1);
                    s_completed = true;
                }//end: lock
            }//if (!s_completed)
        }

        /// <summary>
        /// Empties and drops the shared dictionary so the next constructor rescans; until a new
        /// instance is built, the indexer and the other readers meet a null s_partitions.
        /// </summary>
        public static void Clean()
        {
            s_partitions.Clear();
            s_userCreatedPartitions.Clear();
            s_targetDiskSize = 0;
            s_partitions = null;
            s_completed = false;
            isESPLocationCorrect = isDSPLocationCorrect = false;
        }

        /// <summary>
        /// Lookup by exact reserved name; an absent name gives null rather than an exception.
        /// </summary>
        public Partition this[String partitionName]
        {
            get
            {
                if (s_partitions.ContainsKey(partitionName))
                {
                    return s_partitions[partitionName];
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// In this first pass, the only reserved entry carrying the basic data GUID is OS, so
        /// offset, size and label come from it. offsetHidden starts at the disk size and falls to
        /// the lowest offset among the other reserved partitions, excluding MSR and ESP.
        /// </summary>
        public Int64 GetUserAffectedUnallocatedFreeSpaceSizeInBytes()
        {   //find the volume with the maximum offset which also has the user created label 
            Int64 offset = -1;
            Int64 size = 0;
            String label = String.Empty;
            Int64 offsetNextParition = Int64.MaxValue;
            Int64 offsetHidden = (Int64)s_targetDiskSize;
            foreach (String name in s_partitions.Keys)
            {
                if (Utils.CompareGuids(s_partitions[name].GPTGUID, "EBD0A0A2-B9E5-4433-87C0-68B6B72699C7"))//user created volume
                {
                    if (s_partitions[name].Offset > offset)
                    {
                        offset = s_partitions[name].Offset;
                        size = s_partitions[name].Size;
                        label = s_partitions[name].Label;
                    }
                }// END volume is user created
                else
                {
                    if (String.Compare(name, ReservedPartitionNames.MSR, true) != 0 &&
                    String.Compare(name, ReservedPartitionNames.ESP, true) != 0)
                    {
                        if (s_partitions[name].Offset < offsetHidden)
                        {
                            offsetHidden = s_partitions[name].Offset;
                        }
                    }
                }
            }//enumerate partitions
            LogWrapper.Logger.Info(String.Format("The first hidden partition's offset is {0} ({1}).", offsetHidden, FileUtils.GetFileSizeDisplayName(offsetHidden)));
            // When the first pass picked no OS entry, the result is the gap between the end of the
            // ESP and the first hidden partition, e.g. ESP at 1 MiB with size 100 MiB and hidden
            // start at 500 MiB gives 399 MiB; without an ESP it is the hidden offset itself.
            if (label == String.Empty)
            {
                if (s_partitions.ContainsKey(ReservedPartitionNames.ESP))
                {
                    return offsetHidden - (s_partitions[ReservedPartitionNames.ESP].Offset + s_partitions[ReservedPartitionNames.ESP].Size);
                }
                else
                {
                    return offsetHidden;
                }
            }
            
            //find the last user created partition
            for(var index =0; index < s_userCreatedPartitions.Count; index++)//user may installed some OS in the partition and move it away, so we need to find the last affected partition in this case
            {
                // Only partitions starting beyond the current offset move it, so the result
                // measures the space after whichever user partition starts last.
                if (s_userCreatedPartitions[index].Offset > offset)
                {
                    offset = s_userCreatedPartitions[index].Offset;
                    size = s_userCreatedPartitions[index].Size;
                    label = s_userCreatedPartitions[index].Label;
                }
            }
            LogWrapper.Logger.Info("The last user created partition is " + label + ".");
            LogWrapper.Logger.Info(String.Format("The last user affected partition's offset = {0} ({1})", offset, FileUtils.GetFileSizeDisplayName(offset)));
            LogWrapper.Logger.Info(String.Format("The last user affected partition's size = {0} ({1})", size, FileUtils.GetFileSizeDisplayName(size)));

            // The next partition is the reserved entry with the smallest offset above the chosen
            // one; user-created partitions are not considered here.
            foreach (String name in s_partitions.Keys)
            {
                var itemOffset = s_partitions[name].Offset;
                if (itemOffset > offset && itemOffset < offsetNextParition)
                {
                    offsetNextParition = itemOffset;
                }
            }
            
            Int64 resultSize = 0;

            // Example: last user partition at offset 300 GB with size 50 GB and the next reserved
            // partition at 400 GB gives 50 GB; with nothing after it on a 500 GB disk, 500 - 300 -
            // 50 = 150 GB.
            if (offsetNextParition == Int64.MaxValue)//if no other OSRI reserved partition after the last user created partition, 
            {
                LogWrapper.Logger.Info("No subsequent partition.");
                resultSize = (Int64)s_targetDiskSize - offset - size;//return the unallocated space behind the last user created parititon
            }
            else
            {
                LogWrapper.Logger.Info(String.Format("The subsequent partition's offset = {0} ({1})", offsetNextParition, FileUtils.GetFileSizeDisplayName(offsetNextParition)));
                resultSize = offsetNextParition - offset - size;
            }
            LogWrapper.Logger.Info(String.Format("User affected unallocated space size = {0} ({1})", resultSize, FileUtils.GetFileSizeDisplayName(resultSize)));
            return resultSize;
        }//GetUserAffectedUnallocatedFreeSpaceSizeInBytes()

        public Boolean ContainsPartition(String partitionName)
        {
            return s_partitions.ContainsKey(partitionName);
        }

        /// <summary>
        /// whether it is the OSRI torritix partition or not 
        /// 1) ESP partition is a torritix partition  if its location is the first partition and its partition ID (GPT) is EFI and its Label is EFI System Partition
        /// 2) DSP partition is a torritix partition if its location is the last or the second partitions and its partition format is FAT/FAT32 
        ///     and its partition ID (GPT) is DE94BBA4-06D1-4D40-A16A-BFD50179D6AC
        /// 3) WinRE partition is a torritix partition if its location is partition1 or partition2 and its Lable is WINRETOOLS and its partition ID (GPT) is DE94BBA4-06D1-4D40-A16A-BFD50179D6AC
        /// </summary>
        /// <param name="partitionName"></param>
        /// <returns></returns>
        public Boolean IsTorritixPartitionForCloudSos(String partitionName)
        {
            // Names missing from the dictionary, and present names other than ESP, DSP and
            // WINRETOOLS, give false; this lookup is case-sensitive even though the comparisons
            // below ignore case.
            Boolean res = ContainsPartition(partitionName);
            if (res)
            {
                if (String.Equals(partitionName, ReservedPartitionNames.ESP, StringComparison.InvariantCultureIgnoreCase))
                {
                    res = isESPLocationCorrect;                    
                }else if (String.Equals(partitionName, ReservedPartitionNames.DSP, StringComparison.InvariantCultureIgnoreCase))
                {
                    // The DSP also has to pass the size check, which measures folders on disk on
                    // every call.
                    res = isDSPLocationCorrect && isDspPartitionSizeInNormalRangeForCloudSos(s_partitions[partitionName].Size);
                }else if (String.Equals(partitionName, ReservedPartitionNames.WINRETOOLS, StringComparison.InvariantCultureIgnoreCase))
                {
                    res = isWinReLocationCorrect;
                }else{
                    res = false;
                }
            }
            return res;
        }


        /// <summary>
        /// dsp partition is normal if its size is in [(sizeof apps dir+sizeof sources dir+offset), (sizeof apps dir+sizeof sources dir+offset)*2]
        /// </summary>
        /// <param name="dspSize"></param>
        /// <returns></returns>
        private Boolean isDspPartitionSizeInNormalRangeForCloudSos(Int64 dspSize)
        {
            Boolean res = false;
            // Root of the drive holding the System folder; its apps folder is measured.
            string systemRamdisk = new DirectoryInfo(Environment.GetFolderPath(System.Environment.SpecialFolder.System)).Root?.Name;
            if (String.IsNullOrEmpty(systemRamdisk))
            {
                LogWrapper.Logger.Error("Failed to find the System Ramdisk drive");
                return res;
            }
            // Drive of the \device\SOSRamDisk device, whose sources folder is measured; if either
            // drive cannot be found, the DSP is judged out of range.
            string osRamdisk = PartitionUtils.GetDrivePath(@"\device\SOSRamDisk");
            if (String.IsNullOrEmpty(osRamdisk))
            {
                LogWrapper.Logger.Error("Failed to find the bios connect Ramdisk drive");
                return res;
            }
            string sos_source = Path.Combine(osRamdisk, "sources");
            string sos_app = Path.Combine(systemRamdisk, "apps");
            var sos_sourceSize = FileUtils.GetDirectorySize(new DirectoryInfo(sos_source), false);
            var sos_appSize = FileUtils.GetDirectorySize(new DirectoryInfo(sos_app), false);

            // Example: sources of 4 GiB and apps of 1 GiB give a minimum of 5.5 GiB with the 512
            // MiB buffer, so a DSP between 5.5 and 11 GiB passes and anything outside that range
            // fails.
            Int64 minSizeAfterCopyOneDirectory = sos_sourceSize + sos_appSize + DSP_SIZE_BUFFER;
            res = dspSize >= minSizeAfterCopyOneDirectory && dspSize <= minSizeAfterCopyOneDirectory * 2;
            LogWrapper.Logger.Info(String.Format("Sos wim folder size is {0}, Apps folder size is {1}, DSP partition size is {2} and it is in normal range result is {3}", sos_sourceSize, sos_appSize, dspSize, res));
            return res;
        }
    }//end: class OSRIPartitionCollection
}
