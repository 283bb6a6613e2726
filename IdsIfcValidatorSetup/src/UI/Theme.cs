/*
 * Holds the installer windows' shared look: a palette of frozen colour brushes, two styles built
 * from those brushes, and helpers that style a window, build a title block and wrap content in a
 * bordered card. Apply changes a window in place by setting its background, text colour and font.
 * Header and CardPanel each return a new element for the caller to place inside a window. All of
 * these read the same static brushes, so changing a brush here changes every window that uses it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace IdsIfcValidator.UI
{
    /// <summary>
    /// Colours, styles and framing shared by the installer's windows.
    /// </summary>
    internal static class Theme
    {
        public static readonly Brush Accent = Frozen(0x1F, 0x6F, 0xEB);
        public static readonly Brush AccentDeep = Frozen(0x17, 0x55, 0xB8);
        public static readonly Brush Page = Frozen(0xF4, 0xF6, 0xF9);
        public static readonly Brush Line = Frozen(0xD9, 0xDE, 0xE5);
        public static readonly Brush FailBg = Frozen(0xFD, 0xEC, 0xEC);
        public static readonly Brush Fail = Frozen(0xB4, 0x23, 0x18);
        public static readonly Brush Ok = Frozen(0x1E, 0x7E, 0x34);
        public static readonly Brush Muted = Frozen(0x6B, 0x72, 0x80);
        public static readonly Brush Ink = Frozen(0x1F, 0x29, 0x37);
        /// <summary>
        /// Brushes.White is already frozen by WPF, so it can be shared like the brushes made by
        /// Frozen.
        /// </summary>
        public static readonly Brush Card = Brushes.White;

        /// <summary>
        /// Static field initialisers run in declaration order, so these two must stay below the
        /// brushes they read; moved above them, the setters would capture null brushes.
        /// </summary>
        public static readonly Style PrimaryButton = CreatePrimaryButton();
        public static readonly Style TableRow = CreateTableRow();

        public static void Apply(Window window)
        {
            window.Background = Page;
            window.Foreground = Ink;
            window.FontFamily = new FontFamily("Segoe UI");
            window.FontSize = 13;
        }

        public static UIElement Header(string title, string subtitle)
        {
            var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            // The fixed prefix goes in front of every title, so callers pass only the page name;
            // for example, the title "Install" shows as "IDS Core · Install".
            panel.Children.Add(new TextBlock
            {
                Text = "IDS Core · " + title,
                FontSize = 20,
                FontWeight = FontWeights.SemiBold,
                Foreground = Ink
            });
            panel.Children.Add(new TextBlock
            {
                Text = subtitle,
                Foreground = Muted,
                Margin = new Thickness(0, 2, 0, 0)
            });
            return panel;
        }

        public static Border CardPanel(UIElement child, Thickness padding)
        {
            // Each call builds a new Border because a WPF element can have only one parent. The
            // 12-unit bottom margin matches Header's, so stacked headers and cards are spaced
            // evenly.
            return new Border
            {
                Child = child,
                Padding = padding,
                Background = Card,
                BorderBrush = Line,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Margin = new Thickness(0, 0, 0, 12)
            };
        }

        private static Style CreatePrimaryButton()
        {
            // This style has no key in any resource dictionary here, so a button takes it only
            // when its Style is set to this field.
            var style = new Style(typeof(Button));
            style.Setters.Add(new Setter(Control.BackgroundProperty, Accent));
            style.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
            style.Setters.Add(new Setter(Control.BorderBrushProperty, AccentDeep));
            style.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
            return style;
        }

        private static Style CreateTableRow()
        {
            var style = new Style(typeof(DataGridRow));
            style.Setters.Add(new Setter(Control.BackgroundProperty, Card));
            style.Setters.Add(new Setter(Control.ForegroundProperty, Ink));
            return style;
        }

        private static Brush Frozen(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            // Freezing makes the brush read-only and usable from any thread, which lets one static
            // instance serve every window.
            brush.Freeze();
            return brush;
        }
    }
}
