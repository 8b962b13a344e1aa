/*
 * Tests OSRISysInfoManifestParser and OSRISysInfo. LoadUsbMachine builds an internal disk and a
 * USB key with boot files. The parser then locates systeminfo.xml under OSRI\Config on the boot
 * drive, writes platform IDs into it and reads it back. The last two tests use OSRISysInfo alone:
 * one checks how platform IDs are normalised for comparison, the other how
 * RegisterSupportForPlatform skips repeats.
 */
using System;
using System.IO;
using System.Xml.Linq;
using Xunit;

namespace OSRIUtils.Tests
{
    public class SysInfoTests : TestMachine
    {

        /// <summary>
        /// bootFrom sets the boot source. Drive E is the key's FAT32 BOOT volume, and F is an NTFS
        /// volume on the same key.
        /// </summary>
        private void LoadUsbMachine(string bootFrom)
        {
            LoadMachine(
                "<boot from=\"" + bootFrom + "\" drive=\"E\" />" +
                "<disk number=\"0\" model=\"SSD\" serial=\"A\" size=\"256G\" bus=\"NVMe\" media=\"SSD\">" +
                "  <partition size=\"200G\" type=\"" + Basic + "\" letter=\"C\" fs=\"NTFS\" label=\"OS\" /></disk>" +
                "<disk number=\"1\" model=\"Key\" serial=\"B\" size=\"32G\" bus=\"USB\" media=\"Unspecified\" internal=\"false\">" +
                "  <partition size=\"2G\" type=\"" + Basic + "\" letter=\"E\" fs=\"FAT32\" label=\"BOOT\" />" +
                "  <partition size=\"20G\" type=\"" + Basic + "\" letter=\"F\" fs=\"NTFS\" label=\"OSRI\" /></disk>");
            PutBootFile('C');
            PutBootFile('E');
        }

        /// <summary>The UEFI boot file at the path OSRIUtilities.GetBootableDriveName forms, E:\EFI\Boot\bootx64.efi: on Linux
        /// a name in the current directory, not a file of the volume directory "E:\".</summary>
        private static void PutBootFile(char letter)
        {
            File.WriteAllText(letter + ":\\EFI\\Boot\\bootx64.efi", "efi");
        }

        [Fact]
        public void UpdateOsSysInfoFileRegistersPlatformsInTheKeysSystemInfo()
        {
            LoadUsbMachine("USB");
            var parser = OSRISysInfoManifestParser.Instance;

            Assert.True(OSRISysInfoManifestParser.GetSysInfoPath(out string path));
            // The path is on the boot drive E, not on the key's NTFS volume F.
            Assert.Equal(Path.Combine("E:\\", "OSRI\\Config\\systeminfo.xml"), path);
            // The file does not exist yet, so there is no system info.
            Assert.Null(parser.GetOSRISystemInfo());

            // With no argument the machine's own platform, 0A1B, is registered. 0x0C2Dh is then
            // added as written, and 0c2d, the same ID, is not added again.
            Assert.True(parser.UpdateOsSysInfoFile());
            Assert.True(parser.UpdateOsSysInfoFile("0x0C2Dh"));
            Assert.True(parser.UpdateOsSysInfoFile("0c2d"));

            Assert.Equal("0A1B,0x0C2Dh", (string)XDocument.Parse(File.ReadAllText(path)).Root.Element("AdditionalSupportedPlatforms"));
            var info = parser.GetOSRISystemInfo();
            // Support() without an ID checks the machine's own platform.
            Assert.True(info.Support());
            Assert.True(info.Support("0C2D"));
            Assert.Equal(path, OSRISysInfoManifestParser.GetOSRISysInfoPathFromPluggedInDisk());
        }

        [Fact]
        public void WithoutAnExternalBootDriveThereIsNoSystemInfo()
        {
            LoadUsbMachine("Local");
            var parser = OSRISysInfoManifestParser.Instance;

            // Booted locally, there is no external boot drive, so there is no path and nothing to
            // update.
            Assert.False(OSRISysInfoManifestParser.GetSysInfoPath(out string path));
            Assert.Equal("", path);
            Assert.Null(parser.GetOSRISystemInfo());
            Assert.False(parser.UpdateOsSysInfoFile("0A1B"));

            // Without E's boot file, no plugged-in disk yields a path.
            File.Delete("E:\\EFI\\Boot\\bootx64.efi");
            Assert.Equal("", OSRISysInfoManifestParser.GetOSRISysInfoPathFromPluggedInDisk());
        }

        [Fact]
        public void PlatformIdsMatchIgnoringCasePrefixSuffixAndSeparators()
        {
            LoadMachine("", "platformId=\"0A1B\"");
            // The IDs mix case, 0x and h markers, and comma, tab, line-break, space and underscore
            // separators.
            var info = new OSRISysInfo { BiosID = "0x0a1b_A03", AdditionalSupportedPlatforms = " 0C2D,\t0x0E3Fh\r\n0777 08AA_09BB " };

            // IsSameTo compares only with BiosID: both parts of 0x0a1b_A03 match, while 0C2D from
            // the additional list does not.
            Assert.True(info.IsSameTo());
            Assert.True(info.IsSameTo("0A1Bh"));
            Assert.True(info.IsSameTo("A03"));
            Assert.False(info.IsSameTo("0C2D"));

            foreach (string id in new[] { "0c2d", "0E3F", "0x0e3f", "0777h", "08aa", "09BB" })
            {
                Assert.True(info.IsSupportedPlatform(info.AdditionalSupportedPlatforms, id), id);
                Assert.True(info.Support(id), id);
            }
            // 0E3 is only a prefix of 0E3F, so a whole ID must match.
            Assert.False(info.Support("0E3"));
            Assert.False(info.Support("1234"));
            Assert.False(info.IsSupportedPlatform(" ", "0A1B"));
            // An empty OSRISysInfo supports nothing, not even the machine's 0A1B.
            Assert.False(new OSRISysInfo().Support("0A1B"));
        }

        [Fact]
        public void RegisterSupportForPlatformAddsAPlatformOnce()
        {
            var info = new OSRISysInfo { BiosID = "0A1B" };

            info.RegisterSupportForPlatform("0C2D");
            info.RegisterSupportForPlatform("0x0c2dh");
            info.RegisterSupportForPlatform("0A1B");
            info.RegisterSupportForPlatform("0E3F");

            // 0x0c2dh repeats 0C2D and 0A1B is the BiosID, so only two IDs are kept, each in the
            // form first given.
            Assert.Equal("0C2D,0E3F", info.AdditionalSupportedPlatforms);
            Assert.Throws<ArgumentException>(() => info.RegisterSupportForPlatform(""));
            Assert.Throws<ArgumentException>(() => info.RegisterSupportForPlatform(null));
            // A blank path makes SaveToFile return false.
            Assert.False(info.SaveToFile(" "));
        }
    }
}
