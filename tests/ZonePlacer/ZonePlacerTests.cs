/*
 * Tests the zone placer on a small model: two rooms side by side on one storey, with a second
 * level 10 ft above. SectionAnalyzer.AnalyzeLevelSection returns a TakeoffReport shaped by its
 * AreaMode. Interior gives one loop per room, Exterior gives the joined outline of the floor
 * plate, and each mode chooses which walls count. TakeoffSettings further decide whether openings
 * and hidden walls are taken. AreaUtils.FindPlanView locates the area plan for a scheme and level.
 * BuildAreas then redraws that plan's boundary lines from the Interior regions and places areas
 * only where none already stand.
 */
using System.Collections.Generic;
using System.Linq;
using ApartmentBuckets;
using App.Dialogs;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Xunit;

namespace IdsIfcValidator.Tests.ZonePlacer
{
    public class ZonePlacerTests
    {
        /// <summary>
        /// Returns a closed rectangle at z = 0 with its corners taken in order from (x0, y0), and
        /// edge i running to corner (i + 1) % 4.
        /// </summary>
        private static CurveLoop Rectangle(double x0, double y0, double x1, double y1)
        {
            var corners = new[] { new XYZ(x0, y0, 0), new XYZ(x1, y0, 0), new XYZ(x1, y1, 0), new XYZ(x0, y1, 0) };
            return CurveLoop.Create(Enumerable.Range(0, 4).Select(i => (Curve)Line.CreateBound(corners[i], corners[(i + 1) % 4])).ToList());
        }

        /// <summary>Level L1 at 0 and L2 at 10 ft; rooms A (4 x 5 ft) and B (3 x 5 ft) side by side on L1.</summary>
        private static (Document Doc, Level Level) TwoRooms()
        {
            var doc = new Document();
            Level level = doc.Add(new Level { Name = "L1", Elevation = 0 });
            doc.Add(new Level { Name = "L2", Elevation = 10 });
            // Room A spans x 0..4 and B spans x 4..7, both over y 0..5, so they share the edge x =
            // 4 and measure 20 and 15 sq ft.
            foreach (var (name, x0, x1) in new[] { ("A", 0.0, 4.0), ("B", 4.0, 7.0) })
            {
                Room room = doc.Add(new Room { LevelId = level.Id });
                room.Name = name;
                room.SetBoundary(new[] { Rectangle(x0, 0, x1, 5) });
            }
            return (doc, level);
        }

        /// <summary>
        /// Rounding is turned off so the asserts see unrounded areas.
        /// </summary>
        private static TakeoffSettings Settings() => new TakeoffSettings { RoundValues = false };

        [Fact]
        public void AnalysingALevelWithTwoRoomsGivesTheirLoopsAndAreas()
        {
            var (doc, level) = TwoRooms();

            TakeoffReport rooms = SectionAnalyzer.AnalyzeLevelSection(doc, level, AreaMode.Interior, Settings());
            Assert.Equal(new[] { "A", "B" }, rooms.Rooms.Select(r => r.Name));
            // Room areas are in square feet: 4 x 5 = 20 and 3 x 5 = 15.
            Assert.Equal(new[] { 20.0, 15.0 }, rooms.Rooms.Select(r => System.Math.Round(r.AreaSqFt, 6)));
            // A rectangle of straight edges tessellates to just its four corners.
            Assert.All(rooms.Rooms, r => Assert.Equal(4, SectionAnalyzer.TessellateLoopPoints(r.Boundary).Count));
            Assert.Equal(2, rooms.RoomCount);
            Assert.Equal(2, rooms.PrimaryIds.Count);
            // TotalArea is in square metres: 35 sq ft times 0.09290304 m² per sq ft gives
            // 3.2516064, checked to 9 places.
            Assert.Equal(35 * 0.09290304, rooms.TotalArea(), 9);

            // Exterior joins the rooms along their shared edge into one outline of the floor plate.
            TakeoffReport plate = SectionAnalyzer.AnalyzeLevelSection(doc, level, AreaMode.Exterior, Settings());
            LoopArea outline = Assert.Single(plate.Rooms);
            // The joined 7 x 5 outline equals the rooms' 20 + 15.
            Assert.Equal(35.0, outline.AreaSqFt, 6);
            Assert.False(plate.HasOpenEdges);
        }

