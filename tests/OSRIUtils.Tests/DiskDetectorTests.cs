/*
 * Checks OSRIDiskDetector against machines described in XML: which disks it offers and recommends,
 * how it recognises Windows and the ESP, how it enumerates volumes and partition offsets, how it
 * finds the support partition and how it names a disk. DiskXml builds the disk and partition
 * elements. Each test loads a machine through LoadMachine and then queries the static detector,
 * whose chosen disk carries over from ChooseDisk to later calls. Recommended and Detect wrap the
 * load-then-query pattern.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace OSRIUtils.Tests
{
    /// <summary>Machine description pieces shared by the disk tests.</summary>
    internal static class DiskXml
    {
        public const long GB = 1L << 30, MB = 1L << 20;

        /// <summary>
        /// Defaults to an HDD on SATA; model and serial follow from n, so Disk(2, "300G") gives
        /// model Model2 and serial SN2.
        /// </summary>
        public static string Disk(int n, string size, string parts = "", string media = "HDD", string bus = "SATA") =>
            $"<disk number=\"{n}\" model=\"Model{n}\" serial=\"SN{n}\" size=\"{size}\" bus=\"{bus}\" media=\"{media}\">{parts}</disk>";

        /// <summary>
        /// The letter attribute is written only when letter is nonempty; more adds raw attributes
        /// and files becomes the partition's content.
        /// </summary>
        public static string Part(string type, string size, string label, string letter = "", string fs = "NTFS", string files = "", string more = "") =>
            $"<partition size=\"{size}\" type=\"{type}\" label=\"{label}\" fs=\"{fs}\" {(letter == "" ? "" : $"letter=\"{letter}\"")} {more}>{files}</partition>";

        public static string Entry(string path) => $"<file path=\"{path}\">x</file>";
    }

    public class DiskDetectorTests : TestMachine
    {

        [Fact]
        public void GetValidDisksRecommendsTheWindowsDiskAndSkipsSmallAndUsbDisks()
        {
            LoadMachine(
                "<boot from=\"USB\" drive=\"E\" />" +
                "<disk number=\"0\" model=\"HDD\" serial=\"A\" size=\"1T\" bus=\"SATA\" media=\"HDD\">" +
                "  <partition size=\"500G\" type=\"" + Basic + "\" letter=\"D\" fs=\"NTFS\" label=\"Data\" /></disk>" +
                "<disk number=\"1\" model=\"SSD\" serial=\"B\" size=\"256G\" bus=\"NVMe\" media=\"SSD\">" +
                "  <partition size=\"100M\" type=\"" + Esp + "\" fs=\"FAT32\" label=\"ESP\" />" +
                "  <partition size=\"200G\" type=\"" + Basic + "\" letter=\"C\" fs=\"NTFS\" label=\"OS\">" +
                "    <file path=\"Windows\\System32\\ntoskrnl.exe\">k</file></partition></disk>" +
                "<disk number=\"2\" model=\"Small\" serial=\"C\" size=\"32G\" bus=\"SATA\" media=\"SSD\" />" +
                "<disk number=\"3\" model=\"Key\" serial=\"D\" size=\"64G\" bus=\"USB\" media=\"Unspecified\" internal=\"false\">" +
                "  <partition size=\"60G\" type=\"" + Basic + "\" letter=\"E\" fs=\"FAT32\" label=\"OSRI\" /></disk>");

            // Disk 2 (32 GB) and the USB key disk 3 are left out. Disk 1 holds Windows
            // (ntoskrnl.exe) and is recommended, although disk 0 is larger.
            var disks = OSRIDiskDetector.GetValidDisks(out int choice);

            // Sorted because the test does not rely on the order of the result.
            Assert.Equal(new uint[] { 0, 1 }, disks.Select(d => d.Number).OrderBy(n => n).ToArray());
            Assert.Equal(1u, disks[choice].Number);
            Assert.True(disks[choice].IsRecommended);
            Assert.Equal(OSRIDiskDataType.Windows10, disks[choice].DataType);
            Assert.Single(disks, d => d.IsRecommended);
        }

        [Fact]
        public void GetValidDisksScoresWindowsWithEspOverWindowsOverBlankOverOtherWhateverTheSize()
        {
            // Highest score on the smallest disk: dropping the winner each round shows the next rank.
            string[] disks =
            {
                DiskXml.Disk(0, "100G", DiskXml.Part(Esp, "100M", "ESP", fs: "FAT32") +
                    DiskXml.Part(Basic, "90G", "OS", "C", files: DiskXml.Entry(@"Windows\System32\ntoskrnl.exe"))),
                DiskXml.Disk(1, "200G", DiskXml.Part(Basic, "90G", "OS", "D", files: DiskXml.Entry(@"Windows\System32\winload.efi"))),
                DiskXml.Disk(2, "300G"),
                DiskXml.Disk(3, "400G", DiskXml.Part(Basic, "90G", "Data", "F", files: DiskXml.Entry("data.txt"))),
            };

            // k = 0: disk 0 (Windows with ESP) wins; k = 1: disk 1 (Windows without ESP); k = 2:
            // the blank disk 2 beats disk 3 with other data and is typed Other.
            for (int k = 0; k < 3; k++)
            {
                var winner = Recommended(string.Concat(disks.Skip(k)));
                Assert.Equal((uint)k, winner.Number);
                Assert.Equal(k < 2 ? OSRIDiskDataType.Windows10 : OSRIDiskDataType.Other, winner.DataType);
            }
        }

        [Fact]
        public void GetValidDisksBreaksTiesForFlashThenForTheLargerDisk()
        {
            // flash stays ahead of a larger hard drive, and the larger of two flash disks wins
            Assert.Equal(2u, Recommended(DiskXml.Disk(0, "100G", media: "SSD") + DiskXml.Disk(1, "500G") + DiskXml.Disk(2, "200G", media: "SSD")).Number);
            // flash takes over from hard drives met before it
            Assert.Equal(0u, Recommended(DiskXml.Disk(0, "100G", media: "SSD") + DiskXml.Disk(1, "500G") + DiskXml.Disk(2, "300G")).Number);
            // between hard drives the larger wins
            Assert.Equal(0u, Recommended(DiskXml.Disk(0, "200G") + DiskXml.Disk(1, "100G")).Number);
        }

        [Fact]
        public void DetectDiskDataFindsWindowsByTheCriticalFileListAndTheEspByType()
        {
            string win10Disk = DiskXml.Disk(0, "100G", DiskXml.Part(Esp, "100M", "ESP", fs: "FAT32") +
                DiskXml.Part(Basic, "90G", "OS", "C", files: DiskXml.Entry(@"Windows\System32\winload.exe")));
            // A settings file whose only OS is Win7, with winload.exe as its critical file.
            File.WriteAllText("win7.xml", "<OSCriticalFileSettings><OS Name=\"Win7\"><File RelativePath=\"Windows\\System32\\winload.exe\" /></OS></OSCriticalFileSettings>");

            // Disk 0 has winload.exe and an ESP, so both are found; the data-only disk 1 has
            // neither.
            Assert.Equal((true, true), Detect(win10Disk + DiskXml.Disk(1, "100G", DiskXml.Part(Basic, "90G", "Data", "D")), 0));
            Assert.Equal((false, false), Detect(win10Disk + DiskXml.Disk(1, "100G", DiskXml.Part(Basic, "90G", "Data", "D")), 1));
            // a settings file without Win10 finds no Windows 10, but still the ESP
            Assert.Equal((false, true), Detect(win10Disk + "<setting name=\"OSCriticalFileSettings\" value=\"win7.xml\" />", 0));
        }

        [Fact]
        public void EnumerationsGiveEachDisksLetteredRootsAndItsSortedPartitionOffsetsBySerial()
        {
            // Disk 0's partitions are given out of offset order (partition 1 at 10 GB, partition 2
            // at 1 MB), disk 1's have no offsets, and disk 2 has none.
            LoadMachine(
                "<disk number=\"0\" serial=\"ZZ\" size=\"100G\">" +
                "  <partition number=\"1\" offset=\"10G\" size=\"10G\" letter=\"C\" fs=\"NTFS\" />" +
                "  <partition number=\"2\" offset=\"1M\" size=\"100M\" type=\"" + Esp + "\" fs=\"FAT32\" /></disk>" +
                "<disk number=\"1\" serial=\"AA\" size=\"100G\">" +
                "  <partition size=\"10G\" letter=\"D\" fs=\"NTFS\" /><partition size=\"10G\" letter=\"E\" fs=\"RAW\" /></disk>" +
                "<disk number=\"2\" serial=\"MM\" size=\"100G\" />");

            // Disk 2 has no volumes and is left out; the lettered RAW volume E is still listed,
            // while disk 0's unlettered ESP is not.
            var volumes = OSRIDiskDetector.EnumerateVolumeNames();
            Assert.Equal(new uint[] { 0, 1 }, volumes.Keys.OrderBy(k => k).ToArray());
            Assert.Equal(new[] { "C:\\" }, volumes[0]);
            Assert.Equal(new[] { "D:\\", "E:\\" }, volumes[1]);

            var schema = OSRIDiskDetector.EnumerateDiskSchema();
            // Keys come sorted by serial, AA before ZZ. Disk 1's offsets, 1 MiB and 1 MiB + 10
            // GiB, place its unplaced partitions back to back from 1 MiB.
            Assert.Equal(new[] { "AA", "ZZ" }, schema.Keys.ToArray());
            Assert.Equal(new ulong[] { 1 << 20, 10UL << 30 }, schema["ZZ"]);
            Assert.Equal(new ulong[] { 1 << 20, (1 << 20) + (10UL << 30) }, schema["AA"]);
        }

        [Fact]
        public void GetDSPPartitionTakesTheChosenDisksDellSupportPartitionOfRecoveryType()
        {
            // Disk 1 has two partitions with the support label; only V is of recovery type, and W
            // is Basic and must not be taken.
            LoadMachine(
                DiskXml.Disk(0, "100G", DiskXml.Part(TestMachine.Rec, "5G", "DELLSUPPORT", "U", "FAT32")) +
                DiskXml.Disk(1, "100G", DiskXml.Part(TestMachine.Rec, "5G", "DELLSUPPORT", "V", "FAT32") +
                    DiskXml.Part(Basic, "5G", "DELLSUPPORT", "W", "FAT32")));

            // The chosen disk decides which disk's support partition is returned.
            OSRIDiskDetector.ChooseDisk(1);
            OSRIDiskDetector.GetDSPPartition();
            Assert.Equal("V", OSRIDiskDetector.DSPDriveLetter);

            OSRIDiskDetector.ChooseDisk(0);
            OSRIDiskDetector.GetDSPPartition();
            Assert.Equal("U", OSRIDiskDetector.DSPDriveLetter);
        }

        [Fact]
        public void GetDiskInfoFindsTheDiskByNumberAndNamesItByModelAndSize()
        {
            LoadMachine(DiskXml.Disk(0, "1T") + DiskXml.Disk(3, "256G", media: "SSD"));

            // The size is shown in the largest whole unit: 256G as 256 GB and 1T as 1 TB; disk
            // number 1 does not exist and gives null.
            Assert.Equal("Model3, 256 GB", OSRIDiskDetector.GetDiskInfo(3).ToString());
            Assert.Equal("Model0, 1 TB", OSRIDiskDetector.GetDiskInfo(0).ToString());
            Assert.Null(OSRIDiskDetector.GetDiskInfo(1));
        }

        /// <summary>
        /// Loads body, requires exactly one recommended disk, and returns the disk at the reported
        /// choice index.
        /// </summary>
        private OSRIDiskItem Recommended(string body)
        {
            LoadMachine(body);
            var disks = OSRIDiskDetector.GetValidDisks(out int choice);
            Assert.Single(disks, d => d.IsRecommended);
            return disks[choice];
        }

        private (bool, bool) Detect(string body, uint disk)
        {
            LoadMachine(body);
            var names = OSRIDiskDetector.EnumerateVolumeNames();
            // A disk without lettered volumes is missing from the enumeration, so it gets an empty
            // list.
            OSRIDiskDetector.DetectDiskData(OSRIDiskDetector.GetDiskInfo(disk), names.ContainsKey(disk) ? names[disk] : new System.Collections.Generic.List<string>(), out bool win10, out bool esp);
            return (win10, esp);
        }
    }
}
