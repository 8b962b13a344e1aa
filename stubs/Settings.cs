// Stand-in for the settings and system helpers of the maker's "utilities" library (SysSettingsParser,
// CloudSystemSetting, SysSosSettingsParser, SysSettingsConstants, Utils, UpdateChecker, CustomLauncher,
// RegistryHelper, AppSessionManager, LanguageInfo), for CryptoUtilities.CryptoUtils, for the shared constants of
// TorritixExcaliburShare (MainOSContents, SOSContents) and for the namespace WinDefend
// that src/ only names in `using`. Settings come from the simulated machine (SimulatedHost.Machine.Settings,
// the <setting name= value=/> lines of the machine description); a missing setting is "off" / the given default.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using LogWrapper;
using Microsoft.Win32;
using SimulatedHost;

namespace utilities
{
    /// <summary>Reads system settings by key from the simulated machine.</summary>
    public class SysSettingsParser
    {
        protected SysSettingsParser()
        {
        }

        public string GetValue(string key, string defaultValue)
        {
            return Machine.Setting(key, defaultValue);
        }

        /// <summary>true/false, 1/0, yes/no, on/off; anything else (or a missing key) gives defaultValue.</summary>
        public bool GetBoolValue(string key, bool defaultValue)
        {
            string value = (Machine.Setting(key) ?? string.Empty).Trim().ToLowerInvariant();
            switch (value)
            {
                case "true":
                case "1":
                case "yes":
                case "on":
                    return true;
                case "false":
                case "0":
                case "no":
                case "off":
                    return false;
                default:
                    return defaultValue;
            }
        }
    }

    public class CloudSystemSetting : SysSettingsParser
    {
        private static readonly Lazy<CloudSystemSetting> s_instance = new Lazy<CloudSystemSetting>(() => new CloudSystemSetting(), true);

        public static CloudSystemSetting GetInstace()
        {
            return s_instance.Value;
        }
    }

    public class SysSosSettingsParser : SysSettingsParser
    {
        private static readonly Lazy<SysSosSettingsParser> s_instance = new Lazy<SysSosSettingsParser>(() => new SysSosSettingsParser(), true);

        public static SysSosSettingsParser GetInstace()
        {
            return s_instance.Value;
        }

        /// <summary>The setting's value, "" when it is not set.</summary>
        public string GetValue(string key)
        {
            return GetValue(key, string.Empty);
        }
    }

    public static class SysSettingsConstants
    {
        /// <summary>Setting: list of Excalibur apps not to install ("agent", "plugin", "helper", "winre").</summary>
        public const string FEATURE_OSRI_APPS_EXCLUEDED = "feature.osri.apps.excluded";

        public static readonly string[] FEATURE_OSRI_APPS_EXCLUEDED_VARIABLE_SEPARATORs = { ";", "," };
    }

    public static class Utils
    {
        // Where the BIOS recovery files sit on the ESP, and where BackupEspBios keeps them (in the current
        // directory, i.e. beside the volume directories, like the RAM disk of the recovery OS).
        private const string EspBiosFolder = @"EFI\Torritix\Bios";
        private const string EspBiosBackupFolder = "EspBiosBackup";

        /// <summary>The folder of the running program (entry assembly), else of this library.</summary>
        public static string ApplicationCurrentFolder
        {
            get
            {
                Assembly assembly = Assembly.GetEntryAssembly() ?? typeof(Utils).Assembly;
                return Path.GetDirectoryName(assembly.Location);
            }
        }

        public static bool IsEulaAccepted
        {
            get { return Machine.SettingOn("eula.accepted"); }
        }

        public static bool IsSecureErase
        {
            get { return Machine.SettingOn("secure.erase"); }
        }

        public static bool IsTraditionalBackup
        {
            get { return Machine.SettingOn("traditional.backup"); }
        }

        /// <summary>Copies the BIOS recovery files of the internal disk's ESP to the backup folder (replacing an old backup).</summary>
        public static void BackupEspBios()
        {
            try
            {
                string backup = Path.Combine(Directory.GetCurrentDirectory(), EspBiosBackupFolder);
                FileUtils.DeleteDirQuietly(backup, true);
                SimPartition esp = Machine.AllPartitions.FirstOrDefault(p => p.IsSystem && p.Root != null && p.Disk != null && p.Disk.IsInternal);
                if (esp == null)
                {
                    Logger.Warn("BackupEspBios: no ESP with a drive letter on an internal disk.");
                    return;
                }
                string source = Path.Combine(esp.Root, EspBiosFolder);
                if (!Directory.Exists(source))
                {
                    Logger.Info("BackupEspBios: no BIOS files in " + source + ".");
                    return;
                }
                if (FileUtils.CopyDirectory(source, backup))
                {
                    Logger.Info("BackupEspBios: " + source + " saved to " + backup + ".");
                }
            }
            catch (Exception ex)
            {
                Logger.Error("BackupEspBios failed: " + ex.Message);
            }
        }

