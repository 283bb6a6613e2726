/*
 * Exercises the ТЭП calculations and the files around them. SpaceTabulator loads the host and its
 * link as sources and fills report fields from an XML rules file. TepBreakdownBuilder and
 * ApartmentAggregator group space rows by section, floor and apartment, and ProjectFile changes
 * one value in an XML file while keeping every other byte. The exporters write CSV and xlsx files
 * that are read back, ParameterFiller previews and then writes an area parameter, ReportFields
 * chooses room codes and compares stored values, and SettingsStore loads and saves options. Each
 * instance creates a temporary directory, and Dispose deletes it with its contents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using ApartmentBuckets;
using ApartmentValidation;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using IdsIfcValidator.Core;
using Localization;
using Xunit;

namespace IdsIfcValidator.Tests.Tep
{
    /// <summary>
    /// The ТЭП jobs through the program's own classes. Names come from the string table, so every
    /// name below is the one the table returns (each member gives its own name).
    /// </summary>
    public class TepTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "tep-" + Guid.NewGuid().ToString("N"));

        public TepTests() => Directory.CreateDirectory(dir);

        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>
        /// Area is given in square feet, as the later SquareFeetToSquareMeters check shows.
        /// </summary>
        private static Room AddRoom(Document doc, Level level, double squareFeet)
            => doc.Add(new Room { LevelId = level.Id, Location = new LocationPoint(XYZ.Zero), Area = squareFeet });

        /// <summary>Host with rooms on two levels and one loaded link with a room of its own.</summary>
        private static Document HostWithLink()
        {
            var doc = new Document { Title = "Host", PathName = "/models/host.rvt" };
            Level first = doc.Add(new Level { Name = "1" }), second = doc.Add(new Level { Name = "2" });
            AddRoom(doc, first, 500);
            AddRoom(doc, second, 700);
            var link = new Document { Title = "Link", PathName = "/models/link.rvt" };
            AddRoom(link, link.Add(new Level { Name = "1" }), 300);
            RevitLinkType type = doc.Add(new RevitLinkType { Name = "link.rvt" });
            // The link document carries its own PathName, which becomes its source key. The host's
            // key is Messages.amF() instead.
            doc.Add(new RevitLinkInstance { TypeId = type.Id, LinkDocument = link });
            return doc;
        }

        /// <summary>
        /// All rows share source "Host", object "Корпус 1", an empty subobject and the code
        /// Messages.aOU(). The apartment number fills both GroupNumber and ApartKey.
        /// </summary>
        private static TepSpaceRow Space(string floor, string apartment, double area, string hits, string kind, string groupType) => new TepSpaceRow
        {
            Source = "Host", Kind = kind, Object = "Корпус 1", Subobject = "", Floor = floor, Area = area, Hits = hits,
            GroupType = groupType, GroupNumber = apartment, ApartKey = apartment, MsskCode = Messages.aOU(), MsskName = ""
        };

        /// <summary>
        /// Two apartments on floor 2 and one on floor 10. SpaceTabulator and TepBreakdownBuilder name
        /// the room kind, the apartment marker and the codes with different string-table members,
        /// so the rows carry the names of the reader they are given to.
        /// </summary>
        private static List<TepSpaceRow> Spaces(bool forBreakdown = false)
        {
            string kind = forBreakdown ? Messages.RoomKind() : Messages.ame(), marker = forBreakdown ? Messages.ApartmentGroupMarker() : Messages.acw();
            string first = forBreakdown ? Messages.RuleS1() : Messages.jW(), second = forBreakdown ? Messages.RuleS2() : Messages.jX();
            // Apartment 1 has 40 + 35 = 75 on floor 2, apartment 2 has 50 on floor 2, and
            // apartment 3 has 110 on floor 10. The 35 row carries both codes joined by ", ".
            return new List<TepSpaceRow>
            {
                Space("10", "3", 110, first, kind, marker),
                Space("2", "1", 40, first, kind, marker),
                Space("2", "1", 35, first + ", " + second, kind, marker),
                Space("2", "2", 50, second, kind, marker),
            };
        }

        [Fact]
        public void LoadSourcesAndRunFillFieldsFromTheHostAndItsLink()
        {
            var tabulator = new SpaceTabulator(HostWithLink());
            List<TepSource> sources = tabulator.LoadLinkSources(null);
            // Sources are listed host first, then the link. Both are available and included by
            // default.
            Assert.Equal(new[] { Messages.amF(), "/models/link.rvt" }, sources.Select(s => s.Key));
            Assert.All(sources, s => Assert.True(s.Available && s.Include));

            string xml = Path.Combine(dir, "rules.xml");
            // The rules file has only the root and one Messages.anK() element holding "7.00". So
            // only that field is writable, and every other field except Messages.aON() reports a
            // missing tag.
            File.WriteAllText(xml, "<" + ProjectFile.ExpectedRootName + "><" + Messages.anK() + ">7.00</" + Messages.anK() + "></" + ProjectFile.ExpectedRootName + ">");
            var progress = new List<string>();
            TepResult result = tabulator.Tabulate(new TepOptions { Sources = new HashSet<string>(sources.Select(s => s.Key)), ApartmentParam = "" },
                ProjectFile.Load(xml), (current, total, stage) => progress.Add(current + "/" + total + " " + stage));

            Assert.False(result.HasError);
            // The progress callback gets current, total and stage for each source in order, giving
            // "1/2" for the host and "2/2" for the link.
            Assert.Equal(new[] { "1/2 " + Messages.amj() + "Host", "2/2 " + Messages.amj() + "Link" }, progress);
            TepFieldRow tagged = Assert.Single(result.Fields, f => f.XmlTag == Messages.anK());
            Assert.Equal("7.00", tagged.XmlValue);
            Assert.True(tagged.CanWrite && !tagged.TagMissing);
            Assert.True(result.Fields.Where(f => f != tagged && f.XmlTag != Messages.aON()).All(f => f.TagMissing && !f.CanWrite));
            Assert.Contains(Messages.amy() + "2", result.Summary);
            // The room categories are string-table names, which name no built-in category here, so
            // the rooms above are not collected as spaces (see BreakdownAndApartments for rows).

            TepResult none = tabulator.Tabulate(new TepOptions(), null);
            Assert.Equal(Messages.amJ(), none.ErrorMessage);
        }

        [Fact]
        public void BreakdownAndApartmentsGroupTheSpaces()
        {
            List<TepBreakdownRow> byFloor = TepBreakdownBuilder.BuildBreakdown(Spaces(true), TepBreakdownMode.SectionAndFloor);
            // Floors sort by number, so "2" comes before "10" (text order would reverse them), and
            // the total row comes last with an empty floor.
            Assert.Equal(new[] { "2", "10", Messages.Empty() }, byFloor.Select(r => r.Floor));
            // Areas are written with the table's format name, so a summed column shows that name.
            Assert.Equal(new[] { Messages.AreaFormat(), Messages.Empty(), Messages.AreaFormat() }, byFloor.Select(r => r.S2));
            // Floor 2 has three rows and floor 10 one, giving a total of four. Only floor 2 has
            // rows with the second code, so its S2 is filled while floor 10's is empty.
            Assert.Equal(new[] { "3", "1", "4" }, byFloor.Select(r => r.Elements));
            Assert.True(byFloor[2].IsTotal);

            // Section mode gives a single row for the one object, with floor shown as
            // Messages.Ungrouped().
            TepBreakdownRow section = Assert.Single(TepBreakdownBuilder.BuildBreakdown(Spaces(true), TepBreakdownMode.Section));
            Assert.Equal(Messages.Ungrouped(), section.Floor);
            Assert.Equal("Корпус 1", section.Object);

            List<TepApartmentRow> apartments = ApartmentAggregator.BuildApartments(Spaces(), false);
            Assert.Equal(new[] { "1", "2", "3" }, apartments.Select(a => a.Number));
            // Apartments sort by number, with areas summed per apartment: 40 + 35 = 75. The three
            // totals fall in three different area buckets, one each.
            Assert.Equal(new[] { 75d, 50d, 110d }, apartments.Select(a => a.Area));
            Assert.Equal(new[] { 1, 1, 1 }, ApartmentAggregator.CountByAreaBucket(apartments));
            // Every row has an apartment key, so no space is counted as unassigned.
            Assert.Equal(0, ApartmentAggregator.CountUnassignedSpaces(Spaces()));
        }

        [Fact]
        public void ProjectFileWritesAValueAndKeepsTheRestByteForByte()
        {
            // SetValue's patterns are string-table names too: the file carries them as its markers.
            string marker = Messages.CN() + "Tag" + Messages.aov();
            string text = "<?xml version=\"1.0\"?>\r\n<Root>\r\n  <Tag a=\"1\">" + marker + "</Tag>\r\n\t<Other>  keep  </Other>\r\n</Root>";
            byte[] bom = { 239, 187, 191 };
            string path = Path.Combine(dir, "project.xml");
            // The three leading bytes are written before the text and must survive the save
            // unchanged.
            File.WriteAllBytes(path, bom.Concat(Encoding.UTF8.GetBytes(text)).ToArray());

            ProjectFile file = ProjectFile.Load(path);
            string value = ReportFields.FormatNumber(12.5, 2);
            // An absent tag makes SetValue return false without touching the file.
            Assert.False(file.SetValue("Missing", value));
            Assert.True(file.SetValue("Tag", value));
            Assert.Equal(value, file.GetValue("Tag"));
            // Backup is taken before Save, so the backup file still holds the original text.
            string backup = file.Backup();
            file.Save(path);

            string written = Messages.CN() + "Tag" + Messages.bY() + value + Messages.aoW() + "Tag" + Messages.bY();
            // The expected bytes equal the original with only the marker replaced. Line ends, the
            // tab, spacing and the attribute stay as they were.
            Assert.Equal(bom.Concat(Encoding.UTF8.GetBytes(text.Replace(marker, written))).ToArray(), File.ReadAllBytes(path));
            Assert.Equal(text, File.ReadAllText(backup));
            // GetValue trims the element text, so "  keep  " reads as "keep".
            Assert.Equal("keep", ProjectFile.Load(path).GetValue("Other"));
        }

        [Fact]
        public void ReportAndParameterExportsWriteFilesThatReadBack()
        {
            var totals = new ReportFields.AreaAccumulator();
            totals.AddArea(Messages.jW(), 12.5);
            // The lookup returns null for every tag, so no stored value is found.
            List<TepFieldRow> fields = ReportFields.BuildTepRows(totals, new TepOptions(), tag => null);
            List<TepSpaceRow> spaces = Spaces();
            List<TepBreakdownRow> breakdown = TepBreakdownBuilder.BuildBreakdown(spaces, TepBreakdownMode.SectionAndFloor);

            // ExportFieldRows returns the path it wrote. Each CSV has one header line plus one
            // line per row.
            string fieldsCsv = TableExporter.ExportFieldRows(Path.Combine(dir, "tep.csv"), fields);
            TableExporter.ExportSpaceRows(Path.Combine(dir, "tep-spaces.csv"), spaces);
            TableExporter.ExportBreakdownRows(Path.Combine(dir, "tep-floors.csv"), breakdown);
            string[] lines = File.ReadAllLines(fieldsCsv);
            Assert.Equal(fields.Count + 1, lines.Length);
            Assert.StartsWith(Messages.ColCode() + Messages.CsvSeparator(), lines[0]);
            Assert.Equal(spaces.Count + 1, File.ReadAllLines(Path.Combine(dir, "tep-spaces.csv")).Length);
            Assert.Equal(breakdown.Count + 1, File.ReadAllLines(Path.Combine(dir, "tep-floors.csv")).Length);

            SectionReportBuilder report = SectionReportBuilder.Build(spaces);
            Assert.Equal(2, report.Columns.Count);
            string sheetPath = Path.Combine(dir, "sections.xlsx");
            report.WriteWorksheet(sheetPath, "Title " + Messages.CM() + " Host");
            string worksheet = ReadEntry(sheetPath, Messages.apv());
            // The title is passed with Messages.CM(), and the worksheet holds it with
            // Messages.Cm() in its place.
            Assert.Contains("Title " + Messages.Cm() + " Host", worksheet);
            // The worksheet holds Messages.aQY() three more times than there are report rows.
            Assert.Equal(3 + report.Rows.Count, Count(worksheet, Messages.aQY()));

            string parametersPath = Path.Combine(dir, "parameters.xlsx");
            ParameterExporter.WriteReport(parametersPath, fields);
            // The parameter report holds Messages.aQY() once per value that FillNumericValues
            // returns.
            Assert.Equal(ParameterExporter.FillNumericValues(fields).Count, Count(ReadEntry(parametersPath, Messages.apv()), Messages.aQY()));
            List<string> missing = ParameterExporter.GetMissingNames(ParameterExporter.FillNumericValues(fields));
            Assert.DoesNotContain(Messages.aoJ(), missing);
            Assert.Contains(Messages.afr(), missing);
        }

        private static string ReadEntry(string path, string name)
        {
            using (var zip = new ZipArchive(File.OpenRead(path)))
            using (var reader = new StreamReader(zip.GetEntry(name).Open()))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Counts non-overlapping occurrences by the length removed. For example, "abab" with "ab"
        /// gives (4 - 0) / 2 = 2.
        /// </summary>
        private static int Count(string text, string part) => (text.Length - text.Replace(part, "").Length) / part.Length;

        [Fact]
        public void ParameterFillerPreviewsThenAppliesInOneTransaction()
        {
            var doc = new Document();
            Level level = doc.Add(new Level { Name = "1" });
            // 2.5 m²: written as the integer 3, which a second run must then find already set.
            AddRoom(doc, level, 2.5 / 0.09290304).AddParameter("Площадь", 0);
            Room second = AddRoom(doc, level, 10.5 / 0.09290304);
            second.AddParameter(new Parameter(second, new InternalDefinition("Площадь") { DataType = SpecTypeId.Area }, 1d));
            var app = new UIApplication(doc);
            // The name has spaces around it and still matches "Площадь", so it is trimmed before
            // lookup.
            var request = new ParameterFiller.UpdateRequest { ParameterName = " Площадь ", Scope = ParameterFiller.UpdateScope.EntireProject };

            // ApplyChanges is false by default, so this call only previews. Both rooms are
            // pending, and the stored value stays 0.
            ParameterFiller.UpdateResult preview = ParameterFiller.UpdateParameter(app, request);
            Assert.Equal(2, preview.PendingCount);
            Assert.Equal(2, preview.PreviewLines.Count);
            Assert.False(preview.Applied);
            Assert.Equal(0, doc.Elements.OfType<Room>().First().LookupParameter("Площадь").AsInteger());

            request.ApplyChanges = true;
            ParameterFiller.UpdateResult applied = ParameterFiller.UpdateParameter(app, request);
            Assert.True(applied.Applied);
            Assert.Equal(2, applied.Updated);
            Assert.Equal(3, doc.Elements.OfType<Room>().First().LookupParameter("Площадь").AsInteger());
            // The double is stored in square feet. Converting it back gives 10.5 m² to nine
            // digits.
            Assert.Equal(10.5, SpaceTabulator.SquareFeetToSquareMeters(second.LookupParameter("Площадь").AsDouble()), 9);

            // A third run finds both values already set, so nothing is pending or applied.
            ParameterFiller.UpdateResult again = ParameterFiller.UpdateParameter(app, request);
            Assert.Equal(2, again.AlreadyMatched);
            Assert.Equal(0, again.PendingCount);
            Assert.False(again.Applied);
        }

        [Fact]
        public void RoomCodesFollowGroupTypeLoggiaFloorAndSummerFlags()
        {
            var loggia = new ReportFields.ApartmentInput { RusName = Messages.ms(), Fno = Messages.aHy(), IsFirstFloor = false, IsSummerRoom = true };
            // The same input gives Messages.jW() when IsSummerRoom is set and Messages.jX() when
            // it is not.
            Assert.Equal(new[] { Messages.jW() }, ReportFields.CollectRoomCodes(loggia, true));
            loggia.IsSummerRoom = false;
            Assert.Equal(new[] { Messages.jX() }, ReportFields.CollectRoomCodes(loggia, true));
            loggia.IsResidential = true;
            // With IsResidential set, a true flag yields no code, while false yields Messages.jX()
            // again.
            Assert.Empty(ReportFields.CollectRoomCodes(loggia, true));
            Assert.Equal(new[] { Messages.jX() }, ReportFields.CollectRoomCodes(loggia, false));

            var common = new ReportFields.ApartmentInput { RusName = Messages.mS(), IsFirstFloor = true };
            Assert.Equal(new[] { Messages.jz() }, ReportFields.CollectRoomCodes(common, true));
            // Spaces around Messages.anh() are trimmed, and it maps to two group codes.
            Assert.Equal(new[] { Messages.Kc(), Messages.aNQ() }, ReportFields.GetGroupCodes(" " + Messages.anh() + " "));
        }

        [Fact]
        public void StoredNumbersParseBackAndCompareWithinHalfAUnit()
        {
            var totals = new ReportFields.AreaAccumulator();
            totals.AddArea(Messages.jW(), 12.5);
            // The Messages.anL() value " 12,5 " has spaces and a comma, yet it equals the 12.5
            // total, so the Messages.jW() row gets Delta Messages.BD() and is written. The
            // Messages.anK() value 10 is read by the Messages.anJ() row, and 12.5 - 10 gives a
            // delta of 2.5.
            var stored = new Dictionary<string, string> { [Messages.anL()] = " 12,5 ", [Messages.anK()] = "10" };
            List<TepFieldRow> rows = ReportFields.BuildTepRows(totals, new TepOptions(), tag => stored.TryGetValue(tag, out string v) ? v : null);

            TepFieldRow same = rows.Single(r => r.Code == Messages.jW());
            Assert.Equal(Messages.BD(), same.Delta);
            Assert.True(same.Write);
            TepFieldRow sum = rows.Single(r => r.Code == Messages.anJ());
            Assert.Equal(Messages.Hu() + ReportFields.FormatNumber(2.5, 2), sum.Delta);
            // Messages.jX() has no stored value, so its row is marked TagMissing with status
            // Messages.aOO().
            TepFieldRow missing = rows.Single(r => r.Code == Messages.jX());
            Assert.True(missing.TagMissing);
            Assert.Equal(Messages.aOO(), missing.Status);
        }

        [Fact]
        public void SettingsStoreCarriesTheTepOptionsThroughLoadAndSave()
        {
            string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // XDG_CONFIG_HOME is pointed at the temporary directory so Load reads the file under
            // it. The old value is restored in finally.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            try
            {
                // The keys Load reads are string-table names, written here as key=value lines.
                string path = Path.Combine(dir, Messages.aw(), Messages.Fh());
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Messages.ajd() set to Messages.BD() gives IncludeZones false, Messages.aJq() set
                // to Messages.ay() gives ApartmentAreaWithSummer true, and the Messages.aJP()
                // value is split on '|' into ExcludedSourceKeys.
                File.WriteAllLines(path, new[]
                {
                    Messages.ajC() + "=/rules/tep.xml", Messages.aJw() + "=/rules/map.txt", Messages.ajd() + "=" + Messages.BD(),
                    Messages.aJq() + "=" + Messages.ay(), Messages.ajA() + "=Квартира", Messages.aJP() + "=/models/a.rvt|HOST",
                });
                SettingsStore store = SettingsStore.Load();
                Assert.Equal("/rules/tep.xml", store.TepRulesPath);
                Assert.Equal("Квартира", store.ApartmentParam);
                Assert.False(store.IncludeZones);
                Assert.True(store.ApartmentAreaWithSummer);
                Assert.Equal(new[] { "/models/a.rvt", "HOST" }, store.ExcludedSourceKeys);

                store.TotalFloorAreaAsSummer = true;
                // Save writes the current properties, including TotalFloorAreaAsSummer set after
                // loading. It uses different prefixes from the keys Load read and joins the
                // excluded keys with Messages.Cy().
                store.Save();
                string[] saved = File.ReadAllLines(path);
                Assert.Contains(Messages.ajS() + "/rules/tep.xml", saved);
                Assert.Contains(Messages.ajs() + "/rules/map.txt", saved);
                Assert.Contains(Messages.ajv() + Messages.ay(), saved);
                Assert.Contains(Messages.ajT() + Messages.BD(), saved);
                Assert.Contains(Messages.ajw() + Messages.ay(), saved);
                Assert.Contains(Messages.ajW() + "Квартира", saved);
                Assert.Contains(Messages.ajx() + "/models/a.rvt" + Messages.Cy() + "HOST", saved);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            }
        }
    }
}
