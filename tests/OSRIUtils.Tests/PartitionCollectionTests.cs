/*
 * Tests OSRIPartitionCollection on simulated disks. It checks which reserved partitions the
 * collection finds by label and type, how much unallocated space it counts as the user's, and
 * which partitions it takes as Torritix partitions for the cloud SOS. The collection keeps what it
 * first read until Clean. So each test clears it through Reset before building a new one, and
 * Dispose clears it again at the end.
 */
using System;
using Xunit;
using static OSRIUtils.Tests.DiskXml;

namespace OSRIUtils.Tests
{
    public class PartitionCollectionTests : TestMachine, IDisposable
    {
        /// <summary>
        /// ESP and MSR elements with no drive letter. The ESP starts after the disk's first MB, so
        /// together they end at 517M.
        /// </summary>
        private const string EspPart = "<partition size=\"500M\" type=\"" + Esp + "\" label=\"ESP\" fs=\"FAT32\" />";
        private const string MsrPart = "<partition size=\"16M\" type=\"" + Msr + "\" />";

        [Fact]
        public void CollectionFindsReservedPartitionsByLabelAndTypeAndReadsTheDiskAgainOnlyAfterClean()
        {
            LoadMachine(
                Disk(0, "256G", EspPart + MsrPart + Part(Basic, "100G", "OS", "C") + Part(Basic, "10G", "Data", "D") +
                    Part(Rec, "1G", "WINRETOOLS", "T") + Part(Rec, "20G", "image", "I") + Part(Basic, "5G", "DELLSUPPORT", "U")) +
                Disk(1, "100G", Part(Rec, "5G", "DELLSUPPORT", "V", "FAT32")));

            var partitions = Collect(0);
            foreach (var name in new[] { "ESP", "MSR", "OS", "WINRETOOLS", "Image" })
            {
                Assert.True(partitions.ContainsPartition(name), name);
            }
            // The DELLSUPPORT partition on disk 0 is of basic-data type, so its label alone does
            // not make it reserved.
            Assert.False(partitions.ContainsPartition("DELLSUPPORT"));
            Assert.Null(partitions["DELLSUPPORT"]);
            // The label on the disk is "image", yet the partition is found under "Image".
            Assert.Equal("I", partitions["Image"].DriveLetter);
            // ESP and MSR come first, so the OS is index 3.
            Assert.Equal(3, partitions["OS"].PartitionIndex);

            // Built without Clean, the collection still holds disk 0's partitions, so disk 1's DSP
            // is not seen.
            Assert.False(new OSRIPartitionCollection(1).ContainsPartition("DELLSUPPORT"));
            OSRIPartitionCollection.Clean();
            partitions = new OSRIPartitionCollection(1);
            Assert.Equal("V", partitions["DELLSUPPORT"].DriveLetter);
            Assert.False(partitions.ContainsPartition("ESP"));
        }

        [Fact]
        public void UserAffectedFreeSpaceRunsFromTheLastUserPartitionToTheNextReservedOneOrTheDiskEnd()
        {
            // ESP and MSR end at 517M; OS 50G and Data 20G follow; 30G free; then the recovery partitions
            string head = EspPart + MsrPart + Part(Basic, "50G", "OS", "C") + Part(Basic, "20G", "Data", "D");
            string tail = Part(Rec, "1G", "WINRETOOLS", "T", more: "offset=\"102917M\"") + Part(Rec, "10G", "Image", "I");

            LoadMachine(Disk(0, "256G", head + tail));
            // head ends at 517M + 70G = 72197M and WINRETOOLS starts at 102917M: 102917 - 72197 =
            // 30720M, which is 30G.
            Assert.Equal(30 * GB, Collect(0).GetUserAffectedUnallocatedFreeSpaceSizeInBytes());

            LoadMachine(Disk(0, "256G", head));
            // With no recovery partition the space runs to the disk end, and the disk's last MB is
            // not subtracted.
            Assert.Equal(256 * GB - 517 * MB - 70 * GB, Collect(0).GetUserAffectedUnallocatedFreeSpaceSizeInBytes());

            // without a reserved basic-data partition (no OS): from the ESP's end to the first recovery partition
            LoadMachine(Disk(0, "256G", EspPart + MsrPart + Part(Basic, "20G", "Data", "D") + Part(Rec, "1G", "WINRETOOLS", "T", more: "offset=\"26117M\"")));
            // The ESP ends at 1 + 500 = 501M and WINRETOOLS starts at 26117M, a 25616M gap, which
            // is 25G + 16M. So the MSR and the Data partition count toward it.
            Assert.Equal(25 * GB + 16 * MB, Collect(0).GetUserAffectedUnallocatedFreeSpaceSizeInBytes());

            // no basic-data and no recovery partition: from the ESP's end to the disk end
            LoadMachine(Disk(0, "256G", EspPart + MsrPart));
            // 256G minus the 501M up to the ESP's end; the MSR counts toward the free space.
            Assert.Equal(256 * GB - 501 * MB, Collect(0).GetUserAffectedUnallocatedFreeSpaceSizeInBytes());
        }

