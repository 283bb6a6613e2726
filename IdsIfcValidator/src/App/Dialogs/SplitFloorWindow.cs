/*
 * Lists the floors of the active view or of the current selection with the outlines their sketches
 * hold, and splits the ticked ones into one new floor per outline, optionally deleting the source.
 * Every model access runs inside a delegate passed to _dataSource.Enqueue, which receives the
 * UIApplication; results come back through Dispatcher.Invoke, and SetBusy brackets each round trip
 * so the buttons stay disabled while it runs. Scan runs on load, after each split and on demand.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ApartmentValidation;
using IdsIfcValidator.Utilities;
using Grid = System.Windows.Controls.Grid;
using TextBox = System.Windows.Controls.TextBox;

namespace App.Dialogs;

/// <summary>
/// Floors flow from the Revit document into SplitFloorRow items bound to the table, and the ids of
/// ticked rows flow back to FloorHelper.RecreateFloors. Options are read on the UI thread and
/// captured as locals before each delegate is queued, so the queued code never touches WPF controls
/// until it returns through the dispatcher. Scan and Split share the _busy flag, and each returns
/// at once while a round trip is pending. After a split that produced counts, the dispatched
/// callback clears the busy state first and then starts a new Scan.
/// </summary>
internal sealed class SplitFloorWindow : Window
{
    /// <summary>
    /// May be null, in which case Scan and Split return without doing anything.
    /// </summary>
    private readonly App.Ui.RevitDispatcher _dataSource;
    private readonly RadioButton _viewRadio = new RadioButton
    {
        Content = Localization.Messages.SplitFloorsActiveView(),
        IsChecked = true,
        Margin = new Thickness(0, 2, 0, 0)
    };
    private readonly RadioButton _selectionRadio = new RadioButton
    {
        Content = Localization.Messages.SplitFloorsSelection(),
        Margin = new Thickness(0, 8, 0, 0)
    };
    private readonly CheckBox _deleteSourceCheck = new CheckBox
    {
        Content = Localization.Messages.SplitFloorsDeleteSource(),
        IsChecked = true,
        Margin = new Thickness(0, 12, 0, 0)
    };
    private readonly Button _scanButton = ControlFactory.CreateButton(Localization.Messages.SplitFloorsScan(), 150, false);
    private readonly Button _splitButton = ControlFactory.CreateButton(Localization.Messages.SplitFloorsRun(), 190, true);
    private readonly DataGrid _grid = ControlFactory.CreateDataGrid(true);
    private readonly ObservableCollection<SplitFloorRow> _rows = new ObservableCollection<SplitFloorRow>();
    private readonly TextBox _reportBox = ControlFactory.CreateReportBox();
    private readonly TextBlock _statusText = new TextBlock
    {
        Text = Localization.Messages.Oe(),
        Foreground = Theme.Text,
        VerticalAlignment = VerticalAlignment.Center,
        TextTrimming = TextTrimming.CharacterEllipsis
    };
    /// <summary>
    /// Only SetBusy writes this, and it is called only on the UI thread, so the re-entry checks in
    /// Scan and Split need no lock.
    /// </summary>
    private bool _busy;

    public SplitFloorWindow(App.Ui.RevitDispatcher dataSource)
    {
        _dataSource = dataSource;
        base.Title = Localization.Messages.SplitFloorsTitle();
        base.Width = 980;
        base.Height = 700;
        base.MinWidth = 820;
        base.MinHeight = 560;
        base.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Theme.Apply(this);
        base.Content = BuildLayout();
        // The scan waits for Loaded, so the table is already bound to _rows when the first results
        // arrive.
        base.Loaded += (_, _) => Scan();
    }

    /// <summary>
    /// Rows top to bottom: header, options, the table (spare height), buttons, report, status.
    /// </summary>
    private UIElement BuildLayout()
    {
        Grid grid = new Grid { Margin = new Thickness(12) };
        // The six heights pair by index with the six entries of parts below: the star row gives
        // the table the spare height, and the report keeps a fixed 130. If a part is added, a
        // height must be added too, because WPF puts any child whose row index is too high into
        // the last row.
        foreach (GridLength height in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, new GridLength(130), GridLength.Auto })
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = height });
        }
        StackPanel options = new StackPanel();
        options.Children.Add(Theme.Heading(Localization.Messages.SplitFloorsSource()));
        options.Children.Add(_viewRadio);
        options.Children.Add(_selectionRadio);
        options.Children.Add(_deleteSourceCheck);
        Border table = ControlFactory.CreateBorder(BuildTable(), new Thickness(12));
        table.Margin = new Thickness(0, 10, 0, 0);
        _scanButton.Click += (_, _) => Scan();
        _splitButton.Click += (_, _) => Split();
        StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2, 12, 0, 12) };
        buttons.Children.Add(_splitButton);
        buttons.Children.Add(_scanButton);
        UIElement[] parts =
        {
            Theme.Header(Localization.Messages.SplitFloorsHeader(), Localization.Messages.SplitFloorsHint()),
            ControlFactory.CreateBorder(options),
            table,
            buttons,
            ControlFactory.CreateBorder(_reportBox, new Thickness(12)),
            new Border { Margin = new Thickness(2, 10, 0, 0), Child = _statusText }
        };
        // The index in parts doubles as the grid row, so the order of parts is the order on
        // screen.
        for (int row = 0; row < parts.Length; row++)
        {
            Grid.SetRow(parts[row], row);
            grid.Children.Add(parts[row]);
        }
        return grid;
    }

    /// <summary>
    /// The tick column is the only editable one; its box is enabled only for rows that CanSplit.
    /// </summary>
    private UIElement BuildTable()
    {
        // The grid has to be editable for the tick column to work; every text column below is made
        // read-only one by one.
        _grid.IsReadOnly = false;
        _grid.Columns.Add(ControlFactory.CreateCheckColumn(nameof(SplitFloorRow.IsChecked), nameof(SplitFloorRow.CanSplit)));
        (string, string, double, bool)[] columns =
        {
            (Localization.Messages.SplitFloorsColumnId(), nameof(SplitFloorRow.IdText), 80, false),
            (Localization.Messages.SplitFloorsColumnType(), nameof(SplitFloorRow.TypeName), 170, false),
            (Localization.Messages.SplitFloorsColumnLevel(), nameof(SplitFloorRow.LevelName), 120, false),
            (Localization.Messages.SplitFloorsColumnLoops(), nameof(SplitFloorRow.Loops), 60, false),
            (Localization.Messages.SplitFloorsColumnRegions(), nameof(SplitFloorRow.RegionsText), 70, false),
            (Localization.Messages.SplitFloorsColumnArea(), nameof(SplitFloorRow.AreaText), 90, false),
            (Localization.Messages.SplitFloorsColumnStatus(), nameof(SplitFloorRow.Status), 1, true),
            (Localization.Messages.SplitFloorsColumnSource(), nameof(SplitFloorRow.Source), 1, true)
        };
        // The last two entries pass true as the fourth tuple item, which CreateTextColumn receives
        // as its star flag, with 1 as the width.
        foreach (var (header, path, width, star) in columns)
            _grid.Columns.Add(ControlFactory.CreateTextColumn(header, path, width, star, readOnly: true));
        // Because _rows is observable, Clear and Add in the dispatched callbacks update the table
        // without rebinding.
        _grid.ItemsSource = _rows;
        return _grid;
    }

    /// <summary>
    /// Lists the floors of the active view, or of the Revit selection when that choice is ticked.
    /// </summary>
    private void Scan()
    {
        if (_dataSource == null || _busy)
        {
            return;
        }
        // This is captured now, so the choice in force at the moment of the scan applies even if
        // the user changes it while the request waits.
        bool fromSelection = _selectionRadio.IsChecked.GetValueOrDefault();
        SetBusy(true, Localization.Messages.SplitFloorsScanning());
        _dataSource.Enqueue(delegate (UIApplication app)
        {
            List<SplitFloorRow> rows = new List<SplitFloorRow>();
            // Text is replaced only when the document is missing or an exception is caught, and
            // the final status shows it only while it has a non-zero length.
            string text = Localization.Messages.e();
            try
            {
                UIDocument uiDocument = app.ActiveUIDocument;
                Document document = uiDocument?.Document;
                if (document == null)
                {
                    text = Localization.Messages.Bg();
                }
                else
                {
                    List<Floor> floors = fromSelection
                        ? FloorHelper.GetFloorsByIds(document, uiDocument.Selection.GetElementIds())
                        : FloorHelper.GetFloorsInView(document, uiDocument.ActiveView);
                    // If anything throws before this assignment finishes, rows keeps the empty
                    // list, so the table is cleared rather than left with stale entries.
                    rows = FloorHelper.GetFloorInfos(document, floors).Select(info => new SplitFloorRow(info)).ToList();
                }
            }
            catch (Exception ex)
            {
                Logger.AppendException(Localization.Messages.SplitFloorsFailed(), ex);
                text = ex.Message;
            }
            // _rows and the controls belong to the UI thread, so all changes to them go through
            // the dispatcher.
            base.Dispatcher.Invoke(delegate
            {
                _rows.Clear();
                foreach (SplitFloorRow row in rows)
                {
                    _rows.Add(row);
                }
                // With 5 rows, 3 of which can be split, the found message is formatted with 5 as
                // {0} and 3 as {1}.
                SetBusy(false, text.Length > 0 ? text : string.Format(CultureInfo.CurrentCulture, Localization.Messages.SplitFloorsFound(), rows.Count, rows.Count(row => row.CanSplit)));
            });
        });
    }

    /// <summary>
    /// Recreates the ticked floors that can be split in one transaction, reports the log lines and
    /// the counts, then lists the floors again.
    /// </summary>
    private void Split()
    {
        if (_dataSource == null || _busy)
        {
            return;
        }
        // A row counts only when it is both ticked and CanSplit, so a ticked row that cannot be
        // split is silently skipped.
        List<long> ids = _rows.Where(row => row.IsChecked && row.CanSplit).Select(row => row.Id).ToList();
        if (ids.Count == 0)
        {
            // Nothing is queued in this case, so the status changes without the busy state.
            _statusText.Text = Localization.Messages.SplitFloorsNothingTicked();
            return;
        }
        bool deleteSource = _deleteSourceCheck.IsChecked.GetValueOrDefault();
        SetBusy(true, Localization.Messages.SplitFloorsRunning());
        _dataSource.Enqueue(delegate (UIApplication app)
        {
            List<string> log = new List<string>();
            // A null value here means no document or a failure, and the callback uses this to
            // choose between the full report and the plain message.
            ZoneCounts counts = null;
            string text = Localization.Messages.e();
            try
            {
                Document document = app.ActiveUIDocument?.Document;
                if (document == null)
                {
                    text = Localization.Messages.Bg();
                }
                else
                {
                    // Passing log.Add as the callback collects the helper's lines in the order
                    // they are emitted, for the report.
                    counts = FloorHelper.RecreateFloors(document, ids, deleteSource, log.Add);
                }
            }
            catch (Exception ex)
            {
                Logger.AppendException(Localization.Messages.SplitFloorsFailed(), ex);
                text = ex.Message;
            }
            base.Dispatcher.Invoke(delegate
            {
                if (counts != null)
                {
                    // This summary replaces any earlier text, and the six counts fill the
                    // placeholders {0} to {5} in the order shown.
                    text = string.Format(CultureInfo.CurrentCulture, Localization.Messages.SplitFloorsSummary(), counts.Attempted, counts.Split, counts.Created, counts.Deleted, counts.Skipped, counts.Failed);
                    StringBuilder report = new StringBuilder();
                    log.ForEach(line => report.AppendLine(line));
                    report.AppendLine(text);
                    // The created ids are formatted in invariant culture and joined with the
                    // separator from eG on the report's last line.
                    report.AppendLine(string.Join(Localization.Messages.eG(), counts.CreatedIds.Select(id => id.ToString(CultureInfo.InvariantCulture))));
                    _reportBox.Text = report.ToString();
                }
                // The busy state must be cleared before the rescan, because Scan returns
                // immediately while _busy is true.
                SetBusy(false, text);
                if (counts != null)
                {
                    Scan();
                }
            });
        });
    }

    private void SetBusy(bool busy, string text)
    {
        // Disabling both buttons and the grid stops new requests and tick edits while a round trip
        // is pending.
        _busy = busy;
        _scanButton.IsEnabled = !busy;
        _splitButton.IsEnabled = !busy;
        _grid.IsEnabled = !busy;
        _statusText.Text = text;
    }
}
