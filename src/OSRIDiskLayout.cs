/*
 * Holds the offsets, sizes and free space, in bytes, of the known partitions on one disk, plus a
 * count and total size for all other partitions; OSRIDiskLayoutReader fills it for telemetry.
 */
namespace OSRIUtils
{
    using diskmgmt;
    using TorritixExcaliburShareWinRE;

    using Microsoft.WMI.Storage;
    using utilities;

    public class OSRIDiskLayout
    {
        /// <summary>
        /// ESP partition
        /// </summary>
        public long? ESPOrSysOffset { get; set; }

        public long? ESPOrSysSize { get; set; }

        /// <summary>
        /// OS partition
        /// </summary>
        public long? OSOffset { get; set; }

        public long? OSSize { get; set; }

        /// <summary>
        /// WINRETOOLS partition
        /// </summary>
        public long? WINREOffset { get; set; }

        public long? WINRESize { get; set; }

        public long? ImageOffset { get; set; }

        public long? ImageSize { get; set; }
        public long? ImageFreeSpace { get; set; }

        public long? DSPOffset { get; set; }

        public long? DSPSize { get; set; }
        public long? DSPFreeSpace { get; set; }

        /// <summary>
        /// other partitions
        /// </summary>
        public int UnknownPartitions { get; set; }

        /// <summary>
        /// Bytes not covered by free space or by the recognised partitions.
        /// </summary>
        public long UnknownPartitionsSize { get; set; }

        /// <summary>
        /// Copied from the disk's free size, not computed from gaps between partitions.
        /// </summary>
        public long UnallocatedSpace { get; set; }
    }
}