        /// <summary>Copies the files saved by BackupEspBios back into the given ESP ("S", "S:" or "S:\").</summary>
        public static void RecoveryEspBios(string espPartition)
        {
            try
            {
                string backup = Path.Combine(Directory.GetCurrentDirectory(), EspBiosBackupFolder);
                if (!Directory.Exists(backup))
                {
                    Logger.Info("RecoveryEspBios: no ESP BIOS backup to restore.");
                    return;
                }
                string root = FileUtils.VolumePath(espPartition);
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
                {
                    Logger.Error("RecoveryEspBios: ESP " + espPartition + " is not available.");
                    return;
                }
                string target = Path.Combine(root, EspBiosFolder);
                if (FileUtils.CopyDirectory(backup, target))
                {
                    Logger.Info("RecoveryEspBios: BIOS files restored to " + target + ".");
                }
            }
            catch (Exception ex)
            {
                Logger.Error("RecoveryEspBios failed: " + ex.Message);
            }
        }

        /// <summary>Same GUID, braces, spaces and case ignored; false when either is empty.</summary>
        public static bool CompareGuids(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
            {
                return false;
            }
            Guid ga;
            Guid gb;
            if (Guid.TryParse(a.Trim(), out ga) && Guid.TryParse(b.Trim(), out gb))
            {
                return ga == gb;
            }
            return string.Equals(a.Trim().Trim('{', '}'), b.Trim().Trim('{', '}'), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Decrypts a Wi-Fi profile: data is Base64 of IV (16 bytes) + AES-256-CBC/PKCS7 ciphertext, the key is
        /// SHA-256 of the UTF-8 service tag, the plain text is UTF-8. false on a wrong tag or bad data.
        /// </summary>
        public static bool DecryptedWifiProfile(string data, string serviceTag, ref string profileXml)
        {
            try
            {
                if (string.IsNullOrEmpty(data) || string.IsNullOrEmpty(serviceTag))
                {
                    return false;
                }
                byte[] all = Convert.FromBase64String(data.Trim());
                if (all.Length < 32 || all.Length % 16 != 0)
                {
                    return false;
                }
                byte[] plain;
                using (var sha = SHA256.Create())
                using (var aes = Aes.Create())
                {
                    aes.KeySize = 256;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(serviceTag));
                    aes.IV = all.Take(16).ToArray();
                    using (var decryptor = aes.CreateDecryptor())
                    {
                        plain = decryptor.TransformFinalBlock(all, 16, all.Length - 16);
                    }
                }
                // Strict UTF-8: a wrong key that happens to give valid padding still gives no valid text.
                profileXml = new UTF8Encoding(false, true).GetString(plain).TrimStart('\uFEFF');
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn("DecryptedWifiProfile: cannot decrypt the profile: " + ex.Message);
                return false;
            }
        }

        public static bool IsCyberel()
        {
            return Machine.SettingOn("cyberel");
        }

        public static bool IsReleaseBuild()
        {
#if DEBUG
            return false;
#else
            return true;
#endif
        }

        public static bool IsUEFIBootMode()
        {
            return Machine.UefiBoot;
        }
    }

    public static class UpdateChecker
    {
        /// <summary>
        /// Checks the detached signature "file.sig" (Base64 of an RSA PKCS#1 v1.5 SHA-256 signature of the file's
        /// bytes) with the public key (RSAKeyValue XML) whose path is the setting "manifest.publickey".
        /// No key, no signature or a bad one: false; with removeInvalid the rejected file is deleted.
        /// </summary>
        public static bool verifyManifest(string file, bool removeInvalid)
        {
            bool valid = false;
            try
            {
                string keyPath = Machine.Setting("manifest.publickey");
                string sigPath = file + ".sig";
                if (string.IsNullOrEmpty(keyPath) || !File.Exists(keyPath))
                {
                    Logger.Error("verifyManifest: no manifest public key configured (manifest.publickey).");
                }
                else if (!File.Exists(file) || !File.Exists(sigPath))
                {
                    Logger.Error("verifyManifest: " + file + " or its signature " + sigPath + " is missing.");
                }
                else
                {
                    byte[] signature = Convert.FromBase64String(File.ReadAllText(sigPath).Trim());
                    using (var rsa = new RSACryptoServiceProvider())
                    {
                        rsa.PersistKeyInCsp = false;
                        rsa.FromXmlString(File.ReadAllText(keyPath));
                        valid = rsa.VerifyData(File.ReadAllBytes(file), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    }
                    if (!valid)
                    {
                        Logger.Error("verifyManifest: the signature of " + file + " is not valid.");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("verifyManifest " + file + " failed: " + ex.Message);
                valid = false;
            }
            if (!valid && removeInvalid)
            {
                FileUtils.DeleteFileQuietly(file);
            }
            return valid;
        }
    }

    public static class CustomLauncher
    {
        private static readonly Dictionary<string, byte[]> s_headers = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase)
        {
            { ".exe", new byte[] { 0x4D, 0x5A } },                                         // "MZ" of a PE program
            { ".msi", new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 } },     // OLE compound file
            { ".bat", new byte[0] },
            { ".cmd", new byte[0] },
        };

        /// <summary>The file exists, is a program the launcher can start (.exe/.msi/.bat/.cmd) and has that kind's header.</summary>
        public static bool IsCustomApplicationValid(string path)
        {
            try
            {
                byte[] header;
                if (string.IsNullOrEmpty(path) || !File.Exists(path) || !s_headers.TryGetValue(Path.GetExtension(path), out header))
                {
                    return false;
                }
                var start = new byte[header.Length];
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (stream.Read(start, 0, start.Length) != start.Length)
                    {
                        return false;
                    }
                }
                return start.SequenceEqual(header);
            }
            catch (Exception ex)
            {
                Logger.Warn("IsCustomApplicationValid " + path + ": " + ex.Message);
                return false;
            }
        }
    }

