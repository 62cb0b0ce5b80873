/*
 * Turns a Slide model into a WPF visual tree on a fixed 960x540 DIP canvas, and renders that tree
 * to bitmaps or PNG. BuildSlide adds the background rectangle, the theme decoration and then one
 * element per SlideElement, in that order, so later children paint over earlier ones. BuildElement
 * wraps each element in a positioned Grid: shape art first, then a TextContent panel that splits
 * the text into lines, tab-indent levels and optional bullets. Decoded pictures and font families
 * are kept in two static dictionaries for the whole process. Nothing in them is ever removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Dratazo.Common;

namespace Dratazo.Present
{
    /// <summary>Draws a slide into a FrameworkElement tree.</summary>
    public static class SlideRender
    {
        /// <summary>
        /// All layout numbers in this class are in this 960x540 DIP coordinate space. RenderBitmap
        /// scales it to any pixel size.
        /// </summary>
        public const double SlideW = 960, SlideH = 540;

        public static BitmapSource Bitmap(byte[] data)
        {
            if (data == null) return null;
            BitmapSource b;
            // The cache is keyed by array reference, not by content. Equal bytes in a different
            // array are decoded again. A failed decode is cached as null, so it is not retried.
            if (_bitmaps.TryGetValue(data, out b)) return b;
            try
            {
                var img = new BitmapImage();
                img.BeginInit();
                // OnLoad reads the whole stream during EndInit, and Freeze makes the image
                // immutable, so one cached instance can be shared by every slide that uses the
                // same array.
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.StreamSource = new MemoryStream(data);
                img.EndInit();
                img.Freeze();
                b = img;
            }
            catch { b = null; }
            _bitmaps[data] = b;
            return b;
        }

        public static FontFamily Font(string name)
        {
            FontFamily f;
            if (!_fonts.TryGetValue(name ?? "", out f))
            {
                // The fallback list means missing fonts draw in Segoe UI. A null name is cached
                // under the empty-string key.
                f = new FontFamily((name ?? "Segoe UI") + ", Segoe UI");
                _fonts[name ?? ""] = f;
            }
            return f;
        }

        /// <summary>
        /// Brushes are frozen because they are never changed after creation, and frozen brushes can
        /// be shared and rendered cheaply.
        /// </summary>
        private static SolidColorBrush Br(Color c){ var b = new SolidColorBrush(c); b.Freeze(); return b; }

        /// <summary>Build a slide at 960x540 DIPs.</summary>
        public static Canvas BuildSlide(Slide s, DesignTheme t, bool editor = false)
        {
            // ClipToBounds hides any element or decoration that extends past the 960x540 slide.
            var c = new Canvas { Width = SlideW, Height = SlideH, ClipToBounds = true };
            AddBackground(c, s, t);
            foreach (var e in s.Elements)
                c.Children.Add(BuildElement(e, editor, false));
            TextOptions.SetTextFormattingMode(c, TextFormattingMode.Ideal);
            return c;
        }

        public static void AddBackground(Canvas c, Slide s, DesignTheme t)
        {
            // The background rectangle is added first and the decoration right after it, so both
            // stay beneath all slide elements.
            var bg = new Rectangle { Width = SlideW, Height = SlideH, Fill = Br(s.Background) };
            c.Children.Add(bg);
            AddDecor(c, t);
        }

        private static void Rect(Canvas c, double x, double y, double w, double h, Color fill)
        {
            var r = new Rectangle { Width = w, Height = h, Fill = Br(fill) };
            Canvas.SetLeft(r, x); Canvas.SetTop(r, y);
            c.Children.Add(r);
        }

        private static void Tri(Canvas c, Point a, Point b, Point d, Color fill, double opacity)
        {
            var p = new System.Windows.Shapes.Path { Data = Poly(a, b, d), Fill = Br(fill), Opacity = opacity };
            c.Children.Add(p);
        }

        public static void AddDecor(Canvas c, DesignTheme t)
        {
            // Example for BottomBar: an 18-high accent bar at y = 522, with a 4-high second-accent
            // strip just above it at y = 518. A Decor value not listed here adds nothing.
            switch (t.Decor)
            {
                case Decor.LeftBand:
                    Rect(c, 0, 0, 22, SlideH, t.Accent);
                    Rect(c, 22, 0, 5, SlideH, t.Accent2);
                    break;
                case Decor.BottomBar:
                    Rect(c, 0, SlideH - 18, SlideW, 18, t.Accent);
                    Rect(c, 0, SlideH - 22, SlideW, 4, t.Accent2);
                    break;
                case Decor.TopBand:
                    Rect(c, 0, 0, SlideW, 12, t.Accent);
                    Rect(c, 0, 12, 240, 4, t.Accent2);
                    break;
                case Decor.Corner:
                    Tri(c, new Point(SlideW, SlideH), new Point(SlideW, SlideH - 180), new Point(SlideW - 240, SlideH), t.Accent, 0.9);
                    Tri(c, new Point(SlideW, SlideH), new Point(SlideW, SlideH - 85), new Point(SlideW - 115, SlideH), t.Accent2, 1.0);
                    break;
                case Decor.Frame:
                    // The frame is inset 18 DIPs on every side, so it measures 924x504.
                    var frame = new Rectangle { Width = SlideW - 36, Height = SlideH - 36, Stroke = Br(t.Accent), StrokeThickness = 1.5 };
                    Canvas.SetLeft(frame, 18); Canvas.SetTop(frame, 18);
                    c.Children.Add(frame);
                    break;
            }
        }

        /// <summary>
        /// Builds one closed, filled figure from the points in order. At least one point is
        /// required. The geometry is frozen so it can be shared.
        /// </summary>
        public static Geometry Poly(params Point[] pts)
        {
            var g = new StreamGeometry();
            using (var cx = g.Open())
            {
                cx.BeginFigure(pts[0], true, true);
                for (int i = 1; i < pts.Length; i++)
                    cx.LineTo(pts[i], true, false);
            }
            g.Freeze();
            return g;
        }

        /// <summary>5-point star inside a w x h rectangle.</summary>
        public static Point[] StarPoints(double w, double h)
        {
            // The points alternate between outer radius 1 and inner radius 0.382. They start
            // straight up, at -π/2, and step π/5 each time. They are then scaled to their bounding
            // box, so the star exactly fills w x h. Example: outer x spans ±cos(18°) ≈ ±0.951, so
            // the top point (0, -1) maps to (w/2, 0).
            var pts = new Point[10];
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            for (int i = 0; i < 10; i++)
            {
                double a = -Math.PI / 2 + i * Math.PI / 5;
                double r = (i % 2 == 0) ? 1.0 : 0.382;
                pts[i] = new Point(Math.Cos(a) * r, Math.Sin(a) * r);
                minX = Math.Min(minX, pts[i].X); maxX = Math.Max(maxX, pts[i].X);
                minY = Math.Min(minY, pts[i].Y); maxY = Math.Max(maxY, pts[i].Y);
            }
            for (int i = 0; i < 10; i++)
                pts[i] = new Point((pts[i].X - minX) / (maxX - minX) * w, (pts[i].Y - minY) / (maxY - minY) * h);
            return pts;
        }

        public static Geometry ShapeGeometry(ShapeKind k, double w, double h, bool flipV)
        {
            // Negative sizes are clamped to 0 before any geometry is built.
            w = Math.Max(0, w); h = Math.Max(0, h);
            switch (k)
            {
                case ShapeKind.RoundedRectangle:
                    // The corner radius is 0.1667 of the shorter side. A 120x120 shape gets a
                    // radius of about 20.
                    double rx = Math.Min(w, h) * 0.1667;
                    return new RectangleGeometry(new Rect(0, 0, w, h), rx, rx);
                case ShapeKind.Ellipse:
                    return new EllipseGeometry(new Rect(0, 0, w, h));
                case ShapeKind.Triangle:
                    return Poly(new Point(w / 2, 0), new Point(w, h), new Point(0, h));
                case ShapeKind.Arrow:
                    // The shaft runs from h/4 to 3h/4, and the head length is the smaller of w/2
                    // and h/2. For 120x120, the head is 60 long and the shaft ends at x = 60.
                    double y = h * 0.25, head = Math.Min(w * 0.5, h * 0.5);
                    return Poly(new Point(0, y), new Point(w - head, y), new Point(w - head, 0),
                        new Point(w, h / 2), new Point(w - head, h), new Point(w - head, h - y), new Point(0, h - y));
                case ShapeKind.Line:
                    // Draws the diagonal from top-left to bottom-right, or from bottom-left to
                    // top-right when flipV is set. The Rectangle kind and any unlisted kind fall
                    // through to the plain rectangle below.
                    return new LineGeometry(flipV ? new Point(0, h) : new Point(0, 0), flipV ? new Point(w, 0) : new Point(w, h));
                case ShapeKind.Star:
                    return Poly(StarPoints(w, h));
            }
            return new RectangleGeometry(new Rect(0, 0, w, h));
        }

        public static Thickness TextInsets(SlideElement e)
        {
            // Base insets are 7.2 left and right and 3.6 top and bottom. Listed shape kinds add
            // insets that grow with size. Example: a 120-wide Ellipse gets a left inset of 7.2 +
            // 120 * 0.146 ≈ 24.7.
            double l = 7.2, tp = 3.6, r = 7.2, b = 3.6;
            if (e.Kind == ElementKind.Shape)
            {
                switch (e.Shape)
                {
                    case ShapeKind.Ellipse: l += e.W * 0.146; r += e.W * 0.146; tp += e.H * 0.146; b += e.H * 0.146; break;
                    case ShapeKind.Triangle: l += e.W * 0.25; r += e.W * 0.25; tp += e.H * 0.45; break;
                    case ShapeKind.Star: l += e.W * 0.18; r += e.W * 0.18; tp += e.H * 0.36; b += e.H * 0.20; break;
                    case ShapeKind.Arrow: tp += e.H * 0.25; b += e.H * 0.25; r += e.W * 0.18; break;
                }
            }
            return new Thickness(l, tp, r, b);
        }

        public static FrameworkElement BuildElement(SlideElement e, bool editor, bool hideText)
        {
            // The Grid is positioned with Canvas.Left and Canvas.Top, which only take effect when
            // its parent is a Canvas, as in BuildSlide. Negative sizes become 0.
            var root = new Grid { Width = Math.Max(0, e.W), Height = Math.Max(0, e.H) };
            Canvas.SetLeft(root, e.X); Canvas.SetTop(root, e.Y);
            var art = new Canvas();
            root.Children.Add(art);

            // Pictures return early, so they never get text. An image that is null or fails to
            // decode shows as a grey rectangle of the same size.
            if (e.Kind == ElementKind.Picture)
            {
                var bmp = Bitmap(e.Image);
                if (bmp != null)
                {
                    var img = new Image { Source = bmp, Stretch = Stretch.Fill, Width = root.Width, Height = root.Height };
                    RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                    art.Children.Add(img);
                }
                else
                {
                    var ph = new Rectangle { Width = root.Width, Height = root.Height, Fill = Br(Color.FromRgb(0xE0, 0xE0, 0xE0)) };
                    art.Children.Add(ph);
                }
                if (e.Line.HasValue && e.LineWidth > 0)
                {
                    var o = new System.Windows.Shapes.Path { Data = ShapeGeometry(ShapeKind.Rectangle, e.W, e.H, false), Stroke = Br(e.Line.Value), StrokeThickness = e.LineWidth };
                    art.Children.Add(o);
                }
                return root;
            }

            var path = new System.Windows.Shapes.Path { Data = ShapeGeometry(e.Shape, e.W, e.H, e.FlipV) };
            // Lines get no fill, even when Fill is set. Stroke is drawn only when a line colour
            // exists and its width is positive.
            if (e.Fill.HasValue && !e.IsLine) path.Fill = Br(e.Fill.Value);
            if (e.Line.HasValue && e.LineWidth > 0)
            {
                path.Stroke = Br(e.Line.Value); path.StrokeThickness = e.LineWidth;
                if (e.IsLine) { path.StrokeStartLineCap = PenLineCap.Round; path.StrokeEndLineCap = PenLineCap.Round; }
                else path.StrokeLineJoin = PenLineJoin.Miter;
            }
            art.Children.Add(path);

            // Text and Role are read with .Length, so both must be non-null.
            bool empty = e.Text.Length == 0;
            // In the editor, an empty placeholder (a non-empty Role) gets a dashed outline, even
            // when hideText is set, so it can still be seen and selected.
            if (editor && empty && e.Role.Length > 0)
            {
                var dash = new Rectangle { Width = root.Width, Height = root.Height, Stroke = Br(Color.FromRgb(0x9A, 0x9A, 0x9A)), StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 4, 3 } };
                art.Children.Add(dash);
            }

            if (e.HasText && !hideText)
            {
                // Real text is drawn at full opacity. An empty placeholder in the editor shows its
                // Hint at 0.6 instead.
                if (!empty)
                    root.Children.Add(TextContent(e, e.Text, 1.0));
                else if (editor && e.Role.Length > 0)
                    root.Children.Add(TextContent(e, e.Hint, 0.6));
            }
            return root;
        }

        private static TextBlock MakeText(SlideElement e, string text, double size, Brush fg)
        {
            var tb = new TextBlock
            {
                Text = text.Length == 0 ? "\u200B" : text,
                TextWrapping = TextWrapping.Wrap,
                FontFamily = Font(e.Font),
                FontSize = Math.Max(1, size),
                FontWeight = e.Bold ? FontWeights.Bold : FontWeights.Normal,
                FontStyle = e.Italic ? FontStyles.Italic : FontStyles.Normal,
                Foreground = fg,
                TextAlignment = e.Align
            };
            if (e.Underline) tb.TextDecorations = TextDecorations.Underline;
            return tb;
        }

        public static FrameworkElement TextContent(SlideElement e, string text, double opacity)
        {
            var panel = new StackPanel
            {
                Margin = TextInsets(e),
                VerticalAlignment = e.VAlign == VAlign.Top ? VerticalAlignment.Top : e.VAlign == VAlign.Middle ? VerticalAlignment.Center : VerticalAlignment.Bottom,
                Opacity = opacity,
                IsHitTestVisible = false
            };
            var fg = Br(e.TextColor);
            // "\r\n" is normalised to "\n" first, so the "\r" is not left in the text. The leading
            // tabs on each line give its level, and they are removed from the text that is shown.
            var lines = text.Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                var raw = lines[i];
                int lvl = 0;
                while (lvl < raw.Length && raw[lvl] == '\t') lvl++;
                string content = raw.Substring(lvl);
                if (!e.Bullets)
                {
                    var tb = MakeText(e, content, e.Size, fg);
                    // The indent uses the element's full size: level 2 at size 20 gives a margin
                    // of 2 * 20 * 1.1 = 44.
                    if (lvl > 0) tb.Margin = new Thickness(lvl * e.Size * 1.1, 0, 0, 0);
                    panel.Children.Add(tb);
                    continue;
                }
                // Each level shrinks the text by 0.88, capped at four levels. At size 24, level 1
                // is 21.12, and level 4 or deeper is about 14.39.
                double size = e.Size * Math.Pow(0.88, Math.Min(lvl, 4));
                var row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(size * 0.95) });
                row.ColumnDefinitions.Add(new ColumnDefinition());
                // Rows after the first get a top gap of 0.35 times their own size. The bullet
                // column is 0.95 times that size wide.
                row.Margin = new Thickness(lvl * e.Size * 1.1, i == 0 ? 0 : size * 0.35, 0, 0);
                // Blank lines keep their row and spacing but get no bullet. Level 0 uses "•" and
                // deeper levels use "–". Alignment and underline are reset, so the bullet stays a
                // plain left-aligned mark.
                if (content.Length > 0)
                {
                    var bullet = MakeText(e, lvl == 0 ? "•" : "–", size, fg);
                    bullet.TextAlignment = TextAlignment.Left;
                    bullet.TextDecorations = null;
                    row.Children.Add(bullet);
                }
                var bt = MakeText(e, content, size, fg);
                Grid.SetColumn(bt, 1);
                row.Children.Add(bt);
                panel.Children.Add(row);
            }
            return panel;
        }

        public static BitmapSource RenderBitmap(Slide s, DesignTheme t, int pw, int ph)
        {
            var c = BuildSlide(s, t, false);
            // The canvas is not in any window, so Measure, Arrange and UpdateLayout are called
            // before rendering to give its children their sizes.
            c.Measure(new Size(SlideW, SlideH));
            c.Arrange(new Rect(0, 0, SlideW, SlideH));
            c.UpdateLayout();
            // The DPI is scaled so that 960x540 DIPs fill pw x ph pixels. For 1920x1080, the DPI
            // is 192 on both axes, which is 2x.
            var rtb = new RenderTargetBitmap(pw, ph, 96.0 * pw / SlideW, 96.0 * ph / SlideH, PixelFormats.Pbgra32);
            rtb.Render(c);
            rtb.Freeze();
            return rtb;
        }

        public static void SavePng(BitmapSource b, string path)
        {
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(b));
            // File.Create replaces any existing file at the path. The PNG has a single frame.
            using (var fs = File.Create(path)) enc.Save(fs);
        }

        public static byte[] PngBytes(BitmapSource b)
        {
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(b));
            // Encodes the same single-frame PNG into memory, as the bytes a picture element
            // stores.
            using (var ms = new MemoryStream()) { enc.Save(ms); return ms.ToArray(); }
        }

        private static readonly Dictionary<byte[], BitmapSource> _bitmaps = new Dictionary<byte[], BitmapSource>();
        private static readonly Dictionary<string, FontFamily> _fonts = new Dictionary<string, FontFamily>();
    }
}
