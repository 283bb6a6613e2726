/*
 * Opens the ТЭП window («Сбор ТЭП») as a modeless window owned by the Revit main window, after the
 * licence check and a check that the active document is a project and not a family. One window is
 * kept in a static field: another run restores and focuses it, and CloseWindow lets the add-in
 * close it on unload.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using ApartmentValidation;
using App.Dialogs;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Localization;

namespace IdsIfcValidator.Tep;

/// <summary>
///     Точка входа «Сбор ТЭП»: кнопка надстройки открывает немодальное окно расчёта ТЭП.
///     Окно одно на сессию — повторный запуск поднимает уже открытое.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public sealed class TepCommand : IExternalCommand
{
    private static TepMainWindow? window;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            // A failed licence check cancels the command before the document is read.
            if (!ApartmentBuckets.LicenseGuard.EnsureLicensed(Messages.TepFeature()))
                return Result.Cancelled;
            Document? document = commandData?.Application?.ActiveUIDocument?.Document;
            if (document == null || document.IsFamilyDocument)
            {
                TaskDialog.Show(Messages.Jy(), Messages.OpenProjectDocument());
                return Result.Cancelled;
            }

            if (window != null && window.IsLoaded)
            {
                if (window.WindowState == WindowState.Minimized)
                    window.WindowState = WindowState.Normal;
                window.Activate();
                return Result.Succeeded;
            }

            Logger.AppendLine(Messages.TepOpening());
            window = new TepMainWindow(App.Ui.RevitDispatcher.Create());
            window.Closed += (_, _) => window = null;
            new WindowInteropHelper(window).Owner = commandData!.Application.MainWindowHandle;
            window.Show();
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            Logger.AppendException(Messages.TepFailed(), ex);
            message = ex.Message;
            return Result.Failed;
        }
    }

    /// <summary>Закрывает окно ТЭП при выгрузке надстройки.</summary>
    internal static void CloseWindow()
    {
        try
        {
            window?.Close();
        }
        catch
        {
            // окно могли уже закрыть пользователь или Revit
        }

        window = null;
    }
}
