/*
 * Three display modes with fixed integer values; a default-initialized DisplayMode reads as Idle.
 */
namespace App.Ui {
    internal enum DisplayMode : int {
        Idle = 0,
        Busy = 1,
        Stopped = 2,
    }
}
