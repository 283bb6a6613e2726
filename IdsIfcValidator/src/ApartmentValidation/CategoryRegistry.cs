/*
 * Declares the fixed table of schedule configurations, one per Revit category, and resolves which
 * mapping entries apply to each one. A configuration's Label is also its lookup key into
 * ItemCatalog.Groups. GetEntries either uses that single label through GetEntriesByKey or,
 * when the configuration lists FieldNames, merges the groups for several keys into one list with
 * duplicates removed. Any key not found falls back to the group stored under Messages.afA(). That
 * fallback key must therefore exist in ItemCatalog.Groups, or the indexer lookup fails for every
 * unknown key.
 */
#nullable disable
#pragma warning disable 1591
using Autodesk.Revit.DB;
using System.Collections.Generic;
using Messages = Localization.Messages;

namespace ApartmentValidation;

/// <summary>
/// Schedule configurations per Revit category and the mapping entries that apply to each of them.
/// </summary>
internal static class CategoryRegistry
{
    public const string NamePrefix = "ЦИМ АГР_";

    /// <summary>
    /// Every key here is also the Label of some other configuration. This lets the generic model
    /// schedule gather the mapping groups of walls, columns, stairs, floors and the other
    /// categories into one list.
    /// </summary>
    private static readonly string[] CombinedLabels =
    {
        Messages.afk(), Messages.afo(), Messages.aft(), Messages.afU(), Messages.afW(),
        Messages.afw(), Messages.afX(), Messages.afx(), Messages.afY(), Messages.afy()
    };

    /// <summary>
    /// Several configurations share a Label, such as Columns and StructuralColumns, and so they
    /// resolve to the same mapping group. A Label of Messages.afA() resolves to the fallback group
    /// directly. The optional properties (Alias, FieldNames, IncludeAll, PerAreaScheme,
    /// FallbackCategory) are set only where a category needs them.
    /// </summary>
    public static readonly ScheduleConfig[] Categories =
    {
        new ScheduleConfig
        {
            Label = Messages.afe(),
            Category = BuiltInCategory.OST_Rooms,
            Name = Messages.aGQ()
        },
        new ScheduleConfig
        {
            Label = Messages.afj(),
            Category = BuiltInCategory.OST_Areas,
            Name = Messages.aGq(),
            PerAreaScheme = true,
            Alias = Messages.ralveVia()
        },
        new ScheduleConfig
        {
            Label = Messages.afk(),
            Category = BuiltInCategory.OST_Walls,
            Name = Messages.ralveVia()
        },
        new ScheduleConfig
        {
            Label = Messages.afo(),
            Category = BuiltInCategory.OST_Columns,
            Name = Messages.aGS()
        },
        new ScheduleConfig
        {
            Label = Messages.afo(),
            Category = BuiltInCategory.OST_StructuralColumns,
            Name = Messages.aGs()
        },
        new ScheduleConfig
        {
            Label = Messages.afW(),
            Category = BuiltInCategory.OST_Floors,
            Name = Messages.aGT()
        },
        new ScheduleConfig
        {
            Label = Messages.afA(),
            Category = BuiltInCategory.OST_Roofs,
            Name = Messages.aGt(),
            Alias = Messages.aGU()
        },
        new ScheduleConfig
        {
            Label = Messages.aft(),
            Category = BuiltInCategory.OST_Stairs,
            Name = Messages.aGu()
        },
        new ScheduleConfig
        {
            Label = Messages.aft(),
            Category = BuiltInCategory.OST_StairsRuns,
            Name = Messages.aGV(),
            Alias = Messages.aGv()
        },
        new ScheduleConfig
        {
            Label = Messages.afW(),
            Category = BuiltInCategory.OST_StairsLandings,
            Name = Messages.aGW()
        },
        new ScheduleConfig
        {
            Label = Messages.afw(),
            Category = BuiltInCategory.OST_Doors,
            Name = Messages.aGw()
        },
        new ScheduleConfig
        {
            Label = Messages.afX(),
            Category = BuiltInCategory.OST_Windows,
            Name = Messages.aGX()
        },
        new ScheduleConfig
        {
            Label = Messages.afx(),
            Category = BuiltInCategory.OST_RoofSoffit,
            Name = Messages.aGx()
        },
        new ScheduleConfig
        {
            Label = Messages.afY(),
            Category = BuiltInCategory.OST_CurtainWallMullions,
            Name = Messages.aGY()
        },
        new ScheduleConfig
        {
            Label = Messages.afy(),
            Category = BuiltInCategory.OST_CurtainWallPanels,
            Name = Messages.aGy()
        },
        new ScheduleConfig
        {
            Label = Messages.afx(),
            Category = BuiltInCategory.OST_Ceilings,
            Name = Messages.aGZ(),
            Alias = Messages.aGz()
        },
        new ScheduleConfig
        {
            Label = Messages.afA(),
            Category = BuiltInCategory.OST_GenericModel,
            Name = Messages.agA(),
            FieldNames = CombinedLabels,
            Alias = Messages.aga()
        },
        new ScheduleConfig
        {
            Label = Messages.afU(),
            Category = BuiltInCategory.OST_Ramps,
            Name = Messages.agB(),
            IncludeAll = true
        },
        new ScheduleConfig
        {
            Label = Messages.afA(),
            Category = BuiltInCategory.OST_StairsRailing,
            Name = Messages.agb(),
            FallbackCategory = BuiltInCategory.OST_RailingSystem,
            IncludeAll = true
        },
        new ScheduleConfig
        {
            Label = Messages.afA(),
            Category = BuiltInCategory.OST_StructuralFraming,
            Name = Messages.agC(),
            IncludeAll = true
        },
        new ScheduleConfig
        {
            Label = Messages.afA(),
            Category = BuiltInCategory.OST_Furniture,
            Name = Messages.agc(),
            IncludeAll = true,
            Alias = Messages.agD()
        }
    };

    /// <summary>
    /// The lookup never returns null for a missing key. A key absent from ItemCatalog.Groups yields
    /// the same list as the afA() key, so callers cannot tell a missing key from the fallback key.
    /// </summary>
    public static IReadOnlyList<MappingEntry> GetEntriesByKey(string key)
        => ItemCatalog.Groups.TryGetValue(key, out var entries)
            ? entries
            : ItemCatalog.Groups[Messages.afA()];

    public static IReadOnlyList<MappingEntry> GetEntries(ScheduleConfig schedule)
    {
        // Configurations without FieldNames, which is all but the generic model one, take the
        // single-key path and get the catalog's list back directly rather than a copy.
        if (schedule.FieldNames == null || schedule.FieldNames.Length == 0)
            return GetEntriesByKey(schedule.Label);

        var result = new List<MappingEntry>();
        // Entry keys are compared exactly and case-sensitively. The first occurrence wins, so an
        // entry found under afk() hides a later entry with the same Key under afo().
        var seen = new HashSet<string>(System.StringComparer.Ordinal);
        foreach (var key in schedule.FieldNames)
        {
            // A FieldNames key missing from the catalog contributes the afA() fallback group,
            // whose entries are then deduplicated like any other group's.
            foreach (var entry in GetEntriesByKey(key))
            {
                if (seen.Add(entry.Key))
                    result.Add(entry);
            }
        }
        // The merged list is built afresh on each call. Its order follows FieldNames first and
        // then each group's own order.
        return result;
    }
}
