// Stand-in for the recovery program's session and partition-manager libraries (TorritixExcaliburShareWinRE, SOSCore)
// and for the system/drive helpers of the maker's utilities library, over the simulated machine: how the recovery
// environment was booted and from which drive, where the program's folders are, the lettered volumes and their bus,
// the platform and memory, and the files that identify an installed OS (read from OSCriticalFileSettings.xml).
namespace TorritixExcaliburShareWinRE
{
    using System;
    using SimulatedHost;

    /// <summary>The special partitions; the names the partition code and the restore code use for the same partition share a value.</summary>
    public enum PartitionType
    {
        ERROR = 0,
        ESP = 1,
        SOS = ESP,
        MSR = 2,
        OS = 3,
        MAINOS = OS,
        RECOVERY_IMAGE = 4,
        WINRE = RECOVERY_IMAGE,
        WinRE = RECOVERY_IMAGE,
        IMAGE = 5,
        DSP = 6,
        DELLSUPPORT = DSP,
        RMA = 7,
    }

    public static class PartitionInfoMng
    {
        /// <summary>The type of the partition with this label (diskmgmt.ReservedPartitionNames, any case); ERROR for other labels.</summary>
        public static PartitionType GetPartitionType(string label)
        {
            switch ((label ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "ESP":
                    return PartitionType.ESP;
                case "MSR":
                    return PartitionType.MSR;
                case "OS":
                    return PartitionType.OS;
                case "WINRETOOLS":
                    return PartitionType.RECOVERY_IMAGE;
                case "IMAGE":
                    return PartitionType.IMAGE;
                case "DELLSUPPORT":
                    return PartitionType.DSP;
                default:
                    return PartitionType.ERROR;
            }
        }

        /// <summary>The root ("E:\") of the external drive the recovery environment booted from; "" when there is none.</summary>
        public static string GetSourceDrive()
        {
            return Machine.BootDrive == '\0' || !SOSCore.SOSSession.IsBootDriveExternal ? string.Empty : Machine.Root(Machine.BootDrive);
        }
    }

    public static class SharedConstantsWinRE
    {
        /// <summary>The BIOS configuration tool, relative to SOSUtils.GetBaseFolder().</summary>
        public static string EXE_PATH_BiosUtil = "BiosUtil\\cctk.exe";
    }
}

namespace SOSCore
{
    using System;
    using System.IO;
    using SimulatedHost;

    public enum SOSBootMode
    {
        External,
        Local,
        RamDisk,
    }

    public static class SOSSession
    {
        public static bool IsBootDriveExternal => Is("USB");

        public static bool IsBootDriveLocal => Is("Local");

        public static bool IsBootDriveRamDisk => Is("RamDisk");

        public static bool IsBootDriveReadOnly => Machine.BootDriveReadOnly;

        public static bool IsSecondPartitionReadOnly => Machine.SecondPartitionReadOnly;

        private static bool Is(string bootFrom)
        {
            return string.Equals(Machine.BootFrom, bootFrom, StringComparison.OrdinalIgnoreCase);
        }
    }

    public static class ProgramsInfo
    {
        /// <summary>Where the cloud recovery environment keeps what it downloads: setting "sos.cloudDownloadFolder",
        /// default the folder CloudSOS on the boot drive (under the current directory when there is no boot drive).</summary>
        public static string CloudSOSDefaultDownloadPath => Machine.Setting("sos.cloudDownloadFolder") ?? Path.Combine(SOSUtils.BootRoot, "CloudSOS");
    }

    public static class SOSUtils
    {
        /// <summary>The recovery program's folder, ending with "\": setting "sos.baseFolder", default apps\bin\ on the boot drive.</summary>
        public static string GetBaseFolder()
        {
            return Machine.Setting("sos.baseFolder") ?? Path.Combine(BootRoot, "apps\\bin\\");
        }

        /// <summary>The recovery program's work folder (its logs are in "logs" under it): setting "sos.workFolder",
        /// default the folder work on the boot drive.</summary>
        public static string GetWorkFolder()
        {
            return Machine.Setting("sos.workFolder") ?? Path.Combine(BootRoot, "work");
        }

