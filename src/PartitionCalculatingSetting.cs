using System;

using System.Collections.Generic;

using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;

using utilities;



namespace OSRIUtils
{
    /// <summary>
    /// Singleton class to implement reading and paring the mainifest xml file
    /// </summary>
    public class PartitionCalculatingSettingReader : Singleton<PartitionCalculatingSettingReader>
    {
        private List<PartitionSetting> m_partitionSettings;
        
        /// <summary>
        /// Default settings for OSRI partitions:
        /// Setting for general scenario: 500MB for ESP, 459MB for WinRE_Tools, 12GB for Image, 1092MB for DSP
        /// </summary>
        public PartitionCalculatingSettingReader()
        {
            // Sizes are binary megabytes: 500 × 1,048,576 = 524,288,000, and 12GB is 12 ×
            // 1,073,741,824 = 12,884,901,888.
            PartitionSetting partitionEfi = new PartitionSetting(diskmgmt.ReservedPartitionNames.ESP, 524288000); //500MB
            PartitionSetting partitionWinRETools = new PartitionSetting(diskmgmt.ReservedPartitionNames.WINRETOOLS, 481296384); //459MB
            PartitionSetting partitionImage = new PartitionSetting(diskmgmt.ReservedPartitionNames.IMAGE, 12884901888);  //12GB
            // 1092 × 1,048,576 = 1,145,044,992 bytes.
            PartitionSetting partitionDSP = new PartitionSetting(diskmgmt.ReservedPartitionNames.DSP, 1145044992);

            //initalize with default settings, we can say the minimum value such as for system with more than 16G memory.
            m_partitionSettings = new List<PartitionSetting>();
            m_partitionSettings.Add(partitionEfi);
            m_partitionSettings.Add(partitionWinRETools);
            m_partitionSettings.Add(partitionImage);
            m_partitionSettings.Add(partitionDSP);
        }

        /// <summary>
        /// Load partition size settings from both default setting and passed in parameter.
        /// This method will always load the default settings and then overridden it with special partition sizes passed in param.
        /// </summary>
        /// <param name="specialPartitionSizes">
        /// Dictionary of special partition sizes which should be overrided by
        /// key = partition label
        /// value = partition size in byte
        /// </param>
        public PartitionCalculatingSettingReader(Dictionary<string, long> specialPartitionSizes = null)
            : this()
        {
            // A call with no arguments binds to the parameterless constructor, not this one. So
            // this path and the log below run only when a dictionary or an explicit null is
            // passed.
            if (specialPartitionSizes != null && specialPartitionSizes.Count > 0)
            {
                foreach (KeyValuePair<string, long> specialPartitionSize in specialPartitionSizes)
                {
                    // Labels match ignoring case, and any match is removed before the new entry is
                    // added, so the list keeps at most one entry per label. An overridden entry
                    // moves to the end, and an unknown label is appended as a new partition.
                    PartitionSetting settingForSamePartition = m_partitionSettings.FirstOrDefault(
                        (PartitionSetting setting) =>
                        {
                            return String.Equals(specialPartitionSize.Key, setting.PartitionLabel, StringComparison.InvariantCultureIgnoreCase);
                        }
                    );

                    if (settingForSamePartition != null)
                    {   // Remove the existing partition setting since it has been overrided by new value
                        m_partitionSettings.Remove(settingForSamePartition);
                    }
                    m_partitionSettings.Add(new PartitionSetting(specialPartitionSize.Key, specialPartitionSize.Value));
                    // Logs 0 as the previous size when the label had no default.
                    LogWrapper.Logger.Info(String.Format("The size of the {0} partition setting has been changed to: {1} to replace the predefined setting value: {2}!", specialPartitionSize.Key, specialPartitionSize.Value, settingForSamePartition != null ? settingForSamePartition.TotalSize : 0));
                }
                return;
            }

            LogWrapper.Logger.Info("No special partition sizes passed in. We will keep all the Torritix partition size to predefined values in the setting.");
        }

        /// <summary>
        /// Look up the partition with the label.
        /// </summary>
        /// <param name="argLabel">label of the partition</param>
        /// <param name="targetSizeInByte">Returned the size in the byte</param>
        /// <returns></returns>
        public bool MatchPartitionSize(string argLabel, out long targetSizeInByte)
        {
            // The size stays 0 when the label is empty or nothing matches.
            targetSizeInByte = 0;
            if (argLabel == String.Empty)
            {
                return false;
            }

            bool isFound = false;
            for (int i = 0; i < this.m_partitionSettings.Count; ++i)
            {
                if (this.m_partitionSettings[i].PartitionLabel.ToUpper() == argLabel.ToUpper())
                {
                    targetSizeInByte = this.m_partitionSettings[i].TotalSize;
                    isFound = true;
                    break;
                }
            }

            return isFound;
        }
    }
}
