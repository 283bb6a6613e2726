/*
 * Reads rule specifications from an XML file that uses the namespaces given by
 * Messages.IdsNamespace() and Messages.SchemaNamespace(), turning each specification into a
 * Filter. LoadRules walks every specification element. It collects applicable class names
 * through ReadEntityNames and property facets through ReadFacet, which in turn uses ReadValue for
 * names and ReadOptions for allowed values. Class names become keys through
 * TextNormalizer.ToRuleKey. IndexByKey then groups the specifications by those keys, so all rules
 * for an element's class come from one lookup.
 */
using ApartmentBuckets;
using Localization;
using System.Xml;
using System.Xml.Linq;
using App.Ui;

namespace ApartmentValidation;

// Чтение спецификаций правил из XML: применимость (классы и свойства) и требования к свойствам.
internal static class RuleXmlReader {
    private static readonly XNamespace IdsNs = Messages.IdsNamespace();
    private static readonly XNamespace SchemaNs = Messages.SchemaNamespace();

    // Спецификации из файла; без классов или без требований спецификация пропускается.
    public static List<Filter> LoadRules(string path) {
        var list = new List<Filter>();
        // The DTD is ignored and no resolver is set, so no DTD or external entity is fetched. A
        // missing or malformed file throws to the caller.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, IgnoreWhitespace = true };
        XDocument doc;

        using (var reader = XmlReader.Create(path, settings)) {
            doc = XDocument.Load(reader);
        }

        var fileName = Path.GetFileName(path);

        foreach (var spec in doc.Descendants(IdsNs + Messages.SpecificationTag())) {
            // A specification without a name attribute is titled with the file name.
            var title = (string)spec.Attribute(Messages.NameTag()) ?? fileName;
            var applicability = spec.Element(IdsNs + Messages.ApplicabilityTag());
            var requirements = spec.Element(IdsNs + Messages.RequirementsTag());
            var entities = new List<string>();
            var applicabilityFacets = new List<FilterItem>();

            if (applicability != null) {
                // Only entity and property children are read; other applicability children are
                // ignored.
                foreach (var item in applicability.Elements()) {
                    var tag = item.Name.LocalName;

                    if (tag == Messages.EntityTag()) {
                        foreach (var name in ReadEntityNames(item)) {
                            // Keeps first-seen order and drops names already taken from an earlier
                            // entity element.
                            if (!entities.Contains(name)) {
                                entities.Add(name);
                            }
                        }

                        continue;
                    }

                    if (tag == Messages.PropertyTag()) {
                        var facet = ReadFacet(item);

                        if (facet != null) {
                            applicabilityFacets.Add(facet);
                        }
                    }
                }
            }

            var required = new List<FilterItem>();

            if (requirements != null) {
                foreach (var property in requirements.Elements(IdsNs + Messages.PropertyTag())) {
                    var facet = ReadFacet(property);

                    if (facet != null) {
                        required.Add(facet);
                    }
                }
            }

            // A specification with no classes or no requirements cannot produce a check, so it is
            // left out of the result.
            if (entities.Count == 0 || required.Count == 0) {
                continue;
            }

            var classKeys = new List<string>();

            foreach (var entity in entities) {
                var key = TextNormalizer.ToRuleKey(entity);

                // ToRuleKey returns null for blank names and for names in
                // CategoryMaps.GenericClassNames, so such classes get no key. Several names that
                // normalise to the same key are stored once.
                if (key != null && !classKeys.Contains(key)) {
                    classKeys.Add(key);
                }
            }

            foreach (var facet in required) {
                if (facet.Values.Count > 0) {
                    // Each option is also stored in whitespace-collapsed form, in the same order,
                    // so both lists can be compared by index.
                    facet.CleanValues = facet.Values.Select(option => TextNormalizer.ToTrimmedText(option)).ToList();
                }
            }

            list.Add(new Filter {
                SourceFile = fileName,
                Name = title,
                Entities = entities,
                IfcClasses = classKeys,
                Applicability = applicabilityFacets,
                Requirements = required
            });
        }

        return list;
    }

