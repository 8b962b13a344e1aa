/*
 * Shared constants, enums and small value types for the recovery image workflow: installer mode
 * codes, message tags and step names for status reporting, the partition layout vocabulary (kinds,
 * types, conditions, modes), size suffixes and byte multipliers, file system names, and the
 * CloudOSRIPar set of drive locations that steps such as WinreBuilder receive. Nothing here holds
 * logic or shared state; every member is a constant, an enum value, a delegate type or a plain
 * field.
 */
using System;

namespace OSRIUtils
{

    /// <summary>
    /// Codes are strings from "0" to "18", not integers, so they have to be compared as text unless
    /// a caller converts them explicitly.
    /// </summary>
    public struct AuditInstallerModeNames
    {
        public const string INSTALLATION = "0";
        public const string CLEAN_UP = "1";
        public const string LOG_CSUP = "2";
        public const string ADD_REGKEY = "3";
        public const string CLEAN_UP_USMT = "4";
        public const string USMT_RESTORE_FROM_LOCAL = "5";
        public const string USMT_RESTORE_FROM_USB = "6";
        public const string BIND_MSA = "7";
        public const string BIND_MSA_AFTER_LOGON = "8";
        public const string RESET_LOGON_COUNT = "9";
        public const string ADD_RUNONCE = "10";
        public const string RESTORE_AVATAR = "11";
        public const string RESTORE_PRIVACY_SETTINGS = "12";
        public const string RESTORE_WIFI_SETTINGS = "13";
        public const string RESTORE_WALLPAPER = "14";
        public const string CLEAN_UP_SECURE_ERASE = "15";
        public const string RESTORE_LOCKSCREEN = "16";
        public const string Delete_REGKEY = "17";
        public const string Delete_HELPTOOL_RUNONCE = "18";
    }
    /// <summary>
    /// status of OSRI installtion.
    /// </summary>
    public enum AuditInstllationStatus { Failed, Succeed, Unstarted };

    /// <summary>
    /// tag of csupconst msg.
    /// </summary>
    public enum CloudOSRIMsgTag
    {
        /// <summary>
        /// Implicit values count up from EmptyMessage = 0 to FileCopyError = 10. The download tags
        /// restart at DownloadImageCanceled = 50 and continue 51, 52 and so on up to
        /// DownloadImageUnknownError = 65, so the two groups can be told apart by numeric range.
        /// </summary>
        EmptyMessage,
        FormatDisk,
        PartitionRecreatingError,
        ApplyImage,
        InjectDrivers,
        CreateLocalSOS,
        PreImageRestoreFailed,
        CheckUSBStick,
        SOSIncompatible,
        UnknownException,
        FileCopyError, // 10
        DownloadImageCanceled = 50,
        DownloadImageLocaleExcluded,
        DownloadImageTimeOut,
        DownloadImageNeedRetart,
        DownloadImageNoConnectionToServer,
        DownloadImageInsufficientDiskSpace,
        DownloadImageContentCorrupted,
        DownloadImageSecureTokenExpired,
        DownloadImageFileNotFind,
        DownloadImageManifestFailed,
        DownloadImageFileAuthFailed,
        DownloadImageNoUSBLaunch,
        DownloadNotSupportExcalibur,
        DownloadParseURLFailed,
        DownloadParseDataFailed,
        DownloadImageUnknownError,
    }

    /// <summary>
    /// Every field except csImageIndex holds a path or drive root. WinreBuilder appends relative
    /// paths directly to csOsPartition, so that root needs a trailing separator, as in C:\.
    /// </summary>
    public struct CloudOSRIPar
    {
        public string csUSBBootDrive;
        public string csUSBDrive;
        public string csImageDrive;
        public string csImageFile;
        public int csImageIndex;
        public string csOsPartition;
        public string csEspPartition;
        public string csWinrePartition;
        public string csDsPartition;
    }

    /// <summary>
    /// Steps are grouped by phase: disk formatting, image apply, driver injection, then recovery
    /// and SOS creation. The implicit values run from 0 to 24 in declaration order, so inserting a
    /// name shifts every later value.
    /// </summary>
    public enum CloudOSRIStepNames
    {
        FORMAT_DISK_BACKUP_ESP_BIOS,
        FORMAT_DISK_PAREPARING,
        FORMAT_DISK_TRANSLATING,
        FORMAT_DISK_DELETING,
        FORMAT_DISK_CREATING,
        FORMAT_DISK_COPY_OSRI,
        FORMAT_DISK_FORMAT_OS,

        APPLY_OS_IMAGE_WORKING,
        APPLY_OS_IMAGE_SETUPUI,

        INJECTDRIVERS_CREATE_PATH,
        INJECTDRIVERS_EXTRACT_PKG,
        INJECTDRIVERS_INJECT_TO_IMAGE,

        CREATE_SOS_GEN_BCD,
        CREATE_SOS_CREATE_ENTRY,
        CREATE_SOS_PREPARE_AUDIT,
        CREATE_SOS_BUILD_WINRE,
        CREATE_SOS_COPY_WIM,
        CREATE_SOS_MOUNT_WIM,
        CREATE_SOS_DEL_APP_FOLDER,
        CREATE_SOS_UNMOUNT_WIM,
        CREATE_SOS_COMPRESS_WIM,
        CREATE_SOS_MOVE_WIM,
        CREATE_SOS_COPY_LOG,
        CREATE_SOS_CREATE_SOS_BOOT_ENTRY,
        CREATE_SOS_COPY_CONTENT_TO_IMAGE
    }