    /// <summary>
    /// One offline registry hive at a time: loads it under HKEY_USERS\OfflineTempHiveRoot (Mono's registry) and writes
    /// it back on unload. The simulated hive file is text in the .reg form: "[key]" lines, then "name"=dword:0000000f or "name"="text" lines.
    /// </summary>
    public static class RegistryHelper
    {
        private const string HiveRoot = "OfflineTempHiveRoot";
        private static readonly object s_lock = new object();
        private static readonly HashSet<string> s_keyNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static string s_loadedHive;

        /// <summary>Mounts the hive file's keys and values; false if it is missing or another hive is loaded.</summary>
        public static bool LoadOfflineHive(string hivePath)
        {
            lock (s_lock)
            {
                if (s_loadedHive != null)
                {
                    Logger.Error("LoadOfflineHive: hive " + s_loadedHive + " is still loaded.");
                    return false;
                }
                if (string.IsNullOrEmpty(hivePath) || !File.Exists(hivePath))
                {
                    Logger.Error("LoadOfflineHive: hive file " + hivePath + " does not exist.");
                    return false;
                }
                try
                {
                    s_keyNames.Clear();
                    RegistryKey key = Registry.Users.CreateSubKey(HiveRoot);
                    foreach (string line in File.ReadAllLines(hivePath).Select(l => l.Trim()))
                    {
                        int equals = line.IndexOf("\"=", StringComparison.Ordinal);
                        if (line.StartsWith("[") && line.EndsWith("]"))
                        {
                            key.Close();
                            string name = line.Substring(1, line.Length - 2);
                            s_keyNames.Add(name);
                            key = Registry.Users.CreateSubKey(HiveRoot + "\\" + name);
                        }
                        else if (line.StartsWith("\"") && equals > 0)
                        {
                            string name = line.Substring(1, equals - 1);
                            string value = line.Substring(equals + 2);
                            if (value.StartsWith("dword:", StringComparison.OrdinalIgnoreCase))
                            {
                                key.SetValue(name, unchecked((int)Convert.ToUInt32(value.Substring(6), 16)), RegistryValueKind.DWord);
                            }
                            else
                            {
                                key.SetValue(name, value.Trim('"'));
                            }
                        }
                    }
                    key.Close();
                    s_loadedHive = hivePath;
                    Logger.Info("Offline hive " + hivePath + " loaded.");
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Error("LoadOfflineHive " + hivePath + " failed: " + ex.Message);
                    return false;
                }
            }
        }

        /// <summary>Writes the mounted keys and values back into the hive file and removes them from the registry.</summary>
        public static bool UnLoadOfflineHive()
        {
            lock (s_lock)
            {
                if (s_loadedHive == null)
                {
                    Logger.Warn("UnLoadOfflineHive: no hive is loaded.");
                    return false;
                }
                var text = new StringBuilder();
                using (RegistryKey root = Registry.Users.OpenSubKey(HiveRoot))
                {
                    WriteKey(root, "", text);
                }
                File.WriteAllText(s_loadedHive, text.ToString());
                Registry.Users.DeleteSubKeyTree(HiveRoot);
                Logger.Info("Offline hive " + s_loadedHive + " unloaded.");
                s_loadedHive = null;
                return true;
            }
        }

