// Stand-in for the maker's secure-erase library (EraseWrapper over the DdmErase engine): it lists the internal disks
// of the simulated machine with their partitions and erases the chosen partitions: every file of an erasable
// partition's volume directory is overwritten with zeros and deleted; a disk whose partitions are all erasable is
// erased as a whole (its files wiped and its partition table cleared). Progress is reported as it goes.
namespace DdmErase.DTO
{
    using System.Collections.Generic;

    public class PartitionDto
    {
        internal PartitionDto(uint diskNumber, string guid, string type)
        {
            DiskNumber = diskNumber;
            Guid = guid;
            Type = type;
            Erasable = true;
        }

        public bool Erasable { get; set; }

        /// <summary>"System" (ESP), "Recovery" (recovery GPT type), "Reserved" (MSR) or "Basic".</summary>
        public string Type { get; private set; }

        internal uint DiskNumber { get; private set; }

        internal string Guid { get; private set; }
    }

    public class MediaDto
    {
        internal MediaDto(uint index, string serialNumber, List<PartitionDto> partitions)
        {
            Index = index;
            SerialNumber = serialNumber;
            Partitions = partitions;
        }

        /// <summary>Disk number.</summary>
        public uint Index { get; private set; }

        public List<PartitionDto> Partitions { get; private set; }

        internal string SerialNumber { get; private set; }
    }
}

namespace DdmErase.Exceptions
{
    using System;

    public class EraseException : Exception
    {
        internal EraseException(string message)
            : base(message)
        {
        }

        internal EraseException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}

namespace EraseWrapperUtils
{
    public class EraseLogger
    {
        internal void Info(string message)
        {
            LogWrapper.Logger.Info("[Erase] " + message);
        }

        internal void Error(string message)
        {
            LogWrapper.Logger.Error("[Erase] " + message);
        }
    }
}

namespace EraseWrapper
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using DdmErase.DTO;
    using DdmErase.Exceptions;
    using EraseWrapperUtils;
    using SimulatedHost;

    public class EraseWrapper : IDisposable
    {
        private EraseLogger logger;
        private string tempDir;
        private bool createdTempDir;
        private bool verbose;
        private bool disposed;

        /// <summary>(percent done 0-100, estimated time remaining in milliseconds; 0 only when finished).</summary>
        public event Action<double, double> ProgressChangeEvent;

        /// <summary>Lists the internal disks of the machine (USB/external media are not offered for erase).</summary>
        public List<MediaDto> Init(EraseLogger logger, string tempDir, bool verbose)
        {
            CheckDisposed();
            this.logger = logger ?? new EraseLogger();
            this.verbose = verbose;
            this.tempDir = tempDir;
            if (!string.IsNullOrEmpty(tempDir) && !Directory.Exists(tempDir))
            {
                try
                {
                    Directory.CreateDirectory(tempDir);
                    createdTempDir = true;
                }
                catch (Exception ex)
                {
                    this.logger.Info("Cannot create the temp folder " + tempDir + ": " + ex.Message);
                }
            }

            var media = new List<MediaDto>();
            foreach (var disk in Machine.Disks.Where(d => d.IsInternal).OrderBy(d => d.Number))
            {
                var partitions = disk.Partitions.OrderBy(p => p.Offset)
                    .Select(p => new PartitionDto(disk.Number, p.Guid, TypeOf(p))).ToList();
                media.Add(new MediaDto(disk.Number, disk.SerialNumber, partitions));
                this.logger.Info("Disk " + disk.Number + " (" + disk.Model + "): " + partitions.Count + " partition(s).");
            }
            return media;
        }

        /// <summary>Erases the erasable partitions; throws EraseException when a disk or partition is gone or a file cannot be wiped.</summary>
        public Task Erase(List<MediaDto> media, CancellationToken token)
        {
            CheckDisposed();
            if (logger == null)
            {
                throw new InvalidOperationException("EraseWrapper.Init was not called.");
            }
            return Task.Run(() => EraseAll(media ?? new List<MediaDto>(), token), token);
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            if (createdTempDir && Directory.Exists(tempDir))
            {
                try
                {
                    Directory.Delete(tempDir, true);
                }
                catch (Exception ex)
                {
                    logger?.Info("Cannot remove the temp folder " + tempDir + ": " + ex.Message);
                }
            }
        }

