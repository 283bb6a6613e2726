/*
 * Supplies factory methods that create WPF controls pre-styled from Theme, so windows get
 * consistent labels, text boxes, buttons, tables and cards. The brush fields re-expose Theme
 * brushes under local names and are read once when the class initialises. Every method returns a
 * new control without a parent; callers place it in their own layout.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace IdsIfcValidator.UI
{
    /// <summary>
    /// Helpers for building WPF controls in the common theme.
    /// </summary>
    internal static class UiFactory
    {
        public static readonly Brush Accent = Theme.Accent;
        public static readonly Brush AccentHover = Theme.AccentDeep;
        public static readonly Brush PanelBg = Theme.Page;
        public static readonly Brush Border = Theme.Line;
        public static readonly Brush FailBg = Theme.FailBg;
        public static readonly Brush FailFg = Theme.Fail;
        public static readonly Brush OkFg = Theme.Ok;
        public static readonly Brush Muted = Theme.Muted;

        /// <summary>
        /// A NaN width leaves the label auto-sized. Bold labels use the ink colour and normal ones
        /// the muted colour, and long text is cut with an ellipsis.
        /// </summary>
        public static TextBlock Label(string text, double width = double.NaN, bool bold = false)
        {
            return new TextBlock
            {
                Text = text,
                Width = width,
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = bold ? Theme.Ink : Theme.Muted,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
        }

        public static TextBox TextBox(string text, double width = double.NaN)
        {
            // A null text becomes an empty string, so callers can pass possibly missing values
            // directly.
            return new TextBox
            {
                Text = text ?? "",
                Width = width,
                MinHeight = 28,
                VerticalContentAlignment = VerticalAlignment.Center
            };
        }

        public static Button Button(string text, double width = 110, bool primary = false)
        {
            var button = new Button
            {
                Content = text,
                Width = width,
                Height = 30,
                Margin = new Thickness(0, 0, 8, 0)
            };
            // Only primary buttons get Theme's primary style; others keep the default. The right
            // margin of 8 spaces buttons placed side by side.
            if (primary)
            {
                button.Style = Theme.PrimaryButton;
            }
            return button;
        }

        public static DataGridTextColumn Column(string header, string path, double width, bool star = false)
        {
            return new DataGridTextColumn
            {
                Header = header,
                Binding = new Binding(path),
                Width = star ? new DataGridLength(width, DataGridLengthUnitType.Star)
                             : new DataGridLength(width)
            };
        }

        /// <summary>Grid for result tables.</summary>
        public static DataGrid Grid(bool highlightFails = true)
        {
            // Column generation is off, so only the columns callers add, for example through
            // Column, appear; the grid is read-only and cannot add or delete rows.
            var grid = new DataGrid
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

            if (highlightFails)
            {
                // Highlight rows bound to an IsFail property.
                var rowStyle = new Style(typeof(DataGridRow), Theme.TableRow);
                // Binds to IsFail on each row's data item and applies the fail colours when it is
                // true. Rows whose item lacks that property never match. The style is based on
                // Theme.TableRow, so its other setters still apply.
                var trigger = new DataTrigger
                {
                    Binding = new Binding("IsFail"),
                    Value = true
                };
                trigger.Setters.Add(new Setter(DataGridRow.BackgroundProperty, FailBg));
                trigger.Setters.Add(new Setter(DataGridRow.ForegroundProperty, FailFg));
                rowStyle.Triggers.Add(trigger);
                grid.RowStyle = rowStyle;
            }
            return grid;
        }

        /// <summary>
        /// Padding defaults to 14 on every side when none is given.
        /// </summary>
        public static Border Card(UIElement child, Thickness? padding = null)
            => Theme.CardPanel(child, padding ?? new Thickness(14));

        public static StackPanel Row(params UIElement[] children)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 8)
            };
            // Children are added in argument order; the bottom margin of 8 separates stacked rows.
            foreach (var child in children)
            {
                panel.Children.Add(child);
            }
            return panel;
        }
    }
}
