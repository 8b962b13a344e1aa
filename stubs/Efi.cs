// Stand-in for the maker's firmware and partition helpers in `utilities`: UEFI load options and device paths
// (EFIBootEntry, EFIDevicePathInfo, HardDriveMediaDevicePath, EfiDeviceFilePathProtocol), UEFI variables and
// boot entries (OSUtilities), partition positions and device links (PartitionHelper, PartitionPos, SymlnkBroker)
// and the BIOS setup utility (BiosUtils). They work on the simulated machine: the UEFI variables are
// Machine.EfiVariables (Boot####, BootOrder, BootNext hold real EFI_LOAD_OPTION / UINT16 data), the BIOS settings are
// Machine.BiosSettings, the partitions are Machine's. Partition device paths are the ones of Bcd.cs ("X:\" or
// "\Device\HarddiskN\PartitionM").
namespace utilities
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Management;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Text.RegularExpressions;
    using SimulatedHost;

    public enum EFIDevicePathTypeEnum : byte
    {
        MEDIA_DEVICE_PATH = 0x04,
    }

    public enum EFIMediaSubTypeEnum : byte
    {
        MEDIA_HARDDRIVE_DP = 0x01,
        MEDIA_FILEPATH_DP = 0x04,
    }

    /// <summary>A UEFI load option (EFI_LOAD_OPTION of a Boot#### variable).</summary>
    public class EFIBootEntry
    {
        /// <summary>The #### number of the Boot#### variable.</summary>
        public ushort Id { get; set; }
        public uint Attributes { get; set; }
        public ushort FilePathListLength { get; set; }
        public string Description { get; set; }

        /// <summary>Reads Attributes (UINT32), FilePathListLength (UINT16), the NUL-terminated UTF-16 description and
        /// checks the device path list follows; null when the data is no complete load option.</summary>
        public static EFIBootEntry ParseBuffer(byte[] buffer, int length)
        {
            if (buffer == null)
            {
                return null;
            }
            length = Math.Min(length, buffer.Length);
            if (length < 8)
            {
                return null;
            }
            var entry = new EFIBootEntry
            {
                Attributes = BitConverter.ToUInt32(buffer, 0),
                FilePathListLength = BitConverter.ToUInt16(buffer, 4),
            };
            var description = new StringBuilder();
            int pos = 6;
            bool terminated = false;
            while (pos + 1 < length)
            {
                char c = (char)BitConverter.ToUInt16(buffer, pos);
                pos += 2;
                if (c == '\0')
                {
                    terminated = true;
                    break;
                }
                description.Append(c);
            }
            if (!terminated || entry.FilePathListLength < 4 || pos + entry.FilePathListLength > length)
            {
                return null;
            }
            entry.Description = description.ToString();
            return entry;
        }
    }

    /// <summary>The partition fields of a hard drive media device path node.</summary>
    public class HardDriveMediaDevicePath
    {
        public int DiskIndex { get; set; }
        public int PartIndex { get; set; }
        public uint PartitionNumber { get; set; }
        public diskmgmt.PartitionStyle PartitionStyle { get; set; }

        /// <summary>Start LBA (UINT64).</summary>
        public byte[] PartitionStart { get; } = new byte[8];

        /// <summary>Size in sectors (UINT64).</summary>
        public byte[] PartitionSize { get; } = new byte[8];

        /// <summary>GPT partition GUID, or the MBR disk signature in the first 4 bytes.</summary>
        public byte[] PartitionSignature { get; } = new byte[16];

        /// <summary>1 = MBR, 2 = GPT.</summary>
        public byte[] PartitionFormat { get; set; } = new byte[1];

        /// <summary>1 = MBR signature, 2 = GUID signature.</summary>
        public byte[] SignatureType { get; set; } = new byte[1];
    }

    /// <summary>A device path node holding a hard drive media device path (42 bytes).</summary>
    public class EFIDevicePathInfo
    {
        private const int NodeLength = 42;

        public EFIDevicePathTypeEnum Type { get; set; }
        public EFIMediaSubTypeEnum SubType { get; set; }
        public ushort Len { get; set; }
        public HardDriveMediaDevicePath HardDevicePath { get; set; }

        public byte[] GetBytes()
        {
            var path = HardDevicePath ?? new HardDriveMediaDevicePath();
            var bytes = new byte[NodeLength];
            bytes[0] = (byte)Type;
            bytes[1] = (byte)SubType;
            BitConverter.GetBytes(Len != 0 ? Len : (ushort)NodeLength).CopyTo(bytes, 2);
            BitConverter.GetBytes(path.PartitionNumber).CopyTo(bytes, 4);
            Array.Copy(path.PartitionStart, 0, bytes, 8, Math.Min(8, path.PartitionStart.Length));
            Array.Copy(path.PartitionSize, 0, bytes, 16, Math.Min(8, path.PartitionSize.Length));
            Array.Copy(path.PartitionSignature, 0, bytes, 24, Math.Min(16, path.PartitionSignature.Length));
            bytes[40] = path.PartitionFormat != null && path.PartitionFormat.Length > 0 ? path.PartitionFormat[0] : (byte)0;
            bytes[41] = path.SignatureType != null && path.SignatureType.Length > 0 ? path.SignatureType[0] : (byte)0;
            return bytes;
        }
    }

    /// <summary>A file path media device path node: header and the NUL-terminated UTF-16 path name.</summary>
    public class EfiDeviceFilePathProtocol
    {
        public EFIDevicePathTypeEnum Type { get; set; }
        public EFIMediaSubTypeEnum SubType { get; set; }
        public ushort Len { get; set; }
        public string PathName { get; set; }

        public byte[] GetBytes()
        {
            byte[] name = Encoding.Unicode.GetBytes((PathName ?? "") + "\0");
            var bytes = new byte[4 + name.Length];
            bytes[0] = (byte)Type;
            bytes[1] = (byte)SubType;
            BitConverter.GetBytes(Len != 0 ? Len : (ushort)bytes.Length).CopyTo(bytes, 2);
            name.CopyTo(bytes, 4);
            return bytes;
        }
    }

    /// <summary>UEFI variables and firmware boot entries of the machine, and the machine's main OS.</summary>
    public static class OSUtilities
    {
        private const string SosDescription = "Torritix SupportAssist OS Recovery";
        private const string SosBootManagerPath = "\\EFI\\Dell\\SOS\\bootmgfw.efi";

        /// <summary>Copies the variable into data and returns its length; 0 (and empty data) when it does not exist
        /// or the machine did not boot in UEFI mode.</summary>
        public static uint ReadUEFIVariable(string name, ref byte[] data)
        {
            if (!Machine.UefiBoot || name == null || !Machine.EfiVariables.TryGetValue(name, out byte[] value))
            {
                data = new byte[0];
                return 0;
            }
            data = (byte[])value.Clone();
            return (uint)data.Length;
        }

        /// <summary>Writes the variable; empty data deletes it (as SetVariable does). False when not booted in UEFI mode.</summary>
        public static bool SetUEFIVariable(string name, byte[] data)
        {
            if (!Machine.UefiBoot || string.IsNullOrEmpty(name))
            {
                return false;
            }
            if (data == null || data.Length == 0)
            {
                Machine.EfiVariables.Remove(name);
            }
            else
            {
                Machine.EfiVariables[name] = (byte[])data.Clone();
            }
            return true;
        }

        /// <summary>Writes a Boot#### variable; the data must be a load option.</summary>
        public static bool SetNewBootEntry(string name, byte[] data)
        {
            if (name == null || !Regex.IsMatch(name, "^Boot[0-9A-Fa-f]{4}$") || data == null
                || EFIBootEntry.ParseBuffer(data, data.Length) == null)
            {
                return false;
            }
            return SetUEFIVariable(name, data);
        }

        /// <summary>Deletes a Boot#### variable; false when it does not exist.</summary>
        public static bool RemoveBootEntry(string name)
        {
            return Machine.UefiBoot && name != null && Machine.EfiVariables.Remove(name);
        }

        /// <summary>Writes BootNext (UINT16).</summary>
        public static bool SetBootNext(ushort index)
        {
            return SetUEFIVariable("BootNext", BitConverter.GetBytes(index));
        }

        /// <summary>The load options in BootOrder order (entries whose Boot#### variable is missing are left out).</summary>
        public static List<EFIBootEntry> GetFirmwareBootMgrOptions()
        {
            var options = new List<EFIBootEntry>();
            byte[] order = null;
            uint length = ReadUEFIVariable("BootOrder", ref order);
            for (int i = 0; i + 1 < length; i += 2)
            {
                ushort id = BitConverter.ToUInt16(order, i);
                byte[] data = null;
                uint size = ReadUEFIVariable(string.Format(CultureInfo.InvariantCulture, "Boot{0:X4}", id), ref data);
                var entry = size == 0 ? null : EFIBootEntry.ParseBuffer(data, (int)size);
                if (entry != null)
                {
                    entry.Id = id;
                    options.Add(entry);
                }
            }
            return options;
        }

        /// <summary>Adds the SupportAssist OS Recovery boot entry (\EFI\Dell\SOS\bootmgfw.efi on the ESP of the store) as a
        /// firmware application in the given system store, appends it to {fwbootmgr}'s display order and, in UEFI mode,
        /// writes the matching Boot#### variable and appends it to BootOrder. An existing entry is updated.</summary>
        public static void CreateSOSBootEntry(string bcdPath)
        {
            string file = BcdStoreFile.Resolve(bcdPath ?? "");
            var store = BcdStoreFile.Load(file);
            var esp = Machine.ByPath(bcdPath) ?? BcdStoreFile.SystemPartition();
            if (store == null || esp == null)
            {
                LogWrapper.Logger.Error("CreateSOSBootEntry: cannot open the BCD store " + bcdPath);
                return;
            }
            var entry = BcdStoreFile.Objects(store).FirstOrDefault(o => BcdStoreFile.ObjectType(o) == BcdStoreFile.FirmwareApplicationType
                && string.Equals(BcdStoreFile.GetString(o, BcdStoreFile.DescriptionElement), SosDescription, StringComparison.OrdinalIgnoreCase))
                ?? BcdStoreFile.AddObject(store, Guid.NewGuid().ToString("B"), BcdStoreFile.FirmwareApplicationType);
            BcdStoreFile.SetString(entry, BcdStoreFile.DescriptionElement, SosDescription);
            BcdStoreFile.SetString(entry, BcdStoreFile.PathElement, SosBootManagerPath);
            BcdStoreFile.SetPartitionDevice(entry, BcdStoreFile.DeviceElement, BcdStoreFile.PartitionDevice, "", VolumePaths.DevicePath(esp));

            var fwbootmgr = BcdStoreFile.FindObject(store, BcdStoreFile.FwBootMgrId)
                ?? BcdStoreFile.AddObject(store, BcdStoreFile.FwBootMgrId, BcdStoreFile.FirmwareBootManagerType);
            var order = BcdStoreFile.GetObjectList(fwbootmgr, BcdStoreFile.DisplayOrderElement);
            string id = BcdStoreFile.ObjectId(entry);
            if (!order.Contains(id, StringComparer.OrdinalIgnoreCase))
            {
                order.Add(id);
            }
            BcdStoreFile.SetObjectList(fwbootmgr, BcdStoreFile.DisplayOrderElement, order);
            BcdStoreFile.Save(file, store);

            if (Machine.UefiBoot)
            {
                ushort option = FirmwareBootOptions.Register(SosDescription, esp, SosBootManagerPath, false);
                LogWrapper.Logger.Info(string.Format(CultureInfo.InvariantCulture, "CreateSOSBootEntry: firmware boot option Boot{0:X4}", option));
            }
            LogWrapper.Logger.Info("CreateSOSBootEntry: SOS boot entry " + id + " added to " + bcdPath);
        }

        /// <summary>The root ("C:\") of the main Windows partition: the one labelled "OS" holding a Windows folder,
        /// else a partition of an internal disk holding one; "" when there is none.</summary>
        public static string GetMainOSPartitionLetter()
        {
            var withWindows = Machine.AllPartitions
                .Where(p => p.DriveLetter != '\0' && VolumePaths.HasDirectory(p.Root + "Windows"))
                .ToList();
            var os = withWindows.FirstOrDefault(p => string.Equals(p.Label, "OS", StringComparison.OrdinalIgnoreCase))
                ?? withWindows.FirstOrDefault(p => p.Disk != null && p.Disk.IsInternal);
            return os == null ? string.Empty : os.Root;
        }
    }

    /// <summary>The position of a partition: disk number and (1-based) partition number; -1 when unknown.</summary>
    public class PartitionPos
    {
        public int disk_ind = -1;
        public int part_ind = -1;

        /// <summary>From a partition object: an MSFT_PARTITION-like object (DiskNumber, PartitionNumber), a
        /// Win32_DiskPartition-like object (DiskIndex, zero-based Index) or a partition ManagementPath; null gives -1/-1.</summary>
        public PartitionPos(object o)
        {
            if (o == null)
            {
                return;
            }
            var path = o as ManagementPath;
            if (path != null)
            {
                var match = Regex.Match(path.Path ?? "", @"DiskNumber=(\d+),PartitionNumber=(\d+)", RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    disk_ind = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                    part_ind = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                }
                return;
            }
            int? disk = Number(o, "DiskNumber") ?? Number(o, "DiskIndex");
            int? part = Number(o, "PartitionNumber");
            if (part == null && Number(o, "Index") is int index)
            {
                part = index + 1;
            }
            if (disk != null && part != null)
            {
                disk_ind = disk.Value;
                part_ind = part.Value;
            }
        }

        private static int? Number(object o, string name)
        {
            var property = o.GetType().GetProperty(name);
            object value = property?.GetValue(o, null);
            return value == null ? (int?)null : Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }
    }

    public static class PartitionHelper
    {
        /// <summary>The disk number of the first partition with that label, or null.</summary>
        public static int? FindPartitionDiskIndex(string label)
        {
            var partition = Machine.AllPartitions.FirstOrDefault(p => string.Equals(p.Label, label, StringComparison.OrdinalIgnoreCase));
            return partition == null ? (int?)null : (int)partition.DiskNumber;
        }

        /// <summary>The device path of the partition at that position ("X:\" or "\Device\HarddiskN\PartitionM"); null when there is none.</summary>
        public static string GetSymbolicLinkTarget(PartitionPos pos)
        {
            if (pos == null || pos.disk_ind < 0 || pos.part_ind < 0)
            {
                return null;
            }
            return VolumePaths.DevicePath(Machine.Partition((uint)pos.disk_ind, (uint)pos.part_ind));
        }
    }

    public static class SymlnkBroker
    {
        private const string BootManagerFile = @"EFI\Microsoft\Boot\bootmgfw.efi";

        [DllImport("libc", SetLastError = true)]
        private static extern int symlink(string target, string linkPath);

        /// <summary>The path "MSFT_Partition.DiskNumber=N,PartitionNumber=M" of the EFI system partition holding
        /// EFI\Microsoft\Boot\bootmgfw.efi, or null.</summary>
        public static ManagementPath find_esp_by_files()
        {
            var esp = EspWithBootManager();
            return esp == null ? null : new ManagementPath(string.Format(CultureInfo.InvariantCulture,
                "MSFT_Partition.DiskNumber={0},PartitionNumber={1}", esp.DiskNumber, esp.Number));
        }

        /// <summary>The partitions of that GPT type (Guid.Empty: any), label (null/empty: any) that hold all the key
        /// files (null: no check; files are only seen on lettered volumes).</summary>
        public static List<PartitionPos> FindPartitions(Guid typeGuid, List<string> keyFiles, string label)
        {
            return Machine.AllPartitions
                .Where(p => typeGuid == Guid.Empty || (Guid.TryParse(p.GptType, out Guid type) && type == typeGuid))
                .Where(p => string.IsNullOrEmpty(label) || string.Equals(p.Label, label, StringComparison.OrdinalIgnoreCase))
                .Where(p => keyFiles == null || (p.Root != null && keyFiles.All(f => VolumePaths.FindFile(Path.Combine(p.Root, f.TrimStart('\\'))) != null)))
                .Select(p => new PartitionPos(null) { disk_ind = (int)p.DiskNumber, part_ind = (int)p.Number })
                .ToList();
        }

        /// <summary>Makes the EFI system partition reachable at the mount point: a drive letter ("S:") is assigned to
        /// it, any other path becomes a directory link to the ESP's volume (the ESP gets a letter first if it has none).</summary>
        public static void mk_esp_lnk(string mountPoint)
        {
            var esp = EspWithBootManager() ?? Machine.AllPartitions.FirstOrDefault(p => p.IsSystem);
            if (esp == null || string.IsNullOrEmpty(mountPoint))
            {
                LogWrapper.Logger.Error("mk_esp_lnk: no EFI system partition for " + mountPoint);
                return;
            }
            string rest = mountPoint.Length >= 2 ? mountPoint.Substring(2).Trim('\\', '/') : mountPoint;
            if (mountPoint.Length >= 2 && mountPoint[1] == ':' && rest.Length == 0)
            {
                Machine.AssignLetter(esp, mountPoint[0]);
                return;
            }
            if (esp.DriveLetter == '\0' && !Machine.AssignLetter(esp, Machine.NextFreeLetter()))
            {
                LogWrapper.Logger.Error("mk_esp_lnk: no free drive letter for the EFI system partition");
                return;
            }
            string link = mountPoint.TrimEnd('/');
            if (Directory.Exists(link) && !Directory.EnumerateFileSystemEntries(link).Any())
            {
                Directory.Delete(link);
            }
            if (symlink(Path.GetFullPath(esp.Root), link) != 0)
            {
                LogWrapper.Logger.Error("mk_esp_lnk: cannot link " + mountPoint + " to the EFI system partition, error " + Marshal.GetLastWin32Error());
            }
        }

        private static SimPartition EspWithBootManager()
        {
            return Machine.AllPartitions.FirstOrDefault(p => p.IsSystem && p.Root != null
                && VolumePaths.FindFile(Path.Combine(p.Root, BootManagerFile)) != null);
        }
    }

    public static class BiosUtils
    {
        public enum ManipulationType
        {
            BootMode,
            DisableLegacyROM,
            EnableSecureBoot,
        }

        /// <summary>Runs the BIOS setup utility (it must exist at the given path) to set BootMode=UEFI (also
        /// Machine.UefiBoot), LegacyROM=Disabled or SecureBoot=Enabled in the machine's BIOS settings. Secure boot needs
        /// UEFI boot mode and no legacy option ROMs. Returns 0 on success, 2 when the utility is missing, 1 when refused.</summary>
        public static int ConfigureBIOSSettings(string biosUtilPath, ManipulationType type)
        {
            if (VolumePaths.FindFile(biosUtilPath) == null)
            {
                LogWrapper.Logger.Error("ConfigureBIOSSettings: BIOS utility not found: " + biosUtilPath);
                return 2;
            }
            switch (type)
            {
                case ManipulationType.BootMode:
                    Machine.BiosSettings["BootMode"] = "UEFI";
                    Machine.UefiBoot = true;
                    return 0;
                case ManipulationType.DisableLegacyROM:
                    Machine.BiosSettings["LegacyROM"] = "Disabled";
                    return 0;
                case ManipulationType.EnableSecureBoot:
                    string bootMode = Machine.BiosSettings.TryGetValue("BootMode", out string mode) ? mode : (Machine.UefiBoot ? "UEFI" : "Legacy");
                    bool legacyRom = Machine.BiosSettings.TryGetValue("LegacyROM", out string rom)
                        && string.Equals(rom, "Enabled", StringComparison.OrdinalIgnoreCase);
                    if (!string.Equals(bootMode, "UEFI", StringComparison.OrdinalIgnoreCase) || legacyRom)
                    {
                        return 1;
                    }
                    Machine.BiosSettings["SecureBoot"] = "Enabled";
                    return 0;
                default:
                    return 1;
            }
        }
    }
}

