// Stand-in for the WIM/DISM layer the library uses: Microsoft.Wim (WIMGAPI messages), Microsoft.Dism (DISM API
// progress and sessions), the Component Platform Interface of Windows SIM (offline image catalogs) and the maker's
// utilities.DismUtils / utilities.WimgUtils wrappers. Real WIM work is handed on to Debian's wimlib-imagex
// (apply, update, optimize, info); mounting an image extracts it into the mount folder and unmounting with commit
// puts the folder back into the same image index. Driver injection and product keys on an offline image are
// recorded as plain files in the image folder (see DismUtils.AddDriver / ApplyProductKey).
namespace Microsoft.Wim
{
    /// <summary>
    /// Only Progress is defined in this stub, unlike Microsoft.Wim, whose message type enum also
    /// has text, process, error, warning and other kinds of message.
    /// </summary>
    public enum WimMessageType
    {
        Progress,
    }

    /// <summary>
    /// Only Success is defined in this stub, unlike Microsoft.Wim, which also has results such as
    /// Done and Abort that a callback returns to stop the operation.
    /// </summary>
    public enum WimMessageResult
    {
        Success,
    }

    public delegate WimMessageResult WimMessageCallback(WimMessageType messageType, object message, object userData);

    public class WimMessageProgress
    {
        internal WimMessageProgress(int percentComplete)
        {
            PercentComplete = percentComplete;
        }

        /// <summary>
        /// Only the percentage is carried here, unlike Microsoft.Wim's progress message, which also
        /// gives an estimate of the time remaining.
        /// </summary>
        public int PercentComplete { get; private set; }
    }
}

namespace Microsoft.Dism
{
    /// <summary>
    /// Current holds a percentage from 0 to 100 in this stub, and there is no Total, unlike the
    /// DISM API, where progress is Current out of Total.
    /// </summary>
    public class DismProgress
    {
        internal DismProgress(int current)
        {
            Current = current;
        }

        public int Current { get; private set; }
    }

    public delegate void DismProgressCallback(DismProgress progress);

    /// <summary>
    /// Holds only the image folder path and a closed flag, unlike the DISM API's session, which is
    /// a native handle opened on the offline image and released when closed.
    /// </summary>
    public class DismSession
    {
        internal DismSession(string imagePath)
        {
            ImagePath = imagePath;
        }

        internal string ImagePath { get; private set; }

        internal bool IsClosed { get; set; }
    }
}

