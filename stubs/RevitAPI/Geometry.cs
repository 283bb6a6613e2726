// Stand-in for the Revit API (not Revit): points, vectors, curves, loops, transforms, boxes and solid/mesh geometry with plain arithmetic.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ BasisX => new XYZ(1, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);

        public XYZ() { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double this[int index] => index == 0 ? X : index == 1 ? Y : index == 2 ? Z : throw new ArgumentOutOfRangeException(nameof(index));

        public XYZ Add(XYZ source) => new XYZ(X + source.X, Y + source.Y, Z + source.Z);
        public XYZ Subtract(XYZ source) => new XYZ(X - source.X, Y - source.Y, Z - source.Z);
        public XYZ Multiply(double value) => new XYZ(X * value, Y * value, Z * value);
        public XYZ Divide(double value) => new XYZ(X / value, Y / value, Z / value);
        public XYZ Negate() => new XYZ(-X, -Y, -Z);
        public double DotProduct(XYZ source) => X * source.X + Y * source.Y + Z * source.Z;
        public XYZ CrossProduct(XYZ source) => new XYZ(Y * source.Z - Z * source.Y, Z * source.X - X * source.Z, X * source.Y - Y * source.X);
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double DistanceTo(XYZ source) => Subtract(source).GetLength();

        public XYZ Normalize()
        {
            double length = GetLength();
            return length < 1e-12 ? Zero : Divide(length);
        }

        public bool IsAlmostEqualTo(XYZ source) => IsAlmostEqualTo(source, 1e-9);
        public bool IsAlmostEqualTo(XYZ source, double tolerance)
            => Math.Abs(X - source.X) <= tolerance && Math.Abs(Y - source.Y) <= tolerance && Math.Abs(Z - source.Z) <= tolerance;

        public static XYZ operator +(XYZ a, XYZ b) => a.Add(b);
        public static XYZ operator -(XYZ a, XYZ b) => a.Subtract(b);
        public static XYZ operator -(XYZ a) => a.Negate();
        public static XYZ operator *(XYZ a, double value) => a.Multiply(value);
        public static XYZ operator *(double value, XYZ a) => a.Multiply(value);
        public static XYZ operator /(XYZ a, double value) => a.Divide(value);

        public override string ToString()
            => "(" + X.ToString("0.000000000", CultureInfo.InvariantCulture) + ", " + Y.ToString("0.000000000", CultureInfo.InvariantCulture)
               + ", " + Z.ToString("0.000000000", CultureInfo.InvariantCulture) + ")";
    }

    public class UV
    {
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
    }

    public abstract class GeometryObject
    {
        internal abstract GeometryObject Transformed(Transform transform);
    }

    public class IntersectionResult
    {
        public XYZ XYZPoint { get; set; }
        public double Parameter { get; set; }
        public double Distance { get; set; }
    }

    public class IntersectionResultArray : IEnumerable<IntersectionResult>
    {
        private readonly List<IntersectionResult> _items = new List<IntersectionResult>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public void Append(IntersectionResult item) => _items.Add(item);
        public IEnumerator<IntersectionResult> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A curve with a raw parameter range [start, end]; Evaluate/Project/Intersect work on that range.</summary>
    public abstract class Curve : GeometryObject
    {
        internal const double Tolerance = 1e-9;

        public abstract bool IsBound { get; }
        public abstract double Length { get; }

        internal abstract double GetEndParameter(int index);

        /// <summary>The point at a raw parameter.</summary>
        internal abstract XYZ PointAt(double rawParameter);

        internal abstract Curve TransformedCurve(Transform transform);

        public XYZ GetEndPoint(int index)
        {
            if (!IsBound) throw new Exceptions.InvalidOperationException("The curve is unbound.");
            if (index != 0 && index != 1) throw new Exceptions.ArgumentOutOfRangeException("index");
            return PointAt(GetEndParameter(index));
        }

        public double ComputeNormalizedParameter(double rawParameter)
        {
            double start = GetEndParameter(0), end = GetEndParameter(1);
            return Math.Abs(end - start) < 1e-15 ? 0 : (rawParameter - start) / (end - start);
        }

        /// <summary>Points along the curve (the two ends of a line).</summary>
        public virtual IList<XYZ> Tessellate() => new List<XYZ> { GetEndPoint(0), GetEndPoint(1) };

        public abstract IntersectionResult Project(XYZ point);

        internal double Distance(XYZ point) => Project(point).Distance;

        public Curve CreateTransformed(Transform transform) => TransformedCurve(transform);

        public abstract Curve CreateReversed();

        public Curve Clone() => TransformedCurve(Transform.Identity);

        internal override GeometryObject Transformed(Transform transform) => TransformedCurve(transform);

        /// <summary>Crossing points of the two curves (Overlap with results), identical curves (Equal), one lying on the other
        /// (Subset/Superset) or none (Disjoint).</summary>
        public SetComparisonResult Intersect(Curve curve, out IntersectionResultArray resultArray)
        {
            resultArray = null;
            if (this is Line a && curve is Line b && a.IsBound && b.IsBound)
            {
                XYZ a0 = a.GetEndPoint(0), a1 = a.GetEndPoint(1), b0 = b.GetEndPoint(0), b1 = b.GetEndPoint(1);
                bool onA0 = a.Distance(b0) < 1e-6, onA1 = a.Distance(b1) < 1e-6, onB0 = b.Distance(a0) < 1e-6, onB1 = b.Distance(a1) < 1e-6;
                if (a.Direction.CrossProduct(b.Direction).GetLength() < 1e-9 && ((onA0 && onA1) || (onB0 && onB1) || ((onA0 || onA1) && (onB0 || onB1))))
                {
                    bool same = (a0.IsAlmostEqualTo(b0, 1e-6) && a1.IsAlmostEqualTo(b1, 1e-6)) || (a0.IsAlmostEqualTo(b1, 1e-6) && a1.IsAlmostEqualTo(b0, 1e-6));
                    if (same) return SetComparisonResult.Equal;
                    if (onA0 && onA1) return SetComparisonResult.Superset;
                    if (onB0 && onB1) return SetComparisonResult.Subset;
                    // Partly collinear: one shared span touching at the ends.
                    if (a.Length < 1e-9 || b.Length < 1e-9) return SetComparisonResult.Disjoint;
                }
            }

            IList<XYZ> first = Tessellate(), second = curve.Tessellate();
            var results = new IntersectionResultArray();
            for (int i = 0; i + 1 < first.Count; i++)
                for (int j = 0; j + 1 < second.Count; j++)
                {
                    XYZ hit = SegmentHit(first[i], first[i + 1], second[j], second[j + 1]);
                    if (hit == null || results.Any(r => r.XYZPoint.IsAlmostEqualTo(hit, 1e-6))) continue;
                    results.Append(new IntersectionResult { XYZPoint = hit, Parameter = Project(hit).Parameter, Distance = 0 });
                }
            if (results.Size == 0) return SetComparisonResult.Disjoint;
            resultArray = results;
            return SetComparisonResult.Overlap;
        }

        /// <summary>The meeting point of two segments (closest approach under 1e-6), or null.</summary>
        internal static XYZ SegmentHit(XYZ p0, XYZ p1, XYZ q0, XYZ q1)
        {
            XYZ d1 = p1 - p0, d2 = q1 - q0, r = p0 - q0;
            double a = d1.DotProduct(d1), e = d2.DotProduct(d2), f = d2.DotProduct(r);
            double s, t;
            if (a < 1e-18 || e < 1e-18) return null;
            double c = d1.DotProduct(r), b = d1.DotProduct(d2), denom = a * e - b * b;
            if (Math.Abs(denom) < 1e-18 * a * e)
            {
                // Parallel: only an end touching the other segment counts.
                foreach (XYZ p in new[] { p0, p1 })
                    if (SegmentDistance(q0, q1, p) < 1e-6) return p;
                foreach (XYZ q in new[] { q0, q1 })
                    if (SegmentDistance(p0, p1, q) < 1e-6) return q;
                return null;
            }
            s = Math.Max(0, Math.Min(1, (b * f - c * e) / denom));
            t = (b * s + f) / e;
            if (t < 0) { t = 0; s = Math.Max(0, Math.Min(1, -c / a)); }
            else if (t > 1) { t = 1; s = Math.Max(0, Math.Min(1, (b - c) / a)); }
            XYZ onP = p0 + d1 * s, onQ = q0 + d2 * t;
            return onP.DistanceTo(onQ) < 1e-6 ? onP : null;
        }

        internal static double SegmentDistance(XYZ a, XYZ b, XYZ p)
        {
            XYZ d = b - a;
            double len2 = d.DotProduct(d);
            double t = len2 < 1e-18 ? 0 : Math.Max(0, Math.Min(1, (p - a).DotProduct(d) / len2));
            return (a + d * t).DistanceTo(p);
        }
    }

    public class Line : Curve
    {
        private readonly double _length;

        private Line(XYZ origin, XYZ direction, double length)
        {
            Origin = origin;
            Direction = direction;
            _length = length;
        }

        /// <summary>Shortest line Revit accepts (its ShortCurveTolerance, in feet).</summary>
        public const double ShortCurveTolerance = 0.00256026455729167;

        public XYZ Origin { get; }
        public XYZ Direction { get; }
        public override bool IsBound => true;
        public override double Length => _length;

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            if (endpoint1 == null || endpoint2 == null) throw new Exceptions.ArgumentNullException("endpoint");
            double length = endpoint1.DistanceTo(endpoint2);
            if (length < ShortCurveTolerance) throw new Exceptions.ArgumentsInconsistentException("Curve length is too small for Revit's tolerance.");
            return new Line(endpoint1, (endpoint2 - endpoint1) / length, length);
        }

        internal override double GetEndParameter(int index) => index == 0 ? 0 : _length;
        internal override XYZ PointAt(double rawParameter) => Origin + Direction * rawParameter;

        public override IntersectionResult Project(XYZ point)
        {
            double t = Math.Max(0, Math.Min(_length, (point - Origin).DotProduct(Direction)));
            XYZ onLine = PointAt(t);
            return new IntersectionResult { XYZPoint = onLine, Parameter = t, Distance = onLine.DistanceTo(point) };
        }

        internal override Curve TransformedCurve(Transform transform)
        {
            XYZ start = transform.OfPoint(Origin), end = transform.OfPoint(PointAt(_length));
            return new Line(start, (end - start).Normalize(), start.DistanceTo(end));
        }

        public override Curve CreateReversed() => new Line(PointAt(_length), Direction.Negate(), _length);
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        private const double JoinTolerance = 0.0005;
        private readonly List<Curve> _curves = new List<Curve>();

        public CurveLoop() { }

        public static CurveLoop Create(IList<Curve> curves)
        {
            var loop = new CurveLoop();
            foreach (Curve curve in curves) loop.Append(curve);
            return loop;
        }

        public static CurveLoop CreateViaTransform(CurveLoop loop, Transform transform)
            => Create(loop.Select(c => c.CreateTransformed(transform)).ToList());

        /// <summary>Adds a curve; it must start where the last one ends.</summary>
        public void Append(Curve curve)
        {
            if (curve == null) throw new Exceptions.ArgumentNullException("curve");
            if (_curves.Count > 0 && _curves[_curves.Count - 1].GetEndPoint(1).DistanceTo(curve.GetEndPoint(0)) > JoinTolerance)
                throw new Exceptions.ArgumentException("The curve is not contiguous with the loop.");
            _curves.Add(curve);
        }

        public bool IsOpen() => _curves.Count == 0 || _curves[_curves.Count - 1].GetEndPoint(1).DistanceTo(_curves[0].GetEndPoint(0)) > JoinTolerance;

        public double GetExactLength() => _curves.Sum(c => c.Length);

        public bool IsCounterclockwise(XYZ normal) => Normal().DotProduct(normal) > 0;

        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>The loop's points, each curve's tessellation without its last point.</summary>
        internal List<XYZ> Points()
        {
            var points = new List<XYZ>();
            foreach (Curve curve in _curves)
            {
                IList<XYZ> part = curve.Tessellate();
                for (int i = 0; i + 1 < part.Count; i++) points.Add(part[i]);
            }
            return points;
        }

        /// <summary>Newell's vector: its length is twice the enclosed area, its direction the loop's normal.</summary>
        internal XYZ Normal() => NewellVector(Points());

        internal static XYZ NewellVector(IList<XYZ> points)
        {
            double x = 0, y = 0, z = 0;
            for (int i = 0; i < points.Count; i++)
            {
                XYZ a = points[i], b = points[(i + 1) % points.Count];
                x += (a.Y - b.Y) * (a.Z + b.Z);
                y += (a.Z - b.Z) * (a.X + b.X);
                z += (a.X - b.X) * (a.Y + b.Y);
            }
            return new XYZ(x, y, z);
        }

        /// <summary>Enclosed area of the loop.</summary>
        internal double Area() => Normal().GetLength() / 2;

        /// <summary>Area of a profile: its largest loop minus the others.</summary>
        internal static double AreaOf(IEnumerable<CurveLoop> loops)
        {
            var areas = loops.Select(l => l.Area()).OrderByDescending(a => a).ToList();
            return areas.Count == 0 ? 0 : areas[0] - areas.Skip(1).Sum();
        }
    }

    public static class BoundaryValidation
    {
        /// <summary>True when every loop is closed, encloses an area and lies in one horizontal plane.</summary>
        public static bool IsValidHorizontalBoundary(IList<CurveLoop> curveLoops)
            => curveLoops != null && curveLoops.Count > 0 && curveLoops.All(l => l != null && !l.IsOpen() && l.Area() > 1e-9
                && l.Points().All(p => Math.Abs(p.Z - l.Points()[0].Z) < 1e-9));
    }

    public class CurveArray : IEnumerable<Curve>
    {
        private readonly List<Curve> _items = new List<Curve>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public Curve get_Item(int index) => _items[index];
        public void Append(Curve curve) => _items.Add(curve);
        public IEnumerator<Curve> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CurveArrArray : IEnumerable<CurveArray>
    {
        private readonly List<CurveArray> _items = new List<CurveArray>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public CurveArray get_Item(int index) => _items[index];
        public void Append(CurveArray array) => _items.Add(array);
        public IEnumerator<CurveArray> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>An affine transform: point' = Origin + x·BasisX + y·BasisY + z·BasisZ.</summary>
    public class Transform
    {
        public Transform(Transform source)
        {
            Origin = source.Origin;
            BasisX = source.BasisX;
            BasisY = source.BasisY;
            BasisZ = source.BasisZ;
        }

        private Transform() { }

        public static Transform Identity => new Transform { Origin = XYZ.Zero, BasisX = XYZ.BasisX, BasisY = XYZ.BasisY, BasisZ = XYZ.BasisZ };

        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }

        public double Determinant => BasisX.DotProduct(BasisY.CrossProduct(BasisZ));

        public static Transform CreateTranslation(XYZ vector)
        {
            Transform t = Identity;
            t.Origin = vector;
            return t;
        }

        public XYZ OfPoint(XYZ point) => Origin + OfVector(point);
        public XYZ OfVector(XYZ vector) => BasisX * vector.X + BasisY * vector.Y + BasisZ * vector.Z;

        public Transform Multiply(Transform right)
            => new Transform { Origin = OfPoint(right.Origin), BasisX = OfVector(right.BasisX), BasisY = OfVector(right.BasisY), BasisZ = OfVector(right.BasisZ) };

        public static Transform operator *(Transform left, Transform right) => left.Multiply(right);

        public Transform Inverse
        {
            get
            {
                double det = Determinant;
                if (Math.Abs(det) < 1e-15) throw new Exceptions.InvalidOperationException("The transform is not invertible.");
                // Rows of the inverse matrix are the cross products of the columns divided by the determinant.
                XYZ r0 = BasisY.CrossProduct(BasisZ) / det, r1 = BasisZ.CrossProduct(BasisX) / det, r2 = BasisX.CrossProduct(BasisY) / det;
                var inverse = new Transform
                {
                    BasisX = new XYZ(r0.X, r1.X, r2.X),
                    BasisY = new XYZ(r0.Y, r1.Y, r2.Y),
                    BasisZ = new XYZ(r0.Z, r1.Z, r2.Z),
                };
                inverse.Origin = inverse.OfVector(Origin).Negate();
                return inverse;
            }
        }

    }

    public class BoundingBoxXYZ
    {
        public BoundingBoxXYZ() { }
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
    }

    public class Plane : GeometryObject
    {
        private Plane(XYZ normal, XYZ origin)
        {
            Normal = normal.Normalize();
            Origin = origin;
        }

        public XYZ Normal { get; }
        public XYZ Origin { get; }

        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin) => new Plane(normal, origin);

        internal override GeometryObject Transformed(Transform transform) => new Plane(transform.OfVector(Normal), transform.OfPoint(Origin));
    }

    public class Options
    {
        public bool ComputeReferences { get; set; }
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
    }

    /// <summary>An element's geometry: a list of geometry objects.</summary>
    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _items;

        public GeometryElement() { _items = new List<GeometryObject>(); }
        public GeometryElement(IEnumerable<GeometryObject> objects) { _items = objects.ToList(); }

        public GeometryElement GetTransformed(Transform transform) => new GeometryElement(_items.Select(o => o.Transformed(transform)));

        internal override GeometryObject Transformed(Transform transform) => GetTransformed(transform);

        public IEnumerator<GeometryObject> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A placed copy of a symbol's geometry.</summary>
    public class GeometryInstance : GeometryObject
    {
        public GeometryInstance(GeometryElement symbolGeometry, Transform transform)
        {
            SymbolGeometry = symbolGeometry;
            Transform = transform;
        }

        public GeometryElement SymbolGeometry { get; set; }
        public Transform Transform { get; set; }

        public GeometryElement GetInstanceGeometry() => SymbolGeometry.GetTransformed(Transform);

        internal override GeometryObject Transformed(Transform transform) => new GeometryInstance(SymbolGeometry, transform.Multiply(Transform));
    }

    public class Solid : GeometryObject
    {
        private double? _volume;

        public Solid() { }
        public Solid(IEnumerable<Face> faces) { foreach (Face face in faces) Faces.Append(face); }

        public FaceArray Faces { get; } = new FaceArray();

        /// <summary>The volume: as set, else from the closed planar faces (divergence theorem).</summary>
        public double Volume
        {
            get
            {
                if (_volume.HasValue) return _volume.Value;
                double volume = 0;
                foreach (Face face in Faces)
                    foreach (CurveLoop loop in face.Loops)
                    {
                        List<XYZ> points = loop.Points();
                        if (points.Count < 3) continue;
                        volume += CurveLoop.NewellVector(points).DotProduct(points[0]) / 6;
                    }
                return Math.Abs(volume);
            }
            set => _volume = value;
        }

        internal override GeometryObject Transformed(Transform transform)
        {
            var solid = new Solid(Faces.Select(f => (Face)f.Transformed(transform)));
            if (_volume.HasValue) solid._volume = _volume;
            return solid;
        }
    }

    /// <summary>A face bounded by curve loops (the first is the outer one).</summary>
    public class Face : GeometryObject
    {
        public Face() { }
        public Face(IEnumerable<CurveLoop> loops) { Loops = loops.ToList(); }

        public IList<CurveLoop> Loops { get; set; } = new List<CurveLoop>();
        /// <summary>The mesh Triangulate returns; when unset, the outer loop is triangulated.</summary>
        public Mesh Mesh { get; set; }

        public double Area => CurveLoop.AreaOf(Loops);

        /// <summary>Ear-clips the outer loop (holes are not cut out).</summary>
        public Mesh Triangulate(double levelOfDetail)
        {
            if (Mesh != null) return Mesh;
            if (Loops.Count == 0) return new Mesh(new List<XYZ>(), new List<int[]>());
            List<XYZ> points = Loops[0].Points();
            XYZ normal = Loops[0].Normal();
            var indices = Enumerable.Range(0, points.Count).ToList();
            var triangles = new List<int[]>();
            int guard = 0;
            while (indices.Count > 3 && guard++ < 10000)
            {
                bool clipped = false;
                for (int i = 0; i < indices.Count; i++)
                {
                    int prev = indices[(i + indices.Count - 1) % indices.Count], cur = indices[i], next = indices[(i + 1) % indices.Count];
                    XYZ a = points[prev], b = points[cur], c = points[next];
                    if ((b - a).CrossProduct(c - b).DotProduct(normal) <= 0) continue;
                    bool inside = indices.Any(k => k != prev && k != cur && k != next && InTriangle(points[k], a, b, c, normal));
                    if (inside) continue;
                    triangles.Add(new[] { prev, cur, next });
                    indices.RemoveAt(i);
                    clipped = true;
                    break;
                }
                if (!clipped) break;
            }
            if (indices.Count == 3) triangles.Add(indices.ToArray());
            return new Mesh(points, triangles);
        }

        private static bool InTriangle(XYZ p, XYZ a, XYZ b, XYZ c, XYZ normal)
            => (b - a).CrossProduct(p - a).DotProduct(normal) >= 0 && (c - b).CrossProduct(p - b).DotProduct(normal) >= 0
               && (a - c).CrossProduct(p - c).DotProduct(normal) >= 0;

        internal override GeometryObject Transformed(Transform transform)
        {
            return new Face(Loops.Select(l => CurveLoop.CreateViaTransform(l, transform))) { Mesh = (Mesh)Mesh?.Transformed(transform) };
        }
    }

    public class FaceArray : IEnumerable<Face>
    {
        private readonly List<Face> _items = new List<Face>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public void Append(Face face) => _items.Add(face);
        public IEnumerator<Face> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A triangle mesh: vertices and index triples.</summary>
    public class Mesh : GeometryObject
    {
        private readonly List<int[]> _triangles;

        public Mesh(IList<XYZ> vertices, IList<int[]> triangles)
        {
            Vertices = vertices.ToList();
            _triangles = triangles.ToList();
        }

        public IList<XYZ> Vertices { get; }
        public int NumTriangles => _triangles.Count;
        public MeshTriangle get_Triangle(int index) => new MeshTriangle(this, _triangles[index]);

        internal override GeometryObject Transformed(Transform transform) => new Mesh(Vertices.Select(transform.OfPoint).ToList(), _triangles);
    }

    public class MeshTriangle
    {
        private readonly Mesh _mesh;
        private readonly int[] _indices;
        internal MeshTriangle(Mesh mesh, int[] indices) { _mesh = mesh; _indices = indices; }
        public XYZ get_Vertex(int index) => _mesh.Vertices[_indices[index]];
    }
}
