/*
 * Shows an interactive preview of the editor's current composition inside a WPF Grid, made of a
 * painted underlay, a clipped canvas holding the rendered frame, a painted overlay for guides,
 * handles, motion paths and the pen preview, and a prompt for an empty stage. A
 * CompositionTarget.Rendering handler runs once per frame. It eases Zoom/PanX/PanY toward target
 * values, advances playback from a stopwatch, and rebuilds the stage only when _dirty has been set
 * by edits, view changes or Invalidate. Mouse handlers map screen points to composition space
 * through the same zoom and pan and drive a small drag state machine. OnMouseDown picks a VDrag
 * mode and snapshots the original values, OnMouseMove writes live values through the editor, and
 * OnMouseUp commits the result under a label. Detach removes the per-frame handler, which
 * otherwise stays hooked after the constructor runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Dratazo.Common;
namespace Dratazo.Motion
{
    /// <summary>
    /// Children are stacked in paint order: _under at the back, then _stageHost holding _stage,
    /// then _over, then the _empty prompt on top.
    /// </summary>
    public class Viewer : Grid {
        readonly Editor _ed;
        readonly Canvas _stage;
        /// <summary>
        /// _stage carries the zoom/pan MatrixTransform and is refilled on each render. _stageHost
        /// clips the transformed stage to the viewer's bounds.
        /// </summary>
        readonly Canvas _stageHost;
        /// <summary>
        /// These painted layers redraw through the PaintUnder and PaintOver callbacks whenever they
        /// are invalidated.
        /// </summary>
        readonly PaintLayer _under, _over;
        readonly Border _empty;

        public double Zoom = 0.5; public double PanX, PanY;           // current transform
        /// <summary>
        /// SetView writes these targets, and OnFrame eases the current values toward them while
        /// _zooming is set. ZoomAt and the wheel handler build on the targets rather than the
        /// current values, so quick repeated steps compound on the destination.
        /// </summary>
        double _tz = 0.5, _tpx, _tpy;                                 // target
        public bool FitMode = true;
        public Tool Tool = Tool.Select;
        public bool Guides, MotionPaths = true, Loop = true, ShowChecker = true;
        /// <summary>
        /// At 1 the vector visual is added directly. Higher values rasterize at 1/Resolution of the
        /// screen density, so 2 halves the pixel count on each axis.
        /// </summary>
        public int Resolution = 1;
        /// <summary>
        /// _dirty asks for a RenderNow on the next frame. _zooming marks an eased view transition
        /// that is still in progress.
        /// </summary>
        bool _dirty = true, _zooming;
        public bool Playing;
        readonly Stopwatch _clock = new Stopwatch();
        /// <summary>
        /// This is the frame index playback started from. The shown frame is this value plus the
        /// elapsed stopwatch seconds times Fps.
        /// </summary>
        int _playFrom;
        public event Action<double> FpsMeasured;
        public event Action PlayStateChanged;
        public event Action ZoomChanged;
        /// <summary>
        /// Counts RenderNow calls within the current one-second FPS window.
        /// </summary>
        int _renderedFrames;
        readonly Stopwatch _fpsClock = Stopwatch.StartNew();
        /// <summary>
        /// Wall-clock time of the previous OnFrame, used to compute the easing step dt.
        /// </summary>
        DateTime _lastTick = DateTime.Now;

        public Action<Layer> TextCreated;
        public Action<string> EmptyAction;
        public Action<Layer> OpenPrecomp;

        /// <summary>
        /// Builds the layer stack and wires events. A resize refits in fit mode and otherwise
        /// re-applies the transform. An editor change of kind Selection only repaints the overlay.
        /// Any other change marks the stage dirty, and a Structure change also refreshes the empty
        /// prompt and refits when in fit mode.
        /// </summary>
        public Viewer(Editor ed) {
            _ed = ed;
            var C = Theme.Current;
            Background = Theme.B(Color.FromRgb(12, 11, 8));
            ClipToBounds = true;
            Focusable = true;
            FocusVisualStyle = null;

            _under = new PaintLayer(PaintUnder);
            _stage = new Canvas { IsHitTestVisible = false };
            _stageHost = new Canvas { IsHitTestVisible = false, ClipToBounds = true };
            _over = new PaintLayer(PaintOver);
            Children.Add(_under);
            _stageHost.Children.Add(_stage);
            Children.Add(_stageHost);
            Children.Add(_over);
            _empty = BuildEmpty();
            Children.Add(_empty);

            SizeChanged += (s, e) => { if (FitMode) Fit(false); else ApplyTransform(); };
            ed.Changed += c => { if (c == Change.Selection) { _over.InvalidateVisual(); } else { if (c == Change.Structure) { UpdateEmpty(); if (FitMode) Fit(false); } _dirty = true; } };
            // This handler keeps firing on every rendered frame until Detach removes it.
            CompositionTarget.Rendering += OnFrame;
            AllowDrop = true;
        }
        public void Detach() { CompositionTarget.Rendering -= OnFrame; }
        Composition Comp => _ed.Comp;
        /// <summary>
        /// Returns device pixels per DIP on the X axis from the presentation source, for example
        /// 1.5 at 144 DPI. It is 1 while the viewer is not connected to a source.
        /// </summary>
        double Dpi {
            get {
                var src = PresentationSource.FromVisual(this);
                return src?.CompositionTarget == null ? 1 : src.CompositionTarget.TransformToDevice.M11;
            }
        }

        /// <summary>
        /// Builds the centered prompt, collapsed at first. Each button forwards the third string of
        /// its entry, the action key, to EmptyAction when clicked.
        /// </summary>
        Border BuildEmpty() {
            var C = Theme.Current;
            var b = new Border {
                Background = Theme.B(C.Window),
                BorderBrush = Theme.B(C.Border), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
                Padding = new Thickness(26, 22, 26, 22), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 24, ShadowDepth = 6, Opacity = 0.35 }
            };
            var sp = new StackPanel();
            sp.Children.Add(Theme.Heading("An empty stage", 22));
            var sub = Theme.Text("Add a first layer, or start from one of the animated templates.", 12.5, G.Sub);
            sub.Margin = new Thickness(0, 6, 0, 16); sp.Children.Add(sub);
            var row = new WrapPanel();
            var opts = new[] { new[]{"\uE8D2","Text","text"}, new[]{"▭","Shape","shape"}, new[]{"■","Solid","solid"}, new[]{"\uEB9F","Image","image"}, new[]{"\uE945","Templates","templates"} };
            foreach (var o in opts) {
                // The click handler below captures this local, so each button reports its own key.
                string act = o[2];
                var btn = new Button { Width = 82, Height = 64, Margin = new Thickness(0, 0, 8, 0), BorderBrush = Theme.B(C.Border), Background = Theme.B(C.Panel), Focusable = false };
                // A single character below U+E000 goes through G.Sym. Private-use code points and
                // longer strings go through Theme.Icon.
                var ic = o[0].Length == 1 && o[0][0] < 57344 ? G.Sym(o[0], 18) : Theme.Icon(o[0], 18);
                var inner = new StackPanel(); ic.Margin = new Thickness(0,0,0,6); inner.Children.Add(ic);
                var lbl = Theme.Text(o[1], 11.5); lbl.HorizontalAlignment = HorizontalAlignment.Center; inner.Children.Add(lbl);
                btn.Content = inner;
                btn.Click += delegate { if (EmptyAction != null) EmptyAction(act); };
                row.Children.Add(btn);
            }
            sp.Children.Add(row);
            b.Child = sp; b.Visibility = Visibility.Collapsed;
            return b;
        }
        /// <summary>
        /// The prompt shows only when a composition exists and has zero layers. The pop-in
        /// animation runs only on the change from hidden to visible. A null composition, or one
        /// with layers, collapses the prompt.
        /// </summary>
        void UpdateEmpty() {
            bool e = Comp != null && Comp.Layers.Count == 0;
            if (e && _empty.Visibility != Visibility.Visible) { _empty.Visibility = Visibility.Visible; Anim.PopIn(_empty, 260, 120); }
            else if (!e) _empty.Visibility = Visibility.Collapsed;
        }

        // ========= fit / zoom =========
        public void Fit(bool animate = true) {
            // Fits the composition with a 24 px margin on each side and centers it. For example, a
            // 1920x1080 comp in a 1000x600 viewer gives min(952/1920, 552/1080) ≈ 0.496, with pan
            // (24, ≈32). The method does nothing before layout has made the viewer at least 10 px
            // wide.
            if (Comp == null || ActualWidth < 10) return;
            FitMode = true;
            double z = Math.Min((ActualWidth - 48) / Comp.Width, (ActualHeight - 48) / Comp.Height);
            // The 2% floor keeps zoom positive even when the viewer is smaller than the 48 px
            // margins.
            z = Math.Max(0.02, z);
            SetView(z, (ActualWidth - Comp.Width * z) / 2, (ActualHeight - Comp.Height * z) / 2, animate);
        }
        /// <summary>
        /// Zooms about the viewer's center and leaves fit mode, so later resizes keep this zoom
        /// instead of refitting.
        /// </summary>
        public void ZoomTo(double z, bool animate = true) {
            if (Comp == null) return;
            FitMode = false;
            var c = new Point(ActualWidth / 2, ActualHeight / 2);
            ZoomAt(z, c, animate);
        }
        /// <summary>
        /// Keeps the composition point under the given screen position fixed. It finds that point
        /// through the target transform, then solves the pan so the point maps back to the same
        /// screen spot at the new zoom. For example, with target zoom 0.5, pan 0 and the cursor at
        /// x=100, the point is comp x=200, and zoom 1 then gives pan 100 − 200 = −100.
        /// </summary>
        void ZoomAt(double z, Point screen, bool animate) {
            // Zoom is clamped to the range 2% to 1600%.
            z = Math.Max(0.02, Math.Min(16, z));
            double cx = (screen.X - _tpx) / _tz, cy = (screen.Y - _tpy) / _tz;
            SetView(z, screen.X - cx * z, screen.Y - cy * z, animate);
        }
        /// <summary>
        /// Stores the target. Without animation the target applies at once and the stage is marked
        /// dirty, because the render density depends on Zoom. With animation, OnFrame eases toward
        /// the target instead. ZoomChanged fires immediately, and listeners can read the
        /// destination through TargetZoom.
        /// </summary>
        void SetView(double z, double px, double py, bool animate) {
            _tz = z; _tpx = px; _tpy = py;
            if (!animate) { Zoom = z; PanX = px; PanY = py; ApplyTransform(); _dirty = true; }
            else _zooming = true;
            if (ZoomChanged != null) ZoomChanged();
        }
        public double TargetZoom => _tz;
        /// <summary>
        /// Both painted layers draw in screen space from the same Zoom and pan, so they are
        /// repainted together with the stage matrix.
        /// </summary>
        void ApplyTransform() {
            _stage.RenderTransform = new MatrixTransform(Zoom, 0, 0, Zoom, PanX, PanY);
            _under.InvalidateVisual(); _over.InvalidateVisual();
        }
        /// <summary>
        /// ToComp and ToScreen are inverses of the mapping screen = comp × Zoom + Pan.
        /// </summary>
        Point ToComp(Point screen) => new Point((screen.X - PanX) / Zoom, (screen.Y - PanY) / Zoom);
        Point ToScreen(Point comp) => new Point(comp.X * Zoom + PanX, comp.Y * Zoom + PanY);

        // ========= playback =========
        public void TogglePlay() { if (Playing) Stop(); else Play(); }
        /// <summary>
        /// Work-area bounds are seconds times Fps, rounded. For example, WorkEnd 2 s at 30 fps
        /// gives frame 60. Starting at frame 59 or later, or before ws, first jumps back to ws.
        /// </summary>
        public void Play() {
            var c = Comp; if (c == null) return;
            int ws = (int)Math.Round(c.WorkStart * c.Fps), we = (int)Math.Round(c.WorkEnd * c.Fps);
            if (_ed.Frame >= we - 1 || _ed.Frame < ws) _ed.SetFrame(ws);
            _playFrom = _ed.Frame;
            _clock.Restart(); Playing = true; if (PlayStateChanged != null) PlayStateChanged();
        }
        /// <summary>
        /// Calling Stop while already stopped does nothing, so PlayStateChanged fires only on a
        /// real transition.
        /// </summary>
        public void Stop() { if (!Playing) return; Playing = false; _clock.Stop(); if (PlayStateChanged != null) PlayStateChanged(); }

        /// <summary>
        /// Per-frame work runs in a fixed order: view easing, then playback frame selection, then
        /// at most one render if something marked the stage dirty, then the once-per-second FPS
        /// report.
        /// </summary>
        void OnFrame(object sender, EventArgs e) {
            var c = Comp; if (c == null) return;
            // dt is capped at 0.1 s, so a long stall does not make the easing jump to its target
            // in one step.
            var now = DateTime.Now; double dt = Math.Min(0.1, (now - _lastTick).TotalSeconds); _lastTick = now;
            if (_zooming) {
                // This is exponential easing with a 55 ms time constant and does not depend on
                // frame rate. At 60 fps, dt ≈ 0.0167 gives k ≈ 0.26, which closes about a quarter
                // of the remaining gap each frame.
                double k = 1 - Math.Exp(-dt / 0.055);
                Zoom += (_tz - Zoom) * k; PanX += (_tpx - PanX) * k; PanY += (_tpy - PanY) * k;
                // Values snap to the target within 0.2% of the target zoom and half a pixel of
                // pan, which ends the transition. Only a reduced-resolution stage is marked for
                // re-rendering at the final zoom here.
                if (Math.Abs(Zoom - _tz) < _tz * 0.002 && Math.Abs(PanX - _tpx) < 0.5 && Math.Abs(PanY - _tpy) < 0.5) { Zoom = _tz; PanX = _tpx; PanY = _tpy; _zooming = false; if (Resolution > 1) _dirty = true; }
                ApplyTransform();
            }
            if (Playing) {
                // we is kept at least ws+1, so the playable range always holds at least one frame.
                int ws = (int)Math.Round(c.WorkStart * c.Fps), we = Math.Max(ws + 1, (int)Math.Round(c.WorkEnd * c.Fps));
                // The frame comes from elapsed time rather than a tick count, so a slow frame
                // skips ahead instead of slowing playback. For example, 1.5 s at 24 fps from frame
                // 10 gives frame 46.
                int frame = _playFrom + (int)Math.Floor(_clock.Elapsed.TotalSeconds * c.Fps);
                // Past the work end, looping restarts the clock at ws. Without looping, playback
                // holds the last work frame and stops.
                if (frame >= we) { if (Loop) { _playFrom = ws; _clock.Restart(); frame = ws; } else { frame = we - 1; Stop(); } }
                if (frame != _ed.Frame) _ed.SetFrame(frame);
            }
            if (_dirty) { _dirty = false; RenderNow(); }
            // The report is sent about once per second. The rate is passed only while playing and
            // is −1 otherwise.
            if (_fpsClock.ElapsedMilliseconds >= 1000) { double fps = _renderedFrames * 1000.0 / _fpsClock.ElapsedMilliseconds; _renderedFrames = 0; _fpsClock.Restart(); if (FpsMeasured != null) FpsMeasured(Playing ? fps : -1); }
        }

        public void Invalidate() { _dirty = true; }

        /// <summary>
        /// Rebuilds the stage from scratch at the editor's current time. supersample is device
        /// pixels per composition unit, with a floor of 0.05. For example, Zoom 0.5 at Dpi 1.5
        /// gives 0.75, or 0.375 at Resolution 2.
        /// </summary>
        void RenderNow() {
            var c = Comp;
            _stage.Children.Clear();
            if (c == null) return;
            double supersample = Resolution == 1 ? Math.Max(0.05, Zoom * Dpi) : Math.Max(0.05, Zoom * Dpi / Resolution);
            try {
                var vis = Motion.Renderer.BuildComp(_ed.Project, c, _ed.Time, supersample, 0);
                if (Resolution == 1) _stage.Children.Add(vis);
                else {
                    // The bitmap size is the comp size times supersample, at least 2x2. The Image
                    // is then stretched back to comp units, so the stage transform places it
                    // exactly where the vector visual would sit.
                    int w = Math.Max(2, (int)(c.Width * supersample)), h = Math.Max(2, (int)(c.Height * supersample));
                    var rtb = Motion.Renderer.Rasterize(vis, c.Width, c.Height, w, h); rtb.Freeze();
                    var img = new Image { Source = rtb, Width = c.Width, Height = c.Height, Stretch = Stretch.Fill };
                    RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.LowQuality);
                    _stage.Children.Add(img);
                }
            } catch (Exception) { }
            _renderedFrames++;
            _under.InvalidateVisual(); _over.InvalidateVisual();
        }

        // ========= drawing decorations =========
        static Pen Pn(Color c, double w) { var p = new Pen(new SolidColorBrush(c), w); p.Freeze(); return p; }
        static Brush Br(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
        static Brush _checker;
        /// <summary>
        /// The checkerboard brush is built once and cached in a static. It is a 16x16 tile with a
        /// dark base and two lighter 8x8 squares on the diagonal, tiled in absolute screen units so
        /// the squares keep their size at any zoom.
        /// </summary>
        static Brush Checker() {
            if (_checker != null) return _checker;
            var d = new DrawingGroup();
            d.Children.Add(new GeometryDrawing(Br(Color.FromRgb(58, 55, 48)), null, new RectangleGeometry(new Rect(0, 0, 16, 16))));
            var gg = new GeometryGroup(); gg.Children.Add(new RectangleGeometry(new Rect(0, 0, 8, 8))); gg.Children.Add(new RectangleGeometry(new Rect(8, 8, 8, 8)));
            d.Children.Add(new GeometryDrawing(Br(Color.FromRgb(82, 78, 69)), null, gg));
            var b = new DrawingBrush(d) { TileMode = TileMode.Tile, Viewport = new Rect(0, 0, 16, 16), ViewportUnits = BrushMappingMode.Absolute, Stretch = Stretch.None };
            b.Freeze(); _checker = b; return b;
        }

        /// <summary>
        /// Draws a translucent shadow offset by (3, 5) px behind the comp rectangle. A transparent
        /// comp then gets the checkerboard, or a flat dark fill when ShowChecker is off. An opaque
        /// comp gets no backdrop here.
        /// </summary>
        void PaintUnder(DrawingContext dc) {
            var c = Comp; if (c == null) return;
            var a = ToScreen(new Point(0, 0)); var b = ToScreen(new Point(c.Width, c.Height));
            var r = new Rect(a, b);
            dc.DrawRectangle(Br(Color.FromArgb(96, 0, 0, 0)), null, new Rect(r.X + 3, r.Y + 5, r.Width, r.Height));
            if (c.Transparent && ShowChecker) dc.DrawRectangle(Checker(), null, r);
            else if (c.Transparent) dc.DrawRectangle(Br(Color.FromRgb(32, 30, 24)), null, r);
        }
        void PaintOver(DrawingContext dc) {
            var c = Comp; if (c == null) return;
            var C = Theme.Current; var accent = C.Accent;
            var r0 = new Rect(ToScreen(new Point(0, 0)), ToScreen(new Point(c.Width, c.Height)));
            // Rounding the edges and offsetting by half a pixel centers the 1 px border on pixel
            // boundaries.
            dc.DrawRectangle(null, Pn(Color.FromArgb(80, 240, 236, 225), 1), new Rect(Math.Round(r0.X) - 0.5, Math.Round(r0.Y) - 0.5, Math.Round(r0.Width) + 1, Math.Round(r0.Height) + 1));
            if (Guides) {
                // title-safe / action-safe
                var g = Pn(Color.FromArgb(112, 111, 168, 201), 1);
                // Draws two centered inset rectangles at 90% and 80% of the frame size.
                foreach (var f in new[] { 0.9, 0.8 }) {
                    double w = r0.Width * f, h = r0.Height * f;
                    dc.DrawRectangle(null, g, new Rect(r0.X + (r0.Width - w) / 2, r0.Y + (r0.Height - h) / 2, w, h));
                }
                var cen = new Point(r0.X + r0.Width / 2, r0.Y + r0.Height / 2);
                dc.DrawLine(g, new Point(cen.X - 12, cen.Y), new Point(cen.X + 12, cen.Y));
                dc.DrawLine(g, new Point(cen.X, cen.Y - 12), new Point(cen.X, cen.Y + 12));
            }

            double time = _ed.Time;
            // Null layers have no content of their own, so each visible, active one gets a
            // square-and-cross marker at its world origin, drawn in the accent color when
            // selected.
            foreach (var l in c.Layers) {
                if (l.Kind != LayerKind.Null || !l.Visible || !l.IsActive(time)) continue;
                var wm = Renderer.WorldMatrix(c, l, time);
                var o = ToScreen(wm.Transform(new Point(0, 0)));
                var ncol = _ed.Selected.Contains(l.Id) ? accent : Color.FromArgb(160, 208, 200, 176);
                dc.DrawRectangle(null, Pn(ncol, 1.2), new Rect(o.X - 9, o.Y - 9, 18, 18));
                dc.DrawLine(Pn(ncol, 1), new Point(o.X - 13, o.Y), new Point(o.X + 13, o.Y));
                dc.DrawLine(Pn(ncol, 1), new Point(o.X, o.Y - 13), new Point(o.X, o.Y + 13));
            }
            // Each selected layer gets its motion path when MotionPaths is on. Blur layers get no
            // handles, and locked layers get only the non-editable frame.
            foreach (var sel in _ed.SelectedLayers) {
                var l = sel;
                if (MotionPaths) PaintMotionPath(dc, c, l);
                if (l.Kind != LayerKind.Blur) PaintHandles(dc, c, l, !l.Locked);
            }
            // drag UI
            if (_drag == VDrag.Create || _drag == VDrag.Marquee) {
                var sr = new Rect(_downScreen, _lastScreen);
                if (_drag == VDrag.Create && Tool == Tool.Ellipse) dc.DrawEllipse(null, Pn(accent, 1.2), new Point(sr.X + sr.Width / 2, sr.Y + sr.Height / 2), sr.Width / 2, sr.Height / 2);
                else dc.DrawRectangle(_drag == VDrag.Marquee ? Br(Color.FromArgb(32, accent.R, accent.G, accent.B)) : null, Pn(accent, 1), sr);
            }
            // Each pen segment is a cubic curve using the previous vertex's Out offset and the
            // next vertex's In offset. While no handle is being dragged, an extra segment follows
            // the cursor.
            if (_pen.Count > 0) {
                var g = new StreamGeometry();
                using (var gc = g.Open()) {
                    gc.BeginFigure(ToScreen(_pen[0].P), false, false);
                    for (int i = 1; i < _pen.Count; i++) { var a = _pen[i - 1]; var b = _pen[i]; gc.BezierTo(ToScreen(a.P + a.Out), ToScreen(b.P + b.In), ToScreen(b.P), true, false); }
                    if (_drag != VDrag.PenHandle) { var last = _pen[_pen.Count - 1]; gc.BezierTo(ToScreen(last.P + last.Out), _lastScreen, _lastScreen, true, false); }
                }
                dc.DrawGeometry(null, Pn(accent, 1.5), g);
                // Tangent handles are drawn only for vertices with a non-zero Out. The first
                // vertex is filled with the accent color as the point that closes the path.
                for (int i = 0; i < _pen.Count; i++) {
                    var p = ToScreen(_pen[i].P);
                    if (_pen[i].Out.Length > 0.01) {
                        Point o1 = ToScreen(_pen[i].P + _pen[i].Out), i1 = ToScreen(_pen[i].P + _pen[i].In);
                        dc.DrawLine(Pn(Color.FromArgb(160, accent.R,accent.G,accent.B),1), i1, o1);
                        dc.DrawEllipse(Br(C.Panel), Pn(accent, 1), o1, 3, 3);
                        dc.DrawEllipse(Br(C.Panel), Pn(accent, 1), i1, 3, 3);
                    }
                    dc.DrawRectangle(i == 0 ? Br(accent) : Br(Colors.White), Pn(accent, 1), new Rect(p.X - 3.5, p.Y - 3.5, 7, 7));
                }
            }
        }
        /// <summary>
        /// Needs an animated position with at least two keys. The position is sampled once per
        /// frame between the first and last key in layer-local time. Each sample maps through the
        /// parent matrix at the matching comp time (local time plus StartTime). The result is drawn
        /// as a polyline, a dot per sample and a square per key, filled when the key is selected.
        /// </summary>
        void PaintMotionPath(DrawingContext dc, Composition c, Layer l) {
            var pr = l.P("position");
            if (!pr.Animated || pr.Keys.Count < 2) return;
            var C = Theme.Current;
            double first = pr.Keys[0].Time, last = pr.Keys[pr.Keys.Count - 1].Time;
            double step = 1.0 / c.Fps;
            var dot = Br(Color.FromArgb(192, C.Accent.R, C.Accent.G, C.Accent.B));
            var sg = new StreamGeometry();
            using (var gc = sg.Open()) {
                bool first_pt = true;
                // The 1e-9 tolerance keeps the last key's time inside the loop despite rounding
                // error building up in t.
                for (double t = first; t <= last + 1e-9; t += step) {
                    var m = Renderer.ParentMatrix(c, l, t + l.StartTime);
                    var sp = ToScreen(m.Transform(pr.AtPoint(t)));
                    if (first_pt) { gc.BeginFigure(sp, false, false); first_pt = false; } else gc.LineTo(sp, true, false);
                }
            }
            dc.DrawGeometry(null, Pn(Color.FromArgb(112, C.Accent.R, C.Accent.G, C.Accent.B), 1), sg);
            for (double t = first; t <= last + 1e-9; t += step) {
                var m = Renderer.ParentMatrix(c, l, t + l.StartTime);
                var sp = ToScreen(m.Transform(pr.AtPoint(t)));
                dc.DrawEllipse(dot, null, sp, 1.4, 1.4);
            }
            foreach (var k in pr.Keys) {
                var m = Renderer.ParentMatrix(c, l, k.Time + l.StartTime);
                var sp = ToScreen(m.Transform(new Point(k.V[0], k.V[1])));
                dc.DrawRectangle(k.Selected ? Br(C.Accent) : Br(C.Panel), Pn(C.Accent, 1.2), new Rect(sp.X - 4, sp.Y - 4, 8, 8));
            }
        }

        /// <summary>Screen-space points for the 8 bbox handles, anchor and rotation handle.</summary>
        Point[] HandlePoints(Composition c, Layer l, out Point anchorScreen, out Point rotHandle) {
            double time = _ed.Time;
            var m = Renderer.WorldMatrix(c, l, time);
            var b = Renderer.ContentBounds(_ed.Project, l, l.LocalTime(time));
            var loc = new Point[] { b.TopLeft, new Point(b.X + b.Width/2, b.Y), b.TopRight, new Point(b.Right, b.Y + b.Height/2),
                b.BottomRight, new Point(b.X + b.Width/2, b.Bottom), b.BottomLeft, new Point(b.X, b.Y + b.Height/2) };
            var sc = new Point[8];
            for (int i = 0; i < 8; i++) sc[i] = ToScreen(m.Transform(loc[i]));
            anchorScreen = ToScreen(m.Transform(l.P("anchor").AtPoint(l.LocalTime(time))));
            // The rotate handle sits 26 px past the top-middle, along the bottom-to-top direction,
            // so it turns with the layer. A collapsed box falls back to straight up.
            var up = sc[1] - sc[5]; if (up.Length < 1e-6) up = new Vector(0, -1); else up.Normalize();
            rotHandle = sc[1] + up * 26;
            return sc;
        }
        /// <summary>
        /// The transformed bounding quad is drawn for any layer. Null layers and non-editable
        /// (locked) layers skip the rotate handle and the scale squares. The anchor gizmo is always
        /// drawn.
        /// </summary>
        void PaintHandles(DrawingContext dc, Composition c, Layer l, bool editable) {
            var C = Theme.Current;
            var sc = HandlePoints(c, l, out var a, out var rot);
            var frame = Pn(C.Accent, 1.2);
            var g = new StreamGeometry();
            using (var gc = g.Open()) { gc.BeginFigure(sc[0], false, true); gc.LineTo(sc[2],true,false); gc.LineTo(sc[4],true,false); gc.LineTo(sc[6],true,false); }
            dc.DrawGeometry(null, frame, g);
            if (l.Kind != LayerKind.Null) {
                if (editable) {
                    dc.DrawLine(Pn(Color.FromArgb(144, C.Accent.R, C.Accent.G, C.Accent.B), 1), sc[1], rot);
                    dc.DrawEllipse(Br(C.Panel), frame, rot, 4.5, 4.5);
                    // When the box's diagonal is under 70 px, only the four corner squares are
                    // drawn, which keeps a small layer clickable.
                    bool tiny = (sc[0] - sc[4]).Length < 70;
                    for (int i = 0; i < 8; i++) {
                        if (tiny && i % 2 == 1) continue;
                        dc.DrawRectangle(Br(Colors.White), frame, new Rect(sc[i].X - 3.5, sc[i].Y - 3.5, 7, 7));
                    }
                }
            }
            // anchor gizmo
            dc.DrawEllipse(null, Pn(Colors.White, 2.5), a, 5, 5); dc.DrawEllipse(null, Pn(C.Accent, 1.2), a, 5, 5);
            dc.DrawLine(Pn(C.Accent, 1), new Point(a.X - 9, a.Y), new Point(a.X + 9, a.Y));
            dc.DrawLine(Pn(C.Accent, 1), new Point(a.X, a.Y - 9), new Point(a.X, a.Y + 9));
        }

        // ========= hit testing =========
        public Layer HitLayer(Point comp) {
            var c = Comp; double time = _ed.Time;
            bool anySolo = Renderer.AnySolo(c);
            foreach (var l in c.Layers) {
                if (!l.Visible || l.Locked || !l.IsActive(time) || l.Kind == LayerKind.Blur) continue;
                if (anySolo && !l.Solo) continue;
                var m = Renderer.WorldMatrix(c, l, time);
                // A non-invertible world matrix, such as one with zero scale, cannot map the point
                // back, so that layer is skipped.
                if (!m.HasInverse) continue;
                if (l.Kind == LayerKind.Null) {
                    var o = m.Transform(new Point(0, 0));
                    if ((o - comp).Length * Zoom < 12) return l;
                    continue;
                }
                var inv = m; inv.Invert();
                var lp = inv.Transform(comp);
                if (Renderer.ContentBounds(_ed.Project, l, l.LocalTime(time)).Contains(lp)) return l;
            }
            return null;
        }

        // ========= input =========
        enum VDrag { None, Move, Scale, Rotate, Pan, Create, Marquee, PenHandle, PathKey }
        VDrag _drag = VDrag.None;
        /// <summary>
        /// Setting this also switches to the hand cursor, as the Hand tool does, and clearing it
        /// restores the default cursor.
        /// </summary>
        public bool SpaceHeld { get => _spaceDown; set { _spaceDown = value; Cursor = value ? Cursors.Hand : null; } }
        bool _spaceDown;
        Point _downScreen, _lastScreen;
        int _handle;
        /// <summary>
        /// _orig holds each dragged layer's starting value captured at press time: its position,
        /// scale or rotation depending on the mode, or a keyframe's value. _origParentInv holds the
        /// inverted parent matrices that turn comp-space deltas into parent-space deltas.
        /// </summary>
        readonly Dictionary<Layer, double[]> _orig = new Dictionary<Layer, double[]>();
        readonly Dictionary<Layer, Matrix> _origParentInv = new Dictionary<Layer, Matrix>();
        /// <summary>
        /// Used by scale drags to work in the layer's original local space.
        /// </summary>
        Matrix _origWorldInv;
        /// <summary>
        /// During a pan, _origAnchor instead holds the starting PanX and PanY.
        /// </summary>
        Point _origAnchor, _origHandleLocal;
        double _origRot;
        /// <summary>
        /// The anchor's screen position at press time, which is the pivot for rotation angles.
        /// </summary>
        Point _anchorScreen0;
        /// <summary>
        /// Becomes true once the pointer is more than 2 px from the press point. Transform drags
        /// commit only after that.
        /// </summary>
        bool _moved;
        /// <summary>
        /// Vertices of the path being drawn with the Pen tool, in comp coordinates.
        /// </summary>
        readonly List<PathVertex> _pen = new List<PathVertex>();
        Keyframe _pathKey;
        Layer _pathLayer;

        /// <summary>
        /// Each wheel step multiplies or divides the target zoom by 1.18 about the cursor, for
        /// example 1.0 → 1.18 → 1.39. Building on _tz lets fast scrolling add up before the easing
        /// catches up.
        /// </summary>
        protected override void OnMouseWheel(MouseWheelEventArgs e) {
            var p = e.GetPosition(this);
            FitMode = false;
            ZoomAt(_tz * (e.Delta > 0 ? 1.18 : 1 / 1.18), p, true);
            e.Handled = true;
        }
        protected override void OnMouseDown(MouseButtonEventArgs e) {
            Focus();
            var c = Comp; if (c == null) return;
            var sp = e.GetPosition(this);
            _downScreen = _lastScreen = sp; _moved = false;
            // The middle button, or the left button with the Hand tool or space held, pans
            // whatever tool is active.
            if (e.ChangedButton == MouseButton.Middle || (e.ChangedButton == MouseButton.Left && (Tool == Tool.Hand || _spaceDown))) {
                _drag = VDrag.Pan; _orig.Clear(); _origRot = PanX; _origAnchor = new Point(PanX, PanY);
                CaptureMouse(); e.Handled = true; return;
            }
            if (e.ChangedButton != MouseButton.Left) return;
            var cp = ToComp(sp);
            switch (Tool) {
                case Tool.Rect: case Tool.Ellipse: case Tool.Polygon: case Tool.Star:
                    _drag = VDrag.Create; CaptureMouse(); e.Handled = true; return;
                case Tool.Text: {
                    // The Text tool creates a text layer at the rounded click point and commits at
                    // once. No drag follows.
                    var l = _ed.NewLayer(LayerKind.Text, "Your text"); l.Text = "Your text"; var pr = l.P("position"); pr.Value = new double[] { Math.Round(cp.X), Math.Round(cp.Y) };
                    _ed.Commit("New text layer");
                    if (TextCreated != null) TextCreated(l);
                    e.Handled = true; return;
                }
                case Tool.Pen:
                    PenDown(cp, e.ClickCount); e.Handled = true; return;
            }
            // Select tool
            // per selected layer: a motion-path keyframe under the cursor is grabbed for dragging, then the rotate and scale handles
            foreach (var ml in _ed.SelectedLayers) {
                if (ml.Locked || ml.Kind == LayerKind.Blur) continue;
                // A keyframe within 6 screen px of the press is grabbed. The parent matrix at that
                // key's own time is inverted, so later deltas land in the right space.
                var mpr = ml.P("position");
                if (MotionPaths && mpr.Animated) {
                    foreach (var k in mpr.Keys) {
                        var km = Renderer.ParentMatrix(c, ml, k.Time + ml.StartTime);
                        var ksp = ToScreen(km.Transform(new Point(k.V[0], k.V[1])));
                        if ((ksp - sp).Length >= 6) continue;
                        _pathKey = k; _pathLayer = ml;
                        _orig.Clear(); _orig[ml] = (double[])k.V.Clone();
                        _origParentInv.Clear(); var inv2 = km; if (inv2.HasInverse) inv2.Invert(); _origParentInv[ml] = inv2;
                        _ed.ClearKeySelection(); k.Selected = true;
                        _drag = VDrag.PathKey; CaptureMouse(); _over.InvalidateVisual();
                        e.Handled = true; return;
                    }
                }
                // The rotate handle, within 8 px, is tested before the eight scale handles, within
                // 7 px, so rotation wins where they overlap. Null layers get neither.
                if (ml.Kind != LayerKind.Null) {
                    var sc = HandlePoints(c, ml, out var anchSc, out var rotSc);
                    // rotate
                    if ((rotSc - sp).Length < 8) { BeginTransform(ml, VDrag.Rotate, -1, anchSc); CaptureMouse(); e.Handled = true; return; }
                    // scale handles
                    for (int i = 0; i < 8; i++) if ((sc[i] - sp).Length < 7) { BeginTransform(ml, VDrag.Scale, i, anchSc); CaptureMouse(); e.Handled = true; return; }
                }
            }
            var l2 = HitLayer(cp);
            // Either Control or Shift counts as the modifier here.
            bool shift = (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0;
            if (l2 != null) {
                // A double-click opens a precomp, or selects a text layer alone and hands it to
                // TextCreated.
                if (e.ClickCount == 2 && l2.Kind == LayerKind.Precomp && OpenPrecomp != null) { OpenPrecomp(l2); e.Handled = true; return; }
                if (e.ClickCount == 2 && l2.Kind == LayerKind.Text && TextCreated != null) { _ed.Select(l2, false); TextCreated(l2); e.Handled = true; return; }
                // Clicking a layer that is already selected keeps the multi-selection, so the
                // whole group moves. With a modifier the selection changes first, and the move
                // starts only if the layer is still selected.
                if (!_ed.Selected.Contains(l2.Id) || shift) _ed.Select(l2, shift);
                if (_ed.Selected.Contains(l2.Id)) { BeginMove(); CaptureMouse(); }
            } else {
                // Clicking empty space clears the selection unless a modifier is held, and then
                // starts a marquee.
                if (!shift) _ed.Select(null, false);
                _drag = VDrag.Marquee; CaptureMouse();
            }
            e.Handled = true;
        }
        /// <summary>
        /// Captures each unlocked selected layer's position at the current local time and its
        /// inverted parent matrix. Locked layers stay out of _orig, so the move leaves them alone.
        /// </summary>
        void BeginMove() {
            var c = Comp; _drag = VDrag.Move;
            _orig.Clear(); _origParentInv.Clear();
            foreach (var l in _ed.SelectedLayers) {
                if (l.Locked) continue;
                _orig[l] = (double[])l.P("position").At(l.LocalTime(_ed.Time)).Clone();
                var pi = Renderer.ParentMatrix(c, l, _ed.Time); if (pi.HasInverse) pi.Invert();
                _origParentInv[l] = pi;
            }
        }
        /// <summary>
        /// Captures one layer's rotation or scale, its inverted world matrix, its anchor and, for a
        /// scale handle, that handle's local position. _origRot takes the first component, which is
        /// the angle when rotating.
        /// </summary>
        void BeginTransform(Layer l, VDrag mode, int handle, Point anchorScreen) {
            var c = Comp; _drag = mode; _handle = handle; _orig.Clear();
            double time = _ed.Time, lt = l.LocalTime(time);
            _orig[l] = (double[])(mode == VDrag.Rotate ? l.P("rotation") : l.P("scale")).At(lt).Clone();
            var wm = Renderer.WorldMatrix(c, l, time); if (wm.HasInverse) wm.Invert();
            _origWorldInv = wm;
            _origAnchor = l.P("anchor").AtPoint(lt);
            var b = Renderer.ContentBounds(_ed.Project, l, lt);
            var loc = new Point[] { b.TopLeft, new Point(b.X + b.Width/2, b.Y), b.TopRight, new Point(b.Right, b.Y + b.Height/2),
                b.BottomRight, new Point(b.X + b.Width/2, b.Bottom), b.BottomLeft, new Point(b.X, b.Y + b.Height/2) };
            if (handle >= 0) _origHandleLocal = loc[handle];
            _anchorScreen0 = anchorScreen;
            _origRot = _orig[l][0];
        }
        protected override void OnMouseMove(MouseEventArgs e) {
            var sp = e.GetPosition(this);
            _lastScreen = sp;
            // With no drag active, the handler only repaints the pen's following segment and
            // updates the cursor.
            if (_drag == VDrag.None) {
                if (Tool == Tool.Pen && _pen.Count > 0) _over.InvalidateVisual();
                UpdateCursor(sp); return;
            }
            if ((sp - _downScreen).Length > 2) _moved = true;
            var c = Comp; bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            switch (_drag) {
                case VDrag.Pan:
                    FitMode = false;
                    // Pan adds the total offset from the press to the starting pan, so no error
                    // builds up over many moves.
                    SetView(_tz, _origAnchor.X + sp.X - _downScreen.X, _origAnchor.Y + sp.Y - _downScreen.Y, false);
                    break;
                case VDrag.Move: {
                    // Dividing the screen delta by Zoom gives the comp-space delta. Dragging 50 px
                    // at zoom 0.5 moves 100 units. Shift keeps only the larger axis.
                    // Matrix.Transform on a Vector ignores translation, so only the parent's
                    // rotation and scale apply.
                    var dc = (sp - _downScreen) / Zoom;
                    if (shift) { if (Math.Abs(dc.X) > Math.Abs(dc.Y)) dc.Y = 0; else dc.X = 0; }
                    foreach (var kv in _orig) {
                        var pinv = _origParentInv[kv.Key];
                        var dl = pinv.Transform(dc);
                        _ed.SetValue(kv.Key, kv.Key.P("position"), new double[] { kv.Value[0] + dl.X, kv.Value[1] + dl.Y });
                    }
                    _ed.Raise(Change.Values); break;
                }
                case VDrag.PathKey: {
                    // dragging a motion-path keyframe edits that keyframe's value, in the layer's parent space
                    var dc = (sp - _downScreen) / Zoom;
                    var pinv = _origParentInv[_pathLayer]; var dl = pinv.Transform(dc);
                    var orig = _orig[_pathLayer];
                    // The keyframe's value is replaced directly rather than set through SetValue.
                    _pathKey.V = new double[] { orig[0] + dl.X, orig[1] + dl.Y };
                    _ed.Raise(Change.Values); break;
                }
                case VDrag.Scale: {
                    foreach (var kv in _orig) {
                        // The cursor is mapped into the layer's original local space. Each axis
                        // factor is the cursor's distance from the anchor divided by the grabbed
                        // handle's distance. A handle 100 units right of the anchor with the
                        // cursor at 150 gives nx = 1.5. Edge handles lock the other axis. Corners
                        // scale uniformly by the factor with the larger magnitude unless Shift is
                        // held. Results multiply the original scale and are rounded to two
                        // decimals.
                        var cur = _origWorldInv.Transform(ToComp(sp));
                        double dx0 = _origHandleLocal.X - _origAnchor.X, dy0 = _origHandleLocal.Y - _origAnchor.Y;
                        double nx = Math.Abs(dx0) > 1e-6 ? (cur.X - _origAnchor.X) / dx0 : 1;
                        double ny = Math.Abs(dy0) > 1e-6 ? (cur.Y - _origAnchor.Y) / dy0 : 1;
                        bool corner = _handle % 2 == 0;
                        if (_handle == 1 || _handle == 5) nx = 1; if (_handle == 3 || _handle == 7) ny = 1;
                        if (corner && !shift) { double u = Math.Abs(nx) > Math.Abs(ny) ? nx : ny; nx = ny = u; }
                        _ed.SetValue(kv.Key, kv.Key.P("scale"), new double[] { Math.Round(kv.Value[0] * nx, 2), Math.Round(kv.Value[1] * ny, 2) });
                    }
                    _ed.Raise(Change.Values); break;
                }
                case VDrag.Rotate: {
                    // The angle swept around the anchor's screen position, from press to now, is
                    // wrapped into ±180° and added to the original rotation. Shift snaps to 15°
                    // steps, so 37 becomes 30.
                    double a0 = Math.Atan2(_downScreen.Y - _anchorScreen0.Y, _downScreen.X - _anchorScreen0.X);
                    double a1 = Math.Atan2(sp.Y - _anchorScreen0.Y, sp.X - _anchorScreen0.X);
                    double deg = (a1 - a0) * 180 / Math.PI; if (deg > 180) deg -= 360; if (deg < -180) deg += 360;
                    foreach (var kv in _orig) {
                        double nv = _origRot + deg;
                        if (shift) nv = Math.Round(nv / 15) * 15;
                        _ed.SetValue(kv.Key, kv.Key.P("rotation"), new double[] { Math.Round(nv, 2) });
                    }
                    _ed.Raise(Change.Values); break;
                }
                case VDrag.PenHandle: {
                    // Dragging sets symmetric tangents: Out points at the cursor and In is its
                    // mirror.
                    var last = _pen[_pen.Count - 1];
                    var d = ToComp(sp) - last.P;
                    last.Out = d; last.In = -d;
                    _over.InvalidateVisual(); break;
                }
                case VDrag.Create:
                    // Shift makes the drag rectangle square by extending both axes to the larger
                    // extent, keeping the direction of the drag.
                    if (shift) { double s = Math.Max(Math.Abs(sp.X - _downScreen.X), Math.Abs(sp.Y - _downScreen.Y)); _lastScreen = new Point(_downScreen.X + Math.Sign(sp.X - _downScreen.X) * s, _downScreen.Y + Math.Sign(sp.Y - _downScreen.Y) * s); }
                    _over.InvalidateVisual(); break;
                case VDrag.Marquee: _over.InvalidateVisual(); break;
            }
        }
        /// <summary>
        /// Outside the Select tool, the cursor depends only on the tool. With Select, a handle's
        /// direction from the anchor is folded into 0–180° and bucketed at 22.5°, 67.5°, 112.5° and
        /// 157.5° to pick a resize cursor. Over a layer body the move cursor shows, and elsewhere
        /// the default.
        /// </summary>
        void UpdateCursor(Point pt) {
            if (_spaceDown || Tool == Tool.Hand) { Cursor = Cursors.Hand; return; }
            if (Tool == Tool.Text) { Cursor = Cursors.IBeam; return; }
            if (Tool != Tool.Select) { Cursor = Cursors.Cross; return; }
            var c = Comp; if (c == null) return;
            foreach (var sel in _ed.SelectedLayers) {
                if (sel.Locked || sel.Kind == LayerKind.Null || sel.Kind == LayerKind.Blur) continue;
                var sc = HandlePoints(c, sel, out var anchSc, out var rotSc);
                if ((rotSc - pt).Length < 8) { Cursor = Cursors.Hand; return; }
                for (int i = 0; i < 8; i++) {
                    if ((sc[i] - pt).Length < 7) {
                        var d = sc[i] - anchSc;
                        double ang = Math.Abs(Math.Atan2(d.Y, d.X) * 180 / Math.PI) % 180;
                        Cursor = ang < 22.5 || ang > 157.5 ? Cursors.SizeWE : ang < 67.5 ? Cursors.SizeNWSE : ang < 112.5 ? Cursors.SizeNS : Cursors.SizeNESW;
                        // A diagonal whose x and y offsets have opposite signs takes the NE–SW
                        // cursor.
                        if (Math.Sign(d.X) != Math.Sign(d.Y) && ang >= 22.5 && ang < 67.5) Cursor = Cursors.SizeNESW;
                        return;
                    }
                }
            }
            Cursor = HitLayer(ToComp(pt)) != null ? Cursors.SizeAll : null;
        }
        protected override void OnMouseUp(MouseButtonEventArgs e) {
            // The drag state and mouse capture are reset first, then the mode that was active
            // decides how to finish.
            var drag = _drag; if (drag == VDrag.None) return;
            _drag = VDrag.None; ReleaseMouseCapture();
            var c = Comp;
            switch (drag) {
                case VDrag.Move: if (_moved) _ed.Commit("Move"); break;
                case VDrag.Scale: if (_moved) _ed.Commit("Scale"); break;
                case VDrag.Rotate: if (_moved) _ed.Commit("Rotate"); break;
                // A click on a path keyframe that never moved only raises a value change, so the
                // new key selection shows.
                case VDrag.PathKey: if (_moved) _ed.Commit("Move path keyframe"); else _ed.Raise(Change.Values); break;
                case VDrag.Pan: if (Resolution > 1) _dirty = true; break;
                case VDrag.PenHandle: _over.InvalidateVisual(); break;
                case VDrag.Marquee: {
                    // The marquee is a comp-space rectangle, ignored if it spans 2 units or less
                    // on both axes. A layer is hit when the axis-aligned box of its transformed
                    // bounds intersects it. Shift adds the existing selection to the hits.
                    var r = new Rect(ToComp(_downScreen), ToComp(_lastScreen));
                    if (r.Width > 2 || r.Height > 2) {
                        var hits = new List<Layer>();
                        foreach (var l in c.Layers) {
                            if (l.Locked || !l.Visible || !l.IsActive(_ed.Time) || l.Kind == LayerKind.Blur) continue;
                            var mm = Renderer.WorldMatrix(c, l, _ed.Time);
                            var b = Renderer.ContentBounds(_ed.Project, l, l.LocalTime(_ed.Time));
                            var sr = Rect.Transform(b, mm);
                            if (sr.IntersectsWith(r)) hits.Add(l);
                        }
                        if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) hits.AddRange(_ed.SelectedLayers);
                        _ed.SelectOnly(hits);
                    }
                    _over.InvalidateVisual(); break;
                }
                case VDrag.Create: {
                    var r = new Rect(ToComp(_downScreen), ToComp(_lastScreen));
                    // A click or a drag under 4 screen px on both axes creates a 300x300 shape
                    // centered on the click. Otherwise the drag rectangle sets the size and center
                    // position, rounded.
                    if (r.Width < 4 / Zoom && r.Height < 4 / Zoom) { var p = ToComp(_downScreen); r = new Rect(p.X - 150, p.Y - 150, 300, 300); }
                    var kind = Tool == Tool.Ellipse ? ShapeKind.Ellipse : Tool == Tool.Polygon ? ShapeKind.Polygon : Tool == Tool.Star ? ShapeKind.Star : ShapeKind.Rectangle;
                    // Points is set to 6 for polygons and 5 for every other kind.
                    var l = _ed.NewLayer(LayerKind.Shape, kind == ShapeKind.Rectangle ? "Rectangle" : kind.ToString()); l.Shape = kind; l.Points = kind == ShapeKind.Polygon ? 6 : 5;
                    l.P("size").Value = new double[] { Math.Round(r.Width), Math.Round(r.Height) }; l.P("position").Value = new double[] { Math.Round(r.X + r.Width / 2), Math.Round(r.Y + r.Height / 2) };
                    _ed.Commit("New shape layer"); _over.InvalidateVisual();
                    break;
                }
            }
        }

        // ========= pen =========
        void PenDown(Point cp, int clicks) {
            if (_pen.Count >= 2 && (ToScreen(_pen[0].P) - ToScreen(cp)).Length < 9) { FinishPen(true); return; }
            if (clicks == 2 && _pen.Count >= 2) { FinishPen(false); return; }
            _pen.Add(new PathVertex(cp)); _drag = VDrag.PenHandle; CaptureMouse(); _over.InvalidateVisual();
        }
        public bool PenActive => _pen.Count > 0;
        public void CancelPen() { _pen.Clear(); _over.InvalidateVisual(); }
        /// <summary>
        /// A path with fewer than two vertices is discarded. The vertices are re-expressed relative
        /// to the rounded center of the path geometry's bounds, which becomes the layer's position,
        /// so the shape stays where it was drawn. Closed paths are filled, and open ones get stroke
        /// width 10.
        /// </summary>
        public void FinishPen(bool closed) {
            if (_pen.Count < 2) { CancelPen(); return; }
            // bounding box
            var g = Motion.Renderer.PathGeometryOf(_pen, closed);
            var b = g.Bounds;
            var center = new Point(Math.Round(b.X + b.Width / 2), Math.Round(b.Y + b.Height / 2));
            var l = _ed.NewLayer(LayerKind.Shape, "Path"); l.Shape = ShapeKind.Path; l.PathClosed = closed;
            foreach (var v in _pen) l.Path.Add(new PathVertex(new Point(v.P.X - center.X, v.P.Y - center.Y), v.In, v.Out));
            l.P("position").Value = new double[] { center.X, center.Y };
            l.FillOn = closed; l.StrokeOn = true;
            if (!closed) l.P("strokewidth").Value = new double[] { 10 };
            _pen.Clear(); _ed.Commit("Draw path");
        }

        /// <summary>
        /// Turns the comp-space delta into each unlocked selected layer's parent space and offsets
        /// its position at the current local time. It commits once, only if at least one layer
        /// moved.
        /// </summary>
        public void Nudge(double dx, double dy) {
            var c = Comp; bool any = false;
            foreach (var l in _ed.SelectedLayers) {
                if (l.Locked) continue;
                var pinv = Renderer.ParentMatrix(c, l, _ed.Time); if (pinv.HasInverse) pinv.Invert();
                var d = pinv.Transform(new Vector(dx, dy));
                var pr = l.P("position"); var v = pr.At(l.LocalTime(_ed.Time));
                _ed.SetValue(l, pr, new double[] { v[0] + d.X, v[1] + d.Y }); any = true;
            }
            if (any) _ed.Commit("Nudge");
        }
        /// <summary>
        /// Renders the editor's current time at the composition's full pixel size, independent of
        /// the view's zoom and Resolution.
        /// </summary>
        public BitmapSource Snapshot() {
            var c = Comp; return Renderer.RenderFrame(_ed.Project, c, _ed.Time, c.Width, c.Height);
        }

    }
}
