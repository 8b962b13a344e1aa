/*
 * Runs the cloud restore flows of CloudOSRIWrapper against a simulated machine described in XML,
 * then checks the partition layout, files, BIOS settings and progress reports that result. A test
 * calls Load to describe disk 0 and write a signed partition schema to the cloud download folder.
 * StageKey then builds the image, driver, boot and tool inputs with wimlib-imagex and zip
 * archives, and Fresh gives a new wrapper whose progress callback feeds m_progress. Run calls a
 * flow with a ref tag and waits for the asynchronous progress to settle before the assertions read
 * Layout and Progress. Files written next to the program are recorded in m_appFiles and deleted in
 * Dispose.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using SimulatedHost;
using TorritixExcaliburShareWinRE;
using utilities;
using Xunit;

namespace OSRIUtils.Tests
{
    public class CloudRestoreTests : TestMachine, IDisposable
    {
        /// <summary>
        /// Disk 0 before the restore: a 100 MB ESP on S, a 16 MB MSR and a 200 GB OS volume on C
        /// holding old.txt. A flow that refuses to start leaves it as "S ESP 100 | - MSR 16 | C OS
        /// 204800" (200 GB = 204800 MB).
        /// </summary>
        private const string OldDisk =
            "<partition size='100M' type='" + Esp + "' letter='S' fs='FAT32' label='ESP'/><partition size='16M' type='" + Msr + "'/>" +
            "<partition size='200G' type='" + Basic + "' letter='C' fs='NTFS' label='OS'><file path='old.txt'>x</file></partition>";

        /// <summary>
        /// Disk 1, an external USB key with an 8 GB FAT32 volume E (the boot volume in the USB
        /// tests) and a 16 GB NTFS volume U (the download volume StageKey fills); Load keeps the E,
        /// U and Z folders across reloads.
        /// </summary>
        private const string UsbKey = "<disk number='1' model='Key' serial='K' size='64G' bus='USB' media='Unspecified' internal='false'>" +
            "<partition size='8G' letter='E' fs='FAT32'/><partition size='16G' letter='U' fs='NTFS'/></disk>";

        /// <summary>
        /// Set base64-encoded through ProductKeyBase64; the USB test expects it back in
        /// productkey.txt followed by a newline.
        /// </summary>
        private const string ProductKey = "ABCDE-12345-FGHIJ-67890-KLMNO";

        /// <summary>
        /// Concurrent because progress arrives from other threads; Run polls its Count until it
        /// stops changing.
        /// </summary>
        private readonly ConcurrentQueue<CloudOSRIProgressArgument> m_progress = new ConcurrentQueue<CloudOSRIProgressArgument>();
        /// <summary>
        /// Archives that StageKey writes under the program's folder, outside the per-drive folders
        /// that Load clears, so Dispose has to remove them.
        /// </summary>
        private readonly List<string> m_appFiles = new List<string>();

        /// <summary>
        /// Matches CloudOSRI and CloudOSRIForBiosConnect: a success flag, plus the message tag the
        /// flow sets through ref.
        /// </summary>
        private delegate bool Flow(ref CloudOSRIMsgTag tag);

        public new void Dispose()
        {
            // File.Delete ignores a missing file, so a path added twice by repeated StageKey calls
            // does no harm.
            m_appFiles.ForEach(File.Delete);
            base.Dispose();
        }

        [Fact]
        public void UsbRestoreRecreatesThePartitionsAppliesTheKeysImageAndBuildsTheLocalSos()
        {
            Load("<boot from='USB' drive='E' readOnly='true'/>", UsbKey);
            // A BIOS recovery file on the old ESP (S); the restore must carry it over to the new
            // ESP, where the test finds it on C.
            Write(Path.Combine("S:\\", @"EFI\Torritix\Bios", "bios.rcv"), "bios");
            StageKey("U:\\", "E:\\");
            var wrapper = Fresh();
            // PreCloudOSRI must come before the flow; without it both flows fail with
            // PreImageRestoreFailed (see AFailedStepGivesFalseWithItsTag).
            wrapper.PreCloudOSRI();
            wrapper.ProductKeyBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(ProductKey));
            wrapper.SetSystemCultureName("fr-FR");

            Assert.Equal(CloudOSRIMsgTag.EmptyMessage, Run(wrapper.CloudOSRI, true));

            // ESP C, OS D (shrunk for the WinRE tools partition H), Image F, DELLSUPPORT G.
            Assert.Equal("C ESP 500 | - MSR 16 | D OS 247258 | H WINRETOOLS 990 | F Image 12288 | G DELLSUPPORT 1090", Layout());
            // The old C volume was replaced: old.txt is not on the new OS volume D.
            Assert.False(File.Exists("D:\\/old.txt"));
            Assert.Equal("MZ", File.ReadAllText("D:\\/Windows\\System32\\ntoskrnl.exe"));
            Assert.Equal(ProductKey + "\n", File.ReadAllText("D:\\/Windows\\System32\\productkey.txt"));
            // The culture passed to SetSystemCultureName ends up as the SKUIntlDefaults setting.
            Assert.Equal("fr-FR", Machine.Setting("SKUIntlDefaults"));
            Assert.True(File.Exists("D:\\/dell\\drivers/net/net\\net.inf"));
            Assert.Contains("oem0.inf|", File.ReadAllText("D:\\/Windows\\INF\\oem-drivers.txt"));
            Assert.True(File.Exists("C:\\/EFI\\Microsoft\\Boot\\bootmgfw.efi"));
            Assert.Contains("SupportAssist OS Recovery", File.ReadAllText("C:\\/EFI\\Microsoft\\Boot\\BCD"));
            Assert.Contains("SupportAssist OS Recovery", File.ReadAllText(Path.Combine("C:\\", @"EFI\Dell\SOS\", "BCD")));
            Assert.True(File.Exists(Path.Combine("C:\\", @"EFI\Dell\SOS\bootmgfw.efi")));
            Assert.Equal("bios", File.ReadAllText("C:\\/EFI\\Torritix\\Bios/bios.rcv"));
            Assert.Equal("font", File.ReadAllText("C:\\/EFI/Microsoft/Boot/Fonts/wgl4_boot.ttf"));
            AssertAuditMode("D:\\");
            Assert.Equal("png", File.ReadAllText("D:\\/ProgramData\\Dell\\SARemediation/OSRI\\/system_image.png"));
            Assert.Equal("UEFI Disabled Enabled", string.Join(" ", new[] { "BootMode", "LegacyROM", "SecureBoot" }.Select(n => Machine.BiosSettings[n])));
            AssertLocalSos("G:\\", "D:\\");
            Assert.True(File.Exists("F:\\/osri/os/install.wim"));
            Assert.Equal("<manifest/>", File.ReadAllText("G:\\/localManifests/osri_local_manifest.xml"));

            // For each message tag, the highest value each step reached. CREATE_SOS_GEN_BCD
            // appears under FormatDisk at 10 and under CreateLocalSOS at 100, and
            // CREATE_SOS_UNMOUNT_WIM peaks at 50.
            Assert.Equal(
                "FormatDisk: FORMAT_DISK_BACKUP_ESP_BIOS 100, FORMAT_DISK_PAREPARING 100, FORMAT_DISK_TRANSLATING 100, FORMAT_DISK_DELETING 100, " +
                "FORMAT_DISK_CREATING 100, CREATE_SOS_GEN_BCD 10 | ApplyImage: APPLY_OS_IMAGE_WORKING 100, APPLY_OS_IMAGE_SETUPUI 100 | " +
                "InjectDrivers: INJECTDRIVERS_CREATE_PATH 100, INJECTDRIVERS_EXTRACT_PKG 100, INJECTDRIVERS_INJECT_TO_IMAGE 100 | " +
                "CreateLocalSOS: CREATE_SOS_GEN_BCD 100, CREATE_SOS_CREATE_ENTRY 100, CREATE_SOS_BUILD_WINRE 100, CREATE_SOS_COPY_WIM 100, " +
                "CREATE_SOS_MOUNT_WIM 100, CREATE_SOS_DEL_APP_FOLDER 100, CREATE_SOS_UNMOUNT_WIM 50, CREATE_SOS_COMPRESS_WIM 100, " +
                "CREATE_SOS_MOVE_WIM 100, CREATE_SOS_COPY_LOG 100, CREATE_SOS_CREATE_SOS_BOOT_ENTRY 100, CREATE_SOS_COPY_CONTENT_TO_IMAGE 100",
                Progress());
            // Applying the image must report more than ten values, not only a final one.
            Assert.True(m_progress.Count(p => p.StepName == CloudOSRIStepNames.APPLY_OS_IMAGE_WORKING) > 10);
        }

        [Fact]
        public void BiosConnectRestoreTakesImageAndDriversFromTheImagePartitionAndTheSosFromTheRamDisk()
        {
            // Boots from a RAM disk Z with no USB key; Load keeps Z's folder, so the SOS staged
            // there survives.
            Load("<boot from='RamDisk' drive='Z'/>", "");
            // The RAM-disk SOS has recreated the partitions and downloaded the image to the Image partition.
            string image = new OSRIPartitionWrapper()[PartitionType.IMAGE];
            // The Image partition acts as the download volume and Z as the boot volume.
            StageKey(image, "Z:\\");
            Write(Path.Combine(image, "OSRI\\", "system_image.png"), "png");
            var wrapper = Fresh();
            wrapper.PreCloudOSRI();

            // The flow does not look for the image: the downloader names it.
            wrapper.SetOSImagePath(Tuple.Create(Path.Combine(image, "osri", "os", "install.wim"), 1));
            Assert.Equal(CloudOSRIMsgTag.EmptyMessage, Run(wrapper.CloudOSRIForBiosConnect, true));

            // The sizes match the USB restore; only the letters differ (Image E, support F, WinRE
            // tools G), because there are no key volumes on E and U.
            Assert.Equal("C ESP 500 | - MSR 16 | D OS 247258 | G WINRETOOLS 990 | E Image 12288 | F DELLSUPPORT 1090", Layout());
            Assert.Equal("MZ", File.ReadAllText("D:\\/Windows\\System32\\ntoskrnl.exe"));
            // No ProductKeyBase64 was set, so no product key file is written.
            Assert.False(File.Exists("D:\\/Windows\\System32\\productkey.txt"));
            Assert.True(File.Exists("D:\\/dell\\drivers/net/net\\net.inf"));
            Assert.Contains("SupportAssist OS Recovery", File.ReadAllText("C:\\/EFI\\Microsoft\\Boot\\BCD"));
            AssertAuditMode("D:\\");
            Assert.Equal("png", File.ReadAllText("D:\\/ProgramData\\Dell\\SARemediation/OSRI\\/system_image.png"));
            Assert.Equal("UEFI", Machine.BiosSettings["BootMode"]);
            AssertLocalSos("F:\\", "D:\\");
            Assert.Contains("CreateLocalSOS: CREATE_SOS_GEN_BCD 100, CREATE_SOS_CREATE_ENTRY 100, CREATE_SOS_BUILD_WINRE 100", Progress());
        }

        [Fact]
        public void TheImageIsTheKeysWimElseItsFirstSplitPartUnlessSetOSImagePathNamesAnExistingOne()
        {
            Load("<boot from='USB' drive='E' readOnly='true'/>", UsbKey);
            StageKey("U:\\", "E:\\");
            string os = Path.Combine("U:\\", "osri", "os");
            // A second image, whose tree holds edition.txt containing "two", is appended as index
            // 2. Index 1 has no edition.txt, so the file on D shows which index was applied.
            string tree = Path.Combine(WorkFolder, "tree", "os");
            Write(Path.Combine(tree, "edition.txt"), "two");
            Wimlib("append", tree, Path.Combine(os, "install.wim"), "Second");
            // Splits install.wim into split.swm and further parts of at most 1 MiB. The 3 MB of
            // random bytes in the uncompressed WinRE image forces several parts.
            Wimlib("split", Path.Combine(os, "install.wim"), Path.Combine(os, "split.swm"), "1");
            string other = Path.Combine(WorkFolder, "other.wim");
            // A copy outside the key, so SetOSImagePath can name an existing image elsewhere.
            File.Copy(Path.Combine(os, "install.wim"), other);
            var wrapper = Fresh();
            // Each case chooses the image; the expected edition is "two" when index 2 was applied
            // and null for index 1.
            var cases = new (Action Choose, string Edition)[]
            {
                (() => { }, null),                                                          // install.wim, index 1
                (() => wrapper.SetOSImagePath(Tuple.Create(other, 2)), "two"),               // the given image and index
                (() => wrapper.SetOSImagePath(Tuple.Create("U:\\/none.wim", 2)), "two"),     // missing: the key's image, the given index
                (() => { File.Delete(Path.Combine(os, "install.wim")); wrapper.SetOSImagePath(null); }, null), // split set, first part
            };
            // The same wrapper serves every round, so the last case passes null to SetOSImagePath
            // before expecting the key's default.
            foreach (var c in cases)
            {
                // Reloading clears the D folder, so an edition.txt left by the previous round is
                // gone.
                Load("<boot from='USB' drive='E' readOnly='true'/>", UsbKey);
                wrapper.PreCloudOSRI();
                c.Choose();
                Assert.Equal(CloudOSRIMsgTag.EmptyMessage, Run(wrapper.CloudOSRI, true));
                Assert.Equal(c.Edition, File.Exists("D:\\/edition.txt") ? File.ReadAllText("D:\\/edition.txt") : null);
            }
            // osri.log names the image that was used; for the last case that is the first split
            // part.
            Assert.Contains("os image: U:\\/osri/os/split.swm", File.ReadAllText("osri.log"));
        }

        [Fact]
        public void WithoutImageAndSupportPartitionsTheirStepsAreSkippedAndTheBootModeSettingIsKept()
        {
            // The schema is cut just before the Image recovery partition, so it and everything
            // after it are not created. The setting turns off boot mode control, and the BIOS
            // BootMode starts as Legacy.
            Load("<boot from='USB' drive='E' readOnly='true'/><setting name='feature.osri.bootmodectl.disabled' value='true'/>" +
                 "<bios name='BootMode' value='Legacy'/>", UsbKey, StandardSchema.Substring(0, StandardSchema.IndexOf("<partition type='Recovery' label='Image'")));
            StageKey("U:\\", "E:\\");
            var wrapper = Fresh();
            wrapper.PreCloudOSRI();
            // An invalid base64 key must not fail the restore; it only leaves out productkey.txt.
            wrapper.ProductKeyBase64 = "not base64!";

            Assert.Equal(CloudOSRIMsgTag.EmptyMessage, Run(wrapper.CloudOSRI, true));

            // Without the Image (12288 MB) and support (1090 MB) partitions, the OS volume takes
            // their space: 247258 + 12288 + 1090 = 260636 MB.
            Assert.Equal("C ESP 500 | - MSR 16 | D OS 260636 | F WINRETOOLS 990", Layout());
            Assert.False(File.Exists("D:\\/Windows\\System32\\productkey.txt"));
            // No SOS boot entry is added without the support partition.
            Assert.DoesNotContain("SupportAssist OS Recovery", File.ReadAllText("C:\\/EFI\\Microsoft\\Boot\\BCD"));
            Assert.Equal("Legacy", Machine.BiosSettings["BootMode"]);
            Assert.DoesNotContain("CREATE_SOS_COPY_WIM", Progress());
            Assert.DoesNotContain("localManifests", File.ReadAllText("osri.log"));
        }

        [Fact]
        public void AFailedStepGivesFalseWithItsTag()
        {
            // Without PreCloudOSRI both flows refuse to start.
            Load("<boot from='USB' drive='E' readOnly='true'/>", UsbKey);
            StageKey("U:\\", "E:\\");
            var wrapper = Fresh();
            // Both flows return false with the tag set and leave disk 0 exactly as OldDisk.
            Assert.Equal(CloudOSRIMsgTag.PreImageRestoreFailed, Run(wrapper.CloudOSRI, false));
            Assert.Equal(CloudOSRIMsgTag.PreImageRestoreFailed, Run(wrapper.CloudOSRIForBiosConnect, false));
            Assert.Equal("S ESP 100 | - MSR 16 | C OS 204800", Layout());

            // No partition schema; no image on the key; no SOS image to build the support partition from (no tag).
            var failures = new (Action Break, CloudOSRIMsgTag Tag)[]
            {
                (() => File.Delete(Path.Combine(WorkFolder, "cloud", "Config", "partition_schema_manifest.xml")), CloudOSRIMsgTag.PartitionRecreatingError),
                (() => Directory.Delete(Path.Combine("U:\\", "osri", "os"), true), CloudOSRIMsgTag.ApplyImage),
                (() => File.Delete(Path.Combine("E:\\", "sources", "sos.wim")), CloudOSRIMsgTag.EmptyMessage),
            };
            // Each break is applied to a freshly loaded machine and key with a fresh wrapper, so
            // one failure does not leak into the next.
            foreach (var f in failures)
            {
                Load("<boot from='USB' drive='E' readOnly='true'/>", UsbKey);
                StageKey("U:\\", "E:\\");
                f.Break();
                wrapper = Fresh();
                wrapper.PreCloudOSRI();
                // The missing sos.wim case expects false while the tag stays EmptyMessage.
                Assert.Equal(f.Tag, Run(wrapper.CloudOSRI, false));
            }
        }

        /// <summary>The SOS image's apps moved to DELLSUPPORT, the image (without them) and boot.sdi in its sources, the logs copied.</summary>
        private static void AssertLocalSos(string dsp, string os)
        {
            Assert.True(File.Exists(Path.Combine(dsp, "apps", "bin", "osri.exe")));
            Assert.Equal("sdi", File.ReadAllText(Path.Combine(dsp, "sources", "boot.sdi")));
            // Lists index 1 of the built sos.wim: it keeps the Windows files but must no longer
            // hold /apps.
            string listing = Wimlib("dir", Path.Combine(dsp, "sources", "sos.wim"), "1");
            Assert.Contains("/Windows/System32/winload.efi", listing);
            Assert.DoesNotContain("/apps", listing);
            Assert.Equal("<log/>", File.ReadAllText(Path.Combine(dsp, "logs", "1-session.xml")));
            // The SOS working folder on the OS volume is removed once the build is done.
            Assert.False(Directory.Exists(Path.Combine(os, @"ProgramData\Torritix\Excalibur", "WimSOS")));
        }

        private static void AssertAuditMode(string os)
        {
            // AuditInstaller.exe comes from the audit archives StageKey puts in the program's
            // folder.
            Assert.True(File.Exists(Path.Combine(Path.Combine(os, @"torritix\audit"), "AuditInstaller.exe")));
            Assert.Contains("auditUser", File.ReadAllText(Path.Combine(Path.Combine(os, @"Windows\panther"), "unattend.xml")));
        }

        /// <summary>
        /// Asserts the flow's return value, then polls every 50 ms until m_progress.Count has
        /// stayed the same for four checks in a row (at least about 200 ms), and returns the tag
        /// the flow set.
        /// </summary>
        private CloudOSRIMsgTag Run(Flow flow, bool expected)
        {
            var tag = CloudOSRIMsgTag.EmptyMessage;
            Assert.Equal(expected, flow(ref tag));
            // Progress is delivered through BeginInvoke: wait until it has settled.
            for (int seen = -1, stable = 0; stable < 4; Thread.Sleep(50))
            {
                // seen starts at -1, so the first check always resets stable to 0.
                stable = m_progress.Count == seen ? stable + 1 : 0;
                seen = m_progress.Count;
            }
            return tag;
        }

        /// <summary>Per message tag (in enum order), each step with the highest value reported.</summary>
        private string Progress() => string.Join(" | ", m_progress.GroupBy(p => p.MsgTag).OrderBy(g => g.Key).Select(g => g.Key + ": " +
            string.Join(", ", g.GroupBy(p => p.StepName).OrderBy(s => s.Key).Select(s => s.Key + " " + s.Max(p => p.ProgressValue)))));

        /// <summary>
        /// Disk 0's partitions in offset order, as letter, label and size in MB; '-' stands for no
        /// letter and an empty label is shown as MSR. For example, the old 100 MB ESP on S shows as
        /// "S ESP 100".
        /// </summary>
        private static string Layout() => string.Join(" | ", Machine.Disk(0).Partitions.OrderBy(p => p.Offset).Select(p =>
            (p.DriveLetter == '\0' ? '-' : p.DriveLetter) + " " + (p.Label == "" ? "MSR" : p.Label) + " " + p.Size / Machine.MB));

        private CloudOSRIWrapper Fresh()
        {
            // Nulls the private static field behind Instance before reading Instance, so each call
            // gets a wrapper with no state from an earlier round; then routes its progress into
            // m_progress.
            typeof(CloudOSRIWrapper).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            var wrapper = CloudOSRIWrapper.Instance;
            wrapper.CloudRestoreUpdateProgressCallback = m_progress.Enqueue;
            return wrapper;
        }

        /// <summary>Loads the machine with disk 0 (chosen) and the schema in the cloud download folder (a Linux folder: see
        /// PartitionRecreationTests), and starts a fresh partition recreation.</summary>
        private void Load(string boot, string more, string schema = StandardSchema)
        {
            // A reload starts the internal disk's volumes afresh; the key's (E, U) and the RAM disk (Z) stay.
            new DirectoryInfo(".").GetDirectories().Where(d => d.Name.EndsWith(":\\") && "EUZ".IndexOf(d.Name[0]) < 0).ToList().ForEach(d => d.Delete(true));
            string cloud = Path.Combine(WorkFolder, "cloud");
            // Disk 0 is a 256 GB NVMe SSD holding OldDisk; boot and more add the boot source,
            // settings and further disks.
            LoadMachine(boot + "<setting name='sos.cloudDownloadFolder' value='" + cloud + "'/>" +
                "<disk number='0' model='SSD' serial='A' size='256G' bus='NVMe' media='SSD'>" + OldDisk + "</disk>" + more);
            // The schema is wrapped as the single default disk layout of the manifest.
            Write(Path.Combine(cloud, "Config", "partition_schema_manifest.xml"),
                "<PartitionManifest><Object><disklayouts><disklayout default='true'>" + schema + "</disklayout></disklayouts></Object></PartitionManifest>");
            // Signing comes after the final content is written.
            SignManifest(Path.Combine(cloud, "Config", "partition_schema_manifest.xml"));
            // Disk 0 is made the restore target before any flow runs.
            OSRIDiskDetector.ChooseDisk(0);
            ResetPartitionRecreation();
        }

        /// <summary>The restore's inputs: on the download volume the OS image (a tiny Windows tree with a WinRE image), a driver
        /// package and the answer-file template; on the boot volume the SOS image, boot files, BIOS tool, font, system picture,
        /// local manifest and logs; the audit tools in the program's folder.</summary>
        private void StageKey(string download, string boot)
        {
            string tree = Path.Combine(WorkFolder, "tree");
            // 3 MB of random bytes, seeded with 7 so every run gets the same content; random data
            // does not compress, which keeps the image large enough to split into 1 MiB parts.
            var noise = new byte[3 << 20];
            new Random(7).NextBytes(noise);
            Directory.CreateDirectory(Path.Combine(tree, "winre"));
            File.WriteAllBytes(Path.Combine(tree, "winre", "big.bin"), noise);
            string os = Path.Combine(tree, "os");
            foreach (string file in new[] { "System32\\bcdboot.exe", "System32\\ntoskrnl.exe", "System32\\winload.efi", "Boot\\EFI\\bootmgfw.efi" })
            {
                Write(Path.Combine(os, "Windows\\" + file), "MZ");
            }
            Directory.CreateDirectory(Path.Combine(os, "Windows\\System32\\Recovery"));
            // WinRE is captured uncompressed into the OS tree's Recovery folder before the OS tree
            // itself is captured.
            Wimlib("capture", Path.Combine(tree, "winre"), Path.Combine(os, "Windows\\System32\\Recovery", "winre.wim"), "WinRE", "--compress=none");
            Directory.CreateDirectory(Path.Combine(download, "osri", "os"));
            // The OS image on the download volume, with the Windows tree and winre.wim as index 1.
            Wimlib("capture", os, Path.Combine(download, "osri", "os", "install.wim"), "Windows");
            // Zip takes name and content pairs: the driver package holds net/net.inf and
            // net/net.sys.
            Zip(Path.Combine(download, "osri\\drivers", "net.zip"), "net/net.inf", "[Version]", "net/net.sys", "sys");
            Write(Path.Combine(download, @"osri\config", "unattend.xml"), "<unattend xmlns=\"urn:schemas-microsoft-com:unattend\"/>");

            // The SOS tree has an apps folder, which the local SOS build moves to the support
            // partition (see AssertLocalSos).
            Write(Path.Combine(tree, "sos", "apps", "bin", "osri.exe"), "MZ");
            Write(Path.Combine(tree, "sos", "Windows", "System32", "winload.efi"), "efi");
            Directory.CreateDirectory(Path.Combine(boot, "sources"));
            Wimlib("capture", Path.Combine(tree, "sos"), Path.Combine(boot, "sources", "sos.wim"), "SOS");
            Write(Path.Combine(boot, "sources", "boot.sdi"), "sdi");
            Write(Path.Combine(boot, "EFI", "Microsoft", "Boot", "Fonts", "wgl4_boot.ttf"), "font");
            Write(Path.Combine(boot, @"EFI\Boot\", "BCD"), ""); // the SOS store template: an empty store
            Write(Path.Combine(boot, "apps\\bin\\BiosUtil\\cctk.exe"), "MZ");
            Write(Path.Combine(boot, "OSRI\\", "system_image.png"), "png");
            // The local manifest goes wherever OSRILocalManifestHelper puts the current work
            // manifest for the boot volume.
            Write(Singleton<OSRILocalManifestHelper>.Instance.GetCurrentWorkManifestFile(boot), "<manifest/>");
            Write(Path.Combine(boot, "work", "logs", "1-session.xml"), "<log/>");

            // Both tool archives contain only AuditInstaller.exe.
            foreach (var tool in new[] { @"osri\audit\audit_util.zip", @"osri\mainos\installers.zip" })
            {
                string path = Path.Combine(Utils.ApplicationCurrentFolder, tool);
                m_appFiles.Add(path);
                Zip(path, "AuditInstaller.exe", "MZ");
            }
        }

        private static string Wimlib(params string[] args)
        {
            // Each argument is wrapped in single quotes and joined with spaces into one command
            // line.
            var psi = new ProcessStartInfo("wimlib-imagex", string.Join(" ", args.Select(a => "'" + a + "'")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (var process = Process.Start(psi))
            {
                // Standard output is read to the end before waiting, so a full output pipe cannot
                // stall the child; a nonzero exit fails the test with the error output, and the
                // output is returned for dir listings.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, process.StandardError.ReadToEnd());
                return output;
            }
        }

        private static void Write(string path, string content)
        {
            // Parent folders are created first, so callers can write deep paths on an empty drive
            // folder.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }

        private static void Zip(string path, params string[] entries)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Any existing archive is deleted first because Create mode requires a new file.
            File.Delete(path);
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // entries alternates entry name and text content, two items per entry.
                for (int i = 0; i < entries.Length; i += 2)
                {
                    using (var writer = new StreamWriter(zip.CreateEntry(entries[i]).Open()))
                    {
                        writer.Write(entries[i + 1]);
                    }
                }
            }
        }
    }
}
