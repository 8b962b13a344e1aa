// Stand-in for the BCD WMI provider (Microsoft.WMI.BCD: mgmtclassgen-style wrappers of BcdStore, BcdObject and
// BcdElement) and for the maker's WMI BCD reader (utilities: WmiBcdstore, BCDObject, BcdObjectElement). Both read
// and write the same BCD store files on the simulated machine, kept in a plain XML format of this stand-in:
//   <bcdstore>
//     <object id="{guid}" type="0x10100002">
//       <element type="0x12000004" kind="string" value="Windows Boot Manager" />
//       <element type="0x25000004" kind="integer" value="30" />
//       <element type="0x26000022" kind="boolean" value="true" />
//       <element type="0x23000003" kind="object" value="{guid}" />
//       <element type="0x24000001" kind="objectlist"><id>{guid}</id></element>
//       <element type="0x11000001" kind="device" deviceType="2" additionalOptions="" path="S:\" />
//       <element type="0x21000001" kind="device" deviceType="4" additionalOptions="{guid}" path="\sources\sos.wim"
//                parentDeviceType="2" parentAdditionalOptions="" parentPath="\Device\Harddisk0\Partition4" />
//     </object>
//   </bcdstore>
// The store path "" is the system store: EFI\Microsoft\Boot\BCD on the lettered EFI system partition. A partition
// device path is the partition's root "X:\" or, without a letter, "\Device\HarddiskN\PartitionM". Each change is
// saved to the file at once. SimulatedHost.VolumePaths and SimulatedHost.BcdStoreFile are shared with the
// stand-ins of the boot programs (Programs.cs) and the firmware helpers (Efi.cs).
namespace SimulatedHost
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Management;
    using System.Text.RegularExpressions;
    using System.Xml.Linq;

    /// <summary>
    /// Finds files of the simulated volumes by their Windows paths ("X:\dir\file"), case-insensitively and whether
    /// the volume keeps them as entries named "dir\file" or in real sub-directories.
    /// </summary>
    internal static class VolumePaths
    {
        /// <summary>Splits "X:\rest" into the volume directory and the relative Windows path.</summary>
        public static bool Split(string path, out string root, out string rel)
        {
            root = null;
            rel = null;
            if (string.IsNullOrEmpty(path) || path.Length < 2 || path[1] != ':' || !char.IsLetter(path[0]))
            {
                return false;
            }
            root = Machine.Root(path[0]);
            rel = Key(path.Substring(2));
            return true;
        }

        /// <summary>The comparison key of a relative path: single backslashes between names (Windows reads a run of
        /// separators as one), no leading or trailing separator.</summary>
        public static string Key(string rel)
        {
            return Regex.Replace(rel ?? "", @"[\\/]+", "\\").Trim('\\');
        }

        /// <summary>The host path of an existing file named by the given path, or null.</summary>
        public static string FindFile(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }
            if (File.Exists(path))
            {
                return path;
            }
            if (!Split(path, out string root, out string rel) || rel.Length == 0 || !Directory.Exists(root))
            {
                return null;
            }
            string direct = Path.Combine(root, rel);
            if (File.Exists(direct))
            {
                return direct;
            }
            return Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                .FirstOrDefault(f => string.Equals(Key(f.Substring(root.Length)), rel, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Whether the given path names a directory of a volume (or the volume itself).</summary>
        public static bool HasDirectory(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }
            if (Directory.Exists(path))
            {
                return true;
            }
            if (!Split(path, out string root, out string rel) || !Directory.Exists(root))
            {
                return false;
            }
            if (rel.Length == 0)
            {
                return true;
            }
            return Directory.EnumerateFileSystemEntries(root, "*", SearchOption.AllDirectories)
                .Select(e => Key(e.Substring(root.Length)))
                .Any(k => string.Equals(k, rel, StringComparison.OrdinalIgnoreCase)
                    || k.StartsWith(rel + "\\", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The files below a directory: relative Windows path under that directory, and host path.</summary>
        public static List<KeyValuePair<string, string>> FilesUnder(string path)
        {
            var result = new List<KeyValuePair<string, string>>();
            string root;
            string rel;
            if (!Split(path, out root, out rel))
            {
                if (!Directory.Exists(path))
                {
                    return result;
                }
                root = path;
                rel = "";
            }
            if (!Directory.Exists(root))
            {
                return result;
            }
            string prefix = rel.Length == 0 ? "" : rel + "\\";
            foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                string key = Key(file.Substring(root.Length));
                if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    result.Add(new KeyValuePair<string, string>(key.Substring(prefix.Length), file));
                }
            }
            return result;
        }

        /// <summary>The device path of a partition: its root "X:\" or "\Device\HarddiskN\PartitionM".</summary>
        public static string DevicePath(SimPartition partition)
        {
            if (partition == null)
            {
                return null;
            }
            return partition.DriveLetter != '\0'
                ? Machine.Root(partition.DriveLetter)
                : string.Format(CultureInfo.InvariantCulture, "\\Device\\Harddisk{0}\\Partition{1}", partition.DiskNumber, partition.Number);
        }

        /// <summary>The partition named by a device path ("X:", "X:\", "\Device\HarddiskN\PartitionM"), or null.</summary>
        public static SimPartition PartitionOfDevice(string device)
        {
            if (string.IsNullOrEmpty(device))
            {
                return null;
            }
            var match = Regex.Match(device, @"\\Device\\Harddisk(\d+)\\Partition(\d+)", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                return Machine.Partition(uint.Parse(match.Groups[1].Value), uint.Parse(match.Groups[2].Value));
            }
            string rest = device.Length >= 2 ? device.Substring(2).Trim('\\', '/') : device;
            return device.Length >= 2 && device[1] == ':' && rest.Length == 0 ? Machine.ByLetter(device[0]) : null;
        }

        /// <summary>How a device path is shown: "C:" for a lettered partition, else the device path.</summary>
        public static string DeviceDisplay(string device)
        {
            var partition = PartitionOfDevice(device);
            return partition != null && partition.DriveLetter != '\0' ? char.ToUpperInvariant(partition.DriveLetter) + ":" : device;
        }
    }

    /// <summary>The host object behind a BCD WMI object: a store, an object of a store, or an element of an object.</summary>
    internal sealed class BcdRef
    {
        public BcdRef(string file, string objectId = null, uint elementType = 0, string kind = null)
        {
            File = file;
            ObjectId = objectId;
            ElementType = elementType;
            Kind = kind;
        }

        public string File { get; }
        public string ObjectId { get; }
        public uint ElementType { get; }
        public string Kind { get; }
    }

    /// <summary>Reads and writes the BCD store files (format: see the top of this file).</summary>
    public static class BcdStoreFile
    {
        public const string BootMgrId = "{9dea862c-5cdd-4e70-acc1-f32b344d4795}";
        public const string FwBootMgrId = "{a5a30fa2-3d06-4e9f-b5f4-a01df9d1fcba}";
        public const string MemDiagId = "{b2721d73-1db4-4c62-bf78-c548a880142d}";
        public const string DefaultId = "{1cae1eb7-a0df-4d4d-9851-4860e34ef535}";
        public const string GlobalSettingsId = "{7ea2e1ac-2e61-4728-aaa3-896d9d0a9f0e}";
        public const string BootLoaderSettingsId = "{6efb52bf-1766-41db-a6b3-0ee5eff72bd7}";
        public const string SystemStoreEntry = @"EFI\Microsoft\Boot\BCD";

        public const uint FirmwareBootManagerType = 0x10100001;
        public const uint BootManagerType = 0x10100002;
        public const uint OsLoaderType = 0x10200003;
        public const uint MemoryTesterType = 0x10200005;
        public const uint FirmwareApplicationType = 0x101FFFFF;
        public const uint DeviceOptionsType = 0x30000000;

        public const uint DeviceElement = 0x11000001;
        public const uint PathElement = 0x12000002;
        public const uint DescriptionElement = 0x12000004;
        public const uint LocaleElement = 0x12000005;
        public const uint InheritElement = 0x14000006;
        public const uint RecoverySequenceElement = 0x14000008;
        public const uint RecoveryEnabledElement = 0x16000009;
        public const uint OsDeviceElement = 0x21000001;
        public const uint SystemRootElement = 0x22000002;
        public const uint DefaultElement = 0x23000003;
        public const uint DisplayOrderElement = 0x24000001;
        public const uint ToolsDisplayOrderElement = 0x24000010;
        public const uint TimeoutElement = 0x25000004;
        public const uint NxElement = 0x25000020;
        public const uint WinPeElement = 0x26000022;
        public const uint SdiDeviceElement = 0x31000003;
        public const uint SdiPathElement = 0x32000004;

        public const uint PartitionDevice = 2;
        public const uint RamdiskDevice = 4;

        /// <summary>The EFI system partition that holds the system store: lettered, preferably with a store.</summary>
        public static SimPartition SystemPartition()
        {
            var esps = Machine.AllPartitions.Where(p => p.IsSystem && p.DriveLetter != '\0').ToList();
            return esps.FirstOrDefault(p => VolumePaths.FindFile(Path.Combine(p.Root, SystemStoreEntry)) != null)
                ?? esps.FirstOrDefault();
        }

        /// <summary>The file of a store path: "" is the system store; an existing file is found case-insensitively.</summary>
        public static string Resolve(string storePath)
        {
            if (string.IsNullOrEmpty(storePath))
            {
                var esp = SystemPartition();
                if (esp == null)
                {
                    return null;
                }
                string path = Path.Combine(esp.Root, SystemStoreEntry);
                return VolumePaths.FindFile(path) ?? path;
            }
            return VolumePaths.FindFile(storePath) ?? storePath;
        }

        /// <summary>The store in the file, or null when the file is missing or is not a store. An empty file is an empty store.</summary>
        public static XElement Load(string file)
        {
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                return null;
            }
            try
            {
                if (new FileInfo(file).Length == 0)
                {
                    return NewStore();
                }
                XElement root;
                using (var stream = File.OpenRead(file))
                {
                    root = XDocument.Load(stream).Root;
                }
                return root != null && root.Name.LocalName == "bcdstore" ? root : null;
            }
            catch (System.Xml.XmlException)
            {
                return null;
            }
        }

        public static XElement NewStore()
        {
            return new XElement("bcdstore");
        }

        public static void Save(string file, XElement store)
        {
            // Through a stream: XDocument would read a path like "S:\EFI\..." as a URI.
            using (var stream = File.Create(file))
            {
                new XDocument(store).Save(stream);
            }
        }

        /// <summary>A GUID id in the store's form "{xxxxxxxx-...}" (lower case); other text as it is.</summary>
        public static string NormalizeId(string id)
        {
            return Guid.TryParse(id ?? "", out Guid guid) ? "{" + guid.ToString("D") + "}" : (id ?? "").Trim();
        }

        public static bool IsGuid(string id)
        {
            return Guid.TryParse(id ?? "", out _);
        }

        public static string Hex(uint value)
        {
            return "0x" + value.ToString("X8", CultureInfo.InvariantCulture);
        }

        public static uint ParseHex(string text)
        {
            text = (text ?? "").Trim();
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return uint.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
            return uint.Parse(text, CultureInfo.InvariantCulture);
        }

        /// <summary>The value format of an element type (bits 24-27): 1 device, 2 string, 3 object, 4 object list, 5 integer, 6 boolean.</summary>
        public static uint Format(uint elementType)
        {
            return (elementType >> 24) & 0xF;
        }

        public static IEnumerable<XElement> Objects(XElement store)
        {
            return store.Elements("object");
        }

        /// <summary>The object of that id; the well-known {default} is the object that {bootmgr}'s default element names.</summary>
        public static XElement FindObject(XElement store, string id)
        {
            string key = NormalizeId(id);
            var bootmgr = key == DefaultId ? FindObject(store, BootMgrId) : null;
            key = bootmgr == null ? key : NormalizeId((string)FindElement(bootmgr, DefaultElement)?.Attribute("value"));
            return Objects(store).FirstOrDefault(o => string.Equals((string)o.Attribute("id"), key, StringComparison.OrdinalIgnoreCase));
        }

        public static XElement AddObject(XElement store, string id, uint type)
        {
            var obj = new XElement("object", new XAttribute("id", NormalizeId(id)), new XAttribute("type", Hex(type)));
            store.Add(obj);
            return obj;
        }

        public static uint ObjectType(XElement obj)
        {
            return ParseHex((string)obj.Attribute("type"));
        }

        public static string ObjectId(XElement obj)
        {
            return (string)obj.Attribute("id");
        }

        public static XElement FindElement(XElement obj, uint type)
        {
            return obj.Elements("element").FirstOrDefault(e => ParseHex((string)e.Attribute("type")) == type);
        }

        public static bool RemoveElement(XElement obj, uint type)
        {
            var element = FindElement(obj, type);
            element?.Remove();
            return element != null;
        }

        /// <summary>Replaces the element of that type with an empty one of the given kind and returns it.</summary>
        public static XElement NewElement(XElement obj, uint type, string kind)
        {
            RemoveElement(obj, type);
            var element = new XElement("element", new XAttribute("type", Hex(type)), new XAttribute("kind", kind));
            obj.Add(element);
            return element;
        }

        public static void SetString(XElement obj, uint type, string value)
        {
            NewElement(obj, type, "string").SetAttributeValue("value", value);
        }

        public static void SetInteger(XElement obj, uint type, ulong value)
        {
            NewElement(obj, type, "integer").SetAttributeValue("value", value.ToString(CultureInfo.InvariantCulture));
        }

        public static void SetBoolean(XElement obj, uint type, bool value)
        {
            NewElement(obj, type, "boolean").SetAttributeValue("value", value ? "true" : "false");
        }

        public static void SetObject(XElement obj, uint type, string id)
        {
            NewElement(obj, type, "object").SetAttributeValue("value", NormalizeId(id));
        }

        public static void SetObjectList(XElement obj, uint type, IEnumerable<string> ids)
        {
            NewElement(obj, type, "objectlist").Add(ids.Select(id => new XElement("id", NormalizeId(id))));
        }

        public static void SetPartitionDevice(XElement obj, uint type, uint deviceType, string additionalOptions, string path)
        {
            var element = NewElement(obj, type, "device");
            element.SetAttributeValue("deviceType", deviceType.ToString(CultureInfo.InvariantCulture));
            element.SetAttributeValue("additionalOptions", additionalOptions ?? "");
            element.SetAttributeValue("path", path ?? "");
        }

        public static void SetFileDevice(XElement obj, uint type, uint deviceType, string additionalOptions, string path,
            uint parentDeviceType, string parentAdditionalOptions, string parentPath)
        {
            SetPartitionDevice(obj, type, deviceType, additionalOptions, path);
            var element = FindElement(obj, type);
            element.SetAttributeValue("parentDeviceType", parentDeviceType.ToString(CultureInfo.InvariantCulture));
            element.SetAttributeValue("parentAdditionalOptions", parentAdditionalOptions ?? "");
            element.SetAttributeValue("parentPath", parentPath ?? "");
        }

        public static string GetString(XElement obj, uint type)
        {
            var element = FindElement(obj, type);
            return element != null && (string)element.Attribute("kind") == "string" ? (string)element.Attribute("value") : null;
        }

        public static string GetObject(XElement obj, uint type)
        {
            var element = FindElement(obj, type);
            return element != null && (string)element.Attribute("kind") == "object" ? (string)element.Attribute("value") : null;
        }

        public static List<string> GetObjectList(XElement obj, uint type)
        {
            var element = FindElement(obj, type);
            return element != null && (string)element.Attribute("kind") == "objectlist"
                ? element.Elements("id").Select(e => e.Value).ToList()
                : new List<string>();
        }

        /// <summary>The value of an element as the WMI element object gives it (string, ulong, bool, id, id array, device object).</summary>
        public static object Value(XElement element)
        {
            string value = (string)element.Attribute("value");
            switch ((string)element.Attribute("kind"))
            {
                case "integer":
                    return ulong.Parse(value, CultureInfo.InvariantCulture);
                case "boolean":
                    return value == "true";
                case "objectlist":
                    return element.Elements("id").Select(e => e.Value).ToArray();
                case "device":
                    return Device(element);
                default:
                    return value;
            }
        }

        /// <summary>The WMI property that holds the value of an element of that kind.</summary>
        public static string ValueProperty(string kind)
        {
            switch (kind)
            {
                case "integer":
                    return "Integer";
                case "boolean":
                    return "Boolean";
                case "object":
                    return "Id";
                case "objectlist":
                    return "Ids";
                case "device":
                    return "Device";
                default:
                    return "String";
            }
        }

        private static ManagementBaseObject Device(XElement element)
        {
            var device = new ManagementBaseObject(element);
            device["DeviceType"] = uint.Parse((string)element.Attribute("deviceType") ?? "0", CultureInfo.InvariantCulture);
            device["AdditionalOptions"] = (string)element.Attribute("additionalOptions") ?? "";
            device["Path"] = (string)element.Attribute("path") ?? "";
            if (element.Attribute("parentDeviceType") != null)
            {
                var parent = new ManagementBaseObject(element);
                parent["DeviceType"] = uint.Parse((string)element.Attribute("parentDeviceType"), CultureInfo.InvariantCulture);
                parent["AdditionalOptions"] = (string)element.Attribute("parentAdditionalOptions") ?? "";
                parent["Path"] = (string)element.Attribute("parentPath") ?? "";
                device["Parent"] = parent;
            }
            return device;
        }

        /// <summary>The WMI object of a store.</summary>
        internal static ManagementBaseObject StoreObject(string file)
        {
            var store = new ManagementBaseObject(new BcdRef(file));
            store["FilePath"] = file;
            return store;
        }

        /// <summary>The WMI object of an object of a store.</summary>
        internal static ManagementBaseObject ObjectObject(string file, XElement obj)
        {
            var result = new ManagementBaseObject(new BcdRef(file, ObjectId(obj)));
            result["Id"] = ObjectId(obj);
            result["Type"] = ObjectType(obj);
            result["StoreFilePath"] = file;
            return result;
        }

        /// <summary>The WMI object of an element of an object.</summary>
        internal static ManagementBaseObject ElementObject(string file, XElement obj, XElement element)
        {
            uint type = ParseHex((string)element.Attribute("type"));
            string kind = (string)element.Attribute("kind");
            var result = new ManagementBaseObject(new BcdRef(file, ObjectId(obj), type, kind));
            result["Type"] = type;
            result["ObjectId"] = ObjectId(obj);
            result["StoreFilePath"] = file;
            result[ValueProperty(kind)] = Value(element);
            return result;
        }
    }
}

