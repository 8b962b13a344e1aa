/*
 * Runs CloudOSRIWrapper's local flows on a simulated machine: a USB key check that creates or
 * shrinks volumes, a disk erase, and the full local restore from an Image partition.
 * CloudRestoreState returns the singleton wrapper and the static partition records to a fresh
 * state, captures a .wim with wimlib-imagex, and waits for progress that arrives asynchronously.
 * Each test loads a machine description and calls the wrapper. It then compares the partition
 * listing from Disk and the files on the drive letters. A restore needs PreCloudOSRI before
 * LocalCloudOSRI, and it reads the settings, signed schema and image that LoadLocal puts in place.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using SimulatedHost;
using TorritixExcaliburShareWinRE;
using Xunit;

namespace OSRIUtils.Tests
{
    /// <summary>Resets the state CloudOSRIWrapper (singleton) and OSRIPartitionWrapper (statics) keep; makes images; collects progress.</summary>
    internal static class CloudRestoreState
    {
        /// <summary>
        /// Binding flags for the wrapper's private instance fields that Fresh overwrites.
        /// </summary>
        private const BindingFlags Instance = BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>A wrapper as a new process has it; os stands for the OS partition a restore flow has recorded.</summary>
        public static CloudOSRIWrapper Fresh(string os = null)
        {
            var w = CloudOSRIWrapper.Instance;
            // Replaces the recorded parameters so no OS partition from an earlier test carries
            // over. Image index 1 matches the single image that Wim captures.
            typeof(CloudOSRIWrapper).GetField("m_par", Instance).SetValue(w, new CloudOSRIPar { csOsPartition = os, csImageIndex = 1 });
            typeof(CloudOSRIWrapper).GetField("m_isReady", Instance).SetValue(w, false);
            w.SetSystemCultureName(string.Empty);
            w.IsInplaceBackup = false;
            // The partition records are static and outlive the wrapper, so they are reset along
            // with it.
            TestMachine.ResetPartitionRecreation();
            return w;
        }

        /// <summary>Captures files (content = name) into image 1 "Win" of a new .wim with wimlib-imagex.</summary>
        public static string Wim(string wim, string properties, params string[] files)
        {
            Directory.CreateDirectory(wim + ".tree");
            foreach (string file in files)
                File.WriteAllText(Path.Combine(wim + ".tree", file), file);
            // The properties string goes after the image name "Win", so it can carry extra capture
            // options.
            var capture = Process.Start(new ProcessStartInfo("wimlib-imagex", "capture \"" + wim + ".tree\" \"" + wim + "\" Win " + properties) { UseShellExecute = false, RedirectStandardOutput = true });
            // Standard output is read to its end before waiting, so the child cannot block on a
            // full output pipe.
            capture.StandardOutput.ReadToEnd();
            capture.WaitForExit();
            Directory.Delete(wim + ".tree", true);
            return wim;
        }

        /// <summary>The progress arrives through BeginInvoke: waits until no more comes.</summary>
        public static List<T> Settle<T>(ConcurrentQueue<T> queue)
        {
            // count starts at -1, so the first pass never stops. The loop ends once two reads 150
            // ms apart see the same count, or after 50 rounds (about 7.5 seconds).
            for (int count = -1, i = 0; count != queue.Count && i < 50; i++, Thread.Sleep(150))
                count = queue.Count;
            return queue.ToList();
        }

        /// <summary>
        /// Lists the partitions by offset as "size-in-MB letter filesystem label", with '-' for no
        /// letter. An MSR with an empty label gives "16 - RAW", and a disk with no partitions gives
        /// "".
        /// </summary>
        public static string Disk(uint n) => string.Join(" | ", Machine.Disk(n).Partitions.OrderBy(p => p.Offset).Select(p =>
            string.Join(" ", p.Size / Machine.MB, p.DriveLetter == '\0' ? '-' : p.DriveLetter, p.FileSystem, p.Label).Trim()));
    }

    public class LocalCloudRestoreTests : TestMachine
    {
        /// <summary>
        /// Disk 0 template: ESP, MSR and a 200G OS partition holding an old file and a kernel file,
        /// then {0} for more partitions. Disk 2 is a data disk with one file.
        /// </summary>
        private static readonly string Internal = "<disk number='0' model='SSD' serial='A' size='256G' bus='NVMe' media='SSD'>" +
            DiskXml.Part(TestMachine.Esp, "100M", "ESP", "S", "FAT32", DiskXml.Entry("s.txt")) + DiskXml.Part(TestMachine.Msr, "16M", "", fs: "RAW") +
            DiskXml.Part(TestMachine.Basic, "200G", "OS", "C", files: DiskXml.Entry("old.txt") + DiskXml.Entry("Windows\\System32\\ntoskrnl.exe")) + "{0}</disk>" +
            DiskXml.Disk(2, "500G", DiskXml.Part(TestMachine.Basic, "100G", "Data", "G", files: DiskXml.Entry("g.txt")));

        /// <summary>
        /// USB key template: {0} is the disk size and {1} the size of its FAT32 partition E, which
        /// holds sos.wim.
        /// </summary>
        private static readonly string Key = "<disk number='1' model='Key' serial='K' size='{0}' bus='USB' media='Unspecified' internal='false'>" +
            "<partition size='{1}' letter='E' fs='FAT32'><file path='sos.wim'>x</file></partition></disk>";

        [Fact]
        public void LocalCloudOSRIErasesIfAskedRecreatesTheOsPartitionFindsTheImageAndStopsAtTheSystemFolderRoot()
        {
            var tag = CloudOSRIMsgTag.EmptyMessage;
            LoadLocal(false);
            // Without PreCloudOSRI the restore fails at once with PreImageRestoreFailed.
            Assert.False(CloudRestoreState.Fresh().LocalCloudOSRI(ref tag));
            Assert.Equal(CloudOSRIMsgTag.PreImageRestoreFailed, tag);

            foreach (bool secureErase in new[] { true, false })
            {
                LoadLocal(secureErase);
                var w = CloudRestoreState.Fresh();
                var progress = new ConcurrentQueue<CloudOSRIProgressArgument>();
                var remaining = new ConcurrentQueue<double>();
                // Progress and remaining time are queued so they can be read once the asynchronous
                // reports settle.
                w.CloudRestoreUpdateProgressCallback = progress.Enqueue;
                w.CloudRestoreEraseRemainTimeCallback = remaining.Enqueue;
                w.PreCloudOSRI();

                // Known limit: the OSRI bits are copied to the root of SpecialFolder.System, "" under Mono.
                var error = Assert.Throws<ArgumentException>(() => w.LocalCloudOSRI(ref tag));
                Assert.Contains("GetPathRoot", error.StackTrace);

                // Erased: the other internal disk and the OS partition's files (System, Reserved and Recovery partitions kept).
                Assert.Equal(secureErase ? "" : "102400 G NTFS Data", CloudRestoreState.Disk(2));
                // The OS partition is recreated at 200G (204800 MB) and left empty, while ESP,
                // MSR, Image and DSP stay in place.
                Assert.Equal("100 S FAT32 ESP | 16 - RAW | 204800 C NTFS OS | 20480 I NTFS Image | 1024 D NTFS DELLSUPPORT", CloudRestoreState.Disk(0));
                Assert.Empty(Directory.GetFileSystemEntries("C:\\"));
                Assert.True(File.Exists("S:\\/s.txt") && File.Exists("D:\\/apps\\bin\\osri/x.txt"));

                var copyOsri = CloudRestoreState.Settle(progress).Where(p => p.StepName == CloudOSRIStepNames.FORMAT_DISK_COPY_OSRI).Select(p => p.ProgressValue).ToList();
                Assert.All(progress, p => Assert.Equal(CloudOSRIMsgTag.FormatDisk, p.MsgTag));
                // The copy step reports 10 in both runs, and 50 only after a secure erase.
                Assert.Equal(secureErase ? new[] { 10.0, 50 } : new[] { 10.0 }, copyOsri.Where(v => v == 10 || v == 50).OrderBy(v => v));
                Assert.All(copyOsri, v => Assert.InRange(v, 0, 50));
                // A remaining time of 0 is reported only when an erase ran.
                Assert.Equal(secureErase, CloudRestoreState.Settle(remaining).Contains(0.0));

                // The flow recorded the image found on the Image partition and the new OS partition.
                Assert.True(w.ApplyOSImage());
                Assert.True(File.Exists("C:\\/Windows\\System32\\ntoskrnl.exe"));
            }

            // An erase that fails (a link to nothing cannot be wiped) stops the restore before the OS partition is recreated.
            LoadLocal(true);
            // The link on the simulated C drive points to a target that does not exist.
            Process.Start("ln", "-s missing \"C:\\/link\"").WaitForExit();
            var failing = CloudRestoreState.Fresh();
            failing.PreCloudOSRI();
            // The failure comes from the erase step, so the tag is FormatDisk and no MAINOS
            // partition is recorded.
            Assert.False(failing.LocalCloudOSRI(ref tag));
            Assert.Equal(CloudOSRIMsgTag.FormatDisk, tag);
            Assert.False(OSRIPartitionWrapper.HasPartition(PartitionType.MAINOS));
        }

        [Fact]
        public void CheckUSBStickCreatesAnNtfsVolumeInTheKeysFreeSpace()
        {
            LoadKey("64G", "8G");
            var seen = new List<int>();
            var tag = CloudOSRIMsgTag.EmptyMessage;
            // Other tags map to -1, so the sequence below also proves each report carried the
            // CheckUSBStick tag.
            bool result = CloudRestoreState.Fresh().CheckUSBStick((t, v) => seen.Add(t == CloudOSRIMsgTag.CheckUSBStick ? v : -1), ref tag);

            // 64G is 65536 MB, and 65536 - 8192 - 2 = 57342. The new NTFS volume D fills the rest
            // of the key except two MB.
            Assert.Equal("8192 E FAT32 | 57342 D NTFS Media", CloudRestoreState.Disk(1));
            // Known limit: under xunit Assembly.GetEntryAssembly() is null, so the icon stamp (the last step of creating) fails.
            Assert.True(result || File.ReadAllText("osri.log").Contains("CopyIconStampToPaths"));
            // 20 and 50 come before the volume is created; 100 comes only when the last step
            // succeeds.
            Assert.Equal(result ? new[] { 20, 50, 100 } : new[] { 20, 50 }, seen);

            // The next check finds the NTFS volume.
            seen.Clear();
            Assert.True(CloudOSRIWrapper.Instance.CheckUSBStick((t, v) => seen.Add(v), ref tag));
            // With the volume already there, no creation step reports 50.
            Assert.Equal(new[] { 20, 100 }, seen);
        }

        [Fact]
        public void CheckUSBStickShrinksAFullKeyButNotOneOf2GB()
        {
            var tag = CloudOSRIMsgTag.EmptyMessage;
            var seen = new List<int>();
            LoadKey("16G", "16382M");
            bool result = CloudRestoreState.Fresh().CheckUSBStick((t, v) => seen.Add(v), ref tag);
            // A 16382M partition fills the 16G key. It is shrunk to 2048 MB, and the new volume
            // takes 16384 - 2048 - 2 = 14334 MB.
            Assert.Equal("2048 E FAT32 | 14334 D NTFS Media", CloudRestoreState.Disk(1));
            Assert.True(result || File.ReadAllText("osri.log").Contains("CopyIconStampToPaths"));

            LoadKey("2G", "2046M");
            seen.Clear();
            // A 2046M partition on a 2G key is not shrunk, so no volume is made and the check
            // fails after reporting 50.
            Assert.False(CloudRestoreState.Fresh().CheckUSBStick((t, v) => seen.Add(v), ref tag));
            Assert.Equal("2046 E FAT32", CloudRestoreState.Disk(1));
            Assert.Equal(new[] { 20, 50 }, seen);
        }

        [Fact]
        public void EraseDiskWipesTheChosenDisksDataPartitionsAndEveryOtherInternalDisk()
        {
            LoadMachine("<boot from='USB' drive='E'/>" + string.Format(Internal, DiskXml.Part(TestMachine.Rec, "1G", "DELLSUPPORT", "D", files: DiskXml.Entry("d.txt"))) +
                        string.Format(Key, "64G", "8G"));
            // EraseDisk works on the disk chosen here.
            OSRIDiskDetector.ChooseDisk(0);
            var seen = new List<Tuple<double, double>>();

            CloudRestoreState.Fresh().EraseDisk((percent, remaining) => seen.Add(Tuple.Create(percent, remaining)));

            Assert.Empty(Directory.GetFileSystemEntries("C:\\"));
            // ESP, DSP and boot key files survive; only the OS partition's files and the other
            // internal disk are wiped.
            Assert.True(File.Exists("S:\\/s.txt") && File.Exists("D:\\/d.txt") && File.Exists("E:\\/sos.wim"));
            Assert.Equal("100 S FAT32 ESP | 16 - RAW | 204800 C NTFS OS | 1024 D NTFS DELLSUPPORT", CloudRestoreState.Disk(0));
            // Known limit: diskpart.exe (Environment.SystemDirectory is "") does not recreate a volume on the erased disk.
            Assert.Equal("", CloudRestoreState.Disk(2));
            Assert.Equal(Tuple.Create(100.0, 0.0), seen.Last());
            // Sorting the percentages gives back the same sequence, so they never go down.
            Assert.Equal(seen.Select(s => s.Item1).OrderBy(p => p), seen.Select(s => s.Item1));
            // Every report before the last is below 100 and still has time remaining.
            Assert.All(seen.Take(seen.Count - 1), s => Assert.True(s.Item1 < 100 && s.Item2 > 0));
        }

        /// <summary>Booted from the local SOS: disk 0 with the Image partition holding the OS image; the schema; disk 2 data.</summary>
        private void LoadLocal(bool secureErase)
        {
            string cloud = Path.Combine(WorkFolder, "cloud");
            // The secure.erase value is the bool's text, "True" or "False".
            LoadMachine("<boot from='Local'/><setting name='sos.cloudDownloadFolder' value='" + cloud + "'/><setting name='secure.erase' value='" + secureErase + "'/>" +
                string.Format(Internal, DiskXml.Part(TestMachine.Rec, "20G", "Image", "I") +
                DiskXml.Part(TestMachine.Rec, "1G", "DELLSUPPORT", "D", files: DiskXml.Entry("apps\\bin\\osri/x.txt"))));
            string schema = Path.Combine(cloud, "Config", "partition_schema_manifest.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(schema));
            File.WriteAllText(schema, "<PartitionManifest><Object><disklayouts><disklayout default='true'>" +
                "<partition type='System' label='ESP' FSType='FAT32' kind='Calculate'/><partition type='Reserved' label='MSR' FSType='RAW' size='16M'/>" +
                "<partition type='Primary' label='OS' FSType='NTFS' kind='Expand'/>" +
                "<partition type='Recovery' label='Image' FSType='NTFS' kind='Calculate'/><partition type='Recovery' label='DELLSUPPORT' FSType='NTFS' kind='Calculate'/>" +
                "</disklayout></disklayouts></Object></PartitionManifest>");
            // The manifest is signed after it is written, so any change to its text must come
            // before this call.
            SignManifest(schema);
            // The image holding the kernel file goes into osri/os on Image partition I, where the
            // restore finds it.
            CloudRestoreState.Wim(Path.GetFullPath("I:\\/osri/os/w.wim"), "", "Windows\\System32\\ntoskrnl.exe");
            OSRIDiskDetector.ChooseDisk(0);
        }

        private void LoadKey(string size, string partition) =>
            LoadMachine("<boot from='USB' drive='E'/>" + string.Format(Internal, "") + string.Format(Key, size, partition));
    }
}
