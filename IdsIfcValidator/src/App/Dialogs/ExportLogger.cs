/*
 * Appends timestamped lines to a log file in the user's application data folder, using one lock to
 * keep writes in order. Before each append, Rotate trims the file to its last 500 lines once it
 * reaches 1 MB. LogError and LogSessionStart only format text for AppendLogLine. Every exception
 * is swallowed, so logging never throws to callers.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace App.Dialogs
{
    /// <summary>
    /// Enkel felloggfil. Sparas i %AppData%\Bygginformation\debug.log
    /// </summary>
    internal static class ExportLogger
    {
        private static readonly object _sync = new object();
        private const long MaxSize = 1024 * 1024; // 1 MB

        public static string GetLogFilePath()
        {
            return System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Bygginformation",
                "debug.log");
        }

        public static void AppendLogLine(string message)
        {
            try
            {
                // The lock makes the directory check, rotation and append one step for all threads
                // in this process.
                lock (_sync)
                {
                    string file = GetLogFilePath();
                    string dir = System.IO.Path.GetDirectoryName(file);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    Rotate(file);
                    string line = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "[{0:yyyy-MM-dd HH:mm:ss}] {1}", DateTime.Now, message);
                    File.AppendAllText(file, line + Environment.NewLine, new UTF8Encoding(true));
                }
            }
            catch { /* loggning får aldrig stoppa arbetsflödet */ }
        }

        public static void LogError(string context, Exception ex)
        {
            // A null exception leaves nothing after the dash.
            AppendLogLine("FEL " + context + " – " + ex?.ToString());
        }

        public static void LogSessionStart(string host)
        {
            var asm = Assembly.GetExecutingAssembly();
            AppendLogLine("Start " + asm.GetName().Version?.ToString() + " – " + asm.Location);
            AppendLogLine("Värd: " + host);
        }

        private static void Rotate(string file)
        {
            try
            {
                if (!File.Exists(file)) return;
                // Below 1 MB the file is left as it is.
                if (new FileInfo(file).Length < MaxSize) return;
                var lines = File.ReadAllLines(file);
                // Min covers files with fewer than 500 lines, for example 300 lines gives an
                // offset of 0 and keeps all of them.
                var keep = new string[System.Math.Min(lines.Length, 500)];
                // For example, with 2000 lines the copy starts at index 1500 and keeps the newest
                // 500.
                Array.Copy(lines, lines.Length - keep.Length, keep, 0, keep.Length);
                File.WriteAllLines(file, keep, new UTF8Encoding(true));
            }
            catch { }
        }
    }
}
