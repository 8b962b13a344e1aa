// Stand-in for the WMI storage classes (root\Microsoft\Windows\Storage: MSFT_Disk, MSFT_PhysicalDisk, MSFT_Partition,
// MSFT_Volume, MSFT_PartitionToVolume; root\cimv2: Win32_DiskDrive, Win32_DiskPartition, Win32_LogicalDisk,
// Win32_LogicalDiskToPartition) over the simulated machine. Like WMI objects, an instance holds the values read when it
// was made; its methods (DeleteObject, Resize) change the machine and return 0 on success. Object paths:
//   MSFT_Partition.ObjectId="{partition guid}"   (also accepted: MSFT_Partition.DiskNumber=0,PartitionNumber=1)
//   MSFT_Volume.ObjectId="\\?\Volume{partition guid}\"
//   Win32_DiskPartition.DeviceID="Disk #0, Partition #0"   (zero-based index)
//   Win32_LogicalDisk.DeviceID="C:"
namespace Microsoft.WMI.Storage
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Management;
    using SimulatedHost;

    /// <summary>The instances of a WMI class, as read when the query ran.</summary>
    public class WmiCollection<T> : IEnumerable
    {
        private readonly List<T> m_items;

        internal WmiCollection(List<T> items)
        {
            m_items = items;
        }

        public IEnumerator GetEnumerator()
        {
            return m_items.GetEnumerator();
        }
    }

    public class MSFT_DISK
    {
        internal MSFT_DISK(SimDisk disk)
        {
            SimDisk = disk;
            Number = disk.Number;
            Size = disk.Size;
            // The reserved first and last MB, where no partition can go, count as allocated.
            AllocatedSize = disk.Size - disk.UnallocatedSize;
            PartitionStyle = string.Equals(disk.PartitionStyle, "GPT", StringComparison.OrdinalIgnoreCase) ? PartitionStyleValues.GPT
                : string.Equals(disk.PartitionStyle, "MBR", StringComparison.OrdinalIgnoreCase) ? PartitionStyleValues.MBR
                : PartitionStyleValues.RAW;
        }

        public enum PartitionStyleValues
        {
            RAW = 0,
            MBR = 1,
            GPT = 2,
        }

        internal SimDisk SimDisk { get; }

        public uint Number { get; }

        public ulong Size { get; }

        public ulong AllocatedSize { get; }

        public PartitionStyleValues PartitionStyle { get; }

        public static DISKCollection GetInstances()
        {
            return new DISKCollection(Machine.Disks.OrderBy(d => d.Number).Select(d => new MSFT_DISK(d)).ToList());
        }

        public class DISKCollection : WmiCollection<MSFT_DISK>
        {
            internal DISKCollection(List<MSFT_DISK> items) : base(items)
            {
            }
        }
    }

    /// <summary>
    /// Holds only the disk it wraps and exposes none of the properties of the real
    /// MSFT_PhysicalDisk class.
    /// </summary>
    public class MSFT_PHYSICALDISK
    {
        internal MSFT_PHYSICALDISK(SimDisk disk)
        {
            SimDisk = disk;
        }

        internal SimDisk SimDisk { get; }
    }

    /// <summary>
    /// Holds only the disk it wraps and exposes none of the properties of the real Win32_DiskDrive
    /// class.
    /// </summary>
    public class Win32_Diskdrive
    {
        internal Win32_Diskdrive(SimDisk disk)
        {
            SimDisk = disk;
        }

        internal SimDisk SimDisk { get; }
    }

    public class MSFT_PARTITION
    {
        private readonly SimPartition m_partition;

        public MSFT_PARTITION(ManagementPath path) : this(StorageHost.FindPartition(path))
        {
        }

        internal MSFT_PARTITION(SimPartition partition)
        {
            m_partition = partition ?? throw new ManagementException("Not found");
            DiskNumber = partition.DiskNumber;
            PartitionNumber = partition.Number;
            DriveLetter = partition.DriveLetter;
            Offset = partition.Offset;
            Size = partition.Size;
            IsActive = partition.IsActive;
            IsSystem = partition.IsSystem;
            // WMI gives the GPT type with braces, and no GPT type for a partition on an MBR disk.
            GptType = StorageHost.IsGpt(partition.Disk) ? "{" + partition.GptType + "}" : string.Empty;
        }

        public uint DiskNumber { get; }

        public uint PartitionNumber { get; }

        public char DriveLetter { get; }

        public ulong Offset { get; }

        public ulong Size { get; }

        public string GptType { get; }

        public bool IsActive { get; }

        public bool IsSystem { get; }

        public static PARTITIONCollection GetInstances()
        {
            return new PARTITIONCollection(StorageHost.Partitions().Select(p => new MSFT_PARTITION(p)).ToList());
        }

        public uint DeleteObject(ref ManagementBaseObject outParams)
        {
            // Every failure here gives the single code Failed, while the WMI storage methods
            // report a range of specific error codes.
            uint result = Machine.DeletePartition(m_partition) ? 0u : StorageHost.Failed;
            outParams = StorageHost.Result(m_partition, result);
            return result;
        }

        public uint Resize(ulong size, ref ManagementBaseObject outParams)
        {
            // Every failure gives Failed, whether the partition is gone or the new size is
            // refused. WMI returns distinct codes for such cases.
            uint result = Machine.Disk(m_partition.DiskNumber)?.Partitions.Contains(m_partition) == true && Machine.Resize(m_partition, size)
                ? 0u : StorageHost.Failed;
            outParams = StorageHost.Result(m_partition, result);
            return result;
        }

        public class PARTITIONCollection : WmiCollection<MSFT_PARTITION>
        {
            internal PARTITIONCollection(List<MSFT_PARTITION> items) : base(items)
            {
            }
        }
    }

    public class MSFT_Volume
    {
        public MSFT_Volume(ManagementPath path)
        {
            var partition = StorageHost.FindPartition(path) ?? throw new ManagementException("Not found");
            DriveLetter = partition.DriveLetter;
            FileSystem = StorageHost.HasFileSystem(partition) ? partition.FileSystem : string.Empty;
            SizeRemaining = StorageHost.HasFileSystem(partition) ? partition.SizeRemaining : 0;
        }

        public char DriveLetter { get; }

        public string FileSystem { get; }

        public ulong SizeRemaining { get; }
    }

    public class MSFT_PartitionToVolume
    {
        internal MSFT_PartitionToVolume(SimPartition partition)
        {
            Partition = StorageHost.PartitionPath(partition);
            Volume = StorageHost.VolumePath(partition);
        }

        public ManagementPath Partition { get; }

        public ManagementPath Volume { get; }

        /// <summary>One association per partition that holds a volume (formatted or lettered).</summary>
        public static PartitionToVolumeCollection GetInstances()
        {
            return new PartitionToVolumeCollection(StorageHost.Partitions()
                .Where(p => StorageHost.HasFileSystem(p) || p.DriveLetter != '\0')
                .Select(p => new MSFT_PartitionToVolume(p)).ToList());
        }

        public class PartitionToVolumeCollection : WmiCollection<MSFT_PartitionToVolume>
        {
            internal PartitionToVolumeCollection(List<MSFT_PartitionToVolume> items) : base(items)
            {
            }
        }
    }

    public class Win32_DiskPartition
    {
        internal Win32_DiskPartition(SimPartition partition)
        {
            DiskIndex = partition.DiskNumber;
            Index = partition.Number - 1;
        }

        public uint DiskIndex { get; }

        /// <summary>Zero-based index of the partition on its disk.</summary>
        public uint Index { get; }
    }

    public class Win32_Logicaldisk
    {
        public Win32_Logicaldisk(ManagementPath path)
        {
            var partition = StorageHost.FindPartition(path) ?? throw new ManagementException("Not found");
            Name = partition.DriveLetter + ":";
        }

        /// <summary>"C:".</summary>
        public string Name { get; }
    }

    public class Win32_LogicalDiskToPartition
    {
        internal Win32_LogicalDiskToPartition(SimPartition partition)
        {
            SimPartition = partition;
            Antecedent = new ManagementPath(string.Format("Win32_DiskPartition.DeviceID=\"Disk #{0}, Partition #{1}\"", partition.DiskNumber, partition.Number - 1));
            Dependent = new ManagementPath(string.Format("Win32_LogicalDisk.DeviceID=\"{0}:\"", partition.DriveLetter));
        }

        internal SimPartition SimPartition { get; }

        internal ManagementPath Antecedent { get; }

        public ManagementPath Dependent { get; }

        /// <summary>One association per lettered partition.</summary>
        internal static List<Win32_LogicalDiskToPartition> GetInstances()
        {
            return StorageHost.Partitions().Where(p => p.DriveLetter != '\0').Select(p => new Win32_LogicalDiskToPartition(p)).ToList();
        }
    }
}

