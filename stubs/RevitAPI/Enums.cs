// Stand-in for the Revit API (not Revit): the enumerations the add-in names, with Revit's numbers where the code casts them.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Only a few categories are declared, whereas Revit's enum has many more; a Revit number
    /// outside this set is not a defined value here.
    /// </summary>
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Walls = -2000011,
        OST_SketchLines = -2000045,
        OST_Levels = -2000240,
        OST_AreaSchemes = -2000485,
        OST_Schedules = -2000573,
        OST_RvtLinks = -2001352,
        OST_ProjectInformation = -2003101,
        OST_Windows = -2000014,
        OST_Doors = -2000023,
        OST_Floors = -2000032,
        OST_Roofs = -2000035,
        OST_Ceilings = -2000038,
        OST_AreaSchemeLines = -2000079,
        OST_Furniture = -2000080,
        OST_RoofSoffit = -2000090,
        OST_Columns = -2000100,
        OST_Stairs = -2000120,
        OST_StairsRailing = -2000126,
        OST_GenericModel = -2000151,
        OST_Rooms = -2000160,
        OST_CurtainWallPanels = -2000170,
        OST_CurtainWallMullions = -2000171,
        OST_RailingSystem = -2000175,
        OST_Ramps = -2000180,
        OST_StairsRuns = -2000919,
        OST_StairsLandings = -2000920,
        OST_StructuralFoundation = -2001300,
        OST_StructuralFraming = -2001320,
        OST_StructuralColumns = -2001330,
        OST_Areas = -2003200,
        OST_Mass = -2003400,
        OST_MEPSpaces = -2003600,
        OST_HVAC_Zones = -2008107,
        OST_VolumeOfInterest = -2006000,
    }

    /// <summary>
    /// Likewise, only a handful of Revit's built-in parameters are declared.
    /// </summary>
    public enum BuiltInParameter
    {
        INVALID = -1,
        ALL_MODEL_MARK = -1001203,
        HOST_AREA_COMPUTED = -1012805,
        LEVEL_PARAM = -1001952,
        FLOOR_PARAM_IS_STRUCTURAL = -1001954,
        ROOM_NUMBER = -1006900,
        ROOM_NAME = -1006901,
        ROOM_AREA = -1006902,
    }

    public enum StorageType { None = 0, Integer = 1, Double = 2, String = 3, ElementId = 4 }

    public enum SectionType { None = -1, Header = 0, Body = 1, Summary = 2, Footer = 3 }

    public enum SetComparisonResult { LeftEmpty = 1, RightEmpty = 2, BothEmpty = 3, Disjoint = 4, Overlap = 8, Subset = 16, Superset = 32, Equal = 64 }

    public enum ScheduleSortOrder { Ascending = 0, Descending = 1 }

    public enum LinkVisibility { ByHostView = 0, ByLinkView = 1, Custom = 2 }

    public enum SpatialElementBoundaryLocation { Finish = 0, Center = 1, CoreBoundary = 2, CoreCenter = 3 }

    public enum ViewDetailLevel { Undefined = 0, Coarse = 1, Medium = 2, Fine = 3 }

    public enum WorksetKind { UserWorkset = 0, FamilyWorkset = 1, StandardWorkset = 2, ViewWorkset = 3, OtherWorkset = 4 }

    public enum TransactionStatus { Uninitialized = 0, Started = 1, RolledBack = 2, Committed = 3, Pending = 4, Error = 5, Proceed = 6 }

    public enum WallFunction { Interior = 0, Exterior = 1, Foundation = 2, Retaining = 3, Soffit = 4, CoreShaft = 5 }

    public enum ScheduleFieldType { Instance = 1, ElementType = 2, Count = 3, ViewBased = 4, Formula = 5, Percentage = 6, Room = 7, FromRoom = 8, ToRoom = 9, ProjectInfo = 10, Material = 11, MaterialQuantity = 12, RevitLinkInstance = 13, RevitLinkType = 14, StructuralMaterial = 15, Space = 16, Analytical = 17 }

    public enum WallKind { Unknown = -1, Basic = 0, Curtain = 1, Stacked = 2 }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Automatic = 0, Manual = 1, ReadOnly = 2 }

    public enum RegenerationOption { Automatic = 0, Manual = 1 }

    [System.AttributeUsage(System.AttributeTargets.Class, Inherited = false)]
    public sealed class TransactionAttribute : System.Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }

    [System.AttributeUsage(System.AttributeTargets.Class, Inherited = false)]
    public sealed class RegenerationAttribute : System.Attribute
    {
        public RegenerationAttribute(RegenerationOption option) { Option = option; }
        public RegenerationOption Option { get; }
    }
}
