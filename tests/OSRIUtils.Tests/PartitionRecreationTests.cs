/*
 * Tests partition recreation by OSRIPartitionWrapper on a simulated machine. Each test calls Load
 * with a boot mode, a disk 0 layout and a signed partition schema. It then either reads a
 * partition's drive through the wrapper's indexer or calls CreatePartitions, and compares disk 0
 * with the one-line Layout string. Load ends with NewProcess, which resets the library's static
 * recreation state and the log, so each Load acts as a new recovery process; tests that call Load
 * more than once rely on this. Wrapper attaches a handler to OnRecreating, so the progress events
 * of every wrapper in a test collect in m_events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using SimulatedHost;
using TorritixExcaliburShareWinRE;
using Xunit;

namespace OSRIUtils.Tests
{
    /// <summary>
    /// Each test gets its own working folder from TestMachine, and xunit creates a new instance for
    /// each test, so m_events starts empty every time.
    /// </summary>
    public class PartitionRecreationTests : TestMachine
    {

        /// <summary>
        /// Disk XML for a 100M FAT32 ESP on S followed by a 16M MSR; because it joins only
        /// constants, it can be a const.
        /// </summary>
        private const string EspMsr = "<partition size='100M' type='" + Esp + "' letter='S' fs='FAT32' label='ESP'/><partition size='16M' type='" + Msr + "'/>";
        /// <summary>
        /// A 1G recovery partition with the DSP label on D; the recreation tests check that it
        /// keeps the letter D.
        /// </summary>
        private const string Dsp = "<partition size='1G' type='" + Rec + "' letter='D' fs='NTFS' label='DELLSUPPORT'/>";
        /// <summary>
        /// It must be static readonly rather than const because Os() is a method call; it gives
        /// 100M + 16M + 200G + 1G on the default 256G disk.
        /// </summary>
        private static readonly string OldWindowsDisk = EspMsr + Os("200G") + Dsp;

        /// <summary>
        /// Every wrapper made by Wrapper in a test adds its progress events to this one list.
        /// </summary>
        private readonly List<OSRIPartitioningEventArgs> m_events = new List<OSRIPartitioningEventArgs>();

        [Fact]
        public void BootedFromUsbItClearsTheDiskAndCreatesEverySchemaPartitionKeepingTheDspLetter()
        {
            // A read-only key reads the schema from the cloud SOS download folder (see LoadWithSchema).
            Load("<boot from='USB' drive='E' readOnly='true'/>", OldWindowsDisk, StandardSchema, UsbKey("<partition size='8G' letter='E' fs='FAT32'/>"));
            var wrapper = Wrapper();

            // Reading the indexer runs the recreation. The key holds E, so the ESP takes C, the
            // DSP keeps D, and OS and Image get the next free letters, F and G.
            Assert.Equal("F:\\", wrapper[PartitionType.MAINOS]);
            Assert.Equal("C:\\", wrapper[PartitionType.SOS]);
            Assert.Equal("D:\\", wrapper[PartitionType.DELLSUPPORT]);
            Assert.Equal("G:\\", wrapper[PartitionType.IMAGE]);
            // No WINRETOOLS partition is created in this layout, so asking for WINRE throws.
            Assert.Throws<OSRIApplySchemaException>(() => wrapper[PartitionType.WINRE]);
            // The disk is cleared: the ESP grows from 100M to the 500M calculated default, and OS
            // takes the rest. 262144M less 500 + 16 + 12288 + 1090 is 248250M, shown here as
            // 248248M.
            Assert.Equal("E 500 C ESP FAT32 | M 16 - RAW | B 248248 F OS NTFS | R 12288 G Image NTFS | R 1090 D DELLSUPPORT NTFS", Layout());
            // Distinct keeps the order in which each status first appears, so this checks the
            // order of the phases, not only that they occur.
            Assert.Equal(new[] { OSRIPartitioningStatus.Praparing, OSRIPartitioningStatus.Translating, OSRIPartitioningStatus.Deleting, OSRIPartitioningStatus.Creating },
                m_events.Select(e => e.Status).Distinct().ToArray());
            // The final event must report completion at 100 percent.
            Assert.Equal(100, m_events.Last().Percentage);
        }

        [Fact]
        public void SizesComeFromUnitsMemoryDefaultsBuffersWeightsAndShrink()
        {
            // An empty 2T disk 0. The attributes argument replaces Load's memory='16G', so the
            // machine has 4G of memory. The last entry is a 10G Shrink.
            Load("<boot from='USB' drive='E' readOnly='true'/>", "", 
                "<partition type='System' label='ESP' FSType='FAT32' kind='Calculate'/>" +
                "<partition type='Reserved' label='MSR' FSType='RAW' size='16384K'/>" +
                "<partition type='Primary' label='OS' FSType='NTFS' kind='Expand' weight='25%'/>" +
                "<partition type='Primary' FSType='RAW' kind='Calculate'/>" +
                "<partition type='Primary' label='Data' FSType='NTFS' size='1T'/>" +
                "<partition type='Recovery' label='Image' FSType='NTFS' kind='Calculate' size='+1G'/>" +
                "<partition type='Primary' label='Data2' FSType='NTFS' kind='Expand'/>" +
                "<partition type='Recovery' label='DELLSUPPORT' FSType='NTFS' kind='Calculate'/>" +
                "<partition type='Primary' FSType='NTFS' kind='Shrink' size='10G'/>", "", "2T", "memory='4G'");
            // 2L << 30 is 2 GiB, the on-box size that the Image entry adds its '+1G' to, giving
            // 3072M.
            OSRIPartitionWrapper.SetOnboxCloudRestoreRequitedSize(2L << 30);

            // CreatePartitions runs the recreation directly and returns true on success.
            Assert.True(Wrapper().CreatePartitions());

            // Expand space = 2T less the other partitions and the 10G left unallocated = 1029560M, a quarter to OS;
            // RAW without label = memory; Image = on-box size + 1G; the last partition takes what is left but the 10G.
            Assert.Equal("E 500 C ESP FAT32 | M 16 - RAW | B 257390 D OS NTFS | B 4096 - RAW | B 1048576 - Data NTFS | " +
                         "R 3072 F Image NTFS | B 772170 - Data2 NTFS | R 1090 G DELLSUPPORT NTFS", Layout());
            // Data2's 772170M plus OS's 257390M makes up the whole 1029560M expand space.
            // FreeAtEnd in MB is the 10G Shrink, 10 × 1024 = 10240.
            Assert.Equal(10240UL, Machine.Disk(0).FreeAtEnd / Machine.MB);

            // A shrink entry before the expand entries: the weights still size OS and Data, and its space stays free at the end.
            Load("<boot from='USB' drive='E' readOnly='true'/>", "", "<partition type='System' label='ESP' FSType='FAT32' kind='Calculate'/>" +
                "<partition type='Primary' FSType='NTFS' kind='Shrink' size='10G'/>" +
                "<partition type='Primary' label='OS' FSType='NTFS' kind='Expand' weight='25%'/>" +
                "<partition type='Primary' label='Data' FSType='NTFS' kind='Expand'/>", "", "64G");
            // On 64G = 65536M, after the 500M ESP and the 10G shrink, OS and Data share 54794M. A
            // quarter is 13698.5, shown as 13699 for OS, and Data takes the other 41095.
            Assert.True(Wrapper().CreatePartitions());
            Assert.Equal("E 500 C ESP FAT32 | B 13699 D OS NTFS | B 41095 - Data NTFS", Layout());
            // The Shrink space still ends up at the end of the disk, although its entry came
            // second.
            Assert.Equal(10240UL, Machine.Disk(0).FreeAtEnd / Machine.MB);
        }

        [Fact]
        public void TheLayoutIsTheOneWithTheLargestMinVersionMetElseTheDefaultElseTheFirst()
        {
            // Builds one disklayout with the given attributes. Only the Image size differs between
            // layouts, so it shows which layout was applied.
            string Layout(string attributes, string image) =>
                "<disklayout " + attributes + "><partition type='Recovery' label='Image' FSType='NTFS' size='" + image + "'/>" +
                "<partition type='Primary' label='OS' FSType='NTFS'/></disklayout>";
            // Keys are the inner XML of disklayouts; values are the expected Image size in GB. In
            // the first case the 1.0 layout (3G) wins over the 0.5 one and over the default; in
            // the second, with no minversion given, the default (2G) is taken.
            var cases = new Dictionary<string, int>
            {
                [Layout("minversion='9.0'", "1G") + Layout("default='true'", "2G") + Layout("minversion='0.5'", "4G") + Layout("minversion='1.0'", "3G")] = 3,
                [Layout("", "1G") + Layout("default='true'", "2G")] = 2,
                [Layout("minversion='9.0'", "1G") + Layout("default='true'", "2G")] = 1,
            };
            foreach (var layouts in cases)
            {
                // The schema is null here: the file Load writes is overwritten right after with
                // the layouts under test.
                Load("<boot from='USB' drive='E' readOnly='true'/>", "", null, "", "64G");
                // A Manifest root, unlike Load's PartitionManifest, is accepted as well.
                File.WriteAllText(SchemaFile, "<Manifest><Object><disklayouts>" + layouts.Key + "</disklayouts></Object></Manifest>");
                // The rewritten file must be signed again, because the signature covers its bytes.
                SignManifest(SchemaFile);

                Assert.True(Wrapper().CreatePartitions());
                // The expected GB times 1024 is compared with the Image partition's size in MB.
                Assert.Equal((ulong)layouts.Value * 1024, Machine.Disk(0).Partitions.Single(p => p.Label == "Image").Size / Machine.MB);
            }
        }

        [Fact]
        public void LocalSosKeepsItsPartitionsAndMakesRoomWithATemporaryPartitionOrByShrinkingTheLastDataPartition()
        {
            // Puts the DSP at the end of the 256G disk (255G + 1023M), which leaves a gap between
            // OS and the DSP.
            string lastDsp = Dsp.Replace("size='1G'", "offset='255G' size='1023M'");

            // Free space behind OS: a temporary partition takes what the missing Image (12G less the kept DSP's 1092M) doesn't need.
            Load("<boot from='Local'/>", EspMsr + Os("150G") + lastDsp, StandardSchema);
            var wrapper = Wrapper();
            // A local boot keeps the ESP on S as the SOS and OS on C; only the missing Image gets
            // a new letter, E.
            Assert.Equal(new[] { "C:\\", "S:\\", "D:\\", "E:\\" },
                new[] { PartitionType.MAINOS, PartitionType.SOS, PartitionType.DELLSUPPORT, PartitionType.IMAGE }.Select(t => wrapper[t]));
            // The gap before the DSP is shared: Image gets 12288 − 1092 = 11196M, a temporary RAW
            // partition holds the other 96207M, and OS keeps its 153600M.
            Assert.Equal("E 100 S ESP FAT32 | M 16 - RAW | B 153600 C OS NTFS | B 96207 - RAW | R 11196 E Image NTFS | R 1023 D DELLSUPPORT NTFS", Layout());
            // old.txt written by Os() is still there, so OS kept its content.
            Assert.True(File.Exists("C:\\/old.txt"));

            // No free space: OS, the last basic-data partition, gives it.
            Load("<boot from='Local'/>", EspMsr + Os("261003M") + lastDsp, StandardSchema);
            Assert.True(Wrapper().CreatePartitions());
            // OS shrinks by exactly Image's size: 261003 − 11196 = 249807M.
            Assert.Equal("E 100 S ESP FAT32 | M 16 - RAW | B 249807 C OS NTFS | R 11196 E Image NTFS | R 1023 D DELLSUPPORT NTFS", Layout());
            Assert.True(File.Exists("C:\\/old.txt"));
        }

        [Fact]
        public void LocalSosWaitsForTheDownloadThenTheRestartRecreatesTheOsPartitionUnlessItIsBackedUpInPlace()
        {
            // The disk already has WINRETOOLS and a 20G Image holding a file; 20G is larger than
            // the 12G Image default.
            string disk = EspMsr + Os("200G") + "<partition size='1G' type='" + Rec + "' letter='W' fs='NTFS' label='WINRETOOLS'/>" +
                "<partition size='20G' type='" + Rec + "' letter='I' fs='NTFS' label='Image'><file path='i.txt'>x</file></partition>" + Dsp;
            // The layout expected while nothing on the disk has changed.
            const string Before = "E 100 S ESP FAT32 | M 16 - RAW | B 204800 C OS NTFS | R 1024 W WINRETOOLS NTFS | R 20480 I Image NTFS | R 1024 D DELLSUPPORT NTFS";
            // Runs once without and once with an in-place backup.
            foreach (bool inPlaceBackup in new[] { false, true })
            {
                // This flag lives on a singleton, so it is reset after the loop.
                CloudOSRIWrapper.Instance.IsInplaceBackup = inPlaceBackup;
                Load("<boot from='Local'/>", disk, StandardSchema);
                var wrapper = Wrapper();

                // The Image partition is large enough: nothing changes until the image is downloaded.
                Assert.Equal("I:\\", wrapper[PartitionType.IMAGE]);
                Assert.Equal("W:\\", wrapper[PartitionType.WINRE]);
                // Image and WINRETOOLS are reused as found, and no partition changes.
                Assert.Equal(Before, Layout());

                // After the restart MAINOS is missing until the indexer reads it, which creates C
                // again.
                OSRIPartitionWrapper.RestartPartitionRecreatingProcess();
                Assert.False(OSRIPartitionWrapper.HasPartition(PartitionType.MAINOS));
                Assert.Equal("C:\\", wrapper[PartitionType.MAINOS]);
                Assert.Equal(inPlaceBackup, OSRIPartitionWrapper.HasPartition(PartitionType.WINRE));
                // Without an in-place backup, WINRETOOLS is removed and OS grows into its space
                // (204800 + 1024 = 205824M), and old.txt is lost. With a backup the disk stays as
                // Before.
                Assert.Equal(inPlaceBackup ? Before : "E 100 S ESP FAT32 | M 16 - RAW | B 205824 C OS NTFS | R 20480 I Image NTFS | R 1024 D DELLSUPPORT NTFS", Layout());
                Assert.Equal(inPlaceBackup, File.Exists("C:\\/old.txt"));
                // In both cases the Image partition and its file are kept.
                Assert.True(File.Exists("I:\\/i.txt"));
            }
            // Clears the singleton flag so that other tests do not inherit it.
            CloudOSRIWrapper.Instance.IsInplaceBackup = false;
        }

        [Fact]
        public void RamDiskWithoutTheSosPartitionsInPlaceClearsTheDiskAndARestartKeepsTheResult()
        {
            // The ESP is not the first partition, so the disk is cleaned.
            Load("<boot from='RamDisk' drive='X'/>",
                "<partition size='16M' type='" + Msr + "'/><partition size='100M' type='" + Esp + "' fs='FAT32' label='ESP'/>" +
                "<partition size='200G' type='" + Basic + "' letter='C' fs='NTFS' label='OS'/>", StandardSchema);
            var wrapper = Wrapper();

            // The cleaned disk gives the ESP C, so OS takes D.
            Assert.Equal("D:\\", wrapper[PartitionType.MAINOS]);
            // These are the same sizes as the USB case: a cleaned 256G disk gives OS 248248M.
            Assert.Equal("E 500 C ESP FAT32 | M 16 - RAW | B 248248 D OS NTFS | R 12288 E Image NTFS | R 1090 F DELLSUPPORT NTFS", Layout());
            OSRIPartitionWrapper.RestartPartitionRecreatingProcess();
            // After this restart MAINOS is reported as present, unlike the local case, where it
            // had to be created again.
            Assert.True(OSRIPartitionWrapper.HasPartition(PartitionType.MAINOS));
        }

        [Fact]
        public void ABlankOrMissingSchemaOrDiskFailsTheRecreationWithoutTouchingTheDisk()
        {
            // Each entry lacks a required attribute. Appended to StandardSchema, it makes the
            // whole layout fail.
            var blankSchemas = new[]
            {
                "<partition label='Data' FSType='NTFS' size='1G'/>",                          // no GUID
                "<partition type='Primary' label='Data' size='1G'/>",                         // no FSType
                "<partition type='Primary' FSType='NTFS' kind='Calculate'/>",                 // CALCULATE needs a label unless RAW
            };
            foreach (string schema in blankSchemas)
            {
                Load("<boot from='USB' drive='E' readOnly='true'/>", OldWindowsDisk, StandardSchema + schema);
                // The layout is recorded before the failing call, to prove the disk is untouched.
                string before = Layout();
                Assert.Throws<OSRIApplySchemaException>(() => Wrapper()[PartitionType.MAINOS]);
                Assert.Equal(before, Layout());
                // NewProcess cleared osri.log, so the message comes from this run.
                Assert.Contains("doesn't have a value", File.ReadAllText("osri.log"));
            }

            // No schema in the cloud download folder; a chosen disk that does not exist.
            Load("<boot from='RamDisk' drive='X'/>", OldWindowsDisk, StandardSchema);
            // Deleting the schema after Load leaves the cloud download folder without one.
            File.Delete(SchemaFile);
            Assert.Throws<OSRIApplySchemaException>(() => Wrapper()[PartitionType.MAINOS]);
            Load("<boot from='RamDisk' drive='X'/>", OldWindowsDisk, StandardSchema);
            // A manifest with no disklayouts, signed so that only its content can make it fail.
            File.WriteAllText(SchemaFile, "<PartitionManifest><Object/></PartitionManifest>");
            SignManifest(SchemaFile);
            Assert.Throws<OSRIApplySchemaException>(() => Wrapper()[PartitionType.MAINOS]);
            Load("<boot from='RamDisk' drive='X'/>", OldWindowsDisk, StandardSchema);
            // Replaces Load's choice of disk 0 with a disk number the machine does not have.
            OSRIDiskDetector.ChooseDisk(7);
            Assert.Throws<OSRIApplySchemaException>(() => Wrapper()[PartitionType.MAINOS]);

            // A writable USB key: the schema is read from OSRI\Config on its NTFS volume only, and a key without one is an error.
            Load("<boot from='USB' drive='E'/>", OldWindowsDisk, StandardSchema, UsbKey("<partition size='8G' letter='E' fs='FAT32'/><partition size='8G' letter='F' fs='NTFS'/>"));
            Assert.Throws<OSRIApplySchemaException>(() => Wrapper()[PartitionType.MAINOS]);
            // A key without an NTFS volume gives an error naming the missing Cloud SOS USB.
            Load("<boot from='USB' drive='E'/>", OldWindowsDisk, StandardSchema, UsbKey("<partition size='8G' letter='E' fs='FAT32'/>"));
            Assert.Contains("cannot find the Cloud SOS USB", Assert.ThrowsAny<Exception>(() => Wrapper()[PartitionType.MAINOS]).Message);
            // The internal disk is still the unchanged OldWindowsDisk.
            Assert.Equal("E 100 S ESP FAT32 | M 16 - RAW | B 204800 C OS NTFS | R 1024 D DELLSUPPORT NTFS", Layout());
        }

        /// <summary>The library keeps the recreation state in statics (one recovery per process): start a fresh one.</summary>
        private static void NewProcess()
        {
            // Resets the statics by reflection; deleting osri.log means log checks see only this
            // process's messages.
            ResetPartitionRecreation();
            if (File.Exists("osri.log"))
                File.Delete("osri.log");
        }

        /// <summary>
        /// An OS partition on C holding old.txt; later checks use that file to tell whether OS kept
        /// its content.
        /// </summary>
        private static string Os(string size) =>
            "<partition size='" + size + "' type='" + Basic + "' letter='C' fs='NTFS' label='OS'><file path='old.txt'>x</file></partition>";

        /// <summary>
        /// External USB disk 1 holding the given partitions, 64G unless told otherwise.
        /// </summary>
        private static string UsbKey(string partitions, string size = "64G") =>
            "<disk number='1' model='Key' serial='K' size='" + size + "' bus='USB' media='Unspecified' internal='false'>" + partitions + "</disk>";

        /// <summary>
        /// Lies under the folder that Load names in the sos.cloudDownloadFolder setting.
        /// </summary>
        private string SchemaFile => Path.Combine(WorkFolder, "cloud", "Config", "partition_schema_manifest.xml");

        /// <summary>Loads the machine with disk 0 (an internal SSD, chosen), writes the schema into the cloud SOS download folder
        /// and starts a fresh process.
        /// The folder is set to a Linux path: under its default ("X:\" + "CloudSOS"), and on the USB key's NTFS volume,
        /// Mono's XDocument.Load rewrites the "/" that Path.Combine puts after "X:\" into "\" and opens another file.</summary>
        private void Load(string boot, string disk0, string schema, string more = "", string size = "256G", string attributes = "memory='16G'")
        {
            // attributes follows the fixed platform, service tag and UEFI attributes, so passing
            // memory='4G' replaces the 16G default. more adds further disks, such as a USB key.
            LoadMachine(boot + "<setting name='sos.cloudDownloadFolder' value='" + Path.Combine(WorkFolder, "cloud") + "'/>" +
                "<disk number='0' model='SSD' serial='A' size='" + size + "' bus='NVMe' media='SSD'>" + disk0 + "</disk>" + more,
                "platformId='0A1B' serviceTag='TAG1234' uefi='true' " + attributes);
            Directory.CreateDirectory(Path.GetDirectoryName(SchemaFile));
            File.WriteAllText(SchemaFile, "<PartitionManifest><Object><disklayouts><disklayout default='true'>" + schema + "</disklayout></disklayouts></Object></PartitionManifest>");
            // The file is signed after LoadMachine, so SignManifest's key setting goes to the
            // machine just loaded.
            SignManifest(SchemaFile);
            // Disk 0 is chosen before the statics are reset; a test may choose another disk after
            // Load.
            OSRIDiskDetector.ChooseDisk(0);
            NewProcess();
        }

        private OSRIPartitionWrapper Wrapper()
        {
            var wrapper = new OSRIPartitionWrapper();
            // Every progress event of this wrapper is added to m_events.
            wrapper.OnRecreating += (sender, e) => m_events.Add(e);
            return wrapper;
        }

        /// <summary>Disk 0 by offset: type (Esp, Msr, Basic, Recovery), size in MB, letter, label, file system.</summary>
        private static string Layout() => string.Join(" | ", Machine.Disk(0).Partitions.OrderBy(p => p.Offset).Select(p =>
            string.Join(" ", "EMBR"["C12A E3C9 EBD0 DE94".IndexOf(p.GptType.Substring(0, 4)) / 5], p.Size / Machine.MB,
                p.DriveLetter == '\0' ? '-' : p.DriveLetter, p.Label, p.FileSystem).Replace("  ", " ")));
    }
}
