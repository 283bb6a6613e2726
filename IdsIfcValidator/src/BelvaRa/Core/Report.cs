using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using App.Text;

namespace BelvaRa.Core
{
    /// <summary>Writes a scan as CSV (one row per area finding and per line defect) or as an HTML page.</summary>
    public static class Report
    {
        /// <summary>Rows of the report: kind of object, id, scheme, level, number, name, status, defect, message, value mm, where.</summary>
        static IEnumerable<string[]> Rows(ScanResult scan)
        {
            foreach (AreaDiag a in scan.Areas)
            {
                if (a.Findings.Count == 0)
                    yield return new[] { StringTable.BelvaReportArea(), a.IdValue.ToString(), a.SchemeName, a.LevelName, a.Number, a.Name, a.StatusText, StringTable.StringEntry9(), StringTable.StringEntry9(), StringTable.StringEntry9(), StringTable.StringEntry9() };
                foreach (Finding f in a.Findings)
                    yield return new[] { StringTable.BelvaReportArea(), a.IdValue.ToString(), a.SchemeName, a.LevelName, a.Number, a.Name, a.StatusText, f.KindTitle, f.Message, Mm(f.ValueFt), Units.Point(f.Location) };
            }
            foreach (LineDiag l in scan.Lines)
                yield return new[] { StringTable.BelvaReportLine(), l.IdValue.ToString(), l.SchemeName, l.LevelName, StringTable.StringEntry9(), StringTable.StringEntry9(), StringTable.StringEntry9(), l.KindTitle, l.Message, Mm(l.ValueFt), Units.Point(l.Location) };
        }

        static string Mm(double feet)
        {
            return feet > 0 ? Math.Round(Units.ToMm(feet), 1).ToString(CultureInfo.InvariantCulture) : StringTable.StringEntry9();
        }

        static string[] Header()
        {
            return new[] { StringTable.BelvaColObject(), StringTable.BelvaColId(), StringTable.BelvaColScheme(), StringTable.BelvaColLevel(), StringTable.BelvaColNumber(), StringTable.BelvaColName(), StringTable.BelvaColStatus(), StringTable.BelvaColDefect(), StringTable.BelvaColMessage(), StringTable.BelvaColValueMm(), StringTable.BelvaColWhere() };
        }

        public static void WriteCsv(string path, ScanResult scan)
        {
            var sb = new StringBuilder();
            foreach (string[] row in new[] { Header() }.Concat(Rows(scan)))
                sb.AppendLine(string.Join(";", row.Select(Csv)));
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        static string Csv(string v)
        {
            v = v ?? StringTable.StringEntry9();
            return v.IndexOfAny(new[] { ';', '"', '\n', '\r' }) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
        }

        public static void WriteHtml(string path, ScanResult scan)
        {
            var sb = new StringBuilder();
            sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>").Append(Html(scan.DocumentTitle)).Append("</title>");
            sb.Append("<style>body{font-family:Segoe UI,Arial,sans-serif;font-size:13px}table{border-collapse:collapse}td,th{border:1px solid #ccc;padding:3px 6px;text-align:left}</style></head><body>");
            sb.Append("<h1>").Append(Html(scan.DocumentTitle)).Append("</h1><p>")
              .Append(Html(scan.Timestamp.ToString(CultureInfo.CurrentCulture))).Append(" &middot; ")
              .Append(Html(string.Format(StringTable.StringEntry618(), scan.TotalAreas,
                  scan.Areas.Count(a => a.Status == AreaStatus.Broken), scan.Areas.Count(a => a.Status == AreaStatus.Warning), scan.Lines.Count)))
              .Append("</p><table><tr>");
            foreach (string h in Header()) sb.Append("<th>").Append(Html(h)).Append("</th>");
            sb.Append("</tr>");
            foreach (string[] row in Rows(scan))
            {
                sb.Append("<tr>");
                foreach (string v in row) sb.Append("<td>").Append(Html(v)).Append("</td>");
                sb.Append("</tr>");
            }
            sb.Append("</table></body></html>");
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }

        static string Html(string v) { return WebUtility.HtmlEncode(v ?? StringTable.StringEntry9()); }
    }
}
