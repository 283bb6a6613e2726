namespace IdsIfcValidator.Core
{
    /// <summary>
    /// One apartment of the ТЭП apartments tab, built by ApartmentAggregator.BuildApartments from
    /// the space rows that share a source, object, subobject and apartment key.
    /// </summary>
    public sealed class TepApartmentRow
    {
        public string Number { get; set; } = "";
        public string Source { get; set; } = "";
        public string Object { get; set; } = "";
        public string Subobject { get; set; } = "";
        public string Floor { get; set; } = "";
        public string RoomsText { get; set; } = "";
        public string AreaText { get; set; } = "";
        public string SummerText { get; set; } = "";
        public string BucketName { get; set; } = "";
        public string Note { get; set; } = "";
        public int Rooms { get; set; }
        public double Area { get; set; }
        public bool HasLivingRoom { get; set; }
    }
}