        private void EraseAll(List<MediaDto> media, CancellationToken token)
        {
            // Work out what to wipe first, so that the progress covers all of it.
            var wholeDisks = new List<SimDisk>();
            var volumes = new List<SimPartition>();
            foreach (var m in media)
            {
                var disk = Machine.Disk(m.Index);
                if (disk == null || disk.SerialNumber != m.SerialNumber)
                {
                    throw new EraseException("Disk " + m.Index + " is no longer present.");
                }
                var chosen = new List<SimPartition>();
                foreach (var p in m.Partitions.Where(p => p.Erasable))
                {
                    var part = disk.Partitions.FirstOrDefault(x => x.Guid == p.Guid);
                    if (part == null)
                    {
                        throw new EraseException("A partition of disk " + m.Index + " is no longer present.");
                    }
                    chosen.Add(part);
                }
                if (chosen.Count > 0 && chosen.Count == disk.Partitions.Count)
                {
                    wholeDisks.Add(disk);
                }
                volumes.AddRange(chosen);
            }

            var files = new List<FileInfo>();
            foreach (var part in volumes.Where(p => p.Root != null && Directory.Exists(p.Root)))
            {
                files.AddRange(new DirectoryInfo(part.Root).GetFiles("*", SearchOption.AllDirectories));
            }
            // Each file counts its bytes plus one, so that empty files move the progress too.
            double total = files.Sum(f => (double)f.Length + 1);
            double done = 0;
            var clock = Stopwatch.StartNew();
            logger.Info("Erasing " + volumes.Count + " partition(s), " + files.Count + " file(s), " + wholeDisks.Count + " whole disk(s).");

            var zeros = new byte[64 * 1024];
            foreach (var file in files)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    file.Attributes = FileAttributes.Normal;
                    long length = file.Length;
                    using (var stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Write))
                    {
                        for (long written = 0; written < length; )
                        {
                            int count = (int)Math.Min(zeros.Length, length - written);
                            stream.Write(zeros, 0, count);
                            written += count;
                        }
                        stream.Flush(true);
                    }
                    file.Delete();
                    done += length + 1;
                }
                catch (Exception ex)
                {
                    logger.Error("Cannot wipe " + file.FullName + ": " + ex.Message);
                    throw new EraseException("Cannot wipe " + file.FullName, ex);
                }
                if (verbose)
                {
                    logger.Info("Wiped " + file.FullName);
                }
                if (done < total)
                {
                    double percent = done * 100.0 / total;
                    double remaining = clock.Elapsed.TotalMilliseconds * (total - done) / done;
                    Report(percent, Math.Max(1.0, remaining));
                }
            }

            foreach (var part in volumes.Where(p => p.Root != null && Directory.Exists(p.Root)))
            {
                foreach (var dir in new DirectoryInfo(part.Root).GetDirectories())
                {
                    dir.Delete(true);
                }
            }
            foreach (var disk in wholeDisks)
            {
                Machine.ClearDisk(disk.Number);
                logger.Info("Disk " + disk.Number + " erased as a whole; its partition table is cleared.");
            }
            Report(100.0, 0.0);
            logger.Info("Erase finished in " + clock.ElapsedMilliseconds + " ms.");
        }

        private void Report(double percent, double remainingMilliseconds)
        {
            var handler = ProgressChangeEvent;
            if (handler != null)
            {
                handler(percent, remainingMilliseconds);
            }
        }

        private void CheckDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("EraseWrapper");
            }
        }

        private static string TypeOf(SimPartition p)
        {
            if (string.Equals(p.GptType, Machine.EspType, StringComparison.OrdinalIgnoreCase))
            {
                return "System";
            }
            if (string.Equals(p.GptType, Machine.RecoveryType, StringComparison.OrdinalIgnoreCase))
            {
                return "Recovery";
            }
            if (string.Equals(p.GptType, Machine.MsrType, StringComparison.OrdinalIgnoreCase))
            {
                return "Reserved";
            }
            return "Basic";
        }
    }
}
