using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using App.Text;

namespace BelvaRa.Core
{
    /// <summary>A single defect found anywhere (area or line).</summary>
    public sealed class Finding
    {
        public IssueKind Kind;
        public string Message = StringTable.StringEntry9();
        public readonly List<ElementId> Culprits = new List<ElementId>();
        public XYZ Location;
        public int LoopIndex = -1;
        public double ValueFt;           // magnitude in feet

        public bool IsFatal
        {
            get { return Kind == IssueKind.SolidFailed || Kind == IssueKind.NotEnclosed
                      || Kind == IssueKind.NoBoundary || Kind == IssueKind.NotPlaced; }
        }
        public string KindTitle
        {
            get { return Titles.Of(Kind); }
        }
    }

    /// <summary>User-facing names for defect kinds.</summary>
    public static class Titles
    {
        public static string Of(IssueKind k)
        {
            switch (k)
            {
                case IssueKind.NotPlaced: return StringTable.StringEntry712();
                case IssueKind.NotEnclosed: return StringTable.StringEntry713();
                case IssueKind.NoBoundary: return StringTable.StringEntry714();
                case IssueKind.Gap: return StringTable.StringEntry715();
                case IssueKind.ShortSegment: return StringTable.StringEntry716();
                case IssueKind.SelfIntersection: return StringTable.StringEntry717();
                case IssueKind.Overlap: return StringTable.StringEntry718();
                case IssueKind.LoopInvalid: return StringTable.StringEntry719();
                case IssueKind.SolidFailed: return StringTable.StringEntry720();
                case IssueKind.HolesLost: return StringTable.StringEntry721();
                case IssueKind.DanglingLine: return StringTable.StringEntry722();
                default: return k.ToString();
            }
        }
    }

    /// <summary>Diagnostics for one Revit area and everything found on it.</summary>
    public sealed class AreaDiag
    {
        public ElementId AreaId;
        public long IdValue;
        public string Number = StringTable.StringEntry9();
        public string Name = StringTable.StringEntry9();
        public double AreaSqFt;
        public string SchemeName = StringTable.StringEntry9();
        public string LevelName = StringTable.StringEntry9();
        public ElementId ViewId;
        public double Elevation;
        public int LoopCount;
        public readonly List<ElementId> BoundaryElements = new List<ElementId>();
        public readonly List<Finding> Findings = new List<Finding>();
        public bool SolidOk;
        public bool HolesLost;
        /// <summary>Boundary loops as read (feet, XY); the first is the outer one.</summary>
        public readonly List<LoopOutline> Outlines = new List<LoopOutline>();
        /// <summary>False when the loops do not add up to the area Revit reports.</summary>
        public bool OutlineTrusted;
        public double LoopAreaSqFt;      // outer loop minus holes
        public double OuterAreaSqFt;     // outer loop alone
        public double IfcAreaSqFt;       // base of the extruded solid (what an IFC export gets)
        public double IfcFileAreaSqM = -1;   // below 0 = absent
        public double RusAreaSqM = -1;       // below 0 = absent

        public AreaStatus Status
        {
            get
            {
                if (!SolidOk) return AreaStatus.Broken;
                if (Findings.Count > 0) return AreaStatus.Warning;
                return AreaStatus.Ok;
            }
        }

        public string StatusText
        {
            get
            {
                switch (Status)
                {
                    case AreaStatus.Ok: return StringTable.StringEntry723();
                    case AreaStatus.Warning: return StringTable.StringEntry724();
                    default: return StringTable.StringEntry725();
                }
            }
        }

        /// <summary>Short human label: number and name.</summary>
        public string Caption
        {
            get { return string.IsNullOrEmpty(Number) ? Name : (Number + StringTable.StringEntry376() + Name); }
        }

        /// <summary>List of distinct issue kinds on this area.</summary>
        public string Summary
        {
            get
            {
                if (Findings.Count == 0) return StringTable.StringEntry726();
                var parts = Findings.GroupBy(f => f.Kind)
                    .Select(g => Titles.Of(g.Key) + (g.Count() > 1 ? StringTable.StringEntry1885() + g.Count() : StringTable.StringEntry9()));
                return string.Join(StringTable.StringEntry445(), parts);
            }
        }
    }

    /// <summary>One boundary loop of an area as XY points in feet.</summary>
    public sealed class LoopOutline
    {
        public readonly List<double> X = new List<double>();
        public readonly List<double> Y = new List<double>();
        public bool IsHole;
        public bool Lost;                // a hole the area's value does not subtract
    }

    /// <summary>Diagnostics for a model line.</summary>
    public sealed class LineDiag
    {
        public ElementId LineId;
        public long IdValue;
        public string LevelName = StringTable.StringEntry9();
        public string SchemeName = StringTable.StringEntry9();
        public ElementId ViewId;
        public IssueKind Kind;
        public string Message = StringTable.StringEntry9();
        public double ValueFt;
        public XYZ Location;
        public readonly List<ElementId> Partners = new List<ElementId>();
        public string KindTitle { get { return Titles.Of(Kind); } }
    }

    /// <summary>Everything one scan found.</summary>
    public sealed class ScanResult
    {
        public DateTime Timestamp = DateTime.Now;
        public string DocumentTitle = StringTable.StringEntry9();
        public int TotalAreas;
        public readonly List<AreaDiag> Areas = new List<AreaDiag>();
        public readonly List<LineDiag> Lines = new List<LineDiag>();
    }
}
