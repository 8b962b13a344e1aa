// Stand-in for the maker's UnattendUtils library: the answer-file data (UnattendElement and the
// UnattendUtils.Components settings) and UnattendApi.CreateAnswerFile, which writes a real Windows answer file
// (urn:schemas-microsoft-com:unattend) from a template answer file and those settings.
namespace UnattendUtils.Components
{
    public enum WillReboot
    {
        Never,
    }

    public class AccountPassword
    {
        public string Value { get; set; }
    }

    public class AsynchronousCommand
    {
        public string Action { get; set; }

        public string CommandLine { get; set; }

        public string Description { get; set; }

        public uint Order { get; set; }
    }

    public class AutoLogon
    {
        public AccountPassword Password { get; set; }

        public string Username { get; set; }
    }

    public class LocalAccount
    {
        public string Action { get; set; }

        public string Description { get; set; }

        public string DisplayName { get; set; }

        public string Group { get; set; }

        public string Name { get; set; }

        public AccountPassword Password { get; set; }
    }

    public class OobeBehavior
    {
        public bool HideEULAPage { get; set; }

        public bool HideLocalAccountScreen { get; set; }

        public bool HideOEMRegistrationScreen { get; set; }

        public bool HideOnlineAccountScreens { get; set; }

        public bool HideWirelessSetupInOOBE { get; set; }

        /// <summary>1-3 are written; -1 removes the setting from the answer file; 0 leaves the template's value.</summary>
        public int ProtectYourPC { get; set; }
    }

    public class RunSynchronousCommand
    {
        public string Description { get; set; }

        public uint Order { get; set; }

        public string Path { get; set; }

        public WillReboot WillReboot { get; set; }
    }
}

