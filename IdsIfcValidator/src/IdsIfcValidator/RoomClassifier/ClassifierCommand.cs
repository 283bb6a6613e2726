/*
 * Opens the room classifier as a modeless window owned by the Revit main window, after the licence
 * check and a check that the active document is a project and not a family. One window is kept in
 * a static field: another run restores and focuses it, and CloseWindow lets the add-in close it on
 * unload.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using ApartmentBuckets;
using ApartmentValidation;
using App.Dialogs;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Localization;

namespace IdsIfcValidator.RoomClassifier;

/// <summary>
///     Точка входа классификатора помещений: кнопка надстройки открывает немодальное окно.
///     Окно одно на сессию — повторный запуск поднимает уже открытое.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public sealed class ClassifierCommand : IExternalCommand
{
    /// <summary>
    /// Shared by every run of the command; set when a window opens and cleared by its Closed
    /// handler or CloseWindow.
    /// </summary>
    private static RoomClassifierWindow? window;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            // A failed licence check cancels the command before the document is read.
            if (!LicenseGuard.EnsureLicensed(Messages.ClassifierFeature()))
                return Result.Cancelled;
            Document? document = commandData?.Application?.ActiveUIDocument?.Document;
            if (document == null || document.IsFamilyDocument)
            {
                TaskDialog.Show(Messages.ClassifierTitle(), Messages.OpenProjectDocument());
                return Result.Cancelled;
            }

            // IsLoaded is tested as well as null, so a window that was created but not loaded is
            // replaced rather than reused.
            if (window != null && window.IsLoaded)
            {
                if (window.WindowState == WindowState.Minimized)
                    window.WindowState = WindowState.Normal;
                window.Activate();
                return Result.Succeeded;
            }

            Logger.AppendLine(Messages.ClassifierOpening());
            window = new RoomClassifierWindow(App.Ui.RevitDispatcher.Create());
            // Clearing the field on close lets the next run build a new window and data source.
            window.Closed += (_, _) => window = null;
            // Окно принадлежит главному окну Revit: без владельца оно получает
            // отдельную запись в ALT+TAB.
            new WindowInteropHelper(window).Owner = commandData!.Application.MainWindowHandle;
            window.Show();
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            Logger.AppendException(Messages.ClassifierFailed(), ex);
            // Revit shows this message to the user when the command returns Failed.
            message = ex.Message;
            return Result.Failed;
        }
    }

    /// <summary>Закрывает окно классификатора при выгрузке надстройки.</summary>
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

        // Reset even if Close threw, so no stale window is reused later.
        window = null;
    }
}
