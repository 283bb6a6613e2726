using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using App.Text;

namespace BelvaRa.Core
{
    /// <summary>
    /// Reads every area and every area boundary line of the model and records what is wrong with them:
    /// lines are checked against each other per area plan (open ends, gaps, overlaps, short pieces),
    /// areas by their boundary loops and by whether those loops make a solid.
    /// </summary>
    public static class AreaAnalyzer
    {
        /// <summary>Ends closer than this meet (about Revit's vertex tolerance, 0.15 mm).</summary>
        internal const double Touch = 0.0005;

        public static ScanResult Scan(Document doc, FixOptions opts, Action<string, int, int> progress)
        {
            var result = new ScanResult { DocumentTitle = doc.Title };
            List<ViewPlan> plans = AreaPlans(doc);
            var byView = BoundaryLines(doc).GroupBy(l => l.OwnerViewId).ToList();
            for (int i = 0; i < byView.Count; i++)
            {
                if (progress != null) progress(StringTable.BelvaScanLines(), i, byView.Count);
                ViewPlan plan = plans.FirstOrDefault(v => v.Id == byView[i].Key);
                result.Lines.AddRange(CheckLines(byView[i].ToList(), plan, opts));
            }
            List<Area> areas = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Areas)
                .WhereElementIsNotElementType().OfType<Area>().ToList();
            result.TotalAreas = areas.Count;
            for (int i = 0; i < areas.Count; i++)
            {
                if (progress != null) progress(StringTable.BelvaScanAreas(), i, areas.Count);
                result.Areas.Add(CheckArea(areas[i], plans, result.Lines, opts));
            }
            return result;
        }

