/*
 * Opens the zone placement window for a Revit command after a licence check, and cancels the
 * command if that check fails. One static field holds the only modeless window, so later runs
 * bring that window back instead of building a second one. CloseWindow closes the window through
 * the same field. Exceptions are logged, their text is handed back to Revit, and the command fails.
 */
using System;
using System.Windows.Interop;
using App.Dialogs;
using ApartmentBuckets;
using ApartmentValidation;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace IdsIfcValidator.ZonePlacer;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public sealed class ZonePlacerCommand : IExternalCommand
{
    private static AreaPlanWindow? _window;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            if (!LicenseGuard.EnsureLicensed(Localization.Messages.OT()))
            {
                return Result.Cancelled;
            }

            if (_window is not null && _window.IsLoaded)
            {
                if (_window.WindowState == System.Windows.WindowState.Minimized)
                {
                    _window.WindowState = System.Windows.WindowState.Normal;
                }

                _window.Activate();
                return Result.Succeeded;
            }

            Logger.AppendLine(Localization.Messages.oc());
            _window = new AreaPlanWindow(global::App.Ui.RevitDispatcher.Create());
            // Clearing the field on close makes the next run build a new window rather than try to
            // activate a closed one.
            _window.Closed += static (_, _) => _window = null;
            var helper = new WindowInteropHelper(_window);
            // Making Revit's main window the owner ties this modeless window to Revit.
            helper.Owner = commandData.Application.MainWindowHandle;
            _window.Show();
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            Logger.AppendException(Localization.Messages.oD(), ex);
            message = ex.Message;
            return Result.Failed;
        }
    }

    /// <summary>
    ///     Ferme la fenêtre non modale ouverte ; une nouvelle fenêtre est créée à la prochaine exécution du bouton.
    /// </summary>
    internal static void CloseWindow()
    {
        try
        {
            _window?.Close();
        }
        catch
        {
            // ignored
        }

        // This runs even if closing throws, so the field is always empty afterwards.
        _window = null;
    }
}
