namespace OSRIUtils
{
    /// <summary>
    /// The settings of one boot entry that <see cref="BCDGenerator"/> writes into a BCD store: the ramdisk device
    /// options, the OS loader of the WIM image and the boot manager that starts it.
    /// </summary>
    public class BCDGeneratorParameter
    {
        /// <summary>Id of the OS loader object; after the loader is created it holds the id of the object in the store.</summary>
        public string Reguid { get; set; }

        /// <summary>The drive of the running Windows whose bcdedit dumps the entries to the log.</summary>
        public string OSDrive { get; set; }

        /// <summary>Id of the device options object that holds the ramdisk SDI settings.</summary>
        public string ExcaliburDeviceOption { get; set; }

        /// <summary>Path of boot.sdi on the partition of the WIM image.</summary>
        public string SdiPath { get; set; }

        /// <summary>Device path of the partition that holds the WIM image and boot.sdi.</summary>
        public string PartitionPath { get; set; }

        /// <summary>Path of the OS loader application (winload.efi).</summary>
        public string WinLoadPath { get; set; }

        /// <summary>Description of the OS loader entry.</summary>
        public string Description { get; set; }

        /// <summary>Id of the settings group that the OS loader inherits.</summary>
        public string BootLoaderSettingsGroupId { get; set; }

        /// <summary>Preferred locale of the entries.</summary>
        public string Locale { get; set; }

        /// <summary>Value of the display message element of the OS loader.</summary>
        public uint DisplayMessageType { get; set; }

        /// <summary>Path of the WIM image booted as ramdisk.</summary>
        public string WimPath { get; set; }

        /// <summary>Path of the BCD store file; empty for the system store.</summary>
        public string StorePath { get; set; }

        /// <summary>System root of the booted image.</summary>
        public string SysRootPath { get; set; }

        /// <summary>Data execution prevention policy of the OS loader.</summary>
        public ulong NxPolicy { get; set; }

        /// <summary>Boot menu policy of the OS loader.</summary>
        public ulong BootMenuPolicy { get; set; }

        /// <summary>Whether the OS loader starts the image in Windows PE mode.</summary>
        public bool WinPEMode { get; set; }

        /// <summary>Device path of the EFI system partition that holds the boot manager.</summary>
        public string ESPDrivePath { get; set; }
    }
}
