/*
 * Tests PartitionManifestParser and PartitionCalculatingSettingReader. WriteSchema writes a
 * manifest into the working folder, loads an empty machine and signs the file, so Parse can read
 * it in either build. The parse tests then inspect DisklayoutsData, with or without a condition
 * and mode filter. The reader tests match default and overridden partition sizes by label.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace OSRIUtils.Tests
{
    public class SchemaTests : TestMachine
    {
        /// <summary>
        /// A namespaced manifest with a default layout of five partitions, some lacking a GUID,
        /// FSType or type. Three more layouts, keyed by condition and mode, hold one partition
        /// each; their labels identify them in the filter test.
        /// </summary>
        private const string Schema =
            "<manifest xmlns=\"urn:osri:schema\"><Object><disklayouts>" +
            "<disklayout default=\"true\" minversion=\"1.2\">" +
            "  <partition Index=\"1\" size=\"500\" type=\"Primary\" label=\"ESP\" FSType=\"FAT32\" kind=\"Fixed\" />" +
            "  <partition Index=\"2\" size=\"16\" label=\"MSR\" />" +
            "  <partition Index=\"3\" size=\"Remain\" label=\"OS\" FSType=\"NTFS\" weight=\"90.5\" />" +
            "  <partition Index=\"4\" size=\"1G\" label=\"DELLSUPPORT\" GUID=\"11111111-2222-3333-4444-555555555555\" />" +
            "  <partition Index=\"5\" size=\"1G\" label=\"Mine\" /></disklayout>" +
            "<disklayout condition=\"APJ\" mode=\"Normal\"><partition label=\"Image\" /></disklayout>" +
            "<disklayout condition=\"APJ\" mode=\"IRST\"><partition label=\"WINRETOOLS\" /></disklayout>" +
            "<disklayout condition=\"WIN10S\" mode=\"IRST\"><partition label=\"DATA\" /></disklayout>" +
            "</disklayouts></Object></manifest>";

        /// <summary>Writes the schema with its signature "file.sig" and the machine whose setting names the public key,
        /// so that a Release build (which checks the signature) reads it too.</summary>
        private string WriteSchema(string text = Schema)
        {
            string file = Path.Combine(WorkFolder, "partition_schema_manifest.xml");
            File.WriteAllText(file, text);
            // The machine is loaded before signing, because SignManifest stores the public key
            // path in the loaded machine's settings.
            LoadMachine("");
            SignManifest(file);
            return file;
        }

        [Fact]
        public void ParseReadsTheLayoutsAndFillsMissingGuidsFromTheLabel()
        {
            var parser = new PartitionManifestParser();

            Assert.True(parser.Parse(WriteSchema()));

            var layouts = parser.DisklayoutsData.DisklayoutList;
            Assert.Equal(4, layouts.Count);
            var first = layouts[0];
            Assert.True(first.IsDefault);
            Assert.Equal("1.2", first.MinVersion);
            Assert.Null(first.Condition);
            Assert.Equal(new[] { "1", "2", "3", "4", "5" }, first.PartionList.Select(p => p.Index));
            var esp = first.PartionList[0];
            Assert.Equal(new[] { "500", "Primary", "ESP", "FAT32", "Fixed" }, new[] { esp.Size, esp.Type, esp.Label, esp.FSType, esp.Kind });
            Assert.Equal("90.5", first.PartionList[2].Weight);
            // Missing GUIDs come from the label: ESP, MSR and OS get the EFI system, Microsoft
            // reserved and basic data types. An explicit GUID is kept, and the unknown label Mine
            // stays null.
            Assert.Equal(new[]
            {
                "C12A7328-F81F-11D2-BA4B-00A0C93EC93B", "E3C9E316-0B5C-4DB8-817D-F92DF00215AE", "EBD0A0A2-B9E5-4433-87C0-68B6B72699C7",
                "11111111-2222-3333-4444-555555555555", null,
            }, first.PartionList.Select(p => p.GUID));
            // The Image label maps to the recovery type.
            Assert.Equal("DE94BBA4-06D1-4D40-A16A-BFD50179D6AC", layouts[1].PartionList[0].GUID);
            Assert.False(layouts[1].IsDefault);
            // A missing minversion reads as empty, while a missing condition stays null.
            Assert.Equal("", layouts[1].MinVersion);
        }

        [Fact]
        public void ParseFiltersByConditionAndModeAndFailsOnAMissingOrBrokenFile()
        {
            var parser = new PartitionManifestParser();
            string file = WriteSchema();
            // Parses with a filter and returns the first partition label of each layout kept.
            Func<SchemaCondition, SchemaMode, string[]> labels = (condition, mode) =>
            {
                Assert.True(parser.Parse(file, condition, mode));
                return parser.DisklayoutsData.DisklayoutList.Select(l => l.PartionList[0].Label).ToArray();
            };

            // Condition APJ with mode None keeps both APJ layouts, and mode IRST with condition
            // None keeps both IRST layouts. The unconditioned default layout is dropped by either
            // filter.
            Assert.Equal(new[] { "Image", "WINRETOOLS" }, labels(SchemaCondition.APJ, SchemaMode.None));
            Assert.Equal(new[] { "WINRETOOLS", "DATA" }, labels(SchemaCondition.None, SchemaMode.IRST));
            Assert.Equal(new[] { "Image" }, labels(SchemaCondition.APJ, SchemaMode.Normal));
            // No layout has both WIN10S and Normal, so Parse succeeds with an empty list.
            Assert.Empty(labels(SchemaCondition.WIN10S, SchemaMode.Normal));

            // Without arguments Parse succeeds and lists all four layouts.
            Assert.True(parser.Parse());
            Assert.Equal(4, parser.DisklayoutsData.DisklayoutList.Count);

            Assert.False(parser.Parse(Path.Combine(WorkFolder, "missing.xml")));
            Assert.False(parser.Parse(null));
            // WriteSchema signs these files too, so they fail on content: broken XML, then a
            // manifest without disklayouts.
            Assert.False(parser.Parse(WriteSchema("<manifest><Object>")));
            Assert.False(parser.Parse(WriteSchema("<manifest><Object/></manifest>")));
        }

        [Fact]
        public void ParseChecksTheManifestSignatureInAReleaseBuildOnly()
        {
            string file = WriteSchema();
            var parser = new PartitionManifestParser();
            // Whether this is a Release build decides whether a bad or missing signature fails
            // Parse.
            bool release = utilities.Utils.IsReleaseBuild();

            Assert.True(parser.Parse(file));

            // A trailing space changes the signed bytes.
            File.AppendAllText(file, " ");
            Assert.Equal(!release, parser.Parse(file));

            // A missing file.sig likewise fails only a Release build.
            File.Delete(file + ".sig");
            Assert.Equal(!release, parser.Parse(file));
        }

        [Fact]
        public void CalculatingSettingsGiveTheDefaultSizesByLabelInAnyCase()
        {
            var reader = new PartitionCalculatingSettingReader();
            var sizes = new Dictionary<string, long>();
            // OS and the empty label have no default size, so their out value is 0.
            foreach (string label in new[] { "ESP", "winretools", "Image", "DellSupport", "OS", "" })
            {
                if (reader.MatchPartitionSize(label, out long size))
                {
                    sizes[label] = size;
                }
                else
                {
                    Assert.Equal(0, size);
                }
            }

            // Byte sizes of 500 MiB, 459 MiB, 12 GiB and 1092 MiB; the mixed-case labels show that
            // matching ignores case.
            Assert.Equal(new Dictionary<string, long>
            {
                { "ESP", 524288000 }, { "winretools", 481296384 }, { "Image", 12884901888 }, { "DellSupport", 1145044992 },
            }, sizes);
        }

        [Fact]
        public void CalculatingSettingsTakeSizesOverriddenByLabel()
        {
            // The overrides are keyed by label and matched ignoring case; 20L << 30 is 20 GiB.
            var reader = new PartitionCalculatingSettingReader(new Dictionary<string, long> { { "image", 20L << 30 }, { "OS", 60L << 30 } });

            Assert.True(reader.MatchPartitionSize("IMAGE", out long image));
            Assert.Equal(20L << 30, image);
            Assert.True(reader.MatchPartitionSize("os", out long os));
            Assert.Equal(60L << 30, os);
            // Labels that are not overridden still get their default, 500 MiB for the ESP.
            Assert.True(reader.MatchPartitionSize("ESP", out long esp));
            Assert.Equal(524288000, esp);
        }
    }
}
