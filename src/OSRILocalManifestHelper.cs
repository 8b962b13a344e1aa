using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using utilities;

namespace OSRIUtils
{
    /// <summary>
    /// Maps the manifest XML: a &lt;system&gt; root with &lt;ossets&gt;/&lt;os&gt;,
    /// &lt;drivers&gt;/&lt;driver&gt; and &lt;apps&gt;/&lt;app&gt; lists.
    /// </summary>
    [Serializable]
    [XmlRoot("system")]
    public class OSRILocalManifestData
    {
        /// <summary>
        /// OS>OSSets
        /// </summary>
        [XmlArray("ossets")]
        [XmlArrayItem("os")]
        public List<OSSets> LocalOSList { get; set; }

        /// <summary>
        /// Drivers
        /// </summary>
        [XmlArray("drivers")]
        [XmlArrayItem("driver")]
        public List<Drivers> LocalDriverList { get; set; }

        /// <summary>
        /// Apps
        /// </summary>
        [XmlArray("apps")]
        [XmlArrayItem("app")]
        public List<Apps> LocalAppList { get; set; }
    }

    /// <summary>
    /// All attributes stay as raw strings; size and sha256 are neither parsed nor checked here.
    /// </summary>
    [Serializable]
    public class BaseFileInfo
    {
        /// <summary>
        /// attribute 'title' of OS,drivers,app
        /// </summary>
        [XmlAttribute("title")]
        public string Title { get; set; }

        /// <summary>
        /// attribute 'sha256' of OS,drivers,app
        /// </summary>
        [XmlAttribute("sha256")]
        public string Sha256 { get; set; }

        /// <summary>
        /// attribute 'size' of OS,drivers,app
        /// </summary>
        [XmlAttribute("size")]
        public string Size { get; set; }
    }

    [Serializable]
    public class OSSets : BaseFileInfo
    {
        /// <summary>
        /// The element's inner text, which ParseDataToFileList collects as the file entry.
        /// </summary>
        [XmlText]
        public string OS { get; set; }
    }

    [Serializable]
    public class Drivers : BaseFileInfo
    {
        [XmlText]
        public string Driver { get; set; }
    }

    [Serializable]
    public class Apps : BaseFileInfo
    {
        [XmlText]
        public string APP { get; set; }
    }

    public class OSRILocalManifestHelper : Singleton<OSRILocalManifestHelper>
    {
        private const string CURRENT_CLASS_NAME = "OSRILocalManifestHelper";
        private const string ROOT_NAME = "system";
        private const string XML_VERSION = "1.0";
        private const string XML_ENCODING = "utf-8";
        public const string FILE_NAME = "osri_local_manifest.xml";

        /// <summary>
        /// localManifests folder in USB&LocalIMG partition
        /// </summary>
        public const string Local_Manifests = "localManifests";

        /// <summary>
        /// Parse file to manifest data
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public OSRILocalManifestData ParseFileToManifestData(string filePath)
        {
            // Returns null when the file is missing or loading or deserializing throws; exceptions
            // never reach the caller.
            OSRILocalManifestData result = null;

            try
            {
                LogWrapper.Logger.Info($"OSRILocalManifestHelper parse file: {filePath}");

                if (!File.Exists(filePath))
                {
                    LogWrapper.Logger.Warn($"OSRILocalManifestHelper file not existed: {filePath}");
                    return result;
                }

                result = ManifestUtil.DeserializeForXmlData<OSRILocalManifestData>(XDocument.Load(filePath).Root, string.Empty);
            }
            catch (Exception exp)
            {
                LogWrapper.Logger.Error("OsriLocalManifestGen Parse, exception is " + exp.Message);
            }
            return result;
        }

