/*
 * Two animation-driven UI pieces live here. Tween eases a number from its current value to a
 * target with an out-cubic curve. All running tweens share one static list and one
 * CompositionTarget.Rendering handler. That handler is attached on the first To call and detached
 * once the list empties. The handler recomputes every tween per frame, then invokes each distinct
 * callback once, so tweens that share a callback trigger a single redraw. DockCard is a bordered
 * pane whose header click toggles the body: the chevron rotates and the body height animates
 * between 0 and its measured natural height.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Dratazo.Common;

namespace Dratazo.Lens {
/// <summary>
/// One-shot animated value. Eases Value toward Target with a user duration; every live tween
/// is stepped from a single CompositionTarget.Rendering. OnFrame fires each step
/// with the eased value.
/// </summary>
public class Tween {
    /// <summary>
    /// From is where the current run started, Target is where it ends, and Value is the eased
    /// position in between.
    /// </summary>
    public double Value, Target, From;
    /// <summary>
    /// _t0 is the start time in Clock milliseconds, and _dur is the run length in milliseconds.
    /// </summary>
    double _t0, _dur;
    bool _active;
    readonly Action _onFrame;
    static readonly List<Tween> Active = new List<Tween>();
    static readonly Stopwatch Clock = Stopwatch.StartNew();
    static bool _hooked;

    public Tween(double v, Action onFrame) { Value = Target = From = v; _onFrame = onFrame; }
    public bool Running { get { return _active; } }

    public void To(double target, double ms) {
        // A zero or negative duration jumps straight to the target. This also keeps OnRendering
        // from dividing by a zero _dur.
        if (ms <= 0) { Snap(target); return; }
        // Retargeting while running restarts from the current Value with a fresh start time, so
        // the motion continues without a jump.
        From = Value; Target = target; _t0 = Clock.Elapsed.TotalMilliseconds; _dur = ms;
        if (!_active) { _active = true; Active.Add(this); }
        Hook();
    }
    /// <summary>Jump immediately (used when the whole picture changes).</summary>
    public void Snap(double v) {
        Value = Target = From = v;
        // Removing the tween here stops the next frame from overwriting the snapped value.
        if (_active) { _active = false; Active.Remove(this); }
        if (_onFrame != null) _onFrame();
    }
    static void Hook() {
        if (_hooked) return;
        _hooked = true;
        CompositionTarget.Rendering += OnRendering;
    }
    static void OnRendering(object sender, EventArgs e) {
        double now = Clock.Elapsed.TotalMilliseconds;
        var seen = new List<Action>();
        // The loop iterates over a copy because finished tweens are removed from Active inside it.
        foreach (var t in Active.ToArray()) {
            // u is the linear progress, clamped to 1. Example: with _dur 200 and 100 ms elapsed, u
            // = 0.5 and k = 1 − 0.5³ = 0.875, so Value is 87.5% of the way from From to Target.
            double u = Math.Min(1, (now - t._t0) / t._dur);
            double k = 1 - Math.Pow(1 - u, 3); // OutCubic — firm settle
            t.Value = t.From + (t.Target - t.From) * k;   // linear in value
            // The last frame assigns Target exactly, so rounding in k cannot leave a small
            // residue.
            if (u >= 1) { t.Value = t.Target; t._active = false; Active.Remove(t); }
            if (t._onFrame != null && !seen.Contains(t._onFrame)) seen.Add(t._onFrame);
        }
        foreach (var f in seen) f();
        // The handler is detached when nothing is left to animate. The next To call re-attaches it
        // through Hook.
        if (Active.Count == 0) { CompositionTarget.Rendering -= OnRendering; _hooked = false; }
    }
    public static double Now { get { return Clock.Elapsed.TotalMilliseconds; } }
}

/// <summary>
/// A collapsible task pane with a chevron header and a body that stays mounted
/// and folds open and closed with an animated height.
/// </summary>
public class DockCard : Border {
    /// <summary>
    /// ClipToBounds hides the content while the body height is smaller than the content's natural
    /// height.
    /// </summary>
    readonly Border _body = new Border { ClipToBounds = true };
    readonly RotateTransform _chevRot = new RotateTransform(0);
    readonly TextBlock _chev;
    readonly DockPanel _head = new DockPanel();
    bool _open = true;

    public readonly string Title;

    public DockCard(string title, UIElement content) {
        Title = title;
        var p = Theme.Current;
        BorderBrush = Theme.B(p.Border); BorderThickness = new Thickness(0, 0, 0, 1);

        var stack = new DockPanel();
        _head.Background = System.Windows.Media.Brushes.Transparent;
        _head.Cursor = Cursors.Hand;
        _head.Margin = new Thickness(0);

        var headPad = new Border { Padding = new Thickness(16, 11, 10, 9), Child = _head, Background = System.Windows.Media.Brushes.Transparent };
        _chev = Theme.Icon("\uE70D", 9);
        _chev.Foreground = Theme.B(p.SubText);
        _chev.RenderTransform = _chevRot;
        _chev.RenderTransformOrigin = new Point(0.5, 0.5);
        _chev.Margin = new Thickness(0, 0, 10, 0);
        DockPanel.SetDock(_chev, Dock.Left);
        _head.Children.Add(_chev);
        var label = Theme.Heading(title, 15.5);
        _head.Children.Add(label);
        // The pane toggles only when the click originated on a TextBlock (the label or the chevron
        // glyph), the padding border or the header panel itself. Clicks originating on other
        // elements placed in the header are ignored.
        headPad.MouseLeftButtonUp += (s, e) => { if (e.OriginalSource is TextBlock || e.OriginalSource == headPad || e.OriginalSource == _head) SetOpen(!_open, true); };
        DockPanel.SetDock(headPad, Dock.Top);
        stack.Children.Add(headPad);

        _body.Child = new Border { Padding = new Thickness(16, 0, 16, 14), Child = content };
        stack.Children.Add(_body);
        Child = stack;
    }

    /// <summary>Adds a control on the right side of the collapsible header.</summary>
    public void AddHeaderButton(UIElement e) {
        DockPanel.SetDock(e, Dock.Right);
        // The button is inserted right after the chevron, so the title label stays the last child.
        // As the last child in the DockPanel, the label keeps filling the remaining width.
        _head.Children.Insert(1, e);
    }

    public bool IsOpen { get { return _open; } }

    public void SetOpen(bool open, bool animate) {
        // An animated request for the current state does nothing. A non-animated call always
        // reapplies the state.
        if (open == _open && animate) return;
        _open = open;
        _chevRot.BeginAnimation(RotateTransform.AngleProperty, animate ? Anim.To(open ? 0 : -90, 200) : null);
        if (!animate) _chevRot.Angle = open ? 0 : -90;
        // Any earlier height animation is cleared first, so the local Height assignments below
        // take effect.
        _body.BeginAnimation(FrameworkElement.HeightProperty, null);
        if (!animate) {
            // NaN means auto height, so an open body follows its content size.
            _body.Height = open ? double.NaN : 0;
            return;
        }
        // Starting from ActualHeight lets a reversal mid-animation continue from the visible
        // height.
        double from = _body.ActualHeight, to = 0;
        if (open) {
            _body.Height = double.NaN;
            // The body is measured with unbounded height to get its natural height. The width is
            // clamped to at least 10 for the case where layout has not yet given the body a width.
            _body.Child.Measure(new Size(Math.Max(10, _body.ActualWidth), double.PositiveInfinity));
            to = _body.Child.DesiredSize.Height;
        }
        var a = Anim.FromTo(from, to, open ? 260 : 200, 0);
        // FillBehavior.Stop releases the animated value when it ends. The Completed handler then
        // sets the final local Height, which is NaN (auto) if the pane is open at that moment and
        // 0 otherwise.
        a.FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop;
        a.Completed += (s, e) => _body.Height = _open ? double.NaN : 0;
        _body.Height = to;
        _body.BeginAnimation(FrameworkElement.HeightProperty, a);
        if (open) Anim.FadeIn(_body.Child, 220, 40);
    }
}
}
