/*
 * Locates, reads, updates and writes the XML record kept on the boot media under
 * OSRI\Config\systeminfo.xml. The parser takes the file's path from the source drive reported by
 * PartitionInfoMng and deserializes the file into OSRISysInfo. On update it adds the given or
 * current platform ID to that object's extra-platform list, then serializes the object back to the
 * same path. OSRISysInfo matches a platform ID by splitting BiosID or the extra list into tokens
 * and comparing each token. Both sides are first normalized by a pattern that strips leading "0x"
 * runs and trailing "h" runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

using TorritixExcaliburShareWinRE;
using utilities;


namespace OSRIUtils
{
    /// <summary>
    /// Singleton class to read and parse OSRI system info XML settings file.
    /// </summary>
    public class OSRISysInfoManifestParser : Singleton<OSRISysInfoManifestParser>
    {
        private const string SYSTEM_INFO_XML_FILE_NAME = "systeminfo.xml";
        /// <summary>
        /// Relative path joined to a drive root, so "E:\" gives "E:\OSRI\Config\systeminfo.xml".
        /// </summary>
        private const string SYSTEM_INFO_PATH_IN_USB = @"OSRI\Config\systeminfo.xml";


        /// <summary>
        /// Get path of systeminfo.xml file from plug-in disk.
        /// </summary>
        /// <returns>Path of systeminfo.xml file. Empty string if nothing found.</returns>
        public static string GetOSRISysInfoPathFromPluggedInDisk()
        {
            string bootableUsbDrive = string.Empty;
            // Looks on whichever USB or SD volume carries the EFI boot loader, not on the source
            // drive used by GetSysInfoPath, and does not check that the file exists.
            return OSRIUtilities.GetBootableDriveName(out bootableUsbDrive) ? Path.Combine(bootableUsbDrive, SYSTEM_INFO_PATH_IN_USB) : string.Empty;
        }

        /// <summary>
        /// Get OSRISysInfo instance by parsing OSRI system info xml fil.
        /// </summary>
        public OSRISysInfo GetOSRISystemInfo()
        {
            string sysinfoPath = string.Empty;
            // Returns null both when no source drive is known and when the file is missing, so the
            // result alone does not tell the two apart.
            if (!GetSysInfoPath(out sysinfoPath))
            {
                return null;
            }

            if (File.Exists(sysinfoPath))
            {
                return ManifestUtil.Deserialize<OSRISysInfo>(sysinfoPath);
            }
            else
            {
                LogWrapper.Logger.Error("SystemInfoXMLFile not exists");
                return null;
            }
        }

        public static bool GetSysInfoPath(out string sysinfoPath)
        {
            OSRIPartitionWrapper partitionInfoMng = new OSRIPartitionWrapper();
            // An empty source drive means the boot was not from external media; the out path is
            // set to empty and false is returned.
            string sourceDrive = PartitionInfoMng.GetSourceDrive();
            if (string.IsNullOrEmpty(sourceDrive))
            {
                LogWrapper.Logger.Info("Boot mode is not ExternalSOS");
                sysinfoPath = string.Empty;
                return false;
            }
            
            sysinfoPath = Path.Combine(sourceDrive, SYSTEM_INFO_PATH_IN_USB);
            LogWrapper.Logger.Debug("SystemInfoXMLFile: " + sysinfoPath);
            return true;
        }

        /// <summary>
        /// If GetOSRISystemInfo yields null, a new empty OSRISysInfo is used, so the saved file
        /// then holds only the registered platform. Any exception from loading, registering or
        /// saving is logged and turned into false.
        /// </summary>
        public bool UpdateOsSysInfoFile(string plaftormID = null)
        {
            string sysinfoPath;
            if (!GetSysInfoPath(out sysinfoPath) || string.IsNullOrWhiteSpace(sysinfoPath))
            {
                LogWrapper.Logger.Error("Cannot save OS system info due to there is no target file.");
                return false;
            }

            try
            {
                // Only null falls back to the current platform. A blank ID reaches
                // RegisterSupportForPlatform, which throws, and the catch below turns that into
                // false.
                if (null == plaftormID)
                {
                    plaftormID = SystemInfo.GetPlatformID();
                }

                OSRISysInfo sysinfo = GetOSRISystemInfo();
                if (null == sysinfo)
                {
                    sysinfo = new OSRISysInfo();
                }
                sysinfo.RegisterSupportForPlatform(plaftormID);

                return sysinfo.SaveToFile(sysinfoPath);
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error(string.Format("Failed to save OSRI system info file, error: {0}", e));
                return false;
            }
        }
    }

    [XmlRoot("systeminfo")]
    public class OSRISysInfo
    {
        /// <summary>
        /// BiosID is split only on underscores, so "E7250_A03" yields the tokens "E7250" and "A03",
        /// and either token can match.
        /// </summary>
        private static readonly char[] USB_KEY_CREATION_PLATFORMS_SEPARATORS = new char[] { '_' };
        /// <summary>
        /// The extra list splits on underscores, commas and whitespace, so "AB12, CD34 EF56" yields
        /// "AB12", "CD34" and "EF56".
        /// </summary>
        private static readonly char[] USB_KEY_SUPPORTED_PLATFORMS_SEPARATORS = new char[] { '_', ',', ' ', '\t', '\r', '\n' };
        /// <summary>
        /// Applied to lowercased IDs: "0x0a5ch" becomes "0a5c" and "0x0x12" becomes "12". An ID
        /// with an 'h' before its last character does not fit the pattern and is left unchanged.
        /// </summary>
        private static readonly string BIOS_ID_PATTERN = "^(0x)*(?<biosId>[^h]*)(h*)$";

        /// <summary>
        /// Gets or sets BIOS ID, corresponds to pnp id.
        /// E.g. 
        /// BIOS platform id is: E7250_A03 and corresponding pnp id is E7250.
        /// BIOS platform id is: OptiPlex_3020_3.18 and corresponding pnp id is OptiPlex_3020.
        /// </summary>
        [XmlElement("BiosID")]
        public string BiosID { get; set; }

        [XmlElement("ServiceTag")]
        public string ServiceTag { get; set; }

        [XmlElement("Make")]
        public string Make { get; set; }

        [XmlElement("Model")]
        public string Model { get; set; }

        [XmlElement("ImageUrl")]
        public string ImageUrl { get; set; }

        [XmlElement("CreationTime")]
        public string CreationTime { get; set; }
        
        [XmlElement("AdditionalSupportedPlatforms")]
        public string AdditionalSupportedPlatforms { get; set; }

        /// <summary>
        /// Verify whether if the OSRI key support specific platform id.
        /// </summary>
        /// <param name="platformID">platform id to be checked. If not specified, current platform id will be used.</param>
        /// <returns>True indicates OSRI key is available to specific platform.</returns>
        public bool Support(string platformID = null)
        {
            // True when the ID matches a token of BiosID or of AdditionalSupportedPlatforms; a
            // null ID stands for the current platform.
            return IsSameTo(platformID) || this.IsSupportedPlatform(this.AdditionalSupportedPlatforms, platformID);
        }

        public bool IsSameTo(string platformID = null)
        {
            return this.IsSupportedPlatform(this.BiosID, OSRISysInfo.USB_KEY_CREATION_PLATFORMS_SEPARATORS, platformID);
        }

        public bool IsSupportedPlatform(string supportedPlatformIds, string platformID = null)
        {
            return this.IsSupportedPlatform(supportedPlatformIds, OSRISysInfo.USB_KEY_SUPPORTED_PLATFORMS_SEPARATORS, platformID);
        }

        /// <summary>
        /// A blank list returns false before any platform lookup, so the current platform ID is
        /// read only when there is something to compare against.
        /// </summary>
        private bool IsSupportedPlatform(string supportedPlatformIds, char[] separtors, string platformID = null)
        {
            if (null == separtors || separtors.Length == 0)
            {
                throw new ArgumentNullException("separtors");
            }

            if (string.IsNullOrWhiteSpace(supportedPlatformIds))
            {
                return false;
            }

            if (null == platformID)
            {
                platformID = SystemInfo.GetPlatformID();
            }

            // ignore how many '0' are prefixed.
            platformID = Regex.Replace(platformID.ToLower(), OSRISysInfo.BIOS_ID_PATTERN, "${biosId}");

            if (!string.IsNullOrWhiteSpace(supportedPlatformIds))
            {
                supportedPlatformIds = supportedPlatformIds.Trim();
                // Empty tokens from adjacent separators are dropped. Each token gets the same
                // lowercase and pattern step as the platform ID, so a list entry "E7250" matches a
                // platform ID of "0xe7250h".
                return supportedPlatformIds.Split(separtors, StringSplitOptions.RemoveEmptyEntries).ToList().Exists(
                    (string biosId) =>
                    {
                        // ignore how many '0' are prefixed.
                        return string.Equals(platformID, Regex.Replace(biosId.ToLower(), OSRISysInfo.BIOS_ID_PATTERN, "${biosId}"),
                            StringComparison.OrdinalIgnoreCase);
                    });
            }

            return false;
        }

        /// <summary>
        /// Appends with a comma only when Support finds no match, so an ID already covered by
        /// BiosID or the list is not added twice. A blank list is simply replaced by the ID, even
        /// when BiosID already covers it.
        /// </summary>
        public void RegisterSupportForPlatform(string platformId)
        {
            if (string.IsNullOrWhiteSpace(platformId))
            {
                throw new ArgumentException("platformId");
            }

            if (string.IsNullOrWhiteSpace(this.AdditionalSupportedPlatforms))
            {
                this.AdditionalSupportedPlatforms = platformId;
            }
            else if (!this.Support(platformId))
            {
                string old = this.AdditionalSupportedPlatforms;
                this.AdditionalSupportedPlatforms = this.AdditionalSupportedPlatforms + "," + platformId;

                LogWrapper.Logger.Info("Addtional supported platform list is updated from '" + old + "' to '" + this.AdditionalSupportedPlatforms + "'.");
            }
        }

        public bool SaveToFile(string sysInfoPath)
        {
            if (string.IsNullOrWhiteSpace(sysInfoPath))
            {
                LogWrapper.Logger.Error("Destination path of OSRI system info xml file cannot be null or empty.");
                return false;
            }

            // The result of ManifestUtil.Serialize decides the return value, and both outcomes are
            // logged.
            if (ManifestUtil.Serialize(this, sysInfoPath, true))
            {
                LogWrapper.Logger.Info("Updated OSRI system info file is saved to '" + sysInfoPath + "' successfully.");
                return true;
            }

            LogWrapper.Logger.Error("Failed to save OSRI system info xml file.");
            return false;
        }
    }
}
