/*
 * Revit command that keeps a single modeless schedules window. After the license check it either
 * restores and activates the window held in the static _window, or creates one owned by the Revit
 * main window, and clears the field when that window closes.
 */
using System;
using System.Windows.Interop;
using ApartmentBuckets;
using ApartmentValidation;
using App.Dialogs;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace IdsIfcValidator.RalveviaSchedules
{
    /// <summary>
    /// Opens the schedules window, or brings the already open one to the front.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public sealed class RalveviaSchedulesCommand : IExternalCommand
    {
        /// <summary>
        /// Shared across command runs and reset by the Closed handler and by CloseWindow, so a
        /// closed window is never reused.
        /// </summary>
        private static ScheduleWindow _window;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                if (!LicenseGuard.EnsureLicensed("RALVEVIA Schedules"))
                {
                    return Result.Cancelled;
                }

                if (_window != null && _window.IsLoaded)
                {
                    if (_window.WindowState == System.Windows.WindowState.Minimized) _window.WindowState = System.Windows.WindowState.Normal;
                    _window.Activate();
                    return Result.Succeeded;
                }

                Logger.AppendLine("Ralvevia Schedules diagnostics window opening.");
                _window = new ScheduleWindow(App.Ui.RevitDispatcher.Create());
                _window.Closed += (s, e) => _window = null;
                // Setting the owner ties the modeless window to the Revit main window, keeping it
                // above it.
                var helper = new WindowInteropHelper(_window);
                helper.Owner = commandData.Application.MainWindowHandle;
                _window.Show();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                Logger.AppendException("RalveviaSchedulesCommand failed to open.", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>Closes the open window, if any.</summary>
        internal static void CloseWindow()
        {
            // Close errors are ignored, and the field is cleared either way.
            try { _window?.Close(); } catch { }
            _window = null;
        }
    }
}
