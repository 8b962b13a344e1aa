using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Text.RegularExpressions;
using diskmgmt;
using TorritixExcaliburShareWinRE;
using TorritixExcaliburShare;
using Microsoft.WMI.Storage;
using SOSCore;
using USMTUtils;
using utilities;

namespace OSRIUtils
{
    /// <summary>
    /// All partition state is static, so every instance shares the same letter map, target disk
    /// number and pass flags; instances differ only in the subscribers attached to their
    /// OnRecreating event.
    /// </summary>
    public class OSRIPartitionWrapper
    {
        /// <summary>
        /// Margin added to s_onboxRequiredSize by GetOnbox_RequiredSize: 3 × 1024 × 1024 × 1024 =
        /// 3221225472 bytes.
        /// </summary>
        private const ulong ONBOX_IMAGE_PARTITION_BUFFER_SIZE = 3221225472; //3G
        private const string LOG_CONTENT_PREFIX = "Partioning - ";
        
        /// <summary>
        /// Maps each reserved partition type to its bare drive letter, with no colon or backslash;
        /// the indexer appends them. Null means no recreation since start or since
        /// RestartPartitionRecreatingProcess, and the indexer then runs CreatePartitions on demand.
        /// </summary>
        private static Dictionary<PartitionType, string> s_specialPartitions = null;

        private const string SCHEMA_XML_FILE_NAME = @"partition_schema_manifest.xml";
        /// <summary>
        /// Relative location of the schema under ProgramsInfo.CloudSOSDefaultDownloadPath, used by
        /// GetLocalSchemaPath when the schema is not read from the USB stick.
        /// </summary>
        private readonly string SCHEMA_PATH_IN_RAM = "Config" + Path.DirectorySeparatorChar + SCHEMA_XML_FILE_NAME;

        /// <summary>
        /// Volume label that CreateNTFSPartiton gives to the partition it formats.
        /// </summary>
        private const string NTFS_PARTITION_LABLE = "Media";
        /// <summary>
        /// Fixed culture for every ToUpper in this class, so schema keywords and labels compare the
        /// same way under any system locale.
        /// </summary>
        private static CultureInfo ENCULTURE = new CultureInfo("en");

        /// <summary>
        /// Written by RecreatePartitions as soon as the chosen disk is found; CreatePartitions
        /// reads it afterwards to look up partitions on that disk that it did not create.
        /// </summary>
        public static int s_targetDiskNumber;
        /// <summary>
        /// Cached root such as E:\ of the NTFS volume with the most free space on the boot USB
        /// disk. Null or empty means not found yet, so GetNTFSVolumeLetterInUSB searches again on
        /// the next call.
        /// </summary>
        private static string s_largestNTFSDriveName = null;
        /// <summary>
        /// True for exactly one RecreatePartitions run after RestartPartitionRecreatingProcess;
        /// that run's finally block resets it. It changes which existing partitions are kept, lets
        /// every remaining entry be created, and skips the temporary-partition and shrink step.
        /// </summary>
        private static bool s_isPostRecreatingProc = false;
        /// <summary>
        /// Holds the clean-disk decision of the last RecreatePartitions run; when it is true on a
        /// RAM-disk boot, the next RestartPartitionRecreatingProcess call only clears it.
        /// </summary>
        private static bool s_skipPostRecreatingProcForCloudSos = false;
        
        /// <summary>
        /// Raised with a status and a per-stage percentage during preparation and deletion, and
        /// with created and total partition counts during creation.
        /// </summary>
        public event OSRIPartitioningEventHandler OnRecreating;

        public OSRIPartitionWrapper()
        {
            // An empty handler is always subscribed, so the direct OnRecreating(...) invocations
            // in this class never hit a null delegate when no caller has subscribed.
            OnRecreating += new OSRIPartitioningEventHandler(OSRIPartitionWrapper_OnRecreating);
        }

        /// <summary>
        /// Prepares a second recreation pass: it arms s_isPostRecreatingProc and drops the letter
        /// map, so the next indexer access calls CreatePartitions again. On a RAM-disk boot after a
        /// run that cleaned the whole disk, the call is used up by clearing the skip flag and
        /// changes nothing else.
        /// </summary>
        public static void RestartPartitionRecreatingProcess()
        {
            if (SOSSession.IsBootDriveRamDisk && s_skipPostRecreatingProcForCloudSos)
            {
                s_skipPostRecreatingProcForCloudSos = false;
                LogWrapper.Logger.Info(LOG_CONTENT_PREFIX + "No Need to Restart Partition Recreating Process!");
                return;
            }
            LogWrapper.Logger.Info(LOG_CONTENT_PREFIX + "Restart Partition Recreating Process.");
            s_isPostRecreatingProc = true;
            if (null != s_specialPartitions)
            {
                s_specialPartitions.Clear();
                s_specialPartitions = null;
            }
        }

        /// <summary>
        /// Image size in bytes set through SetOnboxCloudRestoreRequitedSize. Zero means no preset:
        /// FormatPartitionSchemas then gives the reader no IMAGE size, and GetOnbox_RequiredSize
        /// asks only for the 3 GiB margin.
        /// </summary>
        private static long s_onboxRequiredSize = 0;

        /// <summary>
        /// The value is read during recreation by FormatPartitionSchemas and GetOnbox_RequiredSize,
        /// so it only affects runs started after this call.
        /// </summary>
        public static void SetOnboxCloudRestoreRequitedSize(long lSizeInBytes)
        {
            s_onboxRequiredSize = lSizeInBytes;
            LogWrapper.Logger.Info(LOG_CONTENT_PREFIX + string.Format("SetOnboxCloudRestoreRequitedSize = {0} ({1})", 
                lSizeInBytes,
                FileUtils.GetFileSizeDisplayName(lSizeInBytes)));
        }
        /// <summary>
        /// Reports whether the last recreation recorded a letter for the type. It never starts a
        /// recreation, so it returns false before the first indexer access and after
        /// RestartPartitionRecreatingProcess.
        /// </summary>
        public static bool HasPartition(PartitionType argPartitionType)
        {
            if (null == s_specialPartitions)
                return false;

            if (true == s_specialPartitions.ContainsKey(argPartitionType))
                return true;
            
            return false;
        }

        /// <summary>
        /// Returns the cached USB NTFS root and searches only when the cache is empty. diskNo holds
        /// the USB disk number only when a search ran in this call; a cached hit leaves it at -1.
        /// </summary>
        public string GetNTFSVolumeLetterInUSB(string argBootableUSBDriveName, out int diskNo)
        {
            diskNo = -1;
            if (string.IsNullOrEmpty(s_largestNTFSDriveName))
                diskNo = GetLargestNTFSVolumeLetterInUSB(argBootableUSBDriveName);

            return s_largestNTFSDriveName;
        }

        private void OSRIPartitionWrapper_OnRecreating(object sender, OSRIPartitioningEventArgs e)
        {
        }

        /// <summary>
        /// Returns the root path, such as E:\, of a reserved partition and runs the whole
        /// recreation on first use. It throws OSRIApplySchemaException when recreation fails or
        /// when the type received no letter.
        /// </summary>
        public string this[PartitionType argPartitionType]
        {
            get 
            {
                if (null == s_specialPartitions)
                {
                    // A false result throws here even if RecreatePartitions had already put a
                    // partly filled dictionary into the map.
                    if (!CreatePartitions())
                        throw new OSRIApplySchemaException("Recreating partition failed.");
                }

                if (null == s_specialPartitions)
                    throw new OSRIApplySchemaException("Recreating partition failed.");

                if (s_specialPartitions.ContainsKey(argPartitionType))
                    return s_specialPartitions[argPartitionType] + ":\\";
                else
                    throw new OSRIApplySchemaException(string.Format("Special partition {0} was not found after the partition recreation.", 
                        argPartitionType.ToString()));
            }
        }

