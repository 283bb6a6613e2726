/*
 * Carries what one check run produces: counts, pass rate, failed ids, row lists, error groups and
 * report paths. Lists start empty rather than null, while the four path fields start null.
 */
using System.Collections.Generic;

namespace IdsIfcValidator.Core
{
    public sealed class ValidationResult
    {
        public List<long> FailedIds { get; set; } = new List<long>();
        public double PassPercent { get; set; }
        public string Summary { get; set; } = "";

        public List<ReportRow> ReportRows { get; set; } = new List<ReportRow>();

        public List<SkippedRow> SkippedRows { get; set; } = new List<SkippedRow>();

        public List<ErrorGroup> ErrorGroups { get; set; } = new List<ErrorGroup>();

        public string CsvPath { get; set; }
        public string SkippedCsvPath { get; set; }
        public string GroupedCsvPath { get; set; }
        public string ErrorsCsvPath { get; set; }
        public string ViewName { get; set; } = "";
        public List<LinkSummary> Links { get; set; } = new List<LinkSummary>();
        public int Checked { get; set; }
        public int Passed { get; set; }

        public string ErrorMessage { get; set; }
        /// <summary>
        /// Error state depends only on the message: null or empty means no error, so clearing the
        /// message also clears this flag.
        /// </summary>
        public bool HasError { get { return !string.IsNullOrEmpty(ErrorMessage); } }
    }
}
