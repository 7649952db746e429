/*
 * A WPF element that paints a dark city backdrop and, while active, an animated scan band over it.
 * If the PNG under the base directory's assets folder loads in the constructor, the backdrop is
 * that image with gradient overlays; otherwise it is a procedural skyline, bridge tower and grid.
 * The backdrop is recorded once into a frozen DrawingGroup and reused until the rendered size
 * changes. A DispatcherTimer advances the scan phase by 0.016 every 160 ms, so the band sweeps the
 * full height in about 10 seconds (62.5 ticks of 0.16 s).
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
namespace TelraRix
{
    public sealed class IndustrialScene : FrameworkElement
    {
        /// <summary>
        /// Cached backdrop drawing, rebuilt in OnRender only when it is null or the size differs
        /// from lastSize.
        /// </summary>
        private DrawingGroup backdrop;
        private Size lastSize;
        private DispatcherTimer timer;
        /// <summary>
        /// Fraction of the height where the scan line sits, kept in [0, 1).
        /// </summary>
        private double scan;
        private bool active;
        /// <summary>
        /// Stays null if the file is missing or loading throws, which makes OnRender fall back to
        /// the procedural backdrop.
        /// </summary>
        private BitmapSource cityAsset;

        public IndustrialScene()
        {
            string asset = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "city-after-dark.png");
            // OnLoad reads the whole file during EndInit, so the file is not held open afterwards.
            // Any exception is swallowed and cityAsset stays null.
            try { if (File.Exists(asset)) { var image = new BitmapImage(); image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.UriSource = new Uri(asset, UriKind.Absolute); image.EndInit(); image.Freeze(); cityAsset = image; } } catch { }
            timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(160) };
            // The modulo wraps the phase back to the top, e.g. 0.992 + 0.016 = 1.008 becomes
            // 0.008.
            timer.Tick += delegate { scan = (scan + 0.016) % 1.0; InvalidateVisual(); };
            // Nothing in this class restarts the timer on a later Loaded event; scanning resumes
            // only through SetActivity(true).
            Unloaded += delegate { timer.Stop(); };
        }

        /// <summary>
        /// Starts or stops the timer and invalidates at once, so the band appears or disappears
        /// immediately. The scan phase is kept across a stop, so a restart continues from the same
        /// height.
        /// </summary>
        public void SetActivity(bool value)
        {
            active = value;
            if (value) timer.Start(); else timer.Stop();
            InvalidateVisual();
        }

        private static SolidColorBrush B(byte r, byte g, byte b) { return new SolidColorBrush(Color.FromRgb(r, g, b)); }

        protected override void OnRender(DrawingContext d)
        {
            double w = ActualWidth, h = ActualHeight;
            // A collapsed or unmeasured element draws nothing and builds no backdrop.
            if (w <= 0 || h <= 0) return;
            if (backdrop == null || lastSize != new Size(w, h))
            {
                lastSize = new Size(w, h);
                backdrop = new DrawingGroup();
                using (DrawingContext g = backdrop.Open())
                {
                    if (cityAsset != null) DrawAssetBackdrop(g, w, h, cityAsset); else DrawBackdrop(g, w, h);
                }
                backdrop.Freeze();
            }
            d.DrawDrawing(backdrop);
            if (active)
            {
                // The 18 px band sits just above the line, fading in towards it. With h = 400 and
                // scan = 0.5, y = 200 and the band covers 182 to 200. Near the top the start is
                // clamped to 0 but the height stays 18, so at y = 10 the band spans 0 to 18 and
                // reaches below the line.
                double y = h * scan;
                d.DrawRectangle(new LinearGradientBrush(new GradientStopCollection { new GradientStop(Colors.Transparent, 0), new GradientStop(Color.FromArgb(10, 151, 201, 196), .6), new GradientStop(Color.FromArgb(35, 181, 212, 203), 1) }, 90), null, new Rect(0, Math.Max(0, y - 18), w, 18));
                d.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(35, 174, 205, 197)), .6), new Point(0, y), new Point(w, y));
            }
        }
        /// <summary>
        /// The image fills the element and is cropped to keep its aspect ratio. The first overlay
        /// (angle 0) darkens the left edge, and the second darkens the lower 52 percent, growing
        /// nearly opaque at the bottom.
        /// </summary>
        private static void DrawAssetBackdrop(DrawingContext d, double w, double h, BitmapSource asset)
        {
            d.DrawRectangle(new ImageBrush(asset) { Stretch = Stretch.UniformToFill, AlignmentX = AlignmentX.Center, AlignmentY = AlignmentY.Center }, null, new Rect(0, 0, w, h));
            d.DrawRectangle(new LinearGradientBrush(new GradientStopCollection { new GradientStop(Color.FromArgb(100, 9, 20, 26), 0), new GradientStop(Color.FromArgb(25, 9, 20, 26), .65), new GradientStop(Color.FromArgb(0, 9, 20, 26), 1) }, 0), null, new Rect(0, 0, w, h));
            d.DrawRectangle(new LinearGradientBrush(new GradientStopCollection { new GradientStop(Colors.Transparent, 0), new GradientStop(Color.FromArgb(60, 9, 20, 26), .45), new GradientStop(Color.FromArgb(220, 9, 20, 26), 1) }, 90), null, new Rect(0, h * .48, w, h * .52));
        }
        private static void DrawBackdrop(DrawingContext d, double w, double h)
        {
            d.DrawRectangle(new LinearGradientBrush(B(30, 47, 56).Color, B(12, 23, 30).Color, 90), null, new Rect(0, 0, w, h));
            RadialGradientBrush glow = new RadialGradientBrush(Color.FromArgb(95, 206, 167, 103), Color.FromArgb(0, 135, 149, 143));
            // Radii scale with the height only, so widening the element moves the glow sideways
            // without enlarging it.
            d.DrawEllipse(glow, null, new Point(w * .78, h * .29), h * .38, h * .38);
            d.DrawEllipse(B(115, 133, 129), null, new Point(w * .78, h * .27), h * .075, h * .075);
            // A slightly smaller dark disc, offset right and up, covers most of the lighter one
            // and leaves only an edge of it visible.
            d.DrawEllipse(B(25, 43, 51), null, new Point(w * .795, h * .26), h * .069, h * .069);
            Pen grid = new Pen(new SolidColorBrush(Color.FromArgb(11, 188, 214, 211)), .5);
            // Grid lines every 38 px; the int counters run until they reach the double width or
            // height.
            for (int x = 0; x < w; x += 38) d.DrawLine(grid, new Point(x, 0), new Point(x, h));
            for (int y = 0; y < h; y += 38) d.DrawLine(grid, new Point(0, y), new Point(w, y));
            // Later layers sit lower (baselines at 0.70h, 0.79h, 0.88h) and are painted over
            // earlier ones.
            for (int layer = 0; layer < 3; layer++)
            {
                // A fixed seed per layer makes every rebuild after a resize produce the same
                // buildings. Every r.Next call below consumes the sequence, so adding, removing or
                // reordering a call reshapes the rest of the layer.
                Random r = new Random(144 + layer);
                double x = -15, baseY = h * (.7 + layer * .09);
                while (x < w + 10)
                {
                    // Widths run from 20 to 61 px. Heights are 0.08h plus 0 to max(35, 0.25h) - 1;
                    // for h = 400 that gives 32 to 131 px.
                    double bw = 20 + r.Next(42), bh = h * .08 + r.Next((int)Math.Max(35, h * .25)), y = baseY - bh;
                    SolidColorBrush fill = layer == 0 ? B(41, 61, 68) : layer == 1 ? B(25, 44, 53) : B(15, 31, 40);
                    Pen border = new Pen(layer == 0 ? B(47, 67, 72) : B(31, 51, 59), .65);
                    StreamGeometry g = new StreamGeometry();
                    using (StreamGeometryContext c = g.Open())
                    {
                        // The outline starts 100 px below the baseline so the building's foot is
                        // never visible, and the figure is closed and filled.
                        c.BeginFigure(new Point(x, baseY + 100), true, true);
                        c.LineTo(new Point(x, y + 8), true, false);
                        c.LineTo(new Point(x + bw * .31, y + 8), true, false);
                        c.LineTo(new Point(x + bw * .36, y), true, false);
                        c.LineTo(new Point(x + bw * .68, y + 4), true, false);
                        c.LineTo(new Point(x + bw, y + 2), true, false);
                        c.LineTo(new Point(x + bw, baseY + 100), true, false);
                    }
                    d.DrawGeometry(fill, border, g);
                    // About one building in three gets a mast with a short flag line.
                    if (r.Next(3) == 0)
                    {
                        d.DrawLine(new Pen(fill, 3), new Point(x + bw * .75, y + 4), new Point(x + bw * .75, y - 20 - r.Next(15)));
                        d.DrawLine(border, new Point(x + bw * .75, y - 15), new Point(x + bw * .75 + 13, y - 17));
                    }
                    // Windows sit on a 10 by 13 px grid on layers 1 and 2 only. Each slot is lit
                    // with chance 3/16: warm when n is 0 (1/16) and cool when n is 1 or 2 (2/16).
                    if (layer > 0)
                    {
                        for (double yy = y + 17; yy < baseY - 4; yy += 13)
                            for (double xx = x + 8; xx < x + bw - 6; xx += 10)
                            {
                                int n = r.Next(16); if (n < 3)
                                    d.DrawRectangle(new SolidColorBrush(n == 0 ? Color.FromArgb(145, 154, 125, 80) : Color.FromArgb(85, 77, 111, 116)), null, new Rect(xx, yy, 3, 5));
                            }
                    }
                    // A quarter of layer 1 buildings get a two-segment strut leaning out to the
                    // left.
                    if (layer == 1 && r.Next(4) == 0)
                    {
                        d.DrawLine(new Pen(B(49, 66, 70), 1), new Point(x, y + 8), new Point(x - 25, y - 18));
                        d.DrawLine(new Pen(B(49, 66, 70), 1), new Point(x - 25, y - 18), new Point(x - 11, y + 17));
                    }
                    // The gap to the next building is 5 to 15 px.
                    x += bw + 5 + r.Next(11);
                }
            }
            double cx = w * .76, tip = h * .18, bridgeY = h * .84;
            Pen bridge = new Pen(B(89, 109, 111), 1.25);
            // The two suspension spans converge above the bridge deck.
            d.DrawLine(bridge, new Point(cx, tip), new Point(cx - 32, bridgeY));
            d.DrawLine(bridge, new Point(cx, tip), new Point(cx + 32, bridgeY));
            // The eight braces cross from one leg at y1 to the other at y2. dx grows linearly from
            // 0 at the tip to 32 at the deck, so every end point lies on a leg: for i = 0, dx1 = 0
            // and dx2 = 4.
            for (int i = 0; i < 8; i++)
            {
                double y1 = tip + (bridgeY - tip) * i / 8, y2 = tip + (bridgeY - tip) * (i + 1) / 8;
                double dx1 = (y1 - tip) / (bridgeY - tip) * 32, dx2 = (y2 - tip) / (bridgeY - tip) * 32;
                d.DrawLine(bridge, new Point(cx - dx1, y1), new Point(cx + dx2, y2));
                d.DrawLine(bridge, new Point(cx + dx1, y1), new Point(cx - dx2, y2));
            }
            // A spire rises 29 px above the tip, and a crossbar 80 px wide sits 32 px below it.
            d.DrawLine(bridge, new Point(cx, tip - 29), new Point(cx, tip));
            d.DrawLine(bridge, new Point(cx - 40, tip + 32), new Point(cx + 40, tip + 32));
            d.DrawLine(new Pen(B(54, 74, 80), 1), new Point(cx - 11, tip + 75), new Point(cx - 89, bridgeY));
            d.DrawLine(new Pen(B(54, 74, 80), 1), new Point(cx + 11, tip + 75), new Point(cx + 89, bridgeY));
            // The beacon is centred 27 px above the tip, inside the spire, with a glow of radius
            // 22, a core of 2.2 and rings of 42 and 58 px.
            d.DrawEllipse(new RadialGradientBrush(Color.FromArgb(145, 236, 171, 76), Colors.Transparent), null, new Point(cx, tip - 27), 22, 22);
            d.DrawEllipse(B(242, 188, 108), null, new Point(cx, tip - 27), 2.2, 2.2);
            Pen celestial = new Pen(new SolidColorBrush(Color.FromArgb(75, 191, 166, 116)), .8);
            d.DrawEllipse(null, celestial, new Point(cx, tip - 27), 42, 42);
            d.DrawEllipse(null, new Pen(new SolidColorBrush(Color.FromArgb(25, 191, 166, 116)), .7), new Point(cx, tip - 27), 58, 58);
            // A leader runs from just outside the inner ring to 19 px from the right edge, then 32
            // px down.
            d.DrawLine(celestial, new Point(cx + 45, tip - 27), new Point(w - 19, tip - 27));
            d.DrawLine(celestial, new Point(w - 19, tip - 27), new Point(w - 19, tip + 5));
            // Six faint diagonals 7 px apart, each rising 18 px, with alpha falling from 25 to 10.
            for (int i = 0; i < 6; i++) { double y = h * .73 + i * 7; d.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb((byte)(25 - i * 3), 123, 163, 166)), 1), new Point(w * .53, y), new Point(w - 10, y - 18)); }
            d.DrawRectangle(new LinearGradientBrush(new GradientStopCollection { new GradientStop(Color.FromArgb(85, 10, 23, 30), 0), new GradientStop(Color.FromArgb(0, 10, 23, 30), .67), new GradientStop(Color.FromArgb(8, 10, 23, 30), 1) }, 0), null, new Rect(0, 0, w, h));
            d.DrawRectangle(new LinearGradientBrush(new GradientStopCollection { new GradientStop(Color.FromArgb(0, 9, 18, 25), 0), new GradientStop(Color.FromArgb(130, 9, 18, 25), .56), new GradientStop(Color.FromArgb(250, 9, 18, 25), 1) }, 90), null, new Rect(0, h * .49, w, h * .51));
            Pen corner = new Pen(new SolidColorBrush(Color.FromArgb(145, 191, 160, 105)), 1);
            // sx is +1 for the left x (12 < 20) and -1 for the right one, so each pair of 19 px
            // bracket arms points inward from its corner.
            foreach (double cx2 in new[] { 12, w - 12 }) { double sx = cx2 < 20 ? 1 : -1; d.DrawLine(corner, new Point(cx2, 12), new Point(cx2 + sx * 19, 12)); d.DrawLine(corner, new Point(cx2, 12), new Point(cx2, 31)); d.DrawLine(corner, new Point(cx2, h - 12), new Point(cx2 + sx * 19, h - 12)); d.DrawLine(corner, new Point(cx2, h - 12), new Point(cx2, h - 31)); }
            // A thin rule 49 px above the bottom, inset 14 px from each side.
            d.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(35, 202, 173, 118)), 1), new Point(14, h - 49), new Point(w - 14, h - 49));
        }
    }
}
