using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using App.Text;

namespace BelvaRa.Core
{
    /// <summary>What one repair did (or, in a dry run, would do).</summary>
    public sealed class FixReport
    {
        public string Headline = StringTable.StringEntry9();
        public readonly List<string> Log = new List<string>();
        public int Moved, Deleted, Added, Skipped;
    }

    /// <summary>
    /// Repairs the area boundary lines behind the chosen areas and lines, in the order of the options:
    /// degenerate lines out, overlaps out, ends snapped together or onto a line, gaps closed by a new
    /// line. The plan is worked out on copies of the end points; only a real run writes it to the
    /// model, in one transaction.
    /// </summary>
    public static class BoundaryRepair
    {
        sealed class Work
        {
            public ModelCurve Element;       // null for a line to be added
            public ModelCurve From;          // for a line to be added: the line it starts from
            public ElementId ViewId;
            public XYZ A, B;
            public bool IsLine, Target, Deleted, Changed;
            public Curve Curve;

            public Curve Current() { return IsLine && Changed ? Line.CreateBound(A, B) : Curve; }
            public string Name() { return Element != null ? ApartmentBuckets.ElementIdConverter.ToLong(Element.Id).ToString() : StringTable.BelvaNewLine(); }
        }

        public static FixReport Fix(Document doc, List<AreaDiag> areas, List<LineDiag> lines, FixOptions opts, Action<string, int, int> progress)
        {
            var rep = new FixReport();
            var targets = new HashSet<ElementId>();
            foreach (LineDiag l in lines) { targets.Add(l.LineId); foreach (ElementId p in l.Partners) targets.Add(p); }
            foreach (AreaDiag a in areas)
            {
                foreach (ElementId id in a.BoundaryElements) targets.Add(id);
                foreach (Finding f in a.Findings) foreach (ElementId id in f.Culprits) targets.Add(id);
            }

            List<ModelCurve> all = AreaAnalyzer.BoundaryLines(doc);
            List<ElementId> views = all.Where(l => targets.Contains(l.Id)).Select(l => l.OwnerViewId).Distinct().ToList();
            var work = new List<Work>();
            for (int v = 0; v < views.Count; v++)
            {
                if (progress != null) progress(StringTable.BelvaFixPlanning(), v, views.Count);
                List<Work> w = all.Where(l => l.OwnerViewId == views[v]).Select(l => new Work
                {
                    Element = l, ViewId = views[v], Curve = l.GeometryCurve, IsLine = l.GeometryCurve is Line,
                    A = l.GeometryCurve.GetEndPoint(0), B = l.GeometryCurve.GetEndPoint(1),
                    Target = targets.Contains(l.Id) && (!l.Pinned || opts.Unpin)
                }).ToList();
                foreach (Work x in w)
                    if (targets.Contains(x.Element.Id) && x.Element.Pinned && !opts.Unpin) { rep.Skipped++; rep.Log.Add(string.Format(StringTable.BelvaLogPinned(), x.Name())); }
                Plan(w, opts, rep);
                work.AddRange(w);
            }

            if (!opts.DryRun && work.Any(x => x.Deleted || x.Changed || x.Element == null)) Apply(doc, work, rep);
            rep.Headline = string.Format(opts.DryRun ? StringTable.BelvaFixHeadlineDry() : StringTable.BelvaFixHeadline(), rep.Moved, rep.Deleted, rep.Added, rep.Skipped);
            if (progress != null) progress(StringTable.BelvaFixDone(), views.Count, views.Count);
            return rep;
        }

        /// <summary>Works out the changes for the lines of one plan.</summary>
        static void Plan(List<Work> w, FixOptions opts, FixReport rep)
        {
            double snap = opts.SnapToleranceFt, maxGap = Math.Max(opts.MaxGapFt, snap);
            if (opts.RemoveDegenerate)
                foreach (Work x in w.Where(x => x.Target && x.Curve.Length < snap))
                    Delete(x, rep, StringTable.BelvaLogDegenerate());

            if (opts.RemoveOverlaps)
                for (int i = 0; i < w.Count; i++)
                    for (int j = i + 1; j < w.Count; j++)
                    {
                        Work a = w[i], b = w[j];
                        double len; bool bInA, aInB;
                        if (a.Deleted || b.Deleted || !a.IsLine || !b.IsLine || !(a.Target || b.Target)) continue;
                        if (!GeoUtils.CollinearOverlap((Line)a.Current(), (Line)b.Current(), AreaAnalyzer.Touch, out len, out bInA, out aInB)) continue;
                        Work extra = bInA && b.Target ? b : (aInB && a.Target ? a : null);
                        if (extra != null) Delete(extra, rep, StringTable.BelvaLogOverlap());
                        if (bInA || aInB || !a.Target || !b.Target) continue;
                        // Partly overlapping: the first line takes the span of both, the second goes.
                        XYZ dir = (a.B - a.A).Normalize();
                        var pts = new[] { a.A, a.B, b.A, b.B }.OrderBy(p => (p - a.A).DotProduct(dir)).ToList();
                        Move(a, pts[0], pts[3], rep);
                        Delete(b, rep, StringTable.BelvaLogOverlap());
                    }

            foreach (Work x in w.Where(x => x.Target && x.IsLine && !x.Deleted).ToList())
                for (int end = 0; end < 2; end++)
                {
                    XYZ p = end == 0 ? x.A : x.B;
                    if (!IsOpen(w, x, p)) continue;
                    Work other; int otherEnd;
                    double dist = NearestEnd(w, x, p, out other, out otherEnd);
                    if (opts.SnapEndpoints && other != null && dist <= snap)
                    {
                        XYZ q = otherEnd == 0 ? other.A : other.B;
                        XYZ to = other.Target && other.IsLine ? (p + q) / 2 : q;
                        SetEnd(x, end, to, rep);
                        if (other.Target && other.IsLine) SetEnd(other, otherEnd, to, rep);
                        continue;
                    }
                    XYZ proj; Work onto = NearestLine(w, x, p, out proj);
                    if (opts.ProjectEndpoints && onto != null && GeoUtils.DistXY(p, proj) <= snap)
                    {
                        SetEnd(x, end, new XYZ(proj.X, proj.Y, p.Z), rep);
                        continue;
                    }
                    if (!opts.CloseGaps) continue;
                    XYZ target = other != null && dist <= maxGap ? (otherEnd == 0 ? other.A : other.B)
                               : (onto != null && GeoUtils.DistXY(p, proj) <= maxGap ? new XYZ(proj.X, proj.Y, p.Z) : null);
                    if (target == null) continue;
                    if (p.DistanceTo(target) < Line.ShortCurveTolerance) { SetEnd(x, end, target, rep); continue; }
                    w.Add(new Work { ViewId = x.ViewId, From = x.Element, A = p, B = target, IsLine = true, Target = true, Curve = Line.CreateBound(p, target) });
                    rep.Added++;
                    rep.Log.Add(string.Format(StringTable.BelvaLogGap(), x.Name(), Math.Round(Units.ToMm(GeoUtils.DistXY(p, target)), 1)));
                }
        }

