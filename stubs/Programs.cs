// Stand-in for the maker's process launcher (utilities.ProcessHelper) and for the Windows programs it starts.
// LaunchApp runs the stand-in of the program named by the file name on the simulated machine and returns its exit
// code; the program's text output goes to the log (LogWrapper.Logger). A program given by a path on a simulated
// volume ("C:\windows\system32\bcdboot.exe") must exist there; a bare name or another path is a program of the
// running system. Unknown programs and missing program files give -1 (the process cannot be started).
//   bcdboot   <OS>\Windows [/s <system partition>] [/f UEFI|BIOS|ALL] [/l <locale>]
//             copies <OS>\Windows\Boot\EFI (and \PCAT for BIOS) into the system partition and writes its store
//             EFI\Microsoft\Boot\BCD (Boot\BCD for BIOS): {bootmgr} (default = the Windows loader of that OS) and the
//             loader; in UEFI mode it also writes the "Windows Boot Manager" firmware boot option first in BootOrder.
//   bcdedit   [/store <file>] /enum [<id>|{bootmgr}|{fwbootmgr}|{default}|all] [/v]  -> the listing, logged
//   reagentc  /setreimage /path <dir holding Winre.wim> /target <OS>\Windows | /setbootshelllink /configfile <xml>
//             /target <OS>\Windows | /enable [/osguid <id>] [/target <OS>\Windows]; the registration is kept in
//             <OS>\Windows\System32\Recovery\ReAgent.xml; /enable adds the WinRE loader to the system store and sets
//             it as recovery sequence of the OS loader.
//   cmd       /C <command line>  -> runs the command (e.g. Dism.exe)
//   dism      /Image:<dir> /Set-SKUIntlDefaults:<language>  -> Machine.Settings["SKUIntlDefaults"] = language
//             (and "SKUIntlDefaults.Image" = the image folder)
namespace utilities
{
    using System.Diagnostics;
    using System.Text;
    using SimulatedHost;

    public static class ProcessHelper
    {
        /// <summary>Runs the program and returns its exit code; its output is logged (Info when logOutput, else Debug).</summary>
        public static int LaunchApp(string fileName, string arguments, int timeout, string verb = null, string workingDirectory = ".",
            ProcessWindowStyle windowStyle = ProcessWindowStyle.Hidden, bool waitForExit = false, bool useShellExecute = false, bool logOutput = false)
        {
            var output = new StringBuilder();
            int exitCode = WindowsPrograms.Run(fileName, arguments ?? "", output);
            string text = output.ToString().TrimEnd();
            if (text.Length > 0)
            {
                if (logOutput)
                {
                    LogWrapper.Logger.Info(text);
                }
                else
                {
                    LogWrapper.Logger.Debug(text);
                }
            }
            return exitCode;
        }
    }
}

