/*
 * Builds the filler dialog in code: a file row to pick the spreadsheet, a run button, three tabs
 * for the matched elements, the per-parameter stats and the unmatched rows of the last run, and a
 * status bar with export and close. The run goes through the dispatcher onto Revit's API thread,
 * where FillEngine reads the file and writes the parameters; the result comes back through
 * Dispatcher.Invoke. SetBusy is the only place that sets the busy flag and the button states.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using ApartmentValidation;
using App.Dialogs;
using Autodesk.Revit.UI;
using IfcParamFiller.Core;
using Microsoft.Win32;
using Grid = System.Windows.Controls.Grid;
using TextBox = System.Windows.Controls.TextBox;
using RevitDispatcher = App.Ui.RevitDispatcher;
using ControlFactory = App.Dialogs.ControlFactory;
using Messages = Localization.Messages;

namespace IfcParamFiller
{
    internal sealed class FillerWindow : Window
    {
        private readonly UIApplication application;

        /// <summary>
        /// Run hands each fill to this queue; the queued delegate receives the UIApplication as its
        /// argument, so the window never calls the Revit API from its own thread.
        /// </summary>
        private readonly RevitDispatcher dispatcher;

        /// <summary>
        /// Read-only, so only ChooseFile changes it; its text decides whether Run is enabled and is
        /// the path Run reads.
        /// </summary>
        private readonly TextBox pathBox;

        private readonly Button browseButton;

        private readonly Button runButton;

        private readonly Button exportButton;

        private readonly Button closeButton;

        private readonly DataGrid elementsGrid;

        private readonly DataGrid statsGrid;

        private readonly DataGrid unmatchedGrid;

        private readonly TextBlock statusText;

        /// <summary>
        /// The last completed run; export stays disabled while it is null.
        /// </summary>
        private MatchReport report;

        /// <summary>
        /// Written only by SetBusy; Run checks it so a second request while a fill is queued or
        /// running returns early.
        /// </summary>
        private bool isBusy;

        /// <summary>
        /// Every control is created before BuildLayout runs, because the layout places these
        /// fields; the handlers are wired afterwards.
        /// </summary>
        public FillerWindow(UIApplication application, RevitDispatcher dispatcher)
        {
            this.application = application;
            this.dispatcher = dispatcher;
            this.pathBox = ControlFactory.CreateTextBox(string.Empty, 460.0);
            this.pathBox.IsReadOnly = true;
            this.browseButton = ControlFactory.CreateButton(Messages.Filler_Browse());
            this.runButton = ControlFactory.CreateButton(Messages.Filler_Run(), 140.0, true);
            this.exportButton = ControlFactory.CreateButton(Messages.Filler_Export(), 140.0);
            this.closeButton = ControlFactory.CreateButton(Messages.Filler_Close());
            this.elementsGrid = ControlFactory.CreateDataGrid(false);
            // Both text arguments of each column are the row property's name via nameof, so
            // renaming a property on ElementRow, ParamStat or UnmatchedRow carries over to its
            // column at compile time.
            this.elementsGrid.Columns.Add(ControlFactory.CreateTextColumn(nameof(ElementRow.ElementId), nameof(ElementRow.ElementId), 90.0));
            this.elementsGrid.Columns.Add(ControlFactory.CreateTextColumn(nameof(ElementRow.Category), nameof(ElementRow.Category), 130.0));
            this.elementsGrid.Columns.Add(ControlFactory.CreateTextColumn(nameof(ElementRow.TypeName), nameof(ElementRow.TypeName), 150.0));
            this.elementsGrid.Columns.Add(ControlFactory.CreateTextColumn(nameof(ElementRow.Key), nameof(ElementRow.Key), 120.0));
            this.elementsGrid.Columns.Add(ControlFactory.CreateTextColumn(nameof(ElementRow.Status), nameof(ElementRow.Status), 100.0));
            this.elementsGrid.Columns.Add(ControlFactory.CreateTextColumn(nameof(ElementRow.Written), nameof(ElementRow.Written), 70.0));
            this.elementsGrid.Columns.Add(ControlFactory.CreateTextColumn(nameof(ElementRow.Details), nameof(ElementRow.Details), 1.0, true));
            this.statsGrid = ControlFactory.CreateDataGrid(false);
            this.statsGrid.Columns.Add(ControlFactory.CreateTextColumn(nameof(ParamStat.Name), nameof(ParamStat.Name), 180.0));
            this.statsGrid.Columns.Add(ControlFactory.CreateTextColumn(nameof(ParamStat.Scope), nameof(ParamStat.Scope), 100.0));
            this.statsGrid.Columns.Add(ControlFactory.CreateTextColumn(nameof(ParamStat.Written), nameof(ParamStat.Written), 70.0));
            this.statsGrid.Columns.Add(ControlFactory.CreateTextColumn(nameof(ParamStat.Unchanged), nameof(ParamStat.Unchanged), 80.0));
            this.statsGrid.Columns.Add(ControlFactory.CreateTextColumn(nameof(ParamStat.Missing), nameof(ParamStat.Missing), 70.0));
            this.statsGrid.Columns.Add(ControlFactory.CreateTextColumn(nameof(ParamStat.ReadOnly), nameof(ParamStat.ReadOnly), 70.0));
            this.statsGrid.Columns.Add(ControlFactory.CreateTextColumn(nameof(ParamStat.Errors), nameof(ParamStat.Errors), 60.0));
            this.statsGrid.Columns.Add(ControlFactory.CreateTextColumn(nameof(ParamStat.Skipped), nameof(ParamStat.Skipped), 70.0));
            this.statsGrid.Columns.Add(ControlFactory.CreateTextColumn(nameof(ParamStat.Note), nameof(ParamStat.Note), 1.0, true));
            this.unmatchedGrid = ControlFactory.CreateDataGrid(false);
            this.unmatchedGrid.Columns.Add(ControlFactory.CreateTextColumn(nameof(UnmatchedRow.LineNumber), nameof(UnmatchedRow.LineNumber), 80.0));
            this.unmatchedGrid.Columns.Add(ControlFactory.CreateTextColumn(nameof(UnmatchedRow.Key), nameof(UnmatchedRow.Key), 160.0));
            this.unmatchedGrid.Columns.Add(ControlFactory.CreateTextColumn(nameof(UnmatchedRow.Values), nameof(UnmatchedRow.Values), 1.0, true));
            // Ellipsis trimming keeps long messages, such as the export list of several file
            // paths, on one line in the status bar.
            this.statusText = new TextBlock
            {
                Text = Messages.Filler_ChooseFile(),
                Foreground = Theme.Text,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            base.Title = Messages.Filler_Title();
            base.Width = 980.0;
            base.Height = 660.0;
            base.MinWidth = 760.0;
            base.MinHeight = 480.0;
            base.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Theme.Apply(this);
            // BuildLayout runs after all fields exist, since it adds them to the visual tree;
            // calling it earlier would place null children.
            base.Content = BuildLayout();
            this.browseButton.Click += (s, e) => ChooseFile();
            this.runButton.Click += (s, e) => Run();
            this.exportButton.Click += (s, e) => Export();
            this.closeButton.Click += (s, e) => Close();
            // Initial state: the path is empty and no report exists, so both Run and Export start
            // disabled while Browse is enabled.
            SetBusy(busy: false, Messages.Filler_ChooseFile());
        }

        /// <summary>
        /// Four rows: the header, the file card, the result tabs taking the remaining height, and
        /// the status bar with the export and close buttons on the right.
        /// </summary>
        private UIElement BuildLayout()
        {
            Grid grid = new Grid { Margin = new Thickness(12.0) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The star row gives the result tabs all height left after the auto-sized header, file
            // card and status bar.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.0, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            UIElement header = Theme.Header(Messages.Filler_Title(), Messages.Filler_Subtitle());
            Grid.SetRow(header, 0);
            grid.Children.Add(header);
            Border fileCard = ControlFactory.CreateBorder(ControlFactory.CreateStackPanel(this.pathBox, this.browseButton, this.runButton));
            fileCard.Margin = new Thickness(0.0, 10.0, 0.0, 0.0);
            Grid.SetRow(fileCard, 1);
            grid.Children.Add(fileCard);
            TabControl tabs = new TabControl { Margin = new Thickness(0.0, 10.0, 0.0, 0.0) };
            tabs.Items.Add(new TabItem { Header = Messages.Filler_TabElements(), Content = this.elementsGrid });
            tabs.Items.Add(new TabItem { Header = Messages.Filler_TabParams(), Content = this.statsGrid });
            tabs.Items.Add(new TabItem { Header = Messages.Filler_TabUnmatched(), Content = this.unmatchedGrid });
            Grid.SetRow(tabs, 2);
            grid.Children.Add(tabs);
            Grid bar = new Grid { Margin = new Thickness(2.0, 10.0, 0.0, 0.0) };
            // The star column lets the status text take the free width and trim, while the auto
            // column keeps the buttons at their natural size on the right.
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(this.statusText, 0);
            bar.Children.Add(this.statusText);
            StackPanel buttons = ControlFactory.CreateStackPanel(this.exportButton, this.closeButton);
            // Replaces whatever margin CreateStackPanel set, so the buttons sit flush with the
            // bar's right edge.
            buttons.Margin = new Thickness(0.0);
            Grid.SetColumn(buttons, 1);
            bar.Children.Add(buttons);
            Grid.SetRow(bar, 3);
            grid.Children.Add(bar);
            return grid;
        }

        /// <summary>
        /// A cancelled dialog leaves the path and status untouched; a chosen file re-evaluates the
        /// buttons so Run becomes enabled.
        /// </summary>
        private void ChooseFile()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Title = Messages.Filler_ChooseFile(),
                Filter = Messages.Filler_FileFilter(),
                CheckFileExists = true
            };
            // ShowDialog returns a nullable bool; GetValueOrDefault treats null like false, so
            // only an explicit OK continues.
            if (!openFileDialog.ShowDialog(this).GetValueOrDefault())
            {
                return;
            }
            this.pathBox.Text = openFileDialog.FileName;
            // Browse is disabled while busy, so this reset to not-busy can never interrupt a
            // running fill.
            SetBusy(busy: false, Messages.Filler_ReadyToRun());
        }

        /// <summary>
        /// The path is copied before the request, so the delegate never reads the window's
        /// controls from Revit's thread.
        /// </summary>
        private void Run()
        {
            string path = this.pathBox.Text;
            // The guard repeats the enabled-state rules from SetBusy, so a click that arrives
            // before the button is disabled still cannot start a second run.
            if (this.isBusy || string.IsNullOrWhiteSpace(path))
            {
                return;
            }
            // Busy is set before enqueueing, so Browse, Run and Export are disabled right away,
            // not only once the queued work starts.
            SetBusy(busy: true, Messages.Filler_Running());
            this.dispatcher.Enqueue(delegate(UIApplication uiApp)
            {
                // An empty error string marks success; any failure sets error, so the UI step
                // below reads the outcome from these two locals alone.
                MatchReport result = null;
                string error = string.Empty;
                try
                {
                    // The null-conditional makes a missing active UI document give null, reported
                    // as a message instead of an exception.
                    var document = uiApp.ActiveUIDocument?.Document;
                    if (document == null)
                    {
                        error = Messages.NoActiveDocument();
                    }
                    else
                    {
                        result = FillEngine.Run(document, path);
                    }
                }
                catch (Exception ex)
                {
                    // The full exception goes to the log, while only its message is appended to
                    // the status text.
                    Logger.AppendException(Messages.Filler_RunFailed(), ex);
                    error = Messages.Filler_RunFailed() + ex.Message;
                }
                // WPF controls may only be touched on the window's thread, so the result is
                // marshalled back; Invoke is synchronous, so the queued delegate finishes only
                // after the UI has updated.
                base.Dispatcher.Invoke(delegate
                {
                    // On failure the previous report and grids are kept, so Export still offers
                    // the last successful run.
                    if (result != null)
                    {
                        ShowReport(result);
                    }
                    // ShowReport runs first so that SetBusy sees the new report when it enables
                    // Export.
                    SetBusy(busy: false, error.Length > 0 ? error : Summary(result));
                });
            });
        }

        /// <summary>
        /// Assigning ItemsSource replaces each grid's whole contents with the new run's lists; the
        /// stored report is what Export later writes.
        /// </summary>
        private void ShowReport(MatchReport result)
        {
            this.report = result;
            this.elementsGrid.ItemsSource = result.MatchedElements;
            this.statsGrid.ItemsSource = result.ParameterStats;
            this.unmatchedGrid.ItemsSource = result.UnmatchedRows;
        }

        /// <summary>
        /// An incomplete run gets the empty-sheet message; otherwise six counts fill the format in
        /// order: matched, unmatched, matched elements, filled, skipped, errors.
        /// </summary>
        private static string Summary(MatchReport result)
        {
            if (!result.Completed)
            {
                return Messages.Filler_EmptySheet();
            }
            return string.Format(CultureInfo.CurrentCulture, Messages.Filler_SummaryFormat(), result.MatchedCount, result.UnmatchedCount, result.MatchedElements.Count, result.FilledCount, result.SkippedCount, result.ErrorCount);
        }

        /// <summary>
        /// The chosen path takes the matched elements; the stats and unmatched rows go to sibling
        /// files beside it.
        /// </summary>
        private void Export()
        {
            // Export is disabled without a report, but the check also keeps a direct call from
            // dereferencing null.
            if (this.report == null)
            {
                return;
            }
            SaveFileDialog saveFileDialog = new SaveFileDialog
            {
                Title = Messages.Filler_Export(),
                Filter = Messages.Filler_CsvFilter(),
                FileName = Path.GetFileNameWithoutExtension(this.report.SourcePath ?? string.Empty) + ".csv"
            };
            if (!saveFileDialog.ShowDialog(this).GetValueOrDefault())
            {
                return;
            }
            try
            {
                // FillEngine.Export returns the paths it wrote, which are joined with commas into
                // the status text.
                List<string> written = FillEngine.Export(this.report, saveFileDialog.FileName);
                this.statusText.Text = Messages.Filler_Exported() + string.Join(", ", written);
                // Revealing the chosen file runs only after a successful export; an exception from
                // it is caught below like an export failure.
                PathOpener.RevealPath(saveFileDialog.FileName);
            }
            catch (Exception ex)
            {
                // A failed export is logged and shown in the status bar; the report stays, so the
                // user can retry.
                Logger.AppendException(Messages.Filler_ExportFailed(), ex);
                this.statusText.Text = Messages.Filler_ExportFailed() + ex.Message;
            }
        }

        /// <summary>
        /// Run needs not-busy and a non-blank path, Export needs not-busy and a stored report, and
        /// Browse needs only not-busy; the status text is replaced on every call.
        /// </summary>
        private void SetBusy(bool busy, string status)
        {
            this.isBusy = busy;
            this.browseButton.IsEnabled = !busy;
            this.runButton.IsEnabled = !busy && !string.IsNullOrWhiteSpace(this.pathBox.Text);
            this.exportButton.IsEnabled = !busy && this.report != null;
            this.statusText.Text = status;
        }
    }
}
