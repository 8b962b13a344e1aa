// Example: loads the simulated machine described in machine.xml, lists the disks that a cloud restore can use,
// chooses the recommended one and prints what was found.
namespace OSRIUtils.Example
{
    using System;
    using System.IO;
    using SimulatedHost;

    public static class Program
    {
        public static int Main(string[] args)
        {
            string description = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "machine.xml");
            string work = Path.Combine(Path.GetTempPath(), "osri-example");
            if (Directory.Exists(work))
            {
                Directory.Delete(work, true);
            }
            Directory.CreateDirectory(work);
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
            if (defaultChoice < 0)
            {
                Console.WriteLine("No disk to recommend.");
                return 1;
            }

            OSRIDiskDetector.ChooseDisk((int)disks[defaultChoice].Number);
            Console.WriteLine("Chosen disk: " + OSRIDiskDetector.CurrentDiskNumber());
            return 0;
        }
    }
}