namespace Microsoft.ComponentStudio.ComponentPlatformInterface
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using SimulatedHost;

    public class Cpi
    {
        private static readonly Cpi instance = new Cpi();
        private readonly List<OfflineImageInfo> openImages = new List<OfflineImageInfo>();

        public static Cpi Instance
        {
            get { return instance; }
        }

        /// <summary>Opens the offline image in the given (mounted) folder.</summary>
        public OfflineImageInfo GetOfflineImageInfo(string mountPath)
        {
            if (string.IsNullOrEmpty(mountPath) || !Directory.Exists(mountPath))
            {
                throw new DirectoryNotFoundException("Offline image folder not found: " + mountPath);
            }

            string wimPath;
            int index;
            string name = null;
            if (utilities.DismUtils.Instance.TryGetMount(mountPath, out wimPath, out index))
            {
                name = Wimlib.GetImageName(wimPath, index);
            }
            if (string.IsNullOrEmpty(name))
            {
                name = new DirectoryInfo(mountPath).Name;
            }
            var info = new OfflineImageInfo(mountPath, name, wimPath, index);
            lock (openImages)
            {
                openImages.Add(info);
            }
            return info;
        }

        /// <summary>Releases every offline image opened through the servicing stack.</summary>
        public static void ReleasePathToServicingStack()
        {
            lock (instance.openImages)
            {
                foreach (var info in instance.openImages)
                {
                    info.Released = true;
                }
                instance.openImages.Clear();
            }
        }
    }

    public class OfflineImageInfo
    {
        private readonly string mountPath;
        private readonly string wimPath;
        private readonly int index;

        internal OfflineImageInfo(string mountPath, string imageName, string wimPath, int index)
        {
            this.mountPath = mountPath;
            this.wimPath = wimPath;
            this.index = index;
            ImageName = imageName;
        }

        public string ImageName { get; private set; }

        /// <summary>Path of the catalog written by CreateCatalog (null before).</summary>
        public string CatalogPath { get; private set; }

        internal bool Released { get; set; }

        /// <summary>
        /// Writes the catalog of the offline image next to its mount folder: "&lt;parent of mount&gt;/&lt;ImageName&gt;.clg", an XML
        /// file listing every file of the image (path relative to the image root, '\' separated, and size).
        /// </summary>
        public void CreateCatalog()
        {
            if (Released)
            {
                throw new InvalidOperationException("The offline image was released from the servicing stack.");
            }
            string fullMount = Path.GetFullPath(mountPath).TrimEnd(Path.DirectorySeparatorChar);
            if (!Directory.Exists(fullMount))
            {
                throw new DirectoryNotFoundException("Offline image folder not found: " + mountPath);
            }

            var files = new DirectoryInfo(fullMount).GetFiles("*", SearchOption.AllDirectories)
                .Select(f => new
                {
                    Path = f.FullName.Substring(fullMount.Length + 1).Replace(Path.DirectorySeparatorChar, '\\'),
                    Size = f.Length,
                })
                .OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase)
                .ToList();

            string fileName = new string(ImageName.Select(c => "\\/:*?\"<>|".IndexOf(c) >= 0 || c < ' ' ? '_' : c).ToArray()) + ".clg";
            // Named in the caller's form of the path (e.g. "C:\/Do_Not_Delete/x.clg" for a mount in "C:\/Do_Not_Delete/...").
            string parent = Path.GetDirectoryName(mountPath.TrimEnd(Path.DirectorySeparatorChar));
            string catalog = Path.Combine(string.IsNullOrEmpty(parent) ? Path.GetDirectoryName(fullMount) : parent, fileName);
            var doc = new XDocument(
                new XElement("OfflineImageCatalog",
                    new XAttribute("imageName", ImageName),
                    new XAttribute("source", wimPath ?? ""),
                    new XAttribute("index", index),
                    new XAttribute("created", DateTime.UtcNow.ToString("o")),
                    new XAttribute("fileCount", files.Count),
                    files.Select(f => new XElement("file", new XAttribute("path", f.Path), new XAttribute("size", f.Size)))));
            doc.Save(catalog);
            CatalogPath = catalog;
        }
    }
}

