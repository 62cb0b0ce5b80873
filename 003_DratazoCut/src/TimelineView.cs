/*
 * Draws and edits a track timeline as a WPF grid, with a timecode corner and ruler on top, track
 * headers on the left, clip lanes in the middle, and scroll bars along the right and bottom. Three
 * DrawHost surfaces have Paint delegates that read the Project each time Redraw invalidates them.
 * A per-frame Rendering handler eases zoom, horizontal scroll and per-clip geometry toward their
 * targets in the _vis table. Mouse input is a state machine in _mode: a press records the hit zone
 * and an _orig snapshot, moving past a dead zone picks move, trim, fade or volume, and release
 * commits through W.Checkpoint and W.Commit. A lost mouse capture rolls trim, fade and volume
 * drags back to the snapshot, and dragged media, files, transitions and titles show a ghost on the
 * overlay until dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Dratazo.Common;

namespace Dratazo.Cut
{
    /// <summary>Timeline: video stack on top, audio below.</summary>
    public class TimelineView : Grid
    {
        /// <summary>
        /// Lane heights in pixels per track kind. SectionGap is a single spacer inserted before the
        /// first audio track, both in TrackTop and in BuildHeaders, so each lane lines up with its
        /// header.
        /// </summary>
        public const double VideoH = 60;
        public const double AudioH = 46;
        public const double SectionGap = 8;
        /// <summary>
        /// Width of the header column; the header stack is set one pixel narrower so the column's
        /// right border stays visible.
        /// </summary>
        public const double HeaderW = 150;

        private readonly CutWindow W;

        /// <summary>
        /// _lanes paints the clips and takes the mouse. _over sits above it with hit testing off
        /// and carries snap guides, the marquee, the razor line and the drop ghost, so it can
        /// repaint without repainting the clips.
        /// </summary>
        readonly DrawHost _ruler = new DrawHost();
        readonly DrawHost _lanes = new DrawHost();
        readonly DrawHost _over = new DrawHost();
        /// <summary>
        /// The playhead line and triangle are positioned with Canvas.Left rather than painted, so
        /// moving the playhead never forces the lanes or ruler to repaint.
        /// </summary>
        readonly Canvas _playLayer = new Canvas { IsHitTestVisible = false, ClipToBounds = true };
        readonly Border _playLine = new Border { Width = 2, IsHitTestVisible = false };
        readonly Path _playHead = new Path { IsHitTestVisible = false };
        readonly Canvas _rulerLayer = new Canvas { IsHitTestVisible = false, ClipToBounds = true };
        readonly Canvas _headerCanvas = new Canvas { ClipToBounds = true };
        readonly StackPanel _headers = new StackPanel();
        readonly ScrollBar _hbar = new ScrollBar { Orientation = Orientation.Horizontal };
        readonly ScrollBar _vbar = new ScrollBar { Orientation = Orientation.Vertical };
        readonly Grid _laneGrid = new Grid { ClipToBounds = true };
        /// <summary>
        /// Pps is the current pixels per second and is eased toward _ppsTarget by OnFrame. ScrollX
        /// is eased toward _scrollTarget in the same way, while ScrollY is applied at once.
        /// </summary>
        public double Pps = VideoH;   // interpolated
        public double ScrollX;        // interpolated
        public double ScrollY;
        double _ppsTarget = VideoH;
        double _scrollTarget;
        /// <summary>
        /// While a zoom eases, OnFrame keeps the time _zoomAnchorT under the pixel _zoomAnchorX. A
        /// value of -1 means there is no anchor and the scroll eases on its own.
        /// </summary>
        double _zoomAnchorT = -1, _zoomAnchorX;
        bool _animating;
        TimeSpan _lastFrame;
        public CutTool Tool = CutTool.Select;
        public bool Snapping = true;
        public bool LinkedSelection = true;
        public event Action ToolChanged;
        Project P { get { return W.P; } }

        /// <summary>Per-clip interpolated geometry. Instant by default; smoothed for ripple shifts
        /// and insert/delete/split so positions glide instead of snapping.</summary>
        class Vis
        {
            /// <summary>
            /// S and D are the eased start and duration in seconds, Y is the eased track top before
            /// vertical scroll is subtracted, and A is opacity from 0 to 1.
            /// </summary>
            public double S, D, Y, A = 1;
            public bool Dying;
            public Clip Ghost;
            public Track GhostTrack;
        }
        /// <summary>
        /// Keyed by clip Id, so an entry outlives its clip while it fades as Dying. _instant holds
        /// Ids that the next SyncVis snaps straight to their model geometry.
        /// </summary>
        readonly Dictionary<string, Vis> _vis = new Dictionary<string, Vis>();
        readonly HashSet<string> _instant = new HashSet<string>();

        /// <summary>
        /// Pending is a press on a clip that has not yet moved 4 pixels; Seek is a scrub on the
        /// ruler and does not belong to the lanes.
        /// </summary>
        enum Mode { None, Seek, Move, TrimL, TrimR, FadeIn, FadeOut, Volume, Marquee, Pending }
        Mode _mode;
        Point _down;
        Clip _hitClip;
        Track _hitTrack;
        List<Clip> _group = new List<Clip>();
        /// <summary>
        /// Snapshot taken at press, stored per clip in the order Start, Duration, In, FadeIn,
        /// FadeOut, Volume. Trim limits and CancelDrag read it by these indexes.
        /// </summary>
        Dictionary<Clip, double[]> _orig = new Dictionary<Clip, double[]>();
        /// <summary>
        /// The proposed time offset and same-kind track offset of a Move. They only change the
        /// drawing until OnUp applies them to the clips.
        /// </summary>
        double _dragDt;
        int _dragDTrack;
        /// <summary>
        /// Time of the dashed snap guide, or -1 for none; _razorT and _ghostT use -1 the same way.
        /// </summary>
        double _snapAt = -1;
        Rect _marquee;
        double _razorT = -1;
        Clip _hover;
        /// <summary>
        /// True once a non-move drag has taken a checkpoint, so CancelDrag knows to drop it again.
        /// </summary>
        bool _checkpointed;
        double _ghostT = -1, _ghostDur;
        Track _ghostTrack, _ghostTrack2;
        /// <summary>
        /// Selection kept when a marquee starts with Ctrl or Shift held; each mouse move rebuilds
        /// the selection as this base plus the clips the rectangle touches.
        /// </summary>
        HashSet<string> _marqueeBase;
        readonly TextBlock _cornerText;

        public TimelineView(CutWindow w)
        {
            W = w;
            Palette p = Theme.Current;
            Background = Theme.B(p.Canvas);
            // Three columns (headers, lanes, vertical bar) and three rows (30 px ruler, lanes,
            // horizontal bar).
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(HeaderW) });
            ColumnDefinitions.Add(new ColumnDefinition());
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(30) });
            RowDefinitions.Add(new RowDefinition());
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // corner + ruler
            var corner = new Border { Background = Theme.B(p.Window), BorderBrush = Theme.B(p.Border), BorderThickness = new Thickness(0, 0, 1, 1) };
            _cornerText = Theme.Text("00:00:00:00", 12.5, Theme.B(p.Text));
            _cornerText.FontFamily = new FontFamily("Consolas");
            _cornerText.Margin = new Thickness(12, 0, 0, 0);
            corner.Child = _cornerText;
            Children.Add(corner);
            var rulerWrap = new Grid { ClipToBounds = true, Background = Theme.B(p.Window) };
            rulerWrap.Children.Add(_ruler);
            rulerWrap.Children.Add(_rulerLayer);
            // The triangle lives in the ruler's clipped layer, so it scrolls with the ruler while
            // _playLine runs down the lanes.
            _rulerLayer.Children.Add(_playHead);   // playhead triangle stays with ruler
            Grid.SetColumn(rulerWrap, 1);
            Children.Add(rulerWrap);

            _ruler.Paint = PaintRuler;
            _ruler.Cursor = Cursors.Hand;
            // A press seeks straight to the pointer time without snapping; capturing the mouse
            // keeps the moves coming while the pointer leaves the ruler.
            _ruler.MouseLeftButtonDown += (s, e) =>
            {
                _mode = Mode.Seek;
                _ruler.CaptureMouse();
                W.Seek(TimeAt(e.GetPosition(_ruler).X), true);
                e.Handled = true;
            };
            _ruler.MouseMove += (s, e) =>
            {
                if (_mode == Mode.Seek && e.LeftButton == MouseButtonState.Pressed)
                {
                    double t = TimeAt(e.GetPosition(_ruler).X);
                    // forSeek is true here, so the playhead is left out of the snap points;
                    // otherwise the scrub would snap to its own position. Holding LeftShift
                    // bypasses snapping.
                    if (Snapping && !Keyboard.IsKeyDown(Key.LeftShift)) t = SnapTime(t, null, true);
                    W.Seek(t, true);
                }
            };
            _ruler.MouseLeftButtonUp += (s, e) =>
            {
                // Only a scrub that this ruler started is ended here.
                if (_mode == Mode.Seek) { _mode = Mode.None; _ruler.ReleaseMouseCapture(); W.ScrubEnded(); }
            };

            // headers
            _headerCanvas.Background = Theme.B(p.Window);
            _headerCanvas.Children.Add(_headers);
            _headers.Width = HeaderW - 1;
            var hwrap = new Border { BorderBrush = Theme.B(p.Border), BorderThickness = new Thickness(0, 0, 1, 0), Child = _headerCanvas };
            Grid.SetRow(hwrap, 1);
            Children.Add(hwrap);

            // lanes
            _laneGrid.Children.Add(_lanes);
            _laneGrid.Children.Add(_over);
            _laneGrid.Children.Add(_playLayer);
            _playLayer.Children.Add(_playLine);
            // The overlay must not take hits, or it would swallow every press meant for _lanes
            // underneath.
            _over.IsHitTestVisible = false;
            _over.Paint = PaintOverlay;
            _lanes.Paint = PaintLanes;
            // Focusable so OnDown can move keyboard focus to the lanes; AllowDrop enables the drag
            // handlers below.
            _lanes.Focusable = true;
            _lanes.AllowDrop = true;
            Grid.SetRow(_laneGrid, 1);
            Grid.SetColumn(_laneGrid, 1);
            Children.Add(_laneGrid);
            _playLine.Background = Theme.B(p.Accent);
            _playHead.Fill = Theme.B(p.Accent);
            // A downward-pointing pentagon centred on x = 0, so setting Canvas.Left to the
            // playhead x centres it on the line.
            _playHead.Data = Geometry.Parse("M -6,8 L 6,8 L 6,20 L 0,28 L -6,20 Z");

            // scrollbars
            _vbar.Minimum = 0; Grid.SetRow(_vbar, 1); Grid.SetColumn(_vbar, 2);
            Children.Add(_vbar);
            _hbar.Minimum = 0; Grid.SetRow(_hbar, 2); Grid.SetColumn(_hbar, 1);
            Children.Add(_hbar);
            // Dragging the bar sets both the current scroll and its target, so the thumb moves
            // without easing.
            _hbar.Scroll += (s, e) => { ScrollX = _scrollTarget = _hbar.Value; Redraw(); };
            // Vertical scroll also shifts the header stack so headers stay level with their lanes.
            _vbar.Scroll += (s, e) => { ScrollY = _vbar.Value; LayoutHeaders(); Redraw(); };

            // interaction
            _lanes.MouseLeftButtonDown += OnDown;
            _lanes.MouseMove += OnMove;
            _lanes.MouseLeftButtonUp += OnUp;
            _lanes.MouseRightButtonUp += OnRightClick;
            _lanes.MouseLeave += (s, e) => { if (_hover != null || _razorT >= 0) { _hover = null; _razorT = -1; Redraw(); } };
            _lanes.DragEnter += OnDragOver;
            _lanes.DragOver += OnDragOver;
            _lanes.DragLeave += (s, e) => { _ghostT = -1; _over.InvalidateVisual(); };
            _lanes.Drop += OnDrop;
            // Losing capture mid-drag cancels it. OnUp sets _mode to None before releasing
            // capture, so a normal release does not land here and undo its own edit.
            _lanes.LostMouseCapture += (s, e) => { if (_mode != Mode.None && _mode != Mode.Seek) CancelDrag(); };
            PreviewMouseWheel += OnWheel;
            SizeChanged += (s, e) => { UpdateScrollBars(); UpdatePlayhead(); Redraw(); };
            MediaCache.Changed += () => _lanes.InvalidateVisual();
            // Drives all easing; OnFrame returns early when nothing is animating or the view is
            // hidden.
            CompositionTarget.Rendering += OnFrame;
        }

        #region Geometry
        /// <summary>
        /// Time to lane x and back. With Pps 60 and ScrollX 120, t = 5 s maps to x = 180, and x =
        /// 180 maps back to 5 s; TimeAt never returns below 0.
        /// </summary>
        public double XOf(double t) { return t * Pps - ScrollX; }
        public double TimeAt(double x) { return Math.Max(0, (x + ScrollX) / Pps); }
        /// <summary>
        /// Never below 1, so sizes computed before layout do not work with a zero width.
        /// </summary>
        double LaneW { get { return Math.Max(1, _lanes.ActualWidth); } }

        double TrackH(Track t) { return t.Kind == TrackKind.Video ? VideoH : AudioH; }

        /// <summary>Top of a track in lane coordinates, with the vertical scroll applied.</summary>
        double TrackTop(Track t)
        {
            double y = -ScrollY;
            bool gap = false;
            foreach (var u in P.Tracks)
            {
                if (u.Kind == TrackKind.Audio && !gap) { y += SectionGap; gap = true; }
                if (u == t) return y;
                y += TrackH(u);
            }
            return y;
        }

        /// <summary>
        /// Two video tracks and one audio track give 60 + 60 + 46 + 8 + 30 = 204 px, leaving 30 px
        /// of empty space below the last lane.
        /// </summary>
        double ContentH { get { return P.Tracks.Sum(t => TrackH(t)) + SectionGap + 30; } }

        /// <summary>
        /// Returns null for the section gap and for anything below the last lane.
        /// </summary>
        Track TrackAtY(double y)
        {
            foreach (var t in P.Tracks)
            {
                double top = TrackTop(t);
                if (y >= top && y < top + TrackH(t)) return t;
            }
            return null;
        }

        /// <summary>
        /// Chooses the track of the given kind whose midline is closest to y, even when y is far
        /// outside every lane. Returns null if no track of that kind exists.
        /// </summary>
        Track NearestTrack(double y, TrackKind kind)
        {
            Track best = null;
            double bd = double.MaxValue;
            foreach (var t in P.Tracks)
            {
                if (t.Kind != kind) continue;
                double mid = TrackTop(t) + TrackH(t) / 2;
                double d = Math.Abs(mid - y);
                if (d < bd) { bd = d; best = t; }
            }
            return best;
        }

        /// <summary>
        /// Uses model Start and Duration rather than the eased _vis values, inset 3 px at top and
        /// bottom and at least 2 px wide. Hit tests, the marquee and the razor line all use this
        /// rectangle.
        /// </summary>
        Rect ClipRect(Clip c, Track t)
        {
            double top = TrackTop(t);
            return new Rect(XOf(c.Start), top + 3, Math.Max(2, c.Duration * Pps), TrackH(t) - 6);
        }
        #endregion

        #region Drawing
        /// <summary>
        /// Headers and _vis are rebuilt before the scroll bars, because UpdateScrollBars may clamp
        /// ScrollY and re-layout the headers.
        /// </summary>
        public void Refresh()
        {
            BuildHeaders();
            SyncVis();
            UpdateScrollBars();
            UpdatePlayhead();
            Redraw();
        }

        /// <summary>
        /// Repositions the playhead as well, since scrolling and zooming move it without changing
        /// its time.
        /// </summary>
        public void Redraw() { _lanes.InvalidateVisual(); _ruler.InvalidateVisual(); _over.InvalidateVisual(); UpdatePlayhead(); }

        /// <summary>Call before any data change that should reflow without animation.</summary>
        public void Instant(IEnumerable<Clip> clips) { foreach (var c in clips) _instant.Add(c.Id); }

        /// <summary>Reconcile the animation table with the project: new clips appear at their
        /// target position; ripple-shifted clips glide; clips lost to edits fade out at their
        /// last position; split survivors jump to their new geometry instantly.</summary>
        void SyncVis()
        {
            // Clips produced or shortened by a split are made instant, and the list is cleared so
            // this applies to one sync only.
            foreach (var id in Edits.JustSplit) _instant.Add(id);
            Edits.JustSplit.Clear();
            var alive = new HashSet<string>();
            foreach (var t in P.Tracks)
            {
                // Y is stored without scroll so that later vertical scrolling moves clips at once
                // instead of easing them.
                double ty = TrackTop(t) + ScrollY;   // immediate Y (vertical scroll is instant)
                foreach (var c in t.Clips)
                {
                    alive.Add(c.Id);
                    Vis v;
                    if (!_vis.TryGetValue(c.Id, out v))
                        _vis[c.Id] = v = new Vis { S = c.Start, D = c.Duration, Y = ty, A = _instant.Contains(c.Id) || !IsLoaded ? 1 : 0 };
                    v.Dying = false; v.Ghost = null;
                    if (_instant.Contains(c.Id))
                    {
                        // An instant clip also overrides an existing entry, cutting off any glide
                        // in progress.
                        v.S = c.Start; v.D = c.Duration; v.Y = ty; v.A = 1;
                    }
                }
            }
            _instant.Clear();
            foreach (var kv in _vis)
            {
                // Entries whose clip has left the project start fading at their last geometry;
                // PaintLanes draws them and OnFrame removes them.
                if (!alive.Contains(kv.Key) && !kv.Value.Dying) kv.Value.Dying = true;
            }
            StartAnim();
        }

        void StartAnim() { _animating = true; }

        void OnFrame(object sender, EventArgs e)
        {
            var re = e as RenderingEventArgs;
            TimeSpan ct = re != null ? re.RenderingTime : TimeSpan.Zero;
            // The first frame assumes about 16 ms, and gaps are capped at 50 ms so a stalled frame
            // cannot overshoot. The check after this skips repeated Rendering calls that carry the
            // same RenderingTime.
            double dt = _lastFrame == TimeSpan.Zero ? 0.016 : Math.Min(0.05, (ct - _lastFrame).TotalSeconds);
            if (ct == _lastFrame) return;
            _lastFrame = ct;
            if (!_animating || !IsVisible) return;
            // Frame-rate independent easing: at dt = 0.016 s, k = 1 − e^−0.256 ≈ 0.23 of the
            // remaining distance per frame; the 50 ms cap gives at most k ≈ 0.55.
            double k = 1 - Math.Exp(-dt * 16);
            bool moving = false;

            // Zoom takes precedence: while Pps is still easing, the scroll is recomputed from the
            // anchor instead of being eased toward its own target.
            if (Math.Abs(Pps - _ppsTarget) > 0.001)
            {
                Pps += (_ppsTarget - Pps) * k;
                if (Math.Abs(Pps - _ppsTarget) < 0.01) Pps = _ppsTarget;
                if (_zoomAnchorT >= 0)
                    ScrollX = _scrollTarget = Math.Max(0, _zoomAnchorT * Pps - _zoomAnchorX);
                moving = true;
            }
            else if (Math.Abs(ScrollX - _scrollTarget) > 0.3)
            {
                ScrollX += (_scrollTarget - ScrollX) * k;
                moving = true;
            }
            else ScrollX = _scrollTarget;

            // Ids to remove are collected here and deleted after the loop, because _vis cannot be
            // changed while it is being enumerated.
            var drop = new List<string>();
            foreach (var t in P.Tracks)
            {
                double ty = TrackTop(t) + ScrollY;
                foreach (var c in t.Clips)
                {
                    Vis v;
                    if (!_vis.TryGetValue(c.Id, out v)) continue;
                    // The non-short-circuit | runs all four Ease calls every frame; with || the
                    // later properties would freeze while an earlier one was still moving.
                    moving |= Ease(ref v.S, c.Start, k, 0.0005)
                            | Ease(ref v.D, c.Duration, k, 0.0005)
                            | Ease(ref v.Y, ty, k, 0.2)
                            | Ease(ref v.A, 1, k * 1.2, 0.01);
                }
            }
            foreach (var kv in _vis)
            {
                if (!kv.Value.Dying) continue;
                // Removed clips fade out linearly at 6 units per second, taking about 0.17 s from
                // full opacity.
                kv.Value.A -= dt * 6;
                if (kv.Value.A <= 0) drop.Add(kv.Key); else moving = true;
            }
            foreach (var id in drop) _vis.Remove(id);
            // Animation stops only after a frame in which nothing changed, so the final snapped
            // values still get one redraw.
            if (moving) { UpdateScrollBars(); Redraw(); }
            else _animating = false;
        }

        /// <summary>
        /// Moves v a fraction k toward target and reports whether it changed. Once within eps it
        /// snaps exactly to target, returning true for that last step and false afterwards.
        /// </summary>
        static bool Ease(ref double v, double target, double k, double eps)
        {
            if (Math.Abs(v - target) <= eps) { if (v != target) { v = target; return true; } return false; }
            v += (target - v) * k; return true;
        }

        void UpdateScrollBars()
        {
            double w = LaneW;
            // The scrollable width is the project plus 30 s, or one screen plus 5 s if that is
            // longer. With a 600 px lane, Pps 60 and a 20 s project, the width is 50 s, so Maximum
            // = 3000 − 600 = 2400 px.
            double projW = Math.Max(P.Duration + 30, w / Pps + 5);
            _hbar.Maximum = Math.Max(0, projW * Pps - w);
            _hbar.ViewportSize = w;
            _hbar.LargeChange = w * 0.8; _hbar.SmallChange = 40;
            _hbar.Value = U.Clamp(ScrollX, 0, _hbar.Maximum);

            double h = Math.Max(1, _lanes.ActualHeight);
            _vbar.Maximum = Math.Max(0, ContentH - h);
            _vbar.ViewportSize = h;
            _vbar.LargeChange = h * 0.8;
            // The vertical bar is collapsed when all lanes fit.
            _vbar.Visibility = _vbar.Maximum > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Shrinking content or a taller window can leave ScrollY past the new end; it is
            // pulled back and the headers follow.
            if (ScrollY > _vbar.Maximum) { ScrollY = _vbar.Maximum; LayoutHeaders(); }
            _vbar.Value = ScrollY;
        }

        public void UpdatePlayhead()
        {
            double x = XOf(W.Playhead);
            _playLine.Height = Math.Max(0, _laneGrid.ActualHeight);
            Canvas.SetLeft(_playLine, x - 1);
            Canvas.SetLeft(_playHead, x);
            // The line and triangle are hidden once the playhead is more than 10 px outside the
            // lanes.
            _playHead.Visibility = _playLine.Visibility = x < -10 || x > LaneW + 10 ? Visibility.Hidden : Visibility.Visible;
            _cornerText.Text = U.TC(W.Playhead, P.Fps);
        }

        /// <summary>
        /// Called while playing: when the playhead passes within 30 px of the right edge or leaves
        /// the left edge, the view pages so it sits 15% in. With a 1000 px lane, Pps 60 and the
        /// playhead at 40 s, the target becomes 2400 − 150 = 2250.
        /// </summary>
        public void Follow()
        {
            double x = XOf(W.Playhead);
            if (x > LaneW - 30 || x < 0)
            {
                _scrollTarget = Math.Max(0, W.Playhead * Pps - LaneW * 0.15);
                _zoomAnchorT = -1;
                StartAnim();
            }
        }

        /// <summary>
        /// Scrolls only when t is off screen, placing it 40% in from the left, and cancels any zoom
        /// anchor so the scroll eases on its own.
        /// </summary>
        public void ScrollIntoView(double t)
        {
            double x = XOf(t);
            if (x < 0 || x > LaneW)
            {
                _scrollTarget = Math.Max(0, t * Pps - LaneW * 0.4);
                _zoomAnchorT = -1;
                StartAnim();
            }
        }

        /// <summary>
        /// A negative anchorX anchors on the playhead, clamped into the visible lane.
        /// </summary>
        public void ZoomBy(double factor, double anchorX)
        {
            if (anchorX < 0) anchorX = U.Clamp(XOf(W.Playhead), 0, LaneW);
            _zoomAnchorT = TimeAt(anchorX);
            _zoomAnchorX = anchorX;
            // Multiplies the target rather than the current Pps, so quick wheel ticks compound
            // while the animation is still running. The zoom is kept between 4 and 1200 px/s: from
            // 60, ×1.25 gives 75.
            _ppsTarget = U.Clamp(_ppsTarget * factor, 4, 1200);
            P.Zoom = _ppsTarget;
            StartAnim();
            if (ZoomChanged != null) ZoomChanged();
        }

        public void ZoomTo(double pps)
        {
            double anchorX = U.Clamp(XOf(W.Playhead), 0, LaneW);
            _zoomAnchorT = TimeAt(anchorX);
            _zoomAnchorX = anchorX;
            _ppsTarget = U.Clamp(pps, 4, 1200);
            P.Zoom = _ppsTarget;
            StartAnim();
        }

        /// <summary>
        /// Fits at least 5 s into the lane minus 40 px of margin. A 100 s project in a 1040 px lane
        /// gives Pps 10, scrolled to the start.
        /// </summary>
        public void ZoomFit()
        {
            double dur = Math.Max(5, P.Duration);
            _ppsTarget = U.Clamp((LaneW - 40) / dur, 4, 1200);
            P.Zoom = _ppsTarget;
            _zoomAnchorT = -1;
            _scrollTarget = 0;
            StartAnim();
            if (ZoomChanged != null) ZoomChanged();
        }
        /// <summary>The zoom the view is heading toward (for the slider).</summary>
        public double ZoomTarget { get { return _ppsTarget; } }
        public event Action ZoomChanged;

        /// <summary>
        /// Sets the current and target zoom together and resets the scroll, so nothing animates.
        /// </summary>
        public void SetZoomInstant(double pps)
        {
            Pps = _ppsTarget = U.Clamp(pps, 4, 1200);
            ScrollX = _scrollTarget = 0;
        }

        void OnWheel(object sender, MouseWheelEventArgs e)
        {
            Point p = e.GetPosition(_lanes);
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                // Ctrl zooms around the pointer; 1.25 and 0.8 are reciprocal, so one tick in and
                // one tick out cancel.
                ZoomBy(e.Delta > 0 ? 1.25 : 0.8, U.Clamp(p.X, 0, LaneW));
            }
            else if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0 && _vbar.Maximum > 0)
            {
                // Shift scrolls vertically at once, 0.5 px per wheel unit, but only when the lanes
                // overflow.
                ScrollY = U.Clamp(ScrollY - e.Delta * 0.5, 0, _vbar.Maximum);
                _vbar.Value = ScrollY; LayoutHeaders(); Redraw();
            }
            else
            {
                _zoomAnchorT = -1;
                // A plain wheel eases the horizontal scroll, 0.8 px per unit, so a standard
                // 120-unit notch moves 96 px.
                _scrollTarget = U.Clamp(_scrollTarget - e.Delta * 0.8, 0, Math.Max(0, _hbar.Maximum));
                StartAnim();
            }
            e.Handled = true;
        }
        #endregion

        #region Headers
        /// <summary>
        /// Builds the header column in the same order and with the same spacer as TrackTop, so each
        /// header sits level with its lane.
        /// </summary>
        void BuildHeaders()
        {
            Palette p = Theme.Current;
            _headers.Children.Clear();
            bool audio = false;
            foreach (Track t in P.Tracks)
            {
                if (t.Kind == TrackKind.Audio && !audio)
                {
                    _headers.Children.Add(new Border { Height = SectionGap });
                    audio = true;
                }
                _headers.Children.Add(Header(t));
            }
            LayoutHeaders();
        }

        /// <summary>
        /// Headers scroll by moving the whole stack within its clipped canvas.
        /// </summary>
        void LayoutHeaders() { Canvas.SetTop(_headers, -ScrollY); }

        /// <summary>
        /// Each toggle wraps its change in Checkpoint and Commit with a message naming the track
        /// and its new state.
        /// </summary>
        FrameworkElement Header(Track t)
        {
            Palette p = Theme.Current;
            bool video = t.Kind == TrackKind.Video;
            Track tr = t;
            var wrap = new Border
            {
                Height = TrackH(t),
                BorderBrush = Theme.B(p.Border), BorderThickness = new Thickness(0, 0, 0, 1)
            };
            wrap.Background = Theme.B(video ? p.Window : Theme.Mix(p.Window, p.Panel, 0.5));
            var dock = new DockPanel { Margin = new Thickness(10, 0, 6, 0) };
            var bar = new Border {
                Width = 4, CornerRadius = new CornerRadius(2),
                Margin = new Thickness(0, 10, 9, 10)
            };
            bar.Background = Theme.B(video ? CutColors.Video : CutColors.Audio);
            dock.Children.Add(bar);
            var name = Theme.Text(t.Name, 15, Theme.B(p.Text));
            name.FontFamily = Theme.Serif;
            name.Width = 30;
            dock.Children.Add(name);
            var icons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            icons.Children.Add(HeaderToggle(video ? "\uE7B3" : "\uE767", video ? "Hide track" : "Mute track",
                                            t.Mute, true, v => { W.Checkpoint(); tr.Mute = v; W.Commit(tr.Name + (v ? " muted" : " unmuted")); }));
            icons.Children.Add(HeaderToggle("S", "Solo track", t.Solo, false,
                                            v => { W.Checkpoint(); tr.Solo = v; W.Commit(tr.Name + (v ? " solo" : " solo off")); }));
            icons.Children.Add(HeaderToggle("\uE72E", "Lock track", t.Lock, true,
                                            v => { W.Checkpoint(); tr.Lock = v; W.Commit(tr.Name + (v ? " locked" : " unlocked")); }));
            dock.Children.Add(icons);
            wrap.Child = dock;
            wrap.ContextMenu = new ContextMenu();
            wrap.ContextMenu.Items.Add(Menus.Item("\uE710", "Add video track", () => W.AddTrack(TrackKind.Video)));
            wrap.ContextMenu.Items.Add(Menus.Item("\uE710", "Add audio track", () => W.AddTrack(TrackKind.Audio)));
            var del = Menus.Item("\uE74D", "Delete track " + t.Name, () => W.DeleteTrack(tr));
            // Deleting is offered only for an empty track that is not the last of its kind.
            del.IsEnabled = t.Clips.Count == 0 && P.Tracks.Count(x => x.Kind == t.Kind) > 1;
            wrap.ContextMenu.Items.Add(del);
            return wrap;
        }

        /// <summary>
        /// icon picks a glyph icon as content; otherwise the glyph string is shown as bold text.
        /// The foreground colour comes from the state at construction.
        /// </summary>
        FrameworkElement HeaderToggle(string glyph, string tip, bool on, bool icon, Action<bool> changed)
        {
            var b = new ToggleButton { Width = 27, Height = 24, Padding = new Thickness(0), ToolTip = tip, Focusable = false, IsChecked = on };
            if (icon) b.Content = Theme.Icon(glyph, 12); else
            {
                var g = Theme.Text(glyph, 11.5, null);
                g.FontWeight = FontWeights.Bold;
                g.HorizontalAlignment = HorizontalAlignment.Center;
                b.Content = g;
            }
            b.Foreground = Theme.B(on ? Theme.Current.Accent : Theme.Current.SubText);
            // The handler receives the button's new checked state.
            b.Click += (s, e) => changed(b.IsChecked == true);
            return b;
        }
        #endregion

        #region Painting
        void PaintRuler(DrawingContext dc)
        {
            Palette p = Theme.Current;
            double w = _ruler.ActualWidth, h = _ruler.ActualHeight;
            dc.DrawRectangle(Theme.B(p.Window), null, new Rect(0, 0, w, h));
            // in/out range
            if (P.MarkIn >= 0 || P.MarkOut >= 0)
            {
                // With only MarkIn set, the range runs to the project end; with only MarkOut set,
                // it starts at 0.
                double a = XOf(Math.Max(0, P.MarkIn)), b = XOf(P.MarkOut >= 0 ? P.MarkOut : P.Duration);
                if (b > a) dc.DrawRectangle(Theme.B(Color.FromArgb(85, p.Accent.R, p.Accent.G, p.Accent.B)), null, new Rect(a, 0, b - a, h));
                var pen = new Pen(Theme.B(p.Accent), 2);
                if (P.MarkIn >= 0) dc.DrawLine(pen, new Point(a, 0), new Point(a, h));
                if (P.MarkOut >= 0) dc.DrawLine(pen, new Point(b, 0), new Point(b, h));
            }
            double fps = P.Fps;
            // The first step at least 90 px wide becomes the major tick. At 30 fps and Pps 60 the
            // candidates are 2, 4, 10, 20, 30, 60 and 120 px, so major is 2 s.
            double[] steps = { 1.0 / fps, 2.0 / fps, 5.0 / fps, 10.0 / fps, 0.5, 1, 2, 5, 10, 15, 30, 60, 120, 300, 600, 1800 };
            double major = steps[steps.Length - 1];
            foreach (double s in steps)
                if (s * Pps >= 90) { major = s; break; }
            // Minor ticks split a major into fifths at one second or more, or into halves below
            // that; the 2 s case gives 0.4 s, which is 24 px.
            double minor = major >= 1 ? major / 5 : major / 2;
            // Minors closer than 6 px are dropped, so only majors are drawn.
            if (minor * Pps < 6) minor = major;
            var majorPen = new Pen(Theme.B(p.SubText), 1);
            var minorPen = new Pen(Theme.B(Color.FromArgb(112, p.SubText.R, p.SubText.G, p.SubText.B)), 1);
            // Starting on a multiple of minor at or left of the edge keeps ticks on the same times
            // while scrolling.
            double start = Math.Floor(TimeAt(0) / minor) * minor;
            var tf = new Typeface("Segoe UI");
            for (double t = start; XOf(t) < w + 1; t += minor)
            {
                // Rounding and adding 0.5 puts the 1 px line on a pixel centre so it renders
                // sharp.
                double x = Math.Round(XOf(t)) + 0.5;
                // t is built by repeated addition, so a major is detected by near-integer division
                // rather than exact equality.
                bool isMajor = Math.Abs(t / major - Math.Round(t / major)) < 1e-6;
                if (isMajor)
                {
                    dc.DrawLine(majorPen, new Point(x, h - 12), new Point(x, h));
                    string lab = major < 1 ? U.TC(t, fps).Substring(3) : U.Dur(t);
                    var ft = new FormattedText(lab, U.Inv, FlowDirection.LeftToRight, tf, 10.5, Theme.B(p.SubText));
                    dc.DrawText(ft, new Point(x + 4, 3));
                }
                else
                {
                    dc.DrawLine(minorPen, new Point(x, h - 5), new Point(x, h));
                }
            }
            dc.DrawLine(new Pen(Theme.B(p.Border), 1), new Point(0, h - 0.5), new Point(w, h - 0.5));
        }

        /// <summary>
        /// Paint order matters: lane backgrounds, in/out tint, the past-end shade, fading ghosts of
        /// removed clips, then clips with their transitions, and the moving group last so it sits
        /// on top.
        /// </summary>
        void PaintLanes(DrawingContext dc)
        {
            Palette p = Theme.Current;
            double w = _lanes.ActualWidth, h = _lanes.ActualHeight;
            dc.DrawRectangle(Theme.B(p.Canvas), null, new Rect(0, 0, w, h));
            var pen = new Pen(Theme.B(p.Border), 1);

            foreach (Track t in P.Tracks)
            {
                double top = TrackTop(t), th = TrackH(t);
                // Lanes entirely above or below the view are skipped.
                if (top > h || top + th < 0) continue;
                Color lane = t.Kind == TrackKind.Video
                    ? Theme.Mix(p.Canvas, p.Window, 0.45) : Theme.Mix(p.Canvas, p.Window, 0.25);
                dc.DrawRectangle(Theme.B(lane), null, new Rect(0, top, w, th));
                dc.DrawLine(pen, new Point(0, top + th - 0.5), new Point(w, top + th - 0.5));
            }

            // in/out range + total
            if (P.MarkIn >= 0 || P.MarkOut >= 0)
            {
                double a = XOf(Math.Max(0, P.MarkIn)), b = XOf(P.MarkOut >= 0 ? P.MarkOut : P.Duration);
                if (b > a) dc.DrawRectangle(Theme.B(Color.FromArgb(20, p.Accent.R, p.Accent.G, p.Accent.B)), null, new Rect(a, 0, b - a, h));
            }
            // Shades the area after the project end when that point is on screen.
            double dx = XOf(P.Duration);
            if (dx > 0 && dx < w && P.Duration > 0)
                dc.DrawRectangle(Theme.B(Color.FromArgb(48, 0, 0, 0)), null, new Rect(dx, 0, w - dx, h));

            // fading copies of clips removed by edits
            foreach (var kv in _vis)
            {
                if (!kv.Value.Dying || kv.Value.A <= 0) continue;
                // Approximation: draw a faded copy at last known position.
                Rect r = new Rect(XOf(kv.Value.S), kv.Value.Y - ScrollY + 3, Math.Max(2, kv.Value.D * Pps), 40);
                dc.PushOpacity(kv.Value.A * 0.6);
                dc.DrawRoundedRectangle(Theme.B(Color.FromArgb(96, 255, 255, 255)), null, r, 5, 5);
                dc.Pop();
            }

            // During a Move the dragged clips are drawn faded in place, then again at their
            // proposed position in the final loop.
            var moving = _mode == Mode.Move ? new HashSet<Clip>(_group) : new HashSet<Clip>();
            foreach (Track t in P.Tracks)
            {
                foreach (Clip c in t.Clips)
                {
                    Vis v; _vis.TryGetValue(c.Id, out v);
                    double s = v != null ? v.S : c.Start;
                    double d = v != null ? v.D : c.Duration;
                    // Eased geometry is used when the clip has a _vis entry; otherwise the model
                    // values are used.
                    double y = v != null ? v.Y - ScrollY : TrackTop(t);
                    double a = v != null ? v.A : 1;
                    // Clips being trimmed, faded or leveled are drawn from their live model
                    // values, so the edge under the pointer does not lag behind through easing.
                    if ((_mode == Mode.TrimL || _mode == Mode.TrimR || _mode == Mode.FadeIn || _mode == Mode.FadeOut || _mode == Mode.Volume) && _group.Contains(c))
                    { s = c.Start; d = c.Duration; }
                    var r = new Rect(XOf(s), y + 3, Math.Max(2, d * Pps), TrackH(t) - 6);
                    // Off-screen clips are skipped, except members of a moving group.
                    if (r.Right < -2 || r.Left > w + 2 || r.Bottom < 0 || r.Top > h) { if (!moving.Contains(c)) continue; }
                    bool isMove = moving.Contains(c);
                    dc.PushOpacity(isMove ? 0.35 : a);
                    DrawClip(dc, c, t, r);
                    dc.Pop();
                }
                DrawTransitions(dc, t);
            }

            // Each moving clip is drawn at its start plus _dragDt on the track MovedTrack picks;
            // linked clips of the other kind stay on their own track.
            if (_mode == Mode.Move)
                foreach (Clip c in _group)
                {
                    var src = P.TrackOf(c);
                    var dst = MovedTrack(c, src);
                    var r = new Rect(XOf(c.Start + _dragDt), TrackTop(dst) + 3, Math.Max(2, c.Duration * Pps), TrackH(dst) - 6);
                    DrawClip(dc, c, dst, r);
                }
        }
        
        /// <summary>
        /// Layers in order: dark base, kind-specific body, offline label, header strip, fade
        /// wedges, volume line, mute tint and lock hatch, all clipped to the rounded rectangle. The
        /// selection ring and grab dots are drawn after the clip is popped.
        /// </summary>
        void DrawClip(DrawingContext dc, Clip c, Track t, Rect r)
        {
            Palette p = Theme.Current;
            MediaItem it = P.FindMedia(c.MediaId);
            bool sel = W.Sel.Contains(c.Id);
            // Titles need no media; other kinds count as missing when the item is absent or
            // flagged Missing.
            bool missing = c.Kind != ClipKind.Title && (it == null || it.Missing);
            Color baseCol = CutColors.For(c.Kind);
            if (missing) baseCol = Color.FromRgb(154, 59, 52);
            bool muteTint = !P.TrackAudible(t);
            dc.PushClip(new RectangleGeometry(r, 5, 5));
            dc.DrawRectangle(Theme.B(Theme.Mix(baseCol, Colors.Black, 0.55)), null, r);

            double headerH = c.Kind == ClipKind.Audio ? 15 : 16;
            Rect body = new Rect(r.X, r.Y + headerH, r.Width, Math.Max(0, r.Height - headerH));
            // Tiles are drawn only within the visible span plus 2 px, so very long clips do not
            // draw off-screen images.
            double clipLeft = Math.Max(r.Left, -2), clipRight = Math.Min(r.Right, LaneW + 2);

            if (c.Kind == ClipKind.Video && it != null)
            {
                Filmstrip strip = MediaCache.Strip(it);
                if (strip != null && body.Height > 4)
                {
                    double tileW = body.Height * strip.Aspect;
                    // Tiles sit on a grid anchored at the clip's left edge, so they do not shift
                    // while scrolling; x0 is the first tile that touches the visible span.
                    double x0 = r.Left + Math.Floor((clipLeft - r.Left) / tileW) * tileW;
                    for (double x = x0; x < clipRight; x += tileW)
                    {
                        // Each tile shows the source frame at its centre. With In 10 s, Speed 2,
                        // Pps 50 and a tile centre 100 px into the clip, srcT is 10 + 2 × 2 = 14
                        // s.
                        double srcT = c.In + ((x + tileW / 2) - r.Left) / Pps * c.Speed;
                        var bs = strip.At(srcT);
                        if (bs != null) dc.DrawImage(bs, new Rect(x, body.Y, tileW, body.Height));
                    }
                }
                else
                {
                    var bs = MediaCache.Thumb(it);
                    if (bs != null && body.Height > 4)
                    {
                        double tileW = body.Height * bs.PixelWidth / Math.Max(1, bs.PixelHeight);
                        double x0 = r.Left + Math.Floor((clipLeft - r.Left) / tileW) * tileW;
                        for (double x = x0; x < clipRight; x += tileW)
                            dc.DrawImage(bs, new Rect(x, body.Y, tileW, body.Height));
                    }
                }
            }
            else if (c.Kind == ClipKind.Image && it != null)
            {
                var bs = MediaCache.Thumb(it);
                if (bs != null && body.Height > 4)
                {
                    double tileW = body.Height * bs.PixelWidth / Math.Max(1, bs.PixelHeight);
                    double x0 = r.Left + Math.Floor((clipLeft - r.Left) / tileW) * tileW;
                    for (double x = x0; x < clipRight; x += tileW)
                        dc.DrawImage(bs, new Rect(x, body.Y, tileW, body.Height));
                }
            }
            else if (c.Kind == ClipKind.Audio && it != null)
            {
                dc.DrawRectangle(Theme.B(Theme.Mix(baseCol, Colors.Black, 0.35)), null, body);
                var bs = MediaCache.Wave(it);
                // The whole-source waveform is stretched to its length at this speed and shifted
                // so the trimmed portion lines up. A 60 s source at Pps 10 and In 5 s is 600 px
                // wide and starts 50 px left of the clip.
                if (bs != null && it.Duration > 0)
                {
                    double srcW = it.Duration / c.Speed * Pps;     // natural width if unclipped
                    double srcX = r.Left - (c.In / c.Speed) * Pps; // where source 0 lands
                    dc.PushOpacity(0.55);
                    dc.PushClip(new RectangleGeometry(body));
                    dc.DrawImage(bs, new Rect(srcX, body.Y + 2, srcW, Math.Max(1, body.Height - 4)));
                    dc.Pop();
                    dc.Pop();
                }
            }
            else if (c.Kind == ClipKind.Title)
            {
                var bg = new LinearGradientBrush(Theme.Mix(baseCol, Colors.Black, 0.25), Theme.Mix(baseCol, Colors.Black, 0.6), 0);
                dc.DrawRectangle(bg, null, body);
                // Line breaks are flattened so the title shows on one line in the body.
                string label = c.Title != null ? c.Title.Text.Replace("\n", " ").Replace("\r", "") : "";
                var ft = new FormattedText(label, U.Inv, FlowDirection.LeftToRight, new Typeface(Theme.Serif, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                    Math.Min(20, body.Height * 0.55), Theme.B(Color.FromArgb(224, 255, 255, 255)));
                ft.MaxLineCount = 1; ft.Trimming = TextTrimming.CharacterEllipsis;
                // Text is sized to the visible part of the clip, so a title scrolled half off
                // screen still shows from the lane's left edge.
                ft.MaxTextWidth = Math.Max(1, Math.Min(r.Right, LaneW) - Math.Max(r.Left, 0) - 14);
                dc.DrawText(ft, new Point(Math.Max(r.Left, 0) + 8, body.Y + (body.Height - ft.Height) / 2));
            }
            if (missing)
            {
                var ft = new FormattedText("Media offline", U.Inv, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11, Brushes.White);
                dc.DrawText(ft, new Point(Math.Max(r.Left, 0) + 8, body.Y + 4));
            }

            // header strip
            var hstrip = new Rect(r.X, r.Y, r.Width, headerH);
            // A selected clip's header strip shows the full kind colour; unselected strips are
            // darkened.
            dc.DrawRectangle(Theme.B(Theme.Mix(baseCol, Colors.Black, sel ? 0 : 0.18)), null, hstrip);
            string label2 = c.Kind == ClipKind.Title ? "Title" : (it != null ? it.Name : "?");
            var tags = new List<string>();
            // Tags: speed when not 1×, fx for effects or transform, opacity percent for non-audio
            // clips, and a link mark for linked clips.
            if (Math.Abs(c.Speed - 1) > 1e-6) tags.Add(U.F(Math.Round(c.Speed, 2)) + "×");
            if (c.HasEffects || c.HasTransform) tags.Add("fx");
            if (c.Opacity < 0.999 && c.Kind != ClipKind.Audio) tags.Add(((int)Math.Round(c.Opacity * 100)) + "%");
            if (c.LinkId != null) tags.Add("∞");
            string text = label2 + (tags.Count > 0 ? "   " + string.Join("  ", tags) : "");
            double textX = Math.Max(r.Left, 0) + 6;
            var ft2 = new FormattedText(text, U.Inv, FlowDirection.LeftToRight,
                new Typeface(Theme.UiFont, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal), 10.5, Brushes.White);
            ft2.MaxLineCount = 1; ft2.Trimming = TextTrimming.CharacterEllipsis;
            ft2.MaxTextWidth = Math.Max(1, r.Right - textX - 4);
            // Clips 18 px wide or less get no header text.
            if (r.Width > 18) dc.DrawText(ft2, new Point(textX, r.Y + 1));

            // fade wedges
            var white = new Pen(Theme.B(Color.FromArgb(221, 255, 255, 255)), 1.2);
            Brush wedge = Theme.B(Color.FromArgb(112, 0, 0, 0));
            if (c.FadeIn > 0)
            {
                // The wedge runs from the bottom-left corner to the top of the body at the fade
                // length; fade-out mirrors it from the right edge.
                double fx = r.Left + c.FadeIn * Pps;
                var g = Tri(new Point(r.Left, body.Bottom), new Point(r.Left, body.Top), new Point(fx, body.Top));
                dc.DrawGeometry(wedge, null, g);
                dc.DrawLine(white, new Point(r.Left, body.Bottom), new Point(fx, body.Top));
            }
            if (c.FadeOut > 0)
            {
                double fx = r.Right - c.FadeOut * Pps;
                var g = Tri(new Point(r.Right, body.Bottom), new Point(r.Right, body.Top), new Point(fx, body.Top));
                dc.DrawGeometry(wedge, null, g);
                dc.DrawLine(white, new Point(fx, body.Top), new Point(r.Right, body.Bottom));
            }

            // volume line
            if (c.Kind == ClipKind.Audio)
            {
                // Volume runs from 0 at the body bottom to 2 at the top, with 1 in the middle.
                double vy = VolumeY(c, body);
                dc.DrawLine(new Pen(Theme.B(Color.FromArgb(230, 242, 211, 107)), 1.3), new Point(r.Left, vy), new Point(r.Right, vy));
            }

            if (muteTint) dc.DrawRectangle(Theme.B(Color.FromArgb(144, 16, 14, 10)), null, r);
            if (t.Lock)
            {
                var hatch = new Pen(Theme.B(Color.FromArgb(64, 255, 255, 255)), 1);
                // Starting one clip height to the left lets the first diagonals cover the left
                // corner as well.
                for (double x = r.Left - r.Height; x < r.Right; x += 9)
                    dc.DrawLine(hatch, new Point(x, r.Bottom), new Point(x + r.Height, r.Top));
            }
            dc.Pop();

            // selection ring (drawn outside the clip so it isn't clipped at the left edge)
            if (sel)
            {
                dc.DrawRoundedRectangle(null, new Pen(Theme.B(Color.FromRgb(244, 239, 226)), 2),
                    new Rect(r.X + 1, r.Y + 1, Math.Max(0, r.Width - 2), Math.Max(0, r.Height - 2)), 5, 5);
            }
            else
            {
                dc.DrawRoundedRectangle(null, new Pen(Theme.B(Color.FromArgb(80, 0,0,0)), 1), r, 5, 5);
            }
            // Grab dots sit at the fade boundaries, or 6 px inside the edge when a fade is zero so
            // they do not overlap the trim zone. HitTest uses the same formula, so the two must
            // change together.
            if (sel || _hover == c)
            {
                // fade-boundary grab dots
                if (!t.Lock && r.Width > 30)
                {
                    Brush b = Brushes.White;
                    var bp = new Pen(Theme.B(Color.FromArgb(144, 0, 0, 0)), 1);
                    dc.DrawEllipse(b, bp, new Point(r.Left + c.FadeIn * Pps + (c.FadeIn > 0 ? 0 : 6), body.Top + 1), 4, 4);
                    dc.DrawEllipse(b, bp, new Point(r.Right - c.FadeOut * Pps - (c.FadeOut > 0 ? 0 : 6), body.Top + 1), 4, 4);
                }
            }
        }

        /// <summary>
        /// A closed, filled triangle; freezing it makes the geometry read-only.
        /// </summary>
        static StreamGeometry Tri(Point a, Point b, Point c)
        {
            var g = new StreamGeometry();
            using (StreamGeometryContext ctx = g.Open())
            {
                ctx.BeginFigure(a, true, true);
                ctx.LineTo(b, false, false);
                ctx.LineTo(c, false, false);
            }
            g.Freeze();
            return g;
        }

        static double VolumeY(Clip c, Rect body)
        {
            // Volume is clamped to 0–2 and mapped from the bottom of the body to the top. With the
            // body top at 76 and height 22, volume 1 gives y 87, volume 2 gives 76 and volume 0
            // gives 98.
            return body.Top + body.Height * (1 - U.Clamp(c.Volume, 0, 2) / 2);
        }

        void DrawTransitions(DrawingContext dc, Track t)
        {
            foreach (Clip c in t.Clips)
            {
                // Only clips with a positive transition length get a card.
                double td = Edits.TransLength(P, t, c);
                if (td <= 0) continue;
                Rect r = TransRect(c, t, td);
                if (r.Right < 0 || r.Left > LaneW) continue;
                bool sel = W.SelTrans == c.Id;
                Color col = t.Kind == TrackKind.Audio ? Color.FromRgb(0x8F, 0xC9, 0xA4)
                                                      : Color.FromRgb(0xE8, 0xC9, 0xD6);
                var fill = new LinearGradientBrush(Color.FromArgb(240, col.R, col.G, col.B), Color.FromArgb(176, col.R, col.G, col.B), 0);
                dc.DrawRoundedRectangle(fill, new Pen(sel ? Theme.B(Theme.Current.Accent) : (Brush)Theme.B(Color.FromArgb(128, 0, 0, 0)), sel ? 2 : 1), r, 4, 4);
                var cross = new Pen(Theme.B(Color.FromArgb(144, 32, 24, 28)), 1.2);
                dc.DrawLine(cross, new Point(r.Left + 3, r.Top + 3), new Point(r.Right - 3, r.Bottom - 3));
                dc.DrawLine(cross, new Point(r.Left + 3, r.Bottom - 3), new Point(r.Right - 3, r.Top + 3));
                // Labels appear only on video tracks, and only when the card is over 70 px wide.
                if (r.Width > 70 && t.Kind == TrackKind.Video)
                {
                    var lt = new FormattedText(Trans.Label(c.Trans), U.Inv, FlowDirection.LeftToRight,
                        new Typeface(Theme.UiFont, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal), 10, Theme.B(Color.FromRgb(42, 30, 36)));
                    lt.MaxTextWidth = r.Width - 8; lt.MaxLineCount = 1; lt.Trimming = TextTrimming.CharacterEllipsis;
                    double w = lt.Width;
                    var pill = new Rect(r.Left + (r.Width - w) / 2 - 4, r.Top + (r.Height - lt.Height) / 2, w + 8, lt.Height);
                    dc.DrawRoundedRectangle(Theme.B(Color.FromArgb(232, col.R, col.G, col.B)), null, pill, 3, 3);
                    dc.DrawText(lt, new Point(pill.Left + 4, pill.Top));
                }
            }
        }

        /// <summary>The "X" card lives at the cut, overhanging both sides by len/2.</summary>
        Rect TransRect(Clip b, Track t, double len)
        {
            // With a video lane 60 px tall the card is 24 px high and starts 24 px below the lane
            // top; an audio lane starts it 17 px below. A 1 s transition at Pps 60 is 60 px wide,
            // 30 px on each side of the cut.
            double top = TrackTop(t), th = TrackH(t);
            double w = Math.Max(14, len * Pps);
            double h = Math.Min(24, th - 16);
            return new Rect(XOf(b.Start) - w / 2, top + 16 + (th - 16 - h) / 2 - 2, w, h);
        }

        void PaintOverlay(DrawingContext dc)
        {
            Palette p = Theme.Current;
            double h = _over.ActualHeight;
            if (_snapAt >= 0)
            {
                // The snap guide spans the full overlay height at the snapped time.
                double x = Math.Round(XOf(_snapAt)) + 0.5;
                var pen = new Pen(Theme.B(Color.FromRgb(242, 211, 107)), 1.5) { DashStyle = new DashStyle(new double[] { 3, 2 }, 0) };
                dc.DrawLine(pen, new Point(x, 0), new Point(x, h));
            }
            if (_mode == Mode.Marquee)
            {
                dc.DrawRectangle(Theme.B(Color.FromArgb(34, p.Accent.R, p.Accent.G, p.Accent.B)),
                    new Pen(Theme.B(p.Accent), 1), _marquee);
            }
            // The razor line is drawn only across the hovered clip and its linked partners, inside
            // each clip's rectangle.
            if (Tool == CutTool.Razor && _razorT >= 0 && _hover != null)
            {
                double x = Math.Round(XOf(_razorT)) + 0.5;
                foreach (Clip g in RazorGroup(_hover))
                {
                    Track t = P.TrackOf(g);
                    if (t == null) continue;
                    Rect r = ClipRect(g, t);
                    dc.DrawLine(new Pen(Brushes.White, 1.5), new Point(x, r.Top), new Point(x, r.Bottom));
                }
            }
            if (_ghostT >= 0 && _ghostTrack != null)
            {
                Brush fill = Theme.B(Color.FromArgb(80, 255, 255, 255));
                var pen = new Pen(Theme.B(Color.FromArgb(192, 255, 255, 255)), 1.5) { DashStyle = new DashStyle(new double[] { 4, 3 }, 0) };
                // The second ghost shows where a video's audio would be placed; null entries are
                // skipped.
                foreach (Track t in new[] { _ghostTrack, _ghostTrack2 })
                {
                    if (t == null) continue;
                    double top = TrackTop(t);
                    dc.DrawRoundedRectangle(fill, pen, new Rect(XOf(_ghostT), top + 3, Math.Max(4, _ghostDur * Pps), TrackH(t) - 6), 5, 5);
                }
            }
        }
        #endregion

        #region Hit testing
        enum Zone { None, Body, Left, Right, FadeIn, FadeOut, Volume, Transition }

        /// <summary>
        /// Transition cards are tested before clip bodies, so a card overhanging a clip wins. After
        /// that, the first clip containing the point decides the zone.
        /// </summary>
        Zone HitTest(Point pt, out Clip clip, out Track track)
        {
            clip = null;
            track = TrackAtY(pt.Y);
            if (track == null) return Zone.None;
            foreach (Clip c in track.Clips)
            {
                double tl = Edits.TransLength(P, track, c);
                if (tl > 0 && TransRect(c, track, tl).Contains(pt)) { clip = c; return Zone.Transition; }
            }
            foreach (Clip c in track.Clips)
            {
                Rect r = ClipRect(c, track);
                if (!r.Contains(pt)) continue;
                clip = c;
                double headerH = c.Kind == ClipKind.Audio ? 15 : 16;
                double top = r.Top + headerH;
                bool selected = W.Sel.Contains(c.Id) || _hover == c;
                // Fade handles react only on selected or hovered clips wider than 30 px, within 6
                // px of the dot row, matching where DrawClip places the dots.
                if (selected && r.Width > 30 && Math.Abs(pt.Y - (top + 1)) <= 6)
                {
                    double fx0 = r.Left + c.FadeIn * Pps + (c.FadeIn > 0 ? 0 : 6);
                    double fx1 = r.Right - c.FadeOut * Pps - (c.FadeOut > 0 ? 0 : 6);
                    if (Math.Abs(pt.X - fx0) <= 6) return Zone.FadeIn;
                    if (Math.Abs(pt.X - fx1) <= 6) return Zone.FadeOut;
                }
                // Edge zones are up to 8 px but shrink to a quarter of narrow clips: a 20 px clip
                // has 5 px edges and 10 px of body.
                double hit = Math.Min(8, r.Width / 4);
                if (pt.X - r.Left <= hit) return Zone.Left;
                if (r.Right - pt.X <= hit) return Zone.Right;
                if (c.Kind == ClipKind.Audio)
                {
                    Rect body = new Rect(r.X, top, r.Width, r.Bottom - top);
                    // For audio clips, points within 4 px of the volume line grab it.
                    if (Math.Abs(pt.Y - VolumeY(c, body)) <= 4) return Zone.Volume;
                }
                return Zone.Body;
            }
            return Zone.None;
        }

        /// <summary>
        /// LeftAlt limits the razor to the clip under the pointer.
        /// </summary>
        List<Clip> RazorGroup(Clip c)
        {
            var g = new List<Clip> { c };
            if (LinkedSelection && !Keyboard.IsKeyDown(Key.LeftAlt)) g.AddRange(P.Linked(c));
            return g;
        }

        /// <summary>
        /// The snap radius is 8 px in seconds: 0.133 s at Pps 60, getting smaller as you zoom in.
        /// </summary>
        double SnapThreshold { get { return 8 / Pps; } }

        /// <summary>Snap targets: zero, playhead, marks, every clip edge outside the moving group.</summary>
        IEnumerable<double> SnapPoints(ICollection<Clip> exclude, bool includePlayhead)
        {
            // Zero, playhead and marks first: on a tie they win over a clip edge.
            yield return 0;
            if (includePlayhead) yield return W.Playhead;
            if (P.MarkIn >= 0) yield return P.MarkIn;
            if (P.MarkOut >= 0) yield return P.MarkOut;
            foreach (Clip c in P.AllClips)
            {
                if (exclude != null && exclude.Contains(c)) continue;
                yield return c.Start;
                yield return c.End;
            }
        }

        /// <summary>
        /// Returns the closest snap point within the radius, or t unchanged. Each call also resets
        /// and then sets _snapAt, so the last call made decides which guide is shown.
        /// </summary>
        double SnapTime(double t, ICollection<Clip> exclude, bool forSeek)
        {
            _snapAt = -1;
            double best = t, bestD = SnapThreshold;
            // When seeking, the playhead is left out of the snap points because it is the thing
            // being moved.
            foreach (double q in SnapPoints(exclude, !forSeek))
            {
                double d = Math.Abs(q - t);
                // The strict comparison keeps the earlier point on a tie, which is what gives
                // zero, playhead and marks priority.
                if (d < bestD) { bestD = d; best = q; _snapAt = q; }
            }
            return best;
        }

        /// <summary>Snaps the group movement so its nearest edge meets a snap point; returns the delta.</summary>
        double SnapDelta(double dt, List<Clip> group)
        {
            _snapAt = -1;
            if (!Snapping || Keyboard.IsKeyDown(Key.LeftShift)) return dt;
            double best = dt, bestD = SnapThreshold;
            // Materialized once because it is scanned for every edge of every clip in the group.
            var pts = SnapPoints(group, true).ToList();
            foreach (Clip c in group)
                foreach (double edge in new double[] { c.Start, c.End })
                    foreach (double q in pts)
                    {
                        double d = Math.Abs(edge + dt - q);
                        // Aligns whichever group edge lands nearest a point. A clip from 10 to 14
                        // s dragged 2.05 s puts its end at 16.05; a point at 16.1 within the
                        // radius makes the delta 2.1.
                        if (d < bestD) { bestD = d; best = q - edge; _snapAt = q; }
                    }
            return best;
        }
        #endregion

        #region Mouse
        void OnDown(object sender, MouseButtonEventArgs e)
        {
            _lanes.Focus();
            Point p = e.GetPosition(_lanes);
            _down = p;
            Clip c; Track t;
            Zone z = HitTest(p, out c, out t);
            _hitClip = c; _hitTrack = t;
            _checkpointed = false;

            // Any press in the lanes stops playback first.
            if (W.Playing) W.StopPlayback();

            // A press on a transition card selects the transition and starts no drag.
            if (z == Zone.Transition) { W.SelectTransition(c); e.Handled = true; return; }

            if (c == null)
            {
                // empty: marquee or clear
                _marqueeBase = (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0
                    ? new HashSet<string>(W.Sel) : new HashSet<string>();
                // A plain press on empty space clears the selection before the marquee starts.
                if (_marqueeBase.Count == 0) W.ClearSelection();
                _mode = Mode.Marquee;
                _marquee = new Rect(p, p);
                _lanes.CaptureMouse();
                return;
            }

            if (Tool == CutTool.Razor)
            {
                if (t.Lock) { W.Toast(t.Name + " is locked"); return; }
                // Splits at the previewed razor time if there is one, otherwise at the pointer
                // time passed through U.Snap. Commit gets a null label when nothing was split off.
                double at = _razorT >= 0 ? _razorT : U.Snap(TimeAt(p.X), P.Fps);
                W.Checkpoint();
                List<Clip> right = Edits.Split(P, c, at);
                W.Commit(right.Count > 0 ? "Split" : null);
                return;
            }

            // Ctrl+click toggles the clip (with its linked partners); Alt+click bypasses links
            // and operates on just the clicked clip.
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            bool alt = (Keyboard.Modifiers & ModifierKeys.Alt) != 0;
            var add = new List<Clip> { c };
            if (LinkedSelection && !alt) add.AddRange(P.Linked(c));

            if (ctrl)
            {
                // Ctrl toggles by the clicked clip's state and applies the same result to its
                // partners, then returns without starting a drag.
                bool select = !W.Sel.Contains(c.Id);
                foreach (Clip x in add) { if (select) W.Sel.Add(x.Id); else W.Sel.Remove(x.Id); }
                W.SelectionChanged();
                return;
            }
            // Clicking a clip that is already selected keeps the selection, so a multi-selection
            // can be dragged; Alt always reselects just the clip.
            if (!W.Sel.Contains(c.Id) || alt)
            {
                W.Sel.Clear(); foreach (Clip x in add) W.Sel.Add(x.Id);
                W.SelTrans = null; W.SelectionChanged();
            }

            // On a locked track the selection still changes, but no drag is prepared.
            if (t.Lock) { W.Toast(t.Name + " is locked"); return; }

            // A move drags every selected clip on an unlocked track; Alt drags only the clicked
            // clip.
            _group = alt ? new List<Clip> { c } : P.AllClips.Where(x => W.Sel.Contains(x.Id) && !P.TrackOf(x).Lock).ToList();
            // Trimming acts on the clicked clip and its linked partners on unlocked tracks, rather
            // than on the whole selection.
            if (z == Zone.Left || z == Zone.Right)
                _group = alt || !LinkedSelection ? new List<Clip> { c } : add.Where(x => !P.TrackOf(x).Lock).ToList();
            // Fade and volume handles act on one clip only.
            if (z == Zone.FadeIn || z == Zone.FadeOut || z == Zone.Volume) _group = new List<Clip> { c };

            _orig.Clear();
            // The snapshot order is Start, Duration, In, FadeIn, FadeOut, Volume; trim code and
            // CancelDrag read it by index.
            foreach (Clip g in _group) _orig[g] = new[] { g.Start, g.Duration, g.In, g.FadeIn, g.FadeOut, g.Volume };

            // The action is chosen only once the pointer moves, so a plain click selects without
            // editing.
            _mode = Mode.Pending; _pendingZone = z;
            _lanes.CaptureMouse();
            e.Handled = true;
        }

        /// <summary>
        /// Zone under the pointer at press, read when Pending turns into a real mode.
        /// </summary>
        Zone _pendingZone;

        void OnMove(object sender, MouseEventArgs e)
        {
            Point p = e.GetPosition(_lanes);
            if (_mode == Mode.None)
            {
                Clip c; Track t;
                Zone z = HitTest(p, out c, out t);
                // Hover drives the grab dots and the razor preview.
                if (!ReferenceEquals(c, _hover)) { _hover = c; _lanes.InvalidateVisual(); }
                if (Tool == CutTool.Razor)
                {
                    _lanes.Cursor = Cursors.Cross;
                    // The razor preview exists only over a clip.
                    double rz = c != null ? U.Snap(TimeAt(p.X), P.Fps) : -1;
                    if (rz >= 0 && Snapping && !Keyboard.IsKeyDown(Key.LeftShift))
                    {
                        double q = SnapTime(rz, null, false);
                        // The snapped time is used when a snap point was hit, and the guide is
                        // cleared afterwards so only the razor line shows.
                        if (Math.Abs(q - W.Playhead) < 1e-9 || _snapAt >= 0) rz = q;
                        _snapAt = -1;
                    }
                    if (rz != _razorT) { _razorT = rz; _over.InvalidateVisual(); }
                }
                else
                {
                    Cursor cur = Cursors.Arrow;
                    // Locked clips show a no-entry cursor; zones otherwise pick the resize, hand
                    // or vertical-resize cursor.
                    if (t != null && t.Lock && c != null) cur = Cursors.No;
                    else if (z == Zone.Left || z == Zone.Right) cur = Cursors.SizeWE;
                    else if (z == Zone.FadeIn || z == Zone.FadeOut || z == Zone.Transition) cur = Cursors.Hand;
                    else if (z == Zone.Volume) cur = Cursors.SizeNS;
                    _lanes.Cursor = cur;
                }
                return;
            }
            // Moves without the left button are ignored once a mode is active.
            if (e.LeftButton != MouseButtonState.Pressed) return;

            if (_mode == Mode.Marquee)
            {
                // The rectangle is spanned between the press point and the pointer in lane
                // coordinates, so it works in any direction.
                _marquee = new Rect(_down, p);
                var hit = new HashSet<string>(_marqueeBase);
                foreach (Track t in P.Tracks)
                    foreach (Clip c in t.Clips)
                        if (ClipRect(c, t).IntersectsWith(_marquee))
                        {
                            hit.Add(c.Id);
                            if (LinkedSelection) foreach (Clip l in P.Linked(c)) hit.Add(l.Id);
                        }
                // Selection is replaced and announced only when the set actually changes, avoiding
                // a notification on every mouse move.
                if (!hit.SetEquals(W.Sel)) { W.Sel.Clear(); foreach (string id in hit) W.Sel.Add(id); W.SelectionChanged(); }
                _over.InvalidateVisual();
                return;
            }

            if (_mode == Mode.Pending)
            {
                // A 4 px dead zone in each direction separates a click from a drag.
                if (Math.Abs(p.X - _down.X) < 4 && Math.Abs(p.Y - _down.Y) < 4) return;
                switch (_pendingZone)
                {
                    case Zone.Left: _mode = Mode.TrimL; break;
                    case Zone.Right: _mode = Mode.TrimR; break;
                    case Zone.FadeIn: _mode = Mode.FadeIn; break;
                    case Zone.FadeOut: _mode = Mode.FadeOut; break;
                    case Zone.Volume: _mode = Mode.Volume; break;
                    default: _mode = Mode.Move; break;
                }
                // Trim, fade and volume change clips live, so they checkpoint now; a move leaves
                // the data alone until OnUp.
                if (_mode != Mode.Move) { W.Checkpoint(); _checkpointed = true; }
            }

            // Horizontal pointer travel since the press, in seconds.
            double dt = (p.X - _down.X) / Pps;

            switch (_mode)
            {
                case Mode.Move:
                {
                    double minStart = _group.Min(x => x.Start);
                    // The delta is clamped so the earliest clip cannot start before 0, snapped,
                    // passed through U.Snap with P.Fps, then clamped again because snapping may
                    // have pushed it negative.
                    double ndt = Math.Max(-minStart, dt);
                    ndt = SnapDelta(ndt, _group);
                    ndt = Math.Max(-minStart, U.Snap(ndt, P.Fps));
                    _dragDt = ndt;
                    // The track offset counts only tracks of the hit clip's kind.
                    List<Track> same = P.Tracks.Where(x => x.Kind == _hitTrack.Kind).ToList();
                    Track target = NearestTrack(p.Y, _hitTrack.Kind);
                    int d = same.IndexOf(target) - same.IndexOf(_hitTrack);
                    bool ok = true;
                    foreach (Clip c in _group)
                    {
                        Track src = P.TrackOf(c);
                        if (src.Kind != _hitTrack.Kind) continue;
                        int idx = same.IndexOf(src) + d;
                        // If any clip of that kind would land outside the list or on a locked
                        // track, the previous offset is kept.
                        if (idx < 0 || idx >= same.Count || same[idx].Lock) { ok = false; break; }
                    }
                    if (ok) _dragDTrack = d;
                    // Previews the frame at the hit clip's proposed start.
                    W.PeekFrame(_hitClip.Start + _dragDt);
                    break;
                }

                case Mode.TrimL:
                {
                    // maxL is how far the left edge may go left, the smallest room in the group;
                    // maxR is how far it may go right, leaving at least one frame.
                    double maxL = double.MaxValue, maxR = double.MaxValue;
                    foreach (Clip c in _group)
                    {
                        var o = _orig[c];
                        Track t = P.TrackOf(c);
                        maxL = Math.Min(maxL, RoomLeftAt(t, c, o));
                        maxR = Math.Min(maxR, o[1] - P.FrameDur);
                    }
                    double target = _orig[_hitClip][0] + dt;
                    if (Snapping && !Keyboard.IsKeyDown(Key.LeftShift)) target = SnapTime(target, _group, false); else _snapAt = -1;
                    // One delta applies to the whole group, so linked clips trim together. With
                    // Start 10, Duration 5, In 2, Speed 1 and a neighbour ending at 8, maxL is 2,
                    // so a −3 s drag gives Start 8, Duration 7 and In 0.
                    double dd = U.Clamp(U.Snap(target - _orig[_hitClip][0], P.Fps), -maxL, maxR);
                    foreach (Clip c in _group)
                    {
                        var o = _orig[c];
                        c.Start = o[0] + dd;
                        c.Duration = o[1] - dd;
                        c.In = Math.Max(0, o[2] + dd * c.Speed);
                        // A fade may not be longer than the shortened clip.
                        c.FadeIn = Math.Min(o[3], c.Duration);
                    }
                    W.PeekFrame(_hitClip.Start);
                    W.LiveChanged();
                    break;
                }

                case Mode.TrimR:
                {
                    // Mirror of TrimL: maxR is room to lengthen, maxL leaves at least one frame.
                    double maxL = double.MaxValue, maxR = double.MaxValue;
                    foreach (Clip c in _group)
                    {
                        var o = _orig[c];
                        Track t = P.TrackOf(c);
                        maxR = Math.Min(maxR, RoomRightAt(t, c, o));
                        maxL = Math.Min(maxL, o[1] - P.FrameDur);
                    }
                    double target = _orig[_hitClip][0] + _orig[_hitClip][1] + dt;
                    if (Snapping && !Keyboard.IsKeyDown(Key.LeftShift)) target = SnapTime(target, _group, false); else _snapAt = -1;
                    // Snapping aims at the end edge. With a 30 s source, In 2, Duration 5 and the
                    // next clip at 18 s from an end of 15 s, maxR is min(23, 3) = 3 s.
                    double dd = U.Clamp(U.Snap(target - _orig[_hitClip][0] - _orig[_hitClip][1], P.Fps), -maxL, maxR);
                    foreach (Clip c in _group)
                    {
                        var o = _orig[c];
                        c.Duration = o[1] + dd;
                        c.FadeOut = Math.Min(o[4], c.Duration);
                    }
                    // Previews the last frame inside the new end.
                    W.PeekFrame(_hitClip.End - P.FrameDur);
                    W.LiveChanged();
                    break;
                }

                case Mode.FadeIn:
                {
                    Rect r = ClipRect(_hitClip, _hitTrack);
                    // Fade length is the pointer distance from the left edge, kept between 0 and
                    // the part of the clip not already used by the other fade.
                    _hitClip.FadeIn = U.Snap(U.Clamp((p.X - r.Left) / Pps, 0, _hitClip.Duration - _hitClip.FadeOut), P.Fps);
                    W.LiveChanged();
                    break;
                }
                case Mode.FadeOut:
                {
                    Rect r = ClipRect(_hitClip, _hitTrack);
                    // Measured from the right edge, with the same limit against FadeIn.
                    _hitClip.FadeOut = U.Snap(U.Clamp((r.Right - p.X) / Pps, 0, _hitClip.Duration - _hitClip.FadeIn), P.Fps);
                    W.LiveChanged();
                    break;
                }
                case Mode.Volume:
                {
                    Rect r = ClipRect(_hitClip, _hitTrack);
                    Rect body = new Rect(r.X, r.Top + 15, r.Width, r.Height - 15);
                    // The inverse of VolumeY with the 15 px audio header, rounded to two decimals.
                    // A pointer a quarter of the way down the body gives 2 × 0.75 = 1.5.
                    _hitClip.Volume = Math.Round(U.Clamp(2 * (1 - (p.Y - body.Top) / Math.Max(1, body.Height)), 0, 2), 2);
                    W.LiveChanged();
                    W.Status("Volume " + (int)Math.Round(_hitClip.Volume * 100) + "%");
                    break;
                }
            }
            _lanes.InvalidateVisual();
            _over.InvalidateVisual();
        }

        /// <summary>
        /// Room left is limited by timeline zero, by the unused source before In (for video and
        /// audio, converted by speed), and by the gap to earlier clips not in the group. It is
        /// never negative.
        /// </summary>
        double RoomLeftAt(Track t, Clip g, double[] o)
        {
            double room = o[0];
            if (g.Kind == ClipKind.Video || g.Kind == ClipKind.Audio) room = Math.Min(room, o[2] / g.Speed);
            // Group members are ignored because they move with this clip; the tolerance counts a
            // clip ending exactly at the start as touching.
            foreach (Clip n in t.Clips)
                if (!ReferenceEquals(n, g) && !_group.Contains(n) && n.End <= o[0] + 1e-6)
                    room = Math.Min(room, o[0] - n.End);
            return Math.Max(0, room);
        }

        /// <summary>
        /// Room right is limited by the unused source after the clip (for video and audio with a
        /// known duration) and by the gap to later clips not in the group.
        /// </summary>
        double RoomRightAt(Track t, Clip g, double[] o)
        {
            double room = double.MaxValue;
            MediaItem it = P.FindMedia(g.MediaId);
            // With In 2, Duration 5, Speed 1 and a 30 s source, the remaining source is 30 − 7 =
            // 23 s.
            if (g.Kind == ClipKind.Video || g.Kind == ClipKind.Audio)
                if (it != null && it.Duration > 0)
                    room = Math.Min(room, (it.Duration - (o[2] + o[1] * g.Speed)) / g.Speed);
            double end = o[0] + o[1];
            foreach (Clip n in t.Clips)
                if (!ReferenceEquals(n, g) && !_group.Contains(n) && n.Start >= end - 1e-6)
                    room = Math.Min(room, n.Start - end);
            return Math.Max(0, room);
        }

        /// <summary>
        /// Only clips of the hit track's kind change track; the index is clamped to the same-kind
        /// list.
        /// </summary>
        Track MovedTrack(Clip c, Track src)
        {
            if (src == null || _hitTrack == null || src.Kind != _hitTrack.Kind || _dragDTrack == 0) return src;
            List<Track> same = P.Tracks.Where(x => x.Kind == src.Kind).ToList();
            int i = Math.Max(0, Math.Min(same.Count - 1, same.IndexOf(src) + _dragDTrack));
            return same[i];
        }

        void OnUp(object sender, MouseButtonEventArgs e)
        {
            Mode m = _mode;
            // _mode is cleared before capture is released, so the LostMouseCapture handler does
            // not cancel this drag.
            _mode = Mode.None;
            _lanes.ReleaseMouseCapture();
            _snapAt = -1;
            switch (m)
            {
                case Mode.Move:
                    // A release without net movement commits nothing and takes no checkpoint.
                    if (Math.Abs(_dragDt) > 1e-9 || _dragDTrack != 0)
                    {
                        W.Checkpoint();
                        var dst = new Dictionary<Clip, Track>();
                        // Destinations are resolved while each clip is still in its source track,
                        // because the next loop removes them.
                        foreach (Clip g in _group) dst[g] = MovedTrack(g, P.TrackOf(g));
                        var set = new HashSet<Clip>(_group);
                        // All group clips are removed first, so they never collide with each other
                        // during placement.
                        foreach (Clip g in _group) P.TrackOf(g).Clips.Remove(g);
                        foreach (Clip g in _group) g.Start = U.Snap(g.Start + _dragDt, P.Fps);
                        foreach (Clip g in _group)
                        {
                            Track t = dst[g];
                            // The group set is passed so clearing space for one clip leaves the
                            // other moved clips alone.
                            Edits.ClearRange(P, t, g.Start, g.End, set);
                            t.Clips.Add(g);
                            t.Sort();
                        }
                        Edits.Normalize(P);
                        // Moved clips jump to their place instead of gliding from the old spot.
                        Instant(_group);
                        W.Commit("Move");
                    }
                    break;
                case Mode.TrimL:
                case Mode.TrimR:
                    // Trims already changed the clips live; only normalization, the instant flag
                    // and the commit remain.
                    Edits.Normalize(P);
                    Instant(_group);
                    W.Commit("Trim");
                    break;
                case Mode.FadeIn:
                case Mode.FadeOut:
                    // The checkpoint was taken when the drag started, so only the commit is
                    // needed.
                    W.Commit("Fade");
                    break;
                case Mode.Volume:
                    W.Commit("Volume");
                    break;
            }
            _dragDt = 0; _dragDTrack = 0;
            W.EndPeek();
            Redraw();
        }

        void CancelDrag()
        {
            // Only modes that changed clips live are restored from _orig; a move only changed
            // _dragDt.
            if (_mode == Mode.TrimL || _mode == Mode.TrimR || _mode == Mode.FadeIn || _mode == Mode.FadeOut || _mode == Mode.Volume)
            {
                foreach (var kv in _orig)
                {
                    kv.Key.Start = kv.Value[0]; kv.Key.Duration = kv.Value[1]; kv.Key.In = kv.Value[2];
                    kv.Key.FadeIn = kv.Value[3]; kv.Key.FadeOut = kv.Value[4]; kv.Key.Volume = kv.Value[5];
                }
                // Drops the checkpoint taken when the drag began.
                if (_checkpointed) W.DropCheckpoint();
            }
            _mode = Mode.None; _dragDt = 0; _dragDTrack = 0; _snapAt = -1;
            W.EndPeek();
            Redraw();
        }

        /// <summary>
        /// True while any mouse mode is active, including a ruler scrub.
        /// </summary>
        public bool Busy { get { return _mode != Mode.None; } }
        public void Escape()
        {
            if (_mode == Mode.None) return;
            // A scrub ends on a frame, as on mouse-up.
            bool scrub = _mode == Mode.Seek;
            Mouse.Capture(null); CancelDrag();
            if (scrub) W.ScrubEnded();
        }

        /// <summary>
        /// The menu depends on what was hit: a transition card, a clip, empty lane space, or
        /// nothing, in which case no menu opens.
        /// </summary>
        void OnRightClick(object sender, MouseButtonEventArgs e)
        {
            Point p = e.GetPosition(_lanes);
            Clip c; Track t;
            Zone z = HitTest(p, out c, out t);
            var m = new ContextMenu();

            if (z == Zone.Transition && c != null)
            {
                W.SelectTransition(c);
                foreach (string ty in Trans.Types)
                {
                    string type = ty;
                    // Choosing a type sets it on this clip and sets any linked clip that already
                    // has a transition to "dissolve".
                    var mi = Menus.Item(Trans.Label(ty), () => { W.Checkpoint(); c.Trans = type; 
                        foreach (var lk in P.Linked(c)) if (lk.Trans != null) lk.Trans = "dissolve";
                        W.Commit(Trans.Label(type)); });
                    mi.IsChecked = c.Trans == ty;
                    m.Items.Add(mi);
                }
                m.Items.Add(new Separator());
                m.Items.Add(Menus.Item("\uE74D", "Remove transition", () =>
                {
                    W.Checkpoint(); Edits.RemoveTransition(P, c); W.SelTrans = null; W.Commit("Transition removed");
                }));
            }
            else if (c != null)
            {
                if (!W.Sel.Contains(c.Id))
                {
                    W.Sel.Clear(); W.Sel.Add(c.Id);
                    if (LinkedSelection) foreach (Clip l in P.Linked(c)) W.Sel.Add(l.Id);
                    W.SelectionChanged();
                }
                // The split time is fixed when the menu opens, not when the item is chosen.
                double at = U.Snap(TimeAt(p.X), P.Fps);
                m.Items.Add(Menus.Item("\uE8C6", "Split here", () => { W.Checkpoint(); W.Commit(Edits.Split(P, c, at).Count > 0 ? "Split" : null); }));
                m.Items.Add(Menus.Item("\uE8C6", "Split at playhead  (S)", () => W.SplitAtPlayhead()));
                m.Items.Add(new Separator());
                var sp = Menus.Item("Speed", null as System.Action);
                foreach (double s in new[] { 0.25, 0.5, 0.75, 1.0, 1.5, 2.0, 4.0 })
                {
                    double sv = s;
                    var smi = Menus.Item(U.F(s) + "×", () => W.SetSpeed(sv));
                    smi.IsChecked = Math.Abs(c.Speed - s) < 1e-6;
                    sp.Items.Add(smi);
                }
                // Speed is offered only for video and audio clips.
                sp.IsEnabled = c.Kind == ClipKind.Video || c.Kind == ClipKind.Audio;
                m.Items.Add(sp);
                // A linked clip offers unlinking; otherwise linking is offered when more than one
                // clip is selected.
                if (c.LinkId != null) m.Items.Add(Menus.Item("\uE71B", "Unlink audio and video", () => { W.Checkpoint(); Edits.Unlink(P, new[] { c }); W.Commit("Unlinked"); }));
                else if (W.Sel.Count > 1) m.Items.Add(Menus.Item("\uE71B", "Link selected clips", () =>
                {
                    W.Checkpoint();
                    var all = P.AllClips.Where(x => W.Sel.Contains(x.Id)).ToList();
                    Edits.Link(P, all); W.Commit("Linked");
                }));
                m.Items.Add(new Separator());
                m.Items.Add(Menus.Item("\uE74D", "Delete  (Del)", () => W.DeleteSelection(false)));
                m.Items.Add(Menus.Item("\uE74D", "Ripple delete  (Shift+Del)", () => W.DeleteSelection(true)));
            }
            else if (t != null)
            {
                double at = TimeAt(p.X);
                Track tr = t;
                m.Items.Add(Menus.Item("Close gap", () => { W.Checkpoint(); W.Commit(Edits.CloseGap(P, tr, at) ? "Gap closed" : null); }));
                // A title is placed on this track only when it is a video track; otherwise null is
                // passed.
                m.Items.Add(Menus.Item("\uE8D2", "Add title here", () => W.AddTitleAt(tr.Kind == TrackKind.Video ? tr : null, at, null)));
                m.Items.Add(new Separator());
                m.Items.Add(Menus.Item("\uE710", "Add video track", () => W.AddTrack(TrackKind.Video)));
                m.Items.Add(Menus.Item("\uE710", "Add audio track", () => W.AddTrack(TrackKind.Audio)));
            }
            else return;

            m.PlacementTarget = _lanes; m.Placement = PlacementMode.MousePoint; m.IsOpen = true;
            e.Handled = true;
        }
        #endregion

        #region Drag and drop
        void OnDragOver(object sender, DragEventArgs e)
        {
            Point p = e.GetPosition(_lanes);
            e.Effects = DragDropEffects.None;
            // Ghost state is rebuilt on every drag event, so a stale ghost never stays after the
            // data or pointer changes.
            _ghostT = -1;
            _ghostTrack = _ghostTrack2 = null;

            if (e.Data.GetDataPresent("CutMedia") || e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                MediaItem it = e.Data.GetDataPresent("CutMedia") ? P.FindMedia((string)e.Data.GetData("CutMedia")) : null;
                // Image items and unknown files get 5 s ghosts; other items use their own
                // duration.
                double dur = it != null ? (it.Kind == MediaKind.Image ? 5 : it.Duration) : 5;
                // Items go to a video track unless they are audio items or video items without a
                // video stream.
                TrackKind kind = it == null || (it.Kind != MediaKind.Audio && (it.HasVideo || it.Kind != MediaKind.Video))
                    ? TrackKind.Video : TrackKind.Audio;
                if (it == null)
                {
                    var files = e.Data.GetData(DataFormats.FileDrop) as string[];
                    if (files == null || !files.Any(MediaItem.IsMediaFile)) { e.Handled = true; return; }
                    // For dropped files, the first file's extension decides the kind.
                    if (MediaItem.AudioExts.Contains(System.IO.Path.GetExtension(files[0]).ToLowerInvariant()))
                        kind = TrackKind.Audio;
                }
                Track t = TrackAtY(p.Y);
                // If the pointer is over a track of the wrong kind or no track, the nearest track
                // of the right kind is used; locked tracks refuse the drop.
                if (t == null || t.Kind != kind) t = NearestTrack(p.Y, kind);
                if (t == null || t.Lock) { e.Handled = true; return; }
                double gt = U.Snap(TimeAt(p.X), P.Fps);
                if (Snapping)
                {
                    // Both the start and the end of the ghost are snapped, and whichever moves
                    // less wins. At gt 10.02 with a 5 s item, an edge at 10.0 beats an end snap
                    // giving 10.1.
                    double q1 = SnapTime(gt, null, false), q2 = SnapTime(gt + dur, null, false) - dur;
                    gt = Math.Abs(q1 - gt) <= Math.Abs(q2 - gt) ? q1 : q2;
                    // Rerun so _snapAt marks the chosen point, since the second call above
                    // overwrote it.
                    SnapTime(gt, null, false);
                }
                _ghostT = Math.Max(0, gt);
                _ghostDur = dur; _ghostTrack = t;
                // A video item with audio also shows a ghost on the audio track at the same
                // bottom-up index as its video track.
                if (it != null && it.Kind == MediaKind.Video && it.HasAudio && kind == TrackKind.Video)
                {
                    var videos = P.VideoBottomUp; var ta = P.AudioTracks.ToList();
                    int i = videos.IndexOf(t);
                    _ghostTrack2 = i >= 0 && i < ta.Count ? ta[i] : null;
                }
                e.Effects = DragDropEffects.Copy;
            }
            else if (e.Data.GetDataPresent("CutTransition"))
            {
                Clip b; Track t; bool atEnd;
                if (CutNear(p, out b, out t, out atEnd))
                {
                    e.Effects = DragDropEffects.Copy;
                    // The guide marks the cut the transition would use.
                    _snapAt = atEnd ? b.End : b.Start;
                }
                else _snapAt = -1;
            }
            else if (e.Data.GetDataPresent("CutTitle"))
            {
                Track t = TrackAtY(p.Y);
                if (t != null && t.Kind == TrackKind.Video && !t.Lock)
                {
                    // Titles get a 4 s ghost on unlocked video tracks only.
                    _ghostT = U.Snap(TimeAt(p.X), P.Fps);
                    _ghostDur = 4; _ghostTrack = t;
                    e.Effects = DragDropEffects.Copy;
                }
            }
            _over.InvalidateVisual();
            e.Handled = true;
        }

        /// <summary>Drop position maps to the nearest cut within 24px: left half belongs to the clip on the left.</summary>
        bool CutNear(Point pt, out Clip b, out Track t, out bool atEnd)
        {
            b = null; atEnd = false;
            t = TrackAtY(pt.Y);
            if (t == null || t.Lock) return false;
            double at = TimeAt(pt.X);
            // The search radius is 24 px in seconds. Every clip start counts as a cut; a clip end
            // counts only when no clip follows it directly, where a fade to black applies.
            double bestD = 24.0 / Pps;
            foreach (Clip c in t.Clips)
            {
                double d = Math.Abs(c.Start - at);
                if (d < bestD) { bestD = d; b = c; atEnd = false; }
                if (Edits.NextAdjacent(P, t, c) == null)
                {
                    d = Math.Abs(c.End - at);
                    if (d < bestD) { bestD = d; b = c; atEnd = true; }
                }
            }
            // Away from any cut, a point inside a clip picks the nearer half: the left half takes
            // the clip's start, the right half takes the next adjacent clip's start, or the clip's
            // own end if none follows.
            if (b == null)
            {
                Clip c = t.ClipAt(at);
                if (c != null)
                {
                    atEnd = at - c.Start > c.End - at && Edits.NextAdjacent(P, t, c) == null;
                    b = atEnd || at - c.Start <= c.End - at ? c : Edits.NextAdjacent(P, t, c);
                    if (b == null) { b = c; atEnd = true; }
                }
            }
            return b != null;
        }

        void OnDrop(object sender, DragEventArgs e)
        {
            Point p = e.GetPosition(_lanes);
            // Placement uses the ghost computed by the last drag-over event, not a fresh pointer
            // lookup.
            double gt = _ghostT;
            Track t = _ghostTrack;
            _ghostT = -1; _snapAt = -1;
            _over.InvalidateVisual();

            if (e.Data.GetDataPresent("CutMedia") && t != null)
            {
                MediaItem it = P.FindMedia((string)e.Data.GetData("CutMedia"));
                if (it != null) W.PlaceMedia(new List<MediaItem> { it }, t, gt);
            }
            else if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = e.Data.GetData(DataFormats.FileDrop) as string[];
                // Files fall back to the pointer time when no ghost was shown.
                if (files != null) W.ImportAndPlace(files, t, gt >= 0 ? gt : TimeAt(p.X));
            }
            else if (e.Data.GetDataPresent("CutTransition"))
            {
                Clip b; Track tr; bool atEnd;
                if (CutNear(p, out b, out tr, out atEnd))
                {
                    string type = (string)e.Data.GetData("CutTransition");
                    W.Checkpoint();
                    string label;
                    // An open clip end gets a 1 s fade out; a cut gets a transition of the dropped
                    // type, which is then selected if it was applied.
                    if (atEnd)
                    {
                        Edits.ApplyFadeOut(P, b, 1);
                        label = "Fade to black";
                    }
                    else
                    {
                        label = Edits.ApplyTransition(P, b, type, 1);
                        if (b.Trans != null) W.SelTrans = b.Id;
                    }
                    W.Commit(label);
                }
            }
            else if (e.Data.GetDataPresent("CutTitle") && t != null)
            {
                W.AddTitleAt(t, gt, (string)e.Data.GetData("CutTitle"));
            }
            e.Handled = true;
        }
        #endregion
    }
}
