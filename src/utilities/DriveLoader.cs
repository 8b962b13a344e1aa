/*
 * Opens a physical disk read-only by index and reads raw 512-byte sectors. If the handle cannot be
 * opened, the loader stays uninitialized and reads return a zero-filled buffer. A read that throws
 * returns null instead.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using LogWrapper;
using Microsoft.Win32.SafeHandles;

namespace utilities
{
    public class DriveLoader : IDisposable
    {
        #region native call

        const uint GENERIC_READ = 0x80000000;
        const uint GENERIC_WRITE = 0x40000000;
        const uint FILE_SHARE_READ = 0x00000001;
        const uint FILE_SHARE_WRITE = 0x00000002;
        const uint OPEN_EXISTING = 3;

        [DllImport("kernel32.dll", EntryPoint = "CreateFile", SetLastError = true)]
        private static extern SafeFileHandle CreateFile(
            string lpFileName,
            uint dwDesiredAccess,
            uint dwShareMode,
            IntPtr lpSecurityAttributes,
            uint dwCreationDisposition,
            uint dwFlagsAndAttributes,
            IntPtr hTemplateFile);

        #endregion native call

        private SafeFileHandle _DriveHandle;
        /// <summary>
        /// True when CreateFile failed to open the disk.
        /// </summary>
        public bool IsInValidHandle { get { return _DriveHandle.IsInvalid; } }

        private const int SECTOR_SIZE = 512;
        private FileStream _DriveStream;
        private int _diskIndex = -1;

        private String DEVICE_PHSYICAL_DRIVE_PRE = @"\\.\PhysicalDrive";
        private bool _initialized = false;

        public DriveLoader(int diskIndex)
        {
            _diskIndex = diskIndex;
            string deviceName = string.Format("{0}{1}", DEVICE_PHSYICAL_DRIVE_PRE, diskIndex);

            // Requests read access only. Other readers may share the disk, but writers may not.
            _DriveHandle = CreateFile(deviceName, GENERIC_READ, FILE_SHARE_READ, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);

            if (!_DriveHandle.IsInvalid)
            {
                _DriveStream = new FileStream(_DriveHandle, FileAccess.Read);
                _initialized = true;
            }
        }

        public byte[] ReadSector(Int64 SectorIndex)
        {
            byte[] ret = new byte[SECTOR_SIZE];
            try
            {
                // Uninitialized loaders return the zeroed buffer rather than null, so callers
                // cannot tell it apart from a sector of zeros.
                if (!_initialized)
                {
                    return ret;
                }

                // The byte offset is sector times 512, e.g. sector 2048 gives offset 1048576.
                _DriveStream.Position = SectorIndex * SECTOR_SIZE;
                _DriveStream.Read(ret, 0, SECTOR_SIZE);
            }
            catch (Exception)
            {
                // Null signals a seek or read failure, unlike the zero-filled buffer returned when
                // uninitialized.
                ret = null;
            }
            return ret;
        }

        public void Close()
        {
            // When the disk never opened, the stream is null and nothing is closed.
            _DriveStream?.Close();
        }

        public void Dispose()
        {
            Close();
        }
    }
}
