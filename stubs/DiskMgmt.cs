// Stand-in for the maker's diskmgmt library (disks, partitions and partition operations) over the simulated machine.
// A Disk or Partition holds the values read when it was made (like the WMI objects it is built from); its own
// operations (Format, AssignLetter, Delete) change the machine and update it. A new partition goes into the first
// free extent of the disk that is large enough (size 0: the largest free extent), aligned to 1 MB.
namespace diskmgmt
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Management;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using Microsoft.WMI.Storage;
    using SimulatedHost;
    using TorritixExcaliburShareWinRE;

    public enum DiskType
    {
        UNKNOWN,
        HARD_DRIVE,
        FLASH,
        REMOVABLE,
    }

    public enum FileSystem
    {
        Unknown,
        RAW,
        FAT,
        FAT32,
        exFAT,
        NTFS,
        ReFS,
    }

    public enum GptType
    {
        Unknown,
        Primary,
        EFI,
        MSR,
        Windows_Recovery_Image,
        Win_Recovery_UEFI,
    }

    public enum PartitionStyle
    {
        Unknown,
        MBR,
        GPT,
    }

    public static class ReservedPartitionNames
    {
        public const string ESP = "ESP";
        public const string MSR = "MSR";
        public const string OS = "OS";
        public const string WINRETOOLS = "WINRETOOLS";
        public const string IMAGE = "Image";
        public const string DSP = "DELLSUPPORT";
    }

    public class Disk
    {
        public Disk(MSFT_DISK msftDisk, MSFT_PHYSICALDISK physicalDisk) : this(msftDisk?.SimDisk ?? physicalDisk?.SimDisk)
        {
        }

        public Disk(Win32_Diskdrive win32DiskDrive, MSFT_PHYSICALDISK physicalDisk) : this(win32DiskDrive?.SimDisk ?? physicalDisk?.SimDisk)
        {
        }

        private Disk(SimDisk disk)
        {
            if (disk == null)
            {
                throw new ArgumentNullException(nameof(disk));
            }

            Number = disk.Number;
            Model = disk.Model;
            SerialNumber = disk.SerialNumber;
            Size = disk.Size;
            bool removableBus = IsRemovableBus(disk.BusType);
            IsInternalDisk = disk.IsInternal && !removableBus;
            Type = removableBus ? DiskType.REMOVABLE : MediaToType(disk.MediaType, disk.BusType);
            UnallocatedSizeInBytes = disk.Size - disk.AllocatedSize;
            FreeSizeInBytes = (ulong)disk.Partitions.Where(StorageHost.HasFileSystem).Sum(p => (decimal)p.SizeRemaining);
        }

        public uint Number { get; }

        public string Model { get; }

        public string SerialNumber { get; }

        public ulong Size { get; }

        public bool IsInternalDisk { get; }

        public DiskType Type { get; }

        /// <summary>Free bytes inside the disk's volumes.</summary>
        public ulong FreeSizeInBytes { get; }

        /// <summary>Bytes of the disk not in any partition (size less allocated size).</summary>
        public ulong UnallocatedSizeInBytes { get; }

        private static bool IsRemovableBus(string bus)
        {
            return string.Equals(bus, "USB", StringComparison.OrdinalIgnoreCase) || string.Equals(bus, "SD", StringComparison.OrdinalIgnoreCase);
        }

        private static DiskType MediaToType(string media, string bus)
        {
            switch ((media ?? string.Empty).ToUpperInvariant())
            {
                case "HDD":
                    return DiskType.HARD_DRIVE;
                case "SSD":
                case "NVME":
                case "SCM":
                case "FLASH":
                    return DiskType.FLASH;
                default:
                    return string.Equals(bus, "NVMe", StringComparison.OrdinalIgnoreCase) ? DiskType.FLASH : DiskType.UNKNOWN;
            }
        }
    }

    public class Partition
    {
        private readonly SimPartition m_partition;

        /// <summary>Describes a partition (e.g. one to create from a schema); attached to the machine only when
        /// msftPartition stands for a partition of it.</summary>
        public Partition(bool active, int diskIndex, string driveLetter, string fileSystem, long size, string gptType, string label,
            long offset, int index, long freespace, string gptGuid, ManagementObject basicPartition, ManagementObject msftPartition)
        {
            m_partition = msftPartition?.WbemObject as SimPartition;
            DiskIndex = diskIndex;
            DriveLetter = (driveLetter ?? string.Empty).Trim().TrimEnd('\\', ':');
            FileSystem = ParseFileSystem(fileSystem);
            Size = size;
            GptType = ParseGptType(gptType);
            Label = label ?? string.Empty;
            Offset = offset;
            PartitionIndex = index;
            Freespace = freespace;
            GPTGUID = gptGuid ?? string.Empty;
        }

        internal Partition(SimPartition partition)
        {
            m_partition = partition;
            DiskIndex = (int)partition.DiskNumber;
            PartitionIndex = (int)partition.Number;
            Offset = (long)partition.Offset;
            Size = (long)partition.Size;
            Refresh();
            // Like MSFT_Partition.GptType: no GPT type on an MBR disk.
            GPTGUID = StorageHost.IsGpt(partition.Disk) ? StorageHost.BareGuid(partition.GptType) : string.Empty;
            GptType = ParseGptType(GPTGUID);
        }

        public int DiskIndex { get; }

        /// <summary>The partition number on its disk (1-based).</summary>
        public int PartitionIndex { get; }

        /// <summary>"C", or "" when the partition has no letter.</summary>
        public string DriveLetter { get; private set; }

        public FileSystem FileSystem { get; private set; }

        public string Label { get; private set; }

        public long Size { get; set; }

        public long Offset { get; set; }

        public long Freespace { get; set; }

        /// <summary>The GPT partition type GUID, upper case without braces.</summary>
        public string GPTGUID { get; }

        public GptType GptType { get; }

        public bool Format(FileSystem fileSystem, string label, bool quick = true)
        {
            if (!IsOnMachine() || fileSystem == FileSystem.RAW || fileSystem == FileSystem.Unknown)
            {
                return false;
            }

            bool done = Machine.Format(m_partition, fileSystem.ToString(), label);
            Refresh();
            return done;
        }

        /// <summary>Gives the partition the letter ("E", "E:" or "E:\").</summary>
        public bool AssignLetter(string letter)
        {
            if (!IsOnMachine() || string.IsNullOrWhiteSpace(letter) || !char.IsLetter(letter.Trim()[0]))
            {
                return false;
            }

            bool done = Machine.AssignLetter(m_partition, letter.Trim()[0]);
            Refresh();
            return done;
        }

        public bool Delete()
        {
            return IsOnMachine() && Machine.DeletePartition(m_partition);
        }

        internal static FileSystem ParseFileSystem(string text)
        {
            return Enum.TryParse((text ?? string.Empty).Trim(), true, out FileSystem fs) && Enum.IsDefined(typeof(FileSystem), fs) ? fs : FileSystem.Unknown;
        }

        internal static GptType ParseGptType(string text)
        {
            switch (StorageHost.BareGuid(text))
            {
                case Machine.BasicDataType:
                    return GptType.Primary;
                case Machine.EspType:
                    return GptType.EFI;
                case Machine.MsrType:
                    return GptType.MSR;
                case Machine.RecoveryType:
                    return GptType.Windows_Recovery_Image;
                default:
                    return GptType.Unknown;
            }
        }

        private bool IsOnMachine()
        {
            return m_partition != null && Machine.Disk(m_partition.DiskNumber)?.Partitions.Contains(m_partition) == true;
        }

        private void Refresh()
        {
            DriveLetter = m_partition.DriveLetter == '\0' ? string.Empty : m_partition.DriveLetter.ToString();
            FileSystem = ParseFileSystem(m_partition.FileSystem);
            Label = m_partition.Label ?? string.Empty;
            Freespace = (long)m_partition.SizeRemaining;
        }
    }

    public static class DiskUtils
    {
        public static List<Disk> GetAllDisks()
        {
            return GetDiskMOMap<Disk>();
        }

        /// <summary>One T per disk of the machine, made with T's (MSFT_DISK, MSFT_PHYSICALDISK) constructor
        /// (or, lacking it, its (Win32_Diskdrive, MSFT_PHYSICALDISK) one).</summary>
        public static List<T> GetDiskMOMap<T>() where T : Disk
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            var msftCtor = typeof(T).GetConstructor(flags, null, new[] { typeof(MSFT_DISK), typeof(MSFT_PHYSICALDISK) }, null);
            var win32Ctor = typeof(T).GetConstructor(flags, null, new[] { typeof(Win32_Diskdrive), typeof(MSFT_PHYSICALDISK) }, null);
            if (msftCtor == null && win32Ctor == null)
            {
                throw new MissingMethodException(typeof(T).FullName, ".ctor(MSFT_DISK, MSFT_PHYSICALDISK)");
            }

            var result = new List<T>();
            foreach (var disk in Machine.Disks.OrderBy(d => d.Number))
            {
                object[] args = msftCtor != null
                    ? new object[] { new MSFT_DISK(disk), new MSFT_PHYSICALDISK(disk) }
                    : new object[] { new Win32_Diskdrive(disk), new MSFT_PHYSICALDISK(disk) };
                result.Add((T)(msftCtor ?? win32Ctor).Invoke(args));
            }
            return result;
        }

        public static ulong GetDiskTotalSizeInBytes(uint diskNumber)
        {
            return Machine.Disk(diskNumber)?.Size ?? 0;
        }

        /// <summary>Unallocated bytes of the disk (usable space not in any partition).</summary>
        public static ulong GetDiskFreeSizeInBytes(uint diskNumber)
        {
            return Machine.Disk(diskNumber)?.UnallocatedSize ?? 0;
        }

        /// <summary>Removes every partition of the disk (and its volume folders).</summary>
        public static bool ClearDisk(int diskNumber)
        {
            return diskNumber >= 0 && Machine.ClearDisk((uint)diskNumber);
        }
    }

    public static class PartitionUtils
    {
        public static Partition CreateEFIPartition(uint diskNumber, ulong size, bool convertToGpt = true)
        {
            return Create(diskNumber, size, Machine.EspType, convertToGpt);
        }

        public static Partition CreateMSRPartition(uint diskNumber, ulong size, bool convertToGpt = true)
        {
            return Create(diskNumber, size, Machine.MsrType, convertToGpt);
        }

        public static Partition CreatePrimaryPartition(uint diskNumber, ulong size, bool convertToGpt = true)
        {
            return Create(diskNumber, size, Machine.BasicDataType, convertToGpt);
        }

        public static Partition CreateRecoveryPartition(uint diskNumber, ulong size, bool convertToGpt = true)
        {
            return Create(diskNumber, size, Machine.RecoveryType, convertToGpt);
        }

        /// <summary>Formats the partition of the disk that has this label (its files are removed; it keeps its letter).</summary>
        public static bool FormatVolume(uint diskIndex, string label, FileSystem fileSystem)
        {
            var partition = Machine.Disk(diskIndex)?.Partitions.OrderBy(p => p.Number)
                .FirstOrDefault(p => string.Equals(p.Label, label, StringComparison.OrdinalIgnoreCase));
            return partition != null && new Partition(partition).Format(fileSystem, label);
        }

        /// <summary>The root ("X:\") of the drive behind an NT device name: \Device\SOSRamDisk (the RAM disk the
        /// machine booted from) or \Device\HarddiskN\PartitionM; "" when there is none.</summary>
        public static string GetDrivePath(string deviceName)
        {
            string name = (deviceName ?? string.Empty).Trim().TrimEnd('\\');
            if (name.EndsWith("\\SOSRamDisk", StringComparison.OrdinalIgnoreCase))
            {
                return string.Equals(Machine.BootFrom, "RamDisk", StringComparison.OrdinalIgnoreCase) && Machine.BootDrive != '\0'
                    ? Machine.Root(Machine.BootDrive) : string.Empty;
            }

            var match = Regex.Match(name, @"^\\Device\\Harddisk(\d+)\\Partition(\d+)$", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                var partition = Machine.Partition(uint.Parse(match.Groups[1].Value), uint.Parse(match.Groups[2].Value));
                return partition?.Root ?? string.Empty;
            }
            return string.Empty;
        }

        /// <summary>The first letter from C that no volume (nor the boot drive) uses, as "E"; "" when none is left.</summary>
        public static string GetNextAvailableDriveLetter(IEnumerable<char> excludedLetters = null)
        {
            var excluded = new List<char>(excludedLetters ?? Enumerable.Empty<char>());
            if (Machine.BootDrive != '\0')
            {
                excluded.Add(Machine.BootDrive);
            }

            char letter = Machine.NextFreeLetter(excluded);
            return letter == '\0' ? string.Empty : letter.ToString();
        }

        public static MSFT_PARTITION GetPartition(Func<MSFT_PARTITION, bool> predicate)
        {
            return MSFT_PARTITION.GetInstances().Cast<MSFT_PARTITION>().FirstOrDefault(predicate);
        }

        /// <summary>The partitions of the disk by partition number; empty when there is no such disk.</summary>
        public static List<Partition> GetPartitionsOnDisk(int diskNumber)
        {
            var disk = diskNumber < 0 ? null : Machine.Disk((uint)diskNumber);
            return disk == null ? new List<Partition>() : disk.Partitions.OrderBy(p => p.Number).Select(p => new Partition(p)).ToList();
        }

        public static Win32_DiskPartition GetPartitionWin32(Func<Win32_LogicalDiskToPartition, bool> predicate)
        {
            var link = Win32_LogicalDiskToPartition.GetInstances().FirstOrDefault(predicate);
            return link == null ? null : new Win32_DiskPartition(link.SimPartition);
        }

        /// <summary>Numbers of the disk's partitions of that kind: ESP by the EFI type; MSR by the MSR type; OS by
        /// basic-data type and label OS; DSP, IMAGE and RECOVERY_IMAGE by the recovery type and their labels.</summary>
        public static List<int> GetSpecialPartitionNumbers(uint diskNumber, PartitionType type)
        {
            var disk = Machine.Disk(diskNumber);
            if (disk == null)
            {
                return new List<int>();
            }

            return disk.Partitions.Where(p => IsOfType(p, type)).OrderBy(p => p.Number).Select(p => (int)p.Number).ToList();
        }

        /// <summary>Shrinks the partition by the given number of bytes; the space behind it becomes free.</summary>
        public static bool ShrinkPartition(int diskNumber, int partitionNumber, ulong bytesToShrink)
        {
            var partition = diskNumber < 0 || partitionNumber < 0 ? null : Machine.Partition((uint)diskNumber, (uint)partitionNumber);
            if (partition == null || bytesToShrink == 0 || bytesToShrink >= partition.Size)
            {
                return false;
            }
            return Machine.Resize(partition, partition.Size - bytesToShrink);
        }

        private static bool IsOfType(SimPartition partition, PartitionType type)
        {
            string gpt = StorageHost.BareGuid(partition.GptType);
            switch (type)
            {
                case PartitionType.ESP:
                    return gpt == Machine.EspType;
                case PartitionType.MSR:
                    return gpt == Machine.MsrType;
                case PartitionType.OS:
                    return gpt == Machine.BasicDataType && HasLabel(partition, ReservedPartitionNames.OS);
                case PartitionType.DSP:
                    return gpt == Machine.RecoveryType && HasLabel(partition, ReservedPartitionNames.DSP);
                case PartitionType.IMAGE:
                    return gpt == Machine.RecoveryType && HasLabel(partition, ReservedPartitionNames.IMAGE);
                case PartitionType.RECOVERY_IMAGE:
                    return gpt == Machine.RecoveryType && HasLabel(partition, ReservedPartitionNames.WINRETOOLS);
                default:
                    return false;
            }
        }

        private static bool HasLabel(SimPartition partition, string label)
        {
            return string.Equals(partition.Label, label, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Creates a partition of the GPT type in the first free extent that can hold it (size 0: all of the
        /// largest free extent). An empty non-GPT disk is made GPT first when convertToGpt is set.</summary>
        private static Partition Create(uint diskNumber, ulong size, string gptType, bool convertToGpt)
        {
            var disk = Machine.Disk(diskNumber);
            if (disk == null)
            {
                return null;
            }

            if (convertToGpt && disk.Partitions.Count == 0)
            {
                disk.PartitionStyle = "GPT";
            }

            size = size / Machine.MB * Machine.MB;
            var extents = FreeExtents(disk);
            var extent = size == 0
                ? extents.OrderByDescending(e => e.Value).FirstOrDefault()
                : extents.FirstOrDefault(e => e.Value >= size);
            if (extent.Value == 0 || extent.Value < size)
            {
                return null;
            }

            var partition = new SimPartition
            {
                DiskNumber = diskNumber,
                Number = disk.Partitions.Count == 0 ? 1 : disk.Partitions.Max(p => p.Number) + 1,
                Offset = extent.Key,
                Size = size == 0 ? extent.Value : size,
                GptType = gptType,
                Guid = Guid.NewGuid().ToString("B").ToUpperInvariant(),
            };
            disk.Partitions.Add(partition);
            return new Partition(partition);
        }

        /// <summary>Free extents of the disk (offset, length), 1 MB aligned, in disk order.</summary>
        private static List<KeyValuePair<ulong, ulong>> FreeExtents(SimDisk disk)
        {
            var result = new List<KeyValuePair<ulong, ulong>>();
            ulong position = Machine.MB;
            foreach (var partition in disk.Partitions.OrderBy(p => p.Offset).Concat(new[] { new SimPartition { Offset = disk.UsableEnd } }))
            {
                ulong start = (position + Machine.MB - 1) / Machine.MB * Machine.MB;
                if (partition.Offset > start)
                {
                    ulong length = (partition.Offset - start) / Machine.MB * Machine.MB;
                    if (length > 0)
                    {
                        result.Add(new KeyValuePair<ulong, ulong>(start, length));
                    }
                }
                position = Math.Max(position, partition.Offset + partition.Size);
            }
            return result;
        }
    }
}
