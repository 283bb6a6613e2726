/*
 * Ways to break down TEP figures, plus Russian-language kind labels kept as string constants for
 * comparison or display.
 */
namespace IdsIfcValidator.Core {
    public enum TepBreakdownMode {
        Section,
        Floor,
        SectionAndFloor
    }
    public static class TepKind
    {
        public const string Room  = "Помещение";
        public const string Zone  = "Зона";
        public const string Civil = "Благоустройство";
    }
}
