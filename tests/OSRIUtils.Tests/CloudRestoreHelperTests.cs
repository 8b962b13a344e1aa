/*
 * Tests CloudOSRIWrapper members on a simulated machine booted from a USB key. Load builds the
 * disks, and CloudRestoreState.Fresh gives a wrapper, with the OS partition recorded when a drive
 * is passed. Each test then checks the files, machine settings or BIOS settings the call leaves
 * behind. Paths such as "C:\\/Windows…" are compared exactly as the simulated host returns them,
 * mixed separators included. Machine.Settings holds switches the calls read ("usmt", the boot-mode
 * switch); some tests clear it midway to change behaviour.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using SimulatedHost;
using Xunit;

namespace OSRIUtils.Tests
{
    /// <summary>The CloudOSRIWrapper members callers use on their own; the OS partition stands for the one a restore flow recorded.</summary>
    public class CloudRestoreHelperTests : TestMachine
    {
        /// <summary>
        /// Image language properties: de-DE is always the first language, {0} fills the second and
        /// {1} the default. For example, "en-US","de-DE" gives de-DE, en-US and default de-DE.
        /// </summary>
        private const string Languages = "--image-property WINDOWS/LANGUAGES/LANGUAGE=de-DE --image-property \"WINDOWS/LANGUAGES/LANGUAGE[2]={0}\" " +
                                         "--image-property WINDOWS/LANGUAGES/DEFAULT={1}";

        [Fact]
        public void ApplyOSImageAppliesTheImageWithProgressAndSetsItsLanguage()
        {
            Load();
            // C:\ is recorded as the OS partition the image is applied to.
            var w = CloudRestoreState.Fresh("C:\\");
            var progress = new ConcurrentQueue<CloudOSRIProgressArgument>();
            // Every progress report is queued so the test can read them all after ApplyOSImage
            // returns.
            w.CloudRestoreUpdateProgressCallback = progress.Enqueue;
            // Builds a WIM holding ntoskrnl.exe and a.txt, then selects its index 1.
            w.SetOSImagePath(Tuple.Create(CloudRestoreState.Wim("os.wim", "", "Windows\\System32\\ntoskrnl.exe", "a.txt"), 1));
            w.SetSystemCultureName("de-DE");

            Assert.True(w.ApplyOSImage());
            Assert.Equal(new[] { "C:\\/Windows\\System32\\ntoskrnl.exe", "C:\\/a.txt" }, Directory.GetFiles("C:\\").OrderBy(f => f, StringComparer.Ordinal));
            // The culture goes into SKUIntlDefaults and the target volume into
            // SKUIntlDefaults.Image.
            Assert.Equal("de-DE C:\\", Machine.Setting("SKUIntlDefaults") + " " + Machine.Setting("SKUIntlDefaults.Image"));
            var seen = CloudRestoreState.Settle(progress);
            Assert.All(seen, p => Assert.Equal(CloudOSRIMsgTag.ApplyImage, p.MsgTag));
            Assert.Contains(seen, p => p.StepName == CloudOSRIStepNames.APPLY_OS_IMAGE_WORKING && p.ProgressValue == 100);
            Assert.Contains(seen, p => p.StepName == CloudOSRIStepNames.APPLY_OS_IMAGE_SETUPUI && p.ProgressValue == 100);

            // A missing image file makes the apply fail.
            w.SetOSImagePath(Tuple.Create("missing.wim", 1));
            Assert.False(w.ApplyOSImage());
        }

        [Fact]
        public void SetSetupUIPassesOnlyAPlainCultureNameToDism()
        {
            Load();
            // Puts a kernel file on C so that it looks like an installed OS.
            Put("C:\\/Windows\\System32\\ntoskrnl.exe", "k");
            var w = CloudRestoreState.Fresh();
            // Without a culture argument, en-US is set.
            w.SetSetupUI("C:\\");
            Assert.Equal("en-US", Machine.Setting("SKUIntlDefaults"));
            w.SetSetupUI("C:\\", "ja-JP");
            Assert.Equal("ja-JP", Machine.Setting("SKUIntlDefaults"));
            // An empty name, one with a shell operator and one with an extra option are each
            // refused, leaving the earlier ja-JP in place.
            foreach (string refused in new[] { "", "de-DE & format C:", "fr-FR /Image:D:\\" })
            {
                w.SetSetupUI("C:\\", refused);
                Assert.Equal("ja-JP", Machine.Setting("SKUIntlDefaults"));
            }
        }

        [Fact]
        public void GetOSImageTakesTheFirstWimOfTheKeysOsriOsFolderElseTheFirstPartOfASplitImage()
        {
            Load();
            var w = CloudRestoreState.Fresh();
            var tag = CloudOSRIMsgTag.EmptyMessage;
            // F is not known until CheckUSBStick has run.
            Assert.Equal("", w.GetOSImage());                          // the key's NTFS volume is not known yet
            Assert.True(w.CheckUSBStick(null, ref tag));
            Assert.Equal("", w.GetOSImage());                          // no osri\os folder

            // install2.swm is written before install.swm, yet install.swm is chosen, so the choice
            // does not follow write order.
            Directory.CreateDirectory("F:\\/osri/os/split");
            File.WriteAllText("F:\\/osri/os/split/install2.swm", "2");
            File.WriteAllText("F:\\/osri/os/split/install.swm", "1");
            Assert.Equal("F:\\/osri/os/split/install.swm", w.GetOSImage());
            // A .wim directly in osri\os is chosen over the split parts.
            File.WriteAllText("F:\\/osri/os/install.wim", "w");
            Assert.Equal("F:\\/osri/os/install.wim", w.GetOSImage());
        }

        [Fact]
        public void SetupSOSBCDCopiesTheKeysBootFilesWithoutItsStoreIntoTheEspAndItsSosFolder()
        {
            Load();
            Put("E:\\/EFI\\/Microsoft\\Boot\\bootmgfw.efi", "usb bootmgr");
            Put("E:\\/EFI\\/Microsoft\\Boot\\BCD", "usb store");
            Put("E:\\/EFI\\Boot\\/bootx64.efi", "usb boot");
            Put("S:\\/EFI\\/Microsoft\\Boot\\BCD", "esp store");
            Put("S:\\/EFI\\Microsoft\\boot\\bootmgfw.efi", "esp bootmgr");

            // Afterwards the ESP's boot manager comes from the key, but the ESP keeps its own
            // store. The key's bootx64.efi and the ESP's previous boot manager end up in the SOS
            // folder.
            Assert.True(CloudRestoreState.Fresh().SetupSOSBCD("S:\\", "E:\\"));
            Assert.Equal("usb bootmgr", File.ReadAllText("S:\\/EFI\\/Microsoft\\Boot\\bootmgfw.efi"));
            Assert.Equal("esp store", File.ReadAllText("S:\\/EFI\\/Microsoft\\Boot\\BCD"));
            Assert.Equal("usb boot", File.ReadAllText("S:\\/EFI\\Dell\\SOS\\/bootx64.efi"));
            Assert.Equal("esp bootmgr", File.ReadAllText("S:\\/EFI\\Dell\\SOS\\bootmgfw.efi"));

            // Q is not a drive, so the setup fails.
            Assert.False(CloudOSRIWrapper.Instance.SetupSOSBCD("S:\\", "Q:\\"));
        }

        [Fact]
        public void SetUEFIBootModeSetsUefiNoLegacyRomAndSecureBootUnlessDisabledOrTheBiosToolIsMissing()
        {
            // With the disable switch set, the call returns 0 and leaves BootMode at Legacy.
            Load("<setting name='feature.osri.bootmodectl.disabled' value='true'/><bios name='BootMode' value='Legacy'/>");
            var w = CloudRestoreState.Fresh();
            Assert.Equal(0, w.SetUEFIBootMode());
            Assert.Equal("Legacy", Machine.BiosSettings["BootMode"]);

            Machine.Settings.Clear();
            Assert.Equal(0, w.SetUEFIBootMode());
            // Sorted by key, so the expected string does not depend on the order in which the
            // settings were written.
            Assert.Equal("BootMode=UEFI LegacyROM=Disabled SecureBoot=Enabled", string.Join(" ", Machine.BiosSettings.OrderBy(b => b.Key).Select(b => b.Key + "=" + b.Value)));

            File.Delete("E:\\/apps\\bin\\BiosUtil\\cctk.exe");
            // Without the BIOS tool on E, the call returns 1.
            Assert.Equal(1, w.SetUEFIBootMode());
        }

        [Fact]
        public void CreateCatalogCatalogsTheMountedImageAndRemovesTheMountFolder()
        {
            Load();
            var w = CloudRestoreState.Fresh("C:\\");
            // Without an image there is nothing to catalog, so null is returned.
            Assert.Null(w.CreateCatalog());                            // no image

            w.SetOSImagePath(Tuple.Create(Path.GetFullPath(CloudRestoreState.Wim("os.wim", "", "Windows\\System32\\ntoskrnl.exe", "a.txt")), 1));
            string catalog = w.CreateCatalog();

            Assert.Equal("C:\\/Do_Not_Delete/USMT\\WimTemp/Win.clg", catalog);
            var files = XDocument.Parse(File.ReadAllText(catalog)).Root.Elements("file").Select(f => (string)f.Attribute("path"));
            Assert.Equal(new[] { "a.txt", "Windows\\System32\\ntoskrnl.exe" }, files);
            // Only the catalog file is left in WimTemp, so the mount folder has been removed.
            Assert.Equal(new[] { catalog }, Directory.GetFileSystemEntries("C:\\/Do_Not_Delete/USMT\\WimTemp"));
        }

        [Fact]
        public void TheImageLanguageIsTheCultureIfTheImageHasItElseEnUsElseTheImageDefault()
        {
            Load("<setting name='usmt' value='true'/>");
            var w = CloudRestoreState.Fresh();
            string withEnUs = CloudRestoreState.Wim("en.wim", string.Format(Languages, "en-US", "de-DE"), "a.txt");
            string withoutEnUs = CloudRestoreState.Wim("fr.wim", string.Format(Languages, "fr-FR", "fr-FR"), "a.txt");
            // A culture the image has is returned as given, letter case included.
            Assert.Equal("DE-de", w.GetImageSupportLanguage("DE-de", withEnUs));
            // A culture missing from the image falls back to en-US when the image has en-US; an
            // empty culture does the same.
            Assert.Equal("en-US", w.GetImageSupportLanguage("ja-JP", withEnUs));
            Assert.Equal("en-US", w.GetImageSupportLanguage("", withEnUs));
            // With no en-US in the image, its default language fr-FR is used.
            Assert.Equal("fr-FR", w.GetImageSupportLanguage("ja-JP", withoutEnUs));
            // An unreadable image gives null.
            Assert.Null(w.GetImageSupportLanguage("de-DE", "missing.wim"));

            // The setter asks the restore image when USMT migrates the user's data; no image gives en-US.
            w.SetOSImagePath(Tuple.Create(withoutEnUs, 1));
            // With "usmt" set, the setter checks the value against the image.
            w.SystemCultureName = "de-DE";
            Assert.Equal("de-DE", w.SystemCultureName);
            w.SystemCultureName = "ja-JP";
            Assert.Equal("fr-FR", w.SystemCultureName);
            w.SetOSImagePath(Tuple.Create("missing.wim", 1));
            w.SystemCultureName = "ja-JP";
            Assert.Equal("en-US", w.SystemCultureName);
            // Without "usmt", the setter keeps the value as given.
            Machine.Settings.Clear();
            w.SystemCultureName = "ja-JP";
            Assert.Equal("ja-JP", w.SystemCultureName);
        }

        [Fact]
        public void DownloadSystemImageSavesThePictureIntoPostOsriAndLogsAnInvalidUrl()
        {
            Load();
            var w = CloudRestoreState.Fresh("C:\\");
            File.WriteAllText("picture.png", "PNG");
            const string Target = "C:\\/ProgramData\\Dell\\SARemediation/POSTOSRI\\/system_image.png";

            // A value that is not a URL writes nothing and logs "downloadPath invalid".
            w.DownloadSystemImage("no url");
            Assert.False(File.Exists(Target));
            Assert.Contains("downloadPath invalid", File.ReadAllText("osri.log"));
            w.DownloadSystemImage(new Uri(Path.GetFullPath("picture.png")).AbsoluteUri);
            Assert.Equal("PNG", File.ReadAllText(Target));
        }

        [Fact]
        public void SaveAppSessionFileWritesTheSessionAndTheBackupHistoryIntoPostOsri()
        {
            Load();
            // Of the two XML logs, only the one named "*-backup.xml" is expected to be copied.
            Put("E:\\/work/logs/1-backup.xml", "<history/>");
            Put("E:\\/work/logs/notes.xml", "<notes/>");
            CloudRestoreState.Fresh("C:\\").SaveAppSessionFile();

            const string PostOsri = "C:\\/ProgramData\\Dell\\SARemediation/POSTOSRI\\";
            Assert.Equal(new[] { PostOsri + "/1-backup.xml", PostOsri + "/AppSession.xml" }, Directory.GetFiles(PostOsri).OrderBy(f => f, StringComparer.Ordinal));
            var session = XDocument.Parse(File.ReadAllText(PostOsri + "/AppSession.xml")).Root;
            Assert.True((bool)session.Attribute("completed") && (string)session.Attribute("serviceTag") == "TAG1234");
        }

        /// <summary>Booted from the USB key E (FAT32, with the BIOS tool) that has the NTFS volume F; disk 0 with ESP S and OS C.</summary>
        private void Load(string settings = "")
        {
            // The boot element makes E the drive the machine booted from; the extra settings come
            // before the disks.
            LoadMachine("<boot from='USB' drive='E'/>" + settings +
                DiskXml.Disk(0, "256G", DiskXml.Part(TestMachine.Esp, "100M", "ESP", "S", "FAT32") + DiskXml.Part(TestMachine.Basic, "200G", "OS", "C")) +
                "<disk number='1' model='Key' serial='K' size='64G' bus='USB' media='Unspecified' internal='false'>" +
                "<partition size='8G' letter='E' fs='FAT32'><file path='apps\\bin\\BiosUtil\\cctk.exe'>cctk</file></partition>" +
                "<partition size='8G' letter='F' fs='NTFS'/></disk>");
        }

        private static void Put(string path, string content)
        {
            // Creates the parent folders first, so nested paths can be written in one call.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }
    }
}
