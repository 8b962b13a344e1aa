/*
 * Holds the names, relative paths, command-line templates and lookup tables that the audit
 * installer code shares, all as constant or static read-only members of two structs.
 * ExcaliburAppType supplies the keys of ExcludedExcaliburAppDict, which pairs each app type with
 * an installer file name and a relative folder. APPS_INSTALLER_Description_Dicts maps installer
 * base names to display titles. Static fields are initialised in textual order, so the file-name
 * and dictionary fields depend on the name fields declared above them.
 */
using TorritixExcaliburShare;
using System;
using System.Collections.Generic;

namespace OSRIUtils
{
    /// <summary>
    /// String keys for ExcludedExcaliburAppDict; that dictionary compares keys ignoring case, so
    /// "Agent" and "agent" reach the same entry.
    /// </summary>
    public struct ExcaliburAppType
    {
        public static readonly String Agent = "agent";
        public static readonly String Plugin = "plugin";
        public static readonly String Helper = "helper";
        public static readonly String WinreUtility = "winre";
    }

    public struct AuditInstallerConsts
    {
        /// <summary>
        /// Every path here is relative, with no drive letter or leading separator, so it has to be
        /// joined to a root before use.
        /// </summary>
        public const string INSTALLER_DIR = @"torritix\apps";
        public const string AUDIT_DIR = @"torritix\audit";
        public const string DRIVERS_DIR = @"torritix\drivers";
        public const string USMTTOOL_DIR = @"torritix\usmt_tool";
        public const string INSTALLER_DOWNLOAD_DIR = @"osri\manifest";
        public const string AUDIT_INSTALLER_PATH = @"osri\AuditInstaller.zip";
        public const string INSTALLATION_LOG_PATH = @"torritix\apps\logs";
        public const string MSIEXEC_NAME = "msiexec.exe";
        /// <summary>
        /// Format templates for msiexec: {0} is the package path and {1} the log file; /i installs
        /// an .msi, /p applies an .msp patch, /QN runs with no UI and /Le logs errors only.
        /// </summary>
        public const string MSIEXEC_PARAMETERS = @"/i {0} /QN /Le {1}";
        public const string MSPEXEC_PARAMETERS = @"/p {0} /QN /Le {1}";
        public const string EXE_PARAMETERS = "/quiet /s /norestart";
        public const string AUDIT_INSTALLER_PROCESS_NAME = "AuditInstaller.exe";
        public const string UNATTEND_XML_PATH = @"Windows\panther\Unattend.xml";
        /// <summary>
        /// XPath into Unattend.xml selecting the RunSynchronous list of the
        /// Microsoft-Windows-Deployment component in the auditUser pass; the next constant selects
        /// International-Core in the oobeSystem pass.
        /// </summary>
        public const string RUN_SYNCHRONOUS_XPATH = @"//settings[@pass='auditUser']/component[@name='Microsoft-Windows-Deployment']/RunSynchronous";
        public const string RUN_OOBE_SETTING_INTERNATIONAL_CORE_XPATH = "//settings[@pass='oobeSystem']/component[@name='Microsoft-Windows-International-Core']";
        public const string FIRST_APP_DIR = @"Windows\panther\audit_control";
        public const string FIRST_APP_NAME = @"LaunchAudit.exe";
        public const string FIRST_INNER_APP_NAME = @"CustomAudit.exe";
        public const string AFTERIMAGE_APP_NAME = @"AfterImage.exe";
        /// <summary>
        /// Begins with a space and adds /install to the same switches as EXE_PARAMETERS;
        /// DUP_EXE_INSTALLER_PARAM also begins with a space.
        /// </summary>
        public const string EXE_INSTALLER_PARAM = " /quiet /s /norestart /install";
        public const string INSTALLER_APPS_PATH_UDISK = @"osri\apps";
        public const string INSTALLER_DRIVER_PATH_UDISK = @"osri\drivers";

