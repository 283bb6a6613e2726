/*
 * Rebuilds the area boundaries of one area plan in a single transaction, then fills the enclosed
 * regions with areas. FindPlanView picks the plan by scheme and level ids. BuildAreas deletes the
 * plan's old boundary lines, flattens each region's outer and inner loops to the level elevation,
 * simplifies them and draws one boundary line per remaining edge. After a regeneration, PlaceAreas
 * matches existing areas to regions with point-in-polygon tests and creates an area at an interior
 * point of each empty region. All counts and notes collect in one AreaResult that the caller reads
 * after the call.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;

namespace App.Dialogs
{
    /// <summary>
    /// Aggregated counts produced while populating the area scheme plan.
    /// </summary>
    internal sealed class AreaResult
    {
        public bool Succeeded;                // whether the run was committed
        public int LinesCreated;              // area boundary lines drawn
        public int DeletedCount;              // old area boundary lines removed before drawing
        public int SkippedLines;              // segments too short or failing to create
        public int ExistingAreas;             // areas already placed inside a region
        public int CreatedAreas;              // areas newly placed
        public int UnmatchedAreas;            // areas on the plan that lie in no region
        /// <summary>
        /// Set whenever the run stops early: for missing input, when no line was drawn, or to the
        /// exception text when anything inside the transaction throws.
        /// </summary>
        public string ErrorMessage;
        /// <summary>
        /// Filled by PlaceAreas for regions without an interior point, for failed area creations
        /// and for the unmatched-area count; the list itself is never replaced.
        /// </summary>
        public readonly List<string> Messages = new();
    }

    /// <summary>
    /// Creates area boundaries and populates areas for each region.
    /// </summary>
    internal static class AreaUtils
    {
        /// <summary>Locate the area plan for a scheme and level.</summary>
        public static ViewPlan FindPlanView(Document doc, long schemeId, long levelId)
        {
            // A collector failure is logged and ends in the same null return as finding no
            // matching plan.
            try
            {
                // Returns the first non-template plan whose area scheme id and generating level
                // id, converted to long, equal the given values; plans lacking either are skipped,
                // and if several match, collector order decides.
                return new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewPlan))
                    .Cast<ViewPlan>()
                    .FirstOrDefault(view => !view.IsTemplate
                        && view.AreaScheme != null && global::ApartmentBuckets.ElementIdConverter.ToLong(view.AreaScheme.Id) == schemeId
                        && view.GenLevel != null && global::ApartmentBuckets.ElementIdConverter.ToLong(view.GenLevel.Id) == levelId);
            }
            catch (System.Exception ex)
            {
                global::ApartmentValidation.Logger.AppendLine(Localization.Messages.nQ() + ex.Message);
            }
            return null;
        }

        /// <summary>Draws the boundaries of every region and places areas inside them.</summary>
        public static AreaResult BuildAreas(Document doc, ViewPlan plan, Level level, AreaMode mode, List<LoopArea> regions)
        {
            var result = new AreaResult();
            // Nothing in the document is touched here, and Succeeded stays false.
            if (doc == null || plan == null || level == null || regions == null || regions.Count == 0)
            {
                result.ErrorMessage = Localization.Messages.nq();
                return result;
            }

            // Every area created in this run gets the same name, chosen only by whether mode is
            // AreaMode.All.
            string areaName = mode == AreaMode.All ? Localization.Messages.ms() : Localization.Messages.mS();

            // Deleting, drawing and placing share one transaction, so any rollback also restores
            // the old boundary lines.
            using (Transaction transaction = new(doc, Localization.Messages.nR()))
            {
                try
                {
                    transaction.Start();
                    result.DeletedCount = DeleteExistingBoundaryLines(doc, plan);
                    // Every line is drawn on one horizontal sketch plane at the level elevation;
                    // SimplifyPoints sets each point's Z to that same elevation so the lines lie
                    // in the plane.
                    Plane plane = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, level.Elevation));
                    SketchPlane sketchPlane = SketchPlane.Create(doc, plane);
                    foreach (LoopArea region in regions)
                    {
                        // The outer boundary and each inner loop go through the same routine, each
                        // drawn as its own closed outline.
                        result.LinesCreated += CreateBoundaryLines(doc, plan, sketchPlane, region.Boundary, level.Elevation, result);
                        foreach (CurveLoop loop in region.Loops)
                            result.LinesCreated += CreateBoundaryLines(doc, plan, sketchPlane, loop, level.Elevation, result);
                    }
                    // With nothing drawn, the rollback also undoes the deletions, so the plan
                    // keeps its previous boundaries.
                    if (result.LinesCreated == 0)
                    {
                        transaction.RollBack();
                        result.ErrorMessage = Localization.Messages.nr();
                        return result;
                    }
                    // Regenerate before enumerating placed areas.
                    doc.Regenerate();
                    PlaceAreas(doc, plan, regions, areaName, result);
                    if (transaction.Commit() != TransactionStatus.Committed)
                    {
                        result.ErrorMessage = Localization.Messages.nS();
                        return result;
                    }
                    result.Succeeded = true;
                }
                catch (System.Exception ex)
                {
                    global::ApartmentValidation.Logger.AppendException(Localization.Messages.nS(), ex);
                    // Rollback is tried only if the transaction started, and a failure during
                    // rollback is swallowed so the caller sees the original exception message.
                    try { if (transaction.HasStarted()) transaction.RollBack(); } catch { }
                    result.ErrorMessage = ex.Message;
                    return result;
                }
            }
            // Reached only after a commit; the early returns skip this summary.
            global::ApartmentValidation.Logger.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, Localization.Messages.ns(), plan.Name, result.DeletedCount, result.LinesCreated, result.ExistingAreas, result.CreatedAreas));
            return result;
        }

        private static int DeleteExistingBoundaryLines(Document doc, ViewPlan plan)
        {
            // Sweep leftover area boundary lines.
            List<ElementId> ids = new();
            try
            {
                // Collects only elements in the plan view; if collecting fails, the list stays
                // empty and nothing is deleted.
                ids = new FilteredElementCollector(doc, plan.Id)
                    .OfCategory(BuiltInCategory.OST_AreaSchemeLines)
                    .WhereElementIsNotElementType()
                    .ToElementIds().ToList();
            }
            catch (System.Exception ex) { global::ApartmentValidation.Logger.AppendLine(Localization.Messages.nT() + ex.Message); }

            int deleted = 0;
            foreach (ElementId id in ids)
            {
                try
                {
                    Element element = doc.GetElement(id);
                    // Each id is unpinned and deleted inside its own try, so one failure is
                    // logged, not counted, and the sweep continues.
                    if (element != null && element.Pinned) element.Pinned = false;
                    doc.Delete(id);
                    deleted++;
                }
                catch (System.Exception ex) { global::ApartmentValidation.Logger.AppendLine(Localization.Messages.nt() + global::ApartmentBuckets.ElementIdConverter.ToLong(id) + Localization.Messages.nU() + ex.Message); }
            }
            return deleted;
        }

        private static int CreateBoundaryLines(Document doc, ViewPlan plan, SketchPlane sketchPlane, CurveLoop loop, double elevation, AreaResult result)
        {
            if (loop == null) return 0;

            int created = 0;
            // The loop is tessellated, then simplified, and the modulo index wraps the last point
            // back to the first to close the outline.
            List<XYZ> points = SimplifyPoints(SectionAnalyzer.TessellateLoopPoints(loop), elevation);
            for (int i = 0; i < points.Count; i++)
            {
                XYZ start = points[i];
                XYZ end = points[(i + 1) % points.Count];
                try
                {
                    // Edges shorter than 0.01 are not drawn but counted as skipped, as are edges
                    // whose creation throws.
                    if (start.DistanceTo(end) < 0.01) { result.SkippedLines++; continue; }
                    doc.Create.NewAreaBoundaryLine(sketchPlane, Line.CreateBound(start, end), plan);
                    created++;
                }
                catch (System.Exception ex)
                {
                    result.SkippedLines++;
                    global::ApartmentValidation.Logger.AppendLine(Localization.Messages.nu() + ex.Message);
                }
            }
            return created;
        }

        /// <summary>Snap Z, drop coincident vertices, drop collinear intermediates (tolerance 0.003 ft).</summary>
        private static List<XYZ> SimplifyPoints(List<XYZ> points, double elevation)
        {
            var snapped = new List<XYZ>();
            foreach (XYZ point in points)
            {
                XYZ flat = new(point.X, point.Y, elevation);
                // A point within 0.01 of the last kept point is dropped; with (0,0), (0.005,0),
                // (1,0) the middle point goes.
                if (snapped.Count > 0 && snapped[snapped.Count - 1].DistanceTo(flat) < 0.01) continue;
                snapped.Add(flat);
            }
            while (snapped.Count > 1 && snapped[0].DistanceTo(snapped[snapped.Count - 1]) < 0.01) snapped.RemoveAt(snapped.Count - 1);
            // Trailing points near the first were just removed so the closing edge is not
            // degenerate; fewer than three points cannot form a polygon and are returned as they
            // are.
            if (snapped.Count < 3) return snapped;

            const double tolerance = 0.003;
            var kept = new List<XYZ>();
            for (int i = 0; i < snapped.Count; i++)
            {
                // The previous neighbour is the last kept point, so a run of nearly collinear
                // points is measured from the kept anchor; for i = 0 it wraps to the last snapped
                // point.
                XYZ previous = kept.Count > 0 ? kept[kept.Count - 1] : snapped[(i - 1 + snapped.Count) % snapped.Count];
                XYZ current = snapped[i];
                XYZ next = snapped[(i + 1) % snapped.Count];
                // A point stays only if it lies farther than tolerance from the line through its
                // neighbours; for (0,0), (1,0.001), (2,0) the distance is 0.001, so the middle
                // point is dropped.
                if (DistanceFromLine(previous, current, next) > tolerance) kept.Add(current);
            }
            // If simplification leaves fewer than three points, the snapped list is returned
            // instead.
            return kept.Count >= 3 ? kept : snapped;
        }

        private static double DistanceFromLine(XYZ lineStart, XYZ point, XYZ lineEnd)
        {
            double dx = lineEnd.X - lineStart.X, dy = lineEnd.Y - lineStart.Y;
            double length = System.Math.Sqrt(dx * dx + dy * dy);
            // Perpendicular distance in plan: the 2D cross product divided by the segment length.
            // A zero-length segment returns MaxValue, so the tested point is kept.
            return length < 1e-9 ? double.MaxValue : System.Math.Abs((point.X - lineStart.X) * dy - (point.Y - lineStart.Y) * dx) / length;
        }

        /// <summary>
        /// Place an area in every region that holds none yet and record the counts into
        /// <paramref name="result"/>.
        /// </summary>
        private static void PlaceAreas(Document doc, ViewPlan plan, List<LoopArea> regions, string areaName, AreaResult result)
        {
            // Only areas with a point location are kept; areas without one are never matched and
            // never counted as unmatched.
            var existing = new List<(Area Area, XYZ Point)>();
            try
            {
                foreach (Area area in new FilteredElementCollector(doc, plan.Id)
                    .OfCategory(BuiltInCategory.OST_Areas)
                    .WhereElementIsNotElementType()
                    .OfType<Area>())
                {
                    XYZ point = (area.Location as LocationPoint)?.Point;
                    if (point != null) existing.Add((area, point));
                }
            }
            catch (System.Exception ex)
            {
                global::ApartmentValidation.Logger.AppendLine(Localization.Messages.nV() + ex.Message);
            }

            var matchedIds = new HashSet<long>();
            foreach (LoopArea region in regions)
            {
                // With overlapping regions one area can fall in several; it is then added to
                // ExistingAreas for each, while matchedIds holds it once.
                var inside = existing.Where(entry => IsInsideRegion(region, entry.Point)).ToList();
                // A region holding any areas gets no new one, and all of them count, so two areas
                // in one region add two.
                if (inside.Count > 0)
                {
                    foreach (var entry in inside)
                        matchedIds.Add(global::ApartmentBuckets.ElementIdConverter.ToLong(entry.Area.Id));
                    result.ExistingAreas += inside.Count;
                    continue;
                }

                // Searched from the outer boundary but tested against the holes as well; null
                // means neither the vertex average nor any grid point lies in the region.
                XYZ location = FindInteriorPoint(region);
                if (location == null)
                {
                    result.Messages.Add(Localization.Messages.nv());
                    continue;
                }

                try
                {
                    // Only X and Y of the point are passed, as UV on the plan.
                    Area area = doc.Create.NewArea(plan, new UV(location.X, location.Y));
                    // A null area is neither counted nor reported.
                    if (area == null) continue;
                    area.Name = areaName;
                    SetStringParameter(area, Localization.Messages.KR(), areaName);
                    if (!string.IsNullOrEmpty(region.Name))
                        SetStringParameter(area, Localization.Messages.jU(), region.Name);
                    result.CreatedAreas++;
                }
                catch (System.Exception ex)
                {
                    global::ApartmentValidation.Logger.AppendLine(Localization.Messages.nW() + ex.Message);
                    result.Messages.Add(Localization.Messages.nw() + ex.Message);
                }
            }

            // Counts only areas that existed before placement and lay in no region; areas created
            // in this run are not in the list.
            result.UnmatchedAreas = existing.Count(entry => !matchedIds.Contains(global::ApartmentBuckets.ElementIdConverter.ToLong(entry.Area.Id)));
            if (result.UnmatchedAreas > 0)
                result.Messages.Add(string.Format(System.Globalization.CultureInfo.CurrentCulture, Localization.Messages.nX(), result.UnmatchedAreas));
        }

        /// <summary>Set a string parameter by name when it exists and is writable.</summary>
        private static void SetStringParameter(Element element, string name, string value)
        {
            try
            {
                Parameter parameter = element.LookupParameter(name);
                // Writes only to an existing, writable text parameter; every failure is ignored so
                // a missing parameter never stops placement.
                if (parameter != null && !parameter.IsReadOnly && parameter.StorageType == StorageType.String)
                    parameter.Set(value);
            }
            catch { }
        }

        private static bool IsInsideRegion(LoopArea region, XYZ point)
        {
            // Inclusion ≠ enclosure: the point must also be clear of every inner loop.
            if (!IsInsideLoop(region.Boundary, point)) return false;
            return region.Loops.All(loop => !IsInsideLoop(loop, point));
        }

        /// <summary>Ray-casting point-in-polygon.</summary>
        private static bool IsInsideLoop(CurveLoop loop, XYZ point)
        {
            List<XYZ> vertices = SectionAnalyzer.TessellateLoopPoints(loop);
            // Fewer than three vertices enclose nothing, so the point counts as outside.
            if (vertices.Count < 3) return false;
            bool inside = false;
            for (int i = 0, j = vertices.Count - 1; i < vertices.Count; j = i++)
            {
                XYZ current = vertices[i];
                XYZ previous = vertices[j];
                // Flips for each edge that straddles the point's Y and crosses the horizontal ray
                // to its right; an odd number of crossings means inside. The straddle test keeps
                // the division away from horizontal edges.
                if ((current.Y > point.Y) != (previous.Y > point.Y) &&
                    point.X < (previous.X - current.X) * (point.Y - current.Y) / (previous.Y - current.Y) + current.X)
                    inside = !inside;
            }
            return inside;
        }

        private static XYZ FindInteriorPoint(LoopArea region)
        {
            List<XYZ> vertices = SectionAnalyzer.TessellateLoopPoints(region.Boundary);
            if (vertices.Count < 3) return null;

            // Centroid first. For concave footprints fall back to grid search.
            double sumX = 0, sumY = 0;
            foreach (XYZ vertex in vertices) { sumX += vertex.X; sumY += vertex.Y; }
            // Plain average of the vertices; square corners (0,0), (4,0), (4,4), (0,4) give (2,2).
            // Z is irrelevant because the tests use only X and Y.
            XYZ centroid = new(sumX / vertices.Count, sumY / vertices.Count, 0);
            if (IsInsideRegion(region, centroid)) return centroid;

            double minX = vertices.Min(vertex => vertex.X), maxX = vertices.Max(vertex => vertex.X);
            double minY = vertices.Min(vertex => vertex.Y), maxY = vertices.Max(vertex => vertex.Y);
            const int steps = 24;
            // The fallback scans a 23 by 23 grid inside the bounding box, excluding its edges, X
            // outer and Y inner, and returns the first point that lies in the region; a box 0 to
            // 24 wide tests X = 1, 2, … 23.
            for (int i = 1; i < steps; i++)
                for (int j = 1; j < steps; j++)
                {
                    XYZ candidate = new(minX + (maxX - minX) * i / (double)steps, minY + (maxY - minY) * j / (double)steps, 0);
                    if (IsInsideRegion(region, candidate)) return candidate;
                }
            // A region too thin for any grid point to fall inside yields null, which PlaceAreas
            // reports as a message.
            return null;
        }
    }
}
