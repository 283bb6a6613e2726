/*
 * Holds the spaces read from one file: each IfcSpaceInfo keeps identifiers, names and two optional
 * areas, with -1 meaning absent so a zero area still counts as present. IfcSpaceFileResult
 * collects them with two counters and an Error string that starts empty.
 */
using System.Collections.Generic;

namespace BelvaRa.Core;

/// <summary>One IfcSpace extracted from an IFC file.</summary>
public sealed class IfcSpaceInfo
{
    public string GlobalId = "";
    public string Name = "";
    public string LongName = "";
    /// <summary>-1 when the file carries no area quantity for this space.</summary>
    public double QuantitySqM = -1;
    /// <summary>-1 when no area property is present.</summary>
    public double PropertySqM = -1;
    public long RevitId = -1;

    /// <summary>Quantity area if present, otherwise the area property.</summary>
    public double BestAreaSqM => QuantitySqM >= 0 ? QuantitySqM : PropertySqM;
}

/// <summary>Result of parsing one IFC file's spaces.</summary>
public sealed class IfcSpaceFileResult
{
    /// <summary>
    /// The list reference is fixed, but entries are added in place.
    /// </summary>
    public readonly List<IfcSpaceInfo> Spaces = new();
    public int WithQuantity;
    public int WithProperty;
    public string Error = "";
}
