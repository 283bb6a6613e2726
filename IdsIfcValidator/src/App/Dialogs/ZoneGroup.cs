/*
 * Gathers the outlines placed on one floor of a level, totals their area in square metres and
 * builds the group's status text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace App.Dialogs;

/// <summary>Groupe de contours posés sur un sol d’un niveau.</summary>
internal sealed class ZoneGroup
{
    public Floor Floor;
    public long FloorId;
    public int LoopCount;
    public string Error;

    /// <summary>
    /// This is true exactly when StatusText would fall through to a text generated from the
    /// counts.
    /// </summary>
    public bool CanSplit => Error == null && Boundaries.Count > 1;

    /// <summary>Somme des surfaces des contours en m².</summary>
    public double TotalArea => Boundaries.Sum(boundary => boundary.AreaSquareMeters);

    public string StatusText()
    {
        if (Error != null)
        {
            return Error;
        }

        if (Boundaries.Count <= 1)
        {
            return Localization.Messages.od();
        }

        // For example, three outlines with 2, 1 and 0 loops give 3, so the format gets 3 outlines
        // and 3 loops. With no loops at all, only the outline count is shown.
        int loopCount = Boundaries.Sum(boundary => boundary.Loops.Count);
        if (loopCount <= 0)
        {
            return string.Format(CultureInfo.CurrentCulture, Localization.Messages.oE(), Boundaries.Count);
        }

        return string.Format(CultureInfo.CurrentCulture, Localization.Messages.oe(), Boundaries.Count, loopCount);
    }

    public string TypeName = Localization.Messages.e();
    public string LevelName = Localization.Messages.e();
    public string LoopSource = Localization.Messages.e();

    public readonly List<RoomBoundary> Boundaries = new();
}
