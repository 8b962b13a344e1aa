// Stand-in for the Windows PC the library runs on: its disks and partitions, the boot session, the firmware
// (UEFI boot mode, BIOS settings, EFI variables), the platform and the system settings. Every host stand-in in
// stubs/ reads and changes this one state. It is loaded from a small XML description (Machine.Load) and can be
// saved back (Machine.Save). The files of the volume with drive letter X live in the directory "X:\" under the
// current directory.
namespace SimulatedHost
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;

    public class SimPartition
    {
        public uint DiskNumber;
        public uint Number;
        public ulong Offset;
        public ulong Size;
        public string GptType = "";
        public string Guid = "";
        public char DriveLetter;
        public string FileSystem = "RAW";
        public string Label = "";
        public bool IsActive;

        public bool IsSystem => string.Equals(GptType, Machine.EspType, StringComparison.OrdinalIgnoreCase);
        public string Root => DriveLetter == '\0' ? null : Machine.Root(DriveLetter);
        /// <summary>
        /// UsedBytes is the sum of the lengths of the files in the volume's directory, so a volume
        /// with no files reports 0. A real Windows volume also counts cluster rounding and
        /// file-system metadata on top of its files.
        /// </summary>
        public ulong UsedBytes => Root != null && Directory.Exists(Root)
            ? (ulong)new DirectoryInfo(Root).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : 0;
        public ulong SizeRemaining => UsedBytes >= Size ? 0 : Size - UsedBytes;
        public SimDisk Disk => Machine.Disk(DiskNumber);
    }

    public class SimDisk
    {
        public uint Number;
        public string Model = "";
        public string SerialNumber = "";
        public ulong Size;
        public string BusType = "SATA";
        public string MediaType = "SSD";
        public bool IsInternal = true;
        public string PartitionStyle = "GPT";
        public List<SimPartition> Partitions = new List<SimPartition>();

        public ulong AllocatedSize => (ulong)Partitions.Sum(p => (decimal)p.Size);
        public ulong UsableEnd => Size > Machine.MB ? Size - Machine.MB : Size;
        public ulong EndOfLastPartition => Partitions.Count == 0 ? Machine.MB : Partitions.Max(p => p.Offset + p.Size);
        public ulong FreeAtEnd => UsableEnd > EndOfLastPartition ? UsableEnd - EndOfLastPartition : 0;
        public ulong UnallocatedSize => UsableEnd > Machine.MB + AllocatedSize ? UsableEnd - Machine.MB - AllocatedSize : 0;
    }

    public static class Machine
    {
        public const ulong MB = 1024UL * 1024;
        public const string EspType = "C12A7328-F81F-11D2-BA4B-00A0C93EC93B";
        public const string MsrType = "E3C9E316-0B5C-4DB8-817D-F92DF00215AE";
        public const string BasicDataType = "EBD0A0A2-B9E5-4433-87C0-68B6B72699C7";
        public const string RecoveryType = "DE94BBA4-06D1-4D40-A16A-BFD50179D6AC";

        public static List<SimDisk> Disks = new List<SimDisk>();
        /// <summary>USB, Local, RamDisk or MainOS.</summary>
        public static string BootFrom = "MainOS";
        public static char BootDrive;
        public static bool BootDriveReadOnly;
        public static bool SecondPartitionReadOnly;
        public static string PlatformId = "";
        public static string ServiceTag = "";
        public static ulong MemorySize;
        public static bool UefiBoot = true;
        public static Dictionary<string, string> BiosSettings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public static Dictionary<string, string> Settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public static Dictionary<string, byte[]> EfiVariables = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        public static string Root(char letter) => char.ToUpperInvariant(letter) + ":\\";

        public static IEnumerable<SimPartition> AllPartitions => Disks.SelectMany(d => d.Partitions);

        public static SimDisk Disk(uint number) => Disks.FirstOrDefault(d => d.Number == number);

        public static SimPartition Partition(uint disk, uint number) => Disk(disk)?.Partitions.FirstOrDefault(p => p.Number == number);

        public static SimPartition ByLetter(char letter) =>
            letter == '\0' ? null : AllPartitions.FirstOrDefault(p => char.ToUpperInvariant(p.DriveLetter) == char.ToUpperInvariant(letter));

        /// <summary>The partition whose volume holds the given path ("X:\..." or "X:").</summary>
        public static SimPartition ByPath(string path) =>
            string.IsNullOrEmpty(path) || path.Length < 2 || path[1] != ':' ? null : ByLetter(path[0]);

        public static string Setting(string key, string defaultValue = null) =>
            key != null && Settings.TryGetValue(key, out var v) ? v : defaultValue;

        public static bool SettingOn(string key) =>
            bool.TryParse(Setting(key, "false"), out var b) ? b : Setting(key) == "1";

        public static void Load(string path)
        {
            var root = XDocument.Load(path).Root;
            Disks = root.Elements("disk").Select(d =>
            {
                var disk = new SimDisk
                {
                    Number = U(d, "number"),
                    Model = (string)d.Attribute("model") ?? "",
                    SerialNumber = (string)d.Attribute("serial") ?? "",
                    Size = Size((string)d.Attribute("size")),
                    BusType = (string)d.Attribute("bus") ?? "SATA",
                    MediaType = (string)d.Attribute("media") ?? "SSD",
                    IsInternal = (bool?)d.Attribute("internal") ?? true,
                    PartitionStyle = (string)d.Attribute("style") ?? "GPT",
                };
                ulong next = MB;
                foreach (var p in d.Elements("partition"))
                {
                    var part = new SimPartition
                    {
                        DiskNumber = disk.Number,
                        Number = (uint?)p.Attribute("number") ?? (uint)disk.Partitions.Count + 1,
                        Offset = p.Attribute("offset") != null ? Size((string)p.Attribute("offset")) : next,
                        Size = Size((string)p.Attribute("size")),
                        GptType = ((string)p.Attribute("type") ?? BasicDataType).Trim('{', '}').ToUpperInvariant(),
                        Guid = (string)p.Attribute("guid") ?? System.Guid.NewGuid().ToString("B").ToUpperInvariant(),
                        DriveLetter = ((string)p.Attribute("letter") ?? "\0")[0],
                        FileSystem = (string)p.Attribute("fs") ?? "RAW",
                        Label = (string)p.Attribute("label") ?? "",
                        IsActive = (bool?)p.Attribute("active") ?? false,
                    };
                    next = part.Offset + part.Size;
                    disk.Partitions.Add(part);
                    if (part.Root != null)
                    {
                        Directory.CreateDirectory(part.Root);
                        foreach (var f in p.Elements("file"))
                        {
                            string file = Path.Combine(part.Root, (string)f.Attribute("path"));
                            Directory.CreateDirectory(Path.GetDirectoryName(file));
                            File.WriteAllText(file, f.Value);
                        }
                    }
                }
                return disk;
            }).ToList();
            var boot = root.Element("boot");
            BootFrom = (string)boot?.Attribute("from") ?? "MainOS";
            BootDrive = ((string)boot?.Attribute("drive") ?? "\0")[0];
            BootDriveReadOnly = (bool?)boot?.Attribute("readOnly") ?? false;
            SecondPartitionReadOnly = (bool?)boot?.Attribute("secondReadOnly") ?? false;
            PlatformId = (string)root.Attribute("platformId") ?? "";
            ServiceTag = (string)root.Attribute("serviceTag") ?? "";
            MemorySize = Size((string)root.Attribute("memory") ?? "8G");
            UefiBoot = (bool?)root.Attribute("uefi") ?? true;
            BiosSettings = Pairs(root, "bios");
            Settings = Pairs(root, "setting");
            EfiVariables = root.Elements("efivar").ToDictionary(e => (string)e.Attribute("name"),
                e => Hex((string)e.Attribute("value")), StringComparer.OrdinalIgnoreCase);
        }

        public static void Save(string path)
        {
            var root = new XElement("machine",
                new XAttribute("platformId", PlatformId), new XAttribute("serviceTag", ServiceTag),
                new XAttribute("memory", MemorySize), new XAttribute("uefi", UefiBoot),
                new XElement("boot", new XAttribute("from", BootFrom), new XAttribute("drive", BootDrive == '\0' ? "" : BootDrive.ToString()),
                    new XAttribute("readOnly", BootDriveReadOnly), new XAttribute("secondReadOnly", SecondPartitionReadOnly)),
                Disks.Select(d => new XElement("disk",
                    new XAttribute("number", d.Number), new XAttribute("model", d.Model), new XAttribute("serial", d.SerialNumber),
                    new XAttribute("size", d.Size), new XAttribute("bus", d.BusType), new XAttribute("media", d.MediaType),
                    new XAttribute("internal", d.IsInternal), new XAttribute("style", d.PartitionStyle),
                    d.Partitions.Select(p => new XElement("partition",
                        new XAttribute("number", p.Number), new XAttribute("offset", p.Offset), new XAttribute("size", p.Size),
                        new XAttribute("type", p.GptType), new XAttribute("guid", p.Guid),
                        new XAttribute("letter", p.DriveLetter == '\0' ? "" : p.DriveLetter.ToString()),
                        new XAttribute("fs", p.FileSystem), new XAttribute("label", p.Label), new XAttribute("active", p.IsActive))))),
                BiosSettings.Select(kv => new XElement("bios", new XAttribute("name", kv.Key), new XAttribute("value", kv.Value))),
                Settings.Select(kv => new XElement("setting", new XAttribute("name", kv.Key), new XAttribute("value", kv.Value))),
                EfiVariables.Select(kv => new XElement("efivar", new XAttribute("name", kv.Key),
                    new XAttribute("value", BitConverter.ToString(kv.Value).Replace("-", "")))));
            root.Save(path);
        }

        /// <summary>New partition in the free space at the end of the disk; size 0 takes all of it.</summary>
        public static SimPartition CreatePartition(uint diskNumber, ulong size, string gptType)
        {
            var disk = Disk(diskNumber);
            if (disk == null) return null;
            // Only the free space after the last partition is used, so a gap left by deleting a
            // partition in the middle of the disk stays unused. Windows can create a partition in
            // such a gap.
            ulong free = disk.FreeAtEnd;
            if (size == 0) size = free;
            size = size / MB * MB;
            if (size == 0 || size > free) return null;
            var part = new SimPartition
            {
                DiskNumber = diskNumber,
                Number = disk.Partitions.Count == 0 ? 1 : disk.Partitions.Max(p => p.Number) + 1,
                Offset = disk.EndOfLastPartition,
                Size = size,
                GptType = (gptType ?? BasicDataType).Trim('{', '}').ToUpperInvariant(),
                Guid = System.Guid.NewGuid().ToString("B").ToUpperInvariant(),
            };
            disk.Partitions.Add(part);
            return part;
        }

        public static bool DeletePartition(SimPartition part)
        {
            var disk = part?.Disk;
            if (disk == null || !disk.Partitions.Remove(part)) return false;
            if (part.Root != null && Directory.Exists(part.Root)) Directory.Delete(part.Root, true);
            // Windows renumbers the partitions behind a deleted one.
            foreach (var p in disk.Partitions.Where(p => p.Number > part.Number)) p.Number--;
            return true;
        }

        /// <summary>Shrink or extend a partition in place; it cannot grow into the next partition or hold less than its files.</summary>
        public static bool Resize(SimPartition part, ulong newSize)
        {
            if (part == null || newSize == 0) return false;
            newSize = newSize / MB * MB;
            var disk = part.Disk;
            ulong limit = disk.Partitions.Where(p => p.Offset > part.Offset).Select(p => p.Offset).DefaultIfEmpty(disk.UsableEnd).Min();
            if (part.Offset + newSize > limit || newSize < part.UsedBytes) return false;
            part.Size = newSize;
            return true;
        }

        public static bool Format(SimPartition part, string fileSystem, string label)
        {
            if (part == null) return false;
            // The file-system name is stored exactly as given, with no check, so any text is
            // accepted. Windows formats only with the file systems it supports and rejects any
            // other name.
            part.FileSystem = fileSystem;
            part.Label = label ?? "";
            if (part.Root != null)
            {
                if (Directory.Exists(part.Root)) Directory.Delete(part.Root, true);
                Directory.CreateDirectory(part.Root);
            }
            return true;
        }

        public static bool AssignLetter(SimPartition part, char letter)
        {
            letter = char.ToUpperInvariant(letter);
            // The letter is not checked to lie between A and Z, so any character can be stored as
            // a drive letter. Windows accepts only the letters A through Z.
            if (part == null || (ByLetter(letter) != null && ByLetter(letter) != part)) return false;
            string old = part.Root;
            part.DriveLetter = letter;
            if (old != null && old != part.Root && Directory.Exists(old)) Directory.Move(old, part.Root);
            Directory.CreateDirectory(part.Root);
            return true;
        }

        public static bool ClearDisk(uint diskNumber)
        {
            var disk = Disk(diskNumber);
            if (disk == null) return false;
            foreach (var p in disk.Partitions.ToList()) DeletePartition(p);
            return true;
        }

        public static char NextFreeLetter(IEnumerable<char> excluded = null)
        {
            var used = new HashSet<char>(AllPartitions.Select(p => char.ToUpperInvariant(p.DriveLetter)));
            if (excluded != null) used.UnionWith(excluded.Select(char.ToUpperInvariant));
            for (char c = 'C'; c <= 'Z'; c++)
                if (!used.Contains(c)) return c;
            return '\0';
        }

        public static ulong Size(string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            text = text.Trim().ToUpperInvariant().TrimEnd('B');
            int shift = "KMGT".IndexOf(text[text.Length - 1]) + 1;
            if (shift > 0) text = text.Substring(0, text.Length - 1);
            return (ulong)(double.Parse(text, CultureInfo.InvariantCulture) * Math.Pow(1024, shift));
        }

        private static uint U(XElement e, string name) => (uint?)e.Attribute(name) ?? 0;

        private static Dictionary<string, string> Pairs(XElement root, string name) =>
            root.Elements(name).ToDictionary(e => (string)e.Attribute("name"), e => (string)e.Attribute("value") ?? "", StringComparer.OrdinalIgnoreCase);

        private static byte[] Hex(string hex) =>
            Enumerable.Range(0, (hex ?? "").Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
    }
}
