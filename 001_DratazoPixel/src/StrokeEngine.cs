using System;
using System.Windows;

namespace Dratazo.Pixel
{
    /// <summary>
    /// Rasterises a brush gesture into a target layer. A stroke is a sequence of mask stamps —
    /// soft-edged discs with smoothstep falloff from the solid core to the rim — laid down along
    /// the interpolated pointer path at a fixed fraction of the brush diameter. Flow grows each
    /// pixel's coverage toward full, and the stroke's overlaps never exceed its opacity. In Clone
    /// mode the colour stamped at a pixel comes from the layer as it was before the stroke, at the
    /// pixel offset by a (dx,dy) chosen when the stroke begins.
    /// </summary>
    public class StrokeEngine
    {
        private readonly int _w, _h;
        private readonly int[] _px;            // the layer being painted
        private readonly int[] _before;        // the same layer's pixels before the stroke, for Clone sampling and undo
        private readonly byte[]? _sel;         // optional selection mask
        private readonly StrokeKind _kind;
        private readonly int _color;           // brush colour before opacity/flow
        private readonly double _size, _hard;  // diameter in px; core fraction 0..1
        private readonly double _opacity, _flow;
        private readonly int _cdx, _cdy;       // clone source = this pixel plus the offset
        private Point _last;
        private double _carry;                 // arc length already walked past the last stamp

        public int[] Before => _before;
        public Int32Rect Touched => _touched;
        private Int32Rect _touched = Int32Rect.Empty;

        private static float[]? _cov;          // coverage scratch, reused across strokes

        /// <summary>
        /// The constructor snapshots the layer, so it must be made before any painting starts. The
        /// coverage scratch is shared by all instances, so only one stroke may be in progress at a
        /// time, and End must run before the next stroke begins.
        /// </summary>
        public StrokeEngine(int[] px, int w, int h, byte[]? sel, StrokeKind kind, int color,
            double size, double hardness, double opacity, double flow, int cloneDx, int cloneDy)
        {
            // Alpha is forced to full, so a translucent colour cannot stack with the opacity
            // setting.
            _px = px; _w = w; _h = h; _sel = sel; _kind = kind; _color = color | unchecked((int)0xFF000000);
            _size = Math.Max(1, size);
            _hard = Math.Max(0, Math.Min(1, hardness));
            _opacity = Math.Max(0, Math.Min(1, opacity));
            // Flow has a floor of 0.01, so a stroke always builds some coverage.
            _flow = Math.Max(0.01, Math.Min(1, flow));
            _cdx = cloneDx; _cdy = cloneDy;
            _before = (int[])px.Clone();
            if (_cov == null || _cov.Length != w * h) _cov = new float[w * h];
        }

        /// <summary>
        /// Soft brushes stamp every 12% of their diameter (48 px at size 400), never closer than
        /// half a pixel. Pencil always uses half a pixel so that its hard pixels join up.
        /// </summary>
        private double Spacing => _kind == StrokeKind.Pencil ? 0.5 : Math.Max(0.5, _size * 0.12); // px along the path

        public Int32Rect Begin(Point p) { _last = p; _carry = 0; return Stamp(p); }

        public Int32Rect MoveTo(Point p)
        {
            double dx = p.X - _last.X, dy = p.Y - _last.Y, len = Math.Sqrt(dx * dx + dy * dy);
            double spacing = Spacing;
            Int32Rect r = Int32Rect.Empty;
            if (len <= 0) return r;
            // The first stamp of this segment is placed where the spacing left over from the
            // previous segment runs out. This keeps the stamp rhythm even across pointer events.
            // For example, with spacing 10 and carry 4, the first stamp lands 6 px along.
            double t = spacing - _carry;
            while (t <= len)
            {
                var c = new Point(_last.X + dx * t / len, _last.Y + dy * t / len);
                r = Px.Union(r, Stamp(c));
                t += spacing;
            }
            // The carry is the distance walked since the last stamp in this segment, and it feeds
            // the next call.
            _carry = len - (t - spacing);
            _last = p;
            return r;
        }

        /// <summary>Clears the coverage scratch and reports the full touched region.</summary>
        public Int32Rect End()
        {
            // Only the touched rows are cleared, which keeps End cheap on large canvases.
            var t = _touched;
            if (Px.Has(t))
                for (int y = t.Y; y < t.Y + t.Height; y++) Array.Clear(_cov!, y * _w + t.X, t.Width);
            return t;
        }

