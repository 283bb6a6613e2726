/*
 * Reads one level as a section of the model: the rooms placed on the level, and the walls, floors
 * and openings whose height lies between this level and the next one up by at least the
 * settings' tolerance share. AnalyzeLevelSection turns the rooms' boundaries into outline loops
 * with holes: one outline per room, or in exterior mode the rooms joined along their shared
 * edges into the outlines of the whole floor plate. The measuring methods behind the diagnostics
 * service treat each element as the box its bounding box spans, and report counts, volumes and
 * plan areas of those boxes and of their union. Lengths stay in Revit feet inside; the measures
 * leave in metres.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ApartmentBuckets;
using Autodesk.Revit.DB;
using Messages = Localization.Messages;

namespace App.Dialogs
{
    internal static class SectionAnalyzer
    {
        private const double FeetToMeters = 0.3048, SquareFeetToSquareMeters = 0.09290304, CubicFeetToCubicMeters = 0.028316846592;

        /// <summary>Points closer than this (feet) are one point, as in AreaUtils.</summary>
        private const double JoinTolerance = 0.01;

        internal sealed class OpeningReport
        {
            public int OpeningCount, OpeningSolidCount, PieceCount, FailedUnionCount, DownwardFaceCount, LoopCount;
            public double TotalVolumeM3, UnionVolumeM3, ExtrusionBaseArea;
            public readonly List<string> Notes = new List<string>();
        }

        internal sealed class OffsetResult
        {
            public double OffsetMillimeters, VolumeM3, BaseArea, CutArea, OverlapArea;
            public int SolidCount, FailedUnionCount, LoopCount, DownwardFaceCount;
            public string Notes = Messages.e();
        }

        internal sealed class OffsetReport
        {
            public readonly List<OffsetResult> OffsetResults = new List<OffsetResult>();
            public int BaseSolidCount, WallSolidCount, FailedUnionCount;
            public double VolumeM3;
        }

        /// <summary>The loop as a closed polygon without the repeated end point; empty for null.</summary>
        public static List<XYZ> TessellateLoopPoints(CurveLoop loop)
        {
            return loop == null ? new List<XYZ>() : FloorHelper.SamplePoints(FloorHelper.GetCurves(loop));
        }

        /// <summary>
        /// Counters: RoomCount rooms read, WallCount walls of the mode, UnreadableRoomCount rooms
        /// whose boundary could not be read, OpeningCount openings in those walls, OutlineCount
        /// outlines, HoleCount holes, UnenclosedRoomCount rooms not placed or not enclosed,
        /// HiddenCount hidden elements left out, BelowToleranceCount walls and openings reaching
        /// into the section by less than the tolerance share.
        /// </summary>
        public static TakeoffReport AnalyzeLevelSection(Document doc, Level level, AreaMode mode, TakeoffSettings settings)
        {
            if (doc == null || level == null) throw new ArgumentNullException(doc == null ? nameof(doc) : nameof(level));
            settings = settings ?? new TakeoffSettings();
            TakeoffReport report = new TakeoffReport { Title = level.Name ?? Messages.e(), Tolerance = settings.Tolerance };
            View view = doc.ActiveView;
            double top = NextLevelElevation(doc, level);
            // Exterior outlines run along the wall centre lines, where neighbouring rooms meet;
            // room outlines run along the finish faces.
            SpatialElementBoundaryLocation location = mode == AreaMode.Exterior ? SpatialElementBoundaryLocation.Center : SpatialElementBoundaryLocation.Finish;
            List<CurveLoop> allLoops = new List<CurveLoop>();
            foreach (SpatialElement room in RoomsOnLevel(doc, level))
            {
                if (IsLeftOutAsHidden(room, view, settings)) { report.HiddenCount++; continue; }
                List<CurveLoop> loops = ReadRoomLoops(room, location, level.Elevation, report);
                if (loops == null) continue;
                report.RoomCount++;
                report.PrimaryIds.Add(ElementIdConverter.ToLong(room.Id));
                report.CountPrimary(room.Name ?? Messages.e());
                allLoops.AddRange(loops);
                if (mode == AreaMode.Exterior) continue;
                foreach (RoomBoundary component in FloorHelper.GroupLoops(loops))
                    report.Rooms.Add(ToLoopArea(component, room.Name, settings.RoundValues));
            }
            if (mode == AreaMode.Exterior)
            {
                List<CurveLoop> outlines = MergeOutlines(allLoops, level.Elevation, out int open);
                foreach (RoomBoundary component in FloorHelper.GroupLoops(outlines))
                    report.Rooms.Add(ToLoopArea(component, Messages.e(), settings.RoundValues));
                // Edges that could not be closed into an outline leave the plate's outline open.
                report.HasOpenEdges = open > 0;
                if (open > 0) report.Notes.Add(Messages.SectionOpenEdgesPrefix() + open.ToString(CultureInfo.InvariantCulture));
            }

            HashSet<long> wallIds = new HashSet<long>();
            foreach (Wall wall in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Walls).WhereElementIsNotElementType().OfType<Wall>())
            {
                if (!TakeForSection(wall, level, top, view, settings, report)) continue;
                WallType type = doc.GetElement(wall.GetTypeId()) as WallType;
                if (!MatchesMode(type, mode)) continue;
                report.WallCount++;
                wallIds.Add(ElementIdConverter.ToLong(wall.Id));
                report.ElementIds.Add(ElementIdConverter.ToLong(wall.Id));
                report.CountSecondary(type?.Name ?? wall.Name ?? Messages.e());
            }
            if (settings.IncludeOpenings)
            {
                foreach (FamilyInstance opening in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).OfType<FamilyInstance>())
                {
                    // Openings follow their host wall, so the mode's wall filter applies to them.
                    if (!IsOpening(opening) || opening.Host == null || !wallIds.Contains(ElementIdConverter.ToLong(opening.Host.Id))) continue;
                    if (!TakeForSection(opening, level, top, view, settings, report)) continue;
                    report.OpeningCount++;
                    report.ElementIds.Add(ElementIdConverter.ToLong(opening.Id));
                    report.CountSecondary(opening.Category?.Name ?? Messages.e());
                }
            }

            report.OutlineCount = report.Rooms.Count;
            report.HoleCount = report.Rooms.Sum(room => room.Loops.Count);
            for (int i = 0; i < report.Rooms.Count; i++)
            {
                LoopArea room = report.Rooms[i];
                report.Tags.Add((i + 1).ToString(CultureInfo.InvariantCulture) + '\t' + room.Name + '\t' + (room.AreaSqFt * SquareFeetToSquareMeters).ToString(@"0.00", CultureInfo.InvariantCulture) + '\t' + room.Loops.Count.ToString(CultureInfo.InvariantCulture));
            }
            return report;
        }

        /// <summary>
        /// Exterior takes the walls whose type has the exterior function, Interior all others, All
        /// every wall; a wall without a readable type counts as interior.
        /// </summary>
        internal static bool MatchesMode(WallType type, AreaMode mode)
        {
            bool exterior = type != null && type.Function == WallFunction.Exterior;
            return mode == AreaMode.All || (mode == AreaMode.Exterior) == exterior;
        }

        /// <summary>
        /// The floor-plate outlines of the rooms whose height reaches the clearance, as point
        /// lists; count is the number of rooms taken. RoundValues rounds the points to millimetres.
        /// </summary>
        public static List<List<XYZ>> FloorPlateOutlines(Document doc, Level level, double clearanceFeet, TakeoffSettings settings, out int count)
        {
            count = 0;
            settings = settings ?? new TakeoffSettings();
            List<CurveLoop> loops = new List<CurveLoop>();
            TakeoffReport scratch = new TakeoffReport();
            foreach (SpatialElement room in RoomsOnLevel(doc, level))
            {
                BoundingBoxXYZ box = BoundingBoxOf(room);
                if (box != null && box.Max.Z - level.Elevation < clearanceFeet) continue;
                List<CurveLoop> roomLoops = ReadRoomLoops(room, SpatialElementBoundaryLocation.Center, level.Elevation, scratch);
                if (roomLoops == null) continue;
                count++;
                loops.AddRange(roomLoops);
            }
            List<List<XYZ>> result = new List<List<XYZ>>();
            foreach (CurveLoop loop in MergeOutlines(loops, level.Elevation, out int open))
            {
                List<XYZ> points = TessellateLoopPoints(loop);
                if (settings.RoundValues)
                    points = points.Select(p => new XYZ(Math.Round(p.X * 304.8) / 304.8, Math.Round(p.Y * 304.8) / 304.8, p.Z)).ToList();
                result.Add(points);
            }
            return result;
        }

        /// <summary>Share of the element's height inside the level's section and its bottom and top above the level, in metres.</summary>
        public static string DescribeElementAtLevel(Document doc, Element element, Level level)
        {
            BoundingBoxXYZ box = BoundingBoxOf(element);
            if (box == null)
                return Messages.SectionSharePrefix() + (ElementIdConverter.ToLong(element.LevelId) == ElementIdConverter.ToLong(level.Id) ? 1 : 0).ToString(CultureInfo.InvariantCulture);
            double share = Share(box.Min.Z, box.Max.Z, level.Elevation, NextLevelElevation(doc, level));
            return Messages.SectionSharePrefix() + share.ToString(@"0.###", CultureInfo.InvariantCulture)
                + Messages.SectionBottomPrefix() + ((box.Min.Z - level.Elevation) * FeetToMeters).ToString(@"0.###", CultureInfo.InvariantCulture)
                + Messages.SectionTopPrefix() + ((box.Max.Z - level.Elevation) * FeetToMeters).ToString(@"0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Measures the openings among the given elements and those hosted by them: each box grown
        /// by the margin in plan, boxes thinner than minSize left out, then pieces (boxes joined
        /// where they touch), plan loops, exposed bottom faces, volumes and the union's plan area.
        /// </summary>
        public static OpeningReport MeasureOpenings(Document doc, List<long> ids, double marginFeet, double minSizeFeet)
        {
            OpeningReport report = new OpeningReport();
            List<Element> openings = new List<Element>();
            List<FamilyInstance> instances = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).OfType<FamilyInstance>().ToList();
            foreach (long id in ids)
            {
                Element element = doc.GetElement(ElementIdConverter.ToElementId(id));
                if (element == null) { report.Notes.Add(Messages.SectionMissingPrefix() + id.ToString(CultureInfo.InvariantCulture)); continue; }
                if (IsOpening(element) && !openings.Contains(element)) openings.Add(element);
                foreach (FamilyInstance instance in instances)
                    if (instance.Host != null && instance.Host.Id == element.Id && IsOpening(instance) && !openings.Contains(instance)) openings.Add(instance);
            }
            report.OpeningCount = openings.Count;
            List<double[]> boxes = new List<double[]>();
            foreach (Element opening in openings)
            {
                BoundingBoxXYZ box = BoundingBoxOf(opening);
                if (box == null) { report.FailedUnionCount++; continue; }
                double[] b = { box.Min.X - marginFeet, box.Min.Y - marginFeet, box.Min.Z, box.Max.X + marginFeet, box.Max.Y + marginFeet, box.Max.Z };
                if (Math.Min(b[3] - b[0], Math.Min(b[4] - b[1], b[5] - b[2])) < minSizeFeet)
                {
                    report.Notes.Add(Messages.SectionSmallPiecePrefix() + ElementIdConverter.ToLong(opening.Id).ToString(CultureInfo.InvariantCulture));
                    continue;
                }
                report.OpeningSolidCount++;
                report.TotalVolumeM3 += (b[3] - b[0]) * (b[4] - b[1]) * (b[5] - b[2]) * CubicFeetToCubicMeters;
                boxes.Add(b);
            }
            report.UnionVolumeM3 = UnionVolume(boxes, double.MinValue, double.MaxValue) * CubicFeetToCubicMeters;
            report.PieceCount = CountGroups(boxes, true);
            report.LoopCount = CountGroups(boxes, false);
            // A bottom face is exposed unless it lies inside another box.
            report.DownwardFaceCount = boxes.Count(b => !boxes.Any(o => o != b && o[0] <= b[0] && o[1] <= b[1] && o[3] >= b[3] && o[4] >= b[4] && o[2] < b[2] && o[5] >= b[2]));
            report.ExtrusionBaseArea = UnionArea(boxes) * SquareFeetToSquareMeters;
            return report;
        }

        /// <summary>
        /// Measures the floors (base solids) and walls of the level's section as boxes, then cuts
        /// them with horizontal planes every 500 mm (100 mm when fineSteps) from the level up to
        /// the next level, starting 1000 mm below the level when belowLevel.
        /// </summary>
        public static OffsetReport MeasureLevelVolumes(Document doc, Level level, TakeoffSettings settings, bool belowLevel, bool fineSteps)
        {
            settings = settings ?? new TakeoffSettings();
            OffsetReport report = new OffsetReport();
            View view = doc.ActiveView;
            double top = NextLevelElevation(doc, level);
            TakeoffReport scratch = new TakeoffReport();
            List<double[]> boxes = new List<double[]>();
            foreach (BuiltInCategory category in new[] { BuiltInCategory.OST_Floors, BuiltInCategory.OST_Walls })
            {
                foreach (Element element in new FilteredElementCollector(doc).OfCategory(category).WhereElementIsNotElementType().ToElements())
                {
                    if (!TakeForSection(element, level, top, view, settings, scratch)) continue;
                    BoundingBoxXYZ box = BoundingBoxOf(element);
                    if (box == null) { report.FailedUnionCount++; continue; }
                    if (category == BuiltInCategory.OST_Floors) report.BaseSolidCount++; else report.WallSolidCount++;
                    boxes.Add(new[] { box.Min.X, box.Min.Y, box.Min.Z, box.Max.X, box.Max.Y, box.Max.Z });
                }
            }
            double upper = double.IsInfinity(top) ? (boxes.Count > 0 ? boxes.Max(b => b[5]) : level.Elevation) : top;
            report.VolumeM3 = UnionVolume(boxes, level.Elevation, upper) * CubicFeetToCubicMeters;
            double step = (fineSteps ? 100.0 : 500.0) / 304.8;
            double start = belowLevel ? -1000.0 / 304.8 : 0.0;
            for (int i = 0; i < 200 && level.Elevation + start + i * step <= upper; i++)
            {
                double z = level.Elevation + start + i * step;
                List<double[]> cut = boxes.Where(b => b[2] <= z && z < b[5]).ToList();
                double cutArea = UnionArea(cut);
                OffsetResult result = new OffsetResult
                {
                    OffsetMillimeters = Math.Round((z - level.Elevation) * 304.8),
                    SolidCount = cut.Count,
                    FailedUnionCount = cut.Count(b => b[3] - b[0] < 1e-9 || b[4] - b[1] < 1e-9),
                    LoopCount = CountGroups(cut, false),
                    DownwardFaceCount = boxes.Count(b => b[2] >= z && b[2] < z + step),
                    VolumeM3 = z > level.Elevation ? UnionVolume(boxes, level.Elevation, z) * CubicFeetToCubicMeters : 0.0,
                    BaseArea = UnionArea(boxes.Where(b => b[2] <= z).ToList()) * SquareFeetToSquareMeters,
                    CutArea = cutArea * SquareFeetToSquareMeters,
                    OverlapArea = (cut.Sum(b => (b[3] - b[0]) * (b[4] - b[1])) - cutArea) * SquareFeetToSquareMeters
                };
                if (cut.Count == 0) result.Notes = Messages.SectionNothingCut();
                report.OffsetResults.Add(result);
            }
            return report;
        }

        private static IEnumerable<SpatialElement> RoomsOnLevel(Document doc, Level level)
        {
            long levelId = ElementIdConverter.ToLong(level.Id);
            return new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType()
                .OfType<SpatialElement>().Where(room => ElementIdConverter.ToLong(room.LevelId) == levelId).ToList();
        }

        /// <summary>
        /// The room's boundary loops flattened to the elevation, or null when the room is not placed
        /// or not enclosed (UnenclosedRoomCount) or its boundary cannot be read (UnreadableRoomCount,
        /// with a note).
        /// </summary>
        private static List<CurveLoop> ReadRoomLoops(SpatialElement room, SpatialElementBoundaryLocation location, double elevation, TakeoffReport report)
        {
            List<CurveLoop> loops = new List<CurveLoop>();
            try
            {
                if (room.Area > 0)
                {
                    SpatialElementBoundaryOptions options = new SpatialElementBoundaryOptions { SpatialElementBoundaryLocation = location };
                    foreach (IList<BoundarySegment> segments in room.GetBoundarySegments(options) ?? new List<IList<BoundarySegment>>())
                    {
                        CurveLoop loop = new CurveLoop();
                        foreach (BoundarySegment segment in segments)
                        {
                            Curve curve = segment.GetCurve();
                            XYZ start = curve.GetEndPoint(0), end = curve.GetEndPoint(1);
                            loop.Append(Line.CreateBound(new XYZ(start.X, start.Y, elevation), new XYZ(end.X, end.Y, elevation)));
                        }
                        if (TessellateLoopPoints(loop).Count >= 3) loops.Add(loop);
                    }
                }
            }
            catch (Exception ex)
            {
                report.UnreadableRoomCount++;
                report.Notes.Add(Messages.SectionReadFailedPrefix() + ElementIdConverter.ToLong(room.Id).ToString(CultureInfo.InvariantCulture) + Messages.eG() + ex.Message);
                return null;
            }
            if (loops.Count == 0) { report.UnenclosedRoomCount++; return null; }
            return loops;
        }

        /// <summary>
        /// Joins loops that touch along edges: every edge is split where another loop's vertex lies
        /// on it, edges met an even number of times (shared by two rooms) cancel, and the rest are
        /// chained into closed loops; open counts the edges left unchained.
        /// </summary>
        private static List<CurveLoop> MergeOutlines(List<CurveLoop> loops, double elevation, out int open)
        {
            List<XYZ[]> edges = new List<XYZ[]>();
            List<XYZ> vertices = new List<XYZ>();
            foreach (CurveLoop loop in loops)
            {
                List<XYZ> points = TessellateLoopPoints(loop).Select(p => new XYZ(p.X, p.Y, elevation)).ToList();
                vertices.AddRange(points);
                for (int i = 0; i < points.Count; i++) edges.Add(new[] { points[i], points[(i + 1) % points.Count] });
            }
            List<XYZ[]> pieces = new List<XYZ[]>();
            foreach (XYZ[] edge in edges)
            {
                XYZ direction = edge[1] - edge[0];
                double length = direction.GetLength();
                if (length < JoinTolerance) continue;
                List<double> cuts = new List<double> { 0.0, length };
                foreach (XYZ vertex in vertices)
                {
                    double t = (vertex - edge[0]).DotProduct(direction) / length;
                    if (t > JoinTolerance && t < length - JoinTolerance && (edge[0] + direction * (t / length)).DistanceTo(vertex) < JoinTolerance) cuts.Add(t);
                }
                cuts.Sort();
                for (int i = 0; i + 1 < cuts.Count; i++)
                    if (cuts[i + 1] - cuts[i] >= JoinTolerance) pieces.Add(new[] { edge[0] + direction * (cuts[i] / length), edge[0] + direction * (cuts[i + 1] / length) });
            }
            List<Curve> kept = new List<Curve>();
            foreach (XYZ[] piece in pieces)
            {
                int same = pieces.Count(o => (o[0].DistanceTo(piece[0]) < JoinTolerance && o[1].DistanceTo(piece[1]) < JoinTolerance) || (o[0].DistanceTo(piece[1]) < JoinTolerance && o[1].DistanceTo(piece[0]) < JoinTolerance));
                if (same % 2 == 1 && !kept.Any(c => c.GetEndPoint(0).DistanceTo(piece[0]) < JoinTolerance && c.GetEndPoint(1).DistanceTo(piece[1]) < JoinTolerance)) kept.Add(Line.CreateBound(piece[0], piece[1]));
            }
            return FloorHelper.ChainCurves(kept, JoinTolerance, out open);
        }

        private static LoopArea ToLoopArea(RoomBoundary component, string name, bool round)
        {
            LoopArea area = new LoopArea { Boundary = component.Boundary, Name = name ?? Messages.e() };
            area.Loops.AddRange(component.Loops);
            // Rounding keeps two decimals of square metres.
            area.AreaSqFt = round ? Math.Round(component.rawArea * SquareFeetToSquareMeters, 2) / SquareFeetToSquareMeters : component.rawArea;
            return area;
        }

        /// <summary>
        /// Whether an element belongs to the section: hidden ones are left out (HiddenCount) unless
        /// IncludeHidden, ones reaching in by less than the tolerance share are counted
        /// (BelowToleranceCount).
        /// Without a bounding box the element's own level decides.
        /// </summary>
        private static bool TakeForSection(Element element, Level level, double top, View view, TakeoffSettings settings, TakeoffReport report)
        {
            BoundingBoxXYZ box = BoundingBoxOf(element);
            double share = box == null
                ? (ElementIdConverter.ToLong(element.LevelId) == ElementIdConverter.ToLong(level.Id) ? 1.0 : 0.0)
                : Share(box.Min.Z, box.Max.Z, level.Elevation, top);
            if (share <= 0.0) return false;
            if (share < settings.Tolerance) { report.BelowToleranceCount++; return false; }
            if (IsLeftOutAsHidden(element, view, settings)) { report.HiddenCount++; return false; }
            return true;
        }

        /// <summary>Part of [bottom, top] of the element's height inside [low, high); a flat element counts whole where it lies.</summary>
        internal static double Share(double bottom, double top, double low, double high)
        {
            if (top - bottom < 1e-9) return bottom >= low && bottom < high ? 1.0 : 0.0;
            return Math.Max(0.0, Math.Min(top, high) - Math.Max(bottom, low)) / (top - bottom);
        }

        private static bool IsLeftOutAsHidden(Element element, View view, TakeoffSettings settings)
        {
            try { return !settings.IncludeHidden && view != null && element.IsHidden(view); }
            catch { return false; }
        }

        /// <summary>The lowest level elevation above this level, or positive infinity for the top level.</summary>
        private static double NextLevelElevation(Document doc, Level level)
        {
            double next = double.PositiveInfinity;
            foreach (Level other in new FilteredElementCollector(doc).OfClass(typeof(Level)).OfType<Level>())
                if (other.Elevation > level.Elevation + 1e-6 && other.Elevation < next) next = other.Elevation;
            return next;
        }

        private static bool IsOpening(Element element)
        {
            long category = element.Category == null ? 0 : ElementIdConverter.ToLong(element.Category.Id);
            return category == (long)BuiltInCategory.OST_Doors || category == (long)BuiltInCategory.OST_Windows;
        }

        private static BoundingBoxXYZ BoundingBoxOf(Element element)
        {
            try { return element.get_BoundingBox(null); }
            catch { return null; }
        }

        /// <summary>Plan area of the union of the boxes' rectangles, strip by strip between their X edges.</summary>
        private static double UnionArea(List<double[]> boxes)
        {
            List<double> xs = boxes.SelectMany(b => new[] { b[0], b[3] }).Distinct().OrderBy(x => x).ToList();
            double area = 0.0;
            for (int i = 0; i + 1 < xs.Count; i++)
            {
                double middle = (xs[i] + xs[i + 1]) / 2.0, covered = 0.0, reach = double.MinValue;
                foreach (double[] b in boxes.Where(b => b[0] <= middle && middle < b[3]).OrderBy(b => b[1]))
                {
                    covered += Math.Max(0.0, b[4] - Math.Max(b[1], reach));
                    reach = Math.Max(reach, b[4]);
                }
                area += covered * (xs[i + 1] - xs[i]);
            }
            return area;
        }

        /// <summary>Volume of the union of the boxes between two heights, slab by slab between their Z edges.</summary>
        private static double UnionVolume(List<double[]> boxes, double low, double high)
        {
            // Edges outside the two heights are clipped onto them, giving slabs of no height.
            List<double> zs = boxes.SelectMany(b => new[] { b[2], b[5] }).Select(z => Math.Max(low, Math.Min(high, z))).Distinct().OrderBy(z => z).ToList();
            double volume = 0.0;
            for (int i = 0; i + 1 < zs.Count; i++)
            {
                double middle = (zs[i] + zs[i + 1]) / 2.0;
                volume += UnionArea(boxes.Where(b => b[2] <= middle && middle < b[5]).ToList()) * (zs[i + 1] - zs[i]);
            }
            return volume;
        }

        /// <summary>Number of groups of boxes joined where they touch, in space or (threeD false) in plan.</summary>
        private static int CountGroups(List<double[]> boxes, bool threeD)
        {
            int[] parent = Enumerable.Range(0, boxes.Count).ToArray();
            Func<int, int> find = null;
            find = i => parent[i] == i ? i : (parent[i] = find(parent[i]));
            for (int i = 0; i < boxes.Count; i++)
                for (int j = i + 1; j < boxes.Count; j++)
                {
                    double[] a = boxes[i], b = boxes[j];
                    bool touch = a[0] <= b[3] + JoinTolerance && b[0] <= a[3] + JoinTolerance && a[1] <= b[4] + JoinTolerance && b[1] <= a[4] + JoinTolerance
                        && (!threeD || (a[2] <= b[5] + JoinTolerance && b[2] <= a[5] + JoinTolerance));
                    if (touch) parent[find(i)] = find(j);
                }
            return Enumerable.Range(0, boxes.Count).Count(i => find(i) == i);
        }
    }
}
