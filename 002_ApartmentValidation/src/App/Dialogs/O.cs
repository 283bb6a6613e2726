/*
 * The add-in's theme: shared brushes, the primary-button and table-row styles, the card frame,
 * the window defaults, the header band and section headings. Brushes are frozen, so they can be
 * shared by every window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace App.Dialogs;

internal static class O
{
    public static readonly Brush bzk = Frozen(0x1F, 0x6F, 0xEB);   // accent
    public static readonly Brush bzl = Frozen(0xFF, 0xFF, 0xFF);   // text on accent
    public static readonly Brush bzm = Frozen(0x9C, 0xA3, 0xAF);   // disabled
    public static readonly Brush bzn = Frozen(0xF4, 0xF6, 0xF9);   // window surface
    public static readonly Brush bzo = Frozen(0xFF, 0xFF, 0xFF);   // card and table
    public static readonly Brush bzp = Frozen(0x1F, 0x29, 0x37);   // strong text
    public static readonly Brush bzq = Frozen(0x4B, 0x55, 0x63);   // text
    public static readonly Brush bzr = Frozen(0xD9, 0xDE, 0xE5);   // lines
    public static readonly Brush bzt = Frozen(0x0B, 0x3D, 0x91);   // selected text
    public static readonly Brush bzu = Frozen(0xE3, 0xEE, 0xFD);   // selected background
    public static readonly Brush bzv = Frozen(0xEE, 0xF2, 0xF7);   // hover
    public static readonly Brush bzw = Frozen(0x17, 0x55, 0xB8);   // header band
    public static readonly FontFamily bzy = new FontFamily("Consolas, Courier New");

    /// <summary>Primary button style.</summary>
    public static Style A()
    {
        var style = new Style(typeof(Button));
        style.Setters.Add(new Setter(Control.BackgroundProperty, bzk));
        style.Setters.Add(new Setter(Control.ForegroundProperty, bzl));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, bzw));
        style.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        return style;
    }

    /// <summary>Table row style, with the hover brush under the mouse.</summary>
    public static Style a()
    {
        var style = new Style(typeof(DataGridRow));
        style.Setters.Add(new Setter(Control.BackgroundProperty, bzo));
        style.Setters.Add(new Setter(Control.ForegroundProperty, bzp));
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Control.BackgroundProperty, bzv));
        style.Triggers.Add(hover);
        return style;
    }

    /// <summary>A card frame around child.</summary>
    public static Border A(UIElement child, Thickness padding)
    {
        return new Border
        {
            Child = child,
            Padding = padding,
            Background = bzo,
            BorderBrush = bzr,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6)
        };
    }

    /// <summary>Window defaults: surface colour, text colour and font.</summary>
    public static void a(Window window)
    {
        window.Background = bzn;
        window.Foreground = bzp;
        window.FontFamily = new FontFamily("Segoe UI");
        window.FontSize = 13;
    }

    /// <summary>The header band with a title and a subtitle.</summary>
    public static Border A(string title, string subtitle)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = bzl });
        panel.Children.Add(new TextBlock { Text = subtitle, Foreground = bzl, Opacity = 0.85, TextWrapping = TextWrapping.Wrap });
        return new Border
        {
            Child = panel,
            Background = bzw,
            Padding = new Thickness(14, 10, 14, 10),
            CornerRadius = new CornerRadius(6),
            Margin = new Thickness(0, 0, 0, 10)
        };
    }

    /// <summary>A section heading.</summary>
    public static TextBlock A(string text)
    {
        return new TextBlock
        {
            Text = text,
            FontWeight = FontWeights.SemiBold,
            Foreground = bzp,
            Margin = new Thickness(0, 0, 0, 6)
        };
    }

    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
