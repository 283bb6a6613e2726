/*
 * Both readers reduce each report entry to the same nine strings in a fixed order (guid, the two
 * element names, check status, distance, the two models, the two IFC guids) and pass them to
 * IssueFromProperties, which classifies the entry and builds its two elements. Entries that are
 * neither clashes nor duplicates are dropped. Groups are looked up through a dictionary keyed by
 * kind and heading but returned from a list, so they come out in the order their first issue
 * appears. The structured reader runs only when a complete object literal can be cut out of the
 * page; otherwise the regex tables are scraped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using App.Text;
using App.Ui;
using ApartmentValidation;

namespace ReportAdapter
{
    // IFC duplicate/clash HTML report -> issue groups. Reads the report's embedded data
    // object when present; otherwise falls back to scraping the legacy HTML tables.
    public static class ReportParser
    {
        // Russian label of the check-status property ("check status").
        private const string StatusProperty = "Статус проверки";

        /// <summary>
        /// A null from the extractor (no marker, no brace, or unbalanced braces) sends the page to
        /// the legacy scraper; a found literal is never combined with scraped results.
        /// </summary>
        public static List<IssueGroup> Parse(string html)
        {
            string data = TryExtractReportData(html);
            if (data == null) return ParseLegacy(html);
            return ParseStructured(data);
        }

        // Extracts the raw object literal that follows the report's data marker, matching
        // braces outside of string literals.
        public static string TryExtractReportData(string html)
        {
            // The marker is found with an ordinal search, then the first '=' after it; only
            // whitespace may sit between that '=' and the opening brace.
            int prefix = html.IndexOf(StringTable.StringEntry253(), StringComparison.Ordinal);
            if (prefix < 0) return null;
            int eq = html.IndexOf('=', prefix);
            if (eq < 0) return null;
            int start = eq + 1;
            while (start < html.Length && char.IsWhiteSpace(html[start])) start++;
            if (start >= html.Length || html[start] != '{') return null;
            // Braces inside double-quoted strings are ignored; for {"a":"}"} the quoted '}' is
            // skipped while inString is set, and the final '}' drops depth to 0 and returns the
            // whole literal.
            int depth = 0;
            bool inString = false, escape = false;
            for (int i = start; i < html.Length; i++)
            {
                char c = html[i];
                if (inString)
                {
                    if (escape) escape = false;
                    else if (c == '\\') escape = true;
                    else if (c == '"') inString = false;
                    continue;
                }
                if (c == '"') inString = true;
                else if (c == '{') depth++;
                else if (c == '}' && --depth == 0) return html.Substring(start, i - start + 1);
            }
            // Reaching the end with depth above zero means the literal never closed, so null is
            // returned.
            return null;
        }

        private static List<IssueGroup> ParseStructured(string data)
        {
            var groups = new List<IssueGroup>();
            var map = new Dictionary<string, IssueGroup>();
            // A missing schema list yields an empty result rather than a legacy fallback, since
            // the data object was already found.
            var schemas = JsonParser.GetList(JsonParser.Parse(data), StringTable.StringEntry254());
            if (schemas == null) return groups;
            foreach (var schema in schemas)
            {
                var reqs = JsonParser.GetList(schema, StringTable.StringEntry252());
                if (reqs == null) continue;
                string sheet = GetTitle(schema);
                foreach (var req in reqs)
                {
                    // The order of these nine values must match the indexes IssueFromProperties
                    // reads: guid, name A, name B, status, distance, model A, model B, IFC guid A,
                    // IFC guid B.
                    var properties = new List<string> { GetText(req, StringTable.StringEntry255()), GetText(req, StringTable.StringEntry256()), GetText(req, StringTable.StringEntry257()), GetText(req, StringTable.StringEntry258()), GetText(req, StringTable.StringEntry259()), GetText(req, StringTable.StringEntry260()), GetText(req, StringTable.StringEntry261()), GetText(req, StringTable.StringEntry262()), GetText(req, StringTable.StringEntry263()) };
                    var issue = IssueFromProperties(GetText(req, StringTable.StringEntry264()), properties);
                    if (issue == null) continue;
                    // Duplicates group by the schema title; clashes group by the pair of element
                    // categories, falling back to the title when either category is empty.
                    string view = issue.Kind == IssueKind.Duplicate ? sheet
                        : Combine(issue.A.Category, issue.B.Category, sheet);
                    // The kind is part of the key, so a clash group and a duplicate group with the
                    // same name stay separate.
                    string key = issue.Kind + StringTable.StringEntry265() + view;
                    if (!map.TryGetValue(key, out var g)) { g = new IssueGroup { Name = view, Kind = issue.Kind }; map[key] = g; groups.Add(g); }
                    g.Issues.Add(issue);
                }
            }
            return groups;
        }

        // Title of a schema: a plain string, or a list of strings joined together; a
        // placeholder when it is missing or blank.
        private static string GetTitle(object obj)
        {
            var v = JsonParser.GetValue(obj, StringTable.StringEntry266());
            var s = v as string;
            if (s != null) return string.IsNullOrWhiteSpace(s) ? StringTable.StringEntry267() : s;
            var list = v as List<object>;
            if (list != null)
            {
                // Non-string list items and blank strings are dropped; a list with nothing left
                // falls through to the placeholder.
                var parts = list.OfType<string>().Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
                if (parts.Count > 0) return string.Join(StringTable.StringEntry119(), parts);
            }
            return StringTable.StringEntry267();
        }

        private static string Combine(string a, string b, string fallback)
        {
            // Both categories must be non-empty to form a pair name; otherwise the fallback is
            // returned unchanged.
            return string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b) ? fallback : (a + StringTable.StringEntry161() + b);
        }

        private static string GetText(object obj, string key)
        {
            return JsonParser.GetString(obj, key);
        }

        // Scraping fallback for reports without embedded data.
        private static readonly Regex SectionRx = new Regex(StringTable.StringEntry272(), RegexOptions.Compiled | RegexOptions.Singleline);
        private static readonly Regex TableRx = new Regex(StringTable.StringEntry273(), RegexOptions.Compiled | RegexOptions.Singleline);
        private static readonly Regex RowMarkerRx = new Regex(StringTable.StringEntry274(), RegexOptions.Compiled);
        private static readonly Regex RowRx = new Regex(StringTable.StringEntry275(), RegexOptions.Compiled | RegexOptions.Singleline);
        private static readonly Regex CellRx = new Regex(StringTable.StringEntry276(), RegexOptions.Compiled | RegexOptions.Singleline);
        private static readonly Regex CulpritIdRx = new Regex(StringTable.StringEntry277(), RegexOptions.Compiled);
        private static readonly Regex TolRx = new Regex(StringTable.StringEntry278(), RegexOptions.Compiled);
        private static readonly Regex RevitTokenRx = new Regex(StringTable.StringEntry279(), RegexOptions.Compiled);
        private static readonly Regex RevitIdRx = new Regex(StringTable.StringEntry280(), RegexOptions.Compiled);
        private static readonly Regex TagRx = new Regex(StringTable.StringEntry281(), RegexOptions.Compiled | RegexOptions.Singleline);

        private static List<IssueGroup> ParseLegacy(string html)
        {
            // Each heading keeps its position, whether group 1 marks it as top-level, and its
            // cleaned text; matches come in document order, which AreaFor relies on to stop at the
            // first heading past a table.
            var headings = Enumerable.Cast<Match>(SectionRx.Matches(html)).Select(m => (m.Index, isTop: m.Groups[1].Value == StringTable.StringEntry1872(), txt: Clean(m.Groups[2].Value))).ToList();
            var groups = new List<IssueGroup>();
            var map = new Dictionary<string, IssueGroup>();
            foreach (Match sec in TableRx.Matches(html))
            {
                string body = sec.Groups[1].Value;
                // Only table bodies where RowMarkerRx matches exactly nine times are read; all
                // other tables are skipped.
                if (RowMarkerRx.Matches(body).Count != 9) continue;
                string heading = AreaFor(headings, sec.Index);
                foreach (Match row in RowRx.Matches(body))
                {
                    var cells = Enumerable.Cast<Match>(CellRx.Matches(row.Groups[2].Value)).Select(c => Clean(c.Groups[1].Value)).ToList();
                    // Rows with fewer than nine cells are skipped; cells beyond the ninth are
                    // ignored, since IssueFromProperties reads only indexes 0 to 8.
                    if (cells.Count < 9) continue;
                    // Group 1 of the row match supplies the issue id, which also becomes the image
                    // name.
                    var issue = IssueFromProperties(row.Groups[1].Value, cells);
                    if (issue == null) continue;
                    // Same kind-plus-name key as the structured reader, so both paths group
                    // identically.
                    string key = issue.Kind + StringTable.StringEntry265() + heading;
                    if (!map.TryGetValue(key, out var g))
                    {
                        g = new IssueGroup { Name = heading, Kind = issue.Kind };
                        map[key] = g;
                        groups.Add(g);
                    }
                    g.Issues.Add(issue);
                }
            }
            return groups;
        }

        // Nearest headings above the table: a top-level entry resets the sub-heading; the
        // sub-heading wins unless it is the excluded marker, then the top-level one.
        private static string AreaFor(List<(int Index, bool isTop, string txt)> headings, int tableIndex)
        {
            // Example: headings top "T" at 10, sub "S" at 50 and top "U" at 200; a table at 120
            // gets "S", while a table at 300 gets "U" because the top-level entry at 200 reset the
            // sub-heading.
            string top = null, sheet = null;
            foreach (var h in headings)
            {
                if (h.Index > tableIndex) break;
                if (h.isTop) { top = h.txt; sheet = null; } else sheet = h.txt;
            }
            if (!string.IsNullOrEmpty(sheet) && sheet != StringTable.StringEntry268()) return sheet;
            if (!string.IsNullOrEmpty(top)) return top;
            // No heading before the table gives the same placeholder GetTitle uses.
            return StringTable.StringEntry267();
        }

        private static Issue IssueFromProperties(string issueId, List<string> props)
        {
            string guid = props[0], nameA = props[1], nameB = props[2], status = props[3];
            string distance = props[4], modelA = props[5], modelB = props[6], ifcGuidA = props[7], ifcGuidB = props[8];
            IssueKind kind;
            // The duplicate test runs first, so a status that would also pass the clash prefix
            // test is still a duplicate; a status matching neither returns null and the entry is
            // dropped.
            if (guid == StringTable.StringEntry269() || status.IndexOf(StringTable.StringEntry270(), StringComparison.Ordinal) >= 0) kind = IssueKind.Duplicate;
            else if (status.StartsWith(StringTable.StringEntry7(), StringComparison.Ordinal)) kind = IssueKind.Clash;
            else return null;
            // The first captured value goes to element A and the second to B; a missing capture
            // passes the fallback string instead. These values feed BuildElement's class and
            // category match, not RevitId, which is read from the raw name.
            var revitIds = Enumerable.Cast<Match>(CulpritIdRx.Matches(status)).Select(m => m.Groups[2].Value).ToList();
            return new Issue
            {
                Guid = issueId, Kind = kind, Description = status, Distance = distance,
                A = BuildElement(nameA, modelA, ifcGuidA, revitIds.Count > 0 ? revitIds[0] : StringTable.StringEntry9()),
                B = BuildElement(nameB, modelB, ifcGuidB, revitIds.Count > 1 ? revitIds[1] : StringTable.StringEntry9()),
                ToleranceMeters = ParseTolerance(status, kind),
                ImageName = issueId
            };
        }

        // Minimum distance stated in the check-status text, in millimetres, returned in metres.
        // Duplicates carry none; a clash without a stated value defaults to 1 mm.
        private static double ParseTolerance(string status, IssueKind kind)
        {
            if (kind == IssueKind.Duplicate) return 0.0;
            var m = TolRx.Match(status);
            if (!m.Success) return 0.001;   // 1 mm
            // A decimal comma is turned into a point before the invariant parse, so "0,5" becomes
            // 0.5 mm and is returned as 0.0005 m.
            return double.Parse(m.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture) / 1000.0;
        }

        private static IssueElement BuildElement(string rawName, string model, string ifcGuid, string schemaRevit)
        {
            var e = new IssueElement { RawName = rawName, Model = model, IfcGuid = ifcGuid };
            // Group 1 gives the IFC class and group 2 the trimmed category; with no match both
            // stay null, which later makes Combine fall back to the sheet name.
            var m = System.Text.RegularExpressions.Regex.Match(schemaRevit ?? StringTable.StringEntry9(), StringTable.StringEntry271());
            if (m.Success) { e.IfcClass = m.Groups[1].Value; e.Category = m.Groups[2].Value.Trim(); }
            e.RevitId = ExtractRevitId(rawName);
            var segs = rawName.Split(':');
            // Example: "Wall:Basic 200:12345" yields id 12345, Family "Wall" and TypeName "Basic
            // 200"; family and type are split only when an id was found and there are at least
            // three colon segments.
            if (e.RevitId != null && segs.Length >= 3) { e.Family = segs[0]; e.TypeName = segs[1]; }
            else
            {
                // No Family:Type:Id structure: the category (or the whole name) serves as the
                // family, the whole name as the type.
                e.Family = string.IsNullOrEmpty(e.Category) ? rawName : e.Category;
                e.TypeName = rawName;
            }
            return e;
        }

        public static string ExtractRevitId(string rawName)
        {
            // A match of RevitIdRx rules the name out entirely, even if it also has a numeric
            // third segment.
            if (string.IsNullOrWhiteSpace(rawName)) return null;
            if (RevitIdRx.IsMatch(rawName)) return null;
            var segs = rawName.Split(':');
            // The third colon segment wins when it is all digits; for "A:B:C" it is not, so the
            // last RevitTokenRx match is used, or null when there is none.
            if (segs.Length >= 3 && segs[2].Length > 0 && segs[2].All(char.IsDigit)) return segs[2];
            var all = RevitTokenRx.Matches(rawName);
            return all.Count > 0 ? all[all.Count - 1].Groups[1].Value : null;
        }

        private static string Clean(string html)
        {
            // Tags are stripped before entities are decoded, so encoded angle brackets in cell
            // text survive as text rather than being removed as tags.
            html = TagRx.Replace(html, StringTable.StringEntry9());
            html = WebUtility.HtmlDecode(html);
            // Non-breaking spaces inside the text become ordinary spaces, so cleaned cells compare
            // equal to strings written with plain spaces.
            return html.Replace('\u00A0', ' ').Trim();
        }
    }
}