        [Fact]
        public void BuildAreasDrawsTheBoundaryAndPlacesAreas()
        {
            var (doc, level) = TwoRooms();
            AreaScheme scheme = doc.Add(new AreaScheme { Name = "Gross" });
            ViewPlan plan = doc.Add(new ViewPlan { Name = "Area L1", AreaSchemeId = scheme.Id, LevelId = level.Id });
            // A boundary line already drawn in the area plan, which BuildAreas is expected to
            // remove.
            doc.Add(new ModelCurve { OwnerViewId = plan.Id, GeometryCurve = Line.CreateBound(XYZ.Zero, new XYZ(1, 0, 0)) }, BuiltInCategory.OST_AreaSchemeLines);
            // One area already stands in room B, another outside both rooms.
            doc.Add(new Area { LevelId = level.Id, AreaSchemeId = scheme.Id, Location = new LocationPoint(new XYZ(5.5, 2.5, 0)) });
            doc.Add(new Area { LevelId = level.Id, AreaSchemeId = scheme.Id, Location = new LocationPoint(new XYZ(20, 20, 0)) });

            // The plan is found from the scheme and level ids in their long form.
            Assert.Same(plan, AreaUtils.FindPlanView(doc, ElementIdConverter.ToLong(scheme.Id), ElementIdConverter.ToLong(level.Id)));
            List<LoopArea> regions = SectionAnalyzer.AnalyzeLevelSection(doc, level, AreaMode.Interior, Settings()).Rooms;
            AreaResult result = AreaUtils.BuildAreas(doc, plan, level, AreaMode.Interior, regions);

            Assert.True(result.Succeeded, result.ErrorMessage);
            Assert.Equal(1, result.DeletedCount);
            // Each room rectangle gives four edges, so 8 lines are drawn. The plan then holds
            // exactly 8, which confirms the old line is gone.
            Assert.Equal(8, result.LinesCreated);
            Assert.Equal(8, new FilteredElementCollector(doc, plan.Id).OfCategory(BuiltInCategory.OST_AreaSchemeLines).GetElementCount());
            // The area at (5.5, 2.5) lies in room B (x 4..7) and counts as existing. The area at
            // (20, 20) lies in neither room and is unmatched, so only room A needs a new area.
            Assert.Equal(1, result.ExistingAreas);
            Assert.Equal(1, result.UnmatchedAreas);
            Assert.Equal(1, result.CreatedAreas);
            // The test takes the last collected Area as the one BuildAreas placed.
            Area created = new FilteredElementCollector(doc).OfClass(typeof(Area)).Cast<Area>().Last();
            XYZ point = ((LocationPoint)created.Location).Point;
            // The new area's point must lie strictly inside room A's 0..4 by 0..5 rectangle.
            Assert.True(point.X > 0 && point.X < 4 && point.Y > 0 && point.Y < 5, point.ToString());
        }

        [Fact]
        public void ModeChoosesTheWallsAndOptionsChooseOpeningsAndHiddenOnes()
        {
            var (doc, level) = TwoRooms();
            WallType outside = doc.Add(new WallType { Name = "Outside", Function = WallFunction.Exterior });
            WallType inside = doc.Add(new WallType { Name = "Inside", Function = WallFunction.Interior });
            // The storey's walls share one box that spans the full height from z 0 to L2's
            // elevation of 10 ft.
            BoundingBoxXYZ storey = new BoundingBoxXYZ { Min = new XYZ(0, 0, 0), Max = new XYZ(7, 0.5, 10) };
            Wall front = doc.Add(new Wall { TypeId = outside.Id, LevelId = level.Id, BoundingBox = storey });
            Wall middle = doc.Add(new Wall { TypeId = inside.Id, LevelId = level.Id, BoundingBox = storey });
            Wall hidden = doc.Add(new Wall { TypeId = inside.Id, LevelId = level.Id, BoundingBox = storey });
            // A wall of the storey below that reaches 2 of its 10 ft into this one stays out at tolerance 0.5.
            doc.Add(new Wall { TypeId = inside.Id, BoundingBox = new BoundingBoxXYZ { Min = new XYZ(0, 0, -8), Max = new XYZ(7, 0.5, 2) } });
            // The door is hosted in the exterior wall, so the Interior run below counts no opening
            // even with openings included.
            doc.Add(new FamilyInstance { Host = front, BoundingBox = new BoundingBoxXYZ { Min = new XYZ(1, 0, 0), Max = new XYZ(2, 0.5, 7) } }, BuiltInCategory.OST_Doors);
            doc.ActiveView = doc.Add(new ViewPlan { Name = "L1" });
            // Hiding this wall in the active view is what lets the Interior run count it as
            // hidden.
            doc.ActiveView.HiddenElementIds.Add(hidden.Id);

            TakeoffReport exterior = SectionAnalyzer.AnalyzeLevelSection(doc, level, AreaMode.Exterior, Settings());
            // Exterior takes only the front wall and its door. The wall reaching up from below is
            // counted as below tolerance.
            Assert.Equal((1, 1, 1), (exterior.WallCount, exterior.OpeningCount, exterior.BelowToleranceCount));
            Assert.Equal(ElementIdConverter.ToLong(front.Id), exterior.ElementIds[0]);
            // Hidden walls are excluded here but still counted, so the hidden interior wall shows
            // up only in HiddenCount.
            TakeoffReport interior = SectionAnalyzer.AnalyzeLevelSection(doc, level, AreaMode.Interior, new TakeoffSettings { IncludeOpenings = true, IncludeHidden = false });
            Assert.Equal((1, 0, 1), (interior.WallCount, interior.OpeningCount, interior.HiddenCount));
            Assert.Equal(ElementIdConverter.ToLong(middle.Id), interior.ElementIds[0]);
            TakeoffReport all = SectionAnalyzer.AnalyzeLevelSection(doc, level, AreaMode.All, new TakeoffSettings { IncludeOpenings = false });
            // All takes the three walls on L1 whatever their function, and with openings off the
            // door is not counted.
            Assert.Equal((3, 0), (all.WallCount, all.OpeningCount));
        }
    }
}
