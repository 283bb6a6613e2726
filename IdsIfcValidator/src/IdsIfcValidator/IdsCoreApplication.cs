/*
 * The add-in's entry point, named in IdsIfcValidator.addin. OnStartup logs the session, starts the
 * background licence refresh and update check, and builds the «IDS» ribbon tab with one button per
 * command; the icons are drawn in a step of their own, so the buttons stand where drawing fails.
 * OnShutdown closes every command's window and hands over a downloaded update. Each step is logged
 * and caught on its own, so one failing step does not stop the others.
 */
using System.Reflection;
using Autodesk.Revit.UI;
using ApartmentBuckets;
using ApartmentValidation;

namespace IdsIfcValidator;

public sealed class IdsCoreApplication : IExternalApplication
{
    internal const string TabName = "IDS";
    private const string PanelName = "IDS Core";

    /// <summary>Button name, text and command class, in ribbon order.</summary>
    internal static readonly (string Name, string Text, Type Command)[] Buttons =
    {
        ("Tep", "Сбор\nТЭП", typeof(Tep.TepCommand)),
        ("Objects", "Объекты", typeof(Objects.ObjectsCommand)),
        ("RenamePlans", "Переименовать\nпланы", typeof(Utilities.RenamePlansCommand)),
        ("SplitFloors", "Разделить\nперекрытия", typeof(Utilities.SplitFloorsCommand)),
        ("ZonePlacer", "Зоны\nпо контуру", typeof(ZonePlacer.ZonePlacerCommand)),
        ("RalveviaSchedules", "Спецификации\nRALVEVIA", typeof(RalveviaSchedules.RalveviaSchedulesCommand)),
        ("RoomClassifier", "Классификатор\nпомещений", typeof(RoomClassifier.ClassifierCommand)),
        ("BoundaryCheck", "Проверка\nзон", typeof(BelvaRa.BoundaryCheckCommand)),
        ("ClashReport", "Отчёт\nколлизий", typeof(ReportAdapter.AdapterCommand)),
        ("FillFromXlsx", "Параметры\nиз XLSX", typeof(IfcParamFiller.FillerCommand)),
    };

    private readonly List<PushButton> _buttons = new();

    public Result OnStartup(UIControlledApplication application)
    {
        Step("startup", () => Logger.AppendStartup(application.ControlledApplication.VersionNumber));
        Step("licence", App.Ui.LicenseManager.StartBackgroundRefresh);
        Step("update", UpdateChecker.StartUpdateCheck);
        Step("diagnostics", DiagServer.Start);
        Step("ribbon", () => CreateRibbon(application));
        Step("icons", AddIcons);
        return Result.Succeeded;
    }

    public Result OnShutdown(UIControlledApplication application)
    {
        Step("close", Tep.TepCommand.CloseWindow);
        Step("close", Objects.ObjectsCommand.CloseWindow);
        Step("close", Utilities.SplitFloorsCommand.CloseWindow);
        Step("close", ZonePlacer.ZonePlacerCommand.CloseWindow);
        Step("close", RalveviaSchedules.RalveviaSchedulesCommand.CloseWindow);
        Step("close", RoomClassifier.ClassifierCommand.CloseWindow);
        Step("close", ReportAdapter.AdapterCommand.CloseWindow);
        Step("close", IfcParamFiller.FillerCommand.CloseWindow);
        Step("diagnostics", DiagServer.Stop);
        Step("update", () =>
        {
            if (UpdateChecker.IsDownloaded && !UpdateChecker.HasLaunched)
            {
                UpdateChecker.LaunchInstaller();
                UpdateChecker.HasLaunched = true;
            }
        });
        return Result.Succeeded;
    }

    private void CreateRibbon(UIControlledApplication application)
    {
        application.CreateRibbonTab(TabName);
        RibbonPanel panel = application.CreateRibbonPanel(TabName, PanelName);
        string assembly = Assembly.GetExecutingAssembly().Location;
        foreach (var (name, text, command) in Buttons)
        {
            _buttons.Add((PushButton)panel.AddItem(new PushButtonData(name, text, assembly, command.FullName)));
        }
    }

    private void AddIcons()
    {
        foreach (PushButton button in _buttons)
        {
            button.LargeImage = RenderIcon(button.Name, 32);
            button.Image = RenderIcon(button.Name, 16);
        }
    }

    // Direct calls, not delegates: cached delegates of WPF types would stop the whole class
    // from loading where WPF does not.
    private static System.Windows.Media.Imaging.BitmapSource RenderIcon(string name, int size) => name switch
    {
        "Tep" => App.Ui.IconRenderer.RenderBarChart(size),
        "Objects" => App.Dialogs.IconCatalog.RenderCube(size),
        "RenamePlans" => App.Ui.IconRenderer.RenderTag(size),
        "SplitFloors" => App.Dialogs.IconCatalog.RenderSplit(size),
        "ZonePlacer" => App.Dialogs.IconCatalog.RenderLayout(size),
        "RalveviaSchedules" => App.Dialogs.IconCatalog.RenderList(size),
        "RoomClassifier" => App.Dialogs.IconCatalog.RenderSearch(size),
        "BoundaryCheck" => App.Ui.IconRenderer.RenderCheckDocument(size),
        "ClashReport" => App.Dialogs.IconCatalog.RenderCopy(size),
        "FillFromXlsx" => App.Ui.IconRenderer.RenderTable(size),
        _ => App.Dialogs.CheckmarkBadge.Render(size),
    };

    private static void Step(string name, Action step)
    {
        try
        {
            step();
        }
        catch (Exception ex)
        {
            Logger.AppendException(name, ex);
        }
    }
}
