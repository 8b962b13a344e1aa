using System;

using System.Collections.Generic;
using System.Linq;

using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

using System.IO;

using utilities;

namespace OSRIUtils
{
    /// <summary>
    /// Singleton class to implement reading and paring the mainifest xml file
    /// </summary>
    public class PartitionManifestParser : Singleton<PartitionManifestParser>
    {
        /// <summary>
        /// The XML File path.
        /// </summary>
        protected string FilePath { get; set; }

        /// <summary>
        /// the Disk layout data.
        /// </summary>
        public Disklayouts DisklayoutsData { get; set; }

        /// <summary>
        /// Read the setting file by the specific file and parse it
        /// </summary>
        /// <param name="file">the XML file path</param>
        /// <param name="condition">the condition to search setting, it can be none</param>
        /// <param name="mode">the mode to search setting, it can be none, UEFI, BIOS</param>
        /// <returns>True to indicate if the part file was parsed correctly, otherwise return False including file open failure</returns>
        public bool Parse(string file = null, SchemaCondition condition = SchemaCondition.None, SchemaMode mode = SchemaMode.None)
        {
            //Load the lib setting
            bool success = false;

            try
            {
                // Normally we have copied the partition file to WinRE text mode, but for testing we setup a local path
                if (!String.IsNullOrWhiteSpace(file))
                {
                    // A non-blank argument replaces the stored path, which the singleton keeps for
                    // later calls without one. If no path was ever given, File.Exists(null) is
                    // false and Parse returns false.
                    this.FilePath = file;
                }
                file = this.FilePath;

                LogWrapper.Logger.Info("PartitionManifestParser file: " + file);

                if (!File.Exists(file))
                {
                    LogWrapper.Logger.Warn("PartitionManifestParser file not existed: " + file);
                    return false;
                }

                // The signature check runs only in release builds, so other builds parse an
                // unsigned file.
                if (Utils.IsReleaseBuild() && !utilities.UpdateChecker.verifyManifest(file, false))
                {
                    LogWrapper.Logger.Error("Failed to pass Partition Manifest file signature checking: " + file);
                    return false;
                }

                XDocument doc = XDocument.Load(file);

                // This overwrites the previous result, with null when the query fails. The early
                // returns above leave the old data in place.
                DisklayoutsData = QueryDisklayouts(doc, condition, mode);
                success = null != DisklayoutsData;
            }
            catch (Exception e)
            {

                LogWrapper.Logger.Error("PartitionManifestParser.Parse exception: " + e.ToString());
            }
            return success;
        }


        //Map the Partition Type LABEL to the GUID of well known Partition  
        protected Dictionary<string, string> PartitionTypeGUIDMatchDic { get; } = new Dictionary<string, string>() {
            { SchemaPartitionType.ESP.ToString(), "C12A7328-F81F-11D2-BA4B-00A0C93EC93B" },
            { SchemaPartitionType.MSR.ToString(), "E3C9E316-0B5C-4DB8-817D-F92DF00215AE" },
            { SchemaPartitionType.OS.ToString(), "EBD0A0A2-B9E5-4433-87C0-68B6B72699C7" },
            { SchemaPartitionType.DATA.ToString(), "EBD0A0A2-B9E5-4433-87C0-68B6B72699C7" },
            { SchemaPartitionType.WINRETOOLS.ToString(), "DE94BBA4-06D1-4D40-A16A-BFD50179D6AC" },
            { SchemaPartitionType.Image.ToString(), "DE94BBA4-06D1-4D40-A16A-BFD50179D6AC" },
            { SchemaPartitionType.DELLSUPPORT.ToString(), "DE94BBA4-06D1-4D40-A16A-BFD50179D6AC" },
                
        };