namespace SimulatedHost
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Management;
    using System.Text.RegularExpressions;

    /// <summary>What the storage stand-ins share: WMI object paths of the simulated partitions and how to find them again.</summary>
    internal static class StorageHost
    {
        /// <summary>WMI storage "Unspecified Error".</summary>
        public const uint Failed = 2;

        private static readonly Regex GuidPattern = new Regex(@"[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}");
        private static readonly Regex NumberPattern = new Regex(@"DiskNumber\s*=\s*(\d+).*PartitionNumber\s*=\s*(\d+)", RegexOptions.IgnoreCase);
        private static readonly Regex DeviceIdPattern = new Regex(@"Disk #(\d+), Partition #(\d+)", RegexOptions.IgnoreCase);
        private static readonly Regex LetterPattern = new Regex(@"DeviceID\s*=\s*""([A-Za-z]):""", RegexOptions.IgnoreCase);

        /// <summary>All partitions of the machine, by disk and partition number (the order WMI lists them).</summary>
        public static IEnumerable<SimPartition> Partitions()
        {
            return Machine.Disks.OrderBy(d => d.Number).SelectMany(d => d.Partitions.OrderBy(p => p.Number)).ToList();
        }

        public static bool IsGpt(SimDisk disk)
        {
            return disk != null && string.Equals(disk.PartitionStyle, "GPT", StringComparison.OrdinalIgnoreCase);
        }

        public static bool HasFileSystem(SimPartition partition)
        {
            return !string.IsNullOrEmpty(partition.FileSystem) && !string.Equals(partition.FileSystem, "RAW", StringComparison.OrdinalIgnoreCase);
        }

        public static string BareGuid(string guid)
        {
            return (guid ?? string.Empty).Trim().Trim('{', '}').ToUpperInvariant();
        }

        public static ManagementPath PartitionPath(SimPartition partition)
        {
            return new ManagementPath("MSFT_Partition.ObjectId=\"{" + BareGuid(partition.Guid) + "}\"");
        }

        public static ManagementPath VolumePath(SimPartition partition)
        {
            return new ManagementPath("MSFT_Volume.ObjectId=\"\\\\?\\Volume{" + BareGuid(partition.Guid) + "}\\\"");
        }

        /// <summary>The partition an object path names: by partition guid, by disk and partition number, by
        /// Win32 device id ("Disk #0, Partition #0") or by drive letter (DeviceID="C:"); null if none.</summary>
        public static SimPartition FindPartition(ManagementPath path)
        {
            // The class named in the path is never checked: a guid, a disk and partition number
            // pair, a Win32 device id or a drive letter found anywhere in the text picks the
            // partition, whichever class the path is for. WMI, by contrast, resolves a path only
            // by the keys of the class it names.
            string text = path?.Path;
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            foreach (Match guid in GuidPattern.Matches(text))
            {
                var byGuid = Machine.AllPartitions.FirstOrDefault(p => BareGuid(p.Guid) == guid.Value.ToUpperInvariant());
                if (byGuid != null)
                {
                    return byGuid;
                }
            }

            var numbers = NumberPattern.Match(text);
            if (numbers.Success)
            {
                return Machine.Partition(uint.Parse(numbers.Groups[1].Value), uint.Parse(numbers.Groups[2].Value));
            }

            var deviceId = DeviceIdPattern.Match(text);
            if (deviceId.Success)
            {
                return Machine.Partition(uint.Parse(deviceId.Groups[1].Value), uint.Parse(deviceId.Groups[2].Value) + 1);
            }

            var letter = LetterPattern.Match(text);
            return letter.Success ? Machine.ByLetter(letter.Groups[1].Value[0]) : null;
        }

        /// <summary>The out-parameters of a WMI method call.</summary>
        public static ManagementBaseObject Result(SimPartition partition, uint returnValue)
        {
            var outParams = new ManagementBaseObject(partition);
            outParams["ReturnValue"] = returnValue;
            return outParams;
        }
    }
}