        /// <summary>True when no other live line meets the point.</summary>
        static bool IsOpen(List<Work> w, Work self, XYZ p)
        {
            foreach (Work o in w)
            {
                if (o == self || o.Deleted) continue;
                if (GeoUtils.NearXY(p, o.A, AreaAnalyzer.Touch) || GeoUtils.NearXY(p, o.B, AreaAnalyzer.Touch)) return false;
                XYZ proj; double dist, t;
                if (GeoUtils.Project(o.Current(), p, out proj, out dist, out t) && dist <= AreaAnalyzer.Touch) return false;
            }
            return true;
        }

        static double NearestEnd(List<Work> w, Work self, XYZ p, out Work other, out int otherEnd)
        {
            other = null; otherEnd = 0;
            double best = double.MaxValue;
            foreach (Work o in w)
            {
                if (o == self || o.Deleted) continue;
                for (int e = 0; e < 2; e++)
                {
                    double dist = GeoUtils.DistXY(p, e == 0 ? o.A : o.B);
                    if (dist < best) { best = dist; other = o; otherEnd = e; }
                }
            }
            return best;
        }

        static Work NearestLine(List<Work> w, Work self, XYZ p, out XYZ at)
        {
            Work found = null; at = null;
            double best = double.MaxValue;
            foreach (Work o in w)
            {
                XYZ proj; double dist, t;
                if (o == self || o.Deleted || !GeoUtils.Project(o.Current(), p, out proj, out dist, out t)) continue;
                if (dist < best) { best = dist; found = o; at = proj; }
            }
            return found;
        }

        static void SetEnd(Work x, int end, XYZ to, FixReport rep)
        {
            if (end == 0) Move(x, to, x.B, rep); else Move(x, x.A, to, rep);
        }

        static void Move(Work x, XYZ a, XYZ b, FixReport rep)
        {
            double shift = Math.Max(GeoUtils.DistXY(a, x.A), GeoUtils.DistXY(b, x.B));
            if (shift <= 1e-9) return;
            x.A = a; x.B = b;
            if (!x.Changed && x.Element != null) rep.Moved++;
            x.Changed = true;
            rep.Log.Add(string.Format(StringTable.BelvaLogMoved(), x.Name(), Math.Round(Units.ToMm(shift), 1)));
        }

        static void Delete(Work x, FixReport rep, string why)
        {
            if (x.Deleted) return;
            x.Deleted = true;
            rep.Deleted++;
            rep.Log.Add(string.Format(why, x.Name()));
        }

        /// <summary>Writes the plan to the model in one transaction.</summary>
        static void Apply(Document doc, List<Work> work, FixReport rep)
        {
            using (var t = new Transaction(doc, StringTable.BelvaFixTransaction()))
            {
                t.Start();
                foreach (Work x in work)
                {
                    if (x.Element == null)
                    {
                        if (x.Deleted) continue;
                        // the new line takes the sketch plane of the line it starts from
                        SketchPlane sp = x.From != null ? x.From.SketchPlane : null;
                        if (sp == null) sp = SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, x.A));
                        doc.Create.NewAreaBoundaryLine(sp, Line.CreateBound(x.A, x.B), doc.GetElement(x.ViewId) as ViewPlan);
                        continue;
                    }
                    if (!x.Deleted && !x.Changed) continue;
                    if (x.Element.Pinned) x.Element.Pinned = false;
                    if (x.Deleted || x.A.DistanceTo(x.B) < Line.ShortCurveTolerance) doc.Delete(x.Element.Id);
                    else x.Element.GeometryCurve = Line.CreateBound(x.A, x.B);
                }
                doc.Regenerate();
                t.Commit();
            }
        }
    }
}
