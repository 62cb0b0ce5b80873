/*
 * Turns the vector document model into WPF drawing objects and then into images or print pages.
 * MakeBrush and MakePen convert paints and stroke styles into frozen WPF brushes and pens, and
 * Draw walks the object tree with them. RenderBoard and PageVisual set up a clip and a
 * board-to-output transform, then call DrawAll. Thumb draws a single object, scaled to fit a small
 * square. The PNG helpers encode any resulting bitmap as a single frame.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Dratazo.Vector
{
    public static class Render
    {
        public static Brush MakeBrush(Paint p)
        {
            // A missing or None paint yields a null brush, so DrawGeometry leaves the fill empty.
            if (p == null || p.Kind == PaintKind.None) return null;
            if (p.Kind == PaintKind.Solid) { var b0 = new SolidColorBrush(p.Color); b0.Freeze(); return b0; }
            var stops = new GradientStopCollection();
            var list = new List<GradStop>(p.Stops);
            // A gradient with no stops falls back to one stop of the paint's base colour, so it
            // renders flat rather than empty.
            if (list.Count == 0) list.Add(new GradStop(0, p.Color));
            // Offsets are clamped into 0..1 before they become WPF stops.
            foreach (var s in list) stops.Add(new GradientStop(s.Color, Math.Max(0, Math.Min(1, s.Offset))));
            if (p.Kind == PaintKind.Linear)
            {
                // angle 0° = left→right, 90° = top→bottom; we sample in a unit bbox space.
                LinearPoints(p.Angle, out Point a, out Point b);
                var lb = new LinearGradientBrush(stops, a, b);
                lb.MappingMode = BrushMappingMode.RelativeToBoundingBox; lb.Freeze(); return lb;
            }
            else
            {
                // Centre, origin and radius are fractions of the shape's bounding box, so Cx = Cy
                // = 0.5 with R = 0.5 fills the box from its middle.
                var rb = new RadialGradientBrush(stops);
                rb.Center = new Point(p.Cx, p.Cy); rb.GradientOrigin = new Point(p.Cx, p.Cy);
                rb.RadiusX = p.R; rb.RadiusY = p.R; rb.MappingMode = BrushMappingMode.RelativeToBoundingBox; rb.Freeze();
                return rb;
            }
        }

        /// <summary>
        /// Places both endpoints symmetrically about the box centre (0.5, 0.5) on a line of length
        /// 1. For angle 0, dx = 0.5 and dy = 0, giving a = (0, 0.5) and b = (1, 0.5). For angle 90
        /// they are (0.5, 0) and (0.5, 1).
        /// </summary>
        public static void LinearPoints(double angle, out Point a, out Point b)
        {
            double r = Geo.Rad(angle);
            double dx = Math.Cos(r) / 2, dy = Math.Sin(r) / 2;
            a = new Point(0.5 - dx, 0.5 - dy); b = new Point(0.5 + dx, 0.5 + dy);
        }

        public static Pen MakePen(StrokeStyle s)
        {
            // A hidden stroke returns null, and DrawGeometry then draws no outline.
            if (s == null || !s.Visible) return null;
            var br = new SolidColorBrush(s.Color); br.Freeze();
            var pen = new Pen(br, s.Width);
            pen.StartLineCap = pen.EndLineCap = s.Cap; pen.LineJoin = s.Join;
            // Stroke widths are divided into the dash lengths below. For example, dash [6, 2, 4]
            // at width 2 becomes [3, 1, 2].
            pen.MiterLimit = 4;
            if (s.Dash != null && s.Dash.Length > 0)
            {
                var dashes = new List<double>();
                foreach (double v in s.Dash) dashes.Add(Math.Max(0, v) / s.Width);        // WPF dashes are in stroke-width units
                // An odd-length pattern is repeated once, to [3, 1, 2, 3, 1, 2], so on and off
                // segments stay paired as the cycle wraps.
                if (dashes.Count % 2 == 1) dashes.AddRange(new List<double>(dashes));
                pen.DashStyle = new DashStyle(dashes, 0); pen.DashCap = s.Cap;
            }
            pen.Freeze(); return pen;
        }

        /// <summary>Draw an object tree (in board space); skip <paramref name="skip"/> (e.g. the subject while scrubbing).</summary>
        public static void DrawAll(DrawingContext dc, VDoc doc, VObject skip)
        {
            foreach (var o in doc.Items) Draw(dc, o, skip);
        }

        public static void Draw(DrawingContext dc, VObject o, VObject skip)
        {
            // Hidden objects, and the skipped one, are left out together with all their children.
            if (o.Hidden || ReferenceEquals(o, skip)) return;
            // Opacity is pushed only when it is noticeably below 1, and every push is matched by
            // the Pop at the end of the method.
            bool opacity = o.Opacity < 0.999;
            if (opacity) dc.PushOpacity(Math.Max(0, o.Opacity));
            if (o is VGroup g) { foreach (var c in g.Children) Draw(dc, c, skip); }
            else if (o is VPath p) { dc.DrawGeometry(MakeBrush(p.Fill), MakePen(p.Stroke), PathOps.Build(p.Subs, p.Rule)); }
            else
            {
                // Any object that is not a group or a path is treated as a shape. Its geometry is
                // in local coordinates, and Frame() maps it into board space until the Pop below.
                var s = (VShape)o;
                dc.PushTransform(new MatrixTransform(s.Frame()));
                if (s is VImage im)
                {
                    if (im.Bitmap != null) dc.DrawImage(im.Bitmap, s.LocalBox);
                    else dc.DrawRectangle(System.Windows.Media.Brushes.LightGray, null, s.LocalBox);
                    var pen = MakePen(s.Stroke); if (pen != null) dc.DrawRectangle(null, pen, s.LocalBox);
                }
                else dc.DrawGeometry(MakeBrush(s.Fill), MakePen(s.Stroke), s.LocalGeometry());
                dc.Pop();
            }
            if (opacity) dc.Pop();
        }

        /// <summary>Render one artboard to a bitmap. Board clipped to its frame.</summary>
        public static RenderTargetBitmap RenderBoard(VDoc doc, Artboard ab, double scale, bool background)
        {
            // Pixel size is rounded and kept at 1 or more, so a tiny board still yields a valid
            // bitmap.
            int W = Math.Max(1, (int)Math.Round(ab.W * scale)), H = Math.Max(1, (int)Math.Round(ab.H * scale));
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                // The clip and background are drawn in pixel space before the board transform is
                // pushed.
                dc.PushClip(new RectangleGeometry(new Rect(0, 0, W, H)));
                if (background && ab.Background.A > 0) dc.DrawRectangle(new SolidColorBrush(ab.Background), null, new Rect(0, 0, W, H));
                // The translation is applied first, then the scale, so a point is mapped by (p -
                // board origin) * scale. With X = 100 and scale = 2, x = 150 lands at pixel 100.
                var m = Matrix.Identity; m.Translate(-ab.X, -ab.Y); m.Scale(scale, scale);
                dc.PushTransform(new MatrixTransform(m));
                DrawAll(dc, doc, null);
                dc.Pop(); dc.Pop();
            }
            RenderOptions.SetEdgeMode(dv, EdgeMode.Unspecified);
            // At 96 DPI, one device-independent unit equals one pixel, which matches W and H.
            var bmp = new RenderTargetBitmap(W, H, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(dv);
            return bmp;
        }

        public static void SavePng(BitmapSource bmp, string path)
        {
            var enc = new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(bmp));
            using (var fs = System.IO.File.Create(path)) enc.Save(fs);
        }

        public static byte[] PngBytes(BitmapSource bmp)
        {
            var enc = new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(bmp));
            using (var ms = new System.IO.MemoryStream()) { enc.Save(ms); return ms.ToArray(); }
        }

        /// <summary>Vector render of one artboard, fitted and centred on a print page. Printer handles rasterization.</summary>
        public static DrawingVisual PageVisual(VDoc doc, Artboard ab, double pageW, double pageH, double margin)
        {
            // The board is fitted inside the margins with its aspect ratio kept. For an 816×1056
            // page, a margin of 48 and a 1080×1080 board, the scale is 720/1080. The board then
            // occupies 720×720 at ox = 48, oy = 168.
            double scale = Math.Min((pageW - 2 * margin) / ab.W, (pageH - 2 * margin) / ab.H);
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                double ox = (pageW - ab.W * scale) / 2, oy = (pageH - ab.H * scale) / 2;
                dc.PushClip(new RectangleGeometry(new Rect(ox, oy, ab.W * scale, ab.H * scale)));
                if (ab.Background.A > 0) dc.DrawRectangle(new SolidColorBrush(ab.Background), null, new Rect(ox, oy, ab.W * scale, ab.H * scale));
                var m = Matrix.Identity; m.Translate(-ab.X, -ab.Y); m.Scale(scale, scale); m.Translate(ox, oy);
                dc.PushTransform(new MatrixTransform(m));
                DrawAll(dc, doc, null);
                dc.Pop(); dc.Pop();
            }
            return dv;
        }

        /// <summary>Small square thumbnail of an object's bounds (layers panel).</summary>
        public static ImageSource Thumb(VObject o, int size)
        {
            // Returns null when the bounds are empty, or when both width and height are zero.
            var b = Geo.Bounds(o); if (b.IsEmpty || (b.Width <= 0 && b.Height <= 0)) return null;
            // The scale fits the longer side into size − 2, leaving one pixel of margin on each
            // side. A 200×100 object at size 32 gives 0.15, so it draws 30×15 centred.
            double sc = (size - 2) / Math.Max(1e-6, Math.Max(b.Width, b.Height));
            var dg = new DrawingGroup();
            using (var dc = dg.Open())
            {
                // A transparent square makes the drawing's bounds exactly size×size wherever the
                // object falls.
                dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, size, size));
                var m = Matrix.Identity; m.Translate(-b.X - b.Width / 2, -b.Y - b.Height / 2); m.Scale(sc, sc); m.Translate(size / 2.0, size / 2.0);
                dc.PushClip(new RectangleGeometry(new Rect(0, 0, size, size)));
                dc.PushTransform(new MatrixTransform(m));
                // The Hidden flag is cleared temporarily so hidden layers still get a thumbnail,
                // and the finally block restores it even if drawing throws.
                bool h = o.Hidden; o.Hidden = false;
                try { Draw(dc, o, null); } finally { o.Hidden = h; }
                dc.Pop(); dc.Pop();
            }
            var img = new DrawingImage(dg); img.Freeze(); return img;
        }
    }
}
