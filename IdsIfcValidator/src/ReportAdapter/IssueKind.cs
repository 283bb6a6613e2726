/*
 * Report issue kinds and crop modes; Clash and Conflict are zero, so they are the defaults.
 */
namespace ReportAdapter {
    public enum IssueKind : int {
        Clash = 0,
        Duplicate = 1,
    }

    public enum CropMode : int {
        Conflict = 0,
        SmallerElement = 1,
    }
}
