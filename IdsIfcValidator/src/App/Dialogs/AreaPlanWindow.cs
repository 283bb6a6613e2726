/*
 * Builds a WPF dialog that lists the active Revit document's levels and area schemes, analyses one
 * level into outline loops, counts and tag lines, draws those loops on a canvas, and can then
 * create areas, select elements or save a text report. All model work goes through delegates
 * handed to the data source, and each delegate receives a UIApplication. Each delegate collects
 * its results in locals and then uses Dispatcher.Invoke to write them into the window's fields and
 * controls. SetBusy wraps every such request: it disables the buttons while the request runs and
 * re-enables them from the current result lists. The loops, id lists, tags, and the scheme, level
 * and mode that produced them are stored together, so area creation, selection and export all act
 * on the last completed analysis. Zoom and pan are plain fields that RedrawPlan reads on every
 * redraw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using TextBox = System.Windows.Controls.TextBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Grid = System.Windows.Controls.Grid;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;
using Path = System.IO.Path;
using Messages = Localization.Messages;

using System.Reflection;
using ApartmentBuckets;
using ApartmentValidation;
namespace App.Dialogs
{
	/// <summary>
	/// The whole layout is built in code. The window holds one analysis result at a time, and each
	/// Analyze run replaces all of it.
	/// </summary>
	internal sealed class AreaPlanWindow : Window
	{
		private readonly App.Ui.RevitDispatcher dataSource;

		private readonly ComboBox schemeCombo;

		private readonly ComboBox levelCombo;

		private readonly RadioButton exteriorRadio;

		private readonly RadioButton interiorRadio;

		private readonly CheckBox includeOpeningsCheck;

		private readonly CheckBox roundValuesCheck;

		private readonly CheckBox extraOptionCheck;

		private readonly TextBox toleranceBox;

		private readonly Button analyzeButton;

		private readonly Button createAreasButton;

		private readonly Button exportButton;

		private readonly Button selectPrimaryButton;

		private readonly Button selectElementsButton;

		private readonly TextBlock versionText;

		private readonly Canvas planCanvas;

		private readonly TextBox reportBox;

		private readonly TextBlock statusText;

		/// <summary>
		/// Runs parallel to levelCombo's items. The combo shows only the names, so its
		/// SelectedIndex indexes this list to recover the element id.
		/// </summary>
		private List<(long Id, string Name)> levelEntries = new List<(long, string)>();

		/// <summary>
		/// Runs parallel to schemeCombo's items in the same way. An index outside this list counts
		/// as no scheme.
		/// </summary>
		private List<(long Id, string Name)> schemeEntries = new List<(long, string)>();

		/// <summary>
		/// Holds the loops from the last analysis. Its count gates the create-areas button, and
		/// RedrawPlan draws nothing while it is empty.
		/// </summary>
		private List<LoopArea> loopAreas = new List<LoopArea>();

		/// <summary>
		/// Holds the ids for the primary selection button. An empty list keeps that button disabled
		/// through SetBusy.
		/// </summary>
		private List<long> primaryIds = new List<long>();

		private List<long> elementIds = new List<long>();

		/// <summary>
		/// Holds the tag lines written at the end of an export. An empty list keeps export disabled
		/// and makes ExportReport return at once.
		/// </summary>
		private List<string> reportTags = new List<string>();

		private string reportTitle = Messages.e();

		private string documentTitle = Messages.e();

		/// <summary>
		/// Only SetBusy writes this flag. Analyze, CreateAreas and SelectElements return early
		/// while it is true, so those requests never overlap.
		/// </summary>
		private bool isBusy;

		/// <summary>
		/// Scheme, level and mode are captured when an analysis completes, so CreateAreas uses what
		/// was analysed even if the combos or radios have changed since. -1 means no scheme was
		/// selected, and CreateAreas refuses any value of zero or less.
		/// </summary>
		private long resultSchemeId = -1L;

		private long resultLevelId = -1L;

		private AreaMode resultMode;

		/// <summary>
		/// Multiplies the fit-to-canvas scale and is kept within 0.4 to 40 by ZoomAt. A value of 1
		/// with zero pan is the fitted view that ResetView restores.
		/// </summary>
		private double zoom = 1.0;

		/// <summary>
		/// A screen-pixel shift on top of the centred drawing. X is added to the horizontal offset.
		/// Y is subtracted from offsetY, which moves the drawing down by that amount because canvas
		/// Y runs downward.
		/// </summary>
		private Point panOffset = new Point(0.0, 0.0);

		/// <summary>
		/// The pointer position at the previous drag step. Each move adds only the delta since this
		/// point to panOffset.
		/// </summary>
		private Point lastDragPoint;

		private bool isDragging;

		private readonly SettingsStore settings;

		/// <summary>
		/// Creates every control first, because BuildLayout places these fields into the grid.
		/// Stored settings are applied afterwards and overwrite the defaults set here. The model is
		/// not read until the Loaded event.
		/// </summary>
		public AreaPlanWindow(App.Ui.RevitDispatcher dataSource)
		{
			ComboBox schemeCombo = new ComboBox();
			schemeCombo.Width = 240.0;
			schemeCombo.Margin = new Thickness(0.0, 0.0, 12.0, 0.0);
            this.schemeCombo = schemeCombo;
			ComboBox levelCombo = new ComboBox();
            levelCombo.Width = 240.0;
            this.levelCombo = levelCombo;
			RadioButton exteriorRadio = new RadioButton();
			exteriorRadio.Content = Messages.nx();
			exteriorRadio.IsChecked = true;
			exteriorRadio.Margin = new Thickness(0.0, 2.0, 0.0, 0.0);
            this.exteriorRadio = exteriorRadio;
			RadioButton interiorRadio = new RadioButton();
            interiorRadio.Content = Messages.nY();
			interiorRadio.Margin = new Thickness(0.0, 8.0, 0.0, 0.0);
            this.interiorRadio = interiorRadio;
			CheckBox includeOpeningsCheck = new CheckBox();
            includeOpeningsCheck.Content = Messages.ny();
			includeOpeningsCheck.IsChecked = true;
			includeOpeningsCheck.Margin = new Thickness(0.0, 12.0, 0.0, 0.0);
			includeOpeningsCheck.ToolTip = Messages.nZ();
            this.includeOpeningsCheck = includeOpeningsCheck;
			CheckBox roundValuesCheck = new CheckBox();
			roundValuesCheck.Content = Messages.nz();
			roundValuesCheck.IsChecked = true;
			roundValuesCheck.Margin = new Thickness(0.0, 6.0, 0.0, 0.0);
			roundValuesCheck.ToolTip = Messages.OA();
            this.roundValuesCheck = roundValuesCheck;
			CheckBox extraOptionCheck = new CheckBox();
            extraOptionCheck.Content = Messages.Oa();
			extraOptionCheck.IsChecked = true;
			extraOptionCheck.Margin = new Thickness(0.0, 6.0, 0.0, 0.0);
			extraOptionCheck.ToolTip = Messages.OB();
            this.extraOptionCheck = extraOptionCheck;
			TextBox toleranceBox = new TextBox();
			toleranceBox.Width = 54.0;
			toleranceBox.MinHeight = 24.0;
			toleranceBox.VerticalContentAlignment = VerticalAlignment.Center;
			toleranceBox.ToolTip = Messages.Ob();
            this.toleranceBox = toleranceBox;
            this.analyzeButton = ControlFactory.CreateButton(Messages.OC(), 180.0, true);
            this.createAreasButton = ControlFactory.CreateButton(Messages.Oc(), 160.0);
            this.exportButton = ControlFactory.CreateButton(Messages.OD(), 170.0);
            this.selectPrimaryButton = ControlFactory.CreateButton(Messages.Od(), 150.0);
            this.selectElementsButton = ControlFactory.CreateButton(Messages.OE(), 190.0);
			TextBlock versionText = new TextBlock
			{
				Foreground = Theme.Text,
				FontSize = 11.0
			};
			versionText.VerticalAlignment = VerticalAlignment.Center;
			versionText.HorizontalAlignment = HorizontalAlignment.Right;
            this.versionText = versionText;
			Canvas planCanvas = new Canvas();
			planCanvas.Background = Brushes.White;
            this.planCanvas = planCanvas;
			TextBox reportBox = new TextBox();
			reportBox.IsReadOnly = true;
			reportBox.FontFamily = Theme.Monospace;
			reportBox.FontSize = 12.0;
			reportBox.BorderThickness = new Thickness(0.0);
			reportBox.TextWrapping = TextWrapping.NoWrap;
			reportBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            this.reportBox = reportBox;
			TextBlock statusText = new TextBlock
			{
                Text = Messages.Oe(), Foreground = Theme.Text
            };
			statusText.VerticalAlignment = VerticalAlignment.Center;
            statusText.TextTrimming = TextTrimming.CharacterEllipsis;
            this.statusText = statusText;
            base.Title = Messages.OF();
			base.Width = 1020.0;
			base.Height = 720.0;
			base.MinWidth = 860.0;
			base.MinHeight = 560.0;
			base.WindowStartupLocation = WindowStartupLocation.CenterScreen;
			Theme.Apply(this);
			base.Content = BuildLayout();
            this.dataSource = dataSource;
			// Settings are loaded once and kept. LoadModelData later reads the stored scheme and
			// level names from this instance, while SaveSettings always loads a fresh store to
			// write into.
			this.settings = SettingsStore.Load();
			this.exteriorRadio.IsChecked = this.settings.ExteriorMode;
			this.interiorRadio.IsChecked = !this.settings.ExteriorMode;
			this.includeOpeningsCheck.IsChecked = this.settings.IncludeOpenings;
			this.extraOptionCheck.IsChecked = this.settings.IncludeHidden;
			// A stored tolerance of zero or less falls back to 50. A stored value above 100 is
			// shown as it is and replaced only when GetTolerancePercent next reads the box.
			this.toleranceBox.Text = ((this.settings.TolerancePercent > 0) ? this.settings.TolerancePercent : 50).ToString(CultureInfo.InvariantCulture);
			this.roundValuesCheck.IsChecked = this.settings.RoundValues;
			// Model loading waits for Loaded, so the window appears before the query starts.
			// Closed saves the options once more.
			base.Loaded += OnWindowLoaded;
			base.Closed += OnWindowClosed;
		}

		/// <summary>
		/// Lays out five rows: a header, the options, the canvas taking all remaining height, a
		/// report box fixed at 190 pixels, and a status bar with the version on the right. It also
		/// wires the canvas mouse and size events.
		/// </summary>
		private UIElement BuildLayout()
		{
			Grid grid = new Grid();
			grid.Margin = new Thickness(12.0);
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
				Height = new GridLength(190.0)
			});
			grid.RowDefinitions.Add(new RowDefinition
			{
				Height = GridLength.Auto
			});
			Border header = Theme.Header(Messages.Of(), Messages.OG());
			Grid.SetRow(header, 0);
			grid.Children.Add(header);
			Border optionsBorder = ControlFactory.CreateBorder(BuildOptionsPanel());
			Grid.SetRow(optionsBorder, 1);
			grid.Children.Add(optionsBorder);
			Border canvasBorder = ControlFactory.CreateBorder(planCanvas, new Thickness(10.0));
			canvasBorder.Margin = new Thickness(0.0, 10.0, 0.0, 0.0);
			Grid.SetRow(canvasBorder, 2);
			grid.Children.Add(canvasBorder);
			Border reportBorder = ControlFactory.CreateBorder(reportBox, new Thickness(12.0));
			reportBorder.Margin = new Thickness(0.0, 10.0, 0.0, 0.0);
			Grid.SetRow(reportBorder, 3);
			grid.Children.Add(reportBorder);
			Grid statusBar = new Grid();
			statusBar.Margin = new Thickness(2.0, 10.0, 0.0, 0.0);
			statusBar.ColumnDefinitions.Add(new ColumnDefinition
			{
				Width = new GridLength(1.0, GridUnitType.Star)
			});
			statusBar.ColumnDefinitions.Add(new ColumnDefinition
			{
				Width = GridLength.Auto
			});
			Grid.SetColumn(statusText, 0);
			statusBar.Children.Add(statusText);
			string yearFolder = GetRevitYearFolder();
			// The year-folder part is appended only when GetRevitYearFolder found such a folder;
			// otherwise the fallback text is appended instead.
			versionText.Text = Messages.Og() + UpdateChecker.CurrentVersion + ((yearFolder.Length > 0) ? (Messages.OH() + yearFolder) : Messages.e());
			Grid.SetColumn(versionText, 1);
			statusBar.Children.Add(versionText);
			Grid.SetRow(statusBar, 4);
			grid.Children.Add(statusBar);
			// Redraws on resize because the fit scale depends on ActualWidth and ActualHeight.
			// These stay zero until layout, and RedrawPlan skips drawing while they are that
			// small.
			planCanvas.SizeChanged += OnCanvasSizeChanged;
			// Clipping stops polygons that are zoomed or panned past the edges from painting over
			// the options and the report.
			planCanvas.ClipToBounds = true;
			planCanvas.MouseWheel += OnCanvasMouseWheel;
			planCanvas.MouseLeftButtonDown += OnCanvasMouseDown;
			planCanvas.MouseMove += OnCanvasMouseMove;
			planCanvas.MouseLeftButtonUp += OnCanvasMouseUp;
			planCanvas.MouseRightButtonUp += OnCanvasRightButtonUp;
			return grid;
		}

		/// <summary>
		/// Uses two equal columns. The left holds the mode radios, option checks and tolerance box;
		/// the right holds the scheme and level pickers and the action buttons.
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
			StackPanel leftColumn = new StackPanel();
			leftColumn.Margin = new Thickness(0.0, 0.0, 16.0, 0.0);
			leftColumn.Children.Add(Theme.Heading(Messages.Oh()));
			leftColumn.Children.Add(exteriorRadio);
			leftColumn.Children.Add(interiorRadio);
			leftColumn.Children.Add(includeOpeningsCheck);
			leftColumn.Children.Add(roundValuesCheck);
			leftColumn.Children.Add(extraOptionCheck);
			StackPanel toleranceRow = new StackPanel
			{
				Orientation = Orientation.Horizontal
			};
			toleranceRow.Margin = new Thickness(0.0, 10.0, 0.0, 0.0);
			toleranceRow.Children.Add(new TextBlock
			{
				Text = Messages.OI(),
				Foreground = Theme.Text,
				VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(0.0, 0.0, 8.0, 0.0)
			});
			toleranceRow.Children.Add(toleranceBox);
			toleranceRow.Children.Add(new TextBlock
			{
                Text = Messages.Oi(), Foreground = Theme.Text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8.0, 0.0, 0.0, 0.0)
            });
			leftColumn.Children.Add(toleranceRow);
			Grid.SetColumn(leftColumn, 0);
			grid.Children.Add(leftColumn);
			StackPanel rightColumn = new StackPanel();
			rightColumn.Children.Add(Theme.Heading(Messages.OJ()));
			StackPanel schemeRow = new StackPanel
			{
				Orientation = Orientation.Horizontal
			};
			schemeRow.Margin = new Thickness(0.0, 4.0, 0.0, 0.0);
			schemeRow.Children.Add(ControlFactory.CreateTextBlock(Messages.Oj(), 150.0));
			schemeRow.Children.Add(schemeCombo);
			rightColumn.Children.Add(schemeRow);
			StackPanel levelRow = new StackPanel
			{
				Orientation = Orientation.Horizontal
			};
			levelRow.Margin = new Thickness(0.0, 8.0, 0.0, 0.0);
			levelRow.Children.Add(ControlFactory.CreateTextBlock(Messages.jV(), 150.0));
			levelRow.Children.Add(levelCombo);
			rightColumn.Children.Add(levelRow);
			StackPanel analyzeRow = new StackPanel
			{
				Orientation = Orientation.Horizontal
			};
			analyzeRow.Margin = new Thickness(0.0, 14.0, 0.0, 0.0);
			this.analyzeButton.Margin = new Thickness(0.0, 0.0, 8.0, 0.0);
            this.analyzeButton.Click += OnAnalyzeClick;
			analyzeRow.Children.Add(this.analyzeButton);
			this.createAreasButton.Margin = new Thickness(0.0);
			// Every action button starts disabled. SetBusy turns each one on only once its result
			// list has data.
			createAreasButton.IsEnabled = false;
			createAreasButton.ToolTip = Messages.OK();
            this.createAreasButton.Click += OnCreateAreasClick;
			analyzeRow.Children.Add(this.createAreasButton);
			rightColumn.Children.Add(analyzeRow);
			StackPanel selectRow = new StackPanel
			{
				Orientation = Orientation.Horizontal
			};
			selectRow.Margin = new Thickness(0.0, 8.0, 0.0, 0.0);
			this.selectPrimaryButton.Margin = new Thickness(0.0, 0.0, 8.0, 0.0);
			selectPrimaryButton.IsEnabled = false;
			selectPrimaryButton.ToolTip = Messages.Ok();
            this.selectPrimaryButton.Click += OnSelectPrimaryClick;
			selectRow.Children.Add(this.selectPrimaryButton);
			this.selectElementsButton.Margin = new Thickness(0.0);
			selectElementsButton.IsEnabled = false;
			selectElementsButton.ToolTip = Messages.OL();
            this.selectElementsButton.Click += OnSelectElementsClick;
			selectRow.Children.Add(this.selectElementsButton);
			rightColumn.Children.Add(selectRow);
			this.exportButton.Margin = new Thickness(0.0, 8.0, 0.0, 0.0);
			exportButton.IsEnabled = false;
			exportButton.ToolTip = Messages.Ol();
            this.exportButton.Click += OnExportClick;
			rightColumn.Children.Add(this.exportButton);
			rightColumn.Children.Add(new TextBlock
			{
				Text = Messages.OM(),
				Foreground = Theme.Text,
				FontSize = 12.0,
				TextWrapping = TextWrapping.Wrap,
				Margin = new Thickness(0.0, 10.0, 0.0, 0.0)
			});
			Grid.SetColumn(rightColumn, 1);
			grid.Children.Add(rightColumn);
			return grid;
		}

		/// <summary>
		/// Marks the window busy before handing LoadModelData to the data source. LoadModelData's
		/// dispatcher callback clears the busy state, even on error. With no data source the window
		/// stays as built, with empty combos.
		/// </summary>
		private void LoadModel()
		{
			if (dataSource != null)
			{
				SetBusy(busy: true, Messages.Oe());
				dataSource.Enqueue(LoadModelData);
			}
		}

		private void Analyze()
		{
			// All inputs are read here on the UI thread and captured in locals. The delegate then
			// uses only those locals, not the controls.
			if (dataSource != null && !isBusy)
			{
				// A missing or out-of-range level selection stops here with a status message. A
				// missing scheme does not stop the analysis; it becomes -1.
				if (levelCombo.SelectedIndex < 0 || levelCombo.SelectedIndex >= levelEntries.Count)
				{
					statusText.Text = Messages.Om();
					return;
				}
				long levelId = levelEntries[levelCombo.SelectedIndex].Id;
				long schemeId = ((schemeCombo.SelectedIndex >= 0 && schemeCombo.SelectedIndex < schemeEntries.Count) ? schemeEntries[schemeCombo.SelectedIndex].Id : (-1));
				AreaMode mode = ((exteriorRadio.IsChecked == true) ? AreaMode.Exterior : AreaMode.Interior);
                // Tolerance is passed as a fraction. A box value of 75 becomes 0.75, and any
                // invalid entry becomes 50 and so 0.5 through GetTolerancePercent.
                TakeoffSettings options = new TakeoffSettings
				{
					IncludeOpenings = (includeOpeningsCheck.IsChecked == true),
					IncludeHidden = (extraOptionCheck.IsChecked == true),
					Tolerance = GetTolerancePercent() / 100.0,
					RoundValues = (roundValuesCheck.IsChecked == true)
				};
				// Options are saved before the request, so they persist even if the analysis
				// throws.
				SaveSettings();
				SetBusy(busy: true, Messages.ON());
				dataSource.Enqueue(delegate(UIApplication uiApp)
				{
					TakeoffReport report = null;
					string error = Messages.e();
					string title = Messages.e();
					try
					{
						Document document = uiApp.ActiveUIDocument?.Document;
						if (document == null)
						{
							error = Messages.Bg();
						}
						else
						{
							title = document.Title ?? Messages.e();
							// The level is looked up by id. The as cast yields null if the id no
							// longer names a Level, and that null is passed on unchanged.
							Level level = document.GetElement(ElementIdConverter.ToElementId(levelId)) as Level;
							report = SectionAnalyzer.AnalyzeLevelSection(document, level, mode, options);
						}
					}
					catch (Exception ex)
					{
						Logger.AppendException(Messages.aRQ(), ex);
						error = ex.Message;
					}
					base.Dispatcher.Invoke((Action)delegate
					{
						// Every result field is replaced, with empty lists when report is null, so
						// a failed run disables the action buttons instead of leaving old data
						// usable. The report box text is rewritten only when a report exists.
						loopAreas = report?.Rooms ?? new List<LoopArea>();
						resultSchemeId = schemeId;
						resultLevelId = levelId;
						resultMode = mode;
						primaryIds = report?.PrimaryIds ?? new List<long>();
						elementIds = report?.ElementIds ?? new List<long>();
						reportTags = report?.Tags ?? new List<string>();
						reportTitle = report?.Title ?? Messages.e();
						documentTitle = title;
						exportButton.IsEnabled = reportTags.Count > 0;
						createAreasButton.IsEnabled = loopAreas.Count > 0;
						selectPrimaryButton.IsEnabled = primaryIds.Count > 0;
						selectElementsButton.IsEnabled = elementIds.Count > 0;
						// The new outlines get a fresh fit, since zoom and pan from the previous
						// result would not match the new extents.
						ResetView();
						if (report != null)
						{
							StringBuilder stringBuilder = new StringBuilder();
							stringBuilder.AppendLine(string.Format(CultureInfo.CurrentCulture, Messages.aRq(), report.Rooms.Count, report.TotalArea()));
							stringBuilder.AppendLine(string.Format(CultureInfo.CurrentCulture, Messages.aRR(), report.RoomCount, report.WallCount, report.OpeningCount, report.OutlineCount, report.HoleCount));
							stringBuilder.AppendLine(string.Format(CultureInfo.CurrentCulture, Messages.aRr(), report.UnenclosedRoomCount));
							if (report.BelowToleranceCount > 0)
							{
								stringBuilder.AppendLine(string.Format(CultureInfo.CurrentCulture, Messages.aRS(), report.BelowToleranceCount));
							}
							if (report.HiddenCount > 0)
							{
								stringBuilder.AppendLine(string.Format(CultureInfo.CurrentCulture, Messages.aRs(), report.HiddenCount));
							}
							if (mode == AreaMode.Exterior)
							{
								// This status line is written only for exterior mode.
								stringBuilder.AppendLine(report.HasOpenEdges ? Messages.aRt() : Messages.aRT());
							}
							if (report.UnreadableRoomCount > 0)
							{
								stringBuilder.AppendLine(Messages.aRU() + report.UnreadableRoomCount);
							}
							foreach (string note in report.Notes)
							{
								stringBuilder.AppendLine(note);
							}
							AreaPlanWindow.AppendTopCounts(stringBuilder, Messages.aRu(), report.PrimaryCounts);
							AreaPlanWindow.AppendTopCounts(stringBuilder, Messages.aRV(), report.SecondaryCounts);
							foreach (LoopArea room in report.Rooms)
							{
								// Multiplying AreaSqFt by 0.09290304 converts square feet to
								// square metres, so a 100 sq ft loop is formatted from 9.290304.
								// The second value is the loop's hole count.
								stringBuilder.AppendLine(string.Format(CultureInfo.CurrentCulture, Messages.aRv(), room.AreaSqFt * 0.09290304, room.Loops.Count, string.IsNullOrEmpty(room.Name) ? Messages.e() : (Messages.aRW() + room.Name)));
							}
							reportBox.Text = stringBuilder.ToString();
						}
						RedrawPlan();
						// SetBusy runs last and recomputes every button from the lists just
						// assigned, so it overrides the IsEnabled values set above.
						SetBusy(busy: false, string.IsNullOrEmpty(error) ? Messages.aRw() : error);
					});
				});
			}
		}

		/// <summary>
		/// Rebuilds the canvas from scratch on each call. It measures the plan's bounding box, fits
		/// it to the canvas with a margin, applies zoom and pan, and draws each boundary followed
		/// by its holes.
		/// </summary>
		private void RedrawPlan()
		{
			Canvas canvas = planCanvas;
			canvas.Children.Clear();
			if (loopAreas.Count == 0)
			{
				return;
			}
			double actualWidth = canvas.ActualWidth;
            double viewHeight = canvas.ActualHeight;

            // Below 20 pixels in either direction, the space left after the 28-pixel margin is too
            // small or negative, so nothing is drawn.
            if (actualWidth < 20.0 || viewHeight < 20.0)
			{
				return;
			}
			// Only the outer boundaries set the extents. The hole loops are drawn later with the
			// same transform.
			double minX = double.MaxValue;
			double minY = double.MaxValue;
			double maxX = double.MinValue;
			double maxY = double.MinValue;
			foreach (LoopArea area in loopAreas)
			{
				foreach (XYZ point in SectionAnalyzer.TessellateLoopPoints(area.Boundary))
				{
					minX = Math.Min(minX, point.X);
					maxX = Math.Max(maxX, point.X);
                    minY = Math.Min(minY, point.Y);
                    maxY = Math.Max(maxY, point.Y);
				}
			}
			// minX is still greater than maxX only when no boundary produced any point.
			if (minX > maxX)
			{
				return;
			}
			// A floor of 1e-6 prevents division by zero when an outline collapses to a point or a
			// straight line.
			double spanX = Math.Max(maxX - minX, 1E-06);
			double spanY = Math.Max(maxY - minY, 1E-06);
			// The fit leaves 14 pixels on each side. For example, a 628 by 428 canvas and a plan
			// 100 ft wide and 50 ft deep give min(600/100, 400/50) = 6 pixels per foot at zoom 1,
			// so the width decides the scale.
			double scale = Math.Min((actualWidth - 28.0) / spanX, (viewHeight - 28.0) / spanY) * zoom;
			// Centres the scaled plan. In the example above, offsetX = (628 - 600)/2 = 14 and
			// offsetY = (428 - 300)/2 = 64, so the plan's lowest Y lands at canvas y 364 and its
			// highest at 64.
			double offsetX = (actualWidth - spanX * scale) / 2.0 + panOffset.X;
			double offsetY = (viewHeight - spanY * scale) / 2.0 - panOffset.Y;
			foreach (LoopArea area in loopAreas)
			{
				DrawLoop(area.Boundary, isHole: false, minX, minY, scale, offsetX, offsetY, viewHeight);
				foreach (CurveLoop loop in area.Loops)
				{
					// Holes are drawn after their boundary so their white fill covers the
					// boundary's fill. Drawing them first would hide the holes.
					DrawLoop(loop, isHole: true, minX, minY, scale, offsetX, offsetY, viewHeight);
				}
			}
		}

		/// <summary>
		/// Selects by id first, then by trimmed, case-sensitive name, then falls back to the first
		/// entry. It returns true only for an id match. For example, id 0 and a stored name of " L2
		/// " select the entry named "L2" and return false. An empty list leaves the combo
		/// unselected.
		/// </summary>
		private static bool SelectEntry(ComboBox combo, List<(long Id, string Name)> items, long id, string name)
		{
			if (items.Count == 0)
			{
				return false;
			}
			if (id > 0)
			{
				int index = items.FindIndex((((long Id, string Name) i) => i.Id == id));
				if (index >= 0)
				{
					combo.SelectedIndex = index;
					return true;
				}
			}
			int nameIndex = (string.IsNullOrWhiteSpace(name) ? (-1) : items.FindIndex((((long Id, string Name) i) => string.Equals(i.Name, name.Trim(), StringComparison.Ordinal))));
			combo.SelectedIndex = ((nameIndex >= 0) ? nameIndex : 0);
			return false;
		}

		/// <summary>
		/// Lower-cases the scheme and view names joined by a separator and looks for marker texts.
		/// Either of the first two markers gives true, which LoadModelData applies as exterior.
		/// Either of the other two gives false, and no marker gives null. The first test wins when
		/// both kinds appear.
		/// </summary>
		private static bool? GuessMode(string schemeName, string viewName)
		{
			string names = (schemeName + Messages.dw() + viewName).ToLowerInvariant();
			if (names.Contains(Messages.On()) || names.Contains(Messages.OO()))
			{
				return true;
			}
			if (names.Contains(Messages.Oo()) || names.Contains(Messages.OP()))
			{
				return false;
			}
			return null;
		}

		/// <summary>
		/// Writes every current option into a freshly loaded store and saves it. Any failure is
		/// only logged. The combo SelectedItem is a name string because ItemsSource holds names.
		/// Reading the tolerance can rewrite the box as a side effect.
		/// </summary>
		private void SaveSettings()
		{
			try
			{
				SettingsStore store = SettingsStore.Load();
				store.AreaSchemeName = (schemeCombo.SelectedItem as string) ?? Messages.e();
				store.LevelName = (levelCombo.SelectedItem as string) ?? Messages.e();
				store.ExteriorMode = exteriorRadio.IsChecked == true;
				store.IncludeOpenings = includeOpeningsCheck.IsChecked == true;
				store.IncludeHidden = extraOptionCheck.IsChecked == true;
				store.TolerancePercent = GetTolerancePercent();
				store.RoundValues = roundValuesCheck.IsChecked == true;
				store.Save();
			}
			catch (Exception ex)
			{
				Logger.AppendLine(Messages.Op() + ex.Message);
			}
		}

		/// <summary>
		/// Clamps the new zoom to 0.4 to 40 and returns without redrawing when it would not change,
		/// such as 40 times 1.25. The pan is rescaled so the plan point under the anchor stays
		/// there, in Y as in X. For example, with a width of 600, pan 0, anchor x 400 and zoom going
		/// from 1 to 1.25, the new pan.X is (300 - 400) * 1.25 - 300 + 400 = -25.
		/// </summary>
		private void ZoomAt(double factor, Point anchor)
		{
			double newZoom = Math.Max(0.4, Math.Min(zoom * factor, 40.0));
			if (Math.Abs(newZoom - zoom) < 1E-09)
			{
				return;
			}
			double centerX = planCanvas.ActualWidth / 2.0;
			double centerY = planCanvas.ActualHeight / 2.0;
			double ratio = newZoom / zoom;
			panOffset = new Point((panOffset.X + centerX - anchor.X) * ratio - centerX + anchor.X, (panOffset.Y + centerY - anchor.Y) * ratio - centerY + anchor.Y);
			zoom = newZoom;
			RedrawPlan();
		}

		/// <summary>
		/// Accepts invariant integers from 10 to 100 inclusive after trimming. Anything else, such
		/// as "9" or "7.5", rewrites the box and returns 50.
		/// </summary>
		private int GetTolerancePercent()
		{
			string text = (toleranceBox.Text ?? Messages.e()).Trim();
			if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) && result >= 10 && result <= 100)
			{
				return result;
			}
			toleranceBox.Text = Messages.OQ();
			return 50;
		}

		/// <summary>
		/// Restores the fitted view of zoom 1 and no pan. Analysis and right-click both call this.
		/// </summary>
		private void ResetView()
		{
			zoom = 1.0;
			panOffset = new Point(0.0, 0.0);
			RedrawPlan();
		}

		/// <summary>
		/// Lists the 12 highest counts in descending order. Ties keep the dictionary's order
		/// because OrderByDescending is stable. With 15 keys this gives 12 lines plus one line
		/// reporting 3 more. A null or empty dictionary adds nothing, not even the header.
		/// </summary>
		private static void AppendTopCounts(StringBuilder builder, string header, Dictionary<string, int> counts)
		{
			if (counts == null || counts.Count == 0)
			{
				return;
			}
			builder.AppendLine(header + Messages.gE());
			foreach (KeyValuePair<string, int> item in counts.OrderByDescending((KeyValuePair<string, int> pair) => pair.Value).Take(12))
			{
				builder.AppendLine(string.Format(CultureInfo.CurrentCulture, Messages.Oq(), item.Key, item.Value));
			}
			if (counts.Count > 12)
			{
				builder.AppendLine(string.Format(CultureInfo.CurrentCulture, Messages.OR(), counts.Count - 12));
			}
		}

		/// <summary>
		/// Walks from the assembly's folder up toward the root and returns the first folder name
		/// that has four characters, begins with the given prefix and is all digits. The loop ends
		/// because GetDirectoryName returns null at a root. Any exception is swallowed and the
		/// fallback text is returned.
		/// </summary>
		private static string GetRevitYearFolder()
		{
			try
			{
				string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location ?? Messages.e());
				while (!string.IsNullOrEmpty(folder))
				{
					string fileName = Path.GetFileName(folder);
					if (fileName.Length == 4 && fileName.StartsWith(Messages.Or(), StringComparison.Ordinal) && fileName.All(char.IsDigit))
					{
						return fileName;
					}
					folder = Path.GetDirectoryName(folder);
				}
			}
			catch
			{
			}
			return Messages.e();
		}

		private void CreateAreas()
		{
			// Needs a finished analysis with loops and a scheme id above zero. It asks for
			// confirmation, showing the scheme name, level name and loop count, before any model
			// change.
			if (!isBusy && loopAreas.Count != 0)
			{
				if (resultSchemeId <= 0)
				{
					statusText.Text = Messages.OS();
					return;
				}
				// FirstOrDefault on a tuple list returns a default tuple with a null Name when the
				// id is not listed, and the ?? operator covers that case.
				string schemeName = schemeEntries.FirstOrDefault(((long Id, string Name) s) => s.Id == resultSchemeId).Name ?? Messages.e();
				string levelName = levelEntries.FirstOrDefault(((long Id, string Name) l) => l.Id == resultLevelId).Name ?? Messages.e();
				if (MessageBox.Show(this, string.Format(CultureInfo.CurrentCulture, Messages.Os(), schemeName, levelName, loopAreas.Count), Messages.OT(), MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
				{
					return;
				}
				// The loops and the analysed ids are copied into locals, so the delegate reads
				// these fixed values and never the window's fields.
				List<LoopArea> regions = loopAreas.ToList();
				long schemeId = resultSchemeId;
				long levelId = resultLevelId;
				AreaMode mode = resultMode;
				SetBusy(busy: true, Messages.Ot());
				dataSource.Enqueue(delegate(UIApplication uiApp)
				{
					AreaResult result = null;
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
							// With no plan view for this scheme and level, only an error is
							// reported and BuildAreas is not called.
							ViewPlan viewPlan = AreaUtils.FindPlanView(document, schemeId, levelId);
							if (viewPlan == null)
							{
								error = Messages.aRX();
							}
							else
							{
								Level level = document.GetElement(ElementIdConverter.ToElementId(levelId)) as Level;
								result = AreaUtils.BuildAreas(document, viewPlan, level, mode, regions);
							}
						}
					}
					catch (Exception ex)
					{
						Logger.AppendException(Messages.nS(), ex);
						error = ex.Message;
					}
					base.Dispatcher.Invoke((Action)delegate
					{
						if (result != null)
						{
							// Appends to the existing report text instead of replacing it, so the
							// analysis summary stays above the creation results.
							StringBuilder stringBuilder = new StringBuilder(reportBox.Text);
							if (result.SkippedLines > 0)
							{
								stringBuilder.AppendLine(string.Format(CultureInfo.CurrentCulture, Messages.aRx(), result.SkippedLines));
							}
							stringBuilder.AppendLine(result.Succeeded ? string.Format(CultureInfo.CurrentCulture, Messages.aRy(), result.DeletedCount, result.LinesCreated, result.ExistingAreas, result.CreatedAreas) : (Messages.aRY() + result.ErrorMessage));
							foreach (string message in result.Messages)
							{
								stringBuilder.AppendLine(message);
							}
							reportBox.Text = stringBuilder.ToString();
							// A failed result that threw no exception still puts its error message
							// in the status bar.
							if (!result.Succeeded && string.IsNullOrEmpty(error))
							{
								error = result.ErrorMessage;
							}
						}
						SetBusy(busy: false, string.IsNullOrEmpty(error) ? Messages.aRZ() : error);
					});
				});
			}
		}

		/// <summary>
		/// The file name and the scheme line use the current combo selections, which may differ
		/// from the analysed scheme and level. Cancelling the dialog returns before anything is
		/// written.
		/// </summary>
		private void ExportReport()
		{
			if (reportTags.Count == 0)
			{
				return;
			}
			string levelName = (levelCombo.SelectedItem as string) ?? Messages.OU();
			SaveFileDialog saveFileDialog = new SaveFileDialog();
			saveFileDialog.Title = Messages.Ou();
			saveFileDialog.Filter = Messages.OV();
			// The level name goes through SanitizeFileName so characters that are invalid in file
			// names become hyphens. A timestamp keeps repeated exports from colliding.
			saveFileDialog.FileName = Messages.Ov() + SanitizeFileName(levelName) + Messages.gj() + DateTime.Now.ToString(Messages.OW(), CultureInfo.InvariantCulture) + Messages.dr();
			saveFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
			if (!saveFileDialog.ShowDialog(this).GetValueOrDefault())
			{
				return;
			}
			try
			{
				StringBuilder stringBuilder = new StringBuilder();
				// The header line combines the version, the year folder (possibly the fallback
				// text) and the current time, followed by the document, scheme and report titles.
				stringBuilder.AppendLine(Messages.Og() + UpdateChecker.CurrentVersion + Messages.Ow() + GetRevitYearFolder() + Messages.eG() + DateTime.Now.ToString(Messages.fk(), CultureInfo.CurrentCulture));
				stringBuilder.AppendLine(Messages.OX() + documentTitle);
				stringBuilder.AppendLine(Messages.Ox() + (schemeCombo.SelectedItem as string));
				stringBuilder.AppendLine(reportTitle);
				stringBuilder.AppendLine();
				stringBuilder.AppendLine(reportBox.Text);
				stringBuilder.AppendLine();
				stringBuilder.AppendLine(Messages.OY());
				stringBuilder.AppendLine(Messages.Oy());
				foreach (string tag in reportTags)
				{
					stringBuilder.AppendLine(tag);
				}
				// Writes UTF-8 with a byte-order mark and replaces any existing file at that path.
				File.WriteAllText(saveFileDialog.FileName, stringBuilder.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
				statusText.Text = Messages.OZ() + saveFileDialog.FileName;
				// Runs only after the write succeeded. Failures from either step land in the
				// catch, which logs them and shows the message in the status bar.
				PathOpener.RevealPath(saveFileDialog.FileName);
			}
			catch (Exception ex)
			{
				Logger.AppendException(Messages.Oz(), ex);
				statusText.Text = Messages.oA() + ex.Message;
			}
		}

		/// <summary>
		/// Replaces each invalid file-name character with a hyphen and then trims, so "A/B "
		/// becomes "A-B". A null name uses the fallback text.
		/// </summary>
		private static string SanitizeFileName(string name)
		{
			StringBuilder stringBuilder = new StringBuilder();
			string text = name ?? Messages.e();
			for (int i = 0; i < text.Length; i++)
			{
				char value = text[i];
				stringBuilder.Append(Path.GetInvalidFileNameChars().Contains(value) ? '-' : value);
			}
			return stringBuilder.ToString().Trim();
		}

		/// <summary>
		/// Copies the ids before the request and keeps only those that still resolve in the
		/// document. For example, 10 ids with 2 since deleted select 8, and the status reports 8
		/// with the given label.
		/// </summary>
		private void SelectElements(List<long> ids, string label)
		{
			if (isBusy || ids == null || ids.Count == 0)
			{
				return;
			}
			List<long> idsCopy = ids.ToList();
			SetBusy(busy: true, Messages.oa());
			dataSource.Enqueue(delegate(UIApplication uiApp)
			{
				string message = Messages.e();
				try
				{
					UIDocument activeUIDocument = uiApp.ActiveUIDocument;
					if (activeUIDocument == null)
					{
						message = Messages.Bg();
					}
					else
					{
						List<ElementId> found = new List<ElementId>();
						foreach (long id in idsCopy)
						{
							ElementId elementId = ElementIdConverter.ToElementId(id);
							if (activeUIDocument.Document.GetElement(elementId) != null)
							{
								found.Add(elementId);
							}
						}
						// SetElementIds replaces the current selection with the ids found. An
						// empty list clears the selection.
						activeUIDocument.Selection.SetElementIds(found);
						message = string.Format(CultureInfo.CurrentCulture, Messages.aRz(), found.Count, label);
					}
				}
				catch (Exception ex)
				{
					Logger.AppendException(Messages.arA(), ex);
					message = ex.Message;
				}
				base.Dispatcher.Invoke((Action)delegate
				{
					SetBusy(busy: false, message);
				});
			});
		}

		/// <summary>
		/// This is the only place that sets isBusy and the button states. Each action button is
		/// enabled only when the window is idle and that button's result list is non-empty.
		/// </summary>
		private void SetBusy(bool busy, string status)
		{
			isBusy = busy;
			analyzeButton.IsEnabled = !busy;
			createAreasButton.IsEnabled = !busy && loopAreas.Count > 0;
			selectPrimaryButton.IsEnabled = !busy && primaryIds.Count > 0;
			selectElementsButton.IsEnabled = !busy && elementIds.Count > 0;
			exportButton.IsEnabled = !busy && reportTags.Count > 0;
			statusText.Text = status;
		}

		private void OnWindowLoaded(object sender, RoutedEventArgs e)
		{
			LoadModel();
		}

		private void OnWindowClosed(object s, EventArgs e)
		{
			SaveSettings();
		}

		private void OnCanvasSizeChanged(object sender, SizeChangedEventArgs e)
		{
			RedrawPlan();
		}

		private void OnCanvasMouseWheel(object sender, MouseWheelEventArgs e)
		{
			ZoomAt((e.Delta > 0) ? 1.25 : 0.8, e.GetPosition(planCanvas));
		}

		private void OnCanvasMouseDown(object sender, MouseButtonEventArgs e)
		{
			// Capturing the mouse keeps move and release events coming to the canvas when the
			// pointer leaves it, so a drag always ends in OnCanvasMouseUp.
			lastDragPoint = e.GetPosition(planCanvas);
			isDragging = true;
			planCanvas.CaptureMouse();
		}

		private void OnCanvasMouseMove(object sender, MouseEventArgs e)
		{
			if (isDragging)
			{
				Point position = e.GetPosition(planCanvas);
			    // Adds the pointer delta directly. Moving 10 pixels right and 5 down shifts the
			    // drawing by the same 10 and 5 pixels, because RedrawPlan adds X and moves the
			    // drawing down by Y.
			    this.panOffset = new System.Windows.Point(this.panOffset.X + (position.X - this.lastDragPoint.X), this.panOffset.Y + (position.Y - this.lastDragPoint.Y));
				lastDragPoint = position;
				RedrawPlan();
			}
		}

		private void OnCanvasMouseUp(object sender, MouseButtonEventArgs e)
		{
			isDragging = false;
			planCanvas.ReleaseMouseCapture();
		}

		private void OnCanvasRightButtonUp(object sender, MouseButtonEventArgs e)
		{
			// Right-click restores the fitted view without changing the analysis.
			ResetView();
		}

		private void OnAnalyzeClick(object sender, RoutedEventArgs e)
		{
			Analyze();
		}

		private void OnCreateAreasClick(object sender, RoutedEventArgs e)
		{
			CreateAreas();
		}

		private void OnSelectPrimaryClick(object sender, RoutedEventArgs e)
		{
			SelectElements(primaryIds, Messages.oB());
		}

		private void OnSelectElementsClick(object sender, RoutedEventArgs e)
		{
			SelectElements(elementIds, Messages.ob());
		}

		private void OnExportClick(object sender, RoutedEventArgs e)
		{
			ExportReport();
		}

		private void LoadModelData(UIApplication uiApp)
		{
			// Gathers levels sorted by elevation and area schemes sorted by name. If the active
			// view is a plan with an area scheme, it also takes that scheme's id, the view's level
			// id and a mode guess. Everything is applied to the controls in one dispatcher
			// callback.
			List<(long Id, string Name)> levels = new List<(long, string)>();
			List<(long Id, string Name)> schemes = new List<(long, string)>();
			string error = Messages.e();
			long activeSchemeId = -1L;
			long activeLevelId = -1L;
			bool? guessedMode = null;
			try
			{
				Document document = uiApp.ActiveUIDocument?.Document;
				if (document == null)
				{
					error = Messages.Bg();
				}
				else
				{
					foreach (Level level in from Level l in new FilteredElementCollector(document).OfClass(typeof(Level))
						orderby l.Elevation
						select l)
					{
						levels.Add((ElementIdConverter.ToLong(level.Id), level.Name));
					}
					foreach (AreaScheme scheme in from AreaScheme s in new FilteredElementCollector(document).OfClass(typeof(AreaScheme))
						orderby s.Name
						select s)
					{
						schemes.Add((ElementIdConverter.ToLong(scheme.Id), scheme.Name));
					}
					ViewPlan activeView = document.ActiveView as ViewPlan;
					if (activeView != null && activeView.AreaScheme != null)
					{
						activeSchemeId = ElementIdConverter.ToLong(activeView.AreaScheme.Id);
						if (activeView.GenLevel != null)
						{
							activeLevelId = ElementIdConverter.ToLong(activeView.GenLevel.Id);
						}
						guessedMode = GuessMode(activeView.AreaScheme.Name, activeView.Name);
					}
				}
			}
			catch (Exception ex)
			{
				Logger.AppendException(Messages.oC(), ex);
				error = ex.Message;
			}
			// Combos, entry lists and the busy state are updated together, so each SelectedIndex
			// always matches the entry list it came from.
			base.Dispatcher.Invoke((Action)delegate
			{
				levelEntries = levels;
				schemeEntries = schemes;
				levelCombo.ItemsSource = levels.Select((((long Id, string Name) l) => l.Name)).ToList();
				schemeCombo.ItemsSource = schemes.Select((((long Id, string Name) s) => s.Name)).ToList();
				// The non-short-circuit | makes sure both combos get a selection even when the
				// scheme already matched by id. The result is true when either one matched by id.
				bool matched = SelectEntry(schemeCombo, schemes, activeSchemeId, settings.AreaSchemeName) | SelectEntry(levelCombo, levels, activeLevelId, settings.LevelName);
				// The mode radios change only when the active view's names gave a hint; otherwise
				// the stored setting stays.
				if (guessedMode.HasValue)
				{
					exteriorRadio.IsChecked = guessedMode.Value;
					interiorRadio.IsChecked = !guessedMode.Value;
				}
				SetBusy(busy: false, string.IsNullOrEmpty(error) ? string.Format(CultureInfo.CurrentCulture, Messages.aRP(), levels.Count, schemes.Count, matched ? Messages.aRp() : Messages.e()) : error);
			});
		}

		/// <summary>
		/// Skips loops with fewer than three tessellated points, since they cannot form a polygon.
		/// Boundaries get a thicker stroke and a coloured fill, while holes get a thinner stroke
		/// and a white fill.
		/// </summary>
		private void DrawLoop(CurveLoop loop, bool isHole, double minX, double minY, double scale, double offsetX, double offsetY, double viewHeight)
		{
			List<XYZ> points = SectionAnalyzer.TessellateLoopPoints(loop);
			if (points.Count < 3)
			{
				return;
			}
			Polygon polygon = new Polygon();
			polygon.StrokeThickness = (isHole ? 1.2 : 1.8);
			polygon.Fill = (isHole ? Brushes.White : new SolidColorBrush(Color.FromRgb(230, 241, 251)));
			polygon.Stroke = (isHole ? new SolidColorBrush(Color.FromRgb(136, 135, 128)) : new SolidColorBrush(Color.FromRgb(24, 95, 165)));
			PointCollection pointCollection = new PointCollection();
			foreach (XYZ point in points)
			{
				// Canvas y grows downward, so the plan's Y is subtracted from viewHeight - offsetY
				// to flip it. Higher plan Y therefore appears nearer the top of the canvas.
				pointCollection.Add(new Point(offsetX + (point.X - minX) * scale, viewHeight - offsetY - (point.Y - minY) * scale));
			}
			polygon.Points = pointCollection;
			planCanvas.Children.Add(polygon);
		}
    }
}
