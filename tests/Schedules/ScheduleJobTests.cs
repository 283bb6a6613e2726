/*
 * Covers schedule planning, creation, export and mapping. ScheduleBuilder.CreateEntries plans one
 * ScheduleEntry per category, and one per area scheme for areas.
 * ScheduleFieldPopulator.PopulateSchedules binds missing shared parameters and creates the chosen
 * schedules inside a transaction the caller opens. ScheduleExporter.ExportSchedules writes
 * existing schedules into one xlsx workbook. ScheduleMapper.MapAll resolves parameter codes
 * through a ValueMap, with flat links taking priority over nested ones. Model builds the shared
 * document: two rooms, one wall, a railing element, two area schemes with one area in "Gross", an
 * existing room schedule and a room binding for Messages.KR().
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ApartmentBuckets;
using ApartmentValidation;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Xunit;
using Messages = Localization.Messages;

namespace IdsIfcValidator.Tests.Schedules
{
    public class ScheduleJobTests
    {
        private static Document Model(out AreaScheme gross)
        {
            var doc = new Document();
            doc.Add(new Room { Location = new LocationPoint(XYZ.Zero) });
            doc.Add(new Room { Location = new LocationPoint(XYZ.Zero) });
            doc.Add(new Wall());
            doc.Add(new Element(), BuiltInCategory.OST_RailingSystem);
            gross = doc.Add(new AreaScheme { Name = "Gross" });
            doc.Add(new AreaScheme { Name = "Apartments" });
            doc.Add(new Area { AreaSchemeId = gross.Id });
            // This existing schedule makes the rooms entry report HasViewSchedule, and it makes
            // the rooms outcome fail with ScheduleAlreadyExists later.
            ViewSchedule.CreateSchedule(doc, new ElementId(BuiltInCategory.OST_Rooms)).Name = Messages.aGQ();
            var rooms = new CategorySet();
            rooms.Insert(Category.GetCategory(doc, BuiltInCategory.OST_Rooms));
            // Because Messages.KR() is already bound to rooms, it is neither listed as missing for
            // rooms nor created again as a shared parameter.
            doc.ParameterBindings.Insert(new InternalDefinition(Messages.KR()), new InstanceBinding(rooms));
            return doc;
        }

        [Fact]
        public void EntriesArePlannedPerCategoryAndAreaScheme()
        {
            List<ScheduleEntry> entries = ScheduleBuilder.CreateEntries(Model(out AreaScheme gross), null);

            ScheduleEntry rooms = entries.Single(e => e.Category == BuiltInCategory.OST_Rooms);
            Assert.Equal(2, rooms.ElementCount);
            Assert.True(rooms.HasViewSchedule);
            Assert.DoesNotContain(rooms.MissingParameters, p => p.ResolvedCode == Messages.KR());
            Assert.Contains(rooms.MissingParameters, p => p.ResolvedCode == Messages.acu());
            ScheduleEntry[] areas = entries.Where(e => e.Category == BuiltInCategory.OST_Areas).ToArray();
            // Area entries are named by prefix, separator and scheme name, ordered "Apartments"
            // then "Gross". Their counts 0 and 1 follow the single area placed in Gross.
            Assert.Equal(new[] { Messages.aGq() + Messages.ScheduleNameSeparator() + "Apartments", Messages.aGq() + Messages.ScheduleNameSeparator() + "Gross" }, areas.Select(a => a.Name));
            Assert.Equal(new[] { 0, 1 }, areas.Select(a => a.ElementCount));
            Assert.Equal(1, entries.Single(e => e.Category == BuiltInCategory.OST_Walls).ElementCount);
            Assert.Equal(BuiltInCategory.OST_RailingSystem, entries.Single(e => e.Config.Name == Messages.agb()).Category);
        }

        [Fact]
        public void TickedSchedulesAreCreatedWithTheirFieldsAfterBindingSharedParameters()
        {
            Document doc = Model(out _);
            List<ScheduleEntry> entries = ScheduleBuilder.CreateEntries(doc, null);
            ScheduleEntry walls = entries.Single(e => e.Category == BuiltInCategory.OST_Walls);
            ScheduleEntry rooms = entries.Single(e => e.Category == BuiltInCategory.OST_Rooms);

            ScheduleBatchResult result;
            using (var transaction = new Transaction(doc, "schedules"))
            {
                transaction.Start();
                // The test opens and commits the transaction itself; PopulateSchedules runs inside
                // it.
                result = ScheduleFieldPopulator.PopulateSchedules(doc, new[] { walls, rooms }, true, null);
                transaction.Commit();
            }

            Assert.Null(result.SharedParameters.Error);
            Assert.Empty(result.SharedParameters.Failures);
            Assert.Contains(Messages.acu(), result.SharedParameters.Created);
            Assert.DoesNotContain(Messages.KR(), result.SharedParameters.Created);
            Assert.Equal(1, result.CreatedCount);
            // Outcomes follow input order: walls at 0, rooms at 1. Rooms already has a schedule,
            // so only one schedule is created.
            Assert.Equal(Messages.ScheduleAlreadyExists(), result.Outcomes[1].Error);
            Assert.Equal(walls.Parameters.Select(p => p.ResolvedCode).Where(c => c != Messages.KR()), result.Outcomes[0].UsedFields);
            // Messages.KR() is bound only to rooms, so the walls schedule cannot find it. It is
            // reported with FieldNotFoundSuffix and left out of UsedFields, which is why the field
            // count is Parameters.Count - 1.
            Assert.Equal(new[] { Messages.KR() + Messages.FieldNotFoundSuffix() }, result.Outcomes[0].MissingFields);
            ViewSchedule created = doc.Elements.OfType<ViewSchedule>().Single(v => v.Name == walls.Name);
            Assert.Equal(walls.Parameters.Count - 1, created.Definition.GetFieldCount());
            Assert.False(created.Definition.IsItemized);

            Wall wall = doc.Elements.OfType<Wall>().Single();
            // Each wall parameter is set to its own name plus "=", so any cell text can be traced
            // back to the parameter that supplied it.
            foreach (Parameter p in wall.Parameters) p.Set(p.Definition.Name + "=");
            // The last field with an invalid ParameterId is taken. Its cell in body row 1 must
            // equal the wall parameter looked up by that field's name.
            int column = Enumerable.Range(0, created.Definition.GetFieldCount()).Last(i => created.Definition.GetField(i).ParameterId == ElementId.InvalidElementId);
            Assert.Equal(wall.LookupParameter(created.Definition.GetField(column).GetName()).AsString(), created.GetCellText(SectionType.Body, 1, column));
        }

        [Fact]
        public void ExistingSchedulesAreExportedToOneWorkbook()
        {
            var doc = new Document();
            doc.Add(new Room { Location = new LocationPoint(XYZ.Zero) }).AddParameter("Finish", "Plaster");
            ViewSchedule schedule = ViewSchedule.CreateSchedule(doc, new ElementId(BuiltInCategory.OST_Rooms));
            // The schedule name carries SngSheetPrefix. The workbook holds "RoomSheet" but not the
            // prefix, so the export strips it from the sheet name.
            schedule.Name = Messages.SngSheetPrefix + "RoomSheet";
            schedule.Definition.AddField(schedule.Definition.GetSchedulableFields().Single(f => f.GetName(doc) == "Finish"));
            // A walls schedule with no fields produces the single problem and no table. TableCount
            // and RowCount of 1 come from the one room.
            ViewSchedule empty = ViewSchedule.CreateSchedule(doc, new ElementId(BuiltInCategory.OST_Walls));
            string path = Path.Combine(Path.GetTempPath(), "ids-schedules-" + Guid.NewGuid().ToString("N") + ".xlsx");

            try
            {
                ScheduleExporter.ExportResult result = ScheduleExporter.ExportSchedules(doc, new[] { schedule, empty }, path);

                Assert.Equal(1, result.TableCount);
                Assert.Equal(1, result.RowCount);
                Assert.Single(result.Problems);
                using (var zip = new ZipArchive(File.OpenRead(path)))
                {
                    // Every zip entry's text is joined so the assertions search the whole workbook
                    // at once.
                    string text = string.Concat(zip.Entries.Select(e => new StreamReader(e.Open()).ReadToEnd()));
                    Assert.Contains("RoomSheet", text);
                    Assert.DoesNotContain(Messages.SngSheetPrefix, text);
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void MapperTakesFlatLinksBeforeNestedOnesAndKeepsKeysOtherwise()
        {
            ScheduleConfig rooms = CategoryRegistry.Categories[0];
            // The rule key is built from the category label minus RuleKeyStrip and normalized by
            // ToRuleKey. These must match the keys MapAll uses, or no map entry would apply.
            string ruleKey = ApartmentValidation.TextNormalizer.ToRuleKey(rooms.Label.Replace(Messages.RuleKeyStrip, Messages.Empty()));
            var map = new ValueMap();
            // Messages.acu() is mapped both here ("FLAT") and in Nested ("NESTED"). The assert
            // shows the flat link wins, with kind MatchMapped.
            map.Flat[ValueMap.MakeKey(ruleKey, Messages.afB().ToUpperInvariant(), Messages.acu().ToUpperInvariant())] = "FLAT";
            map.Nested[ruleKey] = new Dictionary<string, string> { [Messages.acu().ToUpperInvariant()] = "NESTED", [Messages.KR().ToUpperInvariant()] = "flat" };

            List<MappingResult> results = ScheduleMapper.MapAll(rooms, map);

            MappingResult code = results.Single(r => r.Source.Key == Messages.acu());
            Assert.Equal("FLAT", code.ResolvedCode);
            Assert.Equal(Messages.MatchMapped, code.MatchKind);
            // The nested entry mapping Messages.KR() to "flat" leads MapAll to leave that
            // parameter out of the results.
            Assert.DoesNotContain(results, r => r.Source.Key == Messages.KR());
            // Messages.acV() has no entry in either map, so it keeps its key with MatchDefault.
            Assert.Equal(Messages.MatchDefault, results.Single(r => r.Source.Key == Messages.acV()).MatchKind);
        }
    }
}
