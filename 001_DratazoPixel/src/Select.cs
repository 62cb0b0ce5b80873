/*
 * Builds and edits selection masks: one byte per document pixel, from 0 unselected to 255 fully
 * selected, with several helpers giving null a meaning of its own. Shape builders return fresh
 * masks for a rectangle, the whole canvas, a supersampled ellipse and a scanline-filled polygon.
 * Combine then merges a shape into an existing mask according to SelMode. The remaining helpers
 * test, bound, invert, shift and feather masks, feathering through repeated horizontal and
 * vertical box blurs.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace Dratazo.Pixel
{
    /// <summary>
    /// Chooses how Combine merges a new shape with the existing mask.
    /// </summary>
    public enum SelMode { Replace, Add, Subtract, Intersect }

    /// <summary>
    /// Selection masks are byte[w*h] in document coordinates (0..255).
    /// Combine merges a shape mask into the existing mask.
    /// </summary>
    public static class Sel
    {
        public static byte[] Rect(int w, int h, Int32Rect r)
        {
            var m = new byte[w * h];
            r = Px.Clip(r, w, h);
            if (!Px.Has(r)) return m;
            for (int y = r.Y; y < r.Y + r.Height; y++)
                for (int x = r.X; x < r.X + r.Width; x++) m[y * w + x] = 255;
            return m;
        }

        public static byte[] All(int w, int h)
        {
            var m = new byte[w * h];
            for (int i = 0; i < m.Length; i++) m[i] = 255;
            return m;
        }

        public static byte[] Ellipse(int w, int h, double x0, double y0, double x1, double y1)
        {
            var m = new byte[w * h];
            // Corners may come in any order; the ellipse is the one inscribed in their bounding
            // box.
            double cx = (x0 + x1) / 2, cy = (y0 + y1) / 2, rx = Math.Abs(x1 - x0) / 2, ry = Math.Abs(y1 - y0) / 2;
            // A radius under half a pixel yields an empty mask.
            if (rx < 0.5 || ry < 0.5) return m;
            int ya = Math.Max(0, (int)Math.Floor(cy - ry)), yb = Math.Min(h - 1, (int)Math.Ceiling(cy + ry));
            int xa = Math.Max(0, (int)Math.Floor(cx - rx)), xb = Math.Min(w - 1, (int)Math.Ceiling(cx + rx));
            for (int y = ya; y <= yb; y++)
                for (int x = xa; x <= xb; x++)
                {
                    // 3x3 supersampling for soft edges
                    int hit = 0;
                    for (int sy = 0; sy < 3; sy++)
                        for (int sx = 0; sx < 3; sx++)
                        {
                            double px = x + (sx + 0.5) / 3, py = y + (sy + 0.5) / 3;
                            double dx = (px - cx) / rx, dy = (py - cy) / ry;
                            if (dx * dx + dy * dy <= 1) hit++;
                        }
                    // Coverage is the share of the 9 sample points inside: all 9 give 255, 4 give
                    // 113.
                    if (hit > 0) m[y * w + x] = (byte)(hit * 255 / 9);
                }
            return m;
        }

        public static byte[] Polygon(int w, int h, IList<Point> pts)
        {
            var m = new byte[w * h];
            int n = pts.Count;
            // Fewer than three points enclose no area, so the mask stays empty.
            if (n < 3) return m;
            double miny = double.MaxValue, maxy = double.MinValue;
            foreach (var p in pts) { miny = Math.Min(miny, p.Y); maxy = Math.Max(maxy, p.Y); }
            int ya = Math.Max(0, (int)Math.Floor(miny)), yb = Math.Min(h - 1, (int)Math.Ceiling(maxy));
            var xs = new List<double>();
            for (int y = ya; y <= yb; y++)
            {
                // Crossings are taken at pixel-centre height.
                double sy = y + 0.5;
                xs.Clear();
                for (int i = 0; i < n; i++)
                {
                    var a = pts[i]; var b = pts[(i + 1) % n];
                    // The half-open test counts a vertex on the scanline once, and horizontal
                    // edges never match, so the division below is never by zero.
                    if ((a.Y <= sy && b.Y > sy) || (b.Y <= sy && a.Y > sy))
                        xs.Add(a.X + (sy - a.Y) / (b.Y - a.Y) * (b.X - a.X));
                }
                xs.Sort();
                // Sorted crossings pair up into inside spans (even-odd rule); edges are a hard 255
                // with no antialiasing.
                for (int i = 0; i + 1 < xs.Count; i += 2)
                {
                    // Fills pixels whose centres lie in the span: crossings 2.3 and 5.6 give xa =
                    // ceil(1.8) = 2 and xb = floor(5.1) = 5.
                    int xa = Math.Max(0, (int)Math.Ceiling(xs[i] - 0.5));
                    int xb = Math.Min(w - 1, (int)Math.Floor(xs[i + 1] - 0.5));
                    for (int x = xa; x <= xb; x++) m[y * w + x] = 255;
                }
            }
            return m;
        }

        /// <summary>Combine a new shape mask into existing (both w*h, 0..255).</summary>
        public static byte[] Combine(byte[] existing, byte[] shape, SelMode mode)
        {
            // With no existing mask, Replace and Add return shape itself rather than a copy, while
            // Subtract and Intersect return null.
            if (mode == SelMode.Replace || existing == null)
            {
                if (mode == SelMode.Subtract || mode == SelMode.Intersect) return existing ?? null;
                return shape;
            }
            // Both masks must have the same length.
            var o = new byte[shape.Length];
            for (int i = 0; i < o.Length; i++)
            {
                int a = existing[i], b = shape[i];
                switch (mode)
                {
                    case SelMode.Add: o[i] = (byte)Math.Max(a, b); break;
                    // Scales by the unselected part of the shape: a=255, b=128 leaves 255*127/255
                    // = 127. Intersect below multiplies the two.
                    case SelMode.Subtract: o[i] = (byte)(a * (255 - b) / 255); break;
                    default: o[i] = (byte)(a * b / 255); break;
                }
            }
            return o;
        }

        public static bool IsEmpty(byte[] m)
        {
            // A null mask counts as empty here.
            if (m == null) return true;
            for (int i = 0; i < m.Length; i++) if (m[i] != 0) return false;
            return true;
        }

        /// <summary>Bounding box of nonzero mask cells.</summary>
        public static Int32Rect Bounds(byte[] m, int w, int h)
        {
            // A null mask gives the whole canvas; an all-zero mask gives Empty.
            if (m == null) return new Int32Rect(0, 0, w, h);
            int x0 = w, y0 = h, x1 = -1, y1 = -1;
            for (int y = 0; y < h; y++)
            {
                int o = y * w, a = -1, b = -1;
                for (int x = 0; x < w; x++) { if (m[o + x] != 0) { a = x; break; } }
                if (a < 0) continue;
                // Scans back from the right edge; the first hit is found no further left than a.
                for (int x = w - 1; x >= a; x--) { if (m[o + x] != 0) { b = x; break; } }
                x0 = Math.Min(x0, a); x1 = Math.Max(x1, b); y0 = Math.Min(y0, y); y1 = y;
            }
            if (x1 < 0) return Int32Rect.Empty;
            return new Int32Rect(x0, y0, x1 - x0 + 1, y1 - y0 + 1);
        }

        public static byte[] Invert(byte[] m, int w, int h)
        {
            if (m == null) return null;
            var o = new byte[m.Length];
            for (int i = 0; i < o.Length; i++) o[i] = (byte)(255 - m[i]);
            return o;
        }

        /// <summary>Shift selection by dx,dy.</summary>
        public static byte[] Shift(byte[] m, int w, int h, int dx, int dy)
        {
            // Each output cell pulls from (x-dx, y-dy), so content moves by +dx,+dy; cells with no
            // source stay 0, and content moved past an edge is lost.
            if (m == null) return null;
            var o = new byte[m.Length];
            for (int y = 0; y < h; y++)
            {
                int sy = y - dy;
                if (sy < 0 || sy >= h) continue;
                for (int x = 0; x < w; x++)
                {
                    int sx = x - dx;
                    if (sx < 0 || sx >= w) continue;
                    o[y * w + x] = m[sy * w + sx];
                }
            }
            return o;
        }

        /// <summary>Soft selection edges: 3-pass box blur approximating a gaussian
        /// of the given radius.</summary>
        public static byte[] Feather(byte[] m, int w, int h, double radius)
        {
            // Small radii and null return the same reference, not a copy.
            if (m == null || radius < 0.5) return m;
            // Box radius from the feather radius: 5 gives round(2.94) = 3, a 7-pixel window per
            // pass.
            int bw = Math.Max(1, (int)Math.Round(radius / 1.7));
            var a = new int[m.Length];
            // Widened to int so the running sums in the blurs don't overflow a byte.
            for (int i = 0; i < m.Length; i++) a[i] = m[i];
            for (int pass = 0; pass < 3; pass++)
            {
                a = BoxH(a, w, h, bw);
                a = BoxV(a, w, h, bw);
            }
            var o = new byte[m.Length];
            // Averages of bytes stay in 0..255; the clamp only guards the conversion.
            for (int i = 0; i < o.Length; i++) o[i] = (byte)Px.Clamp(a[i]);
            return o;
        }

        static int[] BoxH(int[] s, int w, int h, int r)
        {
            var o = new int[s.Length];
            int span = 2 * r + 1;
            System.Threading.Tasks.Parallel.For(0, h, y =>
            {
                int b = y * w;
                int sum = 0;
                // Edge pixels repeat beyond the row: the first window sums x from -r to r with
                // each index clamped into 0..w-1.
                for (int x = -r; x <= r; x++) sum += s[b + Math.Max(0, Math.Min(w - 1, x))];
                for (int x = 0; x < w; x++)
                {
                    // Rounded average, then the window slides by adding the pixel entering at
                    // x+r+1 and dropping the one leaving at x-r, both clamped.
                    o[b + x] = (sum + span / 2) / span;
                    sum += s[b + Math.Min(w - 1, x + r + 1)] - s[b + Math.Max(0, x - r)];
                }
            });
            return o;
        }

        static int[] BoxV(int[] s, int w, int h, int r)
        {
            var o = new int[s.Length];
            // The vertical pass is handed to Effects.VerticalBox, which fills o from s with the
            // same radius.
            Effects.VerticalBox(s, o, w, h, r);
            return o;
        }
    }
}
