/*
 * The RALVEVIA schedules window, built in code like the other dialogs. It plans one schedule entry
 * per configured category through ScheduleBuilder, shows them as RalveviaScheduleRow items, creates
 * the ticked ones through ScheduleFieldPopulator inside one transaction (optionally binding the
 * missing shared parameters first), and exports the existing schedules to one workbook. All model
 * work is queued on the Revit thread through the dispatcher, and results come back through
 * Dispatcher.Invoke; SetBusy is the only place that switches the buttons.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ApartmentBuckets;
using ApartmentValidation;
using App.Dialogs;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using Grid = System.Windows.Controls.Grid;
using TextBox = System.Windows.Controls.TextBox;
using Messages = Localization.Messages;

namespace IdsIfcValidator.RalveviaSchedules
{
    /// <summary>
    /// Lists the planned schedules; each run of Refresh replaces the whole list.
    /// </summary>
    internal sealed class ScheduleWindow : Window
    {
        /// <summary>
        /// Queue for model work on the Revit thread. Refresh, CreateSchedules and ExportSchedules
        /// each send their Revit calls through its Enqueue, and each queued action hands its result
        /// back to the window through Dispatcher.Invoke.
        /// </summary>
        private readonly App.Ui.RevitDispatcher dispatcher;

        /// <summary>
        /// Its ItemsSource is replaced with a new list on every completed Refresh, so nothing is
        /// ever added to or removed from the bound list in place.
        /// </summary>
        private readonly DataGrid grid = ControlFactory.CreateDataGrid(false);

        private readonly TextBox mappingBox = ControlFactory.CreateTextBox(Messages.e(), 420.0);

        /// <summary>
        /// Starts ticked. CreateSchedules reads it once, before queueing, and passes it to
        /// PopulateSchedules as the bind flag, so ticking it while a run is queued does not change
        /// that run.
        /// </summary>
        private readonly CheckBox bindParametersCheck = new CheckBox { Content = Messages.SchedulesBindParameters(), IsChecked = true, Margin = new Thickness(0.0, 8.0, 0.0, 0.0) };

        private readonly Button refreshButton = ControlFactory.CreateButton(Messages.SchedulesRefresh(), 150.0);

        private readonly Button createButton = ControlFactory.CreateButton(Messages.SchedulesCreate(), 170.0, true);

        private readonly Button exportButton = ControlFactory.CreateButton(Messages.SchedulesExport(), 170.0);

        /// <summary>
        /// Read-only text written by two paths: FormatReport after creation, and the export
        /// problems list after an export. NoWrap with the monospace font keeps each report entry on
        /// its own line.
        /// </summary>
        private readonly TextBox reportBox = new TextBox { IsReadOnly = true, FontFamily = Theme.Monospace, FontSize = 12.0, BorderThickness = new Thickness(0.0), TextWrapping = TextWrapping.NoWrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        /// <summary>
        /// The single status line. SetBusy writes it, and so do the early returns for nothing
        /// ticked, nothing to export and a mapping that failed to load.
        /// </summary>
        private readonly TextBlock statusText = new TextBlock { Foreground = Theme.Text, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };

        /// <summary>The rows of the last planning run, in the order ScheduleBuilder returned them.</summary>
        private List<RalveviaScheduleRow> rows = new List<RalveviaScheduleRow>();

        /// <summary>
        /// Changed only through SetBusy. Refresh, CreateSchedules and ExportSchedules return at
        /// once while it is true, so a second click cannot queue a second job.
        /// </summary>
        private bool isBusy;

        public ScheduleWindow(App.Ui.RevitDispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
            base.Title = Messages.SchedulesTitle();
            base.Width = 1100.0;
            base.Height = 720.0;
            base.MinWidth = 860.0;
            base.MinHeight = 520.0;
            base.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Theme.Apply(this);
            base.Content = BuildLayout();
            // The first planning run waits for Loaded, after the layout has been set as content,
            // so the queued job's callback finds the grid and status line in place.
            base.Loaded += (s, e) => Refresh();
        }

        private UIElement BuildLayout()
        {
            Grid root = new Grid { Margin = new Thickness(12.0) };
            // Five rows in fixed order: header, options card, the table taking the remaining
            // height, a report box of 160 units and the status line. The indices given to AddRow
            // below must match this order.
            foreach (GridLength height in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1.0, GridUnitType.Star), new GridLength(160.0), GridLength.Auto })
            {
                root.RowDefinitions.Add(new RowDefinition { Height = height });
            }
            AddRow(root, Theme.Header(Messages.SchedulesTitle(), Messages.SchedulesSubtitle()), 0);

            Button browseButton = ControlFactory.CreateButton(Messages.SchedulesBrowse(), 90.0);
            browseButton.Click += (s, e) => BrowseMapping();
            StackPanel options = new StackPanel();
            options.Children.Add(ControlFactory.CreateStackPanel(ControlFactory.CreateTextBlock(Messages.SchedulesMappingFile(), 150.0), mappingBox, browseButton));
            options.Children.Add(bindParametersCheck);
            refreshButton.Click += (s, e) => Refresh();
            createButton.Click += (s, e) => CreateSchedules();
            exportButton.Click += (s, e) => ExportSchedules();
            StackPanel buttons = ControlFactory.CreateStackPanel(refreshButton, createButton, exportButton);
            buttons.Margin = new Thickness(0.0, 12.0, 0.0, 0.0);
            options.Children.Add(buttons);
            AddRow(root, ControlFactory.CreateBorder(options), 1);

            BuildTable();
            Border table = ControlFactory.CreateBorder(grid, new Thickness(10.0));
            table.Margin = new Thickness(0.0, 10.0, 0.0, 0.0);
            AddRow(root, table, 2);
            Border report = ControlFactory.CreateBorder(reportBox, new Thickness(12.0));
            report.Margin = new Thickness(0.0, 10.0, 0.0, 0.0);
            AddRow(root, report, 3);
            statusText.Margin = new Thickness(2.0, 10.0, 0.0, 0.0);
            AddRow(root, statusText, 4);
            return root;
        }

        /// <summary>
        /// Places an element in one row of the root grid. Each element is added once, and the row
        /// index decides where it shows.
        /// </summary>
        private static void AddRow(Grid root, UIElement element, int row)
        {
            Grid.SetRow(element, row);
            root.Children.Add(element);
        }

        /// <summary>
        /// The tick column is the only editable one; its two-way binding pushes each tick into the
        /// row at once.
        /// </summary>
        private void BuildTable()
        {
            // The grid itself is made editable so the tick column can be changed. Every text
            // column is then marked readOnly, which leaves the tick cell as the only editable one.
            grid.IsReadOnly = false;
            // Bound by property name to IsChecked. The row raises PropertyChanged only on an
            // actual change.
            grid.Columns.Add(ControlFactory.CreateCheckColumn(nameof(RalveviaScheduleRow.IsChecked)));
            grid.Columns.Add(ControlFactory.CreateTextColumn(Messages.SchedulesColumnName(), nameof(RalveviaScheduleRow.Name), 2.0, true, readOnly: true));
            grid.Columns.Add(ControlFactory.CreateTextColumn(Messages.SchedulesColumnCategory(), nameof(RalveviaScheduleRow.Category), 150.0, false, readOnly: true));
            grid.Columns.Add(ControlFactory.CreateTextColumn(Messages.SchedulesColumnIfcClass(), nameof(RalveviaScheduleRow.IfcClass), 140.0, false, readOnly: true));
            grid.Columns.Add(ControlFactory.CreateTextColumn(Messages.SchedulesColumnElements(), nameof(RalveviaScheduleRow.ElementsText), 80.0, false, readOnly: true));
            grid.Columns.Add(ControlFactory.CreateTextColumn(Messages.SchedulesColumnMissing(), nameof(RalveviaScheduleRow.MissingText), 2.0, true, readOnly: true));
            grid.Columns.Add(ControlFactory.CreateTextColumn(Messages.SchedulesColumnStatus(), nameof(RalveviaScheduleRow.Status), 140.0, false, readOnly: true));
            grid.Columns.Add(ControlFactory.CreateTextColumn(Messages.SchedulesColumnNote(), nameof(RalveviaScheduleRow.Note), 1.0, true, readOnly: true));
        }

        private void BrowseMapping()
        {
            OpenFileDialog dialog = new OpenFileDialog { Title = Messages.SchedulesMappingFile(), Filter = Messages.SchedulesMappingFilter() };
            // ShowDialog returns a nullable bool, and GetValueOrDefault turns a cancelled or
            // closed dialog into false, so the box keeps its old path. The file itself is read
            // only on the next Refresh.
            if (dialog.ShowDialog(this).GetValueOrDefault())
            {
                mappingBox.Text = dialog.FileName;
            }
        }

        /// <summary>
        /// A blank path means no mapping file; a file that cannot be read stops the planning with its
        /// message in the status bar.
        /// </summary>
        private bool TryLoadMapping(out ValueMap map)
        {
            // For a blank path the map stays null, and that null is what Refresh passes on to
            // ScheduleBuilder.CreateEntries.
            map = null;
            // Trimming makes a path of only spaces count as blank.
            string path = mappingBox.Text.Trim();
            if (path.Length == 0)
            {
                return true;
            }
            try
            {
                map = MappingLoader.Load(path);
                return true;
            }
            catch (Exception ex)
            {
                Logger.AppendException(Messages.SchedulesMappingFailed(), ex);
                statusText.Text = Messages.SchedulesMappingFailed() + ex.Message;
                // Returning false makes Refresh stop before SetBusy, so the buttons and the
                // previous rows stay as they were.
                return false;
            }
        }

        private void Refresh()
        {
            // The busy check runs first, so while a job is running the mapping file is not even
            // read.
            if (isBusy || !TryLoadMapping(out ValueMap map))
            {
                return;
            }
            SetBusy(true, Messages.SchedulesLoading());
            // The lambda runs later on the Revit thread and captures the map loaded above.
            dispatcher.Enqueue(uiApp =>
            {
                List<ScheduleEntry> entries = null;
                // Only the length of error is checked afterwards: a non-empty value is shown in
                // place of the success summary.
                string error = Messages.e();
                try
                {
                    // With no active document, error is set and entries stays null.
                    Document document = uiApp.ActiveUIDocument?.Document;
                    if (document == null)
                    {
                        error = Messages.Bg();
                    }
                    else
                    {
                        entries = ScheduleBuilder.CreateEntries(document, map);
                    }
                }
                catch (Exception ex)
                {
                    Logger.AppendException(Messages.SchedulesLoadFailed(), ex);
                    error = ex.Message;
                }
                Dispatcher.Invoke(() =>
                {
                    // On any failure entries is null, so the list is replaced by an empty one
                    // rather than kept. Every entry becomes a new row whose tick is computed
                    // again, so ticks from the previous list are lost.
                    rows = (entries ?? new List<ScheduleEntry>()).Select(entry => new RalveviaScheduleRow(entry)).ToList();
                    grid.ItemsSource = rows;
                    // The summary is given the row count and the count of entries that already
                    // have a view schedule. For example, 12 entries of which 3 exist format as 12
                    // and 3.
                    SetBusy(false, error.Length > 0 ? error : string.Format(CultureInfo.CurrentCulture, Messages.SchedulesLoaded(), rows.Count, rows.Count(row => row.GetSource().HasViewSchedule)));
                });
            });
        }

        /// <summary>
        /// Creates the ticked schedules in one transaction, which also holds the shared-parameter
        /// binding, and plans the list again afterwards so the new schedules show as existing.
        /// </summary>
        private void CreateSchedules()
        {
            // The ticked entries are taken from the rows at click time. The queued job works on
            // these ScheduleEntry objects, so a later Refresh does not change what it creates.
            List<ScheduleEntry> selected = rows.Where(row => row.IsChecked).Select(row => row.GetSource()).ToList();
            if (isBusy)
            {
                return;
            }
            // With nothing ticked, only the status changes and busy is never set.
            if (selected.Count == 0)
            {
                statusText.Text = Messages.SchedulesNothingChecked();
                return;
            }
            // CheckBox.IsChecked is a nullable bool. Comparing with true treats the indeterminate
            // null as false.
            bool bind = bindParametersCheck.IsChecked == true;
            SetBusy(true, Messages.SchedulesCreating());
            dispatcher.Enqueue(uiApp =>
            {
                ScheduleBatchResult result = null;
                string error = Messages.e();
                try
                {
                    Document document = uiApp.ActiveUIDocument?.Document;
                    if (document == null)
                    {
                        error = Messages.Bg();
                    }
                    else
                    {
                        // The parameter binding and all schedule creation run inside this one
                        // transaction and commit together. If PopulateSchedules throws, Commit is
                        // never reached and the exception goes to the catch below.
                        using (Transaction transaction = new Transaction(document, Messages.SchedulesTransaction()))
                        {
                            transaction.Start();
                            result = ScheduleFieldPopulator.PopulateSchedules(document, selected, bind, null);
                            transaction.Commit();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.AppendException(Messages.SchedulesCreateFailed(), ex);
                    error = ex.Message;
                }
                Dispatcher.Invoke(() =>
                {
                    // result stays null when there was no document or an exception. The report box
                    // then keeps its previous text.
                    if (result != null)
                    {
                        reportBox.Text = FormatReport(result);
                    }
                    SetBusy(false, error.Length > 0 ? error : string.Format(CultureInfo.CurrentCulture, Messages.SchedulesCreated(), result.CreatedCount, result.Outcomes.Count));
                    if (error.Length == 0)
                    {
                        // This is called after SetBusy(false), because Refresh returns at once
                        // while isBusy is true. Planning again shows the new schedules as
                        // existing, which also leaves them unticked.
                        Refresh();
                    }
                });
            });
        }

        /// <summary>
        /// The shared-parameter block comes first, in the order error, created, updated, failures.
        /// Then each outcome gives one line (its name, a separator, and either the created text or
        /// its error), followed by optional lines listing used and missing fields.
        /// </summary>
        private static string FormatReport(ScheduleBatchResult result)
        {
            StringBuilder text = new StringBuilder();
            ScheduleBuilder.ParameterReport shared = result.SharedParameters;
            // The parameter block is written only when the batch result carries a report.
            if (shared != null)
            {
                if (!string.IsNullOrEmpty(shared.Error)) text.AppendLine(Messages.SchedulesParametersError() + shared.Error);
                foreach (string name in shared.Created) text.AppendLine(Messages.SchedulesParameterCreated() + name);
                foreach (string name in shared.Updated) text.AppendLine(Messages.SchedulesParameterUpdated() + name);
                foreach (string failure in shared.Failures) text.AppendLine(failure);
            }
            foreach (ScheduleOutcome outcome in result.Outcomes)
            {
                text.AppendLine(outcome.Name + Messages.eG() + (outcome.Created ? Messages.SchedulesOutcomeCreated() : outcome.Error));
                if (outcome.UsedFields.Count > 0) text.AppendLine(Messages.SchedulesOutcomeFields() + string.Join(Messages.eG(), outcome.UsedFields));
                if (outcome.MissingFields.Count > 0) text.AppendLine(Messages.SchedulesOutcomeMissing() + string.Join(Messages.eG(), outcome.MissingFields));
            }
            return text.ToString();
        }

        /// <summary>
        /// Exports every schedule that already exists for a listed entry into one workbook chosen by
        /// the user.
        /// </summary>
        private void ExportSchedules()
        {
            // Only entries whose ViewSchedule is not null are exported. They are taken from the
            // current rows before the busy check.
            List<ViewSchedule> schedules = rows.Select(row => row.GetSource().ViewSchedule).Where(view => view != null).ToList();
            if (isBusy)
            {
                return;
            }
            if (schedules.Count == 0)
            {
                statusText.Text = Messages.SchedulesNothingToExport();
                return;
            }
            // The default name is the workbook name plus the current time, formatted with the
            // Messages.OW() pattern in the invariant culture, so the name does not depend on the
            // user's locale. The dialog opens on the desktop.
            SaveFileDialog dialog = new SaveFileDialog
            {
                Title = Messages.SchedulesExport(),
                Filter = Messages.SchedulesWorkbookFilter(),
                FileName = Messages.SchedulesWorkbookName() + DateTime.Now.ToString(Messages.OW(), CultureInfo.InvariantCulture),
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
            };
            // A cancelled save dialog returns before busy is set.
            if (!dialog.ShowDialog(this).GetValueOrDefault())
            {
                return;
            }
            string path = dialog.FileName;
            SetBusy(true, Messages.SchedulesExporting());
            dispatcher.Enqueue(uiApp =>
            {
                ScheduleExporter.ExportResult result = null;
                try
                {
                    // The active document is looked up only when the job runs on the Revit thread,
                    // not at click time.
                    result = ScheduleExporter.ExportSchedules(uiApp.ActiveUIDocument?.Document, schedules, path);
                }
                catch (Exception ex)
                {
                    Logger.AppendException(Messages.SngWriteFailed, ex);
                    // An exception becomes an ExportResult that carries only the message, so the
                    // callback below handles failure and success through the same fields.
                    result = new ScheduleExporter.ExportResult { Error = ex.Message };
                }
                Dispatcher.Invoke(() =>
                {
                    // The problems list replaces the report, one problem per line.
                    reportBox.Text = string.Join(Environment.NewLine, result.Problems);
                    SetBusy(false, result.Error.Length > 0 ? result.Error : string.Format(CultureInfo.CurrentCulture, Messages.SchedulesExported(), result.TableCount, path));
                    if (result.Error.Length == 0)
                    {
                        // The workbook's location is opened only when the result's error is empty.
                        PathOpener.RevealPath(path);
                    }
                });
            });
        }

        /// <summary>
        /// Button state follows the rows: Create needs at least one row, and Export needs at least
        /// one entry with an existing view schedule. Both are off while busy. The status text is
        /// replaced on every call.
        /// </summary>
        private void SetBusy(bool busy, string status)
        {
            isBusy = busy;
            refreshButton.IsEnabled = !busy;
            createButton.IsEnabled = !busy && rows.Count > 0;
            exportButton.IsEnabled = !busy && rows.Any(row => row.GetSource().HasViewSchedule);
            statusText.Text = status;
        }
    }
}
