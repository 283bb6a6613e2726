/*
 * Renders a round badge of a thick circular track, a white centre disc, an accent arc over most of
 * the ring and a checkmark, all laid out on a 100-unit grid and scaled to the requested pixel
 * size. Render opens a DrawingVisual and applies the scale. DrawCheckRing then paints the layers
 * back to front, and the result is rasterized into a frozen bitmap. The onAccent flag swaps in
 * white and translucent white so the badge can sit on a coloured background.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace App.Dialogs;

/// <summary>
/// Circular checkmark badge drawn with vector geometry on a 100x100 grid
/// and scaled to the requested pixel size.
/// </summary>
internal static class CheckmarkBadge
{
    private static readonly Color TrackColor = Color.FromRgb(220, 232, 248);
    private static readonly Color AccentStrongLight = Color.FromRgb(42, 140, 249);
    private static readonly Color AccentStrongDeep = Color.FromRgb(20, 112, 245);

    private static readonly Point RingStart = new(86.6, 35.2);
    private static readonly Point RingSweepEnd = new(34.6, 86.4);
    private static readonly Color CheckColor = Color.FromRgb(31, 120, 245);

    public static BitmapSource Render(int size, bool onAccent = false)
    {
        var visual = new DrawingVisual();
        using (var ctx = visual.RenderOpen())
        {
            // Scaling by size/100 maps the 100-unit grid onto the bitmap; at size 32 each grid
            // unit becomes 0.32 pixels.
            ctx.PushTransform(new ScaleTransform(size / 100.0, size / 100.0));
            DrawCheckRing(ctx, onAccent);
            ctx.Pop();
        }

        // At 96 DPI one device-independent unit is one pixel, so the scaled grid fills exactly
        // size by size pixels; freezing makes the bitmap read-only and usable from other threads.
        var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    private static void DrawCheckRing(DrawingContext ctx, bool onAccent)
    {
        var center = new Point(50, 50);
        var ringBrush = onAccent
            ? new SolidColorBrush(Color.FromArgb(0x55, 0xFF, 0xFF, 0xFF))
            : new SolidColorBrush(TrackColor);
        // A 21-wide pen centred on radius 39.5 covers radii 29 to 50, so the track reaches the
        // edge of the grid.
        ctx.DrawEllipse(null, new Pen(ringBrush, 21), center, 39.5, 39.5);

        // Radius 29 meets the inner edge of the track; on accent the smaller 24 leaves an
        // uncovered band between disc and track.
        var discRadius = onAccent ? 24.0 : 29.0;
        ctx.DrawEllipse(Brushes.White, null, center, discRadius, discRadius);

        var ringGeometry = BuildRingGeometry();

        // In the light variant a 24-wide white stroke drawn under the 21-wide arc leaves a
        // 1.5-unit white edge on each side of it.
        if (!onAccent)
        {
            ctx.DrawGeometry(
                null,
                MakeRoundPen(Brushes.White, 24),
                ringGeometry);
        }

        Brush ringStroke = onAccent
            ? Brushes.White
            : new LinearGradientBrush(AccentStrongLight, AccentStrongDeep, new Point(0, 0), new Point(0, 1));
        ctx.DrawGeometry(
            null,
            MakeRoundPen(ringStroke, 21),
            ringGeometry);

        // Check sits centered on the ring.
        var checkGeometry = new StreamGeometry();
        using (var sg = checkGeometry.Open())
        {
            sg.BeginFigure(new Point(33, 50.6), false, false);
            sg.LineTo(new Point(44.9, 62), true, true);
            sg.LineTo(new Point(64.3, 40.9), true, true);
        }

        checkGeometry.Freeze();
        ctx.DrawGeometry(
            null,
            MakeRoundPen(new SolidColorBrush(CheckColor), 7.4),
            checkGeometry);
    }

    private static Geometry BuildRingGeometry()
    {
        var geometry = new StreamGeometry();
        using (var sg = geometry.Open())
        {
            sg.BeginFigure(RingStart, false, false);
            // Both end points lie about 39.5 from the centre, and the large-arc flag picks the
            // longer arc between them, so the stroke covers most of the circle and leaves a gap.
            sg.ArcTo(
                RingSweepEnd,
                new Size(39.5, 39.5),
                0,
                isLargeArc: true,
                SweepDirection.Counterclockwise,
                isStroked: true,
                isSmoothJoin: true);
        }

        geometry.Freeze();
        return geometry;
    }

    private static Pen MakeRoundPen(Brush brush, double thickness)
    {
        return new Pen(brush, thickness)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
    }
}
