/*
 * Collects apartment elements from the active Revit document, groups them, and writes a name and a
 * section value into parameters the user chooses. Every model access runs inside a delegate passed
 * to _dataSource.Enqueue, which receives the UIApplication. Results come back to the window through
 * Dispatcher.Invoke, and SetBusy brackets each round trip so the action buttons stay disabled
 * while it runs. ScanModel runs on load and whenever the active-view box changes; it fills the
 * parameter combos and _collectedIds, while BuildClusters and ExtractGroups fill _rows.
 * ApplyValues then builds a task list from either the typed fields or the ticked rows and writes
 * it in one transaction, and the four radio buttons decide both which inputs UpdateControls
 * enables and which source ApplyValues reads.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using App.Dialogs;
using ApartmentBuckets;
using IdsIfcValidator.Objects;
using Binding = System.Windows.Data.Binding;
using ComboBox = System.Windows.Controls.ComboBox;
using Grid = System.Windows.Controls.Grid;
using TextBox = System.Windows.Controls.TextBox;
using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;

namespace ApartmentValidation;

/// <summary>
/// Holds all state for one window session: the scanned ids, the preview rows and a busy flag that
/// every model-touching action checks before it starts.
/// </summary>
internal sealed class ValidationWindow : Window
{
    /// <summary>
    /// When this is null, ScanModel, BuildClusters, ExtractGroups, ShowSelectedRow and ApplyValues
    /// all return without doing anything.
    /// </summary>
    private readonly App.Ui.RevitDispatcher _dataSource;
    /// <summary>
    /// Loaded once at construction. It supplies the saved parameter choices and the mapping file
    /// path, and ApplyValues writes the chosen parameters back into it.
    /// </summary>
    private readonly SettingsStore _settings = SettingsStore.Load();
    /// <summary>
    /// Checked by default, so a first Apply without other input writes the typed name to every id
    /// from the last scan.
    /// </summary>
    private readonly RadioButton _manualRadio = new RadioButton
    {
        Content = Localization.Messages.aDn(),
        IsChecked = true,
        Margin = new Thickness(0, 2, 0, 0)
    };
    /// <summary>
    /// In this mode ApplyValues reads the Revit selection when it writes, not when the button is
    /// pressed.
    /// </summary>
    private readonly RadioButton _selectionRadio = new RadioButton
    {
        Content = Localization.Messages.aDO(),
        Margin = new Thickness(0, 10, 0, 0)
    };
    /// <summary>
    /// BuildClusters checks this itself, so pressing the cluster button also switches Apply to the
    /// table rows.
    /// </summary>
    private readonly RadioButton _clusterRadio = new RadioButton
    {
        Content = Localization.Messages.aDo(),
        Margin = new Thickness(0, 10, 0, 0)
    };
    private readonly RadioButton _extractRadio = new RadioButton
    {
        Content = Localization.Messages.aDP(),
        Margin = new Thickness(0, 10, 0, 0)
    };
    /// <summary>
    /// The item order matters: ExtractGroups turns SelectedIndex directly into the mode passed to
    /// BuildGroupsByMode.
    /// </summary>
    private readonly ComboBox _modeCombo = new ComboBox
    {
        Width = 210
    };
    private readonly TextBox _nameBox = ControlFactory.CreateTextBox(Localization.Messages.e(), 160);
    private readonly TextBox _sectionBox = ControlFactory.CreateTextBox(Localization.Messages.e(), 160);
    /// <summary>
    /// BuildClusters parses this text as the grouping tolerance.
    /// </summary>
    private readonly TextBox _gapBox = ControlFactory.CreateTextBox(Localization.Messages.aDp(), 70);
    private readonly Button _clusterButton = ControlFactory.CreateButton(Localization.Messages.aDQ(), 170, false);
    private readonly Button _extractButton = ControlFactory.CreateButton(Localization.Messages.aDq(), 140, false);
    private readonly Button _showButton = ControlFactory.CreateButton(Localization.Messages.Pj(), 180, false);
    private readonly Button _applyButton = ControlFactory.CreateButton(Localization.Messages.pO(), 190, true);
    private readonly DataGrid _grid = ControlFactory.CreateDataGrid(true);
    /// <summary>
    /// Each cluster or extract run clears and refills this collection. ApplyValues reads only the
    /// ticked rows from it.
    /// </summary>
    private readonly ObservableCollection<ObjectRow> _rows = new ObservableCollection<ObjectRow>();
    private readonly ComboBox _nameParamCombo = new ComboBox
    {
        Width = 230
    };
    private readonly ComboBox _sectionParamCombo = new ComboBox
    {
        Width = 230
    };
    /// <summary>
    /// Checking or unchecking this box reruns ScanModel. It also limits the scan and both grouping
    /// runs to the active view.
    /// </summary>
    private readonly CheckBox _activeViewCheck = new CheckBox
    {
        Content = Localization.Messages.aDR(),
        Margin = new Thickness(0, 10, 0, 0)
    };
    private readonly TextBox _reportBox = ControlFactory.CreateReportBox();
    private readonly TextBlock _statusText = new TextBlock
    {
        Text = Localization.Messages.Oe(),
        Foreground = Theme.Text,
        VerticalAlignment = VerticalAlignment.Center,
        TextTrimming = TextTrimming.CharacterEllipsis
    };
    /// <summary>
    /// Ids from the most recent ScanModel, replaced only inside the dispatcher callback. After a
    /// missing document or a failed scan it becomes an empty list, so Apply in manual mode then has
    /// no elements to write to.
    /// </summary>
    private List<ElementId> _collectedIds = new List<ElementId>();
    /// <summary>
    /// Set and cleared only through SetBusy. BuildClusters, ExtractGroups, ShowSelectedRow and
    /// ApplyValues refuse to start while it is true; ScanModel does not check it.
    /// </summary>
    private bool _busy;
    private const string NoWriteItem = "— не записывать —";

    /// <summary>
    /// The layout is built before Loaded is hooked, so the first ScanModel finds the combos, grid
    /// and report box already in place.
    /// </summary>
    public ValidationWindow(App.Ui.RevitDispatcher dataSource)
    {
        _dataSource = dataSource;
        base.Title = Localization.Messages.aDr();
        base.Width = 980;
        base.Height = 760;
        base.MinWidth = 820;
        base.MinHeight = 600;
        base.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Theme.Apply(this);
        base.Content = BuildLayout();
        base.Loaded += OnLoaded;
    }

    private UIElement BuildLayout()
    {
        // Six rows, top to bottom: header, options, the table (which takes the spare height),
        // buttons, a report fixed at 110 pixels, and the status line.
        Grid grid = new Grid
        {
            Margin = new Thickness(12)
        };
        grid.RowDefinitions.Add(new RowDefinition
        {
            Height = GridLength.Auto
        });
        grid.RowDefinitions.Add(new RowDefinition
        {
            Height = GridLength.Auto
        });
        grid.RowDefinitions.Add(new RowDefinition
        {
            Height = new GridLength(1.0, GridUnitType.Star)
        });
        grid.RowDefinitions.Add(new RowDefinition
        {
            Height = GridLength.Auto
        });
        grid.RowDefinitions.Add(new RowDefinition
        {
            Height = new GridLength(110.0)
        });
        grid.RowDefinitions.Add(new RowDefinition
        {
            Height = GridLength.Auto
        });
        Border headerBorder = Theme.Header(Localization.Messages.aDS(), Localization.Messages.aDs());
        Grid.SetRow(headerBorder, 0);
        grid.Children.Add(headerBorder);
        Border optionsBorder = ControlFactory.CreateBorder(BuildOptionsPanel());
        Grid.SetRow(optionsBorder, 1);
        grid.Children.Add(optionsBorder);
        Border tableBorder = ControlFactory.CreateBorder(BuildTable(), new Thickness(12));
        tableBorder.Margin = new Thickness(0, 10, 0, 0);
        Grid.SetRow(tableBorder, 2);
        grid.Children.Add(tableBorder);
        StackPanel buttonPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(2, 12, 0, 12)
        };
        // Apply and Show are enabled and disabled only by SetBusy, never by the radio mode.
        _applyButton.Click += OnApplyClick;
        _showButton.Click += OnShowClick;
        buttonPanel.Children.Add(_applyButton);
        buttonPanel.Children.Add(_showButton);
        buttonPanel.Children.Add(ControlFactory.CreateLinkButton(Localization.Messages.mN()));
        Grid.SetRow(buttonPanel, 3);
        grid.Children.Add(buttonPanel);
        Border reportBorder = ControlFactory.CreateBorder(_reportBox, new Thickness(12));
        Grid.SetRow(reportBorder, 4);
        grid.Children.Add(reportBorder);
        Border statusBorder = new Border
        {
            Margin = new Thickness(2, 10, 0, 0),
            Child = _statusText
        };
        Grid.SetRow(statusBorder, 5);
        grid.Children.Add(statusBorder);
        return grid;
    }

    /// <summary>
    /// Two equal columns: the left chooses where elements come from, and the right chooses the
    /// target parameters and the view scope.
    /// </summary>
    private UIElement BuildOptionsPanel()
    {
        Grid grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1.0, GridUnitType.Star)
        });
        grid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1.0, GridUnitType.Star)
        });
        StackPanel sourcePanel = new StackPanel
        {
            Margin = new Thickness(0.0, 0.0, 16.0, 0.0)
        };
        sourcePanel.Children.Add(Theme.Heading(Localization.Messages.aDT()));
        // _manualRadio is already checked in its initializer, before this handler is attached, so
        // no Checked event fires for the initial state. The first UpdateControls call comes from
        // SetBusy in ScanModel.
        _manualRadio.Checked += OnManualChecked;
        _selectionRadio.Checked += OnSelectionChecked;
        _clusterRadio.Checked += OnClusterChecked;
        _extractRadio.Checked += OnExtractChecked;
        sourcePanel.Children.Add(_manualRadio);
        // The 22-pixel left margin indents the sub-row under its radio button; CreateHint uses the
        // same indent.
        StackPanel manualRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(22.0, 8.0, 0.0, 0.0)
        };
        manualRow.Children.Add(new TextBlock
        {
            Text = Localization.Messages.aDt(),
            Foreground = Theme.Text,
            VerticalAlignment = VerticalAlignment.Center
        });
        _nameBox.Margin = new Thickness(8.0, 0.0, 16.0, 0.0);
        manualRow.Children.Add(_nameBox);
        manualRow.Children.Add(new TextBlock
        {
            Text = Localization.Messages.aDU(),
            Foreground = Theme.Text,
            VerticalAlignment = VerticalAlignment.Center
        });
        _sectionBox.Margin = new Thickness(8.0, 0.0, 0.0, 0.0);
        manualRow.Children.Add(_sectionBox);
        sourcePanel.Children.Add(manualRow);
        sourcePanel.Children.Add(_selectionRadio);
        sourcePanel.Children.Add(CreateHint(Localization.Messages.aDu()));
        sourcePanel.Children.Add(_clusterRadio);
        StackPanel clusterRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(22.0, 8.0, 0.0, 0.0)
        };
        clusterRow.Children.Add(new TextBlock
        {
            Text = Localization.Messages.aDV(),
            Foreground = Theme.Text,
            VerticalAlignment = VerticalAlignment.Center
        });
        _gapBox.Margin = new Thickness(8.0, 0.0, 12.0, 0.0);
        clusterRow.Children.Add(_gapBox);
        _clusterButton.Click += OnClusterClick;
        clusterRow.Children.Add(_clusterButton);
        sourcePanel.Children.Add(clusterRow);
        sourcePanel.Children.Add(_extractRadio);
        StackPanel extractRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(22.0, 8.0, 0.0, 0.0)
        };
        // Four fixed entries whose positions 0 to 3 become the grouping mode.
        _modeCombo.ItemsSource = new string[4]
        {
            Localization.Messages.aDv(),
            Localization.Messages.aDW(),
            Localization.Messages.aDw(),
            Localization.Messages.aDX()
        };
        _modeCombo.SelectedIndex = 0;
        _modeCombo.Margin = new Thickness(0.0, 0.0, 12.0, 0.0);
        extractRow.Children.Add(_modeCombo);
        _extractButton.Click += OnExtractClick;
        extractRow.Children.Add(_extractButton);
        sourcePanel.Children.Add(extractRow);
        sourcePanel.Children.Add(CreateHint(Localization.Messages.aDx()));
        Grid.SetColumn(sourcePanel, 0);
        grid.Children.Add(sourcePanel);
        StackPanel parameterPanel = new StackPanel();
        parameterPanel.Children.Add(Theme.Heading(Localization.Messages.aDY()));
        parameterPanel.Children.Add(CreateLabeledCombo(Localization.Messages.aDy(), _nameParamCombo));
        parameterPanel.Children.Add(CreateLabeledCombo(Localization.Messages.aDZ(), _sectionParamCombo));
        parameterPanel.Children.Add(new TextBlock
        {
            Text = Localization.Messages.aDz(),
            Foreground = Theme.Text,
            FontSize = 12.0,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0.0, 8.0, 0.0, 0.0)
        });
        // Both handlers rescan, because the set of elements the scan collects depends on this box.
        _activeViewCheck.Checked += OnActiveViewChecked;
        _activeViewCheck.Unchecked += OnActiveViewUnchecked;
        parameterPanel.Children.Add(_activeViewCheck);
        parameterPanel.Children.Add(new TextBlock
        {
            Text = Localization.Messages.adA(),
            Foreground = Theme.Text,
            FontSize = 12.0,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(22.0, 2.0, 0.0, 0.0)
        });
        Grid.SetColumn(parameterPanel, 1);
        grid.Children.Add(parameterPanel);
        return grid;
    }

    private static TextBlock CreateHint(string text)
    {
        return new TextBlock
        {
            Text = text,
            Foreground = Theme.Text,
            FontSize = 12.0,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(22.0, 4.0, 8.0, 0.0)
        };
    }

    /// <summary>
    /// The fixed 72-pixel label width keeps the two parameter combos lined up under each other.
    /// </summary>
    private static UIElement CreateLabeledCombo(string label, ComboBox combo)
    {
        StackPanel stackPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0.0, 6.0, 0.0, 0.0)
        };
        stackPanel.Children.Add(new TextBlock
        {
            Text = label,
            Foreground = Theme.Text,
            Width = 72.0,
            VerticalAlignment = VerticalAlignment.Center
        });
        stackPanel.Children.Add(combo);
        return stackPanel;
    }

    /// <summary>
    /// Only the tick column and the two text columns after it are editable. The source, size and
    /// element columns are read-only information columns.
    /// </summary>
    private UIElement BuildTable()
    {
        _grid.IsReadOnly = false;
        _grid.SelectionMode = DataGridSelectionMode.Extended;
        FrameworkElementFactory checkBoxFactory = new FrameworkElementFactory(typeof(CheckBox));
        checkBoxFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        checkBoxFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // The two-way binding with PropertyChanged pushes each tick into the row object at once,
        // so ApplyValues sees it without the cell losing focus.
        checkBoxFactory.SetBinding(ToggleButton.IsCheckedProperty, new Binding(Localization.Messages.x())
        {
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        });
        _grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = Localization.Messages.e(),
            Width = new DataGridLength(40.0),
            CellTemplate = new DataTemplate
            {
                VisualTree = checkBoxFactory
            }
        });
        // User edits in this column and the next are written back into the row two-way as each key
        // is typed.
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = Localization.Messages.aDt(),
            Binding = new Binding(Localization.Messages.y())
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            },
            Width = new DataGridLength(110.0)
        });
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = Localization.Messages.aDU(),
            Binding = new Binding(Localization.Messages.aDN())
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            },
            Width = new DataGridLength(110.0)
        });
        DataGridTextColumn sourceColumn = ControlFactory.CreateTextColumn(Localization.Messages.ada(), Localization.Messages.qI(), 170, false);
        sourceColumn.IsReadOnly = true;
        _grid.Columns.Add(sourceColumn);
        DataGridTextColumn sizeColumn = ControlFactory.CreateTextColumn(Localization.Messages.adB(), Localization.Messages.adb(), 110, false);
        sizeColumn.IsReadOnly = true;
        _grid.Columns.Add(sizeColumn);
        DataGridTextColumn elementsColumn = ControlFactory.CreateTextColumn(Localization.Messages.adC(), Localization.Messages.adc(), 2.0, true);
        elementsColumn.IsReadOnly = true;
        _grid.Columns.Add(elementsColumn);
        // The ItemsSource is set once; later runs change _rows only through Clear and Add, so the
        // grid follows the collection.
        _grid.ItemsSource = _rows;
        // A double-click anywhere on the grid acts on the currently selected row, the same as the
        // Show button.
        _grid.MouseDoubleClick += OnGridDoubleClick;
        DockPanel dockPanel = new DockPanel();
        TextBlock heading = Theme.Heading(Localization.Messages.adD());
        DockPanel.SetDock(heading, Dock.Top);
        dockPanel.Children.Add(heading);
        dockPanel.Children.Add(_grid);
        return dockPanel;
    }

    /// <summary>
    /// Collects the target elements, lists the parameter names the combos offer and counts the
    /// existing values of the name parameter. The combos and the report are filled afterwards
    /// through the dispatcher.
    /// </summary>
    private void ScanModel()
    {
        if (_dataSource != null)
        {
            SetBusy(busy: true, Localization.Messages.Oe());
            // The checkbox is read here, before the delegate, so the callback uses a plain bool.
            bool activeViewOnly = _activeViewCheck.IsChecked.GetValueOrDefault();
            _dataSource.Enqueue(delegate (UIApplication app)
            {
                List<ElementId> ids = new List<ElementId>();
                Dictionary<string, int> valueCounts = new Dictionary<string, int>();
                List<string> parameterNames = new List<string>();
                (string, string) fromMapping = (Localization.Messages.jT(), Localization.Messages.jU());
                string error = Localization.Messages.e();
                try
                {
                    Document document = app.ActiveUIDocument?.Document;
                    if (document == null)
                    {
                        error = Localization.Messages.Bg();
                    }
                    else
                    {
                        fromMapping = ParameterHelper.ResolveNamePair(LoadMapping());
                        // The five hint strings are passed along with the document to decide which
                        // bound parameter names the combos offer.
                        parameterNames = ParameterHelper.CollectInstanceBindingNames(document, new string[5]
                        {
                            Localization.Messages.adE(),
                            Localization.Messages.add(),
                            Localization.Messages.ade(),
                            Localization.Messages.aEH(),
                            Localization.Messages.adF()
                        });
                        // A null view means the whole document is scanned.
                        View view = (activeViewOnly ? app.ActiveUIDocument.ActiveView : null);
                        ids = (from element in ElementGrouper.CollectCategoryElements(document, view)
                                 select element.Id).ToList();
                        // The count is keyed on the name parameter: the combo's current choice if
                        // there is one, otherwise the mapping's name.
                        valueCounts = ParameterHelper.CountParameterValues(document, ids, ResolveNameParameter(fromMapping.Item1));
                    }
                }
                catch (Exception ex)
                {
                    Logger.AppendException(Localization.Messages.arU(), ex);
                    error = ex.Message;
                }
                base.Dispatcher.Invoke(delegate
                {
                    // The ids are replaced even when the scan failed, in which case ids is still
                    // the empty list it started as.
                    _collectedIds = ids;
                    FillParameterCombos(parameterNames, fromMapping);
                    // The report changes only when some values were counted, otherwise it keeps
                    // its old text. Example: counts A=10, B=7, C=3, D=2, E=1 list A, B, C and D in
                    // descending order, then add the number of remaining values, 5 - 4 = 1.
                    if (valueCounts.Count > 0)
                    {
                        IEnumerable<string> values = valueCounts.OrderByDescending((KeyValuePair<string, int> pair) => pair.Value).Take(4).Select((KeyValuePair<string, int> pair) => pair.Key + Localization.Messages.dc() + pair.Value);
                        _reportBox.Text = Localization.Messages.aru() + string.Join(Localization.Messages.eG(), values) + ((valueCounts.Count > 4) ? (Localization.Messages.gu() + (valueCounts.Count - 4)) : Localization.Messages.e());
                    }
                    // An empty error text means success, and the status then shows the number of
                    // collected ids. Otherwise it shows the error.
                    SetBusy(busy: false, string.IsNullOrEmpty(error) ? (Localization.Messages.arV() + ids.Count) : error);
                });
            });
        }
    }

    /// <summary>
    /// The name combo prefers the saved NameParameter and the section combo the saved
    /// SectionParameter, each falling back to the mapping and then to the hint strings.
    /// </summary>
    private void FillParameterCombos(List<string> names, (string, string) fromMapping)
    {
        FillCombo(_nameParamCombo, names, ChooseDefault(_settings.NameParameter, fromMapping.Item1, names, Localization.Messages.add(), Localization.Messages.adE()));
        FillCombo(_sectionParamCombo, names, ChooseDefault(_settings.SectionParameter, fromMapping.Item2, names, Localization.Messages.ade(), Localization.Messages.adF()));
    }

    private static void FillCombo(ComboBox combo, List<string> items, string preferred)
    {
        // The current choice is read before ItemsSource is replaced, so a choice the user made
        // earlier survives a rescan.
        string current = combo.SelectedItem as string;
        List<string> list = new List<string>(items);
        // The placeholder entry always comes first unless the model list already contains it.
        // GetSelectedParameter treats it as no choice.
        if (!list.Contains(Localization.Messages.adf(), StringComparer.Ordinal))
        {
            list.Insert(0, Localization.Messages.adf());
        }
        // The current choice and the preferred value are appended when the model list lacks them,
        // so a saved name stays selectable even if no element binds it now.
        foreach (string candidate in new string[2] { current, preferred })
        {
            if (!string.IsNullOrWhiteSpace(candidate) && !list.Contains(candidate, StringComparer.Ordinal))
            {
                list.Add(candidate);
            }
        }
        combo.ItemsSource = list;
        // Priority: the current choice, then the preferred value, then the placeholder.
        combo.SelectedItem = ((!string.IsNullOrWhiteSpace(current)) ? current : ((!string.IsNullOrWhiteSpace(preferred)) ? preferred : Localization.Messages.adf()));
    }

    /// <summary>
    /// Returns Localization.Messages.e() for a blank choice or for the placeholder, so callers can
    /// test the result's length.
    /// </summary>
    private static string GetSelectedParameter(ComboBox combo)
    {
        string selected = combo.SelectedItem as string;
        if (!string.IsNullOrWhiteSpace(selected) && !(selected == Localization.Messages.adf()))
        {
            return selected;
        }
        return Localization.Messages.e();
    }

    /// <summary>
    /// Priority: a non-blank saved value as it is (even if it is not in the list), then the mapped
    /// value if the list has it, then the first list entry containing any hint ignoring case, then
    /// the mapped value, then e(). Example: with nothing saved, a mapped value missing from [P1,
    /// P2] and a hint found only inside P2, the result is P2.
    /// </summary>
    private static string ChooseDefault(string savedValue, string mappedValue, List<string> available, params string[] hints)
    {
        if (!string.IsNullOrWhiteSpace(savedValue))
        {
            return savedValue;
        }
        if (!string.IsNullOrWhiteSpace(mappedValue) && available.Contains(mappedValue, StringComparer.Ordinal))
        {
            return mappedValue;
        }
        return available.FirstOrDefault((string candidate) => hints.Any((string hint) => candidate.IndexOf(hint, StringComparison.CurrentCultureIgnoreCase) >= 0)) ?? mappedValue ?? Localization.Messages.e();
    }

    /// <summary>
    /// A zero-length combo result makes the caller's fallback the answer.
    /// </summary>
    private string ResolveNameParameter(string fallback)
    {
        string selected = GetSelectedParameter(_nameParamCombo);
        if (selected.Length <= 0)
        {
            return fallback;
        }
        return selected;
    }

    /// <summary>
    /// Takes the path from ValidationMappingPath, or from MappingPath when ValidationMappingPath
    /// is blank. It returns null for a blank path, a missing file, or any exception thrown by
    /// MappingLoader.Load.
    /// </summary>
    private ValueMap LoadMapping()
    {
        string text = _settings.ValidationMappingPath;
        if (string.IsNullOrWhiteSpace(text))
        {
            text = _settings.MappingPath;
        }
        if (string.IsNullOrWhiteSpace(text) || !File.Exists(text))
        {
            return null;
        }
        try
        {
            return MappingLoader.Load(text);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Groups elements spatially using the tolerance from _gapBox, then fills the table with one
    /// row per group and writes a per-group report.
    /// </summary>
    private void BuildClusters()
    {
        if (_dataSource == null || _busy)
        {
            return;
        }
        _clusterRadio.IsChecked = true;
        double tolerance = 6.0;
        // A comma is turned into a point so both decimal styles parse. Examples: "4,5" gives 4.5.
        // "abc" fails, TryParse leaves 0, and the check below restores 6. "-2" is also replaced by
        // 6.
        double.TryParse((_gapBox.Text ?? Localization.Messages.e()).Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out tolerance);
        if (tolerance <= 0.0)
        {
            tolerance = 6.0;
        }
        bool activeViewOnly = _activeViewCheck.IsChecked.GetValueOrDefault();
        SetBusy(busy: true, Localization.Messages.adG());
        _dataSource.Enqueue(delegate (UIApplication app)
        {
            ElementGrouper.GroupingResult result = null;
            string error = Localization.Messages.e();
            try
            {
                Document document = app.ActiveUIDocument?.Document;
                if (document == null)
                {
                    error = Localization.Messages.Bg();
                }
                else
                {
                    // Passing null instead of a view groups across the whole document.
                    result = ElementGrouper.BuildSpatialGroups(document, tolerance, activeViewOnly ? app.ActiveUIDocument.ActiveView : null);
                }
            }
            catch (Exception ex)
            {
                Logger.AppendException(Localization.Messages.arv(), ex);
                error = ex.Message;
            }
            base.Dispatcher.Invoke(delegate
            {
                // The rows are cleared even when grouping failed, so a failed run leaves an empty
                // table.
                _rows.Clear();
                if (result != null)
                {
                    foreach (RoomBounds group in result.Groups)
                    {
                        _rows.Add(new ObjectRow(group));
                    }
                    StringBuilder stringBuilder = new StringBuilder();
                    // The first report line gives the group count and the tolerance actually used.
                    // One line per row follows, then a count of skipped ids if there were any.
                    stringBuilder.AppendLine(Localization.Messages.arW() + result.Groups.Count + Localization.Messages.arw() + tolerance + Localization.Messages.aDm());
                    foreach (ObjectRow row in _rows)
                    {
                        stringBuilder.AppendLine(Localization.Messages.en() + row.Name + Localization.Messages.arX() + row.ElementsText + Localization.Messages.eG() + row.SizeText);
                    }
                    if (result.SkippedIds.Count > 0)
                    {
                        stringBuilder.AppendLine(Localization.Messages.arx() + result.SkippedIds.Count + Localization.Messages.arY());
                    }
                    _reportBox.Text = stringBuilder.ToString();
                }
                SetBusy(busy: false, string.IsNullOrEmpty(error) ? (Localization.Messages.ary() + _rows.Count + Localization.Messages.arZ()) : error);
            });
        });
    }

    /// <summary>
    /// Groups elements by the mode chosen in _modeCombo and gives every group the same typed name,
    /// or a default name when the box is empty.
    /// </summary>
    private void ExtractGroups()
    {
        if (_dataSource == null || _busy)
        {
            return;
        }
        _extractRadio.IsChecked = true;
        // When nothing is selected, SelectedIndex is -1; Max clamps it to the first mode.
        OpenIfcDocumentType mode = (OpenIfcDocumentType)Math.Max(0, _modeCombo.SelectedIndex);
        string sourceName = _modeCombo.SelectedItem as string ?? Localization.Messages.e();
        // The name is read from the text box here on the UI thread, so the callback only uses the
        // copied string.
        string nameText = (_nameBox.Text ?? Localization.Messages.e()).Trim();
        if (nameText.Length == 0)
        {
            nameText = Localization.Messages.adg();
        }
        bool activeViewOnly = _activeViewCheck.IsChecked.GetValueOrDefault();
        SetBusy(busy: true, Localization.Messages.adH());
        _dataSource.Enqueue(delegate (UIApplication app)
        {
            ElementGrouper.GroupingResult result = null;
            string error = Localization.Messages.e();
            try
            {
                Document document = app.ActiveUIDocument?.Document;
                if (document == null)
                {
                    error = Localization.Messages.Bg();
                }
                else
                {
                    result = ElementGrouper.BuildGroupsByMode(document, mode, activeViewOnly ? app.ActiveUIDocument.ActiveView : null);
                }
            }
            catch (Exception ex)
            {
                Logger.AppendException(Localization.Messages.arz(), ex);
                error = ex.Message;
            }
            base.Dispatcher.Invoke(delegate
            {
                _rows.Clear();
                // A non-empty result message takes precedence: the table stays empty and the
                // message goes to both the report and the status line.
                if (result != null && result.Message.Length > 0)
                {
                    _reportBox.Text = result.Message;
                    SetBusy(busy: false, result.Message);
                }
                else
                {
                    if (result != null)
                    {
                        foreach (RoomBounds group in result.Groups)
                        {
                            // The name is set on each group before it is wrapped, so every row is
                            // built from a group that already carries the typed name.
                            group.NameText = nameText;
                            _rows.Add(new ObjectRow(group));
                        }
                        StringBuilder stringBuilder = new StringBuilder();
                        stringBuilder.AppendLine(Localization.Messages.aSA() + sourceName + Localization.Messages.oZ() + result.Groups.Count);
                        foreach (ObjectRow row in _rows)
                        {
                            stringBuilder.AppendLine(Localization.Messages.en() + row.SourceText + Localization.Messages.aSa() + row.Section + Localization.Messages.aSB() + row.ElementsText + Localization.Messages.eG() + row.SizeText);
                        }
                        if (result.SkippedIds.Count > 0)
                        {
                            stringBuilder.AppendLine(Localization.Messages.aSb() + result.SkippedIds.Count + Localization.Messages.aSC());
                        }
                        _reportBox.Text = stringBuilder.ToString();
                    }
                    SetBusy(busy: false, string.IsNullOrEmpty(error) ? (Localization.Messages.aSc() + _rows.Count + Localization.Messages.aSD()) : error);
                }
            });
        });
    }

    /// <summary>
    /// Asks Revit to select the elements of the selected grid row. Nothing happens when no row is
    /// selected.
    /// </summary>
    private void ShowSelectedRow()
    {
        if (_dataSource == null || _busy)
        {
            return;
        }
        ObjectRow objectRow = _grid.SelectedItem as ObjectRow;
        if (objectRow != null)
        {
            // The ids are copied into a new list before the delegate, so later changes to the row
            // do not change the request.
            List<ElementId> elementIds = objectRow.GetSource().ElementIds.ToList();
            _dataSource.Enqueue(delegate (UIApplication app)
            {
                string result = SelectionHelper.SelectElements(app, elementIds, false);
                if (result != null)
                {
                    // A non-null string from SelectElements replaces the status text, through the
                    // dispatcher.
                    base.Dispatcher.Invoke(() => _statusText.Text = result);
                }
            });
            _statusText.Text = Localization.Messages.adh() + elementIds.Count + Localization.Messages.adI() + objectRow.Name;
        }
    }

    /// <summary>
    /// Builds a list of (ids, name, section) tasks from the active source, checks that a name
    /// parameter is chosen, saves the choices, then writes every task in one transaction.
    /// </summary>
    private void ApplyValues()
    {
        if (_dataSource == null || _busy)
        {
            return;
        }
        // Manual and selection modes use the text boxes. Cluster and extract modes use the ticked
        // table rows.
        bool manualMode = _manualRadio.IsChecked.GetValueOrDefault();
        bool selectionMode = _selectionRadio.IsChecked.GetValueOrDefault();
        List<(List<ElementId>, string, string)> tasks = new List<(List<ElementId>, string, string)>();
        if (manualMode || selectionMode)
        {
            // A blank name stops here with a status message; a blank section is allowed.
            string name = (_nameBox.Text ?? Localization.Messages.e()).Trim();
            if (name.Length == 0)
            {
                _statusText.Text = Localization.Messages.adi();
                return;
            }
            // A null id list marks selection mode, and the write step turns it into the Revit
            // selection. Manual mode uses the ids from the last scan.
            tasks.Add((selectionMode ? null : _collectedIds, name, (_sectionBox.Text ?? Localization.Messages.e()).Trim()));
        }
        else
        {
            foreach (ObjectRow checkedRow in _rows.Where((ObjectRow row) => row.IsChecked))
            {
                // Ticked rows whose name was cleared are skipped. If nothing remains, the status
                // asks for input and no write happens.
                if (checkedRow.Name.Length != 0)
                {
                    tasks.Add((checkedRow.GetSource().ElementIds.ToList(), checkedRow.Name, checkedRow.Section));
                }
            }
            if (tasks.Count == 0)
            {
                _statusText.Text = Localization.Messages.adJ();
                return;
            }
        }
        string nameParameter = GetSelectedParameter(_nameParamCombo);
        string sectionParameter = GetSelectedParameter(_sectionParamCombo);
        // The name parameter is required; a blank section parameter is passed through as it is.
        if (nameParameter.Length == 0)
        {
            _statusText.Text = Localization.Messages.adj();
            return;
        }
        // The choices are stored and saved before the model write starts, so they are kept even if
        // the write fails.
        _settings.NameParameter = nameParameter;
        _settings.SectionParameter = sectionParameter;
        _settings.Save();
        SetBusy(busy: true, Localization.Messages.JK());
        _dataSource.Enqueue(delegate (UIApplication app)
        {
            LabelBuilder summary = null;
            string message = Localization.Messages.e();
            try
            {
                Document document = app.ActiveUIDocument?.Document;
                if (document == null)
                {
                    message = Localization.Messages.Bg();
                }
                else if (document.IsReadOnly)
                {
                    message = Localization.Messages.ark();
                }
                else
                {
                    using Transaction transaction = new Transaction(document, Localization.Messages.aSd());
                    transaction.Start();
                    summary = new LabelBuilder();
                    // The counts of each task are added into one summary so the final report
                    // covers all tasks.
                    foreach (var task in tasks)
                    {
                        List<ElementId> ids = task.Item1;
                        if (ids == null)
                        {
                            // The selection is read when the write runs, and only elements that
                            // IsGroupableElement accepts are kept.
                            ids = (app.ActiveUIDocument?.Selection?.GetElementIds() ?? new List<ElementId>()).Where((ElementId id) => ElementGrouper.IsGroupableElement(document.GetElement(id))).ToList();
                            if (ids.Count == 0)
                            {
                                message = Localization.Messages.aSE();
                                // An empty filtered selection records a message and skips just
                                // this task; the transaction is still committed.
                                continue;
                            }
                        }
                        LabelBuilder counts = ParameterHelper.ApplyParameterValues(document, ids, nameParameter, task.Item2, sectionParameter, task.Item3);
                        summary.Updated += counts.Updated;
                        summary.SkippedNoParameter += counts.SkippedNoParameter;
                        summary.SkippedReadOnly += counts.SkippedReadOnly;
                    }
                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                Logger.AppendException(Localization.Messages.aSe(), ex);
                message = ex.Message;
            }
            base.Dispatcher.Invoke(delegate
            {
                // The message is shown when nothing was built, or when the updated count is zero
                // and a message exists. Otherwise BuildLabel produces the summary for the two
                // parameter names.
                string text = ((summary == null || (summary.Updated == 0 && message.Length > 0)) ? message : summary.BuildLabel(nameParameter, sectionParameter));
                // The report changes only when a summary was created. A missing document, a
                // read-only document or an early failure leaves it unchanged.
                if (summary != null)
                {
                    _reportBox.Text = text;
                }
                SetBusy(busy: false, text);
            });
        });
    }

    /// <summary>
    /// Enabling rules: the name box is on in manual, selection and extract modes, the section box
    /// only in manual and selection, and the tolerance box only in cluster mode. The two run
    /// buttons and the grid also turn off while busy.
    /// </summary>
    private void UpdateControls()
    {
        bool textMode = _manualRadio.IsChecked.GetValueOrDefault() || _selectionRadio.IsChecked.GetValueOrDefault();
        bool clusterMode = _clusterRadio.IsChecked.GetValueOrDefault();
        bool extractMode = _extractRadio.IsChecked.GetValueOrDefault();
        _nameBox.IsEnabled = textMode || extractMode;
        _sectionBox.IsEnabled = textMode;
        _gapBox.IsEnabled = clusterMode;
        _clusterButton.IsEnabled = clusterMode && !_busy;
        _modeCombo.IsEnabled = extractMode;
        _extractButton.IsEnabled = extractMode && !_busy;
        _grid.IsEnabled = (clusterMode || extractMode) && !_busy;
    }

    /// <summary>
    /// _busy is set before UpdateControls reads it, so the cluster button, the extract button and
    /// the grid follow the new state.
    /// </summary>
    private void SetBusy(bool busy, string status)
    {
        _busy = busy;
        _applyButton.IsEnabled = !busy;
        _showButton.IsEnabled = !busy;
        _statusText.Text = status;
        UpdateControls();
    }

    /// <summary>
    /// The first scan waits for Loaded, so the window is already shown while the model is read.
    /// </summary>
    private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
    {
        ScanModel();
    }

    private void OnExtractChecked(object sender, System.Windows.RoutedEventArgs e)
    {
        UpdateControls();
    }

    private void OnSelectionChecked(object sender, System.Windows.RoutedEventArgs e)
    {
        UpdateControls();
    }

    /// <summary>
    /// Unchecking widens the scan back to the whole document, so the ids and value counts are
    /// collected again.
    /// </summary>
    private void OnActiveViewUnchecked(object sender, System.Windows.RoutedEventArgs e)
    {
        ScanModel();
    }

    private void OnExtractClick(object sender, System.Windows.RoutedEventArgs e)
    {
        ExtractGroups();
    }

    private void OnClusterClick(object sender, System.Windows.RoutedEventArgs e)
    {
        BuildClusters();
    }

    private void OnShowClick(object sender, System.Windows.RoutedEventArgs e)
    {
        ShowSelectedRow();
    }

    private void OnClusterChecked(object sender, System.Windows.RoutedEventArgs e)
    {
        UpdateControls();
    }

    /// <summary>
    /// Double-click shares ShowSelectedRow, which ignores clicks made while busy or with no row
    /// selected.
    /// </summary>
    private void OnGridDoubleClick(object sender, MouseButtonEventArgs e)
    {
        ShowSelectedRow();
    }

    private void OnApplyClick(object sender, System.Windows.RoutedEventArgs e)
    {
        ApplyValues();
    }

    private void OnManualChecked(object sender, System.Windows.RoutedEventArgs e)
    {
        UpdateControls();
    }

    /// <summary>
    /// Checking narrows the scan to the active view, and _collectedIds is replaced with the new
    /// result.
    /// </summary>
    private void OnActiveViewChecked(object sender, System.Windows.RoutedEventArgs e)
    {
        ScanModel();
    }
}