        /// <summary>
        /// Dump OSRILocalManifestData to a file
        /// </summary>
        /// <param name="filePath">Dump to a file path</param>
        /// <param name="osriLocalManifestData">Dump data</param>
        /// <returns>true, if dump success; else false</returns>
        public bool Dump(string filePath, OSRILocalManifestData osriLocalManifestData)
        {
            bool result = false;
            if (string.IsNullOrWhiteSpace(filePath))
            {
                LogWrapper.Logger.Warn($"OSRILocalManifestHelper dump, path is empty!");
                return false;
            }

            try
            {
                // A path with no directory part makes GetDirectoryName return null, so
                // CreateDirectory throws, and the catch turns that into false.
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                //serializer xml
                XmlSerializerNamespaces xmlNamespace = new XmlSerializerNamespaces();
                // Mapping the empty prefix to the empty namespace stops XmlSerializer from writing
                // its default xsi/xsd declarations on the root.
                xmlNamespace.Add(string.Empty, string.Empty);

                var serializerstr = ManifestUtil.SerializeToXmlData<OSRILocalManifestData>(osriLocalManifestData, xmlNamespace);
                if (!string.IsNullOrEmpty(serializerstr))
                {

                    var serializerele = XDocument.Parse(serializerstr)?.Root;
                    // Construct a complete xml file
                    XDocument xDoc = new XDocument(new XDeclaration(XML_VERSION, XML_ENCODING, null));
                    xDoc.Add(serializerele);
                    // Remove "xmlns" attribute
                    foreach (var element in xDoc.Root.Descendants())
                    {
                        if (element.Name.NamespaceName == string.Empty)
                        {
                            element.Attributes("xmlns").Remove();
                            element.Name = element.Parent.Name.Namespace + element.Name.LocalName;
                        }
                    }
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                    xDoc?.Save(filePath);
                    result = true;
                }
                else
                {
                    result = false;
                    LogWrapper.Logger.Info($"OSRILocalManifestHelper dump {filePath} fail!");
                }
            }
            catch (Exception exp)
            {
                LogWrapper.Logger.Error("OSRILocalManifestHelper dump, exception is " + exp.Message);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Get the nodes file text and save to list
        /// </summary>
        /// <param name="workDir">The source of local manifest files</param>
        /// <returns> All os,driver,app node's file text</returns>
        public List<string> ParseDataToFileList(string workDir)
        {
            // The order is apps, then drivers, then OS. Entries whose element has no text add
            // null. The list is never null and is empty when no manifest could be read.
            var manifestData = GetLocalManifestData(workDir);
            List<string> result = new List<string>();
            if (manifestData!=null)
            {
                manifestData.LocalAppList?.ForEach(p => result.Add(p.APP));
                manifestData.LocalDriverList?.ForEach(p => result.Add(p.Driver));
                manifestData.LocalOSList?.ForEach(p => result.Add(p.OS));
            }
            LogWrapper.Logger.Info($"{CURRENT_CLASS_NAME}.ParseDataToFileList: workDir={workDir},manifestFileName={manifestData},file count={result?.Count}");
            return result;
        }


        /// <summary>
        /// Get local workspace manifest data.
        /// </summary>
        /// <param name="workDir">The source of local manifest files, eg. LocalIMG \localManifests </param>
        /// <returns></returns>
        public OSRILocalManifestData GetLocalManifestData(string workDir)
        {
            // A missing workDir gives an empty data object, but an existing workDir whose manifest
            // is missing or unreadable gives null, so callers must handle both.
            OSRILocalManifestData manifestData = new OSRILocalManifestData();
            if (Directory.Exists(workDir))
            {
                //Get manifest file and parse file to manifest data
                var manifestFilePath = GetCurrentWorkManifestFile(workDir);
                manifestData = Singleton<OSRILocalManifestHelper>.Instance.ParseFileToManifestData(manifestFilePath);
            }
            return manifestData;
        }

        /// <summary>
        /// Get current work OSRI local manifest file path.
        /// </summary>
        /// <param name="currentWorkRoot">It should be USB&LocalIMG partition</param>
        /// <returns></returns>
        public string GetCurrentWorkManifestFile(string currentWorkRoot)
        {
            // For example, workDir "D:\" gives "D:\localManifests\osri_local_manifest.xml".
            return Path.Combine(currentWorkRoot, Local_Manifests, FILE_NAME);
        }


    }
}
