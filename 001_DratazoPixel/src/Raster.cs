using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Dratazo.Pixel {
	public static class Raster {

		// ------------------------------------------------------ flood fill

		private static int Diff(int a, int b) {
			// Distance is the largest single-channel difference, so tolerance applies to each of
			// A, R, G and B separately.
			int d = Math.Abs(Px.A(a) - Px.A(b));
			d = Math.Max(d, Math.Abs(Px.R(a) - Px.R(b)));
			d = Math.Max(d, Math.Abs(Px.G(a) - Px.G(b)));
			d = Math.Max(d, Math.Abs(Px.B(a) - Px.B(b)));

			// Two fully transparent pixels are identical regardless of RGB.
			if (Px.A(a) == 0 && Px.A(b) == 0) {
				return 0;
			}

			return d;
		}

		/// <summary>
		/// Selection mask of uniform regions around (x, y) in the composite.
		/// Scanline flood-fill, no recursion, ≤ tolerance on each channel.
		/// Contiguous=false selects every pixel in range, no spreading.
		/// </summary>
		public static byte[] Region(int[] px, int w, int h,
			int x, int y, int tolerance, bool contiguous) {

			byte[] sel = new byte[w * h];
			if (x < 0 || y < 0 || x >= w || y >= h) {
				return sel;
			}

			int seed = px[y * w + x];

			if (!contiguous) {
				for (int i = 0; i < px.Length; i++) {
					if (Diff(px[i], seed) <= tolerance) {
						sel[i] = 255;
					}
				}
				return sel;
			}

			var stack = new System.Collections.Generic.Stack<int>();
			stack.Push(y * w + x);

			while (stack.Count > 0) {
				// The same pixel can be pushed more than once before it is filled, so already
				// selected pixels are skipped.
				int i = stack.Pop();
				int ry = i / w;
				int rx = i % w;
				if (sel[i] != 0) {
					continue;
				}

				// Expand left and right along the scanline.
				int l = rx, r = rx;
				// The run widens only over pixels that are unselected and within tolerance of the
				// seed, never the neighbour.
				while (l > 0 && sel[ry * w + l - 1] == 0
					&& Diff(px[ry * w + l - 1], seed) <= tolerance) {
					l--;
				}
				while (r < w - 1 && sel[ry * w + r + 1] == 0
					&& Diff(px[ry * w + r + 1], seed) <= tolerance) {
					r++;
				}

				// A popped index is a run start that matched when pushed; this check keeps a
				// non-matching seed from filling a one-pixel run.
				if (Diff(px[i], seed) > tolerance) {
					continue;
				}
				for (int k = l; k <= r; k++) {
					sel[ry * w + k] = 255;
				}

				// Seed scanlines above and below, one per run of match.
				for (int dir = -1; dir <= 1; dir += 2) {
					int ny = ry + dir;
					if (ny < 0 || ny >= h) {
						continue;
					}
					bool inRun = false;
					for (int k = l; k <= r; k++) {
						int ni = ny * w + k;
						bool ok = sel[ni] == 0
							&& Diff(px[ni], seed) <= tolerance;
						if (ok && !inRun) {
							stack.Push(ni);
							inRun = true;
						} else if (!ok) {
							inRun = false;
						}
					}
				}
			}

			return sel;
		}

		// ------------------------------------------------------ fill

		/// <summary>
		/// Stamp a flat color into the layer wherever the mask and the
		/// active selection allow. Soft masks blend by their own alpha.
		/// </summary>
		public static void FillMask(int[] px, byte[] mask, byte[] sel,
			int color, double opacity) {

			int op = Compositor.OpacityByte(opacity);
			// The fill colour is forced opaque, so its own alpha is ignored and only opacity, mask
			// and selection set coverage.
			color |= unchecked((int)0xFF000000);

			// Chunk count rounds up with +1. For example, 16384 pixels gives 3 chunks, and the
			// last one is empty because end is clamped.
			Parallel.For(0, px.Length / 8192 + 1, chunk => {
				int start = chunk * 8192;
				int end = Math.Min(px.Length, start + 8192);
				for (int i = start; i < end; i++) {
					int m = mask != null ? mask[i] : 255;
					if (sel != null) {
						// Mask and selection multiply. A mask of 128 with a selection of 255 gives
						// 128.
						m = m * sel[i] / 255;
					}
					if (m == 0) {
						continue;
					}
					px[i] = Compositor.Over(px[i], color, op * m / 255,
						BlendMode.Normal);
				}
			});
		}

		// ------------------------------------------------------ gradient

		/// <summary>
		/// Linear or radial gradient between two points, painted over the
		/// before-layer into px. Pixels outside the selection get the
		/// before-layer back exactly. Normal blend, layer opacity.
		/// </summary>
		public static void Gradient(int[] before, int[] px, int w, int h,
			byte[] sel, Point p0, Point p1, int c0, int c1,
			bool radial, bool reverse, double opacity) {

			if (reverse) {
				int t = c0;
				c0 = c1;
				c1 = t;
			}

			double dx = p1.X - p0.X;
			double dy = p1.Y - p0.Y;
			double len2 = dx * dx + dy * dy;
			// If the two points coincide, this floor avoids dividing by zero; t then clamps to 0
			// or 1.
			if (len2 < 1e-6) {
				len2 = 1e-6;
			}
			double len = Math.Sqrt(len2);

			int op = Compositor.OpacityByte(opacity);

			// 256-entry ramp: straight lerp between the stop colors.
			int[] lut = new int[256];
			for (int i = 0; i < 256; i++) {
				lut[i] = Px.Lerp(c0, c1, i);
			}

			Parallel.For(0, h, y => {
				for (int x = 0; x < w; x++) {
					int i = y * w + x;
					int m = sel != null ? sel[i] : 255;
					if (m == 0) {
						// Unselected pixels are copied from before, so px must not be the same
						// array as before.
						px[i] = before[i];
						continue;
					}

					// Distances are measured from pixel centres, hence the +0.5.
					double fx = x + 0.5 - p0.X;
					double fy = y + 0.5 - p0.Y;

					// Linear t is the projection onto p0→p1 divided by its squared length. With
					// p0=(0,0), p1=(10,0) and x=4, t=0.45, which gives ramp index 115.
					double t = radial
						? Math.Sqrt(fx * fx + fy * fy) / len
						: (fx * dx + fy * dy) / len2;
					if (t < 0) t = 0;
					if (t > 1) t = 1;

					int tIdx = (int)(t * 255 + 0.5);
					int src = lut[tIdx];

					// Selection fades the gradient at its edges.
					int mm = op * m / 255;
					px[i] = Compositor.Over(before[i], src, mm,
						BlendMode.Normal);
				}
			});
		}

		// ------------------------------------------------------ mask merge

		/// <summary>
		/// dst = orig + mask * (result - orig), per pixel.
		/// A blurred mask gives a blurred blend between before and after.
		/// </summary>
		public static void MaskMerge(int[] orig, int[] result, byte[] mask,
			int[] dst) {

			Parallel.For(0, orig.Length / 8192 + 1, chunk => {
				int start = chunk * 8192;
				int end = Math.Min(orig.Length, start + 8192);
				for (int i = start; i < end; i++) {
					int m = mask != null ? mask[i] : 255;
					// The 0 and 255 cases copy exactly instead of going through Lerp.
					dst[i] = m == 255 ? result[i]
						: m == 0 ? orig[i]
						: Px.Lerp(orig[i], result[i], m);
				}
			});
		}

		/// <summary>Crop a full-canvas mask array to a region.</summary>
		public static byte[] CropMask(byte[] m, int w, Int32Rect r) {
			if (m == null) {
				return null;
			}
			// r must lie inside the w-wide canvas; no clipping is done here.
			byte[] o = new byte[r.Width * r.Height];
			for (int y = 0; y < r.Height; y++) {
				Array.Copy(m, (r.Y + y) * w + r.X, o, y * r.Width, r.Width);
			}
			return o;
		}

		// ------------------------------------------------------ geometry

		public static int[] FlipH(int[] s, int w, int h) {
			int[] d = new int[s.Length];
			for (int y = 0; y < h; y++) {
				for (int x = 0; x < w; x++) {
					d[y * w + (w - 1 - x)] = s[y * w + x];
				}
			}
			return d;
		}

		public static int[] FlipV(int[] s, int w, int h) {
			int[] d = new int[s.Length];
			for (int y = 0; y < h; y++) {
				Array.Copy(s, y * w, d, (h - 1 - y) * w, w);
			}
			return d;
		}

		public static int[] Rot90(int[] s, int w, int h) {
			int[] d = new int[s.Length];
			for (int y = 0; y < h; y++) {
				for (int x = 0; x < w; x++) {
					// The output is h wide and w tall, so the caller must swap the dimensions.
					// With w=3 and h=2, source (0,0) lands at index 1.
					d[x * h + (h - 1 - y)] = s[y * w + x];
				}
			}
			return d;
		}

		public static int[] Rot270(int[] s, int w, int h) {
			int[] d = new int[s.Length];
			for (int y = 0; y < h; y++) {
				for (int x = 0; x < w; x++) {
					d[(w - 1 - x) * h + y] = s[y * w + x];
				}
			}
			return d;
		}

		public static int[] Rot180(int[] s, int w, int h) {
			int[] d = new int[s.Length];
			// Reversing a row-major array is the same as flipping both axes, so the dimensions
			// stay unchanged.
			for (int i = d.Length, j = 0; j < i; j++) {
				d[i - 1 - j] = s[j];
			}
			return d;
		}

		/// <summary>Mask through any geometry op via a plain int grid.</summary>
		public static byte[] MaskT(byte[] m, int w, int h,
			Func<int[], int, int, int[]> f) {

			if (m == null) {
				return null;
			}
			// The mask is widened to int so the pixel geometry routines can be reused. Those
			// routines only move values, so they stay within 0..255 for the cast back.
			int[] t = new int[m.Length];
			for (int i = 0; i < m.Length; i++) {
				t[i] = m[i];
			}
			t = f(t, w, h);
			byte[] o = new byte[m.Length];
			for (int i = 0; i < m.Length; i++) {
				o[i] = (byte)t[i];
			}
			return o;
		}

		/// <summary>
		/// New canvas of nw×nh with the old image at (ox, oy) and
		/// transparency around it.
		/// </summary>
		public static int[] Canvas(int[] s, int w, int h,
			int nw, int nh, int ox, int oy) {

			int[] d = new int[nw * nh];
			// Rows pushed off the top or bottom by oy are dropped.
			for (int y = 0; y < h; y++) {
				int dy = y + oy;
				if (dy < 0 || dy >= nh) {
					continue;
				}
				// The source columns are clipped to the new width. With w=10, nw=6 and ox=-2,
				// columns 2..7 are copied to 0..5.
				int x0 = Math.Max(0, -ox);
				int x1 = Math.Min(w, nw - ox);
				if (x1 > x0) {
					Array.Copy(s, y * w + x0, d,
						dy * nw + x0 + ox, x1 - x0);
				}
			}
			return d;
		}

		/// <summary>
		/// Resample in two separable float passes. Straight alpha is
		/// premultiplied before interpolating and unpremultiplied after,
		/// so a downscale of a transparent photo doesn't come out with
		/// black fringes.
		/// </summary>
		public static int[] Resample(int[] s, int w, int h, int nw, int nh) {
			float[] pm = new float[w * h * 4];
			Parallel.For(0, h, y => {
				for (int x = 0; x < w; x++) {
					int p = s[y * w + x];
					int i = (y * w + x) * 4;
					float a = Px.A(p) / 255f;
					pm[i] = Px.B(p) * a;
					pm[i + 1] = Px.G(p) * a;
					pm[i + 2] = Px.R(p) * a;
					// Alpha is kept on the same 0..255 scale as the premultiplied colour channels,
					// so all four interpolate alike.
					pm[i + 3] = a * 255f;
				}
			});

			// The horizontal pass runs first and keeps h rows. The vertical pass then works on
			// nw-wide rows.
			float[] hpass = Pass(pm, w, h, nw, horizontal: true);
			float[] vpass = Pass(hpass, nw, h, nh, horizontal: false);

			// Unpremultiply and round in double for the final write.
			int[] dst = new int[nw * nh];
			Parallel.For(0, nh, y => {
				for (int x = 0; x < nw; x++) {
					int i = (y * nw + x) * 4;
					float a = vpass[i + 3];
					// Near-zero coverage becomes fully transparent rather than dividing by a tiny
					// alpha.
					if (a < 0.5f) {
						dst[y * nw + x] = 0;
						continue;
					}
					float inv = 255f / a;
					dst[y * nw + x] = Px.Pack(
						Px.Clamp(a),
						Px.Clamp(vpass[i + 2] * inv),
						Px.Clamp(vpass[i + 1] * inv),
						Px.Clamp(vpass[i] * inv));
				}
			});
			return dst;
		}

		/// <summary>Separable pass in premultiplied float, horizontal or vertical.</summary>
		private static float[] Pass(float[] src, int sw, int sh, int nn,
			bool horizontal) {

			// Source and destination line lengths along the pass axis.
			int a = horizontal ? sw : sh;
			int b = horizontal ? sh : sw;

			// Per output coordinate: start index and weights. Box filter
			// gets a wider footprint so downscaling doesn't alias.
			float[] dst = new float[(horizontal ? nn * sh : sw * nn) * 4];
			// A scale above 1 means downscaling.
			double scale = (double)a / nn;

			int[][] idx = new int[nn][];
			float[][] wts = new float[nn][];

			for (int o = 0; o < nn; o++) {
				var ids = new System.Collections.Generic.List<int>();
				var ws = new System.Collections.Generic.List<float>();
				if (scale > 1.0) {
					// Box-average: weight by overlap.
					double lo = o * scale;
					double hi = (o + 1) * scale;
					for (int i = (int)Math.Floor(lo);
						i < Math.Ceiling(hi) && i < a; i++) {
						// Weights are overlap divided by scale, so they sum to 1. With a=10, nn=4
						// and o=1, the span is 2.5..5, giving weights 0.2, 0.4 and 0.4 for indices
						// 2, 3 and 4.
						double ovl = Math.Min(hi, i + 1) - Math.Max(lo, i);
						if (ovl > 0) {
							ids.Add(i);
							ws.Add((float)(ovl / scale));
						}
					}
				} else {
					// Linear between the two nearest.
					double p = (o + 0.5) * scale - 0.5;
					int i0 = (int)Math.Floor(p);
					double f = p - i0;
					int i0c = Math.Max(0, Math.Min(a - 1, i0));
					int i1c = Math.Max(0, Math.Min(a - 1, i0 + 1));
					ids.Add(i0c); ws.Add((float)(1 - f));
					ids.Add(i1c); ws.Add((float)f);
				}
				idx[o] = ids.ToArray();
				wts[o] = ws.ToArray();
			}

			if (horizontal) {
				// src: sw×sh premultiplied, 4 floats per pixel.
				// dst: nn×sh.
				Parallel.For(0, b, line => {
					for (int o = 0; o < nn; o++) {
						float bv = 0, gv = 0, rv = 0, av = 0;
						var ids = idx[o];
						var ws = wts[o];
						for (int t = 0; t < ids.Length; t++) {
							int si = (line * sw + ids[t]) * 4;
							float wgt = ws[t];
							bv += src[si] * wgt;
							gv += src[si + 1] * wgt;
							rv += src[si + 2] * wgt;
							av += src[si + 3] * wgt;
						}
						int di = (line * nn + o) * 4;
						dst[di] = bv;
						dst[di + 1] = gv;
						dst[di + 2] = rv;
						dst[di + 3] = av;
					}
				});
			} else {
				// dst: sw×nn. Vectorizable inner loop over line length.
				int rowLen = sw * 4;
				// Each o writes only its own destination row, so the parallel loop never shares a
				// target. The += relies on the new array starting at zero.
				Parallel.For(0, nn, o => {
					var ids = idx[o];
					var ws = wts[o];
					int d_row = o * rowLen;
					for (int t = 0; t < ids.Length; t++) {
						int s_row = ids[t] * rowLen;
						float w = ws[t];
						for (int i = 0; i < rowLen; i++) {
							dst[d_row + i] += src[s_row + i] * w;
						}
					}
				});
			}

			return dst;
		}

		// ------------------------------------------------------ bitmaps

		/// <summary>Bounding box of the non-transparent pixels of a grid.</summary>
		public static Int32Rect OpaqueBounds(int[] px, int w, int h) {
			byte[] s = new byte[px.Length];
			for (int i = 0; i < px.Length; i++) {
				if (Px.A(px[i]) != 0) {
					s[i] = 1;
				}
			}
			return Sel.Bounds(s, w, h);
		}

		/// <summary>Frozen ImageSource for WPF, straight-alpha Bgra32.</summary>
		public static BitmapSource ToBitmap(int[] px, int w, int h) {
			// The stride is w*4 because one int holds one Bgra32 pixel.
			var b = BitmapSource.Create(w, h, 96, 96,
				PixelFormats.Bgra32, null, px, w * 4);
			// Frozen so the bitmap can be used from threads other than the one that created it.
			b.Freeze();
			return b;
		}

		/// <summary>
		/// Straight-alpha int[] from any BitmapSource. Pbgra32 sources are
		/// unpremultiplied on the way in; other formats are converted to
		/// Bgra32.
		/// </summary>
		public static int[] FromBitmap(BitmapSource src, out int w, out int h) {
			w = src.PixelWidth;
			h = src.PixelHeight;

			BitmapSource b = src;
			// Pbgra32 is read directly and divided back to straight alpha, instead of going
			// through a format converter.
			if (b.Format == PixelFormats.Pbgra32) {
				int[] f = new int[w * h];
				b.CopyPixels(f, w * 4, 0);
				return Unpremultiply(f);
			}
			if (b.Format != PixelFormats.Bgra32) {
				b = new FormatConvertedBitmap(src, PixelFormats.Bgra32,
					null, 0);
			}

			int[] px = new int[w * h];
			b.CopyPixels(px, w * 4, 0);
			// Normalise so transparent pixels are fully zero, not
			// zero alpha with leftover RGB.
			for (int i = 0; i < px.Length; i++) {
				// Zeroing clears leftover RGB under zero alpha, so equal transparent pixels
				// compare equal as ints.
				if (Px.A(px[i]) == 0) {
					px[i] = 0;
				}
			}
			return px;
		}

		/// <summary>
		/// Premultiplied back to straight, in place. Guards the alpha==0
		/// division and clips channels at 255.
		/// </summary>
		public static int[] Unpremultiply(int[] pm) {
			for (int i = 0; i < pm.Length; i++) {
				int p = pm[i];
				int a = Px.A(p);
				// Alpha 255 needs no change. Zero alpha is cleared to avoid a division by zero.
				if (a == 0) {
					pm[i] = 0;
				} else if (a != 255) {
					// Integer division truncates, and Min clips rounding excess. With a=128 and
					// R=64, the result is 127.
					pm[i] = Px.Pack(a,
						Math.Min(255, Px.R(p) * 255 / a),
						Math.Min(255, Px.G(p) * 255 / a),
						Math.Min(255, Px.B(p) * 255 / a));
				}
			}
			return pm;
		}

		/// <summary>
		/// Rasterize a drawing call list at r and return it as
		/// straight-alpha pixels.
		/// </summary>
		public static int[] RenderDrawing(Action<DrawingContext> draw,
			Int32Rect r) {

			var dv = new DrawingVisual();
			RenderOptions.SetEdgeMode(dv, EdgeMode.Unspecified);
			TextOptions.SetTextFormattingMode(dv, TextFormattingMode.Ideal);
			// Grayscale AA, not the monitor's ClearType subpixel pattern.
			TextOptions.SetTextRenderingMode(dv, TextRenderingMode.Grayscale);
			using (DrawingContext dc = dv.RenderOpen()) {
				// The offset moves r's top-left corner to the bitmap origin, so content outside r
				// is cut off.
				dc.PushTransform(
					new TranslateTransform(-r.X, -r.Y));
				draw(dc);
				dc.Pop();
			}

			// RenderTargetBitmap renders premultiplied Pbgra32, hence the unpremultiply on return.
			var rtb = new RenderTargetBitmap(
				r.Width, r.Height, 96, 96, PixelFormats.Pbgra32);
			rtb.Render(dv);

			int[] px = new int[r.Width * r.Height];
			rtb.CopyPixels(px, r.Width * 4, 0);

			return Unpremultiply(px);
		}

		/// <summary>
		/// Stamp sprite data at r into px, through an optional selection
		/// and a scalar opacity. Normal blend only.
		/// </summary>
		public static void Stamp(int[] px, int w, int h, Int32Rect r,
			int[] data, byte[] sel, double opacity = 1) {

			int op = Compositor.OpacityByte(opacity);
			// Sprite pixels that fall outside the canvas are skipped. data is indexed in sprite
			// coordinates and px in canvas coordinates.
			for (int y = 0; y < r.Height; y++) {
				int py = r.Y + y;
				if (py < 0 || py >= h) {
					continue;
				}
				for (int x = 0; x < r.Width; x++) {
					int px0 = r.X + x;
					if (px0 < 0 || px0 >= w) {
						continue;
					}
					int src = data[y * r.Width + x];
					// Skip fully transparent pixels before the Over call.
					if (Px.A(src) == 0) {
						continue;
					}
					int idx = py * w + px0;
					// Selection is read at the canvas position and scales opacity. A selection of
					// 128 with full opacity gives about half coverage.
					int o = sel == null ? op : op * sel[idx] / 255;
					px[idx] = Compositor.Over(px[idx], src, o,
						BlendMode.Normal);
				}
			}
		}
	}
}
