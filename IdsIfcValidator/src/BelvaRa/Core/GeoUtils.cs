/*
 * Provides XY-plane geometry helpers for Revit curves: tessellation with an endpoint fallback,
 * shoelace area and orientation, bounding boxes, point distance and projection, a
 * self-intersection search and a collinear-overlap test. Curved segments are reduced to Tess
 * polylines for area and box work, so those results follow Revit's sampling. SelfIntersections and
 * the two nested grid classes share one spatial-hash scheme: floor(x/cell) and floor(y/cell) are
 * packed into a long key, and lookups scan the 3x3 block of cells around a point. Most methods
 * catch Revit exceptions and return a neutral value (false, zero, empty, or the input loop)
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace BelvaRa.Core
{
    /// <summary>
    /// Geometry math for 2D area boundaries. Works on the XY projection.
    /// </summary>
    public static class GeoUtils
    {
        /// <summary>Polyline that approximates a curve, sampled by Revit.</summary>
        public static IList<XYZ> Tess(Curve c)
        {
            // If Revit throws, the chord between the two endpoints stands in, so callers still get
            // at least two points.
            try { return c.Tessellate(); }
            catch { return new List<XYZ> { c.GetEndPoint(0), c.GetEndPoint(1) }; }
        }

        /// <summary>Shoelace area of a closed XY polygon. Positive = CCW, negative = CW.</summary>
        public static double SignedArea(IEnumerable<XYZ> pts)
        {
            // Materialised once because the loop below indexes the points by position.
            var p = pts as IList<XYZ> ?? pts.ToList();
            // Fewer than three points enclose no area.
            if (p.Count < 3) return 0;
            double a = 0;
            for (int i = 0; i < p.Count; i++)
            {
                // The modulo pairs the last point with the first to close the polygon. For the
                // unit square (0,0),(1,0),(1,1),(0,1) the terms are 0, 1, 1, 0, giving 2 and an
                // area of +1, which is counter-clockwise.
                XYZ u = p[i], v = p[(i + 1) % p.Count];
                a += u.X * v.Y - v.X * u.Y;
            }
            return a * 0.5;
        }

        public static double SignedArea(IList<Curve> curves)
        {
            var pts = new List<XYZ>();
            foreach (Curve c in curves)
            {
                var t = Tess(c);
                // Drops each curve's last sample, which in a chained loop equals the next curve's
                // first; the closing edge then comes from the modulo wrap. Z is ignored.
                for (int i = 0; i < t.Count - 1; i++) pts.Add(t[i]);
            }
            return SignedArea(pts);
        }

        public static double SignedArea(CurveLoop loop) { return SignedArea(loop.ToList()); }

        /// <summary>Returns a copy of the loop traversed in the opposite direction (same geometry).</summary>
        public static CurveLoop Reverse(CurveLoop loop)
        {
            // Reversing both the curve order and each curve keeps the chain connected end to start
            // in the new direction.
            var curves = loop.ToList();
            curves.Reverse();
            var rev = new List<Curve>();
            foreach (Curve c in curves) rev.Add(c.CreateReversed());
            return CurveLoop.Create(rev);
        }

        public static CurveLoop Orient(CurveLoop loop, bool counterClockwise)
        {
            bool isCcw;
            // Zero area counts as clockwise, so asking for counter-clockwise reverses a degenerate
            // loop; if the area cannot be computed, the loop comes back unchanged.
            try { isCcw = SignedArea(loop) > 0; } catch { return loop; }
            if (isCcw == counterClockwise) return loop;
            // If reversal fails, the original loop is returned, so the result's orientation is not
            // guaranteed.
            try { return Reverse(loop); } catch { return loop; }
        }

        /// <summary>Axis-aligned bounding box of a curve set.</summary>
        public static void BBox(IEnumerable<Curve> curves, out XYZ min, out XYZ max)
        {
            // Seeds let any sample replace them; with no samples minX stays above maxX, and both
            // outputs fall back to the origin.
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            foreach (var c in curves)
                foreach (var p in Tess(c))
                {
                    if (p.X < minX) minX = p.X; if (p.Y < minY) minY = p.Y; if (p.Z < minZ) minZ = p.Z;
                    if (p.X > maxX) maxX = p.X; if (p.Y > maxY) maxY = p.Y; if (p.Z > maxZ) maxZ = p.Z;
                }
            if (minX > maxX) { min = XYZ.Zero; max = XYZ.Zero; return; }
            min = new XYZ(minX, minY, minZ); max = new XYZ(maxX, maxY, maxZ);
        }

        /// <summary>True when two points coincide in XY within tol.</summary>
        public static bool NearXY(XYZ a, XYZ b, double tol)
        {
            // A null point is never near anything.
            if (a == null || b == null) return false;
            double dx = a.X - b.X, dy = a.Y - b.Y;
            // Compares squared lengths to avoid a square root; a distance exactly equal to tol
            // counts as near.
            return dx * dx + dy * dy <= tol * tol;
        }

        public static double DistXY(XYZ a, XYZ b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y;
            return System.Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Closest point on a curve to p; dist is measured in XY.
        /// normParam is the normalized parameter on the curve where it was found, or -1.
        /// </summary>
        public static bool Project(Curve c, XYZ p, out XYZ proj, out double dist, out double normParam)
        {
            // Failure leaves proj null, dist at MaxValue and normParam at -1.
            proj = null; dist = double.MaxValue; normParam = -1;
            try
            {
                // Revit picks the closest point in 3D, but dist below reports only its XY
                // separation from p.
                IntersectionResult ir = c.Project(p);
                if (ir == null) return false;
                proj = ir.XYZPoint;
                dist = DistXY(p, proj);
                // A failed normalisation leaves normParam at -1 while the method still returns
                // true.
                try { normParam = c.ComputeNormalizedParameter(ir.Parameter); } catch { normParam = -1; }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Finds points where non-adjacent curves in a loop cross each other.
        /// A clean boundary has none.
        /// </summary>
        public static List<Tuple<int, int, XYZ>> SelfIntersections(IList<Curve> curves, double tol, int maxCurves = 3000)
        {
            var hits = new List<Tuple<int, int, XYZ>>();
            int n = curves.Count;
            // With three or fewer curves every pair is adjacent, so there is nothing to test;
            // loops above maxCurves return empty without testing.
            if (n < 4 || n > maxCurves) return hits;

            // bucket the curves into grid cells so only local pairs are tested
            double cell = 3.0;
            // Each curve index goes into every 3-unit cell its bounding box touches.
            var grid = new Dictionary<long, List<int>>();
            var box = new XYZ[n][];
            for (int i = 0; i < n; i++)
            {
                XYZ mn, mx;
                BBox(new[] { curves[i] }, out mn, out mx);
                box[i] = new[] { mn, mx };
                // Floor keeps negative coordinates in the right cell: x = -0.5 maps to cell -1,
                // not 0.
                int i0 = (int)System.Math.Floor(mn.X / cell), i1 = (int)System.Math.Floor(mx.X / cell);
                int j0 = (int)System.Math.Floor(mn.Y / cell), j1 = (int)System.Math.Floor(mx.Y / cell);
                for (int a = i0; a <= i1; a++)
                    for (int b = j0; b <= j1; b++)
                    {
                        // The uint cast stops a negative b from sign-extending over a; a = 1, b =
                        // -1 packs as high word 1 and low word 0xFFFFFFFF.
                        long key = ((long)a << 32) ^ (uint)b;
                        List<int> list;
                        if (!grid.TryGetValue(key, out list)) { list = new List<int>(); grid[key] = list; }
                        list.Add(i);
                    }
            }

            // A pair sharing several cells appears once per cell; this set ensures it is
            // intersected only once.
            var seen = new HashSet<long>();
            foreach (var cellList in grid.Values)
            {
                for (int x = 0; x < cellList.Count; x++)
                    for (int y = x + 1; y < cellList.Count; y++)
                    {
                        int i = cellList[x], j = cellList[y];
                        // Ordering i < j makes the adjacency checks and the pair key independent
                        // of cell order.
                        if (i > j) { int t = i; i = j; j = t; }
                        if (j == i + 1) continue;                 // consecutive curves share an endpoint
                        if (i == 0 && j == n - 1) continue;       // ...as do the first and last
                        long key = ((long)i << 32) | (uint)j;
                        if (!seen.Add(key)) continue;
                        // quick bbox reject
                        if (box[i][1].X < box[j][0].X - tol || box[j][1].X < box[i][0].X - tol ||
                            box[i][1].Y < box[j][0].Y - tol || box[j][1].Y < box[i][0].Y - tol) continue;
                        SetComparisonResult sc;
                        IntersectionResultArray ir;
                        try { sc = curves[i].Intersect(curves[j], out ir); } catch { continue; }
                        // Only an Overlap result that has points is recorded; every other
                        // comparison outcome is skipped.
                        if (sc != SetComparisonResult.Overlap || ir == null) continue;
                        // Records just the first crossing point of each pair.
                        foreach (IntersectionResult r in ir)
                        {
                            hits.Add(Tuple.Create(i, j, r.XYZPoint));
                            break;
                        }
                        // Stops once 201 pairs are found, so large tangles return quickly with a
                        // partial list.
                        if (hits.Count > 200) return hits;
                    }
            }
            return hits;
        }

        /// <summary>
        /// True if two lines overlap along a shared span (collinear and their projections intersect).
        /// Returns the overlap length and which line is fully inside the other.
        /// </summary>
        public static bool CollinearOverlap(Line a, Line b, double tol, out double overlapLen,
            out bool bInsideA, out bool aInsideB)
        {
            overlapLen = 0; bInsideA = false; aInsideB = false;
            XYZ da = a.Direction, db = b.Direction;
            if (da == null || db == null) return false;
            // For unit directions this length is the sine of the angle between them, about 0.0057
            // degrees at 1e-4; opposite directions also pass.
            if (da.CrossProduct(db).GetLength() > 1e-4) return false;        // not parallel
            XYZ ao = a.GetEndPoint(0), bo = b.GetEndPoint(0), be = b.GetEndPoint(1);
            // Perpendicular distances of b's ends from a's infinite line, measured in 3D; both
            // must lie within tol.
            double off1 = da.CrossProduct(bo - ao).GetLength();
            double off2 = da.CrossProduct(be - ao).GetLength();
            if (off1 > tol || off2 > tol) return false;                       // parallel but not on the same line
            double len = a.Length;
            if (len < 1e-9) return false;
            // parameters of b's ends measured along a
            double pb0 = (bo - ao).DotProduct(da), pb1 = (be - ao).DotProduct(da);
            double lo = System.Math.Min(pb0, pb1), hi = System.Math.Max(pb0, pb1);
            double start = System.Math.Max(0, lo), end = System.Math.Min(len, hi);
            overlapLen = System.Math.Max(0, end - start);
            // Lines that only touch at an endpoint have overlap up to tol and are rejected.
            if (overlapLen <= tol) return false;
            bInsideA = lo >= -tol && hi <= len + tol;
            aInsideB = lo <= tol && hi >= len - tol;
            return true;
        }

        /// <summary>Buckets geometry by XY grid cells so proximity lookups don't scan everything.</summary>
        public sealed class CurveGrid
        {
            readonly double cellSize;
            readonly Dictionary<long, List<int>> map = new Dictionary<long, List<int>>();
            /// <summary>
            /// The 0.1 floor keeps a zero or tiny cell size from dividing by zero or creating huge
            /// cell ranges.
            /// </summary>
            public CurveGrid(double cell) { cellSize = System.Math.Max(cell, 0.1); }

            public void Add(int index, Curve c)
            {
                XYZ mn, mx;
                GeoUtils.BBox(new[] { c }, out mn, out mx);
                var i0 = (int)System.Math.Floor(mn.X / cellSize); var j0 = (int)System.Math.Floor(mn.Y / cellSize);
                var i1 = (int)System.Math.Floor(mx.X / cellSize); var j1 = (int)System.Math.Floor(mx.Y / cellSize);
                // A box covering more than 20000 cells is registered only in its minimum-corner
                // cell, so Near finds it only near that corner.
                if ((long)(i1 - i0 + 1) * (j1 - j0 + 1) > 20000) { i1 = i0; j1 = j0; }   // clamp unusually large boxes
                for (int i = i0; i <= i1; i++)
                    for (int j = j0; j <= j1; j++)
                    {
                        long key = ((long)i << 32) ^ (uint)j;
                        List<int> list;
                        if (!map.TryGetValue(key, out list)) { list = new List<int>(); map[key] = list; }
                        list.Add(index);
                    }
            }

            /// <summary>Distinct indexes of curves whose cell is within one cell of the point.</summary>
            public IEnumerable<int> Near(XYZ p)
            {
                // Returns candidates, not matches: every curve whose box lies within one cell size
                // of p is included, but callers must still measure distance. The set removes
                // curves listed in several cells, and results are produced lazily as the caller
                // enumerates.
                int ci = (int)System.Math.Floor(p.X / cellSize), cj = (int)System.Math.Floor(p.Y / cellSize);
                var seen = new HashSet<int>();
                for (int a = -1; a <= 1; a++)
                    for (int b = -1; b <= 1; b++)
                    {
                        long key = ((long)(ci + a) << 32) ^ (uint)(cj + b);
                        List<int> list;
                        if (!map.TryGetValue(key, out list)) continue;
                        foreach (int idx in list) if (seen.Add(idx)) yield return idx;
                    }
            }
        }

        /// <summary>
        /// Buckets points by XY grid cells for fast near-point lookups.
        /// </summary>
        public sealed class PointGrid
        {
            readonly double cellSize;
            readonly Dictionary<long, List<int>> map = new Dictionary<long, List<int>>();
            readonly List<XYZ> pts = new List<XYZ>();

            /// <summary>
            /// The 1e-6 floor avoids dividing by a zero cell size.
            /// </summary>
            public PointGrid(double cell) { cellSize = System.Math.Max(cell, 1e-6); }

            public int Add(XYZ p)
            {
                // Indexes are assigned in insertion order and are the values Near yields and Point
                // accepts.
                int idx = pts.Count; pts.Add(p);
                int i = (int)System.Math.Floor(p.X / cellSize), j = (int)System.Math.Floor(p.Y / cellSize);
                long key = ((long)i << 32) ^ (uint)j;
                List<int> list;
                if (!map.TryGetValue(key, out list)) { list = new List<int>(); map[key] = list; }
                list.Add(idx);
                return idx;
            }

            public IEnumerable<int> Near(XYZ p)
            {
                // Each point sits in exactly one cell, so no de-duplication is needed. Every point
                // within one cell size of p is returned, and points up to about two cells away may
                // be too, so callers must filter by distance.
                int ci = (int)System.Math.Floor(p.X / cellSize), cj = (int)System.Math.Floor(p.Y / cellSize);
                for (int a = -1; a <= 1; a++)
                    for (int b = -1; b <= 1; b++)
                    {
                        long key = ((long)(ci + a) << 32) ^ (uint)(cj + b);
                        List<int> list;
                        if (!map.TryGetValue(key, out list)) continue;
                        foreach (int idx in list) yield return idx;
                    }
            }

            /// <summary>
            /// Throws for an index not produced by Add, as with any List indexer.
            /// </summary>
            public XYZ Point(int i) { return pts[i]; }
            public int Count { get { return pts.Count; } }
        }
    }
}
