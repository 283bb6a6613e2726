/*
 * Describes one selectable check source with its instance ids and availability state; ToString
 * returns Name, so list controls show the name.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace IdsIfcValidator.Core
{
    /// <summary>
    /// One candidate source for the check: the model itself or one Revit link.
    /// </summary>
    public sealed class LinkSource
    {
        public string Key { get; set; } = "";
        public string Name { get; set; } = "";
        public List<long> InstanceIds { get; set; } = new List<long>();
        public bool Available { get; set; }
        public string Status { get; set; } = "";
        /// <summary>
        /// Include starts true, so every new source counts as selected until cleared.
        /// </summary>
        public bool Include { get; set; } = true;

        public override string ToString() { return Name; }
    }
}
