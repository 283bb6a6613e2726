/*
 * Tallies the outcomes of one floor split run and formats them as a single summary line.
 */
using System.Collections.Generic;
using System.Globalization;

namespace App.Dialogs;

/// <summary>Compteurs du résultat d’un découpage de sols.</summary>
internal sealed class ZoneCounts
{
    public int Attempted;
    public int Split;
    public int Skipped;
    public int Failed;
    public int Created;
    public int Deleted;

    public string Summary()
    {
        // The counters fill format slots 0 to 5 in field order, so the format text must index them
        // in that order.
        return string.Format(CultureInfo.CurrentCulture,
            Localization.Messages.oF(),
            Attempted,
            Split,
            Skipped,
            Failed,
            Created,
            Deleted);
    }

    public readonly List<long> CreatedIds = new();
}
