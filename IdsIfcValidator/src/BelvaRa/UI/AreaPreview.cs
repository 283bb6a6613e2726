/*
 * Renders a space's area outlines on a WPF canvas: it fits their bounding box into the canvas with
 * padding and flips Y so that larger model Y appears higher on screen, then overlays circle
 * markers for findings that have a location. Draw always clears the canvas first and returns a
 * text summary, falling back to Breakdown alone when the canvas is too small or no points exist.
 * ShowLarge builds a window around a new canvas and draws from its SizeChanged event, because the
 * canvas has no real size until layout runs.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BelvaRa.Core;
using Point = System.Windows.Point;
using Polygon = System.Windows.Shapes.Polygon;
using Ellipse = System.Windows.Shapes.Ellipse;

namespace BelvaRa.UI
{
    public static class AreaPreview
    {
        public static string Draw(Canvas canvas, AreaDiag d)
        {
            if (canvas == null) return "";
            canvas.Children.Clear();
            if (d == null) return "Eelvaade puudub";
            if (d.Outlines.Count == 0) return "Piirjoont ei ?nnestunud lugeda";
            // For an untrusted outline nothing is drawn, and the canvas stays cleared.
            if (!d.OutlineTrusted)
                return string.Format("Keeruline kuju - rusami pindala {0:0.##} m2, joonise piirkiri loeti {1:0.##} m2 (?hendamata eraldi detailina)",
                    Units.SqM(d.LoopAreaSqFt, 2), Units.SqM(d.AreaSqFt, 2));
            double w = canvas.ActualWidth, h = canvas.ActualHeight;
            // Below 20 pixels there is little room left inside the 12-pixel padding on each side,
            // so only the text is returned.
            if (w < 20 || h < 20) return Breakdown(d);
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (LoopOutline o in d.Outlines)
                for (int i = 0; i < o.X.Count; i++)
                {
                    if (o.X[i] < minX) minX = o.X[i];
                    if (o.X[i] > maxX) maxX = o.X[i];
                    if (o.Y[i] < minY) minY = o.Y[i];
                    if (o.Y[i] > maxY) maxY = o.Y[i];
                }
            // The minimum still exceeds the maximum only when no outline had any points.
            if (minX > maxX) return Breakdown(d);
            // The 1e-6 floor keeps a flat outline, whose points lie on one line, from dividing by
            // zero.
            double bw = Math.Max(maxX - minX, 1e-6), bh = Math.Max(maxY - minY, 1e-6);
            const double pad = 12;
            // One scale serves both axes so shapes keep their proportions. For example, a 324x224
            // canvas and a 30x10 box give min(300/30, 200/10) = 10, so ox = 12 and oy = 62,
            // centring the drawing vertically.
            double sc = Math.Min((w - 2 * pad) / bw, (h - 2 * pad) / bh);
            double ox = (w - bw * sc) / 2, oy = (h - bh * sc) / 2;
            foreach (LoopOutline o in d.Outlines)
            {
                // Outlines with fewer than three points are skipped here but still widened the
                // bounding box above.
                if (o.X.Count < 3) continue;
                // Polygons paint in list order, so a hole's fill covers the outer fill only when
                // the hole comes later in the list.
                Polygon p = new Polygon { StrokeThickness = o.IsHole ? 1.2 : 1.6 };
                if (!o.IsHole) { p.Fill = new SolidColorBrush(Color.FromRgb(230, 241, 251)); p.Stroke = new SolidColorBrush(Color.FromRgb(24, 95, 165)); }
                else if (o.Lost) { p.Fill = new SolidColorBrush(Color.FromRgb(252, 235, 235)); p.Stroke = new SolidColorBrush(Color.FromRgb(226, 75, 74)); p.StrokeDashArray = new System.Windows.Media.DoubleCollection(new double[] { 4, 3 }); }
                else { p.Fill = Brushes.White; p.Stroke = new SolidColorBrush(Color.FromRgb(136, 135, 128)); }
                PointCollection pc = new PointCollection();
                for (int i = 0; i < o.X.Count; i++) pc.Add(new Point(ox + (o.X[i] - minX) * sc, h - oy - (o.Y[i] - minY) * sc));
                p.Points = pc;
                canvas.Children.Add(p);
            }
            // The marker size is clamped to 7–12 pixels; a scale of 10 gives 6, which is raised to
            // 7.
            double marker = Math.Max(7, Math.Min(12, sc * 0.6));
            foreach (Finding f in d.Findings)
            {
                if (f.Location == null) continue;
                Ellipse m = new Ellipse { Width = marker, Height = marker, Stroke = new SolidColorBrush(Color.FromRgb(226, 75, 74)), StrokeThickness = 1.6, Fill = Brushes.Transparent };
                m.ToolTip = f.KindTitle + " - " + f.Message;
                // The marker is centred on the location, using the same transform as the outlines.
                Canvas.SetLeft(m, ox + (f.Location.X - minX) * sc - marker / 2);
                Canvas.SetTop(m, h - oy - (f.Location.Y - minY) * sc - marker / 2);
                canvas.Children.Add(m);
            }
            return Breakdown(d);
        }

        public static string Breakdown(AreaDiag d)
        {
            // The hole area is derived as outer minus loop area; for example, 100 and 85 give 15.
            double holes = d.OuterAreaSqFt - d.LoopAreaSqFt;
            string s = string.Format("{0:0.##} - {1:0.##} = {2:0.##} m2", Units.SqM(d.OuterAreaSqFt, 2), Units.SqM(holes, 2), Units.SqM(d.AreaSqFt, 2));
            s += d.SolidOk ? ("  |  kas objektis (k?esooleva kontrolli kohustus) - " + Units.SqM(d.IfcAreaSqFt, 2) + " m2") : "  |  Ei s?mmele objekti geomeetriast";
            // A negative value means no figure is available; the file area takes precedence over
            // the rus area.
            if (d.IfcFileAreaSqM >= 0) s += "   |   IFC-failist " + d.IfcFileAreaSqM.ToString("0.000") + " m2";
            else if (d.RusAreaSqM >= 0) s += "   |   rus " + d.RusAreaSqM.ToString("0.000") + " m2";
            return s;
        }

        public static void ShowLarge(Window owner, AreaDiag d)
        {
            if (d == null) return;
            Canvas c = new Canvas { Background = Brushes.White, Margin = new Thickness(10) };
            TextBlock meta = new TextBlock { Margin = new Thickness(14, 10, 14, 10), TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(92, 108, 126)) };
            DockPanel dp = new DockPanel();
            DockPanel.SetDock(meta, Dock.Bottom);
            dp.Children.Add(meta);
            dp.Children.Add(c);
            // The title uses Number and falls back to Name when Number is null or empty.
            Window w = new Window { Title = "Pindala - " + (string.IsNullOrEmpty(d.Number) ? d.Name : d.Number), Owner = owner, Width = 980, Height = 760, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = dp };
            // This handler also runs on the first layout, so the initial drawing happens here
            // rather than before Show.
            c.SizeChanged += delegate { meta.Text = Draw(c, d); };
            w.Show();
        }
    }
}