namespace utilities
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using Microsoft.Dism;
    using Microsoft.Wim;
    using SimulatedHost;

    public static class WimgUtils
    {
        /// <summary>Applies image <paramref name="index"/> of a .wim (or the first part of a split .swm set) to the target folder.</summary>
        public static bool ApplyImage(string imageFile, string targetPath, WimMessageCallback callback, int index)
        {
            if (string.IsNullOrEmpty(imageFile) || !File.Exists(imageFile))
            {
                LogWrapper.Logger.Error("WimgUtils.ApplyImage: image file not found: " + imageFile);
                return false;
            }
            if (string.IsNullOrEmpty(targetPath))
            {
                LogWrapper.Logger.Error("WimgUtils.ApplyImage: no target path.");
                return false;
            }

            Action<int> progress = null;
            if (callback != null)
            {
                progress = p => callback(WimMessageType.Progress, new WimMessageProgress(p), null);
            }
            return Wimlib.Apply(imageFile, index, targetPath, progress);
        }
    }

    public class DismUtils
    {
        private class Mount
        {
            public string WimPath;
            public int Index;
            public bool ReadOnly;
        }

        private static readonly DismUtils instance = new DismUtils();
        private readonly Dictionary<string, Mount> mounts = new Dictionary<string, Mount>();

        public static DismUtils Instance
        {
            get { return instance; }
        }

        /// <summary>Extracts image <paramref name="index"/> of the WIM into the (existing, empty) mount folder and remembers it.</summary>
        public bool MountImage(string wimPath, string mountPath, bool readOnly, int index, DismProgressCallback progress = null)
        {
            if (string.IsNullOrEmpty(wimPath) || !File.Exists(wimPath))
            {
                LogWrapper.Logger.Error("DismUtils.MountImage: image not found: " + wimPath);
                return false;
            }
            if (string.IsNullOrEmpty(mountPath) || !Directory.Exists(mountPath))
            {
                LogWrapper.Logger.Error("DismUtils.MountImage: mount folder not found: " + mountPath);
                return false;
            }
            string key = Key(mountPath);
            lock (mounts)
            {
                if (mounts.ContainsKey(key))
                {
                    LogWrapper.Logger.Error("DismUtils.MountImage: an image is already mounted at " + mountPath);
                    return false;
                }
            }
            if (Directory.EnumerateFileSystemEntries(mountPath).Any())
            {
                LogWrapper.Logger.Error("DismUtils.MountImage: the mount folder is not empty: " + mountPath);
                return false;
            }

            Action<int> report = null;
            if (progress != null)
            {
                report = p => progress(new DismProgress(p));
            }
            if (!Wimlib.Apply(wimPath, index, mountPath, report))
            {
                ClearFolder(mountPath);
                return false;
            }
            lock (mounts)
            {
                mounts[key] = new Mount { WimPath = Path.GetFullPath(wimPath), Index = index, ReadOnly = readOnly };
            }
            return true;
        }

        /// <summary>
        /// Unmounts: with commit, the folder's files replace the files of the same image index in the same WIM
        /// (wimlib-imagex update: delete / then add the folder); the folder is emptied either way.
        /// </summary>
        public bool UnmountImage(string mountPath, bool commit = false, DismProgressCallback progress = null)
        {
            if (string.IsNullOrEmpty(mountPath))
            {
                return false;
            }
            string key = Key(mountPath);
            Mount mount;
            lock (mounts)
            {
                if (!mounts.TryGetValue(key, out mount))
                {
                    LogWrapper.Logger.Error("DismUtils.UnmountImage: no image is mounted at " + mountPath);
                    return false;
                }
            }

            bool result = true;
            if (commit && mount.ReadOnly)
            {
                LogWrapper.Logger.Warn("DismUtils.UnmountImage: image mounted read-only, changes are discarded: " + mountPath);
            }
            else if (commit)
            {
                Action<int> report = null;
                if (progress != null)
                {
                    report = p => progress(new DismProgress(p));
                }
                result = Wimlib.ReplaceImage(mount.WimPath, mount.Index, key, report);
                if (!result)
                {
                    // DISM keeps the image mounted when the commit fails.
                    LogWrapper.Logger.Error("DismUtils.UnmountImage: commit failed for " + mountPath);
                    return false;
                }
            }
            else if (progress != null)
            {
                progress(new DismProgress(100));
            }

            ClearFolder(mountPath);
            lock (mounts)
            {
                mounts.Remove(key);
            }
            return result;
        }

        /// <summary>Rebuilds the WIM without unused data (wimlib-imagex optimize).</summary>
        public bool CompactWim(string wimPath)
        {
            if (string.IsNullOrEmpty(wimPath) || !File.Exists(wimPath))
            {
                LogWrapper.Logger.Error("DismUtils.CompactWim: image not found: " + wimPath);
                return false;
            }
            string output;
            return Wimlib.Run(new[] { "optimize", Path.GetFullPath(wimPath) }, null, null, out output) == 0;
        }

        /// <summary>Languages of image 1 of the WIM.</summary>
        public List<CultureInfo> GetWimLanguages(string wimPath)
        {
            string defaultLanguage;
            var names = Wimlib.GetLanguages(wimPath, out defaultLanguage);
            var result = new List<CultureInfo>();
            foreach (string name in names)
            {
                var culture = ToCulture(name);
                if (culture != null)
                {
                    result.Add(culture);
                }
            }
            return result;
        }

        /// <summary>Default language of image 1 of the WIM (its first language when no default is recorded; null if none).</summary>
        public CultureInfo GetWimDefaultLanguage(string wimPath)
        {
            string defaultLanguage;
            var names = Wimlib.GetLanguages(wimPath, out defaultLanguage);
            if (string.IsNullOrEmpty(defaultLanguage))
            {
                defaultLanguage = names.FirstOrDefault();
            }
            return ToCulture(defaultLanguage);
        }

        /// <summary>Opens a servicing session on an offline image folder (null when the folder does not exist).</summary>
        public DismSession OpenSessionForWimImage(string imagePath)
        {
            if (string.IsNullOrEmpty(imagePath) || !Directory.Exists(imagePath))
            {
                LogWrapper.Logger.Error("DismUtils.OpenSessionForWimImage: image folder not found: " + imagePath);
                return null;
            }
            return new DismSession(imagePath);
        }

        /// <summary>
        /// Adds every driver package (*.inf, searched recursively when a folder is given) to the offline image: each .inf
        /// is copied to "Windows\INF\oemN.inf" in the image and a line "oemN.inf|&lt;full source .inf path&gt;" is appended
        /// to "Windows\INF\oem-drivers.txt".
        /// </summary>
        public void AddDriver(DismSession session, string driverPath)
        {
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }
            if (session.IsClosed)
            {
                throw new InvalidOperationException("The DISM session is closed.");
            }
            string[] infs;
            if (File.Exists(driverPath) && driverPath.EndsWith(".inf", StringComparison.OrdinalIgnoreCase))
            {
                infs = new[] { driverPath };
            }
            else if (Directory.Exists(driverPath))
            {
                infs = Directory.GetFiles(driverPath, "*.inf", SearchOption.AllDirectories)
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToArray();
            }
            else
            {
                throw new DirectoryNotFoundException("Driver path not found: " + driverPath);
            }
            if (infs.Length == 0)
            {
                LogWrapper.Logger.Warn("DismUtils.AddDriver: no driver package (.inf) found in " + driverPath);
                return;
            }

            string listFile = Path.Combine(session.ImagePath, "Windows\\INF\\oem-drivers.txt");
            int next = 0;
            if (File.Exists(listFile))
            {
                next = File.ReadAllLines(listFile).Count(l => l.Trim().Length > 0);
            }
            var lines = new StringBuilder();
            foreach (string inf in infs)
            {
                string published = "oem" + next++ + ".inf";
                File.Copy(inf, Path.Combine(session.ImagePath, "Windows\\INF\\" + published), true);
                lines.Append(published + "|" + Path.GetFullPath(inf) + "\n");
                LogWrapper.Logger.Info("DismUtils.AddDriver: " + inf + " added as " + published);
            }
            File.AppendAllText(listFile, lines.ToString());
        }

        public void CloseSessionForWimImage(DismSession session)
        {
            if (session != null)
            {
                session.IsClosed = true;
            }
        }

        /// <summary>
        /// Sets the product key of the offline image: a key of the form XXXXX-XXXXX-XXXXX-XXXXX-XXXXX (letters/digits) is
        /// written (upper case, one line) to "Windows\System32\productkey.txt" in the image folder.
        /// </summary>
        public bool ApplyProductKey(string imagePath, string productKey)
        {
            if (string.IsNullOrEmpty(imagePath) || !Directory.Exists(imagePath))
            {
                LogWrapper.Logger.Error("DismUtils.ApplyProductKey: image folder not found: " + imagePath);
                return false;
            }
            if (productKey == null || !Regex.IsMatch(productKey.Trim(), "^[A-Za-z0-9]{5}(-[A-Za-z0-9]{5}){4}$"))
            {
                LogWrapper.Logger.Error("DismUtils.ApplyProductKey: the product key is not valid.");
                return false;
            }
            try
            {
                File.WriteAllText(Path.Combine(imagePath, "Windows\\System32\\productkey.txt"), productKey.Trim().ToUpperInvariant() + "\n");
                return true;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("DismUtils.ApplyProductKey: " + ex.Message);
                return false;
            }
        }

        internal bool TryGetMount(string mountPath, out string wimPath, out int index)
        {
            Mount mount;
            lock (mounts)
            {
                mounts.TryGetValue(Key(mountPath), out mount);
            }
            wimPath = mount?.WimPath;
            index = mount?.Index ?? 0;
            return mount != null;
        }

        private static string Key(string mountPath)
        {
            return Path.GetFullPath(mountPath).TrimEnd(Path.DirectorySeparatorChar);
        }

        private static void ClearFolder(string path)
        {
            var dir = new DirectoryInfo(path);
            if (!dir.Exists)
            {
                return;
            }
            foreach (var file in dir.GetFiles())
            {
                file.Attributes = FileAttributes.Normal;
                file.Delete();
            }
            foreach (var sub in dir.GetDirectories())
            {
                sub.Delete(true);
            }
        }

        private static CultureInfo ToCulture(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            try
            {
                return new CultureInfo(name);
            }
            catch (CultureNotFoundException)
            {
                LogWrapper.Logger.Warn("DismUtils: unknown language in image: " + name);
                return null;
            }
        }
    }
}