namespace UnattendUtils
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Xml;
    using System.Xml.Linq;
    using UnattendUtils.Components;

    public class UnattendElement
    {
        public AutoLogon AutoLogon_AuditSystem { get; set; }

        public AutoLogon AutoLogon_OOBESystem { get; set; }

        public string ImageCatalogFile { get; set; }

        public string InputLocale { get; set; }

        public List<LocalAccount> LocalAccountList { get; set; }

        public List<AsynchronousCommand> LogonCommands { get; set; }

        public OobeBehavior OobeBehavior { get; set; }

        public List<RunSynchronousCommand> RunSynchronousCommandList { get; set; }

        public string SystemLocale { get; set; }

        public string TemplateUnattendFile { get; set; }

        public string UILanguage { get; set; }

        public string UserLocale { get; set; }
    }

    public class UnattendApi
    {
        private static readonly XNamespace Ns = "urn:schemas-microsoft-com:unattend";
        private static readonly XNamespace Wcm = "http://schemas.microsoft.com/WMIConfig/2002/State";
        private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";
        private static readonly XNamespace CpiNs = "urn:schemas-microsoft-com:cpi";

        /// <summary>
        /// Writes the answer file: the template's content (when TemplateUnattendFile is set) with the element's settings
        /// added or replaced. Returns false with errorMessage set when the template is missing or not an answer file, or
        /// the file cannot be written.
        /// </summary>
        public bool CreateAnswerFile(UnattendElement element, string destFile, ref string errorMessage)
        {
            if (element == null)
            {
                errorMessage = "No unattend data given.";
                return false;
            }
            if (string.IsNullOrEmpty(destFile))
            {
                errorMessage = "No destination answer file given.";
                return false;
            }

            try
            {
                XDocument doc;
                if (!string.IsNullOrEmpty(element.TemplateUnattendFile))
                {
                    if (!File.Exists(element.TemplateUnattendFile))
                    {
                        errorMessage = "Template answer file not found: " + element.TemplateUnattendFile;
                        return false;
                    }
                    using (var template = File.OpenRead(element.TemplateUnattendFile))
                    {
                        doc = XDocument.Load(template);
                    }
                    if (doc.Root == null || doc.Root.Name != Ns + "unattend")
                    {
                        errorMessage = "Template is not a Windows answer file: " + element.TemplateUnattendFile;
                        return false;
                    }
                }
                else
                {
                    doc = new XDocument(new XDeclaration("1.0", "utf-8", null), new XElement(Ns + "unattend"));
                }
                if (doc.Root.GetPrefixOfNamespace(Wcm) == null)
                {
                    doc.Root.SetAttributeValue(XNamespace.Xmlns + "wcm", Wcm.NamespaceName);
                }

                string arch = doc.Root.Descendants(Ns + "component").Select(c => (string)c.Attribute("processorArchitecture"))
                    .FirstOrDefault(a => !string.IsNullOrEmpty(a)) ?? "amd64";

                WriteInternational(doc, element, arch);
                WriteRunSynchronous(doc, element, arch);
                WriteLocalAccounts(doc, element, arch);
                WriteAutoLogon(doc, "auditSystem", element.AutoLogon_AuditSystem, arch);
                WriteAutoLogon(doc, "oobeSystem", element.AutoLogon_OOBESystem, arch);
                WriteLogonCommands(doc, element, arch);
                WriteOobe(doc, element, arch);
                WriteCatalog(doc, element);

                string dir = Path.GetDirectoryName(Path.GetFullPath(destFile));
                Directory.CreateDirectory(dir);
                var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
                using (var writer = XmlWriter.Create(destFile, settings))
                {
                    doc.Save(writer);
                }
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = "Failed to create the answer file " + destFile + ": " + ex.Message;
                return false;
            }
        }

        private static void WriteInternational(XDocument doc, UnattendElement e, string arch)
        {
            if (string.IsNullOrEmpty(e.InputLocale) && string.IsNullOrEmpty(e.SystemLocale)
                && string.IsNullOrEmpty(e.UILanguage) && string.IsNullOrEmpty(e.UserLocale))
            {
                return;
            }
            var component = Component(doc, "oobeSystem", "Microsoft-Windows-International-Core", arch);
            SetValue(component, "InputLocale", e.InputLocale);
            SetValue(component, "SystemLocale", e.SystemLocale);
            SetValue(component, "UILanguage", e.UILanguage);
            SetValue(component, "UserLocale", e.UserLocale);
        }

        private static void WriteRunSynchronous(XDocument doc, UnattendElement e, string arch)
        {
            if (e.RunSynchronousCommandList == null)
            {
                return;
            }
            var component = Component(doc, "auditUser", "Microsoft-Windows-Deployment", arch);
            var list = Replace(component, "RunSynchronous");
            foreach (var cmd in e.RunSynchronousCommandList.OrderBy(c => c.Order))
            {
                list.Add(new XElement(Ns + "RunSynchronousCommand", new XAttribute(Wcm + "action", "add"),
                    new XElement(Ns + "Order", cmd.Order),
                    new XElement(Ns + "Path", cmd.Path ?? ""),
                    string.IsNullOrEmpty(cmd.Description) ? null : new XElement(Ns + "Description", cmd.Description),
                    new XElement(Ns + "WillReboot", cmd.WillReboot.ToString())));
            }
        }

        private static void WriteLocalAccounts(XDocument doc, UnattendElement e, string arch)
        {
            if (e.LocalAccountList == null)
            {
                return;
            }
            var component = Component(doc, "oobeSystem", "Microsoft-Windows-Shell-Setup", arch);
            var userAccounts = Child(component, "UserAccounts");
            var list = Replace(userAccounts, "LocalAccounts");
            foreach (var account in e.LocalAccountList)
            {
                list.Add(new XElement(Ns + "LocalAccount", new XAttribute(Wcm + "action", string.IsNullOrEmpty(account.Action) ? "add" : account.Action),
                    Password(account.Password),
                    string.IsNullOrEmpty(account.Description) ? null : new XElement(Ns + "Description", account.Description),
                    string.IsNullOrEmpty(account.DisplayName) ? null : new XElement(Ns + "DisplayName", account.DisplayName),
                    string.IsNullOrEmpty(account.Group) ? null : new XElement(Ns + "Group", account.Group),
                    new XElement(Ns + "Name", account.Name ?? "")));
            }
        }

        private static void WriteAutoLogon(XDocument doc, string pass, AutoLogon autoLogon, string arch)
        {
            if (autoLogon == null)
            {
                return;
            }
            var component = Component(doc, pass, "Microsoft-Windows-Shell-Setup", arch);
            var node = Child(component, "AutoLogon");
            node.Elements(Ns + "Password").Remove();
            if (autoLogon.Password != null)
            {
                node.AddFirst(Password(autoLogon.Password));
            }
            SetValue(node, "Enabled", "true");
            SetValue(node, "Username", autoLogon.Username ?? "");
        }

        private static void WriteLogonCommands(XDocument doc, UnattendElement e, string arch)
        {
            if (e.LogonCommands == null)
            {
                return;
            }
            var component = Component(doc, "oobeSystem", "Microsoft-Windows-Shell-Setup", arch);
            var list = Replace(component, "LogonCommands");
            foreach (var cmd in e.LogonCommands.OrderBy(c => c.Order))
            {
                list.Add(new XElement(Ns + "AsynchronousCommand", new XAttribute(Wcm + "action", string.IsNullOrEmpty(cmd.Action) ? "add" : cmd.Action),
                    new XElement(Ns + "CommandLine", cmd.CommandLine ?? ""),
                    string.IsNullOrEmpty(cmd.Description) ? null : new XElement(Ns + "Description", cmd.Description),
                    new XElement(Ns + "Order", cmd.Order)));
            }
        }

        private static void WriteOobe(XDocument doc, UnattendElement e, string arch)
        {
            var oobe = e.OobeBehavior;
            if (oobe == null)
            {
                return;
            }
            var component = Component(doc, "oobeSystem", "Microsoft-Windows-Shell-Setup", arch);
            var node = Child(component, "OOBE");
            SetValue(node, "HideEULAPage", Bool(oobe.HideEULAPage));
            SetValue(node, "HideLocalAccountScreen", Bool(oobe.HideLocalAccountScreen));
            SetValue(node, "HideOEMRegistrationScreen", Bool(oobe.HideOEMRegistrationScreen));
            SetValue(node, "HideOnlineAccountScreens", Bool(oobe.HideOnlineAccountScreens));
            SetValue(node, "HideWirelessSetupInOOBE", Bool(oobe.HideWirelessSetupInOOBE));
            if (oobe.ProtectYourPC >= 1 && oobe.ProtectYourPC <= 3)
            {
                SetValue(node, "ProtectYourPC", oobe.ProtectYourPC.ToString());
            }
            else if (oobe.ProtectYourPC < 0)
            {
                node.Elements(Ns + "ProtectYourPC").Remove();
            }
        }

        private static void WriteCatalog(XDocument doc, UnattendElement e)
        {
            if (string.IsNullOrEmpty(e.ImageCatalogFile))
            {
                return;
            }
            doc.Root.Elements(CpiNs + "offlineImage").Remove();
            doc.Root.Add(new XElement(CpiNs + "offlineImage",
                new XAttribute(XNamespace.Xmlns + "cpi", CpiNs.NamespaceName),
                new XAttribute(CpiNs + "source", "catalog:" + e.ImageCatalogFile)));
        }

        private static XElement Password(AccountPassword password)
        {
            if (password == null)
            {
                return null;
            }
            // A value is written as the callers give it: base64 of UTF-16 (password + "Password"), i.e. PlainText false.
            bool plain = string.IsNullOrEmpty(password.Value);
            return new XElement(Ns + "Password",
                new XElement(Ns + "Value", password.Value ?? ""),
                new XElement(Ns + "PlainText", Bool(plain)));
        }

        private static XElement Component(XDocument doc, string pass, string name, string arch)
        {
            var settings = doc.Root.Elements(Ns + "settings").FirstOrDefault(s => (string)s.Attribute("pass") == pass);
            if (settings == null)
            {
                settings = new XElement(Ns + "settings", new XAttribute("pass", pass));
                var catalog = doc.Root.Element(CpiNs + "offlineImage");
                if (catalog != null)
                {
                    catalog.AddBeforeSelf(settings);
                }
                else
                {
                    doc.Root.Add(settings);
                }
            }
            var component = settings.Elements(Ns + "component").FirstOrDefault(c => (string)c.Attribute("name") == name);
            if (component == null)
            {
                component = new XElement(Ns + "component",
                    new XAttribute("name", name),
                    new XAttribute("processorArchitecture", arch),
                    new XAttribute("publicKeyToken", "31bf3856ad364e35"),
                    new XAttribute("language", "neutral"),
                    new XAttribute("versionScope", "nonSxS"),
                    new XAttribute(XNamespace.Xmlns + "xsi", Xsi.NamespaceName));
                settings.Add(component);
            }
            return component;
        }

        private static XElement Child(XElement parent, string name)
        {
            var child = parent.Element(Ns + name);
            if (child == null)
            {
                child = new XElement(Ns + name);
                parent.Add(child);
            }
            return child;
        }

        private static XElement Replace(XElement parent, string name)
        {
            var fresh = new XElement(Ns + name);
            var old = parent.Element(Ns + name);
            if (old != null)
            {
                old.ReplaceWith(fresh);
            }
            else
            {
                parent.Add(fresh);
            }
            return fresh;
        }

        private static void SetValue(XElement parent, string name, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return;
            }
            Child(parent, name).Value = value;
        }

        private static string Bool(bool value)
        {
            return value ? "true" : "false";
        }
    }
}
