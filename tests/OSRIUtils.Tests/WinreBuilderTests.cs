using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SimulatedHost;
using Xunit;

namespace OSRIUtils.Tests
{
    public class WinreBuilderTests : TestMachine
    {
        /// <summary>
        /// A long, so byte counts such as 200 GB are computed without int overflow.
        /// </summary>
        private const long MB = 1024 * 1024;

        /// <summary>ESP S, OS C (200 GB) with a winre.wim of the given size (none when negative), an optional lettered
        /// WINRETOOLS R of the given size, DELLSUPPORT D; the collection of OSRI partitions is read afresh.</summary>
        private void LoadPc(long wimBytes, int winreMb = 0, string boot = "")
        {
            LoadMachine(boot +
                "<disk number=\"0\" model=\"SSD\" serial=\"A\" size=\"256G\" bus=\"NVMe\" media=\"SSD\">" +
                "  <partition size=\"100M\" type=\"" + Esp + "\" letter=\"S\" fs=\"FAT32\" label=\"ESP\" />" +
                "  <partition size=\"200G\" letter=\"C\" fs=\"NTFS\" label=\"OS\" />" +
                (winreMb == 0 ? "" : "<partition size=\"" + winreMb + "M\" type=\"" + Rec + "\" letter=\"R\" fs=\"NTFS\" label=\"WINRETOOLS\">" +
                    "<file path=\"old\">x</file></partition>") +
                "  <partition size=\"10G\" type=\"" + Rec + "\" letter=\"D\" fs=\"NTFS\" label=\"DELLSUPPORT\" /></disk>");
            // A negative size means no winre.wim, and then the WINRETOOLS partition is left
            // unchanged.
            if (wimBytes >= 0)
            {
                // The path exactly as WinreBuilder forms it (Path.Combine of "C:\", "Windows\System32\Recovery", "winre.wim").
                string wim = Path.Combine("C:\\", @"Windows\System32\Recovery", "winre.wim");
                Directory.CreateDirectory(Path.GetDirectoryName(wim));
                using (var file = File.Create(wim))
                {
                    // SetLength gives the size without writing content.
                    file.SetLength(wimBytes);
                }
            }
            // Clean throws NullReferenceException before the collection has first been read.
            try
            {
                OSRIPartitionCollection.Clean();
            }
            catch (NullReferenceException)
            {
                // Never read yet.
            }
        }

        private static CloudOSRIPar Par(string winre = null)
        {
            // A null winre means no existing WINRETOOLS letter is known.
            return new CloudOSRIPar { csOsPartition = "C:\\", csEspPartition = "S:\\", csDsPartition = "D:\\", csWinrePartition = winre };
        }

        private static SimPartition Part(string label) => Machine.Disk(0).Partitions.SingleOrDefault(p => p.Label == label);

        [Fact]
        public void ShrinkOsPartitionForRECreatesTheWinretoolsPartitionBehindTheOs()
        {
            // 5 MB + 250 MB = 255 MB, below the 990 MB floor, so the new partition gets 990 MB.
            LoadPc(5 * MB + 7);
            var os = Part("OS");

            string letter = new WinreBuilder(Par()).ShrinkOSPartitionForRE(0);

            var winre = Part("WINRETOOLS");
            Assert.Equal("E:\\", letter);
            Assert.Equal('E', winre.DriveLetter);
            // The OS shrinks by exactly the new partition: 204800 - 990 = 203810 MB.
            Assert.Equal(((200 * 1024) - 990) * (ulong)MB, os.Size);
            Assert.Equal(990 * (ulong)MB, winre.Size);
            Assert.Equal(os.Offset + os.Size, winre.Offset);
            Assert.Equal(new[] { Rec, "NTFS" }, new[] { winre.GptType, winre.FileSystem });
        }

        /// <summary>
        /// Worked numbers: 800 MB + 7 bytes gives 800 + 250 = 1050 MB, because the 7 bytes do not
        /// round up. For 500 MB, the missing 490 plus 1 is 491, and 500 + 491 = 991 on the new E. A
        /// 2000 MB partition keeps R, and the OS is untouched.
        /// </summary>
        [Theory]
        [InlineData(800 * MB + 7, 0, 1050, 1050, "E")]  // the wim plus 250 MB when that is more than 990 MB
        [InlineData(5 * MB, 500, 491, 991, "E")]        // too small: shrink the missing MB (+1), delete and recreate
        [InlineData(5 * MB, 2000, 0, 2000, "R")]        // big enough: only formatted
        public void ShrinkOsPartitionForRESizesOrRecreatesTheWinretoolsPartition(long wimBytes, int winreMb, int shrunkMb, int sizeMb, string letter)
        {
            LoadPc(wimBytes, winreMb);

            string result = new WinreBuilder(Par(winreMb == 0 ? null : "R:\\")).ShrinkOSPartitionForRE(0);

            Assert.Equal(letter + ":\\", result);
            Assert.Equal((ulong)((200 * 1024 - shrunkMb) * MB), Part("OS").Size);
            Assert.Equal((ulong)(sizeMb * MB), Part("WINRETOOLS").Size);
            Assert.Equal(letter[0], Part("WINRETOOLS").DriveLetter);
            // The "old" file is gone: the partition was formatted or recreated.
            Assert.Empty(Directory.GetFiles(letter + ":\\"));
        }

        [Fact]
        public void ShrinkOsPartitionForREKeepsTheOldValueWithoutDiskOrWinreWim()
        {
            LoadPc(-1, 500);

            // A null disk, or disk 0 with no wim, keeps "R:\" and changes no partition.
            Assert.Equal("R:\\", new WinreBuilder(Par("R:\\")).ShrinkOSPartitionForRE(null));
            Assert.Equal("R:\\", new WinreBuilder(Par("R:\\")).ShrinkOSPartitionForRE(0));
            Assert.Equal(200 * 1024 * (ulong)MB, Part("OS").Size);
            Assert.Equal(500 * (ulong)MB, Part("WINRETOOLS").Size);
        }

        [Fact]
        public void BuildFailsWhenAPartitionIsMissing()
        {
            LoadPc(5 * MB, 1000, "<boot from=\"Local\" drive=\"D\" />");
            var progress = new List<double>();
            var missing = new Func<CloudOSRIPar, CloudOSRIPar>[]
            {
                p => { p.csOsPartition = null; return p; },
                p => { p.csEspPartition = ""; return p; },
                p => { p.csWinrePartition = null; return p; },
                p => { p.csDsPartition = null; return p; },  // the image drive when booted from the local disk
            };

            foreach (var drop in missing)
            {
                // Every drop gets a fresh Par, and an empty progress list shows the checks fail
                // before any progress is reported.
                Assert.False(new WinreBuilder(drop(Par("R:\\")), false, progress.Add).Build());
            }
            Assert.Empty(progress);

            // With all of them it goes on (on Linux it then stops at the system folder's root, WinreBuilder.cs:188).
            new WinreBuilder(Par("R:\\"), false, progress.Add).Build();
            Assert.Equal(new[] { 55.0 }, progress.Take(1));
        }
    }
}
