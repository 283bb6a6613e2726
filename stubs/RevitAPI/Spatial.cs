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
