/*
 * The room classifier window, built in code like the other dialogs. It collects rooms and spaces
 * (active view, whole document or selection) on the Revit thread, groups them into RoomGroupRow
 * items by name and scope, proposes a code for each through RoomMatcher, lets the user pick another
 * candidate or a search result, and writes the ticked rows' codes and names. A manual pick is
 * learnt: saved to the user's rule file, added to the matcher as an alias and queued for the
 * server. The code cache refreshes in the background; the matcher is rebuilt after it changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ApartmentValidation;
using App.Dialogs;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using ComboBox = System.Windows.Controls.ComboBox;
using Grid = System.Windows.Controls.Grid;
using TextBox = System.Windows.Controls.TextBox;
using Messages = Localization.Messages;

namespace IdsIfcValidator.RoomClassifier;

/// <summary>
///     Окно классификатора: группы помещений, предлагаемые коды, выбор и запись.
/// </summary>
internal sealed class RoomClassifierWindow : Window
{
    /// <summary>
    /// Same role as in the schedules window: every Revit call is queued here and comes back through
    /// Dispatcher.Invoke.
    /// </summary>
    private readonly App.Ui.RevitDispatcher dispatcher;
    private readonly DataGrid grid = ControlFactory.CreateDataGrid(false);
    /// <summary>
    /// Collect casts the selected index straight to CollectMode, so the order of the items set in
    /// BuildLayout must follow the enum's values.
    /// </summary>
    private readonly ComboBox modeCombo = new ComboBox { Width = 200.0, Margin = new Thickness(0.0, 0.0, 12.0, 0.0) };
    /// <summary>
    /// Collect reads this path through ParameterConfig.Load each time it runs. Write then uses the
    /// config from the last Collect, not the current text of this box.
    /// </summary>
    private readonly TextBox mappingBox = ControlFactory.CreateTextBox(Messages.e(), 360.0);
    /// <summary>
    /// Read at Collect time for the proposals and at pick time for Learn, so the two can differ if
    /// it is toggled in between.
    /// </summary>
    private readonly CheckBox overwriteCheck = new CheckBox { Content = Messages.ClassifierOverwrite(), Margin = new Thickness(0.0, 8.0, 0.0, 0.0) };
    /// <summary>
    /// Filled from the selected grid row's candidates each time the grid selection changes.
    /// </summary>
    private readonly ComboBox candidateCombo = new ComboBox { Width = 360.0, Margin = new Thickness(0.0, 0.0, 8.0, 0.0) };
    private readonly TextBox searchBox = ControlFactory.CreateTextBox(Messages.e(), 220.0);
    /// <summary>
    /// Filled by matcher.Search. An item selected here takes precedence over the candidate combo in
    /// ApplyPick.
    /// </summary>
    private readonly ListBox searchList = new ListBox { Height = 110.0, Margin = new Thickness(0.0, 6.0, 0.0, 0.0) };
    private readonly Button collectButton = ControlFactory.CreateButton(Messages.ClassifierCollect(), 150.0, true);
    private readonly Button writeButton = ControlFactory.CreateButton(Messages.ClassifierWrite(), 150.0);
    private readonly Button applyButton = ControlFactory.CreateButton(Messages.ClassifierApply(), 150.0);
    private readonly TextBlock statusText = new TextBlock { Foreground = Theme.Text, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
    /// <summary>
    /// Replaced by every Collect that completes, including the one that runs after a successful
    /// Write.
    /// </summary>
    private List<RoomGroupRow> rows = new List<RoomGroupRow>();
    /// <summary>Built on first use and dropped when the background refresh brings new codes.</summary>
    private RoomMatcher? matcher;
    /// <summary>
    /// Set through CreateMatcher's out parameter, together with the matcher. Learn saves manual
    /// picks into it, and EnsureMatcher reads its counts for the status.
    /// </summary>
    private RoomScopeTable? scopeTable;
    /// <summary>
    /// The configuration loaded by the last Collect. Write passes this same object, so the rooms
    /// are written with the settings they were collected with.
    /// </summary>
    private ParameterConfig config = new ParameterConfig();
    /// <summary>
    /// Changed only through SetBusy. It guards Collect and Write; Search and ApplyPick do not check
    /// it.
    /// </summary>
    private bool isBusy;

    public RoomClassifierWindow(App.Ui.RevitDispatcher dispatcher)
    {
        this.dispatcher = dispatcher;
        Title = Messages.ClassifierTitle();
        Width = 1180.0;
        Height = 760.0;
        MinWidth = 900.0;
        MinHeight = 560.0;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Theme.Apply(this);
        Content = BuildLayout();
        // Loading starts the background cache refresh and then Collect, without waiting for the
        // refresh. When the refresh reports back, only the matcher is dropped, so the next
        // EnsureMatcher rebuilds it from the new cache. Rows already listed keep their proposals
        // until Collect runs again.
        Loaded += (_, _) =>
        {
            RoomCacheStore.RunInBackground(() => Dispatcher.Invoke(() =>
            {
                matcher = null;
                statusText.Text = Messages.ClassifierCodesUpdated();
            }));
            Collect();
        };
    }

    private UIElement BuildLayout()
    {
        Grid root = new Grid { Margin = new Thickness(12.0) };
        // Five rows: header, options card, the table taking the remaining height, the pick card
        // and the status line. The indices given to AddRow below follow this order.
        foreach (GridLength height in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1.0, GridUnitType.Star), GridLength.Auto, GridLength.Auto })
            root.RowDefinitions.Add(new RowDefinition { Height = height });
        AddRow(root, Theme.Header(Messages.ClassifierTitle(), Messages.ClassifierSubtitle()), 0);

        // The item order here is the CollectMode order that Collect relies on.
        modeCombo.ItemsSource = new[] { Messages.ClassifierModeView(), Messages.ClassifierModeDocument(), Messages.ClassifierModeSelection() };
        modeCombo.SelectedIndex = 0;
        Button browseButton = ControlFactory.CreateButton(Messages.ClassifierBrowse(), 90.0);
        browseButton.Click += (_, _) => BrowseMapping();
        collectButton.Click += (_, _) => Collect();
        writeButton.Click += (_, _) => Write();
        StackPanel options = new StackPanel();
        options.Children.Add(ControlFactory.CreateStackPanel(ControlFactory.CreateTextBlock(Messages.ClassifierScope(), 150.0), modeCombo, collectButton, writeButton));
        options.Children.Add(ControlFactory.CreateStackPanel(ControlFactory.CreateTextBlock(Messages.ClassifierMappingFile(), 150.0), mappingBox, browseButton));
        options.Children.Add(overwriteCheck);
        AddRow(root, ControlFactory.CreateBorder(options), 1);

        BuildTable();
        Border table = ControlFactory.CreateBorder(grid, new Thickness(10.0));
        table.Margin = new Thickness(0.0, 10.0, 0.0, 0.0);
        AddRow(root, table, 2);

        Button searchButton = ControlFactory.CreateButton(Messages.ClassifierSearch(), 110.0);
        searchButton.Click += (_, _) => Search();
        applyButton.Click += (_, _) => ApplyPick();
        StackPanel pick = new StackPanel();
        pick.Children.Add(Theme.Heading(Messages.ClassifierPickHeading()));
        pick.Children.Add(ControlFactory.CreateStackPanel(ControlFactory.CreateTextBlock(Messages.ClassifierCandidates(), 150.0), candidateCombo, applyButton));
        pick.Children.Add(ControlFactory.CreateStackPanel(ControlFactory.CreateTextBlock(Messages.ClassifierSearch(), 150.0), searchBox, searchButton));
        pick.Children.Add(searchList);
        Border pickCard = ControlFactory.CreateBorder(pick);
        pickCard.Margin = new Thickness(0.0, 10.0, 0.0, 0.0);
        AddRow(root, pickCard, 3);
        statusText.Margin = new Thickness(2.0, 10.0, 0.0, 0.0);
        AddRow(root, statusText, 4);
        return root;
    }

    private static void AddRow(Grid root, UIElement element, int row)
    {
        Grid.SetRow(element, row);
        root.Children.Add(element);
    }

    private void BuildTable()
    {
        // As in the schedules window, the grid is editable only so the tick column works; every
        // text column is readOnly.
        grid.IsReadOnly = false;
        grid.Columns.Add(ControlFactory.CreateCheckColumn(nameof(RoomGroupRow.IsChecked)));
        grid.Columns.Add(ControlFactory.CreateTextColumn(Messages.ClassifierColumnName(), nameof(RoomGroupRow.DisplayName), 2.0, true, readOnly: true));
        grid.Columns.Add(ControlFactory.CreateTextColumn(Messages.ClassifierColumnScope(), nameof(RoomGroupRow.ScopeText), 100.0, false, readOnly: true));
        grid.Columns.Add(ControlFactory.CreateTextColumn(Messages.ClassifierColumnCount(), nameof(RoomGroupRow.Count), 60.0, false, readOnly: true));
        grid.Columns.Add(ControlFactory.CreateTextColumn(Messages.ClassifierColumnCurrent(), nameof(RoomGroupRow.CurrentCode), 110.0, false, readOnly: true));
        grid.Columns.Add(ControlFactory.CreateTextColumn(Messages.ClassifierColumnCode(), nameof(RoomGroupRow.Code), 110.0, false, readOnly: true));
        grid.Columns.Add(ControlFactory.CreateTextColumn(Messages.ClassifierColumnMsskName(), nameof(RoomGroupRow.MsskName), 2.0, true, readOnly: true));
        grid.Columns.Add(ControlFactory.CreateTextColumn(Messages.ClassifierColumnScore(), nameof(RoomGroupRow.ScoreText), 70.0, false, readOnly: true));
        grid.Columns.Add(ControlFactory.CreateTextColumn(Messages.ClassifierColumnSource(), nameof(RoomGroupRow.SourceText), 100.0, false, readOnly: true));
        grid.Columns.Add(ControlFactory.CreateTextColumn(Messages.ClassifierColumnStatus(), nameof(RoomGroupRow.Status), 1.5, true, readOnly: true));
        // SelectedItem is the first selected row. With no selection the cast gives null, which
        // empties the combo.
        grid.SelectionChanged += (_, _) =>
            candidateCombo.ItemsSource = (grid.SelectedItem as RoomGroupRow)?.GetCandidates();
    }

    private void BrowseMapping()
    {
        OpenFileDialog dialog = new OpenFileDialog { Title = Messages.ClassifierMappingFile(), Filter = Messages.ClassifierMappingFilter() };
        // A cancelled dialog gives false through GetValueOrDefault and leaves the path unchanged.
        if (dialog.ShowDialog(this).GetValueOrDefault())
            mappingBox.Text = dialog.FileName;
    }

    /// <summary>
    /// Builds the matcher when there is none; a failure is logged and shown, and the rows are then
    /// listed without proposals.
    /// </summary>
    private bool EnsureMatcher()
    {
        // A cached matcher is reused without touching the status text, which Collect relies on
        // when it reads the status right after this call.
        if (matcher != null)
            return true;
        try
        {
            matcher = RoomGroups.CreateMatcher(RoomGroups.RulesPath(), out scopeTable);
            // The status shows the catalogue's source name, its entry count, the user rule count,
            // and the loaded and rejected counts of the scope table.
            statusText.Text = string.Format(CultureInfo.CurrentCulture, Messages.ClassifierCatalogLoaded(), matcher.GetCatalog().GetSourceName(),
                matcher.GetCatalog().GetAll().Count, scopeTable.CountUserRules(), scopeTable.GetLoadedCount(), scopeTable.GetRejectedCount());
            return true;
        }
        catch (Exception ex)
        {
            Logger.AppendException(Messages.ClassifierMatcherFailed(), ex);
            statusText.Text = Messages.ClassifierMatcherFailed() + ex.Message;
            // matcher stays null, so the next call tries to build it again.
            return false;
        }
    }

    private void Collect()
    {
        if (isBusy)
            return;
        // SelectedIndex is -1 when nothing is selected, and Math.Max maps that to 0, the first
        // mode.
        RoomCollector.CollectMode mode = (RoomCollector.CollectMode)Math.Max(0, modeCombo.SelectedIndex);
        // The config is loaded on the window thread before queueing. The local copy is what the
        // queued job captures.
        config = ParameterConfig.Load(mappingBox.Text.Trim());
        ParameterConfig current = config;
        // Read now, so the proposals use the overwrite setting as it was when Collect started.
        bool overwrite = overwriteCheck.IsChecked == true;
        SetBusy(true, Messages.ClassifierCollecting());
        dispatcher.Enqueue(uiApp =>
        {
            List<RoomRecord>? records = null;
            string error = Messages.e();
            try
            {
                UIDocument? uiDocument = uiApp.ActiveUIDocument;
                // With no active document, error is set and records stays null.
                if (uiDocument == null)
                    error = Messages.Bg();
                else
                    records = RoomCollector.Collect(uiDocument.Document, uiDocument.Document.ActiveView, uiDocument.Selection.GetElementIds(), mode, current);
            }
            catch (Exception ex)
            {
                Logger.AppendException(Messages.ClassifierCollectFailed(), ex);
                error = ex.Message;
            }
            Dispatcher.Invoke(() =>
            {
                // The matcher is built, or reused, on the window thread after the rooms come back,
                // so a slow catalogue load does not hold the Revit thread.
                bool matched = EnsureMatcher();
                // Captured right after EnsureMatcher: if building failed, this holds the failure
                // message, which is shown in place of the summary.
                string matcherStatus = statusText.Text;
                // Without a matcher the groups are still listed, only with no proposals.
                rows = RoomGroups.Build(records ?? new List<RoomRecord>(), matched ? matcher : null, overwrite);
                grid.ItemsSource = rows;
                // Precedence is collection error, then matcher failure, then the summary of room
                // count, group count and ticked groups. For example, 40 rooms in 7 groups with 5
                // ticked format as 40, 7 and 5.
                SetBusy(false, error.Length > 0 ? error : !matched ? matcherStatus
                    : string.Format(CultureInfo.CurrentCulture, Messages.ClassifierCollected(), records!.Count, rows.Count, rows.Count(row => row.IsChecked)));
            });
        });
    }

    private void Search()
    {
        // If the matcher cannot be built, the list keeps its previous results and the failure
        // shows in the status.
        if (EnsureMatcher())
            searchList.ItemsSource = matcher!.Search(searchBox.Text);
    }

    /// <summary>
    /// The search result wins over the candidate list when one is selected; the pick goes to every
    /// selected row and is learnt for each.
    /// </summary>
    private void ApplyPick()
    {
        // Both casts give null for an unselected list or combo, so a pick comes from the search
        // list first and otherwise from the candidate combo.
        MsskEntry? entry = searchList.SelectedItem as MsskEntry ?? (candidateCombo.SelectedItem as MatchCandidate)?.Entry;
        List<RoomGroupRow> selected = grid.SelectedItems.OfType<RoomGroupRow>().ToList();
        // EnsureMatcher is tried only when a pick and rows exist. If it fails, its message is
        // overwritten by the nothing-picked text on the next line.
        if (entry == null || selected.Count == 0 || !EnsureMatcher())
        {
            statusText.Text = Messages.ClassifierNothingPicked();
            return;
        }
        // Each row is learnt on its own, so two selected rows add two rules, two aliases and two
        // queued mappings.
        foreach (RoomGroupRow row in selected)
            RoomGroups.Learn(row, entry, matcher!, scopeTable!, overwriteCheck.IsChecked == true);
        statusText.Text = string.Format(CultureInfo.CurrentCulture, Messages.ClassifierPicked(), entry.Display, selected.Count);
    }

    private void Write()
    {
        if (isBusy)
            return;
        // Only ticked, writable rows count, and each contributes one pair per room id.
        List<(long, MsskEntry)> items = RoomGroups.WriteItems(rows);
        if (items.Count == 0)
        {
            statusText.Text = Messages.ClassifierNothingChecked();
            return;
        }
        // The config from the last Collect, captured for the queued job.
        ParameterConfig current = config;
        SetBusy(true, Messages.ClassifierWriting());
        dispatcher.Enqueue(uiApp =>
        {
            RoomCollector.WriteResult? result = null;
            string error = Messages.e();
            try
            {
                Document? document = uiApp.ActiveUIDocument?.Document;
                if (document == null)
                    error = Messages.Bg();
                else
                    result = RoomCollector.WriteParameters(document, items, current);
            }
            catch (Exception ex)
            {
                Logger.AppendException(Messages.ClassifierWriteFailed(), ex);
                error = ex.Message;
            }
            Dispatcher.Invoke(() =>
            {
                // The summary reports updated, unchanged, missing and skipped counts from the
                // write result.
                SetBusy(false, error.Length > 0 ? error : string.Format(CultureInfo.CurrentCulture, Messages.ClassifierWritten(),
                    result!.UpdatedCount, result.UnchangedCount, result.MissingCount, result.SkippedCount));
                // After a successful write, Collect reads the rooms again so the current-code
                // column shows the written values. It runs after SetBusy(false) because Collect
                // returns at once while busy.
                if (error.Length == 0)
                    Collect();
            });
        });
    }

    /// <summary>
    /// Apply stays enabled whenever the window is not busy, even with no rows; ApplyPick checks the
    /// selection itself. Write needs at least one row.
    /// </summary>
    private void SetBusy(bool busy, string status)
    {
        isBusy = busy;
        collectButton.IsEnabled = !busy;
        writeButton.IsEnabled = !busy && rows.Count > 0;
        applyButton.IsEnabled = !busy;
        statusText.Text = status;
    }
}

/// <summary>
///     Работа окна классификатора без окна: сборка сопоставителя, группы, обучение, запись.
/// </summary>
internal static class RoomGroups
{
    /// <summary>The user's rule file, beside the code cache.</summary>
    internal static string RulesPath() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        Messages.aw(), Messages.ClassifierRulesFile());

    /// <summary>
    /// The built-in code list and rules come first; the cached server lines are layered on top as
    /// loaded rules and the extras as rejected ones, then the user's file.
    /// </summary>
    internal static RoomMatcher CreateMatcher(string rulesPath, out RoomScopeTable table)
    {
        // ReadCachedCodes returns the cached lines and hands the extras out separately; its third
        // output is discarded.
        List<string> loaded = RoomCacheStore.ReadCachedCodes(out List<string> extras, out _);
        // The table is returned through the out parameter, so the window saves manual picks into
        // the same table the matcher reads.
        table = RoomScopeTable.Load(rulesPath, null, loaded, extras);
        // The code index comes from GetInstance; only the scope table is new on each build.
        return new RoomMatcher(RoomCodeIndex.GetInstance(), table);
    }

    /// <summary>One row per room name and scope, ordered by name; each gets its proposal when a matcher is given.</summary>
    internal static List<RoomGroupRow> Build(IEnumerable<RoomRecord> records, RoomMatcher? matcher, bool overwrite)
    {
        // The key is the name and scope tuple, compared with default string equality, so names
        // differing only in case form separate rows. For example, three rooms named one way in one
        // scope and one in another give two rows, sorted by name in the current culture, then by
        // scope.
        List<RoomGroupRow> result = records
            .GroupBy(record => (record.RoomName, record.Scope))
            .OrderBy(group => group.Key.RoomName, StringComparer.CurrentCulture)
            .ThenBy(group => group.Key.Scope)
            .Select(group => new RoomGroupRow(group.Key.RoomName, group.Key.Scope, group.ToList()))
            .ToList();
        if (matcher != null)
        {
            // Each proposal is resolved from the group's name and scope, and the overwrite flag
            // decides how ApplyMatch treats a code the rooms already carry.
            foreach (RoomGroupRow row in result)
                row.ApplyMatch(matcher.ResolveRoom(row.Name, row.GetScope()), overwrite);
        }
        return result;
    }

    /// <summary>
    /// Takes a manual pick for the row and learns it: the user's rule file, the matcher's aliases
    /// and the queue of mappings for the server.
    /// </summary>
    internal static void Learn(RoomGroupRow row, MsskEntry entry, RoomMatcher matcher, RoomScopeTable table, bool overwrite)
    {
        // A manual pick gets the Manual source and the full score of 1.0.
        row.UpdateMatch(entry, MatchSource.Manual, 1.0, overwrite);
        // Saving to the rule file means a matcher rebuilt after a cache refresh still has this
        // pick.
        table.Save(row.Name, entry.Code, row.GetScope());
        // The alias goes into the live matcher as well, so the pick applies at once without a
        // rebuild.
        matcher.AddAlias(row.Name, entry.Code, row.GetScope());
        RoomCacheStore.SaveMappings(new[]
        {
            new RoomMapping
            {
                // The key uses the same two steps, Normalize then NormalizeTokens, that MsskEntry
                // uses to build its search key.
                Key = RoomNameNormalizer.NormalizeTokens(RoomNameNormalizer.Normalize(row.Name)),
                Value = entry.Code,
                Category = RoomNameNormalizer.ScopeToText(row.GetScope())
            }
        });
    }

    /// <summary>Every room of each ticked row that can be written, paired with the row's entry.</summary>
    internal static List<(long, MsskEntry)> WriteItems(IEnumerable<RoomGroupRow> rows) =>
        rows.Where(row => row.IsChecked && row.CanWrite)
            .SelectMany(row => row.GetRoomIds().Select(id => (id, row.GetMsskEntry()!)))
            .ToList();
}
