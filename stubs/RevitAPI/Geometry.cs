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
        public double TripleProduct(XYZ middle, XYZ right) => DotProduct(middle.CrossProduct(right));
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public bool IsZeroLength() => GetLength() < 1e-9;
        public bool IsUnitLength() => Math.Abs(GetLength() - 1) < 1e-9;
        public double DistanceTo(XYZ source) => Subtract(source).GetLength();

        public XYZ Normalize()
        {
            double length = GetLength();
            return length < 1e-12 ? Zero : Divide(length);
        }

        public bool IsAlmostEqualTo(XYZ source) => IsAlmostEqualTo(source, 1e-9);
        public bool IsAlmostEqualTo(XYZ source, double tolerance)
            => Math.Abs(X - source.X) <= tolerance && Math.Abs(Y - source.Y) <= tolerance && Math.Abs(Z - source.Z) <= tolerance;

        public double AngleTo(XYZ source)
        {
            double cos = Normalize().DotProduct(source.Normalize());
            return Math.Acos(Math.Max(-1, Math.Min(1, cos)));
        }

        /// <summary>Angle from this vector to <paramref name="right"/> about <paramref name="normal"/>, in [0, 2π).</summary>
        public double AngleOnPlaneTo(XYZ right, XYZ normal)
        {
            XYZ n = normal.Normalize();
            XYZ a = Subtract(n.Multiply(DotProduct(n))), b = right.Subtract(n.Multiply(right.DotProduct(n)));
            double angle = Math.Atan2(n.DotProduct(a.CrossProduct(b)), a.DotProduct(b));
            return angle < 0 ? angle + 2 * Math.PI : angle;
        }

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
        public static UV Zero => new UV(0, 0);
        public static UV BasisU => new UV(1, 0);
        public static UV BasisV => new UV(0, 1);

        public UV() { }
        public UV(double u, double v) { U = u; V = v; }

        public double U { get; }
        public double V { get; }

        public UV Add(UV source) => new UV(U + source.U, V + source.V);
        public UV Subtract(UV source) => new UV(U - source.U, V - source.V);
        public UV Multiply(double value) => new UV(U * value, V * value);
        public UV Divide(double value) => new UV(U / value, V / value);
        public UV Negate() => new UV(-U, -V);
        public double DotProduct(UV source) => U * source.U + V * source.V;
        public double CrossProduct(UV source) => U * source.V - V * source.U;
        public double GetLength() => Math.Sqrt(U * U + V * V);
        public double DistanceTo(UV source) => Subtract(source).GetLength();
        public UV Normalize() { double l = GetLength(); return l < 1e-12 ? Zero : Divide(l); }
        public bool IsAlmostEqualTo(UV source) => IsAlmostEqualTo(source, 1e-9);
        public bool IsAlmostEqualTo(UV source, double tolerance) => Math.Abs(U - source.U) <= tolerance && Math.Abs(V - source.V) <= tolerance;

        public static UV operator +(UV a, UV b) => a.Add(b);
        public static UV operator -(UV a, UV b) => a.Subtract(b);
        public static UV operator -(UV a) => a.Negate();
        public static UV operator *(UV a, double value) => a.Multiply(value);
        public static UV operator *(double value, UV a) => a.Multiply(value);
        public static UV operator /(UV a, double value) => a.Divide(value);

        public override string ToString()
            => "(" + U.ToString("0.000000000", CultureInfo.InvariantCulture) + ", " + V.ToString("0.000000000", CultureInfo.InvariantCulture) + ")";
    }

    public abstract class GeometryObject
    {
        public ElementId GraphicsStyleId { get; set; } = ElementId.InvalidElementId;
        public bool IsElementGeometry { get; set; } = true;
        internal abstract GeometryObject Transformed(Transform transform);
    }

    public class IntersectionResult
    {
        public XYZ XYZPoint { get; set; }
        public UV UVPoint { get; set; }
        public double Parameter { get; set; }
        public double Distance { get; set; }
    }

    public class IntersectionResultArray : IEnumerable<IntersectionResult>
    {
        private readonly List<IntersectionResult> _items = new List<IntersectionResult>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public IntersectionResult get_Item(int index) => _items[index];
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
        public double ApproximateLength => Length;
        public bool IsCyclic => false;
        public double Period => 0;

        public abstract double GetEndParameter(int index);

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

        public double ComputeRawParameter(double normalizedParameter)
            => GetEndParameter(0) + normalizedParameter * (GetEndParameter(1) - GetEndParameter(0));

        public XYZ Evaluate(double parameter, bool normalized) => PointAt(normalized ? ComputeRawParameter(parameter) : parameter);

        /// <summary>Points along the curve: the two ends for a line, a chain of points for an arc.</summary>
        public virtual IList<XYZ> Tessellate() => new List<XYZ> { GetEndPoint(0), GetEndPoint(1) };

        public abstract IntersectionResult Project(XYZ point);

        public double Distance(XYZ point) => Project(point)?.Distance ?? double.MaxValue;

        public Curve CreateTransformed(Transform transform) => TransformedCurve(transform);

        public abstract Curve CreateReversed();

        public Curve Clone() => TransformedCurve(Transform.Identity);

        internal override GeometryObject Transformed(Transform transform) => TransformedCurve(transform);

        public SetComparisonResult Intersect(Curve curve) => Intersect(curve, out _);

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
        private readonly bool _bound;
        private readonly double _length;

        private Line(XYZ origin, XYZ direction, double length, bool bound)
        {
            Origin = origin;
            Direction = direction;
            _length = length;
            _bound = bound;
        }

        /// <summary>Shortest line Revit accepts (its ShortCurveTolerance, in feet).</summary>
        public const double ShortCurveTolerance = 0.00256026455729167;

        public XYZ Origin { get; }
        public XYZ Direction { get; }
        public override bool IsBound => _bound;
        public override double Length => _bound ? _length : double.PositiveInfinity;

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            if (endpoint1 == null || endpoint2 == null) throw new Exceptions.ArgumentNullException("endpoint");
            double length = endpoint1.DistanceTo(endpoint2);
            if (length < ShortCurveTolerance) throw new Exceptions.ArgumentsInconsistentException("Curve length is too small for Revit's tolerance.");
            return new Line(endpoint1, (endpoint2 - endpoint1) / length, length, true);
        }

        public static Line CreateUnbound(XYZ origin, XYZ direction) => new Line(origin, direction.Normalize(), 0, false);

        public override double GetEndParameter(int index) => index == 0 ? 0 : _length;
        internal override XYZ PointAt(double rawParameter) => Origin + Direction * rawParameter;

        public override IntersectionResult Project(XYZ point)
        {
            double t = (point - Origin).DotProduct(Direction);
            if (_bound) t = Math.Max(0, Math.Min(_length, t));
            XYZ onLine = PointAt(t);
            return new IntersectionResult { XYZPoint = onLine, Parameter = t, Distance = onLine.DistanceTo(point) };
        }

        internal override Curve TransformedCurve(Transform transform)
            => _bound ? new Line(transform.OfPoint(Origin), transform.OfVector(Direction).Normalize(), transform.OfPoint(PointAt(_length)).DistanceTo(transform.OfPoint(Origin)), true)
                      : new Line(transform.OfPoint(Origin), transform.OfVector(Direction).Normalize(), 0, false);

        public override Curve CreateReversed()
        {
            if (!_bound) return new Line(Origin, Direction.Negate(), 0, false);
            return new Line(PointAt(_length), Direction.Negate(), _length, true);
        }
    }

    /// <summary>A circular arc: center + radius·(cos θ·XDirection + sin θ·YDirection) for θ in [start, end].</summary>
    public class Arc : Curve
    {
        private readonly double _start, _end;

        private Arc(XYZ center, double radius, double start, double end, XYZ xAxis, XYZ yAxis)
        {
            Center = center;
            Radius = radius;
            _start = start;
            _end = end;
            XDirection = xAxis.Normalize();
            YDirection = yAxis.Normalize();
            Normal = XDirection.CrossProduct(YDirection).Normalize();
        }

        public XYZ Center { get; }
        public double Radius { get; }
        public XYZ XDirection { get; }
        public XYZ YDirection { get; }
        public XYZ Normal { get; }
        public override bool IsBound => true;
        public override double Length => Radius * (_end - _start);

        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
        {
            if (radius <= 0 || endAngle <= startAngle) throw new Exceptions.ArgumentException("Bad arc radius or angles.");
            return new Arc(center, radius, startAngle, endAngle, xAxis, yAxis);
        }

        public static Arc Create(Plane plane, double radius, double startAngle, double endAngle)
            => Create(plane.Origin, radius, startAngle, endAngle, plane.XVec, plane.YVec);

        /// <summary>The arc from <paramref name="end0"/> through <paramref name="pointOnArc"/> to <paramref name="end1"/>.</summary>
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            XYZ ab = pointOnArc - end0, ac = end1 - end0, n = ab.CrossProduct(ac);
            double n2 = n.DotProduct(n);
            if (n2 < 1e-18) throw new Exceptions.ArgumentsInconsistentException("The points are collinear.");
            XYZ center = end0 + (n.CrossProduct(ab) * ac.DotProduct(ac) + ac.CrossProduct(n) * ab.DotProduct(ab)) / (2 * n2);
            XYZ x = (end0 - center).Normalize(), normal = n.Normalize(), y = normal.CrossProduct(x);
            double radius = center.DistanceTo(end0);
            double end = x.AngleOnPlaneTo(end1 - center, normal);
            return new Arc(center, radius, 0, end, x, y);
        }

        public override double GetEndParameter(int index) => index == 0 ? _start : _end;

        internal override XYZ PointAt(double rawParameter)
            => Center + XDirection * (Radius * Math.Cos(rawParameter)) + YDirection * (Radius * Math.Sin(rawParameter));

        public override IList<XYZ> Tessellate()
        {
            int segments = Math.Max(2, (int)Math.Ceiling((_end - _start) / (Math.PI / 36)));
            var points = new List<XYZ>();
            for (int i = 0; i <= segments; i++) points.Add(PointAt(_start + (_end - _start) * i / segments));
            return points;
        }

        public override IntersectionResult Project(XYZ point)
        {
            double angle = XDirection.AngleOnPlaneTo(point - Center, Normal);
            if (angle < _start) angle += 2 * Math.PI;
            if (angle > _end)
            {
                double toStart = PointAt(_start).DistanceTo(point), toEnd = PointAt(_end).DistanceTo(point);
                angle = toStart <= toEnd ? _start : _end;
            }
            XYZ onArc = PointAt(angle);
            return new IntersectionResult { XYZPoint = onArc, Parameter = angle, Distance = onArc.DistanceTo(point) };
        }

        internal override Curve TransformedCurve(Transform transform)
        {
            XYZ x = transform.OfVector(XDirection), y = transform.OfVector(YDirection);
            return new Arc(transform.OfPoint(Center), Radius * x.GetLength(), _start, _end, x, y);
        }

        public override Curve CreateReversed()
            => new Arc(Center, Radius, -_end, -_start, XDirection, YDirection.Negate());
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

        public static CurveLoop CreateViaCopy(CurveLoop original) => Create(original.Select(c => c.Clone()).ToList());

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

        public int NumberOfCurves() => _curves.Count;

        public bool IsOpen() => _curves.Count == 0 || _curves[_curves.Count - 1].GetEndPoint(1).DistanceTo(_curves[0].GetEndPoint(0)) > JoinTolerance;

        public double GetExactLength() => _curves.Sum(c => c.Length);

        public bool HasPlane() => !IsOpen() && Normal().GetLength() > 1e-12;

        public Plane GetPlane()
        {
            if (!HasPlane()) throw new Exceptions.InvalidOperationException("The loop is not planar.");
            return Plane.CreateByNormalAndOrigin(Normal().Normalize(), _curves[0].GetEndPoint(0));
        }

        public bool IsCounterclockwise(XYZ normal) => Normal().DotProduct(normal) > 0;

        public void Flip()
        {
            var reversed = _curves.Select(c => c.CreateReversed()).Reverse().ToList();
            _curves.Clear();
            _curves.AddRange(reversed);
        }

        public void Transform(Transform transform)
        {
            var moved = _curves.Select(c => c.CreateTransformed(transform)).ToList();
            _curves.Clear();
            _curves.AddRange(moved);
        }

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

    public class CurveArray : IEnumerable<Curve>
    {
        private readonly List<Curve> _items = new List<Curve>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public Curve get_Item(int index) => _items[index];
        public void Append(Curve curve) => _items.Add(curve);
        public void Insert(Curve curve, int index) => _items.Insert(index, curve);
        public void Clear() => _items.Clear();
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
        public void Clear() => _items.Clear();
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

        public bool IsIdentity => Origin.IsAlmostEqualTo(XYZ.Zero) && IsTranslation;
        public bool IsTranslation => BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);
        public double Scale => BasisX.GetLength();
        public double Determinant => BasisX.DotProduct(BasisY.CrossProduct(BasisZ));

        public static Transform CreateTranslation(XYZ vector)
        {
            Transform t = Identity;
            t.Origin = vector;
            return t;
        }

        /// <summary>Rotation by <paramref name="angle"/> radians about <paramref name="axis"/> through the origin.</summary>
        public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);

        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
        {
            XYZ k = axis.Normalize();
            double cos = Math.Cos(angle), sin = Math.Sin(angle);
            XYZ Rotate(XYZ v) => v * cos + k.CrossProduct(v) * sin + k * (k.DotProduct(v) * (1 - cos));
            var t = new Transform { BasisX = Rotate(XYZ.BasisX), BasisY = Rotate(XYZ.BasisY), BasisZ = Rotate(XYZ.BasisZ) };
            t.Origin = origin - t.OfVector(origin);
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

        public bool AlmostEqual(Transform other)
            => Origin.IsAlmostEqualTo(other.Origin) && BasisX.IsAlmostEqualTo(other.BasisX) && BasisY.IsAlmostEqualTo(other.BasisY) && BasisZ.IsAlmostEqualTo(other.BasisZ);
    }

    public class BoundingBoxXYZ
    {
        public BoundingBoxXYZ() { }
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
        public bool Enabled { get; set; } = true;
        public bool get_MinEnabled(int dimension) => Enabled;
        public bool get_MaxEnabled(int dimension) => Enabled;
    }

    public class Outline
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint) { MinimumPoint = minimumPoint; MaximumPoint = maximumPoint; }
        public Outline(Outline outline) : this(outline.MinimumPoint, outline.MaximumPoint) { }
        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }
        public bool IsEmpty => MinimumPoint.X > MaximumPoint.X || MinimumPoint.Y > MaximumPoint.Y || MinimumPoint.Z > MaximumPoint.Z;

        public void AddPoint(XYZ point)
        {
            MinimumPoint = new XYZ(Math.Min(MinimumPoint.X, point.X), Math.Min(MinimumPoint.Y, point.Y), Math.Min(MinimumPoint.Z, point.Z));
            MaximumPoint = new XYZ(Math.Max(MaximumPoint.X, point.X), Math.Max(MaximumPoint.Y, point.Y), Math.Max(MaximumPoint.Z, point.Z));
        }

        public bool Contains(XYZ point, double tolerance)
            => point.X >= MinimumPoint.X - tolerance && point.X <= MaximumPoint.X + tolerance
               && point.Y >= MinimumPoint.Y - tolerance && point.Y <= MaximumPoint.Y + tolerance
               && point.Z >= MinimumPoint.Z - tolerance && point.Z <= MaximumPoint.Z + tolerance;

        public bool Intersects(Outline other, double tolerance)
            => MinimumPoint.X <= other.MaximumPoint.X + tolerance && other.MinimumPoint.X <= MaximumPoint.X + tolerance
               && MinimumPoint.Y <= other.MaximumPoint.Y + tolerance && other.MinimumPoint.Y <= MaximumPoint.Y + tolerance
               && MinimumPoint.Z <= other.MaximumPoint.Z + tolerance && other.MinimumPoint.Z <= MaximumPoint.Z + tolerance;
    }

    public class Plane : GeometryObject
    {
        private Plane(XYZ normal, XYZ origin)
        {
            Normal = normal.Normalize();
            Origin = origin;
            XYZ helper = Math.Abs(Normal.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX;
            if (Normal.IsAlmostEqualTo(XYZ.BasisZ)) { XVec = XYZ.BasisX; YVec = XYZ.BasisY; }
            else
            {
                XVec = helper.CrossProduct(Normal).Normalize();
                YVec = Normal.CrossProduct(XVec);
            }
        }

        public XYZ Normal { get; }
        public XYZ Origin { get; }
        public XYZ XVec { get; }
        public XYZ YVec { get; }

        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin) => new Plane(normal, origin);
        public static Plane CreateByThreePoints(XYZ point1, XYZ point2, XYZ point3) => new Plane((point2 - point1).CrossProduct(point3 - point1), point1);

        public void Project(XYZ point, out UV uv, out double distance)
        {
            XYZ d = point - Origin;
            uv = new UV(d.DotProduct(XVec), d.DotProduct(YVec));
            distance = Math.Abs(d.DotProduct(Normal));
        }

        internal override GeometryObject Transformed(Transform transform) => new Plane(transform.OfVector(Normal), transform.OfPoint(Origin));
    }

    public class Options
    {
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public View View { get; set; }
    }

    /// <summary>An element's geometry: a list of geometry objects.</summary>
    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _items;

        public GeometryElement() { _items = new List<GeometryObject>(); }
        public GeometryElement(IEnumerable<GeometryObject> objects) { _items = objects.ToList(); }

        public IList<GeometryObject> Objects => _items;

        public GeometryElement GetTransformed(Transform transform) => new GeometryElement(_items.Select(o => o.Transformed(transform)));

        public BoundingBoxXYZ GetBoundingBox()
        {
            var points = _items.SelectMany(GeometryPoints).ToList();
            if (points.Count == 0) return null;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)),
            };
        }

        private static IEnumerable<XYZ> GeometryPoints(GeometryObject o)
        {
            switch (o)
            {
                case Curve c: return c.Tessellate();
                case Solid s: return s.Faces.SelectMany(f => f.Loops).SelectMany(l => l.Points());
                case Mesh m: return m.Vertices;
                case GeometryInstance g: return g.GetInstanceGeometry().SelectMany(GeometryPoints);
                case GeometryElement e: return e.SelectMany(GeometryPoints);
                default: return Enumerable.Empty<XYZ>();
            }
        }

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

        public GeometryElement GetSymbolGeometry() => SymbolGeometry;
        public GeometryElement GetInstanceGeometry() => SymbolGeometry.GetTransformed(Transform);
        public GeometryElement GetInstanceGeometry(Transform transform) => SymbolGeometry.GetTransformed(transform.Multiply(Transform));

        internal override GeometryObject Transformed(Transform transform) => new GeometryInstance(SymbolGeometry, transform.Multiply(Transform));
    }

    public class Solid : GeometryObject
    {
        private double? _volume;

        public Solid() { }
        public Solid(IEnumerable<Face> faces) { foreach (Face face in faces) Faces.Append(face); }

        public FaceArray Faces { get; } = new FaceArray();

        public EdgeArray Edges
        {
            get
            {
                var edges = new EdgeArray();
                foreach (Face face in Faces)
                    foreach (CurveLoop loop in face.Loops)
                        foreach (Curve curve in loop) edges.Append(new Edge(curve));
                return edges;
            }
        }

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

        public double SurfaceArea => Faces.Sum(f => f.Area);

        public XYZ ComputeCentroid()
        {
            var points = Faces.SelectMany(f => f.Loops).SelectMany(l => l.Points()).ToList();
            return points.Count == 0 ? XYZ.Zero : new XYZ(points.Average(p => p.X), points.Average(p => p.Y), points.Average(p => p.Z));
        }

        public BoundingBoxXYZ GetBoundingBox() => new GeometryElement(new[] { this }).GetBoundingBox();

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

        public virtual double Area => CurveLoop.AreaOf(Loops);

        public IList<CurveLoop> GetEdgesAsCurveLoops() => Loops;

        public XYZ ComputeNormal(UV point) => Loops.Count == 0 ? XYZ.BasisZ : Loops[0].Normal().Normalize();

        public Mesh Triangulate() => Triangulate(0.5);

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
            var loops = Loops.Select(l => CurveLoop.CreateViaTransform(l, transform));
            return this is PlanarFace ? new PlanarFace(loops) : new Face(loops);
        }
    }

    public class PlanarFace : Face
    {
        public PlanarFace() { }
        public PlanarFace(IEnumerable<CurveLoop> loops) : base(loops) { }
        public XYZ FaceNormal => ComputeNormal(null);
        public XYZ Origin => Loops.Count == 0 ? XYZ.Zero : Loops[0].First().GetEndPoint(0);
    }

    public class Edge : GeometryObject
    {
        public Edge(Curve curve) { Curve = curve; }
        public Curve Curve { get; }
        public double ApproximateLength => Curve.Length;
        public Curve AsCurve() => Curve;
        public IList<XYZ> Tessellate() => Curve.Tessellate();
        internal override GeometryObject Transformed(Transform transform) => new Edge(Curve.CreateTransformed(transform));
    }

    public class FaceArray : IEnumerable<Face>
    {
        private readonly List<Face> _items = new List<Face>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public Face get_Item(int index) => _items[index];
        public void Append(Face face) => _items.Add(face);
        public IEnumerator<Face> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class EdgeArray : IEnumerable<Edge>
    {
        private readonly List<Edge> _items = new List<Edge>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public Edge get_Item(int index) => _items[index];
        public void Append(Edge edge) => _items.Add(edge);
        public IEnumerator<Edge> GetEnumerator() => _items.GetEnumerator();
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
        public int get_Index(int index) => _indices[index];
    }
}
