/*
 * Gathers the settings one check run reads: scheme, parameter names, specification and mapping
 * paths, CSV output and scope switches. Three parameter names take their defaults from the string
 * table, while paths start empty.
 */
using System.Collections.Generic;

namespace IdsIfcValidator.Core
{
    /// <summary>
    /// Parameter names, paths and switches the validation needs.
    /// </summary>
    public sealed class ValidationOptions
    {
        public ExportScheme Scheme { get; set; }
        public string IfcExportAsParamName { get; set; } = App.Text.StringTable.StringEntry1228();
        public List<string> IdsPaths { get; set; } = new List<string>();
        public string MappingPath { get; set; } = "";
        public string ExportParamName { get; set; } = App.Text.StringTable.StringEntry1229();
        public string SkipExportParamName { get; set; } = App.Text.StringTable.StringEntry1230();

        public string CsvOutputPath { get; set; } = "";

        public bool WriteCsv { get; set; } = true;

        /// <summary>
        /// By default a run is limited to the active view and leaves links out, and both spaces
        /// checking and soft applicability are on.
        /// </summary>
        public bool ActiveViewOnly { get; set; } = true;

        public bool CheckLinks { get; set; } = false;

        public List<string> IncludedLinkKeys { get; set; } = new List<string>();

        public bool AlwaysCheckSpaces { get; set; } = true;

        public bool SoftApplicability { get; set; } = true;
    }
}
