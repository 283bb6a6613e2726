// Stand-in for the Revit API (not Revit): rooms, areas, spaces, area schemes and their boundaries.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class SpatialElementBoundaryOptions
    {
        public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; } = SpatialElementBoundaryLocation.Finish;
    }

    public class BoundarySegment
    {
        private readonly Curve _curve;

        public BoundarySegment(Curve curve, ElementId elementId)
        {
            _curve = curve;
            ElementId = elementId ?? ElementId.InvalidElementId;
        }

        /// <summary>The element that forms this part of the boundary (a wall, a boundary line...).</summary>
        public ElementId ElementId { get; }
        public Curve GetCurve() => _curve;
    }

    /// <summary>A room, area or space. Name and Number live in the ROOM_NAME and ROOM_NUMBER parameters; Area (square feet)
    /// in ROOM_AREA; the boundary is what a test or host sets.</summary>
    public class SpatialElement : Element
    {
        public override string Name
        {
            get => get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? string.Empty;
            set => SetBacked(BuiltInParameter.ROOM_NAME, value ?? string.Empty);
        }

        public string Number
        {
            get => get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString() ?? string.Empty;
            set => SetBacked(BuiltInParameter.ROOM_NUMBER, value ?? string.Empty);
        }

        /// <summary>Area in square feet.</summary>
        public double Area
        {
            get => get_Parameter(BuiltInParameter.ROOM_AREA)?.AsDouble() ?? 0d;
            set
            {
                Parameter parameter = get_Parameter(BuiltInParameter.ROOM_AREA) ?? AddParameter(BuiltInParameter.ROOM_AREA, 0d);
                parameter.IsReadOnly = true;
                parameter.RawValue = value;
                parameter.HasValue = true;
            }
        }

        public double Perimeter { get; set; }

        public Level Level => Document?.GetElement(LevelId) as Level;

        /// <summary>The boundary loops GetBoundarySegments returns (empty for an unplaced or unbounded element).</summary>
        public List<IList<BoundarySegment>> Boundary { get; set; } = new List<IList<BoundarySegment>>();

        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options) => Boundary.ToList();

        /// <summary>Sets the boundary from curve loops (segments with no bounding element) and the area they enclose.</summary>
        public void SetBoundary(IEnumerable<CurveLoop> loops)
        {
            List<CurveLoop> list = loops.ToList();
            Boundary = list.Select(l => (IList<BoundarySegment>)l.Select(c => new BoundarySegment(c, ElementId.InvalidElementId)).ToList()).ToList();
            Area = CurveLoop.AreaOf(list);
            Perimeter = list.Sum(l => l.GetExactLength());
        }

        private void SetBacked(BuiltInParameter builtIn, string value)
        {
            Parameter parameter = get_Parameter(builtIn) ?? AddParameter(builtIn, string.Empty);
            parameter.Set(value);
        }
    }

    public class Area : SpatialElement
    {
        protected internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_Areas;
        public ElementId AreaSchemeId { get; set; } = ElementId.InvalidElementId;
        public AreaScheme AreaScheme => Document?.GetElement(AreaSchemeId) as AreaScheme;

        /// <summary>
        /// For each area plan with boundary lines (straight ones): ends closer than 0.0005 ft join; lines with a
        /// free end are dropped until none is left; the faces the remaining lines make are traced, and each
        /// placed area of that scheme and level gets the smallest face around its point as its boundary and
        /// area, or none and area 0 (not enclosed). A line ending on another line's middle does not join it.
        /// </summary>
        internal static void EncloseByLines(Document document)
        {
            foreach (ViewPlan plan in document.Elements.OfType<ViewPlan>().Where(v => v.AreaSchemeId != ElementId.InvalidElementId))
            {
                List<ModelCurve> lines = document.Elements.OfType<ModelCurve>().Where(c => c.OwnerViewId == plan.Id && c.GeometryCurve is Line
                    && c.Category?.BuiltInCategory == BuiltInCategory.OST_AreaSchemeLines).ToList();
                if (lines.Count == 0) continue;
                var nodes = new List<XYZ>();
                int Node(XYZ p)
                {
                    int i = nodes.FindIndex(n => Math.Abs(n.X - p.X) < 0.0005 && Math.Abs(n.Y - p.Y) < 0.0005);
                    if (i < 0) { nodes.Add(p); i = nodes.Count - 1; }
                    return i;
                }
                var edges = lines.Select(l => (A: Node(l.GeometryCurve.GetEndPoint(0)), B: Node(l.GeometryCurve.GetEndPoint(1)), Line: l))
                    .Where(e => e.A != e.B).ToList();
                while (true)
                {
                    var degree = new int[nodes.Count];
                    foreach (var e in edges) { degree[e.A]++; degree[e.B]++; }
                    int before = edges.Count;
                    edges = edges.Where(e => degree[e.A] > 1 && degree[e.B] > 1).ToList();
                    if (edges.Count == before) break;
                }
                // Half-edges around each node by angle; a face continues with the edge just clockwise of the way back.
                var outgoing = new Dictionary<int, List<(int To, int Edge)>>();
                for (int i = 0; i < edges.Count; i++)
                {
                    Out(edges[i].A).Add((edges[i].B, i));
                    Out(edges[i].B).Add((edges[i].A, i));
                }
                List<(int To, int Edge)> Out(int n) => outgoing.TryGetValue(n, out var list) ? list : (outgoing[n] = new List<(int To, int Edge)>());
                double Angle(int from, int to) => Math.Atan2(nodes[to].Y - nodes[from].Y, nodes[to].X - nodes[from].X);
                foreach (var pair in outgoing) pair.Value.Sort((x, y) => Angle(pair.Key, x.To).CompareTo(Angle(pair.Key, y.To)));
                var faces = new List<List<(int From, int To, int Edge)>>();
                var used = new HashSet<(int, int, int)>();
                foreach (var start in outgoing.SelectMany(p => p.Value.Select(h => (From: p.Key, h.To, h.Edge))))
                {
                    var face = new List<(int From, int To, int Edge)>();
                    var h = start;
                    while (used.Add((h.From, h.To, h.Edge)) && face.Count <= edges.Count * 2)
                    {
                        face.Add(h);
                        List<(int To, int Edge)> around = outgoing[h.To];
                        int back = around.FindIndex(o => o.To == h.From && o.Edge == h.Edge);
                        var next = around[(back - 1 + around.Count) % around.Count];
                        h = (h.To, next.To, next.Edge);
                    }
                    if (face.Count > 2) faces.Add(face);
                }
                double Signed(List<(int From, int To, int Edge)> f) => f.Sum(h => nodes[h.From].X * nodes[h.To].Y - nodes[h.To].X * nodes[h.From].Y) / 2;
                bool Inside(List<(int From, int To, int Edge)> f, XYZ p) => f.Count(h =>
                    (nodes[h.From].Y > p.Y) != (nodes[h.To].Y > p.Y)
                    && p.X < nodes[h.From].X + (p.Y - nodes[h.From].Y) * (nodes[h.To].X - nodes[h.From].X) / (nodes[h.To].Y - nodes[h.From].Y)) % 2 == 1;
                foreach (Area area in document.Elements.OfType<Area>().Where(a => a.AreaSchemeId == plan.AreaSchemeId && a.LevelId == plan.LevelId))
                {
                    if (!(area.Location is LocationPoint at)) continue;
                    var face = faces.Where(f => Signed(f) > 1e-9 && Inside(f, at.Point)).OrderBy(Signed).FirstOrDefault();
                    area.Boundary = face == null ? new List<IList<BoundarySegment>>() : new List<IList<BoundarySegment>>
                    {
                        face.Select(h => new BoundarySegment(Line.CreateBound(nodes[h.From], nodes[h.To]), edges[h.Edge].Line.Id)).ToList()
                    };
                    area.Area = face == null ? 0 : Signed(face);
                }
            }
        }
    }

    public class AreaScheme : Element
    {
        protected internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_AreaSchemes;
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
        protected internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_Rooms;
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public class Space : SpatialElement
    {
        protected internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_MEPSpaces;
    }

    /// <summary>An HVAC zone: its area (square feet) is what the callers read.</summary>
    public class Zone : Element
    {
        protected internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_HVAC_Zones;
        public double Area { get; set; }
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural = 0, Beam = 1, Brace = 2, Column = 3, Footing = 4, UnknownFraming = 5 }
}