        /// <summary>Writes a key (under its name as loaded: Mono's registry keeps key names in lower case) and its sub-keys.</summary>
        private static void WriteKey(RegistryKey key, string path, StringBuilder text)
        {
            if (path.Length > 0 && (key.ValueCount > 0 || key.SubKeyCount == 0))
            {
                text.AppendLine("[" + (s_keyNames.TryGetValue(path, out string name) ? name : path) + "]");
            }
            foreach (string value in key.GetValueNames())
            {
                text.AppendLine("\"" + value + "\"=" + (key.GetValueKind(value) == RegistryValueKind.DWord
                    ? "dword:" + ((int)key.GetValue(value)).ToString("x8") : "\"" + key.GetValue(value) + "\""));
            }
            foreach (string sub in key.GetSubKeyNames())
            {
                using (RegistryKey child = key.OpenSubKey(sub))
                {
                    WriteKey(child, path.Length == 0 ? sub : path + "\\" + sub, text);
                }
            }
        }
    }

    /// <summary>Saves the application's session data as XML.</summary>
    public class AppSessionManager
    {
        private const string SessionFileName = "AppSession.xml";

        /// <summary>The session file; a folder path (ending in '\' or '/', or an existing folder) means AppSession.xml in it.</summary>
        public string CurrentSessionFileFullPath { get; set; }

        /// <summary>Writes &lt;AppSession saved= completed= serviceTag= platformId= bootFrom= bootDrive=/&gt; to the session file.</summary>
        public void SaveSessionData(bool completed)
        {
            string path = CurrentSessionFileFullPath;
            if (string.IsNullOrEmpty(path))
            {
                Logger.Warn("SaveSessionData: no session file path.");
                return;
            }
            try
            {
                if (path.EndsWith("\\", StringComparison.Ordinal) || path.EndsWith("/", StringComparison.Ordinal) || Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                    path = Path.Combine(path, SessionFileName);
                }
                else
                {
                    string dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                }
                new XElement("AppSession",
                    new XAttribute("saved", DateTime.Now.ToString("s")),
                    new XAttribute("completed", completed),
                    new XAttribute("serviceTag", Machine.ServiceTag ?? string.Empty),
                    new XAttribute("platformId", Machine.PlatformId ?? string.Empty),
                    new XAttribute("bootFrom", Machine.BootFrom ?? string.Empty),
                    new XAttribute("bootDrive", Machine.BootDrive == '\0' ? string.Empty : Machine.BootDrive.ToString())).Save(path);
                Logger.Info("Session data saved to " + path + ".");
            }
            catch (Exception ex)
            {
                Logger.Error("SaveSessionData " + path + " failed: " + ex.Message);
            }
        }
    }

    public class LanguageInfo
    {
        public const string enUS = "en-US";
    }
}

namespace CryptoUtilities
{
    public static class CryptoUtils
    {
        /// <summary>The plain text of a SecureString (null for null).</summary>
        public static string SecureStringToString(SecureString s)
        {
            if (s == null)
            {
                return null;
            }
            IntPtr ptr = IntPtr.Zero;
            try
            {
                ptr = Marshal.SecureStringToGlobalAllocUnicode(s);
                return Marshal.PtrToStringUni(ptr, s.Length);
            }
            finally
            {
                if (ptr != IntPtr.Zero)
                {
                    Marshal.ZeroFreeGlobalAllocUnicode(ptr);
                }
            }
        }
    }
}

namespace TorritixExcaliburShare
{
    /// <summary>Paths and switches of the main OS side. Paths start with "C:\" (callers cut the first 3 characters).</summary>
    public static class MainOSContents
    {
        public static readonly string ExcaliburDataFolder = @"C:\ProgramData\Torritix\Excalibur";
        public static readonly string PrinterDriverRestorePath = @"C:\ProgramData\Torritix\Excalibur\PrinterDrivers\PrinterDrivers.zip";
        public static readonly string IsEulaAcceptedArgumentSwitch = "/eulaaccepted";
        public static readonly string SecureEraseArgumentSwitch = "/secureerase";
        public static readonly string TraditionalBackupArgumentSwitch = "/traditionalbackup";
        public static readonly string USMTArgumentSwitch = "/usmt";
        public static readonly string WinServiceAppName = "Torritix SupportAssist Remediation Service";
        public static readonly string SAUpdatePluginName = "Torritix Update SupportAssist Plugin";
    }

    /// <summary>Paths of the recovery OS side (its system drive X:).</summary>
    public static class SOSContents
    {
        public static readonly string PrinterDriverPathForUsmt = Path.Combine("X:\\", @"Torritix\USMT\PrinterDrivers.zip");
    }
}

namespace WinDefend
{
    // src/ has `using WinDefend;` (CommonUtils.cs) but uses no type from it; this keeps the namespace in existence.
    internal static class NamespacePlaceholder
    {
    }
}