    /// <summary>
    /// Explicit outcome codes from 0 to 6, where No_Error = 0 is success and Others = 6 covers
    /// anything not listed.
    /// </summary>
    public enum USB_FAIL_NTFS
    {
        No_Error = 0,
        No_UnallocatedSize = 1,
        Create_Partition_Fail = 2,
        Format_Volume_Fail = 3,
        Shrink_Partition_Fail = 4,
        Size_Not_Supported = 5,
        Others = 6,
    };

    /// <summary>
    /// None = 0 and Unknown = 8 bracket the content groups, which use values 1 to 7.
    /// </summary>
    public enum DownloadGroupType
    {
        None = 0,
        os = 1,
        drivers = 2,
        apps = 3,
        swbs = 4,
        config = 5,
        manifest = 6,
        winre = 7,
        Unknown = 8
    }

    /// <summary>
    /// struct of HelperInstaller install path and its argument.
    /// </summary>
    public struct HelperInstallerConsts
    {
        /// <summary>
        /// A relative path with no drive root, so a drive has to be prepended before the path is
        /// used.
        /// </summary>
        public const String HELPER_INSTALLER_USB_PATH = "apps\\bin\\osri\\HelperTool.msi";
    }

    public enum OSRIDiskDataType
    {
        Other, Windows10
    }



    public delegate void OSRIPartitioningEventHandler(object sender, OSRIPartitioningEventArgs e);

    public enum OSRIPartitioningStatus
    {
        Creating,
        Deleting,
        Downloading,
        Praparing,
        Translating
    }

    /// <summary>
    /// Upper-case string forms that correspond to the non-None members of SchemaKind.
    /// </summary>
    public struct PartitionKindNames
    {
        public const string EXPAND = "EXPAND";
        public const string CALCULATE = "CALCULATE";
        public const string SHRINK = "SHRINK";
    }

    /// <summary>
    /// Fixed progress values that rise in steps of 5, from PREPARING = 7 to CREATING = 27.
    /// </summary>
    public struct PartitionRecreatingProgress
    {
        public const int PREPARING = 7;
        public const int DOWNLOADING = 12;
        public const int TRANSLATING = 17;
        public const int DELETING = 22;
        public const int CREATING = 27;
    }

    public struct PartitionTypeNames
    {
        public const string SYSTEM = "SYSTEM";
        public const string RESERVED = "RESERVED";
        public const string PRIMARY = "PRIMARY";
        public const string RECOVERY = "RECOVERY";
    }

    public enum SchemaCondition { None, WIN10S, APJ }

    public enum SchemaKind { None, Calculate, Expand, Shrink }

    public enum SchemaMode { None, Normal, IRST }

    /// <summary>
    /// ESP is pinned to 0, and the remaining types follow as 1 to 6 in declaration order.
    /// </summary>
    public enum SchemaPartitionType
    {
        ESP = 0, MSR, OS, DATA, WINRETOOLS, Image, DELLSUPPORT
    }

    /// <summary>
    /// Each unit has a short and a long upper-case spelling, for example "M" and "MB", so both
    /// suffixes can map to the same multiplier in SizeValueConst.
    /// </summary>
    public struct SizeUnitConst { public const string SIZE_BYTE1 = "B", SIZE_BYTE2 = "BYTE", SIZE_KB1 = "K", SIZE_KB2 = "KB", SIZE_MB1 = "M", SIZE_MB2 = "MB", SIZE_GB1 = "G", SIZE_GB2 = "GB", SIZE_TB1 = "T", SIZE_TB2 = "TB"; }

    /// <summary>
    /// Binary multiples, each 1024 times the previous one. ONE_TB is 2^40 = 1099511627776, which is
    /// why these are Int64. WinreBuilder rounds sizes down with ONE_MB, for example 1572864 /
    /// ONE_MB * ONE_MB = 1048576.
    /// </summary>
    public struct SizeValueConst { public const Int64 ONE_KB = 1024, ONE_MB = 1048576, ONE_GB = 1073741824, ONE_TB = 1099511627776; }

    /// <summary>
    /// Upper-case file system names. FAT and FAT32 are distinct strings, so a comparison for one
    /// does not match the other.
    /// </summary>
    public struct FileSystemConst
    {
        /// <summary>
        /// exFAT
        /// </summary>
        public const string EX_FAT = ("EXFAT");
        /// <summary>
        /// FAT/FAT32
        /// </summary>
        public const string FAT = ("FAT");
        /// <summary>
        /// FAT32
        /// </summary>
        public const string FAT32 = ("FAT32");
        /// <summary>
        /// NTFS
        /// </summary>
        public const string NTFS = ("NTFS");
        /// <summary>
        ///  Unformated partition
        /// </summary>
        public const string RAW = ("RAW");
        /// <summary>
        /// ReFS
        /// </summary>
        public const string REFS = ("REFS");
    }
}
