/*
 * Tallies the outcomes of one zone placement run and formats them as a single summary line.
 */
using System.Collections.Generic;
using System.Globalization;

namespace App.Dialogs;

/// <summary>Compteurs du résultat d’une pose de zones.</summary>
internal sealed class ZoneCounts
{
    public int Rooms;
    public int Placed;
    public int Skipped;
    public int Failed;
    public int Merged;
    public int Unchanged;

    public string Summary()
    {
        // The counters fill format slots 0 to 5 in field order, so the format text must index them
        // in that order.
        return string.Format(CultureInfo.CurrentCulture,
            Localization.Messages.oF(),
            Rooms,
            Placed,
            Skipped,
            Failed,
            Merged,
            Unchanged);
    }

    public readonly List<long> Durations = new();
}
