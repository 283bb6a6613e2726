/*
 * Holds one element left out of the check, with the reason; string fields start empty rather than
 * null.
 */
namespace IdsIfcValidator.Core
{
    public sealed class SkippedRow
    {
        public long ElementId { get; set; }
        public string LinkName { get; set; } = "";
        public string Category { get; set; } = "";
        public string TypeName { get; set; } = "";
        public string IfcClass { get; set; } = "";
        public string SkipReason { get; set; } = "";
        public string Details { get; set; } = "";
    }
}
