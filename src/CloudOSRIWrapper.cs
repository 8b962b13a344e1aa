/*
 * Reinstalls Windows on the local disk from a WIM image, then rebuilds the boot, recovery and
 * support content around it. One shared instance holds the run's drive letters and image path in
 * m_par. PreCloudOSRI must run first: it resets the image index and sets m_isReady. One of
 * CloudOSRI, CloudOSRIForBiosConnect or LocalCloudOSRI then partitions the disk, applies the image
 * through ApplyOSImage, injects drivers, applies an optional product key, writes BCD stores and
 * SOS entries, prepares audit mode and a WinRE tools partition, and asks the BIOS for UEFI boot.
 * Source folders depend on whether the session booted from an external drive, a local image
 * partition or a RAM disk, and progress goes out asynchronously as section, step and percentage.
 */
namespace OSRIUtils
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using DdmErase.DTO;
    using DdmErase.Exceptions;
    using diskmgmt;
    using TorritixExcaliburShare;
    using TorritixExcaliburShareWinRE;
    using EraseWrapper;
    using EraseWrapperUtils;
    using Microsoft.ComponentStudio.ComponentPlatformInterface;
    using Microsoft.Dism;
    using Microsoft.Wim;
    using SOSCore;
    using utilities;
    using LogWrapper;


    /// <summary>
    /// This class is used for cloud OSRI.
    /// </summary>
    public class CloudOSRIWrapper
    {
        /// <summary>
        /// The delegate of updating the progress. The msgTag is used to distinguish which progress the msg belongs to. 
        /// Such as the progress of apply image when doing revert OS, and the progress of apply image when doing bare metal OSRI belong to different progress.
        /// </summary>
        /// <param name="msgTag">This is used to distinguish which progress the msg belongs to.</param>
        /// <param name="value">The percentage of process.</param>
        public delegate void ProgressWithDescriptionCallback(CloudOSRIMsgTag msgTag, int value);

        #region variales
        /// <summary>
        /// Set only by PreCloudOSRI. All three restore entry points refuse to run while it is false
        /// and report PreImageRestoreFailed.
        /// </summary>
        private bool m_isReady;   //preparation check is done or not

        //To store OSRIWrapper PAR infomation.
        private CloudOSRIPar m_par;

        //To store progress dulegate
        private ProgressWithDescriptionCallback m_callback;

        /// <summary>
        /// Culture used for the SetupUI defaults and for audit mode. The SystemCultureName setter
        /// may swap the requested value for one the image supports, while SetSystemCultureName
        /// stores it unchanged.
        /// </summary>
        private string m_sysCultureName = string.Empty;

        /// <summary>
        /// This flag used to do inplace os backup.
        /// </summary>
        public volatile bool IsInplaceBackup = false;
        /// <summary>
        /// ProductKeyBase64, if no ProductKey then string.empty
        /// </summary>
        private String m_productKeyBase64;

        /// <summary>
        /// To store the system image name.
        /// </summary>
        public readonly string SYSTEM_IMAGE_FILE_NAME = "system_image.png";

        /// <summary>
        /// Relative folder name joined onto a drive root or onto the ProgramData path. Its trailing
        /// backslash keeps the result a directory path, so a root of E:\ gives E:\OSRI\.
        /// </summary>
        public readonly string OSRI_PATH = @"OSRI\";

        /// <summary>
        /// Folder under ProgramData on the OS partition that receives the downloaded picture, the
        /// saved session file and the backup history XML files.
        /// </summary>
        public readonly string POST_OSRI_PATH = @"POSTOSRI\";

        /// <summary>
        /// Volume label LocalCloudOSRI passes to FormatVolume when it formats the OS partition
        /// instead of clearing it.
        /// </summary>
        public readonly string LABEL_OS = "OS";

        public readonly string LABEL_WRE = "WINRETOOLS";

        public readonly string FS_NTFS = "NTFS";

        /// <summary>
        /// Created lazily by Instance. It is volatile so a thread that skips the lock still sees a
        /// fully built object.
        /// </summary>
        private static volatile CloudOSRIWrapper instance;

        /// <summary>
        /// Lock object that serializes the creation of the single instance.
        /// </summary>
        private static object syncObj = new object();

        /// <summary>
        /// Replace source image file name with new one downloaded from cloud
        /// </summary>
        /// <param name="imageInfo">file name with wim index</param>
        public void SetOSImagePath(Tuple<string, int> imageInfo)
        {
            // A null tuple leaves the previous path and index unchanged. PreCloudOSRI resets
            // csImageIndex to 1, so this must be called after PreCloudOSRI for the index to count.
            // If the file is gone by restore time, CloudOSRI and LocalCloudOSRI replace the path
            // through GetOSImage but keep this index.
            if (imageInfo != null)
            {
                m_par.csImageFile = imageInfo.Item1;
                m_par.csImageIndex = imageInfo.Item2;
            }
        }

        /// <summary>
        /// USMT support content language version. If the value is en-US, it means USMT support all language.
        /// </summary>

        public string SystemCultureName
        {
            get
            {
                return m_sysCultureName;
            }
            set
            {
                // The raw request is logged before any substitution, so the log shows both the
                // requested and the final culture.
                LogWrapper.Logger.Debug("CultureName: " + value);
                m_sysCultureName = value;
                //Use the USMT,judge language is support or not by using GetImageSupportLanguage() function
                if (USMTUtils.DataMigration.Instance.IsUSMT)
                {
                    // The culture is checked against the image at csImageFile only when USMT
                    // migration is on. m_sysCultureName already holds value at this point, which
                    // is what the private lookup compares. Example: asking for fr-FR on an image
                    // that carries only en-US and de-DE yields en-US.
                    string cultuerTmp = this.GetImageSupportLanguage(value);
                    if (string.IsNullOrWhiteSpace(cultuerTmp))
                    {
                        // A null or blank answer means the lookup threw, or the image had no
                        // default language name. In that case the enUS constant is used.
                        m_sysCultureName = LanguageInfo.enUS;
                    }
                    else
                    {
                        m_sysCultureName = cultuerTmp;
                    }

                }
                LogWrapper.Logger.Debug("SetSystemCultureName: " + m_sysCultureName);
            }
        }

        /// <summary>
        /// Stores the culture verbatim. It skips both the USMT language check and the logging done
        /// by the SystemCultureName setter.
        /// </summary>
        public void SetSystemCultureName(string cultureName)
        {
            m_sysCultureName = cultureName;
        }

        /// <summary>
        /// Base64 text of the Windows product key, decoded later by ExtractProductKeyFromBase64.
        /// PreCloudOSRI clears it, so set it after that call if the restore should apply a key.
        /// </summary>
        public string ProductKeyBase64
        {
            get { return m_productKeyBase64; }
            set
            {
                m_productKeyBase64 = value;
            }
        }

        /// <summary>
        /// the singleton instance of CloudOSRIWrapper.
        /// </summary>
        public static CloudOSRIWrapper Instance
        {
            get
            {
                // The outer test avoids taking the lock once the object exists. The inner test
                // stops two threads that both saw null from each building an instance.
                if (instance == null)
                {
                    // double-check lock is used; in C# it is thread safe (not in other languages)
                    lock (syncObj)
                    {
                        if (instance == null)
                        {
                            instance = new CloudOSRIWrapper();
                        }
                    }
                }
                return instance;
            }
        }
        /// <summary>
        /// The delegate of updating the progress. The msgTag is used to distinguish which progress the msg belongs to. 
        ///  Such as the progress of apply image when doing revert OS, and the progress of apply image when doing bare metal OSRI belong to different progress.
        /// </summary>
        public Action<CloudOSRIProgressArgument> CloudRestoreUpdateProgressCallback { get; set; }  //To store progress dulegate

        /// <summary>
        /// The delegate of updating the progress.
        /// </summary>
        public Action<double> CloudRestoreEraseRemainTimeCallback { get; set; }

        #endregion

        #region functions for implement cloud OSRI Wrapper
        /// <summary>
        /// This function is used to do restore image prepare for cloud OSRI.
        /// </summary>
        public void PreCloudOSRI()
        {
            // This reset clears the product key and sets csImageIndex back to 1. So
            // ProductKeyBase64 and SetOSImagePath must be applied after this call, or their values
            // are lost.
            m_isReady = false;

            //Don't encrypt the key now so as to reduce the validation effort
            m_productKeyBase64 = string.Empty;

            //Set the DefaultSourceImageIndex to the first entry within the source WIM
            m_par.csImageIndex = 1;

            // Nothing in the reset can fail, so readiness is granted every time. The restore
            // methods check only this flag and not the state of m_par.
            m_isReady = true;
        }

        /// <summary>
        /// Function to decode the product key from base64 string, if failed, return string empty.
        /// </summary>
        /// <returns>string. The decoded product key. If failed, return string empty.</returns>
        private string ExtractProductKeyFromBase64()
        {
            // Returns empty both when no key is stored and when decoding fails, and callers treat
            // empty as no key. Example: QUJD decodes to the bytes 65 66 67 and so to ABC.
            string winProductKey = string.Empty;
            if (!string.IsNullOrEmpty(m_productKeyBase64))
            {
                try
                {
                    // Convert.FromBase64String throws FormatException on text that is not valid
                    // Base64. The catch below only logs it, so a bad key is skipped rather than
                    // failing the restore.
                    byte[] decbuffer = Convert.FromBase64String(this.m_productKeyBase64);
                    winProductKey = Encoding.UTF8.GetString(decbuffer);
                }
                catch (Exception)
                {
                    LogWrapper.Logger.Error("Fail to Extract Product Key from Base64 Encode");
                }
            }
            return winProductKey;
        }

        /// <summary>
        /// Check the USB storage contain NTFS partition or not. 
        /// </summary>
        /// <param name="callback">To report progress.</param>
        /// <param name="errMsgTag">To report the failure reason.</param>
        /// <returns>If return true, finding or creating the NTFS partition successfully.</returns>
        public bool CheckUSBStick(ProgressWithDescriptionCallback callback, ref CloudOSRIMsgTag errMsgTag)
        {
            // The callback is stored in the shared field, and the progress calls below go through
            // it. A null callback only silences progress. errMsgTag is never assigned in this
            // method, so callers keep whatever tag they passed in.
            m_callback = callback;

            try
            {
                int diskNum = -1;
                var partitionWrapper = new OSRIPartitionWrapper();
                // The volume the session booted from. GetNTFSVolumeLetterInUSB looks for an NTFS
                // volume on that disk and reports the disk number through diskNum.
                string currentDrive = PartitionInfoMng.GetSourceDrive();
                LogWrapper.Logger.Info("strUsbDriveLetter:" + currentDrive);

                // The letter lands in the shared m_par.csUSBDrive. CloudOSRI repeats this lookup
                // and overwrites it, so a later restore does not depend on this call.
                m_par.csUSBDrive = partitionWrapper.GetNTFSVolumeLetterInUSB(currentDrive, out diskNum);
                if (m_callback != null)
                {
                    m_callback(CloudOSRIMsgTag.CheckUSBStick, 20);
                }


                // A new partition is attempted only when no NTFS volume was found and a disk
                // number was reported. An empty letter with diskNum still at -1 skips this block
                // and still returns true.
                if (String.IsNullOrEmpty(m_par.csUSBDrive) && diskNum >= 0)
                {
                    LogWrapper.Logger.Info("No NTFS partition, try to create a NTFS partition");

                    UInt64 unloc_size = 0;
                    // The amount of unallocated space picks the route. Any free space becomes a
                    // new NTFS partition; with none, the boot volume is shrunk to make room.
                    var disk = partitionWrapper.getUnallocatedSize(diskNum, out unloc_size);
                    if (unloc_size > 0)
                    {
                        if (m_callback != null)
                        {
                            m_callback(CloudOSRIMsgTag.CheckUSBStick, 50);
                        }
                        // Any result other than No_Error ends the check with false and no 100%
                        // report.
                        if(USB_FAIL_NTFS.No_Error != partitionWrapper.CreateNTFSPartiton(disk))
                            return false;
                    }
                    else
                    {
                        if (m_callback != null)
                        {
                            m_callback(CloudOSRIMsgTag.CheckUSBStick, 50);
                        }
                        if(USB_FAIL_NTFS.No_Error != partitionWrapper.ShrinkAndCreatePartition(currentDrive, disk))
                            return false;
                    }
                }

                if (m_callback != null)
                {
                    m_callback(CloudOSRIMsgTag.CheckUSBStick, 100);
                }
                return true;
            }
            catch (Exception err)
            {
                // Every exception, including those from the partition helpers, becomes false, with
                // the message and stack trace in the log.
                LogWrapper.Logger.Error("CheckUSBStick error: " + err.Message + "\r\n" + err.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// This function is used to do cloud OSRI.
        /// </summary>
        /// <param name="errMsgTag">To report the failure reason.</param>
        /// <returns>If return true, OS image apply and SOS env install successfully.</returns>
        public bool CloudOSRI(ref CloudOSRIMsgTag errMsgTag)
        {
            // Restores from a USB drive. errMsgTag is set and false returned when readiness,
            // partitioning or the image apply fails. A blank OS letter, and a failure in a later
            // boot or support step, return false without changing the tag.
            LogWrapper.Logger.Info("CloudOSRI function Start.");
            if (!m_isReady) // preparation is not ok
            {
                LogWrapper.Logger.Error("Cloud OSRI RestoreImage: preparation check is not done by PreCheck.");
                errMsgTag = CloudOSRIMsgTag.PreImageRestoreFailed;
                return false;
            }

            // BackupEspBios runs before any partition is touched, and RecoveryEspBios runs only
            // after the new ESP has its boot files and SOS entry. The pair must keep that order.
            utilities.Utils.BackupEspBios();
            notifyCloudOSRIProgressChange(CloudOSRIMsgTag.FormatDisk, CloudOSRIStepNames.FORMAT_DISK_BACKUP_ESP_BIOS, 100);
            //Check os partition exist or not.
            string osPartitionLetter = String.Empty;
            string sosPartitionLetter = string.Empty;
            string dsPartitionLetter = string.Empty;
            bool hasDSPartition = false;
            bool hasImagePartition = false;
            try
            {
                // to initialize the disk and partition
                OSRIPartitionWrapper osObj = new OSRIPartitionWrapper();
                // The handler is subscribed before the first indexer read. Any recreating events
                // raised while the letters are resolved then reach the callback through
                // ObjOSRIPartitionWrapper_OnRecreating.
                osObj.OnRecreating += this.ObjOSRIPartitionWrapper_OnRecreating;
                osPartitionLetter = osObj[PartitionType.MAINOS];
                sosPartitionLetter = osObj[PartitionType.SOS];
                // The support and image partitions are optional in this flow, and they decide
                // whether the support-content step and the final osri copy run at all. The support
                // letter is read only when that partition exists.
                hasDSPartition = OSRIPartitionWrapper.HasPartition(PartitionType.DELLSUPPORT);
                hasImagePartition = OSRIPartitionWrapper.HasPartition(PartitionType.IMAGE);
                if (hasDSPartition)
                {
                    dsPartitionLetter = osObj[PartitionType.DELLSUPPORT];
                }
            }
            catch (Exception ex)
            {
                // Any exception while resolving letters ends the run with
                // PartitionRecreatingError.
                errMsgTag = CloudOSRIMsgTag.PartitionRecreatingError;
                LogWrapper.Logger.Error("Partition recreation failed. Error: " + ex.Message);
                return false;
            }

            // A blank OS letter ends the run with false and leaves errMsgTag as it was.
            if (string.IsNullOrWhiteSpace(osPartitionLetter))
            {
                return false;
            }
            int diskNum = -1;
            var partitionWrapper = new OSRIPartitionWrapper();
            string currentDrive = PartitionInfoMng.GetSourceDrive();
            // The USB NTFS volume is looked up again because GetOSImage, driver injection and
            // audit mode read csUSBDrive. csUSBBootDrive keeps the boot volume, whose EFI tree,
            // font and manifest are copied later.
            m_par.csUSBDrive = partitionWrapper.GetNTFSVolumeLetterInUSB(currentDrive, out diskNum);
            m_par.csUSBBootDrive = currentDrive;

            // A path set through SetOSImagePath wins only if the file still exists. Otherwise
            // GetOSImage picks the first WIM, or the first split part, under osri\os, and an empty
            // result is passed on to ApplyOSImage as it is.
            if (string.IsNullOrEmpty(m_par.csImageFile))
            {
                m_par.csImageFile = GetOSImage();
            }
            else if (!File.Exists(m_par.csImageFile))
            {
                m_par.csImageFile = GetOSImage();
            }            

            // csEspPartition is filled from the SOS partition letter, so every ESP path below
            // points at that partition.
            m_par.csOsPartition     = osPartitionLetter;
            m_par.csEspPartition    = sosPartitionLetter;
            m_par.csDsPartition     = dsPartitionLetter;

            // Everything up to the final copies depends on the image applying. A failed apply ends
            // the run with the ApplyImage tag.
            if (ApplyOSImage())
            {
                // Drivers come from osri\drivers on the USB NTFS volume. Failures inside are only
                // logged, so the restore goes on without them.
                InjetDrivers(m_par.csOsPartition, m_par.csUSBDrive);

                // An empty decoded key means there is nothing to apply. A key that DISM rejects is
                // logged and the run continues.
                string productKey = this.ExtractProductKeyFromBase64();
                if (string.IsNullOrEmpty(productKey))
                {
                    LogWrapper.Logger.Info("There's no Product Key available.");
                }
                else if (DismUtils.Instance.ApplyProductKey(m_par.csOsPartition, productKey))
                {
                    LogWrapper.Logger.Info("Apply Product Key successfully!");
                }
                else
                {
                    LogWrapper.Logger.Error("Apply Product Key failed!");
                }

                // Cloud: create SOS boot loader entry in ESP
                notifyCloudOSRIProgressChange(CloudOSRIMsgTag.FormatDisk, CloudOSRIStepNames.CREATE_SOS_GEN_BCD, 10);
                // GenerateBCD, SetupSOSBCD and the support-content step are the only later steps
                // whose failure stops the run. The SOS entry, audit mode, WinRE, the font copy and
                // the BIOS change only log.
                var ret = BCDGenerator.Instance.GenerateBCD(m_par.csOsPartition, m_par.csEspPartition);
                LogWrapper.Logger.Info(string.Format("GenerateBCD: osDrive{0} ESPDrive{1} result={2}", m_par.csOsPartition, m_par.csEspPartition, ret));
                if (!ret)
                {
                    LogWrapper.Logger.Error("Generate BCD failed!");
                    return false;
                }

                // CLOUD HP/Insydeh2o fix: Copy OS bootloader to generated EFI folder as the content of OS image applied is diff. Follow the way in LIU& old bare metal OSR
                notifyCloudOSRIProgressChange(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_GEN_BCD, 100);
                // Boot loader files come from the USB boot volume here. CloudOSRIForBiosConnect
                // passes a fixed drive path for the same step instead.
                ret = SetupSOSBCD(m_par.csEspPartition, m_par.csUSBBootDrive);
                if (!ret)
                {
                    LogWrapper.Logger.Error("Copy SOS bootLoader failed!");
                    return false;
                }

                // SOS boot entry 
                notifyCloudOSRIProgressChange(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_CREATE_ENTRY, 10);
                // A fixed GUID names the SOS entry written into the SOS store under the ESP's EFI
                // folder.
                string sosEntryPath, sosGuid = "{09c405cc-9ec4-11e5-9b46-5ce0c5654d7a}";
                var sosBCDPath = Path.Combine(m_par.csEspPartition, @"EFI\Dell\SOS\BCD");

                // to check soswim, and copy
                ret = BCDGenerator.Instance.CreateSOSEntry(sosGuid, sosBCDPath, m_par.csOsPartition, m_par.csEspPartition, out sosEntryPath);
                // The CreateSOSEntry result is only logged, and the run continues whatever it
                // returned. The log labels the store path as sosEntryPath; the out value itself is
                // not used.
                LogWrapper.Logger.Info(string.Format("CreateSOSEntry: sosGuid{0} sosEntryPath{1} osPartion={2} result={3}",
                    sosGuid, sosBCDPath, m_par.csOsPartition, ret));
                notifyCloudOSRIProgressChange(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_CREATE_ENTRY, 90);

                // Cust ESP boot entry
                Utils.RecoveryEspBios(m_par.csEspPartition); 
                notifyCloudOSRIProgressChange(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_CREATE_ENTRY, 100);

                // workFolder is passed as null. Audit mode gets the USB NTFS volume and the
                // culture settled by SystemCultureName, and its result is not checked in this
                // flow.
                string workFolder = null;
                AuditUtils.SetupAuditMode(m_par.csOsPartition, m_par.csUSBDrive, workFolder, this.m_sysCultureName, null);

                // Move recovery and shrink OS for re Tools
                WinreBuilder objWinreBuilder = new WinreBuilder(m_par, false, null);
                // The WinRE tools partition is carved by shrinking the OS partition on the current
                // disk. An empty letter or a failed Build is only logged, so the restore still
                // succeeds without it.
                var REPartionLetter = objWinreBuilder.ShrinkOSPartitionForRE(OSRIDiskDetector.CurrentDiskNumber());
                if (!string.IsNullOrEmpty(REPartionLetter))
                {
                    m_par.csWinrePartition = REPartionLetter;
                    if (!objWinreBuilder.Build())
                    {
                        LogWrapper.Logger.Error("Build winretools Partition failed!");
                    }
                }
                else
                {
                    LogWrapper.Logger.Error("Create winretools Partition failed!");
                }
                notifyCloudOSRIProgressChange(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_BUILD_WINRE, 100);

                //Fill the support partition if there is one.
                if (hasDSPartition)
                {
                    // The downloaded picture is copied into ProgramData first. Then the SOS files
                    // and logs go onto the support partition, and only after that is the SOS entry
                    // added to the main Windows store.
                    CopyFileFromDownloadPlaceToLocal();
                    notifyCloudOSRIProgressChange(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_COPY_WIM, 10);

                    // Unlike a WinRE failure, failing to fill the support partition aborts the
                    // run.
                    if (!this.CreateLocalDellSupportContent())
                    {
                        LogWrapper.Logger.Error("Create local Dell Support Partition failed!");
                        return false;
                    }
                    else
                    {
                        notifyCloudOSRIProgressChange(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_COPY_LOG, 100);
                    }

                    OSUtilities.CreateSOSBootEntry(Path.Combine(m_par.csEspPartition, @"EFI\Microsoft\Boot\BCD"));
                    notifyCloudOSRIProgressChange(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_CREATE_SOS_BOOT_ENTRY, 70);
                }


                // When the USB boot volume has the boot font, it replaces the one on the ESP: the
                // old file is deleted, then the new one copied. Both results are logged but not
                // checked.
                var fontfile = Path.Combine(m_par.csEspPartition, @"EFI", @"Microsoft", @"Boot", @"Fonts", @"wgl4_boot.ttf");
                var usbFontfile = Path.Combine(m_par.csUSBBootDrive, @"EFI", @"Microsoft", @"Boot", @"Fonts", @"wgl4_boot.ttf");
                if (System.IO.File.Exists(usbFontfile))
                {
                    if (System.IO.File.Exists(fontfile))
                    {
                        ret = FileUtils.DeleteFileQuietly(fontfile);
                        LogWrapper.Logger.Info(string.Format("delete wgl4_boot font from {0}, result={1}"
                                    , fontfile, ret));
                    }

                    ret = FileUtils.CopyFile(usbFontfile, fontfile, true, true);
                    LogWrapper.Logger.Info(string.Format("copy wgl4_boot font from {0} to {1}"
                                , usbFontfile, fontfile));
                }
                notifyCloudOSRIProgressChange(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_CREATE_SOS_BOOT_ENTRY, 85);

                // SetUEFIBootMode returns nonzero when any BIOS change failed. That is logged and
                // does not fail the restore.
                if (this.SetUEFIBootMode() != 0)
                {
                    LogWrapper.Logger.Error("Error to change the boot mode to UEFI!");
                }

                notifyCloudOSRIProgressChange(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_CREATE_SOS_BOOT_ENTRY, 100);
            }
            else
            {
                errMsgTag = CloudOSRIMsgTag.ApplyImage;
                return false;
            }

            // A third lookup of the USB NTFS volume, made after all image and boot steps, gives
            // the source of the osri folder copy.
            int diskNumImageDir = -1;
            string ImagePath = PartitionInfoMng.GetSourceDrive();
            string strImageDriveLetter = partitionWrapper.GetNTFSVolumeLetterInUSB(ImagePath, out diskNumImageDir);
            
            notifyCloudOSRIProgressChange(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_COPY_CONTENT_TO_IMAGE, 10);
            // When an image partition exists, the whole osri folder from the USB is copied into
            // it. Its outcome is not checked.
            if (hasImagePartition)
            {
                string imagePartitionLetter = partitionWrapper[PartitionType.IMAGE];
                CopyDownloadContents(strImageDriveLetter, imagePartitionLetter);
            }
            notifyCloudOSRIProgressChange(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_COPY_CONTENT_TO_IMAGE, 90);

            // The working manifest is copied from the USB boot volume to the support partition
            // last, after the support content has been built.
            if (hasDSPartition)
            {
                string dsLetter = partitionWrapper[PartitionType.DELLSUPPORT];
                CopyLocalManifestContents(m_par.csUSBBootDrive, dsLetter);
            }

            notifyCloudOSRIProgressChange(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_COPY_CONTENT_TO_IMAGE, 100);
            LogWrapper.Logger.Info("CloudOSRI function end and return true for result.");
            return true;
        }

        /// <summary>
        /// Cloud bare metal OSRI function for USBBoot Mode for Bios Connection
        /// Steps:
        /// 1. Init for Paritions
        /// 2. Apply Image
        /// 3. CreateLocalSOS for background ReTools and generate new SOS BCD
        /// 4. Install WinRE Tools 
        /// 5. Set UEFI Boot Mode according to SysSetting
        /// </summary>
        /// <param name="errMsgTag"> Return the failure status on the process </param>
        /// <returns></returns>
        public bool CloudOSRIForBiosConnect(ref CloudOSRIMsgTag errMsgTag)
        {
            // A variant of CloudOSRI whose sources sit on the image partition rather than a USB
            // NTFS volume. It has no ESP backup and restore, no font copy and no final copies. The
            // support and image letters are read without a HasPartition check, and csImageFile is
            // never resolved here, so it must already be set, for example through SetOSImagePath.
            LogWrapper.Logger.Info("CloudOSRIForBiosConnect Start.");
            if (!m_isReady) // preparation is not ok
            {
                LogWrapper.Logger.Error("Cloud OSRI RestoreImage: preparation check is not done by PreCheck.");
                errMsgTag = CloudOSRIMsgTag.PreImageRestoreFailed;
                return false;
            }

            // Init for Paritions
            OSRIPartitionWrapper.RestartPartitionRecreatingProcess();
            string osPartitionLetter = string.Empty;
            string sosPartitionLetter = string.Empty;
            string dsPartitionLetter = string.Empty;
            string imageDirectory = string.Empty;
            string winREPartitionLetter = string.Empty;
            try
            {
                // to initialize the disk and partition
                OSRIPartitionWrapper osObj = new OSRIPartitionWrapper();
                osObj.OnRecreating += this.ObjOSRIPartitionWrapper_OnRecreating;
                osPartitionLetter = osObj[PartitionType.MAINOS];
                sosPartitionLetter = osObj[PartitionType.SOS];
                dsPartitionLetter = osObj[PartitionType.DELLSUPPORT];
                imageDirectory = osObj[PartitionType.IMAGE];
                // WinRE is the only partition checked for first. Its letter is replaced later if
                // ShrinkOSPartitionForRE creates a new one.
                if (OSRIPartitionWrapper.HasPartition(PartitionType.WINRE))
                {
                    winREPartitionLetter = osObj[PartitionType.WINRE];
                }
                notifyCloudOSRIProgressChange(CloudOSRIMsgTag.FormatDisk, CloudOSRIStepNames.FORMAT_DISK_CREATING, 100);
            }
            catch (Exception ex)
            {
                // Unlike CloudOSRI, this catch does not return. The tag is set, execution stops
                // only at the OS letter check below, and letters resolved before the exception are
                // kept.
                errMsgTag = CloudOSRIMsgTag.PartitionRecreatingError;
                LogWrapper.Logger.Error("Partition recreation failed. Error: " + ex.Message);
            }
            // Returns false with errMsgTag as the caller passed it, unless the catch above set
            // PartitionRecreatingError.
            if (string.IsNullOrEmpty(osPartitionLetter))
            {
                return false;
            }

            // Set parameter information
            m_par.csOsPartition = osPartitionLetter;
            m_par.csEspPartition = sosPartitionLetter;
            m_par.csDsPartition = dsPartitionLetter;
            // csImageDrive points at the image partition. GetOSImage, the support-content step and
            // SystemImageSourceDirectory read it for local and RAM disk boots.
            m_par.csImageDrive = imageDirectory;
            m_par.csWinrePartition = winREPartitionLetter;

            // Apply Image.
            if (ApplyOSImage())
            {
                // Drivers are taken from osri\drivers on the image partition.
                InjetDrivers(m_par.csOsPartition, imageDirectory);

                string productKey = this.ExtractProductKeyFromBase64();
                if (string.IsNullOrEmpty(productKey))
                {
                    LogWrapper.Logger.Info("There's no Product Key available.");
                }
                else if (DismUtils.Instance.ApplyProductKey(m_par.csOsPartition, productKey))
                {
                    LogWrapper.Logger.Info("Apply Product Key successfully!");
                }
                else
                {
                    LogWrapper.Logger.Error("Apply Product Key failed!");
                }

                // Cloud: create SOS boot loader entry in ESP
                notifyCloudOSRIProgressChange(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_GEN_BCD, 10);
                var ret = BCDGenerator.Instance.GenerateBCD(m_par.csOsPartition, m_par.csEspPartition);
                LogWrapper.Logger.Info(string.Format("GenerateBCD: osDrive{0} ESPDrive{1} result={2}", m_par.csOsPartition, m_par.csEspPartition, ret));
                if (!ret)
                {
                    LogWrapper.Logger.Error("Generate BCD failed!");
                    return false;
                }
                // Next, the EFI tree is copied from a fixed drive path rather than from m_par.
                // SetupSOSBCD returns false at once if that path does not exist, which ends the
                // run.
                notifyCloudOSRIProgressChange(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_GEN_BCD, 100);

                // CLOUD HP/Insydeh2o fix: Copy OS bootloader to generated EFI folder as the content of OS image applied is diff. Follow the way in LIU& old bare metal OSR
                ret = SetupSOSBCD(m_par.csEspPartition, @"Z:\");
                if (!ret)
                {
                    LogWrapper.Logger.Error("Copy SOS bootLoader failed!");
                    return false;
                }

                // SOS boot entry 
                notifyCloudOSRIProgressChange(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_CREATE_ENTRY, 20);
                string sosEntryPath, sosGuid = "{09c405cc-9ec4-11e5-9b46-5ce0c5654d7a}";
                var sosBCDPath = Path.Combine(m_par.csEspPartition, @"EFI\Dell\SOS\BCD");

                // to check soswim, and copy
                ret = BCDGenerator.Instance.CreateSOSEntry(sosGuid, sosBCDPath, m_par.csOsPartition, m_par.csEspPartition, out sosEntryPath);
                LogWrapper.Logger.Info(string.Format("CreateSOSEntry: sosGuid{0} sosEntryPath{1} osPartion={2} result={3}",
                    sosGuid, sosBCDPath, m_par.csOsPartition, ret));
                notifyCloudOSRIProgressChange(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_CREATE_ENTRY, 100);


                string workFolder = null;
                // Here the audit-mode result is checked, but a failure is only logged.
                if (!AuditUtils.SetupAuditMode(m_par.csOsPartition, imageDirectory, workFolder, this.m_sysCultureName, null))
                {
                    LogWrapper.Logger.Error("Setup audit mode failed!");
                }

                // Re Preparation
                WinreBuilder objWinreBuilder = new WinreBuilder(m_par, false, null);
                var REPartionLetter = objWinreBuilder.ShrinkOSPartitionForRE(OSRIDiskDetector.CurrentDiskNumber());
                if (!string.IsNullOrEmpty(REPartionLetter))
                {
                    m_par.csWinrePartition = REPartionLetter;
                    if (!objWinreBuilder.Build())
                    {
                        LogWrapper.Logger.Error("Build winretools Partition failed!");
                    }
                }
                else
                {
                    LogWrapper.Logger.Error("Create winretools Partition failed!");
                }
                notifyCloudOSRIProgressChange(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_BUILD_WINRE, 100);

                // Create Dell Support Partition and copy files to fold
                CopyFileFromDownloadPlaceToLocal();
                notifyCloudOSRIProgressChange(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_COPY_WIM, 10);

               // The support content is built without checking for a support partition. An empty
               // csDsPartition makes that step log and still return true.
               if (!this.CreateLocalDellSupportContent())
                {
                    LogWrapper.Logger.Error("Create local Dell Support Partition failed!");
                    return false;
                }
                else
                {
                    notifyCloudOSRIProgressChange(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_COPY_LOG, 100);
                }

                // The SOS boot entry goes into the main Windows store on the ESP only after the
                // support partition holds the SOS files.
                OSUtilities.CreateSOSBootEntry(Path.Combine(m_par.csEspPartition, @"EFI\Microsoft\Boot\BCD"));
                notifyCloudOSRIProgressChange(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_CREATE_SOS_BOOT_ENTRY, 70);


                // change boot mode to UEFI
                if (this.SetUEFIBootMode() != 0)
                {
                    LogWrapper.Logger.Error("Error to change the boot mode to UEFI!");
                }

                notifyCloudOSRIProgressChange(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_CREATE_SOS_BOOT_ENTRY, 100);
            }
            else
            {
                errMsgTag = CloudOSRIMsgTag.ApplyImage;
                return false;
            }

            LogWrapper.Logger.Info("CloudOSRIForBiosConnect end and return true for result.");
            return true;
        }

        // MOS copy content of /osri to the image partition
        private void CopyDownloadContents( string argUSBPath, string argImagePath )
        {
            // Copies argUSBPath\osri to argImagePath\osri. The result of CopyDirectory is
            // discarded.
            var sourceDir = Path.Combine(argUSBPath, "osri");
            var targetDir = Path.Combine(argImagePath, "osri");
            FileUtils.CopyDirectory(sourceDir, targetDir);
        }

        // MOS copy the current work manifest to the support partition
        private void CopyLocalManifestContents(string argUSBPath, string argDspPath)
        {
            try
            {
                // The manifest path is computed the same way for both roots, so the file keeps its
                // relative location. A failed copy shows only in the logged isSuccess flag, and
                // exceptions are caught and logged.
                string sourcePath = OSRILocalManifestHelper.Instance.GetCurrentWorkManifestFile(argUSBPath);
                string targetPath = OSRILocalManifestHelper.Instance.GetCurrentWorkManifestFile(argDspPath);
                bool isSuccess = FileUtils.CopyFileQuietly(sourcePath, targetPath);

                string sourcePathDir = Path.GetDirectoryName(sourcePath);
                LogWrapper.Logger.Info(string.Format("CloudOSRIWrapper.CopyLocalManifestContents():sourcePath={0}, targetPath={1}, CopyResult={2}"
                            , sourcePath, targetPath, isSuccess));
            }
            catch (System.Exception ex)
            {
                LogWrapper.Logger.Error("CopyLocalManifestContents Failed: " + ex.Message);
            }

        }

        /// <summary>
        /// This function is used to do local cloud OSRI.
        /// </summary>
        /// <param name="errMsgTag">The message tag which caused the failure of this function.</param>
        /// <returns>If return true, OSRI function operated successfully.</returns>
        public bool LocalCloudOSRI(ref CloudOSRIMsgTag errMsgTag)
        {
            // Restores a machine booted from its own disk. It runs an optional secure erase,
            // resets the partitions, then clears the OS partition by deleting all but
            // Do_Not_Delete or by formatting it. After that it applies the image and writes the
            // boot content, with sources on the image partition (csImageDrive). The support
            // partition is not filled in this flow.
            LogWrapper.Logger.Info("Start to Local CloudOSRI");
            if (!m_isReady) // preparation is not ok
            {
                LogWrapper.Logger.Error("Cloud OSRI RestoreImage: preparation check is not done by PreCheck.");
                errMsgTag = CloudOSRIMsgTag.PreImageRestoreFailed;
                return false;
            }

            // During a secure erase, EraseWrapper_ProgressChangeEvent feeds 0 to 50 into the
            // FORMAT_DISK_COPY_OSRI step. A failed erase stops the run with the FormatDisk tag.
            if (Utils.IsSecureErase)
            {
                notifyCloudOSRIProgressChange(CloudOSRIMsgTag.FormatDisk, CloudOSRIStepNames.FORMAT_DISK_COPY_OSRI, 10);
                if (!this.EraseDisk(this.EraseWrapper_ProgressChangeEvent))
                {
                    errMsgTag = CloudOSRIMsgTag.FormatDisk;
                    return false;
                }
            }

            OSRIPartitionWrapper.RestartPartitionRecreatingProcess();
            string osPartitionLetter = String.Empty;
            string imageDirectory = String.Empty;
            string sosPartitionLetter = string.Empty;
            string dsPartitionLetter = string.Empty;
            string winREPartitionLetter = string.Empty;
            try
            {
                // to initialize the disk and partition
                OSRIPartitionWrapper osObj = new OSRIPartitionWrapper();
                // No OnRecreating handler is attached here, so partition recreation sends no
                // progress of its own.
                osPartitionLetter = osObj[PartitionType.MAINOS];
                imageDirectory = osObj[PartitionType.IMAGE];
                sosPartitionLetter = osObj[PartitionType.SOS];
                dsPartitionLetter = osObj[PartitionType.DELLSUPPORT];
                if (OSRIPartitionWrapper.HasPartition(PartitionType.WINRE))
                {
                    winREPartitionLetter = osObj[PartitionType.WINRE];
                }
            }
            catch (Exception ex)
            {
                // As in CloudOSRIForBiosConnect, the catch does not return. The three letter
                // checks below decide whether to go on, and each missing letter returns false with
                // whatever tag is set.
                errMsgTag = CloudOSRIMsgTag.PartitionRecreatingError;
                LogWrapper.Logger.Error("Partition recreation failed. Error: " + ex.Message);
            }

            // Copy OSRI bits from the support partition to the system drive
            if (!Utils.IsSecureErase)
            {
                // Without an erase, the copy step starts at 10 here instead of being fed by erase
                // progress.
                notifyCloudOSRIProgressChange(CloudOSRIMsgTag.FormatDisk, CloudOSRIStepNames.FORMAT_DISK_COPY_OSRI, 10);
            }

            if (string.IsNullOrEmpty(osPartitionLetter))
            {
                LogWrapper.Logger.Error("There's no OS partition");
                return false;
            }

            if (string.IsNullOrEmpty(imageDirectory))
            {
                LogWrapper.Logger.Error("There's no Image partition");
                return false;
            }

            if (string.IsNullOrEmpty(sosPartitionLetter))
            {
                LogWrapper.Logger.Error("There's no ESP partition");
                return false;
            }

            m_par.csImageDrive = imageDirectory;

            // Same image resolution as CloudOSRI, but for a local or RAM disk boot GetOSImage
            // searches the image partition set just above.
            if (string.IsNullOrEmpty(m_par.csImageFile))
            {
                m_par.csImageFile = GetOSImage();
            }
            else if (!File.Exists(m_par.csImageFile))
            {
                m_par.csImageFile = GetOSImage();
            }            

            m_par.csOsPartition     = osPartitionLetter;
            m_par.csEspPartition    = sosPartitionLetter;
            m_par.csDsPartition     = dsPartitionLetter;
            m_par.csWinrePartition  = winREPartitionLetter;

            // OSRI binaries go from apps\bin\osri on the support partition to the same relative
            // folder at the root of the drive holding the running system's System folder. The copy
            // result is not checked.
            string sourcePath = Path.Combine(dsPartitionLetter, @"apps\bin\osri");
            string targetPath = Path.Combine( Path.GetPathRoot(System.Environment.GetFolderPath(Environment.SpecialFolder.System)), @"apps\bin\osri");
            LogWrapper.Logger.Info("Onbox Cloud Restore copying from "+ sourcePath + " to " + targetPath);
            FileUtils.CopyDirectory(sourcePath, targetPath);
            notifyCloudOSRIProgressChange(CloudOSRIMsgTag.FormatDisk, CloudOSRIStepNames.FORMAT_DISK_COPY_OSRI, 100);

            // A null current disk number leaves diskNumber at 0, so disk 0 is the one formatted
            // below.
            UInt32 diskNumber = 0;
            int? curDiskNumber = OSRIDiskDetector.CurrentDiskNumber();
            if (curDiskNumber != null)
            {
                diskNumber = (UInt32)curDiskNumber;
            }
            LogWrapper.Logger.Info("IsInplaceBackup:" + IsInplaceBackup.ToString());
            LogWrapper.Logger.Info("Use USMT: " + USMTUtils.DataMigration.Instance.IsUSMT + ", USMT contents on main OS: " + USMTUtils.DataMigration.Instance.IsExternalDeviceUsed);
            notifyCloudOSRIProgressChange(CloudOSRIMsgTag.FormatDisk, CloudOSRIStepNames.FORMAT_DISK_FORMAT_OS, 20);
            // The OS partition is kept and cleared, rather than formatted, when an in-place backup
            // or a USMT store on the main OS must survive. Example: USMT on without an external
            // device takes this branch, while USMT on with an external device formats.
            if (this.IsInplaceBackup || (USMTUtils.DataMigration.Instance.IsUSMT && !USMTUtils.DataMigration.Instance.IsExternalDeviceUsed))
            {
                string osDriveRoot = OSUtilities.GetMainOSPartitionLetter();
                string doNotDeleteDir = Path.Combine(osDriveRoot, @"Do_Not_Delete");
                LogWrapper.Logger.Info("osDriveRoot:" + osDriveRoot + " doNotDeleteDir:" + doNotDeleteDir);
                // A failed delete sets FormatDisk but the run continues to the apply. A failed
                // format below returns at once.
                if (!FileUtils.DeleteDirByScript(osDriveRoot, doNotDeleteDir))
                {
                    LogWrapper.Logger.Error("Delete Dir Except {0} Failed", doNotDeleteDir);
                    errMsgTag = CloudOSRIMsgTag.FormatDisk;
                }
            }
            else
            {
                // FormatVolume gets the disk number, the OS label and NTFS.
                if (!PartitionUtils.FormatVolume(diskNumber, LABEL_OS, FileSystem.NTFS))
                {
                    LogWrapper.Logger.Error("Format OS partition failed");
                    errMsgTag = CloudOSRIMsgTag.FormatDisk;
                    return false;
                }
            }

            notifyCloudOSRIProgressChange(CloudOSRIMsgTag.FormatDisk, CloudOSRIStepNames.FORMAT_DISK_FORMAT_OS, 100);

            if (ApplyOSImage())
            {
                InjetDrivers(m_par.csOsPartition, m_par.csImageDrive);

                string productKey = this.ExtractProductKeyFromBase64();
                if (string.IsNullOrEmpty(productKey))
                {
                    LogWrapper.Logger.Info("There's no Product Key available.");
                }
                else if (DismUtils.Instance.ApplyProductKey(m_par.csOsPartition, productKey))
                {
                    LogWrapper.Logger.Info("Apply Product Key successfully!");
                }
                else
                {
                    LogWrapper.Logger.Error("Apply Product Key failed!");
                }


                // The order differs from the USB flows: there is no SetupSOSBCD copy, and the SOS
                // entry in the main Windows store is added right after the SOS store, before audit
                // mode.
                var ret = BCDGenerator.Instance.GenerateBCD(m_par.csOsPartition, m_par.csEspPartition);
                LogWrapper.Logger.Info(string.Format("GenerateBCD: osDrive{0} ESPDrive{1} result={2}", m_par.csOsPartition, m_par.csEspPartition, ret));
                if (!ret)
                {
                    // A failed GenerateBCD returns false with no log line of its own and no tag
                    // change.
                    return false;
                }

                // Cloud: create SOS boot loader entry in ESP
                notifyCloudOSRIProgressChange(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_GEN_BCD, 100);

                // SOS boot entry 
                string sosEntryPath, sosGuid = "{09c405cc-9ec4-11e5-9b46-5ce0c5654d7a}";
                var sosBCDPath = Path.Combine(m_par.csEspPartition, @"EFI\Dell\SOS\BCD");

                // to check soswim, and copy
                ret = BCDGenerator.Instance.CreateSOSEntry(sosGuid, sosBCDPath, m_par.csOsPartition, m_par.csEspPartition, out sosEntryPath);
                LogWrapper.Logger.Info(string.Format("CreateSOSEntry: sosGuid{0} sosEntryPath{1} osPartion={2} result={3}",
                    sosGuid, sosBCDPath, m_par.csOsPartition, ret));
                notifyCloudOSRIProgressChange(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_CREATE_ENTRY, 100);

                // Cust ESP boot entry
                OSUtilities.CreateSOSBootEntry(Path.Combine(m_par.csEspPartition, @"EFI\Microsoft\Boot\BCD"));
                notifyCloudOSRIProgressChange(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_CREATE_SOS_BOOT_ENTRY, 100);

                string workFolder = null;
                // Audit mode draws its content from the image partition, and its result is not
                // checked.
                AuditUtils.SetupAuditMode(m_par.csOsPartition, m_par.csImageDrive, workFolder, this.m_sysCultureName, null);//USMT

                // Move recovery and shrink OS for re Tools
                WinreBuilder objWinreBuilder = new WinreBuilder(m_par, false, null);
                // The nullable disk number is passed on unchanged here, while the format above
                // used the 0 fallback.
                var REPartionLetter = objWinreBuilder.ShrinkOSPartitionForRE(curDiskNumber);
                if (!string.IsNullOrEmpty(REPartionLetter))
                {
                    m_par.csWinrePartition = REPartionLetter;
                    if (!objWinreBuilder.Build())
                    {
                        LogWrapper.Logger.Error("Build winretools Partition failed!");
                    }
                }
                else
                {
                    LogWrapper.Logger.Error("Create winretools Partition failed!");
                }
                // Copies the picture from the OSRI folder of the image partition or the USB boot
                // volume, depending on boot type.
                this.CopyFileFromDownloadPlaceToLocal();

                // change boot mode to UEFI
                if (this.SetUEFIBootMode() != 0)
                {
                    LogWrapper.Logger.Error("Error to change the boot mode to UEFI!");
                }

                notifyCloudOSRIProgressChange(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_BUILD_WINRE, 100);
            }
            else
            {
                errMsgTag = CloudOSRIMsgTag.ApplyImage;
                return false;
            }

            LogWrapper.Logger.Info("End invoke with Local CloudOSRI");
            return true;
        }

        /// <summary>
        /// Erase Disk Local HDD.
        /// </summary>
        public bool EraseDisk(Action<double, double> eraseWrapperProgressChangeEventHandler)
        {
            // Erases the current disk, except partitions typed System, Recovery or Reserved, and
            // every partition of any other disk. It then gives each other disk one fresh NTFS
            // partition. Returns true only when Erase itself completed; later formatting failures
            // are only logged.
            LogWrapper.Logger.Info("RestoreImage: Start Secure Erase...");
            EraseWrapper eraseWrapper = new EraseWrapper();
            EraseLogger eraseLogger = new EraseLogger();
            bool multiDisk = false;
            bool erased = false;
            try
            {
                // Progress events from the erase library are forwarded to the supplied handler.
                eraseWrapper.ProgressChangeEvent += eraseWrapperProgressChangeEventHandler.Invoke;
                // The erase library's working files go to EraseTemp under the common application
                // data folder.
                var tempDirPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EraseTemp");
                var mediaObj = eraseWrapper.Init(eraseLogger, tempDirPath, false);
                // A null current disk number leaves 0, so disk 0 is treated as the disk whose
                // System, Recovery and Reserved partitions are kept.
                int? curDiskNumber = OSRIDiskDetector.CurrentDiskNumber();
                UInt32 diskNumber = 0;
                if (curDiskNumber != null)
                {
                    diskNumber = (UInt32)curDiskNumber;
                }
                mediaObj.ForEach(d =>
                {
                    // Every partition starts as not erasable and is then opted in per disk. Type
                    // names are compared ignoring case, so on the current disk a partition typed
                    // recovery survives, while one of any other type is erased.
                    d.Partitions.ForEach(p =>
                    {
                        p.Erasable = false;
                    });
                    if (d.Index == Convert.ToUInt32(diskNumber))
                    {
                        foreach (var par in d.Partitions)
                        {
                            if (!String.Equals(par.Type, "System", StringComparison.OrdinalIgnoreCase) 
                                && !String.Equals(par.Type, "Recovery", StringComparison.OrdinalIgnoreCase)
                                && !String.Equals(par.Type, "Reserved", StringComparison.OrdinalIgnoreCase)
                                )
                            {
                                par.Erasable = true;
                            }
                        }
                    }
                    else
                    {
                        d.Partitions.ForEach(p =>
                        {
                            p.Erasable = true;
                        });
                        // Any second disk sets multiDisk, which later triggers reformatting of
                        // those disks.
                        multiDisk = true;
                    }
                });
                // The asynchronous Erase is waited on synchronously. A freshly constructed token
                // can never be cancelled, so the erase runs to completion or failure.
                eraseWrapper.Erase(mediaObj, new CancellationToken()).GetAwaiter().GetResult();
                erased = true;

                if (multiDisk)
                {
                    // format local hdd
                    var fileInfor = new FileInfo("dpsecondary.scr");
                    // The script name is relative. The file is written under the current
                    // directory, and diskpart receives the same bare name through /s.
                    string rcPath = fileInfor.FullName;

                    //Format Store
                    mediaObj.ForEach(d =>
                    {
                        if (d.Index != Convert.ToUInt32(diskNumber))
                        {
                            // Each other disk gets its own script. It selects the disk, creates
                            // one primary partition and quick-formats it NTFS. The file is
                            // rewritten for each disk and deleted after each run.
                            var csDiskPart = "sel disk " + d.Index +
                                             "\r\ncreate partition primary" +
                                             "\r\nformat fs=ntfs quick";
                            if (Txt_Utils.WriteToFile(rcPath, csDiskPart))
                            {
                                LogWrapper.Logger.Info("FormatExterDiskForErase: csDiskPart  = " + csDiskPart);
                                int nResult = RunCommand(Path.Combine(Environment.SystemDirectory, "diskpart.exe"),
                                    "/s dpsecondary.scr");
                                var sDescrip = "INFO: Return from format command: " + nResult + ".";
                                LogWrapper.Logger.Info("FormatExterDiskForErase: " + sDescrip);

                                FileUtils.DeleteFileQuietly(rcPath);

                                // A nonzero diskpart exit code, including -1 when RunCommand could
                                // not start it, is logged and leaves the return value unchanged.
                                if (nResult != 0)
                                {
                                    LogWrapper.Logger.Error("FormatExterDiskForErase: Format disk {0} failed.", d.Index);
                                }
                            }
                        }
                    });
                }
            }
            catch (EraseException ex)
            {
                LogWrapper.Logger.Error("eraseWrapper.Erase EraseException ErrorCode" + ex.ToString());
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("eraseWrapper.Erase Exception" + ex.ToString());
            }

            // Dispose runs after success and after either catch, since both catches swallow the
            // exception.
            eraseWrapper.Dispose();

            LogWrapper.Logger.Info("RestoreImage: End Secure Erase...");
            return erased;
        }


        /// <summary>
        /// EraseWrapper's ProgressChange event.
        /// </summary>
        /// <param name="progress">Erase progress in percent</param>
        /// <param name="timeRemaining">Estimated time left</param>
        private void EraseWrapper_ProgressChangeEvent(double progress, double timeRemaining)
        {
            // Zero remaining time marks the end, pinning progress to 50 and remaining time to 0.
            // Otherwise progress is halved, so the erase fills the first half of
            // FORMAT_DISK_COPY_OSRI, and remaining time is divided by 1000 and rounded to a whole
            // number. Example: progress 63.457 and timeRemaining 125400 report 31.73 and 125.
            if (timeRemaining == 0)
            {
                LogWrapper.Logger.Debug($"SecureErase Erase of disk is completed: {Math.Round(progress, 2)}%");
                this.notifyCloudOSRIProgressChange(CloudOSRIMsgTag.FormatDisk, CloudOSRIStepNames.FORMAT_DISK_COPY_OSRI, 50.0);
                this.notifyCloudOSRIEraseTimeRemaining(0.0);
            }
            else
            {
                this.notifyCloudOSRIProgressChange(CloudOSRIMsgTag.FormatDisk, CloudOSRIStepNames.FORMAT_DISK_COPY_OSRI, Math.Round((progress / 2), 2));
                this.notifyCloudOSRIEraseTimeRemaining(Math.Round((timeRemaining / 1000.0), 0));
            }
        }

        /// <summary>
        /// Run command for format the second disk
        /// </summary>
        /// <param name="command"></param>
        /// <param name="par"></param>
        /// <returns></returns>
        internal int RunCommand(string command, string par = "")
        {
            // Returns the process exit code, or -1 when starting or waiting throws. The window is
            // hidden and the call blocks until the process exits.
            int iReturnValue = -1;
            Process process = new Process();
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.FileName = command;
            psi.Arguments = par;
            psi.Verb = "runas";
            process.StartInfo = psi;

            try
            {
                LogWrapper.Logger.Info("Run command " + command+" with parameter: "+ par);
                process.Start();
                process.WaitForExit();
                iReturnValue = process.ExitCode;
                LogWrapper.Logger.Info("End");
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error(ex.Message);
            }
            finally
            {
                process.Dispose();
            }

            return iReturnValue;
        }

        /// <summary>
        /// Update Cloud OSRI progress, invoke the call back.
        /// </summary>
        /// <param name="progressSection">Cloud OSRI's process section tag.</param>
        /// <param name="progressStep">Detail stage</param>
        /// <param name="progressValue">The value of process.</param>
        private void notifyCloudOSRIProgressChange(CloudOSRIMsgTag progressSection, CloudOSRIStepNames progressStep, double progressValue)
        {
            // BeginInvoke runs the callback asynchronously, with EndInvoke as its completion, so
            // the restore never waits on the listener. Updates may therefore arrive in a different
            // order than sent, and a null callback drops them.
            if (CloudRestoreUpdateProgressCallback != null)
            {
                CloudRestoreUpdateProgressCallback.BeginInvoke(new CloudOSRIProgressArgument(progressSection, progressStep, progressValue), CloudRestoreUpdateProgressCallback.EndInvoke, null);
            }
        }

        /// <summary>
        /// Update Cloud OSRI Erase Time progress, invoke the call back.
        /// </summary>
        /// <param name="timeRemaining">containing EraseTime</param>
        private void notifyCloudOSRIEraseTimeRemaining(double timeRemaining)
        {
            // Same asynchronous pattern for the remaining erase time. Only
            // EraseWrapper_ProgressChangeEvent feeds it.
            if (CloudRestoreEraseRemainTimeCallback != null)
            {
                CloudRestoreEraseRemainTimeCallback.BeginInvoke(timeRemaining, CloudRestoreEraseRemainTimeCallback.EndInvoke, null);
            }
        }


        private bool CreateLocalDellSupportContent()
        {
            // Picks where the SOS sources live by boot type: the USB boot volume, the image
            // partition, or the drive mapped to the SOS RAM disk device. If none of the three
            // flags is set, sourceDrive stays empty.
            string sourceDrive = string.Empty;
            if (SOSSession.IsBootDriveExternal)
            {
                sourceDrive = m_par.csUSBBootDrive;
            }
            else if (SOSSession.IsBootDriveLocal)
            {
                sourceDrive = m_par.csImageDrive;
            }
            else if (SOSSession.IsBootDriveRamDisk)
            {
                // An unresolvable RAM disk drive is the only boot-type problem that returns false
                // before any copy.
                sourceDrive = PartitionUtils.GetDrivePath("\\device\\SOSRamDisk");
                if (string.IsNullOrEmpty(sourceDrive))
                {
                    LogWrapper.Logger.Error("Failed to find the Ramdisk drive");
                    return false;
                }
                LogWrapper.Logger.Debug("Ramdisk Path is " + sourceDrive);
            }

            LogWrapper.Logger.Debug("Enter CreateLocalDellSupportContent and the source driver is " + sourceDrive);
            try
            {
                // Without a support partition letter nothing is copied, yet the method still
                // returns true after logging.
                if (!String.IsNullOrEmpty(m_par.csDsPartition))
                {
                    string sourcePath = String.Empty;
                    string targetPath = String.Empty;
                    string tmpDir = String.Empty;
                    DismProgressCallback unmountCallback = this.UnmountSosWimProgressCallBackHandler;
                    //Copy boot and wim to DellSupport partition.
                    if (SOSSession.IsBootDriveExternal || SOSSession.IsBootDriveRamDisk)
                    {
                        // For external and RAM disk boots, the sources folder is staged in WimSOS
                        // on the OS partition and sos.wim is mounted from there. A local boot
                        // skips staging and mounting and leaves tmpDir empty, so the apps copy
                        // below reads the relative path apps.
                        sourcePath = Path.Combine(sourceDrive, "sources");
                        // Substring(3) drops the first three characters of the data folder path
                        // before it is joined to csOsPartition. A value shaped like X:\Folder
                        // leaves Folder.
                        targetPath = Path.Combine(m_par.csOsPartition, MainOSContents.ExcaliburDataFolder.Substring(3), "WimSOS");
                        if (!FileUtils.CopyDirectory(sourcePath, targetPath))
                        {
                            LogWrapper.Logger.Error("Copy source folder from USB " + sourcePath + " to local " + targetPath + " failed.");
                            return false;
                        }
                        notifyCloudOSRIProgressChange(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_COPY_WIM, 100);

                        tmpDir = Path.Combine(m_par.csOsPartition, MainOSContents.ExcaliburDataFolder.Substring(3), "WimTemp");
                        // The returned path replaces the requested one and is used for mount,
                        // unmount and cleanup. An empty return means creation failed.
                        tmpDir = FileUtils.CreateTempDirectory(tmpDir);
                        LogWrapper.Logger.Debug("Mount temp path:" + tmpDir);
                        if (String.IsNullOrEmpty(tmpDir))
                        {
                            LogWrapper.Logger.Error("Create mount temp folder failed");
                            return false;
                        }


                        string sourceWim = Path.Combine(targetPath, "sos.wim");
                        DismProgressCallback procCallback = this.MountSosWimProgressCallBackHandler;
                        // A failed mount deletes the temp folder but leaves the staged WimSOS copy
                        // on the OS partition.
                        if (!DismUtils.Instance.MountImage(sourceWim, tmpDir, false, 1, procCallback))
                        {
                            LogWrapper.Logger.Error(String.Format("Failed to mount sos wim file:{0}", sourceWim));
                            FileUtils.DeleteDirQuietly(tmpDir, true);
                            return false;
                        }
                    }

                    // isFail gathers failures from the copy, delete, unmount, compact and move
                    // steps. The image is therefore still unmounted and cleaned up before the
                    // method reports false.
                    bool isFail = false;
                    sourcePath = Path.Combine(tmpDir, "apps");
                    targetPath = Path.Combine(m_par.csDsPartition, @"apps");
                    if (!FileUtils.CopyDirectory(sourcePath, targetPath))
                    {
                        LogWrapper.Logger.Error("Copy apps folder to local failed");
                        isFail = true;
                    }
                    else
                    {
                        notifyCloudOSRIProgressChange(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_DEL_APP_FOLDER, 20);
                        if (SOSSession.IsBootDriveExternal || SOSSession.IsBootDriveRamDisk)
                        {
                            // The apps folder is removed inside the mounted image once copied out.
                            // This happens only for external and RAM disk boots, where a mount
                            // exists.
                            if (!FileUtils.DeleteDirQuietly(sourcePath, true))
                            {
                                LogWrapper.Logger.Error("delete source apps folder failed");
                                isFail = true;
                            }
                        }
                        notifyCloudOSRIProgressChange(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_DEL_APP_FOLDER, 100);
                    }

                    if (SOSSession.IsBootDriveExternal || SOSSession.IsBootDriveRamDisk)
                    {
                        // Unmount must come before CompactWim and the copy, since both act on the
                        // sos.wim that stays mounted until this call.
                        if (!DismUtils.Instance.UnmountImage(tmpDir, true, unmountCallback))
                        {
                            LogWrapper.Logger.Error(String.Format("Failed to unmount path:{0}", tmpDir));
                            isFail = true;
                        }
                        FileUtils.DeleteDirQuietly(tmpDir, true);

                        string oldPath = Path.Combine(m_par.csOsPartition, MainOSContents.ExcaliburDataFolder.Substring(3), "WimSOS");
                        string oldSourceWim = Path.Combine(oldPath, "sos.wim");
                        // newPath is the sources folder of the support partition. Everything
                        // staged in WimSOS is copied there, and WimSOS is then deleted whatever
                        // the copy returned.
                        string newPath = Path.Combine(m_par.csDsPartition, "sources");

                        notifyCloudOSRIProgressChange(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_COMPRESS_WIM, 10);
                        //compress wim file
                        if (!DismUtils.Instance.CompactWim(oldSourceWim))
                        {
                            LogWrapper.Logger.Error("Failed to compress sos.wim");
                            isFail = true;
                        }
                        notifyCloudOSRIProgressChange(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_COMPRESS_WIM, 100);
                        //move boot.sdi and sos.wim to /dellsupport/sources
                        if (!FileUtils.CopyDirectoryQuietly(oldPath, newPath, false))
                        {
                            LogWrapper.Logger.Error("Failed to copy boot.sdi and sos.wim from " + oldPath + " to " + newPath + ".");
                            isFail = true;
                        }

                        notifyCloudOSRIProgressChange(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_MOVE_WIM, 60);
                        // delete directory WimSOS in partition OS (no using any more)
                        FileUtils.DeleteDirQuietly(oldPath,true);
                        notifyCloudOSRIProgressChange(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_MOVE_WIM, 100); 
                    }
                    // Any failure above returns false before logs are copied. A failed log copy
                    // below is only logged.
                    if (isFail)
                    {
                        return false;
                    }

                    //copy logs of cloud OSRI into /dellsupport/logs
                    sourcePath = Path.Combine(SOSUtils.GetWorkFolder(), "logs");
                    // Logs come from the logs folder of the session's work folder.
                    targetPath = Path.Combine(m_par.csDsPartition, "logs");
                    notifyCloudOSRIProgressChange(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_COPY_LOG, 10);
                    if (!FileUtils.CopyDirectory(sourcePath, targetPath))
                    {
                        LogWrapper.Logger.Error("Copy logs folder to local failed");
                    }
                    notifyCloudOSRIProgressChange(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_COPY_LOG, 90);
                }
                else
                {
                    LogWrapper.Logger.Error("Can't find DellSupport Partition for copying SOS contents");
                }
            }
            catch (Exception err)
            {
                // Exceptions from any step, including staging and mounting, end the method with
                // false.
                LogWrapper.Logger.Error("Create Local DellSupport Content Failed: " + err.Message);
                return false;
            }

            LogWrapper.Logger.Debug("Leave CreateLocalDellSupportContent");
            return true;
        }

        /// <summary>
        /// Function for progress change in mount sos wim
        /// </summary>
        /// <param name="progress"></param>
        private void MountSosWimProgressCallBackHandler(DismProgress progress)
        {
            // Mount progress passes through unchanged as the CREATE_SOS_MOUNT_WIM percentage.
            notifyCloudOSRIProgressChange(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_MOUNT_WIM, progress.Current);
        }

        /// <summary>
        /// Function for progress change in unmount sos wim
        /// </summary>
        /// <param name="progress"></param>
        private void UnmountSosWimProgressCallBackHandler(DismProgress progress)
        {
            // Unmount progress is halved, so a DISM value of 80 shows as 40.
            notifyCloudOSRIProgressChange(CloudOSRIMsgTag.CreateLocalSOS, CloudOSRIStepNames.CREATE_SOS_UNMOUNT_WIM, progress.Current / 2.0);
        }

        /// <summary>
        /// Save backup history files into POSTOSRI dir to make BURPostOSRI can sucessfully get those xml files when the system is booted for the first time.
        /// And the files are copied when the repartition creation has already done successfully.
        /// </summary>
        /// <param name="destFolder">Destination path</param>
        /// <returns></returns>
        private bool CopyBackupHistoryFiles(string destFolder)
        {
            // csOsPartition is only checked for being set; the files go to destFolder. Top-level
            // XML files in the work folder's logs whose names match the pattern are copied, and
            // the first failed copy stops the loop with false.
            if (!String.IsNullOrEmpty(m_par.csOsPartition))
            {
                LogWrapper.Logger.Info("csOsPartition found, ready to copy backup history files");
                var di = new DirectoryInfo(Path.Combine(SOSUtils.GetWorkFolder(), "logs"));
                // The pattern is unanchored, and the dot before xml matches any character. So
                // 3-session.xml and backup12-a.xml match, while session.xml does not.
                var reg = new Regex("[0-9]-.*.xml"); //BurPostOSRIBase.SessionStatusFileNamePatt
                foreach (var path in di.GetFiles("*.xml", SearchOption.TopDirectoryOnly).Where(path => reg.IsMatch(path.Name)).ToList())
                {

                    if (!FileUtils.CopyFile(path.FullName, Path.Combine(destFolder, path.Name), true, true))
                    {
                        LogWrapper.Logger.Error("Copy backup history File:" + path.FullName + " to PostOSRI Folder:" + destFolder + " failed");
                        return false;
                    }
                    
                }
            }
            else
            {
                LogWrapper.Logger.Error("Can't find OS Partition for copying bakcup history contents");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Download system image from the URL directed.
        /// </summary>
        /// <param name="downloadPath"></param>
        public void DownloadSystemImage(string downloadPath)
        {
            try
            {
                // Writes to the POSTOSRI folder under ProgramData on csOsPartition, so a restore
                // must have set that letter first. The folder is created when absent.
                string targetDir = Path.Combine(m_par.csOsPartition, ProgramDataPOSTOSRIDirectory);
                if (!Directory.Exists(targetDir))
                {
                    Directory.CreateDirectory(targetDir);
                }
                var fileTarget = Path.Combine(targetDir, SYSTEM_IMAGE_FILE_NAME);

                Uri uri;
                // Only an absolute URI is downloaded; a relative or malformed string is logged and
                // nothing is written. Network and IO failures are caught and logged, so the caller
                // gets no signal.
                if (Uri.TryCreate(downloadPath, UriKind.Absolute, out uri))
                {
                    WebClient client = new WebClient();
                    client.DownloadFile(downloadPath, fileTarget);
                }
                else
                {
                    LogWrapper.Logger.Error("downloadPath invalid");
                }
            }
            catch (Exception err)
            {
                LogWrapper.Logger.Error("Download System Image File Fail: " + err.ToString());
            }
        }

        /// <summary>
        /// Save Application Session file 
        /// </summary>
        public void SaveAppSessionFile()
        {
            //save backup history
            var fileTarget = Path.Combine(m_par.csOsPartition, ProgramDataPOSTOSRIDirectory);
            // The session manager's path is switched to the POSTOSRI folder for this one save and
            // then put back, so later saves return to the original location.
            var savePath = Singleton<AppSessionManager>.Instance.CurrentSessionFileFullPath;
            Singleton<AppSessionManager>.Instance.CurrentSessionFileFullPath = fileTarget;
            Singleton<AppSessionManager>.Instance.SaveSessionData(true);
            Singleton<AppSessionManager>.Instance.CurrentSessionFileFullPath = savePath;

            // The backup history copy result is ignored.
            this.CopyBackupHistoryFiles(fileTarget);
        }

        /// <summary>
        /// Copy the downloaded system image file into the OSRI folder of the OS partition.
        /// </summary>
        private void CopyFileFromDownloadPlaceToLocal()
        {
            try
            {
                // SystemImageSourceDirectory is null for an unknown boot type. Path.Combine then
                // throws ArgumentNullException, which the catch below turns into a log line.
                string sourceFile = Path.Combine(SystemImageSourceDirectory, SYSTEM_IMAGE_FILE_NAME);
                LogWrapper.Logger.Info("CopyFileFromDownloadPlaceToLocal start and the source system image path is " + sourceFile + ".");
                // A missing source picture is not reported to callers: the method logs and
                // returns.
                if (!File.Exists(sourceFile))
                {
                    LogWrapper.Logger.Error("Can not find image file in USB: " + sourceFile);
                    return;
                }
                string targetDir = Path.Combine(m_par.csOsPartition, ProgramDataOSRIDirectory);
                if (!Directory.Exists(targetDir))
                {
                    Directory.CreateDirectory(targetDir);
                }
                var targetFile = Path.Combine(targetDir, SYSTEM_IMAGE_FILE_NAME);
                FileUtils.CopyFile(sourceFile, targetFile, true, true);
            }
            catch (Exception err)
            {
                LogWrapper.Logger.Error("CloudOSRIWrapper copy system image exception: " + err.Message);
            }
            LogWrapper.Logger.Info("CopyFileFromDownloadPlaceToLocal end.");
        }


        /// <summary>
        /// CloudSystemImage Source Directory
        /// </summary>
        public string SystemImageSourceDirectory
        {
            get
            {
                // External boots read from the USB boot volume; local and RAM disk boots read from
                // the image partition. Both get OSRI_PATH appended, so an image partition at E:\
                // gives E:\OSRI\.
                if (SOSSession.IsBootDriveExternal)
                {
                    return Path.Combine(m_par.csUSBBootDrive, OSRI_PATH);
                }
                else if (SOSSession.IsBootDriveRamDisk || SOSSession.IsBootDriveLocal)
                {
                    return Path.Combine(m_par.csImageDrive, OSRI_PATH);
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// CloudSystemImage Program Data Directory
        /// </summary>
        public string ProgramDataOSRIDirectory
        {
            get
            {
                // A relative path with no drive, meant to be joined onto a partition letter such
                // as csOsPartition.
                return Path.Combine(@"ProgramData\Dell\SARemediation", OSRI_PATH);
            }
        }

        public string ProgramDataPOSTOSRIDirectory
        {
            get
            {
                return Path.Combine(@"ProgramData\Dell\SARemediation", POST_OSRI_PATH);
            }
        }

        /// <summary>
        /// Catch the update event from OSRIPartitionWrapper
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ObjOSRIPartitionWrapper_OnRecreating(object sender, OSRIPartitioningEventArgs e)
        {
            // Maps the partition wrapper's status to a FORMAT_DISK step name and forwards its
            // percentage. Creating and any unlisted status both map to FORMAT_DISK_CREATING.
            CloudOSRIStepNames status = CloudOSRIStepNames.FORMAT_DISK_CREATING;
            //Translate the status into one of the step notifications
            switch (e.Status)
            {
                case OSRIPartitioningStatus.Deleting:
                    {
                        status = CloudOSRIStepNames.FORMAT_DISK_DELETING;
                        break;
                    }
                case OSRIPartitioningStatus.Praparing:
                    {
                        status = CloudOSRIStepNames.FORMAT_DISK_PAREPARING;
                        break;
                    }
                case OSRIPartitioningStatus.Translating:
                    {
                        status = CloudOSRIStepNames.FORMAT_DISK_TRANSLATING;
                        break;
                    }
                case OSRIPartitioningStatus.Creating:
                default:
                    {
                        status = CloudOSRIStepNames.FORMAT_DISK_CREATING;
                        break;
                    }
            }
            notifyCloudOSRIProgressChange(CloudOSRIMsgTag.FormatDisk, status, e.Percentage);
        }

        /// <summary>
        /// Apply image to the disk partition but not boot entries. 
        /// </summary>
        /// <returns>If return true, the function of apply image finished successfully</returns>
        public bool ApplyOSImage()
        {
            // csImageFile, csOsPartition and csImageIndex must be set before the call. An
            // exception from the apply or from SetSetupUI is logged and yields false.
            bool callResult = false;
            LogWrapper.Logger.Info(string.Format("CloudOSRIWrapper.ApplyOSImage entry, os image: {0}, apply to: {1}, wim index: {2}.",
                m_par.csImageFile, m_par.csOsPartition, m_par.csImageIndex));
            try
            {
                callResult = WimgUtils.ApplyImage(m_par.csImageFile, m_par.csOsPartition, ApplyImageMessageCallback, m_par.csImageIndex);

                // SetSetupUI runs whenever a culture is set, whatever ApplyImage returned.
                if (!string.IsNullOrEmpty(this.m_sysCultureName))
                {
                    this.SetSetupUI(m_par.csOsPartition, this.m_sysCultureName);
                }
            }
            catch (Exception err)
            {
                LogWrapper.Logger.Error("CloudOSRIWrapper.ApplyOSImage ocurr exception: " + "\r\n" + err.Message + "\r\n" + err.StackTrace);
            }

            LogWrapper.Logger.Info(string.Format("CloudOSRIWrapper.ApplyOSImage exit:{0}", callResult));
            // The final SETUPUI progress of 100 is sent on success and on failure alike.
            notifyCloudOSRIProgressChange(CloudOSRIMsgTag.ApplyImage, CloudOSRIStepNames.APPLY_OS_IMAGE_SETUPUI, 100);
            return callResult;
        }

        /// <summary>
        /// The callback of applying the image; forwards the WIM progress messages as apply image progress.
        /// </summary>
        /// <param name="messageType">The message type passed by Microsoft.Wim.dll</param>
        /// <param name="message">The message passed by Microsoft.Wim.dll</param>
        /// <param name="userData">User data</param>
        /// <returns>Always WimMessageResult.Success</returns>
        private WimMessageResult ApplyImageMessageCallback(WimMessageType messageType, object message, object userData)
        {
            // Only progress messages are forwarded, as APPLY_OS_IMAGE_WORKING percentages. Every
            // message is answered with Success, so the apply is never stopped from here.
            if (messageType == WimMessageType.Progress)
            {
                //Show the progress of apply image
                WimMessageProgress progress = (WimMessageProgress)message;
                notifyCloudOSRIProgressChange(CloudOSRIMsgTag.ApplyImage, CloudOSRIStepNames.APPLY_OS_IMAGE_WORKING, progress.PercentComplete);
            }

            return WimMessageResult.Success;
        }

        /// <summary>
        /// Set the default language for OSRI Big OS in Cloud.
        /// </summary>
        /// <param name="diveLetter">The partition for OS</param>
        /// <param name="lanuage">The language for OSRI set.</param>
        public void SetSetupUI(string diveLetter, string lanuage = "en-US")
        {
            //The language is empty, then don't call the dism to set language. Use the default value in the image.
            if (string.IsNullOrEmpty(lanuage))
            {
                return;
            }

            //Only plain culture names are passed on to the command line.
            if (!Regex.IsMatch(lanuage, @"^[A-Za-z0-9]+(-[A-Za-z0-9]+)*$"))
            {
                // The pattern admits groups of letters and digits joined by single hyphens. en-US
                // and zh-Hans-CN pass; en_US, en US or a trailing hyphen are rejected, and nothing
                // runs.
                LogWrapper.Logger.Error("SetSetupUI: invalid language name.");
                return;
            }
            
            try
            {
                LogWrapper.Logger.Info("SetSetupUI: " + diveLetter+", language: "+lanuage);
                // Builds cmd /C followed by the Dism path, /Image with the drive and
                // /Set-SKUIntlDefaults with the culture. LaunchApp's result is not checked, so a
                // failing DISM run goes unnoticed here.
                string cmd = FileUtils.TranslatePathToSysDir("cmd.exe");
                StringBuilder sbArg = new StringBuilder("/C ");
                sbArg.Append(FileUtils.TranslatePathToSysDir("Dism.exe"));
                sbArg.AppendFormat(" /Image:{0} ", diveLetter);
                // Set Multilanguage UI
                sbArg.AppendFormat("/Set-SKUIntlDefaults:{0} ", lanuage); // en-US ja-JP
                ProcessHelper.LaunchApp(cmd, sbArg.ToString(), 0);
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("SetSetupUI description: " + ex.Message);
            }
        }

        /// <summary>
        /// Function to find the wim file path in USB symbolic path
        /// </summary>
        /// <returns>Returns the file path of OS image wim file in USB.</returns>
        public string GetOSImage()
        {
            String path = string.Empty;
            // The search root follows the boot type: csUSBDrive for external boots, csImageDrive
            // for local and RAM disk boots. An empty root, an unknown boot type or a missing
            // osri\os folder returns empty.
            if (SOSSession.IsBootDriveExternal)
            {
                if (string.IsNullOrEmpty(m_par.csUSBDrive))
                {
                    return string.Empty;
                }
                path = m_par.csUSBDrive;
            }
            else if (SOSSession.IsBootDriveLocal)
            {
                if (string.IsNullOrEmpty(m_par.csImageDrive))
                {
                    return string.Empty;
                }
                path = m_par.csImageDrive;
            }
            else if (SOSSession.IsBootDriveRamDisk)
            {
                if (string.IsNullOrEmpty(m_par.csImageDrive))
                {
                    return string.Empty;
                }
                path = m_par.csImageDrive;
            }
            else
            {
                return string.Empty;
            }
            var dirpath = Path.Combine(path, "osri", "os");

            if (!Directory.Exists(dirpath))
            {
                return string.Empty;
            }

            // Any .wim anywhere under osri\os wins over split images. With several, the first one
            // in the directory listing is used.
            string[] files = Directory.GetFiles(dirpath, "*.wim", SearchOption.AllDirectories);
            if (files != null && files.Length > 0)
            {
                return files.FirstOrDefault();
            }

            files = Directory.GetFiles(dirpath, "*.swm", SearchOption.AllDirectories);

            if (files != null && files.Length > 0)
            {
                // Among .swm files, the one with no digit just before .swm is taken, so
                // install.swm is picked over install2.swm. If every name ends in a digit there,
                // FirstOrDefault gives null.
                return files.FirstOrDefault(s => !Char.IsDigit(s.Substring(s.Length - 5, 1)[0]));
            }

            return string.Empty;
        }

        /// <summary>
        /// To inject drivers into the OS partition.
        /// </summary>
        private void InjetDrivers(string osPar, string sourceDiskPar)
        {
            // Both partitions must be non-blank; otherwise the method logs and returns without
            // sending any progress.
            if (string.IsNullOrWhiteSpace(osPar) || string.IsNullOrWhiteSpace(sourceDiskPar))
            {
                LogWrapper.Logger.Error("Injet drivers error: OS parition or USB disk partition no exist!");
                return;
            }
            try
            {
                // Zip packages under osri\drivers on the source are extracted into a drivers
                // folder on the OS partition. That folder is then added to the applied image
                // offline through a DISM session.
                var srcDrvPath = Path.Combine(sourceDiskPar, "osri\\drivers");
                var dstDrvPath = Path.Combine(osPar, @"dell\drivers");
                if (!Directory.Exists(dstDrvPath))
                {
                    Directory.CreateDirectory(dstDrvPath);
                }
                notifyCloudOSRIProgressChange(CloudOSRIMsgTag.InjectDrivers, CloudOSRIStepNames.INJECTDRIVERS_CREATE_PATH, 100);

                //Extract all driverpackages to working driver directory.
                this.ExtractAllDrivers(srcDrvPath, dstDrvPath);
                notifyCloudOSRIProgressChange(CloudOSRIMsgTag.InjectDrivers, CloudOSRIStepNames.INJECTDRIVERS_INJECT_TO_IMAGE, 5);

                //Inject all drivers from working driver directory into OS partition.
                DismSession dismSession = DismUtils.Instance.OpenSessionForWimImage(osPar);
                notifyCloudOSRIProgressChange(CloudOSRIMsgTag.InjectDrivers, CloudOSRIStepNames.INJECTDRIVERS_INJECT_TO_IMAGE, 15);
                // A null session skips AddDriver and the step still reaches 100. AddDriver's
                // result is not checked.
                if (dismSession != null)
                {
                    DismUtils.Instance.AddDriver(dismSession, dstDrvPath);

                    notifyCloudOSRIProgressChange(CloudOSRIMsgTag.InjectDrivers, CloudOSRIStepNames.INJECTDRIVERS_INJECT_TO_IMAGE, 65);
                    DismUtils.Instance.CloseSessionForWimImage(dismSession);
                    notifyCloudOSRIProgressChange(CloudOSRIMsgTag.InjectDrivers, CloudOSRIStepNames.INJECTDRIVERS_INJECT_TO_IMAGE, 75);
                }
                notifyCloudOSRIProgressChange(CloudOSRIMsgTag.InjectDrivers, CloudOSRIStepNames.INJECTDRIVERS_INJECT_TO_IMAGE, 100);
            }
            catch (Exception err)
            {
                LogWrapper.Logger.Error("Inject drivers error: " + err.Message + "\r\n" + err.StackTrace);
            }
        }

        private void ExtractAllDrivers(string srcDrvPath, string dstDrvPath)
        {
            // Each zip is extracted into a folder named after it, so net.zip goes to dst\net.
            // Progress counts successes: with 4 packages one success reports 25, and a failed
            // package adds nothing, so the step can end below 100. A missing source folder makes
            // GetFiles throw to InjetDrivers' catch.
            int extracted = 0;
            var driverPkgs = Directory.GetFiles(srcDrvPath, "*.zip", SearchOption.AllDirectories);
            foreach (var pkg in driverPkgs)
            {
                try
                {
                    var tagetFolder = Path.GetFileNameWithoutExtension(pkg);
                    var targetDirPath = Path.Combine(dstDrvPath, tagetFolder);
                    new ZipCompress().ExtractZipFile(pkg, targetDirPath);
                    extracted++;
                    notifyCloudOSRIProgressChange(CloudOSRIMsgTag.InjectDrivers, CloudOSRIStepNames.INJECTDRIVERS_EXTRACT_PKG, extracted * 100.0 / driverPkgs.Count());
                }
                catch (Exception err)
                {
                    LogWrapper.Logger.Error("Extract driver(" + pkg + ") error: " + err.Message);
                }
            }
        }

        /// <summary>
        /// Setup SOS bcd by efi partition and ESP partition 
        /// </summary>
        /// <param name="efiDiskLetterPar">ESP partition</param>
        /// <param name="targetDiskLetterPar">Drive holding the boot loader files to copy</param>
        /// <returns>If return true, succeed to setup SOS BCD.</returns>
        public bool SetupSOSBCD(string efiDiskLetterPar, string targetDiskLetterPar)
        {
            bool bRet = false;
            try
            {
                // Both roots must exist as directories; otherwise a warning is logged and false
                // returned.
                if (!Directory.Exists(efiDiskLetterPar) || !Directory.Exists(targetDiskLetterPar))
                {
                    LogWrapper.Logger.Warn(string.Format("Invalid ESP or USB key path information, efiDiskLetterPar={0},uDiskLetterPar={1}", efiDiskLetterPar, targetDiskLetterPar));
                    return false;
                }

                //override boot and bootmgr.efi by OSRE boot configuration data
                var dstPath = Path.Combine(efiDiskLetterPar, @"EFI\");
                var srcPath = Path.Combine(targetDiskLetterPar, @"EFI\");
                // Three copies follow. The source EFI tree goes onto the ESP's EFI folder, the
                // source EFI\Boot folder into the SOS folder on the ESP, and the ESP's own
                // bootmgfw.efi into that SOS folder.
                bRet = FileUtils.CopyDirectory(srcPath, dstPath, new string[] { @"Microsoft\Boot\BCD" });
                LogWrapper.Logger.Info(string.Format("copy boot loader from {0} to {1}", srcPath, dstPath));


                // Copy dell BCD template
                dstPath = Path.Combine(efiDiskLetterPar, @"EFI\Dell\SOS\");
                srcPath = Path.Combine(targetDiskLetterPar, @"EFI\Boot\");
                bRet = FileUtils.CopyDirectory(srcPath, dstPath);
                LogWrapper.Logger.Info(string.Format("copy dell boot loader from {0} to {1}", srcPath, dstPath));

                // Copy windows bootloader to dell folder
                dstPath = Path.Combine(efiDiskLetterPar, @"EFI\Dell\SOS\bootmgfw.efi");
                srcPath = Path.Combine(efiDiskLetterPar, @"EFI\Microsoft\boot\bootmgfw.efi");
                bRet = FileUtils.CopyFile(srcPath, dstPath, true, true);
                LogWrapper.Logger.Info(string.Format("copy system bootmgr.efi from {0} to {1}", srcPath, dstPath));
                // The three copy results are overwritten, then forced to true, so only a missing
                // root or an exception gives false.
                bRet = true;
            }
            catch (Exception err)
            {
                bRet = false;
                LogWrapper.Logger.Error("SetupSOSBCD fail,msg=" + err.Message + ",stack=" + err.StackTrace);
            }

            LogWrapper.Logger.Info("SetupSOSBCD result=" + bRet.ToString());
            return bRet;
        }


        /// <summary>
        /// Change boot mode setting to UEFI
        /// </summary>
        /// <returns>0-success,1-failed</returns>
        public int SetUEFIBootMode()
        {
            // Returns 0 without touching the BIOS when the setting
            // feature.osri.bootmodectl.disabled is true. Otherwise all three BIOS changes are
            // tried even if one fails, and 1 is returned if any failed.
            bool failure = false;
            // Use this Sys setting to disable the boot mode setting
            if (utilities.CloudSystemSetting.GetInstace().GetBoolValue("feature.osri.bootmodectl.disabled", false))
            {
                return 0;
            }

            // The path is built by plain string concatenation, not Path.Combine, so the constant's
            // own leading separator decides the joined result.
            string biosUtilPath = SOSUtils.GetBaseFolder() + SharedConstantsWinRE.EXE_PATH_BiosUtil;
            if (BiosUtils.ConfigureBIOSSettings(biosUtilPath, BiosUtils.ManipulationType.BootMode) != 0)
            {
                LogWrapper.Logger.Error("Fail to set the boot mode to UEFI");
                failure = true;
            }

            if (BiosUtils.ConfigureBIOSSettings(biosUtilPath, BiosUtils.ManipulationType.DisableLegacyROM) != 0)
            {
                LogWrapper.Logger.Error("Fail to disable the legacy rom");
                failure = true;
            }

            if (BiosUtils.ConfigureBIOSSettings(biosUtilPath, BiosUtils.ManipulationType.EnableSecureBoot) != 0)
            {
                LogWrapper.Logger.Error("Fail to enable the secure boot");
                failure = true;
            }

            if (failure)
            {
                return 1;
            }

            return 0;
        }


        /// <summary>
        /// Create file catalog in /Do_Not_Delete. catalog could be used for info Language
        /// </summary>
        public string CreateCatalog()
        {

            // Returns the catalog path, or null when the image file is missing, the temp folder or
            // mount fails, or any step throws.
            string catalogPath = null;
            try
            {
                if (!String.IsNullOrEmpty(m_par.csImageFile) && File.Exists(m_par.csImageFile))
                {
                    // The mount point sits under Do_Not_Delete on the OS partition, the folder
                    // LocalCloudOSRI keeps when it clears the partition instead of formatting.
                    var tmpDir = Path.Combine(m_par.csOsPartition, "Do_Not_Delete", @"USMT\WimTemp");
                    tmpDir = FileUtils.CreateTempDirectory(tmpDir);
                    if (String.IsNullOrEmpty(tmpDir))
                    {
                        LogWrapper.Logger.Error("Create mount temp folder failed");
                        return catalogPath;
                    }
                    LogWrapper.Logger.Debug("Mount temp path:" + tmpDir);
                    // Index 1 of the image is mounted here, not csImageIndex.
                    if (!DismUtils.Instance.MountImage(m_par.csImageFile, tmpDir, false, 1))
                    {
                        LogWrapper.Logger.Error(String.Format("Failed to mount windows wim file:{0}", m_par.csImageFile));
                        FileUtils.DeleteDirQuietly(tmpDir, true);
                        return catalogPath;
                    }

                    var offLineCtx =  Cpi.Instance.GetOfflineImageInfo(tmpDir);
                    LogWrapper.Logger.Info("Creating catalog for: " + offLineCtx.ImageName);
                    offLineCtx.CreateCatalog();
                    catalogPath = offLineCtx.CatalogPath;
                    LogWrapper.Logger.Info("catalog file:" + catalogPath);

                    // ReleasePathToServicingStack is called before UnmountImage. An unmount
                    // failure is logged, and the temp folder is deleted either way.
                    Cpi.ReleasePathToServicingStack();

                    if (!DismUtils.Instance.UnmountImage(tmpDir))
                    {
                        LogWrapper.Logger.Error(String.Format("Failed to unmount path:{0}", tmpDir));
                    }
                    FileUtils.DeleteDirQuietly(tmpDir, true);
                }
                else
                {
                    LogWrapper.Logger.Error("Can't find image file:" + m_par.csOsPartition);
                }
            }
            catch (Exception err)
            {
                LogWrapper.Logger.Error("Create catalog file Failed: " + err.ToString());
                return catalogPath;
            }

            LogWrapper.Logger.Debug("Leave CreateCatalog");
            return catalogPath;
        }

        /// <summary>
        /// Only used after the image applied to match the image language based with the winxml file info
        /// </summary>
        /// <param name="cultureName">the language in the catalog</param>
        /// <returns>If return empty, the language doesn't support. If return string, return the appropriate language</returns>
        private string GetImageSupportLanguage(string cultureName)
        {
            // Returns null for an empty culture or any exception. Otherwise it gives the requested
            // culture if the image at csImageFile has it, then enUS if present, then the image's
            // default language name, which may be null.
            if (string.IsNullOrEmpty(cultureName))
            {
                return null;
            }

            try
            {
                // The match test uses m_sysCultureName, not the parameter. The SystemCultureName
                // setter assigns that field before calling, so on that path the two are equal.
                var wimLangList = DismUtils.Instance.GetWimLanguages(this.m_par.csImageFile);
                //if has value
                if (wimLangList?.Find((l) => string.Equals(l.Name, this.m_sysCultureName, StringComparison.InvariantCultureIgnoreCase)) != null)
                {
                    return cultureName;
                }

                //Use the default en-Us language, as the system is not supported. Return the en-Us
                if (wimLangList?.Find(l => string.Equals(l.Name, LanguageInfo.enUS, StringComparison.InvariantCultureIgnoreCase)) != null)
                {
                    return LanguageInfo.enUS;
                }

                //Use the default language of this image.
                return DismUtils.Instance.GetWimDefaultLanguage(this.m_par.csImageFile)?.Name;
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("GetImageSupportLanguage failed: " + e.ToString());
                return null;
            }
        }
        /// <summary>
        /// Same fallback order for an explicit WIM path. A missing file gives null, and a blank
        /// culture skips straight to the enUS and default checks. Example: ja-JP on an image with
        /// de-DE and en-US returns en-US; on an image with only de-DE, it returns the image's
        /// default.
        /// </summary>
        public string GetImageSupportLanguage(string cultureName, string winWimPath)
        {
            if (!File.Exists(winWimPath))
            {
                return null;
            }
            try
            {
                var wimLangList = DismUtils.Instance.GetWimLanguages(winWimPath);
                // Logs the image's language names, or an empty list when none were read.
                LogWrapper.Logger.Debug("GetImageSupportLanguage: " + string.Join(",", wimLangList?.Select(x => x.Name) ?? new List<string>()));
                if (!string.IsNullOrWhiteSpace(cultureName))
                {
                    //if has value
                    if (wimLangList?.Find((l) => string.Equals(l.Name, cultureName, StringComparison.InvariantCultureIgnoreCase)) != null)
                    {
                        return cultureName;
                    }
                }

                //Use the default en-Us language, as the system is not supported. Return the en-Us
                if (wimLangList?.Find(l => string.Equals(l.Name, LanguageInfo.enUS, StringComparison.InvariantCultureIgnoreCase)) != null)
                {
                    return LanguageInfo.enUS;
                }

                //Use the default language of this image.
                var ret = DismUtils.Instance.GetWimDefaultLanguage(winWimPath)?.Name;
                LogWrapper.Logger.Debug("GetWimDefaultLanguage: " + ret);
                return ret;
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("GetImageSupportLanguage failed: " + e.ToString());
                return null;
            }
        }


        #endregion
    }
}
