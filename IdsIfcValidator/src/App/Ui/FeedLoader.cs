/*
 * Parses IDS XML into Filter objects and indexes them by normalised class key. LoadFilters walks
 * every matching specification element. From its applicability part it collects upper-case entity
 * names and property facets, and from its requirements part it collects facets, using
 * ReadEntityNames, ReadFacet, ReadValue and ReadValues. It then normalises entity names into class
 * keys and requirement values into clean strings with TextNormalizer. GroupByKey takes that list,
 * or any other Filter sequence, and maps each class key to the specifications that apply to it.
 * The only state is the two XML namespaces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using App.Text;

namespace App.Ui
{
    /// <summary>
    /// Reads requirement specifications from buildingSMART IDS files.
    /// </summary>
    internal static class FeedLoader
    {
        public static List<Filter> LoadFilters(string path)
        {
            List<Filter> specifications = new List<Filter>();
            // XDocument.Load throws on a missing or malformed file and nothing here catches it, so
            // the caller gets the exception and no partial list.
            XDocument document = XDocument.Load(path);
            string fileName = Path.GetFileName(path);

            // Specifications are found at any depth and handled in document order.
            foreach (XElement spec in document.Descendants(IdsNamespace + StringTable.StringEntry1108()))
            {
                // A specification without the title attribute is named after the file, so several
                // specifications can share one name.
                string title = (string)spec.Attribute(StringTable.StringEntry473()) ?? fileName;

                XElement applicability = spec.Element(IdsNamespace + StringTable.StringEntry1109());
                XElement requirements = spec.Element(IdsNamespace + StringTable.StringEntry1110());

                List<string> entities = new List<string>();
                List<FilterItem> applicabilityFacets = new List<FilterItem>();
                if (applicability != null)
                {
                    foreach (XElement item in applicability.Elements())
                    {
                        string tag = item.Name.LocalName;
                        // Tags are compared by local name only, so entity and facet elements from
                        // any namespace are accepted here. Other tags in the applicability part
                        // are ignored.
                        if (tag == StringTable.StringEntry1111())
                        {
                            foreach (string name in ReadEntityNames(item))
                            {
                                // A name repeated across several entity elements is kept once, in
                                // first-seen order.
                                if (!entities.Contains(name))
                                    entities.Add(name);
                            }
                        }
                        else if (tag == StringTable.StringEntry1112())
                        {
                            FilterItem facet = ReadFacet(item);
                            if (facet != null)
                                applicabilityFacets.Add(facet);
                        }
                    }
                }

                List<FilterItem> requiredFacets = new List<FilterItem>();
                if (requirements != null)
                {
                    // Unlike the applicability part, requirement facets must be in the IDS
                    // namespace, and all other requirement elements are skipped.
                    foreach (XElement element in requirements.Elements(IdsNamespace + StringTable.StringEntry1112()))
                    {
                        FilterItem facet = ReadFacet(element);
                        if (facet != null)
                            requiredFacets.Add(facet);
                    }
                }

                // A specification that names no entity, or has no readable requirement facet, is
                // dropped and never reaches the result.
                if (entities.Count == 0 || requiredFacets.Count == 0)
                    continue;

                List<string> classKeys = new List<string>();
                foreach (string entity in entities)
                {
                    // An entity whose key comes back null is left out of IfcClasses but stays in
                    // Entities. Two entities that normalise to the same key give one entry.
                    string key = TextNormalizer.ToRuleKey(entity);
                    if (key != null && !classKeys.Contains(key))
                        classKeys.Add(key);
                }

                foreach (FilterItem facet in requiredFacets)
                {
                    // Only requirement facets with values get CleanValues, index for index with
                    // Values. Facets without values, and all applicability facets, keep the empty
                    // list.
                    if (facet.Values.Count > 0)
                        facet.CleanValues = facet.Values.Select(v => TextNormalizer.ToCleanString(v)).ToList();
                }

                specifications.Add(new Filter
                {
                    SourceFile = fileName,
                    Name = title,
                    Entities = entities,
                    IfcClasses = classKeys,
                    Applicability = applicabilityFacets,
                    Requirements = requiredFacets
                });
            }

            return specifications;
        }

        /// <summary>
        /// Each specification is added under every one of its class keys, so one Filter can appear
        /// in several lists. Keys are compared ordinally, which is case-sensitive. A specification
        /// that yields no key at all is not indexed.
        /// </summary>
        public static Dictionary<string, List<Filter>> GroupByKey(IEnumerable<Filter> specs)
        {
            var index = new Dictionary<string, List<Filter>>(StringComparer.Ordinal);
            foreach (var spec in specs)
            {
                var classKeys = spec.IfcClasses;
                // A null or empty IfcClasses falls back to keys built from Entities in the same
                // way LoadFilters builds them.
                if (classKeys == null || classKeys.Count == 0)
                {
                    classKeys = new List<string>();
                    // Derive classes from the applicability entities.
                    foreach (var entity in spec.Entities)
                    {
                        var key = TextNormalizer.ToRuleKey(entity);
                        if (key != null && !classKeys.Contains(key))
                            classKeys.Add(key);
                    }
                }

                foreach (var classKey in classKeys)
                {
                    List<Filter> list;
                    if (!index.TryGetValue(classKey, out list))
                    {
                        list = new List<Filter>();
                        index[classKey] = list;
                    }
                    list.Add(spec);
                }
            }
            return index;
        }

        /// <summary>
        /// Returns an empty list when the element or its name child is missing. Simple values
        /// anywhere under the name child are trimmed and upper-cased, so " wall " becomes "WALL";
        /// blank values are skipped.
        /// </summary>
        private static List<string> ReadEntityNames(XElement element)
        {
            List<string> names = new List<string>();
            XElement nameElement = element?.Element(IdsNamespace + StringTable.StringEntry473());
            if (nameElement == null)
                return names;

            foreach (XElement item in nameElement.Descendants(IdsNamespace + StringTable.StringEntry1113()))
            {
                string text = (item.Value ?? StringTable.StringEntry9()).Trim();
                if (text.Length > 0)
                    names.Add(text.ToUpperInvariant());
            }

            // Only the first restriction under the name child is read. Its enumeration values are
            // added after the simple values and are upper-cased like them.
            XElement restriction = nameElement.Descendants(SchemaNamespace + StringTable.StringEntry1114()).FirstOrDefault();
            if (restriction != null)
            {
                foreach (XElement enumeration in restriction.Elements(SchemaNamespace + StringTable.StringEntry1115()))
                {
                    string value = (string)enumeration.Attribute(StringTable.StringEntry1116());
                    if (!string.IsNullOrWhiteSpace(value))
                        names.Add(value.Trim().ToUpperInvariant());
                }
            }

            // Distinct keeps the first occurrence of each name, so simple values come first, then
            // enumerations.
            return names.Distinct().ToList();
        }

        /// <summary>
        /// A facet without a base name yields null, and callers drop it. A missing property set is
        /// allowed and stays null.
        /// </summary>
        private static FilterItem ReadFacet(XElement element)
        {
            if (element == null)
                return null;

            // Facets of both parts share this reader, so property set and base name are read the
            // same way wherever the facet appears.
            string propertySet = ReadValue(element, IdsNamespace + StringTable.StringEntry1117());
            string baseName = ReadValue(element, IdsNamespace + StringTable.StringEntry1118());
            if (string.IsNullOrEmpty(baseName))
                return null;

            return new FilterItem
            {
                PropertySet = propertySet,
                Name = baseName,
                DataType = ((string)element.Attribute(StringTable.StringEntry1119()) ?? StringTable.StringEntry9()).ToUpperInvariant(),
                Cardinality = ((string)element.Attribute(StringTable.StringEntry1120()) ?? StringTable.StringEntry9()).ToLowerInvariant(),
                Values = ReadValues(element)
            };
        }

        /// <summary>
        /// Prefers a non-blank simple value inside the named child. Otherwise it falls back to the
        /// child's own direct text nodes, joined and trimmed, and ignores text in nested elements.
        /// Null means the child is missing or holds no text.
        /// </summary>
        private static string ReadValue(XElement element, XName name)
        {
            XElement child = element.Element(name);
            if (child == null)
                return null;

            XElement simpleValue = child.Element(IdsNamespace + StringTable.StringEntry1113());
            if (simpleValue != null)
            {
                string text = (simpleValue.Value ?? StringTable.StringEntry9()).Trim();
                if (text.Length > 0)
                    return text;
            }

            string textRuns = string.Concat(child.Nodes().OfType<XText>().Select(t => t.Value)).Trim();
            return textRuns.Length > 0 ? textRuns : null;
        }

        private static List<string> ReadValues(XElement element)
        {
            List<string> values = new List<string>();
            XElement valueElement = element.Element(IdsNamespace + StringTable.StringEntry1116());
            if (valueElement == null)
                return values;

            // A non-blank simple value wins outright: the list then holds that one value and any
            // restriction is not read.
            XElement simpleValue = valueElement.Element(IdsNamespace + StringTable.StringEntry1113());
            if (simpleValue != null)
            {
                string text = (simpleValue.Value ?? StringTable.StringEntry9()).Trim();
                if (text.Length > 0)
                {
                    values.Add(text);
                    return values;
                }
            }

            // Only a restriction that is a direct child is read here, unlike in ReadEntityNames.
            // Values are trimmed but keep their original case, and blank enumeration values are
            // skipped.
            XElement restriction = valueElement.Element(SchemaNamespace + StringTable.StringEntry1114());
            if (restriction != null)
            {
                foreach (XElement enumeration in restriction.Elements(SchemaNamespace + StringTable.StringEntry1115()))
                {
                    string value = (string)enumeration.Attribute(StringTable.StringEntry1116());
                    if (!string.IsNullOrWhiteSpace(value))
                        values.Add(value.Trim());
                }
            }

            return values;
        }

        /// <summary>
        /// Element lookups join these namespaces with local names. IDS elements use the first;
        /// restriction and enumeration elements use the second.
        /// </summary>
        private static readonly XNamespace IdsNamespace = StringTable.StringEntry1121();
        private static readonly XNamespace SchemaNamespace = StringTable.StringEntry1122();
    }
}
