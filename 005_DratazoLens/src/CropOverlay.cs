/*
 * Shows an adjustable crop rectangle over an image, storing it as fractions of the on-screen image
 * area so it survives resizing. OnRender dims everything outside the crop and draws a thirds grid
 * and corner and edge handles, plus a pixel-size chip during a drag. A left press picks a drag
 * mode with HitMode, snapshots the crop and captures the mouse. OnMouseMove then rebuilds the
 * edges from that snapshot and the pointer offset, and Constrain enforces Ratio when it is set.
 * BeginChange, Changed and EndChange bracket each drag, while a double-click inside raises
 * Committed instead.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Dratazo.Common;

namespace Dratazo.Lens
{
    // Committed-crop overlay. The dimmed region is what gets CUT AWAY, so the
    // image stays fully visible while you craft the keeper rectangle. Dragging
    // a corner or an edge resizes the keeper, dragging INSIDE moves it; a press
    // outside the keeper is ignored.
    public class CropOverlay : FrameworkElement
    {
        /// <summary>
        /// All relative values are scaled by this rectangle; OnRender draws nothing while it is
        /// empty or under 2 wide.
        /// </summary>
        public Rect ImageRect; // on-screen image area under the overlay

        // RELATIVE crop [0..1], persistent source of truth.
        public double L, T, R = 1, B = 1;
        /// <summary>
        /// Constrain and ApplyRatio divide this by the ImageRect aspect to get a ratio in relative
        /// units: Ratio 1 on an 800×400 area gives 0.5, so relative width is half relative height.
        /// </summary>
        public double Ratio; // 0=free else W/H

        public event Action Committed;    // double-click inside the crop
        public event Action BeginChange;  // before live, undo-able edit
        public event Action Changed;      // corners moved
        public event Action EndChange;    // after the edit

        // -1 = none, 0=NW 1=NE 2=SE 3=SW, 4=N 5=E 6=S 7=W, 8=move
        private int _mode = -1;
        private Point _start;
        /// <summary>
        /// Snapshot taken at press; each move is computed from it plus the total offset from
        /// _start, so small per-move errors never pile up.
        /// </summary>
        private double _l0, _t0, _r0, _b0;

        // Actual image pixel dimensions (for the dimension chip).
        public double PixelW = 1, PixelH = 1;

        public CropOverlay()
        {
            Focusable = false;
        }

        /// <summary>
        /// Maps the relative crop to screen space: with ImageRect (100,50,400,200) and L=0.25, X is
        /// 100+0.25×400=200.
        /// </summary>
        private Rect Crop
        {
            get
            {
                return new Rect(
                    ImageRect.X + L * ImageRect.Width,
                    ImageRect.Y + T * ImageRect.Height,
                    (R - L) * ImageRect.Width,
                    (B - T) * ImageRect.Height);
            }
        }

        protected override void OnRender(DrawingContext dc)
        {
            if (ImageRect.IsEmpty || ImageRect.Width < 2) return;
            Rect cr = Crop;
            var dim = Theme.B(Color.FromArgb(176, 12, 10, 7));
            var hole = new RectangleGeometry(cr);
            var outer = new RectangleGeometry(ImageRect);
            // Under EvenOdd the area inside both rectangles is left unfilled, so only the frame
            // around the crop is dimmed.
            var g = new GeometryGroup { FillRule = FillRule.EvenOdd };
            g.Children.Add(outer); g.Children.Add(hole);
            dc.DrawGeometry(dim, null, g);

            // The grid is drawn brighter while a drag is active.
            var grid = new Pen(Theme.B(Color.FromArgb(_mode >= 0 ? (byte)144 : (byte)80, 255, 255, 255)), 1.0);
            for (int i = 1; i <= 2; i++)
            {
                dc.DrawLine(grid, new Point(cr.X + cr.Width * i / 3.0, cr.Y), new Point(cr.X + cr.Width * i / 3.0, cr.Bottom));
                dc.DrawLine(grid, new Point(cr.X, cr.Y + cr.Height * i / 3.0), new Point(cr.Right, cr.Y + cr.Height * i / 3.0));
            }
            var bord = new Pen(Brushes.White, 1.0);
            dc.DrawRectangle(null, bord, cr);
            var th = new Pen(Brushes.White, 3);
            // Handle arms are 18 px, capped at a third of the shorter side so they cannot overlap;
            // a 30 px tall crop gets 10 px arms.
            double hl = Math.Min(18, Math.Min(cr.Width, cr.Height) / 3.0);
            Point[] cs = { cr.TopLeft, cr.TopRight, cr.BottomRight, cr.BottomLeft };
            // These signs point each corner's two arms back into the crop, in the order of cs.
            int[] ox = { 1, -1, -1, 1 };
            int[] oy = { 1, 1, -1, -1 };
            for (int i = 0; i < 4; i++)
            {
                dc.DrawLine(th, cs[i], new Point(cs[i].X + ox[i] * hl, cs[i].Y));
                dc.DrawLine(th, cs[i], new Point(cs[i].X, cs[i].Y + oy[i] * hl));
            }
            double mx = cr.X + cr.Width / 2, my = cr.Y + cr.Height / 2;
            dc.DrawLine(th, new Point(mx - hl / 2, cr.Y), new Point(mx + hl / 2, cr.Y));
            dc.DrawLine(th, new Point(mx - hl / 2, cr.Bottom), new Point(mx + hl / 2, cr.Bottom));
            dc.DrawLine(th, new Point(cr.X, my - hl / 2), new Point(cr.X, my + hl / 2));
            dc.DrawLine(th, new Point(cr.Right, my - hl / 2), new Point(cr.Right, my + hl / 2));

            // dimension chip while active
            if (_mode >= 0)
            {
                // Relative extent times the pixel size: half the width of a 4000 px image shows
                // 2000.
                double w = Math.Round((R - L) * PixelW), h = Math.Round((B - T) * PixelH);
                var ft = UI.FT($"{w} × {h}", 11, Brushes.White);
                Rect chip = new Rect(cr.X + 8, cr.Y + 8, ft.Width + 12, ft.Height + 6);
                dc.DrawRoundedRectangle(Theme.B(Color.FromArgb(176, 0, 0, 0)), null, chip, 4, 4);
                dc.DrawText(ft, new Point(chip.X + 6, chip.Y + 3));
            }
        }

        // 0..8 drag mode, -1 outside
        private int HitMode(Point p)
        {
            Rect c = Crop;
            // Screen-pixel tolerance around each border that counts as grabbing it.
            double h = 12;
            bool nL = Math.Abs(p.X - c.Left) < h, nR = Math.Abs(p.X - c.Right) < h,
                 nT = Math.Abs(p.Y - c.Top) < h, nB = Math.Abs(p.Y - c.Bottom) < h;
            // The edge bands reach h past the corners so the ends of an edge are still grabbable.
            bool midX = p.X > c.Left - h && p.X < c.Right + h;
            bool midY = p.Y > c.Top - h && p.Y < c.Bottom + h;
            // Corners are tested before edges, so where two bands meet the corner wins.
            if (nL && nT) return 0; if (nR && nT) return 1; if (nR && nB) return 2; if (nL && nB) return 3;
            if (nT && midX) return 4; if (nR && midY) return 5; if (nB && midX) return 6; if (nL && midY) return 7;
            // A move is only chosen when no edge band matched.
            if (c.Contains(p)) return 8;
            return -1; // outside the keeper
        }

        private static System.Windows.Input.Cursor CursorFor(int m)
        {
            switch (m)
            {
                case 0: case 2: return System.Windows.Input.Cursors.SizeNWSE;
                case 1: case 3: return System.Windows.Input.Cursors.SizeNESW;
                case 4: case 6: return System.Windows.Input.Cursors.SizeNS;
                case 5: case 7: return System.Windows.Input.Cursors.SizeWE;
                case 8: return System.Windows.Input.Cursors.SizeAll;
                default: return System.Windows.Input.Cursors.Arrow;
            }
        }

        protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
        {
            Point p = e.GetPosition(this);
            if (_mode < 0)
            {
                Cursor = CursorFor(HitMode(p));
                return;
            }
            // Pointer offset converted to relative units so it can be added to the snapshot edges.
            double sdx = (p.X - _start.X) / ImageRect.Width, sdy = (p.Y - _start.Y) / ImageRect.Height;
            double l = _l0, t = _t0, r = _r0, b = _b0;
            if (_mode == 8)
            {
                double w = r - l, hh = b - t;
                // Moving keeps the size and clamps the position so the whole crop stays within
                // 0..1.
                l = Math.Max(0, Math.Min(1 - w, l + sdx));
                t = Math.Max(0, Math.Min(1 - hh, t + sdy));
                r = l + w; b = t + hh;
            }
            else
            {
                // Each dragged edge stays within 0..1 and at least 0.03 from its opposite edge.
                if (_mode == 0 || _mode == 3 || _mode == 7) l = Math.Max(0, Math.Min(r - 0.03, l + sdx));
                if (_mode == 1 || _mode == 2 || _mode == 5) r = Math.Min(1, Math.Max(l + 0.03, r + sdx));
                if (_mode == 0 || _mode == 1 || _mode == 4) t = Math.Max(0, Math.Min(b - 0.03, t + sdy));
                if (_mode == 2 || _mode == 3 || _mode == 6) b = Math.Min(1, Math.Max(t + 0.03, b + sdy));
                // The ratio is enforced after clamping, adjusting the clamped edges.
                if (Ratio > 0) Constrain(ref l, ref t, ref r, ref b);
            }
            L = l; T = t; R = r; B = b;
            InvalidateVisual();
            if (Changed != null) Changed();
        }

        private void Constrain(ref double l, ref double t, ref double r, ref double b)
        {
            // rel is the required relative width over height.
            double imgQ = ImageRect.Width / ImageRect.Height, rel = Ratio / imgQ;
            double w = r - l, h = b - t;
            bool edgeH = _mode == 5 || _mode == 7, edgeV = _mode == 4 || _mode == 6;
            // Edge drags derive the other dimension from the dragged one; corner drags grow
            // whichever dimension is short of rel.
            if (edgeH) h = w / rel;
            else if (edgeV) w = h * rel;
            else if (w / h > rel) h = w / rel; else w = h * rel;
            // The limit is the room left between the fixed opposite edge and the image border.
            double maxW = 1, maxH = 1;
            if (_mode == 0 || _mode == 3 || _mode == 7) maxW = r;
            else if (_mode == 1 || _mode == 2 || _mode == 5) maxW = 1 - l; else maxW = 1;
            if (_mode == 0 || _mode == 1 || _mode == 4) maxH = b;
            else if (_mode == 2 || _mode == 3 || _mode == 6) maxH = 1 - t; else maxH = 1;
            // Edge drags grow symmetrically about the snapshot centre, so the limit is twice its
            // distance to the nearer border: a centre at 0.3 allows 0.6.
            if (edgeH || edgeV)
            {
                double cx = (_l0 + _r0) / 2, cy = (_t0 + _b0) / 2;
                if (edgeH) maxH = 2 * Math.Min(cy, 1 - cy);
                if (edgeV) maxW = 2 * Math.Min(cx, 1 - cx);
            }
            // Shrinking one dimension rescales the other to keep rel.
            if (w > maxW) { w = maxW; h = w / rel; }
            if (h > maxH) { h = maxH; w = h * rel; }
            // The fixed edges stay put and the dragged ones are rebuilt from the final size.
            if (_mode == 0 || _mode == 3 || _mode == 7) l = r - w;
            else if (_mode == 1 || _mode == 2 || _mode == 5) r = l + w;
            if (_mode == 0 || _mode == 1 || _mode == 4) t = b - h;
            else if (_mode == 2 || _mode == 3 || _mode == 6) b = t + h;
            // For edge drags the perpendicular axis is centred on the snapshot centre.
            if (edgeH)
            {
                double cy = (_t0 + _b0) / 2;
                t = cy - h / 2; b = cy + h / 2;
            }
            if (edgeV)
            {
                double cx = (_l0 + _r0) / 2;
                l = cx - w / 2; r = cx + w / 2;
            }
        }

        public void ApplyRatio(double ratio)
        {
            Ratio = ratio;
            // A ratio of zero or less only frees the crop and leaves the edges as they are.
            if (ratio <= 0 || ImageRect.Width < 2) { InvalidateVisual(); return; }
            double imgQ = ImageRect.Width / ImageRect.Height, rel = ratio / imgQ;
            double cx = (L + R) / 2, cy = (T + B) / 2;
            // Starts from the whole image and shrinks one side, giving the largest rel-shaped
            // rectangle that fits: rel 0.5 gives w=0.5, h=1.
            double w = 1, h = 1;
            if (w / h > rel) w = h * rel; else h = w / rel;
            // The new crop is centred on the old one, then shifted as needed to stay inside the
            // image.
            double nl = Math.Max(0, Math.Min(1 - w, cx - w / 2)), nt = Math.Max(0, Math.Min(1 - h, cy - h / 2));
            L = nl; T = nt; R = nl + w; B = nt + h;
            InvalidateVisual();
        }

        protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            Point p = e.GetPosition(this);
            int m = HitMode(p);
            if (m < 0) return; // outside the keeper: nothing to do
            // A double-click inside commits without starting a drag; the first click of the pair
            // already ran a full begin/end cycle.
            if (e.ClickCount == 2 && m == 8)
            {
                if (Committed != null) Committed();
                e.Handled = true;
                return;
            }
            _mode = m; _start = p;
            _l0 = L; _t0 = T; _r0 = R; _b0 = B;
            if (BeginChange != null) BeginChange();
            // Capture keeps moves and the release arriving even when the pointer leaves the
            // element.
            CaptureMouse();
            InvalidateVisual();
            e.Handled = true;
        }

        protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
        {
            // Ignores releases with no drag in progress, such as after a commit or a press outside
            // the crop.
            if (_mode < 0) return;
            _mode = -1;
            ReleaseMouseCapture();
            InvalidateVisual();
            if (EndChange != null) EndChange();
        }
    }
}
