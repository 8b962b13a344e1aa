// Stand-in for the file helpers of the maker's "utilities" library: FileUtils (copy/delete/create files and
// folders, sizes), FileSysUtils (scan and tidy folders), ZipCompress (zip extraction), Txt_Utils (text files),
// ManifestUtil and XMLHelper (XmlSerializer files and text) and Singleton<T>. They work on the real files, with
// the paths exactly as the callers form them ("X:\..." is the directory of the volume with letter X).
// The "...Quietly" members and the bool-returning ones catch errors, log them and return false.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using LogWrapper;

namespace utilities
{
    public static class FileUtils
    {
        /// <summary>Copies a folder tree; excluded holds paths relative to source (files or folders) that are left out.</summary>
        public static bool CopyDirectory(string source, string dest, string[] excluded = null)
        {
            try
            {
                if (!Directory.Exists(source))
                {
                    Logger.Error("CopyDirectory: source folder " + source + " does not exist.");
                    return false;
                }
                var skip = new HashSet<string>((excluded ?? new string[0]).Select(NormalizeRelative), StringComparer.OrdinalIgnoreCase);
                CopyTree(source, dest, "", skip, true);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("CopyDirectory from " + source + " to " + dest + " failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>Copies a folder tree; with overwrite false, files that already exist at the destination are kept.</summary>
        public static bool CopyDirectoryQuietly(string source, string dest, bool overwrite)
        {
            try
            {
                if (!Directory.Exists(source))
                {
                    Logger.Warn("CopyDirectoryQuietly: source folder " + source + " does not exist.");
                    return false;
                }
                CopyTree(source, dest, "", new HashSet<string>(), overwrite);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn("CopyDirectoryQuietly from " + source + " to " + dest + " failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>Copies one file; createDestFolder creates the destination folder when it is missing.</summary>
        public static bool CopyFile(string source, string dest, bool overwrite, bool createDestFolder)
        {
            try
            {
                source = SimulatedHost.VolumePaths.FindFile(source) ?? source; // Windows names are case-insensitive
                if (!File.Exists(source))
                {
                    Logger.Error("CopyFile: source file " + source + " does not exist.");
                    return false;
                }
                if (File.Exists(dest) && !overwrite)
                {
                    Logger.Error("CopyFile: destination file " + dest + " already exists.");
                    return false;
                }
                string dir = Path.GetDirectoryName(dest);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    if (!createDestFolder)
                    {
                        Logger.Error("CopyFile: destination folder " + dir + " does not exist.");
                        return false;
                    }
                    Directory.CreateDirectory(dir);
                }
                CopyOneFile(source, dest, overwrite);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("CopyFile from " + source + " to " + dest + " failed: " + ex.Message);
                return false;
            }
        }

        public static bool CopyFileQuietly(string source, string dest)
        {
            try
            {
                if (!File.Exists(source))
                {
                    Logger.Warn("CopyFileQuietly: source file " + source + " does not exist.");
                    return false;
                }
                string dir = Path.GetDirectoryName(dest);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                CopyOneFile(source, dest, true);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn("CopyFileQuietly from " + source + " to " + dest + " failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>Creates a folder (and its parents); recreate empties a folder that already exists.</summary>
        public static bool CreateDirQuietly(string path, bool recreate = false)
        {
            try
            {
                if (recreate && Directory.Exists(path))
                {
                    DeleteTree(path);
                }
                Directory.CreateDirectory(path);
                return Directory.Exists(path);
            }
            catch (Exception ex)
            {
                Logger.Warn("CreateDirQuietly " + path + " failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>Creates a new uniquely named folder inside path and returns its full path ("" on failure).</summary>
        public static string CreateTempDirectory(string path)
        {
            try
            {
                Directory.CreateDirectory(path);
                string dir;
                do
                {
                    dir = Path.Combine(path, "tmp" + Guid.NewGuid().ToString("N").Substring(0, 8));
                }
                while (Directory.Exists(dir) || File.Exists(dir));
                Directory.CreateDirectory(dir);
                return dir;
            }
            catch (Exception ex)
            {
                Logger.Error("CreateTempDirectory in " + path + " failed: " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Deletes every file and folder directly under root except the folder named like the last part of
        /// exceptDir (a name or a full path). root may be a drive ("C", "C:" or "C:\").
        /// </summary>
        public static bool DeleteDirByScript(string root, string exceptDir)
        {
            try
            {
                root = VolumePath(root);
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
                {
                    Logger.Error("DeleteDirByScript: folder " + root + " does not exist.");
                    return false;
                }
                string keep = LastName(exceptDir);
                bool ok = true;
                foreach (var entry in new DirectoryInfo(root).GetFileSystemInfos())
                {
                    if (!string.IsNullOrEmpty(keep) && string.Equals(entry.Name, keep, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    try
                    {
                        if (entry is DirectoryInfo)
                        {
                            DeleteTree(entry.FullName);
                        }
                        else
                        {
                            File.SetAttributes(entry.FullName, FileAttributes.Normal);
                            File.Delete(entry.FullName);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("DeleteDirByScript: cannot delete " + entry.FullName + ": " + ex.Message);
                        ok = false;
                    }
                }
                return ok;
            }
            catch (Exception ex)
            {
                Logger.Error("DeleteDirByScript " + root + " failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>Deletes a folder (with its contents when recursive); a missing folder counts as deleted.</summary>
        public static bool DeleteDirQuietly(string path, bool recursive)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    return true;
                }
                if (recursive)
                {
                    DeleteTree(path);
                }
                else
                {
                    Directory.Delete(path, false);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn("DeleteDirQuietly " + path + " failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>Deletes a file, read-only or not; a missing file counts as deleted.</summary>
        public static bool DeleteFileQuietly(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                }
                return !File.Exists(path);
            }
            catch (Exception ex)
            {
                Logger.Warn("DeleteFileQuietly " + path + " failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>Total bytes of the files in the folder (and its subfolders unless topDirectoryOnly); 0 if missing.</summary>
        public static long GetDirectorySize(DirectoryInfo dir, bool topDirectoryOnly)
        {
            if (dir == null || !dir.Exists)
            {
                return 0;
            }
            var option = topDirectoryOnly ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories;
            return dir.GetFiles("*", option).Sum(f => f.Length);
        }

        /// <summary>A size for people: "512 bytes", "1.5 KB", "20 MB", "1.5 GB", "2 TB".</summary>
        public static string GetFileSizeDisplayName(long size)
        {
            string[] units = { "KB", "MB", "GB", "TB", "PB" };
            double value = Math.Abs((double)size);
            if (value < 1024)
            {
                return size.ToString(CultureInfo.InvariantCulture) + " bytes";
            }
            int unit = -1;
            while (value >= 1024 && unit < units.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            string sign = size < 0 ? "-" : "";
            return sign + value.ToString("0.##", CultureInfo.InvariantCulture) + " " + units[unit];
        }

        /// <summary>The file's path in the Windows system folder (Environment.SystemDirectory).</summary>
        public static string TranslatePathToSysDir(string fileName)
        {
            return Path.Combine(Environment.SystemDirectory, fileName);
        }

        private static void CopyTree(string source, string dest, string relative, HashSet<string> skip, bool overwrite)
        {
            Directory.CreateDirectory(dest);
            foreach (var file in Directory.GetFiles(source))
            {
                string name = Path.GetFileName(file);
                if (skip.Contains(NormalizeRelative(relative + "\\" + name)))
                {
                    continue;
                }
                string target = Path.Combine(dest, name);
                if (File.Exists(target) && !overwrite)
                {
                    continue;
                }
                CopyOneFile(file, target, true);
            }
            foreach (var dir in Directory.GetDirectories(source))
            {
                string name = Path.GetFileName(dir);
                string rel = relative + "\\" + name;
                if (skip.Contains(NormalizeRelative(rel)))
                {
                    continue;
                }
                CopyTree(dir, Path.Combine(dest, name), rel, skip, overwrite);
            }
        }

        private static void CopyOneFile(string source, string dest, bool overwrite)
        {
            if (overwrite && File.Exists(dest))
            {
                // Windows refuses to overwrite a read-only file.
                File.SetAttributes(dest, FileAttributes.Normal);
            }
            File.Copy(source, dest, overwrite);
        }

        private static void DeleteTree(string path)
        {
            foreach (var file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
            {
                File.SetAttributes(file, FileAttributes.Normal);
            }
            Directory.Delete(path, true);
        }

        // Relative paths compare with '\' and '/' alike, without leading or trailing separators.
        private static string NormalizeRelative(string path)
        {
            return (path ?? "").Replace('/', '\\').Trim('\\');
        }

        private static string LastName(string path)
        {
            return (path ?? "").Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
        }

        // "C", "C:" or "C:\" is the volume directory "C:\"; any other path is used as it is.
        internal static string VolumePath(string path)
        {
            if (!string.IsNullOrEmpty(path) && char.IsLetter(path[0])
                && (path.Length == 1 || (path[1] == ':' && (path.Length == 2 || path.Substring(2).Trim('\\', '/').Length == 0))))
            {
                return SimulatedHost.Machine.Root(path[0]);
            }
            return path;
        }
    }

    public static class FileSysUtils
    {
        /// <summary>All files under the folder, its subfolders included; empty if the folder is missing.</summary>
        public static List<FileInfo> ScanFolderFiles(string path)
        {
            var result = new List<FileInfo>();
            try
            {
                if (Directory.Exists(path))
                {
                    result.AddRange(new DirectoryInfo(path).GetFiles("*", SearchOption.AllDirectories));
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("ScanFolderFiles " + path + " failed: " + ex.Message);
            }
            return result;
        }

        /// <summary>Deletes the empty folders under path, and path itself when it ends up empty.</summary>
        public static void RemoveEmptyFolders(string path)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    return;
                }
                foreach (var dir in Directory.GetDirectories(path))
                {
                    RemoveEmptyFolders(dir);
                }
                if (!Directory.EnumerateFileSystemEntries(path).Any())
                {
                    Directory.Delete(path, false);
                    Logger.Info("Removed empty folder " + path);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("RemoveEmptyFolders " + path + " failed: " + ex.Message);
            }
        }
    }

    public class ZipCompress
    {
        /// <summary>
        /// Extracts every entry of the zip file into targetDir (created if missing). Entry paths keep the Windows
        /// separator '\' (as the callers form their paths); with overwrite false an existing file is an error.
        /// Entries that would land outside targetDir are refused.
        /// </summary>
        public void ExtractZipFile(string zipFile, string targetDir, bool overwrite = false)
        {
            Directory.CreateDirectory(targetDir);
            using (ZipArchive archive = ZipFile.OpenRead(zipFile))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string name = entry.FullName.Replace('/', '\\');
                    var parts = name.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 0)
                    {
                        continue;
                    }
                    if (parts.Any(p => p == ".." || p.Contains(":")) || name.StartsWith("\\", StringComparison.Ordinal))
                    {
                        throw new IOException("Zip entry '" + entry.FullName + "' points outside the target folder.");
                    }
                    string relative = string.Join("\\", parts);
                    string target = Path.Combine(targetDir, relative);
                    if (name.EndsWith("\\", StringComparison.Ordinal))
                    {
                        Directory.CreateDirectory(target);
                        continue;
                    }
                    if (File.Exists(target))
                    {
                        if (!overwrite)
                        {
                            throw new IOException("File '" + target + "' already exists.");
                        }
                        File.SetAttributes(target, FileAttributes.Normal);
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    entry.ExtractToFile(target, overwrite);
                }
            }
        }
    }

    public static class Txt_Utils
    {
        /// <summary>Writes the text to the file (replacing it, UTF-8 without BOM), creating its folder.</summary>
        public static bool WriteToFile(string path, string content)
        {
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                File.WriteAllText(path, content ?? string.Empty, new UTF8Encoding(false));
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("WriteToFile " + path + " failed: " + ex.Message);
                return false;
            }
        }
    }

    public static class ManifestUtil
    {
        public static T Deserialize<T>(string path)
        {
            return XMLHelper.Deserialize<T>(path);
        }

        /// <summary>Writes obj as an XmlSerializer file (UTF-8, indented); an existing file is replaced only with overwrite.</summary>
        public static bool Serialize<T>(T obj, string path, bool overwrite)
        {
            try
            {
                if (File.Exists(path) && !overwrite)
                {
                    Logger.Error("ManifestUtil.Serialize: " + path + " already exists.");
                    return false;
                }
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
                using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write))
                using (var writer = XmlWriter.Create(stream, settings))
                {
                    new XmlSerializer(typeof(T)).Serialize(writer, obj);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("ManifestUtil.Serialize " + path + " failed: " + ex.ToString());
                return false;
            }
        }

        /// <summary>The XML text of obj (no XML declaration), with the given namespace prefixes; "" on failure.</summary>
        public static string SerializeToXmlData<T>(T obj, XmlSerializerNamespaces namespaces)
        {
            try
            {
                var settings = new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true };
                var text = new StringBuilder();
                using (var writer = XmlWriter.Create(text, settings))
                {
                    new XmlSerializer(typeof(T)).Serialize(writer, obj, namespaces);
                }
                return text.ToString();
            }
            catch (Exception ex)
            {
                Logger.Error("ManifestUtil.SerializeToXmlData failed: " + ex.ToString());
                return string.Empty;
            }
        }

        /// <summary>Reads an object from an XML element; defaultNamespace is the namespace of elements without one.</summary>
        public static T DeserializeForXmlData<T>(XElement element, string defaultNamespace)
        {
            try
            {
                var serializer = string.IsNullOrEmpty(defaultNamespace)
                    ? new XmlSerializer(typeof(T))
                    : new XmlSerializer(typeof(T), defaultNamespace);
                using (var reader = element.CreateReader())
                {
                    return (T)serializer.Deserialize(reader);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("ManifestUtil.DeserializeForXmlData failed: " + ex.ToString());
                return default(T);
            }
        }
    }

    public static class XMLHelper
    {
        /// <summary>Reads an XmlSerializer file; default(T) (logged) when it is missing or not valid.</summary>
        public static T Deserialize<T>(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    Logger.Error("XML file " + path + " does not exist.");
                    return default(T);
                }
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to deserialize " + path + ": " + ex.ToString());
                return default(T);
            }
        }
    }

    /// <summary>One lazily created, thread-safe instance of T per type.</summary>
    public class Singleton<T> where T : class, new()
    {
        private static readonly Lazy<T> s_instance = new Lazy<T>(() => new T(), true);

        protected Singleton()
        {
        }

        public static T Instance
        {
            get { return s_instance.Value; }
        }
    }
}