namespace SimulatedHost
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Xml.Linq;

    /// <summary>Runs Debian's wimlib-imagex and reads its output (progress lines end in "(NN%) done").</summary>
    internal static class Wimlib
    {
        // Found on PATH (Debian installs it as /usr/bin/wimlib-imagex).
        private static readonly string Tool = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries)
            .Select(dir => Path.Combine(dir, "wimlib-imagex"))
            .FirstOrDefault(File.Exists) ?? "/usr/bin/wimlib-imagex";
        private static readonly Regex Percent = new Regex(@"\((\d+)%\)");

        /// <summary>wimlib-imagex apply WIM INDEX TARGET [--ref="base*.swm" for split images].</summary>
        public static bool Apply(string wimPath, int index, string target, Action<int> progress)
        {
            string fullWim = Path.GetFullPath(wimPath);
            var args = new List<string> { "apply", fullWim, index.ToString(), Path.GetFullPath(target) };
            if (fullWim.EndsWith(".swm", StringComparison.OrdinalIgnoreCase))
            {
                // All parts "<name>*.swm" of the split set; the folder part is escaped for glob(3) ('\' is a name character here).
                string dir = Regex.Replace(Path.GetDirectoryName(fullWim), @"[\\*?\[\]]", @"\$0");
                args.Add("--ref=" + dir + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(fullWim) + "*.swm");
            }
            string output;
            int rc = Run(args, null, progress, out output);
            if (rc != 0)
            {
                LogWrapper.Logger.Error("wimlib-imagex apply failed (" + rc + "): " + output);
            }
            return rc == 0;
        }

        /// <summary>Replaces the files of image INDEX with the files of the folder (update: delete /, add folder to /).</summary>
        public static bool ReplaceImage(string wimPath, int index, string folder, Action<int> progress)
        {
            // Update-command paths are quoted; a source path is taken literally (its '\' are name characters).
            char quote = folder.Contains("\"") ? '\'' : '"';
            string output;
            int rc = Run(new[] { "update", wimPath, index.ToString() },
                "delete --force --recursive /\nadd " + quote + folder + quote + " /\n", progress, out output);
            if (rc != 0)
            {
                LogWrapper.Logger.Error("wimlib-imagex update failed (" + rc + "): " + output);
            }
            return rc == 0;
        }

        public static string GetImageName(string wimPath, int index)
        {
            string output;
            if (Run(new[] { "info", Path.GetFullPath(wimPath), index.ToString() }, null, null, out output) != 0)
            {
                return null;
            }
            return Field(output, "Name");
        }

        /// <summary>Languages of image 1: "Languages:"/"Default Language:" of wimlib-imagex info, else the WIM's XML.</summary>
        public static List<string> GetLanguages(string wimPath, out string defaultLanguage)
        {
            if (string.IsNullOrEmpty(wimPath) || !File.Exists(wimPath))
            {
                throw new FileNotFoundException("Image file not found.", wimPath);
            }
            string fullWim = Path.GetFullPath(wimPath);
            string output;
            if (Run(new[] { "info", fullWim, "1" }, null, null, out output) != 0)
            {
                throw new InvalidOperationException("wimlib-imagex info failed: " + output);
            }
            var languages = (Field(output, "Languages") ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            defaultLanguage = Field(output, "Default Language");
            if (languages.Count > 0)
            {
                return languages;
            }

            string xml = ReadXml(fullWim);
            if (xml == null)
            {
                return languages;
            }
            var images = XDocument.Parse(xml).Root.Elements("IMAGE").ToList();
            var image = images.FirstOrDefault(i => (string)i.Attribute("INDEX") == "1" && i.Descendants("LANGUAGE").Any())
                ?? images.FirstOrDefault(i => i.Descendants("LANGUAGE").Any());
            if (image != null)
            {
                languages = image.Descendants("LANGUAGE").Select(l => l.Value.Trim()).Where(l => l.Length > 0).ToList();
                defaultLanguage = image.Descendants("DEFAULT").Select(d => d.Value.Trim()).FirstOrDefault() ?? defaultLanguage;
            }
            return languages;
        }

        public static int Run(IList<string> args, string input, Action<int> progress, out string output)
        {
            var psi = new ProcessStartInfo(Tool, string.Join(" ", args.Select(Quote)))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                CreateNoWindow = true,
            };
            var text = new StringBuilder();
            int last = -1;
            Process started;
            try
            {
                started = Process.Start(psi);
            }
            catch (Exception ex)
            {
                output = "Cannot start " + Tool + ": " + ex.Message;
                return -1;
            }
            using (var process = started)
            {
                var errors = process.StandardError.ReadToEndAsync();
                if (input != null)
                {
                    process.StandardInput.Write(input);
                }
                process.StandardInput.Close();

                var line = new StringBuilder();
                int c;
                while ((c = process.StandardOutput.Read()) >= 0)
                {
                    if (c != '\r' && c != '\n')
                    {
                        line.Append((char)c);
                        continue;
                    }
                    Progress(line.ToString(), progress, ref last);
                    if (c == '\n' || !Percent.IsMatch(line.ToString()))
                    {
                        text.AppendLine(line.ToString());
                    }
                    line.Clear();
                }
                Progress(line.ToString(), progress, ref last);
                text.Append(line);
                process.WaitForExit();
                text.Append(errors.Result);
                output = text.ToString();
                if (process.ExitCode == 0 && progress != null && last < 100)
                {
                    progress(100);
                }
                return process.ExitCode;
            }
        }

        private static void Progress(string line, Action<int> progress, ref int last)
        {
            var match = Percent.Match(line);
            if (progress == null || !match.Success)
            {
                return;
            }
            int percent = Math.Min(100, int.Parse(match.Groups[1].Value));
            if (percent > last)
            {
                last = percent;
                progress(percent);
            }
        }

        private static string ReadXml(string fullWim)
        {
            string file = Path.GetTempFileName();
            try
            {
                string output;
                if (Run(new[] { "info", fullWim, "--extract-xml=" + file }, null, null, out output) != 0)
                {
                    return null;
                }
                // The WIM's XML data is UTF-16LE.
                return File.ReadAllText(file, Encoding.Unicode).TrimStart('\uFEFF');
            }
            finally
            {
                File.Delete(file);
            }
        }

        private static string Field(string output, string name)
        {
            foreach (string raw in output.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                int colon = line.IndexOf(':');
                if (colon > 0 && line.Substring(0, colon).Trim() == name)
                {
                    return line.Substring(colon + 1).Trim();
                }
            }
            return null;
        }

        // Mono splits ProcessStartInfo.Arguments like a POSIX shell: single quotes keep '\' and spaces as they are.
        private static string Quote(string arg)
        {
            return "'" + arg.Replace("'", "'\\''") + "'";
        }
    }
}
