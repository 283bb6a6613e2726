/*
 * Draws small square icons as WPF bitmaps. Each public method passes a background color and a
 * drawing callback to Render. Render fills a rounded square, builds a white round-capped pen sized
 * to the icon, runs the callback, then rasterizes and freezes the result. Callbacks give
 * coordinates as fractions of the edge length, and ScaledPoint, ScaledRect and Polyline turn them
 * into pixels, so one drawing works at any size. The only shared state is two read-only colors.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace App.Ui;

internal static class IconRenderer
{
	private static readonly Color AccentBlue = Color.FromRgb(62, 134, 220);

	private static readonly Color DarkBlue = Color.FromRgb(44, 98, 168);

	/// <param name="size">Edge length in pixels.</param>
	public static BitmapSource RenderCheckDocument(int size)
	{
		return Render(size, AccentBlue, delegate(DrawingContext dc, double scale, Pen pen)
		{
			// The last pair repeats the first point because Polyline leaves its figure open.
			Geometry outline = Polyline(scale, 0.28, 0.2, 0.62, 0.2, 0.74, 0.32, 0.74, 0.8, 0.28, 0.8, 0.28, 0.2);
			dc.DrawGeometry(null, pen, outline);
			dc.DrawGeometry(null, pen, Polyline(scale, 0.38, 0.52, 0.48, 0.63, 0.65, 0.42));
		});
	}

	public static BitmapSource RenderBarChart(int size)
	{
		return Render(size, DarkBlue, delegate(DrawingContext dc, double scale, Pen pen)
		{
			dc.DrawLine(pen, ScaledPoint(scale, 0.22, 0.78), ScaledPoint(scale, 0.78, 0.78));
			SolidColorBrush fill = new SolidColorBrush(Colors.White);
			dc.DrawRectangle(fill, null, ScaledRect(scale, 0.28, 0.52, 0.12, 0.22));
			dc.DrawRectangle(fill, null, ScaledRect(scale, 0.45, 0.38, 0.12, 0.36));
			dc.DrawRectangle(fill, null, ScaledRect(scale, 0.62, 0.24, 0.12, 0.5));
		});
	}

	public static BitmapSource RenderTable(int size)
	{
		return Render(size, DarkBlue, delegate(DrawingContext dc, double scale, Pen pen)
		{
			double left = 0.22;
			double top = 0.26;
			double right = 0.78;
			double bottom = 0.74;
			// The column divider sits 38% of the way across: 0.22 + 0.56 × 0.38 ≈ 0.433.
			double split = left + (right - left) * 0.38;
			// Alpha 136 out of 255 gives a half-transparent white that shades the left column
			// under the grid lines.
			dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(136, byte.MaxValue, byte.MaxValue, byte.MaxValue)), null, ScaledRect(scale, left, top, split - left, bottom - top));
			dc.DrawRectangle(null, pen, ScaledRect(scale, left, top, right - left, bottom - top));
			for (int row = 1; row <= 2; row++)
			{
				// Rows 1 and 2 give y = 0.42 and y = 0.58, which cut the table into three equal
				// rows.
				double y = top + (bottom - top) * row / 3.0;
				dc.DrawLine(pen, ScaledPoint(scale, left, y), ScaledPoint(scale, right, y));
			}
			dc.DrawLine(pen, ScaledPoint(scale, split, top), ScaledPoint(scale, split, bottom));
		});
	}

	public static BitmapSource RenderTag(int size)
	{
		return Render(size, DarkBlue, delegate(DrawingContext dc, double scale, Pen pen)
		{
			dc.DrawGeometry(null, pen, Polyline(scale, 0.24, 0.3, 0.62, 0.22, 0.78, 0.46, 0.66, 0.78, 0.26, 0.72, 0.24, 0.3));
			// The dot is centred on the tag's rightmost vertex, with a radius of 7.5% of the edge.
			dc.DrawEllipse(Brushes.White, null, ScaledPoint(scale, 0.78, 0.46), scale * 0.075, scale * 0.075);
		});
	}

	public static BitmapSource RenderWindows(int size)
	{
		return Render(size, DarkBlue, delegate(DrawingContext dc, double scale, Pen pen)
		{
			dc.DrawRectangle(null, pen, ScaledRect(scale, 0.2, 0.24, 0.4, 0.34));
			dc.DrawRectangle(null, pen, ScaledRect(scale, 0.4, 0.42, 0.4, 0.34));
			// The white fill covers the corner where the two frames overlap.
			dc.DrawRectangle(Brushes.White, null, ScaledRect(scale, 0.4, 0.42, 0.2, 0.16));
		});
	}

	/// <summary>
	/// Blue magnifier glyph on a white rounded square with a thin blue border.
	/// </summary>
	public static BitmapSource RenderSearch(int size)
	{
		return Render(size, Colors.White, delegate(DrawingContext dc, double scale, Pen pen)
		{
			// The supplied white pen would not show on the white background, so this blue pen
			// copies only its thickness.
			Pen bluePen = new Pen(new SolidColorBrush(AccentBlue), pen.Thickness)
			{
				StartLineCap = PenLineCap.Round,
				EndLineCap = PenLineCap.Round,
				LineJoin = PenLineJoin.Round
			};
			dc.DrawEllipse(null, bluePen, ScaledPoint(scale, 0.37, 0.37), scale * 0.13, scale * 0.13);
			dc.DrawGeometry(null, bluePen, Polyline(scale, 0.46, 0.46, 0.78, 0.78));
			dc.DrawGeometry(null, bluePen, Polyline(scale, 0.64, 0.64, 0.76, 0.54));
			dc.DrawGeometry(null, bluePen, Polyline(scale, 0.71, 0.71, 0.83, 0.61));
		}, AccentBlue);
	}

	private static BitmapSource Render(int size, Color background, Action<DrawingContext, double, Pen> draw, Color? border = null)
	{
		DrawingVisual visual = new DrawingVisual();
		using (DrawingContext context = visual.RenderOpen())
		{
			// A half-pixel inset keeps the 1-pixel border stroke inside the bitmap instead of
			// clipping half of it at the edges.
			double inset = (border.HasValue ? 0.5 : 0.0);
			Rect bounds = new Rect(inset, inset, size - 2.0 * inset, size - 2.0 * inset);
			Pen borderPen = (border.HasValue ? new Pen(new SolidColorBrush(border.Value), 1.0) : null);
			// The corner radius is 22% of the edge, so a 32-pixel icon gets about 7 pixels.
			context.DrawRoundedRectangle(new SolidColorBrush(background), borderPen, bounds, size * 0.22, size * 0.22);
			// The stroke is 7.5% of the edge with a floor of 1.4: size 16 gives 1.2, raised to
			// 1.4, and size 32 gives 2.4.
			Pen linePen = new Pen(Brushes.White, Math.Max(1.4, size * 0.075))
			{
				StartLineCap = PenLineCap.Round,
				EndLineCap = PenLineCap.Round,
				LineJoin = PenLineJoin.Round
			};
			// The pixel size is passed as the scale, so callback fractions map straight to pixels.
			draw(context, size, linePen);
		}
		// At 96 DPI one device-independent unit equals one pixel, which matches the drawing
		// coordinates.
		RenderTargetBitmap bitmap = new RenderTargetBitmap(size, size, 96.0, 96.0, PixelFormats.Pbgra32);
		bitmap.Render(visual);
		// Freezing makes the bitmap immutable, so it can be shared across threads.
		bitmap.Freeze();
		return bitmap;
	}

	private static Point ScaledPoint(double scale, double x, double y)
	{
		return new Point(scale * x, scale * y);
	}

	private static Rect ScaledRect(double scale, double x, double y, double width, double height)
	{
		return new Rect(scale * x, scale * y, scale * width, scale * height);
	}

	/// <summary>Polyline through the given (x, y) pairs, given as fractions of the scale.</summary>
	private static Geometry Polyline(double scale, params double[] xy)
	{
		StreamGeometry geometry = new StreamGeometry();
		using (StreamGeometryContext context = geometry.Open())
		{
			context.BeginFigure(ScaledPoint(scale, xy[0], xy[1]), isFilled: false, isClosed: false);
			// Pairs after the first become line segments, and a trailing unpaired value is
			// ignored. At least two values are required because xy[0] and xy[1] are read
			// unconditionally.
			for (int i = 2; i + 1 < xy.Length; i += 2)
			{
				context.LineTo(ScaledPoint(scale, xy[i], xy[i + 1]), isStroked: true, isSmoothJoin: true);
			}
		}
		geometry.Freeze();
		return geometry;
	}
}