        [Fact]
        public void TorritixPartitionsAreTheFirstEspAndWinreToolsRightAfterOs()
        {
            LoadMachine(Disk(0, "256G", EspPart + MsrPart + Part(Basic, "100G", "OS", "C") + Part(Rec, "1G", "WINRETOOLS", "T") +
                Part(Rec, "20G", "Image", "I") + Part(Rec, "5G", "DELLSUPPORT", "U", "FAT32") + Part(Basic, "1G", "Tools", "V", "FAT32")));
            var partitions = Collect(0);
            // ESP is the first partition, and WINRETOOLS comes right after OS.
            Assert.True(partitions.IsTorritixPartitionForCloudSos("ESP"));
            Assert.True(partitions.IsTorritixPartitionForCloudSos("WINRETOOLS"));
            Assert.False(partitions.IsTorritixPartitionForCloudSos("MSR"));
            Assert.False(partitions.IsTorritixPartitionForCloudSos("Image"));
            Assert.False(partitions.IsTorritixPartitionForCloudSos("Nope"));

            // ESP second, a data partition between OS and WINRETOOLS, an NTFS partition behind the DSP
            LoadMachine(Disk(0, "256G", MsrPart + EspPart + Part(Basic, "100G", "OS", "C") + Part(Basic, "1G", "Data", "D") +
                Part(Rec, "1G", "WINRETOOLS", "T") + Part(Rec, "5G", "DELLSUPPORT", "U", "FAT32") + Part(Basic, "1G", "Tools", "V")));
            partitions = Collect(0);
            Assert.False(partitions.IsTorritixPartitionForCloudSos("ESP"));
            Assert.False(partitions.IsTorritixPartitionForCloudSos("WINRETOOLS"));
            Assert.False(partitions.IsTorritixPartitionForCloudSos("DELLSUPPORT"));

            // a DSP third from the end is not in place, FAT partitions behind it or not
            LoadMachine(Disk(0, "256G", EspPart + Part(Basic, "100G", "OS", "C") + Part(Rec, "5G", "DELLSUPPORT", "U", "FAT32") +
                Part(Basic, "1G", "A", "V", "FAT32") + Part(Basic, "1G", "B", "W", "FAT32")));
            Assert.False(Collect(0).IsTorritixPartitionForCloudSos("DELLSUPPORT"));
        }

        /// <summary>A collection of the disk as it is now (the collection keeps what it read until Clean).</summary>
        private static OSRIPartitionCollection Collect(uint disk)
        {
            // Clears the cached collection so the new one reads the disk as it is now.
            Reset();
            return new OSRIPartitionCollection(disk);
        }

        internal static void Reset()
        {
            try
            {
                OSRIPartitionCollection.Clean();
            }
            catch (NullReferenceException)
            {
                // never read, or already cleaned
            }
        }

        void IDisposable.Dispose()
        {
            // Clears the collection before the rest of the cleanup. An explicit interface
            // implementation cannot be called by its simple name, so the Dispose() below binds to
            // a class member and does not recurse.
            Reset();
            Dispose();
        }
    }
}
