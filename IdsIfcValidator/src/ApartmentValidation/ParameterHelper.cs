/*
 * Writes two classification values into named text parameters on chosen elements, tallies the
 * outcome per parameter and logs a summary. ResolveNamePair supplies the parameter names, taking
 * them from a nested value map or falling back to fixed message texts. It also lists the names of
 * instance-bound project parameters with hint matches first, and counts how often each text value
 * occurs.
 */
using Autodesk.Revit.DB;
using ApartmentBuckets;
using Localization;

namespace ApartmentValidation;

internal static class ParameterHelper
{
    public const string RusObjectName = "RUS_Object";
    public const string RusObjectSubName = "RUS_Object_Sub";

    /// <summary>
    /// Each name is resolved on its own, so the object name may come from the map while the sub
    /// name falls back.
    /// </summary>
    public static (string Object, string Sub) ResolveNamePair(ValueMap? document)
    {
        return (
            GetValue(document, Messages.ProfileObjectKey(), Messages.ProfileObjectValue()),
            GetValue(document, Messages.ProfileObjectSubKey(), Messages.ProfileObjectSubValue()));
    }

    private static string GetValue(ValueMap? document, string objectKey, string fallback)
    {
        if (document == null)
        {
            return fallback;
        }

        // The first nested dictionary with a non-blank value for the key wins; blank values are
        // skipped, not returned.
        foreach (Dictionary<string, string> values in document.Nested.Values)
        {
            if (values.TryGetValue(objectKey, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return fallback;
    }

    public static LabelBuilder ApplyParameterValues(
        Document document,
        IEnumerable<ElementId> elementIds,
        string nameParameter,
        string nameValue,
        string sectionParameter,
        string sectionValue)
    {
        LabelBuilder result = new();
        // The second parameter is written only when its name is non-blank and a value was given;
        // an empty-string value still counts as given.
        bool writeSection = !string.IsNullOrWhiteSpace(sectionParameter) && sectionValue != null;

        foreach (ElementId id in elementIds)
        {
            Element? element = document.GetElement(id);
            if (element == null)
            {
                continue;
            }

            bool changed = WriteParameter(element, nameParameter, nameValue, result);
            if (writeSection)
            {
                // Non-short-circuit OR, so the section parameter is still written when the first
                // write returned false; the element counts once if either write reports true.
                changed |= WriteParameter(element, sectionParameter, sectionValue!, result);
            }

            if (changed)
            {
                result.Updated++;
            }
        }

        Logger.AppendLine(string.Format(Messages.ProfileWriteSummaryFormat(), result.Updated, result.SkippedNoParameter, result.SkippedReadOnly));
        return result;
    }

    private static bool WriteParameter(Element element, string name, string value, LabelBuilder result)
    {
        try
        {
            Parameter? parameter = element.LookupParameter(name);
            if (parameter == null)
            {
                // SkippedNoParameter counts parameters missing on an element and SkippedReadOnly
                // counts those that are read-only or not text, so one element can add to both.
                result.SkippedNoParameter++;
                return false;
            }

            if (parameter.IsReadOnly)
            {
                result.SkippedReadOnly++;
                return false;
            }

            if (parameter.StorageType != StorageType.String)
            {
                result.SkippedReadOnly++;
                return false;
            }

            // A value that already matches reports true without calling Set, so that element still
            // counts in Updated.
            if (string.Equals(parameter.AsString(), value, StringComparison.Ordinal))
            {
                return true;
            }

            return parameter.Set(value ?? Messages.Empty());
        }
        catch (Exception ex)
        {
            // An API exception is logged with the parameter name and element id and treated as not
            // written, so the loop goes on.
            Logger.AppendLine(Messages.ProfileWriteFailure() + name + Messages.LogForElementSuffix() + ElementIdConverter.ToLong(element.Id).ToString() + Messages.MessageReason() + ex.Message);
            return false;
        }
    }

    public static List<string> CollectInstanceBindingNames(Document document, params string[] hints)
    {
        List<string> names = new();
        try
        {
            DefinitionBindingMapIterator iterator = document.ParameterBindings.ForwardIterator();
            while (iterator.MoveNext())
            {
                Definition definition = iterator.Key;
                if (definition != null && iterator.Current is InstanceBinding && !string.IsNullOrWhiteSpace(definition.Name))
                {
                    names.Add(definition.Name);
                }
            }
        }
        catch (Exception ex)
        {
            Logger.AppendException(Messages.ReadProjectParameterPrioritiesDiagnostic(), ex);
        }

        // Exact duplicates are dropped. Names that contain any hint, ignoring case, sort first
        // because true orders above false when descending, and the rest sort alphabetically.
        // Example: hint RUS over Area, RUS_Object and Zone gives RUS_Object, Area, Zone. If
        // reading bindings throws, the names gathered so far are still returned.
        return names
            .Distinct(StringComparer.Ordinal)
            .OrderByDescending(name => hints.Any(hint => name.IndexOf(hint, StringComparison.CurrentCultureIgnoreCase) >= 0))
            .ThenBy(name => name, StringComparer.CurrentCulture)
            .ToList();
    }

    public static Dictionary<string, int> CountParameterValues(Document document, IEnumerable<ElementId> elementIds, string parameterName)
    {
        Dictionary<string, int> counts = new(StringComparer.Ordinal);
        foreach (ElementId id in elementIds)
        {
            // Missing elements, missing parameters and null text all reach the blank check and are
            // skipped.
            string? value = document.GetElement(id)?.LookupParameter(parameterName)?.AsString();
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            // TryGetValue leaves count at 0 for a new key, so the first sighting stores 1; keys
            // compare ordinally, so A and a are counted apart.
            counts.TryGetValue(value, out int count);
            counts[value] = count + 1;
        }

        return counts;
    }
}
