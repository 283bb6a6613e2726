/*
 * Draws ribbon icons as white line glyphs on a filled rounded square. Each public Render method
 * picks a tile colour and a painter and hands both to Create. Create draws the tile, builds one
 * white round-capped pen sized to the icon, and calls the painter with the context, the pixel size
 * and that pen. Painters place every point as a fraction of the size through At and Geometry, so
 * one glyph works at any size. Create then rasterizes the visual into a frozen size by size
 * bitmap.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace App.Dialogs;

/// <summary>
/// Vector ribbon glyphs drawn in white on rounded colour tiles.
/// </summary>
internal static class IconCatalog
{
    private static readonly Color SymbolColor = Color.FromRgb(62, 134, 220);
    private static readonly Color StepColor = Color.FromRgb(44, 98, 168);

    public static BitmapSource RenderDocument(int size)
    {
        return Create(size, SymbolColor, PaintDocument);
    }

    public static BitmapSource RenderBarChart(int size)
    {
        return Create(size, StepColor, PaintBarChart);
    }

    public static BitmapSource RenderTable(int size)
    {
        return Create(size, StepColor, PaintTable);
    }

    public static BitmapSource RenderTag(int size)
    {
        return Create(size, StepColor, PaintTag);
    }

    public static BitmapSource RenderImage(int size)
    {
        return Create(size, StepColor, PaintImage);
    }

    public static BitmapSource RenderCopy(int size)
    {
        return Create(size, StepColor, PaintCopy);
    }

    public static BitmapSource RenderSplit(int size)
    {
        return Create(size, StepColor, PaintSplit);
    }

    public static BitmapSource RenderTray(int size)
    {
        return Create(size, StepColor, PaintTray);
    }

    public static BitmapSource RenderFolder(int size)
    {
        return Create(size, StepColor, PaintFolder);
    }

    public static BitmapSource RenderLayout(int size)
    {
        return Create(size, StepColor, PaintLayout);
    }

    public static BitmapSource RenderSave(int size)
    {
        return Create(size, StepColor, PaintSave);
    }

    public static BitmapSource RenderList(int size)
    {
        return Create(size, StepColor, PaintList);
    }

    public static BitmapSource RenderCube(int size)
    {
        return Create(size, SymbolColor, PaintCube);
    }

    public static BitmapSource RenderUpload(int size)
    {
        return Create(size, Color.FromRgb(46, 143, 99), PaintUpload);
    }

    public static BitmapSource RenderSearch(int size)
    {
        // White tile with a SymbolColor border; PaintSearch draws in SymbolColor instead of the
        // white pen so the glyph shows on white.
        return Create(size, Colors.White, PaintSearch, SymbolColor);
    }

    private static BitmapSource Create(
        int size,
        Color color,
        Action<DrawingContext, double, Pen> draw,
        Color? iconBorderColor = null)
    {
        var visual = new DrawingVisual();
        using (var ctx = visual.RenderOpen())
        {
            // With a 1-pixel border the tile is inset by half a pixel so the pen, centred on the
            // edge, stays inside the bitmap; at size 32 the rectangle spans 0.5 to 31.5 and the
            // border covers 0 to 32.
            var iconInset = iconBorderColor.HasValue ? 0.5 : 0;
            var tileRect = new Rect(
                iconInset,
                iconInset,
                size - (iconInset * 2),
                size - (iconInset * 2));
            Pen border = iconBorderColor.HasValue
                ? new Pen(new SolidColorBrush(iconBorderColor.Value), 1)
                : null;
            // Corner radius is 22 percent of the size, about 7 pixels at size 32.
            ctx.DrawRoundedRectangle(
                new SolidColorBrush(color),
                border,
                tileRect,
                size * 0.22,
                size * 0.22);

            // Thickness is 7.5 percent of the size but never below 1.4 pixels: size 16 gives 1.2,
            // raised to 1.4, while size 32 gives 2.4.
            var stroke = new Pen(Brushes.White, Math.Max(1.4, size * 0.075))
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round
            };
            draw(ctx, size, stroke);
        }

        var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    private static void PaintDocument(DrawingContext ctx, double size, Pen stroke)
    {
        // Geometry builds open figures, so repeating the first point brings the outline back to
        // its start; the step from 0.62,0.20 to 0.74,0.32 cuts off the top-right corner.
        var page = Geometry(size,
            0.28, 0.20,
            0.62, 0.20,
            0.74, 0.32,
            0.74, 0.80,
            0.28, 0.80,
            0.28, 0.20);
        ctx.DrawGeometry(null, stroke, page);

        var check = Geometry(size,
            0.38, 0.52,
            0.48, 0.63,
            0.65, 0.42);
        ctx.DrawGeometry(null, stroke, check);
    }

    private static void PaintBarChart(DrawingContext ctx, double size, Pen stroke)
    {
        // Baseline at 0.78; all three bars end at 0.74, just above it, with heights 0.22, 0.36 and
        // 0.50.
        ctx.DrawLine(stroke, At(size, 0.22, 0.78), At(size, 0.78, 0.78));
        var paper = new SolidColorBrush(Colors.White);
        ctx.DrawRectangle(paper, null, At(size, 0.28, 0.52, 0.12, 0.22));
        ctx.DrawRectangle(paper, null, At(size, 0.45, 0.38, 0.12, 0.36));
        ctx.DrawRectangle(paper, null, At(size, 0.62, 0.24, 0.12, 0.50));
    }

    private static void PaintTable(DrawingContext ctx, double size, Pen stroke)
    {
        var left = 0.22;
        var top = 0.26;
        var right = 0.78;
        var bottom = 0.74;
        // The divider sits 38 percent across the frame: 0.22 + 0.56 * 0.38 = 0.4328 of the size.
        var divider = left + ((right - left) * 0.38);

        // Half-transparent white fills only the column left of the divider.
        var body = new SolidColorBrush(Color.FromArgb(0x88, 0xFF, 0xFF, 0xFF));
        ctx.DrawRectangle(body, null, At(size, left, top, divider - left, bottom - top));
        ctx.DrawRectangle(null, stroke, At(size, left, top, right - left, bottom - top));

        for (var i = 1; i <= 2; i++)
        {
            // Splits the height into thirds, giving rows at 0.42 and 0.58.
            var y = top + ((bottom - top) * i / 3.0);
            ctx.DrawLine(stroke, At(size, left, y), At(size, right, y));
        }

        ctx.DrawLine(stroke, At(size, divider, top), At(size, divider, bottom));
    }

    private static void PaintTag(DrawingContext ctx, double size, Pen stroke)
    {
        ctx.DrawGeometry(null, stroke, Geometry(size,
            0.24, 0.30,
            0.62, 0.22,
            0.78, 0.46,
            0.66, 0.78,
            0.26, 0.72,
            0.24, 0.30));
        // The dot is centred on the 0.78,0.46 vertex of the outline, with a radius equal to the
        // pen thickness before its 1.4 minimum.
        ctx.DrawEllipse(Brushes.White, null, At(size, 0.78, 0.46), size * 0.075, size * 0.075);
    }

    private static void PaintImage(DrawingContext ctx, double size, Pen stroke)
    {
        // A vertical stroke drops from the top edge to 0.48, and a filled block sits in the lower
        // right of the frame.
        ctx.DrawRectangle(null, stroke, At(size, 0.18, 0.22, 0.64, 0.56));
        ctx.DrawLine(stroke, At(size, 0.50, 0.22), At(size, 0.50, 0.48));
        ctx.DrawRectangle(Brushes.White, null, At(size, 0.56, 0.56, 0.20, 0.16));
    }

    private static void PaintCopy(DrawingContext ctx, double size, Pen stroke)
    {
        ctx.DrawRectangle(null, stroke, At(size, 0.20, 0.24, 0.40, 0.34));
        ctx.DrawRectangle(null, stroke, At(size, 0.40, 0.42, 0.40, 0.34));
        // The filled block covers exactly the overlap of the two frames: x 0.40 to 0.60 and y 0.42
        // to 0.58.
        ctx.DrawRectangle(Brushes.White, null, At(size, 0.40, 0.42, 0.20, 0.16));
    }

    private static void PaintSplit(DrawingContext ctx, double size, Pen stroke)
    {
        ctx.DrawRectangle(null, stroke, At(size, 0.16, 0.30, 0.32, 0.40));
        ctx.DrawRectangle(null, stroke, At(size, 0.56, 0.30, 0.28, 0.40));
        // A gap from 0.48 to 0.56 separates the two frames, and the filled block sits inside the
        // left one.
        ctx.DrawRectangle(Brushes.White, null, At(size, 0.25, 0.44, 0.14, 0.12));
    }

    private static void PaintTray(DrawingContext ctx, double size, Pen stroke)
    {
        ctx.DrawLine(stroke, At(size, 0.14, 0.34), At(size, 0.86, 0.34));
        // A filled tab rests above the right part of the line at 0.34, with an outlined box below
        // the line.
        ctx.DrawRectangle(Brushes.White, null, At(size, 0.56, 0.20, 0.26, 0.10));
        ctx.DrawRectangle(null, stroke, At(size, 0.24, 0.50, 0.52, 0.32));
    }

    private static void PaintFolder(DrawingContext ctx, double size, Pen stroke)
    {
        ctx.DrawRectangle(null, stroke, At(size, 0.12, 0.16, 0.54, 0.48));
        ctx.DrawRectangle(Brushes.White, null, At(size, 0.12, 0.16, 0.54, 0.15));
        ctx.DrawLine(stroke, At(size, 0.12, 0.46), At(size, 0.66, 0.46));
        // These two lines cross at 0.75,0.80 to form a plus sign below and to the right of the
        // frame, reaching 0.95 of the size.
        ctx.DrawLine(stroke, At(size, 0.60, 0.80), At(size, 0.90, 0.80));
        ctx.DrawLine(stroke, At(size, 0.75, 0.65), At(size, 0.75, 0.95));
    }

    private static void PaintLayout(DrawingContext ctx, double size, Pen stroke)
    {
        ctx.DrawRectangle(null, stroke, At(size, 0.14, 0.30, 0.30, 0.46));
        ctx.DrawRectangle(null, stroke, At(size, 0.56, 0.18, 0.30, 0.58));
        // The divider at 0.50 runs between the two frames, which end at 0.44 and start at 0.56.
        ctx.DrawLine(stroke, At(size, 0.50, 0.14), At(size, 0.50, 0.86));
    }

    private static void PaintSave(DrawingContext ctx, double size, Pen stroke)
    {
        ctx.DrawGeometry(null, stroke, Geometry(size,
            0.16, 0.22,
            0.84, 0.22,
            0.84, 0.78,
            0.16, 0.78,
            0.16, 0.22));
        ctx.DrawRectangle(Brushes.White, stroke, At(size, 0.42, 0.38, 0.20, 0.24));
    }

    private static void PaintList(DrawingContext ctx, double size, Pen stroke)
    {
        ctx.DrawRectangle(null, stroke, At(size, 0.16, 0.18, 0.68, 0.64));
        // Three lines of unequal length inside the frame, at 0.40, 0.56 and 0.70.
        ctx.DrawLine(stroke, At(size, 0.28, 0.40), At(size, 0.72, 0.40));
        ctx.DrawLine(stroke, At(size, 0.28, 0.56), At(size, 0.60, 0.56));
        ctx.DrawLine(stroke, At(size, 0.28, 0.70), At(size, 0.66, 0.70));
    }

    private static void PaintCube(DrawingContext ctx, double size, Pen stroke)
    {
        ctx.DrawGeometry(null, stroke, Geometry(size,
            0.50, 0.14,
            0.86, 0.32,
            0.86, 0.68,
            0.50, 0.86,
            0.14, 0.68,
            0.14, 0.32,
            0.50, 0.14));
        // After the hexagon outline, these edges meet at the centre 0.50,0.50, coming from the two
        // upper side corners and going down to the bottom corner.
        ctx.DrawGeometry(null, stroke, Geometry(size, 0.14, 0.32, 0.50, 0.50, 0.86, 0.32));
        ctx.DrawGeometry(null, stroke, Geometry(size, 0.50, 0.50, 0.50, 0.86));
    }

    private static void PaintUpload(DrawingContext ctx, double size, Pen stroke)
    {
        // The shaft runs from 0.20 to 0.60 and the chevron tip at 0.62 points downward, above an
        // open-topped tray from 0.66 to 0.78.
        ctx.DrawGeometry(null, stroke, Geometry(size, 0.50, 0.20, 0.50, 0.60));
        ctx.DrawGeometry(null, stroke, Geometry(size, 0.32, 0.44, 0.50, 0.62, 0.68, 0.44));
        ctx.DrawGeometry(null, stroke, Geometry(size, 0.24, 0.66, 0.24, 0.78, 0.76, 0.78, 0.76, 0.66));
    }

    private static void PaintSearch(DrawingContext ctx, double size, Pen stroke)
    {
        // This pen has the same thickness and caps as the given white pen but uses SymbolColor,
        // since white would vanish on this tile's white fill.
        var inverse = new Pen(new SolidColorBrush(SymbolColor), stroke.Thickness)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
        ctx.DrawEllipse(null, inverse, At(size, 0.37, 0.37), size * 0.13, size * 0.13);
        // Along the diagonal the lens rim lies at 0.37 + 0.13 / √2 ≈ 0.462, so the handle starts
        // on the rim and runs to 0.78.
        ctx.DrawGeometry(null, inverse, Geometry(size, 0.46, 0.46, 0.78, 0.78));
        // Two short strokes cross the handle at right angles.
        ctx.DrawGeometry(null, inverse, Geometry(size, 0.64, 0.64, 0.76, 0.54));
        ctx.DrawGeometry(null, inverse, Geometry(size, 0.71, 0.71, 0.83, 0.61));
    }

    /// <summary>
    /// Converts fractions of the icon size to pixels; at size 32, 0.25 becomes 8.
    /// </summary>
    private static Point At(double size, double x, double y)
    {
        return new Point(size * x, size * y);
    }

    private static Rect At(double size, double x, double y, double width, double height)
    {
        return new Rect(size * x, size * y, size * width, size * height);
    }

    /// <summary>
    /// Reads xy as x,y pairs: the first pair starts an unfilled open figure, and each later pair
    /// adds a straight segment. At least one pair is required, and the i + 1 &lt; xy.Length test
    /// skips an odd trailing value.
    /// </summary>
    private static Geometry Geometry(double size, params double[] xy)
    {
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            ctx.BeginFigure(At(size, xy[0], xy[1]), isFilled: false, isClosed: false);
            for (var i = 2; i + 1 < xy.Length; i += 2)
            {
                ctx.LineTo(At(size, xy[i], xy[i + 1]), isStroked: true, isSmoothJoin: true);
            }
        }

        geometry.Freeze();
        return geometry;
    }
}