        private Int32Rect Stamp(Point c)
        {
            double rad = _size / 2;
            int x0, y0, x1, y1;
            if (_kind == StrokeKind.Pencil)
            {
                // Pencil has no smoothing and aliases: the mark lies within the whole-pixel
                // block around the cursor, ⌈size⌉ square, and each pixel is either all there or
                // not at all.
                int px = (int)Math.Floor(c.X), py = (int)Math.Floor(c.Y), half = (int)Math.Floor(_size / 2);
                x0 = px - half; y0 = py - half;
                x1 = x0 + (int)Math.Max(1, Math.Round(_size));
                y1 = y0 + (int)Math.Max(1, Math.Round(_size));
            }
            else
            {
                x0 = (int)Math.Floor(c.X - rad); y0 = (int)Math.Floor(c.Y - rad);
                x1 = (int)Math.Ceiling(c.X + rad); y1 = (int)Math.Ceiling(c.Y + rad);
            }
            var br = Px.Clip(new Int32Rect(x0, y0, x1 - x0, y1 - y0), _w, _h);
            if (!Px.Has(br)) return Int32Rect.Empty;
            _touched = Px.Union(_touched, br);
            float flowF = (float)_flow;
            double core = _hard;
            bool hardStamp = _kind == StrokeKind.Pencil;
            // the pencil disc is centred on the pixel holding the cursor (odd sizes) or on its
            // corner (even sizes), so a click marks the same pixels wherever it falls in that pixel
            double pxA = Math.Floor(c.X) + (Math.Round(_size) % 2 == 1 ? 0.5 : 0);
            double pyA = Math.Floor(c.Y) + (Math.Round(_size) % 2 == 1 ? 0.5 : 0);
            // The pencil radius is at least half a pixel. At a size of 2.5 or less the whole block
            // is filled, so tiny pencils are square.
            double ph = Math.Max(0.5, Math.Round(_size) / 2);
            for (int y = br.Y; y < br.Y + br.Height; y++)
                for (int x = br.X; x < br.X + br.Width; x++)
                {
                    double cov;
                    if (hardStamp)
                    {
                        if (_size <= 2.5) cov = 1;
                        else
                        {
                            double ox = x + 0.5 - pxA, oy = y + 0.5 - pyA;
                            cov = ox * ox + oy * oy <= ph * ph ? 1 : 0;
                        }
                    }
                    else
                    {
                        double d = Math.Sqrt((x + 0.5 - c.X) * (x + 0.5 - c.X) + (y + 0.5 - c.Y) * (y + 0.5 - c.Y)) / rad;
                        // Below a radius of 1.2, distances are pulled inward so that the centre
                        // pixel reaches full coverage.
                        if (rad < 1.2) d = Math.Max(0, d - 0.35);   // the smallest brush's mask is flat-centred
                        if (d >= 1) continue;
                        if (d <= core) cov = 1;
                        else { double u = (d - core) / (1 - core); double s = u * u * (3 - 2 * u); cov = 1 - s; }
                    }
                    if (cov <= 0) continue;
                    int i = y * _w + x;
                    float c1 = _cov![i];
                    if (hardStamp) c1 = 1f;
                    else c1 = c1 + (1f - c1) * (float)cov * flowF;                       // flow grows coverage toward full
                    if (c1 > 1f) c1 = 1f;
                    _cov[i] = c1;
                    double eff = c1 * _opacity;                                          // overlaps never exceed the stroke opacity
                    if (_sel != null) eff *= _sel[i] / 255.0;
                    // Each write composites onto the pixel as it was before the stroke, so
                    // repeated stamps do not darken the pixel beyond the coverage already built
                    // up.
                    int e = (int)(eff * 255 + 0.5);
                    Apply(i, x, y, e);
                }
            return br;
        }

        private void Apply(int i, int x, int y, int e)
        {
            int before = _before[i];
            switch (_kind)
            {
                case StrokeKind.Eraser:
                    // erasing scales the alpha down and keeps the colour, so partial
                    // erasure never invents colour
                    int na = Px.A(before) * (255 - e) / 255;
                    _px[i] = na == 0 ? 0 : Px.WithAlpha(before, na);
                    break;
                case StrokeKind.Clone:
                    int sx = x + _cdx, sy = y + _cdy;
                    // Where the clone source falls off the canvas, the pixel is left as it is.
                    if (sx < 0 || sy < 0 || sx >= _w || sy >= _h) break;
                    // Sampling from the snapshot means the clone never picks up pixels that this
                    // same stroke has already painted.
                    _px[i] = Compositor.Over(before, _before[sy * _w + sx], e, BlendMode.Normal);
                    break;
                default:
                    // At zero effective strength the pre-stroke pixel is restored, which undoes
                    // any earlier write to it during the stroke.
                    _px[i] = e <= 0 ? before : Compositor.Over(before, _color, e, BlendMode.Normal);
                    break;
            }
        }
    }
}
