/*
 * Area health levels and issue kinds. Members carry no explicit values, so they number from zero
 * in listed order, and reordering them changes any stored numbers.
 */
namespace BelvaRa.Core {
    public enum AreaStatus {
        Ok,
        Warning,
        Broken
    }

    /// <summary>
    /// Shares its name with ReportAdapter.IssueKind, so code that uses both must qualify one.
    /// </summary>
    public enum IssueKind {
        NotPlaced,
        NotEnclosed,
        NoBoundary,
        Gap,
        ShortSegment,
        SelfIntersection,
        Overlap,
        LoopInvalid,
        SolidFailed,
        HolesLost,
        DanglingLine
    }
}
