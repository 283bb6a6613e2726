/*
 * Tests FillEngine. It reads a spreadsheet whose first column holds a key, finds the elements
 * whose parameter of that column's name equals the key, and writes the remaining columns into
 * same-named parameters. It reports matched elements, unmatched rows and per-parameter counts, and
 * Export writes that report as three semicolon-separated files. Each test builds a fake document
 * and a minimal .xlsx in a per-instance temp folder, which Dispose deletes with everything in it.
 * WriteXlsx lays out the package so the reader has to find the sheet through the workbook and its
 * relationships and resolve text through shared strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using Autodesk.Revit.DB;
using IfcParamFiller.Core;
using Localization;
using Xunit;

namespace IdsIfcValidator.Tests.IfcParamFiller
{
    public class FillEngineTests : IDisposable
    {
        /// <summary>
        /// A GUID-named folder per test instance keeps tests from touching each other's files.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "ids-filler-" + Guid.NewGuid().ToString("N"));

        public FillEngineTests() => Directory.CreateDirectory(_dir);

        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// Adds an element in the walls category and gives it each named parameter with its
        /// starting value.
        /// </summary>
        private static Element Add(Document doc, params (string Name, object Value)[] parameters)
        {
            var element = doc.Add(new Element(), BuiltInCategory.OST_Walls);
            foreach (var (name, value) in parameters) element.AddParameter(name, value);
            return element;
        }

        [Fact]
        public void Run_WritesMatchedRows_ListsUnmatched_CountsReadOnly()
        {
            var doc = new Document();
            // The first element has an empty Comments and a read-only Fire. The second has
            // Comments "old", and Z-9 has no sheet row at all.
            var first = Add(doc, ("Mark", "A-1"), ("Comments", null), ("Fire", "EI60"));
            first.LookupParameter("Fire").IsReadOnly = true;
            var second = Add(doc, ("Mark", "A-2"), ("Comments", "old"));
            Add(doc, ("Mark", "Z-9"), ("Comments", "keep"));
            // The header row is followed by A-1 and A-2, which match, with the Fire cell of A-2
            // left empty, and NOPE, which matches nothing.
            string path = WriteXlsx(new[] { "Mark", "Comments", "Fire" }, new[] { "A-1", "c1", "EI90" },
                new[] { "A-2", "c2", "" }, new[] { "NOPE", "x", "y" });

            var report = FillEngine.Run(doc, path);

            Assert.True(report.Completed);
            Assert.Equal(2, report.MatchedCount);
            Assert.Equal(new[] { "A-1", "A-2" }, report.MatchedElements.Select(r => r.Key));
            Assert.Equal("c1", first.LookupParameter("Comments").AsString());
            Assert.Equal("c2", second.LookupParameter("Comments").AsString());
            Assert.Equal("EI60", first.LookupParameter("Fire").AsString());
            var fire = report.ParameterStats.Single(s => s.Name == "Fire");
            // Fire is read-only on the A-1 element and empty on the A-2 row. That gives one
            // read-only, one skipped and no writes, so "EI60" survives.
            Assert.Equal((1, 1, 0), (fire.ReadOnly, fire.Skipped, fire.Written));
            Assert.Equal(2, report.ParameterStats.Single(s => s.Name == "Comments").Written);
            var unmatched = Assert.Single(report.UnmatchedRows);
            Assert.Equal((4, "NOPE", "x, y"), (unmatched.LineNumber, unmatched.Key, unmatched.Values));
            Assert.Equal((2, 1, 2), (report.FilledCount, report.UnmatchedCount, report.SkippedCount));
        }

        [Fact]
        public void Keys_MatchTrimmedIgnoringCase_AndThroughTheType()
        {
            var doc = new Document();
            var type = doc.Add(new ElementType());
            type.AddParameter("Code", "T-1");
            var withNote = Add(doc, ("Note", "a"));
            var withoutNote = Add(doc);
            withNote.TypeId = withoutNote.TypeId = type.Id;
            // The key " t-1 " still matches "T-1" once trimmed and compared ignoring case. It is
            // found on the shared type, so both instances of that type match.
            string path = WriteXlsx(new[] { "Code", "Note" }, new[] { " t-1 ", "n" });

            var report = FillEngine.Run(doc, path);

            Assert.Equal(new[] { withNote.Id.Value, withoutNote.Id.Value }, report.MatchedElements.Select(r => r.ElementId));
            Assert.Equal("n", withNote.LookupParameter("Note").AsString());
            var note = Assert.Single(report.ParameterStats);
            // Note is written on withNote and counted missing on withoutNote, which lacks it. Its
            // scope is instance because the parameter sits on the instance.
            Assert.Equal((1, 1, Messages.Filler_ScopeInstance()), (note.Written, note.Missing, note.Scope));
            Assert.Empty(report.UnmatchedRows);
        }

        [Fact]
        public void EqualValues_AreNotRewritten()
        {
            var doc = new Document();
            Add(doc, ("Mark", "A-1"), ("Comments", "same"), ("Depth", 12.5));
            // The cell text "12,5" counts as equal to the stored 12.5, so neither Comments nor
            // Depth is rewritten.
            string path = WriteXlsx(new[] { "Mark", "Comments", "Depth" }, new[] { "A-1", "same", "12,5" });

            var report = FillEngine.Run(doc, path);

            Assert.Equal(new[] { 1, 1 }, report.ParameterStats.Select(s => s.Unchanged));
            var row = Assert.Single(report.MatchedElements);
            // With every value equal, the element gets zero writes and the unchanged status.
            Assert.Equal((0, Messages.Filler_StatusUnchanged()), (row.Written, row.Status));
        }

        [Fact]
        public void Export_WritesTheThreeRowKindsBesideEachOther()
        {
            var doc = new Document();
            Add(doc, ("Mark", "A-1"), ("Comments", null));
            // The value "c;1" contains the separator, and key B matches nothing, which produces
            // one unmatched row.
            var report = FillEngine.Run(doc, WriteXlsx(new[] { "Mark", "Comments" }, new[] { "A-1", "c;1" }, new[] { "B", "z" }));
            string csv = Path.Combine(_dir, "out", "run.csv");

            var written = FillEngine.Export(report, csv);

            // Export returns the given path plus _params and _unmatched siblings in the same
            // folder. The "out" folder does not exist beforehand, so Export has to create it.
            Assert.Equal(new[] { csv, Path.Combine(_dir, "out", "run_params.csv"), Path.Combine(_dir, "out", "run_unmatched.csv") }, written);
            var elements = File.ReadAllLines(written[0]);
            Assert.Equal("ElementId;Category;TypeName;Key;Status;Written;Details", elements[0]);
            Assert.StartsWith(report.MatchedElements[0].ElementId + ";", elements[1]);
            // The details field containing ';' must come out wrapped in quotes so the row still
            // splits into the right columns.
            Assert.Contains(";A-1;" + Messages.Filler_StatusWritten() + ";1;\"Comments: \u2014 c;1\"", elements[1]);
            Assert.Equal("Comments;" + Messages.Filler_ScopeInstance() + ";1;0;0;0;0;0;", File.ReadAllLines(written[1])[1]);
            Assert.Equal(new[] { "LineNumber;Key;Values", "3;B;z" }, File.ReadAllLines(written[2]));
            Assert.Equal(csv, report.OutputPath);
        }

        // A one-sheet package in the form Excel writes: text through the shared-string part,
        // the sheet found through workbook.xml and its relationships.
        private string WriteXlsx(params string[][] rows)
        {
            var shared = new List<string>();
            var sheet = new StringBuilder("<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
            for (int r = 0; r < rows.Length; r++)
            {
                sheet.Append("<row r=\"" + (r + 1) + "\">");
                for (int c = 0; c < rows[r].Length; c++)
                {
                    // An empty string gets no cell at all, as Excel omits blank cells, so the
                    // reader must treat a missing cell as empty.
                    if (rows[r][c].Length == 0) continue;
                    // Each cell reference is a column letter ('A' + c) plus a 1-based row. The
                    // cell stores the index its text is about to get in the shared list, so index
                    // and position agree.
                    sheet.Append("<c r=\"" + (char)('A' + c) + (r + 1) + "\" t=\"s\"><v>" + shared.Count + "</v></c>");
                    shared.Add(rows[r][c]);
                }
                sheet.Append("</row>");
            }
            sheet.Append("</sheetData></worksheet>");
            string path = Path.Combine(_dir, "data.xlsx");
            using (var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            {
                // The relationship id rId7 and the target worksheets/data.xml differ from the
                // usual names, so the test passes only if the reader follows workbook.xml and its
                // relationships.
                Part(zip, "xl/workbook.xml", "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"S\" sheetId=\"1\" r:id=\"rId7\"/></sheets></workbook>");
                Part(zip, "xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId7\" Target=\"worksheets/data.xml\"/></Relationships>");
                // SecurityElement.Escape keeps text containing <, & or quotes valid inside the
                // XML.
                Part(zip, "xl/sharedStrings.xml", "<sst xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">" + string.Concat(shared.Select(s => "<si><t>" + SecurityElement.Escape(s) + "</t></si>")) + "</sst>");
                Part(zip, "xl/worksheets/data.xml", sheet.ToString());
            }
            return path;
        }

        private static void Part(ZipArchive zip, string name, string xml)
        {
            // UTF8Encoding(false) writes the part without a byte-order mark.
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false))) writer.Write(xml);
        }
    }
}
