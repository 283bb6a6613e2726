/*
 * Turns groups of issues into one or more clash-report files in an output folder and tallies the
 * outcome in a ConvertResult. Write filters groups by kind and drops issues according to the
 * options. It then writes either one file per group or one combined file. Both paths go through
 * BuildDocument, which calls WriteClashTest for each group, and that calls WriteSelection and
 * WriteObject. The text is built by joining StringTable fragments, with every variable value
 * escaped by Attr. Screenshots are copied to disk while the text is built, and the shared
 * ConvertResult counters are updated along the way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using App.Text;

namespace ReportAdapter
{
    /// <summary>Result of a conversion — which files were written and how complete the mapping was.</summary>
    public sealed class ConvertResult
    {
        /// <summary>
        /// Files receives every output path in the order the files were written. The counters are
        /// filled in by NavisworksXmlWriter.Write and the helpers it calls.
        /// </summary>
        private readonly List<string> files = new List<string>();
        public List<string> Files { get { return files; } }
        public int TestsWritten { get; set; }
        public int IssuesWritten { get; set; }
        public int IssuesSkippedNoId { get; set; }
        /// <summary>
        /// Counts sides, not issues: an issue where neither element has an id adds 2. It is counted
        /// even when the issue itself is skipped.
        /// </summary>
        public int ElementsWithoutId { get; set; }
        public int ImagesCopied { get; set; }
        public int ImagesMissing { get; set; }
    }

    /// <summary>
    /// Writes Navisworks clash XML: one clash test per issue group.
    /// </summary>
    public sealed class NavisworksXmlWriter
    {
        /// <summary>
        /// Read from StringTable on each access and appended after nearly every fragment written.
        /// </summary>
        private static string Nl { get { return StringTable.StringEntry168(); } }
        /// <summary>
        /// Keeps tolerance formatting independent of the machine's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private readonly ConvertOptions options;
        private readonly ReportSource source;
        private readonly Action<string> log;

        public NavisworksXmlWriter(ConvertOptions options, ReportSource source, Action<string> log)
        {
            this.options = options;
            this.source = source;
            // A null logger is replaced by a no-op, so later calls to log need no null check.
            this.log = log ?? delegate { };
        }

        public ConvertResult Write(IEnumerable<IssueGroup> groups, string outputFolder)
        {
            var result = new ConvertResult();
            Directory.CreateDirectory(outputFolder);

            // Decide what goes where, and count what we drop along the way.
            var tests = new List<(IssueGroup Group, List<Issue> Issues)>();
            foreach (var g in groups)
            {
                // Excluded kinds are dropped whole, before their elements are counted toward
                // ElementsWithoutId.
                if (g.Kind == IssueKind.Clash && !options.IncludeClashes) continue;
                if (g.Kind == IssueKind.Duplicate && !options.IncludeDuplicates) continue;

                var kept = new List<Issue>();
                foreach (var issue in g.Issues)
                {
                    // Counting happens before the skip check, so skipped issues still add to
                    // ElementsWithoutId.
                    if (!issue.A.HasRevitId) result.ElementsWithoutId++;
                    if (!issue.B.HasRevitId) result.ElementsWithoutId++;
                    // For example, if A has an id and B has none and SkipPairsWithoutId is set,
                    // ElementsWithoutId and IssuesSkippedNoId each rise by 1 and the issue is not
                    // kept.
                    if (options.SkipPairsWithoutId && !issue.BothHaveRevitId) { result.IssuesSkippedNoId++; continue; }
                    kept.Add(issue);
                }
                // A group left with no issues produces no test, no file and no image folder.
                if (kept.Count > 0) tests.Add((g, kept));
            }

            // No file is written, and TestsWritten and IssuesWritten stay 0. Only the filtering
            // tallies are returned.
            if (tests.Count == 0)
            {
                log(StringTable.StringEntry163());
                return result;
            }

            if (options.SplitByTest)
            {
                for (int t = 0; t < tests.Count; t++)
                {
                    var (g, kept) = tests[t];
                    // UniqueId keeps names distinct without regard to case for the life of this
                    // writer, so one group's file and image folder cannot overwrite another's.
                    string safe = UniqueId(outputFolder, g.Name);
                    // Each file holds a single test, but t is the position among all tests, so
                    // image names still count across files.
                    string xml = BuildDocument(new[] { (g, kept, safe, t) }, result, outputFolder);
                    string path = Path.Combine(outputFolder, safe + StringTable.StringEntry164());
                    // A UTF8Encoding built with false writes no byte-order mark. An existing file
                    // at the path is overwritten.
                    File.WriteAllText(path, xml, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                    result.Files.Add(path);
                    log(string.Format(StringTable.StringEntry165(), Path.GetFileName(path), kept.Count));
                }
            }
            else
            {
                // The extension given in CombinedFileName is dropped and StringEntry164 is used
                // instead.
                string baseName = Path.GetFileNameWithoutExtension(options.CombinedFileName);
                // Here plain Sanitize is used, so two groups whose names sanitize alike share an
                // image folder. Their image files still differ because each piece name includes
                // the test index i.
                var flat = tests.Select((t, i) => (t.Group, t.Issues, Name: Sanitize(t.Group.Name), i)).ToList();
                string xml = BuildDocument(flat, result, outputFolder);
                string path = Path.Combine(outputFolder, baseName + StringTable.StringEntry164());
                File.WriteAllText(path, xml, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                result.Files.Add(path);
                log(string.Format(StringTable.StringEntry166(), Path.GetFileName(path), flat.Count));
            }

            // Totals are set only after every file is written, and they cover kept tests and kept
            // issues only.
            result.TestsWritten = tests.Count;
            result.IssuesWritten = tests.Sum(t => t.Issues.Count);
            return result;
        }

        /// <summary>Builds one XML document containing all of <paramref name="tests"/>.</summary>
        private string BuildDocument(
            IEnumerable<(IssueGroup Group, List<Issue> Issues, string SafeName, int TestIndex)> tests,
            ConvertResult result, string outputFolder)
        {
            // Fixed opening fragments come first, then each test in sequence, then fixed closing
            // fragments.
            var sb = new StringBuilder();
            sb.Append(StringTable.StringEntry167()).Append(Nl).Append(Nl);
            sb.Append(StringTable.StringEntry169()).Append(Nl);
            sb.Append(StringTable.StringEntry170()).Append(Nl);
            sb.Append(StringTable.StringEntry171()).Append(Nl);

            foreach (var (group, issues, safeName, testIndex) in tests)
            {
                // Besides appending text, this copies images to disk and updates result.
                WriteClashTest(sb, group, issues, safeName, testIndex, result, outputFolder);
            }

            sb.Append(StringTable.StringEntry172()).Append(Nl);
            sb.Append(StringTable.StringEntry173()).Append(Nl);
            sb.Append(StringTable.StringEntry174()).Append(Nl);
            sb.Append(StringTable.StringEntry175()).Append(Nl);
            return sb.ToString();
        }

        private void WriteClashTest(
            StringBuilder sb, IssueGroup group, List<Issue> issues, string safeName,
            int testIndex, ConvertResult result, string outputFolder)
        {
            // Duplicate groups get a different type attribute, a tolerance of 0 and a different
            // status fragment.
            bool isDup = group.Kind == IssueKind.Duplicate;
            string clashTypeAttr = isDup ? StringTable.StringEntry177() : StringTable.StringEntry176();

            // Tolerance is only meaningful for clashes; write the largest in the group.
            double tolerance = isDup ? 0 : (issues.Select(i => i.ToleranceMeters).DefaultIfEmpty(0.001).Max());

            // The tolerance is the largest ToleranceMeters in the group, e.g. 0.01 and 0.025 give
            // 0.025. The 0.001 default applies only to an empty list, which Write never passes.
            sb.Append(StringTable.StringEntry178() + Attr(group.Name) + StringTable.StringEntry179() + clashTypeAttr + StringTable.StringEntry180())
              .Append(StringTable.StringEntry181() + tolerance.ToString(StringTable.StringEntry182(), Inv) + StringTable.StringEntry183()).Append(Nl);
            sb.Append(StringTable.StringEntry184()).Append(Nl);
            // Both sides use the same layout and differ only in the element name passed.
            WriteSelection(sb, StringTable.StringEntry185(), group.LeftSelection);
            WriteSelection(sb, StringTable.StringEntry186(), group.RightSelection);
            sb.Append(StringTable.StringEntry187()).Append(Nl);

            // The issue count fills both format slots.
            sb.Append(string.Format(StringTable.StringEntry188(), issues.Count, issues.Count)).Append(StringTable.StringEntry189()).Append(Nl);
            sb.Append(StringTable.StringEntry190()).Append(isDup ? StringTable.StringEntry6() : StringTable.StringEntry191()).Append(StringTable.StringEntry192()).Append(Nl);
            sb.Append(StringTable.StringEntry193()).Append(Nl);
            sb.Append(StringTable.StringEntry194()).Append(Nl);
            sb.Append(StringTable.StringEntry195()).Append(Nl);

            // imageFolder is relative to outputFolder. The name stored in the text is imageFolder
            // plus StringEntry198 plus the piece, so images must stay beside the output file.
            string imageFolder = safeName + StringTable.StringEntry196();
            string dir = Path.Combine(outputFolder, imageFolder);

            for (int k = 0; k < issues.Count; k++)
            {
                var issue = issues[k];
                // Keeps the StringEntry9 value unless an image is copied for this issue.
                string imageName = StringTable.StringEntry9();
                if (options.ExportImages)
                {
                    // A null return counts as missing. The folder is created only once an image
                    // has been found.
                    byte[] img = source.TryReadImage(issue.ImageName);
                    if (img != null)
                    {
                        Directory.CreateDirectory(dir);
                        // Indices are 1-based: the third issue of the first test formats with 1
                        // and 3.
                        string piece = string.Format(StringTable.StringEntry197(), testIndex + 1, k + 1);
                        // Overwrites any file already at that path.
                        File.WriteAllBytes(Path.Combine(dir, piece), img);
                        imageName = imageFolder + StringTable.StringEntry198() + piece;
                        result.ImagesCopied++;
                    }
                    else result.ImagesMissing++;
                }

                // Clashes are numbered from 1 within their test.
                sb.Append(string.Format(StringTable.StringEntry199(), k + 1, Attr(issue.Guid)));
                if (imageName.Length > 0)
                    sb.Append(StringTable.StringEntry200() + Attr(imageName) + StringTable.StringEntry201());
                sb.Append(StringTable.StringEntry202()).Append(Nl);
                sb.Append(StringTable.StringEntry203()).Append(Nl);
                sb.Append(StringTable.StringEntry204()).Append(Nl);
                sb.Append(StringTable.StringEntry205()).Append(Nl);
                sb.Append(StringTable.StringEntry206()).Append(Nl);
                sb.Append(StringTable.StringEntry207()).Append(Nl);
                // Element A is always written before element B.
                WriteObject(sb, issue.A);
                WriteObject(sb, issue.B);
                sb.Append(StringTable.StringEntry208()).Append(Nl);
                sb.Append(StringTable.StringEntry209()).Append(Nl);
            }

            sb.Append(StringTable.StringEntry210()).Append(Nl);
            sb.Append(StringTable.StringEntry211()).Append(Nl);
        }

        /// <summary>
        /// Wraps the escaped selection id in opening and closing fragments built around the given
        /// element name.
        /// </summary>
        private static void WriteSelection(StringBuilder sb, string element, string selectionId)
        {
            sb.Append(StringTable.StringEntry212() + element + StringTable.StringEntry213()).Append(Nl);
            sb.Append(StringTable.StringEntry214()).Append(Nl);
            sb.Append(StringTable.StringEntry215()).Append(Attr(selectionId)).Append(StringTable.StringEntry216()).Append(Nl);
            sb.Append(StringTable.StringEntry217()).Append(Nl);
            sb.Append(StringTable.StringEntry218() + element + StringTable.StringEntry213()).Append(Nl);
        }

        /// <summary>
        /// The id block appears only when HasRevitId is set, and Category only when it is
        /// non-empty. Model, Family and TypeName are always written, and Attr turns null into
        /// StringEntry9. TypeName appears twice.
        /// </summary>
        private void WriteObject(StringBuilder sb, IssueElement e)
        {
            sb.Append(StringTable.StringEntry219()).Append(Nl);
            if (e.HasRevitId)
            {
                sb.Append(StringTable.StringEntry220()).Append(Nl);
                sb.Append(StringTable.StringEntry221()).Append(Nl);
                sb.Append(StringTable.StringEntry222()).Append(Attr(e.RevitId)).Append(StringTable.StringEntry223()).Append(Nl);
                sb.Append(StringTable.StringEntry224()).Append(Nl);
            }
            sb.Append(StringTable.StringEntry225()).Append(Nl);
            sb.Append(StringTable.StringEntry226()).Append(Nl);
            sb.Append(StringTable.StringEntry226()).Append(Nl);
            // options.ModelExtension is appended to the model name before escaping.
            sb.Append(StringTable.StringEntry227()).Append(Attr(e.Model + options.ModelExtension)).Append(StringTable.StringEntry228()).Append(Nl);
            if (!string.IsNullOrEmpty(e.Category))
                sb.Append(StringTable.StringEntry227()).Append(Attr(e.Category)).Append(StringTable.StringEntry228()).Append(Nl);
            sb.Append(StringTable.StringEntry227()).Append(Attr(e.Family)).Append(StringTable.StringEntry228()).Append(Nl);
            sb.Append(StringTable.StringEntry227()).Append(Attr(e.TypeName)).Append(StringTable.StringEntry228()).Append(Nl);
            sb.Append(StringTable.StringEntry229()).Append(Nl);
            sb.Append(StringTable.StringEntry230()).Append(Nl);
            sb.Append(StringTable.StringEntry231()).Append(Nl);
            sb.Append(StringTable.StringEntry232()).Append(Nl);
            sb.Append(StringTable.StringEntry233()).Append(Nl);
            sb.Append(StringTable.StringEntry234()).Append(Attr(e.TypeName)).Append(StringTable.StringEntry223()).Append(Nl);
            sb.Append(StringTable.StringEntry235()).Append(Nl);
            sb.Append(StringTable.StringEntry232()).Append(Nl);
            sb.Append(StringTable.StringEntry236()).Append(Nl);
            sb.Append(StringTable.StringEntry237()).Append(Nl);
            sb.Append(StringTable.StringEntry235()).Append(Nl);
            // Tag the object with its source IFC GlobalId when there is one.
            if (!string.IsNullOrEmpty(e.IfcGuid))
            {
                sb.Append(StringTable.StringEntry232()).Append(Nl);
                sb.Append(StringTable.StringEntry238()).Append(Nl);
                sb.Append(StringTable.StringEntry234()).Append(Attr(e.IfcGuid)).Append(StringTable.StringEntry223()).Append(Nl);
                sb.Append(StringTable.StringEntry235()).Append(Nl);
            }
            sb.Append(StringTable.StringEntry239()).Append(Nl);
            sb.Append(StringTable.StringEntry240()).Append(Nl);
        }

        /// <summary>
        /// Never cleared, so later Write calls on the same instance keep receiving suffixed names.
        /// </summary>
        private readonly HashSet<string> usedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private string UniqueId(string folder, string name)
        {
            string full = Sanitize(name);
            string id = full;
            int n = 2;
            while (!usedIds.Add(id)) id = full + StringTable.StringEntry135() + (n++).ToString() + StringTable.StringEntry137();
            return id;
        }

        // ---- helpers ---------------------------------------------------------------

        /// <summary>Makes a string safe to use as a file or folder name on any filesystem.</summary>
        public static string Sanitize(string name)
        {
            // Each invalid character becomes '_'. Whitespace is then trimmed, followed by trailing
            // dots. For example, "A/B. " becomes "A_B. ", then "A_B.", then "A_B".
            char[] bad = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(name.Length);
            foreach (char c in name) sb.Append(Array.IndexOf(bad, c) >= 0 ? '_' : c);
            string s = sb.ToString().Trim().TrimEnd('.');
            // A name left empty after trimming falls back to StringEntry47.
            return s.Length == 0 ? StringTable.StringEntry47() : s;
        }

        /// <summary>Escapes a value for use in an XML attribute.</summary>
        private static string Attr(string s)
        {
            // Null and empty values map to StringEntry9. Each Replace works on the output of the
            // previous one, so their order matters.
            if (string.IsNullOrEmpty(s)) return StringTable.StringEntry9();
            return s.Replace(StringTable.StringEntry241(), StringTable.StringEntry242())
                    .Replace(StringTable.StringEntry243(), StringTable.StringEntry244())
                    .Replace(StringTable.StringEntry213(), StringTable.StringEntry245())
                    .Replace(StringTable.StringEntry201(), StringTable.StringEntry246());
        }
    }
}
