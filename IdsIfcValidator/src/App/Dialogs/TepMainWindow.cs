/*
 * Builds and drives a WPF window that runs a building-indicator calculation against the active
 * Revit document and shows the results in tabs for fields, floor breakdown, apartments, spaces and
 * log. Every Revit-side step goes to dataSource.Enqueue as a delegate that receives a UIApplication.
 * Control updates inside those delegates go back through Dispatcher.Invoke. The usual cycle is
 * LoadSources, then RunCalculation, then ShowResult, which fills the observable collections that
 * the grids are bound to. WriteToProjectFile, ExportReport, ExportParameters and SelectInRevit all
 * work from that last result. Window options are read from SettingsStore when the window opens and
 * written back when it closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Revit.UI;
using IdsIfcValidator.Core;
using ApartmentBuckets;
using ApartmentValidation;

namespace App.Dialogs
{
    /// <summary>Окно расчёта ТЭП.</summary>
    internal sealed class TepMainWindow : System.Windows.Window
    {
        private const string RulesHelpUrl = "https://docs.example/tep-rules.html";

        /// <summary>
        /// The host object that every Revit-side action is handed to as a delegate taking a
        /// UIApplication. LoadSources and ShowFillDialog do nothing when it is null.
        /// </summary>
        private readonly App.Ui.RevitDispatcher dataSource;
        /// <summary>
        /// Loaded once in the constructor. LoadSettings copies it into the controls, and
        /// LoadSources falls back to its saved exclusion list while the sources grid is still
        /// empty.
        /// </summary>
        private readonly SettingsStore settings;

        #region Управление
        private readonly System.Windows.Controls.TextBox xmlPathBox;
        private readonly System.Windows.Controls.TextBox mappingPathBox;
        private readonly System.Windows.Controls.CheckBox includeZonesCheck;
        private readonly System.Windows.Controls.CheckBox includeCivilCheck;
        private readonly System.Windows.Controls.CheckBox strictZoneKindCheck;
        private readonly System.Windows.Controls.CheckBox skipNotExportedCheck;
        private readonly System.Windows.Controls.CheckBox useRevitAreaCheck;
        private readonly System.Windows.Controls.CheckBox summerAreaCheck;
        private readonly System.Windows.Controls.DataGrid sourcesGrid;
        private readonly System.Windows.Controls.DataGrid fieldsGrid;
        private readonly System.Windows.Controls.DataGrid spacesGrid;
        private readonly System.Windows.Controls.DataGrid breakdownGrid;
        private readonly System.Windows.Controls.DataGrid apartmentsGrid;
        private readonly System.Windows.Controls.TabControl tabs;
        /// <summary>
        /// Source rows shown in sourcesGrid. Their Include, SpaceCount, Fno and Status are changed
        /// in place, so the code calls sourcesGrid.Items.Refresh after bulk changes instead of
        /// replacing the items.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<IdsIfcValidator.Core.TepSource> sources;
        private readonly System.Collections.ObjectModel.ObservableCollection<IdsIfcValidator.Core.TepFieldRow> fields;
        /// <summary>
        /// Space rows of the last calculation. spacesGrid shows them through the collection's
        /// default view, which is where ApplySpaceFilter attaches its filter.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<IdsIfcValidator.Core.TepSpaceRow> spaces;
        private readonly System.Collections.ObjectModel.ObservableCollection<IdsIfcValidator.Core.TepBreakdownRow> breakdownRows;
        private readonly System.Collections.ObjectModel.ObservableCollection<IdsIfcValidator.Core.TepApartmentRow> apartments;
        private readonly System.Windows.Controls.ComboBox breakdownModeCombo;
        private readonly System.Windows.Controls.ComboBox spaceFilterCombo;
        private readonly System.Windows.Controls.ComboBox apartmentParamCombo;     // параметр номера квартиры
        private readonly System.Windows.Controls.ComboBox apartmentAreaModeCombo;     // режим учёта ЛЖ в площади
        private readonly System.Windows.Controls.TextBlock apartmentSummaryText;
        private readonly System.Windows.Controls.TextBlock apartmentHintText;

        private const string ApartmentParamHint = "RUS_Group_Number — как в требованиях";
        #endregion

        #region Действия
        private readonly System.Windows.Controls.TextBox spaceSearchBox;
        private readonly System.Windows.Controls.TextBox logBox;
        private readonly System.Windows.Controls.Button loadSourcesButton;
        private readonly System.Windows.Controls.Button runButton;
        private readonly System.Windows.Controls.Button writeButton;
        private readonly System.Windows.Controls.Button openRulesFolderButton;
        private readonly System.Windows.Controls.Button exportReportButton;
        private readonly System.Windows.Controls.Button exportParametersButton;
        private readonly System.Windows.Controls.CheckBox sectionReportCheck;
        private readonly System.Windows.Controls.Button fillParameterButton;
        private readonly System.Windows.Controls.Button openLinkButton;
        private readonly System.Windows.Controls.Button openLogButton;
        private readonly System.Windows.Controls.ProgressBar progressBar;
        private readonly System.Windows.Controls.TextBlock statusText;
        private readonly System.Windows.Controls.TextBlock rulesInfoText;
        #endregion

        #region Состояние
        /// <summary>
        /// Rules file used for writing values. It is null when the path box is empty or loading
        /// failed, and WriteToProjectFile refuses to run while it is null.
        /// </summary>
        private ProjectFile projectFile;
        /// <summary>
        /// Set by ShowResult for every calculation, including failed ones. That is why
        /// WriteToProjectFile and ExportReport also check that fields is not empty.
        /// </summary>
        private IdsIfcValidator.Core.TepResult lastResult;
        /// <summary>
        /// Title of the active document as seen by the last LoadSources. SelectInRevit compares it
        /// ordinally with each row's Source, and WriteSectionReport puts it in the report title.
        /// </summary>
        private string documentTitle;
        /// <summary>
        /// True between SetBusy(true) and SetBusy(false). RunCalculation returns at once while it
        /// is set, so a second click cannot start another calculation.
        /// </summary>
        private bool isRunning;
        #endregion

        /// <summary>
        /// All controls are created before BuildLayout because the layout methods only arrange
        /// existing fields. The order after that matters: BuildLayout fills the combo items,
        /// LoadSettings sets indexes that need those items, WireEvents attaches the handlers only
        /// afterwards so the initial values do not fire them, and LoadSources finally uses the
        /// restored mapping path.
        /// </summary>
        public TepMainWindow(App.Ui.RevitDispatcher dataSource)
        {
            xmlPathBox = ControlFactory.CreateTextBox(Localization.Messages.e(), double.NaN);
            mappingPathBox = ControlFactory.CreateTextBox(Localization.Messages.e(), double.NaN);
            includeZonesCheck = new System.Windows.Controls.CheckBox { Content = Localization.Messages.Jo(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0d, 0d, 12d, 0d), ToolTip = Localization.Messages.JP() };
            includeCivilCheck = new System.Windows.Controls.CheckBox { Content = Localization.Messages.Jp(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0d, 0d, 12d, 0d), ToolTip = Localization.Messages.JQ() };
            strictZoneKindCheck = new System.Windows.Controls.CheckBox { Content = Localization.Messages.Jq(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0d, 0d, 12d, 0d), ToolTip = Localization.Messages.JR() };
            skipNotExportedCheck = new System.Windows.Controls.CheckBox { Content = Localization.Messages.Jr(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0d, 0d, 12d, 0d), ToolTip = Localization.Messages.JS() };
            useRevitAreaCheck = new System.Windows.Controls.CheckBox { Content = Localization.Messages.Js(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0d, 0d, 12d, 0d) };
            summerAreaCheck = new System.Windows.Controls.CheckBox { Content = Localization.Messages.JT(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0d, 0d, 12d, 0d), ToolTip = Localization.Messages.Jt() };
            sourcesGrid = ControlFactory.CreateDataGrid(false);
            fieldsGrid = ControlFactory.CreateDataGrid(true);
            spacesGrid = ControlFactory.CreateDataGrid(true);
            breakdownGrid = ControlFactory.CreateDataGrid(false);
            apartmentsGrid = ControlFactory.CreateDataGrid(true);
            tabs = new System.Windows.Controls.TabControl { Margin = new Thickness(0d, 6d, 0d, 0d) };
            sources = new System.Collections.ObjectModel.ObservableCollection<IdsIfcValidator.Core.TepSource>();
            fields = new System.Collections.ObjectModel.ObservableCollection<IdsIfcValidator.Core.TepFieldRow>();
            spaces = new System.Collections.ObjectModel.ObservableCollection<IdsIfcValidator.Core.TepSpaceRow>();
            breakdownRows = new System.Collections.ObjectModel.ObservableCollection<IdsIfcValidator.Core.TepBreakdownRow>();
            apartments = new System.Collections.ObjectModel.ObservableCollection<IdsIfcValidator.Core.TepApartmentRow>();
            breakdownModeCombo = new System.Windows.Controls.ComboBox { Width = 260d, Height = 24d, Margin = new Thickness(0d, 0d, 12d, 0d) };
            spaceFilterCombo = new System.Windows.Controls.ComboBox { Width = 220d, Height = 24d, Margin = new Thickness(0d, 0d, 12d, 0d) };
            apartmentParamCombo = new System.Windows.Controls.ComboBox { Width = 240d, Height = 24d, Margin = new Thickness(0d, 0d, 12d, 0d) };
            apartmentAreaModeCombo = new System.Windows.Controls.ComboBox { Width = 260d, Height = 24d, Margin = new Thickness(0d, 0d, 12d, 0d) };
            apartmentSummaryText = new System.Windows.Controls.TextBlock { Margin = new Thickness(2d, 0d, 0d, 6d), FontWeight = FontWeights.Bold };
            apartmentHintText = new System.Windows.Controls.TextBlock { VerticalAlignment = VerticalAlignment.Center, Foreground = ControlFactory.TextBrush };
            spaceSearchBox = ControlFactory.CreateTextBox(Localization.Messages.e(), 240d);
            logBox = new System.Windows.Controls.TextBox
            {
                IsReadOnly = true,
                TextWrapping = TextWrapping.NoWrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                FontFamily = new System.Windows.Media.FontFamily(Localization.Messages.cq()),
                FontSize = 12d,
                BorderThickness = new Thickness(0d),
                Background = Brushes.White,
            };
            loadSourcesButton = ControlFactory.CreateButton(Localization.Messages.JU(), 130d, false);
            runButton = ControlFactory.CreateButton(Localization.Messages.Ju(), 110d, true);
            writeButton = ControlFactory.CreateButton(Localization.Messages.JE(), 110d, false);
            openRulesFolderButton = ControlFactory.CreateButton(Localization.Messages.JV(), 120d, false);
            exportReportButton = ControlFactory.CreateButton(Localization.Messages.Jv(), 130d, false);
            exportParametersButton = ControlFactory.CreateButton(Localization.Messages.JW(), 130d, false);
            sectionReportCheck = new System.Windows.Controls.CheckBox { Content = Localization.Messages.Jw(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0d, 0d, 12d, 0d), ToolTip = Localization.Messages.JX() };
            fillParameterButton = ControlFactory.CreateButton(Localization.Messages.Jx(), 170d, false);
            openLinkButton = ControlFactory.CreateButton(Localization.Messages.JY(), 110d, false);
            openLogButton = ControlFactory.CreateButton(Localization.Messages.cU(), 90d, false);
            progressBar = new System.Windows.Controls.ProgressBar { Width = 180d, Height = 16d, Margin = new Thickness(0d, 0d, 10d, 0d) };
            statusText = new System.Windows.Controls.TextBlock { VerticalAlignment = VerticalAlignment.Center };
            rulesInfoText = new System.Windows.Controls.TextBlock { VerticalAlignment = VerticalAlignment.Center, Foreground = ControlFactory.TextBrush, Margin = new Thickness(12d, 0d, 0d, 0d) };
            documentTitle = Localization.Messages.e();

            this.dataSource = dataSource;
            // The store is read here once. SaveSettings loads its own instance when the window
            // closes.
            settings = SettingsStore.Load();

            Title = Localization.Messages.Jy();
            Width = 1240d;
            Height = 800d;
            MinWidth = 960d;
            MinHeight = 620d;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Theme.Apply receives the window before the content is built.
            Theme.Apply(this);
            Content = BuildLayout();

            LoadSettings();
            WireEvents();
            // sources is still empty at this point, so LoadSources takes its excluded keys from
            // the saved settings.
            LoadSources();
        }

        #region Построение
        /// <summary>
        /// Stacks six rows: header border, path options, sources list, action buttons, tabs and
        /// status bar.
        /// </summary>
        private UIElement BuildLayout()
        {
            Grid grid = new Grid { Margin = new Thickness(12d) };
            grid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            // Only the tab row is star-sized, so the tabs take all height left after the
            // auto-sized rows when the window is resized.
            grid.RowDefinitions.Add(new RowDefinition { Height = new System.Windows.GridLength(1d, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });

            Border header = Theme.Header(Localization.Messages.JZ(), Localization.Messages.Jz());
            System.Windows.Controls.Grid.SetRow(header, 0);
            grid.Children.Add(header);

            Border pathsBorder = ControlFactory.CreateBorder(BuildPathsPanel(), null);
            System.Windows.Controls.Grid.SetRow(pathsBorder, 1);
            grid.Children.Add(pathsBorder);

            Border sourcesBorder = ControlFactory.CreateBorder(BuildSourcesPanel(), null);
            sourcesBorder.Margin = new Thickness(0d, 10d, 0d, 0d);
            System.Windows.Controls.Grid.SetRow(sourcesBorder, 2);
            grid.Children.Add(sourcesBorder);

            UIElement actionsPanel = BuildActionsPanel();
            System.Windows.Controls.Grid.SetRow(actionsPanel, 3);
            grid.Children.Add(actionsPanel);

            BuildTabs();
            System.Windows.Controls.Grid.SetRow(tabs, 4);
            grid.Children.Add(tabs);

            UIElement statusBar = BuildStatusBar();
            System.Windows.Controls.Grid.SetRow(statusBar, 5);
            grid.Children.Add(statusBar);

            return grid;
        }

        /// <summary>
        /// Builds two path rows, one for the rules XML and one for the mapping file, each with its
        /// own browse action, followed by two rows of calculation checkboxes under 175-wide labels.
        /// </summary>
        private UIElement BuildPathsPanel()
        {
            StackPanel stackPanel = new StackPanel();
            stackPanel.Children.Add(CreatePathRow(Localization.Messages.jA(), xmlPathBox, BrowseRulesFile));
            stackPanel.Children.Add(CreatePathRow(Localization.Messages.ja(), mappingPathBox, BrowseMappingFile));

            StackPanel zoneOptionsRow = ControlFactory.CreateStackPanel(new UIElement[4]
            {
                ControlFactory.CreateTextBlock(Localization.Messages.jB(), 175d, true),
                includeZonesCheck,
                includeCivilCheck,
                strictZoneKindCheck
            });
            stackPanel.Children.Add(zoneOptionsRow);

            StackPanel areaOptionsRow = ControlFactory.CreateStackPanel(new UIElement[4]
            {
                ControlFactory.CreateTextBlock(Localization.Messages.jb(), 175d, true),
                skipNotExportedCheck,
                useRevitAreaCheck,
                summerAreaCheck
            });
            areaOptionsRow.Margin = new Thickness(0d);
            stackPanel.Children.Add(areaOptionsRow);

            return stackPanel;
        }

        /// <summary>
        /// Builds the sources header (load, include-all and exclude-all buttons) above sourcesGrid,
        /// whose rows are bound to the sources collection.
        /// </summary>
        private UIElement BuildSourcesPanel()
        {
            Grid grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });

            // The height is bounded so a long list of sources scrolls inside the grid instead of
            // pushing the tabs off screen.
            sourcesGrid.MinHeight = 96d;
            sourcesGrid.MaxHeight = 280d;

            StackPanel headerPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0d, 0d, 0d, 6d)
            };
            headerPanel.Children.Add(ControlFactory.CreateTextBlock(Localization.Messages.jC(), 175d, true));
            loadSourcesButton.Height = 24d;
            headerPanel.Children.Add(loadSourcesButton);
            System.Windows.Controls.Button includeAllButton = ControlFactory.CreateButton(Localization.Messages.jc(), 120d, false);
            System.Windows.Controls.Button excludeAllButton = ControlFactory.CreateButton(Localization.Messages.jD(), 110d, false);
            // The two buttons get the same 24 height as loadSourcesButton so the header row lines
            // up.
            includeAllButton.Height = (excludeAllButton.Height = 24d);
            includeAllButton.Click += OnIncludeAllClick;
            excludeAllButton.Click += OnExcludeAllClick;
            headerPanel.Children.Add(includeAllButton);
            headerPanel.Children.Add(excludeAllButton);
            System.Windows.Controls.Grid.SetRow(headerPanel, 0);
            grid.Children.Add(headerPanel);

            // The first column is a checkbox bound two-way to one row property, with IsEnabled
            // bound to another, so rows that cannot be included show a disabled box.
            sourcesGrid.Columns.Add(CreateCheckColumn(Localization.Messages.jd(), Localization.Messages.jE(), Localization.Messages.je(), 70d));
            AddTextColumn(sourcesGrid, Localization.Messages.jF(), Localization.Messages.gH(), 2d, true);
            AddTextColumn(sourcesGrid, Localization.Messages.Z(), Localization.Messages.jf(), 130d, false);
            AddTextColumn(sourcesGrid, Localization.Messages.jG(), Localization.Messages.jg(), 50d, false);
            AddTextColumn(sourcesGrid, Localization.Messages.jH(), Localization.Messages.jh(), 150d, false);
            AddTextColumn(sourcesGrid, Localization.Messages.jI(), Localization.Messages.ji(), 120d, false);
            AddTextColumn(sourcesGrid, Localization.Messages.jJ(), Localization.Messages.DJ(), 3d, true);
            sourcesGrid.ItemsSource = sources;
            System.Windows.Controls.Grid.SetRow(sourcesGrid, 1);
            grid.Children.Add(sourcesGrid);

            return grid;
        }

        /// <summary>
        /// Lays out the action buttons in one horizontal strip, split into groups by thin
        /// separators. The handlers are attached later in WireEvents.
        /// </summary>
        private UIElement BuildActionsPanel()
        {
            StackPanel stackPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0d, 8d, 0d, 0d)
            };
            stackPanel.Children.Add(runButton);
            stackPanel.Children.Add(writeButton);
            stackPanel.Children.Add(new System.Windows.Controls.Separator
            {
                Width = 1d,
                Margin = new Thickness(4d, 4d, 10d, 4d)
            });
            stackPanel.Children.Add(openRulesFolderButton);
            stackPanel.Children.Add(exportReportButton);
            stackPanel.Children.Add(exportParametersButton);
            stackPanel.Children.Add(sectionReportCheck);
            stackPanel.Children.Add(fillParameterButton);
            stackPanel.Children.Add(new System.Windows.Controls.Separator
            {
                Width = 1d,
                Margin = new Thickness(4d, 4d, 10d, 4d)
            });
            stackPanel.Children.Add(ControlFactory.CreateLinkButton(Localization.Messages.JZ()));
            stackPanel.Children.Add(openLinkButton);
            stackPanel.Children.Add(openLogButton);
            return stackPanel;
        }

        /// <summary>
        /// Adds the tabs in a fixed order: fields (index 0), floor breakdown (1), apartments (2),
        /// spaces (3) and log (4). ShowResult depends on this order when it selects index 0.
        /// </summary>
        private void BuildTabs()
        {
            #region Поля
            // The check column lets the user tick which fields are written. WriteToProjectFile and
            // the status count only consider rows where both Write and CanWrite hold.
            fieldsGrid.Columns.Add(CreateCheckColumn(Localization.Messages.jj(), Localization.Messages.jK(), Localization.Messages.jk(), 60d));
            AddTextColumn(fieldsGrid, Localization.Messages.jL(), Localization.Messages.jl(), 70d);
            AddTextColumn(fieldsGrid, Localization.Messages.jM(), Localization.Messages.y(), 3d, true);
            AddTextColumn(fieldsGrid, Localization.Messages.jm(), Localization.Messages.jN(), 250d);
            AddTextColumn(fieldsGrid, Localization.Messages.jn(), Localization.Messages.jO(), 90d);
            AddTextColumn(fieldsGrid, Localization.Messages.jo(), Localization.Messages.jP(), 90d);
            AddTextColumn(fieldsGrid, Localization.Messages.jp(), Localization.Messages.jQ(), 80d);
            AddTextColumn(fieldsGrid, Localization.Messages.jq(), Localization.Messages.jR(), 60d);
            AddTextColumn(fieldsGrid, Localization.Messages.jr(), Localization.Messages.jS(), 3d, true);
            AddTextColumn(fieldsGrid, Localization.Messages.jJ(), Localization.Messages.DJ(), 2d, true);
            fieldsGrid.ItemsSource = fields;
            tabs.Items.Add(new System.Windows.Controls.TabItem
            {
                Header = Localization.Messages.Ir(),
                Content = ControlFactory.CreateBorder(fieldsGrid, new Thickness(8d))
            });
            #endregion

            #region Поэтажная ведомость
            AddTextColumn(breakdownGrid, Localization.Messages.jF(), Localization.Messages.js(), 100d);
            AddTextColumn(breakdownGrid, Localization.Messages.jT(), Localization.Messages.jt(), 85d);
            AddTextColumn(breakdownGrid, Localization.Messages.jU(), Localization.Messages.ju(), 85d);
            AddTextColumn(breakdownGrid, Localization.Messages.jV(), Localization.Messages.jv(), 75d);
            AddTextColumn(breakdownGrid, Localization.Messages.jW(), Localization.Messages.jw(), 65d);
            AddTextColumn(breakdownGrid, Localization.Messages.jX(), Localization.Messages.jx(), 65d);
            AddTextColumn(breakdownGrid, Localization.Messages.jY(), Localization.Messages.jy(), 65d);
            AddTextColumn(breakdownGrid, Localization.Messages.jZ(), Localization.Messages.jZ(), 65d);
            AddTextColumn(breakdownGrid, Localization.Messages.jz(), Localization.Messages.jz(), 65d);
            AddTextColumn(breakdownGrid, Localization.Messages.KA(), Localization.Messages.KA(), 65d);
            AddTextColumn(breakdownGrid, Localization.Messages.Ka(), Localization.Messages.Ka(), 65d);
            AddTextColumn(breakdownGrid, Localization.Messages.KB(), Localization.Messages.KB(), 65d);
            AddTextColumn(breakdownGrid, Localization.Messages.Kb(), Localization.Messages.Kb(), 65d);
            AddTextColumn(breakdownGrid, Localization.Messages.KC(), Localization.Messages.KC(), 65d);
            AddTextColumn(breakdownGrid, Localization.Messages.Kc(), Localization.Messages.Kc(), 65d);
            AddTextColumn(breakdownGrid, Localization.Messages.KD(), Localization.Messages.Kd(), 60d);
            AddTextColumn(breakdownGrid, Localization.Messages.jq(), Localization.Messages.KE(), 50d);
            breakdownGrid.ItemsSource = breakdownRows;

            // Aggregate rows in the breakdown get bold text and a shaded background through a data
            // trigger on the row.
            ApplyAggregateRowStyle(breakdownGrid);
            breakdownModeCombo.Items.Add(Localization.Messages.Ke());
            breakdownModeCombo.Items.Add(Localization.Messages.KF());
            breakdownModeCombo.Items.Add(Localization.Messages.Kf());
            // Index 2 is the default breakdown mode. It is set before WireEvents, so this
            // assignment does not call RefreshBreakdown.
            breakdownModeCombo.SelectedIndex = 2;

            StackPanel breakdownHeader = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0d, 0d, 0d, 6d)
            };
            breakdownHeader.Children.Add(ControlFactory.CreateTextBlock(Localization.Messages.KG(), 70d, true));
            breakdownHeader.Children.Add(breakdownModeCombo);
            breakdownHeader.Children.Add(ControlFactory.CreateTextBlock(Localization.Messages.Kg(), double.NaN, false));

            Grid breakdownPanel = new Grid();
            breakdownPanel.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            breakdownPanel.RowDefinitions.Add(new RowDefinition { Height = new System.Windows.GridLength(1d, GridUnitType.Star) });
            System.Windows.Controls.Grid.SetRow(breakdownHeader, 0);
            breakdownPanel.Children.Add(breakdownHeader);
            System.Windows.Controls.Grid.SetRow(breakdownGrid, 1);
            breakdownPanel.Children.Add(breakdownGrid);

            tabs.Items.Add(new System.Windows.Controls.TabItem
            {
                Header = Localization.Messages.KH(),
                Content = ControlFactory.CreateBorder(breakdownPanel, new Thickness(8d))
            });
            #endregion

            #region Квартиры
            AddTextColumn(apartmentsGrid, Localization.Messages.Kh(), Localization.Messages.aD(), 110d);
            AddTextColumn(apartmentsGrid, Localization.Messages.jF(), Localization.Messages.js(), 110d);
            AddTextColumn(apartmentsGrid, Localization.Messages.jT(), Localization.Messages.jt(), 85d);
            AddTextColumn(apartmentsGrid, Localization.Messages.jU(), Localization.Messages.ju(), 85d);
            AddTextColumn(apartmentsGrid, Localization.Messages.jV(), Localization.Messages.jv(), 90d);
            AddTextColumn(apartmentsGrid, Localization.Messages.KI(), Localization.Messages.Ki(), 80d);
            AddTextColumn(apartmentsGrid, Localization.Messages.KJ(), Localization.Messages.Kj(), 90d);
            AddTextColumn(apartmentsGrid, Localization.Messages.KK(), Localization.Messages.Kk(), 80d);
            AddTextColumn(apartmentsGrid, Localization.Messages.KL(), Localization.Messages.Kl(), 110d);
            AddTextColumn(apartmentsGrid, Localization.Messages.DT(), Localization.Messages.Dt(), 2d, true);
            apartmentsGrid.ItemsSource = apartments;

            // Starts with a single entry. FillApartmentParams later rebuilds the list from the
            // parameter names found by the calculation.
            apartmentParamCombo.ItemsSource = new System.Collections.Generic.List<string> { Localization.Messages.KM() };
            apartmentParamCombo.SelectedIndex = 0;
            apartmentParamCombo.ToolTip = Localization.Messages.Km();
            apartmentAreaModeCombo.Items.Add(Localization.Messages.KN());
            apartmentAreaModeCombo.Items.Add(Localization.Messages.Kn());
            // Index 0 or 1 becomes the boolean ApartmentAreaWithSummer. LoadSettings overwrites
            // this default.
            apartmentAreaModeCombo.SelectedIndex = 0;

            StackPanel apartmentHeader = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0d, 0d, 0d, 6d)
            };
            apartmentHeader.Children.Add(ControlFactory.CreateTextBlock(Localization.Messages.KO(), 115d, true));
            apartmentHeader.Children.Add(apartmentParamCombo);
            apartmentHeader.Children.Add(apartmentAreaModeCombo);
            apartmentHeader.Children.Add(apartmentHintText);

            Grid apartmentsPanel = new Grid();
            apartmentsPanel.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            apartmentsPanel.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            apartmentsPanel.RowDefinitions.Add(new RowDefinition { Height = new System.Windows.GridLength(1d, GridUnitType.Star) });
            System.Windows.Controls.Grid.SetRow(apartmentHeader, 0);
            apartmentsPanel.Children.Add(apartmentHeader);
            System.Windows.Controls.Grid.SetRow(apartmentSummaryText, 1);
            apartmentsPanel.Children.Add(apartmentSummaryText);
            System.Windows.Controls.Grid.SetRow(apartmentsGrid, 2);
            apartmentsPanel.Children.Add(apartmentsGrid);

            tabs.Items.Add(new System.Windows.Controls.TabItem
            {
                Header = Localization.Messages.Ko(),
                Content = ControlFactory.CreateBorder(apartmentsPanel, new Thickness(8d))
            });
            #endregion

            #region Помещения
            AddTextColumn(spacesGrid, Localization.Messages.Df(), Localization.Messages.DG(), 70d);
            AddTextColumn(spacesGrid, Localization.Messages.jF(), Localization.Messages.js(), 110d);
            AddTextColumn(spacesGrid, Localization.Messages.KP(), Localization.Messages.Kp(), 100d);
            AddTextColumn(spacesGrid, Localization.Messages.KJ(), Localization.Messages.Kj(), 80d);
            AddTextColumn(spacesGrid, Localization.Messages.KQ(), Localization.Messages.jf(), 105d);
            AddTextColumn(spacesGrid, Localization.Messages.Kq(), Localization.Messages.y(), 105d);
            AddTextColumn(spacesGrid, Localization.Messages.KR(), Localization.Messages.Kr(), 100d);
            AddTextColumn(spacesGrid, Localization.Messages.jT(), Localization.Messages.jt(), 90d);
            AddTextColumn(spacesGrid, Localization.Messages.jU(), Localization.Messages.ju(), 90d);
            AddTextColumn(spacesGrid, Localization.Messages.jV(), Localization.Messages.jv(), 85d);
            AddTextColumn(spacesGrid, Localization.Messages.KS(), Localization.Messages.jh(), 95d);
            AddTextColumn(spacesGrid, Localization.Messages.Ks(), Localization.Messages.KT(), 65d);
            AddTextColumn(spacesGrid, Localization.Messages.Kt(), Localization.Messages.KU(), 55d);
            AddTextColumn(spacesGrid, Localization.Messages.Ku(), Localization.Messages.KV(), 80d);
            AddTextColumn(spacesGrid, Localization.Messages.Kv(), Localization.Messages.KW(), 70d);
            AddTextColumn(spacesGrid, Localization.Messages.Kw(), Localization.Messages.KX(), 95d);
            AddTextColumn(spacesGrid, Localization.Messages.Kx(), Localization.Messages.KY(), 85d);
            AddTextColumn(spacesGrid, Localization.Messages.Dg(), Localization.Messages.DH(), 90d);
            AddTextColumn(spacesGrid, Localization.Messages.Ky(), Localization.Messages.KZ(), 100d);
            AddTextColumn(spacesGrid, Localization.Messages.DT(), Localization.Messages.Dt(), 320d);
            // Binding to the default view rather than to the collection itself matters:
            // GetDefaultView returns the same view object for the same collection, so the filter
            // set in ApplySpaceFilter acts on what this grid shows.
            spacesGrid.ItemsSource = System.Windows.Data.CollectionViewSource.GetDefaultView(spaces);
            #endregion

            #region Фильтр
            spaceFilterCombo.Items.Add(Localization.Messages.Kz());
            spaceFilterCombo.Items.Add(Localization.Messages.kA());
            spaceFilterCombo.Items.Add(Localization.Messages.ka());
            spaceFilterCombo.Items.Add(Localization.Messages.kB());
            // Filter modes by index: 0 shows all rows, 1 only counted rows, 2 only uncounted rows,
            // 3 only rows with a non-empty Note. ApplySpaceFilter tests these exact indexes.
            spaceFilterCombo.SelectedIndex = 0;

            StackPanel spaceFilterRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0d, 0d, 0d, 6d)
            };
            spaceFilterRow.Children.Add(spaceFilterCombo);
            spaceFilterRow.Children.Add(ControlFactory.CreateTextBlock(Localization.Messages.Dl(), double.NaN, false));
            spaceFilterRow.Children.Add(spaceSearchBox);

            Grid spacesPanel = new Grid();
            spacesPanel.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            spacesPanel.RowDefinitions.Add(new RowDefinition { Height = new System.Windows.GridLength(1d, GridUnitType.Star) });
            System.Windows.Controls.Grid.SetRow(spaceFilterRow, 0);
            spacesPanel.Children.Add(spaceFilterRow);
            System.Windows.Controls.Grid.SetRow(spacesGrid, 1);
            spacesPanel.Children.Add(spacesGrid);

            tabs.Items.Add(new System.Windows.Controls.TabItem
            {
                Header = Localization.Messages.kb(),
                Content = ControlFactory.CreateBorder(spacesPanel, new Thickness(8d))
            });
            #endregion

            #region Журнал
            tabs.Items.Add(new System.Windows.Controls.TabItem
            {
                Header = Localization.Messages.kC(),
                Content = ControlFactory.CreateBorder(logBox, new Thickness(8d))
            });
            #endregion
        }

        /// <summary>
        /// The style shared by all rows applies SemiBold weight and SurfaceBrush background
        /// whenever the bound property is true.
        /// </summary>
        private static void ApplyAggregateRowStyle(System.Windows.Controls.DataGrid grid)
        {
            System.Windows.Style style = new System.Windows.Style(typeof(System.Windows.Controls.DataGridRow));
            System.Windows.DataTrigger trigger = new System.Windows.DataTrigger { Binding = new System.Windows.Data.Binding(Localization.Messages.kc()), Value = true };
            trigger.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.FontWeightProperty, FontWeights.SemiBold));
            trigger.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BackgroundProperty, ControlFactory.SurfaceBrush));
            style.Triggers.Add(trigger);
            grid.RowStyle = style;
        }

        /// <summary>
        /// Builds the cell template in code with FrameworkElementFactory. The checkbox is centred,
        /// its IsChecked follows checkedPath and its IsEnabled follows enabledPath.
        /// </summary>
        private static System.Windows.Controls.DataGridTemplateColumn CreateCheckColumn(string header, string checkedPath, string enabledPath, double width)
        {
            System.Windows.FrameworkElementFactory frameworkElementFactory = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.CheckBox));
            frameworkElementFactory.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            frameworkElementFactory.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

            System.Windows.Data.Binding checkedBinding = new System.Windows.Data.Binding(checkedPath);
            // TwoWay with the PropertyChanged trigger writes each click to the row at once, rather
            // than when the cell loses focus. Without it, a click followed straight away by Run or
            // Write could be missed.
            checkedBinding.Mode = BindingMode.TwoWay;
            checkedBinding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
            frameworkElementFactory.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, checkedBinding);

            // One-way binding, so a row property decides whether the box can be clicked at all.
            System.Windows.Data.Binding enabledBinding = new System.Windows.Data.Binding(enabledPath);
            frameworkElementFactory.SetBinding(System.Windows.UIElement.IsEnabledProperty, enabledBinding);

            return new System.Windows.Controls.DataGridTemplateColumn
            {
                Header = header,
                Width = new System.Windows.Controls.DataGridLength(width),
                CellTemplate = new System.Windows.DataTemplate { VisualTree = frameworkElementFactory }
            };
        }

        /// <summary>
        /// Adds a read-only text column. The header has one token replaced, long text is trimmed
        /// with an ellipsis, and the full value appears as a tooltip.
        /// </summary>
        private static void AddTextColumn(System.Windows.Controls.DataGrid grid, string header, string path, double width, bool star = false)
        {
            System.Windows.Controls.DataGridTextColumn dataGridTextColumn = ControlFactory.CreateTextColumn(header.Replace(Localization.Messages.al(), Localization.Messages.aM()), path, width, star);
            dataGridTextColumn.IsReadOnly = true;

            System.Windows.Style style = new System.Windows.Style(typeof(System.Windows.Controls.TextBlock));
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
            // The tooltip repeats the bound value so text cut off by CharacterEllipsis can still
            // be read in full.
            style.Setters.Add(new System.Windows.Setter(System.Windows.FrameworkElement.ToolTipProperty, new System.Windows.Data.Binding(path)));
            // When the bound value equals Localization.Messages.e(), the trigger sets the tooltip
            // to null so no tooltip shows for that value.
            System.Windows.DataTrigger trigger = new System.Windows.DataTrigger
            {
                Binding = new System.Windows.Data.Binding(path),
                Value = Localization.Messages.e()
            };
            trigger.Setters.Add(new System.Windows.Setter(System.Windows.FrameworkElement.ToolTipProperty, null));
            style.Triggers.Add(trigger);
            dataGridTextColumn.ElementStyle = style;
            grid.Columns.Add(dataGridTextColumn);
        }

        /// <summary>
        /// The progress bar starts collapsed. SetBusy shows it only while a calculation is running.
        /// </summary>
        private UIElement BuildStatusBar()
        {
            StackPanel stackPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(2d, 8d, 0d, 0d)
            };
            progressBar.Visibility = Visibility.Collapsed;
            stackPanel.Children.Add(progressBar);
            statusText.Text = Localization.Messages.kD();
            statusText.Foreground = ControlFactory.TextBrush;
            stackPanel.Children.Add(statusText);
            stackPanel.Children.Add(rulesInfoText);
            return stackPanel;
        }

        /// <summary>
        /// Builds a label, a 660-wide text box and a browse button. The button calls the browse
        /// action it was given, which writes the chosen path back into the box.
        /// </summary>
        private UIElement CreatePathRow(string label, System.Windows.Controls.TextBox box, System.Action browse)
        {
            System.Windows.Controls.Button button = ControlFactory.CreateButton(Localization.Messages.Dd(), 90d, false);
            button.Height = 24d;
            button.Margin = new Thickness(6d, 0d, 0d, 0d);
            button.Click += delegate
            {
                browse();
            };

            StackPanel stackPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0d, 0d, 0d, 6d)
            };
            stackPanel.Children.Add(ControlFactory.CreateTextBlock(label, 175d, true));
            box.Width = 660d;
            stackPanel.Children.Add(box);
            stackPanel.Children.Add(button);
            return stackPanel;
        }

        /// <summary>
        /// Called only after LoadSettings, so the combo and checkbox values restored from settings
        /// do not trigger the filter, breakdown or apartment handlers.
        /// </summary>
        private void WireEvents()
        {
            loadSourcesButton.Click += OnLoadSourcesClick;
            runButton.Click += OnRunClick;
            writeButton.Click += OnWriteClick;
            openRulesFolderButton.Click += OnOpenRulesFolderClick;
            exportReportButton.Click += OnExportReportClick;
            exportParametersButton.Click += OnExportParametersClick;
            fillParameterButton.Click += OnFillParameterClick;
            openLinkButton.Click += OnOpenLinkClick;
            openLogButton.Click += OnOpenLogClick;
            spacesGrid.MouseDoubleClick += OnSpacesDoubleClick;
            spaceFilterCombo.SelectionChanged += OnSpaceFilterChanged;
            spaceSearchBox.TextChanged += OnSpaceSearchChanged;
            breakdownModeCombo.SelectionChanged += OnBreakdownModeChanged;
            apartmentParamCombo.SelectionChanged += OnApartmentParamChanged;
            apartmentAreaModeCombo.SelectionChanged += OnApartmentAreaModeChanged;
            Closing += OnClosing;
        }

        private void LoadSettings()
        {
            xmlPathBox.Text = settings.TepRulesPath;
            // When no mapping path is saved, the box falls back to the store's MappingPath value.
            mappingPathBox.Text = (string.IsNullOrWhiteSpace(settings.TepMappingPath) ? settings.MappingPath : settings.TepMappingPath);
            includeZonesCheck.IsChecked = settings.IncludeZones;
            includeCivilCheck.IsChecked = settings.IncludeCivil;
            strictZoneKindCheck.IsChecked = settings.StrictZoneKind;
            skipNotExportedCheck.IsChecked = settings.SkipNotExported;
            useRevitAreaCheck.IsChecked = settings.UseRevitArea;
            summerAreaCheck.IsChecked = settings.TotalFloorAreaAsSummer;
            sectionReportCheck.IsChecked = settings.IncludeSectionReport;
            // A saved true selects the second area mode (index 1). Otherwise the first mode is
            // selected.
            apartmentAreaModeCombo.SelectedIndex = (settings.ApartmentAreaWithSummer ? 1 : 0);

            // A saved apartment parameter is first added to the combo list and then selected,
            // because SelectedItem can only take a value that is already among the items.
            string apartmentParam = (settings.ApartmentParam ?? Localization.Messages.e()).Trim();
            if (apartmentParam.Length > 0)
            {
                FillApartmentParams(new System.Collections.Generic.List<string> { apartmentParam });
                apartmentParamCombo.SelectedItem = apartmentParam;
            }
            // Loading of the rules file is put off until the window is shown. OnLoaded does it
            // then, so any error box gets this window as its owner.
            Loaded += OnLoaded;
        }
        #endregion

        #region Память окна
        /// <summary>
        /// Writes every option back on a freshly loaded store, then saves it. Checkboxes in an
        /// undetermined state are saved as false.
        /// </summary>
        private void SaveSettings()
        {
            SettingsStore store = SettingsStore.Load();
            store.TepRulesPath = xmlPathBox.Text;
            store.TepMappingPath = mappingPathBox.Text;
            store.IncludeZones = includeZonesCheck.IsChecked ?? false;
            store.IncludeCivil = includeCivilCheck.IsChecked ?? false;
            store.StrictZoneKind = strictZoneKindCheck.IsChecked ?? false;
            store.SkipNotExported = skipNotExportedCheck.IsChecked ?? false;
            store.UseRevitArea = useRevitAreaCheck.IsChecked ?? false;
            store.TotalFloorAreaAsSummer = summerAreaCheck.IsChecked ?? false;
            store.IncludeSectionReport = sectionReportCheck.IsChecked ?? false;
            store.ApartmentParam = GetApartmentParam();
            store.ApartmentAreaWithSummer = apartmentAreaModeCombo.SelectedIndex == 1;
            // Only the keys of excluded sources are stored. Sources that appear later are
            // therefore included by default.
            store.ExcludedSourceKeys = sources
                .Where(source => !source.Include)
                .Select(source => source.Key)
                .ToList();
            store.Save();
        }
        #endregion

        #region Запуск расчёта
        /// <summary>
        /// Reads the available link sources from the active document and rebuilds the sources list.
        /// The user's previous exclusions are kept.
        /// </summary>
        private void LoadSources()
        {
            if (dataSource == null)
            {
                return;
            }
            // Read on the UI thread before the delegate is queued, so the delegate never touches
            // the text box.
            string mappingPath = mappingPathBox.Text.Trim();
            // Exclusions come from the current grid once it has rows, otherwise from settings.
            // They are compared case-insensitively, so "Key" and "KEY" count as the same source.
            System.Collections.Generic.HashSet<string> excludedKeys = new System.Collections.Generic.HashSet<string>(
                (sources.Count > 0 ? sources.Where(source => !source.Include).Select(source => source.Key) : settings.ExcludedSourceKeys) ?? new System.Collections.Generic.List<string>(),
                System.StringComparer.OrdinalIgnoreCase);
            statusText.Text = Localization.Messages.kd();
            // The delegate works on the document only through app. Every control update inside it
            // goes through Dispatcher.Invoke.
            dataSource.Enqueue(delegate (UIApplication app)
            {
                string title = Localization.Messages.e();
                List<TepSource> loaded;
                try
                {
                    UIDocument activeUIDocument = app.ActiveUIDocument;
                    // With no open document, only the status text changes and the sources list is
                    // left as it was.
                    if (activeUIDocument == null || activeUIDocument.Document == null)
                    {
                        Dispatcher.Invoke(delegate
                        {
                            statusText.Text = Localization.Messages.aRd();
                        });
                        return;
                    }
                    title = activeUIDocument.Document.Title;
                    loaded = new SpaceTabulator(activeUIDocument.Document).LoadLinkSources(mappingPath);
                    // Logs one entry per loaded source: its kind, title, and a marker when it is
                    // unavailable.
                    Logger.AppendLine(Localization.Messages.aRD() + string.Join(Localization.Messages.Ek(), loaded.Select(source => source.Kind + Localization.Messages.aRC() + source.Title + Localization.Messages.BN() + (source.Available ? Localization.Messages.e() : Localization.Messages.aRc()))));
                }
                catch (System.Exception ex)
                {
                    // On failure the error is logged and shown, and the sources list and
                    // documentTitle stay unchanged.
                    Logger.AppendException(Localization.Messages.amG(), ex);
                    Dispatcher.Invoke(delegate
                    {
                        ShowMessage(Localization.Messages.aRe() + ex.Message);
                    });
                    return;
                }
                // The list is replaced only after loading succeeded, so a failed reload never
                // leaves an empty grid.
                Dispatcher.Invoke(delegate
                {
                    documentTitle = title;
                    sources.Clear();
                    foreach (TepSource source in loaded)
                    {
                        // Sources in the exclusion set are unticked.
                        if (excludedKeys.Contains(source.Key))
                        {
                            source.Include = false;
                        }
                        // Unavailable sources are always unticked, whatever was saved, because
                        // RunCalculation only uses sources that are both included and available.
                        if (!source.Available)
                        {
                            source.Include = false;
                        }
                        sources.Add(source);
                    }
                    statusText.Text = string.Format(CultureInfo.CurrentCulture,
                        Localization.Messages.aRE(),
                        sources.Count(source => source.Available), sources.Count(source => source.Available) - 1);
                });
            });
        }

        /// <summary>
        /// Ticks or unticks every source, but an unavailable source stays unticked even for
        /// "include all".
        /// </summary>
        private void SetAllSourcesIncluded(bool include)
        {
            foreach (TepSource source in sources)
            {
                source.Include = (include && source.Available);
            }
            // The items were changed in place, so the grid is redrawn explicitly to show the new
            // checkbox states.
            sourcesGrid.Items.Refresh();
        }
        #endregion

        #region Чтение правил ИДС
        /// <param name="path">Путь к файлу правил.</param>
        private void LoadProjectFile(string path)
        {
            // On success, shows the file name and the number of element names. If the root element
            // name differs ordinally from the expected one, the user is warned but the file stays
            // loaded.
            try
            {
                projectFile = ProjectFile.Load(path);
                List<string> elementNames = projectFile.GetElementNames();
                rulesInfoText.Text = string.Format(CultureInfo.CurrentCulture, Localization.Messages.kE(), Path.GetFileName(path), elementNames.Count);
                if (!string.Equals(projectFile.RootElementName, Localization.Messages.ke(), StringComparison.Ordinal))
                {
                    ShowMessage(Localization.Messages.kF() + projectFile.RootElementName + Localization.Messages.kf());
                }
                Logger.AppendLine(Localization.Messages.kG() + path + Localization.Messages.kg() + elementNames.Count);
            }
            catch (System.Exception ex)
            {
                // After a failed load, projectFile is cleared so a stale file cannot receive
                // written values.
                projectFile = null;
                rulesInfoText.Text = Localization.Messages.e();
                Logger.AppendException(Localization.Messages.kH(), ex);
                ShowMessage(Localization.Messages.kh() + ex.Message);
            }
        }
        #endregion

        #region Расчёт ТЭП
        /// <summary>
        /// Checks the inputs on the UI thread, takes a snapshot of every option into TepOptions,
        /// then hands the tabulation to dataSource.Enqueue. The outcome always comes back through
        /// ShowResult.
        /// </summary>
        private void RunCalculation()
        {
            if (isRunning)
            {
                return;
            }
            string xmlPath = xmlPathBox.Text.Trim();
            // The rules file is reloaded only when the path changed. The comparison ignores case,
            // so "C:\A.xml" and "c:\a.xml" count as the same loaded file.
            if (xmlPath.Length > 0 && (projectFile == null || !string.Equals(projectFile.FilePath, xmlPath, StringComparison.OrdinalIgnoreCase)))
            {
                if (!File.Exists(xmlPath))
                {
                    ShowMessage(Localization.Messages.kI() + xmlPath);
                    return;
                }
                LoadProjectFile(xmlPath);
            }
            // An empty path clears projectFile, so the calculation runs without a rules file and
            // writing becomes impossible.
            if (xmlPath.Length == 0)
            {
                projectFile = null;
            }
            // Only sources that are both ticked and available go into the calculation. With none,
            // the run stops before the window becomes busy.
            System.Collections.Generic.List<string> sourceKeys = sources.Where(source => source.Include && source.Available).Select(source => source.Key).ToList();
            if (sourceKeys.Count == 0)
            {
                ShowMessage(Localization.Messages.ki());
                return;
            }

            string mappingPath = mappingPathBox.Text.Trim();
            // A mapping path is optional, but when one is given the file must exist.
            if (mappingPath.Length > 0 && !File.Exists(mappingPath))
            {
                ShowMessage(Localization.Messages.kJ() + mappingPath);
                return;
            }

            // All control values are read here on the UI thread. The delegate then works only from
            // this snapshot and never reads the controls.
            TepOptions options = new TepOptions
            {
                XmlPath = xmlPath,
                MappingPath = mappingPath,
                Sources = new System.Collections.Generic.HashSet<string>(sourceKeys, System.StringComparer.OrdinalIgnoreCase),
                IncludeZones = (includeZonesCheck.IsChecked ?? false),
                IncludeCivil = (includeCivilCheck.IsChecked ?? false),
                StrictZoneKind = (strictZoneKindCheck.IsChecked ?? false),
                SkipNotExported = (skipNotExportedCheck.IsChecked ?? false),
                UseRevitArea = (useRevitAreaCheck.IsChecked ?? false),
                TotalFloorAreaAsSummer = (summerAreaCheck.IsChecked ?? false),
                ApartmentParam = GetApartmentParam(),
                ApartmentAreaWithSummer = (apartmentAreaModeCombo.SelectedIndex == 1),
            };
            // The window turns busy before the delegate is queued. ShowResult always turns it
            // back, for errors too, so every path out of the delegate must reach ShowResult.
            SetBusy(true, Localization.Messages.kj());
            Logger.AppendLine(string.Format(CultureInfo.InvariantCulture, Localization.Messages.kK(), sourceKeys.Count, mappingPath, xmlPath));
            // Copied into a local so the delegate uses the file that was loaded at launch, even if
            // projectFile is reassigned meanwhile.
            ProjectFile targetFile = projectFile;
            dataSource.Enqueue(delegate (UIApplication app)
            {
                Stopwatch stopwatch = Stopwatch.StartNew();
                TepResult result;
                try
                {
                    UIDocument activeUIDocument = app.ActiveUIDocument;
                    // A missing document becomes an error result instead of an early return, so
                    // ShowResult still runs and clears the busy state.
                    result = ((activeUIDocument == null || activeUIDocument.Document == null)
                        ? new TepResult { ErrorMessage = Localization.Messages.aqO() }
                        : new SpaceTabulator(activeUIDocument.Document).Tabulate(options, targetFile, ReportProgress));
                }
                catch (System.Exception ex)
                {
                    // Exceptions also become an error result whose Summary carries the full
                    // exception text. That text ends up in the log tab.
                    Logger.AppendException(Localization.Messages.aRF(), ex);
                    result = new TepResult
                    {
                        ErrorMessage = ex.Message,
                        Summary = Localization.Messages.aRf() + Environment.NewLine + ex
                    };
                }
                stopwatch.Stop();
                TimeSpan elapsed = stopwatch.Elapsed;
                // elapsed includes only the work inside the delegate, not the time spent waiting
                // in the queue.
                Dispatcher.Invoke(delegate
                {
                    ShowResult(result, elapsed);
                });
            });
        }

        /// <summary>
        /// Callback handed to Tabulate. It switches the bar from indeterminate to a fixed fraction
        /// and shows the stage and counts.
        /// </summary>
        private void ReportProgress(int current, int total, string stage)
        {
            progressBar.IsIndeterminate = false;
            // Max(total, 1) keeps Maximum from being zero. For example, total 0 gives Maximum 1
            // and Value 0.
            progressBar.Maximum = System.Math.Max(total, 1);
            progressBar.Value = current;
            statusText.Text = string.Format(CultureInfo.CurrentCulture,
                Localization.Messages.kk(),
                stage, current, total);
            // An empty Invoke at Render priority lets queued render work run first, so the bar and
            // status text repaint between steps of a long calculation.
            Dispatcher.Invoke(delegate
            {
            }, DispatcherPriority.Render);
        }

        /// <summary>
        /// Switches every busy indicator together: the isRunning guard, the run button state and
        /// caption, the progress bar, the status text and the wait cursor set through
        /// Mouse.OverrideCursor.
        /// </summary>
        private void SetBusy(bool busy, string message)
        {
            isRunning = busy;
            runButton.IsEnabled = !busy;
            runButton.Content = ((!busy) ? Localization.Messages.Ju() : Localization.Messages.kL());
            progressBar.Visibility = (busy ? Visibility.Visible : Visibility.Collapsed);
            progressBar.IsIndeterminate = busy;
            statusText.Text = message;
            System.Windows.Input.Mouse.OverrideCursor = (busy ? System.Windows.Input.Cursors.Wait : null);
        }

        /// <summary>
        /// Stores the result and empties all four tables. For an error it shows only the summary
        /// and the message. Otherwise it refills fields and spaces, then derives the filtered view,
        /// the breakdown and the apartments from them.
        /// </summary>
        private void ShowResult(TepResult result, System.TimeSpan elapsed)
        {
            lastResult = result;
            progressBar.IsIndeterminate = false;
            // Everything is cleared first so rows from an earlier run never mix with the new
            // result, even when the new run failed.
            fields.Clear();
            spaces.Clear();
            breakdownRows.Clear();
            apartments.Clear();
            logBox.Text = (result.Summary ?? Localization.Messages.e());
            // On error the tables stay empty and the status text shows the message in
            // SelectedForegroundBrush. It returns before reaching the normal status colour below.
            if (result.HasError)
            {
                Logger.AppendLine(Localization.Messages.kl() + result.ErrorMessage);
                SetBusy(false, result.ErrorMessage);
                statusText.Foreground = ControlFactory.SelectedForegroundBrush;
                return;
            }
            foreach (TepFieldRow field in result.Fields)
            {
                fields.Add(field);
            }
            foreach (TepSpaceRow space in result.Spaces)
            {
                spaces.Add(space);
            }
            // These three read from the spaces collection, so they must run after it is filled.
            ApplySpaceFilter();
            RefreshBreakdown();
            UpdateApartments(result);
            // Matches each result source to an existing row by key, ignoring case. The per-source
            // counts and status are copied onto the rows already in the grid, so the user's
            // Include ticks are kept.
            foreach (TepSource row in sources)
            {
                TepSource match = result.Sources.FirstOrDefault(source => string.Equals(source.Key, row.Key, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    row.SpaceCount = match.SpaceCount;
                    row.Fno = match.Fno;
                    row.Status = match.Status;
                }
            }
            sourcesGrid.Items.Refresh();
            statusText.Foreground = ControlFactory.TextBrush;
            // The final status shows the elapsed seconds, the space totals and the number of
            // fields that would be written (Write and CanWrite both true).
            SetBusy(false, string.Format(CultureInfo.CurrentCulture,
                            Localization.Messages.kM(),
                            elapsed.TotalSeconds, result.SpacesTotal, result.SpacesCounted, result.SpacesNoArea,
                            fields.Count(field => field.Write && field.CanWrite)));
            Logger.AppendLine(string.Format(CultureInfo.InvariantCulture, Localization.Messages.km(), elapsed.TotalSeconds, result.SpacesTotal, result.SpacesCounted));
            // Brings the fields tab (index 0) to the front after a successful run.
            tabs.SelectedIndex = 0;
        }

        /// <summary>
        /// Rebuilds the filter on the default view of spaces, which is the view spacesGrid shows,
        /// and refreshes it.
        /// </summary>
        private void ApplySpaceFilter()
        {
            ICollectionView view = System.Windows.Data.CollectionViewSource.GetDefaultView(spaces);
            if (view == null)
            {
                return;
            }
            // mode and text are captured when the filter is built, not read on each test. That is
            // why changes to the combo and the search box each call this method again.
            int mode = spaceFilterCombo.SelectedIndex;
            string text = (spaceSearchBox.Text ?? Localization.Messages.e()).Trim();
            // A row passes when it fits the mode and, if text is not empty, when any text column
            // contains text, ignoring case under the current culture. The element id is matched as
            // invariant digits, so "12" matches 31245.
            view.Filter = (object item) => item is TepSpaceRow row
                && (mode != 1 || row.Counted)
                && (mode != 2 || !row.Counted)
                && (mode != 3 || row.Note.Length != 0)
                && (text.Length == 0
                    || ContainsText(row.Name, text) || ContainsText(row.RusName, text) || ContainsText(row.Source, text)
                    || ContainsText(row.Category, text) || ContainsText(row.Fno, text) || ContainsText(row.GroupType, text)
                    || ContainsText(row.GroupNumber, text) || ContainsText(row.MsskName, text) || ContainsText(row.MsskCode, text)
                    || ContainsText(row.Hits, text) || ContainsText(row.Kind, text) || ContainsText(row.Object, text)
                    || ContainsText(row.Subobject, text) || ContainsText(row.Floor, text) || ContainsText(row.Note, text)
                    || row.ElementId.ToString(CultureInfo.InvariantCulture).Contains(text));
            // Refresh forces the view to test every row again against the new predicate.
            view.Refresh();
        }

        /// <summary>
        /// Refills the apartment parameter list, rebuilds the apartment rows from the result's
        /// spaces using the selected area mode, and shows bucket totals and a hint.
        /// </summary>
        private void UpdateApartments(TepResult result)
        {
            FillApartmentParams(result.RoomParams);
            apartments.Clear();
            // Apartments are built from result.Spaces, not from the filtered view, so the space
            // filter never changes the apartment table.
            List<TepApartmentRow> apartmentRows = ApartmentAggregator.BuildApartments(result.Spaces, apartmentAreaModeCombo.SelectedIndex == 1);
            foreach (TepApartmentRow apartment in apartmentRows)
            {
                apartments.Add(apartment);
            }
            // The bucket counts feed the summary, which shows their total and then each of the
            // first three buckets with its name.
            int[] bucketCounts = ApartmentAggregator.CountByAreaBucket(apartmentRows);
            apartmentSummaryText.Text = string.Format(CultureInfo.CurrentCulture, Localization.Messages.kN(), bucketCounts.Sum(), ApartmentAggregator.BucketNames[0], bucketCounts[0], ApartmentAggregator.BucketNames[1], bucketCounts[1], ApartmentAggregator.BucketNames[2], bucketCounts[2]);
            int count = ApartmentAggregator.CountUnassignedSpaces(result.Spaces);
            // With no apartments built, the hint shows one message. Otherwise it shows a message
            // plus the space-based count when that count is positive, and is left blank when it is
            // zero.
            apartmentHintText.Text = ((apartmentRows.Count == 0) ? Localization.Messages.kO() : ((count > 0) ? (Localization.Messages.kn() + count.ToString(CultureInfo.CurrentCulture)) : Localization.Messages.e()));
        }

        /// <summary>Заполняет список параметров номера квартиры, сохраняя выбранное значение.</summary>
        private void FillApartmentParams(System.Collections.Generic.List<string> names)
        {
            // The selection must be saved before ItemsSource is replaced, because replacing it
            // clears the current selection.
            string selected = apartmentParamCombo.SelectedItem as string; // запоминается выбранное значение
            // The fixed entry from KM() always comes first. GetApartmentParam treats it as "no
            // specific parameter".
            List<string> items = new List<string> { Localization.Messages.KM() };
            // Blank names and exact duplicates are skipped. For example, ["A", "A", " "] adds only
            // "A".
            foreach (string name in names ?? new System.Collections.Generic.List<string>())
            {
                if (!string.IsNullOrWhiteSpace(name) && !items.Contains(name, StringComparer.Ordinal))
                {
                    items.Add(name);
                }
            }
            // A previous choice that the new names lack is appended so it stays selectable. For
            // example, with "X" selected and names ["A"], the list becomes [KM(), "A", "X"].
            if (!string.IsNullOrEmpty(selected) && !items.Contains(selected, StringComparer.Ordinal))
            {
                items.Add(selected);
            }
            apartmentParamCombo.ItemsSource = items;
            // Setting SelectedItem raises SelectionChanged once wired, which calls
            // ShowApartmentHint.
            apartmentParamCombo.SelectedItem = string.IsNullOrEmpty(selected) ? Localization.Messages.KM() : selected;
        }

        /// <summary>Имя выбранного в расчёте параметра квартиры; пустая строка — автоматическое определение.</summary>
        private string GetApartmentParam()
        {
            // Any choice other than the KM() entry is returned as is. The KM() entry or no
            // selection gives Localization.Messages.e().
            string selected = apartmentParamCombo.SelectedItem as string;
            return (!string.IsNullOrEmpty(selected) && selected != Localization.Messages.KM()) ? selected : Localization.Messages.e();
        }
        #endregion

        #region Вкладка «Квартиры»
        /// <summary>Обновляет подсказку у параметров квартир, если расчёт уже выполнен.</summary>
        private void ShowApartmentHint()
        {
            // Before the first successful calculation spaces is empty, so no hint is shown.
            // Changing the parameter or area mode does not rebuild the apartments table; the new
            // choice reaches the calculation only through TepOptions on the next run.
            if (spaces.Count == 0)
            {
                return;
            }
            apartmentHintText.Text = Localization.Messages.ko();
        }
        #endregion

        #region Вкладка «Поэтажная ведомость»
        /// <summary>
        /// Rebuilds the breakdown rows from the current spaces with the selected mode. With no
        /// spaces, the table is just left empty.
        /// </summary>
        private void RefreshBreakdown()
        {
            breakdownRows.Clear();
            if (spaces.Count == 0)
            {
                return;
            }
            // The combo index is cast straight to TepBreakdownMode, so the item order in BuildTabs
            // must follow the enum order. Max(0) turns the -1 of an empty selection into mode 0.
            TepBreakdownMode mode = (TepBreakdownMode)System.Math.Max(0, breakdownModeCombo.SelectedIndex);
            foreach (TepBreakdownRow row in TepBreakdownBuilder.BuildBreakdown(spaces, mode))
            {
                breakdownRows.Add(row);
            }
        }

        /// <summary>
        /// Null or empty values never match. Otherwise the match is a substring search that ignores
        /// case under the current culture.
        /// </summary>
        private static bool ContainsText(string value, string search)
        {
            return !string.IsNullOrEmpty(value) && value.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }
        #endregion

        #region Записать в файл ИДС 
        /// <summary>
        /// Needs a loaded rules file and a result with fields. It writes the numeric value of each
        /// ticked, writable field into the XML, after a Yes/No/Cancel choice between overwriting
        /// with a backup and saving a copy.
        /// </summary>
        private void WriteToProjectFile()
        {

            if (projectFile == null)
            {
                ShowMessage(Localization.Messages.kP());
                return;
            }
            if (lastResult == null || fields.Count == 0)
            {
                ShowMessage(Localization.Messages.kp());
                return;
            }

            // Fields without a numeric value are skipped even when ticked.
            List<TepFieldRow> fieldsToWrite = fields.Where(field => field.Write && field.CanWrite && field.Numeric.HasValue).ToList();
            if (fieldsToWrite.Count == 0)
            {
                ShowMessage(Localization.Messages.kQ());
                return;
            }

            // The confirmation text lists each tag with its current XML value, or a placeholder
            // when empty, and the new value. It is formatted with the same FormatNumber and
            // Decimals as the value written later.
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendLine(Localization.Messages.kq());
            stringBuilder.AppendLine();
            foreach (TepFieldRow field in fieldsToWrite)
            {
                stringBuilder.AppendLine(string.Format(CultureInfo.CurrentCulture,
                Localization.Messages.kR(),
                field.XmlTag, (string.IsNullOrEmpty(field.XmlValue) ? Localization.Messages.kr() : field.XmlValue), ReportFields.FormatNumber(field.Numeric.Value, field.Decimals)));
            }
            stringBuilder.AppendLine();
            stringBuilder.AppendLine(Localization.Messages.kS() + projectFile.FilePath);
            stringBuilder.AppendLine();
            stringBuilder.AppendLine(Localization.Messages.ks());
            stringBuilder.AppendLine(Localization.Messages.kT());
            // Yes overwrites the loaded file after a backup. No asks for a new file. Cancel stops
            // without changing anything.
            MessageBoxResult answer = System.Windows.MessageBox.Show(this, stringBuilder.ToString(), Localization.Messages.kt(), MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (answer == MessageBoxResult.Cancel)
            {
                return;
            }

            string targetPath = projectFile.FilePath;
            string backupPath = null;
            // The save dialog opens in the folder of the current file when that folder exists.
            if (answer == MessageBoxResult.No)
            {
                Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = Localization.Messages.kU(),
                    Filter = Localization.Messages.ku(),
                    FileName = Path.GetFileNameWithoutExtension(projectFile.FilePath) + Localization.Messages.kV()
                };
                string folder = GetExistingDirectory(projectFile.FilePath);
                if (folder != null)
                {
                    saveFileDialog.InitialDirectory = folder;
                }
                // A null or false dialog result both count as a refusal: `!null ?? true` gives
                // true, `!false` gives true, and only a true result goes on.
                if (!saveFileDialog.ShowDialog(this) ?? true)
                {
                    return;
                }
                targetPath = saveFileDialog.FileName;
            }

            try
            {
                // A backup is made only when overwriting. For "save as", backupPath stays null and
                // the status message omits the backup name.
                if (answer == MessageBoxResult.Yes)
                {
                    backupPath = projectFile.Backup();
                }
                foreach (TepFieldRow field in fieldsToWrite)
                {
                    string value = ReportFields.FormatNumber(field.Numeric.Value, field.Decimals);
                    // A tag that SetValue rejects gets a failure status and keeps its old
                    // XmlValue. The remaining fields are still written and the file is still
                    // saved.
                    if (!projectFile.SetValue(field.XmlTag, value))
                    {
                        field.Status = Localization.Messages.kv();
                        continue;
                    }
                    field.XmlValue = value;
                    field.Delta = Localization.Messages.BD();
                    field.Status = Localization.Messages.dL();
                }
                // Values are set in memory first and written to disk once, to targetPath.
                projectFile.Save(targetPath);
                // The path box now shows the written file. The next run compares this text with
                // projectFile.FilePath and reloads the file when they differ.
                xmlPathBox.Text = targetPath;
                fieldsGrid.Items.Refresh();
                statusText.Foreground = ControlFactory.HoverBrush;
                statusText.Text = string.Format(CultureInfo.CurrentCulture,
                Localization.Messages.kW(),
                fieldsToWrite.Count, targetPath, (backupPath != null) ? (Localization.Messages.kw() + Path.GetFileName(backupPath)) : Localization.Messages.e());
                Logger.AppendLine(string.Format(CultureInfo.InvariantCulture, Localization.Messages.kX(), fieldsToWrite.Count, targetPath, backupPath ?? Localization.Messages.ck()));
            }
            catch (System.Exception ex)
            {
                Logger.AppendException(Localization.Messages.kx(), ex);
                ShowMessage(Localization.Messages.kY() + ex.Message);
            }
        }
        #endregion

        #region Выбрать в Revit
        /// <summary>
        /// Selects in the active document the elements behind the selected space rows. Rows from
        /// other sources are only counted, not selected.
        /// </summary>
        private void SelectInRevit()
        {
            List<TepSpaceRow> selectedRows = spacesGrid.SelectedItems.Cast<TepSpaceRow>().ToList();
            if (selectedRows.Count == 0)
            {
                return;
            }
            // A row counts as another source's when its Source differs ordinally from
            // documentTitle. Their number is shown in the status text.
            List<TepSpaceRow> otherSourceRows = selectedRows
                .Where(row => !string.Equals(row.Source, documentTitle, StringComparison.Ordinal))
                .ToList();
            // Distinct collapses rows that share an element id, so each element is selected once.
            List<long> elementIds = selectedRows.Except(otherSourceRows).Select(row => row.ElementId).Distinct().ToList();
            if (elementIds.Count == 0)
            {
                statusText.Text = Localization.Messages.ky();
                return;
            }
            // The ids are turned into Revit ElementIds inside the delegate and checked against the
            // document there. The status text is updated through Dispatcher.Invoke.
            dataSource.Enqueue(delegate (UIApplication app)
            {
                UIDocument activeUIDocument = app.ActiveUIDocument;
                if (activeUIDocument == null)
                {
                    return;
                }
                List<Autodesk.Revit.DB.ElementId> found = new List<Autodesk.Revit.DB.ElementId>();
                foreach (long id in elementIds)
                {
                    Autodesk.Revit.DB.ElementId elementId;
                    // An id that ElementIdConverter.ToElementId cannot convert is skipped silently.
                    try
                    {
                        elementId = ElementIdConverter.ToElementId(id);
                    }
                    catch
                    {
                        continue;
                    }
                    // Invalid ids and ids with no element in the document are dropped, so the
                    // selection holds only elements that exist.
                    if (elementId != Autodesk.Revit.DB.ElementId.InvalidElementId && activeUIDocument.Document.GetElement(elementId) != null)
                    {
                        found.Add(elementId);
                    }
                }
                // The selection and status change only when at least one element was found.
                if (found.Count != 0)
                {
                    activeUIDocument.Selection.SetElementIds(found);
                    Dispatcher.Invoke(() => statusText.Text = string.Format(CultureInfo.CurrentCulture,
                        Localization.Messages.aRG(),
                        found.Count,
                        otherSourceRows.Count > 0 ? Localization.Messages.aRg() + otherSourceRows.Count : Localization.Messages.e()));
                }
            });
        }
        #endregion

        #region Отчёт
        /// <summary>Сохраняет таблицы полей, помещений и поэтажной ведомости; при включённом флажке — ещё и отчёт по разделам.</summary>
        private void ExportReport()
        {
            // Three tables are written: fields to the chosen file, and spaces and the breakdown to
            // sibling files that share its folder, base name and extension.
            if (lastResult == null || fields.Count == 0)
            {
                ShowMessage(Localization.Messages.kp());
                return;
            }
            Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = Localization.Messages.kZ(),
                Filter = Localization.Messages.dO(),
                FileName = Localization.Messages.kz() + System.DateTime.Now.ToString(Localization.Messages.dP(),
                CultureInfo.InvariantCulture) + Localization.Messages.dp(),
            };
            if (!saveFileDialog.ShowDialog(this) ?? true)
            {
                return;
            }

            try
            {
                // For example, a chosen "D:\out\tep.ext" gives folder "D:\out" and base "tep". The
                // spaces file is "tep" + LA() + ".ext" in that same folder.
                string folder = Path.GetDirectoryName(saveFileDialog.FileName) ?? Localization.Messages.e();
                string baseName = Path.GetFileNameWithoutExtension(saveFileDialog.FileName);
                string extension = Path.GetExtension(saveFileDialog.FileName);
                // A name typed without an extension gets the default dp() extension for the
                // sibling files. The main file keeps the name exactly as chosen.
                if (string.IsNullOrEmpty(extension))
                {
                    extension = Localization.Messages.dp();
                }

                // The full spaces collection is exported, not the filtered view, so the file
                // always holds every space of the last run.
                TableExporter.ExportFieldRows(saveFileDialog.FileName, fields);
                TableExporter.ExportSpaceRows(Path.Combine(folder, baseName + Localization.Messages.LA() + extension), spaces);
                TableExporter.ExportBreakdownRows(Path.Combine(folder, baseName + Localization.Messages.La() + extension), breakdownRows);
                string status = Localization.Messages.LB() + saveFileDialog.FileName;
                // The section report is written only when the checkbox is ticked, and its file
                // name is added to the status message.
                if (sectionReportCheck.IsChecked ?? false)
                {
                    string sectionReportPath = Path.Combine(folder, baseName + Localization.Messages.Lb());
                    WriteSectionReport(sectionReportPath);
                    status = status + Localization.Messages.LC() + Path.GetFileName(sectionReportPath);
                }
                statusText.Foreground = ControlFactory.TextBrush;
                statusText.Text = status;
            }
            catch (System.Exception ex)
            {
                // Any failure during export is shown in a message box. Files written before the
                // failure stay on disk.
                ShowMessage(Localization.Messages.Lc() + ex.Message);
            }
        }

        /// <summary>Сохраняет таблицу параметров в выбранный файл.</summary>
        private void ExportParameters()
        {
            // Needs fields from a calculation. It writes the parameter table to the chosen file
            // and lists in the status any names returned by GetMissingNames.
            if (fields.Count == 0)
            {
                ShowMessage(Localization.Messages.kp());
                return;
            }

            Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = Localization.Messages.LD(),
                Filter = Localization.Messages.Ld(),
                FileName = Localization.Messages.LE() + System.DateTime.Now.ToString(Localization.Messages.Gl(), CultureInfo.InvariantCulture) + Localization.Messages.Le(),
            };
            if (!saveFileDialog.ShowDialog(this) ?? true)
            {
                return;
            }

            try
            {
                ParameterExporter.WriteReport(saveFileDialog.FileName, fields);
                List<string> missingNames = ParameterExporter.GetMissingNames(ParameterExporter.FillNumericValues(fields));
                string status = Localization.Messages.LF() + saveFileDialog.FileName;
                // The returned names are joined into the status message only when there are any.
                if (missingNames.Count > 0)
                {
                    status = status + Localization.Messages.Lf() + string.Join(Localization.Messages.eG(), missingNames);
                }
                statusText.Foreground = ControlFactory.TextBrush;
                statusText.Text = status;
            }
            catch (System.Exception ex)
            {
                ShowMessage(Localization.Messages.LG() + ex.Message);
            }
        }

        /// <summary>Записывает отчёт по разделам в указанный файл.</summary>
        private void WriteSectionReport(string path)
        {
            // Builds the report from all current spaces. The title carries the current time and
            // the document title, or a fallback text when the title is empty.
            SectionReportBuilder builder = SectionReportBuilder.Build(spaces);
            string title = string.Format(CultureInfo.CurrentCulture,
            Localization.Messages.Lg(),
            System.DateTime.Now, string.IsNullOrEmpty(documentTitle) ? Localization.Messages.cj() : documentTitle);
            builder.WriteWorksheet(path, title);
            Logger.AppendLine(string.Format(CultureInfo.InvariantCulture, Localization.Messages.LH(), builder.Columns.Count, builder.Rows.Count, path));
        }
        #endregion

        #region Открытие папок
        /// <summary>Открывает папку выбранного файла правил.</summary>
        private void OpenRulesFolder()
        {
            // Shows an error and returns when the path box is empty or the file does not exist.
            string rulesPath = xmlPathBox.Text.Trim();
            if (rulesPath.Length == 0 || !File.Exists(rulesPath))
            {
                ShowMessage(Localization.Messages.Lh());
                return;
            }
            // A non-null return is an error text from PathOpener, which is shown to the user.
            string error = PathOpener.OpenContainingFolder(rulesPath);
            if (error != null)
            {
                ShowMessage(Localization.Messages.LI() + error);
            }
        }

        /// <summary>Открывает папку журнала.</summary>
        private void OpenLogFolder()
        {
            // The log folder is opened only when the log file already exists. Otherwise its
            // expected path is shown.
            string logPath = Logger.GetLogPath();
            if (!File.Exists(logPath))
            {
                ShowMessage(Localization.Messages.Li() + logPath);
                return;
            }
            string error = PathOpener.OpenContainingFolder(logPath);
            if (error != null)
            {
                ShowMessage(Localization.Messages.du() + error);
            }
        }

        private void OpenPath(string path)
        {
            // A non-null return is an error text, which is prefixed and shown. Null means the path
            // was opened.
            string error = PathOpener.OpenInDefaultApp(path);
            if (error != null)
            {
                ShowMessage(Localization.Messages.Lj() + error);
            }
        }
        #endregion

        #region Заполнение параметра
        /// <summary>Открывает диалог заполнения параметра в модели.</summary>
        private void ShowFillDialog()
        {
            // The dialog gets the parameter name resolved from the mapping file and
            // RunParameterUpdate as the callback that does the model change.
            if (dataSource == null)
            {
                return;
            }
            // ShowDialog is modal, so this window stays blocked until the fill dialog closes.
            ResultDialog dialog = new ResultDialog(this, ResolveParameterName(), RunParameterUpdate);
            dialog.ShowDialog();
        }

        /// <summary>Имя параметра из файла соответствий либо значение по умолчанию.</summary>
        private string ResolveParameterName()
        {
            // Tries two keys in order in the mapping file and returns the first non-blank value,
            // trimmed. With no file, no match, or any read error, it returns the default GU().
            string mappingPath = (mappingPathBox.Text ?? Localization.Messages.e()).Trim();
            try
            {
                if (mappingPath.Length > 0 && File.Exists(mappingPath))
                {
                    ValueMap map = MappingLoader.Load(mappingPath);
                    string[] keys = new string[2] { Localization.Messages.Gu(), Localization.Messages.LJ() };
                    foreach (string key in keys)
                    {
                        string value = MappingLoader.Lookup(Localization.Messages.GU(), map, key, null);
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            return value.Trim();
                        }
                    }
                }
            }
            catch
            {
            }
            return Localization.Messages.GU();
        }

        /// <summary>Выполняет обновление параметра в контексте Revit и передаёт результат.</summary>
        private void RunParameterUpdate(ParameterFiller.UpdateRequest request, System.Action<ParameterFiller.UpdateResult> callback)
        {
            // Exceptions from UpdateParameter become an UpdateResult with an error message, so
            // callback is always invoked exactly once, from inside the delegate.
            dataSource.Enqueue(delegate (UIApplication app)
            {
                ParameterFiller.UpdateResult result;
                try
                {
                    result = ParameterFiller.UpdateParameter(app, request);
                }
                catch (System.Exception ex)
                {
                    result = new ParameterFiller.UpdateResult
                    {
                        ErrorMessage = Localization.Messages.agx() + ex.Message
                    };
                    Logger.AppendLine(Localization.Messages.aRH() + ex.Message);
                }
                callback(result);
            });
        }
        #endregion

        #region Обработчики
        /// <summary>
        /// Each click handler below only forwards to the matching action method, so a button's
        /// behaviour is changed in that method.
        /// </summary>
        private void OnIncludeAllClick(object sender, RoutedEventArgs e)
        {
            SetAllSourcesIncluded(true);
        }

        private void OnExcludeAllClick(object sender, RoutedEventArgs e)
        {
            SetAllSourcesIncluded(false);
        }

        private void OnLoadSourcesClick(object sender, RoutedEventArgs e)
        {
            LoadSources();
        }

        private void OnRunClick(object sender, RoutedEventArgs e)
        {
            RunCalculation();
        }

        private void OnWriteClick(object sender, RoutedEventArgs e)
        {
            WriteToProjectFile();
        }

        private void OnOpenRulesFolderClick(object sender, RoutedEventArgs e)
        {
            OpenRulesFolder();
        }

        private void OnExportReportClick(object sender, RoutedEventArgs e)
        {
            ExportReport();
        }

        private void OnExportParametersClick(object sender, RoutedEventArgs e)
        {
            ExportParameters();
        }

        private void OnFillParameterClick(object sender, RoutedEventArgs e)
        {
            ShowFillDialog();
        }

        private void OnOpenLinkClick(object sender, RoutedEventArgs e)
        {
            OpenPath(Localization.Messages.LL());
        }

        private void OnOpenLogClick(object sender, RoutedEventArgs e)
        {
            OpenLogFolder();
        }

        private void OnSpacesDoubleClick(object sender, MouseButtonEventArgs e)
        {
            SelectInRevit();
        }

        private void OnSpaceFilterChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplySpaceFilter();
        }

        private void OnSpaceSearchChanged(object sender, TextChangedEventArgs e)
        {
            ApplySpaceFilter();
        }

        private void OnBreakdownModeChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshBreakdown();
        }

        /// <summary>
        /// Both apartment combos only refresh the hint. The apartment table itself changes only
        /// after the next calculation.
        /// </summary>
        private void OnApartmentParamChanged(object sender, SelectionChangedEventArgs e)
        {
            ShowApartmentHint();
        }

        private void OnApartmentAreaModeChanged(object sender, SelectionChangedEventArgs e)
        {
            ShowApartmentHint();
        }

        /// <summary>
        /// Settings are saved on every close, whatever the window's state at that moment.
        /// </summary>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            SaveSettings();
        }

        /// <summary>
        /// Loads the saved rules file on first show, but only when nothing is loaded yet and the
        /// path still exists on disk.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (projectFile == null && !string.IsNullOrWhiteSpace(xmlPathBox.Text) && File.Exists(xmlPathBox.Text))
            {
                LoadProjectFile(xmlPathBox.Text);
            }
        }
        #endregion

        #region Проводник
        /// <summary>
        /// Returns the chosen file, or null when the dialog is cancelled. The dialog opens in the
        /// folder of the current path when that folder exists.
        /// </summary>
        private string BrowseForFile(string filter, string currentPath)
        {
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog { Filter = filter };
            string folder = GetExistingDirectory(currentPath);
            if (folder != null)
            {
                openFileDialog.InitialDirectory = folder;
            }
            if (!openFileDialog.ShowDialog(this) ?? true)
            {
                return null;
            }
            return openFileDialog.FileName;
        }

        /// <summary>
        /// Accepts a folder or a file path and returns the folder only when it exists. Blank input,
        /// a missing folder or an invalid path that makes the Path or Directory calls throw all
        /// give null.
        /// </summary>
        private static string GetExistingDirectory(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    return null;
                }
                // For a file path "C:\a\b.xml" this tries "C:\a". For an existing folder "C:\a" it
                // returns that folder itself.
                string folder = (Directory.Exists(path) ? path : Path.GetDirectoryName(path));
                return Directory.Exists(folder) ? folder : null;
            }
            catch
            {
                return null;
            }
        }
        #endregion

        #region Сообщения
        /// <summary>
        /// An owned message box needs a shown owner window. Before Loaded fires, for example when
        /// an error comes back from the constructor's LoadSources, the box is shown without an
        /// owner.
        /// </summary>
        private void ShowMessage(string message)
        {
            if (IsLoaded)
            {
                System.Windows.MessageBox.Show(this, message, Localization.Messages.hp(), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                System.Windows.MessageBox.Show(message, Localization.Messages.hp(), MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        #endregion

        #region Выбор файлов
        /// <summary>
        /// Picking a file loads it at once, so the rules info text and any load error appear right
        /// away.
        /// </summary>
        private void BrowseRulesFile()
        {
            string path = BrowseForFile(Localization.Messages.LK(), xmlPathBox.Text);
            if (path != null)
            {
                xmlPathBox.Text = path;
                LoadProjectFile(path);
            }
        }

        /// <summary>
        /// The mapping file is only stored in the box here. RunCalculation checks that it exists
        /// and uses it on the next run.
        /// </summary>
        private void BrowseMappingFile()
        {
            string path = BrowseForFile(Localization.Messages.Lk(), mappingPathBox.Text);
            if (path != null)
            {
                mappingPathBox.Text = path;
            }
        }
        #endregion
    }
}
