// Stand-in for the maker's LogWrapper library: a static logger that appends plain log lines
// ("2026-12-10 13:00:00.123 [INFO] message") to a log file. The file is the one named by the environment
// variable OSRI_LOG_FILE, else "osri.log" in the current directory. With OSRI_LOG_CONSOLE=1 each line is
// also written to Console.Out. Logging never throws.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace LogWrapper
{
    public static class Logger
    {
        private static readonly object s_lock = new object();

        public static void Debug(string message)
        {
            Write("DEBUG", message);
        }

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void InfoIf(bool condition, string message)
        {
            if (condition)
            {
                Write("INFO", message);
            }
        }

        public static void Warn(string message)
        {
            Write("WARN", message);
        }

        public static void Error(string message)
        {
            Write("ERROR", message);
        }

        public static void Error(string format, params object[] args)
        {
            string message;
            try
            {
                message = string.Format(CultureInfo.InvariantCulture, format ?? string.Empty, args ?? new object[0]);
            }
            catch (FormatException)
            {
                // A broken format string still gets logged, with its arguments behind it.
                message = format + " " + string.Join(", ", (args ?? new object[0]).Select(a => Convert.ToString(a, CultureInfo.InvariantCulture)));
            }
            Write("ERROR", message);
        }

        public static void Fatal(string message)
        {
            Write("FATAL", message);
        }

        private static void Write(string level, string message)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                + " [" + level + "] " + message + Environment.NewLine;
            lock (s_lock)
            {
                try
                {
                    string path = Environment.GetEnvironmentVariable("OSRI_LOG_FILE");
                    if (string.IsNullOrEmpty(path))
                    {
                        path = Path.Combine(Directory.GetCurrentDirectory(), "osri.log");
                    }
                    string dir = Path.GetDirectoryName(Path.GetFullPath(path));
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    File.AppendAllText(path, line, new UTF8Encoding(false));
                }
                catch (Exception)
                {
                    // The log must never break the caller.
                }
                if (Environment.GetEnvironmentVariable("OSRI_LOG_CONSOLE") == "1")
                {
                    Console.Out.Write(line);
                }
            }
        }
    }
}
