/*
 * Holds an image as packed BGRA32 bytes with rows W*4 bytes apart, and moves it to and from WPF
 * bitmaps. From converts the source and flattens alpha, Downscale shrinks by area averaging, and
 * ToBitmap wraps the bytes in a frozen bitmap.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Dratazo.Lens
{
    // All image data moves as BGRA32 in a single format.
    public sealed class PixelBuffer
    {
        public readonly int W, H;
        public readonly byte[] Px; // Stride == W*4 always

        public PixelBuffer(int w, int h) { W = w; H = h; Px = new byte[w * h * 4]; }
        /// <summary>
        /// Keeps the caller's array itself, so it must hold w*h*4 bytes, and later writes through
        /// either reference are shared.
        /// </summary>
        public PixelBuffer(int w, int h, byte[] px) { W = w; H = h; Px = px; }
        public int LongEdge => Math.Max(W, H);

        public BitmapSource ToBitmap()
        {
            var b = BitmapSource.Create(W, H, 96, 96, PixelFormats.Bgra32, null, Px, W * 4);
            // Freezing makes the bitmap read-only, so WPF can use it from threads other than the
            // one that created it.
            b.Freeze();
            return b;
        }

        // Decodes any BitmapSource and flattens alpha onto mid-grey.
        public static PixelBuffer From(BitmapSource src)
        {
            BitmapSource f = src;
            if (f.Format != PixelFormats.Bgra32)
            {
                f = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
            }

            var pb = new PixelBuffer(f.PixelWidth, f.PixelHeight);
            f.CopyPixels(pb.Px, pb.W * 4, 0);

            var px = pb.Px;
            for (int i = 0; i < px.Length; i += 4)
            {
                int a = px[i + 3];
                if (a != 255)
                {
                    // Blends each channel toward 128 by alpha. With a=0 the result is 128; with
                    // a=128 on a channel of 255 it is (32640+16256)/255 = 191.
                    px[i + 0] = (byte)((px[i + 0] * a + 128 * (255 - a)) / 255);
                    px[i + 1] = (byte)((px[i + 1] * a + 128 * (255 - a)) / 255);
                    px[i + 2] = (byte)((px[i + 2] * a + 128 * (255 - a)) / 255);
                    px[i + 3] = 255;
                }
            }
            return pb;
        }

        public PixelBuffer Clone() => new PixelBuffer(W, H, (byte[])Px.Clone());

        // Area-average downscale.
        public PixelBuffer Downscale(int maxEdge)
        {
            // Returns this same instance rather than a copy when the image is already small
            // enough.
            if (LongEdge <= maxEdge) return this;

            // For example, 4000x3000 with maxEdge 1000 gives s=0.25, a 1000x750 output, and a 4x4
            // source box per output pixel.
            double s = (double)maxEdge / LongEdge;
            int nw = Math.Max(1, (int)Math.Round(W * s));
            int nh = Math.Max(1, (int)Math.Round(H * s));
            var outp = new PixelBuffer(nw, nh);
            double sx = (double)W / nw, sy = (double)H / nh;

            var src = Px;
            var dst = outp.Px;
            int w = W, h = H;

            // Rows run in parallel, and each one writes only its own output row.
            Parallel.For(0, nh, y =>
            {
                double y0 = y * sy, y1 = y0 + sy;
                int py0 = (int)y0, py1 = Math.Min(h, (int)Math.Ceiling(y1));
                for (int x = 0; x < nw; x++)
                {
                    double x0 = x * sx, x1 = x0 + sx;
                    int px0 = (int)x0, px1 = Math.Min(w, (int)Math.Ceiling(x1));
                    double r = 0, g = 0, b = 0, wsum = 0;
                    for (int yy = py0; yy < py1; yy++)
                    {
                        double wy = Math.Min(y1, yy + 1) - Math.Max(y0, yy);
                        int row = yy * w * 4;
                        for (int xx = px0; xx < px1; xx++)
                        {
                            // The weight is the overlap area of the source pixel with the output
                            // box, so partly covered edge pixels count fractionally.
                            double wgt = wy * (Math.Min(x1, xx + 1) - Math.Max(x0, xx));
                            int i = row + xx * 4;
                            b += src[i + 0] * wgt;
                            g += src[i + 1] * wgt;
                            r += src[i + 2] * wgt;
                            wsum += wgt;
                        }
                    }
                    int o = (y * nw + x) * 4;
                    // Adding 0.5 before truncating rounds to the nearest value, and output alpha
                    // is always opaque.
                    dst[o + 0] = (byte)(b / wsum + 0.5);
                    dst[o + 1] = (byte)(g / wsum + 0.5);
                    dst[o + 2] = (byte)(r / wsum + 0.5);
                    dst[o + 3] = 255;
                }
            });
            return outp;
        }
    }
}
