/*
 * Builds WPF controls with shared sizes, margins and colours for the add-in's dialogs, and each
 * method returns a new control that has no parent, ready for the caller to place. The brushes are
 * public fields, so callers can colour their own elements to match. CreateTextBoxWithTooltip and
 * CreateLinkButton build on CreateTextBox and CreateButton, and CreateDataGrid reuses the
 * selected-row brushes. The only shared state is these readonly brushes, so the methods can be
 * called in any order.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Localization;

namespace App.Dialogs;

internal static class ControlFactory
{
    /// <summary>
    /// These brushes are read once, when the type is first used, and then shared by every control
    /// that uses them.
    /// </summary>
    public static readonly Brush AccentBrush = Theme.Accent;
    public static readonly Brush AccentTextBrush = Theme.OnAccent;
    public static readonly Brush SurfaceBrush = Theme.Surface;
    public static readonly Brush GridLineBrush = Theme.Line;
    public static readonly Brush SelectedBackgroundBrush = Theme.SelectedBackground;
    public static readonly Brush SelectedForegroundBrush = Theme.SelectedText;
    public static readonly Brush HoverBrush = Theme.Hover;
    public static readonly Brush TextBrush = Theme.Text;

    /// <summary>
    /// The default NaN width means Auto in WPF, so the block sizes to its text. With a fixed width,
    /// text that is too long is cut off with an ellipsis. Bold changes the weight and also the
    /// foreground brush. The non-bold foreground is the same brush as TextBrush. The right margin
    /// of 8 spaces the block from the next element in a horizontal row.
    /// </summary>
    public static TextBlock CreateTextBlock(string text, double width = double.NaN, bool bold = false)
    {
        return new TextBlock
        {
            Text = text,
            Width = width,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = bold ? Theme.Ink : Theme.Text,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
    }

    public static TextBox CreateTextBox(string text, double width = double.NaN)
    {
        return new TextBox
        {
            Text = text ?? Messages.e(),
            Width = width,
            MinHeight = 28,
            VerticalContentAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>Read-only monospaced text box for a window's report or log, scrolling both ways.</summary>
    public static TextBox CreateReportBox()
    {
        return new TextBox
        {
            IsReadOnly = true,
            FontFamily = Theme.Monospace,
            FontSize = 12,
            BorderThickness = new Thickness(0),
            TextWrapping = TextWrapping.NoWrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
        };
    }

    public static TextBox CreateTextBoxWithTooltip(string text, double width, string toolTip)
    {
        TextBox textBox = CreateTextBox(text, width);
        textBox.ToolTip = toolTip;
        return textBox;
    }

    public static Button CreateButton(string content, double width = 110, bool primary = false)
    {
        Button button = new Button
        {
            Content = content,
            Width = width,
            Height = 30,
            Margin = new Thickness(0, 0, 8, 0)
        };
        
        // A non-primary button keeps the default button style, and only primary buttons get the
        // Theme.PrimaryButton() style.
        if (primary)
        {
            button.Style = Theme.PrimaryButton();
        }
        
        return button;
    }

    public static Button CreateLinkButton(string url)
    {
        Button button = CreateButton(Messages.Lt(), 110, false);
        button.ToolTip = Messages.LU();
        // The string started by the shell is url placed between two Messages values. Any exception
        // from starting the process is caught and ignored, so the click handler never throws.
        button.Click += (sender, e) =>
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(Messages.me() + url + Messages.mF()) { UseShellExecute = true };
                Process.Start(startInfo);
            }
            catch
            {
            }
        };
        
        return button;
    }

    public static DataGridTextColumn CreateTextColumn(string header, string bindingPath, double width, bool star = false, bool readOnly = false)
    {
        DataGridTextColumn column = new DataGridTextColumn
        {
            Header = header,
            Binding = new Binding(bindingPath),
            IsReadOnly = readOnly
        };
        
        // With star, width is a weight for sharing the leftover space. For example, star columns
        // with weights 1 and 2 share 300 units as 100 and 200. Without star, width is a fixed size
        // in device-independent units.
        column.Width = star ? new DataGridLength(width, DataGridLengthUnitType.Star) : new DataGridLength(width);
        return column;
    }

    /// <summary>
    /// A centred tick column bound two-way to isCheckedPath, so each tick reaches the row at once;
    /// with enabledPath the box is enabled only where that row property is true.
    /// </summary>
    public static DataGridTemplateColumn CreateCheckColumn(string isCheckedPath, string enabledPath = null)
    {
        FrameworkElementFactory check = new FrameworkElementFactory(typeof(CheckBox));
        check.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        check.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        check.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new Binding(isCheckedPath)
        {
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        });
        if (enabledPath != null)
        {
            check.SetBinding(UIElement.IsEnabledProperty, new Binding(enabledPath));
        }
        return new DataGridTemplateColumn
        {
            Header = Messages.e(),
            Width = new DataGridLength(40),
            CellTemplate = new DataTemplate { VisualTree = check }
        };
    }

    public static DataGrid CreateDataGrid(bool highlightRows = true)
    {
        DataGrid grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            SelectionMode = DataGridSelectionMode.Extended,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            HorizontalGridLinesBrush = Theme.Line,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            RowHeaderWidth = 0,
            Background = Theme.Card,
            RowBackground = Theme.Card,
            AlternationCount = 2,
            BorderBrush = Theme.Line,
            BorderThickness = new Thickness(1),
            FontSize = 12,
            MinRowHeight = 26,
            EnableRowVirtualization = true,
            ColumnWidth = new DataGridLength(1, DataGridLengthUnitType.Auto)
        };

        if (highlightRows)
        {
            // The row style is based on Theme.TableRow(), so the trigger adds to that style instead of
            // replacing it.
            Style rowStyle = new Style(typeof(DataGridRow), Theme.TableRow());
            // This trigger binds to the row item's property whose path is given by Messages.Lu().
            // Rows where that value is true get the selected brushes. Rows where it is false, or
            // where the binding fails, keep the base style.
            DataTrigger trigger = new DataTrigger
            {
                Binding = new Binding(Messages.Lu()),
                Value = true
            };
            trigger.Setters.Add(new Setter(DataGridRow.BackgroundProperty, SelectedBackgroundBrush));
            trigger.Setters.Add(new Setter(DataGridRow.ForegroundProperty, SelectedForegroundBrush));
            rowStyle.Triggers.Add(trigger);
            grid.RowStyle = rowStyle;
        }
        
        return grid;
    }

    public static Border CreateBorder(UIElement child, Thickness? padding = null)
    {
        // A null padding becomes 14 on every side. An explicit Thickness, including zero, is used
        // as given.
        return Theme.CardPanel(child, padding ?? new Thickness(14));
    }

    public static StackPanel CreateStackPanel(params UIElement[] children)
    {
        StackPanel panel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 8)
        };
        
        // Children are added in argument order. WPF throws if a child already has another parent.
        foreach (var child in children)
        {
            panel.Children.Add(child);
        }
        
        return panel;
    }
}