        /// <summary>
        /// Runs one recreation: it finds and parses the schema, picks a layout, recreates
        /// partitions on the detected disk and then completes the letter map from what is on the
        /// disk. It returns false when the schema is missing or unparsable or when
        /// RecreatePartitions fails; GetLocalSchemaPath can still throw when no USB NTFS volume is
        /// found.
        /// </summary>
        public bool CreatePartitions()
        {
            LogWrapper.Logger.Info(LOG_CONTENT_PREFIX + "Starts recreating partition.");
            // Percentages are per status stage, so Preparing reports 100 before Translating starts
            // again at 5.
            OnRecreating(this, new OSRIPartitioningEventArgs(
                OSRIPartitioningStatus.Praparing,
                100));
            bool bRes = false;
            string strSchemaPath = string.Empty;
            
            OnRecreating(this, new OSRIPartitioningEventArgs(
                OSRIPartitioningStatus.Translating,
                5));
            
            PartitionManifestParser partitionParser = new PartitionManifestParser();
            
            //Workout the local path where partition schema should be stored.
            //  Situation 1: Local Windows SOS.
            //  Situation 2: SOS is running off USB, and OSRI can be successfully applied in USB mode for USB stick. 
            //  Situation 3: Cloud SOS
            
            if ((true == GetLocalSchemaPath(out strSchemaPath)))
            {
                OnRecreating(this, new OSRIPartitioningEventArgs(
                OSRIPartitioningStatus.Translating,
                45));
                LogWrapper.Logger.Info(LOG_CONTENT_PREFIX + string.Format("Partition schema was downloaded successfully to {0}.",
                    strSchemaPath));
                // A parse failure returns false before any disk is touched.
                if (!partitionParser.Parse(strSchemaPath, SchemaCondition.None, SchemaMode.None))
                    return bRes;
            }
            else
            {
                LogWrapper.Logger.Error(LOG_CONTENT_PREFIX + "System didn't find any partition schema, cannot continue without partition schema file.");
                return bRes;
            }

            OnRecreating(this, new OSRIPartitioningEventArgs(
                OSRIPartitioningStatus.Translating,
                100));
            // GetDiskLayoutIndex returns 0 when no layout matches, so the first layout in the
            // manifest is the fallback.
            int idxLayout = GetDiskLayoutIndex(partitionParser.DisklayoutsData.DisklayoutList);

            // s_specialPartitions itself is the out argument, so RecreatePartitions replaces it
            // with a new empty dictionary before any disk work. After a failure the map stays
            // non-null with whatever was recorded, and later indexer calls read that map instead
            // of recreating.
            if (RecreatePartitions(partitionParser.DisklayoutsData.DisklayoutList[idxLayout].PartionList, out s_specialPartitions))
            {
                OSRIPartitionCollection.Clean(); 
                // The collection is built after recreation, so the lookups below describe the disk
                // in its new state. Each type is filled only when missing, so letters recorded
                // during recreation take precedence, and the recovery type is taken from the
                // partition carrying the recovery-tools reserved name.
                OSRIPartitionCollection currentOSRIPartitions = new OSRIPartitionCollection((uint)OSRIPartitionWrapper.s_targetDiskNumber);
                //Attach ESP and DSP in case we didn't do any write to disk.
                if (!s_specialPartitions.ContainsKey(PartitionType.ESP) && currentOSRIPartitions.ContainsPartition(ReservedPartitionNames.ESP))
                    s_specialPartitions.Add(PartitionType.ESP, currentOSRIPartitions[ReservedPartitionNames.ESP].DriveLetter);
                if (!s_specialPartitions.ContainsKey(PartitionType.DSP) && currentOSRIPartitions.ContainsPartition(ReservedPartitionNames.DSP))
                    s_specialPartitions.Add(PartitionType.DSP, currentOSRIPartitions[ReservedPartitionNames.DSP].DriveLetter);
                if (!s_specialPartitions.ContainsKey(PartitionType.IMAGE) && currentOSRIPartitions.ContainsPartition(ReservedPartitionNames.IMAGE))
                    s_specialPartitions.Add(PartitionType.IMAGE, currentOSRIPartitions[ReservedPartitionNames.IMAGE].DriveLetter);
                if (!s_specialPartitions.ContainsKey(PartitionType.OS) && currentOSRIPartitions.ContainsPartition(ReservedPartitionNames.OS))
                    s_specialPartitions.Add(PartitionType.OS, currentOSRIPartitions[ReservedPartitionNames.OS].DriveLetter);
                if (!s_specialPartitions.ContainsKey(PartitionType.RECOVERY_IMAGE) && currentOSRIPartitions.ContainsPartition(ReservedPartitionNames.WINRETOOLS))
                    s_specialPartitions.Add(PartitionType.RECOVERY_IMAGE, currentOSRIPartitions[ReservedPartitionNames.WINRETOOLS].DriveLetter);

                for(int i = 0; i < s_specialPartitions.Keys.Count; i++)
                {
                    PartitionType type = new List<PartitionType>(s_specialPartitions.Keys)[i];
                    LogWrapper.Logger.Info(LOG_CONTENT_PREFIX + string.Format("Partition {0}'s letter is {1}.", type, s_specialPartitions[type]));
                }

                bRes = true;
            }
            else
            {
                LogWrapper.Logger.Error(LOG_CONTENT_PREFIX + string.Format("Recreate partition failed with disk layout {0} in the partition schema.", idxLayout));
            }

            return bRes;
        }