        internal static List<ViewPlan> AreaPlans(Document doc)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).OfType<ViewPlan>()
                .Where(v => !v.IsTemplate && v.AreaScheme != null).ToList();
        }

        internal static List<ModelCurve> BoundaryLines(Document doc)
        {
            return new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_AreaSchemeLines)
                .WhereElementIsNotElementType().OfType<ModelCurve>().Where(l => l.GeometryCurve != null).ToList();
        }

        /// <summary>Checks the boundary lines of one area plan against each other.</summary>
        static List<LineDiag> CheckLines(List<ModelCurve> lines, ViewPlan plan, FixOptions opts)
        {
            var diags = new List<LineDiag>();
            double snap = opts.SnapToleranceFt, maxGap = Math.Max(opts.MaxGapFt, snap);
            var curves = lines.Select(l => l.GeometryCurve).ToList();
            var ends = new GeoUtils.PointGrid(Math.Max(maxGap, Touch));
            var owner = new List<int>();
            var grid = new GeoUtils.CurveGrid(3.0);
            for (int i = 0; i < curves.Count; i++)
            {
                grid.Add(i, curves[i]);
                ends.Add(curves[i].GetEndPoint(0)); owner.Add(i);
                ends.Add(curves[i].GetEndPoint(1)); owner.Add(i);
                if (curves[i].Length < snap)
                    diags.Add(Diag(lines[i], plan, IssueKind.ShortSegment, curves[i].Length, curves[i].GetEndPoint(0)));
            }

            // Open ends: an end meets another end or rests on another line; else it is a gap to the nearest
            // line within MaxGap, or a dangling end.
            var reported = new HashSet<long>();
            for (int k = 0; k < ends.Count; k++)
            {
                int i = owner[k];
                XYZ p = ends.Point(k);
                if (curves[i].Length < snap) continue;
                double best = double.MaxValue; int partner = -1; bool joined = false;
                foreach (int m in ends.Near(p))
                {
                    if (owner[m] == i) continue;
                    double dist = GeoUtils.DistXY(p, ends.Point(m));
                    if (dist <= Touch) { joined = true; break; }
                    if (dist < best) { best = dist; partner = owner[m]; }
                }
                if (!joined)
                    foreach (int j in grid.Near(p))
                    {
                        XYZ proj; double dist, t;
                        if (j == i || !GeoUtils.Project(curves[j], p, out proj, out dist, out t)) continue;
                        if (dist <= Touch) { joined = true; break; }
                        if (dist < best) { best = dist; partner = j; }
                    }
                if (joined) continue;
                if (best <= maxGap)
                {
                    long key = ((long)Math.Min(i, partner) << 32) | (uint)Math.Max(i, partner);
                    if (!reported.Add(key)) continue;
                    LineDiag g = Diag(lines[i], plan, IssueKind.Gap, best, p);
                    g.Partners.Add(lines[partner].Id);
                    diags.Add(g);
                }
                else diags.Add(Diag(lines[i], plan, IssueKind.DanglingLine, 0, p));
            }

            // Overlaps: collinear lines sharing a span; the one lying inside the other is the extra one.
            for (int i = 0; i < curves.Count; i++)
            {
                Line a = curves[i] as Line;
                if (a == null) continue;
                var near = new HashSet<int>(grid.Near(a.GetEndPoint(0)).Concat(grid.Near(a.GetEndPoint(1))).Concat(grid.Near((a.GetEndPoint(0) + a.GetEndPoint(1)) / 2)));
                foreach (int j in near)
                {
                    Line b = curves[j] as Line;
                    double len; bool bInA, aInB;
                    if (j <= i || b == null || !GeoUtils.CollinearOverlap(a, b, Touch, out len, out bInA, out aInB)) continue;
                    int extra = bInA || !aInB ? j : i, kept = extra == j ? i : j;
                    LineDiag o = Diag(lines[extra], plan, IssueKind.Overlap, len, (curves[extra].GetEndPoint(0) + curves[extra].GetEndPoint(1)) / 2);
                    o.Partners.Add(lines[kept].Id);
                    diags.Add(o);
                }
            }
            return diags;
        }

        static LineDiag Diag(ModelCurve line, ViewPlan plan, IssueKind kind, double valueFt, XYZ at)
        {
            return new LineDiag
            {
                LineId = line.Id,
                IdValue = ApartmentBuckets.ElementIdConverter.ToLong(line.Id),
                LevelName = plan != null && plan.GenLevel != null ? plan.GenLevel.Name : StringTable.StringEntry9(),
                SchemeName = plan != null && plan.AreaScheme != null ? plan.AreaScheme.Name : StringTable.StringEntry9(),
                ViewId = line.OwnerViewId,
                Kind = kind,
                ValueFt = valueFt,
                Message = kind == IssueKind.DanglingLine ? StringTable.StringEntry9() : MmText(valueFt),
                Location = at
            };
        }

        static string MmText(double feet)
        {
            return string.Format(StringTable.BelvaValueMm(), Math.Round(Units.ToMm(feet), 1));
        }

        /// <summary>Checks one area: placed, enclosed, its loops, the lines it rests on and its solid.</summary>
        static AreaDiag CheckArea(Area area, List<ViewPlan> plans, List<LineDiag> lineDiags, FixOptions opts)
        {
            AreaScheme scheme = area.AreaScheme;
            Level level = area.Level;
            var d = new AreaDiag
            {
                AreaId = area.Id,
                IdValue = ApartmentBuckets.ElementIdConverter.ToLong(area.Id),
                Number = area.Number ?? StringTable.StringEntry9(),
                Name = area.Name ?? StringTable.StringEntry9(),
                AreaSqFt = area.Area,
                SchemeName = scheme != null ? scheme.Name : StringTable.StringEntry9(),
                LevelName = level != null ? level.Name : StringTable.StringEntry9(),
                Elevation = level != null ? level.Elevation : 0
            };
            ViewPlan plan = plans.FirstOrDefault(v => scheme != null && v.AreaScheme.Id == scheme.Id && v.GenLevel != null && v.GenLevel.Id == area.LevelId);
            d.ViewId = plan != null ? plan.Id : ElementId.InvalidElementId;

            LocationPoint place = area.Location as LocationPoint;
            if (place == null) { Add(d, IssueKind.NotPlaced, null, 0, null, -1); return d; }

            IList<IList<BoundarySegment>> loops = null;
            try { loops = area.GetBoundarySegments(new SpatialElementBoundaryOptions()); } catch { }
            if (loops == null || loops.Count == 0)
            {
                // Not enclosed: the culprits are the open lines of its plan.
                Finding f = Add(d, area.Area > 0 ? IssueKind.NoBoundary : IssueKind.NotEnclosed, null, 0, place.Point, -1);
                foreach (LineDiag l in lineDiags.Where(l => l.ViewId == d.ViewId && (l.Kind == IssueKind.Gap || l.Kind == IssueKind.DanglingLine)))
                    foreach (ElementId id in new[] { l.LineId }.Concat(l.Partners))
                        if (!f.Culprits.Contains(id)) f.Culprits.Add(id);
                return d;
            }

            d.LoopCount = loops.Count;
            double snap = opts.SnapToleranceFt, holes = 0;
            var curveLoops = new List<CurveLoop>();
            bool built = true;
            for (int li = 0; li < loops.Count; li++)
            {
                List<BoundarySegment> segs = loops[li].Where(s => s.GetCurve() != null).ToList();
                List<Curve> curves = segs.Select(s => s.GetCurve()).ToList();
                foreach (BoundarySegment s in segs)
                    if (s.ElementId != ElementId.InvalidElementId && !d.BoundaryElements.Contains(s.ElementId)) d.BoundaryElements.Add(s.ElementId);

                var outline = new LoopOutline { IsHole = li > 0 };
                foreach (Curve c in curves)
                {
                    IList<XYZ> t = GeoUtils.Tess(c);
                    for (int i = 0; i < t.Count - 1; i++) { outline.X.Add(t[i].X); outline.Y.Add(t[i].Y); }
                }
                d.Outlines.Add(outline);
                double loopArea = Math.Abs(GeoUtils.SignedArea(curves));
                if (li == 0) d.OuterAreaSqFt = loopArea; else holes += loopArea;

                for (int k = 0; k < curves.Count; k++)
                {
                    if (curves[k].Length < snap) Add(d, IssueKind.ShortSegment, new[] { segs[k].ElementId }, curves[k].Length, curves[k].GetEndPoint(0), li);
                    XYZ end = curves[k].GetEndPoint(1), next = curves[(k + 1) % curves.Count].GetEndPoint(0);
                    double gap = GeoUtils.DistXY(end, next);
                    if (gap > Touch) Add(d, IssueKind.Gap, new[] { segs[k].ElementId, segs[(k + 1) % curves.Count].ElementId }, gap, end, li);
                }
                foreach (Tuple<int, int, XYZ> hit in GeoUtils.SelfIntersections(curves, Touch))
                    Add(d, IssueKind.SelfIntersection, new[] { segs[hit.Item1].ElementId, segs[hit.Item2].ElementId }, 0, hit.Item3, li);
                try
                {
                    CurveLoop loop = CurveLoop.Create(curves);
                    if (loop.IsOpen()) throw new InvalidOperationException();
                    curveLoops.Add(loop);
                }
                catch { built = false; Add(d, IssueKind.LoopInvalid, segs.Select(s => s.ElementId), 0, null, li); }
            }
            d.LoopAreaSqFt = d.OuterAreaSqFt - holes;

            // Defects of the lines this area rests on.
            foreach (LineDiag l in lineDiags)
            {
                if (l.Kind == IssueKind.DanglingLine) continue;
                if (!d.BoundaryElements.Contains(l.LineId) && !l.Partners.Any(d.BoundaryElements.Contains)) continue;
                if (d.Findings.Any(f => f.Kind == l.Kind && f.Culprits.Contains(l.LineId))) continue;
                Finding lineFinding = Add(d, l.Kind, new[] { l.LineId }.Concat(l.Partners), l.ValueFt, l.Location, -1);
                lineFinding.Message = l.Message;
            }

            // The solid an IFC export makes from the loops.
            if (built)
                try
                {
                    Solid solid = GeometryCreationUtilities.CreateExtrusionGeometry(curveLoops, XYZ.BasisZ, 1.0);
                    d.IfcAreaSqFt = solid.Volume;
                    d.SolidOk = solid.Volume > 0;
                }
                catch { }
            if (!d.SolidOk) Add(d, IssueKind.SolidFailed, null, 0, place.Point, -1);

            // Holes the area's value does not subtract.
            if (holes > Touch && Math.Abs(d.AreaSqFt - d.OuterAreaSqFt) < Math.Abs(d.AreaSqFt - d.LoopAreaSqFt))
            {
                d.HolesLost = true;
                foreach (LoopOutline o in d.Outlines) o.Lost = o.IsHole;
                Finding f = Add(d, IssueKind.HolesLost, null, 0, null, -1);
                f.Message = Units.SqM(holes, 2);
            }
            d.OutlineTrusted = d.HolesLost || Math.Abs(d.LoopAreaSqFt - d.AreaSqFt) <= Math.Max(0.01 * d.AreaSqFt, 0.1);
            return d;
        }

        static Finding Add(AreaDiag d, IssueKind kind, IEnumerable<ElementId> culprits, double valueFt, XYZ at, int loop)
        {
            var f = new Finding { Kind = kind, ValueFt = valueFt, Location = at, LoopIndex = loop };
            if (valueFt > 0) f.Message = MmText(valueFt);
            if (culprits != null)
                foreach (ElementId id in culprits)
                    if (id != null && id != ElementId.InvalidElementId && !f.Culprits.Contains(id)) f.Culprits.Add(id);
            d.Findings.Add(f);
            return f;
        }
    }
}