        public const string DUP_INSTALLER_DIR = @"torritix\apps\dup";
        public const string SA_INSTALLER_DIR = @"torritix\apps\sa";
        public const string APPX_INSTALLER_DIR = @"torritix\apps\appx";

        public const string DUP_EXE_INSTALLER_PARAM = " /factoryinstall /s";

        public const string PSTOOLS_DIR = "PSTools";
        public const string PSEXEC_PROCESS_NAME = "PsExec64.exe";

        public static readonly string MAIN_OS_AGENT_INSTALLER_NAME = "TorritixSupportAssistRemediationServiceInstaller";
        public static readonly string MAIN_OS_PLUGIN_INSTALLER_NAME = "TorritixUpdateSupportAssistPlugin";
        public static readonly string HELPER_INSTALLER_NAME = "HelperTool";

        /// <summary>
        /// These concatenations read the *_NAME fields above; static initialisers run top to
        /// bottom, so moving these lines above those fields would give ".exe" alone, because null
        /// concatenated with a string yields that string.
        /// </summary>
        public static readonly string MAIN_OS_AGENT_INSTALLER_LNAME = MAIN_OS_AGENT_INSTALLER_NAME + ".exe";
        public static readonly string MAIN_OS_PLUGIN_INSTALLER_LNAME = MAIN_OS_PLUGIN_INSTALLER_NAME + ".exe";
        public static readonly string HELPER_INSTALLER_LNAME = HELPER_INSTALLER_NAME + ".msi";
        public static readonly string WINRE_UTILITY_LNAME = "winre_util.zip";

        public static readonly string MAINOS_APPS_INSTALLER_DIR = @"apps\bin\osri\mainos";
        public static readonly string HELPER_INSTALLER_DIR = @"apps\bin\osri";
        public static readonly string WINRE_UTILITY_DIR = @"apps\bin\osri\winre";

        /// <summary>
        /// A file name plus the relative folder it sits under; being a value type, a copy read from
        /// a dictionary does not write back.
        /// </summary>
        public struct AppInfo
        {
            public string Name;
            public string RelativePath;

            public AppInfo(string name, string relativePath)
            {
                this.Name = name;
                this.RelativePath = relativePath;
            }
        }

        /// <summary>
        /// The agent and plugin share MAINOS_APPS_INSTALLER_DIR, while the helper sits one level up
        /// in HELPER_INSTALLER_DIR.
        /// </summary>
        public static Dictionary<string, AppInfo> ExcludedExcaliburAppDict = new Dictionary<string, AppInfo>(StringComparer.OrdinalIgnoreCase)
        {
            {ExcaliburAppType.Agent,new AppInfo(MAIN_OS_AGENT_INSTALLER_LNAME,MAINOS_APPS_INSTALLER_DIR)},
            {ExcaliburAppType.Plugin,new AppInfo(MAIN_OS_PLUGIN_INSTALLER_LNAME,MAINOS_APPS_INSTALLER_DIR)},
            {ExcaliburAppType.Helper,new AppInfo(HELPER_INSTALLER_LNAME,HELPER_INSTALLER_DIR)},
            {ExcaliburAppType.WinreUtility,new AppInfo(WINRE_UTILITY_LNAME,WINRE_UTILITY_DIR)},
        };

        public const int MAX_APP_TITLE_LENGTH = 75;
        public const string ELLIPSIS = "...";
        /// <summary>
        /// Keys are installer base names without extension, compared ignoring case; two titles come
        /// from MainOSContents and take whatever values that type holds.
        /// </summary>
        public static Dictionary<string, string> APPS_INSTALLER_Description_Dicts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"AfterImage", "Torritix Image Customization"},
            {MAIN_OS_AGENT_INSTALLER_NAME, MainOSContents.WinServiceAppName},
            {MAIN_OS_PLUGIN_INSTALLER_NAME, MainOSContents.SAUpdatePluginName},
            {HELPER_INSTALLER_NAME, "SupportAssist Recovery Assistant"}
        }; 
    }//end: class AuditInstallerConsts
}