namespace SimulatedHost
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using utilities;

    /// <summary>Writes firmware boot options (Boot#### + BootOrder) for a file on a partition of the machine.</summary>
    internal static class FirmwareBootOptions
    {
        private const uint LoadOptionActive = 1;
        private const int SectorSize = 512;

        /// <summary>Writes the load option "description" -> partition + file path, reusing the Boot#### of the same
        /// description or the lowest free number, and puts it first in (or appends it to) BootOrder.</summary>
        public static ushort Register(string description, SimPartition partition, string filePath, bool first)
        {
            var existing = OSUtilities.GetFirmwareBootMgrOptions().FirstOrDefault(o => o.Description == description);
            ushort id = existing?.Id ?? FreeNumber();
            string name = string.Format(CultureInfo.InvariantCulture, "Boot{0:X4}", id);
            OSUtilities.SetNewBootEntry(name, LoadOption(description, partition, filePath));

            byte[] data = null;
            uint length = OSUtilities.ReadUEFIVariable("BootOrder", ref data);
            var order = new List<ushort>();
            for (int i = 0; i + 1 < length; i += 2)
            {
                ushort value = BitConverter.ToUInt16(data, i);
                if (value != id)
                {
                    order.Add(value);
                }
            }
            order.Insert(first ? 0 : order.Count, id);
            OSUtilities.SetUEFIVariable("BootOrder", order.SelectMany(BitConverter.GetBytes).ToArray());
            return id;
        }

        private static ushort FreeNumber()
        {
            for (int i = 0; i <= ushort.MaxValue; i++)
            {
                if (!Machine.EfiVariables.ContainsKey(string.Format(CultureInfo.InvariantCulture, "Boot{0:X4}", i)))
                {
                    return (ushort)i;
                }
            }
            return ushort.MaxValue;
        }

        /// <summary>EFI_LOAD_OPTION: attributes, file path list length, description, hard drive node, file path node, end node.</summary>
        private static byte[] LoadOption(string description, SimPartition partition, string filePath)
        {
            var hardDrive = new HardDriveMediaDevicePath
            {
                DiskIndex = (int)partition.DiskNumber,
                PartIndex = (int)partition.Number,
                PartitionNumber = partition.Number,
            };
            BitConverter.GetBytes(partition.Offset / SectorSize).CopyTo(hardDrive.PartitionStart, 0);
            BitConverter.GetBytes(partition.Size / SectorSize).CopyTo(hardDrive.PartitionSize, 0);
            bool gpt = !string.Equals(partition.Disk?.PartitionStyle, "MBR", StringComparison.OrdinalIgnoreCase);
            if (gpt && Guid.TryParse(partition.Guid, out Guid guid))
            {
                guid.ToByteArray().CopyTo(hardDrive.PartitionSignature, 0);
            }
            else
            {
                BitConverter.GetBytes(DiskSignature(partition.Disk)).CopyTo(hardDrive.PartitionSignature, 0);
            }
            hardDrive.PartitionFormat = new byte[] { (byte)(gpt ? 2 : 1) };
            hardDrive.SignatureType = new byte[] { (byte)(gpt ? 2 : 1) };

            byte[] hardDriveNode = new EFIDevicePathInfo
            {
                Type = EFIDevicePathTypeEnum.MEDIA_DEVICE_PATH,
                SubType = EFIMediaSubTypeEnum.MEDIA_HARDDRIVE_DP,
                HardDevicePath = hardDrive,
            }.GetBytes();
            byte[] fileNode = new EfiDeviceFilePathProtocol
            {
                Type = EFIDevicePathTypeEnum.MEDIA_DEVICE_PATH,
                SubType = EFIMediaSubTypeEnum.MEDIA_FILEPATH_DP,
                PathName = filePath,
            }.GetBytes();
            byte[] endNode = { 0x7F, 0xFF, 0x04, 0x00 };
            ushort pathListLength = (ushort)(hardDriveNode.Length + fileNode.Length + endNode.Length);

            var bytes = new List<byte>();
            bytes.AddRange(BitConverter.GetBytes(LoadOptionActive));
            bytes.AddRange(BitConverter.GetBytes(pathListLength));
            bytes.AddRange(Encoding.Unicode.GetBytes(description + "\0"));
            bytes.AddRange(hardDriveNode);
            bytes.AddRange(fileNode);
            bytes.AddRange(endNode);
            return bytes.ToArray();
        }

        /// <summary>The simulated disk keeps no MBR signature: a stable one is derived from its serial number and number.</summary>
        private static uint DiskSignature(SimDisk disk)
        {
            uint hash = 2166136261;
            foreach (char c in (disk?.SerialNumber ?? "") + "#" + (disk?.Number ?? 0))
            {
                hash = (hash ^ c) * 16777619;
            }
            return hash;
        }
    }
}
