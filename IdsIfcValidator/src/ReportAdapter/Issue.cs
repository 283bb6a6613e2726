using System.Collections.Generic;

namespace ReportAdapter
{
    /// <summary>One element of a clash or duplicate pair, as the report names it.</summary>
    public sealed class IssueElement
    {
        public string RawName { get; set; }
        public string Model { get; set; }
        public string IfcGuid { get; set; }
        public string IfcClass { get; set; }
        public string Category { get; set; }
        public string RevitId { get; set; }
        public string Family { get; set; }
        public string TypeName { get; set; }

        public bool HasRevitId => !string.IsNullOrEmpty(RevitId);
    }

    /// <summary>One clash or duplicate from the report.</summary>
    public sealed class Issue
    {
        public string Guid { get; set; }
        public string Description { get; set; }
        public string Distance { get; set; }
        public IssueKind Kind { get; set; }
        public IssueElement A { get; set; }
        public IssueElement B { get; set; }
        public double ToleranceMeters { get; set; }

        /// <summary>File name of the issue's marker screenshot inside the report.</summary>
        public string ImageName { get; set; }

        public bool BothHaveRevitId => A.HasRevitId && B.HasRevitId;
    }

    /// <summary>Issues of one kind under one heading; written as one Navisworks clash test.</summary>
    public sealed class IssueGroup
    {
        public string Name { get; set; }
        public IssueKind Kind { get; set; }
        public List<Issue> Issues { get; } = new List<Issue>();
        public string LeftSelection { get; set; }
        public string RightSelection { get; set; }
    }

    /// <summary>What to convert and how to lay out the output files.</summary>
    public sealed class ConvertOptions
    {
        public bool IncludeClashes { get; set; } = true;
        public bool IncludeDuplicates { get; set; } = true;
        public bool SkipPairsWithoutId { get; set; }
        public bool SplitByTest { get; set; } = true;
        public bool ExportImages { get; set; } = true;
        public string CombinedFileName { get; set; }
        public string ModelExtension { get; set; } = string.Empty;
    }
}
