/*
 * Runs a window over the open model that scans its areas and boundary lines, lists them in two
 * grids, lets the user check rows, and then repairs the checked items, previews that repair, or
 * exports a report of the scan. The fields _opts, _scan, _areaRows and _lineRows are shared by
 * every handler. The window copies the form's settings into _opts before each scan and repair. A
 * scan rebuilds the rows, and the filter only narrows what the area grid shows. All work runs on
 * the UI thread, so progress callbacks pump the dispatcher to let the window repaint.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Text;
using App.Ui;
using BelvaRa.Core;
using Microsoft.Win32;

namespace BelvaRa.UI
{
    /// <summary>Главное окно — проверка качества зон.</summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// _uidoc drives selection and zooming in the view, and _doc is used for element lookups
        /// and is handed to the analyzer and the repair.
        /// </summary>
        private readonly UIDocument _uidoc;
        private readonly Document _doc;
        /// <summary>
        /// Loaded once here and written back from the form before each scan and repair, but saved
        /// to storage only by Close_Click.
        /// </summary>
        private readonly FixOptions _opts;

        /// <summary>
        /// Stays null until the first scan succeeds, which is why UpdateTotals, Export_Click and
        /// the before/after counts in Fix test it.
        /// </summary>
        private ScanResult _scan;                       // последний результат сканирования
        /// <summary>
        /// Holds every area row in sorted order; the grid gets a filtered copy of the same row
        /// objects, so a check set on a hidden row survives filtering and is still read by Fix.
        /// </summary>
        private List<AreaRow> _areaRows = new List<AreaRow>();
        private List<LineRow> _lineRows = new List<LineRow>();

        public MainWindow(UIDocument uidoc)
        {
            App.Dialogs.Theme.Apply(this);
            InitializeComponent();
            ContentHost.Content = App.Dialogs.Theme.Header(StringTable.StringEntry611(), StringTable.StringEntry612());
            _uidoc = uidoc;
            _doc = uidoc.Document;
            _opts = FixOptions.Load();
            // Must run after FixOptions.Load and before any ReadSettingsFromForm; otherwise the
            // form's default control values would overwrite the stored options.
            LoadSettings();
            VersionText.Text = StringTable.StringEntry613() + LicenseManager.PluginVersion();

            // Сканирование сразу после открытия окна.
            Loaded += (s, e) => Scan();
        }

        #region Сканирование
        /// <summary>
        /// Reads the form first so the scan uses the values currently typed. If the analyzer
        /// throws, the previous result and rows stay in place and only a dialog appears.
        /// </summary>
        private void Scan()
        {
            ReadSettingsFromForm();
            SetBusy(true, StringTable.StringEntry614());
            try
            {
                _scan = AreaAnalyzer.Scan(_doc, _opts,
                    (status, done, total) => SetWork(status, done, total));
                // Sort key: Broken → 0, Warning → 1, any other status → 2, then scheme, level and
                // number. Numbers compare as culture-aware strings, so "10" sorts before "9".
                _areaRows = _scan.Areas
                    .OrderBy(a => a.Status == AreaStatus.Broken ? 0 : (a.Status == AreaStatus.Warning ? 1 : 2))
                    .ThenBy(a => a.SchemeName)
                    .ThenBy(a => a.LevelName)
                    .ThenBy(a => a.Number, StringComparer.CurrentCulture)
                    .Select(a => new AreaRow(a))
                    .ToList();
                // Line rows keep the analyzer's order and are bound directly, unfiltered.
                _lineRows = _scan.Lines.Select(l => new LineRow(l)).ToList();
                LineGrid.ItemsSource = _lineRows;
                ApplyAreaFilter();
                UpdateTotals();
            }
            catch (Exception ex)
            {
                TaskDialog.Show(StringTable.StringEntry608(), StringTable.StringEntry615() + ex.Message);
            }
            finally
            {
                // Runs even after a failure, so the buttons are always re-enabled.
                SetBusy(false, StringTable.StringEntry616());
            }
        }

        /// <summary>Показать ход операции в строке состояния.</summary>
        private void SetWork(string status, int done, int total)
        {
            // With total = 0 only the status text is shown. Maximum is clamped to at least 1, so a
            // zero total never becomes the bar's maximum.
            StatusText.Text = total > 0 ? string.Format(StringTable.StringEntry617(), status, done, total) : status;
            ScanProgressBar.Maximum = Math.Max(total, 1);
            ScanProgressBar.Value = done;
            DoEvents();
        }

        /// <summary>Дать окну перерисоваться во время долгой операции.</summary>
        private void DoEvents()
        {
            // Invoking an empty action at Background priority blocks until the dispatcher has
            // processed the higher-priority work already queued, such as layout, rendering and
            // input, which lets the window repaint mid-operation.
            Dispatcher.Invoke(new Action(() => { }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Because DoEvents also lets clicks through during long work, the action buttons are
        /// disabled while busy; the filters and the close button are not touched here.
        /// </summary>
        private void SetBusy(bool busy, string status)
        {
            ScanProgressBar.Visibility = busy ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            StatusText.Text = status;
            ScanButton.IsEnabled = ApplyFixButton.IsEnabled = PreviewButton.IsEnabled = !busy;
            ImportBcfButton.IsEnabled = SelectAllButton.IsEnabled = ClearSelectionButton.IsEnabled = !busy;
            ShowSelectedButton.IsEnabled = ExportButton.IsEnabled = !busy;
            DoEvents();
        }

        private void UpdateTotals()
        {
            // Counts come from the full scan, not from the filtered grid, so the summary does not
            // change when a filter is applied.
            if (_scan == null) return;
            int broken = _scan.Areas.Count(a => a.Status == AreaStatus.Broken);
            int warn = _scan.Areas.Count(a => a.Status == AreaStatus.Warning);
            SummaryText.Text = string.Format(StringTable.StringEntry618(),
                _scan.TotalAreas, broken, warn, _scan.Lines.Count);
        }

        // ---------------- фильтры ----------------
        private static bool Contains(string value, string f)
        {
            // A null or empty field never matches; the match is a case-insensitive substring test
            // under the current culture.
            return !string.IsNullOrEmpty(value) &&
                   value.IndexOf(f, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        private void ApplyAreaFilter()
        {
            string f = (FilterTextBox.Text ?? StringTable.StringEntry9()).Trim();
            bool showIssues = FilterIssuesCheckBox.IsChecked == true;
            bool showBroken = FilterBrokenCheckBox.IsChecked == true;
            IEnumerable<AreaRow> q = _areaRows;
            // The "broken" checkbox wins over the "issues" checkbox; with both ticked, only Broken
            // rows remain.
            if (showBroken) q = q.Where(r => r.Diag.Status == AreaStatus.Broken);
            else if (showIssues) q = q.Where(r => r.Diag.Status != AreaStatus.Ok);
            // A blank or whitespace-only filter text adds no condition; otherwise a row passes if
            // any of the six text fields contains it.
            if (f.Length > 0)
                q = q.Where(r => Contains(r.Name, f) || Contains(r.Number, f) ||
                                 Contains(r.Scheme, f) || Contains(r.Level, f) ||
                                 Contains(r.IdText, f) || Contains(r.Summary, f));
            // Materialised into a new list, so the grid holds a snapshot of the same row objects
            // that _areaRows owns.
            AreaGrid.ItemsSource = q.ToList();
        }

        private void AreaFilter_TextChanged(object sender, TextChangedEventArgs e) { ApplyAreaFilter(); }

        private void FilterChanged(object sender, RoutedEventArgs e) { ApplyAreaFilter(); }

        #endregion

        #region Выделение и навигация

        private void Scan_Click(object sender, RoutedEventArgs e) { Scan(); }

        private void SelectBroken_Click(object sender, RoutedEventArgs e)
        {
            // Checks every non-Ok area, warnings included, and unchecks Ok areas. Every line row
            // is checked unconditionally.
            foreach (var r in _areaRows) r.IsChecked = r.Diag.Status != AreaStatus.Ok;
            foreach (var l in _lineRows) l.IsChecked = true;
            StatusText.Text = string.Format(StringTable.StringEntry619(), _areaRows.Count(r => r.IsChecked));
        }

        private void SelectNone_Click(object sender, RoutedEventArgs e)
        {
            foreach (var r in _areaRows) r.IsChecked = false;
            foreach (var l in _lineRows) l.IsChecked = false;
            StatusText.Text = StringTable.StringEntry620();
        }

        /// <summary>
        /// Affects only the rows the filter currently shows. Rows hidden by the filter keep their
        /// previous check.
        /// </summary>
        private void AreaHeader_Click(object sender, RoutedEventArgs e)
        {
            var cb = sender as CheckBox;
            bool on = cb != null && cb.IsChecked == true;
            var rows = AreaGrid.ItemsSource as IEnumerable<AreaRow>;
            if (rows == null) return;
            foreach (var r in rows) r.IsChecked = on;
        }

        private void LineHeader_Click(object sender, RoutedEventArgs e)
        {
            var cb = sender as CheckBox;
            bool on = cb != null && cb.IsChecked == true;
            // Unlike the area header, this sets every line row, since the line grid is never
            // filtered.
            foreach (var r in _lineRows) r.IsChecked = on;
        }

        private void AreasGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var r = AreaGrid.SelectedItem as AreaRow;
            // Clears the details list when nothing is selected.
            AreaDetailsList.ItemsSource = r == null ? null : r.Details;
        }

        private void AreasGrid_DoubleClick(object sender, MouseButtonEventArgs e) { Locate(); }

        private void LinesGrid_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            var r = LineGrid.SelectedItem as LineRow;
            if (r != null) ShowElements(new List<ElementId> { r.Diag.LineId });
        }

        private void Locate_Click(object sender, RoutedEventArgs e) { Locate(); }

        /// <summary>
        /// Tab index 1 is treated as the lines tab. For an area, the culprits of its findings are
        /// collected, duplicates are skipped, and only elements that resolve to ModelCurve are
        /// kept. Example: two findings that both name curve 7 yield one id.
        /// </summary>
        private void Locate()
        {
            // На вкладке линий — показать выбранную линию.
            if (ResultTabs.SelectedIndex == 1)
            {
                var r = LineGrid.SelectedItem as LineRow;
                if (r != null) ShowElements(new List<ElementId> { r.Diag.LineId });
                return;
            }
            // Для зоны — виновные линии границ, иначе сама зона.
            var area = AreaGrid.SelectedItem as AreaRow;
            if (area == null) { StatusText.Text = StringTable.StringEntry621(); return; }

            var ids = new List<ElementId>();
            foreach (var f in area.Diag.Findings)
                foreach (var cid in f.Culprits)
                {
                    Element ce = _doc.GetElement(cid);
                    // GetElement returning null for a vanished id fails the type test, so such ids
                    // are skipped.
                    if (ce is ModelCurve && !ids.Contains(cid)) ids.Add(cid);
                }
            // The area itself is shown only when no finding points at a model curve.
            if (ids.Count == 0) ids.Add(area.Diag.AreaId);
            ShowElements(ids);
        }

        /// <summary>Выделить элементы и центрировать в видимом ракурсе.</summary>
        private void ShowElements(List<ElementId> ids)
        {
            try
            {
                // Selects first and then zooms to the same ids. Any API error is reported only in
                // the status bar.
                _uidoc.Selection.SetElementIds(ids);
                _uidoc.ShowElements(ids);
                StatusText.Text = string.Format(StringTable.StringEntry622(), ids.Count);
            }
            catch (Exception ex)
            {
                StatusText.Text = StringTable.StringEntry623() + ex.Message;
            }
        }

        #endregion

        #region Импорт BCF

        /// <summary>
        /// Reads the chosen file, stops on a read error or when it has no topics, and lets the user
        /// pick topics. It then checks every area and line row that matches a picked topic by
        /// numeric id or by UniqueId.
        /// </summary>
        private void ImportBcf_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = StringTable.StringEntry624(),
                Filter = StringTable.StringEntry625()
            };
            if (dlg.ShowDialog(this) != true) return;

            BcfSelection bcf = BcfImporter.Read(dlg.FileName);
            if (!string.IsNullOrEmpty(bcf.Error))
            {
                TaskDialog.Show(StringTable.StringEntry608(), StringTable.StringEntry626() + bcf.Error);
                return;
            }
            if (bcf.Topics.Count == 0)
            {
                TaskDialog.Show(StringTable.StringEntry608(), StringTable.StringEntry627());
                return;
            }

            var picker = new BcfDialog(bcf) { Owner = this };
            if (picker.ShowDialog() != true) return;
            List<BcfTopic> topics = picker.Selected.ToList();
            if (topics.Count == 0) return;

            int areaHits = 0;
            int lineHits = 0;
            foreach (var r in _areaRows)
            {
                Element el = _doc.GetElement(r.Diag.AreaId);
                // UniqueId is passed as null when the element no longer resolves, leaving the
                // numeric id as the only key to match.
                if (BcfImporter.Matches(topics, r.Diag.IdValue, el != null ? el.UniqueId : null))
                {
                    // Matches are only ever checked, never unchecked, so an import adds to any
                    // selection already made.
                    r.IsChecked = true;
                    areaHits++;
                }
            }
            foreach (var l in _lineRows)
            {
                Element el = _doc.GetElement(l.Diag.LineId);
                if (BcfImporter.Matches(topics, l.Diag.IdValue, el != null ? el.UniqueId : null))
                {
                    l.IsChecked = true;
                    lineHits++;
                }
            }

            // Both status filters are cleared so matched Ok rows are not hidden; the text filter
            // is left as typed.
            FilterIssuesCheckBox.IsChecked = false;
            FilterBrokenCheckBox.IsChecked = false;
            ApplyAreaFilter();
            // Reports topics picked, the sum of their Count values, and the area and line hits.
            TaskDialog.Show(StringTable.StringEntry608(), string.Format(StringTable.StringEntry628(),
                topics.Count, topics.Sum(t => t.Count), areaHits, lineHits));
            StatusText.Text = string.Format(StringTable.StringEntry629(), areaHits, lineHits);
        }

        #endregion

        #region Экспорт отчёта

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            // A report needs a scan result, so export is refused before the first successful scan.
            if (_scan == null)
            {
                TaskDialog.Show(StringTable.StringEntry608(), StringTable.StringEntry630());
                return;
            }
            var dlg = new SaveFileDialog
            {
                Title = StringTable.StringEntry631(),
                Filter = StringTable.StringEntry632(),
                FileName = StringTable.StringEntry633() + DateTime.Now.ToString(StringTable.StringEntry634())
            };
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                // The file name's suffix selects CSV output; any other name produces HTML.
                if (dlg.FileName.EndsWith(StringTable.StringEntry402(), StringComparison.OrdinalIgnoreCase)) Report.WriteCsv(dlg.FileName, _scan);
                else Report.WriteHtml(dlg.FileName, _scan);
                StatusText.Text = StringTable.StringEntry407() + dlg.FileName;
                // Opening the saved file in its default program is best-effort; a failure here
                // leaves the report written and the status unchanged.
                try { Process.Start(new ProcessStartInfo { FileName = dlg.FileName, UseShellExecute = true }); }
                catch { }
            }
            catch (Exception ex)
            {
                TaskDialog.Show(StringTable.StringEntry608(), StringTable.StringEntry409() + ex.Message);
            }
        }

        #endregion

        #region Починка

        private void FixSelected_Click(object sender, RoutedEventArgs e) { Fix(false); }

        private void DryRun_Click(object sender, RoutedEventArgs e) { Fix(true); }

        private void Fix(bool dryRun)
        {
            ReadSettingsFromForm();
            // Takes checks from the full row lists, so rows hidden by the filter are repaired as
            // well.
            List<AreaDiag> sel = _areaRows.Where(r => r.IsChecked).Select(r => r.Diag).ToList();
            List<LineDiag> selLines = _lineRows.Where(r => r.IsChecked).Select(r => r.Diag).ToList();
            if (sel.Count == 0 && selLines.Count == 0) { TaskDialog.Show(StringTable.StringEntry608(), StringTable.StringEntry635()); return; }
            // Only a real run asks for confirmation, showing the counts and the snap and gap
            // values that will be used.
            if (!dryRun)
            {
                var confirm = new TaskDialog(StringTable.StringEntry608())
                {
                    MainInstruction = string.Format(StringTable.StringEntry636(), sel.Count, selLines.Count),
                    MainContent = string.Format(StringTable.StringEntry637(),
                        _opts.SnapToleranceMm.ToString(StringTable.StringEntry638(), CultureInfo.CurrentCulture),
                        _opts.MaxGapMm.ToString(StringTable.StringEntry638(), CultureInfo.CurrentCulture)),
                    CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                    DefaultButton = TaskDialogResult.Yes
                };
                if (confirm.Show() != TaskDialogResult.Yes) return;
            }

            // DryRun is overridden for this call only and restored in finally, so the flag saved
            // on close never keeps the preview setting.
            bool oldDry = _opts.DryRun;
            _opts.DryRun = dryRun;
            SetBusy(true, dryRun ? StringTable.StringEntry640() : StringTable.StringEntry639());
            FixReport rep = null;
            try
            {
                rep = BoundaryRepair.Fix(_doc, sel, selLines, _opts,
                    (status, done, total) => SetWork(status, done, total));
            }
            catch (Exception ex)
            {
                TaskDialog.Show(StringTable.StringEntry608(), StringTable.StringEntry641() + ex.Message);
            }
            finally
            {
                _opts.DryRun = oldDry;
                SetBusy(false, StringTable.StringEntry616());
            }

            // A thrown repair leaves rep null, and the method stops without rescanning.
            if (rep == null) return;

            // Captured before rescanning, because Scan replaces _areaRows with new row objects.
            // The checks are then reapplied by numeric id; line checks are not restored.
            var repairedIds = new HashSet<long>(_areaRows.Where(r => r.IsChecked)
                                           .Select(r => r.Diag.IdValue));
            // Counted from the scan before the repair. After a preview no rescan happens, so both
            // counts match and the comparison is left out.
            int brokenBefore = _scan != null ? _scan.Areas.Count(a => a.Status == AreaStatus.Broken) : 0;
            if (!dryRun)
            {
                // Пересканировать модель и восстановить отметки.
                Scan();
                foreach (var r in _areaRows) if (repairedIds.Contains(r.Diag.IdValue)) r.IsChecked = true;
            }

            int brokenAfter = _scan != null ? _scan.Areas.Count(a => a.Status == AreaStatus.Broken) : 0;
            // The log shown is capped at 25 entries. Example: 40 entries show the first 25 plus a
            // note about the other 15.
            string logTail = string.Join(StringTable.StringEntry418(), rep.Log.Take(25));
            if (rep.Log.Count > 25) logTail += string.Format(StringTable.StringEntry642(), rep.Log.Count - 25);

            new TaskDialog(StringTable.StringEntry608())
            {
                MainInstruction = dryRun ? StringTable.StringEntry644() : StringTable.StringEntry643(),
                MainContent = rep.Headline
                              + (dryRun ? StringTable.StringEntry9() : string.Format(StringTable.StringEntry645(), brokenBefore, brokenAfter))
                              + (string.IsNullOrEmpty(logTail) ? StringTable.StringEntry9() : StringTable.StringEntry646() + logTail)
            }.Show();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // This handler is the only place in the window that saves the options.
            ReadSettingsFromForm();
            _opts.Save();
            Close();
        }

        #endregion

        #region Настройки

        private void LoadSettings()
        {
            // Numbers are formatted with the current culture, matching the comma-or-dot parsing in
            // ParseNum.
            SnapToleranceTextBox.Text = _opts.SnapToleranceMm.ToString(StringTable.StringEntry638(), CultureInfo.CurrentCulture);
            MaxGapTextBox.Text = _opts.MaxGapMm.ToString(StringTable.StringEntry638(), CultureInfo.CurrentCulture);
            SnapEndpointsCheckBox.IsChecked = _opts.SnapEndpoints;
            ProjectEndpointsCheckBox.IsChecked = _opts.ProjectEndpoints;
            RemoveOverlapsCheckBox.IsChecked = _opts.RemoveOverlaps;
            RemoveDegenerateCheckBox.IsChecked = _opts.RemoveDegenerate;
            CloseGapsCheckBox.IsChecked = _opts.CloseGaps;
            UnpinCheckBox.IsChecked = _opts.Unpin;
        }

        /// <summary>Считать настройки с формы в _opts.</summary>
        private void ReadSettingsFromForm()
        {
            // Snap tolerance is clamped to 0.1..200 and the maximum gap to 0..2000. Text that
            // cannot be parsed keeps the previous value.
            _opts.SnapToleranceMm = ParseNum(SnapToleranceTextBox.Text, _opts.SnapToleranceMm, 0.1, 200);
            _opts.MaxGapMm = ParseNum(MaxGapTextBox.Text, _opts.MaxGapMm, 0, 2000);
            _opts.SnapEndpoints = SnapEndpointsCheckBox.IsChecked == true;
            _opts.ProjectEndpoints = ProjectEndpointsCheckBox.IsChecked == true;
            _opts.RemoveOverlaps = RemoveOverlapsCheckBox.IsChecked == true;
            _opts.RemoveDegenerate = RemoveDegenerateCheckBox.IsChecked == true;
            _opts.CloseGaps = CloseGapsCheckBox.IsChecked == true;
            _opts.Unpin = UnpinCheckBox.IsChecked == true;
        }

        /// <summary>Разобрать число (запятая или точка) и ограничить его пределами.</summary>
        private static double ParseNum(string text, double current, double min, double max)
        {
            double v;
            // Commas become dots before an invariant-culture parse. Example: "2,5" → 2.5; "500"
            // for snap → clamped to 200; "1.234,5" → "1.234.5" fails, so the current value is
            // kept.
            if (!double.TryParse((text ?? StringTable.StringEntry9()).Replace(',', '.'), NumberStyles.Any,
                                 CultureInfo.InvariantCulture, out v))
                return current;
            if (v < min) v = min;
            if (v > max) v = max;
            return v;
        }

        #endregion
    }
}
