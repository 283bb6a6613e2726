/*
 * Exercises the room-classification flow from start to finish. Rooms placed in a Document are
 * collected into RoomRecord lists and grouped into RoomGroupRow rows. A RoomMatcher built from a
 * rules file matches each row, and RoomCollector.WriteParameters writes the chosen code back to
 * the rooms. A second test records a manual pick with RoomGroups.Learn, then checks that it is
 * saved to the file and later found as a dictionary rule. Each instance calls
 * ClassifierInput.Prepare before any matching and works in its own temporary directory, which
 * Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ApartmentValidation;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using IdsIfcValidator.RoomClassifier;
using Xunit;
using Messages = Localization.Messages;

namespace IdsIfcValidator.Tests.RoomClassifier
{
    public class ClassifierJobTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps one test's rules file away from another's. The directory
        /// is only created by the code under test, so Dispose checks that it exists before
        /// deleting.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "ids-classifier-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Prepare runs under a lock and only once per process, so every instance sees the same
        /// rewritten code list and rules.
        /// </summary>
        public ClassifierJobTests() => ClassifierInput.Prepare();

        public void Dispose()
        {
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Without withCode the element gets only the group parameter and no target parameters,
        /// which is what makes its row unwritable further down.
        /// </summary>
        private static T Place<T>(Document doc, T room, string name, string group, bool withCode) where T : SpatialElement
        {
            room.Location = new LocationPoint(XYZ.Zero);
            doc.Add(room).Name = name;
            room.AddParameter(Messages.Qi(), group);
            if (withCode)
            {
                room.AddParameter(Messages.acu(), string.Empty);
                room.AddParameter(Messages.acV(), string.Empty);
            }
            return room;
        }

        [Fact]
        public void RoomsAreCollectedGroupedMatchedAndTheCodeWritten()
        {
            var doc = new Document();
            // The two kitchens differ by a trailing space and by group text ("12" and "кв 12"),
            // yet the asserts expect one row counting both.
            Room first = Place(doc, new Room(), "Кухня", "12", true);
            Place(doc, new Room(), "Кухня ", "кв 12", true);
            // This room is added without Place, so it has no location and no parameters. With four
            // elements and three records expected, it is the one the collector leaves out.
            doc.Add(new Room()).Name = "Кухня";
            // The Space gets no code parameters, so its row reports
            // Messages.StatusMissingParameter() and CanWrite is false.
            Place(doc, new Space(), "Коридор", "МОП", false);
            var config = new ParameterConfig();
            RoomMatcher matcher = RoomGroups.CreateMatcher(Path.Combine(_dir, "rules.txt"), out _);

            List<RoomRecord> records = RoomCollector.Collect(doc, null, null, RoomCollector.CollectMode.Document, config);
            List<RoomGroupRow> rows = RoomGroups.Build(records, matcher, false);

            Assert.Equal(3, records.Count);
            Assert.Equal(2, rows.Count);
            RoomGroupRow kitchen = rows.Single(r => r.Name == "Кухня");
            Assert.Equal(2, kitchen.Count);
            Assert.Equal(RoomScope.Apartment, kitchen.GetScope());
            // "aBq.1" is the first line Prepare wrote, and its name part "кухня" matches "Кухня"
            // without regard to case.
            Assert.Equal("aBq.1", kitchen.Code);
            Assert.True(kitchen.IsChecked);
            RoomGroupRow corridor = rows.Single(r => r.Name == "Коридор");
            Assert.False(corridor.CanWrite);
            Assert.Equal(Messages.StatusMissingParameter(), corridor.Status);

            // UpdatedCount is 2 because both rooms of the kitchen row are written. The corridor
            // space has nowhere to put a code.
            RoomCollector.WriteResult result = RoomCollector.WriteParameters(doc, RoomGroups.WriteItems(rows), config);

            Assert.Equal(2, result.UpdatedCount);
            Assert.Equal("aBq.1", first.LookupParameter(Messages.acu()).AsString());
            // The second parameter receives the name part after '|' of the matched code-list line,
            // not the room's own name.
            Assert.Equal("кухня", first.LookupParameter(Messages.acV()).AsString());
        }

        [Fact]
        public void ManualPickIsAppliedLearntAndSaved()
        {
            string path = Path.Combine(_dir, "rules.txt");
            RoomMatcher matcher = RoomGroups.CreateMatcher(path, out RoomScopeTable table);
            // "Холл" matches no prepared name or rule, so the first Build leaves the row without
            // an entry.
            var rooms = new List<RoomRecord> { new RoomRecord { ElementKey = 5, RoomName = "Холл", ZoneCode = string.Empty, HasZoneParameter = true } };
            RoomGroupRow row = RoomGroups.Build(rooms, matcher, false).Single();
            Assert.Null(row.GetMsskEntry());

            // Learn both assigns the PE.1 catalog entry to the row and adds a rule to the table,
            // which the matcher then uses and which is saved to path.
            RoomGroups.Learn(row, matcher.GetCatalog().FindEntry("PE.1"), matcher, table, false);

            Assert.Equal(MatchSource.Manual, row.GetMatchSource());
            Assert.True(row.IsChecked);
            // Rebuilding the same records through the same matcher now finds the learnt rule, so
            // the source changes from Manual to Dictionary.
            RoomGroupRow again = RoomGroups.Build(rooms, matcher, false).Single();
            Assert.Equal("PE.1", again.Code);
            Assert.Equal(MatchSource.Dictionary, again.GetMatchSource());
            // Save joins the fields with Messages.Nz(), which Load reads back by splitting on tab.
            Assert.Contains("dwхоллdw" + Messages.Nz() + "PE.1" + Messages.Nz(), File.ReadAllText(path));
        }
    }
}
