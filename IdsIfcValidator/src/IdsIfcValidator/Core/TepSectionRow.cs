/*
 * Plain mutable data holder for one row, with no logic; it computes nothing from its own values.
 */
using System.Collections.Generic;

namespace IdsIfcValidator.Core
{
    public sealed class TepSectionRow
    {
        public string Name { get; set; } = "";
        public int Indent { get; set; }
        public bool IsBold { get; set; }
        public int Decimals { get; set; } = 2;
        /// <summary>
        /// Starts as an empty list, never null by default, and entries may be null.
        /// </summary>
        public List<double?> Values { get; set; } = new List<double?>();
        /// <summary>
        /// Not derived from Values here, so it stays null until a caller sets it.
        /// </summary>
        public double? Total { get; set; }
    }
}
