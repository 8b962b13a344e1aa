/*
 * Checks that recording a disk's layout fills the layout information with the offsets, sizes and
 * free space of its reserved partitions, and counts the rest as unknown or unallocated. Recording
 * another disk replaces those values.
 */
using Xunit;
using static OSRIUtils.Tests.DiskXml;

namespace OSRIUtils.Tests
{
    public class DiskLayoutReaderTests : TestMachine
    {
        [Fact]
        public void RecordDiskLayoutReportsTheRecoveryPartitionsAndCountsTheOthersAsUnknown()
        {
            LoadMachine(
                Disk(0, "100G", Part(Basic, "10G", "Data", "D")) +
                Disk(1, "256G",
                    Part(Esp, "500M", "SYSTEM", fs: "FAT32") + Part(Msr, "16M", "MSR", fs: "RAW") +
                    Part(Basic, "100G", "OS", "C") + Part(Basic, "10G", "Data", "D") +
                    Part(Rec, "1G", "WINRETOOLS", "T") + Part(Rec, "20G", "Image", "I", files: Entry("a.wim")) +
                    Part(Basic, "2G", "Image", "J") + Part(Rec, "5G", "DELLSUPPORT", "U", "FAT32")));

            // Recording must come first: the information read next describes the disk that was
            // last recorded.
            OSRIDiskLayoutReader.RecordDiskLayout(1);
            var layout = OSRIDiskLayoutReader.GetDiskLayoutInformation();

            // The OS starts after the disk's first MB, the 500M ESP and the 16M MSR: 1 + 500 + 16
            // = 517 MB.
            long os = 517 * MB;
            Assert.Equal((MB, 500 * MB), (layout.ESPOrSysOffset.Value, layout.ESPOrSysSize.Value));
            Assert.Equal((os, 100 * GB), (layout.OSOffset.Value, layout.OSSize.Value));
            Assert.Equal((os + 110 * GB, GB), (layout.WINREOffset.Value, layout.WINRESize.Value));
            // The Image partition follows OS (100G), Data (10G) and WINRETOOLS (1G). With the
            // a.wim entry on it, its free space is one byte below its size.
            Assert.Equal((os + 111 * GB, 20 * GB, 20 * GB - 1), (layout.ImageOffset.Value, layout.ImageSize.Value, layout.ImageFreeSpace.Value));
            // The 20G Image and the 2G basic-data Image come before the DSP, which is empty, so
            // its free space equals its size.
            Assert.Equal((os + 133 * GB, 5 * GB, 5 * GB), (layout.DSPOffset.Value, layout.DSPSize.Value, layout.DSPFreeSpace.Value));
            // the Data partition and the Image of basic-data type are unknown; the MSR is counted, the disk's
            // first and last MB are not subtracted from the unknown size
            Assert.Equal(2, layout.UnknownPartitions);
            Assert.Equal(12 * GB + 2 * MB, layout.UnknownPartitionsSize);
            // 138G is the sum of all partitions from the OS onward, so the used span starting at 1
            // MB ends at os + 138G. The disk's first and last MB are left out of the unallocated
            // space.
            Assert.Equal(256 * GB - 2 * MB - (os + 138 * GB - MB), layout.UnallocatedSpace);

            OSRIDiskLayoutReader.RecordDiskLayout(0);
            layout = OSRIDiskLayoutReader.GetDiskLayoutInformation();
            // Disk 0 has no reserved partitions, so their values are null rather than zero.
            Assert.Null(layout.ESPOrSysOffset);
            Assert.Null(layout.OSSize);
            Assert.Null(layout.DSPSize);
            Assert.Equal((1, 10 * GB + 2 * MB), (layout.UnknownPartitions, layout.UnknownPartitionsSize));
        }
    }
}
