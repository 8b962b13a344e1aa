namespace OSRIUtils
{
    /// <summary>
    /// Constants of the boot configuration data (BCD) written by <see cref="BCDGenerator"/>: the type codes of the
    /// BCD elements and objects, as the BCD WMI provider takes them.
    /// </summary>
    public static class OSRIConst
    {
        /// <summary>
        /// BCD element types. Bits 28-31 give the class (1 library, 2 application, 3 device), bits 24-27 the format
        /// of the value (1 device, 2 string, 3 object, 4 object list, 5 integer, 6 boolean) and the low bits the element.
        /// </summary>
        public enum BCD_ELEMENT_TYPE : uint
        {
            /// <summary>BcdLibraryDevice_ApplicationDevice ("device").</summary>
            DEVICE = 0x11000001,

            /// <summary>BcdLibraryString_ApplicationPath ("path").</summary>
            APPLICATION_PATH = 0x12000002,

            /// <summary>BcdLibraryString_Description ("description").</summary>
            DESCRIPTION = 0x12000004,

            /// <summary>BcdLibraryString_PreferredLocale ("locale").</summary>
            PREFERRED_LOCALE = 0x12000005,

            /// <summary>BcdLibraryObjectList_InheritedObjects ("inherit"): the settings groups the entry inherits.</summary>
            BOOTLOADER_SETTINGS = 0x14000006,

            /// <summary>BcdLibraryObjectList_RecoverySequence ("recoverysequence").</summary>
            RECOVERY_SEQUENCE = 0x14000008,

            /// <summary>BcdLibraryInteger_DisplayMessage ("displaymessage").</summary>
            DISPLAY_MESSAGE = 0x15000065,

            /// <summary>BcdLibraryBoolean_DebuggerEnabled ("bootdebug") of the boot manager.</summary>
            BOOTDEBUG = 0x16000010,

            /// <summary>BcdLibraryBoolean_DebuggerEnabled ("bootdebug") of the memory tester.</summary>
            MEMDIAG_BOOTDEBUG = 0x16000010,

            /// <summary>BcdOSLoaderDevice_OSDevice ("osdevice").</summary>
            OSDEVICE = 0x21000001,

            /// <summary>BcdOSLoaderString_SystemRoot ("systemroot").</summary>
            SYSTEM_ROOT = 0x22000002,

            /// <summary>BcdBootMgrObject_DefaultObject ("default").</summary>
            DEFAULT_OS_ENTRY_ID = 0x23000003,

            /// <summary>BcdBootMgrObject_ResumeObject ("resumeobject").</summary>
            RESUME_OBJECT = 0x23000006,

            /// <summary>BcdBootMgrObjectList_DisplayOrder ("displayorder").</summary>
            DISPLAY_ORDER = 0x24000001,

            /// <summary>BcdBootMgrObjectList_BootSequence ("bootsequence").</summary>
            BOOT_SEQUENCE = 0x24000002,

            /// <summary>BcdBootMgrObjectList_ToolsDisplayOrder ("toolsdisplayorder").</summary>
            TOOLS_DISPLAY_ORDER = 0x24000010,

            /// <summary>BcdBootMgrInteger_Timeout ("timeout").</summary>
            DISPLAY_TIMEOUT = 0x25000004,

            /// <summary>BcdOSLoaderInteger_NxPolicy ("nx").</summary>
            NX_POLICY = 0x25000020,

            /// <summary>BcdOSLoaderInteger_BootMenuPolicy ("bootmenupolicy").</summary>
            BOOTMENUPOLICY = 0x250000C2,

            /// <summary>BcdOSLoaderBoolean_WinPEMode ("winpe").</summary>
            WINPE = 0x26000022,

            /// <summary>BcdDeviceDevice_SdiDevice ("ramdisksdidevice").</summary>
            SDI_DEVICE = 0x31000003,

            /// <summary>BcdDeviceString_SdiPath ("ramdisksdipath").</summary>
            SDI_PATH = 0x32000004,
        }

        /// <summary>
        /// BCD object types.
        /// </summary>
        public enum BCD_OBJECT_TYPE : uint
        {
            /// <summary>Windows Boot Manager.</summary>
            APPLICATION_BOOT_MANAGER = 0x10100002,

            /// <summary>Windows Boot Loader (winload).</summary>
            APPLICATION_WIN10_OSLOADER = 0x10200003,

            /// <summary>Windows Memory Tester (memtest).</summary>
            APPLICATION_WINDOWS_MEMORY_TESTER = 0x10200005,

            /// <summary>Device options (for example the ramdisk options of a WIM boot entry).</summary>
            DEVICE_OBJECT = 0x30000000,
        }
    }
}
