using System;
using System.IO;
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
        private readonly string m_previousFolder = Directory.GetCurrentDirectory();

        protected TestMachine()
        {
            WorkFolder = Path.Combine(Path.GetTempPath(), "osri-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(WorkFolder);
            Directory.SetCurrentDirectory(WorkFolder);
        }

        protected string WorkFolder { get; }

        /// <summary>Writes the machine description (the inner XML of the machine element) and loads it.</summary>
        protected void LoadMachine(string body, string attributes = "platformId=\"0A1B\" serviceTag=\"TAG1234\" memory=\"16G\" uefi=\"true\"")
        {
            string file = Path.Combine(WorkFolder, "machine.xml");
            File.WriteAllText(file, "<machine " + attributes + ">" + body + "</machine>");
            Machine.Load(file);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(m_previousFolder);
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
