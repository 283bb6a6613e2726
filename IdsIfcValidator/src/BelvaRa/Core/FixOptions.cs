/*
 * Holds the snapping and cleanup switches as public fields with defaults, and persists them as a
 * one-setting-per-line text file under the user's application-data folder. Load starts from a
 * default instance and overwrites a field only when its key is present and its value parses; Save
 * writes every field except DryRun, with numbers in invariant culture. Both methods swallow all
 * I/O and parse errors, so callers always get an instance back and never see an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.Revit.DB;
using App.Text;

namespace BelvaRa.Core
{
    /// <summary>User settings for snapping geometry. Stored between sessions in %AppData%.</summary>
    public sealed class FixOptions
    {
        // tolerances in millimetres; converted to feet for the API
        public double SnapToleranceMm = 5.0;
        /// <summary>
        /// Also in millimetres; read through MaxGapFt when passed to the API.
        /// </summary>
        public double MaxGapMm = 20.0;

        public bool SnapEndpoints = true;
        public bool ProjectEndpoints = true;
        public bool RemoveOverlaps = true;
        public bool RemoveDegenerate = true;
        public bool CloseGaps = true;
        public bool Unpin = true;
        /// <summary>
        /// Not among the keys that Load and Save handle, so every new or loaded instance starts
        /// with false.
        /// </summary>
        public bool DryRun = false;

        /// <summary>
        /// Computed on each read from the current millimetre field, so a changed SnapToleranceMm is
        /// reflected at once.
        /// </summary>
        public double SnapToleranceFt => Units.FromMm(SnapToleranceMm);
        public double MaxGapFt => Units.FromMm(MaxGapMm);

        /// <summary>
        /// Rebuilt on every call from the application-data folder plus a subfolder and file name
        /// taken from StringTable.
        /// </summary>
        static string Path()
        {
            string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringTable.StringEntry694());
            return System.IO.Path.Combine(dir, StringTable.StringEntry695());
        }

        public static FixOptions Load()
        {
            FixOptions o = new FixOptions();
            try
            {
                // A missing file yields pure defaults, and no file is created here.
                if (!File.Exists(Path())) return o;
                Dictionary<string, string> kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string line in File.ReadAllLines(Path()))
                {
                    int eq = line.IndexOf('=');
                    // Splits at the first '=' only, so a line like "a = 1=2" gives key "a" and
                    // value "1=2". Lines without '=' or with an empty key are skipped, and a later
                    // duplicate key replaces an earlier one.
                    if (eq > 0) kv[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
                // Each field falls back to its current default when its key is absent or its value
                // does not parse.
                o.SnapToleranceMm = ReadDouble(kv, StringTable.StringEntry696(), o.SnapToleranceMm);
                o.MaxGapMm = ReadDouble(kv, StringTable.StringEntry697(), o.MaxGapMm);
                o.SnapEndpoints = ReadBool(kv, StringTable.StringEntry698(), o.SnapEndpoints);
                o.ProjectEndpoints = ReadBool(kv, StringTable.StringEntry699(), o.ProjectEndpoints);
                o.RemoveOverlaps = ReadBool(kv, StringTable.StringEntry700(), o.RemoveOverlaps);
                o.RemoveDegenerate = ReadBool(kv, StringTable.StringEntry701(), o.RemoveDegenerate);
                o.CloseGaps = ReadBool(kv, StringTable.StringEntry702(), o.CloseGaps);
                o.Unpin = ReadBool(kv, StringTable.StringEntry703(), o.Unpin);
            }
            catch { }
            // If reading throws partway through, fields assigned before the failure keep their
            // loaded values and the rest stay default.
            return o;
        }

        public void Save()
        {
            try
            {
                string p = Path();
                string dir = System.IO.Path.GetDirectoryName(p);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                // Invariant culture writes '.' as the decimal separator, matching Load's invariant
                // parse even in locales that use a comma.
                sb.AppendLine(StringTable.StringEntry704() + SnapToleranceMm.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine(StringTable.StringEntry705() + MaxGapMm.ToString(CultureInfo.InvariantCulture));
                // Concatenating a bool writes "True" or "False", which bool.TryParse reads back
                // ignoring case.
                sb.AppendLine(StringTable.StringEntry706() + SnapEndpoints);
                sb.AppendLine(StringTable.StringEntry707() + ProjectEndpoints);
                sb.AppendLine(StringTable.StringEntry708() + RemoveOverlaps);
                sb.AppendLine(StringTable.StringEntry709() + RemoveDegenerate);
                sb.AppendLine(StringTable.StringEntry710() + CloseGaps);
                sb.AppendLine(StringTable.StringEntry711() + Unpin);
                // Any failure to create the folder or write the file is swallowed, so a failed
                // save is silent.
                File.WriteAllText(p, sb.ToString(), System.Text.Encoding.UTF8);
            }
            catch { }
        }

        static double ReadDouble(Dictionary<string, string> d, string k, double def)
        {
            string v; double x;
            // NumberStyles.Any also accepts signs, exponents, surrounding whitespace and thousands
            // separators, so "1,000.5" reads as 1000.5.
            return d.TryGetValue(k, out v) && double.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out x) ? x : def;
        }
        static bool ReadBool(Dictionary<string, string> d, string k, bool def)
        {
            string v; bool x;
            return d.TryGetValue(k, out v) && bool.TryParse(v, out x) ? x : def;
        }
    }
}
