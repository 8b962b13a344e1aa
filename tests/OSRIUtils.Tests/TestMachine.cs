using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using SimulatedHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OSRIUtils.Tests
{
    /// <summary>
    /// Gives each test its own working folder (where the volumes "X:\" live) and loads the simulated machine it describes.
    /// </summary>
    public abstract class TestMachine : IDisposable
    {
        /// <summary>GPT partition types: EFI system, Microsoft reserved, basic data, recovery.</summary>
        public const string Esp = "C12A7328-F81F-11D2-BA4B-00A0C93EC93B", Msr = "E3C9E316-0B5C-4DB8-817D-F92DF00215AE",
            Basic = "EBD0A0A2-B9E5-4433-87C0-68B6B72699C7", Rec = "DE94BBA4-06D1-4D40-A16A-BFD50179D6AC";

        /// <summary>The partitions of the recovery's usual disk layout (a partition schema's disklayout).</summary>
        protected const string StandardSchema =
            "<partition type='System' label='ESP' FSType='FAT32' kind='Calculate'/>" +
            "<partition type='Reserved' label='MSR' FSType='RAW' size='16M'/>" +
            "<partition type='Primary' label='OS' FSType='NTFS' kind='Expand'/>" +
            "<partition type='Recovery' label='WINRETOOLS' FSType='NTFS' kind='Calculate'/>" +
            "<partition type='Recovery' label='Image' FSType='NTFS' kind='Calculate'/>" +
            "<partition type='Recovery' label='DELLSUPPORT' FSType='NTFS' kind='Calculate'/>";

        /// <summary>
        /// Restored in Dispose.
        /// </summary>
        private readonly string m_previousFolder = Directory.GetCurrentDirectory();

        protected TestMachine()
        {
            // A new folder for each test, so volume files never carry over between tests.
            WorkFolder = Path.Combine(Path.GetTempPath(), "osri-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(WorkFolder);
            // Volumes such as "E:\" are relative names in the current directory. That directory is
            // process-wide, which is why the assembly turns off parallel runs.
            Directory.SetCurrentDirectory(WorkFolder);
        }

        protected string WorkFolder { get; }

        /// <summary>Writes the machine description (the inner XML of the machine element) and loads it.</summary>
        protected void LoadMachine(string body, string attributes = "platformId=\"0A1B\" serviceTag=\"TAG1234\" memory=\"16G\" uefi=\"true\"")
        {
            string file = Path.Combine(WorkFolder, "machine.xml");
            // Passing attributes drops every default, so callers must repeat the ones they need.
            File.WriteAllText(file, "<machine " + attributes + ">" + body + "</machine>");
            Machine.Load(file);
        }

        /// <summary>Signs a manifest ("file.sig") with a new key that the machine's setting names, so that a Release build,
        /// which checks the signature, reads it too.</summary>
        protected static void SignManifest(string file)
        {
            // Every call makes a new key and overwrites the setting. Only the last signed manifest
            // then verifies in a Release build.
            using (var rsa = new RSACryptoServiceProvider(1024))
            {
                string keyFile = file + ".key.xml";
                // Public part only.
                File.WriteAllText(keyFile, rsa.ToXmlString(false));
                Machine.Settings["manifest.publickey"] = keyFile;
                // SHA-256 with PKCS#1 v1.5 padding over the exact bytes on disk, stored as Base64.
                File.WriteAllText(file + ".sig", Convert.ToBase64String(rsa.SignData(File.ReadAllBytes(file), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
            }
        }

        /// <summary>The library keeps the partition recreation's state in statics (one recovery per process): start afresh.</summary>
        internal static void ResetPartitionRecreation()
        {
            // The field names must match the library's private statics. A renamed field makes
            // GetField return null, and SetValue then throws.
            const BindingFlags Static = BindingFlags.NonPublic | BindingFlags.Static;
            var wrapper = typeof(OSRIPartitionWrapper);
            wrapper.GetField("s_specialPartitions", Static).SetValue(null, null);
            wrapper.GetField("s_largestNTFSDriveName", Static).SetValue(null, null);
            wrapper.GetField("s_isPostRecreatingProc", Static).SetValue(null, false);
            wrapper.GetField("s_skipPostRecreatingProcForCloudSos", Static).SetValue(null, false);
            // 0L because the field is a long: a boxed int 0 would make SetValue throw
            // ArgumentException.
            wrapper.GetField("s_onboxRequiredSize", Static).SetValue(null, 0L);
            typeof(OSRIPartitionCollection).GetField("s_completed", Static).SetValue(null, false);
        }

        public void Dispose()
        {
            // The work folder is the current directory, so it is left before deletion.
            Directory.SetCurrentDirectory(m_previousFolder);
            // A folder still in use is left behind rather than failing the test.
            try
            {
                Directory.Delete(WorkFolder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
