/*
 * XML-serializable model of a provisioning document: a root with one characteristic, which holds
 * one nested characteristic with a list of parm name/value attributes. Two further classes hold
 * fixed strings for provisioning parameter names, file suffixes and DISM command fragments used to
 * build install commands.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace OSRIUtils
{
    [XmlRootAttribute("wap-provisioningdoc")]
    public class Wapprovisioningdoc
    {
        /// <summary>
        /// Only one top-level characteristic is read or written.
        /// </summary>
        [XmlElement("characteristic")]
        public Characteristic Characteristic { get; set; }

        /// <summary>
        /// Excluded from serialization; it carries the source file path alongside the parsed
        /// content.
        /// </summary>
        [XmlIgnore]
        public string ProvxmlFullName { get; set; }
    }

    [XmlRootAttribute("characteristic")]
    public class SubCharacteristic
    {
        [XmlAttribute(AttributeName = "type")]
        public string Type { get; set; }

        /// <summary>
        /// Each parm element becomes one entry, in document order.
        /// </summary>
        [XmlElement(ElementName = "parm")]
        public List<Parm> Parm { get; set; }
    }

    [XmlRootAttribute("characteristic")]
    public class Characteristic
    {
        [XmlAttribute(AttributeName = "type")]
        public string Type { get; set; }

        /// <summary>
        /// Only a single nested level is supported by these types.
        /// </summary>
        [XmlElement(ElementName = "characteristic")]
        public SubCharacteristic SubCharacteristic { get; set; }

    }

    [XmlRootAttribute("parm")]
    public class Parm
    {
        [XmlAttribute(AttributeName = "name")]
        public string Name { get; set; }

        [XmlAttribute(AttributeName = "value")]
        public string Value { get; set; }
    }

    /// <summary>
    /// Cloud OSRI AppX Provxml file parameters
    /// </summary>
    public class AppxProvxmlParameter
    {
        public readonly string ProductID_Parm = "ProductID";
        public readonly string AppXPath_Parm = "AppXPath";
        public readonly string LicensePath_Parm = "LicensePath";
        public readonly string DependencyPackages_Parm = "DependencyPackages";
        public readonly string InstanceID_Parm = "InstanceID";
        public readonly string OfferID_Parm = "OfferID";
        public readonly string PayloadID_Parm = "PayloadID";
        public readonly string UninstallDisabled_Parm = "UninstallDisabled";
        public readonly string FullyPreInstall_Parm = "FullyPreInstall";
        public readonly string ForceUpdate_Parm = "ForceUpdate";

        /// <summary>
        /// Separates several dependency package paths in one parameter value.
        /// </summary>
        public readonly string DependencyPackageSparator = ";";
        public readonly string ProvxmlFileSuffix = ".provxml";
        public readonly string AppxFileSuffix = ".appx";
        public readonly string AUMIDsFileName = "AUMIDs.txt";
        public readonly string UnknownPreInstalldApp = "Unknown PreInstalled Appx App";
    }

    public class DISMAppxParameter
    {
        /// <summary>
        /// Head and tail surround the optional path fragments below, which all begin with a space
        /// so they can be concatenated directly.
        /// </summary>
        public readonly string InstallSyntaxHead = "Dism /Online /Add-ProvisionedAppxPackage";
        public readonly string InstallSyntaxTail = " /Region:\"all\"";
        public readonly string PackagePathCmd = " /PackagePath:";
        public readonly string LicensePathCmd = " /LicensePath:";
        public readonly string SkipLicenseCmd = " /SkipLicense";
        public readonly string DependencyPackagePath = " /DependencyPackagePath:";
        public readonly string BatchInstall_Suffix = ".bat";
    }
}