        internal static string BootRoot => Machine.BootDrive == '\0' ? string.Empty : Machine.Root(Machine.BootDrive);
    }
}

namespace utilities
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Xml.Linq;
    using SimulatedHost;

    public class Volume
    {
        /// <summary>"E:".</summary>
        public string logicalDrive;

        internal Volume(SimPartition partition)
        {
            logicalDrive = partition.DriveLetter + ":";
        }
    }

    public static class Drive_Utilities
    {
        /// <summary>One volume per lettered partition, by letter.</summary>
        public static List<Volume> findAllVolumes()
        {
            return Machine.AllPartitions.Where(p => p.DriveLetter != '\0').OrderBy(p => p.DriveLetter).Select(p => new Volume(p)).ToList();
        }

        public static bool IsUSBDriver(Volume volume)
        {
            return BusOf(volume) == "USB";
        }

        public static bool IsSDDriver(Volume volume)
        {
            return BusOf(volume) == "SD";
        }

        private static string BusOf(Volume volume)
        {
            string drive = volume?.logicalDrive;
            var partition = string.IsNullOrEmpty(drive) ? null : Machine.ByLetter(drive[0]);
            return (partition?.Disk?.BusType ?? string.Empty).ToUpperInvariant();
        }
    }

    public static class SystemInfo
    {
        public static string GetPlatformID()
        {
            return Machine.PlatformId;
        }

        /// <summary>Installed memory in MB.</summary>
        public static ulong GetTotalMemSize()
        {
            return Machine.MemorySize / Machine.MB;
        }
    }

    public class OSIdentityDatum
    {
        internal OSIdentityDatum(string fileRelativePath)
        {
            FileRelativePath = fileRelativePath;
        }

        /// <summary>A file whose presence identifies the OS, relative to the volume root (e.g. "Windows\System32\ntoskrnl.exe").</summary>
        public string FileRelativePath { get; }
    }

    /// <summary>Per OS key ("Win10"), the files that identify that OS on a volume. Read from the file named by
    /// setting "OSCriticalFileSettings", else OSCriticalFileSettings.xml next to this assembly:
    /// &lt;OSCriticalFileSettings&gt;&lt;OS Name="Win10"&gt;&lt;File RelativePath="..." /&gt;...&lt;/OS&gt;&lt;/OSCriticalFileSettings&gt;.
    /// Empty when the file is missing.</summary>
    public class OSCriticalFileSettings : Dictionary<string, List<OSIdentityDatum>>
    {
        private const string FileName = "OSCriticalFileSettings.xml";

        public OSCriticalFileSettings() : base(StringComparer.OrdinalIgnoreCase)
        {
            string file = Locate();
            if (file == null)
            {
                return;
            }

            foreach (var os in XDocument.Load(file).Root.Elements("OS"))
            {
                string name = (string)os.Attribute("Name");
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }

                if (!ContainsKey(name))
                {
                    this[name] = new List<OSIdentityDatum>();
                }
                this[name].AddRange(os.Elements("File")
                    .Select(f => (string)f.Attribute("RelativePath"))
                    .Where(path => !string.IsNullOrEmpty(path))
                    .Select(path => new OSIdentityDatum(path)));
            }
        }

        private static string Locate()
        {
            string configured = Machine.Setting("OSCriticalFileSettings");
            if (!string.IsNullOrEmpty(configured))
            {
                return File.Exists(configured) ? configured : null;
            }

            var assembly = typeof(OSCriticalFileSettings).Assembly;
            var folders = new List<string> { AppDomain.CurrentDomain.BaseDirectory };
            if (!string.IsNullOrEmpty(assembly.Location))
            {
                folders.Insert(0, Path.GetDirectoryName(assembly.Location));
            }
            try
            {
                // Test runners may shadow-copy the assembly; the data file stays where it was built.
                folders.Insert(0, Path.GetDirectoryName(new Uri(assembly.CodeBase).LocalPath));
            }
            catch (Exception)
            {
            }

            return folders.Where(f => !string.IsNullOrEmpty(f)).Select(f => Path.Combine(f, FileName)).FirstOrDefault(File.Exists);
        }
    }
}
