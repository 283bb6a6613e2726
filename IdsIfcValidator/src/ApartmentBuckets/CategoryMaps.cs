/*
 * Fixed name lists for IFC classes and IFC export parameters, and the parser from category names
 * to built-in categories. Keys are compared upper-case without spaces, as both TextNormalizer.ToRuleKey
 * methods build them.
 */
using Autodesk.Revit.DB;

namespace ApartmentBuckets;

internal static class CategoryMaps
{
    /// <summary>Classes that carry no rules of their own.</summary>
    public static readonly HashSet<string> GenericClassNames = new(StringComparer.Ordinal)
    {
        "IFCBUILDINGELEMENTPROXY", "IFCELEMENT", "IFCPRODUCT", "IFCNONE",
    };

    /// <summary>Class suffixes stripped from class keys, tried in this order.</summary>
    public static readonly string[] ClassSuffixes = { "STANDARDCASE", "ELEMENTEDCASE", "TYPE" };

    /// <summary>Instance parameters naming the IFC export class; they win over the type's.</summary>
    public static readonly string[] InstanceExportClassParameters = { "IfcExportAs", "Export to IFC As" };

    /// <summary>Type parameters naming the IFC export class.</summary>
    public static readonly string[] TypeExportClassParameters = { "IfcExportType", "Export Type to IFC As" };

    /// <summary>Export switches: integer 2 or one of NotExportedValues means "not exported".</summary>
    public static readonly string[] ExportSwitchParameters = { "Export to IFC", "IfcExport" };

    public static readonly HashSet<string> NotExportedValues = new(StringComparer.Ordinal)
    {
        "NO", "DON'T EXPORT", "НЕТ", "НЕ ЭКСПОРТИРОВАТЬ",
    };

    /// <summary>Export-class parameters whose value can exclude the element.</summary>
    public static readonly string[] ExclusionClassParameters = { "IfcExportAs", "Export to IFC As" };

    public static readonly HashSet<string> ExcludedTypeNames = new(StringComparer.Ordinal)
    {
        "DONTEXPORT", "IFCNONE", "NONE",
    };

    /// <summary>A built-in category by its enum name (e.g. OST_Rooms); null when it is not one.</summary>
    public static BuiltInCategory? ParseCategory(string name)
    {
        return !string.IsNullOrWhiteSpace(name) && Enum.TryParse(name.Trim(), false, out BuiltInCategory category)
            && Enum.IsDefined(typeof(BuiltInCategory), category) ? category : null;
    }
}
