/*
 * Displays an image editor's document as a zoomable, pannable picture on a checkerboard stage and
 * turns pointer gestures into editing calls on the Editor. Changes to the document arrive through
 * Editor events. They are merged into one dirty rectangle and a single deferred action, and a
 * per-frame Rendering hook composites that rectangle into a full-size pixel buffer and uploads it
 * to a WriteableBitmap. The same hook runs the zoom/pan animation. View state is the zoom plus the
 * screen offset of the image origin (_ox, _oy), shared by ToImage/ToScreen, the image matrix, the
 * selection outline geometry and the Overlay element. A gesture runs PointerDown, then any number
 * of PointerMove calls, then FinishDrag, which is reached from mouse-up, lost capture or
 * PointerUp.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Dratazo.Common;

namespace Dratazo.Pixel
{
    /// <summary>
    /// The document viewport: a checkerboard stage plus one composited image,
    /// with animated zoom and panning. PointerDown/PointerMove/PointerUp are
    /// public so automated tests can drive it.
    /// </summary>
    public class CanvasView : Grid
    {
        /// <summary>
        /// Hard zoom limits. ZoomAt, Animate and FitZoom clamp into this range.
        /// </summary>
        public const double MinZoom = 0.05, MaxZoom = 32.0;
        /// <summary>
        /// Preset zoom stops used by StepZoom, in ascending order; both ends equal MinZoom and
        /// MaxZoom.
        /// </summary>
        static readonly double[] Levels = { 0.05, 0.0625, 0.0833, 0.125, 0.1667,
            0.25, 0.3333, 0.5, 0.6667, 1, 1.5, 2, 3, 4, 5, 6, 8, 12, 16, 24, 32 };

        readonly Editor _ed;
        readonly Canvas _stage = new Canvas();
        readonly Rectangle _checker = new Rectangle();
        readonly Border _shadow = new Border();
        readonly Image _img = new Image();
        readonly Overlay _overlay;
        readonly Path _antsA = new Path(), _antsB = new Path();
        /// <summary>
        /// Image-to-screen matrix shared by the bitmap and the selection outline geometry, so both
        /// follow zoom and pan without being rebuilt.
        /// </summary>
        readonly MatrixTransform _xf = new MatrixTransform();
        readonly DispatcherTimer _antsTimer = new DispatcherTimer();
        WriteableBitmap _wb;
        /// <summary>
        /// Composited Bgra32 pixels for the whole document, row-major with width _ed.W; partial
        /// composites write into it in place.
        /// </summary>
        int[] _comp;
        /// <summary>
        /// Region awaiting re-composite; empty when nothing is queued.
        /// </summary>
        Int32Rect _dirty = Int32Rect.Empty;
        /// <summary>
        /// Latest deferred gradient or move update; each new one replaces the previous one, so at
        /// most one runs per flush.
        /// </summary>
        Action _pending;
        /// <summary>
        /// True while OnFrame is subscribed to CompositionTarget.Rendering; it prevents double
        /// subscription.
        /// </summary>
        bool _ticking;
        /// <summary>
        /// Screen position of image pixel (0,0) is (_ox, _oy), and one image pixel spans _zoom
        /// screen pixels.
        /// </summary>
        double _zoom = 1, _ox, _oy;
        bool _anim;
        DateTime _animStart;
        double _animMs, _z0, _z1;
        /// <summary>
        /// During an animation, image point _animP travels on screen from _animS0 to _animS1 while
        /// the zoom moves from _z0 to _z1.
        /// </summary>
        Point _animP, _animS0, _animS1;
        public bool ShowGrid = false, ShowPixelGrid = true;
        public bool SpaceHeld;

        bool _drag;
        Tool _dragTool;
        MouseButton _dragButton;
        Point _downS, _downI, _curI, _lastS;
        bool _hasMouse;
        Point _mouseI;
        SelMode _dragMode;
        readonly List<Point> _lasso = new List<Point>();
        /// <summary>
        /// Image point where the last paint stroke ended; a Shift-click draws a straight stroke
        /// from it.
        /// </summary>
        Point? _lastStrokeEnd;
        double _panOx, _panOy;
        Rect? _crop;
        bool _cropMoving;
        Rect _cropStart;
        Border _textHost;
        TextBox _textBox;
        Point _textAt;
        /// <summary>
        /// Set while a gesture comes from the public Pointer* methods, so real mouse events neither
        /// capture the mouse nor end or disturb that gesture.
        /// </summary>
        bool _synthetic;

        /// <summary>
        /// Static pens are frozen so they can be shared across every overlay render.
        /// </summary>
        static readonly Pen Black1 = Frozen(new Pen(Brushes.Black, 1));
        static readonly Pen White1 = Frozen(new Pen(Brushes.White, 1));
        static readonly Pen DashW = Frozen(new Pen(Brushes.White, 1) { DashStyle = new DashStyle(new[] { 4.0, 4 }, 0) });

        public event Action ViewChanged;
        public event Action<Point?> CursorMoved;
        public event Action TextEditingChanged;

        public CanvasView(Editor ed)
        {
            // Computes the viewport background by mixing the theme canvas colour with black at
            // 0.15.
            _ed = ed; var t = Theme.Current;
            ClipToBounds = true;
            Focusable = true;
            FocusVisualStyle = null;
            Background = Theme.B(Theme.Mix(t.Canvas, Colors.Black, 0.15));

            _shadow.Background = Theme.B(Colors.Black);
            // Black drop-shadow panel sized to the image and placed behind the checkerboard.
            _shadow.Effect = new System.Windows.Media.Effects.DropShadowEffect
            { BlurRadius = 26, ShadowDepth = 4, Opacity = 0.55, Color = Colors.Black };
            _shadow.IsHitTestVisible = false;
            _stage.Children.Add(_shadow);
            _checker.Fill = CheckerBrush();
            _checker.IsHitTestVisible = false;
            _stage.Children.Add(_checker);

            // Stretch.None keeps the bitmap at its pixel size, so the only scaling comes from the
            // _xf matrix.
            _img.Stretch = Stretch.None;
            _img.RenderTransform = _xf;
            _img.IsHitTestVisible = false;
            _img.SnapsToDevicePixels = false;
            _stage.Children.Add(_img);

            _overlay = new Overlay(this);
            _overlay.IsHitTestVisible = false;
            _stage.Children.Add(_overlay);

            _antsA.Stroke = Brushes.White; _antsA.StrokeThickness = 1;
            _antsB.Stroke = Brushes.Black; _antsB.StrokeThickness = 1;
            _antsA.IsHitTestVisible = false; _antsB.IsHitTestVisible = false;
            // The white path is drawn solid and the black path is dashed 4 on, 4 off on top of it,
            // which gives alternating black and white segments.
            _antsB.StrokeDashArray = new DoubleCollection(new[] { 4.0, 4 });
            _antsA.SnapsToDevicePixels = _antsB.SnapsToDevicePixels = true;
            _stage.Children.Add(_antsA); _stage.Children.Add(_antsB);
            _antsTimer.Interval = TimeSpan.FromMilliseconds(110);
            // Shifts the dash offset by one unit every 110 ms and wraps at 8, the length of one
            // dash cycle, so the outline appears to crawl.
            _antsTimer.Tick += (s, e) => _antsB.StrokeDashOffset = (_antsB.StrokeDashOffset + 1) % 8;

            _stage.Background = Brushes.Transparent;
            Children.Add(_stage);
            ed.Pixels += r => Invalidate(r);
            // A replaced document gets a new bitmap, loses any pending crop and is fitted at once
            // without animation, never above 100%.
            ed.DocReplaced += () => { RebuildBitmap(); _crop = null; Fit(false, true); };
            ed.SelectionChanged += RebuildAnts;
            // Layer events rebuild only when the document size no longer matches the bitmap; pixel
            // edits go through Pixels instead.
            ed.LayersChanged += () =>
            {
                if (_wb == null || _wb.PixelWidth != ed.W || _wb.PixelHeight != ed.H)
                { RebuildBitmap(); Fit(true, true); }
            };
            SizeChanged += (s, e) =>
            {
                // The first real layout (previous width under 1) fits the image, because Fit
                // returns early before layout; later resizes only re-clamp and redraw.
                if (e.PreviousSize.Width < 1) Fit(false, true); else UpdateView();
            };
            RebuildBitmap();
        }

        public double Zoom => _zoom;
        public Point? MouseImage => _hasMouse ? _mouseI : (Point?)null;
        public bool HasCrop => _crop != null;
        public bool EditingText => _textBox != null;

        /// <summary>
        /// 16x16 tile with two lighter 8x8 squares. Absolute viewport units keep the squares 8
        /// screen pixels wide at any zoom, because the checker rectangle is resized rather than
        /// transformed.
        /// </summary>
        static Brush CheckerBrush()
        {
            var d = new DrawingGroup();
            d.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromRgb(0x5A, 0x57, 0x50)),
                null, new RectangleGeometry(new Rect(0, 0, 16, 16))));
            var g = new GeometryGroup();
            g.Children.Add(new RectangleGeometry(new Rect(0, 0, 8, 8)));
            g.Children.Add(new RectangleGeometry(new Rect(8, 8, 8, 8)));
            d.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromRgb(0x7A, 0x77, 0x6F)),
                null, g));
            var b = new DrawingBrush(d) { TileMode = TileMode.Tile,
                Viewport = new Rect(0, 0, 16, 16), ViewportUnits = BrushMappingMode.Absolute,
                Stretch = Stretch.None };
            b.Freeze(); return b;
        }

        /// <summary>
        /// Allocates a bitmap and buffer matching the document, composites and uploads every pixel,
        /// and clears the dirty region, since it is all fresh.
        /// </summary>
        void RebuildBitmap()
        {
            int w = _ed.W, h = _ed.H;
            _wb = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
            _comp = new int[w * h];
            _img.Source = _wb; _img.Width = w; _img.Height = h;
            Compositor.Composite(_ed.Doc, _ed.Doc.Bounds, _comp);
            // Stride is the full width times 4 bytes; the source rect and destination offset both
            // start at the origin.
            _wb.WritePixels(_ed.Doc.Bounds, _comp, w * 4, 0, 0);
            _dirty = Int32Rect.Empty;
            RebuildAnts();
            UpdateView();
        }

        /// <summary>Queue a region of canvas to re-composite and re-upload next frame.</summary>
        public void Invalidate(Int32Rect r)
        {
            // A size mismatch means the buffer no longer fits the document, so a full rebuild
            // replaces the partial update.
            if (_wb == null || _wb.PixelWidth != _ed.W || _wb.PixelHeight != _ed.H)
            { RebuildBitmap(); return; }
            // Clips the request to the image and unions it with earlier requests, so several edits
            // in one frame are composited once.
            _dirty = Px.Union(_dirty, Px.Clip(r, _ed.W, _ed.H));
            Tick();
        }

        /// <summary>
        /// Runs deferred work now instead of waiting for the next frame; the frame hook, FinishDrag
        /// and the synchronous test driver all call it.
        /// </summary>
        public void FlushNow()
        {
            // The pending action is cleared before it runs, so a callback that queues a new one is
            // not lost. It runs before the dirty check, so any region it invalidates is uploaded
            // in this same pass.
            if (_pending != null) { var f = _pending; _pending = null; f(); }
            if (Px.Has(_dirty) && _wb != null)
            {
                // The dirty rect is clipped again here because the document may have shrunk since
                // it was queued.
                var r = Px.Clip(_dirty, _ed.W, _ed.H); _dirty = Int32Rect.Empty;
                if (Px.Has(r))
                {
                    Compositor.Composite(_ed.Doc, r, _comp);
                    // Uploads only rectangle r. The source array is the full-size buffer with
                    // full-width stride, so r selects the same pixels it covers in the bitmap.
                    _wb.WritePixels(r, _comp, _ed.W * 4, r.X, r.Y);
                }
            }
        }

        /// <summary>
        /// Starts the per-frame hook if it is not already running; OnFrame stops it itself once
        /// there is nothing left to do.
        /// </summary>
        void Tick()
        {
            if (_ticking) return; _ticking = true;
            CompositionTarget.Rendering += OnFrame;
        }

        void OnFrame(object sender, EventArgs e)
        {
            FlushNow();
            if (_anim)
            {
                // t is elapsed time as a fraction of the duration. It is pinned to 1 on the last
                // frame, so the animation ends exactly on its target.
                double t = (DateTime.Now - _animStart).TotalMilliseconds / _animMs;
                if (t >= 1) { t = 1; _anim = false; }
                double k = 1 - Math.Pow(1 - t, 3);   // ease-out cubic
                // Zoom is interpolated on a log scale so each frame scales by the same ratio. For
                // example, from 1 to 4 at k=0.5 the result is exp(ln 4 / 2) = 2, not 2.5.
                _zoom = Math.Exp(Math.Log(_z0) + (Math.Log(_z1) - Math.Log(_z0)) * k);
                double sx = _animS0.X + (_animS1.X - _animS0.X) * k;
                double sy = _animS0.Y + (_animS1.Y - _animS0.Y) * k;
                // Places the offset so the anchor image point lands on the interpolated screen
                // position at the current zoom.
                _ox = sx - _animP.X * _zoom; _oy = sy - _animP.Y * _zoom;
                UpdateView();
            }
            // Unsubscribes once idle, so a still canvas does no per-frame work.
            if (!_anim && _pending == null && !Px.Has(_dirty))
            { CompositionTarget.Rendering -= OnFrame; _ticking = false; }
        }

        // ---------------------------------------------------------- transforms
        public Point ToImage(Point s) => new Point((s.X - _ox) / _zoom, (s.Y - _oy) / _zoom);
        /// <summary>
        /// Inverse of ToImage. At zoom 2 with offset (100, 50), image point (10, 10) maps to screen
        /// (120, 70).
        /// </summary>
        public Point ToScreen(Point i) => new Point(i.X * _zoom + _ox, i.Y * _zoom + _oy);

        /// <summary>
        /// Keeps at least 60 screen pixels of the image inside the view on each axis. For an
        /// 800-wide view and a 1000-wide image at zoom 1, _ox is held in [-940, 740].
        /// </summary>
        void ClampPan()
        {
            double w = ActualWidth, h = ActualHeight;
            double dw = _ed.W * _zoom, dh = _ed.H * _zoom;
            double m = 60;
            _ox = Math.Max(Math.Min(_ox, w - m), m - dw);
            _oy = Math.Max(Math.Min(_oy, h - m), m - dh);
        }

        void UpdateView()
        {
            // Clamping is skipped during animation, so the interpolated path is not bent
            // mid-flight; the clamp applies on the next non-animated update.
            if (!_anim) ClampPan();
            _xf.Matrix = new Matrix(_zoom, 0, 0, _zoom, _ox, _oy);
            // Checker and shadow are snapped to whole screen pixels so their edges stay crisp; the
            // image itself uses the unrounded matrix.
            double l = Math.Round(_ox), t = Math.Round(_oy);
            double rw = Math.Round(_ed.W * _zoom), rh = Math.Round(_ed.H * _zoom);
            Canvas.SetLeft(_checker, l); Canvas.SetTop(_checker, t);
            _checker.Width = Math.Max(1, rw); _checker.Height = Math.Max(1, rh);
            Canvas.SetLeft(_shadow, l); Canvas.SetTop(_shadow, t);
            _shadow.Width = Math.Max(1, rw); _shadow.Height = Math.Max(1, rh);
            // Nearest-neighbour sampling at 100% and above shows hard pixel edges; high-quality
            // filtering is used only when shrinking.
            RenderOptions.SetBitmapScalingMode(_img,
                _zoom >= 1 ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.HighQuality);
            _overlay.Width = ActualWidth; _overlay.Height = ActualHeight;
            _overlay.InvalidateVisual();
            // The text box follows the zoom and offset, so it is repositioned on every view
            // change.
            PlaceTextBox();
            ViewChanged?.Invoke();
        }

        void Animate(double z1, Point p, Point s0, Point s1, double ms)
        {
            // Clamps the target before capturing the start zoom, so the animation never overshoots
            // the limits.
            z1 = Math.Max(MinZoom, Math.Min(MaxZoom, z1));
            _z0 = _zoom; _z1 = z1; _animP = p; _animS0 = s0; _animS1 = s1;
            _animStart = DateTime.Now; _animMs = ms; _anim = true;
            Tick();
        }
        /// <summary>
        /// The zoom an animation in progress will settle at, or the current zoom otherwise. Zoom
        /// steps build on it so rapid presses accumulate.
        /// </summary>
        public double TargetZoom => _anim ? _z1 : _zoom;

        /// <summary>
        /// Keeps the image point under the given screen point fixed. For example, screen x 400 at
        /// offset 100 and zoom 1 is image x 300; at zoom 2 the offset becomes 400 - 600 = -200.
        /// </summary>
        public void ZoomAt(double z, Point screen, bool animate)
        {
            z = Math.Max(MinZoom, Math.Min(MaxZoom, z));
            Point p = ToImage(screen);
            if (_anim) { p = ToImage(screen); }
            // The immediate path cancels any running animation before jumping to the new zoom.
            if (!animate) { _anim = false; _zoom = z; _ox = screen.X - p.X * z; _oy = screen.Y - p.Y * z; UpdateView(); return; }
            Animate(z, p, screen, screen, 220);
        }

        Point ViewCenter => new Point(ActualWidth / 2, ActualHeight / 2);

        /// <summary>Zoom step with centering; while an animation is settling,
        /// repeated presses aim at the eventual target so a spammed shortcut
        /// accumulates instead of restarting.</summary>
        public void ZoomBy(double factor)
        {
            // Anchors at the pointer when it is over the view, otherwise at the view centre.
            Point s = _hasMouse ? ToScreen(_mouseI) : ViewCenter;
            if (s.X < 0 || s.Y < 0 || s.X > ActualWidth || s.Y > ActualHeight) s = ViewCenter;
            ZoomAt(StepZoom(TargetZoom, factor), s, true);
        }

        /// <summary>
        /// Moves to the next preset above or below z. The 1% tolerance skips a stop that z already
        /// sits on: up from 1 gives 1.5, down from 1 gives 0.6667, and past either end it returns
        /// the limit.
        /// </summary>
        static double StepZoom(double z, double factor)
        {
            if (factor > 1)
            { foreach (double lv in Levels) if (lv > z * 1.01) return lv; return MaxZoom; }
            for (int i = Levels.Length - 1; i >= 0; i--) if (Levels[i] < z * 0.99) return Levels[i];
            return MinZoom;
        }

        /// <summary>
        /// Zooms about the view centre. The animated form checks whether the whole image fits at
        /// the target zoom.
        /// </summary>
        public void SetZoom(double z, bool animate)
        {
            Point c = ViewCenter, p = ToImage(c);
            if (!animate) { _anim = false; _zoom = z; _ox = c.X - p.X * z; _oy = c.Y - p.Y * z; UpdateView(); return; }
            // when the image fits at the new zoom, center on the image rather than the current viewport center
            var imgC = new Point(_ed.W / 2.0, _ed.H / 2.0);
            // When the image fits, its centre glides to the view centre; otherwise the image point
            // at the view centre stays put.
            if (_ed.W * z <= ActualWidth && _ed.H * z <= ActualHeight)
                Animate(z, imgC, ToScreen(imgC), c, 260);
            else
                Animate(z, p, c, c, 240);
        }

        /// <summary>
        /// Largest zoom that fits the image inside the view with 32 pixels of margin per side and
        /// an area of at least 50 pixels. A 864x664 view with a 1600x1200 image gives min(800/1600,
        /// 600/1200) = 0.5.
        /// </summary>
        public double FitZoom
        {
            get
            {
                double dw = Math.Max(50, ActualWidth - 64), dh = Math.Max(50, ActualHeight - 64);
                return Math.Max(MinZoom, Math.Min(MaxZoom,
                    Math.Min(dw / _ed.W, dh / _ed.H)));
            }
        }

        /// <summary>
        /// Centres the whole image at FitZoom. limitTo100 stops small images being enlarged beyond
        /// 1:1. Does nothing before the control has a width.
        /// </summary>
        public void Fit(bool animate, bool limitTo100)
        {
            if (ActualWidth < 1) return;
            double z = FitZoom;
            if (limitTo100) z = Math.Min(1.0, z);
            var cn = new Point(_ed.W / 2.0, _ed.H / 2.0);
            if (!animate) { _anim = false; _zoom = z; _ox = ActualWidth / 2 - cn.X * z; _oy = ActualHeight / 2 - cn.Y * z; UpdateView(); return; }
            Animate(z, cn, ToScreen(cn), ViewCenter, 300);
        }

        void PanBy(double dx, double dy, bool animate)
        {
            // An unanimated pan is clamped by UpdateView right away.
            if (!animate) { _ox += dx; _oy += dy; UpdateView(); return; }
            Point p = ViewCenter, img = ToImage(p);
            if (_anim) img = ToImage(p);
            // Moves the image point at the view centre by (dx, dy) on screen while keeping the
            // zoom target, so a pan does not cancel a zoom in progress.
            Animate(TargetZoom, img, p, new Point(p.X + dx, p.Y + dy), 160);
        }

        // ----------------------------------------------------------- marching ants
        void RebuildAnts()
        {
            var sel = _ed.Doc.Selection;
            if (sel == null) { _antsA.Data = null; _antsB.Data = null; _antsTimer.Stop(); return; }
            int w = _ed.W, h = _ed.H;
            var sg = new StreamGeometry();
            using (var c = sg.Open())
            {
                // Horizontal edges: for each row boundary y from 0 to h, a cell lies on the
                // outline where the pixel above and the pixel below differ in selection. Outside
                // the image counts as unselected.
                for (int y = 0; y <= h; y++)
                {
                    int x = 0;
                    while (x < w)
                    {
                        bool a = y > 0 && sel[(y - 1) * w + x] >= 128;
                        bool b = y < h && sel[y * w + x] >= 128;
                        if (a == b) { x++; continue; }
                        // Extends the run while the two rows keep differing, so a contiguous edge
                        // becomes one line segment instead of one per pixel.
                        int x0 = x;
                        while (x < w)
                        {
                            bool a2 = y > 0 && sel[(y - 1) * w + x] >= 128;
                            bool b2 = y < h && sel[y * w + x] >= 128;
                            if (a2 == b2) break; x++;
                        }
                        c.BeginFigure(new Point(x0, y), false, false);
                        c.LineTo(new Point(x, y), true, false);
                    }
                }
                // Vertical edges, built the same way by comparing the pixels to the left and right
                // of each column boundary.
                for (int x = 0; x <= w; x++)
                {
                    int y = 0;
                    while (y < h)
                    {
                        bool a = x > 0 && sel[y * w + x - 1] >= 128;
                        bool b = x < w && sel[y * w + x] >= 128;
                        if (a == b) { y++; continue; }
                        int y0 = y;
                        while (y < h)
                        {
                            bool a2 = x > 0 && sel[y * w + x - 1] >= 128;
                            bool b2 = x < w && sel[y * w + x] >= 128;
                            if (a2 == b2) break; y++;
                        }
                        c.BeginFigure(new Point(x, y0), false, false);
                        c.LineTo(new Point(x, y), true, false);
                    }
                }
            }
            sg.Freeze();
            var combined = new GeometryGroup();
            combined.Children.Add(sg); combined.Transform = _xf;
            _antsA.Data = combined; _antsB.Data = combined;
            // The dash timer runs only while there is a selection; with no selection both paths
            // are cleared and the timer stops.
            _antsTimer.Start();
        }

        // --------------------------------------------------------------- input
        Tool EffectiveTool => SpaceHeld ? Tool.Hand : _ed.T.Current;

        /// <summary>
        /// Shift adds, Alt subtracts and both together intersect; with neither held, the tool's own
        /// mode is used.
        /// </summary>
        SelMode ModeFrom(ModifierKeys mods)
        {
            bool shift = (mods & ModifierKeys.Shift) != 0, alt = (mods & ModifierKeys.Alt) != 0;
            if (shift && alt) return SelMode.Intersect;
            if (shift) return SelMode.Add;
            if (alt) return SelMode.Subtract;
            return _ed.T.SelMode;
        }

        static bool IsPaint(Tool t) => t == Tool.Brush || t == Tool.Pencil || t == Tool.Eraser || t == Tool.Clone;

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            // Marks the event handled only when PointerDown accepted the press.
            if (PointerDown(e.GetPosition(this), e.ChangedButton, Keyboard.Modifiers, false)) e.Handled = true;
        }

        /// <summary>Entry point for real and simulated input. Returns whether
        /// the editor took ownership of the gesture.</summary>
        public bool PointerDown(Point s, MouseButton button, ModifierKeys mods, bool synthetic)
        {
            // A second button pressed during a drag is refused, so one gesture owns the pointer
            // until it ends.
            if (_drag) return false;
            _synthetic = synthetic;
            Point ip = ToImage(s);
            // the text box is editable: clicking inside it must move the
            // caret instead of committing the text and closing the box
            if (_textBox != null && button == MouseButton.Left)
            {
                // Hit-tests against the text box's host border in its own coordinates.
                var inBox = TranslatePoint(s, _textHost);
                if (inBox.X >= 0 && inBox.Y >= 0 && inBox.X <= _textHost.ActualWidth && inBox.Y <= _textHost.ActualHeight)
                    return false;
                CommitText();
                // With the Text tool, a click outside only commits; it does not open a new box at
                // the same time.
                if (_ed.T.Current == Tool.Text) return true;
            }
            Focus();
            Tool tool = button == MouseButton.Middle ? Tool.Hand : EffectiveTool;
            // Right clicks are declined after focus and text commit, which leaves them free for
            // other handlers.
            if (button == MouseButton.Right) return false;

            _downS = s; _downI = ip; _curI = ip; _lastS = s;
            _dragTool = tool; _dragButton = button;
            bool alt = (mods & ModifierKeys.Alt) != 0;
            bool wantCapture = false;

            switch (tool)
            {
                case Tool.Hand:
                    // Records the start offsets and stops any animation, so the drag pans from a
                    // fixed base.
                    _panOx = _ox; _panOy = _oy; _anim = false; wantCapture = true;
                    Cursor = Cursors.SizeAll; break;
                case Tool.Zoom:
                    // Alt zooms out one preset, otherwise in, anchored at the click.
                    ZoomAt(StepZoom(TargetZoom, alt ? 0.5 : 2), s, true); break;
                case Tool.Eyedropper:
                    Sample(ip, alt); wantCapture = true; break;
                case Tool.Brush:
                case Tool.Pencil:
                case Tool.Eraser:
                case Tool.Clone:
                    if (tool == Tool.Clone && alt)
                    {
                        // Stores the source at the centre of the clicked pixel; half a pixel is
                        // added to the floor of each coordinate.
                        _ed.CloneSource = new Point(Math.Floor(ip.X) + .5, Math.Floor(ip.Y) + .5);
                        _ed.Say("Clone source set");
                        _overlay.InvalidateVisual();
                    }
                    else if ((mods & ModifierKeys.Shift) != 0 && _lastStrokeEnd.HasValue)
                    {
                        // Shift-click draws a complete straight stroke from the previous stroke
                        // end without starting a drag; the new end becomes the next anchor.
                        if (_ed.BeginStroke(tool, _lastStrokeEnd.Value)) { _ed.StrokeTo(ip); _ed.EndStroke(); _lastStrokeEnd = ip; }
                    }
                    else wantCapture = _ed.BeginStroke(tool, ip);
                    break;
                case Tool.Fill:
                    _ed.Fill((int)Math.Floor(ip.X), (int)Math.Floor(ip.Y)); break;
                case Tool.Gradient:
                    wantCapture = _ed.BeginGradient(); break;
                case Tool.Move:
                    wantCapture = _ed.BeginMove(); break;
                case Tool.RectSelect:
                case Tool.EllipseSelect:
                case Tool.Lasso:
                    // Selection drags keep their combine mode from press time; the point list
                    // starts with the press point.
                    _dragMode = ModeFrom(mods); _lasso.Clear(); _lasso.Add(ip); wantCapture = true; break;
                case Tool.Wand:
                    _ed.WandSelect((int)Math.Floor(ip.X), (int)Math.Floor(ip.Y), ModeFrom(mods)); break;
                case Tool.Text:
                    BeginText(new Point(Math.Round(ip.X), Math.Round(ip.Y))); break;
                case Tool.Shape:
                    wantCapture = true; break;
                case Tool.Crop:
                    // Pressing inside the existing crop moves it; pressing elsewhere discards it
                    // and starts a new one.
                    if (_crop.HasValue && _crop.Value.Contains(ip)) { _cropMoving = true; _cropStart = _crop.Value; }
                    else { _cropMoving = false; _crop = null; }
                    wantCapture = true; break;
            }
            // Only gestures that track movement start a drag. Real input captures the mouse so
            // moves and release arrive even off the control.
            if (wantCapture)
            {
                _drag = true;
                if (!synthetic) CaptureMouse();
            }
            _overlay.InvalidateVisual();
            return true;
        }

        void Sample(Point ip, bool toBg)
        {
            // Floors to the pixel under the point; points outside the document are ignored.
            int x = (int)Math.Floor(ip.X), y = (int)Math.Floor(ip.Y);
            if (x < 0 || y < 0 || x >= _ed.W || y >= _ed.H) return;
            int c = _ed.PixelAt(x, y);
            // Samples whose Px.A value is zero leave both colours unchanged.
            if (Px.A(c) == 0) return;
            if (toBg) _ed.SetBg(c); else _ed.SetFg(c);
        }

        /// <summary>
        /// Line mode snaps the direction to a multiple of 45° and keeps the length. For example, a
        /// delta of (10, 3) is about 16.7°, which rounds to 0°, giving (a.X + 10.44, a.Y).
        /// Otherwise it returns a square corner with side max(|dx|, |dy|); a zero delta counts as
        /// positive.
        /// </summary>
        Point Constrain(Point a, Point b, bool line)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            if (line)
            {
                double ang = Math.Atan2(dy, dx), step = Math.PI / 4;
                ang = Math.Round(ang / step) * step;
                double len = Math.Sqrt(dx * dx + dy * dy);
                return new Point(a.X + Math.Cos(ang) * len, a.Y + Math.Sin(ang) * len);
            }
            double s = Math.Max(Math.Abs(dx), Math.Abs(dy));
            return new Point(a.X + Math.Sign(dx == 0 ? 1 : dx) * s, a.Y + Math.Sign(dy == 0 ? 1 : dy) * s);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Real mouse moves are ignored while a simulated drag runs, so a hovering pointer
            // cannot change the scripted gesture.
            if (_synthetic && _drag) return;
            PointerMove(e.GetPosition(this), Keyboard.Modifiers);
        }

        public void PointerMove(Point s, ModifierKeys mods)
        {
            Point ip = ToImage(s);
            // Hover tracking and the CursorMoved report happen whether or not a drag is active.
            _hasMouse = true; _mouseI = ip; CursorMoved?.Invoke(ip);
            if (_drag)
            {
                bool shift = (mods & ModifierKeys.Shift) != 0;
                switch (_dragTool)
                {
                    case Tool.Hand:
                        // Pans from the offsets saved at press time plus the total mouse travel,
                        // rather than adding each small move, so rounding cannot drift.
                        _ox = _panOx + (s.X - _downS.X);
                        _oy = _panOy + (s.Y - _downS.Y);
                        UpdateView();
                        break;
                    case Tool.Eyedropper:
                        Sample(ip, (mods & ModifierKeys.Alt) != 0); break;
                    case Tool.Brush:
                    case Tool.Pencil:
                    case Tool.Eraser:
                    case Tool.Clone:
                        _ed.StrokeTo(ip); break;
                    case Tool.Gradient:
                        var a2 = _downI; var b2 = shift ? Constrain(_downI, ip, true) : ip; _curI = b2;
                        // The gradient update is deferred into _pending, so it runs at most once
                        // per frame however many moves arrive. Locals are captured because _downI
                        // and _curI keep changing.
                        _pending = () => _ed.UpdateGradient(a2, b2); Tick(); break;
                    case Tool.Move:
                        // The move offset is whole image pixels from the press point. Shift keeps
                        // only the larger axis.
                        int ddx = (int)Math.Round(ip.X - _downI.X), ddy = (int)Math.Round(ip.Y - _downI.Y);
                        if (shift) { if (Math.Abs(ddx) > Math.Abs(ddy)) ddy = 0; else ddx = 0; }
                        _pending = () => _ed.MoveTo(ddx, ddy); Tick(); break;
                    case Tool.Lasso:
                        // Adds a lasso point only after the pointer has travelled at least 2
                        // screen pixels from the last one, which limits the point count at high
                        // zoom.
                        if (_lasso.Count == 0 || (ToScreen(_lasso[_lasso.Count - 1]) - s).Length >= 2)
                            _lasso.Add(ip);
                        break;
                    case Tool.RectSelect:
                    case Tool.EllipseSelect:
                        _curI = ip; break;
                    case Tool.Shape:
                        _curI = shift ? Constrain(_downI, ip, _ed.T.Shape == ShapeKind.Line) : ip;
                        break;
                    case Tool.Crop:
                        if (_cropMoving)
                        {
                            var r = _cropStart; r.Offset(ip.X - _downI.X, ip.Y - _downI.Y);
                            // A dragged crop keeps its size and is clamped so it stays inside the
                            // image.
                            r.X = Math.Max(0, Math.Min(_ed.W - r.Width, r.X));
                            r.Y = Math.Max(0, Math.Min(_ed.H - r.Height, r.Y));
                            _crop = r;
                        }
                        else
                        {
                            var c2 = shift ? Constrain(_downI, ip, false) : ip;
                            // A new crop runs from the snapped press point to the snapped current
                            // point and is trimmed to the image; an empty result clears it.
                            var r = new Rect(Snap(_downI), Snap(c2));
                            r.Intersect(new Rect(0, 0, _ed.W, _ed.H));
                            _crop = r.IsEmpty ? (Rect?)null : r;
                        }
                        break;
                }
                _lastS = s;
            }
            UpdateCursor();
            _overlay.InvalidateVisual();
        }

        static Point Snap(Point p) => new Point(Math.Round(p.X), Math.Round(p.Y));

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            // Finishes only a real drag and only on the button that started it.
            if (_synthetic || !_drag || e.ChangedButton != _dragButton) return;
            FinishDrag(e.GetPosition(this)); e.Handled = true;
        }

        /// <summary>Simulation entry: ends the current gesture at a screen point.</summary>
        public void PointerUp(Point s) { if (_drag) FinishDrag(s); _synthetic = false; }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            // If capture is lost mid-drag, the gesture ends at the last known pointer position
            // instead of staying stuck.
            if (_drag && !_synthetic) FinishDrag(_lastS);
        }

        /// <summary>Test driver: presses, drags, and releases a left-button stroke
        /// through <paramref name="imagePts"/> with the given modifier keys.</summary>
        public void SimulateDrag(Point[] imagePts, ModifierKeys mods)
        {
            // Screen points are derived from the current view, so the same image path works at any
            // zoom or pan.
            if (imagePts.Length == 0) return;
            PointerDown(ToScreen(imagePts[0]), MouseButton.Left, mods, true);
            for (int i = 1; i < imagePts.Length; i++)
            {
                PointerMove(ToScreen(imagePts[i]), mods);
                FlushNow();   // a frame has no chance to pump in synchronous tests
            }
            PointerUp(ToScreen(imagePts[imagePts.Length - 1]));
            // Clears hover state so no brush outline is left drawn after the script.
            _hasMouse = false;
        }

        void FinishDrag(Point s)
        {
            // _drag is cleared before releasing capture. ReleaseMouseCapture raises
            // OnLostMouseCapture, which re-enters here and must find nothing to do.
            if (!_drag) return;
            _drag = false;
            if (IsMouseCaptured) ReleaseMouseCapture();
            Point ip = ToImage(s);
            // A gesture counts as moved only after more than 2 screen pixels of travel; smaller
            // wiggles count as clicks.
            bool moved = (s - _downS).Length > 2;
            // Applies the last deferred gradient or move before the End* calls.
            FlushNow();
            switch (_dragTool)
            {
                case Tool.Brush:
                case Tool.Pencil:
                case Tool.Eraser:
                case Tool.Clone:
                    _ed.EndStroke(); _lastStrokeEnd = ip; break;
                case Tool.Gradient:
                    _ed.EndGradient(moved); break;
                case Tool.Move:
                    _ed.EndMove(); break;
                case Tool.RectSelect:
                case Tool.EllipseSelect:
                    // A click without dragging clears the selection only in Replace mode; add,
                    // subtract and intersect clicks leave it alone.
                    if (!moved) { if (_dragMode == SelMode.Replace) _ed.Deselect(); }
                    else
                    {
                        var a = Snap(_downI); var b = Snap(ip);
                        var m = _dragTool == Tool.RectSelect
                            ? Sel.Rect(_ed.W, _ed.H, RectOf(a, b))
                            : Sel.Ellipse(_ed.W, _ed.H, a.X, a.Y, b.X, b.Y);
                        _ed.ApplySelection(m, _dragMode, _dragTool == Tool.RectSelect ? "Rectangle select" : "Ellipse select");
                    }
                    break;
                case Tool.Lasso:
                    // Fewer than three points or no real movement cannot form a polygon, so it is
                    // treated like a click.
                    if (_lasso.Count < 3 || !moved)
                    { if (_dragMode == SelMode.Replace) _ed.Deselect(); }
                    else { _ed.ApplySelection(Sel.Polygon(_ed.W, _ed.H, _lasso), _dragMode, "Lasso"); _lasso.Clear(); }
                    break;
                case Tool.Shape:
                    // A shape is drawn only when the pointer moved, using the last (possibly
                    // constrained) end point from PointerMove.
                    if (moved) _ed.DrawShape(_ed.T.Shape, _downI, _curI, _ed.T.ShapeFill,
                        _ed.T.StrokeWidth, _ed.T.Fg, _ed.T.ShapeNewLayer);
                    break;
                case Tool.Crop:
                    // Crops under 2 image pixels on either side are discarded.
                    if (_crop is Rect c && (c.Width < 2 || _crop.Value.Height < 2)) _crop = null;
                    TextEditingChanged?.Invoke(); break;
            }
            _lasso.Clear();
            UpdateCursor();
            _overlay.InvalidateVisual();
        }

        /// <summary>
        /// Normalises two corners in any order and truncates them to whole pixels, with at least
        /// 1x1. For example, (5,5) and (5,9) give x 5, y 5, width 1, height 4.
        /// </summary>
        static Int32Rect RectOf(Point a, Point b)
        {
            int x0 = (int)Math.Min(a.X, b.X), y0 = (int)Math.Min(a.Y, b.Y);
            int x1 = (int)Math.Max(a.X, b.X), y1 = (int)Math.Max(a.Y, b.Y);
            return new Int32Rect(x0, y0, Math.Max(1, x1 - x0), Math.Max(1, y1 - y0));
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            // Reports a null cursor position so listeners can clear their readout; the overlay
            // redraws without the brush outline.
            _hasMouse = false; CursorMoved?.Invoke(null); _overlay.InvalidateVisual();
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            var mods = Keyboard.Modifiers; var s = e.GetPosition(this);
            if ((mods & ModifierKeys.Control) != 0 || (mods & ModifierKeys.Alt) != 0)
            { double f = Math.Pow(1.2, e.Delta / 120.0); ZoomAt(TargetZoom * f, s, true); }
            else if ((mods & ModifierKeys.Shift) != 0) { PanBy(e.Delta * 0.6, 0, true); }
            else { PanBy(0, e.Delta * 0.6, true); }
            // Shift pans horizontally and no modifier pans vertically, 0.6 pixel per wheel unit,
            // which is 72 pixels per 120-unit notch.
            e.Handled = true;
        }

        public void UpdateCursor()
        {
            // During a drag the cursor follows the tool that started it, even if Space was pressed
            // or released since.
            Tool t = _drag ? _dragTool : EffectiveTool;
            Cursor c;
            switch (t)
            {
                case Tool.Hand: c = _drag ? Cursors.SizeAll : Cursors.Hand; break;
                case Tool.Move: c = Cursors.SizeAll; break;
                case Tool.Text: c = Cursors.IBeam; break;
                case Tool.Brush:
                case Tool.Pencil:
                case Tool.Eraser:
                case Tool.Clone:
                    // When the brush covers 7 or more screen pixels the system cursor is hidden,
                    // because DrawOverlay draws the outline at that same threshold.
                    bool ring = _ed.T.SizeFor(t) * _zoom >= 7.0;
                    c = ring ? Cursors.None : Cursors.Cross; break;
                case Tool.Zoom: c = Cursors.Cross; break;
                default: c = Cursors.Cross; break;
            }
            if (Cursor != c) Cursor = c;
        }

        // ------------------------------------------------------------- crop/text
        public void ApplyCrop()
        {
            // Crop coordinates are truncated to whole pixels. The crop is cleared before the
            // editor call, so the overlay no longer shows it.
            if (_crop == null) return;
            var r = _crop.Value; _crop = null;
            _ed.Crop(new Int32Rect((int)r.X, (int)r.Y, (int)r.Width, (int)r.Height), "Crop");
            _overlay.InvalidateVisual();
            TextEditingChanged?.Invoke();
        }
        /// <summary>
        /// Cancel drops the rectangle; Set replaces it without any clamping to the image.
        /// </summary>
        public void CancelCrop() { _crop = null; _overlay.InvalidateVisual(); TextEditingChanged?.Invoke(); }
        public void SetCrop(Rect r) { _crop = r; _overlay.InvalidateVisual(); }

        public void BeginText(Point at)
        {
            // Only one text box exists at a time; an open one is committed before a new one opens.
            if (_textBox != null) CommitText();
            _textAt = at;
            _textBox = new TextBox
            {
                AcceptsReturn = true, AcceptsTab = true,
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Padding = new Thickness(0), MinWidth = 8,
                CaretBrush = Theme.B(Theme.Current.Accent),
                TextWrapping = TextWrapping.NoWrap
            };
            // Escape discards the text and Ctrl+Enter commits it; plain Enter and Tab are typed
            // into the box because of AcceptsReturn and AcceptsTab.
            _textBox.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape) { CancelText(); e.Handled = true; return; }
                if (e.Key == Key.Return && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
                { CommitText(); e.Handled = true; }
            };
            _textHost = new Border
            {
                BorderBrush = Theme.B(Theme.Current.Accent), BorderThickness = new Thickness(1),
                Child = _textBox, Padding = new Thickness(0)
            };
            _textHost.Background = new SolidColorBrush(Color.FromArgb(16, 255, 255, 255));
            _stage.Children.Add(_textHost);
            StyleText();
            PlaceTextBox();
            Anim.FadeIn(_textHost, 140, 0);
            // Focus is deferred to Input priority because the new box is not loaded yet when it is
            // first added to the stage.
            Dispatcher.BeginInvoke(new Action(() => { if (_textBox != null) { _textBox.Focus(); Keyboard.Focus(_textBox); } }),
                DispatcherPriority.Input);
            TextEditingChanged?.Invoke();
        }

        /// <summary>
        /// Applies the current tool's font and colour settings to the open box; it does nothing
        /// when no box is open.
        /// </summary>
        public void StyleText()
        {
            if (_textBox == null) return;
            var t = _ed.T;
            _textBox.FontFamily = new FontFamily(t.FontName);
            _textBox.FontWeight = t.Bold ? FontWeights.Bold : FontWeights.Normal;
            _textBox.FontStyle = t.Italic ? FontStyles.Italic : FontStyles.Normal;
            _textBox.Foreground = new SolidColorBrush(Px.ToColor(t.Fg));
            PlaceTextBox();
        }

        void PlaceTextBox()
        {
            if (_textBox == null) return;
            // Font size is scaled by zoom so the preview appears at the size the text will have in
            // the image; it never drops below 1.
            _textBox.FontSize = Math.Max(1, _ed.T.FontSize * _zoom);
            Point sp = ToScreen(_textAt);
            // The small negative offsets account for the host border and text inset, so the glyphs
            // start near the anchor point.
            Canvas.SetLeft(_textHost, sp.X - 3);
            Canvas.SetTop(_textHost, sp.Y - 1);
        }

        public void CommitText()
        {
            if (_textBox == null) return;
            // The text is read before RemoveText drops the reference to the box.
            string text = _textBox.Text;
            RemoveText();
            var t = _ed.T;
            // Whitespace-only input adds nothing, though the box is still closed.
            if (text.Trim().Length > 0)
                _ed.AddText(text, _textAt, t.FontName, t.FontSize, t.Bold, t.Italic, t.Fg);
        }

        public void CancelText() { RemoveText(); }
        public void TypeText(string s)
        {
            // Replaces the whole text and puts the caret at the end; without an open box it does
            // nothing.
            if (_textBox != null) { _textBox.Text = s; _textBox.CaretIndex = s.Length; }
        }

        void RemoveText()
        {
            if (_textHost != null) _stage.Children.Remove(_textHost);
            _textHost = null; _textBox = null;
            // Returns focus to the canvas so keyboard shortcuts reach it again after editing.
            Focus();
            TextEditingChanged?.Invoke();
        }

        // ------------------------------------------------------------ rendering
        static Pen Frozen(Pen p) { p.Freeze(); return p; }

        /// <summary>
        /// Draws all screen-space decoration over the image in this order: frame, grids, selection
        /// and lasso previews, shape, gradient, crop, clone marker and brush outline. Later items
        /// paint on top.
        /// </summary>
        internal void DrawOverlay(DrawingContext dc)
        {
            double z = _zoom;
            int w = _ed.W, h = _ed.H;
            var r = new Rect(ToScreen(new Point(0, 0)), ToScreen(new Point(w, h)));
            var vis = new Rect(0, 0, ActualWidth, ActualHeight);
            var visible = Rect.Intersect(r, vis);
            // Half-pixel offsets on rounded coordinates put the 1-pixel frame on exact device
            // pixels, which keeps it sharp.
            dc.DrawRectangle(null, Frozen(new Pen(new SolidColorBrush(Color.FromArgb(80, 0, 0, 0)), 1)),
                new Rect(Math.Round(r.X) - .5, Math.Round(r.Y) - .5, Math.Round(r.Width) + 1, Math.Round(r.Height) + 1));

            // pixel grid
            if (!visible.IsEmpty && ShowPixelGrid && z >= 8)
            {
                var gp = new Pen(new SolidColorBrush(Color.FromArgb(104, 0x80, 0x80, 0x80)), 1); gp.Freeze();
                var tl = ToImage(visible.TopLeft); var br = ToImage(visible.BottomRight);
                // Loops over whole image columns and rows inside the visible area, placing each
                // line at its rounded screen position plus half a pixel.
                for (int x = (int)Math.Ceiling(tl.X); x <= (int)br.X; x++)
                {
                    double dx = Math.Round(x * z + _ox) + .5;
                    dc.DrawLine(gp, new Point(dx, visible.Top), new Point(dx, visible.Bottom));
                }
                for (int y = (int)Math.Ceiling(tl.Y); y <= (int)br.Y; y++)
                {
                    double dy = Math.Round(y * z + _oy) + .5;
                    dc.DrawLine(gp, new Point(visible.Left, dy), new Point(visible.Right, dy));
                }
            }
            // coarse grid
            if (!visible.IsEmpty && ShowGrid)
            {
                double[] steps = { 8, 16, 32, 64, 128, 256, 512, 1024, 2048 };
                double step = steps[steps.Length - 1];
                // Picks the smallest step whose lines are at least 36 screen pixels apart. At zoom
                // 1, 32 is too close, so 64 is used; at zoom 0.5 the step is 128. If none
                // qualifies, 2048 is used.
                for (int i = 0; i < steps.Length; i++) if (steps[i] * z >= 36) { step = steps[i]; break; }
                var gp = new Pen(new SolidColorBrush(Color.FromArgb(88, 212, 162, 76)), 1); gp.Freeze();
                var tl = ToImage(visible.TopLeft); var br = ToImage(visible.BottomRight);
                // The first line is the first multiple of the step at or after the visible left or
                // top edge.
                for (double x = Math.Ceiling(tl.X / step) * step; x <= br.X; x += step)
                {
                    double dx = Math.Round(x * z + _ox) + .5;
                    dc.DrawLine(gp, new Point(dx, visible.Top), new Point(dx, visible.Bottom));
                }
                for (double y = Math.Ceiling(tl.Y / step) * step; y <= br.Y; y += step)
                {
                    double dy = Math.Round(y * z + _oy) + .5;
                    dc.DrawLine(gp, new Point(visible.Left, dy), new Point(visible.Right, dy));
                }
            }

            // live drag overlays
            if (_drag)
            {
                if (_dragTool == Tool.RectSelect || _dragTool == Tool.EllipseSelect)
                {
                    // Previews the shape the release will produce, from the same snapped corners
                    // FinishDrag uses.
                    var a = ToScreen(Snap(_downI)); var b = ToScreen(Snap(_curI));
                    var rr = new Rect(a, b); Geometry g = _dragTool == Tool.RectSelect ? (Geometry)new RectangleGeometry(rr) : new EllipseGeometry(rr);
                    dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(24, 212, 162, 76)), Black1, g);
                    dc.DrawGeometry(null, DashW, g);
                }
            }
            if (_drag && _dragTool == Tool.Lasso && _lasso.Count > 1)
            {
                var sg = new StreamGeometry();
                using (var cx = sg.Open())
                {
                    cx.BeginFigure(ToScreen(_lasso[0]), false, false);
                    for (int i = 1; i < _lasso.Count; i++) cx.LineTo(ToScreen(_lasso[i]), true, false);
                }
                dc.DrawGeometry(null, Black1, sg); dc.DrawGeometry(null, DashW, sg);
            }
            // shape preview
            if (_drag && _dragTool == Tool.Shape)
            {
                var t = _ed.T;
                var g = Editor.ShapeGeometry(t.Shape, ToScreen(_downI), ToScreen(_curI));
                var c = new SolidColorBrush(Px.ToColor(t.Fg));
                // When the shape is filled and is not a line, the preview is filled without an
                // outline; otherwise it is stroked at the stroke width scaled to screen with round
                // caps.
                bool lineOnly = t.ShapeFill && !(t.Shape == ShapeKind.Line);
                dc.PushOpacity(0.85);
                dc.DrawGeometry(lineOnly ? c : null, lineOnly ? null :
                    new Pen(c, Math.Max(1, t.StrokeWidth * z)) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, g);
                dc.Pop();
                // A dashed box shows the drag bounds around the shape preview.
                dc.DrawGeometry(null, Frozen(new Pen(new SolidColorBrush(Color.FromArgb(144, 255, 255, 255)), 1) { DashStyle = new DashStyle(new[] { 3.0, 3 }, 0) }),
                    new RectangleGeometry(new Rect(ToScreen(_downI), ToScreen(_curI))));
            }
            // gradient line
            if (_drag && _dragTool == Tool.Gradient)
            {
                var a = ToScreen(_downI); var b = ToScreen(_curI);
                dc.DrawLine(new Pen(Brushes.Black, 3), a, b); dc.DrawLine(White1, a, b);
                dc.DrawEllipse(Brushes.White, Black1, a, 4, 4); dc.DrawEllipse(Brushes.White, Black1, b, 4, 4);
            }

            // crop: dim outside + handles
            if (_crop is Rect cr)
            {
                var sr = new Rect(ToScreen(cr.TopLeft), ToScreen(cr.BottomRight));
                // Even-odd fill of the whole view plus the crop rectangle darkens only the area
                // outside the crop.
                var dark = new GeometryGroup { FillRule = FillRule.EvenOdd };
                dark.Children.Add(new RectangleGeometry(vis));
                dark.Children.Add(new RectangleGeometry(sr));
                dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(153, 0, 0, 0)), null, dark);
                var g = new Pen(new SolidColorBrush(Color.FromArgb(112, 255, 255, 255)), 1);
                // Two inner lines per axis divide the crop into thirds.
                for (int i = 1; i < 3; i++)
                {
                    double gx = Math.Round(sr.X + sr.Width * i / 3.0) + .5, gy = Math.Round(sr.Y + sr.Height * i / 3.0) + .5;
                    dc.DrawLine(g, new Point(gx, sr.Top), new Point(gx, sr.Bottom));
                    dc.DrawLine(g, new Point(sr.Left, gy), new Point(sr.Right, gy));
                }
                dc.DrawRectangle(null, new Pen(Theme.B(Theme.Current.Accent), 1.5), sr);
                foreach (var p in new[] { sr.TopLeft, sr.TopRight, sr.BottomLeft, sr.BottomRight })
                    dc.DrawRectangle(Theme.B(Theme.Current.Accent), null, new Rect(p.X - 4, p.Y - 4, 8, 8));
                // The size label shows the crop in image pixels, truncated, just below its
                // bottom-left corner.
                Label(dc, $"{(int)cr.Width} × {(int)cr.Height}", new Point(sr.X, sr.Bottom + 6));
            }

            // clone source marker
            var etool = _drag ? _dragTool : EffectiveTool;
            if (etool == Tool.Clone && _ed.CloneSource.HasValue)
            {
                var cs = _ed.CloneSource.Value;
                // While stroking, the marker keeps the source at the same offset from the pointer
                // as it had from the press point.
                if (_ed.Stroking && _hasMouse) cs = new Point(_mouseI.X + (cs.X - _downI.X), _mouseI.Y + (cs.Y - _downI.Y));
                var ct = ToScreen(cs);
                dc.DrawLine(Black1, new Point(ct.X - 7, ct.Y), new Point(ct.X + 7, ct.Y));
                dc.DrawLine(Black1, new Point(ct.X, ct.Y - 7), new Point(ct.X, ct.Y + 7));
                dc.DrawEllipse(null, White1, ct, 4, 4);
            }

            // brush cursor
            if (_hasMouse && IsPaint(etool) && IsMouseOver)
            {
                // Brush size converted to screen pixels. Below 7 nothing is drawn here and the
                // cross cursor stays, matching UpdateCursor.
                double size = _ed.T.SizeFor(etool) * z;
                var c = ToScreen(_mouseI);
                if (size >= 7)
                {
                    if (etool == Tool.Pencil)
                    {
                        // The pencil outline is a square snapped to the pixel grid and centred on
                        // the hovered pixel. For example, size 3 starts one pixel left and up of
                        // floor(x) and covers 3 pixels.
                        double d = Math.Max(1, Math.Round(_ed.T.PencilSize));
                        var tlp = ToScreen(new Point(Math.Floor(_mouseI.X) - Math.Floor(d / 2),
                            Math.Floor(_mouseI.Y) - Math.Floor(d / 2)));
                        var rr = new Rect(tlp.X, tlp.Y, d * z, d * z);
                        dc.DrawRectangle(null, Black1, new Rect(rr.X - .5, rr.Y - .5, rr.Width + 1, rr.Height + 1));
                        dc.DrawRectangle(null, White1, new Rect(rr.X + .5, rr.Y + .5, Math.Max(0, rr.Width - 1), Math.Max(0, rr.Height - 1)));
                    }
                    else
                    {
                        // Paired black and white rings, one pixel apart, keep the outline visible
                        // on any background.
                        dc.DrawEllipse(null, Black1, c, size / 2 + .5, size / 2 + .5);
                        dc.DrawEllipse(null, White1, c, Math.Max(.5, size / 2 - .5), Math.Max(.5, size / 2 - .5));
                        // soft inner ring for soft tips
                        if (etool != Tool.Pencil && _ed.T.Hardness < .95 && size > 24)
                        {
                            // The inner dashed ring's radius is the outer radius scaled by
                            // hardness; it is shown only for large, soft tips.
                            double inner = Math.Max(2, size / 2 * _ed.T.Hardness);
                            dc.DrawEllipse(null, Frozen(new Pen(new SolidColorBrush(Color.FromArgb(96, 255, 255, 255)), 1)
                            { DashStyle = new DashStyle(new[] { 2.0, 3 }, 0) }), c, inner, inner);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draws a small caption with a dark rounded backdrop padded 6 pixels horizontally and 2
        /// vertically.
        /// </summary>
        static void Label(DrawingContext dc, string s, Point at)
        {
            var ft = new FormattedText(s, System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11.5, Brushes.White);
            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(208, 20, 18, 13)), null,
                new Rect(at.X, at.Y, ft.Width + 12, ft.Height + 4), 4, 4);
            dc.DrawText(ft, new Point(at.X + 6, at.Y + 2));
        }

        /// <summary>
        /// Full-size element whose rendering is delegated to DrawOverlay; calling InvalidateVisual
        /// on it redraws every decoration.
        /// </summary>
        class Overlay : FrameworkElement
        {
            readonly CanvasView _v;
            public Overlay(CanvasView v) { _v = v; }
            protected override void OnRender(DrawingContext dc) { _v.DrawOverlay(dc); }
        }
    }
}
