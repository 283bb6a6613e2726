/*
 * Converts element ids to and from 64-bit numbers, and reads an element's built-in category.
 */
using Autodesk.Revit.DB;

namespace ApartmentBuckets;

internal static class ElementIdConverter
{
    public static long ToLong(ElementId id)
    {
        return id == null ? ElementId.InvalidElementId.Value : id.Value;
    }

    public static ElementId ToElementId(long value)
    {
        return new ElementId(value);
    }

    /// <summary>Null when the element has no category.</summary>
    public static BuiltInCategory? GetCategory(Element element)
    {
        Category category = element?.Category;
        return category == null ? null : (BuiltInCategory)ToLong(category.Id);
    }
}