    // Индекс: нормализованный ключ класса элемента → спецификации.
    public static Dictionary<string, List<Filter>> IndexByKey(IEnumerable<Filter> specs) {
        var index = new Dictionary<string, List<Filter>>(StringComparer.Ordinal);

        foreach (var spec in specs) {
            var classKeys = spec.IfcClasses;

            // For Filter objects whose IfcClasses were not filled, keys are rebuilt from
            // Entities using the same rule as LoadRules.
            if (classKeys == null || classKeys.Count == 0) {
                classKeys = new List<string>();

                foreach (var raw in spec.Entities) {
                    var key = TextNormalizer.ToRuleKey(raw);

                    if (key != null && !classKeys.Contains(key)) {
                        classKeys.Add(key);
                    }
                }
            }

            foreach (var key in classKeys) {
                if (!index.TryGetValue(key, out var list)) {
                    list = new List<Filter>();
                    index[key] = list;
                }

                list.Add(spec);
            }
        }

        return index;
    }

    // Имена классов применимости: простые значения и перечисление ограничения, в верхнем регистре.
    private static List<string> ReadEntityNames(XElement element) {
        var items = new List<string>();
        var nameElement = element?.Element(IdsNs + Messages.NameTag());

        if (nameElement == null) {
            return items;
        }

        foreach (var item in nameElement.Descendants(IdsNs + Messages.SimpleValueTag())) {
            var text = (item.Value ?? Messages.Empty()).Trim();

            if (text.Length > 0) {
                items.Add(text.ToUpperInvariant());
            }
        }

        var restriction = nameElement.Descendants(SchemaNs + Messages.RestrictionTag()).FirstOrDefault();

        if (restriction != null) {
            foreach (var item in restriction.Elements(SchemaNs + Messages.EnumerationTag())) {
                var className = (string)item.Attribute(Messages.ValueTag());

                if (!string.IsNullOrWhiteSpace(className)) {
                    items.Add(className.Trim().ToUpperInvariant());
                }
            }
        }

        return items.Distinct().ToList();
    }

    /// <summary>
    /// Returns null when there is no base name, which drops the property from both applicability
    /// and requirements. The property set goes into PropertySet and the property name into Name. The
    /// data type is stored uppercased in DataType and the cardinality lowercased in Cardinality; both
    /// are empty when absent.
    /// </summary>
    private static FilterItem ReadFacet(XElement element) {
        if (element == null) {
            return null;
        }

        var propertySet = ReadValue(element, IdsNs + Messages.PropertySetTag());
        var property = ReadValue(element, IdsNs + Messages.BaseNameTag());

        if (string.IsNullOrEmpty(property)) {
            return null;
        }

        var facet = new FilterItem();

        facet.PropertySet = propertySet;
        facet.Name = property;

        facet.DataType = ((string)element.Attribute(Messages.DataTypeAttribute()) ?? Messages.Empty()).ToUpperInvariant();
        facet.Cardinality = ((string)element.Attribute(Messages.CardinalityAttribute()) ?? Messages.Empty()).ToLowerInvariant();
        facet.Values = ReadOptions(element);

        return facet;
    }

    /// <summary>
    /// Prefers a non-blank simpleValue child; otherwise it joins the child's own text nodes, so a
    /// child holding only "  Area  " gives Area. Returns null when the child is absent or both
    /// sources are blank.
    /// </summary>
    private static string ReadValue(XElement element, XName name) {
        var child = element.Element(name);

        if (child == null) {
            return null;
        }

        var value = child.Element(IdsNs + Messages.SimpleValueTag());

        if (value != null) {
            var text = (value.Value ?? Messages.Empty()).Trim();

            if (text.Length > 0) {
                return text;
            }
        }

        var textRuns = string.Concat(child.Nodes().OfType<XText>().Select(t => t.Value)).Trim();

        if (textRuns.Length > 0) {
            return textRuns;
        }

        return null;
    }

    /// <summary>
    /// A non-blank simpleValue gives a one-item list, and any restriction is then ignored.
    /// Otherwise each non-blank enumeration value is added trimmed, with its case kept. A missing
    /// value element gives an empty list.
    /// </summary>
    private static List<string> ReadOptions(XElement element) {
        var items = new List<string>();
        var valueElement = element?.Element(IdsNs + Messages.ValueTag());

        if (valueElement == null) {
            return items;
        }

        var value = valueElement.Element(IdsNs + Messages.SimpleValueTag());

        if (value != null) {
            var text = (value.Value ?? Messages.Empty()).Trim();

            if (text.Length > 0) {
                items.Add(text);

                return items;
            }
        }

        var restriction = valueElement.Element(SchemaNs + Messages.RestrictionTag());

        if (restriction != null) {
            foreach (var item in restriction.Elements(SchemaNs + Messages.EnumerationTag())) {
                var option = (string)item.Attribute(Messages.ValueTag());

                if (!string.IsNullOrWhiteSpace(option)) {
                    items.Add(option.Trim());
                }
            }
        }

        return items;
    }
}
