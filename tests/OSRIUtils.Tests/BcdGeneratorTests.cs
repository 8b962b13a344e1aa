/*
 * Tests the BCD generator on a simulated PC. Each test builds the machine with LoadPc, calls one
 * BCDGenerator.Instance method, and reads the resulting store files back as XML. Load, Obj and Val
 * turn an object's element into a plain string, so one Assert.Equal can check it. Some tests edit
 * a store through Save before the call, to plant entries the method must change or remove. Most
 * tests call GenerateBCD first, because the other methods work on a system store that must already
 * exist.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace OSRIUtils.Tests
{
    public class BcdGeneratorTests : TestMachine
    {
        /// <summary>
        /// Object ids the tests look up. Obj compares ids with OrdinalIgnoreCase, so these
        /// lowercase forms also match ids the generator writes in upper case.
        /// </summary>
        private const string BootMgr = "{9dea862c-5cdd-4e70-acc1-f32b344d4795}";
        private const string FwBootMgr = "{a5a30fa2-3d06-4e9f-b5f4-a01df9d1fcba}";
        private const string MemDiag = "{b2721d73-1db4-4c62-bf78-c548a880142d}";
        private const string SosOptions = "{492933ee-cd0d-11e1-9b66-d4bed91b7fc5}";
        private const string Usb = "{9e171e61-a72f-47c3-8a55-23a601c746fe}";
        /// <summary>
        /// Both stores sit on the simulated ESP letter S; Path.Combine gives
        /// "S:\EFI\Microsoft\Boot\BCD" for the system store.
        /// </summary>
        private static readonly string SystemStore = Path.Combine("S:\\", @"EFI\Microsoft\Boot\BCD");
        private static readonly string SosStore = Path.Combine("S:\\", @"EFI\Dell\SOS\BCD");

        /// <summary>ESP S (empty SOS store), OS C with the boot programs and boot files, WINRETOOLS, DELLSUPPORT D, USB key E.</summary>
        private void LoadPc(string espFiles = "", bool uefi = true)
        {
            // The ESP starts with an empty file at the SOS store path, so a failed CreateSOSEntry
            // can be detected by its length staying 0. espFiles is placed inside the ESP
            // partition. The letterless WINRETOOLS partition is third on disk 0, which the WinRE
            // test expects as Partition3. The D partition holds the path the SOS loader is
            // expected to use.
            string body =
                "<disk number=\"0\" model=\"SSD\" serial=\"A\" size=\"256G\" bus=\"NVMe\" media=\"SSD\">" +
                "  <partition size=\"100M\" type=\"" + Esp + "\" letter=\"S\" fs=\"FAT32\" label=\"ESP\">" +
                "    <file path=\"EFI\\Dell\\SOS\\BCD\"></file>" + espFiles + "</partition>" +
                "  <partition size=\"200G\" letter=\"C\" fs=\"NTFS\" label=\"OS\">" +
                "    <file path=\"Windows\\System32\\bcdboot.exe\">x</file><file path=\"Windows\\System32\\bcdedit.exe\">x</file>" +
                "    <file path=\"Windows\\Boot\\EFI\\bootmgfw.efi\">bm</file><file path=\"Windows\\Boot\\EFI\\memtest.efi\">mt</file>" +
                "  </partition>" +
                "  <partition size=\"1G\" type=\"" + Rec + "\" fs=\"NTFS\" label=\"WINRETOOLS\" />" +
                "  <partition size=\"10G\" type=\"" + Rec + "\" letter=\"D\" fs=\"NTFS\" label=\"DELLSUPPORT\" /></disk>" +
                "<disk number=\"1\" model=\"Key\" serial=\"K\" size=\"64G\" bus=\"USB\" media=\"Unspecified\" internal=\"false\">" +
                "  <partition size=\"60G\" letter=\"E\" fs=\"FAT32\" label=\"OSRI\" /></disk>";
            // The uefi flag is written as the text "true" or "false"; false makes
            // SetNextBootTarget refuse to run.
            LoadMachine(body, "platformId=\"0A1B\" serviceTag=\"TAG1234\" memory=\"16G\" uefi=\"" + (uefi ? "true" : "false") + "\"");
            // Runs after LoadMachine, because the disk it picks must already exist.
            OSRIDiskDetector.ChooseDisk(0);
        }

        // Through streams: XDocument would read "S:\..." as a URI.
        private static XDocument Load(string file)
        {
            using (var stream = File.OpenRead(file))
            {
                return XDocument.Load(stream);
            }
        }

        /// <summary>
        /// Writes through a stream for the same reason as Load; File.Create truncates the old
        /// store, so the edited document replaces it whole.
        /// </summary>
        private static void Save(XDocument store, string file)
        {
            using (var stream = File.Create(file))
            {
                store.Save(stream);
            }
        }

        /// <summary>
        /// Rereads the file on every call, so it always sees the latest write. It gives null when
        /// no object has the id, and throws when two objects share it, which fails any test that
        /// ends up with duplicates.
        /// </summary>
        private static XElement Obj(string store, string id)
        {
            return Load(store).Root.Elements("object")
                .SingleOrDefault(o => string.Equals((string)o.Attribute("id"), id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The element's value as text: object lists joined by ",", devices as "type:[parent]path,options".</summary>
        private static string Val(XElement obj, uint type)
        {
            // The type is matched as "0x" plus eight upper-case hex digits, so 0x250000C2 must
            // appear in the store exactly as "0x250000C2".
            var e = obj.Elements("element").SingleOrDefault(x => (string)x.Attribute("type") == "0x" + type.ToString("X8"));
            if (e == null)
            {
                return null;
            }
            switch ((string)e.Attribute("kind"))
            {
                case "objectlist":
                    return string.Join(",", e.Elements("id").Select(i => i.Value));
                case "device":
                    // For example, deviceType 4, parentPath D:\, path \sources\sos.wim and options
                    // SosOptions give "4:[D:\]\sources\sos.wim,{492933ee-…}". Without a parent and
                    // with empty options, the result is just "2:C:\".
                    return e.Attribute("deviceType").Value + ":" + (e.Attribute("parentPath") == null ? ""
                        : "[" + e.Attribute("parentPath").Value + "]") + e.Attribute("path").Value
                        + (e.Attribute("additionalOptions").Value.Length > 0 ? "," + e.Attribute("additionalOptions").Value : "");
                default:
                    // Any other kind yields its value attribute, or null when that attribute is
                    // absent.
                    return (string)e.Attribute("value");
            }
        }

        /// <summary>
        /// Gives an empty string when nothing has been logged yet, so Contains and DoesNotContain
        /// checks never hit a missing file.
        /// </summary>
        private static string Log => File.Exists("osri.log") ? File.ReadAllText("osri.log") : "";

        [Fact]
        public void GenerateBcdCopiesTheBootFilesAndWritesTheLoaderOfTheOs()
        {
            LoadPc();

            // Drive letters are passed without a colon here; a later test passes "C:\" and "S:\"
            // and also succeeds.
            Assert.True(BCDGenerator.Instance.GenerateBCD("C", "S"));

            // The boot manager is copied from C:\Windows\Boot\EFI, where LoadPc put the content
            // "bm".
            Assert.Equal("bm", File.ReadAllText(Path.Combine("S:\\", @"EFI\Microsoft\Boot\bootmgfw.efi")));
            // Reads the loader id out of the boot manager object, then looks that id up as an
            // object of its own.
            string loader = Val(Obj(SystemStore, BootMgr), 0x23000003);
            Assert.Equal("2:C:\\", Val(Obj(SystemStore, loader), 0x21000001));
            Assert.Equal(@"\windows\system32\winload.efi", Val(Obj(SystemStore, loader), 0x12000002));
        }

        [Fact]
        public void GenerateBcdFailsForAMissingDriveOrAFailingBcdboot()
        {
            LoadPc();

            // T is not a drive on this machine.
            Assert.False(BCDGenerator.Instance.GenerateBCD("C", "T"));
            Assert.False(BCDGenerator.Instance.GenerateBCD("D", "S")); // no bcdboot.exe on D: it cannot start
            // Neither failed call may leave a system store behind.
            Assert.False(File.Exists(SystemStore));
        }

        [Fact]
        public void CreateSosEntryWritesTheRamdiskOptionsLoaderBootManagerAndMemoryTester()
        {
            LoadPc();
            Assert.True(BCDGenerator.Instance.GenerateBCD("C:\\", "S:\\"));

            // The id is given in upper case, and the returned id is expected in lower case.
            Assert.True(BCDGenerator.Instance.CreateSOSEntry("{09C405CC-9EC4-11E5-9B46-5CE0C5654D7A}", SosStore, "C:\\", "S:\\", out string id, "de-DE"));

            Assert.Equal("{09c405cc-9ec4-11e5-9b46-5ce0c5654d7a}", id);
            var options = Obj(SosStore, SosOptions);
            Assert.Equal(@"\sources\boot.sdi", Val(options, 0x32000004));
            // D:\ is the letter of the 10G recovery partition set up in LoadPc.
            Assert.Equal("2:D:\\", Val(options, 0x31000003));

            var loader = Obj(SosStore, id);
            Assert.Equal(@"\windows\system32\winload.efi", Val(loader, 0x12000002));
            Assert.Equal("Torritix SupportAssist OS Recovery", Val(loader, 0x12000004));
            Assert.Equal("de-DE", Val(loader, 0x12000005));
            Assert.Equal("2", Val(loader, 0x15000065)); // display message
            Assert.Equal("{6efb52bf-1766-41db-a6b3-0ee5eff72bd7}", Val(loader, 0x14000006));
            // Both device elements name the same WIM on D, with SosOptions as the options object.
            Assert.Equal("4:[D:\\]\\sources\\sos.wim," + SosOptions, Val(loader, 0x11000001));
            Assert.Equal("4:[D:\\]\\sources\\sos.wim," + SosOptions, Val(loader, 0x21000001));
            Assert.Equal(new[] { @"\Windows", "0", "1", "true" },
                new[] { Val(loader, 0x22000002), Val(loader, 0x25000020), Val(loader, 0x250000C2), Val(loader, 0x26000022) });

            var manager = Obj(SosStore, BootMgr);
            Assert.Equal(@"\EFI\Torritix\SOS\bootmgfw.efi", Val(manager, 0x12000002));
            Assert.Equal("de-DE", Val(manager, 0x12000005));
            Assert.Equal("2:S:\\", Val(manager, 0x11000001));
            // The same loader id is expected in three of the boot manager's elements.
            Assert.Equal(new[] { id, id, id, MemDiag, "30" },
                new[] { Val(manager, 0x23000003), Val(manager, 0x23000006), Val(manager, 0x24000001), Val(manager, 0x24000010), Val(manager, 0x25000004) });

            var memdiag = Obj(SosStore, MemDiag);
            Assert.Equal(@"\EFI\Microsoft\Boot\memtest.efi", Val(memdiag, 0x12000002));
            Assert.Equal("Windows Memory Diagnostic", Val(memdiag, 0x12000004));
            Assert.Equal("2:S:\\", Val(memdiag, 0x11000001));
        }

        [Fact]
        public void CreateSosEntryRefusesAnInvalidGuidAndGivesAnEmptyOneANewGuid()
        {
            LoadPc();

            // The invalid id is rejected before anything is written, so the store LoadPc created
            // empty is still 0 bytes long.
            Assert.False(BCDGenerator.Instance.CreateSOSEntry("not-a-guid", SosStore, "C:\\", "S:\\", out _));
            Assert.Equal(0, new FileInfo(SosStore).Length);

            // An empty id makes the method create a new, non-empty GUID, which the boot manager
            // then points to.
            Assert.True(BCDGenerator.Instance.CreateSOSEntry("", SosStore, "C:\\", "S:\\", out string id));
            Assert.True(Guid.TryParse(id, out Guid guid) && guid != Guid.Empty);
            Assert.Equal(id, Val(Obj(SosStore, BootMgr), 0x23000003));
        }

        [Fact]
        public void CreateSosEntryFromMainOsFindsTheEspByItsFilesOrTakesTheGivenOne()
        {
            // The ESP gets a boot manager and a second store; the first call passes no ESP and has
            // to find S by these files.
            LoadPc("<file path=\"EFI\\Microsoft\\Boot\\bootmgfw.efi\">bm</file><file path=\"EFI\\Other\\BCD\"></file>");
            string other = Path.Combine("S:\\", @"EFI\Other\BCD");

            Assert.True(BCDGenerator.Instance.CreateSOSEntryFromMainOS(SosStore, "C:\\"));
            Assert.True(BCDGenerator.Instance.CreateSOSEntryFromMainOS(other, "C:\\", "S:\\", 0));
            // A repeat call on the same store must not add a second object of this type, which the
            // next assertion checks.
            Assert.True(BCDGenerator.Instance.CreateSOSEntryFromMainOS(SosStore, "C:\\")); // {default} is the loader made before
            Assert.Single(Load(SosStore).Root.Elements("object"), o => (string)o.Attribute("type") == "0x10200003");

            // Both stores are expected to end up with the same fixed loader GUID and the same
            // D-based device.
            foreach (string store in new[] { SosStore, other })
            {
                Assert.Equal("2:S:\\", Val(Obj(store, BootMgr), 0x11000001));
                Assert.Equal("{09c405cc-9ec4-11e5-9b46-5ce0c5654d7a}", Val(Obj(store, BootMgr), 0x23000003));
                Assert.Equal("4:[D:\\]\\sources\\sos.wim," + SosOptions, Val(Obj(store, "{09c405cc-9ec4-11e5-9b46-5ce0c5654d7a}"), 0x21000001));
            }
        }

        [Fact]
        public void CreateWinREEntryBootsWinreWimOfTheWinretoolsPartition()
        {
            LoadPc();

            // An empty id again gets a new GUID, returned through id.
            Assert.True(BCDGenerator.Instance.CreateWinREEntry("", SosStore, "C:\\", out string id));

            var loader = Obj(SosStore, id);
            Assert.Equal("Windows Recovery Environment", Val(loader, 0x12000004));
            string device = Val(loader, 0x21000001);
            Assert.StartsWith(@"4:[\Device\Harddisk0\Partition3]\Recovery\WindowsRE\Winre.wim,", device);
            // The options object's id is the text after the comma in the device string.
            var options = Obj(SosStore, device.Substring(device.IndexOf(',') + 1));
            Assert.Equal(@"\Recovery\WindowsRE\boot.sdi", Val(options, 0x32000004));
            Assert.Equal(@"2:\Device\Harddisk0\Partition3", Val(options, 0x31000003));

            Assert.False(BCDGenerator.Instance.CreateWinREEntry("{bad", SosStore, "C:\\", out _));
        }

        [Fact]
        public void DisableWinREDeletesTheRecoverySequenceOfTheDefaultLoader()
        {
            LoadPc();
            Assert.True(BCDGenerator.Instance.GenerateBCD("C", "S"));
            string loader = Val(Obj(SystemStore, BootMgr), 0x23000003);
            var store = Load(SystemStore);
            // Plants an object list on the default loader, so DisableWinRE has something to
            // delete.
            store.Root.Elements("object").Single(o => (string)o.Attribute("id") == loader).Add(XElement.Parse(
                "<element type=\"0x14000008\" kind=\"objectlist\"><id>{11111111-2222-3333-4444-555555555555}</id></element>"));
            Save(store, SystemStore);

            Assert.True(BCDGenerator.Instance.DisableWinRE());
            Assert.Null(Val(Obj(SystemStore, loader), 0x14000008));
            // A second call finds nothing left to delete and returns false.
            Assert.False(BCDGenerator.Instance.DisableWinRE());
        }

        [Fact]
        public void DumpBcdObjectLogsTheListingAndRefusesGuidsWithSpacesOrQuotes()
        {
            LoadPc();
            Assert.True(BCDGenerator.Instance.GenerateBCD("C", "S"));

            // "{memdiag}" is accepted, and its listing is logged with the MemDiag GUID as
            // identifier.
            BCDGenerator.Instance.DumpBCDObject("{memdiag}", "C:\\", SystemStore);
            Assert.Contains("identifier              " + MemDiag, Log);

            // Each of the three calls puts a space or a quote into the id or store argument. All
            // must be refused, so no boot manager listing reaches the log.
            BCDGenerator.Instance.DumpBCDObject("{bootmgr} /v", "C:\\", SystemStore);
            BCDGenerator.Instance.DumpBCDObject("\"{bootmgr}\"", "C:\\", SystemStore);
            BCDGenerator.Instance.DumpBCDObject("{bootmgr}", "C:\\", SystemStore + "\" /enum {bootmgr}");
            Assert.DoesNotContain("Windows Boot Manager", Log);
        }

        [Fact]
        public void SetNextBootTargetRecreatesTheUsbEntryLastInDisplayOrderAndAsBootSequence()
        {
            LoadPc();
            Assert.True(BCDGenerator.Instance.GenerateBCD("C", "S"));
            var store = Load(SystemStore);
            // Plants a stale USB entry pointing at C:\ and puts it first in the firmware manager's
            // first element. The call must then rewrite the entry and move it.
            store.Root.Add(XElement.Parse("<object id=\"" + Usb + "\" type=\"0x10100002\">" +
                "<element type=\"0x11000001\" kind=\"device\" deviceType=\"2\" additionalOptions=\"\" path=\"C:\\\" /></object>"));
            store.Root.Elements("object").Single(o => (string)o.Attribute("id") == FwBootMgr).Element("element").AddFirst(new XElement("id", Usb));
            Save(store, SystemStore);

            // Afterwards the store must also have been copied under mnt\ESP.
            Assert.True(BCDGenerator.Instance.SetNextBootTarget("E:\\", "mnt"));

            Assert.True(File.Exists(Path.Combine("mnt", "ESP", @"EFI\Microsoft\Boot\BCD")));
            var usb = Obj(SystemStore, Usb);
            Assert.Equal("2:E:\\", Val(usb, 0x11000001));
            Assert.Equal(@"EFI\Boot\bootx64.efi", Val(usb, 0x12000002));
            Assert.Equal("OSRI USB Stick Boot Entry", Val(usb, 0x12000004));
            // The USB id has moved from first place to after BootMgr.
            Assert.Equal(BootMgr + "," + Usb, Val(Obj(SystemStore, FwBootMgr), 0x24000001));
            Assert.Equal(Usb, Val(Obj(SystemStore, FwBootMgr), 0x24000002));
        }

        [Fact]
        public void SetNextBootTargetFailsWhenNotBootedInUefiMode()
        {
            LoadPc("", uefi: false);
            Assert.True(BCDGenerator.Instance.GenerateBCD("C", "S"));

            // The call must fail here even though a store exists, and leave no USB object behind.
            Assert.False(BCDGenerator.Instance.SetNextBootTarget("E", "mnt"));
            Assert.Null(Obj(SystemStore, Usb));
        }
    }
}
