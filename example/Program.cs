// Example: loads the simulated machine described in machine.xml, lists the disks that a cloud restore can use,
// chooses the recommended one, then runs the USB restore (CloudOSRIWrapper) on it and prints its progress and result.
namespace OSRIUtils.Example
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using SimulatedHost;

    /// <summary>
    /// Runs one USB restore against the simulated machine and maps the outcome to the exit code: 0
    /// restored, 1 no disk could be recommended, 2 restore failed.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The first argument, when given, replaces the machine.xml that sits next to the
            // executable.
            string description = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "machine.xml");
            string work = Path.Combine(Path.GetTempPath(), "osri-example");
            // The work folder is wiped so every run starts from empty volumes. File.Copy below
            // does not overwrite and would throw on a file left from an earlier run.
            if (Directory.Exists(work))
            {
                Directory.Delete(work, true);
            }
            Directory.CreateDirectory(work);
            // From here on, relative paths such as "CloudSOS" and "trees" resolve inside the work
            // folder, as do the simulated volumes.
            Directory.SetCurrentDirectory(work);
            Machine.Load(description);
            Console.WriteLine("Simulated machine: " + description + " (volumes under " + work + ")");

            var disks = OSRIDiskDetector.GetValidDisks(out int defaultChoice);
            Console.WriteLine("Valid disks: " + disks.Count);
            for (int ii = 0; ii < disks.Count; ii++)
            {
                Console.WriteLine(string.Format("  [{0}] disk {1}: {2}, {3}{4}", ii, disks[ii].Number, disks[ii], disks[ii].DataType,
                    disks[ii].IsRecommended ? "  <- recommended" : ""));
            }
            // A negative default choice means no disk was marked as recommended, so there is
            // nothing to restore onto.
            if (defaultChoice < 0)
            {
                Console.WriteLine("No disk to recommend.");
                return 1;
            }

            OSRIDiskDetector.ChooseDisk((int)disks[defaultChoice].Number);
            Console.WriteLine("Chosen disk: " + OSRIDiskDetector.CurrentDiskNumber());

            // The restore's inputs: the schema in the cloud download folder, the OS image on the key's NTFS volume (F) and
            // the SOS image on its boot volume (E), both captured with wimlib-imagex from tiny trees.
            Directory.CreateDirectory(Path.Combine("CloudSOS", "Config"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "partition_schema_manifest.xml"),
                Path.Combine("CloudSOS", "Config", "partition_schema_manifest.xml"));
            Capture(Path.Combine("F:\\", "osri", "os", "install.wim"),
                "Windows\\System32\\ntoskrnl.exe", "Windows\\System32\\bcdboot.exe", "Windows\\Boot\\EFI\\bootmgfw.efi");
            Capture(Path.Combine("E:\\", "sources", "sos.wim"), "apps/bin/osri.exe", "Windows/System32/winload.efi");

            // Progress arrives asynchronously: print the first and the last value of each step.
            var restore = CloudOSRIWrapper.Instance;
            string lastStep = null;
            restore.CloudRestoreUpdateProgressCallback = p =>
            {
                // Callbacks can arrive on other threads. The lock keeps lastStep consistent with
                // the line printed for it.
                lock (restore)
                {
                    string step = p.MsgTag + " / " + p.StepName;
                    // A line is printed when the step changes and again once it reports 100 or
                    // more. A step going 0, 40, 100 prints 0 and 100.
                    if (step != lastStep || p.ProgressValue >= 100)
                    {
                        Console.WriteLine(string.Format("  {0,-55} {1,3}%", step, p.ProgressValue));
                    }
                    lastStep = step;
                }
            };
            Console.WriteLine("USB restore:");
            restore.PreCloudOSRI();
            var tag = CloudOSRIMsgTag.EmptyMessage;
            bool restored = restore.CloudOSRI(ref tag);
            // Gives progress callbacks still in flight time to print before the result line.
            Thread.Sleep(500);
            Console.WriteLine(restored ? "USB restore succeeded. Disk " + OSRIDiskDetector.CurrentDiskNumber() + " now holds:" : "USB restore failed: " + tag);
            foreach (var part in Machine.Disk((uint)OSRIDiskDetector.CurrentDiskNumber()).Partitions.OrderBy(p => p.Offset))
            {
                // '\0' marks a partition without a drive letter. Sizes are shown in whole MB,
                // rounded down.
                Console.WriteLine(string.Format("  {0} {1,-12} {2,-6} {3,8} MB", part.DriveLetter == '\0' ? "  " : part.DriveLetter + ":",
                    part.Label, part.FileSystem, part.Size / Machine.MB));
            }
            return restored ? 0 : 2;
        }

        /// <summary>Writes the files (content: their name) into a folder and captures it into the WIM.</summary>
        private static void Capture(string wim, params string[] files)
        {
            // The tree folder is named after the image, so F:\osri\os\install.wim is built from
            // trees\install.
            string tree = Path.Combine("trees", Path.GetFileNameWithoutExtension(wim));
            foreach (string file in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(tree, file)));
                File.WriteAllText(Path.Combine(tree, file), file);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(wim));
            // Paths are quoted so spaces survive. "Windows" is the name given to the captured
            // image.
            using (var capture = Process.Start(new ProcessStartInfo("wimlib-imagex", "capture \"" + tree + "\" \"" + wim + "\" Windows") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Standard output is drained before waiting, so a full pipe cannot block the child
                // and hang WaitForExit.
                capture.StandardOutput.ReadToEnd();
                capture.WaitForExit();
                if (capture.ExitCode != 0)
                {
                    throw new InvalidOperationException("wimlib-imagex could not capture " + wim + " (exit code " + capture.ExitCode + ")");
                }
            }
        }
    }
}
