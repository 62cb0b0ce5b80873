/*
 * Draws every annotation kind with a DrawingContext in unrotated page coordinates, and builds
 * whole pages from a rendered base image plus those marks. Draw is the one dispatcher: it clamps
 * the annotation's opacity, picks the shapes by kind, and hands signatures and stamps to their own
 * helpers, building and freezing pens and brushes on each call. DrawPage scales and rotates the
 * page frame around that. Composite renders DrawPage into a bitmap at a chosen DPI, and SavePng
 * can write the bitmap to a file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Dratazo.Common;

namespace Dratazo.PDF
{
    /// <summary>Draws annotations in page space (DIPs, top-left origin). The viewer, the exporter,
    /// the printer and the self-test all go through here, so a mark looks the same everywhere.</summary>
    public static class AnnotRender
    {
        public static readonly string[] StampNames = { "Approved", "Reviewed", "Final", "Draft", "Confidential", "Rejected" };

        /// <summary>
        /// Approved and Final share one colour, and Confidential and Rejected share another. Draft
        /// and any name outside the list get the default colour.
        /// </summary>
        public static Color StampColor(string name)
        {
            switch (name)
            {
                case "Approved": case "Final": return Color.FromRgb(46, 125, 50);
                case "Reviewed": return Color.FromRgb(40, 90, 170);
                case "Confidential": case "Rejected": return Color.FromRgb(198, 40, 40);
                default: return Color.FromRgb(110, 104, 92);
            }
        }

        public static Brush Solid(Color c, double opacity)
        {
            // Opacity lives on the brush, so it multiplies with any opacity pushed on the context.
            var b = new SolidColorBrush(c) { Opacity = opacity };
            b.Freeze();
            return b;
        }

        static Pen RoundPen(Brush b, double w)
        {
            var p = new Pen(b, w) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
            p.Freeze();
            return p;
        }

        public static FormattedText Text(string s, double size, Brush fg, string font = null)
        {
            // Null text becomes empty, the size is at least 1, an empty font name falls back to
            // the default family, and pixels per DIP is fixed at 1.
            return new FormattedText(s ?? "", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface(string.IsNullOrEmpty(font) ? "Segoe UI" : font), Math.Max(1, size), fg, 1.0);
        }

        /// <summary>A curve through the points: each inner point is the control of a quadratic
        /// that ends half way to the next point, so corners round off and the ends stay put.</summary>
        public static Geometry Smooth(List<Point> pts)
        {
            var g = new StreamGeometry();
            using (var c = g.Open())
            {
                // An empty list yields an empty geometry. One point gives a zero-length line,
                // which the round-capped pens here show as a dot. Two points give a straight line
                // because the loop does not run. With three points, p1 controls a curve from p0 to
                // the midpoint of p1 and p2, and a straight segment then reaches p2.
                if (pts.Count > 0)
                {
                    c.BeginFigure(pts[0], false, false);
                    if (pts.Count == 1) c.LineTo(pts[0], true, true);
                    for (int i = 1; i < pts.Count - 1; i++)
                        c.QuadraticBezierTo(pts[i], new Point((pts[i].X + pts[i + 1].X) / 2, (pts[i].Y + pts[i + 1].Y) / 2), true, true);
                    if (pts.Count > 1) c.LineTo(pts[pts.Count - 1], true, true);
                }
            }
            g.Freeze();
            return g;
        }

        /// <summary>Maps the unrotated page frame into the frame turned by deg, as TextExtractor.RotateDip does.</summary>
        public static Transform RotationTransform(int deg, Size baseSize)
        {
            double w = baseSize.Width, h = baseSize.Height;
            Transform t;
            // deg is first brought into 0..359, so -90 acts as 270, and any value other than 90,
            // 180 or 270 leaves the frame unturned. For 90, a point (x, y) goes to (h − y, x): on
            // a 600 by 800 page, the corner (0, 0) lands at (800, 0), and the turned frame is 800
            // wide and 600 tall.
            switch (((deg % 360) + 360) % 360)
            {
                case 90: t = new MatrixTransform(0, 1, -1, 0, h, 0); break;
                case 180: t = new MatrixTransform(-1, 0, 0, -1, w, h); break;
                case 270: t = new MatrixTransform(0, -1, 1, 0, 0, w); break;
                default: t = Transform.Identity; break;
            }
            t.Freeze();
            return t;
        }

        public static void Draw(DrawingContext dc, Annot a)
        {
            var color = Solid(a.Color, 1);
            // Opacity is clamped to 0..1 and pushed for the whole mark. The single Pop at the end
            // balances it, so every case must break to that Pop rather than return.
            dc.PushOpacity(Math.Max(0, Math.Min(1, a.Opacity)));
            switch (a.Kind)
            {
                case AnnotKind.Highlight:
                {
                    // The highlight fill is 45% opaque, on top of the annotation's own opacity.
                    var b = Solid(a.Color, 0.45);
                    foreach (var r in a.Rects) dc.DrawRectangle(b, null, r);
                    break;
                }
                case AnnotKind.Underline:
                case AnnotKind.Strike:
                    foreach (var r in a.Rects)
                    {
                        // An underline sits 6% of the rect height above the rect's bottom, and a
                        // strike sits 55% down from its top. The pen is 8% of the height but at
                        // least 1, so a 20-high rect gets a 1.6 pen 1.2 above its bottom.
                        double y = a.Kind == AnnotKind.Underline ? r.Bottom - r.Height * 0.06 : r.Top + r.Height * 0.55;
                        dc.DrawLine(RoundPen(color, Math.Max(1, r.Height * 0.08)), new Point(r.Left, y), new Point(r.Right, y));
                    }
                    break;
                case AnnotKind.Ink:
                {
                    var pen = RoundPen(color, a.Width);
                    foreach (var s in a.Strokes) dc.DrawGeometry(null, pen, Smooth(s));
                    break;
                }
                case AnnotKind.Signature:
                    DrawSignature(dc, a, color);
                    break;
                case AnnotKind.Note:
                {
                    // A note is drawn as a small pad. Its border is the colour mixed 40% toward
                    // black, and it has three lines at 30%, 50% and 70% of the height, mixed 65%
                    // toward black, with the last line ending earlier, at 40% from the right.
                    var r = a.Bounds;
                    dc.DrawRoundedRectangle(color, new Pen(Solid(Theme.Mix(a.Color, Colors.Black, 0.4), 1), 1), r, 3, 3);
                    var ink = new Pen(Solid(Theme.Mix(a.Color, Colors.Black, 0.65), 1), Math.Max(1, r.Height * 0.07));
                    for (int i = 0; i < 3; i++)
                    {
                        double y = r.Top + r.Height * (0.3 + i * 0.2);
                        dc.DrawLine(ink, new Point(r.Left + r.Width * 0.22, y), new Point(r.Right - r.Width * (i == 2 ? 0.4 : 0.22), y));
                    }
                    break;
                }
                case AnnotKind.TextBox:
                {
                    var r = a.Bounds;
                    // The fill is drawn only when it has any alpha, and the border only for a
                    // positive width. Text is inset 6 on the left and right and 4 at the top and
                    // bottom, with its limits kept at least 1.
                    dc.DrawRectangle(a.Fill.A > 0 ? Solid(a.Fill, 1) : null, a.Width > 0 ? new Pen(color, a.Width) : null, r);
                    var ft = Text(a.Text, a.FontSize, color, a.FontName);
                    ft.MaxTextWidth = Math.Max(1, r.Width - 12);
                    ft.MaxTextHeight = Math.Max(1, r.Height - 8);
                    dc.DrawText(ft, new Point(r.X + 6, r.Y + 4));
                    break;
                }
                case AnnotKind.FillText:
                    dc.DrawText(Text(a.Text, a.FontSize, color, a.FontName), a.Bounds.TopLeft);
                    break;
                case AnnotKind.Rect:
                    dc.DrawRectangle(a.Fill.A > 0 ? Solid(a.Fill, 1) : null, new Pen(color, a.Width), a.Bounds);
                    break;
                case AnnotKind.Ellipse:
                {
                    var r = a.Bounds;
                    dc.DrawEllipse(a.Fill.A > 0 ? Solid(a.Fill, 1) : null, new Pen(color, a.Width),
                        new Point(r.X + r.Width / 2, r.Y + r.Height / 2), r.Width / 2, r.Height / 2);
                    break;
                }
                case AnnotKind.Line:
                    dc.DrawLine(RoundPen(color, a.Width), a.A, a.B);
                    break;
                case AnnotKind.Arrow:
                {
                    var v = a.B - a.A;
                    double len = v.Length;
                    // Example: from (0, 0) to (100, 0) with width 3, head is 12 and the shaft ends
                    // at (92.8, 0). The head is the triangle from the tip to (88, 5.4) and (88,
                    // −5.4).
                    double head = Math.Max(8, a.Width * 4);
                    // The shaft stops inside the head, so a wide pen does not poke past the tip.
                    var end = len > 0.01 ? a.B - v / len * Math.Min(len, head * 0.6) : a.B;
                    dc.DrawLine(RoundPen(color, a.Width), a.A, end);
                    // Below 0.01 the direction cannot be normalised, so only the line is drawn,
                    // with no head.
                    if (len > 0.01)
                    {
                        v /= len;
                        var n = new Vector(-v.Y, v.X);
                        var g = new StreamGeometry();
                        using (var c = g.Open())
                        {
                            c.BeginFigure(a.B, true, true);
                            c.LineTo(a.B - v * head + n * head * 0.45, true, true);
                            c.LineTo(a.B - v * head - n * head * 0.45, true, true);
                        }
                        g.Freeze();
                        dc.DrawGeometry(color, RoundPen(color, 1), g);
                    }
                    break;
                }
                case AnnotKind.Stamp:
                    DrawStamp(dc, a, color);
                    break;
                case AnnotKind.Check:
                case AnnotKind.Cross:
                {
                    var r = a.Bounds;
                    // The pen width is 12% of the box height but at least 1.5. Shapes are given as
                    // fractions of the box through at, so they scale with it.
                    var pen = RoundPen(color, Math.Max(1.5, r.Height * 0.12));
                    Func<double, double, Point> at = (x, y) => new Point(r.X + r.Width * x, r.Y + r.Height * y);
                    if (a.Kind == AnnotKind.Check)
                        dc.DrawGeometry(null, pen, new PathGeometry(new[] { new PathFigure(at(0.14, 0.55),
                            new PathSegment[] { new LineSegment(at(0.4, 0.82), true), new LineSegment(at(0.88, 0.18), true) }, false) }));
                    else
                    {
                        dc.DrawLine(pen, at(0.18, 0.18), at(0.82, 0.82));
                        dc.DrawLine(pen, at(0.82, 0.18), at(0.18, 0.82));
                    }
                    break;
                }
            }
            dc.Pop();
        }

        /// <summary>Drawn signatures keep their strokes in 0..1 of the box; typed ones are the
        /// name in their font, fitted to the box.</summary>
        static void DrawSignature(DrawingContext dc, Annot a, Brush color)
        {
            var r = a.Bounds;
            if (r.IsEmpty) return;
            if (a.Strokes.Count > 0)
            {
                var pen = RoundPen(color, a.Width);
                foreach (var s in a.Strokes)
                {
                    var pts = new List<Point>(s.Count);
                    // Example: in a box at (10, 20) sized 200 by 50, the stored point (0.5, 0.5)
                    // is drawn at (110, 45).
                    foreach (var p in s) pts.Add(new Point(r.X + p.X * r.Width, r.Y + p.Y * r.Height));
                    dc.DrawGeometry(null, pen, Smooth(pts));
                }
                return;
            }
            if (string.IsNullOrEmpty(a.Text)) return;
            // Typed names start at 75% of the box height and shrink in proportion when too wide:
            // text 300 wide in a 200-wide box drops to two thirds of that size. The name is then
            // centred.
            double size = r.Height * 0.75;
            var ft = Text(a.Text, size, color, string.IsNullOrEmpty(a.FontName) ? "Segoe Script" : a.FontName);
            if (ft.Width > r.Width) { size *= r.Width / ft.Width; ft.SetFontSize(size); }
            dc.DrawText(ft, new Point(r.X + (r.Width - ft.Width) / 2, r.Y + (r.Height - ft.Height) / 2));
        }

        static void DrawStamp(DrawingContext dc, Annot a, Brush color)
        {
            var r = a.Bounds;
            if (r.IsEmpty) return;
            // The frame is 4.5% of the height but at least 1.2 wide, and the inner frame sits two
            // frame widths inside it. A very small stamp may leave no room for the inner frame.
            double line = Math.Max(1.2, r.Height * 0.045);
            dc.DrawRoundedRectangle(Solid(a.Color, 0.08), new Pen(color, line), r, r.Height * 0.12, r.Height * 0.12);
            var inner = r; inner.Inflate(-line * 2, -line * 2);
            if (!inner.IsEmpty) dc.DrawRoundedRectangle(null, new Pen(color, line * 0.5), inner, r.Height * 0.09, r.Height * 0.09);
            // An author changes the layout. The label drops from 46% to 36% of the height and
            // moves up to 12% from the top, which leaves room for the author and date line near
            // the bottom.
            bool sub = !string.IsNullOrEmpty(a.Author);
            double size = r.Height * (sub ? 0.36 : 0.46);
            var label = Text((a.Text ?? "").ToUpperInvariant(), size, color);
            label.SetFontWeight(FontWeights.Bold);
            // The label shrinks in proportion to fit 88% of the width, and the author line does
            // the same at 90%.
            if (label.Width > r.Width * 0.88) label.SetFontSize(size * r.Width * 0.88 / label.Width);
            double top = r.Y + (sub ? r.Height * 0.12 : (r.Height - label.Height) / 2);
            dc.DrawText(label, new Point(r.X + (r.Width - label.Width) / 2, top));
            if (!sub) return;
            // The date uses the invariant culture, so month names do not follow the user's
            // language.
            var by = Text(a.Author + " · " + a.Created.ToString("d MMM yyyy", CultureInfo.InvariantCulture), r.Height * 0.16, color);
            if (by.Width > r.Width * 0.9) by.SetFontSize(r.Height * 0.16 * r.Width * 0.9 / by.Width);
            dc.DrawText(by, new Point(r.X + (r.Width - by.Width) / 2, r.Bottom - r.Height * 0.12 - by.Height));
        }

        /// <summary>The page as it is seen: paper, the rendered page and, if asked, its marks,
        /// turned by the page's rotation and scaled by zoom.</summary>
        public static void DrawPage(DrawingContext dc, PageItem p, BitmapSource baseImg, double zoom, bool annots)
        {
            var bs = p.BaseSize;
            // Transforms apply innermost first: marks are drawn in the unrotated frame, then
            // turned, then scaled. The two Pops undo both pushes.
            dc.PushTransform(new ScaleTransform(zoom, zoom));
            dc.PushTransform(RotationTransform(p.Rotation, bs));
            dc.DrawRectangle(Brushes.White, null, new Rect(bs));
            if (baseImg != null) dc.DrawImage(baseImg, new Rect(bs));
            if (annots) foreach (var a in p.Annots) Draw(dc, a);
            dc.Pop();
            dc.Pop();
        }

        /// <summary>Blocking twin of Exporter.CompositeAsync.</summary>
        public static BitmapSource Composite(PageItem p, double dpi, bool annots)
        {
            // Example: 192 dpi gives zoom 2, so a page 612 DIPs wide is rendered 1224 pixels wide.
            double zoom = dpi / 96.0;
            // Blank pages and pages without a source leave baseImg null, so DrawPage shows plain
            // white paper under the marks.
            BitmapSource baseImg = null;
            if (!p.Blank && p.Src != null)
                baseImg = p.Src.Engine.Render(p.Index, (int)Math.Round(p.BaseSize.Width * zoom), ReadingTone.Normal);
            var sz = p.SizeWithRotation(0);
            // Both sides are at least one pixel, since a bitmap needs a positive size. The bitmap
            // is at 96 DPI, so one DIP after zoom is one pixel.
            int pw = Math.Max(1, (int)Math.Round(sz.Width * zoom));
            int ph = Math.Max(1, (int)Math.Round(sz.Height * zoom));
            var dv = new DrawingVisual();
            using (var ctx = dv.RenderOpen())
                DrawPage(ctx, p, baseImg, zoom, annots);
            var rtb = new RenderTargetBitmap(pw, ph, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(dv);
            // Freezing lets the result be passed to other threads.
            rtb.Freeze();
            return rtb;
        }

        public static void SavePng(BitmapSource b, string path)
        {
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(b));
            using (var fs = File.Create(path)) enc.Save(fs);
        }
    }
}