        /// <summary>
        /// Query all the disk layout from the XML
        /// If a disk layout does not have GUID, use the GUID from matched GUID for well known partition.
        /// </summary>
        /// <param name="doc"></param>
        /// <returns></returns>
        private Disklayouts QueryDisklayouts(XDocument doc, SchemaCondition condition, SchemaMode mode)
        {
            Disklayouts result = null;

            XElement root = doc.Root;
            // Elements are looked up in the root's default namespace, while attributes are read
            // unqualified.
            XNamespace ns = root.GetDefaultNamespace();
            IEnumerable<Disklayout> setting = null;

            try
            {
                // Only the source element chain runs here, throwing if Object or disklayouts is
                // missing. The filters and projections run later at ToList, outside this try, so a
                // bad default value surfaces in Parse's catch.
                setting =
                (
                    from m in
                        from l in
                            from k in doc.Root.Element(ns + "Object").Element(ns + "disklayouts").Elements(ns + "disklayout")
                            where condition != SchemaCondition.None ? (string)k.Attribute("condition") == condition.ToString() : true
                            select k
                        where (mode != SchemaMode.None ? (string)l.Attribute("mode") == mode.ToString() : true)
                        select l
                    select new Disklayout
                    {
                        PartionList = (from r in m.Elements(ns + "partition")
                                       select new PartitionSchema
                                       {
                                           // Missing attributes become null through the string
                                           // cast. Note that "Index" is read with a capital I.
                                           Size = (string)r.Attribute("size"),
                                           Index = (string)r.Attribute("Index"),
                                           Type = (string)r.Attribute("type"),
                                           Label = (string)r.Attribute("label"),
                                           GUID = (string)r.Attribute("GUID"),
                                           FSType = (string)r.Attribute("FSType"),
                                           Kind = (string)r.Attribute("kind"),
                                           Weight = (string)r.Attribute("weight")
                                       }).ToList(),

                        Condition = (string)m.Attribute("condition"),
                        Mode = (string)m.Attribute("mode"),
                        IsDefault = (m.Attribute("default") != null) && bool.Parse(m.Attribute("default").Value),
                        MinVersion = ((m.Attribute("minversion") == null) ? string.Empty : m.Attribute("minversion").Value)
                    }
                );
            }
            catch (Exception e)
            {
                setting = null;
                LogWrapper.Logger.Error("PartitionManifestParser.QuerySettings exception: " + e.ToString());
            }

            if (setting != null)
            {
                result = new Disklayouts();

                //if one disklayout has no GUID, use the well known GUID of the TYPE with the same LABEL
                result.DisklayoutList = setting.ToList();
                result.DisklayoutList.ForEach( //for each disklayout
                    p => p.PartionList.ForEach( //for each partition
                        t =>
                        {
                            // The label must equal an enum name exactly, e.g. label "ESP" with no
                            // GUID gets C12A7328-F81F-11D2-BA4B-00A0C93EC93B. OS and DATA share
                            // one GUID, and the three tool and image labels share another. An
                            // explicit GUID is never replaced.
                            if (string.IsNullOrEmpty(t.GUID) && (t.Label!=null ) && PartitionTypeGUIDMatchDic.ContainsKey(t.Label))
                            {
                                t.GUID = PartitionTypeGUIDMatchDic[t.Label];
                            }
                        }));
            }

            // Null only when the query threw. An empty list means no disklayout matched, which
            // Parse still counts as success.
            return result;
        }
    }


    /// <summary>
    /// Filled by the LINQ query above, not by XmlSerializer, so these attribute names only matter
    /// where the class is serialized.
    /// </summary>
    [XmlRoot("partition")]
    public class PartitionSchema
    {
        //This is the size for partition, which has ceratin meaning in both "" and "Type" combination
        //case 1: empty "" - "MBR size"
        //case 2: use the size as the percentage value example "MSR-16MB" has size 16
        //case 3: use the "size" as NULL for Extended partition?? the weight will describe the value.
        //case 4: use the "size" as Remain to indicate the rest of disk. The left size will be 0
        [XmlAttribute("size")]
        public string Size { get; set; }

        //Units are in sectors, which indicates the size.
        [XmlAttribute("Index")]
        public string Index { get; set; }

        //weight attribute indicates the proportional value in percentage. which is used to allocate by weight. "90.5"
        //Weight[optional],string,eg."21.5"
        [XmlAttribute("weight")]
        public string Weight { get; set; }

        //Kind[optional] - if current partition should be fixed in Windows Disk Automation - "Fixed"
        [XmlAttribute("kind")]
        public string Kind { get; set; }

        //Type[optional],string,eg. "Primary|Extended"
        [XmlAttribute("type")]
        public string Type { get; set; }

        //Label[optional],string, eg. "WINRE_TOOLS"
        [XmlAttribute("label")]
        public string Label { get; set; }

        //GUID of the partition, optional since we have enough information to provide the generic GUIDs.
        [XmlAttribute("GUID")]
        public string GUID { get; set; }

        //File System Type, optional
        [XmlAttribute("FSType")]
        public string FSType { get; set; }
    }
}
