// Stand-in for the maker's USMTUtils library (user state migration with Microsoft USMT): the migration choices
// the user made before the recovery (users to migrate, what to include, where the migration store is) and the
// Wi-Fi settings export. Everything is read from the simulated machine's system settings (Machine.Settings,
// see the keys below); without them USMT is off.
namespace USMTUtils
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security;
    using System.Text;
    using SimulatedHost;

    public class LocalUserInfo
    {
        internal LocalUserInfo(string name, string fullName, string description, string group, string msaEmail, string msaProviderGuid)
        {
            Name = name;
            FullName = fullName;
            Description = description;
            Group = group;
            MSAEmail = msaEmail;
            MSAProviderGuid = msaProviderGuid;
        }

        public string Description { get; private set; }

        public string FullName { get; private set; }

        public string Group { get; private set; }

        public string MSAEmail { get; private set; }

        public string MSAProviderGuid { get; private set; }

        public string Name { get; private set; }
    }

    public class LocalUserWithPassword
    {
        internal LocalUserWithPassword(LocalUserInfo userInfo, SecureString securePassword, bool isSelected)
        {
            UserInfo = userInfo;
            SecurePassword = securePassword;
            IsSelected = isSelected;
        }

        public bool IsSelected { get; private set; }

        public SecureString SecurePassword { get; private set; }

        public LocalUserInfo UserInfo { get; private set; }
    }

    public class MigrationConfig
    {
        internal MigrationConfig()
        {
        }

        public bool IncludeWifi
        {
            get { return Machine.SettingOn("usmt.includeWifi"); }
        }

        public string SecondInputLocale
        {
            get { return Machine.Setting("usmt.secondInputLocale", ""); }
        }

        public string SystemLocale
        {
            get { return Machine.Setting("usmt.systemLocale", ""); }
        }

        public string UserLocale
        {
            get { return Machine.Setting("usmt.userLocale", ""); }
        }
    }

    /// <summary>
    /// Settings: "usmt" (on/off), "usmt.externalDevice", "usmt.externalDriveId", "usmt.storePath", "usmt.workPath",
    /// "usmt.includeAvatar", "usmt.includeLockScreen", "usmt.includePrivacySettings", "usmt.includeWallPaper",
    /// "usmt.includeWifi", "usmt.printerDriversSaved", "usmt.systemLocale", "usmt.userLocale", "usmt.secondInputLocale",
    /// "usmt.users" and "usmt.autoLogonUser".
    /// "usmt.users" = entries separated by ';', each "name:password:group[:fullname[:description[:msaEmail[:msaProviderGuid]]]]";
    /// a name starting with '-' marks a user that was not selected for migration (the '-' is not part of the name).
    /// </summary>
    public class DataMigration
    {
        private static readonly DataMigration instance = new DataMigration();
        private readonly MigrationConfig config = new MigrationConfig();

        private DataMigration()
        {
        }

        public static DataMigration Instance
        {
            get { return instance; }
        }

        public bool IsUSMT
        {
            get { return Machine.SettingOn("usmt"); }
        }

        /// <summary>True when the migration store is on an external drive instead of the main OS partition.</summary>
        public bool IsExternalDeviceUsed
        {
            get { return Machine.SettingOn("usmt.externalDevice"); }
        }

        public string ExternalDriveUniqueID
        {
            get { return Machine.Setting("usmt.externalDriveId", ""); }
        }

        public bool IncludeAvatar
        {
            get { return Machine.SettingOn("usmt.includeAvatar"); }
        }

        public bool IncludeLockScreen
        {
            get { return Machine.SettingOn("usmt.includeLockScreen"); }
        }

        public bool IncludePrivacySettings
        {
            get { return Machine.SettingOn("usmt.includePrivacySettings"); }
        }

        public bool IncludeWallPaper
        {
            get { return Machine.SettingOn("usmt.includeWallPaper"); }
        }

        public bool TransferPrinterDrivertoTempPathComplete
        {
            get { return Machine.SettingOn("usmt.printerDriversSaved"); }
        }

        /// <summary>"usmt.storePath", default "&lt;OS volume&gt;\Do_Not_Delete\USMT\Store".</summary>
        public string MigrationStorePath
        {
            get { return Machine.Setting("usmt.storePath", Path.Combine(OsRoot(), "Do_Not_Delete\\USMT\\Store")); }
        }

        /// <summary>"usmt.workPath", default "&lt;OS volume&gt;\Do_Not_Delete\USMT".</summary>
        public string USMTWorkPath
        {
            get { return Machine.Setting("usmt.workPath", Path.Combine(OsRoot(), "Do_Not_Delete\\USMT")); }
        }

        public MigrationConfig CurrentMigrationConfig
        {
            get { return config; }
        }

        /// <summary>Every user of "usmt.users" (selected or not).</summary>
        public List<LocalUserWithPassword> MigUserInfo
        {
            get { return ParseUsers(); }
        }

        /// <summary>Selected users of the Administrators group.</summary>
        public List<LocalUserWithPassword> GetAdminUsers()
        {
            return ParseUsers().Where(u => u.IsSelected
                && string.Equals(u.UserInfo.Group, "Administrators", StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>The selected user named by "usmt.autoLogonUser", else the first selected administrator; null if none.</summary>
        public LocalUserWithPassword GetAutoLogonUser()
        {
            string name = Machine.Setting("usmt.autoLogonUser", "");
            if (!string.IsNullOrEmpty(name))
            {
                var user = ParseUsers().FirstOrDefault(u => u.IsSelected
                    && string.Equals(u.UserInfo.Name, name, StringComparison.OrdinalIgnoreCase));
                if (user != null)
                {
                    return user;
                }
            }
            return GetAdminUsers().FirstOrDefault();
        }

        /// <summary>Selected users linked to a Microsoft account (with an MSA e-mail).</summary>
        public List<LocalUserWithPassword> GetMSAUsers()
        {
            return ParseUsers().Where(u => u.IsSelected && IsMSAUser(u)).ToList();
        }

        public static bool IsMSAUser(LocalUserWithPassword user)
        {
            return user != null && user.UserInfo != null && !string.IsNullOrEmpty(user.UserInfo.MSAEmail);
        }

        private static List<LocalUserWithPassword> ParseUsers()
        {
            var users = new List<LocalUserWithPassword>();
            foreach (string entry in Machine.Setting("usmt.users", "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] f = entry.Split(':');
                string name = f[0].Trim();
                bool selected = !name.StartsWith("-");
                name = name.TrimStart('-');
                if (name.Length == 0)
                {
                    continue;
                }
                var password = new SecureString();
                foreach (char c in Field(f, 1))
                {
                    password.AppendChar(c);
                }
                password.MakeReadOnly();
                var info = new LocalUserInfo(name, Field(f, 3), Field(f, 4), Field(f, 2), Field(f, 5), Field(f, 6));
                users.Add(new LocalUserWithPassword(info, password, selected));
            }
            return users;
        }

        private static string Field(string[] fields, int i)
        {
            return fields.Length > i ? fields[i] : "";
        }

        private static string OsRoot()
        {
            var os = Machine.AllPartitions.FirstOrDefault(p => p.DriveLetter != '\0'
                && string.Equals(p.Label, "OS", StringComparison.OrdinalIgnoreCase));
            return Machine.Root(os != null ? os.DriveLetter : 'C');
        }
    }

    /// <summary>
    /// Writes the machine's Wi-Fi profiles (setting "wifi.profiles" = "ssid:authentication:key;...") to a protobuf file:
    /// one length-delimited field 1 per profile, each a message with string fields 1 ssid, 2 authentication, 3 key.
    /// No file is written when the machine has no Wi-Fi profile.
    /// </summary>
    public static class WifiSettingsMigration
    {
        public static void GenerateWifiProtoBufferFile(string path)
        {
            var profiles = Machine.Setting("wifi.profiles", "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            if (profiles.Length == 0)
            {
                LogWrapper.Logger.Info("WifiSettingsMigration: the machine has no Wi-Fi profile.");
                return;
            }
            using (var file = new MemoryStream())
            {
                foreach (string profile in profiles)
                {
                    string[] f = profile.Split(':');
                    using (var message = new MemoryStream())
                    {
                        for (int i = 0; i < 3; i++)
                        {
                            WriteField(message, i + 1, Encoding.UTF8.GetBytes(f.Length > i ? f[i] : ""));
                        }
                        WriteField(file, 1, message.ToArray());
                    }
                }
                string dir = Path.GetDirectoryName(Path.GetFullPath(path));
                Directory.CreateDirectory(dir);
                File.WriteAllBytes(path, file.ToArray());
            }
            LogWrapper.Logger.Info("WifiSettingsMigration: " + profiles.Length + " Wi-Fi profile(s) written to " + path);
        }

        private static void WriteField(Stream stream, int number, byte[] data)
        {
            WriteVarint(stream, (ulong)((number << 3) | 2));
            WriteVarint(stream, (ulong)data.Length);
            stream.Write(data, 0, data.Length);
        }

        private static void WriteVarint(Stream stream, ulong value)
        {
            while (value >= 0x80)
            {
                stream.WriteByte((byte)(value | 0x80));
                value >>= 7;
            }
            stream.WriteByte((byte)value);
        }
    }
}
