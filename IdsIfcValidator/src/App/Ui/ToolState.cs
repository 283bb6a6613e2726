/*
 * Three tool states with fixed integers; None is zero, so it is the default value.
 */
namespace App.Ui {
    internal enum ToolState : int {
        None = 0,
        Active = 1,
        Paused = 2,
    }
}
