/*
 * Tallies a Revit document's elements per category, in one pass over placed instances and one over
 * element types. Both passes share a dictionary keyed by category id as a long, so an instance and
 * its type land in the same entry. The result is ordered by name in the current culture.
 */
using System.Collections.Generic;
using System.Linq;
using ApartmentBuckets;
using Autodesk.Revit.DB;

namespace App.Dialogs;

internal static class CategoryTally
{
    public sealed class CategoryEntry
    {
        public long CategoryId { get; set; }
        public string Name { get; set; } = Localization.Messages.e();
        public int ElementCount { get; set; }
        public int TypeCount { get; set; }
        public override string ToString()
        {
            return Name + Localization.Messages.aqp() + ElementCount.ToString() + Localization.Messages.aqQ() + TypeCount.ToString() + Localization.Messages.BR();
        }
    }
    public static long ToLongId(ElementId id)
    {
        return ElementIdConverter.ToLong(id);
    }
    public static ElementId ToElementId(long value)
    {
        return ElementIdConverter.ToElementId(value);
    }
    public static List<CategoryEntry> CountByCategory(Document doc)
    {
        var byCatId = new Dictionary<long, CategoryEntry>();
        // Instances are counted first; the types pass reuses these entries or adds entries for
        // categories that have only types.
        foreach (Element el in new FilteredElementCollector(doc).WhereElementIsNotElementType())
        {
            var e = TryGetCategoryEntry(byCatId, el);
            if (e != null) { e.ElementCount = e.ElementCount + 1; }
        }
        foreach (Element el in new FilteredElementCollector(doc).WhereElementIsElementType())
        {
            var e = TryGetCategoryEntry(byCatId, el);
            if (e != null) { e.TypeCount = e.TypeCount + 1; }
        }
        // An entry is created only just before a count is incremented, so this filter drops
        // nothing.
        return byCatId.Values.Where(e => e.ElementCount > 0 || e.TypeCount > 0).OrderBy(e => e.Name, System.StringComparer.CurrentCulture).ToList();
    }
    private static CategoryEntry? TryGetCategoryEntry(Dictionary<long, CategoryEntry> byCatId, Element el)
    {
        Category cat;
        // Elements whose Category read throws are skipped, as are those with no category or an
        // empty name.
        try { cat = el.Category; } catch { return null; }
        if (cat == null || string.IsNullOrEmpty(cat.Name)) { return null; }
        long catKey = ToLongId(cat.Id);
        // The first element of a category creates its entry and later ones reuse it, so two walls
        // and one wall type give counts of 2 and 1.
        if (!byCatId.TryGetValue(catKey, out var row))
        {
            row = new CategoryEntry { CategoryId = catKey, Name = cat.Name };
            byCatId[catKey] = row;
        }
        return row;
    }
}
