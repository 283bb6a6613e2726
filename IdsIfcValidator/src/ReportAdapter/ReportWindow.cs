/*
 * The clash-report converter window, built in code like the other dialogs. Open reads the report
 * into the view model's group rows (all checked); selecting a group lists its issues; Convert copies
 * the switches into the options and writes the checked groups. Log lines and errors go to the log box.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using App.Dialogs;
using App.Text;

namespace ReportAdapter
{
    /// <summary>
    /// The window keeps no report data of its own. Both tables bind to the view model's observable
    /// collections, and the text boxes and check boxes are copied into the view model only when
    /// Open or Convert is clicked, so edits have no effect until then.
    /// </summary>
    internal sealed class ReportWindow : Window
    {
        private readonly ReportViewModel _vm;
        private readonly TextBox _inputBox = ControlFactory.CreateTextBox(string.Empty, 520);
        private readonly TextBox _outputBox = ControlFactory.CreateTextBox(string.Empty, 520);
        /// <summary>
        /// Holds the combined file name. Open overwrites it with the report's name without
        /// extension, and the output Browse dialog can also set it.
        /// </summary>
        private readonly TextBox _combinedBox = ControlFactory.CreateTextBox(string.Empty, 200);
        private readonly TextBox _extensionBox = ControlFactory.CreateTextBox(string.Empty, 80);
        /// <summary>
        /// The five check boxes mirror the Boolean switches of ConvertOptions. ShowOptions fills
        /// them from the options and OnConvertClick reads them back.
        /// </summary>
        private readonly CheckBox _clashCheck = new CheckBox { Content = StringTable.ReportIncludeClashes(), Margin = new Thickness(0, 0, 16, 0) };
        private readonly CheckBox _duplicateCheck = new CheckBox { Content = StringTable.ReportIncludeDuplicates(), Margin = new Thickness(0, 0, 16, 0) };
        private readonly CheckBox _skipCheck = new CheckBox { Content = StringTable.ReportSkipPairsWithoutId(), Margin = new Thickness(0, 0, 16, 0) };
        private readonly CheckBox _splitCheck = new CheckBox { Content = StringTable.ReportSplitByTest(), Margin = new Thickness(0, 0, 16, 0) };
        private readonly CheckBox _imagesCheck = new CheckBox { Content = StringTable.ReportExportImages(), Margin = new Thickness(0, 0, 16, 0) };
        private readonly DataGrid _groupGrid = ControlFactory.CreateDataGrid(false);
        private readonly DataGrid _issueGrid = ControlFactory.CreateDataGrid(false);
        private readonly TextBox _logBox = ControlFactory.CreateReportBox();

        public ReportWindow(ReportViewModel vm)
        {
            _vm = vm;
            // Subscribed here and removed in the Closed handler below, so a view model that
            // outlives this window stops writing into its log box.
            _vm.Logged += AppendLog;
            Title = StringTable.StringEntry3();
            Width = 1100;
            Height = 780;
            MinWidth = 900;
            MinHeight = 600;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Theme.Apply(this);
            Content = BuildLayout();
            Closed += (s, e) => _vm.Logged -= AppendLog;
        }

        private UIElement BuildLayout()
        {
            // Header, options, the two tables (spare height), buttons, the log.
            var grid = new Grid { Margin = new Thickness(12) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.0, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The log row has a fixed height of 120 and the tables row takes all remaining height,
            // so resizing the window only grows or shrinks the tables.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(120.0) });
            AddRow(grid, Theme.Header(StringTable.StringEntry3(), StringTable.ReportSubtitle()), 0);
            AddRow(grid, ControlFactory.CreateBorder(BuildOptions()), 1);
            var tables = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            // The group table and the issue table split the width 2:3. At 1000 units of width that
            // gives 400 and 600 before margins.
            tables.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2.0, GridUnitType.Star) });
            tables.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3.0, GridUnitType.Star) });
            var left = ControlFactory.CreateBorder(BuildGroupTable(), new Thickness(12));
            left.Margin = new Thickness(0, 0, 10, 0);
            tables.Children.Add(left);
            var right = ControlFactory.CreateBorder(BuildIssueTable(), new Thickness(12));
            Grid.SetColumn(right, 1);
            tables.Children.Add(right);
            AddRow(grid, tables, 2);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2, 12, 0, 12) };
            // Select all and Select none go through the window's CheckAll, which also redraws the
            // grid.
            buttons.Children.Add(MakeButton(StringTable.ReportSelectAll(), 130, false, (s, e) => CheckAll(true)));
            buttons.Children.Add(MakeButton(StringTable.ReportSelectNone(), 130, false, (s, e) => CheckAll(false)));
            buttons.Children.Add(MakeButton(StringTable.ReportConvert(), 170, true, OnConvertClick));
            buttons.Children.Add(MakeButton(StringTable.ReportClose(), 110, false, (s, e) => Close()));
            AddRow(grid, buttons, 3);
            AddRow(grid, ControlFactory.CreateBorder(_logBox, new Thickness(12)), 4);
            return grid;
        }

        private UIElement BuildOptions()
        {
            var panel = new StackPanel();
            panel.Children.Add(ControlFactory.CreateStackPanel(
                ControlFactory.CreateTextBlock(StringTable.ReportInputLabel(), 140), _inputBox,
                MakeButton(StringTable.ReportBrowse(), 90, false, OnBrowseInputClick),
                MakeButton(StringTable.ReportOpen(), 110, true, OnOpenClick)));
            panel.Children.Add(ControlFactory.CreateStackPanel(
                ControlFactory.CreateTextBlock(StringTable.ReportOutputLabel(), 140), _outputBox,
                MakeButton(StringTable.ReportBrowse(), 90, false, OnBrowseOutputClick)));
            panel.Children.Add(ControlFactory.CreateStackPanel(
                ControlFactory.CreateTextBlock(StringTable.ReportCombinedFileName(), 140), _combinedBox,
                ControlFactory.CreateTextBlock(StringTable.ReportModelExtension()), _extensionBox));
            panel.Children.Add(ControlFactory.CreateStackPanel(_clashCheck, _duplicateCheck, _skipCheck, _splitCheck, _imagesCheck));
            // Runs while the layout is built, so the controls start from the options the view
            // model was created with. It runs again after each Open.
            ShowOptions();
            return panel;
        }

        private UIElement BuildGroupTable()
        {
            // The grid is editable only so the check box column can be toggled. Every text column
            // is added read-only through AddColumns.
            _groupGrid.IsReadOnly = false;
            _groupGrid.SelectionMode = DataGridSelectionMode.Single;
            // The PropertyChanged trigger writes a tick into GroupRow.IsChecked on the click
            // itself rather than when the cell loses focus. A Convert clicked straight after
            // ticking therefore sees the new value.
            _groupGrid.Columns.Add(new DataGridCheckBoxColumn
            {
                Binding = new Binding(nameof(GroupRow.IsChecked)) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged },
                Width = new DataGridLength(36.0)
            });
            AddColumns(_groupGrid, (StringTable.ReportGroupName(), nameof(GroupRow.Name), 3),
                (StringTable.ReportKind(), nameof(GroupRow.KindText), 1), (StringTable.ReportCount(), nameof(GroupRow.Count), 1),
                (StringTable.ReportNoId(), nameof(GroupRow.NoId), 1));
            _groupGrid.ItemsSource = _vm.Groups;
            // Each selection change rebuilds the issue list. A cleared selection passes null
            // through the as-cast, and ShowIssues then just empties the list.
            _groupGrid.SelectionChanged += (s, e) => _vm.ShowIssues(_groupGrid.SelectedItem as GroupRow);
            return WithHeading(StringTable.ReportGroups(), _groupGrid);
        }

        private UIElement BuildIssueTable()
        {
            // Issues are numbered from 1 by ShowIssues. The weights give the name columns three
            // times the share of the id columns.
            AddColumns(_issueGrid, (StringTable.ReportNumber(), nameof(IssueRow.Number), 0.5),
                (StringTable.ReportNameA(), nameof(IssueRow.NameA), 3), (StringTable.ReportIdA(), nameof(IssueRow.IdA), 1),
                (StringTable.ReportModelA(), nameof(IssueRow.ModelA), 1.5), (StringTable.ReportNameB(), nameof(IssueRow.NameB), 3),
                (StringTable.ReportIdB(), nameof(IssueRow.IdB), 1), (StringTable.ReportModelB(), nameof(IssueRow.ModelB), 1.5));
            _issueGrid.ItemsSource = _vm.Issues;
            return WithHeading(StringTable.ReportIssues(), _issueGrid);
        }

        /// <summary>
        /// Each tuple's width goes unchanged to CreateTextColumn, and every column is created
        /// read-only.
        /// </summary>
        private static void AddColumns(DataGrid grid, params (string Header, string Path, double Width)[] columns)
        {
            foreach (var c in columns)
                grid.Columns.Add(ControlFactory.CreateTextColumn(c.Header, c.Path, c.Width, true, readOnly: true));
        }

        /// <summary>
        /// The heading is docked to the top before the grid is added, so the grid, as the last
        /// child, fills the rest of the panel.
        /// </summary>
        private static UIElement WithHeading(string heading, DataGrid grid)
        {
            var panel = new DockPanel();
            var title = Theme.Heading(heading);
            DockPanel.SetDock(title, Dock.Top);
            panel.Children.Add(title);
            panel.Children.Add(grid);
            return panel;
        }

        private static void AddRow(Grid grid, UIElement element, int row)
        {
            Grid.SetRow(element, row);
            grid.Children.Add(element);
        }

        private static Button MakeButton(string text, double width, bool primary, RoutedEventHandler click)
        {
            var button = ControlFactory.CreateButton(text, width, primary);
            button.Click += click;
            return button;
        }

        /// <summary>
        /// Pushes the options and the output folder into the controls, showing null as empty text.
        /// The input box is left alone, so a typed path survives an Open.
        /// </summary>
        private void ShowOptions()
        {
            var o = _vm.Options;
            _clashCheck.IsChecked = o.IncludeClashes;
            _duplicateCheck.IsChecked = o.IncludeDuplicates;
            _skipCheck.IsChecked = o.SkipPairsWithoutId;
            _splitCheck.IsChecked = o.SplitByTest;
            _imagesCheck.IsChecked = o.ExportImages;
            _combinedBox.Text = o.CombinedFileName ?? string.Empty;
            _extensionBox.Text = o.ModelExtension ?? string.Empty;
            _outputBox.Text = _vm.OutputFolder ?? string.Empty;
        }

        private void OnBrowseInputClick(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = StringTable.ReportFileFilter() };
            // Only a confirmed dialog replaces the input text. The report itself is not read until
            // Open is clicked.
            if (dialog.ShowDialog(this) == true) _inputBox.Text = dialog.FileName;
        }

        // The folder is chosen through the combined file's save dialog: its folder and name.
        private void OnBrowseOutputClick(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog { FileName = _combinedBox.Text };
            // The initial folder is set only for a folder that exists, so a typed path that is not
            // yet created leaves the dialog at its default.
            if (Directory.Exists(_outputBox.Text)) dialog.InitialDirectory = _outputBox.Text;
            if (dialog.ShowDialog(this) != true) return;
            // Picking C:\out\clashes.xml gives the output folder C:\out and the combined name
            // clashes. The chosen extension is dropped.
            _outputBox.Text = Path.GetDirectoryName(dialog.FileName);
            _combinedBox.Text = Path.GetFileNameWithoutExtension(dialog.FileName);
        }

        private void OnOpenClick(object sender, RoutedEventArgs e)
        {
            Run(() =>
            {
                // Both boxes are trimmed and copied before Open. Open fills OutputFolder from the
                // report's folder only when it is blank, so a typed folder is kept.
                _vm.InputPath = _inputBox.Text.Trim();
                _vm.OutputFolder = _outputBox.Text.Trim();
                _vm.Open();
                // Redisplays the output folder and the combined file name that Open may have just
                // set.
                ShowOptions();
            });
        }

        private void OnConvertClick(object sender, RoutedEventArgs e)
        {
            Run(() =>
            {
                var o = _vm.Options;
                // Comparing with true turns both an unchecked and an indeterminate (null) box into
                // false.
                o.IncludeClashes = _clashCheck.IsChecked == true;
                o.IncludeDuplicates = _duplicateCheck.IsChecked == true;
                o.SkipPairsWithoutId = _skipCheck.IsChecked == true;
                o.SplitByTest = _splitCheck.IsChecked == true;
                o.ExportImages = _imagesCheck.IsChecked == true;
                // Every field is copied before Convert, since Convert reads only Options and
                // OutputFolder and never the controls.
                o.CombinedFileName = _combinedBox.Text.Trim();
                o.ModelExtension = _extensionBox.Text.Trim();
                _vm.OutputFolder = _outputBox.Text.Trim();
                // Convert reopens the report from the path of the last successful Open, not from
                // the current input box text. It writes only the groups whose box is ticked.
                _vm.Convert();
            });
        }

        private void CheckAll(bool value)
        {
            _vm.CheckAll(value);
            // The rows are changed in code, so Refresh makes the grid re-read every item and show
            // the new check box values.
            _groupGrid.Items.Refresh();
        }

        /// <summary>
        /// Wraps each Open and Convert action. Any exception goes to the application logger and its
        /// message to the log box, so a failed step leaves the window open and usable.
        /// </summary>
        private void Run(Action action)
        {
            try { action(); }
            catch (Exception ex)
            {
                ApartmentValidation.Logger.AppendException(StringTable.StringEntry5(), ex);
                AppendLog(ex.Message);
            }
        }

        private void AppendLog(string line)
        {
            // Scrolls after each line so the newest line stays visible.
            _logBox.AppendText(line + Environment.NewLine);
            _logBox.ScrollToEnd();
        }
    }
}
