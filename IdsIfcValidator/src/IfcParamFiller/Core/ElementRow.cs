/*
 * One matched model element of a filling run: its id, category, type name, the sheet key it was
 * matched by, its outcome, how many parameter values were written and what changed.
 */
namespace IfcParamFiller.Core
{
    internal sealed class ElementRow
    {
        public long ElementId { get; set; }

        public string Category { get; set; } = string.Empty;

        public string TypeName { get; set; } = string.Empty;

        public string Key { get; set; } = string.Empty;

        public string Status { get; set; } = string.Empty;

        public int Written { get; set; }

        public string Details { get; set; } = string.Empty;
    }
}
