/*
 * Tests the USB key handling of OSRIPartitionWrapper. It covers finding the largest NTFS volume on
 * the boot key, measuring a key's unallocated space, filling that space with an NTFS Media
 * partition, and shrinking the boot partition to make room. LoadKey clears the static NTFS drive
 * name and loads a machine booted from key disk 1. Key prints disk 1, and AssertCreated accepts
 * either No_Error or a throw from the final icon stamp.
 */
using System;
using System.Linq;
using System.Reflection;
using SimulatedHost;
using Xunit;

namespace OSRIUtils.Tests
{
    public class UsbNtfsPartitionTests : TestMachine
    {
        /// <summary>
        /// An internal disk 0 with C, so disk 1 is the only key.
        /// </summary>
        private const string Internal = "<disk number='0' model='SSD' serial='A' size='256G' bus='NVMe' media='SSD'>" +
                                        "<partition size='200G' letter='C' fs='NTFS' label='OS'/></disk>";

        [Fact]
        public void GetNTFSVolumeLetterInUSBFindsTheLargestNtfsVolumeOnTheBootKey()
        {
            LoadKey("<partition size='8G' letter='E' fs='FAT32'/><partition size='20G' letter='F' fs='NTFS'/>" +
                    "<partition size='30G' letter='G' fs='NTFS'/><partition size='4G' letter='H' fs='FAT32'/>");
            // G's 30G beats F's 20G, and the FAT32 volumes do not count.
            Assert.Equal("G:\\", new OSRIPartitionWrapper().GetNTFSVolumeLetterInUSB("E:\\", out int disk));
            Assert.Equal(1, disk);

            // No NTFS volume on the key gives "" with the key's disk; an unknown drive, no disk.
            LoadKey("<partition size='8G' letter='E' fs='FAT32'/>");
            // E: without a trailing backslash is accepted as well.
            Assert.Equal("", new OSRIPartitionWrapper().GetNTFSVolumeLetterInUSB("E:", out disk));
            Assert.Equal(1, disk);
            // Q is on no disk, so the disk number is -1.
            Assert.True(string.IsNullOrEmpty(new OSRIPartitionWrapper().GetNTFSVolumeLetterInUSB("Q:\\", out disk)));
            Assert.Equal(-1, disk);
        }

        [Fact]
        public void CreateNTFSPartitonFillsTheUnallocatedSpaceWithAnNtfsMediaVolume()
        {
            LoadKey("<partition size='8G' letter='E' fs='FAT32'/>");
            var wrapper = new OSRIPartitionWrapper();
            // Returns the disk and its free bytes: 64G − 8G = 57344M, of which 57342M is reported.
            var disk = wrapper.getUnallocatedSize(1, out ulong unallocated);
            Assert.Equal(56UL * 1024 - 2, unallocated / Machine.MB);

            AssertCreated(() => wrapper.CreateNTFSPartiton(disk));
            // The new NTFS partition, on D and labelled Media, takes all 57342M.
            Assert.Equal("8192 E FAT32 | 57342 D NTFS Media", Key());

            // A full key; no disk.
            wrapper.getUnallocatedSize(1, out unallocated);
            Assert.Equal(0UL, unallocated);
            // A full key gives No_UnallocatedSize; disk 5 does not exist and gives Others.
            Assert.Equal(USB_FAIL_NTFS.No_UnallocatedSize, wrapper.CreateNTFSPartiton(wrapper.getUnallocatedSize(1, out _)));
            Assert.Equal(USB_FAIL_NTFS.Others, wrapper.CreateNTFSPartiton(wrapper.getUnallocatedSize(5, out _)));
        }

        [Fact]
        public void ShrinkAndCreatePartitionShrinksTheBootPartitionTo2GBUnlessItIsNotLarger()
        {
            // A 16G key filled by E: a 16382M partition leaves no unallocated space.
            LoadKey("<partition size='16382M' letter='E' fs='FAT32'><file path='sos.wim'>x</file></partition>", "16G");
            var wrapper = new OSRIPartitionWrapper();
            var disk = wrapper.getUnallocatedSize(1, out ulong unallocated);
            Assert.Equal(0UL, unallocated);

            AssertCreated(() => wrapper.ShrinkAndCreatePartition("E:\\", disk));
            // E is cut to 2048M and the new partition gets 16382 − 2048 = 14334M, while sos.wim
            // stays on E.
            Assert.Equal("2048 E FAT32 | 14334 D NTFS Media", Key());
            Assert.True(System.IO.File.Exists("E:\\/sos.wim"));

            LoadKey("<partition size='2046M' letter='E' fs='FAT32'/>", "2G");
            // 2046M is not larger than 2G, so the key is left as it is.
            Assert.Equal(USB_FAIL_NTFS.Size_Not_Supported, wrapper.ShrinkAndCreatePartition("E:", wrapper.getUnallocatedSize(1, out _)));
            Assert.Equal("2046 E FAT32", Key());
        }

        /// <summary>Loads the machine booted from the key (disk 1) in a fresh process: the NTFS volume found is kept in a static.</summary>
        private void LoadKey(string partitions, string size = "64G")
        {
            // Clears the cached NTFS drive name so a volume found by an earlier LoadKey is not
            // reused.
            typeof(OSRIPartitionWrapper).GetField("s_largestNTFSDriveName", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            LoadMachine("<boot from='USB' drive='E'/>" + Internal +
                        "<disk number='1' model='Key' serial='K' size='" + size + "' bus='USB' media='Unspecified' internal='false'>" + partitions + "</disk>");
        }

        /// <summary>The call returns No_Error, or, in xunit's AppDomain where Assembly.GetEntryAssembly() is null, throws
        /// from its last step (the icon stamp, OSRIUtilities.CopyIconStampToPaths).</summary>
        private static void AssertCreated(Func<USB_FAIL_NTFS> call)
        {
            // Starts at Others so that a throw cannot pass as No_Error.
            USB_FAIL_NTFS result = USB_FAIL_NTFS.Others;
            var error = Record.Exception(() => result = call());
            // The exception text, if any, becomes the assertion message.
            Assert.True(error == null ? result == USB_FAIL_NTFS.No_Error : error.StackTrace.Contains("CopyIconStampToPaths"), error?.ToString());
        }

        /// <summary>
        /// Lists each partition of disk 1 by offset as size in MB, letter, file system and label;
        /// Trim drops the space left by a missing label.
        /// </summary>
        private static string Key() => string.Join(" | ", Machine.Disk(1).Partitions.OrderBy(p => p.Offset).Select(p =>
            string.Join(" ", p.Size / Machine.MB, p.DriveLetter, p.FileSystem, p.Label).Trim()));
    }
}
