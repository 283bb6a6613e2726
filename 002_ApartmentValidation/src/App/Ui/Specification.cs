/*
 * One requirement specification of an IDS file, as IdsReader and RuleXmlReader read it.
 */
namespace App.Ui
{
    internal sealed class Specification
    {
        public string SourceFile { get; set; }
        public string Name { get; set; }
        /// <summary>Applicable entity names, upper-case.</summary>
        public List<string> Entities { get; set; } = new List<string>();
        /// <summary>Normalised class keys of the entities.</summary>
        public List<string> IfcClasses { get; set; } = new List<string>();
        public List<PropertyFacet> Applicability { get; set; } = new List<PropertyFacet>();
        public List<PropertyFacet> Requirements { get; set; } = new List<PropertyFacet>();
    }

    /// <summary>A property facet: set, name, data type, cardinality and allowed values.</summary>
    internal sealed class PropertyFacet
    {
        public string PropertySet { get; set; }
        public string Name { get; set; }
        public string DataType { get; set; }
        public string Cardinality { get; set; }
        public List<string> Values { get; set; } = new List<string>();
        /// <summary>Values in normalised form, in the same order.</summary>
        public List<string> CleanValues { get; set; } = new List<string>();
    }
}
