/*
 * Validates text parameters on a room element for a project identified by its normalised key.
 * ValidateParameter checks one field against the two allowed ReportLabels values and returns
 * either a single message or null. The field's name comes from the mapping or falls back to
 * its default. CollectParameterErrors resolves each of AlternateNames through MappingLoader and
 * lists the ones that are missing or blank, unless the project is exempt. Both methods use
 * FindStringParameter, which accepts only string-stored parameters, and both compare project ids
 * through TextNormalizer.ToRuleKey.
 */
using Autodesk.Revit.DB;
using ApartmentBuckets;
using Localization;

namespace ApartmentValidation;

// Проверка параметров помещений.
internal static class ParameterChecker {
    private const string FnoSource = "RUS_FNO";

    // Проверка значения поля ФНО.
    public static string ValidateParameter(Element room, ValueMap mapping, string projectId) {
        if (room == null) {
            return null;
        }

        if (TextNormalizer.ToRuleKey(projectId) != Messages.FnoProject()) {
            return null;
        }

        var param = FindStringParameter(room, GetFnoCandidates(mapping));

        if (param == null) {
            // GetFnoCandidates always includes Messages.FnoName(), so First() always has an entry;
            // it is the mapped name when the mapping supplies one.
            return string.Format(Messages.FnoParameterMissing(), GetFnoCandidates(mapping).First());
        }

        // A null value counts as empty, and surrounding whitespace is ignored.
        var value = (param.AsString() ?? Messages.Empty()).Trim();

        if (value.Length == 0) {
            return string.Format(Messages.FnoValueEmpty(), param.Definition?.Name ?? Messages.FnoName(), ReportLabels[0], ReportLabels[1]);
        }

        if (ReportLabels.Any(label => string.Equals(label, value, StringComparison.Ordinal))) {
            return null;
        }

        // Runs of spaces and tabs become single separators, so a value that differs from a label
        // only in spacing and case is reported as a case mismatch rather than as not allowed.
        var normalized = string.Join(Messages.Space(), value.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries));
        var caseMatch = ReportLabels.FirstOrDefault(label => string.Equals(label, normalized, StringComparison.OrdinalIgnoreCase));

        if (caseMatch != null) {
            return string.Format(Messages.FnoValueCaseMismatch(), param.Definition?.Name ?? Messages.FnoName(), value, caseMatch);
        }

        return string.Format(Messages.FnoValueNotAllowed(), param.Definition?.Name ?? Messages.FnoName(), value, ReportLabels[0], ReportLabels[1]);
    }

    // Проверка заполненности обязательных параметров.
    public static List<string> CollectParameterErrors(Element room, ValueMap mapping, string projectId, ICollection<string> handledNames) {
        var errors = new List<string>();

        if (room == null) {
            return errors;
        }

        var projId = TextNormalizer.ToRuleKey(projectId);

        if (string.IsNullOrEmpty(projId) || ExemptProjects.Contains(projId)) {
            return errors;
        }

        foreach (var name in AlternateNames) {
            if (handledNames != null && handledNames.Contains(name)) {
                continue;
            }

            var paramName = MappingLoader.Lookup(name, mapping, projId, Messages.IfcParameterColumn());

            // When the mapping gives nothing usable, the field name itself is looked up on the
            // room.
            if (string.IsNullOrWhiteSpace(paramName)) {
                paramName = name;
            }

            var param = FindStringParameter(room, new[] { paramName });

            // A parameter that exists but is not stored as a string is also reported as missing.
            if (param == null) {
                errors.Add(string.Format(Messages.ParameterMissing(), paramName, name));

                continue;
            }

            if ((param.AsString() ?? Messages.Empty()).Trim().Length == 0) {
                errors.Add(string.Format(Messages.ParameterEmpty(), paramName, name));
            }
        }

        return errors;
    }

    // Имена-кандидаты поля ФНО в нужном порядке.
    private static List<string> GetFnoCandidates(ValueMap mapping) {
        var names = new List<string>();

        if (mapping != null
            && mapping.Nested.TryGetValue(Messages.FnoProject(), out var fieldsMap)
            && fieldsMap.TryGetValue(Messages.FnoName(), out var paramInIfc)
            && !string.IsNullOrWhiteSpace(paramInIfc)) {
            names.Add(paramInIfc);
        }

        if (!names.Contains(Messages.FnoName(), StringComparer.Ordinal)) {
            names.Add(Messages.FnoName());
        }

        return names;
    }

    // Строковый параметр помещения по первому подходящему имени.
    private static Parameter FindStringParameter(Element room, IEnumerable<string> names) {
        foreach (var name in names) {
            // An exception from LookupParameter is swallowed and the next name is tried; a
            // parameter of another storage type is passed over.
            try {
                var param = room.LookupParameter(name);

                if (param != null && param.StorageType == StorageType.String) {
                    return param;
                }
            } catch {
                // Кривое имя параметра — пробуем следующее.
            }
        }

        return null;
    }

    /// <summary>
    /// ValidateParameter reads indexes [0] and [1], so this array must keep two entries.
    /// </summary>
    public static readonly string[] ReportLabels = [Messages.ReportLabelFirst(), Messages.ReportLabelSecond()];

    public static readonly string[] AlternateNames = [Messages.AlternateNameFirst(), Messages.RusName(), Messages.AlternateNameThird()];

    // Проекты, которым коды поля не нужны.
    private static readonly HashSet<string> ExemptProjects = new(StringComparer.Ordinal) { Messages.ExemptProject1(), Messages.ExemptProject2(), Messages.FnoProject(), Messages.ExemptProject3(), Messages.ExemptProject4(), Messages.ExemptProject5(), Messages.ExemptProject6(), Messages.ExemptProject7(), Messages.ExemptProject8() };
}
