/*
 * Loads a report's text from a folder, a zip archive or a single file, and serves screenshot bytes
 * from the same place. Open picks the mode: a directory is checked first, then a file with the
 * StringEntry250 extension, and any other file is read directly. A successful Open sets exactly
 * one of archive or folder, and TryReadImage searches whichever is set. Images can only be read
 * while the source is undisposed.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using App.Text;

namespace ReportAdapter
{
    /// <summary>
    /// Where the report's HTML and marker screenshots come from — a zip archive, an already-extracted
    /// folder or the HTML file itself — exposed the same way either way.
    /// </summary>
    public sealed class ReportSource : IDisposable
    {
        /// <summary>
        /// Set only in zip mode, and released by Dispose.
        /// </summary>
        private ZipArchive archive;
        private string folder;

        public string Html { get; private set; }

        /// <summary>Human label for logging, e.g. the input path.</summary>
        public string DisplayPath { get; private set; }

        public static ReportSource Open(string path)
        {
            var src = new ReportSource { DisplayPath = path };
            // This check runs first, so a directory whose name has the zip extension is still read
            // as a folder.
            if (Directory.Exists(path))
            {
                src.folder = path;
                string htmlPath = Path.Combine(path, StringTable.StringEntry247());
                if (!File.Exists(htmlPath)) throw new FileNotFoundException(StringTable.StringEntry248() + path);
                src.Html = File.ReadAllText(htmlPath, System.Text.Encoding.UTF8);
                return src;
            }

            if (!File.Exists(path)) throw new FileNotFoundException(StringTable.StringEntry249() + path);

            if (string.Equals(Path.GetExtension(path), StringTable.StringEntry250(), StringComparison.OrdinalIgnoreCase))
            {
                src.archive = ZipFile.OpenRead(path);
                try
                {
                    // Takes the first entry whose path ends with StringEntry247 at any depth. If
                    // several match, archive order decides.
                    var entry = System.Linq.Enumerable.FirstOrDefault(
                        src.archive.Entries,
                        e => e.FullName.EndsWith(StringTable.StringEntry247(), StringComparison.OrdinalIgnoreCase));
                    if (entry == null) throw new FileNotFoundException(StringTable.StringEntry251() + path);
                    using (var reader = new StreamReader(entry.Open(), System.Text.Encoding.UTF8))
                        src.Html = reader.ReadToEnd();
                }
                catch
                {
                    // Closes the archive before rethrowing, so a failed Open keeps no file handle.
                    src.Dispose();
                    throw;
                }
            }
            else
            {
                src.Html = File.ReadAllText(path, System.Text.Encoding.UTF8);
                // Images for a plain file are looked up relative to its containing directory.
                src.folder = Path.GetDirectoryName(Path.GetFullPath(path));
            }
            return src;
        }

        /// <summary>Bytes of a marker screenshot, or null if it isn't in the report.</summary>
        public byte[] TryReadImage(string fileName)
        {
            if (archive != null)
            {
                // Matches by suffix without regard to case, and the first matching entry wins.
                string want = StringTable.StringEntry1871() + fileName;
                var entry = System.Linq.Enumerable.FirstOrDefault(
                    archive.Entries,
                    e => e.FullName.EndsWith(want, StringComparison.OrdinalIgnoreCase));
                if (entry == null) return null;
                using (var s = entry.Open())
                using (var ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    return ms.ToArray();
                }
            }
            if (folder != null)
            {
                // Folder mode looks under the StringEntry252 subfolder and returns null if the
                // file is absent.
                string p = Path.Combine(folder, StringTable.StringEntry252(), fileName);
                if (File.Exists(p)) return File.ReadAllBytes(p);
            }
            return null;
        }

        public void Dispose()
        {
            // Folder mode holds nothing to release.
            if (archive != null) archive.Dispose();
        }
    }
}
