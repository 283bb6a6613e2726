/*
 * Holds the result of one matching run as plain data: two paths, getter-only lists of matched
 * elements, parameter statistics and unmatched rows that callers fill in place, plus counts and a
 * completion flag. The counts are set separately and are not derived from the lists.
 */
using IfcParamFiller.Core;

namespace App.Dialogs
{
    internal sealed class MatchReport
    {
        public string SourcePath { get; set; }

        /// <summary>
        /// True only when SourcePath is neither null nor an empty string.
        /// </summary>
        public bool HasSourcePath
        {
            get { return !string.IsNullOrEmpty(this.SourcePath); }
        }

        public string OutputPath { get; set; } = Localization.Messages.e();

        public System.Collections.Generic.List<IfcParamFiller.Core.ElementRow> MatchedElements { get; } = new System.Collections.Generic.List<IfcParamFiller.Core.ElementRow>();

        public System.Collections.Generic.List<IfcParamFiller.Core.ParamStat> ParameterStats { get; } = new System.Collections.Generic.List<IfcParamFiller.Core.ParamStat>();

        public System.Collections.Generic.List<IfcParamFiller.Core.UnmatchedRow> UnmatchedRows { get; } = new System.Collections.Generic.List<IfcParamFiller.Core.UnmatchedRow>();

        public int ElementCount { get; set; }

        public int MatchedCount { get; set; }

        public int UnmatchedCount { get; set; }

        public int FilledCount { get; set; }

        public int SkippedCount { get; set; }

        public int ErrorCount { get; set; }

        public bool Completed { get; set; }
    }
}
