/*
 * One requirement specification of an IDS file, as FeedLoader and RuleXmlReader read it.
 */
namespace App.Ui
{
    internal sealed class Filter
    {
        public string SourceFile { get; set; }
        public string Name { get; set; }
        /// <summary>Applicable entity names, upper-case.</summary>
        public List<string> Entities { get; set; } = new List<string>();
        /// <summary>Normalised class keys of the entities.</summary>
        public List<string> IfcClasses { get; set; } = new List<string>();
        public List<FilterItem> Applicability { get; set; } = new List<FilterItem>();
        public List<FilterItem> Requirements { get; set; } = new List<FilterItem>();
    }

    /// <summary>A property facet: set, name, data type, cardinality and allowed values.</summary>
    internal sealed class FilterItem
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
