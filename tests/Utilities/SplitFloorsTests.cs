/*
 * Tests how FloorHelper splits floors and describes their outlines. RecreateFloors replaces a
 * floor whose sketch holds two separate outlines with two new floors on the same level.
 * GetFloorInfos groups a floor's loops into boundaries, attaching a hole to the outline around it
 * and leaving an island as its own boundary. The second test then feeds that description into a
 * SplitFloorRow for the dialog. The helpers build axis-aligned square loops and a floor on a
 * freshly added level and type.
 */
using System.Collections.Generic;
using System.Linq;
using App.Dialogs;
using Autodesk.Revit.DB;
using IdsIfcValidator.Utilities;
using Xunit;

namespace IdsIfcValidator.Tests.Utilities
{
    public class SplitFloorsTests
    {
        /// <summary>
        /// Builds a closed square at z = 0 from four bound lines, joining corner i to corner (i +
        /// 1) % 4 so that the last edge returns to the start.
        /// </summary>
        private static CurveLoop Square(double x, double y, double size)
        {
            var corners = new[] { new XYZ(x, y, 0), new XYZ(x + size, y, 0), new XYZ(x + size, y + size, 0), new XYZ(x, y + size, 0) };
            return CurveLoop.Create(Enumerable.Range(0, 4).Select(i => (Curve)Line.CreateBound(corners[i], corners[(i + 1) % 4])).ToList());
        }

        /// <summary>
        /// Each call adds its own level L1 and type Slab 200, which the tests later read back by
        /// name.
        /// </summary>
        private static Floor AddFloor(Document doc, params CurveLoop[] loops)
        {
            var level = doc.Add(new Level { Name = "L1" });
            var type = doc.Add(new ElementType { Name = "Slab 200" });
            return Floor.Create(doc, loops, type.Id, level.Id);
        }

        [Fact]
        public void FloorWithTwoOutlinesBecomesTwoFloors()
        {
            var doc = new Document();
            Floor source = AddFloor(doc, Square(0, 0, 10), Square(20, 0, 5));
            var log = new List<string>();

            ZoneCounts counts = FloorHelper.RecreateFloors(doc, new List<long> { source.Id.Value }, true, log.Add);

            // One floor was split into two new floors and the source was deleted, so the source
            // element is no longer valid.
            Assert.Equal((1, 2, 1), (counts.Split, counts.Created, counts.Deleted));
            Assert.False(source.IsValidObject);
            var created = counts.CreatedIds.Select(id => (Floor)doc.GetElement(new ElementId(id))).ToList();
            // Both replacements keep the source floor's level.
            Assert.Equal(new[] { "L1", "L1" }, created.Select(f => doc.GetElement(f.LevelId).Name));
            // Each new floor holds only one of the two outlines.
            Assert.Equal(new[] { 1, 1 }, FloorHelper.GetFloorInfos(doc, created).Select(info => info.Boundaries.Count));
        }

        [Fact]
        public void HoleJoinsItsOutlineAndIslandStandsAlone()
        {
            var doc = new Document();
            // Loops: a 10 x 10 outline, a 4 x 4 square inside it at (3, 3) forming a hole, and a 2
            // x 2 island at (20, 0) outside it.
            Floor floor = AddFloor(doc, Square(0, 0, 10), Square(3, 3, 4), Square(20, 0, 2));
            // The floors are collected from the active view, so the test sets one.
            doc.ActiveView = doc.Add(new ViewPlan { Name = "Plan" });

            ZoneGroup info = FloorHelper.GetFloorInfos(doc, FloorHelper.GetFloorsInView(doc, doc.ActiveView)).Single();

            Assert.Equal((3, 2), (info.LoopCount, info.Boundaries.Count));
            // The outline boundary carries the hole as its one extra loop, and the island carries
            // none.
            Assert.Equal(new[] { 1, 0 }, info.Boundaries.Select(b => b.Loops.Count));
            // In square feet the area is 100 - 16 + 4 = 88: the outline minus the hole plus the
            // island. Dividing by the constant gives the expected TotalArea, compared to 6 decimal
            // places.
            Assert.Equal((100 - 16 + 4) / FloorHelper.SquareMetersToSquareFeet, info.TotalArea, 6);
            var row = new SplitFloorRow(info);
            // With two boundaries, the row reports that it can be split and starts checked.
            Assert.True(row.CanSplit && row.IsChecked);
            Assert.Equal(("Slab 200", "L1", floor.Id.Value), (row.TypeName, row.LevelName, row.Id));
        }
    }
}
