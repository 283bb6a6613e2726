/*
 * Opens a single modeless filler window for a project document in Revit, or brings back the one
 * already open, after a license check and document checks. A static field keeps that window across
 * command runs and is cleared when the window closes or CloseWindow is called.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Text;
using App.Ui;
using ApartmentValidation;

namespace IfcParamFiller
{
    // External command entry point: opens the modeless filler window owned by Revit's main
    // window, or brings an already open one to the front.
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class FillerCommand : IExternalCommand
    {
        /// <summary>
        /// Shared by every run of the command; while it refers to a loaded window, no second window
        /// is created.
        /// </summary>
        private static FillerWindow window;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // When the guard returns false, the command cancels before it reads any document.
                if (!LicenseGuard.EnsureLicensed(StringTable.StringEntry282())) return Result.Cancelled;
                // The null-conditional chain turns a missing application or a missing active
                // document into null.
                UIDocument uidoc = commandData?.Application?.ActiveUIDocument;
                if (uidoc == null || uidoc.Document == null)
                {
                    TaskDialog.Show(StringTable.StringEntry283(), StringTable.StringEntry284());
                    return Result.Cancelled;
                }
                if (uidoc.Document.IsFamilyDocument)
                {
                    TaskDialog.Show(StringTable.StringEntry283(), StringTable.StringEntry285());
                    return Result.Cancelled;
                }
                // A window that is no longer loaded is not reused; a new one is built below.
                if (window != null && window.IsLoaded)
                {
                    if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
                    window.Activate();
                    return Result.Succeeded;
                }
                Logger.AppendLine(StringTable.StringEntry286() + (uidoc.Document.Title ?? StringTable.StringEntry287()) + StringTable.StringEntry288() + (uidoc.Document.ActiveView != null ? uidoc.Document.ActiveView.Name : StringTable.StringEntry289()));
                window = new FillerWindow(commandData.Application, RevitDispatcher.Create());
                // Clearing the field on close lets the next run create a fresh window.
                window.Closed += (s, a) => window = null;
                var helper = new WindowInteropHelper(window);
                // The Revit main window becomes the owner before Show, so the filler stays above
                // Revit.
                helper.Owner = commandData.Application.MainWindowHandle;
                window.Show();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Errors are logged, returned to Revit through message, and shown with the log
                // path.
                Logger.AppendException(StringTable.StringEntry290(), ex);
                message = ex.Message;
                TaskDialog.Show(StringTable.StringEntry283(), StringTable.StringEntry291() + Environment.NewLine + ex.Message + Environment.NewLine + Environment.NewLine + StringTable.StringEntry292() + Logger.GetLogPath());
                return Result.Failed;
            }
        }

        internal static void CloseWindow()
        {
            // Errors from Close are ignored, and the field is cleared either way.
            try { window?.Close(); } catch { }
            window = null;
        }
    }
}
