using System.Linq;
using Xunit;

namespace OSRIUtils.Tests
{
    public class DiskDetectorTests : TestMachine
    {
        private const string Esp = "C12A7328-F81F-11D2-BA4B-00A0C93EC93B";
        private const string Basic = "EBD0A0A2-B9E5-4433-87C0-68B6B72699C7";

        [Fact]
        public void GetValidDisksRecommendsTheWindowsDiskAndSkipsSmallAndUsbDisks()
        {
            LoadMachine(
                "<boot from=\"USB\" drive=\"E\" />" +
                "<disk number=\"0\" model=\"HDD\" serial=\"A\" size=\"1T\" bus=\"SATA\" media=\"HDD\">" +
                "  <partition size=\"500G\" type=\"" + Basic + "\" letter=\"D\" fs=\"NTFS\" label=\"Data\" /></disk>" +
                "<disk number=\"1\" model=\"SSD\" serial=\"B\" size=\"256G\" bus=\"NVMe\" media=\"SSD\">" +
                "  <partition size=\"100M\" type=\"" + Esp + "\" fs=\"FAT32\" label=\"ESP\" />" +
                "  <partition size=\"200G\" type=\"" + Basic + "\" letter=\"C\" fs=\"NTFS\" label=\"OS\">" +
                "    <file path=\"Windows\\System32\\ntoskrnl.exe\">k</file></partition></disk>" +
                "<disk number=\"2\" model=\"Small\" serial=\"C\" size=\"32G\" bus=\"SATA\" media=\"SSD\" />" +
                "<disk number=\"3\" model=\"Key\" serial=\"D\" size=\"64G\" bus=\"USB\" media=\"Unspecified\" internal=\"false\">" +
                "  <partition size=\"60G\" type=\"" + Basic + "\" letter=\"E\" fs=\"FAT32\" label=\"OSRI\" /></disk>");

            var disks = OSRIDiskDetector.GetValidDisks(out int choice);

            Assert.Equal(new uint[] { 0, 1 }, disks.Select(d => d.Number).OrderBy(n => n).ToArray());
            Assert.Equal(1u, disks[choice].Number);
            Assert.True(disks[choice].IsRecommended);
            Assert.Equal(OSRIDiskDataType.Windows10, disks[choice].DataType);
            Assert.Single(disks, d => d.IsRecommended);
        }
    }
}
