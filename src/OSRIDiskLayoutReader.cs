/*
 * Collects the partition layout of one disk into a shared OSRIDiskLayout for telemetry.
 * RecordDiskLayout classifies each partition by GPT type, and by label for the DSP, image, tools,
 * OS and MSR partitions. It fills offsets and sizes and sums the bytes it recognised.
 * GetDiskLayoutInformation then returns that record. The record lives in static state, so
 * RecordDiskLayout must run first, and each call replaces the previous result.
 */
namespace OSRIUtils
{
    using System;

    using diskmgmt;
    using utilities;
using TorritixExcaliburShareWinRE;
    using Microsoft.WMI.Storage;

    /// <summary>
    /// OSRIDiskLayoutReader class which is respinsible for giving the partiton info on the specified disk number
    /// </summary>
    public class OSRIDiskLayoutReader
    {
        private const string ESP_PARTITION_GUID = "C12A7328-F81F-11D2-BA4B-00A0C93EC93B";

        private const string WINRE_PARTITION_GUID = "DE94BBA4-06D1-4D40-A16A-BFD50179D6AC";

        private const string BASIC_DATA_PARTITION_GUID = "EBD0A0A2-B9E5-4433-87C0-68B6B72699C7";

        private const string MSR_PARTITION_GUID = "E3C9E316-0B5C-4DB8-817D-F92DF00215AE";

        /// <summary>
        /// Null until RecordDiskLayout runs; each call replaces it with a new record.
        /// </summary>
        private static OSRIDiskLayout s_diskLayout;

        public static void RecordDiskLayout(uint diskNumber)
        {
            LogWrapper.Logger.Info(string.Format("Start collecting disk layout info on disk {0} for telemetry.", diskNumber));

            ulong diskTotalSize = DiskUtils.GetDiskTotalSizeInBytes(diskNumber);
            ulong diskfreeSpace = DiskUtils.GetDiskFreeSizeInBytes(diskNumber);

            s_diskLayout = new OSRIDiskLayout();

            // Bytes in recognised partitions, subtracted later to size the unknown ones.
            long sizeCounted = 0;

            int unknowPartitions = 0;

            var allPartitions = PartitionUtils.GetPartitionsOnDisk((int)diskNumber);

            // Each partition is tested against the rules in order; the first match wins and
            // continue skips the rest, so no partition is counted twice.
            for (int ii = 0; ii < allPartitions.Count; ii++)
            {
                // A second ESP would overwrite the stored offset and size, while both sizes still
                // add to sizeCounted.
                if (Utils.CompareGuids(allPartitions[ii].GPTGUID, ESP_PARTITION_GUID))
                {
                    s_diskLayout.ESPOrSysOffset = allPartitions[ii].Offset;
                    s_diskLayout.ESPOrSysSize = allPartitions[ii].Size;
                    sizeCounted += allPartitions[ii].Size;
                    continue;
                }

                // The DSP, image and tools partitions share one GPT type and are told apart only
                // by label.
                if (allPartitions[ii].Label.Equals(diskmgmt.ReservedPartitionNames.DSP, StringComparison.OrdinalIgnoreCase) 
                    && Utils.CompareGuids(allPartitions[ii].GPTGUID, WINRE_PARTITION_GUID))
                {
                    s_diskLayout.DSPOffset = allPartitions[ii].Offset;
                    s_diskLayout.DSPSize = allPartitions[ii].Size;
                    s_diskLayout.DSPFreeSpace = allPartitions[ii].Freespace;
                    sizeCounted += allPartitions[ii].Size;
                    continue;
                }

                if (allPartitions[ii].Label.Equals(diskmgmt.ReservedPartitionNames.IMAGE, StringComparison.OrdinalIgnoreCase)
                    && Utils.CompareGuids(allPartitions[ii].GPTGUID, WINRE_PARTITION_GUID))
                {
                    s_diskLayout.ImageOffset = allPartitions[ii].Offset;
                    s_diskLayout.ImageSize = allPartitions[ii].Size;
                    s_diskLayout.ImageFreeSpace = allPartitions[ii].Freespace;
                    sizeCounted += allPartitions[ii].Size;
                    continue;
                }

                if (allPartitions[ii].Label.Equals(diskmgmt.ReservedPartitionNames.WINRETOOLS, StringComparison.OrdinalIgnoreCase)
                    && Utils.CompareGuids(allPartitions[ii].GPTGUID, WINRE_PARTITION_GUID))
                {
                    s_diskLayout.WINREOffset = allPartitions[ii].Offset;
                    s_diskLayout.WINRESize = allPartitions[ii].Size;
                    sizeCounted += allPartitions[ii].Size;
                    continue;
                }

                if (allPartitions[ii].Label.Equals(diskmgmt.ReservedPartitionNames.OS, StringComparison.OrdinalIgnoreCase)
                    && Utils.CompareGuids(allPartitions[ii].GPTGUID, BASIC_DATA_PARTITION_GUID))
                {
                    s_diskLayout.OSOffset = allPartitions[ii].Offset;
                    s_diskLayout.OSSize = allPartitions[ii].Size;
                    sizeCounted += allPartitions[ii].Size;
                    continue;
                }

                // MSR adds to the recognised bytes but has no field in the layout.
                if (allPartitions[ii].Label.Equals(diskmgmt.ReservedPartitionNames.MSR, StringComparison.OrdinalIgnoreCase)
                    && Utils.CompareGuids(allPartitions[ii].GPTGUID, MSR_PARTITION_GUID))
                {
                    sizeCounted += allPartitions[ii].Size;
                    continue;
                }

                // Anything unmatched is counted here, including a basic data partition not
                // labelled as OS.
                unknowPartitions++;
            }

            s_diskLayout.UnallocatedSpace = (long)diskfreeSpace;
            s_diskLayout.UnknownPartitions = unknowPartitions;
            // Example: a 500 GB disk with 100 GB free and 350 GB recognised gives 50 GB for
            // unknown partitions.
            s_diskLayout.UnknownPartitionsSize = (long)diskTotalSize - (long)diskfreeSpace - sizeCounted;
        }

        public static OSRIDiskLayout GetDiskLayoutInformation()
        {
            LogWrapper.Logger.Info(string.Format("Return disk layout info for telemetry."));
            // Returns null if RecordDiskLayout has not run yet.
            return s_diskLayout;
        }
    }
}
