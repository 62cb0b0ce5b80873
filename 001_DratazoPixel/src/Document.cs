/*
 * Holds the raster image model and the pixel arithmetic around it. A Document owns a bottom-to-top
 * list of Layers, each a full-size array of packed non-premultiplied ARGB ints, plus an optional
 * byte selection mask. Px packs and unpacks channels and moves rectangular blocks between
 * full-size and compact buffers, with SwapRect exchanging a block in place. Compositor flattens
 * the visible layers over a clipped rectangle by running each pixel through Over, a source-over
 * operator that applies each layer's blend mode and opacity.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace Dratazo.Pixel
{
    /// <summary>
    /// Pixels are non-premultiplied ARGB packed in a C# int (0xAARRGGBB).
    /// </summary>
    public class Layer
    {
        public string Name = "Layer";
        public bool Visible = true;
        public double Opacity = 1;
        public BlendMode Blend = BlendMode.Normal;
        public bool Locked;
        public int[] Px;            // width*height, same as document
        public int Version;         // bumped by Touch()

        public Layer(string name, int w, int h) { Name = name; Px = new int[w * h]; }
        /// <summary>
        /// Takes the array as given, without copying, so the caller's buffer becomes the layer's
        /// pixels; its length should be the document's width times height.
        /// </summary>
        public Layer(string name, int[] px) { Name = name; Px = px; }

        /// <summary>
        /// Copies every property except the pixels, which come from px; Clone passes a copy of Px
        /// so the two layers share no buffer.
        /// </summary>
        public Layer CloneWith(int[] px) => new Layer(Name, px)
        { Visible = Visible, Opacity = Opacity, Blend = Blend, Locked = Locked };
        public Layer Clone() => CloneWith((int[])Px.Clone());
        /// <summary>
        /// Only increments Version; comparing a stored Version with the current one shows whether
        /// Touch has been called since.
        /// </summary>
        public void Touch() => Version++;
    }

    public class Document
    {
        public int Width, Height;
        public List<Layer> Layers = new List<Layer>();
        public int ActiveIndex;
        /// <summary>Selection mask, null = everything.</summary>
        public byte[] Selection;

        public Document(int w, int h) { Width = w; Height = h; }

        /// <summary>
        /// Reading this also repairs ActiveIndex by writing back the clamped value, so index 5 with
        /// three layers becomes 2. With no layers it returns null and leaves ActiveIndex alone.
        /// </summary>
        public Layer Active
        {
            get
            {
                if (Layers.Count == 0) return null;
                if (ActiveIndex < 0) ActiveIndex = 0;
                if (ActiveIndex >= Layers.Count) ActiveIndex = Layers.Count - 1;
                return Layers[ActiveIndex];
            }
        }

        public Int32Rect Bounds => new Int32Rect(0, 0, Width, Height);

        public static Document Blank(int w, int h, int fill = 0)
        {
            var d = new Document(w, h);
            var l = new Layer("Background", w, h);
            // A new int array is already all zero, so the loop runs only for a non-zero fill.
            if (fill != 0) for (int i = 0; i < l.Px.Length; i++) l.Px[i] = fill;
            d.Layers.Add(l);
            return d;
        }

        /// <summary>
        /// Tries stem 1, stem 2 and so on, returning the first unused name; with Layer 1 and Layer
        /// 2 present it yields Layer 3. The bare stem is never returned.
        /// </summary>
        public string UniqueName(string stem)
        {
            int n = 1;
            while (true)
            {
                string c = stem + " " + n;
                bool clash = false;
                foreach (var l in Layers) if (l.Name == c) { clash = true; break; }
                if (!clash) return c;
                n++;
            }
        }
    }

    /// <summary>Pixel helpers. A pixel is a plain int.</summary>
    public static class Px
    {
        /// <summary>
        /// The unsigned shift keeps an alpha above 127 from sign-extending into a negative value.
        /// </summary>
        public static int A(int p) => (int)((uint)p >> 24);
        public static int R(int p) => (p >> 16) & 255;
        public static int G(int p) => (p >> 8) & 255;
        public static int B(int p) => p & 255;
        /// <summary>
        /// Expects each channel in 0..255; a larger value bleeds into the neighbouring channel's
        /// bits.
        /// </summary>
        public static int Pack(int a, int r, int g, int b) => a << 24 | r << 16 | g << 8 | b;
        public static int Clamp(int v) => v < 0 ? 0 : (v > 255 ? 255 : v);
        /// <summary>
        /// Rounds half up, so 127.5 gives 128.
        /// </summary>
        public static int Clamp(double v) => v <= 0 ? 0 : (v >= 255 ? 255 : (int)(v + 0.5));

        public static int FromColor(System.Windows.Media.Color c) => Pack(c.A, c.R, c.G, c.B);
        public static System.Windows.Media.Color ToColor(int p) =>
            System.Windows.Media.Color.FromArgb((byte)A(p), (byte)R(p), (byte)G(p), (byte)B(p));
        public static int WithAlpha(int p, int a) => (p & 0x00FFFFFF) | a << 24;

        /// <summary>
        /// Interpolates each channel, alpha included, with rounding; at t=128 a channel going from
        /// 0 to 255 gives (255*128+127)/255 = 128.
        /// </summary>
        public static int Lerp(int a, int b, int t) // t 0..255
        {
            if (t <= 0) return a; if (t >= 255) return b;
            int u = 255 - t;
            return Pack((A(a) * u + A(b) * t + 127) / 255,
                        (R(a) * u + R(b) * t + 127) / 255,
                        (G(a) * u + G(b) * t + 127) / 255,
                        (B(a) * u + B(b) * t + 127) / 255);
        }

        /// <summary>
        /// Writes only RGB; alpha is dropped.
        /// </summary>
        public static string Hex(int p) => $"{R(p):X2}{G(p):X2}{B(p):X2}";
        public static bool TryParseHex(string s, out int p)
        {
            p = 0;
            if (s == null) return false;
            s = s.Trim().TrimStart('#');
            // Three-digit shorthand doubles each digit, so F80 becomes FF8800.
            if (s.Length == 3) s = "" + s[0] + s[0] + s[1] + s[1] + s[2] + s[2];
            if (s.Length != 6) return false;
            if (!int.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out int v)) return false;
            // The parsed value fits in 24 bits, and alpha is forced to 255.
            p = unchecked((int)0xFF000000 | v);
            return true;
        }

        /// <summary>Canonical form for empty pixels: fully-transparent pixels carry
        /// no colour.</summary>
        public static int Canon(int p) => (uint)p >> 24 == 0 ? 0 : p;

        public static Int32Rect Union(Int32Rect a, Int32Rect b)
        {
            // An empty or zero-area rectangle acts as identity, so a union can start from
            // Int32Rect.Empty.
            if (a.IsEmpty || a.Width <= 0 || a.Height <= 0) return b;
            if (b.IsEmpty || b.Width <= 0 || b.Height <= 0) return a;
            int x0 = Math.Min(a.X, b.X), y0 = Math.Min(a.Y, b.Y);
            int x1 = Math.Max(a.X + a.Width, b.X + b.Width);
            int y1 = Math.Max(a.Y + a.Height, b.Y + b.Height);
            return new Int32Rect(x0, y0, x1 - x0, y1 - y0);
        }

        public static Int32Rect Clip(Int32Rect r, int w, int h)
        {
            int x0 = Math.Max(0, r.X), y0 = Math.Max(0, r.Y);
            int x1 = Math.Min(w, r.X + r.Width), y1 = Math.Min(h, r.Y + r.Height);
            // Returns Empty when the rectangle misses the w by h area entirely.
            if (x1 <= x0 || y1 <= y0) return Int32Rect.Empty;
            return new Int32Rect(x0, y0, x1 - x0, y1 - y0);
        }

        public static bool Has(Int32Rect r) => !r.IsEmpty && r.Width > 0 && r.Height > 0;

        /// <summary>Copy a rect out of a full-size buffer into a compact one.</summary>
        public static int[] CopyRect(int[] src, int w, Int32Rect r)
        {
            // r must already lie inside the buffer; run it through Clip first if it may not.
            var o = new int[r.Width * r.Height];
            for (int y = 0; y < r.Height; y++)
                Array.Copy(src, (r.Y + y) * w + r.X, o, y * r.Width, r.Width);
            return o;
        }

        /// <summary>Paste a compact rect into a full-size buffer (overwrite).</summary>
        public static void PasteRect(int[] dst, int w, Int32Rect r, int[] data)
        {
            for (int y = 0; y < r.Height; y++)
                Array.Copy(data, y * r.Width, dst, (r.Y + y) * w + r.X, r.Width);
        }

        /// <summary>Swap a compact rect with the pixels at its location – undo/redo.</summary>
        public static void SwapRect(int[] dst, int w, Int32Rect r, int[] data)
        {
            // Afterwards data holds what was on the canvas, so calling again with the same
            // arguments restores it; one buffer serves both undo and redo.
            var tmp = new int[r.Width];
            for (int y = 0; y < r.Height; y++)
            {
                int di = (r.Y + y) * w + r.X;
                Array.Copy(dst, di, tmp, 0, r.Width);
                Array.Copy(data, y * r.Width, dst, di, r.Width);
                Array.Copy(tmp, 0, data, y * r.Width, r.Width);
            }
        }
    }

    /// <summary>
    /// Flatten-on-demand compositor: document = bottom-to-top layer stack.
    /// Only a rectangle is ever composited.
    /// </summary>
    public static class Compositor
    {
        /// <summary>
        /// Rounded division by 255 without a divide; for x = 255*255 = 65025 it gives 255, and it
        /// matches rounded x/255 across the range of products of two bytes.
        /// </summary>
        public static int Div255(int x) { x += 128; return (x + (x >> 8)) >> 8; }

        /// <summary>Blend channel function – B is what is underneath, S the top layer.</summary>
        public static int BlendChannel(BlendMode m, int b, int s)
        {
            // For byte inputs each case stays within 0..255; Normal and any unlisted mode return
            // the top value unchanged.
            switch (m)
            {
                case BlendMode.Multiply: return Div255(b * s);
                case BlendMode.Screen: return b + s - Div255(b * s);
                case BlendMode.Overlay: return b < 128 ? Div255(2 * b * s) : 255 - Div255(2 * (255 - b) * (255 - s));
                case BlendMode.Darken: return Math.Min(b, s);
                case BlendMode.Lighten: return Math.Max(b, s);
                case BlendMode.Difference: return Math.Abs(b - s);
                case BlendMode.Add: return Math.Min(255, b + s);
                default: return s;
            }
        }

        /// <summary>Porter-Duff 'over' with blend mode, top src over dst.</summary>
        public static int Over(int dst, int src, int op, BlendMode m)
        {
            // Effective source alpha after layer opacity, e.g. alpha 255 at opacity 128 gives 128.
            int sa = op == 255 ? (int)((uint)src >> 24) : Div255((int)((uint)src >> 24) * op);
            if (sa == 0) return dst;
            int da = (int)((uint)dst >> 24);
            // With an empty backdrop the result is the source colour with its reduced alpha, with
            // no blending.
            if (da == 0) return sa << 24 | (src & 0xFFFFFF);
            int sr = (src >> 16) & 255, sg = (src >> 8) & 255, sb = src & 255;
            int dr = (dst >> 16) & 255, dg = (dst >> 8) & 255, db = dst & 255;

            // An opaque Normal source simply replaces the backdrop.
            if (m == BlendMode.Normal && sa == 255) return unchecked((int)0xFF000000 | (src & 0xFFFFFF));
            // Over an opaque backdrop the blend result is mixed with the backdrop by sa, and the
            // output stays opaque.
            if (da == 255)
            {
                if (m != BlendMode.Normal)
                {
                    sr = BlendChannel(m, dr, sr); sg = BlendChannel(m, dg, sg); sb = BlendChannel(m, db, sb);
                }
                int u = 255 - sa;
                int r = Div255(sa * sr + u * dr), g = Div255(sa * sg + u * dg), b = Div255(sa * sb + u * db);
                return unchecked((int)0xFF000000 | r << 16 | g << 8 | b);
            }
            // general case, float weights
            int na = da * (255 - sa);
            // tot is 255 times the output alpha on a 0..65025 scale; with sa = da = 128 it is
            // 48896, which Div255 later turns into alpha 192. It cannot be zero here because sa
            // and da are both non-zero.
            int tot = sa * 255 + na;        // 255*Oa
            float inv = 1f / tot;
            int rr, gg, bb;
            if (m == BlendMode.Normal)
            {
                int w = sa * 255;
                rr = (int)((w * sr + dr * na) * inv + 0.5f);
                gg = (int)((w * sg + dg * na) * inv + 0.5f);
                bb = (int)((w * sb + db * na) * inv + 0.5f);
            }
            else
            {
                // B = (1-da)*S + da*blend(Backdrop, S)
                int wt = 255 - da;
                // Over a partly transparent backdrop the blended colour is mixed with the plain
                // source colour by da, then weighted and normalised as in the Normal case.
                rr = (int)((sa * (wt * sr + da * BlendChannel(m, dr, sr)) + dr * na) * inv + 0.5f);
                gg = (int)((sa * (wt * sg + da * BlendChannel(m, dg, sg)) + dg * na) * inv + 0.5f);
                bb = (int)((sa * (wt * sb + da * BlendChannel(m, db, sb)) + db * na) * inv + 0.5f);
            }
            int ao = Div255(tot);
            // Caps stop rounding from pushing a channel past 255 before packing.
            if (ao > 255) ao = 255; if (rr > 255) rr = 255; if (gg > 255) gg = 255; if (bb > 255) bb = 255;
            return ao << 24 | rr << 16 | gg << 8 | bb;
        }

        /// <summary>
        /// Opacity 0.5 becomes 128; values outside 0..1 are clamped.
        /// </summary>
        public static int OpacityByte(double o) => Math.Max(0, Math.Min(255, (int)Math.Round(o * 255)));

        /// <summary>
        /// Composite the visible layer stack into <paramref name="dst"/> over the
        /// region <paramref name="r"/> (full-image coordinates). dst is full size.
        /// Parallel across scanlines only for big regions.
        /// </summary>
        public static void Composite(Document doc, Int32Rect r, int[] dst)
        {
            // Clipping first keeps the row loops from indexing outside the buffers.
            r = Px.Clip(r, doc.Width, doc.Height);
            if (!Px.Has(r)) return;
            var layers = new List<Layer>();
            var ops = new List<int>();
            foreach (var l in doc.Layers)
                if (l.Visible && l.Opacity > 0) { layers.Add(l); ops.Add(OpacityByte(l.Opacity)); }
            var L = layers.ToArray(); var O = ops.ToArray();
            int w = doc.Width, x0 = r.X, x1 = r.X + r.Width;

            void Row(int y)
            {
                int row = y * w;
                // Clears this row of the region first, so the result doesn't depend on what dst
                // held; pixels outside r are never written.
                for (int x = x0; x < x1; x++) dst[row + x] = 0;     // transparent black
                for (int li = 0; li < L.Length; li++)
                {
                    var px = L[li].Px; int op = O[li]; var bm = L[li].Blend;
                    for (int x = x0; x < x1; x++)
                    {
                        int s = px[row + x];
                        // A fully transparent pixel cannot change the result, so it is skipped.
                        if ((uint)s >> 24 == 0) continue;
                        dst[row + x] = Over(dst[row + x], s, op, bm);
                    }
                }
            }
            // Each row writes only its own slice of dst, so rows can run in parallel; a 200x200
            // region (40000 pixels) stays serial, anything larger goes parallel.
            if (r.Width * r.Height > 40000)
                System.Threading.Tasks.Parallel.For(r.Y, r.Y + r.Height, Row);
            else for (int y = r.Y; y < r.Y + r.Height; y++) Row(y);
        }

        /// <summary>Flatten the whole stack into ARGB.
        /// Allocates; use Composite() for the dirty-rect path.</summary>
        public static int[] Flatten(Document doc)
        {
            var o = new int[doc.Width * doc.Height];
            Composite(doc, doc.Bounds, o);
            return o;
        }

        /// <summary>Bake the image over an opaque background.</summary>
        public static int[] OnBackground(int[] px, int bg)
        {
            var o = new int[px.Length];
            // Forcing the background opaque makes every output pixel opaque.
            bg |= unchecked((int)0xFF000000);
            // Works in chunks of 4096 pixels, with the +1 covering the remainder: 10000 pixels
            // give chunks ending at 4096, 8192 and 10000, and an exact multiple leaves a last
            // chunk with nothing to do.
            System.Threading.Tasks.Parallel.For(0, px.Length / 4096 + 1, chunk =>
            {
                int s = chunk * 4096, e = Math.Min(px.Length, s + 4096);
                for (int i = s; i < e; i++) o[i] = Over(bg, px[i], 255, BlendMode.Normal);
            });
            return o;
        }
    }
}
