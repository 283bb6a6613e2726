/*
 * Builds WPF controls with fixed sizes, margins and colours taken from App.Dialogs.Theme, so
 * dialogs and tables can be put together from these helpers instead of setting the same properties
 * by hand. The brush fields copy theme brushes once, when the class is first used. Each factory
 * method returns a new, unparented control, and the caller places it in its own layout.
 */
using App.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace App.Ui
{
    static class ControlFactory
    {
        /// <summary>
        /// Holds the same theme brush as TextBrush. Both fields keep the reference read at type
        /// initialisation, so a later replacement of the theme value does not reach them.
        /// </summary>
        public static readonly Brush SecondaryTextBrush = App.Dialogs.Theme.Text;

        public static readonly Brush BorderBrush = App.Dialogs.Theme.Line;

        public static readonly Brush SelectedForegroundBrush = App.Dialogs.Theme.SelectedText;

        public static readonly Brush TextBrush = App.Dialogs.Theme.Text;

        public static readonly Brush DisabledBrush = App.Dialogs.Theme.Disabled;

        public static readonly Brush HeaderBrush = App.Dialogs.Theme.HeaderBand;

        public static readonly Brush SelectedBackgroundBrush = App.Dialogs.Theme.SelectedBackground;

        public static readonly Brush HoverBrush = App.Dialogs.Theme.Hover;

        /// <summary>
        /// A NaN width, the default, lets the block size itself to its content. Labels get
        /// semi-bold weight and the Ink brush; other text gets normal weight and the Text brush.
        /// The 8-unit right margin spaces items in a horizontal row, and long text is cut with an
        /// ellipsis instead of wrapping.
        /// </summary>
        public static TextBlock CreateTextBlock(string text, double width = double.NaN, bool isLabel = false) => new TextBlock
        {
            Text = text,
            Width = width,
            FontWeight = isLabel ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = isLabel ? App.Dialogs.Theme.Ink : App.Dialogs.Theme.Text,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };

        public static TextBox CreateTextBox(string text, double width = double.NaN) => new TextBox
        {
            Text = text ?? StringTable.StringEntry9(),
            Width = width,
            MinHeight = 28,
            VerticalContentAlignment = VerticalAlignment.Center
        };

        public static Button CreateButton(string content, double width = 110, bool isPrimary = false)
        {
            var button = new Button
            {
                Content = content,
                Width = width,
                Height = 30,
                Margin = new Thickness(0, 0, 8, 0)
            };
            // Only primary buttons get the theme style; the others keep the default look at the
            // fixed 30-unit height.
            if (isPrimary) button.Style = App.Dialogs.Theme.PrimaryButton();
            return button;
        }

        /// <summary>
        /// With isStar the width is a share of the leftover space: columns of 1 and 2 stars split
        /// 300 free units into 100 and 200. Without it the width is a fixed size in
        /// device-independent units.
        /// </summary>
        public static DataGridTextColumn CreateTextColumn(string header, string bindingPath, double width, bool isStar = false) => new DataGridTextColumn
        {
            Header = header,
            Binding = new Binding(bindingPath),
            Width = isStar ? new DataGridLength(width, DataGridLengthUnitType.Star) : new DataGridLength(width)
        };

        public static DataGrid CreateDataGrid(bool highlightSelected = true)
        {
            // The grid is display-only. The caller must add the columns, rows cannot be edited,
            // added or deleted, and several rows can be selected at once.
            var grid = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                SelectionMode = DataGridSelectionMode.Extended,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                HorizontalGridLinesBrush = App.Dialogs.Theme.Line,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                RowHeaderWidth = 0,
                Background = App.Dialogs.Theme.Card,
                RowBackground = App.Dialogs.Theme.Card,
                AlternationCount = 2,
                BorderBrush = App.Dialogs.Theme.Line,
                BorderThickness = new Thickness(1),
                FontSize = 12,
                MinRowHeight = 26,
                EnableRowVirtualization = true,
                ColumnWidth = new DataGridLength(1, DataGridLengthUnitType.Auto)
            };
            // Without highlighting the grid keeps the default row style, so the TableRow theme
            // style is not applied either.
            if (highlightSelected)
            {
                var rowStyle = new Style(typeof(DataGridRow), App.Dialogs.Theme.TableRow());
                // The trigger binds against each row's data item, so the items need a boolean at
                // the StringEntry1011 path. While that value is true the row takes the selected
                // brushes; otherwise the base TableRow style applies.
                var trigger = new DataTrigger
                {
                    Binding = new Binding(StringTable.StringEntry1011()),
                    Value = true
                };
                trigger.Setters.Add(new Setter(Control.BackgroundProperty, SelectedBackgroundBrush));
                trigger.Setters.Add(new Setter(Control.ForegroundProperty, SelectedForegroundBrush));
                rowStyle.Triggers.Add(trigger);
                grid.RowStyle = rowStyle;
            }
            return grid;
        }

        /// <summary>
        /// Wraps the child in the theme card panel, with 14 units on every side when no padding is
        /// given.
        /// </summary>
        public static Border CreateBorder(UIElement child, Thickness? padding = null) => App.Dialogs.Theme.CardPanel(child, padding ?? new Thickness(14));

        public static StackPanel CreateStackPanel(params UIElement[] children)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 8)
            };
            // Children are added in argument order into a horizontal row with an 8-unit gap below
            // it.
            foreach (var child in children) panel.Children.Add(child);
            return panel;
        }
    }
}
