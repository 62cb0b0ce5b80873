/*
 * Draws and edits the value-over-time curve of one property of a layer. Keyframes live on a Prop
 * and are blended with Ease.Bezier. GraphCanvas keeps a visible time and value window, maps it to
 * pixels, and samples Prop.At, or its numeric speed, to draw one polyline per dimension. Mouse
 * gestures write straight into Keyframe fields: left-drag moves a key or bends a handle,
 * right-drag pans, and the wheel zooms. Every move calls _ed.Raise(Change.Values), and _ed.Commit
 * runs once on release after real movement. Prop.Set and ToggleStopwatch keep Keys sorted and
 * switch a property between static and animated.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Dratazo.Common;

namespace Dratazo.Motion
{
    /// <summary>
    /// The ease-curve view: value over time for the selected property.
    /// Wheel zooms, shift-wheel zooms values, right-drag pans; click a keyframe
    /// to select, drag to move, its handle to bend, shift for multi-select.
    /// </summary>
    public class GraphCanvas : FrameworkElement
    {
        readonly GraphEditor _ge;
        readonly Editor _ed;
        /// <summary>
        /// The visible window, in local seconds and graph units. These defaults hold only until the
        /// first Fit, and X, Y, Tx and Vy all read them.
        /// </summary>
        double _t0 = 0, _t1 = 60, _v0 = -100, _v1 = 300;
        /// <summary>
        /// Layer id, property key and mode of the last fit. AutoFit refits only when this changes,
        /// and null means never fitted, so OnRender fits before drawing.
        /// </summary>
        string _fitKey;
        /// <summary>
        /// _dragKey of -1 means no left-drag is active. _dragDim is the curve dimension under the
        /// pointer.
        /// </summary>
        int _dragKey = -1, _dragDim, _dragHandle; // handle: 0=key 1=out 2=in
        bool _moved;
        /// <summary>
        /// Press position, shared by the left-drag threshold and the right-drag pan.
        /// </summary>
        Point _down;
        /// <summary>
        /// Time and a copy of the value at press. Shift axis-locking restores the unlocked axis
        /// from these.
        /// </summary>
        double _origT;
        double[] _origV;
        bool _panning;
        /// <summary>
        /// Window snapshot taken at right-press. Pan offsets are measured from it, so they don't
        /// build up from move to move.
        /// </summary>
        double _pt0, _pt1, _pv0, _pv1;

        public GraphCanvas(GraphEditor ge, Editor ed)
        {
            _ge = ge;
            _ed = ed;
            ClipToBounds = true;
            Focusable = false;
            // The pixel mapping depends on ActualWidth and ActualHeight, so a resize must redraw.
            SizeChanged += (_, __) => InvalidateVisual();
        }

        Prop P => _ed.GraphProp;
        Layer L => _ed.GraphLayer;

        public void AutoFit()
        {
            // Builds the same key Fit stores, for example layer "a", prop "b" in value mode gives
            // "a|b|v". The view is refitted only when the selection or mode changes, so the user's
            // zoom survives other edits.
            string key = (_ed.GraphLayerId ?? "") + "|" + (_ed.GraphPropKey ?? "") + "|" + (_ge.SpeedMode ? "s" : "v");
            if (key == _fitKey)
                return;
            Fit();
        }

        public void Fit()
        {
            Prop p = P;
            Layer l = L;
            _fitKey = (_ed.GraphLayerId ?? "") + "|" + (_ed.GraphPropKey ?? "") + "|" + (_ge.SpeedMode ? "s" : "v");
            if (p == null || l == null || _ed.Comp == null)
            {
                InvalidateVisual();
                return;
            }
            // With two or more keys, the span runs from the first key to the last plus 8% on each
            // side. Keys at 1 s and 6 s give 0.6 to 6.4.
            if (p.Animated && p.Keys.Count >= 2)
            {
                _t0 = p.Keys[0].Time;
                _t1 = p.Keys[p.Keys.Count - 1].Time;
                double pad = (_t1 - _t0) * 0.08;
                _t0 -= pad;
                _t1 += pad;
            }
            else
            {
                // Layer in and out points are converted to local time by subtracting StartTime.
                _t0 = l.InPoint - l.StartTime;
                _t1 = l.OutPoint - l.StartTime;
            }
            // A minimum span keeps X and Tx from dividing by nearly zero. A single instant widens
            // to one second.
            if (_t1 - _t0 < 0.1)
                _t1 = _t0 + 1;
            FitValues();
            InvalidateVisual();
        }

        /// <summary>
        /// Sets _v0 and _v1 from 121 evenly spaced samples of the current time window. It expects P
        /// to be non-null, which Fit checks first.
        /// </summary>
        void FitValues()
        {
            Prop p = P;
            double lo = double.MaxValue, hi = double.MinValue;
            int samples = 120;
            for (int s = 0; s <= samples; s++)
            {
                double t = _t0 + (_t1 - _t0) * s / samples;
                if (_ge.SpeedMode)
                {
                    double sp = Speed(p, t);
                    lo = Math.Min(lo, sp);
                    hi = Math.Max(hi, sp);
                }
                else
                {
                    double[] v = Val(p, t);
                    foreach (double x in v)
                    {
                        lo = Math.Min(lo, x);
                        hi = Math.Max(hi, x);
                    }
                }
            }
            // The speed axis always includes zero, so a speed curve is read against rest.
            if (_ge.SpeedMode)
                lo = Math.Min(0, lo);
            // A flat curve gets a 2-unit range so the Y mapping stays finite.
            if (hi - lo < 1e-6)
            {
                lo -= 1;
                hi += 1;
            }
            // 14% padding on each side; lo 0 and hi 100 give -14 to 114.
            double pad = (hi - lo) * 0.14;
            _v0 = lo - pad;
            _v1 = hi + pad;
        }

        // Property value in graph units (colors in 0..255 so one scale fits).
        static double[] Val(Prop p, double t)
        {
            // For colors only the first three channels are scaled to 0..255, so alpha is not
            // plotted.
            double[] v = p.At(t);
            if (p.Kind == PropKind.Color)
            {
                double[] o = new double[3];
                for (int i = 0; i < 3; i++)
                    o[i] = v[i] * 255;
                return o;
            }
            return v;
        }

        /// <summary>
        /// Central difference with h = 1 ms, taking the Euclidean length across all dimensions. A
        /// linear move from 0 to 100 over 1 s differs by 0.2 across 2 ms, giving 100 units/sec.
        /// </summary>
        static double Speed(Prop p, double t)
        {
            double h = 0.001;
            double[] a = Val(p, t - h), b = Val(p, t + h);
            double s = 0;
            for (int i = 0; i < a.Length; i++)
                s += (b[i] - a[i]) * (b[i] - a[i]);
            return Math.Sqrt(s) / (2 * h);
        }

        /// <summary>
        /// Never below 10 px, so the mapping stays finite when the control is tiny.
        /// </summary>
        double W => Math.Max(10, ActualWidth - PadL - PadR);
        double H => Math.Max(10, ActualHeight - PadT - PadB);
        const double PadL = 46, PadR = 14, PadT = 14, PadB = 22;

        /// <summary>
        /// Time to pixel: with _t0 0, _t1 60 and W 600, t = 30 maps to 46 + 300 = 346. Y is flipped
        /// so larger values draw higher, and Tx and Vy are the exact inverses.
        /// </summary>
        double X(double t) => PadL + (t - _t0) / (_t1 - _t0) * W;
        double Y(double v) => PadT + (1 - (v - _v0) / (_v1 - _v0)) * H;
        double Tx(double x) => _t0 + (x - PadL) / W * (_t1 - _t0);
        double Vy(double y) => _v0 + (1 - (y - PadT) / H) * (_v1 - _v0);

        /// <summary>
        /// Pens and brushes are frozen, and a new one is made on every call.
        /// </summary>
        static Pen Pn(Color c, double w)
        {
            var p = new Pen(new SolidColorBrush(c), w);
            p.Freeze();
            return p;
        }

        static Brush Br(Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        protected override void OnRender(DrawingContext dc)
        {
            Palette pal = Theme.Current;
            double width = ActualWidth, height = ActualHeight;
            dc.DrawRectangle(Br(pal.Panel), null, new Rect(0, 0, width, height));
            Prop p = P;
            Layer l = L;
            Typeface tf = new Typeface("Segoe UI");
            if (p == null || l == null || _ed.Comp == null)
            {
                var hint = new FormattedText("Pick a property: click its name in the timeline.\nKeyframes and their bezier handles appear here.",
                    CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, tf, 12.5, Br(pal.SubText));
                hint.TextAlignment = TextAlignment.Center;
                dc.DrawText(hint, new Point(width / 2, height / 2 - hint.Height / 2));
                return;
            }
            // Only a canvas that has never been fitted is fitted here. Later refits go through
            // AutoFit or Fit.
            if (_fitKey == null)
                Fit();

            // Value grid + labels.
            Pen grid = Pn(Color.FromArgb(28, 240, 236, 225), 1);
            // Roughly five value lines, starting at the first multiple of the step at or above
            // _v0. The +0.5 centres 1-px lines on a pixel.
            double vstep = NiceStep((_v1 - _v0) / 5);
            for (double v = Math.Ceiling(_v0 / vstep) * vstep; v <= _v1; v += vstep)
            {
                double y = Math.Round(Y(v)) + 0.5;
                dc.DrawLine(grid, new Point(PadL, y), new Point(width - PadR, y));
                var txt = new FormattedText(Fmt.Num(Math.Round(v, 2)), CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, tf, 10, Br(pal.SubText));
                dc.DrawText(txt, new Point(PadL - 6 - txt.Width, y - txt.Height / 2));
            }
            // Time grid + labels.
            double fps = _ed.Comp.Fps;
            double tstep = NiceStep((_t1 - _t0) / 6);
            for (double t = Math.Ceiling(_t0 / tstep) * tstep; t <= _t1; t += tstep)
            {
                double x = Math.Round(X(t)) + 0.5;
                dc.DrawLine(grid, new Point(x, PadT), new Point(x, height - PadB));
                // Labels show composition time by adding StartTime back to local time.
                var txt = new FormattedText(Fmt.Timecode(t + l.StartTime, fps), CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, tf, 10, Br(pal.SubText));
                dc.DrawText(txt, new Point(x - txt.Width / 2, height - PadB + 4));
            }
            if (_ge.SpeedMode)
            {
                var u = new FormattedText("units / sec", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, tf, 10, Br(pal.SubText));
                dc.DrawText(u, new Point(PadL + 4, PadT));
            }

            // Speed mode draws one combined curve. Otherwise there is one curve per value
            // dimension, three for colors.
            int dims = _ge.SpeedMode ? 1 : Val(p, 0).Length;
            // Sampled about every 2 px, with at least 40 segments.
            int steps = (int)Math.Max(40, W / 2);
            for (int d = 0; d < dims; d++)
            {
                var g = new StreamGeometry();
                using (StreamGeometryContext ctx = g.Open())
                {
                    for (int i = 0; i <= steps; i++)
                    {
                        double t = _t0 + (_t1 - _t0) * i / steps;
                        double v = _ge.SpeedMode ? Speed(p, t) : Val(p, t)[d];
                        var pt = new Point(X(t), Y(v));
                        if (i == 0)
                            ctx.BeginFigure(pt, false, false);
                        else
                            ctx.LineTo(pt, true, true);
                    }
                }
                g.Freeze();
                Color c = dims == 1 ? pal.Accent : DimColors[d % DimColors.Length];
                dc.DrawGeometry(null, Pn(c, 1.8), g);
            }

            // Current time line.
            double cx = Math.Round(X(l.LocalTime(_ed.Time))) + 0.5;
            // The current-time line is drawn only when it falls inside the plot area.
            if (cx >= PadL && cx <= width - PadR)
                dc.DrawLine(Pn(Color.FromArgb(176, pal.Accent.R, pal.Accent.G, pal.Accent.B), 1), new Point(cx, PadT), new Point(cx, height - PadB));

            // Static properties show a flat curve and no keys, so the code returns before any key
            // drawing.
            if (!p.Animated)
            {
                var msg = new FormattedText("Not animated: turn on the stopwatch to add keyframes.",
                    CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, tf, 12, Br(pal.SubText));
                dc.DrawText(msg, new Point(PadL + 10, 20));
                return;
            }
            // Handles (selected keys only) then the key squares on top.
            for (int k = 0; k < p.Keys.Count; k++)
            {
                Keyframe key = p.Keys[k];
                for (int d = 0; d < dims; d++)
                {
                    Point kp = KeyPoint(p, k, d);
                    // Handles are shown only for selected keys in value mode. The outgoing handle
                    // needs a following segment that isn't held, and the incoming one needs a
                    // previous key that isn't held.
                    if (key.Selected && !_ge.SpeedMode)
                    {
                        if (k < p.Keys.Count - 1 && !key.Hold)
                            DrawHandle(dc, kp, HandlePoint(p, k, d, true));
                        if (k > 0 && !p.Keys[k - 1].Hold)
                            DrawHandle(dc, kp, HandlePoint(p, k, d, false));
                    }
                    // Squares are drawn after that key's handles so they sit on top of its handle
                    // lines.
                    Brush fill = key.Selected ? Br(pal.Accent) : Br(Color.FromRgb(240, 236, 225));
                    dc.DrawRectangle(fill, Pn(Color.FromRgb(20, 18, 13), 1), new Rect(kp.X - 4, kp.Y - 4, 8, 8));
                }
            }
            if (dims > 1)
            {
                // Legend labels in the same colors as the curves.
                string[] names = p.Kind == PropKind.Color ? new[] { "R", "G", "B" } : new[] { "X", "Y", "Z", "W" };
                double lx = PadL + 8;
                for (int d = 0; d < dims; d++)
                {
                    var t = new FormattedText(names[d], CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, tf, 11, Br(DimColors[d]));
                    dc.DrawText(t, new Point(lx, PadT + 2));
                    lx += t.Width + 10;
                }
            }
        }

        void DrawHandle(DrawingContext dc, Point k, Point h)
        {
            Palette pal = Theme.Current;
            dc.DrawLine(Pn(Color.FromArgb(192, pal.Accent.R, pal.Accent.G, pal.Accent.B), 1), k, h);
            dc.DrawEllipse(Br(pal.Panel), Pn(pal.Accent, 1.5), h, 4, 4);
        }

        /// <summary>
        /// Rounds a raw step to 1, 2, 5 or 10 times a power of ten. A raw step of 37 gives pow 10
        /// and n 3.7, so the result is 50. Zero or negative input returns 1.
        /// </summary>
        static double NiceStep(double raw)
        {
            if (raw <= 0)
                return 1;
            double pow = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            double n = raw / pow;
            double nice = n < 1.5 ? 1 : n < 3.5 ? 2 : n < 7.5 ? 5 : 10;
            return nice * pow;
        }

        Point KeyPoint(Prop p, int i, int d)
        {
            Keyframe k = p.Keys[i];
            if (_ge.SpeedMode)
                return new Point(X(k.Time), Y(Speed(p, k.Time + (i == p.Keys.Count - 1 ? -0.002 : 0.002))));
            double v = p.Kind == PropKind.Color ? k.V[d] * 255 : k.V[d];
            return new Point(X(k.Time), Y(v));
        }

        double Scale(Prop p, double v) => p.Kind == PropKind.Color ? v * 255 : v;

        /// <summary>
        /// Value change across segment i to i+1 in graph units. Handle Y offsets are stored as
        /// fractions of this.
        /// </summary>
        double SegDv(Prop p, int i, int d)
        {
            Keyframe a = p.Keys[i], b = p.Keys[i + 1];
            double dv = Scale(p, b.V[d]) - Scale(p, a.V[d]);
            if (Math.Abs(dv) < 1e-9)
                dv = (_v1 - _v0) * 0.3; // flat segment: give the handle some height
            return dv;
        }

        /// <summary>
        /// Outgoing handles are measured from this key toward the next one, and incoming handles
        /// from the previous key. For a key at 0 s with value 0, a next key at 2 s with value 100
        /// and OX = OY = 1/3, the handle sits at (0.667 s, 33.3).
        /// </summary>
        Point HandlePoint(Prop p, int i, int d, bool outgoing)
        {
            Keyframe a = p.Keys[i];
            if (outgoing)
            {
                Keyframe b = p.Keys[i + 1];
                double dt = b.Time - a.Time, dv = SegDv(p, i, d);
                return new Point(X(a.Time + a.OX * dt), Y(Scale(p, a.V[d]) + a.OY * dv));
            }
            Keyframe pr = p.Keys[i - 1];
            double dt2 = a.Time - pr.Time, dv2 = SegDv(p, i - 1, d);
            return new Point(X(pr.Time + a.IX * dt2), Y(Scale(p, pr.V[d]) + a.IY * dv2));
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            Prop p = P;
            if (p == null || !p.Animated)
                return;
            Point pt = e.GetPosition(this);
            _down = pt;
            _moved = false;
            int dims = _ge.SpeedMode ? 1 : Val(p, 0).Length;
            // Handles are tested before key squares, so a handle that overlaps a key wins. The hit
            // radius is 7 px.
            if (!_ge.SpeedMode)
            {
                for (int k = 0; k < p.Keys.Count; k++)
                    if (p.Keys[k].Selected)
                        for (int d = 0; d < dims; d++)
                        {
                            if (k < p.Keys.Count - 1 && !p.Keys[k].Hold && (HandlePoint(p, k, d, true) - pt).Length < 7)
                            {
                                Begin(k, d, 1);
                                e.Handled = true;
                                return;
                            }
                            if (k > 0 && !p.Keys[k - 1].Hold && (HandlePoint(p, k, d, false) - pt).Length < 7)
                            {
                                Begin(k, d, 2);
                                e.Handled = true;
                                return;
                            }
                        }
            }
            for (int k = 0; k < p.Keys.Count; k++)
                for (int d = 0; d < dims; d++)
                    if ((KeyPoint(p, k, d) - pt).Length < 7)
                    {
                        Keyframe key = p.Keys[k];
                        bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
                        // A plain click on an unselected key replaces the selection. Clicking an
                        // already selected key keeps the group, and shift adds to it.
                        if (!shift && !key.Selected)
                            _ed.ClearKeySelection();
                        key.Selected = true;
                        Begin(k, d, 0);
                        _ed.Raise(Change.Values);
                        e.Handled = true;
                        return;
                    }
            // A click on empty space clears the selection.
            _ed.ClearKeySelection();
            _ed.Raise(Change.Values);
        }

        void Begin(int i, int d, int handle)
        {
            Prop p = P;
            _dragKey = i;
            _dragDim = d;
            _dragHandle = handle;
            _origT = p.Keys[i].Time;
            // The value is copied so the original survives while k.V is reassigned during the
            // drag. Capturing the mouse keeps moves arriving outside the control.
            _origV = (double[])p.Keys[i].V.Clone();
            CaptureMouse();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            Point pt = e.GetPosition(this);
            if (_panning)
            {
                // Pixel deltas are converted with the snapshot window. Dragging right moves the
                // window earlier, so the content follows the cursor. Screen Y grows downward, so
                // dragging down raises the values shown.
                double dt = (pt.X - _down.X) / W * (_pt1 - _pt0);
                double dv = (pt.Y - _down.Y) / H * (_pv1 - _pv0);
                _t0 = _pt0 - dt;
                _t1 = _pt1 - dt;
                _v0 = _pv0 + dv;
                _v1 = _pv1 + dv;
                InvalidateVisual();
                return;
            }
            Prop p = P;
            if (_dragKey < 0 || p == null || _dragKey >= p.Keys.Count)
            {
                UpdateCursor(pt);
                return;
            }
            // A 2-px threshold, so a simple click doesn't nudge the key.
            if ((pt - _down).Length > 2)
                _moved = true;
            if (!_moved)
                return;
            Keyframe k = p.Keys[_dragKey];
            Composition c = _ed.Comp;
            if (_dragHandle == 0)
            {
                double ft = c.Snap(Tx(pt.X));
                // The time is clamped one frame after the previous key and one frame before the
                // next. Keys stay in order without re-sorting.
                double lo = _dragKey > 0 ? p.Keys[_dragKey - 1].Time + 1.0 / c.Fps : double.NegativeInfinity;
                double hi = _dragKey < p.Keys.Count - 1 ? p.Keys[_dragKey + 1].Time - 1.0 / c.Fps : double.PositiveInfinity;
                bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
                // With shift held, a mostly vertical drag keeps the original time, and a mostly
                // horizontal one keeps the original value.
                if (shift && Math.Abs(pt.Y - _down.Y) > Math.Abs(pt.X - _down.X))
                    ft = _origT; // shift locks the dominant axis
                k.Time = Math.Max(lo, Math.Min(hi, ft));
                if (!_ge.SpeedMode)
                {
                    double v = Vy(pt.Y);
                    if (p.Kind == PropKind.Color)
                        v /= 255;
                    // Only the dragged dimension changes. The others come from the press-time
                    // copy, and the result is clamped to Min and Max.
                    double[] nv = (double[])_origV.Clone();
                    if (!shift || Math.Abs(pt.Y - _down.Y) > Math.Abs(pt.X - _down.X))
                        nv[_dragDim] = v;
                    k.V = p.Clamp(nv);
                }
            }
            else if (_dragHandle == 1)
            {
                Keyframe next = p.Keys[_dragKey + 1];
                double dt = next.Time - k.Time, dv = SegDv(p, _dragKey, _dragDim);
                // OX is kept in 0..1 so the handle stays inside its segment in time. OY is
                // unclamped, so the curve may overshoot.
                k.OX = Math.Max(0, Math.Min(1, (Tx(pt.X) - k.Time) / dt));
                k.OY = (Vy(pt.Y) - Scale(p, k.V[_dragDim])) / dv;
                // Bending the outgoing handle also clears Hold, since a held segment shows no
                // curve.
                k.OutType = EaseType.Custom;
                k.Hold = false;
            }
            else
            {
                Keyframe prev = p.Keys[_dragKey - 1];
                double dt = k.Time - prev.Time, dv = SegDv(p, _dragKey - 1, _dragDim);
                // The incoming handle is measured from the previous key's time and value.
                k.IX = Math.Max(0, Math.Min(1, (Tx(pt.X) - prev.Time) / dt));
                k.IY = (Vy(pt.Y) - Scale(p, prev.V[_dragDim])) / dv;
                k.InType = EaseType.Custom;
            }
            _ed.Raise(Change.Values);
        }

        void UpdateCursor(Point pt)
        {
            Prop p = P;
            Cursor = null;
            if (p == null || !p.Animated)
                return;
            int dims = _ge.SpeedMode ? 1 : Val(p, 0).Length;
            for (int k = 0; k < p.Keys.Count; k++)
                for (int d = 0; d < dims; d++)
                    if ((KeyPoint(p, k, d) - pt).Length < 7)
                    {
                        Cursor = Cursors.Hand;
                        return;
                    }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (_dragKey >= 0)
            {
                ReleaseMouseCapture();
                bool wasMoved = _moved;
                // The drag is cleared before Commit, and nothing is committed if the pointer never
                // passed the threshold.
                _dragKey = -1;
                if (wasMoved)
                    _ed.Commit(_dragHandle == 0 ? "Move keyframe" : "Adjust curve");
            }
        }

        protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
        {
            _panning = true;
            _down = e.GetPosition(this);
            _pt0 = _t0;
            _pt1 = _t1;
            _pv0 = _v0;
            _pv1 = _v1;
            CaptureMouse();
            e.Handled = true;
        }

        protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
        {
            if (_panning)
            {
                _panning = false;
                ReleaseMouseCapture();
            }
            e.Handled = true;
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            if (P == null)
                return;
            Point pt = e.GetPosition(this);
            // Zooms around the point under the cursor, by 0.85 in or 1.18 out. With t = 10 on a
            // 0..60 window, zooming in gives 1.5..52.5.
            double f = e.Delta > 0 ? 0.85 : 1.18;
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
            {
                double v = Vy(pt.Y);
                _v0 = v + (_v0 - v) * f;
                _v1 = v + (_v1 - v) * f;
            }
            else
            {
                double t = Tx(pt.X);
                _t0 = t + (_t0 - t) * f;
                _t1 = t + (_t1 - t) * f;
            }
            InvalidateVisual();
            e.Handled = true;
        }

        /// <summary>
        /// Four curve colors, indexed modulo their count.
        /// </summary>
        private static readonly Color[] DimColors = { Color.FromRgb(224, 130, 90), Color.FromRgb(127, 200, 138), Color.FromRgb(111, 168, 201), Color.FromRgb(199, 125, 155) };
    }

    /// <summary>A keyframe: time, value, and the two bezier handles.</summary>
    public class Keyframe
    {
        public double Time;
        public double[] V;
        public EaseType InType;
        public EaseType OutType;
        public bool Hold;
        /// <summary>
        /// OX and OY place the outgoing handle as fractions of the segment to the next key. IX and
        /// IY place the incoming handle relative to the previous key. The defaults of 1/3 and 2/3
        /// make the segment linear.
        /// </summary>
        public double OX = 1.0 / 3, OY = 1.0 / 3, IX = 2.0 / 3, IY = 2.0 / 3;

        /// <summary>
        /// Marked NonSerialized so serializers that honour the attribute leave out selection state.
        /// </summary>
        [NonSerialized]
        public bool Selected;

        public Keyframe Clone()
        {
            Keyframe k = (Keyframe)MemberwiseClone();
            // V is copied so the clone's value doesn't share its array with the source.
            k.V = (double[])V.Clone();
            return k;
        }
    }

    /// <summary>
    /// Cubic bezier timing curve with normalised x1,y1,x2,y2 handles.
    /// Solving is by Newton then bisection.
    /// </summary>
    public static class Ease
    {
        public const double Influence = 0.4;

        /// <summary>
        /// The curve runs from (0,0) to (1,1). Clamping x1 and x2 to 0..1 keeps x rising with s, so
        /// each u has one solution, while y1 and y2 may leave 0..1 and overshoot. Up to 8 Newton
        /// steps start at s = u and stop on a flat derivative or when s leaves 0..1. Bisection then
        /// finishes the solve. With handles at 1/3 and 2/3, x(s) = s, so the first check returns y
        /// = u.
        /// </summary>
        public static double Bezier(double x1, double y1, double x2, double y2, double u)
        {
            if (u <= 0)
                return 0;
            if (u >= 1)
                return 1;
            x1 = Math.Max(0, Math.Min(1, x1));
            x2 = Math.Max(0, Math.Min(1, x2));
            double s = u;
            for (int i = 0; i < 8; i++)
            {
                double err = BezierComp(x1, x2, s) - u;
                if (Math.Abs(err) < 1e-7)
                    return BezierComp(y1, y2, s);
                double d = BezierDeriv(x1, x2, s);
                if (Math.Abs(d) < 1e-6)
                    break;
                s -= err / d;
                if (s < 0 || s > 1)
                    break;
            }
            double lo = 0, hi = 1;
            s = u;
            for (int i = 0; i < 60; i++)
            {
                double err = BezierComp(x1, x2, s);
                if (Math.Abs(err - u) < 1e-9)
                    break;
                if (err < u)
                    lo = s;
                else
                    hi = s;
                s = (lo + hi) / 2;
            }
            return BezierComp(y1, y2, s);
        }

        /// <summary>
        /// One coordinate of a cubic bezier whose end points are 0 and 1.
        /// </summary>
        public static double BezierComp(double a, double b, double s)
        {
            double m = 1 - s;
            return 3 * m * m * s * a + 3 * m * s * s * b + s * s * s;
        }

        /// <summary>
        /// Derivative of BezierComp with respect to s, used by the Newton steps.
        /// </summary>
        static double BezierDeriv(double a, double b, double s)
        {
            double m = 1 - s;
            return 3 * m * m * a + 6 * m * s * (b - a) + 3 * s * s * (1 - b);
        }

        /// <summary>
        /// Unknown type names leave the key unchanged. A segment uses the earlier key's outgoing
        /// handle and the later key's incoming one, so easein affects arrival at this key and
        /// easeout affects departure.
        /// </summary>
        public static void Apply(Keyframe k, string type)
        {
            switch (type)
            {
                case "linear":
                    k.Hold = false;
                    k.OX = 1.0 / 3;
                    k.OY = 1.0 / 3;
                    k.IX = 2.0 / 3;
                    k.IY = 2.0 / 3;
                    k.InType = EaseType.Linear;
                    k.OutType = EaseType.Linear;
                    break;
                case "easein":
                    k.Hold = false;
                    k.IX = 0.6;
                    k.IY = 1.0;
                    k.InType = EaseType.Ease;
                    break;
                case "easeout":
                    k.Hold = false;
                    k.OX = Influence;
                    k.OY = 0;
                    k.OutType = EaseType.Ease;
                    break;
                case "easeinout":
                    k.Hold = false;
                    k.IX = 0.6;
                    k.IY = 1.0;
                    k.OX = Influence;
                    k.OY = 0;
                    k.InType = EaseType.Ease;
                    k.OutType = EaseType.Ease;
                    break;
                case "hold":
                    // Hold only sets the flag, and the handle values are kept.
                    k.Hold = true;
                    break;
            }
        }
    }

    /// <summary>
    /// A property that can be static or keyframe-animated:
    /// <see cref="At"/> samples the value over time. Colors are 4
    /// normalised RGBA values.
    /// </summary>
    public class Prop
    {
        public string Key;
        public string Name;
        public string Group;
        public PropKind Kind;
        /// <summary>
        /// The static value. Dim is its length.
        /// </summary>
        public double[] Value;
        public bool Animated;
        public List<Keyframe> Keys = new List<Keyframe>();
        public double Min = double.NegativeInfinity, Max = double.PositiveInfinity, Step = 1;

        public Prop(string key, string name, string group, PropKind kind, params double[] v)
        {
            Key = key;
            Name = name;
            Group = group;
            Kind = kind;
            Value = v;
            // Color channels are limited to 0..1 with a 0.01 step.
            if (kind == PropKind.Color)
            {
                Min = 0;
                Max = 1;
                Step = 0.01;
            }
        }

        public int Dim => Value.Length;

        public Prop Clone()
        {
            Prop p = (Prop)MemberwiseClone();
            p.Value = (double[])Value.Clone();
            // Keys are cloned one by one so edits to the copy don't reach the source.
            p.Keys = new List<Keyframe>();
            foreach (Keyframe k in Keys)
                p.Keys.Add(k.Clone());
            return p;
        }

        public void Sort()
        {
            // List.Sort is not stable, so keys with equal times may swap.
            Keys.Sort((a, b) => a.Time.CompareTo(b.Time));
        }

        /// <summary>The value at local time t (seconds).</summary>
        public double[] At(double t)
        {
            // Outside the key range the nearest end key's value is returned. The stored array
            // itself is returned, not a copy.
            if (!Animated || Keys.Count == 0)
                return Value;
            if (Keys.Count == 1 || t <= Keys[0].Time)
                return Keys[0].V;
            Keyframe last = Keys[Keys.Count - 1];
            if (t >= last.Time)
                return last.V;
            for (int i = 0; i < Keys.Count - 1; i++)
            {
                Keyframe a = Keys[i], b = Keys[i + 1];
                if (t >= a.Time && t < b.Time)
                {
                    // A held segment keeps the earlier key's value until the next key.
                    if (a.Hold)
                        return a.V;
                    double span = b.Time - a.Time;
                    if (span <= 1e-9)
                        return b.V;
                    // Values are blended per dimension by the eased fraction. From 0 to 100 at u =
                    // 0.5 with linear handles, the result is 50.
                    double u = (t - a.Time) / span;
                    double f = Ease.Bezier(a.OX, a.OY, b.IX, b.IY, u);
                    double[] o = new double[a.V.Length];
                    for (int d = 0; d < o.Length; d++)
                        o[d] = a.V[d] + (b.V[d] - a.V[d]) * f;
                    return o;
                }
            }
            return last.V;
        }

        public double At1(double t) => At(t)[0];

        public Point AtPoint(double t)
        {
            double[] v = At(t);
            // A one-dimensional property gives the point (v, v).
            return new Point(v[0], v.Length > 1 ? v[1] : v[0]);
        }

        public Color AtColor(double t)
        {
            double[] v = At(t);
            // Values are stored as R, G, B, A, and FromArgb takes alpha first.
            return Color.FromArgb(B(v[3]), B(v[0]), B(v[1]), B(v[2]));
        }

        /// <summary>
        /// Scales a 0..1 value to a byte, rounded and clamped.
        /// </summary>
        static byte B(double x) => (byte)Math.Max(0, Math.Min(255, Math.Round(x * 255)));

        public static double[] FromColor(Color c) => new[] { c.R / 255.0, c.G / 255.0, c.B / 255.0, c.A / 255.0 };

        public double[] Clamp(double[] v)
        {
            double[] o = (double[])v.Clone();
            for (int i = 0; i < o.Length; i++)
                o[i] = Math.Max(Min, Math.Min(Max, o[i]));
            return o;
        }

        /// <summary>The keyframe at exactly time t, or null.</summary>
        public Keyframe KeyAt(double t)
        {
            // Match tolerance is 0.1 ms.
            foreach (Keyframe k in Keys)
                if (Math.Abs(k.Time - t) < 1e-4)
                    return k;
            return null;
        }

        /// <summary>Set at the current time: static prop just takes the value; animated prop adds/updates a keyframe.</summary>
        public void Set(double t, double[] v)
        {
            v = Clamp(v);
            if (!Animated)
            {
                Value = v;
                return;
            }
            // An existing key at t is overwritten. Otherwise a new key is added and the list
            // re-sorted.
            Keyframe k = KeyAt(t);
            if (k != null)
                k.V = v;
            else
            {
                k = new Keyframe { Time = t, V = v };
                Keys.Add(k);
                Sort();
            }
        }

        /// <summary>Stopwatch toggle: static to animated keeps the value as one key; animated to static bakes the value at t.</summary>
        public void ToggleStopwatch(double t)
        {
            if (Animated)
            {
                // The value at t is kept as the new static value before the keys are dropped.
                Value = At(t);
                Animated = false;
                Keys.Clear();
            }
            else
            {
                Animated = true;
                Keys.Clear();
                Keys.Add(new Keyframe { Time = t, V = (double[])Value.Clone() });
            }
        }
    }
}
