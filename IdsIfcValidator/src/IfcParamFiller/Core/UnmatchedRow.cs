/*
 * A sheet row whose key matched no model element: its 1-based line number in the sheet, the key
 * and the row's other cells joined into one text.
 */
namespace IfcParamFiller.Core
{
    internal sealed class UnmatchedRow
    {
        public int LineNumber { get; set; }

        public string Key { get; set; } = string.Empty;

        public string Values { get; set; } = string.Empty;
    }
}