namespace SimulatedHost
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Xml.Linq;
    using utilities;

    /// <summary>The stand-ins of the Windows programs (see the top of this file).</summary>
    internal static class WindowsPrograms
    {
        private const int NotStarted = -1;
        private const int Failed = 1;
        private const int FileNotFound = 2;
        private const int InvalidParameter = 87;
        private const string DefaultLocale = "en-US";
        private const string ReAgentFile = @"System32\Recovery\ReAgent.xml";

        public static int Run(string fileName, string arguments, StringBuilder output)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return NotStarted;
            }
            if (VolumePaths.Split(fileName, out _, out _) && VolumePaths.FindFile(fileName) == null)
            {
                output.AppendLine("The system cannot find the file specified: " + fileName);
                return NotStarted;
            }
            var args = Tokens(arguments);
            try
            {
                switch (ProgramName(fileName))
                {
                    case "bcdboot":
                        return BcdBoot(args, output);
                    case "bcdedit":
                        return BcdEdit(args, output);
                    case "reagentc":
                        return ReAgentC(args, output);
                    case "dism":
                        return Dism(args, output);
                    case "cmd":
                        return Cmd(arguments, output);
                    default:
                        output.AppendLine("Unknown program: " + fileName);
                        return NotStarted;
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                output.AppendLine(ProgramName(fileName) + ": " + e.Message);
                return Failed;
            }
        }

        private static string ProgramName(string fileName)
        {
            string name = fileName.Trim().Trim('"');
            name = name.Substring(name.LastIndexOfAny(new[] { '\\', '/' }) + 1).ToLowerInvariant();
            return name.EndsWith(".exe", StringComparison.Ordinal) ? name.Substring(0, name.Length - 4) : name;
        }

        /// <summary>Splits a command line at blanks; double quotes group and are removed.</summary>
        private static List<string> Tokens(string commandLine)
        {
            var tokens = new List<string>();
            var current = new StringBuilder();
            bool quoted = false;
            bool any = false;
            foreach (char c in commandLine ?? "")
            {
                if (c == '"')
                {
                    quoted = !quoted;
                    any = true;
                }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (any)
                    {
                        tokens.Add(current.ToString());
                    }
                    current.Clear();
                    any = false;
                }
                else
                {
                    current.Append(c);
                    any = true;
                }
            }
            if (any)
            {
                tokens.Add(current.ToString());
            }
            return tokens;
        }

        /// <summary>The value after an option ("/s X"), or null.</summary>
        private static string Option(List<string> args, string name)
        {
            int i = args.FindIndex(a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
            return i >= 0 && i + 1 < args.Count ? args[i + 1] : null;
        }

        private static bool Flag(List<string> args, string name)
        {
            return args.Any(a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The volume-relative Windows path ("\Recovery\WindowsRE") of a path on a volume.</summary>
        private static string VolumeRelative(string path)
        {
            return VolumePaths.Split(path, out _, out string rel) ? "\\" + rel : path;
        }

        #region cmd and dism

        private static int Cmd(string arguments, StringBuilder output)
        {
            string line = (arguments ?? "").Trim();
            // /K is treated exactly like /C: the command runs and the call returns. Real cmd /K
            // keeps the command prompt running after the command ends.
            if (!line.StartsWith("/C ", StringComparison.OrdinalIgnoreCase) && !line.StartsWith("/K ", StringComparison.OrdinalIgnoreCase))
            {
                return InvalidParameter;
            }
            string command = line.Substring(3).Trim();
            if (command.Length == 0)
            {
                return 0;
            }
            int end = command.StartsWith("\"", StringComparison.Ordinal) ? command.IndexOf('"', 1) : command.IndexOfAny(new[] { ' ', '\t' });
            if (end < 0)
            {
                end = command.Length;
            }
            string program = command.Substring(0, end).Trim('"');
            string rest = end < command.Length ? command.Substring(end + 1) : "";
            int exitCode = Run(program, rest, output);
            if (exitCode == NotStarted)
            {
                output.AppendLine("'" + program + "' is not recognized as an internal or external command.");
                return 9009;
            }
            return exitCode;
        }

        private static int Dism(List<string> args, StringBuilder output)
        {
            string image = args.Where(a => a.StartsWith("/Image:", StringComparison.OrdinalIgnoreCase)).Select(a => a.Substring(7)).FirstOrDefault();
            string language = args.Where(a => a.StartsWith("/Set-SKUIntlDefaults:", StringComparison.OrdinalIgnoreCase))
                .Select(a => a.Substring(21)).FirstOrDefault();
            // Only /Set-SKUIntlDefaults is understood, so every other DISM command ends here with
            // error 87. The real DISM tool carries out many other servicing commands.
            if (string.IsNullOrEmpty(image) || string.IsNullOrEmpty(language))
            {
                output.AppendLine("Error: 87 The option is missing or not recognized.");
                return InvalidParameter;
            }
            if (!VolumePaths.HasDirectory(image.TrimEnd('\\', '/') + "\\Windows"))
            {
                output.AppendLine("Error: 2 The image " + image + " holds no Windows installation.");
                return FileNotFound;
            }
            try
            {
                language = CultureInfo.GetCultureInfo(language).Name;
            }
            catch (CultureNotFoundException)
            {
                output.AppendLine("Error: 87 Unknown language " + language);
                return InvalidParameter;
            }
            // The new default language is only recorded in Machine.Settings, and no file inside
            // the image changes. Real DISM writes the new international defaults into the offline
            // image itself.
            Machine.Settings["SKUIntlDefaults"] = language;
            Machine.Settings["SKUIntlDefaults.Image"] = image;
            output.AppendLine("Setting the default language, locale and time zone of " + image + " to " + language + ".");
            output.AppendLine("The operation completed successfully.");
            return 0;
        }

        #endregion

        #region bcdboot

        private static int BcdBoot(List<string> args, StringBuilder output)
        {
            if (args.Count == 0 || args[0].StartsWith("/", StringComparison.Ordinal))
            {
                output.AppendLine("Usage: bcdboot <source> [/s <volume>] [/f UEFI|BIOS|ALL] [/l <locale>]");
                return InvalidParameter;
            }
            string source = args[0];
            var osPartition = Machine.ByPath(source);
            if (osPartition == null || !VolumePaths.HasDirectory(source))
            {
                output.AppendLine("Failure when attempting to copy boot files: " + source + " not found.");
                return Failed;
            }
            string target = Option(args, "/s");
            var system = target == null ? BcdStoreFile.SystemPartition() : Machine.ByPath(target);
            if (system == null || system.Root == null || !Directory.Exists(system.Root))
            {
                output.AppendLine("Failure when attempting to copy boot files: the system partition " + target + " is not available.");
                return Failed;
            }
            string firmware = (Option(args, "/f") ?? (Machine.UefiBoot ? "UEFI" : "BIOS")).ToUpperInvariant();
            if (firmware != "UEFI" && firmware != "BIOS" && firmware != "ALL")
            {
                return InvalidParameter;
            }
            string locale = Option(args, "/l") ?? DefaultLocale;
            if (firmware != "BIOS")
            {
                MakeBootFiles(source, osPartition, system, locale, true);
                if (Machine.UefiBoot && system.IsSystem)
                {
                    FirmwareBootOptions.Register("Windows Boot Manager", system, @"\EFI\Microsoft\Boot\bootmgfw.efi", true);
                }
            }
            if (firmware != "UEFI")
            {
                MakeBootFiles(source, osPartition, system, locale, false);
            }
            output.AppendLine("Boot files successfully created.");
            return 0;
        }

        private static void MakeBootFiles(string source, SimPartition osPartition, SimPartition system, string locale, bool uefi)
        {
            string root = system.Root;
            string bootDir = uefi ? @"EFI\Microsoft\Boot" : "Boot";
            foreach (var file in VolumePaths.FilesUnder(source.TrimEnd('\\', '/') + (uefi ? @"\Boot\EFI" : @"\Boot\PCAT")))
            {
                File.Copy(file.Value, Path.Combine(root, bootDir + "\\" + file.Key), true);
                if (uefi && string.Equals(file.Key, "bootmgfw.efi", StringComparison.OrdinalIgnoreCase))
                {
                    File.Copy(file.Value, Path.Combine(root, @"EFI\Boot\bootx64.efi"), true);
                }
                if (!uefi && string.Equals(file.Key, "bootmgr", StringComparison.OrdinalIgnoreCase))
                {
                    File.Copy(file.Value, Path.Combine(root, "bootmgr"), true);
                }
            }

            string storePath = Path.Combine(root, bootDir + "\\BCD");
            string file0 = VolumePaths.FindFile(storePath) ?? storePath;
            var store = BcdStoreFile.Load(file0) ?? BcdStoreFile.NewStore();
            string osDevice = VolumePaths.DevicePath(osPartition);
            string winload = uefi ? @"\windows\system32\winload.efi" : @"\windows\system32\winload.exe";

            // The loader of this OS from an earlier run (not a WinPE/ramdisk loader) is reused.
            var loader = BcdStoreFile.Objects(store).FirstOrDefault(o => BcdStoreFile.ObjectType(o) == BcdStoreFile.OsLoaderType
                && BcdStoreFile.FindElement(o, BcdStoreFile.WinPeElement) == null
                && VolumePaths.PartitionOfDevice((string)BcdStoreFile.FindElement(o, BcdStoreFile.OsDeviceElement)?.Attribute("path")) == osPartition)
                ?? BcdStoreFile.AddObject(store, Guid.NewGuid().ToString("B"), BcdStoreFile.OsLoaderType);
            BcdStoreFile.SetPartitionDevice(loader, BcdStoreFile.DeviceElement, BcdStoreFile.PartitionDevice, "", osDevice);
            BcdStoreFile.SetString(loader, BcdStoreFile.PathElement, winload);
            BcdStoreFile.SetString(loader, BcdStoreFile.DescriptionElement, "Windows 10");
            BcdStoreFile.SetString(loader, BcdStoreFile.LocaleElement, locale);
            BcdStoreFile.SetObjectList(loader, BcdStoreFile.InheritElement, new[] { BcdStoreFile.BootLoaderSettingsId });
            BcdStoreFile.SetPartitionDevice(loader, BcdStoreFile.OsDeviceElement, BcdStoreFile.PartitionDevice, "", osDevice);
            BcdStoreFile.SetString(loader, BcdStoreFile.SystemRootElement, @"\windows");
            BcdStoreFile.SetInteger(loader, BcdStoreFile.NxElement, 0);
            string loaderId = BcdStoreFile.ObjectId(loader);

            var bootmgr = BcdStoreFile.FindObject(store, BcdStoreFile.BootMgrId)
                ?? BcdStoreFile.AddObject(store, BcdStoreFile.BootMgrId, BcdStoreFile.BootManagerType);
            BcdStoreFile.SetPartitionDevice(bootmgr, BcdStoreFile.DeviceElement, BcdStoreFile.PartitionDevice, "", VolumePaths.DevicePath(system));
            if (uefi)
            {
                BcdStoreFile.SetString(bootmgr, BcdStoreFile.PathElement, @"\EFI\Microsoft\Boot\bootmgfw.efi");
            }
            BcdStoreFile.SetString(bootmgr, BcdStoreFile.DescriptionElement, "Windows Boot Manager");
            BcdStoreFile.SetString(bootmgr, BcdStoreFile.LocaleElement, locale);
            BcdStoreFile.SetObjectList(bootmgr, BcdStoreFile.InheritElement, new[] { BcdStoreFile.GlobalSettingsId });
            BcdStoreFile.SetObject(bootmgr, BcdStoreFile.DefaultElement, loaderId);
            BcdStoreFile.SetObjectList(bootmgr, BcdStoreFile.DisplayOrderElement, FirstInList(bootmgr, BcdStoreFile.DisplayOrderElement, loaderId));
            if (BcdStoreFile.FindElement(bootmgr, BcdStoreFile.TimeoutElement) == null)
            {
                BcdStoreFile.SetInteger(bootmgr, BcdStoreFile.TimeoutElement, 30);
            }

            string memtest = uefi ? @"EFI\Microsoft\Boot\memtest.efi" : @"Boot\memtest.exe";
            if (VolumePaths.FindFile(Path.Combine(root, memtest)) != null)
            {
                var memdiag = BcdStoreFile.FindObject(store, BcdStoreFile.MemDiagId)
                    ?? BcdStoreFile.AddObject(store, BcdStoreFile.MemDiagId, BcdStoreFile.MemoryTesterType);
                BcdStoreFile.SetPartitionDevice(memdiag, BcdStoreFile.DeviceElement, BcdStoreFile.PartitionDevice, "", VolumePaths.DevicePath(system));
                BcdStoreFile.SetString(memdiag, BcdStoreFile.PathElement, "\\" + memtest);
                BcdStoreFile.SetString(memdiag, BcdStoreFile.DescriptionElement, "Windows Memory Diagnostic");
                BcdStoreFile.SetString(memdiag, BcdStoreFile.LocaleElement, locale);
                BcdStoreFile.SetObjectList(memdiag, BcdStoreFile.InheritElement, new[] { BcdStoreFile.GlobalSettingsId });
                BcdStoreFile.SetObjectList(bootmgr, BcdStoreFile.ToolsDisplayOrderElement, new[] { BcdStoreFile.MemDiagId });
            }

            if (uefi)
            {
                var fwbootmgr = BcdStoreFile.FindObject(store, BcdStoreFile.FwBootMgrId)
                    ?? BcdStoreFile.AddObject(store, BcdStoreFile.FwBootMgrId, BcdStoreFile.FirmwareBootManagerType);
                BcdStoreFile.SetObjectList(fwbootmgr, BcdStoreFile.DisplayOrderElement,
                    FirstInList(fwbootmgr, BcdStoreFile.DisplayOrderElement, BcdStoreFile.BootMgrId));
            }
            BcdStoreFile.Save(file0, store);
        }

        /// <summary>The object list of the element with the id moved (or added) to the front.</summary>
        private static List<string> FirstInList(XElement obj, uint type, string id)
        {
            var list = BcdStoreFile.GetObjectList(obj, type).Where(i => !string.Equals(i, id, StringComparison.OrdinalIgnoreCase)).ToList();
            list.Insert(0, id);
            return list;
        }

        #endregion

        #region bcdedit

        private static readonly Dictionary<uint, string> ElementNames = new Dictionary<uint, string>
        {
            { 0x11000001, "device" },
            { 0x12000002, "path" },
            { 0x12000004, "description" },
            { 0x12000005, "locale" },
            { 0x14000006, "inherit" },
            { 0x14000008, "recoverysequence" },
            { 0x15000065, "displaymessage" },
            { 0x16000009, "recoveryenabled" },
            { 0x16000010, "bootdebug" },
            { 0x21000001, "osdevice" },
            { 0x22000002, "systemroot" },
            { 0x23000003, "default" },
            { 0x23000006, "resumeobject" },
            { 0x24000001, "displayorder" },
            { 0x24000002, "bootsequence" },
            { 0x24000010, "toolsdisplayorder" },
            { 0x25000004, "timeout" },
            { 0x25000020, "nx" },
            { 0x250000C2, "bootmenupolicy" },
            { 0x26000022, "winpe" },
            { 0x31000003, "ramdisksdidevice" },
            { 0x32000004, "ramdisksdipath" },
        };

        private static readonly Dictionary<uint, string> ObjectNames = new Dictionary<uint, string>
        {
            { BcdStoreFile.FirmwareBootManagerType, "Firmware Boot Manager" },
            { BcdStoreFile.BootManagerType, "Windows Boot Manager" },
            { BcdStoreFile.OsLoaderType, "Windows Boot Loader" },
            { BcdStoreFile.MemoryTesterType, "Windows Memory Tester" },
            { BcdStoreFile.FirmwareApplicationType, "Firmware Application (101fffff)" },
            { BcdStoreFile.DeviceOptionsType, "Device options" },
        };

        private static int BcdEdit(List<string> args, StringBuilder output)
        {
            int enumIndex = args.FindIndex(a => string.Equals(a, "/enum", StringComparison.OrdinalIgnoreCase));
            // Only /enum is simulated, so every other bcdedit command, such as /set, /create or
            // /delete, ends here with exit code 1. The real bcdedit carries these commands out.
            if (enumIndex < 0)
            {
                output.AppendLine("The parameter is incorrect.");
                return Failed;
            }
            string storePath = Option(args, "/store") ?? "";
            string file = BcdStoreFile.Resolve(storePath);
            var store = BcdStoreFile.Load(file);
            if (store == null)
            {
                output.AppendLine("The boot configuration data store could not be opened. The system cannot find the file specified.");
                return Failed;
            }
            string which = enumIndex + 1 < args.Count && !args[enumIndex + 1].StartsWith("/", StringComparison.Ordinal)
                ? args[enumIndex + 1]
                : "active";
            var objects = Select(store, which);
            if (objects == null)
            {
                output.AppendLine("The specified entry identifier " + which + " is not found.");
                return Failed;
            }
            foreach (var obj in objects)
            {
                List(obj, output);
            }
            return 0;
        }

        private static List<XElement> Select(XElement store, string which)
        {
            // Well-known names not handled below, such as {current}, are looked up as literal
            // identifiers, so they are found only if an object is stored under that exact id. Real
            // bcdedit resolves {current} to the loader of the running system.
            switch (which.ToLowerInvariant())
            {
                case "all":
                    return BcdStoreFile.Objects(store).ToList();
                case "active":
                    var bootmgr = BcdStoreFile.FindObject(store, BcdStoreFile.BootMgrId);
                    var shown = new List<XElement>();
                    if (bootmgr != null)
                    {
                        shown.Add(bootmgr);
                        shown.AddRange(BcdStoreFile.GetObjectList(bootmgr, BcdStoreFile.DisplayOrderElement)
                            .Select(id => BcdStoreFile.FindObject(store, id)).Where(o => o != null));
                    }
                    return shown;
                case "{bootmgr}":
                    which = BcdStoreFile.BootMgrId;
                    break;
                case "{fwbootmgr}":
                    which = BcdStoreFile.FwBootMgrId;
                    break;
                case "{memdiag}":
                    which = BcdStoreFile.MemDiagId;
                    break;
                case "{default}":
                    var manager = BcdStoreFile.FindObject(store, BcdStoreFile.BootMgrId);
                    which = manager == null ? which : BcdStoreFile.GetObject(manager, BcdStoreFile.DefaultElement) ?? which;
                    break;
            }
            var obj = BcdStoreFile.FindObject(store, which);
            return obj == null ? null : new List<XElement> { obj };
        }

        private static void List(XElement obj, StringBuilder output)
        {
            uint type = BcdStoreFile.ObjectType(obj);
            string title = ObjectNames.TryGetValue(type, out string name) ? name : "Object (" + type.ToString("x8", CultureInfo.InvariantCulture) + ")";
            output.AppendLine();
            output.AppendLine(title);
            output.AppendLine(new string('-', title.Length));
            // The identifier is printed exactly as stored, and a /v option is ignored. Real
            // bcdedit without /v shows well-known names such as {bootmgr}, {default} or {current}
            // in place of the GUIDs of those entries.
            output.AppendLine(Line("identifier", BcdStoreFile.ObjectId(obj)));
            foreach (var element in obj.Elements("element"))
            {
                uint elementType = BcdStoreFile.ParseHex((string)element.Attribute("type"));
                string label = ElementNames.TryGetValue(elementType, out string elementName)
                    ? elementName
                    : "custom:" + elementType.ToString("x8", CultureInfo.InvariantCulture);
                var values = ValueText(element);
                for (int i = 0; i < values.Count; i++)
                {
                    output.AppendLine(Line(i == 0 ? label : "", values[i]));
                }
            }
        }

        private static string Line(string label, string value)
        {
            return label.PadRight(24) + value;
        }

        private static List<string> ValueText(XElement element)
        {
            string value = (string)element.Attribute("value");
            switch ((string)element.Attribute("kind"))
            {
                case "boolean":
                    return new List<string> { value == "true" ? "Yes" : "No" };
                case "objectlist":
                    return element.Elements("id").Select(e => e.Value).ToList();
                case "device":
                    uint deviceType = uint.Parse((string)element.Attribute("deviceType") ?? "0", CultureInfo.InvariantCulture);
                    string path = (string)element.Attribute("path") ?? "";
                    if (element.Attribute("parentPath") == null)
                    {
                        return new List<string> { "partition=" + VolumePaths.DeviceDisplay(path) };
                    }
                    string kind = deviceType == BcdStoreFile.RamdiskDevice ? "ramdisk" : "file";
                    string options = (string)element.Attribute("additionalOptions");
                    return new List<string>
                    {
                        kind + "=[" + VolumePaths.DeviceDisplay((string)element.Attribute("parentPath")) + "]" + path
                            + (string.IsNullOrEmpty(options) ? "" : "," + options),
                    };
                default:
                    return new List<string> { value ?? "" };
            }
        }

        #endregion

        #region reagentc

        private static int ReAgentC(List<string> args, StringBuilder output)
        {
            string target = Option(args, "/target");
            string windows = target ?? OSUtilities.GetMainOSPartitionLetter() + "Windows";
            if (!VolumePaths.HasDirectory(windows))
            {
                output.AppendLine("REAGENTC.EXE: The Windows folder " + windows + " was not found.");
                return FileNotFound;
            }
            string agentPath = ReAgentPath(windows);
            var agent = LoadReAgent(agentPath);

            if (Flag(args, "/setreimage"))
            {
                string path = Option(args, "/path");
                if (path == null || VolumePaths.FindFile(path.TrimEnd('\\', '/') + "\\Winre.wim") == null)
                {
                    output.AppendLine("REAGENTC.EXE: No valid WinRE image (Winre.wim) found at " + path);
                    return FileNotFound;
                }
                var location = agent.Element("WinreLocation");
                location.SetAttributeValue("path", VolumeRelative(path.TrimEnd('\\', '/')));
                location.SetAttributeValue("device", VolumePaths.DevicePath(Machine.ByPath(path)) ?? "");
                agent.Element("InstallState").SetAttributeValue("state", "0");
                SaveReAgent(agentPath, agent);
                output.AppendLine("Directory set to: " + path);
                output.AppendLine("REAGENTC.EXE: Operation Successful.");
                return 0;
            }
            if (Flag(args, "/setbootshelllink"))
            {
                string config = Option(args, "/configfile");
                if (config == null || VolumePaths.FindFile(config) == null)
                {
                    output.AppendLine("REAGENTC.EXE: The boot shell link configuration file was not found: " + config);
                    return FileNotFound;
                }
                agent.Element("BootShellLink").SetAttributeValue("configfile", config);
                SaveReAgent(agentPath, agent);
                output.AppendLine("REAGENTC.EXE: Operation Successful.");
                return 0;
            }
            if (Flag(args, "/enable"))
            {
                return EnableWinRE(agent, agentPath, Option(args, "/osguid"), output);
            }
            output.AppendLine("REAGENTC.EXE: The parameter is incorrect.");
            return InvalidParameter;
        }

        /// <summary>Adds the WinRE ramdisk loader to the system store and makes it the OS loader's recovery sequence.</summary>
        private static int EnableWinRE(XElement agent, string agentPath, string osGuid, StringBuilder output)
        {
            var location = agent.Element("WinreLocation");
            string winrePath = (string)location.Attribute("path");
            string winreDevice = (string)location.Attribute("device");
            if (string.IsNullOrEmpty(winrePath) || VolumePaths.PartitionOfDevice(winreDevice) == null)
            {
                output.AppendLine("REAGENTC.EXE: No WinRE image is registered. Use /setreimage first.");
                return Failed;
            }
            string file = BcdStoreFile.Resolve("");
            var store = BcdStoreFile.Load(file);
            var bootmgr = store == null ? null : BcdStoreFile.FindObject(store, BcdStoreFile.BootMgrId);
            if (string.IsNullOrWhiteSpace(osGuid) && bootmgr != null)
            {
                osGuid = BcdStoreFile.GetObject(bootmgr, BcdStoreFile.DefaultElement);
            }
            var osLoader = store == null || string.IsNullOrWhiteSpace(osGuid) ? null : BcdStoreFile.FindObject(store, osGuid);
            if (osLoader == null)
            {
                output.AppendLine("REAGENTC.EXE: Unable to update Boot Configuration Data.");
                return Failed;
            }

            string winreId = (string)agent.Element("WinreBCD").Attribute("id");
            var winre = string.IsNullOrEmpty(winreId) ? null : BcdStoreFile.FindObject(store, winreId);
            winre = winre ?? BcdStoreFile.AddObject(store, Guid.NewGuid().ToString("B"), BcdStoreFile.OsLoaderType);
            winreId = BcdStoreFile.ObjectId(winre);
            string oldOptionsId = (string)BcdStoreFile.FindElement(winre, BcdStoreFile.OsDeviceElement)?.Attribute("additionalOptions");
            var deviceOptions = (string.IsNullOrEmpty(oldOptionsId) ? null : BcdStoreFile.FindObject(store, oldOptionsId))
                ?? BcdStoreFile.AddObject(store, Guid.NewGuid().ToString("B"), BcdStoreFile.DeviceOptionsType);
            string optionsId = BcdStoreFile.ObjectId(deviceOptions);
            BcdStoreFile.SetString(deviceOptions, BcdStoreFile.DescriptionElement, "Windows Recovery");
            BcdStoreFile.SetPartitionDevice(deviceOptions, BcdStoreFile.SdiDeviceElement, BcdStoreFile.PartitionDevice, "", winreDevice);
            BcdStoreFile.SetString(deviceOptions, BcdStoreFile.SdiPathElement, winrePath + "\\boot.sdi");

            string wim = winrePath + "\\Winre.wim";
            BcdStoreFile.SetFileDevice(winre, BcdStoreFile.DeviceElement, BcdStoreFile.RamdiskDevice, optionsId, wim,
                BcdStoreFile.PartitionDevice, "", winreDevice);
            // The recovery loader always gets winload.efi, even when the machine boots in BIOS
            // mode. There, real reagentc registers \windows\system32\winload.exe for the WinRE
            // entry.
            BcdStoreFile.SetString(winre, BcdStoreFile.PathElement, @"\windows\system32\winload.efi");
            BcdStoreFile.SetString(winre, BcdStoreFile.DescriptionElement, "Windows Recovery Environment");
            BcdStoreFile.SetString(winre, BcdStoreFile.LocaleElement, BcdStoreFile.GetString(osLoader, BcdStoreFile.LocaleElement) ?? DefaultLocale);
            BcdStoreFile.SetObjectList(winre, BcdStoreFile.InheritElement, new[] { BcdStoreFile.BootLoaderSettingsId });
            BcdStoreFile.SetFileDevice(winre, BcdStoreFile.OsDeviceElement, BcdStoreFile.RamdiskDevice, optionsId, wim,
                BcdStoreFile.PartitionDevice, "", winreDevice);
            BcdStoreFile.SetString(winre, BcdStoreFile.SystemRootElement, @"\windows");
            BcdStoreFile.SetBoolean(winre, BcdStoreFile.WinPeElement, true);

            BcdStoreFile.SetObjectList(osLoader, BcdStoreFile.RecoverySequenceElement, new[] { winreId });
            BcdStoreFile.SetBoolean(osLoader, BcdStoreFile.RecoveryEnabledElement, true);
            BcdStoreFile.Save(file, store);

            agent.Element("WinreBCD").SetAttributeValue("id", winreId);
            agent.Element("InstallState").SetAttributeValue("state", "1");
            SaveReAgent(agentPath, agent);
            output.AppendLine("REAGENTC.EXE: Operation Successful.");
            return 0;
        }

        /// <summary>The ReAgent.xml of the Windows folder (existing one, else Windows\System32\Recovery\ReAgent.xml of its volume).</summary>
        private static string ReAgentPath(string windows)
        {
            string path = windows.TrimEnd('\\', '/') + "\\" + ReAgentFile;
            string existing = VolumePaths.FindFile(path);
            if (existing != null)
            {
                return existing;
            }
            return VolumePaths.Split(path, out string root, out string rel) ? Path.Combine(root, rel) : path;
        }

        private static XElement LoadReAgent(string path)
        {
            XElement agent = null;
            if (File.Exists(path))
            {
                try
                {
                    using (var stream = File.OpenRead(path))
                    {
                        agent = XDocument.Load(stream).Root;
                    }
                }
                catch (System.Xml.XmlException)
                {
                    agent = null;
                }
            }
            agent = agent ?? new XElement("WindowsRE", new XAttribute("version", "2.0"));
            foreach (string name in new[] { "WinreBCD", "WinreLocation", "InstallState", "BootShellLink" })
            {
                if (agent.Element(name) == null)
                {
                    agent.Add(new XElement(name));
                }
            }
            return agent;
        }

        private static void SaveReAgent(string path, XElement agent)
        {
            using (var stream = File.Create(path))
            {
                new XDocument(agent).Save(stream);
            }
        }

        #endregion
    }
}
