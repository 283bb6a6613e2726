/*
 * The add-in's theme: shared brushes, the primary-button and table-row styles, the card frame,
 * the window defaults, the header band and section headings. Brushes are frozen, so they can be
 * shared by every window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace App.Dialogs;

internal static class Theme
{
    public static readonly Brush Accent = Frozen(0x1F, 0x6F, 0xEB);   // accent
    public static readonly Brush OnAccent = Frozen(0xFF, 0xFF, 0xFF);   // text on accent
    public static readonly Brush Disabled = Frozen(0x9C, 0xA3, 0xAF);   // disabled
    public static readonly Brush Surface = Frozen(0xF4, 0xF6, 0xF9);   // window surface
    public static readonly Brush Card = Frozen(0xFF, 0xFF, 0xFF);   // card and table
    public static readonly Brush Ink = Frozen(0x1F, 0x29, 0x37);   // strong text
    public static readonly Brush Text = Frozen(0x4B, 0x55, 0x63);   // text
    public static readonly Brush Line = Frozen(0xD9, 0xDE, 0xE5);   // lines
    public static readonly Brush SelectedText = Frozen(0x0B, 0x3D, 0x91);   // selected text
    public static readonly Brush SelectedBackground = Frozen(0xE3, 0xEE, 0xFD);   // selected background
    public static readonly Brush Hover = Frozen(0xEE, 0xF2, 0xF7);   // hover
    public static readonly Brush HeaderBand = Frozen(0x17, 0x55, 0xB8);   // header band
    public static readonly FontFamily Monospace = new FontFamily("Consolas, Courier New");

    /// <summary>Primary button style.</summary>
    public static Style PrimaryButton()
    {
        var style = new Style(typeof(Button));
        style.Setters.Add(new Setter(Control.BackgroundProperty, Accent));
        style.Setters.Add(new Setter(Control.ForegroundProperty, OnAccent));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, HeaderBand));
        style.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        return style;
    }

    /// <summary>Table row style, with the hover brush under the mouse.</summary>
    public static Style TableRow()
    {
        var style = new Style(typeof(DataGridRow));
        style.Setters.Add(new Setter(Control.BackgroundProperty, Card));
        style.Setters.Add(new Setter(Control.ForegroundProperty, Ink));
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Control.BackgroundProperty, Hover));
        style.Triggers.Add(hover);
        return style;
    }

    /// <summary>A card frame around child.</summary>
    public static Border CardPanel(UIElement child, Thickness padding)
    {
        return new Border
        {
            Child = child,
            Padding = padding,
            Background = Card,
            BorderBrush = Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6)
        };
    }

    /// <summary>Window defaults: surface colour, text colour and font.</summary>
    public static void Apply(Window window)
    {
        window.Background = Surface;
        window.Foreground = Ink;
        window.FontFamily = new FontFamily("Segoe UI");
        window.FontSize = 13;
    }

    /// <summary>The header band with a title and a subtitle.</summary>
    public static Border Header(string title, string subtitle)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = OnAccent });
        panel.Children.Add(new TextBlock { Text = subtitle, Foreground = OnAccent, Opacity = 0.85, TextWrapping = TextWrapping.Wrap });
        return new Border
        {
            Child = panel,
            Background = HeaderBand,
            Padding = new Thickness(14, 10, 14, 10),
            CornerRadius = new CornerRadius(6),
            Margin = new Thickness(0, 0, 0, 10)
        };
    }

    /// <summary>A section heading.</summary>
    public static TextBlock Heading(string text)
    {
        return new TextBlock
        {
            Text = text,
            FontWeight = FontWeights.SemiBold,
            Foreground = Ink,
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
