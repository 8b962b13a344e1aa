/*
 * Tests audit-mode setup on a simulated machine. Each test loads a machine description (disks,
 * partitions, files and `<setting>` elements) through LoadMachine, then stages source files on E:
 * and tool archives in the program's own folder. It then calls AuditUtils.SetupAuditMode or single
 * OSRIAppInstallationWrapper steps and checks the files copied to C:, the progress values
 * reported, the UnattendElement that was filled, or the answer file parsed back from
 * C:\Windows\panther. USMT choices reach the code only through machine settings, which the
 * USMTUtils stub rereads on every access. Archives staged in the program folder are recorded in
 * m_appFiles and deleted on disposal. Non-public list builders are called by reflection through
 * BuildList.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using SimulatedHost;
using UnattendUtils;
using UnattendUtils.Components;
using utilities;
using Xunit;

namespace OSRIUtils.Tests
{
    public class AuditModeTests : TestMachine, IDisposable
    {
        private static readonly XNamespace Ns = "urn:schemas-microsoft-com:unattend";
        /// <summary>
        /// Folder where every test expects the answer file, unattend.xml, to be written.
        /// </summary>
        private static readonly string Panther = Path.Combine("C:\\", @"Windows\panther");
        /// <summary>
        /// Source folder for installers on the USB drive E: of Disks.
        /// </summary>
        private static readonly string AppsSource = Path.Combine("E:\\", @"osri\apps");
        /// <summary>
        /// Archives written into Utils.ApplicationCurrentFolder by StageAppFile, deleted again in
        /// Dispose.
        /// </summary>
        private readonly List<string> m_appFiles = new List<string>();

        /// <summary>
        /// Disk 0 holds C:, labelled OS; that label makes the USMTUtils stub put its default store
        /// under C:\Do_Not_Delete\USMT. C: also holds an offline SOFTWARE hive whose text sets
        /// DelayedDesktopSwitchTimeout to 4. Disk 1 is an external USB disk with E:, the boot
        /// drive.
        /// </summary>
        private const string Disks =
            "<boot from=\"USB\" drive=\"E\" />" +
            "<disk number=\"0\" size=\"256G\"><partition size=\"200G\" letter=\"C\" fs=\"NTFS\" label=\"OS\">" +
            "  <file path=\"Windows\\System32\\config\\SOFTWARE\">[Microsoft\\Windows\\CurrentVersion\\Policies\\System]&#10;" +
            "\"DelayedDesktopSwitchTimeout\"=dword:00000004</file></partition></disk>" +
            "<disk number=\"1\" size=\"64G\" bus=\"USB\" internal=\"false\"><partition size=\"60G\" letter=\"E\" fs=\"FAT32\" label=\"OSRI\" /></disk>";

        /// <summary>
        /// Hides the base Dispose; because the class lists IDisposable itself, the interface maps
        /// to this method, so xUnit's disposal deletes the staged archives before the base cleanup
        /// runs.
        /// </summary>
        public new void Dispose()
        {
            m_appFiles.ForEach(File.Delete);
            base.Dispose();
        }

        /// <summary>
        /// Without USMT settings, expects four progress steps, the audit tools and installers
        /// copied to C:\torritix, the template content kept, and the offline hive edited.
        /// </summary>
        [Fact]
        public void SetupAuditModeStagesToolsAndInstallersAndWritesTheAnswerFile()
        {
            LoadMachine(Disks);
            StageAuditTools();
            WriteTemplate();
            Write(Path.Combine(AppsSource, "Tool.exe"), "MZ");
            // A catalog at this path is expected to appear in the answer file as the offlineImage
            // source.
            string catalog = Write(Path.Combine(Path.Combine("C:\\", @"programdata\torritix\saremediation\usmt\catalog"), "win.clg"), "clg");
            var progress = new List<double>();

            Assert.True(AuditUtils.SetupAuditMode("C:\\", "E:\\", null, "fr-FR", progress.Add));

            // Only the four non-USMT steps are reported; compare the eight steps when "usmt" is
            // on.
            Assert.Equal(new double[] { 20, 60, 90, 100 }, progress);
            Assert.True(File.Exists(Path.Combine(Path.Combine("C:\\", @"torritix\audit"), "AuditInstaller.exe")));
            Assert.True(File.Exists(Path.Combine(Path.Combine("C:\\", @"torritix\apps"), "Readme.txt")));
            // Tool.exe from E:\osri\apps lands in the flat dup folder.
            Assert.True(File.Exists(Path.Combine(Path.Combine("C:\\", @"torritix\apps\dup"), "Tool.exe")));
            // With USMT off, no USMT tool folder may be created.
            Assert.False(Directory.Exists(Path.Combine("C:\\", @"torritix\usmt_tool")));
            var doc = AnswerFile();
            // The template's own `<template>` element must survive, so the answer file is built on
            // the template and not from scratch.
            Assert.Equal("kept", doc.Root.Element(Ns + "template").Value);
            var intl = Component(doc, "oobeSystem", "Microsoft-Windows-International-Core");
            // The language argument fr-FR fills all four locale settings when USMT is off.
            Assert.Equal(new[] { "fr-FR", "fr-FR", "fr-FR", "fr-FR" },
                new[] { "InputLocale", "SystemLocale", "UILanguage", "UserLocale" }.Select(n => intl.Element(Ns + n).Value));
            Assert.Equal(new[] { "OOBE", "System Configuration" }, Component(doc, "auditUser", "Microsoft-Windows-Deployment")
                .Descendants(Ns + "Description").Select(d => d.Value));
            // The source attribute is "catalog:" followed by the catalog's full path.
            Assert.Equal("catalog:" + catalog, (string)doc.Root.Element((XNamespace)"urn:schemas-microsoft-com:cpi" + "offlineImage")
                .Attribute((XNamespace)"urn:schemas-microsoft-com:cpi" + "source"));
            // the offline hive step set the timeout to 15 and unloaded the hive
            Assert.Contains("[Microsoft\\Windows\\CurrentVersion\\Policies\\System]" + Environment.NewLine + "\"DelayedDesktopSwitchTimeout\"=dword:0000000f",
                File.ReadAllText(Path.Combine("C:\\", @"Windows\System32\config\SOFTWARE")));
            // The temporary hive key must be gone after the run, so a hive loaded for the edit was
            // unloaded.
            Assert.Null(Microsoft.Win32.Registry.Users.OpenSubKey("OfflineTempHiveRoot"));
        }

        /// <summary>
        /// "usmt.users" lists alice (selected administrator, with full name "Alice A" and
        /// description "Main user"), bob (the leading '-' marks him unselected) and carol (no
        /// password, Users group).
        /// </summary>
        [Fact]
        public void SetupAuditModeWithUsmtStagesMigrationFilesAndWritesAccounts()
        {
            LoadMachine(Disks + Settings("usmt", "true",
                "usmt.users", "alice:pw1:Administrators:Alice A:Main user;-bob:pw2:Administrators;carol::Users",
                "usmt.includeAvatar", "true", "usmt.includePrivacySettings", "true", "usmt.printerDriversSaved", "true",
                "usmt.userLocale", "de-DE", "usmt.systemLocale", "de-CH", "usmt.secondInputLocale", "en-US",
                "oobe.HideEULAPage", "true", "oobe.ProtectYourPC", "2", "oobe.HideLocalAccountScreen", "true", "oobe.HideOnlineAccountScreens", "true"));
            StageAuditTools();
            StageAppFile(@"osri\audit\usmt_tool.zip", "loadstate.exe", "MZ");
            WriteTemplate();
            // The stub's default MigrationStorePath, taken from the partition labelled OS.
            string store = Path.Combine("C:\\", @"Do_Not_Delete\USMT\Store");
            Write(Path.Combine(store, "oobeprofile.data"), "avatar");
            Write(Path.Combine(store, "privacysettingprofile.data"), "privacy");
            Write(Path.Combine("X:\\", @"Torritix\USMT\PrinterDrivers.zip"), "drivers");
            var progress = new List<double>();

            Assert.True(AuditUtils.SetupAuditMode("C:\\", "E:\\", null, "fr-FR", progress.Add));

            // With "usmt" on, four more steps (30, 40, 45, 50) appear between 20 and 60.
            Assert.Equal(new double[] { 20, 30, 40, 45, 50, 60, 90, 100 }, progress);
            string audit = Path.Combine("C:\\", @"torritix\audit");
            Assert.True(File.Exists(Path.Combine(Path.Combine("C:\\", @"torritix\usmt_tool"), "loadstate.exe")));
            Assert.Equal("avatar", File.ReadAllText(Path.Combine(audit, "oobeprofile.data")));
            Assert.Equal("privacy", File.ReadAllText(Path.Combine(audit, "privacysettingprofile.data")));
            // The avatar and privacy profile files are expected to be moved out of the store, not
            // copied, so the store ends up empty.
            Assert.Empty(Directory.GetFiles(store));
            Assert.True(File.Exists(Path.Combine("C:\\", @"ProgramData\Torritix\Excalibur\PrinterDrivers\PrinterDrivers.zip")));

            var doc = AnswerFile();
            var intl = Component(doc, "oobeSystem", "Microsoft-Windows-International-Core");
            // InputLocale joins usmt.userLocale and usmt.secondInputLocale with ';'. SystemLocale
            // and UserLocale come from USMT, and only UILanguage takes the language argument
            // fr-FR.
            Assert.Equal(new[] { "de-DE;en-US", "de-CH", "fr-FR", "de-DE" },
                new[] { "InputLocale", "SystemLocale", "UILanguage", "UserLocale" }.Select(n => intl.Element(Ns + n).Value));
            var shell = Component(doc, "oobeSystem", "Microsoft-Windows-Shell-Setup");
            var accounts = shell.Descendants(Ns + "LocalAccount").ToList();
            // bob is left out as unselected; carol is kept even though she has no password.
            Assert.Equal(new[] { "alice", "carol" }, accounts.Select(a => a.Element(Ns + "Name").Value));
            // The password in the file is the encoded form, not "pw1" itself.
            Assert.Equal(OSRIAppInstallationWrapper.EncryptSensitiveData("pw1"), accounts[0].Element(Ns + "Password").Element(Ns + "Value").Value);
            // Fields map by position: field 4 is Description, field 3 is DisplayName, field 2 is
            // Group.
            Assert.Equal(new[] { "Main user", "Alice A", "Administrators" },
                new[] { "Description", "DisplayName", "Group" }.Select(n => accounts[0].Element(Ns + n).Value));
            Assert.Equal("true", shell.Element(Ns + "OOBE").Element(Ns + "HideEULAPage").Value);
            // ProtectYourPC comes from the "oobe.ProtectYourPC" setting.
            Assert.Equal("2", shell.Element(Ns + "OOBE").Element(Ns + "ProtectYourPC").Value);
            // The audit pass always logs on as Administrator, independent of the migrated users.
            Assert.Equal("Administrator", Component(doc, "auditSystem", "Microsoft-Windows-Shell-Setup")
                .Element(Ns + "AutoLogon").Element(Ns + "Username").Value);
            // both account screens hidden: the first administrator logs on after OOBE
            Assert.Equal("alice", shell.Element(Ns + "AutoLogon").Element(Ns + "Username").Value);
        }

        /// <summary>
        /// Missing template, tools or a usable system drive must make SetupAuditMode return false.
        /// </summary>
        [Fact]
        public void SetupAuditModeFailsWithoutTemplateAuditToolsOrDrives()
        {
            LoadMachine(Disks);
            var progress = new List<double>();
            Assert.False(AuditUtils.SetupAuditMode("C:\\", "E:\\", null, null, progress.Add));
            // On failure only the final 100 is reported.
            Assert.Equal(new double[] { 100 }, progress);
            // A blank system drive is rejected.
            Assert.False(AuditUtils.SetupAuditMode(" ", "E:\\"));

            WriteTemplate();
            // The template alone is not enough: the audit_util.zip archive must also be present.
            Assert.False(AuditUtils.SetupAuditMode("C:\\", "E:\\")); // no audit_util.zip: no answer file
            Assert.False(File.Exists(Path.Combine(Panther, "unattend.xml")));
        }

        [Fact]
        public void StatusFileCallsFailCleanlyWhereTheSystemDriveIsUnknown()
        {
            // The status file sits under Environment.SystemDirectory's root, which is "" under Mono.
            LoadMachine(Disks);
            var results = new List<InstallationResult> { new InstallationResult(0, new List<InstallationInfo> { new InstallationInfo("a.exe") }) };

            // Each status call is expected to report failure through its return value and message
            // rather than throw.
            Assert.False(AuditInstallerAdadpter.InitializeStatusData(results));
            Assert.False(new AuditInstallerAdadpter().UpdateInstallationStatus(0, true, "a.exe", out string updateError));
            Assert.Equal("System was unable to update status file.", updateError);
            Assert.Equal(AuditInstllationStatus.Failed, AuditInstallerAdadpter.GetCurrentStatus(out _, out string statusError));
            Assert.Equal("System was unable to access status file.", statusError);
            // Called with no assertion; it only has to complete without an exception.
            AuditInstallerAdadpter.RemoveStatusData();
        }

        /// <summary>
        /// Checks how PrepareAuditInstallation sorts a source tree: loose installers, nested ones,
        /// non-installers and two kinds of zip.
        /// </summary>
        [Fact]
        public void PrepareAuditInstallationCopiesInstallersExtractsAppxAndBuildsTheCommandList()
        {
            LoadMachine(Disks);
            Write(Path.Combine(AppsSource, "Tool.exe"), "MZ");
            Write(Path.Combine(Path.Combine(AppsSource, "sub"), "Helper.msi"), "msi");
            Write(Path.Combine(AppsSource, "notes.txt"), "no installer");
            Zip(Path.Combine(AppsSource, "SupportAssist.zip"), "SupportAssist.msi", "msi", "patch.msp", "msp");
            Zip(Path.Combine(AppsSource, "Photos.zip"), "Photos.provxml", "<wap-provisioningdoc />", "Photos.appxbundle", "appx",
                "AUMIDs.txt", "Pub.Photos_8wekyb3d8bbwe!App");
            // A fresh element, so the only run commands afterwards are the ones this call adds.
            var element = new UnattendElement();

            Assert.True(new OSRIAppInstallationWrapper().PrepareAuditInstallation(element, AppsSource, "C:\\",
                Path.Combine(Panther, "unattend.xml"), out string error), error);

            string sa = Path.Combine("C:\\", @"torritix\apps\sa");
            // Helper.msi from the sub folder is flattened into dup, and notes.txt is not copied at
            // all.
            Assert.Equal(new[] { "Helper.msi", "Tool.exe" }, Names(Path.Combine("C:\\", @"torritix\apps\dup")));
            Assert.Equal(new[] { "Photos.zip", "SupportAssist.zip" }, Names(sa));
            // The SupportAssist zip is also extracted beside its copy in sa.
            Assert.Equal(new[] { "patch.msp", "SupportAssist.msi" }, Names(Path.Combine(sa, "SupportAssist")));
            // Photos.zip, which holds a .provxml package, is copied to sa but extracted under
            // apps\appx instead.
            Assert.False(Directory.Exists(Path.Combine(sa, "Photos")));
            Assert.Equal(new[] { "AUMIDs.txt", "Photos.appxbundle", "Photos.provxml" },
                Names(Path.Combine(Path.Combine("C:\\", @"torritix\apps\appx"), "Photos")));
            // Without C:\torritix\audit\AuditInstaller.exe at the root of the answer file's drive
            // (the root is "/" on Linux) only the OOBE and system configuration steps are listed.
            Assert.Equal(new[] { "OOBE:1", "System Configuration:2" }, element.RunSynchronousCommandList.Select(c => c.Description + ":" + c.Order));
            // The OOBE step runs sysprep with /oobe /quit through cmd /c.
            Assert.Equal("cmd /c " + Path.Combine("c:\\", @"windows\system32\sysprep\sysprep.exe") + " /oobe /quit",
                element.RunSynchronousCommandList[0].Path);
        }

        // The public path lists installers only when AuditInstaller.exe sits at the answer file's root ("/" here),
        // so these cases call the list builders themselves.
        [Fact]
        public void InstallListsQuoteInstallerPathsAndSkipOnlyAppxPackagesThatAreMissing()
        {
            // Paths containing spaces must come out quoted; the (?m) flag makes $ match at each
            // "\n" of the joined list.
            LoadMachine(Disks);
            string apps = Path.Combine("C:\\", @"torritix\apps");
            Write(Path.Combine(apps, "My Tool.exe"), "MZ");
            Write(Path.Combine(apps, "My Setup.msi"), "msi");
            // The arguments become (apps, 0u, 1u, list, false) after BuildList inserts its
            // defaults.
            string paths = string.Join("\n", BuildList("BuildOtherAppInstallerList", apps, false).Select(c => c.Path));
            Assert.Matches("(?m) \"[^\"]+My Tool.exe\" /quiet /s /norestart /install$", paths);
            Assert.Matches("(?m) /i \"[^\"]+My Setup.msi\" /QN /Le \"[^\"]+My Setup.msi.log\"$", paths);

            // Photos (flat) is read before Maps (in a folder): its missing package skips it alone; Maps' missing dependency is left out.
            string appx = Path.Combine("C:\\", @"torritix\apps\appx");
            // Photos.provxml names Photos.appx, which is never written, so Photos must be skipped.
            Write(Path.Combine(Path.Combine(appx, "Photos"), "Photos.provxml"), Provxml("Photos.appx", ""));
            string maps = Path.Combine(Path.Combine(appx, "Maps"), "Maps");
            // Maps depends on VCLibs, which is absent, yet Maps is still expected in the list.
            Write(Path.Combine(maps, "Maps.provxml"), Provxml("Maps.appxbundle", "VCLibs"));
            Write(Path.Combine(maps, "Maps.appxbundle"), "appx");
            Write(Path.Combine(maps, "AUMIDs.txt"), "Pub.Maps_8wekyb3d8bbwe!Maps");
            Assert.Equal("Maps", Assert.Single(BuildList("BuildAppxAppInstallerList", appx)).Description);
            // The appx install is expected as a batch file in the appx folder rather than as a
            // direct command line.
            Assert.Matches("/PackagePath:\"[^\"]+Maps.appxbundle\" /SkipLicense ", File.ReadAllText(Path.Combine(appx, "Maps.bat")));
        }

        /// <summary>
        /// The two copies of the remediation installer share a file name, so the file's content
        /// shows which copy reached dup.
        /// </summary>
        [Fact]
        public void ExcludedExcaliburAppsAreOnlySkippedInTheirOwnFolder()
        {
            // The exclusion setting mixes ';' and ',' separators and includes an entry with no
            // matching file.
            LoadMachine(Disks + Settings("feature.osri.apps.excluded", "AGENT;bogus,helper"));
            string mainos = Path.Combine(AppsSource, @"apps\bin\osri\mainos");
            Write(Path.Combine(AppsSource, "TorritixSupportAssistRemediationServiceInstaller.exe"), "MZ elsewhere");
            Write(Path.Combine(mainos, "TorritixSupportAssistRemediationServiceInstaller.exe"), "MZ excluded");
            Write(Path.Combine(mainos, "TorritixUpdateSupportAssistPlugin.exe"), "MZ plugin");
            Write(Path.Combine(Path.Combine(AppsSource, @"apps\bin\osri"), "HelperTool.msi"), "msi");

            new OSRIAppInstallationWrapper().PrepareAuditInstallation(new UnattendElement(), AppsSource, "C:\\",
                Path.Combine(Panther, "unattend.xml"), out _);

            string dup = Path.Combine("C:\\", @"torritix\apps\dup");
            // HelperTool.msi and the mainos copy of the remediation installer must not reach dup,
            // while the plugin in the same mainos folder does.
            Assert.Equal(new[] { "TorritixSupportAssistRemediationServiceInstaller.exe", "TorritixUpdateSupportAssistPlugin.exe" }, Names(dup));
            // "MZ elsewhere" proves the top-level copy was taken and the mainos copy did not
            // overwrite it.
            Assert.Equal("MZ elsewhere", File.ReadAllText(Path.Combine(dup, "TorritixSupportAssistRemediationServiceInstaller.exe")));
        }

        [Fact]
        public void LanguageGoesToAllLocalesUnlessUsmtKeepsTheUsersLocales()
        {
            LoadMachine(Disks + Settings("usmt.userLocale", "de-DE", "usmt.systemLocale", "de-CH"));
            var wrapper = new OSRIAppInstallationWrapper();
            var element = new UnattendElement();

            // A null language still succeeds but leaves the locales untouched.
            Assert.True(wrapper.PrepareLaguageOOBE(element, null));
            Assert.Null(element.UILanguage);
            Assert.True(wrapper.PrepareLaguageOOBE(element, "ja-JP"));
            Assert.Equal(new[] { "ja-JP", "ja-JP", "ja-JP", "ja-JP" }, Locales(element));

            // Setting this after LoadMachine takes effect because the stub reads "usmt" on every
            // IsUSMT call.
            Machine.Settings["usmt"] = "true";
            Assert.True(wrapper.PrepareLaguageOOBE(element, "ja-JP"));
            // secondInputLocale is unset here, so InputLocale is just the user locale with no ';'
            // appended.
            Assert.Equal(new[] { "de-DE", "de-CH", "ja-JP", "de-DE" }, Locales(element));
        }

        [Fact]
        public void AccountsAndAutoLogonComeFromTheSelectedUsmtUsers()
        {
            LoadMachine(Disks);
            var element = new UnattendElement();
            var plain = new OSRIAppInstallationWrapper();
            // Without USMT there are no users to write, so both OOBE steps return false and leave
            // the element unset.
            Assert.False(plain.PrepareUserAccountOOBE(element));
            Assert.Null(element.LocalAccountList);
            Assert.False(plain.PrepareOobeSystemAutoLogon(element));
            Assert.Null(element.AutoLogon_OOBESystem);
            Assert.True(plain.PrepareAuditSystemAutoLogon(element));
            // With no AutoLogon given, the audit pass defaults to Administrator.
            Assert.Equal("Administrator", element.AutoLogon_AuditSystem.Username);
            var given = new AutoLogon { Username = "tech" };
            Assert.True(plain.PrepareAuditSystemAutoLogon(element, given));
            // A given AutoLogon is stored as the same instance, not copied.
            Assert.Same(given, element.AutoLogon_AuditSystem);

            // Reloading the machine replaces the settings; the element from the first part is
            // reused.
            LoadMachine(Disks + Settings("usmt", "true", "usmt.autoLogonUser", "bob",
                "usmt.users", "alice:pw1:Administrators;bob:pw2:Users;-carol:pw3:Administrators"));
            var usmt = new OSRIAppInstallationWrapper();
            Assert.True(usmt.PrepareOobeSystemAutoLogon(element));
            // usmt.autoLogonUser picks bob even though alice is an administrator, because bob is
            // selected.
            Assert.Equal("bob", element.AutoLogon_OOBESystem.Username);
            Assert.Equal(OSRIAppInstallationWrapper.EncryptSensitiveData("pw2"), element.AutoLogon_OOBESystem.Password.Value);
            Assert.True(usmt.PrepareUserAccountOOBE(element));
            // carol is an unselected administrator and is left out.
            Assert.Equal(new[] { "alice", "bob" }, element.LocalAccountList.Select(a => a.Name));
            Assert.Equal(new[] { "Administrators", "Users" }, element.LocalAccountList.Select(a => a.Group));
        }

        [Fact]
        public void OobeLogonCommandSetsTheWallpaper()
        {
            LoadMachine(Disks);
            var element = new UnattendElement();
            Assert.True(new OSRIAppInstallationWrapper().PrepareOobeSystemLogonCommands(element));
            // Exactly one logon command is expected.
            var command = Assert.Single(element.LogonCommands);
            Assert.Equal(new object[] { "add", "Set Wallpaper", 1u, Path.Combine("c:\\", @"torritix\usmt\SetWallpaper.exe") },
                new object[] { command.Action, command.Description, command.Order, command.CommandLine });
        }

        [Fact]
        public void EncryptSensitiveDataIsBase64OfUtf16PasswordAndSuffix()
        {
            // The result is Base64 of the UTF-16 bytes of the password followed by "Password"; the
            // non-ASCII character checks that UTF-16 is used rather than ASCII.
            Assert.Equal(Convert.ToBase64String(Encoding.Unicode.GetBytes("pässPassword")), OSRIAppInstallationWrapper.EncryptSensitiveData("päss"));
            Assert.Equal("cAB3AFgA", OSRIAppInstallationWrapper.EncryptSensitiveData("pw", "X"));
            // Empty and null passwords give null, not an empty string.
            Assert.Null(OSRIAppInstallationWrapper.EncryptSensitiveData(""));
            Assert.Null(OSRIAppInstallationWrapper.EncryptSensitiveData(null));
        }

        private void StageAuditTools()
        {
            // Name/content pairs; AuditInstaller.exe is what the first test expects in
            // C:\torritix\audit.
            StageAppFile(@"osri\audit\audit_util.zip", "AuditInstaller.exe", "MZ", "LaunchAudit.exe", "MZ");
            // Readme.txt from this archive is expected in C:\torritix\apps.
            StageAppFile(@"osri\mainos\installers.zip", "Readme.txt", "apps");
        }

        // The program takes its tool archives from its own folder (Utils.ApplicationCurrentFolder).
        private void StageAppFile(string relative, params string[] entries)
        {
            // Recorded before Zip runs, so Dispose removes the file even if a later step fails.
            string path = Path.Combine(Utils.ApplicationCurrentFolder, relative);
            m_appFiles.Add(path);
            Zip(path, entries);
        }

        private static void WriteTemplate()
        {
            // The root is in the unattend namespace so the answer-file writer accepts it as a
            // template; `<template>` is the marker that the first test checks survives.
            Write(Path.Combine(Path.Combine("E:\\", @"osri\config"), "unattend.xml"),
                "<unattend xmlns=\"urn:schemas-microsoft-com:unattend\"><template>kept</template></unattend>");
        }

        private static XDocument AnswerFile() => XDocument.Parse(File.ReadAllText(Path.Combine(Panther, "unattend.xml")));

        /// <summary>
        /// Single makes the test fail when a pass or component is missing or appears more than once
        /// in the answer file.
        /// </summary>
        private static XElement Component(XDocument doc, string pass, string name) =>
            doc.Root.Elements(Ns + "settings").Single(s => (string)s.Attribute("pass") == pass)
                .Elements(Ns + "component").Single(c => (string)c.Attribute("name") == name);

        private static string[] Locales(UnattendElement e) => new[] { e.InputLocale, e.SystemLocale, e.UILanguage, e.UserLocale };

        private static List<RunSynchronousCommand> BuildList(string builder, params object[] args)
        {
            // Inserts 0u, 1u and an empty list after the first argument:
            // ("BuildOtherAppInstallerList", apps, false) becomes [apps, 0u, 1u, list, false], and
            // (…, appx) becomes [appx, 0u, 1u, list].
            var all = args.Take(1).Concat(new object[] { 0u, 1u, new List<RunSynchronousCommand>() }).Concat(args.Skip(1)).ToArray();
            // A misspelt builder name makes GetMethod return null and this line throw; exceptions
            // from the builder come wrapped in TargetInvocationException.
            typeof(OSRIAppInstallationWrapper).GetMethod(builder, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new OSRIAppInstallationWrapper(), all);
            // The builder fills the list passed at index 3.
            return (List<RunSynchronousCommand>)all[3];
        }

        /// <summary>
        /// Builds a minimal provisioning document whose AppXPath and DependencyPackages parameters
        /// the appx builder reads.
        /// </summary>
        private static string Provxml(string package, string dependencies) =>
            "<wap-provisioningdoc><characteristic type=\"AppInstall\"><characteristic type=\"App\">" +
            "<parm name=\"AppXPath\" value=\"" + package + "\" /><parm name=\"DependencyPackages\" value=\"" + dependencies + "\" />" +
            "</characteristic></characteristic></wap-provisioningdoc>";

        /// <summary>
        /// Sorted case-insensitively so that assertions do not depend on directory order, for
        /// example "patch.msp" before "SupportAssist.msi".
        /// </summary>
        private static string[] Names(string dir) => Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToArray();

        /// <summary>
        /// Pairs become `&lt;setting name=… value=… /&gt;` elements, with XElement escaping the
        /// values; Settings("usmt", "true") gives `&lt;setting name="usmt" value="true" /&gt;`. An
        /// odd trailing item is dropped by the integer division.
        /// </summary>
        private static string Settings(params string[] pairs) =>
            string.Concat(Enumerable.Range(0, pairs.Length / 2).Select(i =>
                new XElement("setting", new XAttribute("name", pairs[2 * i]), new XAttribute("value", pairs[2 * i + 1])).ToString()));

        private static string Write(string path, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// Entries are name/content pairs, and an odd count throws at entries[i + 1]. Create mode
        /// opens the path as a new file, so an archive already at that path makes this throw.
        /// </summary>
        private static void Zip(string path, params string[] entries)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                for (int i = 0; i < entries.Length; i += 2)
                {
                    using (var writer = new StreamWriter(zip.CreateEntry(entries[i]).Open()))
                    {
                        writer.Write(entries[i + 1]);
                    }
                }
            }
        }
    }
}
