/*
 * Writes a local manifest with OSRILocalManifestHelper and reads it back through each of the
 * helper's read paths. It then checks what the helper returns for empty paths and for empty or
 * missing folders. The manifest's place is derived from the work folder. The XML has a "system"
 * root whose sections hold each entry's path as element text, with title, sha256 and size as
 * attributes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace OSRIUtils.Tests
{
    public class LocalManifestTests : TestMachine
    {
        [Fact]
        public void DumpWritesTheManifestThatTheWorkFolderListsBack()
        {
            var helper = OSRILocalManifestHelper.Instance;
            string workDir = Path.Combine(WorkFolder, "LocalIMG");
            string file = helper.GetCurrentWorkManifestFile(workDir);
            var data = new OSRILocalManifestData
            {
                LocalOSList = new List<OSSets> { new OSSets { Title = "Windows 11", Sha256 = "AA11", Size = "5000", OS = "os\\install.wim" } },
                LocalDriverList = new List<Drivers> { new Drivers { Title = "Audio", Sha256 = "BB22", Size = "20", Driver = "drivers\\audio.exe" } },
                LocalAppList = new List<Apps>
                {
                    new Apps { Title = "Agent", Sha256 = "CC33", Size = "30", APP = "apps\\agent.msi" },
                    new Apps { Title = "Helper", Sha256 = "DD44", Size = "40", APP = "apps\\helper.exe" },
                },
            };

            Assert.True(helper.Dump(file, data));

            Assert.Equal(Path.Combine(workDir, "localManifests", "osri_local_manifest.xml"), file);
            var root = XDocument.Load(file).Root;
            Assert.Equal("system", root.Name.ToString());
            // No element carries a namespace declaration, so the unqualified names below match.
            Assert.DoesNotContain(root.DescendantsAndSelf(), e => e.Attributes().Any(a => a.IsNamespaceDeclaration));
            var os = root.Element("ossets").Element("os");
            Assert.Equal(new[] { "Windows 11", "AA11", "5000", "os\\install.wim" },
                new[] { (string)os.Attribute("title"), (string)os.Attribute("sha256"), (string)os.Attribute("size"), os.Value });
            Assert.Equal(new[] { "apps\\agent.msi", "apps\\helper.exe" }, root.Element("apps").Elements("app").Select(a => a.Value));
            Assert.Equal("drivers\\audio.exe", root.Element("drivers").Element("driver").Value);

            var read = helper.ParseFileToManifestData(file);
            Assert.Equal("BB22", read.LocalDriverList.Single().Sha256);
            Assert.Equal("Helper", read.LocalAppList[1].Title);
            Assert.Equal("5000", helper.GetLocalManifestData(workDir).LocalOSList.Single().Size);
            // The file list gathers the entry paths of all three sections of the manifest found in
            // workDir.
            Assert.Equal(new[] { "apps\\agent.msi", "apps\\helper.exe", "drivers\\audio.exe", "os\\install.wim" }, helper.ParseDataToFileList(workDir));
        }

        [Fact]
        public void MissingPathsAndFilesGiveNoManifest()
        {
            var helper = OSRILocalManifestHelper.Instance;
            string emptyDir = Path.Combine(WorkFolder, "empty");
            Directory.CreateDirectory(emptyDir);

            Assert.False(helper.Dump("", new OSRILocalManifestData()));
            Assert.False(helper.Dump(" ", new OSRILocalManifestData()));
            // The empty folder has no manifest file, so parsing its manifest path gives null.
            Assert.Null(helper.ParseFileToManifestData(helper.GetCurrentWorkManifestFile(emptyDir)));
            Assert.Null(helper.GetLocalManifestData(emptyDir));
            // A folder that does not exist gives data with no app list, unlike an existing empty
            // folder, which gives null.
            Assert.Null(helper.GetLocalManifestData(Path.Combine(WorkFolder, "missing")).LocalAppList);
            Assert.Empty(helper.ParseDataToFileList(emptyDir));
        }
    }
}