namespace Microsoft.WMI.BCD
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Management;
    using System.Xml.Linq;
    using SimulatedHost;

    public enum BcdDeviceType
    {
        Partition = 2,
        Ramdisk = 4,
    }

    /// <summary>A BCD store (WMI class BcdStore).</summary>
    public class BcdStore
    {
        private readonly string m_file;

        public BcdStore(ManagementObject obj)
        {
            var bcd = obj?.WbemObject as BcdRef;
            if (bcd == null || bcd.ObjectId != null)
            {
                throw new ArgumentException("The object is not a BCD store.");
            }
            m_file = bcd.File;
        }

        public static ManagementScope StaticScope { get; set; }

        /// <summary>Opens the store file ("" = system store); false when it does not exist or is not a store.</summary>
        public static bool OpenStore(string file, ref ManagementBaseObject store)
        {
            store = null;
            string path = BcdStoreFile.Resolve(file);
            if (BcdStoreFile.Load(path) == null)
            {
                return false;
            }
            store = BcdStoreFile.StoreObject(path);
            return true;
        }

        public bool CreateObject(string id, uint type, out ManagementBaseObject obj)
        {
            obj = null;
            var store = BcdStoreFile.Load(m_file);
            if (store == null || !BcdStoreFile.IsGuid(id) || BcdStoreFile.FindObject(store, id) != null)
            {
                return false;
            }
            var created = BcdStoreFile.AddObject(store, id, type);
            BcdStoreFile.Save(m_file, store);
            obj = BcdStoreFile.ObjectObject(m_file, created);
            return true;
        }

        public bool OpenObject(string id, out ManagementBaseObject obj)
        {
            obj = null;
            var store = BcdStoreFile.Load(m_file);
            var found = store == null ? null : BcdStoreFile.FindObject(store, id);
            if (found == null)
            {
                return false;
            }
            obj = BcdStoreFile.ObjectObject(m_file, found);
            return true;
        }

        public bool DeleteObject(string id)
        {
            var store = BcdStoreFile.Load(m_file);
            var found = store == null ? null : BcdStoreFile.FindObject(store, id);
            if (found == null)
            {
                return false;
            }
            found.Remove();
            BcdStoreFile.Save(m_file, store);
            return true;
        }
    }

    /// <summary>An object of a BCD store (WMI class BcdObject).</summary>
    public class BcdObject
    {
        private readonly string m_storePath;
        private readonly string m_id;

        public BcdObject(ManagementScope scope, string id, string storePath)
        {
            m_storePath = storePath ?? "";
            m_id = BcdStoreFile.NormalizeId(id);
        }

        public BcdObject(ManagementObject obj)
        {
            var bcd = obj?.WbemObject as BcdRef;
            if (bcd == null || bcd.ObjectId == null)
            {
                throw new ArgumentException("The object is not a BCD object.");
            }
            m_storePath = bcd.File;
            m_id = bcd.ObjectId;
        }

        public string Id
        {
            get
            {
                Open(out _, out _);
                return m_id;
            }
        }

        public bool GetElement(uint type, ref ManagementBaseObject element)
        {
            element = null;
            var obj = Open(out string file, out _);
            var found = BcdStoreFile.FindElement(obj, type);
            if (found == null)
            {
                return false;
            }
            element = BcdStoreFile.ElementObject(file, obj, found);
            return true;
        }

        public bool DeleteElement(uint type)
        {
            var obj = Open(out string file, out XElement store);
            if (!BcdStoreFile.RemoveElement(obj, type))
            {
                return false;
            }
            return Save(file, store);
        }

        public bool SetStringElement(uint type, string value)
        {
            return value != null && Change(type, 2, obj => BcdStoreFile.SetString(obj, type, value));
        }

        public bool SetIntegerElement(ulong integer, uint type)
        {
            return Change(type, 5, obj => BcdStoreFile.SetInteger(obj, type, integer));
        }

        public bool SetBooleanElement(bool value, uint type)
        {
            return Change(type, 6, obj => BcdStoreFile.SetBoolean(obj, type, value));
        }

        public bool SetObjectElement(string id, uint type)
        {
            return BcdStoreFile.IsGuid(id) && Change(type, 3, obj => BcdStoreFile.SetObject(obj, type, id));
        }

        public bool SetObjectListElement(string[] ids, uint type)
        {
            return ids != null && ids.All(BcdStoreFile.IsGuid) && Change(type, 4, obj => BcdStoreFile.SetObjectList(obj, type, ids));
        }

        public bool SetPartitionDeviceElement(uint type, uint deviceType, string additionalOptions, string path)
        {
            return VolumePaths.PartitionOfDevice(path) != null
                && Change(type, 1, obj => BcdStoreFile.SetPartitionDevice(obj, type, deviceType, additionalOptions, path));
        }

        public bool SetFileDeviceElement(uint type, uint deviceType, string additionalOptions, string path, uint parentDeviceType,
            string parentAdditionalOptions, string parentPath)
        {
            return !string.IsNullOrEmpty(path) && VolumePaths.PartitionOfDevice(parentPath) != null
                && Change(type, 1, obj => BcdStoreFile.SetFileDevice(obj, type, deviceType, additionalOptions, path,
                    parentDeviceType, parentAdditionalOptions, parentPath));
        }

        /// <summary>The object in its store; like WMI, a missing store or object is "Not found".</summary>
        private XElement Open(out string file, out XElement store)
        {
            file = BcdStoreFile.Resolve(m_storePath);
            store = BcdStoreFile.Load(file);
            var obj = store == null ? null : BcdStoreFile.FindObject(store, m_id);
            if (obj == null)
            {
                throw new ManagementException("Not found");
            }
            return obj;
        }

        /// <summary>Sets an element whose type must have the given value format, and saves the store.</summary>
        private bool Change(uint type, uint format, Action<XElement> set)
        {
            if (BcdStoreFile.Format(type) != format)
            {
                return false;
            }
            var obj = Open(out string file, out XElement store);
            set(obj);
            return Save(file, store);
        }

        private static bool Save(string file, XElement store)
        {
            try
            {
                BcdStoreFile.Save(file, store);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    /// <summary>An element of a BCD object (WMI class BcdElement and its subclasses).</summary>
    public class BcdElement
    {
        protected BcdElement()
        {
        }

        /// <summary>The typed element of an element WMI object: a BcdObjectListElement for object lists.</summary>
        public static BcdElement BcdElementFactory(ManagementBaseObject obj)
        {
            var bcd = obj?.WbemObject as BcdRef;
            if (bcd == null)
            {
                return null;
            }
            if (bcd.Kind == "objectlist")
            {
                return new BcdObjectListElement((string[])obj.GetPropertyValue("Ids"));
            }
            return new BcdElement();
        }
    }

    /// <summary>An object list element (WMI class BcdObjectListElement).</summary>
    public class BcdObjectListElement : BcdElement
    {
        internal BcdObjectListElement(string[] ids)
        {
            Ids = ids;
        }

        public string[] Ids { get; }
    }
}

namespace utilities
{
    using System;
    using System.Linq;
    using SimulatedHost;

    public enum BCDObjectType : uint
    {
        BootMgr = 0x10100002,
    }

    /// <summary>Reads a BCD store file through WMI.</summary>
    public class WmiBcdstore
    {
        private readonly string m_path;

        public WmiBcdstore(string bcdPath)
        {
            m_path = bcdPath ?? "";
        }

        /// <summary>The objects of the given type; none when the store cannot be opened.</summary>
        public BCDObject[] EnumerateObjects(BCDObjectType type)
        {
            string file = BcdStoreFile.Resolve(m_path);
            var store = BcdStoreFile.Load(file);
            if (store == null)
            {
                return new BCDObject[0];
            }
            return BcdStoreFile.Objects(store)
                .Where(o => BcdStoreFile.ObjectType(o) == (uint)type)
                .Select(o => new BCDObject(file, BcdStoreFile.ObjectId(o)))
                .ToArray();
        }
    }

    /// <summary>An object of a BCD store read through WmiBcdstore.</summary>
    public class BCDObject
    {
        private readonly string m_file;

        internal BCDObject(string file, string id)
        {
            m_file = file;
            Id = id;
        }

        public string Id { get; }

        /// <summary>The element of that type: a BcdObjectElement for an object element, else its value; null when missing.</summary>
        public object GetElement(uint type)
        {
            var store = BcdStoreFile.Load(m_file);
            var obj = store == null ? null : BcdStoreFile.FindObject(store, Id);
            var element = obj == null ? null : BcdStoreFile.FindElement(obj, type);
            if (element == null)
            {
                return null;
            }
            object value = BcdStoreFile.Value(element);
            return (string)element.Attribute("kind") == "object" ? new BcdObjectElement((string)value) : value;
        }
    }

    /// <summary>An object element (the id of another object) read through BCDObject.</summary>
    public class BcdObjectElement
    {
        internal BcdObjectElement(string id)
        {
            Id = id;
        }

        public string Id { get; }
    }
}