        /// <summary>
        /// Chooses where the schema must be. It uses the download folder's Config subfolder when
        /// the boot drive is not external or when the boot drive or its second partition is
        /// read-only; otherwise it uses OSRI\Config on the largest-free NTFS volume of the boot USB
        /// disk. It returns false when the file is absent and throws when no such NTFS volume is
        /// found.
        /// </summary>
        private bool GetLocalSchemaPath(out string schemaLocalPath)
        {
            schemaLocalPath = string.Empty;
            if (!SOSSession.IsBootDriveExternal || SOSSession.IsSecondPartitionReadOnly || SOSSession.IsBootDriveReadOnly)
            {
                schemaLocalPath = Path.Combine(ProgramsInfo.CloudSOSDefaultDownloadPath, SCHEMA_PATH_IN_RAM);
                if (!File.Exists(schemaLocalPath))
                {
                    return false;
                }
            }
            else
            {
                //Locate bootmgr drive
                int diskNo;
                string bootablePath = PartitionInfoMng.GetSourceDrive(); 
                string ntfsLetter = GetNTFSVolumeLetterInUSB(bootablePath, out diskNo);
                if (string.IsNullOrEmpty(ntfsLetter))
                    throw new Exception("System cannot find the Cloud SOS USB while doing cloud restore.");

                // ntfsLetter already ends in a colon and backslash, so Path.Combine yields a path
                // such as E:\OSRI\Config\partition_schema_manifest.xml.
                schemaLocalPath = Path.Combine(ntfsLetter,
                                               "OSRI",
                                               "Config",
                                               SCHEMA_XML_FILE_NAME);
                if (!File.Exists(schemaLocalPath))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Among layouts with a MinVersion, picks the one with the largest version that does not
        /// exceed the executing assembly's version. Example: assembly 2.5 with layouts 1.0, 2.0 and
        /// 3.0 gives the 2.0 layout. Unparsable versions are skipped. IsDefault decides only when
        /// no layout has any MinVersion, and every miss ends at index 0.
        /// </summary>
        private int GetDiskLayoutIndex(List<Disklayout> diskLayouts)
        {
            int nResult = -1;

            IEnumerable<Disklayout> versionLayouts = diskLayouts.Where(layout => false == String.IsNullOrEmpty(layout.MinVersion));

            if (null != versionLayouts && versionLayouts.Count() > 0)
            {
                Version OSRIVersion = Assembly.GetExecutingAssembly().GetName().Version;
                Version matchedVersion = null;

                foreach (Disklayout versionLayout in versionLayouts)
                {
                    Version layoutVersion = null;

                    if (Version.TryParse(versionLayout.MinVersion, out layoutVersion))
                    {
                        // A candidate wins only if it is newer than the best match so far.
                        // FindIndex then returns the first layout whose MinVersion string equals
                        // it ignoring case, so duplicate MinVersion strings resolve to the
                        // earliest layout.
                        if (OSRIVersion >= layoutVersion && (null == matchedVersion || layoutVersion > matchedVersion))
                        {
                            //match the least qualified but largest version;
                            nResult = diskLayouts.FindIndex(
                                layout => string.Equals(layout.MinVersion, versionLayout.MinVersion, StringComparison.InvariantCultureIgnoreCase));
                            matchedVersion = layoutVersion;
                        }
                    }
                }
            }
            else
            {
                nResult = diskLayouts.FindIndex(layout => layout.IsDefault == true);
            }

            if (-1 == nResult)
                nResult = 0;

            return nResult;
        }

        /// <summary>
        /// Example: with s_onboxRequiredSize at 10 GiB the result is 13 GiB. RecreatePartitions
        /// uses it as the minimum size for reusing an existing IMAGE partition, unless the schema's
        /// IMAGE entry has its own positive size.
        /// </summary>
        private ulong GetOnbox_RequiredSize()
        {
            ulong lvRequiredSize =  (ulong)s_onboxRequiredSize + ONBOX_IMAGE_PARTITION_BUFFER_SIZE;
            LogWrapper.Logger.Info(LOG_CONTENT_PREFIX + "System needs to have an Image partition of size " + FileUtils.GetFileSizeDisplayName((long)lvRequiredSize));

            return lvRequiredSize;
        }

        /// <summary>
        /// Applies the laid-out schema to the disk given by OSRIDiskDetector.CurrentDiskNumber and
        /// records reserved partition letters in argSpecialPartitions. On a local boot, or a
        /// RAM-disk boot that does not clean, it keeps reserved partitions already present and
        /// rebuilds the rest. On an external boot, or a RAM-disk boot that cleans, it clears the
        /// disk and creates everything. Any exception is logged and yields false, and
        /// s_isPostRecreatingProc is reset on every exit.
        /// </summary>
        private bool RecreatePartitions(List<PartitionSchema> partitionSchemas, out Dictionary<PartitionType, string> argSpecialPartitions)
        {
            bool bRet = false;
            argSpecialPartitions = null;
            // When CreatePartitions calls this, the out argument is s_specialPartitions itself, so
            // this assignment replaces the static map immediately.
            argSpecialPartitions = new Dictionary<PartitionType, string>();
            try
            {
                List<Disk> aryAllDisks = DiskUtils.GetAllDisks();
                // A null list stops here; an empty list reaches the search below and ends in the
                // disk-not-found case.
                if (null == aryAllDisks)
                {
                    LogWrapper.Logger.Info(LOG_CONTENT_PREFIX + string.Format("No disks on the target machine so that the recreation of partition cannot be continued."));
                    return false;
                }

                int? nDiskNumber = OSRIDiskDetector.CurrentDiskNumber();
                Disk resultDisk = null;

                if (null == nDiskNumber)
                {
                    LogWrapper.Logger.Info(LOG_CONTENT_PREFIX + string.Format("No disks are chosen to perform the OSRI."));
                    return false;
                }

                // Matches by disk number only; the choice of disk was already made by
                // OSRIDiskDetector.
                for (int i = 0; i < aryAllDisks.Count; i++)
                {
                    if (nDiskNumber.Value == aryAllDisks[i].Number)
                    {
                        resultDisk = aryAllDisks[i];
                        break;
                    }
                }

                if (null == resultDisk)
                {
                    LogWrapper.Logger.Error(LOG_CONTENT_PREFIX + string.Format("Unable to find a disk that meets size criteria."));
                    return false;
                }
                
                int nResultDiskNumber = (int)resultDisk.Number;
                OSRIPartitionWrapper.s_targetDiskNumber = nResultDiskNumber;
                
                OnRecreating(this, new OSRIPartitioningEventArgs(
                    OSRIPartitioningStatus.Deleting, 
                    10));
                // Snapshot of the disk before any deletion. The keep decisions below read sizes,
                // offsets, letters and partition numbers from it.
                OSRIPartitionCollection currentOSRIPartitions = new OSRIPartitionCollection((uint)nResultDiskNumber);

                //It creates OS partition itself, we shouldn't let Microsoft create this drive.
                PartitionSchema winReTools = partitionSchemas.FirstOrDefault(pc => String.Equals(pc.Label, ReservedPartitionNames.WINRETOOLS, StringComparison.InvariantCultureIgnoreCase));
                // The recovery-tools entry is taken out of the schema, so it is never created
                // here; an existing one is only kept or deleted further down. When FirstOrDefault
                // finds nothing, Remove(null) leaves the list unchanged.
                partitionSchemas.Remove(winReTools);

                //1. Calculate the total size
                FormatPartitionSchemas(partitionSchemas, currentOSRIPartitions);

                //2. Format partitions
                long lngDiskSize = Convert.ToInt64(resultDisk.Size); 
                long lngUnallocatedSpace = 0;
                
                // FormatPartitionSchemas must run first, because it rewrites each schema Size into
                // a plain byte count that FormatPartitions parses with Convert.ToInt64.
                // lngUnallocatedSpace receives the size of a SHRINK entry, which the clean-disk
                // branch leaves free.
                List<Partition> partitions = FormatPartitions(partitionSchemas, lngDiskSize, nResultDiskNumber, out lngUnallocatedSpace);

                bool bCleanDisk = false;
                // Only a first pass on a RAM-disk boot can choose to clean. The disk is cleaned
                // when the existing ESP or DSP fails the cloud-SOS ownership check on the
                // collection.
                if (SOSSession.IsBootDriveRamDisk && !s_isPostRecreatingProc)
                {
                    bCleanDisk = (!currentOSRIPartitions.IsTorritixPartitionForCloudSos(ReservedPartitionNames.ESP) ||
                                 !currentOSRIPartitions.IsTorritixPartitionForCloudSos(ReservedPartitionNames.DSP));
                    LogWrapper.Logger.Info(string.Format("Should we clean the disk for cloud SOS? {0}", bCleanDisk));
                }

                // Every run overwrites this flag, so a later RestartPartitionRecreatingProcess on
                // a RAM-disk boot is skipped, once, only after a cleaning run.
                s_skipPostRecreatingProcForCloudSos = bCleanDisk;

                OnRecreating(this, new OSRIPartitioningEventArgs(
                    OSRIPartitioningStatus.Deleting, 
                    20));

                //3. Re-write disk with new partitions;
                string msgWriteDisk = string.Empty;

                // Keep-and-rebuild branch: existing reserved partitions may survive, and only the
                // missing ones are created.
                if (SOSSession.IsBootDriveLocal || (SOSSession.IsBootDriveRamDisk && !bCleanDisk))
                {
                    ulong lvPredictedImageSize = 0;
                    // The required IMAGE size is the on-box requirement plus the margin, replaced
                    // by the laid-out IMAGE entry's size when that size is positive.
                    ulong lvRequiredSize = GetOnbox_RequiredSize();
                    Partition imageSchema = partitions.FirstOrDefault(p => 
                        string.Equals(p.Label, ReservedPartitionNames.IMAGE, StringComparison.InvariantCultureIgnoreCase));
                    if (null != imageSchema && imageSchema.Size > 0)
                        lvRequiredSize = (ulong)imageSchema.Size;
                    LogWrapper.Logger.Info(LOG_CONTENT_PREFIX + "OSRI requires Image partition to have at least " + FileUtils.GetFileSizeDisplayName((long)lvRequiredSize) + ".");

                    if (currentOSRIPartitions.ContainsPartition(ReservedPartitionNames.IMAGE))
                    {
                        lvPredictedImageSize = (ulong)currentOSRIPartitions[ReservedPartitionNames.IMAGE].Size;
                        LogWrapper.Logger.Info(LOG_CONTENT_PREFIX + "The total size of existing Image partition is " + FileUtils.GetFileSizeDisplayName((long)lvPredictedImageSize));
                    }
                    else
                    {
                        LogWrapper.Logger.Info(LOG_CONTENT_PREFIX + "There is no Image partition on target disk.");
                    }

                    // Despite its name, this list holds partition numbers to keep.
                    // RemovePartitionsForRecreating deletes every other partition on the disk, and
                    // RemovePreCreatingPartitions also spares them. Adding an entry therefore
                    // means the existing partition survives, its schema entry is dropped from
                    // creation, and its letter is usually recorded.
                    List<int> partitionsToDelete = new List<int>();
                    bool bIsPredictedPartitionToClean = false;
                    // Sum of the schema sizes of kept DSP and IMAGE entries, later subtracted from
                    // the space the new partitions need.
                    long totalSpaceRemovedInRecreating = 0;
                    // Walks backwards so that RemoveAt(i) never shifts an entry not yet visited.
                    for (int i = partitions.Count - 1; i >= 0; i--)
                    {
                        // An existing DSP is always kept, and its schema size is counted as space
                        // that no longer has to be found.
                        if (0 == String.Compare(partitions[i].Label, ReservedPartitionNames.DSP, true))
                        {
                            if (true == currentOSRIPartitions.ContainsPartition(ReservedPartitionNames.DSP))
                            {
                                totalSpaceRemovedInRecreating += partitions[i].Size;
                                partitions.RemoveAt(i);
                                argSpecialPartitions[PartitionType.DSP] = currentOSRIPartitions[ReservedPartitionNames.DSP].DriveLetter;
                                partitionsToDelete.Add(currentOSRIPartitions[ReservedPartitionNames.DSP].PartitionIndex);
                                LogWrapper.Logger.Info(LOG_CONTENT_PREFIX + "DSP has been removed from partition sehema.");
                            }
                        }
                        else if (0 == String.Compare(partitions[i].Label, ReservedPartitionNames.ESP, true))
                        {
                            // An existing ESP is always kept, but unlike DSP its schema size is
                            // not added to totalSpaceRemovedInRecreating.
                            if (true == currentOSRIPartitions.ContainsPartition(ReservedPartitionNames.ESP))
                            {
                                partitions.RemoveAt(i);
                                argSpecialPartitions[PartitionType.ESP] = currentOSRIPartitions[ReservedPartitionNames.ESP].DriveLetter;
                                partitionsToDelete.Add(currentOSRIPartitions[ReservedPartitionNames.ESP].PartitionIndex);
                                LogWrapper.Logger.Info(LOG_CONTENT_PREFIX + "ESP has been removed from partition sehema.");
                            }
                        }
                        else if (String.Compare(partitions[i].Label, ReservedPartitionNames.IMAGE, true) == 0)
                        {
                            // IMAGE is kept on a post pass, or on a first pass when a DSP exists
                            // and the existing IMAGE is at least lvRequiredSize. Keeping it sets
                            // bIsPredictedPartitionToClean, which on a first pass leads to the
                            // early return after deletion and makes an owned recovery-tools
                            // partition survive.
                            if ((lvRequiredSize <= lvPredictedImageSize && currentOSRIPartitions.ContainsPartition(ReservedPartitionNames.DSP))
                                || s_isPostRecreatingProc)
                            {
                                totalSpaceRemovedInRecreating += partitions[i].Size;
                                partitions.RemoveAt(i);
                                argSpecialPartitions[PartitionType.IMAGE] = currentOSRIPartitions[ReservedPartitionNames.IMAGE].DriveLetter;
                                partitionsToDelete.Add(currentOSRIPartitions[ReservedPartitionNames.IMAGE].PartitionIndex);
                                bIsPredictedPartitionToClean = true;
                                LogWrapper.Logger.Info(LOG_CONTENT_PREFIX + "Image has been removed from partition sehema.");
                            }
                        }
                        else if (String.Compare(partitions[i].Label, ReservedPartitionNames.OS, true) == 0)
                        {
                            // A first pass keeps any existing OS partition. A post pass keeps it
                            // only for an in-place backup on a local boot, or when IsUSMT is set
                            // without the external device in use. Otherwise the OS entry stays in
                            // the schema, and the existing OS partition is deleted and recreated.
                            bool isNeedRemovePartition = SOSSession.IsBootDriveLocal && CloudOSRIWrapper.Instance.IsInplaceBackup;
                            isNeedRemovePartition |= DataMigration.Instance.IsUSMT && !DataMigration.Instance.IsExternalDeviceUsed;

                            LogWrapper.Logger.Info("Use USMT: " + DataMigration.Instance.IsUSMT +
                                ", USMT contents on main OS: " + DataMigration.Instance.IsExternalDeviceUsed);

                            if (currentOSRIPartitions.ContainsPartition(ReservedPartitionNames.OS) && (isNeedRemovePartition || !s_isPostRecreatingProc))
                            {
                                //We won't remove OS partition, if we are doing post-backup recreating.
                                partitions.RemoveAt(i);
                                partitionsToDelete.Add(currentOSRIPartitions[ReservedPartitionNames.OS].PartitionIndex);
                                argSpecialPartitions[PartitionType.OS] = currentOSRIPartitions[ReservedPartitionNames.OS].DriveLetter;
                                LogWrapper.Logger.Info(LOG_CONTENT_PREFIX + "OS has been removed from partition sehema.");
                            }

                        }
                        else if (String.Compare(partitions[i].Label, ReservedPartitionNames.MSR, true) == 0)
                        {
                            // An existing MSR is kept only if an existing OS is also present. On a
                            // post pass where the OS entry is still to be created and the existing
                            // MSR starts at or after the existing OS, the loop moves on without
                            // keeping it, so the MSR schema entry stays for creation.
                            if (currentOSRIPartitions.ContainsPartition(ReservedPartitionNames.OS) && currentOSRIPartitions.ContainsPartition(ReservedPartitionNames.MSR))
                            {
                                if (s_isPostRecreatingProc && partitions.Exists(p => string.Equals(p.Label, ReservedPartitionNames.OS, StringComparison.InvariantCultureIgnoreCase)))
                                {
                                    if (currentOSRIPartitions[ReservedPartitionNames.MSR].Offset >= currentOSRIPartitions[ReservedPartitionNames.OS].Offset)
                                    {
                                        //If we have MSR in the another new partition and we're doing post-back image deploy, then
                                        //don't delete the original MSR partition.
                                        //Because System May Use the MSR partition after the post back.
                                        continue;
                                    }
                                }
                                partitions.RemoveAt(i);
                                partitionsToDelete.Add(currentOSRIPartitions[ReservedPartitionNames.MSR].PartitionIndex);
                                LogWrapper.Logger.Info(LOG_CONTENT_PREFIX + "MSR has been removed from partition sehema.");
                            }
                        }
                    }

                    //Remove winre if it belongs to us
                    bool bWinreNeedBeDeleted = false;
                    // The recovery-tools partition is considered only when it exists and passes
                    // the cloud-SOS ownership check. A post pass keeps it when no OS entry is left
                    // to create; a first pass keeps it when the IMAGE was kept. Otherwise it is
                    // deleted with the rest.
                    if (currentOSRIPartitions.ContainsPartition(ReservedPartitionNames.WINRETOOLS)
                        && currentOSRIPartitions.IsTorritixPartitionForCloudSos(ReservedPartitionNames.WINRETOOLS))
                    {
                        if (s_isPostRecreatingProc)
                        {
                            bWinreNeedBeDeleted = !partitions.Any(par 
                                => string.Equals(par.Label, ReservedPartitionNames.OS, StringComparison.InvariantCultureIgnoreCase));
                        }
                        else
                        {
                            bWinreNeedBeDeleted = bIsPredictedPartitionToClean;
                        }
                    }

                    if (bWinreNeedBeDeleted)
                    {
                        partitionsToDelete.Add(currentOSRIPartitions[ReservedPartitionNames.WINRETOOLS].PartitionIndex);
                        argSpecialPartitions[PartitionType.RECOVERY_IMAGE] = currentOSRIPartitions[ReservedPartitionNames.WINRETOOLS].DriveLetter;
                        LogWrapper.Logger.Info(LOG_CONTENT_PREFIX + "WinreTools has been removed from partition sehema.");
                    }


                    OnRecreating(this, new OSRIPartitioningEventArgs(
                        OSRIPartitioningStatus.Deleting,
                        50));

                    // Deletes every partition on the disk except the kept numbers collected above.
                    RemovePartitionsForRecreating((uint)nResultDiskNumber, partitionsToDelete);

                    // A first pass that reused the IMAGE stops right after deletion. No partitions
                    // are created now, the OS letter is recorded if an OS exists, and creation is
                    // left to a later pass.
                    if (bIsPredictedPartitionToClean && !s_isPostRecreatingProc)
                    {
                        LogWrapper.Logger.Info(LOG_CONTENT_PREFIX + "System will be pending for OSRI download and them to process partition recreation.");
                        if (currentOSRIPartitions.ContainsPartition(ReservedPartitionNames.OS))
                            argSpecialPartitions[PartitionType.OS] = currentOSRIPartitions[ReservedPartitionNames.OS].DriveLetter;
                        return true;
                    }

                    OnRecreating(this, new OSRIPartitioningEventArgs(
                        OSRIPartitioningStatus.Deleting,
                        100));

                    // A new collection is built after deletion, so the free-space figure below is
                    // taken from the disk in its new state.
                    OSRIPartitionCollection.Clean(); 
                    currentOSRIPartitions = new OSRIPartitionCollection((uint)nResultDiskNumber);

                    LogWrapper.Logger.Info(LOG_CONTENT_PREFIX + string.Format("System's got {0} partitions from schema, and is going to format disk {1} in order to recreate these partitions on it.",
                        partitions.Count, nResultDiskNumber));
                    
                    string NewVolumeLetter = string.Empty;

                    //Locate Pre-Creating Offset
                    long lngPreCreatingOffset = GetPreCreatingOffset(partitions);
                    // On a first pass only entries at or after the pre-creating offset are
                    // created. Their total schema size, minus kept DSP and IMAGE sizes, is the
                    // space that must be free.
                    long lngPreCreatingRequiredSize = GetPreCreatingSpaceInBytes(partitions, lngPreCreatingOffset);

                    // Example: entries after the offset total 40 GiB and a kept DSP entry was 5
                    // GiB, so 35 GiB must be available.
                    long lngAdditionalSizeRequired = lngPreCreatingRequiredSize - totalSpaceRemovedInRecreating;
                    long lngUnallocatedSize = currentOSRIPartitions.GetUserAffectedUnallocatedFreeSpaceSizeInBytes();
                    LogWrapper.Logger.Info(LOG_CONTENT_PREFIX + string.Format("lngUnallocatedSize: {0}, lngPreCreatingRequiredSize: {1}, lngPreCreatingTotalRequiredSize: {2}",
                        lngUnallocatedSize,
                        lngAdditionalSizeRequired,
                        lngPreCreatingRequiredSize));

                    //Before creating partitions, we have to build a temp partition or shrink 
                    if (!s_isPostRecreatingProc)
                    {
                        // Surplus free space is taken by a temporary primary partition of exactly
                        // the excess. Example: 50 GiB free and 35 GiB needed gives a 15 GiB
                        // partition, leaving 35 GiB unallocated.
                        if (lngUnallocatedSize > lngAdditionalSizeRequired)
                        {
                            LogWrapper.Logger.Info(LOG_CONTENT_PREFIX + "Now creating temporary partition.");
                            PartitionUtils.CreatePrimaryPartition((uint)nResultDiskNumber, (ulong)(lngUnallocatedSize - lngAdditionalSizeRequired), true);
                        }
                        else if (lngUnallocatedSize < lngAdditionalSizeRequired)
                        {
                            // On a shortfall, unkept partitions before the offset are deleted
                            // first and their sizes added to the free figure. If still short, the
                            // last basic data partition is shrunk by the difference; if there is
                            // now too much, the excess is filled as above. Equal amounts need no
                            // step.
                            RemovePreCreatingPartitions((uint)nResultDiskNumber, (ulong)lngPreCreatingOffset, partitionsToDelete, ref lngUnallocatedSize);
                            if (lngUnallocatedSize < lngAdditionalSizeRequired)
                            {
                                //If we are a local SOS, and OSRI can not be apply with any partitions that we can remove to make enough sapce for new schema. 
                                //That means a partition from another OS has to be removed.
                                //And we should always remove the last basic data partition.
                                ChangeSizeForLastBasicDataPartition((uint)nResultDiskNumber, (ulong)lngPreCreatingOffset, lngAdditionalSizeRequired - lngUnallocatedSize, false);
                            }
                            else if (lngUnallocatedSize > lngAdditionalSizeRequired)
                            {
                                LogWrapper.Logger.Info(LOG_CONTENT_PREFIX + "Now creating temporary partition.");
                                PartitionUtils.CreatePrimaryPartition((uint)nResultDiskNumber, (ulong)(lngUnallocatedSize - lngAdditionalSizeRequired), true);
                            }
                        }
                    }

                    LogWrapper.Logger.Info(LOG_CONTENT_PREFIX + "Now start to create partitions from the schema setting.");
                    for (int i = 0; i < partitions.Count; i++)
                    {
                        // A post pass creates every remaining entry; a first pass skips entries
                        // whose laid-out offset lies before the pre-creating offset.
                        if (s_isPostRecreatingProc || partitions[i].Offset >= lngPreCreatingOffset)
                        {
                            bool bNeedAssignLetters = false;

                            if (string.IsNullOrEmpty(partitions[i].Label))
                            {
                                LogWrapper.Logger.Warn(LOG_CONTENT_PREFIX +
                                    "System found that one partition in schema doesn't have its label specified.");
                            }
                            else if (true == IsSpecialPartition(partitions[i]))
                            {
                                bNeedAssignLetters = true;
                                LogWrapper.Logger.Info(LOG_CONTENT_PREFIX + string.Format("System will assign letter for partition {0}.", partitions[i].Label));
                            }
                            else
                            {
                                LogWrapper.Logger.Info(LOG_CONTENT_PREFIX + string.Format("System will not assign letter for partition {0}, because it was not viewed as a special partition.", partitions[i].Label));
                            }

                            ulong lngCurrentAllocatedSize = (ulong)partitions[i].Size;
                            // The last entry in the list gets 0 instead of its schema size, even
                            // when the offset test skipped other entries.
                            if (i == partitions.Count - 1)
                                lngCurrentAllocatedSize = 0;

                            // convertToGpt is false in this branch. A RAW entry is created but not
                            // formatted, so it gets no letter.
                            BuildPartition(partitions[i],
                                (FileSystem.RAW == partitions[i].FileSystem ? false : true),
                                bNeedAssignLetters,
                                lngCurrentAllocatedSize,
                                ref NewVolumeLetter,
                                false);

                            if (bNeedAssignLetters)
                            {
                                PartitionType type = PartitionInfoMng.GetPartitionType(partitions[i].Label);
                                if (PartitionType.ERROR != type)
                                {
                                    if (null == argSpecialPartitions)
                                        argSpecialPartitions = new Dictionary<PartitionType, string>();
                                    // Dictionary.Add throws ArgumentException for a type already
                                    // in the map, and the outer catch then makes the whole run
                                    // return false.
                                    argSpecialPartitions.Add(type, NewVolumeLetter);
                                }
                            }

                            OnRecreating(this, new OSRIPartitioningEventArgs(i + 1, partitions.Count));
                            LogWrapper.Logger.Info(LOG_CONTENT_PREFIX + "OSRI has successfully created partition " + partitions[i].Label + " on drive " + NewVolumeLetter + " for on-box cloud restore process.");
                        }
                    }

                    OSRIPartitionCollection.Clean();  //We need to ensure changes are commited before re-create a new OSRI partition. 
                    currentOSRIPartitions = new OSRIPartitionCollection((uint)nResultDiskNumber);

                    LogWrapper.Logger.Info(LOG_CONTENT_PREFIX + "End to create partitions from the schema setting.");

                    //Check left usable space and combine it to the last partition
                    lngUnallocatedSize = currentOSRIPartitions.GetUserAffectedUnallocatedFreeSpaceSizeInBytes();

                    // Free space left after creation is added to the last basic data partition on
                    // the disk.
                    if (lngUnallocatedSize > 0)
                    {
                        LogWrapper.Logger.Info(string.Format("{0}Still has unallocated space with size {1}. Now start to combined it to last basic data partition.", LOG_CONTENT_PREFIX, lngUnallocatedSize));
                        ChangeSizeForLastBasicDataPartition((uint)nResultDiskNumber, (ulong)lngPreCreatingOffset, lngUnallocatedSize, true);
                    }

                    LogWrapper.Logger.Info(LOG_CONTENT_PREFIX + "OSRI has finished the process on disk partitioning for on-box cloud restore.");
                }
                else if (SOSSession.IsBootDriveExternal || (SOSSession.IsBootDriveRamDisk && bCleanDisk))
                {
                    // Clean-disk branch: the whole disk is cleared and every schema entry is
                    // created in order, so no existing partition is kept.
                    LogWrapper.Logger.Info(LOG_CONTENT_PREFIX + 
                        string.Format("System's got {0} partitions from schema, and is going to format disk {1} in order to recreate these partitions on it.",
                        partitions.Count, nResultDiskNumber));
                    OnRecreating(this, new OSRIPartitioningEventArgs(
                        OSRIPartitioningStatus.Deleting, 
                        35));


                    // Remembers the existing DSP's letter under its reserved name, so
                    // BuildPartition gives the new DSP the same letter and excludes it from
                    // letters handed to other partitions. Only a value starting with a letter is
                    // stored, and BuildPartition looks it up by the schema label with exact case.
                    Dictionary<string, string> fixedPartitionLetters = new Dictionary<string, string>();
                    if (currentOSRIPartitions.ContainsPartition(ReservedPartitionNames.DSP))
                    {
                        string fixedLetterForDSP = currentOSRIPartitions[ReservedPartitionNames.DSP].DriveLetter;
                        if (!string.IsNullOrEmpty(fixedLetterForDSP) && char.IsLetter(fixedLetterForDSP, 0))
                            fixedPartitionLetters[ReservedPartitionNames.DSP] = fixedLetterForDSP;
                    }

                    OnRecreating(this, new OSRIPartitioningEventArgs(
                        OSRIPartitioningStatus.Deleting,
                        45));

                    // A ClearDisk failure returns false before anything is created.
                    if (!FullyDeleteDisk(nResultDiskNumber, out msgWriteDisk))
                    {
                        LogWrapper.Logger.Error(LOG_CONTENT_PREFIX + msgWriteDisk);
                        return false;
                    }
                    
                    OnRecreating(this, new OSRIPartitioningEventArgs(
                        OSRIPartitioningStatus.Deleting,
                        100));


                    string NewVolumeLetter = string.Empty;
                    for (int i = 0; i < partitions.Count; i++)
                    {
                        bool bNeedAssignLetters = false;

                        if (string.IsNullOrEmpty(partitions[i].Label))
                        {
                            LogWrapper.Logger.Warn(LOG_CONTENT_PREFIX +
                                "System found that one partition in schema doesn't have its label specified.");
                        }
                        else if (true == IsSpecialPartition(partitions[i]))
                        {
                            bNeedAssignLetters = true;
                            LogWrapper.Logger.Info(LOG_CONTENT_PREFIX + string.Format("System will assign letter for partition {0}.", partitions[i].Label));
                        }
                        else
                        {
                            LogWrapper.Logger.Info(LOG_CONTENT_PREFIX + string.Format("System will not assign letter for partition {0}, because it was not viewed as a special partition.", partitions[i].Label));
                        }

                        ulong lngCurrentAllocatedSize = (ulong)partitions[i].Size;
                        // The last entry takes the disk's free space minus the SHRINK reserve.
                        // Example: 100 GiB free and a 10 GiB SHRINK entry give 90 GiB, leaving 10
                        // GiB unallocated.
                        if (i == partitions.Count - 1)
                            lngCurrentAllocatedSize = DiskUtils.GetDiskFreeSizeInBytes((uint)nResultDiskNumber) - (ulong)lngUnallocatedSpace;

                        // convertToGpt is true here, unlike in the keep-and-rebuild branch.
                        BuildPartition(partitions[i],
                            (FileSystem.RAW == partitions[i].FileSystem ? false : true),
                            bNeedAssignLetters,
                            lngCurrentAllocatedSize,
                            ref NewVolumeLetter,
                            true,
                            fixedPartitionLetters);

                        if (bNeedAssignLetters)
                        {
                            PartitionType type = PartitionInfoMng.GetPartitionType(partitions[i].Label);
                            if (PartitionType.ERROR != type)
                            {
                                if (null == argSpecialPartitions)
                                    argSpecialPartitions = new Dictionary<PartitionType, string>();
                                argSpecialPartitions.Add(type, NewVolumeLetter);
                            }
                        }
                        OnRecreating(this, new OSRIPartitioningEventArgs(i + 1, partitions.Count));
                    }
                }

                OnRecreating(this, new OSRIPartitioningEventArgs(
                    partitions.Count,
                    partitions.Count));

                bRet = true;
            }
            catch (Exception exp)
            {
                // Exceptions from any step, including creation failures thrown by BuildPartition,
                // end here and make the result false; by then the disk may already be partly
                // changed.
                LogWrapper.Logger.Error(LOG_CONTENT_PREFIX + exp.Message);
                LogWrapper.Logger.Error(exp.Source);
                LogWrapper.Logger.Error(exp.StackTrace);
            }
            finally
            {
                // Runs on every exit, including early returns, so one
                // RestartPartitionRecreatingProcess call affects exactly one run.
                s_isPostRecreatingProc = false;
            }
            return bRet;
        }

        /// <summary>
        /// Rewrites each schema entry in place, setting FSType to a FileSystem name and Size to a
        /// byte-count string. CALCULATE sizes are resolved through
        /// PartitionCalculatingSettingReader, with an IMAGE preset taken from s_onboxRequiredSize.
        /// It throws OSRIBlankSchemaException on an empty FSType, on a missing GUID outside SHRINK
        /// entries, or on an unlabelled non-RAW CALCULATE entry. The returned total adds
        /// GetMinimalExpandSizeInBytes when any EXPAND entry exists.
        /// </summary>
        private long FormatPartitionSchemas(List<PartitionSchema> partitionSchemas, 
            OSRIPartitionCollection diskPartitions = null)
        {
            Dictionary<string, long> pressetPartitionSize = new Dictionary<string, long>();
            // The IMAGE preset is given to the reader only when a positive on-box size was set.
            if (s_onboxRequiredSize > 0)
                pressetPartitionSize[ReservedPartitionNames.IMAGE] = s_onboxRequiredSize;

            PartitionCalculatingSettingReader reader = new PartitionCalculatingSettingReader(pressetPartitionSize);

            long totalSize = 0;
            bool bHasExpandedPartition = false;
            for (int i = 0; i < partitionSchemas.Count; i++)
            {
                // Convert user-friendly names in the manifest to those the system recognizes.
                string fsType = ToFileSystemTypeString(partitionSchemas[i].FSType);
                bool isBufferSize = false;
                // A leading plus sign marks the size as a buffer that is added to a matched size
                // instead of being replaced by it.
                long size = ToStorageSize(partitionSchemas[i].Size, out isBufferSize);

                string partitionTypeID = string.IsNullOrEmpty(partitionSchemas[i].GUID)
                                         ? string.Empty : partitionSchemas[i].GUID;

                string label = string.IsNullOrEmpty(partitionSchemas[i].Label)
                               ? string.Empty : partitionSchemas[i].Label;

                string partitionTypeName = string.IsNullOrEmpty(partitionSchemas[i].Type)
                                           ? string.Empty : partitionSchemas[i].Type.ToUpper(ENCULTURE);

                string partitionKind = string.IsNullOrEmpty(partitionSchemas[i].Kind)
                                        ? string.Empty : partitionSchemas[i].Kind.ToUpper(ENCULTURE);

                if (string.Empty == partitionTypeID)
                    partitionTypeID = MatchPartitionTypeID(partitionTypeName);

                if (partitionKind == "CALCULATE")
                {
                    /*We need to flush Size from schema with following rules into final formatted Schema*/
                    if (string.Empty == label)
                    {
                        if (fsType.ToUpper(ENCULTURE) == "RAW")
                        {
                            // An unlabelled RAW CALCULATE entry is sized from memory:
                            // GetTotalMemSize times ONE_MB.
                            size = (long)SystemInfo.GetTotalMemSize() * SizeValueConst.ONE_MB;
                        }
                        else
                        {
                            throw new OSRIBlankSchemaException("Label", "Calculate");
                        }
                    }
                    else
                    {
                        long matchedSize = 0;
                        // The matched size applies only when the entry has no Weight, and for a
                        // plain size only when the schema gave 0. Example: +2G with a 10 GiB match
                        // gives 12 GiB, while 5G keeps 5 GiB.
                        if (reader.MatchPartitionSize(label, out matchedSize)
                            && ((!isBufferSize && 0 == size && string.IsNullOrEmpty(partitionSchemas[i].Weight))
                                || (isBufferSize && string.IsNullOrEmpty(partitionSchemas[i].Weight))))
                        {
                            if (isBufferSize)
                            {
                                size += matchedSize;
                            }
                            else
                            {
                                size = matchedSize;
                            }
                        }
                    }
                }
                else if (partitionKind == "EXPAND")
                {
                    bHasExpandedPartition = true;
                }

                totalSize += size;

                // ToFileSystemTypeString returns empty only for an empty FSType, since unknown
                // names become Unknown.
                if (fsType == string.Empty)
                    throw new OSRIBlankSchemaException("FSType", partitionKind);

                if ((partitionKind != "SHRINK") && (partitionTypeID == string.Empty))
                    throw new OSRIBlankSchemaException("GUID", partitionKind);

                partitionSchemas[i].FSType = fsType;
                // FormatPartitions depends on this write-back and parses Size with
                // Convert.ToInt64.
                partitionSchemas[i].Size = size.ToString();

                //DriveLetter and Index don't need to change.
                //Activate doesn't need change.
            }

            if (bHasExpandedPartition)
                totalSize += GetMinimalExpandSizeInBytes();

            return totalSize;
        }

        /// <summary>
        /// Turns normalized schema entries into Partition objects in schema order, sized in bytes
        /// with consecutive offsets starting at 0. EXPAND entries share what is left of the disk,
        /// and SHRINK entries are not created; their size is reported through argRemainUnallocated.
        /// </summary>
        private List<Partition> FormatPartitions(List<PartitionSchema> partitionSchemas, long argTotalDiskSizeInByte, 
                                                int argDiskNumber, out long argRemainUnallocated)
        {
            argRemainUnallocated = 0;
            List<Partition> partitions = new List<Partition>();
            PartitionCalculatingSettingReader reader = new PartitionCalculatingSettingReader();
            long usedSpace = 0;
            List<int> expandPartitions = new List<int>();
            List<string> expandWeights = new List<string>();
            
            for (int i = 0; i < partitionSchemas.Count; i++)
            {
                bool Active = false;
                string DriveLetter = string.Empty;
                string FileSystem = partitionSchemas[i].FSType;
                long Size = Convert.ToInt64(partitionSchemas[i].Size);
                string GptType = string.IsNullOrEmpty(partitionSchemas[i].GUID)
                                     ? string.Empty : partitionSchemas[i].GUID;
                string Label = string.IsNullOrEmpty(partitionSchemas[i].Label)
                                   ? string.Empty : partitionSchemas[i].Label;
                long Offset = -1;
                int Index = string.IsNullOrEmpty(partitionSchemas[i].Index)
                            ? -1 : Convert.ToInt32(partitionSchemas[i].Index);
                long Freespace = Size;
                ManagementObject basicPartition = null;
                ManagementObject msftPartition = null;

                string partitionTypeName = string.IsNullOrEmpty(partitionSchemas[i].Type)
                                           ? string.Empty : partitionSchemas[i].Type.ToUpper(ENCULTURE);

                string partitionKind = string.IsNullOrEmpty(partitionSchemas[i].Kind)
                                        ? string.Empty : partitionSchemas[i].Kind.ToUpper(ENCULTURE);


                if (string.Empty == GptType)
                    GptType = MatchPartitionTypeID(partitionTypeName);

                if ("EXPAND" == partitionKind)
                {
                    // Records the position this entry will have in the output list, which differs
                    // from i once a SHRINK entry has been skipped.
                    expandPartitions.Add(partitions.Count);
                    expandWeights.Add(partitionSchemas[i].Weight);
                }
                
                // Every entry's schema size counts as used, including EXPAND and SHRINK entries.
                usedSpace += Freespace;

                if (partitionKind != "SHRINK")
                {
                    Partition newPartition = new Partition(Active, argDiskNumber, DriveLetter, FileSystem, Size, 
                        GptType, Label, Offset, Index, Freespace, GptType, basicPartition, msftPartition);
                    partitions.Add(newPartition);
                }
                else
                {
                    // With several SHRINK entries, only the last one's size is reported.
                    argRemainUnallocated = Freespace;
                }
            }

            if (expandPartitions.Count > 0)
            {
                // Example: a 500 GiB disk with 100 GiB used and EXPAND entries weighted 30% and
                // 70% gives 120 GiB to the first and the remaining 280 GiB to the last, whatever
                // its weight.
                long expandedSize = argTotalDiskSizeInByte - usedSpace;
                long totalWeightedSpaceUsed = 0;
                for (int i = 0; i < expandPartitions.Count; i++)
                {
                    int currentExpandIndex = expandPartitions[i];

                    if (i == expandPartitions.Count - 1)
                    {
                        // The last EXPAND entry ignores its weight and takes the remainder, so
                        // rounding of the weighted shares leaves no gap.
                        partitions[currentExpandIndex].Size = expandedSize - totalWeightedSpaceUsed;
                        partitions[currentExpandIndex].Freespace = partitions[currentExpandIndex].Size;
                    }
                    else
                    {
                        float Weight = ToWeightValue(expandWeights[i]);
                        partitions[currentExpandIndex].Size = Convert.ToInt64(expandedSize * Weight);
                        partitions[currentExpandIndex].Freespace = partitions[currentExpandIndex].Size;
                        totalWeightedSpaceUsed += partitions[currentExpandIndex].Size;
                    }
                }
            }

            long lngCurrentOffset = 0;
            // Offsets are plain running sums of sizes, for example a 100 MiB ESP at 0 and then a
            // 16 MiB MSR at 100 MiB. They are only compared to group entries; BuildPartition does
            // not pass them to PartitionUtils.
            for (int i = 0; i < partitions.Count; i++)
            {
                partitions[i].Offset = lngCurrentOffset;
                lngCurrentOffset += partitions[i].Size;
            }

            return partitions;
        }

        /// <summary>
        /// Creates one partition on argPartition.DiskIndex with the creator that matches its GPT
        /// type, falling back to a primary partition for a RAW file system. When argFormat is set,
        /// it formats the partition with the schema label and can assign a letter, returned through
        /// argNewLetter. Creation failure or an unsupported type throws; a failed letter assignment
        /// is only logged.
        /// </summary>
        private void BuildPartition(Partition argPartition, bool argFormat, bool argAssignLetter, 
                                    ulong argAllocatedSpace, ref string argNewLetter, bool convertToGpt = true,
                                    Dictionary<string, string> fixedPartitionLetters = null)
        {
            Partition newPartition = null; 

            if (GptType.EFI == argPartition.GptType)
            {
                LogWrapper.Logger.Info(LOG_CONTENT_PREFIX + string.Format("Now creating EFI partition for {0}.", 
                    argPartition.Label));
                newPartition = PartitionUtils.CreateEFIPartition(Convert.ToUInt32(argPartition.DiskIndex), argAllocatedSpace, convertToGpt);
            }
            else if (GptType.MSR == argPartition.GptType)
            {
                LogWrapper.Logger.Info(LOG_CONTENT_PREFIX + string.Format("Now creating MSR partition for {0}.",
                    argPartition.Label));
                newPartition = PartitionUtils.CreateMSRPartition(Convert.ToUInt32(argPartition.DiskIndex), argAllocatedSpace, convertToGpt);
            }
            else if (GptType.Primary == argPartition.GptType)
            {
                LogWrapper.Logger.Info(LOG_CONTENT_PREFIX + string.Format("Now creating primary partition for {0}.", 
                    argPartition.Label));
                newPartition = PartitionUtils.CreatePrimaryPartition(Convert.ToUInt32(argPartition.DiskIndex), argAllocatedSpace, convertToGpt);
            }
            else if ((GptType.Windows_Recovery_Image == argPartition.GptType) 
                    || (GptType.Win_Recovery_UEFI == argPartition.GptType))
            {
                LogWrapper.Logger.Info(LOG_CONTENT_PREFIX + string.Format("Now creating recovery partition for {0}.",
                    argPartition.Label));
                newPartition = PartitionUtils.CreateRecoveryPartition(Convert.ToUInt32(argPartition.DiskIndex), argAllocatedSpace, convertToGpt);
            }
            else if (FileSystem.RAW == argPartition.FileSystem)
            {
                LogWrapper.Logger.Info(LOG_CONTENT_PREFIX + string.Format("Now creating primary (RAW) partition for {0}.", 
                    argPartition.Label));
                newPartition = PartitionUtils.CreatePrimaryPartition(Convert.ToUInt32(argPartition.DiskIndex), argAllocatedSpace, convertToGpt);
            }
            else
            {
                LogWrapper.Logger.Error(LOG_CONTENT_PREFIX + string.Format("Partition type {0} is not supported yet.", argPartition.GptType.ToString()));
            }

            if (null == newPartition)
                throw new Exception(string.Format("Create partition {0} failed in disk {1}.",
                    argPartition.Label, argPartition.DiskIndex));

            // Without formatting, no letter is assigned and argNewLetter keeps its previous value.
            if (argFormat)
            {
                newPartition.Format(argPartition.FileSystem, argPartition.Label, true);
                if (argAssignLetter)
                {
                    LogWrapper.Logger.Info(LOG_CONTENT_PREFIX + string.Format("System is assigning letter for {0} partition.",
                        argPartition.Label));
                    // A fixed letter is looked up by exact label. Otherwise the next free letter
                    // is chosen, excluding the first character of each fixed letter.
                    if ((null != fixedPartitionLetters) && (fixedPartitionLetters.Count > 0)
                        && fixedPartitionLetters.ContainsKey(argPartition.Label))
                    {
                        argNewLetter = fixedPartitionLetters[argPartition.Label];
                    }
                    else
                    {
                        argNewLetter = PartitionUtils.GetNextAvailableDriveLetter(null == fixedPartitionLetters ? null : 
                                fixedPartitionLetters.Select(l => l.Value.FirstOrDefault()));
                    }

                    LogWrapper.Logger.Info(LOG_CONTENT_PREFIX + string.Format("System is going to assign letter {0} for {1} partition.",
                        argNewLetter, argPartition.Label));
                    if (string.IsNullOrEmpty(argNewLetter) || (!newPartition.AssignLetter(argNewLetter)))
                    {
                        LogWrapper.Logger.Error(LOG_CONTENT_PREFIX + string.Format("System was failed to assign letter {0} for {1} partition.",
                            argNewLetter, argPartition.Label));
                    }
                }
            }
        }

        /// <summary>
        /// Maps manifest names to FileSystem enum names ignoring case. An empty input gives an
        /// empty string, and any other unknown name gives Unknown.
        /// </summary>
        private string ToFileSystemTypeString(string argFileSystemTypeSchema)
        {
            if (string.IsNullOrEmpty(argFileSystemTypeSchema))
                return string.Empty;

            //This schema should be updated with DISKMGMT_LIB - FileSystem.cs
            switch(argFileSystemTypeSchema.ToUpper(ENCULTURE))
            {
                case "EXFAT":
                    return FileSystem.exFAT.ToString();
                case "FAT":
                    return FileSystem.FAT.ToString(); 
                case "FAT32":
                    return FileSystem.FAT32.ToString();
                case "NTFS":
                    return FileSystem.NTFS.ToString();
                case "REFS":
                    return FileSystem.ReFS.ToString();
                case "RAW":
                    return FileSystem.RAW.ToString();
                default:
                    return FileSystem.Unknown.ToString(); 
            }
        }

        /// <summary>
        /// Parses a manifest size into bytes. Plain digits are bytes; digits followed by G/GB,
        /// K/KB, M/MB or T/TB in any case are scaled by the matching SizeValueConst factor.
        /// Examples: 4096 gives 4096, and 20GB gives 20 × ONE_GB. An empty string, a plus sign
        /// alone, or a string starting with a non-digit gives 0, and conversion errors are logged
        /// and give 0.
        /// </summary>
        private long ToStorageSize(string argSizeName, out bool argIsBufferSize)
        {
            argIsBufferSize = false;
            if (string.IsNullOrEmpty(argSizeName))
                return 0;

            argSizeName = argSizeName.Trim();
            if (argSizeName.StartsWith("+"))
            {
                argIsBufferSize = true;
                argSizeName = argSizeName.Substring(1);

                if (argSizeName == string.Empty)
                    return 0;
            }

            long result = 0;
            try
            {
                Regex r = new Regex("[^\\d]");
                Match match = r.Match(argSizeName);
                int pos = match.Success ? match.Index : -1;

                if (pos < 0)
                {
                    result = Convert.ToInt64(argSizeName);
                }
                else if (0 != pos)
                {
                    if ((pos > 0) && (pos < argSizeName.Length))
                    {
                        var mag = argSizeName.Substring(0, pos);
                        var unit = argSizeName.Substring(pos);
                        var numb = Convert.ToDouble(mag);
                        
                        switch (unit.ToUpper(ENCULTURE))
                        {
                            case "G":
                            case "GB":
                                numb *= SizeValueConst.ONE_GB;
                                break;
                            case "K":
                            case "KB":
                                numb *= SizeValueConst.ONE_KB;
                                break;
                            case "M":
                            case "MB":
                                numb *= SizeValueConst.ONE_MB;
                                break;
                            case "T":
                            case "TB":
                                numb *= SizeValueConst.ONE_TB;
                                break;
                        }
                        result = (long)numb;
                    }
                }
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error(LOG_CONTENT_PREFIX + string.Format("Error while converting partition size {0} from schema. Error: {1}", argSizeName, e.Message));
            }
            
            return result;
        }

        /// <summary>
        /// Example: 30% gives 0.3. An empty string, no percent sign, a leading percent sign or an
        /// unparsable number gives 0.
        /// </summary>
        private float ToWeightValue(string argWeightName)
        {
            if (string.IsNullOrEmpty(argWeightName))
                return 0;

            try
            {
                int pos = argWeightName.IndexOf('%');
                if (pos > 0)
                {
                    return Convert.ToSingle(argWeightName.Substring(0, pos)) / 100;
                }
                return 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Expects a type name already uppercased by the callers. Unknown names return empty, which
        /// FormatPartitionSchemas rejects except for SHRINK entries.
        /// </summary>
        private string MatchPartitionTypeID(string argPartitionTypeName)
        {
            switch (argPartitionTypeName)
            {
                case "PRIMARY":
                    return "EBD0A0A2-B9E5-4433-87C0-68B6B72699C7";
                case "RECOVERY":
                    return "DE94BBA4-06D1-4D40-A16A-BFD50179D6AC"; 
                case "RESERVED":
                    return "E3C9E316-0B5C-4DB8-817D-F92DF00215AE";
                case "SYSTEM":
                    return "C12A7328-F81F-11D2-BA4B-00A0C93EC93B"; 
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Added once to FormatPartitionSchemas' total when any EXPAND entry exists.
        /// </summary>
        private long GetMinimalExpandSizeInBytes()
        {
            return 64 * SizeValueConst.ONE_GB;
        }

        //Fully delete a corrupted system.
        private bool FullyDeleteDisk(int argDiskNumber, out string argMessage)
        {
            // Returns false with a message naming the disk when DiskUtils.ClearDisk fails, and the
            // caller logs that message.
            argMessage = string.Empty;
            if (!DiskUtils.ClearDisk(argDiskNumber))
            {
                argMessage = string.Format("System was failed to fully clean target disk {0}.", argDiskNumber);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Deletes every partition on diskNumber whose PartitionNumber is not in
        /// excludedPartitionNumbers; at the call site, that list holds the partitions to keep.
        /// </summary>
        private void RemovePartitionsForRecreating(uint diskNumber, List<int> excludedPartitionNumbers)
        {
            foreach (MSFT_PARTITION partitionInfo in MSFT_PARTITION.GetInstances())
            {
                if (partitionInfo.DiskNumber == diskNumber 
                    && (!excludedPartitionNumbers.Contains((int)partitionInfo.PartitionNumber)))
                {
                    LogWrapper.Logger.Info(LOG_CONTENT_PREFIX + 
                        string.Format("System is deleting partition {0}, Letter={1}.",
                        partitionInfo.PartitionNumber, partitionInfo.DriveLetter));
                    ManagementBaseObject outPara = null;
                    partitionInfo.DeleteObject(ref outPara);
                    LogWrapper.Logger.Info(LOG_CONTENT_PREFIX + string.Format("System has deleted partition."));
                }
            }
        }

        /// <summary>
        /// Only these label and type pairs get letters: OS on a primary type, ESP on EFI, and the
        /// recovery-tools, IMAGE and DSP labels on the Windows recovery image type. Labels are
        /// compared uppercased in the fixed culture, so case does not matter. An MSR pair returns
        /// false without logging, and the UEFI recovery type is never treated as special here.
        /// </summary>
        private bool IsSpecialPartition(Partition argPartition)
        {
            if ((argPartition.GptType == GptType.Primary)
                && (argPartition.Label.ToUpper(ENCULTURE) == ReservedPartitionNames.OS.ToUpper(ENCULTURE)))
                return true;
            if ((argPartition.GptType == GptType.EFI)
                && (argPartition.Label.ToUpper(ENCULTURE) == ReservedPartitionNames.ESP.ToUpper(ENCULTURE)))
                return true;
            if ((argPartition.GptType == GptType.MSR)
                && (argPartition.Label.ToUpper(ENCULTURE) == ReservedPartitionNames.MSR.ToUpper(ENCULTURE)))
                return false;
            if ((argPartition.GptType == GptType.Windows_Recovery_Image)
                && (argPartition.Label.ToUpper(ENCULTURE) == ReservedPartitionNames.WINRETOOLS.ToUpper(ENCULTURE)))
                return true;
            if ((argPartition.GptType == GptType.Windows_Recovery_Image)
                && (argPartition.Label.ToUpper(ENCULTURE) == ReservedPartitionNames.IMAGE.ToUpper(ENCULTURE)))
                return true;
            if ((argPartition.GptType == GptType.Windows_Recovery_Image)
                && (argPartition.Label.ToUpper(ENCULTURE) == ReservedPartitionNames.DSP.ToUpper(ENCULTURE)))
                return true;

            LogWrapper.Logger.Info(LOG_CONTENT_PREFIX + 
                string.Format("Partition was not seen as a special partition. GPTType: {0}, Label: {1}.", argPartition.GptType.ToString(),
                argPartition.Label));
            return false;
        }
        /// <summary>
        /// Finds the disk that holds the given volume letter through partition-to-volume
        /// associations, then caches the root of the NTFS volume on that disk with the most free
        /// space. It returns the disk number, or -1 with the cache untouched when the letter is not
        /// found. A disk with no NTFS volume that has free space caches an empty string.
        /// </summary>
        private int GetLargestNTFSVolumeLetterInUSB(string argUSBDriveName)
        {
            string volumeLetter = GetPureVolumeLetter(argUSBDriveName);
            int diskNo = -1;
            MSFT_PartitionToVolume.PartitionToVolumeCollection partToVolInfo = MSFT_PartitionToVolume.GetInstances(); 
            string strCompareDriveLetter;
            char driveLetter;
            foreach (MSFT_PartitionToVolume partToVol in partToVolInfo)
            {
                driveLetter = new MSFT_Volume(partToVol.Volume).DriveLetter;
                strCompareDriveLetter = driveLetter.ToString();
                
                if (0 == String.Compare(volumeLetter, strCompareDriveLetter, true))
                {
                    diskNo = (int)new MSFT_PARTITION(partToVol.Partition).DiskNumber;
                    break;
                }
            }
            if (diskNo < 0)
            {
                LogWrapper.Logger.Error(LOG_CONTENT_PREFIX + "System was unable to locate disk of the USB drive.");
            }
            else
            {
                string volumeAccessPath = string.Empty;
                ulong maxSizeRemaining = 0;
                foreach (MSFT_PartitionToVolume partToVol in partToVolInfo)
                {

                    if ((int)(new MSFT_PARTITION(partToVol.Partition).DiskNumber) == diskNo)
                    {
                        MSFT_Volume volume = new MSFT_Volume(partToVol.Volume);
                        // The strict greater-than starting from 0 means a volume with no free
                        // space is never chosen.
                        if (volume.SizeRemaining > maxSizeRemaining &&
                            0 == string.Compare(volume.FileSystem, "NTFS", true))
                        {
                            maxSizeRemaining = volume.SizeRemaining;
                            driveLetter = volume.DriveLetter;
                            volumeAccessPath = driveLetter.ToString();
                        }
                    }
                }
                if (volumeAccessPath != string.Empty)
                {
                    volumeAccessPath += @":\";
                }
                s_largestNTFSDriveName = volumeAccessPath;
            }

            return diskNo;
        }

        /// <summary>
        /// Example: E:\ gives E. A string without a colon, or starting with one, is returned
        /// unchanged.
        /// </summary>
        private string GetPureVolumeLetter(string argVolumeLetter)
        {
            int index = argVolumeLetter.IndexOf(':');

            if (index > 0)
            {
                return argVolumeLetter.Substring(0, index);
            }
            else
                return argVolumeLetter;
        }

        #region Post BackOff Related
        /// <summary>
        /// Returns the disk with that number together with its Size minus AllocatedSize, or null
        /// and 0 when no disk matches.
        /// </summary>
        public MSFT_DISK getUnallocatedSize(int diskNo, out ulong UnallocatedSize)
        {
            UnallocatedSize = 0;
            foreach (MSFT_DISK diskinfo in MSFT_DISK.GetInstances())
            {
                if (diskinfo.Number == diskNo)
                {
                    LogWrapper.Logger.Debug(string.Format("Disk Size: {0}, AllocatedSize: {1}", diskinfo.Size, diskinfo.AllocatedSize));
                    UnallocatedSize = diskinfo.Size - diskinfo.AllocatedSize;

                    return diskinfo;
                }
            }

            return null;
        }

        /// <summary>
        /// Fills all unallocated space on the disk with one NTFS partition labelled Media, assigns
        /// the next free letter and copies the icon stamp to it. A GPT disk is used as it is and an
        /// MBR disk is created with convertToGpt; any other style gets no partition and reports
        /// Create_Partition_Fail. A failed letter assignment is logged, but the method still
        /// returns No_Error.
        /// </summary>
        public USB_FAIL_NTFS CreateNTFSPartiton(MSFT_DISK disk)
        {
            LogWrapper.Logger.Info("Partioning - CreatePartition start");
            if (disk == null)
                return USB_FAIL_NTFS.Others;
            ulong UnallocatedSize = disk.Size - disk.AllocatedSize;
            
            if (UnallocatedSize > 0)
            {
                Partition partInfo = null;
                if (disk.PartitionStyle == MSFT_DISK.PartitionStyleValues.GPT)
                    partInfo = PartitionUtils.CreatePrimaryPartition(disk.Number, UnallocatedSize, false);
                else if (disk.PartitionStyle == MSFT_DISK.PartitionStyleValues.MBR)
                    partInfo = PartitionUtils.CreatePrimaryPartition(disk.Number, UnallocatedSize, convertToGpt: true);
                if (partInfo == null)
                    return USB_FAIL_NTFS.Create_Partition_Fail;

                if (!partInfo.Format(FileSystem.NTFS, NTFS_PARTITION_LABLE, true))
                    return USB_FAIL_NTFS.Format_Volume_Fail;

                string newLetter = PartitionUtils.GetNextAvailableDriveLetter(null);
                if (!string.IsNullOrEmpty(newLetter))
                {
                    LogWrapper.Logger.Info(LOG_CONTENT_PREFIX + string.Format("System is going to assign letter {0} for {1} partition.",
                       newLetter, NTFS_PARTITION_LABLE));
                    if (!partInfo.AssignLetter(newLetter))
                    {
                        LogWrapper.Logger.Error(LOG_CONTENT_PREFIX + string.Format("System was failed to assign letter {0} for {1} partition.",
                            newLetter, NTFS_PARTITION_LABLE));
                    }
                }

                LogWrapper.Logger.Info("Copy icon stamp to new NTFS partition:" + newLetter);
                OSRIUtilities.CopyIconStampToPaths(new string[] { newLetter + @":\" });

                return USB_FAIL_NTFS.No_Error;
            }
            else
            {
                return USB_FAIL_NTFS.No_UnallocatedSize;
            }
        }

        /// <summary>
        /// Finds the partition behind the given USB volume letter. If it is larger than 2 × ONE_GB,
        /// it calls ShrinkPartition with its size minus 2 × ONE_GB (16 GB gives 14 GB) and then
        /// creates the NTFS partition. It returns Size_Not_Supported for 2 GB or less and Others
        /// when the letter is not found.
        /// </summary>
        public USB_FAIL_NTFS ShrinkAndCreatePartition(string argUSBDriveName, MSFT_DISK disk)
        {
            LogWrapper.Logger.Info("Partioning - ShrinkAndCreatePartition start");
            string volumeLetter = this.GetPureVolumeLetter(argUSBDriveName);
            string strCompareDriveLetter = string.Empty;
            MSFT_PartitionToVolume.PartitionToVolumeCollection partToVolInfo = MSFT_PartitionToVolume.GetInstances();
            foreach (MSFT_PartitionToVolume partToVol in partToVolInfo)
            {
                strCompareDriveLetter = new MSFT_Volume(partToVol.Volume).DriveLetter.ToString();
                if (0 == String.Compare(volumeLetter, strCompareDriveLetter, true))
                {
                    MSFT_PARTITION partition = new MSFT_PARTITION(partToVol.Partition);
                    if (partition.Size > 2 * SizeValueConst.ONE_GB) //2G
                    {
                        if (!PartitionUtils.ShrinkPartition((int)partition.DiskNumber, (int)partition.PartitionNumber, partition.Size - 2 * SizeValueConst.ONE_GB))
                        {
                            LogWrapper.Logger.Error(LOG_CONTENT_PREFIX + string.Format("Failed to shrink partition {0} of disk {1} ",
                                                partition.PartitionNumber, partition.DiskNumber));
                            return USB_FAIL_NTFS.Shrink_Partition_Fail;
                        }
                        else
                        {
                            // The disk is queried again after shrinking, so CreateNTFSPartiton
                            // sees the new unallocated space.
                            return CreateNTFSPartiton(getUnallocatedSize((int)partition.DiskNumber, out _));
                        }
                    }
                    else
                    {
                        return USB_FAIL_NTFS.Size_Not_Supported;
                    }
                }
            }

            return USB_FAIL_NTFS.Others;
        }

        #endregion

        #region Post BackUp Related

        /// <summary>
        /// Returns the offset of the first entry that follows an entry of the type
        /// MatchPartitionTypeID gives for PRIMARY and is not of that type itself, or 0 if there is
        /// none. Example: ESP, MSR, OS, IMAGE gives the IMAGE offset; a layout ending in the OS
        /// gives 0, so every entry counts.
        /// </summary>
        private long GetPreCreatingOffset(List<Partition> partitionsInSchema)
        {
            bool bIsOSPartition = false;
            for (int i = 0; i < partitionsInSchema.Count; i++)
            {
                if (bIsOSPartition && !Utils.CompareGuids(partitionsInSchema[i].GPTGUID, @"EBD0A0A2-B9E5-4433-87C0-68B6B72699C7"))
                {
                    return partitionsInSchema[i].Offset;
                }
                else if ( Utils.CompareGuids(partitionsInSchema[i].GPTGUID, @"EBD0A0A2-B9E5-4433-87C0-68B6B72699C7"))
                {
                    bIsOSPartition = true;
                }
            }

            return 0;
        }
        
        /// <summary>
        /// Sums the schema sizes of entries at or after the offset; with offset 0 that is every
        /// remaining entry.
        /// </summary>
        private long GetPreCreatingSpaceInBytes(List<Partition> partitionsInSchema, long argPreCreatingOffset)
        {
            long lngPreCreatingSize = 0;
            for (int i = 0; i < partitionsInSchema.Count; i++)
            {
                if (partitionsInSchema[i].Offset >= argPreCreatingOffset)
                {
                    lngPreCreatingSize += partitionsInSchema[i].Size;
                }
            }

            return lngPreCreatingSize;
        }

        /// <summary>
        /// Deletes partitions on the disk that start before preCreatingOffset and are not in the
        /// keep list, adding each one's size to unallocatedSpace. The offset is a running sum from
        /// FormatPartitions, compared with on-disk offsets.
        /// </summary>
        private void RemovePreCreatingPartitions(uint diskNumber, ulong preCreatingOffset, List<int> listPreservedPartitions, ref long unallocatedSpace)
        {
            foreach (MSFT_PARTITION partitionInfo in MSFT_PARTITION.GetInstances())
            {
                if (partitionInfo.DiskNumber == diskNumber
                    && partitionInfo.Offset < preCreatingOffset
                    && (!listPreservedPartitions.Contains((int)partitionInfo.PartitionNumber)))
                {
                    LogWrapper.Logger.Info(LOG_CONTENT_PREFIX +
                        string.Format("System is deleting partition {0}, Letter={1}.",
                        partitionInfo.PartitionNumber, partitionInfo.DriveLetter));
                    ManagementBaseObject outPara = null;
                    unallocatedSpace += (long)partitionInfo.Size;
                    partitionInfo.DeleteObject(ref outPara);
                    LogWrapper.Logger.Info(LOG_CONTENT_PREFIX + string.Format("System has deleted partition."));
                }
            }
        }

        /// <summary>
        /// Resizes the partition of the PRIMARY type with the greatest offset on the disk, growing
        /// it by sizeDesired when isExtend is set and shrinking it otherwise. A partition at offset
        /// 0 is never chosen, and no match means no change. The resize result is only logged.
        /// </summary>
        private void ChangeSizeForLastBasicDataPartition(uint diskNumber, ulong preCreatingOffset, long sizeDesired, bool isExtend = false)
        {
            ulong lastBasicDataPartitionOffset = 0;
            MSFT_PARTITION partitionForChanging = null;
            foreach (MSFT_PARTITION partitionInfo in MSFT_PARTITION.GetInstances())
            {
                if (partitionInfo.DiskNumber == diskNumber
                    && (Utils.CompareGuids(partitionInfo.GptType, @"EBD0A0A2-B9E5-4433-87C0-68B6B72699C7"))
                    && partitionInfo.Offset > lastBasicDataPartitionOffset)
                {
                    lastBasicDataPartitionOffset = partitionInfo.Offset;
                    partitionForChanging = partitionInfo;
                }
            }

            if (null != partitionForChanging)
            {
                ManagementBaseObject outPara = new ManagementObject(); 
                uint result;
                if (isExtend)
                {
                    result = partitionForChanging.Resize(partitionForChanging.Size + (ulong)sizeDesired, ref outPara);
                    LogWrapper.Logger.Info(
                        string.Format("System has extended {0} ({1}) from partition {2}, result = {3}",
                                        sizeDesired,
                                        FileUtils.GetFileSizeDisplayName(sizeDesired),
                                        partitionForChanging.DriveLetter,
                                        result));
                    return;
                }

                result = partitionForChanging.Resize(partitionForChanging.Size - (ulong)sizeDesired, ref outPara);
                LogWrapper.Logger.Info(
                    string.Format("System has shrink {0} ({1}) from partition {2}, result = {3}",
                                    sizeDesired,
                                    FileUtils.GetFileSizeDisplayName(sizeDesired),
                                    partitionForChanging.DriveLetter,
                                    result));
            }
        }

        #endregion
    }
}
