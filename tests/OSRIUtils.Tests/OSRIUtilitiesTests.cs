/*
 * Tests three OSRIUtilities operations on simulated disks. They find a bootable USB or SD volume
 * by its boot files, prune the chosen disk's Image partition to a kept list, and empty the apps
 * and drivers folders on the boot key's largest NTFS volume. Put creates the files these checks
 * look for.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;
using static OSRIUtils.Tests.DiskXml;

namespace OSRIUtils.Tests
{
    public class OSRIUtilitiesTests : TestMachine
    {
        [Fact]
        public void GetBootableDriveNameFindsAUsbOrSdVolumeWithEfiBootOrWithLegacyBootFiles()
        {
            LoadMachine(Disk(0, "256G", Part(Basic, "100G", "OS", "C")) +
                Disk(1, "64G", Part(Basic, "60G", "Key", "E", "FAT32"), bus: "USB") +
                Disk(2, "32G", Part(Basic, "30G", "Card", "F", "FAT32"), bus: "SD"));
            // the files where the library looks for them ("E:" + "\" + name, Path.Combine("E:", name))
            Put(@"C:\EFI\Boot\bootx64.efi", "E:/sources\\boot.wim", "E:/boot\\boot.sdi");

            // The EFI file is only on internal drive C, and E has only legacy files, so without
            // the flag nothing is found and the name is "".
            Assert.False(OSRIUtilities.GetBootableDriveName(out string name));
            Assert.Equal("", name);
            // With the flag, the legacy boot.wim and boot.sdi on the USB key make E bootable.
            Assert.True(OSRIUtilities.GetBootableDriveName(out name, true));
            Assert.Equal("E:" + Path.DirectorySeparatorChar, name);

            Put(@"F:\EFI\Boot\bootx64.efi");
            Assert.True(OSRIUtilities.GetBootableDriveName(out name));
            // The expected names differ: E's ends in Path.DirectorySeparatorChar, F's in a literal
            // backslash.
            Assert.Equal("F:\\", name);

            File.Delete("E:/boot\\boot.sdi");
            File.Delete(@"F:\EFI\Boot\bootx64.efi");
            // boot.wim is still on E, so one legacy file alone is not enough.
            Assert.False(OSRIUtilities.GetBootableDriveName(out name, true));
        }

        [Fact]
        public void CleanupImagePartitionKeepsTheListedFilesOnTheChosenDiskAndFormatsAnEmptyImage()
        {
            string image = Part(Rec, "20G", "Image", "I", files: Entry("a.wim") + Entry("old.wim") + Entry("sub/b.txt") + Entry("keep/c.txt"));
            LoadMachine(Disk(0, "100G", Part(Rec, "20G", "Image", "J", files: Entry("j.wim"))) + Disk(1, "256G", Part(Basic, "100G", "OS", "C") + image));
            OSRIDiskDetector.ChooseDisk(1);
            // Clears the cached partition collection so the new machine's disks are read.
            PartitionCollectionTests.Reset();

            // A null list deletes nothing.
            OSRIUtilities.CleanupImagePartition(null);
            Assert.Equal(4, Directory.GetFiles("I:\\", "*", SearchOption.AllDirectories).Length);

            OSRIUtilities.CleanupImagePartition(new List<string> { Path.GetFullPath(Path.Combine("I:\\", "a.wim")), Path.GetFullPath(Path.Combine("I:\\", "keep", "c.txt")) });
            // Only the listed files stay, plus the keep folder that holds c.txt; old.wim and the
            // sub folder go.
            Assert.Equal(new[] { "a.wim", "keep" }, Directory.GetFileSystemEntries("I:\\").Select(Path.GetFileName).OrderBy(n => n));
            Assert.True(File.Exists(Path.Combine("I:\\", "keep", "c.txt")));
            // The Image partition on disk 0, which is not chosen, is left alone.
            Assert.True(File.Exists(Path.Combine("J:\\", "j.wim")));

            LoadMachine(Disk(0, "100G", Part(Rec, "20G", "Image", "K", "FAT32")));
            OSRIDiskDetector.ChooseDisk(0);
            PartitionCollectionTests.Reset();
            OSRIUtilities.CleanupImagePartition(new List<string>());
            // An empty list on the FAT32 Image partition leaves it formatted as NTFS.
            Assert.Equal(diskmgmt.FileSystem.NTFS, diskmgmt.PartitionUtils.GetPartitionsOnDisk(0)[0].FileSystem);
            PartitionCollectionTests.Reset();
        }

        [Fact]
        public void CleanAppsAndDriversFromUsbEmptiesOnlyTheBootKeysLargestNtfsVolume()
        {
            string osri = Entry("osri\\apps/a.exe") + Entry("osri\\drivers/d.inf") + Entry("osri\\keep.txt");
            LoadMachine("<boot from=\"USB\" drive=\"E\" />" +
                Disk(0, "256G", Part(Basic, "100G", "OS", "C", files: osri)) +
                Disk(1, "64G", Part(Basic, "2G", "Boot", "E", "FAT32") + Part(Basic, "40G", "Media", "F", files: osri) +
                    Part(Basic, "10G", "Small", "G", files: osri), bus: "USB"));
            // The largest NTFS drive name is cached in a static field. Clearing it makes the call
            // search this machine again.
            typeof(OSRIPartitionWrapper).GetField("s_largestNTFSDriveName", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

            OSRIUtilities.CleanAppsAndDriversFromUSB();

            // Only the 40G Media volume F is cleaned: its apps and drivers folders go and keep.txt
            // stays.
            Assert.Equal(new[] { "osri\\keep.txt" }, Directory.GetFileSystemEntries("F:\\").Select(Path.GetFileName));
            // The smaller NTFS volume G and internal drive C keep all three entries.
            Assert.Equal(3, Directory.GetFileSystemEntries("G:\\").Length);
            Assert.Equal(3, Directory.GetFileSystemEntries("C:\\").Length);
        }

        private static void Put(params string[] paths)
        {
            foreach (var path in paths)
            {
                // Path.GetFullPath resolves the mixed separators before the parent folder is
                // created.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                File.WriteAllText(path, "x");
            }
        }
    }
}
