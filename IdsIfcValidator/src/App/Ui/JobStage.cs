/*
 * Seven job stages with explicit integer values; Unknown is zero, so a default-initialized
 * JobStage reads as Unknown.
 */
namespace App.Ui {
    internal enum JobStage : int {
        Unknown = 0,
        Draft = 1,
        Queued = 2,
        Running = 3,
        Suspended = 4,
        Resumed = 5,
        Finished = 6,
    }
}
