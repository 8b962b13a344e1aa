/*
 * Describes the disk layout XML schema for XmlSerializer. A disklayouts root holds repeated
 * disklayout elements, and each one carries condition, mode, default and minversion attributes
 * plus repeated partition children that are read into PartitionSchema. PartitionSetting is a
 * separate, immutable pair of a partition label and a total size.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace OSRIUtils
{
    /// <summary>
    /// The partition list uses XmlElement rather than XmlArray, so partition elements sit directly
    /// under disklayout with no wrapper element. The default attribute must be true, false, 1 or 0
    /// for XmlSerializer to parse it into the bool.
    /// </summary>
    [XmlRootAttribute("disklayout")]
    public class Disklayout
    {
        /// <summary>
        /// partition
        /// </summary>
        [XmlElement("partition")]
        public List<PartitionSchema> PartionList { get; set; }

        /// <summary>
        /// condition
        /// </summary>
        [XmlAttribute("condition")]
        public string Condition { get; set; }

        /// <summary>
        /// mode
        /// </summary>
        [XmlAttribute("mode")]
        public string Mode { get; set; }

        /// <summary>
        /// default
        /// </summary>
        [XmlAttribute("default")]
        public bool IsDefault { get; set; }

        /// <summary>
        /// minversion
        /// </summary>
        [XmlAttribute("minversion")]
        public string MinVersion { get; set; }
    }

    [XmlRootAttribute("disklayouts")]
    public class Disklayouts
    {

        /// <summary>
        /// disklayout
        /// </summary>
        [XmlElement("disklayout")]
        public List<Disklayout> DisklayoutList { get; set; }
    }

    public class PartitionSetting
    {
        public PartitionSetting(string argPartitionLabel, long argTotalSize)
        {
            this.m_partitionLabel = argPartitionLabel;
            this.m_totalSize = argTotalSize;
        }
        public string PartitionLabel
        {
            get
            {
                return this.m_partitionLabel;
            }
        }

        public long TotalSize
        {
            get
            {
                return this.m_totalSize;
            }
        }

        private string m_partitionLabel;
        private long m_totalSize;
    }

}
