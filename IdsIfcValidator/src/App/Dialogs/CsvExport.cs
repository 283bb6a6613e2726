/*
 * Writes three kinds of check results as semicolon-separated CSV files, and also writes plain text
 * files and builds output file names. Each public export method supplies a header and a lambda
 * that turns one row into cells. ProjectRows applies that lambda lazily, and Write escapes every
 * cell and writes the header and then the rows. All writers return null for a blank path and otherwise
 * return the path written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using IfcParamFiller.Core;

namespace App.Dialogs
{
    /// <summary>
    /// Skriver körningsresultatet till CSV-filer som Excel öppnar korrekt (separator ";").
    /// </summary>
    internal static class CsvExport
    {
        /// <summary>
        /// The true flag emits a UTF-8 byte order mark, so Excel reads the file as UTF-8 instead of
        /// guessing a local code page.
        /// </summary>
        private static readonly Encoding Utf8Bom = new UTF8Encoding(true);

        public static string ExportElementRows(string path, IEnumerable<ElementRow> rows)
        {
            // Write pairs headers and cells only by position, so each header array must list
            // columns in the same order as its mapping lambda.
            return Write(path,
                new[] { "ElementId", "Category", "TypeName", "Key", "Status", "Written", "Details" },
                ProjectRows(rows,
                    r => new object[] { r.ElementId, r.Category, r.TypeName, r.Key, r.Status, r.Written, r.Details }));
        }

        public static string ExportParameterStats(string path, IEnumerable<ParamStat> stats)
        {
            return Write(path,
                new[] { "Name", "Scope", "Written", "Unchanged", "Missing", "ReadOnly", "Errors", "Skipped", "Note" },
                ProjectRows(stats,
                    s => new object[] { s.Name, s.Scope, s.Written, s.Unchanged, s.Missing, s.ReadOnly,
                                        s.Errors, s.Skipped, s.Note }));
        }

        public static string ExportUnmatchedRows(string path, IEnumerable<UnmatchedRow> rows)
        {
            return Write(path,
                new[] { "LineNumber", "Key", "Values" },
                ProjectRows(rows,
                    r => new object[] { r.LineNumber, r.Key, r.Values }));
        }

        public static string WriteTextFile(string path, string content)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;

            EnsureDirectory(path);
            File.WriteAllText(path, content ?? "", Utf8Bom);
            return path;
        }

        public static string GetSiblingPath(string path, string suffix, string fileExtension = ".csv")
        {
            // The result is a file in the same folder, for example "C:\out\run.csv" with suffix
            // "_stats" gives "C:\out\run_stats.csv".
            if (string.IsNullOrWhiteSpace(path)) return null;

            string folder = Path.GetDirectoryName(path);
            // GetDirectoryName returns null for a root path, and the empty string keeps
            // Path.Combine from failing in that case.
            if (folder == null) folder = "";
            string baseName = Path.GetFileNameWithoutExtension(path);
            return Path.Combine(folder, baseName + suffix + fileExtension);
        }

        // ==========================================================
        // HJÄLPMETODER FÖR SKRIVNING
        // ==========================================================
        private static string Write(string path, string[] header, IEnumerable<object[]> rows)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;

            EnsureDirectory(path);
            // Passing false overwrites any existing file instead of appending to it.
            using (var sw = new StreamWriter(path, false, Utf8Bom))
            {
                sw.WriteLine(string.Join(";", header));

                // The mapping lambdas run here during enumeration, after the header has already
                // been written.
                foreach (var cells in rows)
                {
                    var data = new string[cells.Length];
                    for (int i = 0; i < cells.Length; i++)
                    {
                        data[i] = Escape(cells[i]);
                    }
                    sw.WriteLine(string.Join(";", data));
                }
            }
            return path;
        }

        private static IEnumerable<object[]> ProjectRows<T>(IEnumerable<T> rows, Func<T, object[]> map)
        {
            // A null sequence yields nothing, so the file then holds only the header line.
            if (rows == null) yield break;
            foreach (var row in rows)
            {
                yield return map(row);
            }
        }

        private static string Escape(object cell)
        {
            if (cell == null) return "";
            // With the current culture, numbers follow local settings, for example 1.5 becomes
            // "1,5" under a Swedish culture, which does not clash with the ";" separator.
            string s = Convert.ToString(cell, CultureInfo.CurrentCulture) ?? "";
            // "\r\n" is replaced first so that a Windows line break becomes one space, not two,
            // and each record stays on one line.
            s = s.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");
            // For example, a;"b" becomes "a;""b""", with the inner quotes doubled and the whole
            // cell quoted.
            if (s.IndexOf('"') >= 0 || s.IndexOf(';') >= 0)
                s = "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }

        private static void EnsureDirectory(string path)
        {
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
        }
    }
}
