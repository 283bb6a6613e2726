/*
 * Tests the clash-report converter. ViewModelFactory builds a view model that opens an HTML report
 * holding JSON in a script variable, lists the issues in groups, and converts the checked groups
 * to XML. NavisworksXmlWriter is tested directly for its filtering and for splitting or combining
 * output files. WriteReport builds each report with one sheet holding two clashes and one
 * duplicate, plus a single image file, and the temp folder is removed in Dispose.
 */
using System;
using System.IO;
using System.Linq;
using ReportAdapter;
using Xunit;
using S = App.Text.StringTable;

namespace IdsIfcValidator.Tests.ReportAdapterArea
{
    // The report is built from the string table's own names (data marker, JSON keys, status
    // prefixes, file and folder names), so the parser's logic runs as it would on a real report.
    public class ReportAdapterTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "ids-report-" + Guid.NewGuid().ToString("N"));

        public ReportAdapterTests() { Directory.CreateDirectory(_dir); }

        public void Dispose() { Directory.Delete(_dir, true); }

        /// <summary>
        /// Builds one issue object whose id appears with a "g" prefix and in the "ifcA" and "ifcB"
        /// fields. a and b are "category:type:id" texts whose last part is read as the Revit id.
        /// </summary>
        private static string Req(string id, string a, string b, string status) =>
            "{\"" + S.StringEntry255() + "\":\"g" + id + "\",\"" + S.StringEntry256() + "\":\"" + a + "\",\"" + S.StringEntry257() + "\":\"" + b +
            "\",\"" + S.StringEntry258() + "\":\"" + status + "\",\"" + S.StringEntry259() + "\":\"0\",\"" + S.StringEntry260() + "\":\"AR\",\"" +
            S.StringEntry261() + "\":\"KR\",\"" + S.StringEntry262() + "\":\"ifcA" + id + "\",\"" + S.StringEntry263() + "\":\"ifcB" + id +
            "\",\"" + S.StringEntry264() + "\":\"" + id + "\"}";

        // One sheet: two clashes (the second without a Revit id on B) and one duplicate -> two groups.
        private string WriteReport(string folder, string fileName)
        {
            // Only c1 gets an image in the folder named by StringEntry252, so converting counts
            // one image copied and one missing for c2.
            Directory.CreateDirectory(Path.Combine(folder, S.StringEntry252()));
            File.WriteAllBytes(Path.Combine(folder, S.StringEntry252(), "c1"), new byte[] { 1, 2, 3 });
            string json = "{\"" + S.StringEntry254() + "\":[{\"" + S.StringEntry266() + "\":\"Sheet\",\"" + S.StringEntry252() + "\":[" +
                Req("c1", "Wall:Basic:9101", "Pipe:Std:9202", S.StringEntry7() + " x") + "," +
                Req("c2", "Wall:Basic:9103", "Duct", S.StringEntry7() + " y") + "," +
                Req("d1", "Door:D1:9301", "Door:D1:9302", S.StringEntry270()) + "]}]}";
            string path = Path.Combine(folder, fileName);
            // The JSON is assigned to the script variable named by StringEntry253 inside the HTML
            // page.
            File.WriteAllText(path, "<html><script>var " + S.StringEntry253() + " = " + json + ";</script></html>");
            return path;
        }

        [Fact]
        public void Job_OpensReport_ListsGroups_ConvertsCheckedGroupToXml()
        {
            var vm = ViewModelFactory.Create();
            vm.InputPath = WriteReport(_dir, "report.html");
            vm.Open();
            // The clashes and the duplicate form two groups, and both start checked.
            Assert.Equal(2, vm.Groups.Count);
            Assert.All(vm.Groups, g => Assert.True(g.IsChecked));
            vm.ShowIssues(vm.Groups[0]);
            // Each IdA is the last part of the issue's A text, so the clash group shows 9101 and
            // 9103.
            Assert.Equal(new[] { "9101", "9103" }, vm.Issues.Select(i => i.IdA));

            // Unchecking the second group, which holds the duplicate, leaves one test with both
            // clashes, so 9301 must be absent from the XML.
            vm.Groups[1].IsChecked = false;
            var result = vm.Convert();

            Assert.Equal(1, result.TestsWritten);
            Assert.Equal(1, result.ImagesCopied);
            Assert.Equal(1, result.ImagesMissing);
            string xml = File.ReadAllText(Assert.Single(result.Files));
            // The output file is written under the input report's folder.
            Assert.StartsWith(_dir, result.Files[0]);
            foreach (var s in new[] { "9101", "9202", "9103", "ifcAc1", "ifcBc2" }) Assert.Contains(s, xml);
            Assert.DoesNotContain("9301", xml);

            // The same report extracted from its zip: a folder holding the report file.
            string folder = Path.Combine(_dir, "unzipped");
            // A folder input is opened by finding the report file named by StringEntry247 inside
            // it, and it must give the same group kinds as the HTML file.
            WriteReport(folder, S.StringEntry247());
            var vm2 = ViewModelFactory.Create();
            vm2.InputPath = folder;
            vm2.Open();
            Assert.Equal(vm.Groups.Select(g => g.KindText), vm2.Groups.Select(g => g.KindText));
        }

        private ConvertResult Convert(ConvertOptions options, string output)
        {
            // Each call writes the report again and disposes the ReportSource once the writer has
            // finished.
            using (var source = ReportSource.Open(WriteReport(_dir, "report.html")))
                return new NavisworksXmlWriter(options, source, null).Write(ReportParser.Parse(source.Html), Path.Combine(_dir, output));
        }

        [Fact]
        public void Writer_FiltersKinds_SkipsPairsWithoutId_SplitsOrCombines()
        {
            // Without duplicates and with id-less pairs skipped, c1 is written and c2 is dropped
            // because its B side "Duct" has no id.
            var clashesWithIds = Convert(new ConvertOptions { IncludeDuplicates = false, SkipPairsWithoutId = true }, "a");
            Assert.Equal(1, clashesWithIds.IssuesWritten);
            Assert.Equal(1, clashesWithIds.IssuesSkippedNoId);
            Assert.Single(clashesWithIds.Files);

            // The default options keep duplicates and split by test, which gives two files and
            // three issues in all.
            var split = Convert(new ConvertOptions(), "b");
            Assert.Equal(2, split.Files.Distinct().Count());
            Assert.Equal(3, split.IssuesWritten);

            // Combining puts both tests into one file, named from the stem of CombinedFileName
            // followed by StringEntry164.
            var combined = Convert(new ConvertOptions { SplitByTest = false, CombinedFileName = "all.xml" }, "c");
            Assert.Equal(2, combined.TestsWritten);
            Assert.Equal("all" + S.StringEntry164(), Path.GetFileName(Assert.Single(combined.Files)));
        }
    }
}
