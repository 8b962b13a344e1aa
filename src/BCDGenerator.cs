/*
 * Writes boot configuration for a recovery image and points the firmware at a USB stick for the
 * next boot. GenerateBCD runs bcdboot, and DumpBCDObject runs bcdedit to log entries. The
 * CreateSOSEntry variants resolve the partition that holds the image and the ESP, then build one
 * shared BCDGeneratorParameter. They pass it in turn to BaseCreateBCDEntry, BuildMgrBCDEntry and
 * BuildMemdiagBCDEntry, which each reopen the same store through WMI. For USB booting, SetBoot2USB
 * mounts the ESP, records its BCD file in BCDPath, and then deletes, recreates and reorders the
 * USB entry. SetBoot2USBByUEFI instead writes a raw Boot#### variable and sets BootNext.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Text;
using Microsoft.WMI;
using Microsoft.WMI.Storage;
using Microsoft.WMI.BCD;
using System.Management;
using LogWrapper;
using utilities;
using diskmgmt;
using System.Collections.Generic;
using System.Linq;

namespace OSRIUtils
{

    /// <summary>
    /// Instances hold the normalized OS, ESP and USB drive letters and the mounted BCD path in
    /// fields. A call that sets them, such as SetNextBootTarget or DumpBCDObject, therefore changes
    /// what later calls on the same instance see.
    /// </summary>
    public class BCDGenerator : Singleton<BCDGenerator>
    {
        /// <summary>
        /// Path to the BCDBoot.exe executable (relative to the Windows OS binary drive).
        /// 
        /// The 'bcdboot' command copies core system boot files to the system partition (the
        /// EFI System Partition (ESP) in most cases),
        /// and creates a new system store containing boot  entries for Windows
        /// Boot Manager and the Windows OS loader.
        /// </summary>
        private const string BCDBOOT_TOOL_PATH = @"windows\system32\bcdboot.exe";

        /// <summary>
        /// Path to the BCDEdit.exe executable (relative to the Windows OS binary drive).
        /// 
        /// BCDEdit is used to view and modify the boot configuration data store.
        /// </summary>
        private const string BCDEDIT_TOOL_PATH = @"windows\system32\bcdedit.exe";

        /// <summary>
        /// Windows folder passed to bcdboot (relative to the Windows OS binary drive).
        /// </summary>
        private const string BCD_ARGUMENTS_FILE_PATH = "Windows";
        /// <summary>
        /// The SOS_ values fill the BCD elements that CreateSOSEntry and CreateSOSEntryFromMainOS
        /// pass through BCDGeneratorParameter. The paths are relative to the partition or ESP that
        /// each element names, not to a drive letter.
        /// </summary>
        private const string SOS_BootMgrDescription = "Windows Recovery Environment";
        private const string SOS_MemDiagPath = "\\EFI\\Microsoft\\Boot\\memtest.efi";
        private const string SOS_MemDiagDescription = "Windows Memory Diagnostic";
        private const string SOS_DeviceOptionsDescription = "Windows Recovery";
        private const string SOS_WinLoadPath = "\\windows\\system32\\winload.efi";
        private const int SOS_DisplayMessageType = 2;
        private const string SOS_Description = "Torritix SupportAssist OS Recovery";
        private const string SOS_Locale = "en-US";
        private const string SOS_SdiPath = "\\sources\\boot.sdi";
        private const string SOS_WimPath = "\\sources\\sos.wim";
        private const string SOS_SysRootPath = "\\Windows";
        private const ulong SOS_NxPolicy = 0;
        private const ulong SOS_BootMenuPolicy = 1;
        private const bool SOS_WinPEMode = true;

        /// <summary>
        /// CreateWinREEntry uses these in place of the SOS description, SDI path and WIM path. It
        /// keeps the other SOS_ values.
        /// </summary>
        private const string Winre_Description = "Windows Recovery Environment";
        private const string Winre_SdiPath = "\\Recovery\\WindowsRE\\boot.sdi";
        private const string Winre_WimPath = "\\Recovery\\WindowsRE\\Winre.wim";

        /// <summary>
        /// BuildMgrBCDEntry writes this as the application path of the boot-manager object,
        /// relative to the ESP partition set as its device.
        /// </summary>
        private const string SOS_SOSBootMgfwFile = "\\EFI\\Torritix\\SOS\\bootmgfw.efi";
        /// <summary>
        /// Relative to the ESP mount point. SetBoot2USB joins the two, and the result becomes
        /// BCDPath for GetBCDStore.
        /// </summary>
        private const string WINDOWS_DEFAULT_BCD_PATH = @"EFI\Microsoft\Boot\BCD";
        private const string USB_EFI_PATH = @"EFI\Boot\bootx64.efi";
        private const string USB_EFI_DESCRIPTION = "OSRI USB Stick Boot Entry";
        /// <summary>
        /// The subfolder created under the caller's directory. SetBoot2USB deletes it first if it
        /// exists, then links the ESP there.
        /// </summary>
        private const string ESP_MOUNT_POINT = "ESP";
        /// <summary>
        /// Added once in the GPT size step because the ending LBA is inclusive: LBA 2048 to 2048 is
        /// one sector.
        /// </summary>
        private const uint PARTITION_OFFSET = 1;
        private const string EFI_BOOT_NEXT = "BootNext";
        private const string EFI_BOOT_ORDER = "BootOrder";
        /// <summary>
        /// Builds firmware option variable names with four upper-case hex digits. An index of 10
        /// gives "Boot000A".
        /// </summary>
        private const string EFI_BOOT_ENTRY_FORMAT = "Boot{0:X4}";
        private const uint EFI_ATTRIBUTE_LOAD_OPTION_ACTIVE = 1;
        /// <summary>
        /// The file-path node of the raw UEFI option written by SetBoot2USBByUEFI. It is measured
        /// in UTF-16 with a terminator when the node length is computed.
        /// </summary>
        private const string EFI_BOOT_ENTRY_FILE_PATH_MEDIA = "\\EFI\\Boot\\bootx64.efi";
        /// <summary>
        /// Upper bound for the Boot#### scan. Four hex digits cannot name more options than this.
        /// </summary>
        private const int EFI_MAX_BOOT_OPTION_COUNT = 65535;
        /// <summary>
        /// The eight ASCII bytes compared against the start of sector 1 to recognise a GPT header.
        /// </summary>
        private const string EFI_SIGNATURE_TABLE_HEADER = "EFI PART";

        /// <summary>
        /// A partition entry of this type in sector 0, together with the GPT header, marks the disk
        /// as GPT. Bytes 0x55 and 0xAA at offsets 510 and 511 are the MBR signature checked for the
        /// MBR case.
        /// </summary>
        private const byte EFI_PROTECTIVE_MBR_OS_TYPE = 0xEE;
        private const byte EFI_LEGACY_MBR_SIGNATURE_510 = 0x55;
        private const byte EFI_LEGACY_MBR_SIGNATURE_511 = 0xAA;
        private const byte EFI_LEGACY_MBR_BOOT_INDICATOR = 0x80;

        //Property below represent the path for newly generated BCD, 
        string _osDiskLetter = string.Empty;
        /// <summary>
        /// Stored as "X:\" after ParseDriveLetter runs. GenerateBCD passes this form straight to
        /// bcdboot /s.
        /// </summary>
        string _efiDiskLetter = string.Empty;

        // USB drive letter.
        string _udiskLetter = string.Empty;

        //The Path to the BCD which is mounted
        string _bcdPath = string.Empty;

        /// <summary>
        /// Get impersonation scope, used to access WMI classes.
        /// </summary>
        private static ManagementScope ImpersonationScope
        {
            // A new scope is built on every read against root\WMI, with impersonation and
            // privileges enabled. Every BCD open in this class passes it, and so do ToBcdStore and
            // ToBcdObject when they rebind objects.
            get
            {
                ConnectionOptions options = new ConnectionOptions();
                options.Impersonation = ImpersonationLevel.Impersonate;
                options.EnablePrivileges = true;
                return new ManagementScope(@"root\WMI", options);
            }
        }

        /// <summary>
        /// Gets or sets the OS disk letter.
        /// </summary>
        private string OSDiskLetter
        {
            get
            {
                return _osDiskLetter;
            }
            set
            {
                // Normalizes through ParseDriveLetter, so "C" and "C:\Windows" both become "C:\".
                // GenerateBCD and DumpBCDObject then test it with Directory.Exists.
                _osDiskLetter = ParseDriveLetter(value);
            }
        }

        /// <summary>
        /// Gets or sets the ESP letter.
        /// </summary>
        private string EfiDiskLetter
        {
            get
            {
                return _efiDiskLetter;
            }
            set
            {
                _efiDiskLetter = ParseDriveLetter(value);
            }
        }

        /// <summary>
        /// Gets or sets the USB drive letter.
        /// </summary>
        public string UDiskLetter
        {
            get { return _udiskLetter; }
            set { _udiskLetter = ParseDriveLetter(value); }
        }

        private string BCDPath
        {
            get { return _bcdPath; }
            // Keeps the value only if the file exists, otherwise it stores an empty string.
            // GetBCDStore and SetBoot2USB check File.Exists on it again and fail when it was
            // cleared.
            set
            {
                _bcdPath = value;
                if (!File.Exists(_bcdPath))
                {
                    _bcdPath = string.Empty;
                }
            }
        }

        /// <summary>
        /// Function used to normalize the Letter values received from the Interface.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private string ParseDriveLetter(string value)
        {
            // Trim runs first, so a null value throws here. Callers must pass a string, even an
            // empty one.
            value = value.Trim();
            //return valid partition name if the value's length is greater than 1.
            if (!string.IsNullOrEmpty(value) && value.Length >= 1)
            {
                // Keeps only the first character and appends ":\". " d " becomes "d:\". An empty
                // or all-whitespace input is returned as an empty string.
                value = value.Substring(0, 1) + @":\";
            }
            return value;
        }

        #region Public API

        /// <summary>
        /// This api is used to generate the initial BCD .
        /// </summary>
        /// <param name="osDiskLetterPar">Windows OS drive letter.</param>
        /// <param name="efiDiskLetterPar">EFI drive letter.</param>
        /// <returns>Windows OS drive letter.</returns>
        public bool GenerateBCD(string osDiskLetterPar, string efiDiskLetterPar)
        {
            bool result = false;
            try
            {
                // Both setters normalize, so the existence checks below test roots such as "C:\"
                // and "S:\" rather than the raw arguments.
                OSDiskLetter = osDiskLetterPar;
                EfiDiskLetter = efiDiskLetterPar;
                if (!Directory.Exists(OSDiskLetter) || !Directory.Exists(EfiDiskLetter))
                {
                    LogWrapper.Logger.Warn( String.Format("Don't input any invalid letter value,OSDiskLetter={0},EfiDiskLetter={1}", OSDiskLetter, EfiDiskLetter));
                    return false;
                }

                // Example with "C" and "S": the tool is C:\windows\system32\bcdboot.exe and the
                // source is C:\Windows. The arguments become "\"C:\Windows\" /s S:\ /f all".
                string bcdFileName = Path.Combine(OSDiskLetter, BCDBOOT_TOOL_PATH);
                string bcdArgumentsPath = Path.Combine(OSDiskLetter, BCD_ARGUMENTS_FILE_PATH);

                /*
                 * example: "bcdboot.exe" c:\Windows /s d: /f all 
                 */
                const string mBCDArgumentsFormat = "\"{0}\" /s {1} /f all";
                string bcdArguments = string.Format(mBCDArgumentsFormat,
                    bcdArgumentsPath, EfiDiskLetter);
                string verb = "runas";
                // Runs bcdboot hidden with the runas verb and returns its exit code. Only code 0
                // counts as success; any other value returns false after the call is logged.
                int bcdBootExitCode = ProcessHelper.LaunchApp(
                    bcdFileName, bcdArguments, 0, verb, ".", ProcessWindowStyle.Hidden, true);

                LogWrapper.Logger.Info(string.Format("Launch bcdboot bcdfileName={0} arguments={1} result {2}", bcdFileName, bcdArguments, bcdBootExitCode));

                if (bcdBootExitCode != 0)
                {
                    return false;
                }

                result = true;

            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("GenerateBCD fail,msg=" + e.Message + ",stack=" + e.StackTrace);
            }

            LogWrapper.Logger.Info("GenerateBCD result=" + result);
            return result;
        }

        /// <summary>
        /// This api is to disable winre in windows BCD.
        /// </summary>
        /// <returns></returns>
        public bool DisableWinRE()
        {
            bool result = false;
            try
            {
                // Opens the boot-manager object by the fixed identifier that BuildMgrBCDEntry also
                // creates. It then reads that object's default OS entry to find the object whose
                // recovery sequence is removed.
                BcdObject bootMgr = new BcdObject(
                    ImpersonationScope,
                    "{9DEA862C-5CDD-4E70-ACC1-F32B344D4795}",
                    "");
                ManagementBaseObject defaultOSElement = null;
                // Assumes the element exists. If it does not, defaultOSElement stays null and the
                // property read throws into the outer catch, which logs the failure and returns
                // false.
                bootMgr.GetElement((uint)OSRIConst.BCD_ELEMENT_TYPE.DEFAULT_OS_ENTRY_ID,
                    ref defaultOSElement);
                string defaultOSEntryId = (string)defaultOSElement.GetPropertyValue("Id");
                BcdObject defaultOSEntry = new BcdObject(ImpersonationScope, defaultOSEntryId, "");
                // The inner try keeps failures from the recovery-sequence element apart from
                // failures to reach the default entry. Both paths log at Fatal level and leave
                // result false.
                try
                {
                    ManagementBaseObject recoverySequenceElement = null;
                    defaultOSEntry.GetElement((uint)OSRIConst.BCD_ELEMENT_TYPE.RECOVERY_SEQUENCE, ref recoverySequenceElement);
                    // The GetElement call before this makes a missing recovery sequence throw into
                    // the inner catch. result is then true only if DeleteElement reports success.
                    result = defaultOSEntry.DeleteElement((uint)OSRIConst.BCD_ELEMENT_TYPE.RECOVERY_SEQUENCE);
                }
                catch (Exception e)
                {
                    LogWrapper.Logger.Fatal(string.Format("Failed to Get Element with Type {0:x} with exception : {1}",
                        OSRIConst.BCD_ELEMENT_TYPE.RECOVERY_SEQUENCE, e.ToString()));
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Fatal("DisableWinRE Failed to delete recovery sequence variable in windows boot manager BCD settings : " + ex.ToString());
            }
            return result;
        }
        /// <summary>
        /// This api is to generate the SOS BCD entry in windows BCD.
        /// </summary>
        /// <param name="sosGuid">sosGuid</param>
        /// <param name="storePath">storePath</param>
        /// <param name="osDrive">osDrive</param>
        /// <param name="espDrive">espDrive</param>
        /// <param name="BCDGuid">BCDGuid</param>
        /// <param name="locale">SOSBCD Generation Locale</param>
        /// <returns></returns>
        public bool CreateSOSEntry(string sosGuid, string storePath,  string osDrive, string espDrive, out string BCDGuid, string locale = SOS_Locale)
        {
            bool isReady = false;
            BCDGuid = string.Empty;
            LogWrapper.Logger.Info(string.Format("Start CreateSOSEntry, sosguid={0},storepath={1},osDrive={2}", sosGuid, storePath, osDrive));
            try
            {
                // An empty guid gets a fresh braced GUID. A non-empty one is parsed and re-emitted
                // in lower-case braced form. "09C405CC-9EC4-11E5-9B46-5CE0C5654D7A" becomes
                // "{09c405cc-9ec4-11e5-9b46-5ce0c5654d7a}".
                if (string.IsNullOrEmpty(sosGuid))
                {
                    sosGuid = "{" + Guid.NewGuid().ToString() + "}";
                }
                Guid sosGUIDValue = Guid.Empty;
                // BCDGuid is assigned from the parse result before the validity check, so the out
                // value is set even when false is returned.
                isReady = Guid.TryParse(sosGuid, out sosGUIDValue);
                sosGuid = "{" + sosGUIDValue.ToString() + "}";
                BCDGuid = sosGuid;
                if (!isReady)
                {
                    LogWrapper.Logger.Error("sosGuid is not valid guid value " + sosGuid);
                    return isReady;
                }
                // The disk index comes first from the detected current disk. Next comes the disk
                // that holds the labelled support partition. If neither is found it stays 0, and
                // FindPartionLink then searches disk 0.
                int? diskID = OSRIDiskDetector.CurrentDiskNumber();
                LogWrapper.Logger.InfoIf(diskID.HasValue, "BCDGenerator.CreateSOSEntry():The found disk index is null.");

                uint diskIndex = 0;
                if (diskID.HasValue)
                {
                    diskIndex = (uint)diskID.Value;
                }
                else
                {
                    int? index = PartitionHelper.FindPartitionDiskIndex("DELLSUPPORT");
                    if (index.HasValue)
                    {
                        diskIndex = (uint)index.Value;
                    }
                }
                // Both links come back as an empty string on failure. Only an empty partition link
                // stops the flow, inside BaseCreateBCDEntry. An empty ESP link is passed on to the
                // boot-manager and memory-test entries.
                var partionPath = FindPartionLink(diskIndex, "DELLSUPPORT");
                var espDrivePath = FindSystemLink(espDrive);
                var excaliburDeviceOption = "{492933ee-cd0d-11e1-9b66-d4bed91b7fc5}";

                // The same parameter object feeds all three builders. Only the SDI path, WIM path,
                // description, locale and links differ from the WinRE variant, and those values
                // end up in the store.
                BCDGeneratorParameter bCDGeneratorParameter = new BCDGeneratorParameter
                {
                    Reguid = sosGuid,
                    OSDrive = osDrive,
                    ExcaliburDeviceOption = excaliburDeviceOption,
                    SdiPath = SOS_SdiPath,
                    PartitionPath = partionPath,
                    WinLoadPath = SOS_WinLoadPath,
                    Description = SOS_Description,
                    BootLoaderSettingsGroupId = "{6EFB52BF-1766-41DB-A6B3-0EE5EFF72BD7}",
                    Locale = locale,
                    DisplayMessageType = SOS_DisplayMessageType,
                    WimPath = SOS_WimPath,
                    StorePath = storePath,
                    SysRootPath = SOS_SysRootPath,
                    NxPolicy = SOS_NxPolicy,
                    BootMenuPolicy = SOS_BootMenuPolicy,
                    WinPEMode = SOS_WinPEMode,
                    ESPDrivePath = espDrivePath
                };

                // The builders run in a fixed order and each stops the chain on failure. The
                // boot-manager entry written second names the loader built first, and its tools
                // list names the memory-test object built third.
                isReady = BaseCreateBCDEntry(bCDGeneratorParameter);

                if (!isReady)
                {
                    LogWrapper.Logger.Error("CreateSOSEntry:BaseCreateBCDEntry failed.");
                    return false;
                }

                isReady = BuildMgrBCDEntry(bCDGeneratorParameter);
                if (!isReady)
                {
                    LogWrapper.Logger.Error("CreateSOSEntry:BuildMgrBCDEntry failed.");
                    return false;
                }

                isReady = BuildMemdiagBCDEntry(bCDGeneratorParameter);
                if (!isReady)
                {
                    LogWrapper.Logger.Error("BuildMemdiagBCDEntry:BuildMemdiagBCDEntry failed.");
                    return false;
                }

                isReady = true;

            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error(ex.Message);
            }

            LogWrapper.Logger.Info("Leaving CreateSOSEntry with result = " + isReady);
            return isReady;
        }


        /// <summary>
        /// This api is to generate the SOS BCD entry without ESP.
        /// </summary>
        /// <param name="storePath">storePath</param>
        /// <param name="osDrive">osDrive</param>
        /// <param name="espDrive">espDrive</param>
        /// <param name="locale">SOSBCD Generation Locale</param>
        /// <returns></returns>
        public bool CreateSOSEntryFromMainOS(string storePath, string osDrive, string espDrive = "", uint dspDiskIndex = 0, string locale = SOS_Locale)
        {
            bool isReady = false;
            // This variant always uses the same fixed loader GUID instead of taking one from the
            // caller. Repeated runs therefore target the same identifier.
            string sosGuid = "{09c405cc-9ec4-11e5-9b46-5ce0c5654d7a}";
            LogWrapper.Logger.Info(string.Format("Start CreateSOSEntry, sosguid={0},storepath={1},osDrive={2}", sosGuid, storePath, osDrive));
            try
            {
                var excaliburDeviceOption = "{492933ee-cd0d-11e1-9b66-d4bed91b7fc5}";
                var espDrivePath = "";
                var partitionPath = "";
                // With no ESP letter, the ESP is located by its files. The disk index comes from
                // the first partition whose letter starts osDrive, and stays 0 if none matches.
                if (string.IsNullOrEmpty(espDrive))
                {
                    var esp = new MSFT_PARTITION(SymlnkBroker.find_esp_by_files());
                    espDrivePath = FindSystemLink(esp);
                    uint diskIndex = 0;
                    foreach (MSFT_PARTITION partition in MSFT_PARTITION.GetInstances())
                    {
                        // OrdinalIgnoreCase makes "c:\" match a partition with letter 'C'. Only
                        // the first match is used, because the loop breaks on it.
                        if (osDrive.StartsWith(partition.DriveLetter.ToString(), StringComparison.OrdinalIgnoreCase))
                        {
                            diskIndex = partition.DiskNumber;
                            break;
                        }
                    }
                    partitionPath = FindPartionLink(diskIndex, "DELLSUPPORT");
                }
                else
                {

                    LogWrapper.Logger.Info("CreateSOSEntry with Esp drive.");
                    // With an ESP letter given, the caller's dspDiskIndex chooses the disk used to
                    // pick the support partition.
                    partitionPath = FindPartionLink(dspDiskIndex, "DELLSUPPORT");
                    espDrivePath = FindSystemLink(espDrive);

                }

                BCDGeneratorParameter bCDGeneratorParameter = new BCDGeneratorParameter
                {
                    Reguid = sosGuid,
                    OSDrive = osDrive,
                    ExcaliburDeviceOption = excaliburDeviceOption,
                    SdiPath = SOS_SdiPath,
                    PartitionPath = partitionPath,
                    WinLoadPath = SOS_WinLoadPath,
                    Description = SOS_Description,
                    BootLoaderSettingsGroupId = "{6EFB52BF-1766-41DB-A6B3-0EE5EFF72BD7}",
                    Locale = locale,
                    DisplayMessageType = SOS_DisplayMessageType,
                    WimPath = SOS_WimPath,
                    StorePath = storePath,
                    SysRootPath = SOS_SysRootPath,
                    NxPolicy = SOS_NxPolicy,
                    BootMenuPolicy = SOS_BootMenuPolicy,
                    WinPEMode = SOS_WinPEMode,
                    ESPDrivePath = espDrivePath
                };

                isReady = BaseCreateBCDEntry(bCDGeneratorParameter);

                if (!isReady)
                {
                    LogWrapper.Logger.Error("CreateSOSEntry:BaseCreateBCDEntry failed.");
                    return false;
                }

                isReady = BuildMgrBCDEntry(bCDGeneratorParameter);
                if (!isReady)
                {
                    LogWrapper.Logger.Error("CreateSOSEntry:BuildMgrBCDEntry failed.");
                    return false;
                }

                isReady = BuildMemdiagBCDEntry(bCDGeneratorParameter);
                if (!isReady)
                {
                    LogWrapper.Logger.Error("BuildMemdiagBCDEntry:BuildMemdiagBCDEntry failed.");
                    return false;
                }

                isReady = true;

            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error(ex.Message);
            }

            LogWrapper.Logger.Info("Leaving CreateSOSEntry with result = " + isReady);
            return isReady;
        }

        /// <summary>
        /// This api is to generate the winRE BCD entry in windows BCD.
        /// </summary>
        /// <param name="reGuid"></param>
        /// <param name="storePath"></param>
        /// <param name="osDrive"></param>
        /// <param name="BCDGuid"></param>
        /// <param name="locale"></param>
        /// <returns></returns>
        public bool CreateWinREEntry(string reGuid, string storePath, string osDrive, out string BCDGuid, string locale = SOS_Locale)
        {
            bool isReady = false;
            // Uses the same GUID normalization as CreateSOSEntry, with BCDGuid set from the parse
            // result before validity is checked. This method has no try block, so exceptions from
            // partition lookup or BCD calls reach the caller.
            if (string.IsNullOrEmpty(reGuid))
            {
                reGuid = "{" + Guid.NewGuid().ToString() + "}";
            }
            Guid reGUIDValue = Guid.Empty;
            isReady = Guid.TryParse(reGuid, out reGUIDValue);
            reGuid = "{" + reGUIDValue.ToString() + "}";
            BCDGuid = reGuid;
            if (!isReady)
            {
                LogWrapper.Logger.Error("reGUID is not valid guid value " + reGuid);
                return isReady;
            }
            // Exactly one partition labelled WINRETOOLS must exist. Zero matches or several
            // matches both return false.
            List<PartitionPos> wppos = SymlnkBroker.FindPartitions(Guid.Empty, null, "WINRETOOLS");
            if (wppos.Count != 1)
            {
                LogWrapper.Logger.Error("Failed to find WinRE partition!");
                return false;
            }
            string partitionpath = PartitionHelper.GetSymbolicLinkTarget(wppos[0]);
            if (partitionpath == null)
            {
                LogWrapper.Logger.Error("Failed to find the symbolic link target");
                LogWrapper.Logger.Info("Leaving CreateWinREEntry with false");
                return false;
            }
            // A new random device-options GUID is used on each call. Every call therefore creates
            // a separate device object instead of reusing one.
            var excaliburDeviceOption = "{" + Guid.NewGuid().ToString() + "}";
            // ESPDrivePath is left unset, and only BaseCreateBCDEntry runs. No boot-manager or
            // memory-test entry is written for WinRE.
            BCDGeneratorParameter bCDGeneratorParameter = new BCDGeneratorParameter
            {
                Reguid = reGuid,
                OSDrive = osDrive,
                ExcaliburDeviceOption = excaliburDeviceOption,
                SdiPath = Winre_SdiPath,
                PartitionPath = partitionpath,
                WinLoadPath = SOS_WinLoadPath,
                Description = Winre_Description,
                BootLoaderSettingsGroupId = "{6EFB52BF-1766-41DB-A6B3-0EE5EFF72BD7}",
                Locale = locale,
                DisplayMessageType = SOS_DisplayMessageType,
                WimPath = Winre_WimPath,
                StorePath = storePath,
                SysRootPath = SOS_SysRootPath,
                NxPolicy = SOS_NxPolicy,
                BootMenuPolicy = SOS_BootMenuPolicy,
                WinPEMode = SOS_WinPEMode
            };

            isReady = BaseCreateBCDEntry(bCDGeneratorParameter);

            if (!isReady)
            {
                return false;
            }

            isReady = true;
            LogWrapper.Logger.Info("Leaving CreateSOSEntry with true");
            return isReady;
        }

        #endregion

        #region Helper Functions

        /// <summary>
        /// This api is used to create device object and application osloader in bcd store.
        /// </summary>
        /// <param name="bCDGeneratorParameter">bCDGeneratorParameter</param>
        /// <returns></returns>
        private bool BaseCreateBCDEntry(BCDGeneratorParameter bCDGeneratorParameter)
        {
            bool result = false;
            // The only input check in this builder. Every device element below names this
            // partition, so an empty link stops the flow before the store is opened.
            if (string.IsNullOrEmpty(bCDGeneratorParameter.PartitionPath))
            {
                LogWrapper.Logger.Error("BaseCreateBCDEntry: PartitionPath is null");
                return false;
            }

            //Open bcdstore,check the return value
            var rawObj = (ManagementBaseObject)null;
            
            // BcdStore.StaticScope is static, so each builder sets it right before OpenStore
            // instead of relying on an earlier call having done so.
            BcdStore.StaticScope = ImpersonationScope;
            result = BcdStore.OpenStore(bCDGeneratorParameter.StorePath, ref rawObj);
            if (!result)
            {
                LogWrapper.Logger.Error(@"BaseCreateBCDEntry: OpenStore fail,storepath=" + bCDGeneratorParameter.StorePath);
                return false;
            }
            BcdStore bcdStore = ToBcdStore(rawObj);
            if (bcdStore == null)
            {
                LogWrapper.Logger.Error(@"BaseCreateBCDEntry: ToBcdStore fail,storepath=" + bCDGeneratorParameter.StorePath);
                return false;
            }

            // Open-or-create: an existing device-options object with this GUID is reused and its
            // elements are overwritten, otherwise a new device object is created.
            result = bcdStore.OpenObject(bCDGeneratorParameter.ExcaliburDeviceOption, out rawObj);

            if (!result)
            {
                result = bcdStore.CreateObject(bCDGeneratorParameter.ExcaliburDeviceOption, (uint)OSRIConst.BCD_OBJECT_TYPE.DEVICE_OBJECT, out rawObj);
                if (!result)
                {
                    LogWrapper.Logger.Error("BaseCreateBCDEntry: Createdeviceobject fail");
                    return false;
                }
            }

            BcdObject bcdObject = ToBcdObject(rawObj);

            if (bcdObject == null)
            {
                LogWrapper.Logger.Error("BaseCreateBCDEntry: Device object is null");
                return false;
            }

            // The device-options object tells the ramdisk where boot.sdi lives: the SDI path plus
            // the partition link as the SDI device. The element setters' return values are not
            // checked in this method.
            bcdObject.SetStringElement((uint)OSRIConst.BCD_ELEMENT_TYPE.SDI_PATH,
            bCDGeneratorParameter.SdiPath);

            bcdObject.SetPartitionDeviceElement((uint)OSRIConst.BCD_ELEMENT_TYPE.SDI_DEVICE,
                (uint)BcdDeviceType.Partition, "", bCDGeneratorParameter.PartitionPath);
            bcdObject.SetStringElement((uint)OSRIConst.BCD_ELEMENT_TYPE.DESCRIPTION,
                SOS_DeviceOptionsDescription);

            // The device object is dumped from the given store. The loader dump further down omits
            // storePath, so bcdedit uses its default store there.
            DumpBCDObject(bCDGeneratorParameter.ExcaliburDeviceOption, bCDGeneratorParameter.OSDrive, bCDGeneratorParameter.StorePath);

            rawObj = null;
            result = bcdStore.OpenObject("{1CAE1EB7-A0DF-4D4D-9851-4860E34EF535}", out rawObj);
            if (!result)
            {
                result = bcdStore.CreateObject(bCDGeneratorParameter.Reguid, (uint)OSRIConst.BCD_OBJECT_TYPE.APPLICATION_WIN10_OSLOADER, out rawObj);
                if (!result || rawObj == null)
                {
                    LogWrapper.Logger.Warn("BaseCreateBCDEntry: Create application osloader entry bcdObject fail");
                    return false;
                }
            }
            BcdObject bCDObject = ToBcdObject(rawObj);
            if (bCDObject == null)
            {
                LogWrapper.Logger.Warn("BaseCreateBCDEntry: SOS entry bcdObject is null");
                return false;
            }
            // Reguid takes the Id of whichever loader object was obtained. BuildMgrBCDEntry later
            // reads Reguid for its default, resume and display-order elements.
            bCDGeneratorParameter.Reguid = bCDObject.Id;

            bCDObject.SetStringElement((uint)OSRIConst.BCD_ELEMENT_TYPE.APPLICATION_PATH,
                bCDGeneratorParameter.WinLoadPath);

            bCDObject.SetStringElement((uint)OSRIConst.BCD_ELEMENT_TYPE.DESCRIPTION,
                bCDGeneratorParameter.Description);

            bCDObject.SetStringElement((uint)OSRIConst.BCD_ELEMENT_TYPE.PREFERRED_LOCALE,
                bCDGeneratorParameter.Locale);

            // The value comes first and the element type second in SetIntegerElement and
            // SetBooleanElement, unlike the string setters.
            bCDObject.SetIntegerElement(bCDGeneratorParameter.DisplayMessageType,
                (uint)OSRIConst.BCD_ELEMENT_TYPE.DISPLAY_MESSAGE);

            // A one-item inherit list holding the fixed settings-group GUID carried in the
            // parameter.
            string[] objectListValue = new string[] { bCDGeneratorParameter.BootLoaderSettingsGroupId };
            bCDObject.SetObjectListElement(objectListValue, (uint)OSRIConst.BCD_ELEMENT_TYPE.BOOTLOADER_SETTINGS);

            // DEVICE and OSDEVICE get the same ramdisk path: the WIM file on the partition link,
            // with ExcaliburDeviceOption naming the device object configured above. Both must
            // agree for the loader to find the WIM.
            bCDObject.SetFileDeviceElement((uint)OSRIConst.BCD_ELEMENT_TYPE.DEVICE, (uint)BcdDeviceType.Ramdisk,
                bCDGeneratorParameter.ExcaliburDeviceOption, bCDGeneratorParameter.WimPath, (uint)BcdDeviceType.Partition, "",
                bCDGeneratorParameter.PartitionPath);

            bCDObject.SetFileDeviceElement((uint)OSRIConst.BCD_ELEMENT_TYPE.OSDEVICE, (uint)BcdDeviceType.Ramdisk,
                bCDGeneratorParameter.ExcaliburDeviceOption, bCDGeneratorParameter.WimPath, (uint)BcdDeviceType.Partition, "",
                bCDGeneratorParameter.PartitionPath);

            bCDObject.SetStringElement((uint)OSRIConst.BCD_ELEMENT_TYPE.SYSTEM_ROOT,
                bCDGeneratorParameter.SysRootPath);

            bCDObject.SetIntegerElement(bCDGeneratorParameter.NxPolicy,
                (uint)OSRIConst.BCD_ELEMENT_TYPE.NX_POLICY);

            bCDObject.SetIntegerElement(bCDGeneratorParameter.BootMenuPolicy,
                (uint)OSRIConst.BCD_ELEMENT_TYPE.BOOTMENUPOLICY);

            bCDObject.SetBooleanElement(bCDGeneratorParameter.WinPEMode,
                (uint)OSRIConst.BCD_ELEMENT_TYPE.WINPE);

            DumpBCDObject(bCDGeneratorParameter.Reguid, bCDGeneratorParameter.OSDrive);

            // true here means the store and both objects were obtained. It does not mean every
            // element write succeeded.
            result = true;
            LogWrapper.Logger.Info("Leaving BaseCreateBCDEntry with " + result);
            return result;
        }

        /// <summary>
        /// This api is used to create Bootmgr in BCDstore.
        /// </summary>
        /// <param name="bCDGeneratorParameter">bCDGeneratorParameter</param>
        /// <returns></returns>
        private bool BuildMgrBCDEntry(BCDGeneratorParameter bCDGeneratorParameter)
        {
            bool result = false;
            try
            {
                //Open bcdstore,check the return value
                var rawObj = (ManagementBaseObject)null;
                // Reopens the store independently instead of sharing BaseCreateBCDEntry's handle.
                // Only StorePath connects the builders.
                BcdStore.StaticScope = ImpersonationScope;
                result = BcdStore.OpenStore(bCDGeneratorParameter.StorePath, ref rawObj);
                if (!result)
                {
                    LogWrapper.Logger.Error(@"BuildMgrBCDEntry: OpenStore fail,storepath=" + bCDGeneratorParameter.StorePath);
                    return false;
                }
                BcdStore bcdStore = ToBcdStore(rawObj);
                if (bcdStore == null)
                {
                    LogWrapper.Logger.Error(@"BuildMgrBCDEntry: ToBcdStore fail,storepath=" + bCDGeneratorParameter.StorePath);
                    return false;
                }

                rawObj = null;
                // Open-or-create on the fixed boot-manager identifier. An existing object keeps
                // any elements not overwritten below.
                result = bcdStore.OpenObject("{9DEA862C-5CDD-4E70-ACC1-F32B344D4795}", out rawObj);
                if (!result)
                {
                    result = bcdStore.CreateObject("{9DEA862C-5CDD-4E70-ACC1-F32B344D4795}", (uint)OSRIConst.BCD_OBJECT_TYPE.APPLICATION_BOOT_MANAGER, out rawObj);
                    if (!result || rawObj == null)
                    {
                        LogWrapper.Logger.Warn("BuildMgrBCDEntry: Create application boot Mgr entry bcdObject fail");
                        return false;
                    }
                }
                BcdObject bCDObject = ToBcdObject(rawObj);
                if (bCDObject == null)
                {
                    LogWrapper.Logger.Warn("BuildMgrBCDEntry: Boot mgr entry bcdObject is null");
                    return false;
                }
                // The application path is resolved against the DEVICE element set further down,
                // which is the ESP link.
                bCDObject.SetStringElement((uint)OSRIConst.BCD_ELEMENT_TYPE.APPLICATION_PATH, SOS_SOSBootMgfwFile);

                bCDObject.SetStringElement((uint)OSRIConst.BCD_ELEMENT_TYPE.DESCRIPTION, SOS_BootMgrDescription);

                bCDObject.SetStringElement((uint)OSRIConst.BCD_ELEMENT_TYPE.PREFERRED_LOCALE, bCDGeneratorParameter.Locale);

                string[] objectListValue = new string[] { "{7EA2E1AC-2E61-4728-AAA3-896D9D0A9F0E}" };
                bCDObject.SetObjectListElement(objectListValue, (uint)OSRIConst.BCD_ELEMENT_TYPE.BOOTLOADER_SETTINGS);

                // ESPDrivePath is not checked here. An empty value from FindSystemLink is passed
                // to the setter unchanged.
                bCDObject.SetPartitionDeviceElement((uint)OSRIConst.BCD_ELEMENT_TYPE.DEVICE, (uint)BcdDeviceType.Partition, "", bCDGeneratorParameter.ESPDrivePath);

                bCDObject.SetBooleanElement(true, (uint)OSRIConst.BCD_ELEMENT_TYPE.BOOTDEBUG);

                // The default, resume and display-order elements all point at the loader from
                // BaseCreateBCDEntry, so it is the only OS entry this manager lists.
                bCDObject.SetObjectElement(bCDGeneratorParameter.Reguid, (uint)OSRIConst.BCD_ELEMENT_TYPE.DEFAULT_OS_ENTRY_ID);

                bCDObject.SetObjectElement(bCDGeneratorParameter.Reguid, (uint)OSRIConst.BCD_ELEMENT_TYPE.RESUME_OBJECT);

                string[] displayOrderValue = new string[] { bCDGeneratorParameter.Reguid };
                bCDObject.SetObjectListElement(displayOrderValue, (uint)OSRIConst.BCD_ELEMENT_TYPE.DISPLAY_ORDER);

                // Lists the object that BuildMemdiagBCDEntry creates next, so the tools menu
                // refers to that GUID.
                string[] recoverySeqValue = new string[] { "{B2721D73-1DB4-4C62-BF78-C548A880142D}" };
                bCDObject.SetObjectListElement(recoverySeqValue, (uint)OSRIConst.BCD_ELEMENT_TYPE.TOOLS_DISPLAY_ORDER);

                // Menu timeout value written to the boot manager.
                bCDObject.SetIntegerElement(30, (uint)OSRIConst.BCD_ELEMENT_TYPE.DISPLAY_TIMEOUT);

                DumpBCDObject("{9DEA862C-5CDD-4E70-ACC1-F32B344D4795}", bCDGeneratorParameter.OSDrive, bCDGeneratorParameter.StorePath);

                result = true;
            }
            catch (Exception e)
            {
                result = false;
                LogWrapper.Logger.Error("BuildMgrBCDEntry: " + e.Message);
            }

            LogWrapper.Logger.Info("Leaving BuildMgrBCDEntry with " + result);
            return result;
        }

        /// <summary>
        /// This api is used to create memdiag in BCD store.
        /// </summary>
        /// <param name="bCDGeneratorParameter">bCDGeneratorParameter</param>
        /// <returns></returns>
        private bool BuildMemdiagBCDEntry(BCDGeneratorParameter bCDGeneratorParameter)
        {
            bool result = false;
            try
            {
                ManagementBaseObject rawObj = null;
                BcdStore.StaticScope = ImpersonationScope;
                result = BcdStore.OpenStore(bCDGeneratorParameter.StorePath, ref rawObj);

                if (!result)
                {
                    LogWrapper.Logger.Error(@"BuildMemdiagBCDEntry: OpenStore fail,storepath=" + bCDGeneratorParameter.StorePath);
                    return false;
                }
                BcdStore bcdStore = ToBcdStore(rawObj);
                if (bcdStore == null)
                {
                    LogWrapper.Logger.Error(@"BuildMemdiagBCDEntry: ToBcdStore fail,storepath=" + bCDGeneratorParameter.StorePath);
                    return false;
                }

                rawObj = null;
                // Open-or-create with the same fixed GUID listed in the boot manager's tools
                // display order. Changing one without the other leaves the tools menu pointing at
                // a missing object.
                result = bcdStore.OpenObject("{B2721D73-1DB4-4C62-BF78-C548A880142D}", out rawObj);
                if (!result)
                {
                    result = bcdStore.CreateObject("{B2721D73-1DB4-4C62-BF78-C548A880142D}", (uint)OSRIConst.BCD_OBJECT_TYPE.APPLICATION_WINDOWS_MEMORY_TESTER, out rawObj);
                    if (!result || rawObj == null)
                    {
                        LogWrapper.Logger.Warn("BuildMemdiagBCDEntry: Create application WindowsMemoryTester entry bcdObject fail");
                        return false;
                    }
                }
                BcdObject bCDObject = ToBcdObject(rawObj);
                if (bCDObject == null)
                {
                    LogWrapper.Logger.Warn("BuildMemdiagBCDEntry: WindowsMemoryTester bcdObject is null");
                    return false;
                }
                // memtest.efi is located on the ESP link set as DEVICE below, in the same way as
                // the boot manager's application.
                bCDObject.SetStringElement((uint)OSRIConst.BCD_ELEMENT_TYPE.APPLICATION_PATH, SOS_MemDiagPath);

                bCDObject.SetStringElement((uint)OSRIConst.BCD_ELEMENT_TYPE.DESCRIPTION, SOS_MemDiagDescription);

                bCDObject.SetStringElement((uint)OSRIConst.BCD_ELEMENT_TYPE.PREFERRED_LOCALE, bCDGeneratorParameter.Locale);

                string[] objectListValue = new string[] { "{7EA2E1AC-2E61-4728-AAA3-896D9D0A9F0E}" };
                bCDObject.SetObjectListElement(objectListValue, (uint)OSRIConst.BCD_ELEMENT_TYPE.BOOTLOADER_SETTINGS);

                bCDObject.SetPartitionDeviceElement((uint)OSRIConst.BCD_ELEMENT_TYPE.DEVICE, (uint)BcdDeviceType.Partition, "", bCDGeneratorParameter.ESPDrivePath);

                bCDObject.SetBooleanElement(true, (uint)OSRIConst.BCD_ELEMENT_TYPE.MEMDIAG_BOOTDEBUG);

                DumpBCDObject("{B2721D73-1DB4-4C62-BF78-C548A880142D}", bCDGeneratorParameter.OSDrive, bCDGeneratorParameter.StorePath);

                result = true;
            }
            catch (Exception e)
            {
                result = false;
                LogWrapper.Logger.Error("BuildMemdiagBCDEntry: " + e.Message);
            }

            LogWrapper.Logger.Info("Leaving BuildMemdiagBCDEntry with " + result);
            return result;
        }

        /// <summary>
        /// This api is to get the BCD object, according to the bcdstore and id.
        /// </summary>
        /// <param name="bcdStore">bcdStore</param>
        /// <param name="id">id</param>
        /// <param name="outObject">outObject</param>
        /// <returns></returns>
        private bool GetBCDObject(BcdStore bcdStore, string id, out BcdObject outObject)
        {
            // outObject is null on every false return. A null store or a blank id returns without
            // touching WMI.
            outObject = null;
            if (bcdStore == null || string.IsNullOrWhiteSpace(id))
            {
                return false;
            }

            try
            {
                ManagementBaseObject rawObj;
                if (!bcdStore.OpenObject(id, out rawObj))
                {
                    LogWrapper.Logger.Error("GetBCDObject: Failed to get the BCD Object with ID of {0}", id);
                    return false;
                }
                outObject = ToBcdObject(rawObj);
                if (outObject == null)
                {
                    LogWrapper.Logger.Error(@"GetBCDObject: ToBcdObject fail,id= " + id);
                    return false;
                }
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("Exception Occurs in GetBCDObject: " + e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// This api is to get the storage object, according to the BCD path.
        /// </summary>
        /// <param name="outStore"></param>
        /// <returns></returns>
        private bool GetBCDStore(out BcdStore outStore)
        {
            outStore = null;
            // Depends on BCDPath having been set first, as SetBoot2USB does. Until then the path
            // is empty and this returns false.
            if (!File.Exists(BCDPath))
            {
                return false;
            }

            try
            {
                ManagementBaseObject rawObj = null;
                BcdStore.StaticScope = ImpersonationScope;
                if (!BcdStore.OpenStore(BCDPath, ref rawObj))
                {
                    LogWrapper.Logger.Error(@"GetBCDStore: OpenStore fail,storepath=" + BCDPath);
                    return false;
                }
                outStore = ToBcdStore(rawObj);
                if (outStore == null)
                {
                    LogWrapper.Logger.Error(@"GetBCDStore: ToBcdStore fail,storepath=" + BCDPath);
                    return false;
                }
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("Exception Occurs in GetBCDStore: " + e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// This api is to delete duplicated entries in BCD.
        /// </summary>
        private void DeleteDuplicatedEntries()
        {
            BcdStore _bcdStore;
            if (!GetBCDStore(out _bcdStore))
            {
                LogWrapper.Logger.Error("DeleteDuplicatedEntries: Fail to get the BCD Store");
                return;
            }

            // Remove the USB boot entry if it already exists.
            try
            {
                // Removes a USB entry left by an earlier run before CreateUSBEntry adds it again.
                // A false return or an exception is only logged, and SetBoot2USB continues in
                // either case.
                if (!_bcdStore.DeleteObject("{9E171E61-A72F-47C3-8A55-23A601C746FE}"))
                {
                    LogWrapper.Logger.Error("DeleteDuplicatedEntries: Fail to delete entry {0}: ");
                }
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("Exception occurs to Enumerate BCD Objects and Message is: " + e.Message);
            }
        }

        /// <summary>
        /// This api is to create the USB boot entry in BCD.
        /// </summary>
        /// <returns></returns>
        private bool CreateUSBEntry()
        {
            bool result = false;
            BcdStore _bcdStore;
            if (!GetBCDStore(out _bcdStore))
            {
                LogWrapper.Logger.Error("DeleteDuplicatedEntries: Fail to get the BCD Store");
                return result;
            }

            try
            {
                ManagementBaseObject rawObj;
                // Creates, and does not open, the fixed USB GUID as a boot-manager application. It
                // relies on DeleteDuplicatedEntries having removed the old one first.
                result = _bcdStore.CreateObject("{9E171E61-A72F-47C3-8A55-23A601C746FE}", (uint)OSRIConst.BCD_OBJECT_TYPE.APPLICATION_BOOT_MANAGER, out rawObj);
                if (!result || rawObj == null)
                {
                    LogWrapper.Logger.Warn("CreateUSBEntry: Create application boot Mgr entry bcdObject fail");
                    return false;
                }
                BcdObject bcdUSBObject = ToBcdObject(rawObj);

                if (bcdUSBObject == null)
                {
                    LogWrapper.Logger.Warn("CreateUSBEntry: Boot mgr entry bcdObject is null");
                    return result;
                }

                // Looks the USB letter up without the ESP shortcut, so only a partition with that
                // exact letter matches. An empty result falls back to the Win32 lookup.
                string partitionPath = FindSystemLink(UDiskLetter, false);

                if (string.IsNullOrEmpty(partitionPath))
                {
                    partitionPath = GetPartitionDevicePathWin32(UDiskLetter);
                }

                // The application path is relative to the USB partition set as DEVICE below.
                bcdUSBObject.SetStringElement((uint)OSRIConst.BCD_ELEMENT_TYPE.APPLICATION_PATH, USB_EFI_PATH);

                bcdUSBObject.SetStringElement((uint)OSRIConst.BCD_ELEMENT_TYPE.DESCRIPTION, USB_EFI_DESCRIPTION);

                bcdUSBObject.SetPartitionDeviceElement((uint)OSRIConst.BCD_ELEMENT_TYPE.DEVICE, (uint)BcdDeviceType.Partition, "", partitionPath);

                result = true;
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("Exception occurs to Create the USB Boot Entry and Message is: " + e.Message);
                return result;
            }

            return result;
        }

        /// <summary>
        /// Change the boot sequence to make sure the USB entry is the next item to boot.
        /// Note: This method is only called under UEFI Boot Mode.
        /// </summary>
        /// <returns></returns>
        private bool ChangeBootSequence()
        {
            bool result = false;
            BcdObject bcdFWBOOTMGR;
            BcdObjectListElement bcdObjectListElement = null;
            try
            {
                // Works on a fixed object with an empty store path, not on BCDPath. Its display
                // order and boot sequence get the USB GUID.
                bcdFWBOOTMGR = new BcdObject(ImpersonationScope, "{a5a30fa2-3d06-4e9f-b5f4-a01df9d1fcba}", "");

                if (bcdFWBOOTMGR == null)
                {
                    LogWrapper.Logger.Error("ChangeBootSequence: Failed to get the Firmware Boot Manager Object");
                    return result;
                }

                ManagementBaseObject rawObj = null;
                // The cast throws if the element is not an object list. The outer catch then logs
                // it and returns false.
                bcdFWBOOTMGR.GetElement((uint)OSRIConst.BCD_ELEMENT_TYPE.DISPLAY_ORDER, ref rawObj);
                bcdObjectListElement = (BcdObjectListElement)BcdElement.BcdElementFactory(rawObj);

                if (bcdObjectListElement == null)
                {
                    LogWrapper.Logger.Error("ChangeBootSequence: Firmware Boot mgr entry bcdObject's Displayer Order Element is null");
                    return result;
                }

                string[] newDisplayOrder;
                List<string> displayOrderIds = new List<string>();
                // Ids are uppercased only to test membership. The USB GUID constant is upper case,
                // so a lower-case copy in the list is still found.
                foreach (string id in bcdObjectListElement.Ids)
                {
                    displayOrderIds.Add(id.ToUpper());
                }

                // If the USB id is missing, it is appended to the uppercased list, and those
                // uppercased ids are written back.
                if (!displayOrderIds.Contains("{9E171E61-A72F-47C3-8A55-23A601C746FE}"))
                {
                    displayOrderIds.Add("{9E171E61-A72F-47C3-8A55-23A601C746FE}");
                    newDisplayOrder = displayOrderIds.ToArray();
                }
                else
                {
                    // If the USB id is present, the list is rebuilt from the original ids without
                    // it, and it is appended at the end. [A, USB, B] becomes [A, B, USB].
                    displayOrderIds.Clear();
                    foreach (string idString in bcdObjectListElement.Ids)
                    {
                        if (String.Compare(idString, "{9E171E61-A72F-47C3-8A55-23A601C746FE}", true) != 0)
                        {
                            displayOrderIds.Add(idString);
                        }
                    }
                    displayOrderIds.Add("{9E171E61-A72F-47C3-8A55-23A601C746FE}");
                    newDisplayOrder = displayOrderIds.ToArray();
                }

                if (!bcdFWBOOTMGR.SetObjectListElement(newDisplayOrder, (uint)OSRIConst.BCD_ELEMENT_TYPE.DISPLAY_ORDER))
                {
                    LogWrapper.Logger.Error("ChangeBootSequence: Failed to Change the Displayer Order");
                    return result;
                }

                // A one-item boot sequence naming only the USB entry. The display order above only
                // adds the entry to the menu, while the boot sequence selects it.
                string[] bootSequence = new string[] { "{9E171E61-A72F-47C3-8A55-23A601C746FE}" };
                if (!bcdFWBOOTMGR.SetObjectListElement(bootSequence, (uint)OSRIConst.BCD_ELEMENT_TYPE.BOOT_SEQUENCE))
                {
                    LogWrapper.Logger.Error("ChangeBootSequence: Failed to Add the USB Entry to the Boot Sequence");
                    return result;
                }
                result = true;
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("Exception occurs Get the fwbootmgr's display order and Message is: " + e.Message);
                return result;
            }
            return result;
        }

        /// <summary>
        /// Mounts the ESP under the given directory, creates the USB boot entry in its BCD store
        /// and sets it as the next boot target.
        /// </summary>
        /// <param name="mountParentDir"></param>
        /// <returns></returns>
        public bool SetBoot2USB(string mountParentDir)
        {
            // Order matters: check UEFI mode and inputs, mount the ESP and set BCDPath, delete the
            // old entry, create the new one, then change the sequence. Each later step reads
            // BCDPath.
            if (!Utils.IsUEFIBootMode())
            {
                LogWrapper.Logger.Error("SetBoot2USB: The Platform is not booted in UEFI mode");
                return false;
            }

            if (string.IsNullOrWhiteSpace(UDiskLetter) || !Directory.Exists(mountParentDir))
            {
                LogWrapper.Logger.Error("SetBoot2USB: The USB drive letter or the ESP mount point is not available");
                return false;
            }

            // Example: with mountParentDir "C:\Temp", the ESP is linked at C:\Temp\ESP and the BCD
            // file is expected at C:\Temp\ESP\EFI\Microsoft\Boot\BCD.
            var mountPoint = Path.Combine(mountParentDir, ESP_MOUNT_POINT);

            // Directory.Delete without the recursive flag throws on a non-empty directory. Callers
            // of this public method must handle that, and SetNextBootTarget catches it.
            if (Directory.Exists(mountPoint))
            {
                Directory.Delete(mountPoint);
            }

            // Must run before BCDPath is assigned, because the setter keeps the path only if the
            // file is already reachable through the new link.
            SymlnkBroker.mk_esp_lnk(mountPoint);

            BCDPath = Path.Combine(mountPoint, WINDOWS_DEFAULT_BCD_PATH);

            if (!File.Exists(BCDPath))
            {
                LogWrapper.Logger.Error("SetBoot2USB: Can not find the mounted BCD Path");
                return false;
            }

            DeleteDuplicatedEntries();

            if (!CreateUSBEntry())
            {
                LogWrapper.Logger.Error("SetBoot2USB: Failed to create the USB Boot Entry");
                return false;
            }

            if (!ChangeBootSequence())
            {
                LogWrapper.Logger.Error("SetBoot2USB: Failed to change the boot sequence");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sets the USB key as the next boot target using the given ESP mount point.
        /// </summary>
        /// <param name="uDspDriverLetter"></param>
        /// <param name="espMountPoint"></param>
        /// <returns></returns>
        public bool SetNextBootTarget(string uDspDriverLetter, string espMountPoint)
        {
            if (string.IsNullOrWhiteSpace(uDspDriverLetter) || string.IsNullOrWhiteSpace(espMountPoint))
            {
                return false;
            }

            try
            {
                // The mount parent must exist before SetBoot2USB runs, because SetBoot2USB rejects
                // a missing directory.
                if (!FileUtils.CreateDirQuietly(espMountPoint))
                {
                    LogWrapper.Logger.Error("[SetRebootFromUSBKey]Failed to create mount point for reboot from USB key.");
                    return false;
                }

                // Sets the field through ParseDriveLetter, so later calls on this instance also
                // see the new USB letter.
                UDiskLetter = uDspDriverLetter;
                if (!SetBoot2USB(espMountPoint))
                {
                    LogWrapper.Logger.Error("[SetRebootFromUSBKey]Failed to set USB key boot entry.");
                    return false;
                }
                LogWrapper.Logger.Info("[SetRebootFromUSBKey]Set USB key boot entry using mount point '" + espMountPoint + "' successfully.");
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error(string.Format("[SetRebootFromUSBKey]Failed set USB key boot entry, error: {0}", e));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Add a new EFI boot entry for the USB key and set it as the next boot target.
        /// 1. Read the partition layout of the USB disk to build the hard drive media device path (MBR or GPT).
        /// 2. Remove existing USB key boot options and find a free boot option index.
        /// 3. Write the new boot option and set it to BootNext.
        /// </summary>
        /// <param name="usbDiskLetter">USB disk letter.</param>
        /// <returns>True if the boot option was written and set as the next boot target; otherwise false.</returns>
        public bool SetBoot2USBByUEFI(string usbDiskLetter)
        {
            string processInfo = "SetBoot2USBByUEFI()";
            bool isSucceed = false;
            byte[] bootEntryData = null;

            try
            {
                if (string.IsNullOrWhiteSpace(usbDiskLetter))
                {
                    LogWrapper.Logger.Error(processInfo + ": The usb disk letter cannot be null or pure white spaces!");
                    return false;
                }

                if (!Utils.IsUEFIBootMode())
                {
                    LogWrapper.Logger.Error(processInfo + ": The Platform is not booted in UEFI mode and will stop generate new boot entry for driveletter=" + usbDiskLetter);
                    return false;
                }

                // Only the first character is kept, so "E:\" and "E" both end up testing "E:\".
                if (usbDiskLetter.Length > 0)
                {
                    usbDiskLetter = usbDiskLetter.Substring(0, 1);
                }
                //make sure the usbDisk is an uri format
                if (!Directory.Exists(usbDiskLetter + ":\\"))
                {
                    LogWrapper.Logger.Info(processInfo + ": the driveletter=" + usbDiskLetter + " is empty or is invalid drive letter!");
                    return false;
                }

                //get usbDisk position
                PartitionPos usbDevPos = GetPartitionDevicePosWIn32(usbDiskLetter);

                // A lookup that found no partition is rejected here by its disk or partition index
                // of -1. part_ind is one-based, as GetPartitionDevicePosWIn32 adds 1.
                if (usbDevPos != null && usbDevPos.disk_ind == -1
                    || usbDevPos != null && usbDevPos.part_ind == -1
                    )
                {
                    LogWrapper.Logger.Info(string.Format("{0}:Failed to find partion by diskLetter={1}", processInfo, usbDiskLetter));
                    return isSucceed;
                }

                //initialize HardDriveMediaDevicePath object 
                HardDriveMediaDevicePath hardDriveMediaDevPath = new HardDriveMediaDevicePath
                {
                    DiskIndex = usbDevPos.disk_ind,
                    PartIndex = usbDevPos.part_ind,
                    PartitionNumber = (uint)(usbDevPos.part_ind),
                };

                // Sector reads go to the raw disk that holds the USB partition. The handle is
                // disposed when the using block ends.
                using (DriveLoader diskLoader = new DriveLoader(hardDriveMediaDevPath.DiskIndex))
                {
                    //open disk
                    if (diskLoader.IsInValidHandle)
                    {
                        LogWrapper.Logger.Info(string.Format("{0}:Failed to get current disk handler by diskLetter={1}, diskIndex={2}",
                            processInfo, usbDiskLetter, hardDriveMediaDevPath.DiskIndex));
                        return isSucceed;
                    }


                    int offset = 0;
                    // MBR partition entries are 16 bytes each, starting at byte 446. For PartIndex
                    // 1 the entry sits at 446, its type byte at 450 and its sector count at 458.
                    // For PartIndex 2 they are at 462, 466 and 474.
                    byte[] sector0 = diskLoader.ReadSector(0);


                    //get PartitionStyle of current disk index
                    offset = 446 + (hardDriveMediaDevPath.PartIndex - 1) * 16;

                    //system id of the partition entry
                    offset += 4;
                    byte systemId = sector0.Skip(offset).Take(1).ToArray()[0];
                    //number of sectors of the partition entry
                    offset += 8;
                    int numberOfSectors = BitConverter.ToInt32(sector0.Skip(offset).Take(4).ToArray(), 0);

                    offset = 510;
                    // Bytes 510 and 511 hold the MBR boot signature that the MBR branch tests.
                    byte[] bootIndicators = sector0.Skip(offset).Take(2).ToArray();

                    //get GPT signature from the first Sector after diskLoader open
                    byte[] sector1 = diskLoader.ReadSector(1);
                    offset = 0;
                    // The first 8 bytes of sector 1 are decoded as ASCII to compare with the GPT
                    // header text.
                    byte[] signature = sector1.Skip(offset).Take(8).ToArray();
                    string guidSigString = Encoding.ASCII.GetString(signature);


                    // GPT needs both the header text and the protective type byte. MBR needs the
                    // signature bytes, a non-zero type and a non-zero sector count. Anything else
                    // is Unknown and ends the method with false.
                    if (EFI_SIGNATURE_TABLE_HEADER.Equals(guidSigString) && EFI_PROTECTIVE_MBR_OS_TYPE.Equals(systemId))
                    {
                        hardDriveMediaDevPath.PartitionStyle = diskmgmt.PartitionStyle.GPT;
                    }
                    else if (bootIndicators[0] == EFI_LEGACY_MBR_SIGNATURE_510 && bootIndicators[1] == EFI_LEGACY_MBR_SIGNATURE_511
                        && systemId != 0 && numberOfSectors != 0
                        )
                    {
                        hardDriveMediaDevPath.PartitionStyle = diskmgmt.PartitionStyle.MBR;
                    }
                    else 
                    {
                        hardDriveMediaDevPath.PartitionStyle = diskmgmt.PartitionStyle.Unknown;
                    }

                    LogWrapper.Logger.Info(string.Format("{0}: PartitionStyle ={1}", processInfo, hardDriveMediaDevPath.PartitionStyle));

                    if (hardDriveMediaDevPath.PartitionStyle == diskmgmt.PartitionStyle.Unknown)
                    {
                        LogWrapper.Logger.Info(string.Format("{0}:Current partionSytle is {1} by diskLetter={2}, diskIndex={3}",
                            processInfo, diskmgmt.PartitionStyle.Unknown.ToString(), usbDiskLetter, hardDriveMediaDevPath.DiskIndex));
                        return isSucceed;
                    }

                    if (diskmgmt.PartitionStyle.MBR == hardDriveMediaDevPath.PartitionStyle)
                    {
                        // For MBR, the media path uses the 4-byte disk signature at byte 440. It
                        // copies the partition entry's start LBA at entry+8 and its sector count
                        // at entry+12 unchanged.
                        byte[] mbrSect = diskLoader.ReadSector(0);
                        //MBRSignature
                        offset = 440;
                        signature = mbrSect.Skip(offset).Take(4).ToArray();

                        signature.CopyTo(hardDriveMediaDevPath.PartitionSignature, 0);

                        //partionStart
                        offset = 446 + (hardDriveMediaDevPath.PartIndex - 1) * 16 + 8;
                        signature = mbrSect.Skip(offset).Take(4).ToArray();
                        signature.CopyTo(hardDriveMediaDevPath.PartitionStart, 0);

                        //partionSize
                        offset += 4;
                        signature = mbrSect.Skip(offset).Take(4).ToArray();
                        signature.CopyTo(hardDriveMediaDevPath.PartitionSize, 0);

                        // These are the UEFI hard-drive media path codes for an MBR partition
                        // format and a 32-bit MBR signature. The GPT branch uses 2 and 2 for GUID
                        // partition tables and signatures.
                        hardDriveMediaDevPath.PartitionFormat = new byte[] { 1 };
                        hardDriveMediaDevPath.SignatureType = new byte[] { 1 };

                    }
                    else if (diskmgmt.PartitionStyle.GPT == hardDriveMediaDevPath.PartitionStyle)
                    {
                        //The partion entries start at lba 2, four entries of 128 bytes a sector
                        int partEntryLBA = 2 + (hardDriveMediaDevPath.PartIndex - 1) / 4;
                        // Assumes 512-byte sectors holding four 128-byte entries from LBA 2.
                        // PartIndex 6 reads LBA 2 + 5/4 = 3 at offset 5%4*128 = 128.
                        int partEntryOffset = (hardDriveMediaDevPath.PartIndex - 1) % 4 * 128;

                        byte[] partEntrySect = diskLoader.ReadSector(partEntryLBA);

                        //signature
                        offset = partEntryOffset + 16;
                        // Each entry holds its 16-byte unique partition GUID at +16, its first LBA
                        // at +32 and its last LBA at +40. The GUID and the 8 start bytes are
                        // copied as read.
                        signature = partEntrySect.Skip(offset).Take(16).ToArray();
                        signature.CopyTo(hardDriveMediaDevPath.PartitionSignature, 0);

                        //partionStart
                        offset = partEntryOffset + 32;
                        byte[] partStart = partEntrySect.Skip(offset).Take(8).ToArray();
                        partStart.CopyTo(hardDriveMediaDevPath.PartitionStart, 0);

                        //partionSize
                        offset = partEntryOffset + 40;
                        byte[] endingLba = partEntrySect.Skip(offset).Take(8).ToArray();

                        //Just for verify, we expect to get the ending LBA
                        int end = BitConverter.ToInt32(endingLba, 0);
                        Console.WriteLine("int: {0}", end);

                        //Do it for partionSize read false by usual shift operation
                        int endingLbaInt = BitConverter.ToInt32(endingLba, 0);
                        int partStartInt = BitConverter.ToInt32(partStart, 0);
                        // Size is computed from the low 32 bits of both LBAs. Example: start 2048,
                        // end 206847 gives 206847 - 2048 + 1 = 204800.
                        var partSizeInt = endingLbaInt - partStartInt + (int)PARTITION_OFFSET;
                        string hexString = string.Format("{0:X}", partSizeInt);

                        // The hex text is padded to an even length so it splits into whole bytes.
                        // 204800 is "32000", which becomes "032000".
                        if (hexString.Length % 2 != 0)
                        {
                            hexString = hexString.Insert(0, 0.ToString());
                        }

                        // Each pair of hex digits becomes one byte, most significant first.
                        // "032000" becomes 03 20 00.
                        signature = Enumerable.Range(0, hexString.Length)
                                     .Where(x => x % 2 == 0)
                                     .Select(x => Convert.ToByte(hexString.Substring(x, 2), 16))
                                     .ToArray();

                        //the test platform is little endian enable it
                        if (BitConverter.IsLittleEndian)
                        {
                            // Reversed into little-endian order, 00 20 03, before copying to the
                            // start of PartitionSize. Any bytes of that array past the copied ones
                            // are left as they were.
                            Array.Reverse(signature);
                        }

                        signature.CopyTo(hardDriveMediaDevPath.PartitionSize, 0);

                        hardDriveMediaDevPath.PartitionFormat = new byte[] { 2 };
                        hardDriveMediaDevPath.SignatureType = new byte[] { 2 };
                    }
                    else
                    {
                        LogWrapper.Logger.Warn(string.Format("{0}:Current partionSytle is not supported and the style is {1} by diskLetter={2}, diskIndex={3}",
                            processInfo, hardDriveMediaDevPath.PartitionStyle.ToString(), usbDiskLetter, hardDriveMediaDevPath.DiskIndex));
                        return isSucceed;
                    }
                }//end of using

                LogWrapper.Logger.Debug(processInfo + ": partitionName =" + usbDiskLetter + " sector data ready");
                
                // acquire the next boot option 

                #region Remove existed USB device boot option

                string optionIndexString = "";
                // Scans Boot0000 upward and stops at the first index whose read returns 0 bytes.
                // That index becomes the new option number. Any option whose description equals
                // USB_EFI_DESCRIPTION is deleted during the scan, so renaming that constant leaves
                // older entries in place.
                ushort optionIndex = 0;
                UInt32 readBytes;

                for (int bootiterator = 0; bootiterator < EFI_MAX_BOOT_OPTION_COUNT; bootiterator++)
                {
                    optionIndexString = string.Format(EFI_BOOT_ENTRY_FORMAT, optionIndex);
                    readBytes = OSUtilities.ReadUEFIVariable(optionIndexString, ref bootEntryData);
                    // bootEntryData keeps the buffer from the last read. ParseBuffer gets whatever
                    // it currently holds.
                    EFIBootEntry oldEfiBootEntry = EFIBootEntry.ParseBuffer(bootEntryData, bootEntryData.Length);
                    if (oldEfiBootEntry != null && String.Equals(USB_EFI_DESCRIPTION, oldEfiBootEntry.Description, StringComparison.OrdinalIgnoreCase))
                    {
                        // The variable and its BootOrder slot are removed together. isSucceed
                        // reflects only the BootOrder rewrite and is overwritten later by
                        // SetNewBootEntry.
                        OSUtilities.RemoveBootEntry(optionIndexString);
                        //remove option from BootOrder if option is new.
                        isSucceed = RemoveOptInBootOrderList(optionIndex);
                        // Stepping back one lets the increment below revisit the removed index,
                        // which now reads 0 bytes and ends the scan. If Boot0003 was an old USB
                        // entry, the new option reuses Boot0003.
                        if (isSucceed && optionIndex > 0) { optionIndex--; }
                        LogWrapper.Logger.Info(string.Concat(processInfo, ": remove existed option entry: optionIndex = ", optionIndexString, " desc=", oldEfiBootEntry.Description));
                    }
                    if (readBytes == 0)
                    {
                        LogWrapper.Logger.Info(string.Concat(processInfo, ": break for optionIndex = ", optionIndexString));
                        break;
                    }
                    optionIndex++;
                }

                #endregion

                LogWrapper.Logger.Info(processInfo + ": new create optionid = " + optionIndexString);
                // The new option reuses optionIndexString from the scan, so its variable name and
                // Id stay in step. The option is active, and its description is what the next run
                // searches for.
                EFIBootEntry newBootEntry = new EFIBootEntry()
                {
                    Id = optionIndex,
                    Attributes = EFI_ATTRIBUTE_LOAD_OPTION_ACTIVE,
                    Description = USB_EFI_DESCRIPTION,
                };

                EfiDeviceFilePathProtocol newDeviceFilePath = new EfiDeviceFilePathProtocol()
                {
                    Type = EFIDevicePathTypeEnum.MEDIA_DEVICE_PATH,
                    SubType = EFIMediaSubTypeEnum.MEDIA_FILEPATH_DP,
                    PathName = EFI_BOOT_ENTRY_FILE_PATH_MEDIA,
                };

                // The load option begins with a 4-byte Attributes and a 2-byte FilePathListLength,
                // then the UTF-16 description and its terminator. With 25 characters this gives 6
                // + 26*2 = 58 bytes. The count is ASCII-based but the text is written as UTF-16,
                // so it only matches for ASCII descriptions.
                int beginLength = 6 + (Encoding.ASCII.GetByteCount(newBootEntry.Description) + 1) * 2;

                // The hard-drive media node is a fixed 42 bytes, which is also added into
                // FilePathListLength.
                EFIDevicePathInfo hardDriveDevic = new EFIDevicePathInfo()
                {
                    Type = EFIDevicePathTypeEnum.MEDIA_DEVICE_PATH,
                    SubType = EFIMediaSubTypeEnum.MEDIA_HARDDRIVE_DP,
                    Len = 42,
                    HardDevicePath = hardDriveMediaDevPath
                };

                // The file-path node is a 4-byte header plus the UTF-16 path and terminator.
                // "\EFI\Boot\bootx64.efi" has 21 characters, so 4 + 22*2 = 48. The list length is
                // 48 + 4 (end node) + 42 = 94, and the whole buffer is 58 + 94 = 152 bytes.
                int sizeOfPathName = 4 + (Encoding.ASCII.GetByteCount(newDeviceFilePath.PathName) + 1) * 2;
                newDeviceFilePath.Len = Convert.ToUInt16(sizeOfPathName);

                //UInt16(“the length of data for:EFI_LOAD_OPTION.FilePathList”)
                newBootEntry.FilePathListLength = (ushort)(newDeviceFilePath.Len + 4 + 42);

                #region Build boot entry data

                byte[] bytes = null;
                // Fields are copied one after another at byteOffset, in load-option order:
                // attributes, list length, description, terminator, hard-drive node, file-path
                // node, end node. The buffer size above must equal their sum.
                bytes = new byte[beginLength + newBootEntry.FilePathListLength];
                byte[] bytesSeg = null;
                bytesSeg = BitConverter.GetBytes(newBootEntry.Attributes);
                bytesSeg.CopyTo(bytes, 0);
                int byteOffset = bytesSeg.Length;
                bytesSeg = BitConverter.GetBytes(newBootEntry.FilePathListLength);
                bytesSeg.CopyTo(bytes, byteOffset);
                byteOffset += bytesSeg.Length;
                bytesSeg = Encoding.Unicode.GetBytes(newBootEntry.Description);
                bytesSeg.CopyTo(bytes, byteOffset);
                byteOffset += bytesSeg.Length;
                // A (char)0 gives two zero bytes, the UTF-16 terminator that the length above
                // allows for.
                bytesSeg = BitConverter.GetBytes((char)0);
                bytesSeg.CopyTo(bytes, byteOffset);
                byteOffset += bytesSeg.Length;

                bytesSeg = hardDriveDevic.GetBytes();
                bytesSeg.CopyTo(bytes, byteOffset);
                byteOffset += bytesSeg.Length;

                bytesSeg = newDeviceFilePath.GetBytes();
                bytesSeg.CopyTo(bytes, byteOffset);
                byteOffset += bytesSeg.Length;

                //EFI Device path End Header
                byte[] kEndInstance = new byte[]
                {
                    0x7F, 0xFF,
                    0x04, 0x00
                };
                // The end-of-device-path node has type 0x7F and subtype 0xFF, with a 16-bit length
                // of 4 that counts the node itself.
                kEndInstance.CopyTo(bytes, byteOffset);
                byteOffset += kEndInstance.Length;
                #endregion
                StringBuilder bootOptionData = new StringBuilder();
                bootOptionData.AppendLine(string.Format("Set OptionID = {0} desc ={1}", newBootEntry.Id, newBootEntry.Description));
                // Logs the whole buffer as hex, 16 bytes per line, before it is written.
                for (int i = 0; i <= bytes.Length - 1; ++i)
                {
                    if (i != 0 && (i % 16 == 0))
                    {
                        bootOptionData.Append("\r\n");
                    }
                    bootOptionData.AppendFormat("{0:X2} ", bytes[i]);
                }

                LogWrapper.Logger.Info(" " + bootOptionData.ToString());
                // BootNext is set only if writing the option succeeded. The method returns the
                // result of whichever of the two calls ran last.
                isSucceed = OSUtilities.SetNewBootEntry(optionIndexString, bytes);
                LogWrapper.Logger.Info(string.Format("SetBoot2USBByUEFI(): Add new boot entry result = {0}", isSucceed));
                if (isSucceed)
                {
                    isSucceed = OSUtilities.SetBootNext(optionIndex);
                    LogWrapper.Logger.Info(string.Format("SetBoot2USBByUEFI() set boot to next result = {0}", isSucceed));
                }
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error(processInfo + " : Failed to set USB key EFI boot entry: " + e.ToString());
            }
            return isSucceed;
        }

        /// <summary>
        /// Add boot option index to boot order list
        /// </summary>
        /// <param name="optionIndex"></param>
        /// <returns></returns>
        private static bool AddNewBootOrder(ushort optionIndex)
        {
            bool isSucceed = false;

            try
            {
                //Retrieve the EFI Firmaware boot option list
                //copy boot order buffer into new size buffer
                List<EFIBootEntry> options = OSUtilities.GetFirmwareBootMgrOptions();
                // The buffer has one 2-byte slot per existing option plus one for the new index,
                // written in the order GetFirmwareBootMgrOptions returns. Ids 0, 1 and 3 plus 4
                // give 00 00 01 00 03 00 04 00.
                byte[] newBootOrderBuffer = new byte[(options.Count() + 1) * (sizeof(ushort))];

                int length = 0;
                byte[] bytesSeg;
                foreach (var optItem in options)
                {
                    bytesSeg = BitConverter.GetBytes(optItem.Id);
                    bytesSeg.CopyTo(newBootOrderBuffer, length);
                    length += bytesSeg.Length;
                }

                // add new optionIndex to efi variable
                bytesSeg = BitConverter.GetBytes(optionIndex);
                bytesSeg.CopyTo(newBootOrderBuffer, length);
                length += bytesSeg.Length;

                // Overwrites the whole BootOrder variable with the rebuilt list instead of
                // appending to it.
                isSucceed = OSUtilities.SetUEFIVariable(EFI_BOOT_ORDER, newBootOrderBuffer);

            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("AddNewBootOrder() error=" + e.Message);
            }

            LogWrapper.Logger.Info(string.Format("SetBoot2USBByUEFI().AddNewBootOrder: Add boot order result = {0}", isSucceed));

            return isSucceed;
        }

        /// <summary>
        /// remove boot option index to boot order list
        /// </summary>
        /// <param name="optionIndex"></param>
        /// <returns></returns>
        private static bool RemoveOptInBootOrderList(ushort optionIndex)
        {
            bool isSucceed = false;

            try
            {
                //Retrieve the EFI Firmaware boot option list
                //copy boot order buffer into new size buffer
                List<EFIBootEntry> options = OSUtilities.GetFirmwareBootMgrOptions();
                // The buffer starts at full size and shrinks by 2 bytes for each option with the
                // removed Id. Writes past a skipped entry still fit, because each skip also leaves
                // one fewer Id to copy.
                byte[] newBootOrderBuffer = new byte[options.Count() * (sizeof(ushort))];

                int length = 0;
                byte[] bytesSeg;

                foreach (var optItem in options)
                {
                    if (optItem.Id == optionIndex)
                    {
                        // Example: options 0, 3, 1 with 3 removed. The 6-byte buffer shrinks to 4
                        // and ends up as 00 00 01 00.
                        Array.Resize<byte>(ref newBootOrderBuffer, newBootOrderBuffer.Length - 2);
                        continue;
                    }

                    bytesSeg = BitConverter.GetBytes(optItem.Id);
                    bytesSeg.CopyTo(newBootOrderBuffer, length);
                    length += bytesSeg.Length;
                }
                isSucceed = OSUtilities.SetUEFIVariable(EFI_BOOT_ORDER, newBootOrderBuffer);
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("RemoveOptInBootOrderList() error=" + e.Message);
            }

            LogWrapper.Logger.Info(string.Format("SetBoot2USBByUEFI().RemoveOptInBootOrderList: Remove optionIndex = {0}, boot order result = {1}", optionIndex, isSucceed));

            return isSucceed;
        }
        /// <summary>
        /// Try to cast ManagementBaseObject to BcdStore.
        /// </summary>
        /// <param name="managementBaseObject">Source management base object.</param>
        /// <returns>If success, the BcdStore object will be return; otherwise, null will be return.</returns>
        private BcdStore ToBcdStore(ManagementBaseObject managementBaseObject)
        {
            BcdStore bcdestore = null;

            if(managementBaseObject == null)
            {
                return null;
            }
            try
            {
                //converting the wrapped WMI object to a ManagementObject
                Type baseObjectType = typeof(ManagementBaseObject);
                // Uses the non-public GetBaseObject method and _wbemObject field of
                // ManagementBaseObject to rebind the raw result as a ManagementObject on
                // ImpersonationScope. If either member cannot be found, the call throws here, and
                // the catch returns null.
                System.Reflection.MethodInfo methodGetBaseObject = baseObjectType.GetMethod("GetBaseObject", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                object objManagementObjectMethodResult = methodGetBaseObject.Invoke(null, new object[] { baseObjectType.GetField("_wbemObject", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(managementBaseObject), ImpersonationScope });
                var managementObject = objManagementObjectMethodResult as ManagementObject;

             
                // The BcdStore wraps the rebound ManagementObject. A result that is not a
                // ManagementObject reaches this constructor as null.
                return new BcdStore(managementObject);
            }
            catch (Exception e)
            {
                bcdestore = null;
                LogWrapper.Logger.Error("ToBcdStore() error=" + e.Message);
            }

            return bcdestore;
        }

        /// <summary>
        ///  Try to cast ManagementBaseObject to BcdObject.
        /// </summary>
        /// <param name="managementBaseObject">Source management base object</param>
        /// <returns>If success, the BcdObject object will be return; otherwise, null will be return.</returns>
        private BcdObject ToBcdObject(ManagementBaseObject managementBaseObject)
        {
            BcdObject bcdObject = null;
            if (managementBaseObject == null)
            {
                return null;
            }

            try
            {
                Type baseObjectType = typeof(ManagementBaseObject);
                // Uses the same reflection rebinding as ToBcdStore, but wraps the result as a
                // BcdObject. Callers treat null as failure and log it.
                System.Reflection.MethodInfo methodGetBaseObject = baseObjectType.GetMethod("GetBaseObject", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                object objManagementObjectMethodResult = methodGetBaseObject.Invoke(null, new object[] { baseObjectType.GetField("_wbemObject", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(managementBaseObject), ImpersonationScope });
                var managementObject = objManagementObjectMethodResult as ManagementObject;

               
                return new BcdObject(managementObject);
            }
            catch (Exception ex)
            {
                bcdObject = null;
                LogWrapper.Logger.Error("ToBcdObject() error=" + ex.Message);
            }

            return bcdObject;
        }

        /// <summary>
        /// This api is to Find partion link, according to the disk information.
        /// </summary>
        /// <param name="diskIndex">Disk Index</param>
        /// <param name="diskLable">Disk Label</param>
        /// <param name="keyfiles"></param>
        /// <returns></returns>
        private string FindPartionLink(uint diskIndex, string diskLable, List<string> keyfiles = null)
        {
            string path = string.Empty;
            try
            {
                // Finds every partition with the label, then keeps the first one on diskIndex. The
                // label alone may match partitions on several disks.
                var partitions = SymlnkBroker.FindPartitions(Guid.Empty, keyfiles, diskLable);
                if (partitions.Count == 0)
                {
                    LogWrapper.Logger.Error($@"Failed to find partition! diskIndex={diskIndex} disklable={diskLable}");
                    return "";
                }

                //Changes to make sure to find the link on the right raw disk!
                var linkTarget = PartitionHelper.GetSymbolicLinkTarget(partitions.Where(p => p.disk_ind == diskIndex).FirstOrDefault());
                // Returns an empty string instead of null on every failure. BaseCreateBCDEntry
                // rejects that empty path.
                if (linkTarget == null)
                {
                    LogWrapper.Logger.Error($@"Failed to find partition! diskIndex={diskIndex} disklable={diskLable}");
                    return "";
                }

                path = linkTarget;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("FindPartionLink:disklable=" + diskLable + ",error=" + ex.Message);
            }

            return path;
        }

        /// <summary>
        /// this api is to find system link by drive letter and ESP.
        /// </summary>
        /// <param name="driveLetter">Drive Letter</param>
        /// <param name="isESP">ESP</param>
        /// <returns></returns>
        private string FindSystemLink(string driveLetter, bool isESP = true)
        {
            string path = string.Empty;
            try
            {
                LogWrapper.Logger.Info("BCDGEnerator.FindSystemLink: driveLetter=" + driveLetter);
                // "S:\" and "S:" both reduce to "S" before being compared with each partition's
                // letter.
                var tempDrive = driveLetter.TrimEnd('\\').Trim(':');

                MSFT_PARTITION partition =
                    PartitionUtils.GetPartition((MSFT_PARTITION p) =>
                    {
                        // In ESP mode, a partition flagged IsSystem also matches, so the lookup
                        // can resolve to the system partition when the letter finds nothing. With
                        // isESP false, only the letter counts.
                        if (isESP)
                            return ((string.Compare(tempDrive, p.DriveLetter.ToString(), true) == 0) || (p.IsSystem));
                        else
                            return string.Compare(tempDrive, p.DriveLetter.ToString(), true) == 0;
                    }
                    );

                return FindSystemLink(partition);
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("FindPartionLink:error=" + ex.Message);
            }
            return path;
        }

        /// <summary>
        /// this api is to find system link by according to the drive letter 
        /// </summary>
        /// <param name="partition">partition </param>
        /// <returns></returns>
        private string FindSystemLink(MSFT_PARTITION partition)
        {
            string path = string.Empty;
            try
            {
                if (partition == null)
                {
                    LogWrapper.Logger.Warn("BCDGEnerator.FindSystemLink:Failed to find the system partion");
                    return "";
                }

                // Disk and partition numbers from the MSFT_PARTITION instance are copied as they
                // are into the position passed to GetSymbolicLinkTarget.
                var pos = new PartitionPos(null)
                {
                    disk_ind = (int)partition.DiskNumber,
                    part_ind = (int)partition.PartitionNumber
                };

                var linkTarget = PartitionHelper.GetSymbolicLinkTarget(pos);
                if (linkTarget == null)
                {
                    LogWrapper.Logger.Warn("BCDGEnerator.FindSystemLink:Failed to find the symbolic link target");
                    return "";
                }

                path = linkTarget;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("FindPartionLink:error=" + ex.Message);
            }

            return path;
        }
        /// <summary>
        /// Get device path by usb disk letter.
        /// </summary>
        /// <param name="driveLetter"></param>
        /// <returns></returns>
        private string GetPartitionDevicePathWin32(string driveLetter)
        {
            string path = string.Empty;
            try
            {
                LogWrapper.Logger.Info("BCDGEnerator.GetPartitionDevicePathWin32: driveLetter=" + driveLetter);

                var linkTarget = PartitionHelper.GetSymbolicLinkTarget(GetPartitionDevicePosWIn32(driveLetter));
                if (linkTarget == null)
                {
                    LogWrapper.Logger.Warn("BCDGEnerator.GetPartitionDevicePathWin32:Failed to find the symbolic link target");
                    return "";
                }

                path = linkTarget;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("GetPartitionDevicePathWin32:error=" + ex.Message);
            }

            return path;
        }

        /// <summary>
        /// Get PartitionPos with driver letter.
        /// </summary>
        /// <param name="driveLetter"></param>
        /// <returns></returns>
        private PartitionPos GetPartitionDevicePosWIn32(string driveLetter)
        {
            var pos = new PartitionPos(null);
            try
            {
                LogWrapper.Logger.Info("BCDGEnerator.GetPartitionDevicePosWIn32: driveLetter=" + driveLetter);
                var tempDrive = driveLetter.TrimEnd('\\').Trim(':');

                // Walks the Win32 logical-disk-to-partition links and picks the one whose logical
                // disk name matches the letter.
                Win32_DiskPartition partition =
                    PartitionUtils.GetPartitionWin32((Win32_LogicalDiskToPartition p) =>
                    {

                        if (p == null)
                            return false;

                        var dependent = new Win32_Logicaldisk(p.Dependent);

                        return string.Compare(tempDrive, dependent.Name.TrimEnd('\\').Trim(':'), true) == 0;
                    }
                    );

                if (partition == null)
                {
                    LogWrapper.Logger.Warn("BCDGEnerator.GetPartitionDevicePosWIn32:Failed to find the target partion");
                    return pos;
                }

                // Example: Win32 partition Index 0 on disk 1 becomes disk_ind 1, part_ind 1.
                // SetBoot2USBByUEFI relies on part_ind being one-based for its sector offsets.
                pos = new PartitionPos(null)
                {
                    disk_ind = (int)partition.DiskIndex,
                    part_ind = (int)partition.Index + 1, //Win32 partition index is zero-based
                };
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("BCDGEnerator.GetPartitionDevicePosWIn32:error=" + ex.Message);
            }

            return pos;
        }

        /// <summary>
        /// Logs the configuration settings of a BCD entry by running bcdedit.
        /// </summary>
        /// <param name="guid">The GUID of the entry to display.</param>
        /// <param name="osDrive"></param>
        public void DumpBCDObject(string guid, string osDrive, string storePath = "")
        {
            if (string.IsNullOrEmpty(guid) || string.IsNullOrEmpty(osDrive))
            {
                LogWrapper.Logger.Info("OutPutBCDByID:guid is empty or osdrive is empty and not ouput bcd");
                return;
            }

            // guid is placed on the bcdedit command line without quotes, and storePath is placed
            // inside quotes. A guid with quotes or whitespace, or a store path with a quote, is
            // refused before anything is launched.
            if (guid.IndexOfAny(new char[] { '"', ' ', '\t', '\r', '\n' }) >= 0
                || (!string.IsNullOrEmpty(storePath) && storePath.IndexOf('"') >= 0))
            {
                LogWrapper.Logger.Info("OutPutBCDByID:guid or store path contains invalid characters and not ouput bcd");
                return;
            }

            // Changes the shared OS drive field as a side effect. A later GenerateBCD sets it
            // again, but other readers see the drive passed here.
            OSDiskLetter = osDrive;

            if (!Directory.Exists(OSDiskLetter))
            {
                LogWrapper.Logger.Info("OutPutBCDByID:invalid letter value " + OSDiskLetter);
                return;
            }
            string bcdArguments = "";
            try
            {
                // Example arguments: " /store \"D:\BCD\" /enum {guid}". An empty storePath leaves
                // out /store, so bcdedit reads its default store.
                if (!string.IsNullOrEmpty(storePath))
                {
                    bcdArguments += string.Format(" /store \"{0}\"", storePath);
                }

                bcdArguments += string.Format(" /enum {0}", guid);

                string verb = "runas";
                // Runs the OS drive's bcdedit hidden with runas. The exit code is only logged, so
                // a failing dump never changes the result of the builder that called it.
                int bcdEditExitCode = ProcessHelper.LaunchApp(
                    Path.Combine(OSDiskLetter, BCDEDIT_TOOL_PATH), bcdArguments, 0, verb, ".", ProcessWindowStyle.Hidden, true, false, true);
                LogWrapper.Logger.Info(string.Format("Launch bcdedit return result {0}", bcdEditExitCode));
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error(string.Format("DumpBCDObject fail,guid={0} arguments={1} error={2}", guid, bcdArguments, e.Message));
            }
        }

        #endregion
    }
}
