/*
 * Totals for one sheet column (one parameter name) over a filling run: where the parameter was
 * found (instance or type), and how many values were written, already equal, missing on the
 * element, read-only, failed or left out because the cell was blank. Note keeps the first error.
 */
namespace IfcParamFiller.Core
{
    internal sealed class ParamStat
    {
        public string Name { get; set; } = string.Empty;

        public string Scope { get; set; } = string.Empty;

        public int Written { get; set; }

        public int Unchanged { get; set; }

        public int Missing { get; set; }

        public int ReadOnly { get; set; }

        public int Errors { get; set; }

        public int Skipped { get; set; }

        public string Note { get; set; } = string.Empty;
    }
}
