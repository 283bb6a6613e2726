namespace IdsIfcValidator.Core
{
    /// <summary>
    /// One column of the section report: an object and subobject group, or the total column.
    /// </summary>
    public sealed class TepSectionColumn
    {
        public string Object { get; set; } = "";
        public string Subobject { get; set; } = "";
        public bool IsTotal { get; set; }
    }
}
