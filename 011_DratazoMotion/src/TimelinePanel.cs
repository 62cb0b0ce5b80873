/*
 * Timeline panel. The left column lists layers, with twirl-down group and property rows. The right
 * column holds time lanes drawn by TrackRow elements, under a Ruler. The Ruler and each TrackRow
 * pass their rendering and mouse input back to this class. TV is the one time-to-pixel mapping for
 * all of them; the zoom slider and horizontal scrollbar mirror it, and _syncing stops their change
 * events feeding back. Rebuild recreates every row from the editor state and records each row in
 * _infos. The order and heights in _infos are what every y-based hit test walks. Drags snapshot
 * original values, update live, and commit an undo entry on mouse up only if the pointer moved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Dratazo.Common;
using static Dratazo.Common.Theme;

namespace Dratazo.Motion;

public class TimelinePanel : DockPanel
{
    /// <summary>
    /// Width of the name column. Every row grid, the top and bottom bars and the marquee's x offset
    /// use this value to line up with the lanes.
    /// </summary>
    public const double LeftW = 334;
    /// <summary>
    /// Row heights per kind. Summing them in _infos order gives each row's y position.
    /// </summary>
    const double LayerH = 28, GroupH = 22, PropH = 24;
    /// <summary>
    /// Frozen pens shared by every ruler render. Major and minor ticks differ only in alpha.
    /// </summary>
    static readonly Pen _tick = MakePen(Color.FromArgb(80, 240, 236, 225), 1);
    static readonly Pen _tickMinor = MakePen(Color.FromArgb(38, 240, 236, 225), 1);

    readonly Editor _ed;
    public readonly TimeView TV = new();
    readonly Ruler _ruler;
    readonly ScrollViewer _scroll;
    readonly StackPanel _rows = new();
    readonly Canvas _overlay = new() { IsHitTestVisible = false };
    readonly ScrollBar _hbar;
    readonly Slider _zoom;
    readonly TextBlock _timecode, _empty;
    readonly List<RowInfo> _infos = new();
    /// <summary>
    /// Id of the composition last fitted. Zoom-to-fit runs once each time the active composition
    /// changes, so later rebuilds keep the user's zoom.
    /// </summary>
    string _fittedComp;
    readonly ToggleButton _animOnly;
    /// <summary>
    /// True while UpdateScroll writes to the slider and scrollbar, so their ValueChanged handlers
    /// return early instead of changing TV again.
    /// </summary>
    bool _syncing;

    /// <summary>
    /// Callbacks supplied by the host. Each use checks for null first, so an unset callback makes
    /// that gesture do nothing.
    /// </summary>
    public Action<string, Layer> ApplyPreset;
    public Action<Layer> OpenPrecomp;
    public Action<string[], int> FilesDropped;
    public Action<Layer, FrameworkElement> LayerMenu;

    public TimelinePanel(Editor ed)
    {
        _ed = ed;
        Background = B(Current.Panel);

        var top = new Grid { Height = 34 };
        top.ColumnDefinitions.Add(new() { Width = new GridLength(LeftW) });
        top.ColumnDefinitions.Add(new());
        // A narrow third column reserves the corner above the vertical scrollbar, which is always
        // shown. The ruler then spans the same width as the lanes below it.
        top.ColumnDefinitions.Add(new() { Width = new GridLength(SystemParameters.VerticalScrollBarWidth > 0 ? 13 : 13) });
        var tools = new DockPanel { Margin = new Thickness(12, 0, 8, 0), LastChildFill = false };
        _timecode = Text("0:00:00", 17, G.Accent);
        _timecode.FontFamily = new FontFamily("Consolas, Segoe UI");
        _timecode.ToolTip = "Current time (seconds:frames). Click to type a time.";
        _timecode.Cursor = Cursors.Hand;
        _timecode.MouseLeftButtonUp += (_, _) => GoToPrompt();
        tools.Children.Add(_timecode);
        // Flips the editor's animated-only flag and rebuilds. Rebuild also writes the flag back
        // into IsChecked, so the toggle stays in step when the flag changes elsewhere.
        _animOnly = G.IconToggle("\uE71C", "Show only animated properties (U)", 12, false, on => { _ed.AnimatedOnly = on; Rebuild(); });
        DockPanel.SetDock(_animOnly, Dock.Right);
        tools.Children.Add(_animOnly);
        // Clearing the twirled set leaves every layer with only its layer row.
        var collAll = G.Icon("\uE70E", "Collapse all layers", 11, () => { _ed.Twirled.Clear(); Rebuild(); });
        DockPanel.SetDock(collAll, Dock.Right);
        tools.Children.Add(collAll);
        var hdr = Text("Layer", 11.5, G.Sub);
        hdr.Margin = new Thickness(PropH, 0, 0, 0);
        tools.Children.Add(hdr);
        var tb = new Border { Child = tools, BorderBrush = G.Line, BorderThickness = new Thickness(0, 0, 1, 1) };
        top.Children.Add(tb);
        _ruler = new Ruler(this);
        var rb = new Border { Child = _ruler, BorderBrush = G.Line, BorderThickness = new Thickness(0, 0, 0, 1) };
        Grid.SetColumn(rb, 1);
        top.Children.Add(rb);
        var sbCorner = new Border { BorderBrush = G.Line, BorderThickness = new Thickness(0, 0, 0, 1) };
        Grid.SetColumn(sbCorner, 2);
        top.Children.Add(sbCorner);
        DockPanel.SetDock(top, Dock.Top);
        Children.Add(top);

        // bottom bar: zoom + time scrollbar
        var bottom = new Grid { Height = GroupH };
        bottom.ColumnDefinitions.Add(new() { Width = new GridLength(LeftW) });
        bottom.ColumnDefinitions.Add(new());
        var zoomBox = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        zoomBox.Children.Add(Icon("\uE71F", 11));
        // The slider works in log space between ln 8 and ln 3000, about 2.08 to 8.01. Each step
        // multiplies pixels per second by the same factor. The limits match ZoomAround's clamp.
        _zoom = new Slider { Minimum = Math.Log(8), Maximum = Math.Log(3000), Width = 140, Margin = new Thickness(6, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center, Focusable = false };
        // Zooms around the time currently at the centre of the lane area, so that moment stays put
        // while the scale changes.
        _zoom.ValueChanged += (_, _) => { if (_syncing) return; ZoomAround(Math.Exp(_zoom.Value), TV.T(TrackWidth / 2)); };
        zoomBox.Children.Add(_zoom);
        zoomBox.Children.Add(Icon("\uE8A3", 11));
        var fit = G.Icon("\uE9A6", "Fit the whole composition", 11, () => FitAll());
        fit.Margin = new Thickness(6, 0, 0, 0);
        zoomBox.Children.Add(fit);
        bottom.Children.Add(zoomBox);
        _hbar = new ScrollBar { Orientation = Orientation.Horizontal, Height = 13, VerticalAlignment = VerticalAlignment.Center, Focusable = false };
        // The scrollbar's value is in seconds and goes straight into TV.Start.
        _hbar.ValueChanged += (_, _) =>
        {
            if (_syncing) return;
            TV.Start = _hbar.Value;
            RedrawTracks();
        };
        Grid.SetColumn(_hbar, 1);
        bottom.Children.Add(_hbar);
        var bb = new Border { Child = bottom, BorderBrush = G.Line, BorderThickness = new Thickness(0, 1, 0, 0) };
        DockPanel.SetDock(bb, Dock.Bottom);
        Children.Add(bb);

        // tracks area
        var content = new Grid();
        content.Children.Add(_rows);
        content.Children.Add(_overlay);
        _empty = Text("No layers yet. Add text or a shape from the toolbar, or drop images here.", 12.5, G.Sub);
        _empty.Margin = new Thickness(LeftW + 24, 18, 0, 0);
        _empty.VerticalAlignment = VerticalAlignment.Top;
        _empty.IsHitTestVisible = false;
        content.Children.Add(_empty);
        content.Background = Brushes.Transparent;   // so hit tests reach the empty space
        content.AllowDrop = true;
        content.DragOver += (s, e) => DragOverRows(e);
        content.Drop += (s, e) => DropOnRows(e);
        content.DragLeave += (_, _) => ClearDropMark();
        // Only clicks that land on the grid itself, the empty space below the rows, clear key and
        // layer selection. Clicks on rows have a row element as OriginalSource.
        content.MouseLeftButtonDown += (_, e) => { if (e.OriginalSource == content) { _ed.ClearKeySelection(); _ed.Select(null); } };
        _scroll = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Visible, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false };
        // Ctrl+wheel zooms by 1.25 in or 0.8 out; 0.8 is 1/1.25, so one notch each way returns to
        // the same scale. Shift+wheel scrolls time: one notch (Delta 120) is worth 60 px. At 120
        // px/s that is 0.5 s, and scrolling down moves later.
        _scroll.PreviewMouseWheel += (s, e) =>
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                // Measured against the ruler because the ruler and the lanes share the same x
                // origin.
                var p = e.GetPosition(_ruler);
                ZoomAround(TV.PxPerSec * (e.Delta > 0 ? 1.25 : 0.8), TV.T(p.X));
                e.Handled = true;
            }
            else if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
            {
                ScrollTime(-e.Delta / 120.0 * 60 / TV.PxPerSec);
                e.Handled = true;
            }
        };
        Children.Add(_scroll);

        // The first time the ruler gets a width while a composition is loaded, the view is fitted.
        // Later size changes only resize the scrollbar's viewport.
        _ruler.SizeChanged += (_, _) =>
        {
            if (_fittedComp == null && ed.Comp != null) FitAll(); else UpdateScroll();
            RedrawTracks();
        };
        _ed.Changed += OnChanged;
    }

    /// <summary>
    /// The floor of 50 keeps spans and pixels-per-second positive before layout, when ActualWidth
    /// is still 0.
    /// </summary>
    double TrackWidth => Math.Max(50, _ruler.ActualWidth);
    Composition Comp => _ed.Comp;

    /// <summary>
    /// Structure changes rebuild every row. Selection changes restyle the rows and repaint.
    /// Anything else refreshes the live values in the existing rows.
    /// </summary>
    void OnChanged(Change c)
    {
        if (c == Change.Structure)
        {
            // Fits only when the composition differs from the last fitted one and the ruler has a
            // width. A fit before layout would use the 50 px floor.
            if (Comp != null && _fittedComp != Comp.Id && _ruler.ActualWidth > 0) FitAll();
            Rebuild();
        }
        else if (c == Change.Selection) { UpdateSelectionLook(); RedrawTracks(); }
        else RefreshValues();
    }

    /// <summary>
    /// Scales the whole duration into the lane width minus LayerH px of slack. For a 1000 px ruler
    /// and a 6 s composition, (1000-28)/6 = 162 px/s. The 0.1 s floor guards a zero duration, and
    /// the result never drops below 8 px/s.
    /// </summary>
    public void FitAll()
    {
        if (Comp == null) return;
        _fittedComp = Comp.Id;
        var w = TrackWidth - LayerH;
        TV.PxPerSec = Math.Max(8, w / Math.Max(0.1, Comp.Duration));
        TV.Start = 0;
        UpdateScroll();
        RedrawTracks();
    }

    /// <summary>
    /// Keeps anchorT at the same screen x. It records X(anchorT) first, then solves X =
    /// (t-Start)·pps + 14 for the new Start. ClampStart may still shift the result when zooming out
    /// near either end.
    /// </summary>
    void ZoomAround(double pps, double anchorT)
    {
        pps = Math.Max(8, Math.Min(3000, pps));
        var x = TV.X(anchorT);
        TV.PxPerSec = pps;
        TV.Start = anchorT - (x - 14) / pps;
        ClampStart();
        UpdateScroll();
        RedrawTracks();
    }

    void ScrollTime(double dt) { TV.Start += dt; ClampStart(); UpdateScroll(); RedrawTracks(); }

    /// <summary>
    /// Limits Start to between 0 and Duration minus the visible span. When the whole composition
    /// fits, the upper bound becomes 0 and Start is forced to 0.
    /// </summary>
    void ClampStart()
    {
        if (Comp == null) return;
        var viewSpan = (TrackWidth - LayerH) / TV.PxPerSec;
        TV.Start = Math.Max(0, Math.Min(Math.Max(0, Comp.Duration - viewSpan), TV.Start));
    }

    /// <summary>
    /// The scrollbar range is in seconds. Maximum is Duration minus the visible span, so the
    /// thumb's far end meets the composition end, and ViewportSize sets the thumb's share of the
    /// track. For 6 s with 3 s visible, Maximum is 3 and the thumb fills half the track. Pages move
    /// 80% of the view and arrows 10%.
    /// </summary>
    void UpdateScroll()
    {
        if (Comp == null) return;
        _syncing = true;
        var viewSpan = (TrackWidth - LayerH) / TV.PxPerSec;
        _hbar.Minimum = 0;
        _hbar.Maximum = Math.Max(0, Comp.Duration - viewSpan);
        _hbar.ViewportSize = viewSpan;
        _hbar.LargeChange = viewSpan * 0.8;
        _hbar.SmallChange = viewSpan * 0.1;
        _hbar.Value = TV.Start;
        // Setting the slider fires ValueChanged, which returns at once because _syncing is still
        // true.
        _zoom.Value = Math.Log(TV.PxPerSec);
        _syncing = false;
    }

    /// <summary>
    /// Scrolls only when the playhead lies left of the lanes or within 4 px of the right edge. It
    /// then puts the playhead 10% into the view. At 200 px/s over 1000 px the span is 5 s, so Start
    /// becomes the current time minus 0.5 s.
    /// </summary>
    public void EnsurePlayheadVisible()
    {
        var x = TV.X(_ed.Time);
        if (x < 0 || x > TrackWidth - 4)
        {
            TV.Start = _ed.Time - 0.1 * (TrackWidth / TV.PxPerSec);
            ClampStart();
            UpdateScroll();
            RedrawTracks();
        }
    }

    /// <summary>
    /// Accepts f75 (frame 75), 2:15 (2 s plus 15 frames), 1:02:15 (minutes, seconds, frames) or
    /// plain seconds. A cancelled prompt or unparsable plain input leaves the time unchanged.
    /// </summary>
    void GoToPrompt()
    {
        if (Comp == null) return;
        var input = Dialogs.Prompt(Window.GetWindow(this), "Go to time", "Time as seconds (2.5), s:frames (2:15) or a frame number (f75):",
            Fmt.Timecode(_ed.Time, Comp.Fps));
        if (input == null) return;
        input = input.Trim();
        // A frame number goes through SetFrame instead of being converted to seconds here.
        if (input.StartsWith("f") && int.TryParse(input.Substring(1), out int fr)) { _ed.SetFrame(fr); return; }
        if (input.Contains(":"))
        {
            var parts = input.Split(':');
            double s = 0; int f = 0;
            // The last colon segment is always frames. A segment that fails to parse counts as 0
            // because TryParse leaves 0 in its out value.
            int.TryParse(parts[parts.Length - 1], out f);
            double mul = 1;
            // Walks the segments before the frames from right to left, multiplying by 60 at each
            // step. For 1:02:15 at 30 fps, s = 2 + 1·60 = 62 and f = 15, so the time is 62.5 s.
            for (int i = parts.Length - 2; i >= 0; i--) { double.TryParse(parts[i], NumberStyles.Float, Fmt.C, out double v); s += v * mul; mul *= 60; }
            _ed.SetTime(s + f / Comp.Fps);
            return;
        }
        if (double.TryParse(input, NumberStyles.Float, Fmt.C, out double sec)) _ed.SetTime(sec);
    }

    // ------------------------------------------------------------ rows

    public void Rebuild()
    {
        // Throws away every row and RowInfo and recreates them from the layer list. _infos is
        // filled in exactly the visual order, which ScrollToLayer, MarqueeSelect, ReorderIndex,
        // LayerRowY and LayerAtY all depend on.
        _rows.Children.Clear();
        _infos.Clear();
        var comp = Comp;
        if (comp == null) return;
        // Covers a composition switch that arrives without a Structure change passing through
        // OnChanged.
        if (_fittedComp != comp.Id && _ruler.ActualWidth > 0) FitAll();
        // Layer rows are numbered from 1 in list order. Group and property rows pass 0, which only
        // LayerLeft would show.
        int number = 1;
        foreach (var l in comp.Layers)
        {
            var ri = new RowInfo { Kind = RowKind.Layer, L = l, Height = LayerH };
            AddRow(ri, number++);

            if (_ed.Twirled.Contains(l.Id))
            {
                foreach (var grp in Groups(l))
                {
                    var props = PropsOf(l, grp);
                    if (_ed.AnimatedOnly) props = props.FindAll(p => p.Animated);
                    // Skips groups with no rows to show. An effect group keeps its header even
                    // when empty, so it can still be switched off or removed, unless animated-only
                    // mode hides it too.
                    if (props.Count == 0 && (_ed.AnimatedOnly || !grp.StartsWith("fx:"))) continue;
                    Effect fx = grp.StartsWith("fx:") ? l.Effects.Find(e => "fx:" + e.Id == grp) : null;
                    AddRow(new RowInfo { Kind = RowKind.Group, L = l, Group = grp, Fx = fx, Height = GroupH }, 0);
                    // A collapsed group keeps its header row and omits its property rows. The key
                    // joins the layer id and group name with a bar.
                    if (_ed.Collapsed.Contains(l.Id + "|" + grp)) continue;
                    foreach (var p in props)
                        AddRow(new RowInfo { Kind = RowKind.Prop, L = l, P = p, Group = grp, Height = PropH }, 0);
                }
            }
        }
        _empty.Visibility = comp.Layers.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        _animOnly.IsChecked = _ed.AnimatedOnly;
        UpdateSelectionLook();
        RefreshValues();
        UpdateScroll();
    }

    /// <summary>
    /// Transform always comes first, then the groups for the layer kind, then one group per effect
    /// in effect order, tagged fx: plus the effect id.
    /// </summary>
    static IEnumerable<string> Groups(Layer l)
    {
        yield return "Transform";
        switch (l.Kind)
        {
            case LayerKind.Shape: yield return "Contents"; yield return "Trim paths"; break;
            case LayerKind.Solid: yield return "Contents"; break;
            case LayerKind.Text: yield return "Text"; yield return "Character animator"; break;
            case LayerKind.Blur: yield return "Adjustment"; break;
        }
        foreach (var e in l.Effects) yield return "fx:" + e.Id;
    }

    // shape-content rows that don't apply to the current shape settings
    static bool Hidden(Layer l, Prop p)
    {
        // Only shape layers hide rows. The property keeps its value; only its row is left out
        // while it doesn't apply.
        if (l.Kind != LayerKind.Shape) return false;
        switch (p.Key)
        {
            case "size":        return l.Shape == ShapeKind.Path;
            case "roundness":   return l.Shape != ShapeKind.Rectangle;
            case "inner":       return l.Shape != ShapeKind.Star;
            case "fill":        return !l.FillOn;
            case "stroke": case "strokewidth": return !l.StrokeOn;
        }
        return false;
    }

    /// <summary>
    /// Effect groups list every property of the matching effect, with no Hidden filter. Layer
    /// groups filter by group name and Hidden. Null layers also drop opacity from Transform.
    /// </summary>
    static List<Prop> PropsOf(Layer l, string grp)
    {
        var props = new List<Prop>();
        if (grp.StartsWith("fx:"))
        {
            foreach (var fx in l.Effects) if ("fx:" + fx.Id == grp) props.AddRange(fx.Props);
            return props;
        }
        foreach (var p in l.Props) if (p.Group == grp && !Hidden(l, p)) props.Add(p);
        if (l.Kind == LayerKind.Null && grp == "Transform") props.RemoveAll(p => p.Key == "opacity");
        return props;
    }

    /// <summary>
    /// Each row is a two-column grid, name panel and lane. Only layer rows get a bottom border on
    /// the name panel. The element references stored in RowInfo are what RefreshValues and
    /// UpdateSelectionLook update later without a rebuild.
    /// </summary>
    void AddRow(RowInfo ri, int number)
    {
        var p = Current;
        var grid = new Grid { Height = ri.Height };
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(LeftW) });
        grid.ColumnDefinitions.Add(new());
        var left = new Border
        {
            BorderBrush = G.Line,
            BorderThickness = new Thickness(0, 0, 1, ri.Kind == RowKind.Layer ? 1 : 0),
            Background = Brushes.Transparent
        };
        ri.Left = left;
        switch (ri.Kind)
        {
            case RowKind.Layer: left.Child = LayerLeft(ri, number); break;
            case RowKind.Group: left.Child = GroupLeft(ri); break;
            default: left.Child = PropLeft(ri); break;
        }
        grid.Children.Add(left);
        var track = new TrackRow(this, ri);
        Grid.SetColumn(track, 1);
        grid.Children.Add(track);
        ri.Track = track;
        ri.Grid = grid;
        grid.Tag = ri;
        _infos.Add(ri);
        _rows.Children.Add(grid);
    }

    FrameworkElement LayerLeft(RowInfo ri, int number)
    {
        var l = ri.L;
        var p = Current;
        var grid = new Grid();
        // Eight columns: twirl, label swatch, visibility, solo, lock, number, name (star width)
        // and the 90 px parent picker. RenameSelected finds the name panel by its column index, 6.
        double[] cols = { 20, 12, GroupH, GroupH, GroupH, PropH, -1, 90 };
        foreach (var w in cols) grid.ColumnDefinitions.Add(new()
        {
            Width = w < 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(w)
        });

        bool twirled = _ed.Twirled.Contains(l.Id);
        var tw = G.Icon(twirled ? "\uE70D" : "\uE76C", twirled ? "Hide properties" : "Show properties", 9, () =>
        {
            // Toggles this layer's twirl state, then rebuilds so the group and property rows
            // appear or disappear.
            if (_ed.Twirled.Contains(l.Id)) _ed.Twirled.Remove(l.Id); else _ed.Twirled.Add(l.Id);
            Rebuild();
        });
        tw.Width = 20;
        grid.Children.Add(tw);

        var sw = new Border { Width = 8, Height = 14, CornerRadius = new CornerRadius(2), Background = B(G.Label(l.Label)), VerticalAlignment = VerticalAlignment.Center, ToolTip = "Label colour (click to change)", Cursor = Cursors.Hand };
        // Cycles to the next label colour, wrapping from the last index back to 0. Handled stops
        // the row's own click handler from also changing the selection.
        sw.MouseLeftButtonUp += (s, e) => { l.Label = (l.Label + 1) % Layer.LabelColors.Length; e.Handled = true; _ed.Commit("Label colour"); };
        Grid.SetColumn(sw, 1);
        grid.Children.Add(sw);

        var vis = G.IconToggle(l.Visible ? "\uE7B3" : "\uED1A", "Show / hide", 12, l.Visible,
            on => { l.Visible = on; _ed.Commit(on ? "Show layer" : "Hide layer"); });
        Grid.SetColumn(vis, 2);
        grid.Children.Add(vis);

        var solo = new ToggleButton { Width = PropH, Height = GroupH, Padding = new Thickness(0), Focusable = false, IsChecked = l.Solo, ToolTip = "Solo: show only soloed layers" };
        solo.Content = G.Sym("◎", 12);
        // Reads IsChecked after the button has already toggled it, so it stores the new state.
        solo.Click += (_, _) => { l.Solo = solo.IsChecked == true; _ed.Commit("Solo"); };
        Grid.SetColumn(solo, 3);
        grid.Children.Add(solo);

        var lk = G.IconToggle(l.Locked ? "\uE72E" : "\uE785", "Lock (no selection or editing on the canvas)", 11, l.Locked,
            on => { l.Locked = on; _ed.Commit(on ? "Lock layer" : "Unlock layer"); });
        Grid.SetColumn(lk, 4);
        grid.Children.Add(lk);

        var num = Text(number.ToString(), 11.5, G.Sub);
        num.HorizontalAlignment = HorizontalAlignment.Center;
        Grid.SetColumn(num, 5);
        grid.Children.Add(num);

        var name = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Background = Brushes.Transparent };
        var ki = KindIcon(l.Kind, l.Shape); ki.Margin = new Thickness(2, 0, 6, 0); ki.Foreground = G.Sub;
        name.Children.Add(ki);
        var nt = Text(l.Name, 12.5, B(p.Text));
        nt.TextTrimming = TextTrimming.CharacterEllipsis;
        nt.MaxWidth = 120;
        if (l.Blend != BlendMode.Normal) nt.ToolTip = "Blend: " + l.Blend;
        name.Children.Add(nt);
        Grid.SetColumn(name, 6);
        grid.Children.Add(name);

        // parent picker
        var parent = Comp.Find(l.ParentId);
        // Shows the parent's name, or None when ParentId finds no layer. A click opens a menu
        // built when it is clicked, so the choices reflect the current layers.
        var pb = new Button
        {
            Height = GroupH, Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(2, 0, 6, 0),
            Focusable = false, HorizontalContentAlignment = HorizontalAlignment.Left, BorderBrush = G.Line,
            ToolTip = "Parent: the layer this one follows"
        };
        var inner = new StackPanel { Orientation = Orientation.Horizontal };
        var ic = Icon("\uE71B", 10); ic.Foreground = parent != null ? G.Accent : G.Sub; ic.Margin = new Thickness(0, 0, 5, 0);
        inner.Children.Add(ic);
        var pt = Text(parent != null ? parent.Name : "None", 11.5, parent != null ? B(p.Text) : G.Sub);
        pt.TextTrimming = TextTrimming.CharacterEllipsis; pt.MaxWidth = 54;
        inner.Children.Add(pt);
        pb.Content = inner;
        pb.Click += (_, _) => ParentMenu(l, pb);
        Grid.SetColumn(pb, 7);
        grid.Children.Add(pb);

        // A double-click opens a precomp layer unless Alt is held; otherwise it starts renaming. A
        // single press selects and captures the mouse for a possible reorder drag.
        name.MouseLeftButtonDown += (s, e) =>
        {
            if (e.ClickCount == 2)
            {
                if (l.Kind == LayerKind.Precomp && OpenPrecomp != null && (Keyboard.Modifiers & ModifierKeys.Alt) == 0)
                {
                    OpenPrecomp(l);
                    e.Handled = true;
                    return;
                }
                BeginRename(l, name, nt);
                e.Handled = true;
                return;
            }
            bool add = (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0;
            // A press on an already selected layer without modifiers keeps the multi-selection. If
            // no drag follows, the mouse-up handler narrows the selection to this layer.
            if (!_ed.Selected.Contains(l.Id) || add) _ed.Select(l, add);
            _reorderLayer = l;
            _reorderStart = e.GetPosition(_rows);
            _reordering = false;
            name.CaptureMouse();
            e.Handled = true;
        };
        name.MouseMove += (s, e) =>
        {
            if (_reorderLayer != l || !name.IsMouseCaptured) return;
            var p2 = e.GetPosition(_rows);
            // The press becomes a reorder only after a vertical move of more than 5 px, so small
            // jitters during a click don't reorder.
            if (!_reordering && Math.Abs(p2.Y - _reorderStart.Y) > 5) _reordering = true;
            if (_reordering) ShowReorderMark(p2.Y);
        };
        name.MouseLeftButtonUp += (s, e) =>
        {
            if (_reorderLayer != l) return;
            name.ReleaseMouseCapture();
            if (_reordering)
            {
                // ReorderIndex gives an insertion slot in the list before the move. Moving down,
                // taking the layer out shifts later indices by one, hence the decrement. Dragging
                // layer 0 between layers 2 and 3 gives slot 3, which becomes index 2.
                int to = ReorderIndex(e.GetPosition(_rows).Y);
                ClearDropMark();
                int from = Comp.Layers.IndexOf(l);
                if (to > from) to--;
                if (to != from) { _ed.MoveLayer(l, to); _ed.Commit("Reorder layers"); }
            }
            else if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) == 0) _ed.Select(l);
            _reorderLayer = null;
            _reordering = false;
        };
        // Right-click selects the layer only if it isn't already selected, so a multi-selection
        // survives into the context menu.
        ri.Left.MouseRightButtonUp += (s, e) =>
        {
            if (!_ed.Selected.Contains(l.Id)) _ed.Select(l);
            LayerMenu?.Invoke(l, ri.Left);
            e.Handled = true;
        };
        ri.Left.MouseLeftButtonDown += (s, e) =>
        {
            // Presses already handled by the name panel or a button are ignored. Presses on the
            // free parts of the panel select the layer, adding to the selection with Ctrl or
            // Shift.
            if (e.Handled) return;
            bool add = (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0;
            _ed.Select(l, add);
        };
        return grid;
    }

    /// <summary>
    /// Returns a fresh glyph per call, so each row can set its own margin and colour. Shape kinds
    /// without a case and layer kinds without a case get the fallback glyphs.
    /// </summary>
    public static TextBlock KindIcon(LayerKind k, ShapeKind s) => k switch
    {
        LayerKind.Text => Icon("\uE8D2", 11),
        LayerKind.Shape => s switch
        {
            ShapeKind.Ellipse => G.Sym("◯", 11), ShapeKind.Polygon => G.Sym("⬟", 11),
            ShapeKind.Star => G.Sym("☆", 12), ShapeKind.Path => Icon("\uEDFB", 11), _ => G.Sym("▭", 12)
        },
        LayerKind.Solid => G.Sym("■", 11),
        LayerKind.Image => Icon("\uEB9F", 11),
        LayerKind.Null => G.Sym("⌖", 12),
        LayerKind.Precomp => Icon("\uE81E", 11),
        _ => Icon("\uE945", 11)
    };

    void BeginRename(Layer l, StackPanel host, TextBlock nt)
    {
        // Swaps the name TextBlock for an editable box at the same child index. The done flag
        // stops Enter from committing and then committing again when focus is lost.
        var tb = G.Box(l.Name, 150); tb.Height = GroupH;
        int i = host.Children.IndexOf(nt);
        host.Children.RemoveAt(i);
        host.Children.Insert(i, tb);
        bool done = false;
        Action<bool> finish = ok =>
        {
            if (done) return; done = true;
            // An empty, whitespace-only or unchanged name, or Escape, rebuilds instead. That puts
            // back the TextBlock without recording an undo step.
            if (ok && tb.Text.Trim().Length > 0 && tb.Text.Trim() != l.Name) { l.Name = tb.Text.Trim(); _ed.Commit("Rename layer"); }
            else Rebuild();
        };
        tb.KeyDown += (s, e) =>
        {
            if (e.Key == Key.Return) { finish(true); e.Handled = true; }
            else if (e.Key == Key.Escape) { finish(false); e.Handled = true; }
        };
        tb.LostKeyboardFocus += (_, _) => finish(true);
        // Focus waits for Loaded because the box isn't in the visual tree yet when it is inserted.
        tb.Loaded += (_, _) => { tb.Focus(); tb.SelectAll(); };
    }

    public void ScrollToLayer(Layer l)
    {
        // Deferred to Loaded priority so rows rebuilt in the same pass are laid out before offsets
        // are read.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
        {
            // y is the total height of all rows above the layer's own row.
            double y = 0;
            foreach (var ri in _infos)
            {
                if (ri.Kind == RowKind.Layer && ri.L == l) break;
                y += ri.Height;
            }
            double span = 0; bool inRange = false;
            foreach (var ri in _infos)
            {
                if (ri.Kind == RowKind.Layer && ri.L == l) { inRange = true; continue; }
                // Sums the layer's group and property rows. They follow its layer row directly,
                // and rows of other layers are excluded by the layer check.
                if (inRange && ri.L == l) span += ri.Height;
            }
            double vis = _scroll.ViewportHeight;
            // Scrolls only if the layer block is partly outside the viewport. It then aligns the
            // block's bottom with the viewport's bottom, or its top if the block is taller. With
            // y=300, span=100 and a 200 px viewport, target = 300 − (200−28−100) = 228.
            double target = (y + LayerH + span > _scroll.VerticalOffset + vis || y < _scroll.VerticalOffset)
                ? Math.Max(0, y - Math.Max(0, vis - LayerH - span))
                : _scroll.VerticalOffset;
            _scroll.ScrollToVerticalOffset(target);
        }));
    }

    public void RenameSelected()
    {
        var l = _ed.Primary;
        if (l == null) return;
        foreach (var ri in _infos)
            if (ri.Kind == RowKind.Layer && ri.L == l)
            {
                // Relies on LayerLeft's layout: the name panel is in column 6, with the kind icon
                // as child 0 and the name text as child 1.
                var g = (Grid)ri.Left.Child;
                foreach (UIElement c in g.Children)
                    if (c is StackPanel sp && Grid.GetColumn(sp) == 6)
                    {
                        BeginRename(l, sp, (TextBlock)sp.Children[1]);
                        return;
                    }
            }
    }

    void ParentMenu(Layer l, FrameworkElement target)
    {
        var items = new List<object>();
        // A check mark prefixes the current choice. The other entries are padded with spaces so
        // the names line up.
        items.Add(Menus.Item((l.ParentId == null ? "✓  " : "     ") + "None", () => { _ed.SetParent(l, null); _ed.Commit("Parent"); }));
        items.Add(new Separator());
        foreach (var o in Comp.Layers)
        {
            // Leaves out the layer itself and any layer that Renderer.ParentLoops reports would
            // create a parent loop.
            if (o == l || Renderer.ParentLoops(Comp, l, o)) continue;
            var oo = o;
            items.Add(Menus.Item((l.ParentId == o.Id ? "✓  " : "     ") + o.Name, () => { _ed.SetParent(l, oo); _ed.Commit("Parent"); }));
        }
        Menus.Show(target, items.ToArray());
    }

    FrameworkElement GroupLeft(RowInfo ri)
    {
        var l = ri.L;
        string key = l.Id + "|" + ri.Group;
        // In a DockPanel the last child fills the remaining space. The right-docked controls are
        // therefore added before the label.
        var grid = new DockPanel
        { Margin = new Thickness(26, 0, 6, 0), Background = Brushes.Transparent, Cursor = Cursors.Hand };
        bool col = _ed.Collapsed.Contains(key);
        var tw = Icon(col ? "\uE76C" : "\uE70D", 8);
        tw.Foreground = G.Sub; tw.Margin = new Thickness(0, 0, 8, 0);
        grid.Children.Add(tw);

        if (ri.Fx != null)
        {
            var fx = ri.Fx;
            var rm = G.Icon("\uE74D", "Remove effect", 10, () => { l.Effects.Remove(fx); _ed.Commit("Remove effect"); });
            rm.Height = 20;
            DockPanel.SetDock(rm, Dock.Right); grid.Children.Add(rm);
            var en = new CheckBox { IsChecked = fx.Enabled, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0), ToolTip = "Effect on / off", Focusable = false };
            en.Click += (_, _) => { fx.Enabled = en.IsChecked == true; _ed.Commit(fx.Enabled ? "Enable effect" : "Disable effect"); };
            DockPanel.SetDock(en, Dock.Right); grid.Children.Add(en);
        }
        if (ri.Group == "Character animator" && l.Kind == LayerKind.Text)
        {
            var on = new CheckBox { IsChecked = l.AnimatorOn, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0), Content = Text("On", 11, G.Sub), Focusable = false,
                ToolTip = "Offsets characters inside the range" };
            on.Click += (_, _) => { l.AnimatorOn = on.IsChecked == true; _ed.Commit("Character animator"); };
            DockPanel.SetDock(on, Dock.Right); grid.Children.Add(on);
        }

        string nm = ri.Fx != null ? ri.Fx.Name : ri.Group;
        var label = Text(nm, 11.5, B(Current.Text));
        label.FontWeight = FontWeights.SemiBold;
        grid.Children.Add(label);

        grid.MouseLeftButtonUp += (s, e) =>
        {
            // Clicks on the checkbox or anywhere inside a button are left to those controls. Any
            // other click on the header toggles the group's collapsed state.
            if (e.OriginalSource is CheckBox || FindParent<ButtonBase>(e.OriginalSource as DependencyObject) != null) return;
            if (_ed.Collapsed.Contains(key)) _ed.Collapsed.Remove(key);
            else _ed.Collapsed.Add(key);
            Rebuild();
        };
        return grid;
    }

    static T FindParent<T>(DependencyObject d) where T : DependencyObject
    {
        // Starts with d itself and climbs visual parents. Nodes that aren't Visuals, such as text
        // elements, climb their logical parent instead. Returns null at the top of the tree.
        while (d != null) { if (d is T t) return t; d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d); }
        return null;
    }

    FrameworkElement PropLeft(RowInfo ri)
    {
        var l = ri.L;
        var p = ri.P;
        var grid = new Grid { Margin = new Thickness(26, 0, 2, 0) };
        // Four columns: stopwatch, 98 px name, value editors (star width) and 58 px keyframe
        // navigation.
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(PropH) });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(98) });
        grid.ColumnDefinitions.Add(new());
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(58) });

        var watch = new ToggleButton { Width = GroupH, Height = 20, Padding = new Thickness(0), Focusable = false,
            IsChecked = p.Animated, ToolTip = "Stopwatch: animate this property with keyframes" };
        var wi = Icon("\uE916", 11);
        watch.Content = wi;
        watch.Click += (_, _) =>
        {
            // Keys are stored in layer time. The playhead is converted with LocalTime and snapped
            // to a frame before the stopwatch creates or clears keys.
            p.ToggleStopwatch(Comp.Snap(l.LocalTime(_ed.Time)));
            if (p.Animated) _ed.ShowInGraph(l, p);
            _ed.Commit(p.Animated ? "Start animating " + p.Name.ToLowerInvariant() : "Stop animating " + p.Name.ToLowerInvariant());
        };
        ri.Watch = watch;
        grid.Children.Add(watch);

        var name = Text(p.Name, 12, B(Current.Text));
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        name.Cursor = Cursors.Hand;
        name.ToolTip = "Click to show in the graph editor";
        name.MouseLeftButtonUp += (_, _) => { _ed.Select(l); _ed.ShowInGraph(l, p); };
        Grid.SetColumn(name, 1);
        grid.Children.Add(name);

        // Live edits only raise a Values change. The final edit commits with a label, which
        // creates one undo step per edit. Editors get 54 px each when the property has several
        // dimensions, otherwise 66 px.
        var editors = PropUI.Editors(_ed, l, p, () => _ed.Raise(Change.Values), label => _ed.Commit(label), p.Dim > 1 ? 54 : 66);
        ri.Editors = editors;
        Grid.SetColumn(editors, 2);
        grid.Children.Add(editors);

        // keyframe nav
        var nav = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var prev = G.Icon("\uE76B", "Previous keyframe", 8, () => JumpKey(l, p, -1));
        prev.Width = 18; prev.Height = 20;
        nav.Children.Add(prev);
        var diamond = new Button { Width = 20, Height = 20, Padding = new Thickness(0), Focusable = false, ToolTip = "Add / remove keyframe at the playhead" };
        var di = G.Sym("◇", 12);
        diamond.Content = di;
        ri.KeyDiamond = di;
        diamond.Click += (_, _) => { _ed.ToggleKeyAtPlayhead(l, p); if (p.Animated) _ed.ShowInGraph(l, p); };
        nav.Children.Add(diamond);
        var next = G.Icon("\uE76C", "Next keyframe", 8, () => JumpKey(l, p, 1));
        next.Width = 18; next.Height = 20;
        nav.Children.Add(next);
        Grid.SetColumn(nav, 3);
        grid.Children.Add(nav);
        return grid;
    }

    void JumpKey(Layer l, Prop p, int dir)
    {
        // Finds the nearest key strictly after (dir > 0) or before the layer-local playhead. The
        // 1e-4 tolerance skips a key sitting under the playhead. Keys at 0.5 and 1.0 with the
        // playhead at 1.0 give 0.5 going back and nothing going forward. The result is converted
        // back to composition time by adding StartTime.
        if (!p.Animated) return;
        double t = l.LocalTime(_ed.Time);
        Keyframe best = null;
        foreach (var k in p.Keys)
        {
            if (dir > 0 && k.Time > t + 1e-4) { if (best == null || k.Time < best.Time) best = k; }
            if (dir < 0 && k.Time < t - 1e-4) { if (best == null || k.Time > best.Time) best = k; }
        }
        if (best != null) _ed.SetTime(best.Time + l.StartTime);
    }

    void UpdateSelectionLook()
    {
        var p = Current;
        var selBrush = B(Color.FromArgb(48, p.Accent.R, p.Accent.G, p.Accent.B));
        var graphBrush = B(Color.FromArgb(24, p.Accent.R, p.Accent.G, p.Accent.B));
        foreach (var ri in _infos)
        {
            // Selected layers get the stronger accent tint. The property row shown in the graph
            // editor gets a fainter tint.
            if (ri.Kind == RowKind.Layer) ri.Left.Background = _ed.Selected.Contains(ri.L.Id) ? selBrush : Brushes.Transparent;
            else if (ri.Kind == RowKind.Prop) ri.Left.Background = ri.L.Id == _ed.GraphLayerId && ri.P.Key == _ed.GraphPropKey ? graphBrush : Brushes.Transparent;
        }
    }

    // ------------------------------------------------------------ live values

    public void RefreshValues()
    {
        // Updates text, editors and key indicators in the existing rows without rebuilding, then
        // repaints the lanes.
        if (Comp == null) return;
        _timecode.Text = Fmt.Timecode(_ed.Time, Comp.Fps) + "   ";
        // The timecode is rebuilt as inlines each time: the time run followed by a smaller, dimmer
        // run with the frame number.
        _timecode.Inlines.Clear();
        _timecode.Inlines.Add(new Run(Fmt.Timecode(_ed.Time, Comp.Fps)));
        var frameRun = new Run("   f" + _ed.Frame) { FontSize = 11.5, Foreground = G.Sub };
        _timecode.Inlines.Add(frameRun);
        foreach (var ri in _infos)
        {
            if (ri.Kind != RowKind.Prop) continue;
            PropUI.Refresh(ri.Editors);
            if (ri.Watch != null) { ri.Watch.IsChecked = ri.P.Animated; ri.Watch.Foreground = ri.P.Animated ? G.Accent : B(Current.SubText); }
            // The key indicator is filled when a key exists at the snapped layer-local playhead
            // time.
            bool onKey = ri.P.Animated && ri.P.KeyAt(Comp.Snap(ri.L.LocalTime(_ed.Time))) != null;
            ri.KeyDiamond.Text = onKey ? "◆" : "◇";
            ri.KeyDiamond.Foreground = onKey ? G.Accent : (ri.P.Animated ? B(Current.Text) : G.Sub);
        }
        RedrawTracks();
    }

    public void RedrawTracks()
    {
        // Only invalidates. The actual painting happens when WPF calls back into RenderRuler and
        // RenderTrack from OnRender.
        _ruler.InvalidateVisual();
        foreach (var ri in _infos) ri.Track.InvalidateVisual();
    }

    /// <summary>
    /// Freezing makes the pen read-only, so WPF can share it without tracking changes.
    /// </summary>
    static Pen MakePen(Color c, double w) { var p = new Pen(new SolidColorBrush(c), w); p.Freeze(); return p; }

    /// <summary>
    /// Creates a new frozen brush on every call. The render methods call this inline for each
    /// colour.
    /// </summary>
    static Brush Br(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

    /// <summary>
    /// Picks the first candidate major interval at least 70 px apart. At 30 fps and 120 px/s, 1 s
    /// is the first to reach 70 (120 px), with 0.25 s minor ticks 30 px apart. At 2000 px/s, 2/30 s
    /// (133 px) wins, with one-frame minor ticks. Minor ticks closer than 6 px fall back to half
    /// the major interval.
    /// </summary>
    double TickStep(out double minor)
    {
        double fps = Comp.Fps;
        foreach (var c in new[] { 1.0 / fps, 2.0 / fps, 5.0 / fps, 10.0 / fps, 0.5, 1, 2, 5, 10, 15, 30, 60, 120, 300 })
        {
            if (c * TV.PxPerSec < 70) continue;
            minor = c >= 1 ? c / 4 : (c > 1.0 / fps + 1e-9 ? 1.0 / fps : c);
            if (minor * TV.PxPerSec < 6) minor = c / 2;
            return c;
        }
        minor = 60;
        return 300;
    }

    public void RenderRuler(Ruler r, DrawingContext dc)
    {
        var p = Current;
        double w = r.ActualWidth, h = r.ActualHeight;
        // The top 11 px of the ruler is the work-area strip that RulerDown hit-tests. The band is
        // drawn at y 2–9, with 3 px markers at each end.
        dc.DrawRectangle(Br(p.Window), null, new Rect(0, 0, w, h));
        var comp = Comp;
        if (comp == null) return;

        // work area band
        double a = TV.X(comp.WorkStart), b = TV.X(comp.WorkEnd);
        dc.DrawRectangle(Br(Color.FromArgb(85, p.Accent.R, p.Accent.G, p.Accent.B)), null, new Rect(a, 2, Math.Max(1, b - a), 7));
        dc.DrawRectangle(Br(p.Accent), null, new Rect(a - 1, 1, 3, 9));
        dc.DrawRectangle(Br(p.Accent), null, new Rect(b - 2, 1, 3, 9));

        // duration shade
        double dx = TV.X(comp.Duration);
        // Shades everything to the right of the composition end.
        if (dx < w) dc.DrawRectangle(Br(Color.FromArgb(96, 0, 0, 0)), null, new Rect(dx, 0, w - dx, h));

        double minor, major = TickStep(out minor);
        // Rounds the first visible time down to a multiple of the minor step, so ticks land on
        // multiples whatever the scroll. Times before 0 are skipped.
        double t0 = Math.Floor(TV.T(0) / minor) * minor;
        for (double t = Math.Max(0, t0); t <= comp.Duration + 1e-9; t += minor)
        {
            double x = TV.X(t);
            if (x > w) break;
            if (x < -1) continue;
            // Adding the step over and over drifts in floating point. A tick counts as major when
            // t/major is within 1e-6 of a whole number.
            double m = Math.Abs(t / major - Math.Round(t / major));
            bool isMajor = m < 1e-6;
            dc.DrawLine(isMajor ? _tick : _tickMinor, new Point(Math.Round(x) + 0.5, isMajor ? h - 14 : h - 6), new Point(Math.Round(x) + 0.5, h));
            if (isMajor)
            {
                // Sub-second major steps show the full timecode. Times of 60 s or more drop the
                // part after the last colon. Anything else shows rounded whole seconds with an s
                // suffix.
                string lab = major < 1 ? Fmt.Timecode(t, comp.Fps) : (t >= 60 ? Fmt.Timecode(t, comp.Fps).Substring(0, Fmt.Timecode(t, comp.Fps).LastIndexOf(':')) : Math.Round(t) + "s");
                var ft = new FormattedText(lab, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 10.5, Br(p.SubText));
                dc.DrawText(ft, new Point(x + 3, h - 27));
            }
        }
        // playhead handle
        double px = Math.Round(TV.X(_ed.Time)) + 0.5;
        // A 12 px wide triangle pointing down to 4 px above the bottom, with a short line below it
        // to the edge.
        var handle = new StreamGeometry();
        using (var ctx = handle.Open())
        {
            ctx.BeginFigure(new Point(px - 6, h - 12), true, true);
            ctx.LineTo(new Point(px + 6, h - 12), true, false);
            ctx.LineTo(new Point(px, h - 4), true, false);
        }
        dc.DrawGeometry(Br(p.Accent), null, handle);
        dc.DrawLine(MakePen(p.Accent, 1), new Point(px, h - 5), new Point(px, h));
    }

    public void RenderTrack(TrackRow tr, DrawingContext dc)
    {
        var pal = Current;
        var ri = tr.Row;
        double w = tr.ActualWidth, h = tr.ActualHeight;
        var comp = Comp;
        if (comp == null) return;

        dc.DrawRectangle(Br(ri.Kind == RowKind.Layer ? pal.Window : pal.Panel), null, new Rect(0, 0, w, h));
        if (ri.Kind == RowKind.Layer)
            dc.DrawLine(MakePen(pal.Border, 1), new Point(0, h - 0.5), new Point(w, h - 0.5));

        // outside work area shading
        double wa = TV.X(comp.WorkStart), wb = TV.X(comp.WorkEnd), we = TV.X(comp.Duration);
        // Outside the work area the lane gets a light wash. Past the composition end a darker one
        // is stacked on top.
        var wash = Br(Color.FromArgb(42, 0, 0, 0));
        if (wa > 0) dc.DrawRectangle(wash, null, new Rect(0, 0, Math.Min(w, wa), h));
        if (wb < w) dc.DrawRectangle(wash, null, new Rect(Math.Max(0, wb), 0, w - Math.Max(0, wb), h));
        if (we < w) dc.DrawRectangle(Br(Color.FromArgb(80, 0, 0, 0)), null, new Rect(Math.Max(0, we), 0, w - Math.Max(0, we), h));

        var l = ri.L;
        if (ri.Kind == RowKind.Layer)
        {
            // The layer bar spans the in and out points in the label colour, at alpha 176 when
            // selected and 112 otherwise. Hidden layers get an extra dark overlay.
            double x1 = TV.X(l.InPoint), x2 = TV.X(l.OutPoint);
            bool sel = _ed.Selected.Contains(l.Id);
            var lc = G.Label(l.Label);
            var bar = new Rect(x1, 5, Math.Max(2, x2 - x1), h - 10);
            dc.DrawRoundedRectangle(Br(Color.FromArgb(sel ? (byte)176 : (byte)112, lc.R, lc.G, lc.B)),
                sel ? MakePen(Color.FromArgb(224, 255, 255, 255), 1) : null, bar, 3, 3);
            if (!l.Visible) dc.DrawRoundedRectangle(Br(Color.FromArgb(128, 20, 18, 13)), null, bar, 3, 3);
            // trim handles
            dc.DrawRectangle(Br(Color.FromArgb(144, 255, 255, 255)), null, new Rect(x1 + 1, 8, 2, h - 16));
            dc.DrawRectangle(Br(Color.FromArgb(144, 255, 255, 255)), null, new Rect(x2 - 3, 8, 2, h - 16));
            // The name is drawn only on bars wider than 60 px and is clipped to the bar. Its x is
            // clamped to 0, so the name stays readable when the bar starts off-screen.
            if (x2 - x1 > 60)
            {
                var ft = new FormattedText(l.Name, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11, Br(Color.FromRgb(20, 18, 13)));
                ft.MaxTextWidth = Math.Max(10, x2 - x1 - 16);
                ft.MaxLineCount = 1; ft.Trimming = TextTrimming.CharacterEllipsis;
                dc.PushClip(new RectangleGeometry(bar));
                dc.DrawText(ft, new Point(Math.Max(x1, 0) + 8, (h - ft.Height) / 2));
                dc.Pop();
            }
            // collapsed keyframe diamonds
            if (!_ed.Twirled.Contains(l.Id))
            {
                // With the layer collapsed, keys of every animated property are summarised on the
                // layer row. The set keeps one diamond per whole-pixel x, however many keys share
                // that moment.
                var drawn = new HashSet<int>();
                foreach (var pr in l.AllProps())
                    if (pr.Animated) foreach (var k in pr.Keys)
                        {
                            double x = Math.Round(TV.X(k.Time + l.StartTime));
                            if (drawn.Add((int)x)) DrawDiamond(dc, x, h - 6, 3.2, Br(Color.FromArgb(224, 20, 18, 13)), null);
                        }
            }
        }
        else if (ri.Kind == RowKind.Prop && ri.P.Animated)
        {
            var pr = ri.P;
            double my = h / 2;
            // The line from the first to the last key assumes Keys is sorted by time.
            if (pr.Keys.Count > 1)
            {
                double ks = TV.X(pr.Keys[0].Time + l.StartTime), ke = TV.X(pr.Keys[pr.Keys.Count - 1].Time + l.StartTime);
                dc.DrawLine(MakePen(Color.FromArgb(64, pal.Accent.R, pal.Accent.G, pal.Accent.B), 1), new Point(ks, my), new Point(ke, my));
            }
            foreach (var k in pr.Keys)
            {
                double x = Math.Round(TV.X(k.Time + l.StartTime)) + 0.5;
                // Keys more than 10 px outside the lane are skipped. The margin still draws
                // half-visible diamonds at the edges.
                if (x < -10 || x > w + 10) continue;
                var fill = k.Selected ? Br(pal.Accent) : Br(Color.FromRgb(216, 210, 194));
                var pen = k.Selected ? MakePen(Colors.White, 1) : MakePen(Color.FromRgb(20, 18, 13), 1);
                DrawKey(dc, x, my, 5.5, k, fill, pen);
            }
        }

        // playhead
        double ph = Math.Round(TV.X(_ed.Time)) + 0.5;
        // The playhead line is drawn last so it sits above the bars and keys.
        if (ph >= 0 && ph <= w) dc.DrawLine(MakePen(pal.Accent, 1), new Point(ph, 0), new Point(ph, h));
    }

    static void DrawDiamond(DrawingContext dc, double x, double y, double r, Brush fill, Pen pen)
    {
        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            c.BeginFigure(new Point(x, y - r), true, true);
            c.LineTo(new Point(x + r, y), true, false);
            c.LineTo(new Point(x, y + r), true, false);
            c.LineTo(new Point(x - r, y), true, false);
        }
        dc.DrawGeometry(fill, pen, g);
    }

    /// <summary>
    /// The outline reflects easing. The right half comes from OutType and the left from InType:
    /// arcs for eased sides, straight edges for linear ones. A hold key gets a flat rectangular
    /// right half.
    /// </summary>
    static void DrawKey(DrawingContext dc, double x, double y, double r, Keyframe k, Brush fill, Pen pen)
    {
        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            c.BeginFigure(new Point(x, y - r), true, true);
            if (k.Hold)
            {
                c.LineTo(new Point(x + r * 0.8, y - r), true, false);
                c.LineTo(new Point(x + r * 0.8, y + r), true, false);
                c.LineTo(new Point(x, y + r), true, false);
            }
            else
            {
                if (k.OutType != EaseType.Linear)
                    c.ArcTo(new Point(x, y + r), new Size(r * 0.8, r), 0, false, SweepDirection.Clockwise, true, false);
                else { c.LineTo(new Point(x + r, y), true, false); c.LineTo(new Point(x, y + r), true, false); }
            }
            if (k.InType != EaseType.Linear)
                c.ArcTo(new Point(x, y - r), new Size(r * 0.8, r), 0, false, SweepDirection.Clockwise, true, false);
            else c.LineTo(new Point(x - r, y), true, false);
        }
        dc.DrawGeometry(fill, pen, g);
    }

    // ------------------------------------------------------------ hit testing

    public void RulerDown(Ruler r, MouseButtonEventArgs e)
    {
        if (Comp == null) return;
        var p = e.GetPosition(r);
        var comp = Comp;
        // In the top strip, a double-click resets the work area to the whole duration. Presses
        // within 6 px of the start or end handle drag that handle (start is checked first), a
        // press inside the band drags the band, and elsewhere the playhead scrubs.
        if (p.Y < 11)
        {
            if (e.ClickCount == 2) { comp.WorkStart = 0; comp.WorkEnd = comp.Duration; _ed.Commit("Reset work area"); return; }
            double ws = TV.X(comp.WorkStart), we = TV.X(comp.WorkEnd);
            _rulerMode = Math.Abs(p.X - ws) < 6 ? 2 : Math.Abs(p.X - we) < 6 ? 3 : (p.X > ws && p.X < we) ? 4 : 1;
        }
        else _rulerMode = 1;
        // Records the grab time and the original work area so a band drag is measured from the
        // start of the gesture. The RulerMove call applies the press at once.
        _rulerT0 = TV.T(p.X);
        _ws0 = comp.WorkStart; _we0 = comp.WorkEnd;
        r.CaptureMouse();
        RulerMove(r, e);
    }

    int _rulerMode;          // 0 = none, 1 = playhead, 2 = work start, 3 = work end, 4 = drag band
    double _rulerT0, _ws0, _we0;

    public void RulerMove(Ruler r, MouseEventArgs e)
    {
        var p = e.GetPosition(r);
        if (Comp != null && _rulerMode == 0)
        {
            // While idle, shows a resize cursor when hovering over a work-area handle.
            double wsx = TV.X(Comp.WorkStart), wex = TV.X(Comp.WorkEnd);
            r.Cursor = p.Y < 11 && (Math.Abs(p.X - wsx) < 6 || Math.Abs(p.X - wex) < 6) ? Cursors.SizeWE : null;
        }
        if (_rulerMode == 0 || Comp == null) return;
        var comp = Comp;
        // The mouse time is snapped and clamped to the composition's duration before any mode uses
        // it.
        double t = Math.Max(0, Math.Min(comp.Duration, comp.Snap(TV.T(p.X))));
        switch (_rulerMode)
        {
            // The playhead stops one frame short of the end. A 6 s composition at 30 fps stops at
            // 5.967 s, frame 179.
            case 1: _ed.SetTime(Math.Min(t, comp.Duration - 1.0 / comp.Fps)); break;
            // The work start stays at least one frame before the end, and the end at least one
            // frame after the start.
            case 2: comp.WorkStart = Math.Min(t, comp.WorkEnd - 1.0 / comp.Fps); RedrawTracks(); break;
            case 3: comp.WorkEnd = Math.Max(t, comp.WorkStart + 1.0 / comp.Fps); RedrawTracks(); break;
            case 4:
                double d = comp.Snap(TV.T(p.X) - _rulerT0);
                // Keeps the whole band inside the composition: the shift lies between −WorkStart
                // and Duration − WorkEnd. A 1–3 s band in 6 s can move between −1 s and +3 s.
                d = Math.Max(-_ws0, Math.Min(comp.Duration - _we0, d));
                comp.WorkStart = _ws0 + d;
                comp.WorkEnd = _we0 + d;
                RedrawTracks();
                break;
        }
    }

    public void RulerUp(Ruler r, MouseButtonEventArgs e)
    {
        int mode = _rulerMode;
        _rulerMode = 0;
        r.ReleaseMouseCapture();
        // Only work-area changes create an undo entry; scrubbing the playhead doesn't.
        if (mode >= 2) _ed.Commit("Work area");
    }

    // --------------------------------------------------------------- track rows

    Drag _drag;
    /// <summary>
    /// Time under the pointer at press. Drag offsets are measured from it.
    /// </summary>
    double _dragT0;
    /// <summary>
    /// Press position in row-stack coordinates, shared with the marquee and the 2 px movement test.
    /// </summary>
    Point _dragP0;
    bool _dragMoved;
    Rectangle _marquee;
    TrackRow _dragRow;
    Layer _reorderLayer;
    Point _reorderStart;
    bool _reordering;
    Border _dropMark;
    /// <summary>
    /// Original times of every selected key across all layers, captured at press. The drag applies
    /// an offset to these originals instead of adding small steps.
    /// </summary>
    readonly Dictionary<Keyframe, double> _keyOrig = new();
    /// <summary>
    /// In, out and start times at press for each layer being moved or trimmed, stored in that
    /// order.
    /// </summary>
    readonly Dictionary<Layer, double[]> _layerOrig = new();

    Keyframe HitKey(TrackRow tr, Point pt)
    {
        var ri = tr.Row;
        // Only animated property rows have hittable keys. Layer-row summary diamonds aren't
        // hit-tested.
        if (ri.Kind != RowKind.Prop || !ri.P.Animated) return null;
        Keyframe best = null;
        // Picks the key nearest the pointer within 7 px. On a tie the earlier key in the list wins
        // because the comparison is strict.
        double bd = 7;
        foreach (var k in ri.P.Keys)
        {
            double d = Math.Abs(TV.X(k.Time + ri.L.StartTime) - pt.X);
            if (d < bd) { bd = d; best = k; }
        }
        return best;
    }

    /// <summary>
    /// A press first tries a key, then the layer bar (with 5 px slack), and otherwise starts a
    /// marquee.
    /// </summary>
    public void TrackDown(TrackRow tr, MouseButtonEventArgs e)
    {
        if (Comp == null) return;
        var p = e.GetPosition(tr);
        var ri = tr.Row;
        _dragT0 = TV.T(p.X);
        _dragP0 = e.GetPosition(_rows);
        _dragMoved = false;
        _dragRow = tr;
        bool add = (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0;

        var k = HitKey(tr, p);
        if (k != null)
        {
            // Double-clicking a key moves the playhead to it instead of starting a drag.
            if (e.ClickCount == 2) { _ed.SetTime(k.Time + ri.L.StartTime); e.Handled = true; return; }
            if (!add && !k.Selected) _ed.ClearKeySelection();
            // A plain click on an unselected key selects it alone. Ctrl-click on a selected key
            // deselects it. Shift-click keeps or adds it.
            if (add && k.Selected && (Keyboard.Modifiers & ModifierKeys.Control) != 0) k.Selected = false; else k.Selected = true;
            // Forces the layer selection to this key's layer unless that layer is already part of
            // it.
            if (!_ed.Selected.Contains(ri.L.Id)) { _ed.Selected.Clear(); _ed.Selected.Add(ri.L.Id); }
            _ed.GraphLayerId = ri.L.Id; _ed.GraphPropKey = ri.P.Key;
            _ed.Raise(Change.Selection);
            _keyOrig.Clear();
            // Snapshots every selected key in the composition, so keys selected on other rows move
            // by the same offset.
            foreach (var l in Comp.Layers)
                foreach (var pr in l.AllProps())
                    foreach (var kk in pr.Keys)
                        if (kk.Selected) _keyOrig[kk] = kk.Time;
            _drag = Drag.Keys;
            tr.CaptureMouse();
            e.Handled = true;
            return;
        }

        if (ri.Kind == RowKind.Layer && !ri.L.Locked)
        {
            var l = ri.L;
            double x1 = TV.X(l.InPoint), x2 = TV.X(l.OutPoint);
            if (p.X >= x1 - 5 && p.X <= x2 + 5)
            {
                if (!_ed.Selected.Contains(l.Id) || add) _ed.Select(l, add);
                _layerOrig.Clear();
                // Within 6 px of the in point trims the in point, and within 6 px of the out point
                // trims the out point; the in point is tested first. Trims affect only this layer,
                // while a move affects every selected unlocked layer.
                if (Math.Abs(p.X - x1) < 6) { _drag = Drag.TrimIn; _layerOrig[l] = new[] { l.InPoint, l.OutPoint, l.StartTime }; }
                else if (Math.Abs(p.X - x2) < 6) { _drag = Drag.TrimOut; _layerOrig[l] = new[] { l.InPoint, l.OutPoint, l.StartTime }; }
                else { _drag = Drag.LayerMove; foreach (var sl in _ed.SelectedLayers) if (!sl.Locked) _layerOrig[sl] = new[] { sl.InPoint, sl.OutPoint, sl.StartTime }; }
                tr.CaptureMouse();
                e.Handled = true;
                return;
            }
        }
        // Without Ctrl or Shift, a marquee starts from an empty key selection.
        if (!add) _ed.ClearKeySelection();
        _drag = Drag.Marquee;
        // The rectangle lives on the overlay canvas over the whole row stack, so its coordinates
        // include the name column.
        _marquee = new Rectangle { Stroke = G.Accent, StrokeThickness = 1, Fill = B(Color.FromArgb(34, Current.Accent.R, Current.Accent.G, Current.Accent.B)) };
        _overlay.Children.Add(_marquee);
        tr.CaptureMouse();
        RedrawTracks();
        e.Handled = true;
    }

    public void TrackMove(TrackRow tr, MouseEventArgs e)
    {
        var p = e.GetPosition(tr);
        // While idle, only updates the cursor: resize over trim edges, move over the bar, hand
        // over a key.
        if (_drag == Drag.None)
        {
            var ri = tr.Row;
            Cursor c = null;
            if (ri.Kind == RowKind.Layer)
            {
                double x1 = TV.X(ri.L.InPoint), x2 = TV.X(ri.L.OutPoint);
                if (Math.Abs(p.X - x1) < 6 || Math.Abs(p.X - x2) < 6) c = Cursors.SizeWE;
                else if (p.X > x1 && p.X < x2) c = Cursors.SizeAll;
            }
            else if (HitKey(tr, p) != null) c = Cursors.Hand;
            tr.Cursor = c;
            return;
        }
        // Mouse capture sends moves to the row that was pressed. Other rows ignore moves during a
        // drag.
        if (tr != _dragRow) return;
        var comp = Comp;
        // The offset is snapped and applied to the original values, so rounding doesn't build up
        // over many move events.
        double dt = comp.Snap(TV.T(p.X) - _dragT0);
        var pos = e.GetPosition(_rows);
        if (Math.Abs(pos.X - _dragP0.X) > 2 || Math.Abs(pos.Y - _dragP0.Y) > 2) _dragMoved = true;

        switch (_drag)
        {
            case Drag.Keys:
                // Each key is snapped again after the offset is added to its original time.
                foreach (var kv in _keyOrig) kv.Key.Time = comp.Snap(kv.Value + dt);
                _ed.Raise(Change.Values);
                break;
            case Drag.LayerMove:
                foreach (var kv in _layerOrig) { kv.Key.InPoint = kv.Value[0] + dt; kv.Key.OutPoint = kv.Value[1] + dt; kv.Key.StartTime = kv.Value[2] + dt; }
                _ed.Raise(Change.Values);
                break;
            case Drag.TrimIn:
                // The in point stays at least one frame before the original out point and no
                // earlier than minus the duration. With an out point of 4.0 s at 30 fps, the in
                // point can go at most to 3.967 s.
                foreach (var kv in _layerOrig) kv.Key.InPoint = Math.Min(kv.Value[1] - 1.0 / comp.Fps, Math.Max(-comp.Duration, kv.Value[0] + dt));
                _ed.Raise(Change.Values);
                break;
            case Drag.TrimOut:
                // The out point stays at least one frame after the original in point, with no
                // upper limit.
                foreach (var kv in _layerOrig) kv.Key.OutPoint = Math.Max(kv.Value[0] + 1.0 / comp.Fps, kv.Value[1] + dt);
                _ed.Raise(Change.Values);
                break;
            case Drag.Marquee:
                // Building the Rect from two points normalises the corners, so a marquee dragged
                // up or left still has a positive size.
                var r = new Rect(_dragP0, pos);
                Canvas.SetLeft(_marquee, r.X); Canvas.SetTop(_marquee, r.Y);
                _marquee.Width = r.Width; _marquee.Height = r.Height;
                MarqueeSelect(r);
                break;
        }
    }

    /// <summary>
    /// Walks rows adding up heights. A row counts when its vertical centre is inside the rectangle,
    /// and key x is shifted by LeftW into row-stack coordinates. Keys outside are deselected unless
    /// Shift is held.
    /// </summary>
    void MarqueeSelect(Rect r)
    {
        double y = 0;
        foreach (var ri in _infos)
        {
            double top = y; y += ri.Height;
            if (ri.Kind != RowKind.Prop || !ri.P.Animated) continue;
            bool rowIn = top + ri.Height / 2 >= r.Top && top + ri.Height / 2 <= r.Bottom;
            foreach (var k in ri.P.Keys)
            {
                double x = TV.X(k.Time + ri.L.StartTime) + LeftW;
                bool inside = rowIn && x >= r.Left && x <= r.Right;
                if (inside) k.Selected = true;
                else if ((Keyboard.Modifiers & ModifierKeys.Shift) == 0) k.Selected = false;
            }
        }
        RedrawTracks();
        _ed.Raise(Change.Values);
    }

    public void TrackUp(TrackRow tr, MouseButtonEventArgs e)
    {
        if (_drag == Drag.None) return;
        var d = _drag;
        _drag = Drag.None;
        tr.ReleaseMouseCapture();
        var comp = Comp;
        switch (d)
        {
            case Drag.Keys:
                // A press with no movement leaves key times alone and creates no undo entry.
                if (_dragMoved)
                {
                    // dropping keys onto existing ones merges them
                    foreach (var l in comp.Layers)
                        foreach (var pr in l.AllProps())
                        {
                            if (!pr.Animated) continue;
                            var sel = pr.Keys.FindAll(k => k.Selected);
                            if (sel.Count == 0) continue;
                            // In each property with selected keys, an unselected key within 1e-4 s
                            // of a selected one is removed, so the moved key replaces it. Sort
                            // restores time order.
                            pr.Keys.RemoveAll(k => !k.Selected && sel.Exists(s => Math.Abs(s.Time - k.Time) < 1e-4));
                            pr.Sort();
                        }
                    _ed.Commit("Move keyframes");
                }
                break;
            case Drag.LayerMove:
                if (_dragMoved) _ed.Commit("Move layer in time");
                break;
            case Drag.TrimIn:
            case Drag.TrimOut:
                if (_dragMoved) _ed.Commit("Trim layer");
                break;
            case Drag.Marquee:
                _overlay.Children.Remove(_marquee);
                _marquee = null;
                // A plain click with no drag on a layer lane clears the selection. A real marquee
                // just announces the new key selection.
                if (!_dragMoved && tr.Row.Kind == RowKind.Layer) _ed.Select(null);
                else _ed.Raise(Change.Selection);
                break;
        }
    }

    public void TrackRight(TrackRow tr, MouseButtonEventArgs e)
    {
        var p = e.GetPosition(tr);
        var k = HitKey(tr, p);
        if (k != null)
        {
            // Right-clicking an unselected key makes it the only selected key, so the menu acts on
            // it.
            if (!k.Selected) { _ed.ClearKeySelection(); k.Selected = true; RedrawTracks(); }
            KeyMenu(tr);
            e.Handled = true;
        }
        else if (tr.Row.Kind == RowKind.Layer && LayerMenu != null)
        {
            if (!_ed.Selected.Contains(tr.Row.L.Id)) _ed.Select(tr.Row.L);
            LayerMenu(tr.Row.L, tr);
        }
    }

    public void KeyMenu(FrameworkElement target)
    {
        // Every command acts on the editor's current key selection, not only on the key under the
        // pointer.
        var m = new ContextMenu();
        m.Items.Add(Menus.Item("Linear", () => _ed.ApplyEase("linear")));
        m.Items.Add(Menus.Item("Ease in  (slow arrival)", () => _ed.ApplyEase("easein")));
        m.Items.Add(Menus.Item("Ease out  (slow departure)", () => _ed.ApplyEase("easeout")));
        m.Items.Add(Menus.Item("Ease in-out   F9", () => _ed.ApplyEase("easeinout")));
        m.Items.Add(Menus.Item("Hold", () => _ed.ApplyEase("hold")));
        m.Items.Add(new Separator());
        m.Items.Add(Menus.Item("\uE8C8", "Copy keyframes   Ctrl+C", () => _ed.CopyKeys()));
        m.Items.Add(Menus.Item("\uE77F", "Paste keyframes   Ctrl+V", () => _ed.PasteKeys()));
        m.Items.Add(Menus.Item("\uE74D", "Delete keyframes   Del", () => _ed.DeleteSelectedKeys()));
        m.PlacementTarget = target;
        m.Placement = PlacementMode.MousePoint;
        m.IsOpen = true;
    }

    int ReorderIndex(double y)
    {
        // Only layer rows are compared; group and property rows just add height. Returns the first
        // layer whose row centre is below y, or the layer count to append. For rows of 28, 24 and
        // 28 px, y=40 gives slot 1.
        double acc = 0; int layerIndex = -1;
        foreach (var ri in _infos)
        {
            if (ri.Kind == RowKind.Layer)
            {
                layerIndex++;
                if (y < acc + ri.Height / 2) return layerIndex;
            }
            acc += ri.Height;
        }
        return Comp.Layers.Count;
    }

    double LayerRowY(int index)
    {
        // Top y of the index-th layer row. An index past the last layer returns the total height,
        // the bottom of the stack.
        double acc = 0; int li = -1;
        foreach (var ri in _infos)
        {
            if (ri.Kind == RowKind.Layer) { li++; if (li == index) return acc; }
            acc += ri.Height;
        }
        return acc;
    }

    void ShowReorderMark(double y)
    {
        int idx = ReorderIndex(y);
        // A 2 px line across the lanes. It is centred on the slot boundary by shifting it up 1 px.
        if (_dropMark == null) { _dropMark = new Border { Height = 2, Background = G.Accent, Width = 2000 }; _overlay.Children.Add(_dropMark); }
        Canvas.SetTop(_dropMark, LayerRowY(idx) - 1);
        Canvas.SetLeft(_dropMark, 0);
    }

    void ClearDropMark()
    {
        if (_dropMark != null) { _overlay.Children.Remove(_dropMark); _dropMark = null; }
    }

    Layer LayerAtY(double y)
    {
        // Any row under y returns its layer, so group and property rows map to the layer that owns
        // them. Below the last row it returns null.
        double acc = 0;
        foreach (var ri in _infos)
        {
            if (y >= acc && y < acc + ri.Height) return ri.L;
            acc += ri.Height;
        }
        return null;
    }

    void DragOverRows(DragEventArgs e)
    {
        var p = e.GetPosition(_rows);
        // A preset drop is allowed over a layer row, or anywhere if a layer is selected to fall
        // back on. Dropping compositions or files shows an insertion line.
        if (e.Data.GetDataPresent("DratazoPreset"))
        {
            e.Effects = LayerAtY(p.Y) == null && _ed.Primary == null ? DragDropEffects.None : DragDropEffects.Copy;
            var l = LayerAtY(p.Y);
            if (l != null)
            {
                // The preset highlight and the insertion line share _dropMark. Each branch resets
                // the height it needs, since the mark may have been created by the other.
                if (_dropMark == null) { _dropMark = new Border { Background = B(Color.FromArgb(48, Current.Accent.R, Current.Accent.G, Current.Accent.B)), BorderBrush = G.Accent, BorderThickness = new Thickness(1), Width = 2000 }; _overlay.Children.Add(_dropMark); }
                int li = Comp.Layers.IndexOf(l);
                _dropMark.Height = LayerH;
                // A layer's list index equals its ordinal among layer rows, because rows are built
                // in list order.
                Canvas.SetTop(_dropMark, LayerRowY(li));
            }
        }
        else if (e.Data.GetDataPresent("DratazoComp") || e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            e.Effects = DragDropEffects.Copy;
            ShowReorderMark(p.Y);
            if (_dropMark != null) _dropMark.Height = 2;
        }
        else e.Effects = DragDropEffects.None;
        e.Handled = true;
    }

    void DropOnRows(DragEventArgs e)
    {
        var p = e.GetPosition(_rows);
        ClearDropMark();
        if (e.Data.GetDataPresent("DratazoPreset"))
        {
            // Dropping a preset below the rows applies it to the primary selected layer, if there
            // is one.
            var l = LayerAtY(p.Y) ?? _ed.Primary;
            if (l != null) ApplyPreset?.Invoke((string)e.Data.GetData("DratazoPreset"), l);
        }
        else if (e.Data.GetDataPresent("DratazoComp"))
        {
            var c = _ed.Project.Find((string)e.Data.GetData("DratazoComp"));
            if (c == null) return;
            // The slot is computed before nesting, so the new precomp layer can be moved to where
            // it was dropped.
            int at = ReorderIndex(p.Y);
            if (_ed.Project.WouldCycle(Comp, c))
            { Dialogs.Info(Window.GetWindow(this), "Dratazo Motion", "A composition can't contain itself."); return; }
            var pc = _ed.NestComp(c);
            // If NestComp returns null, nothing is moved or committed.
            if (pc != null) { _ed.MoveLayer(pc, at); _ed.Commit("Nest composition"); }
        }
        else if (e.Data.GetDataPresent(DataFormats.FileDrop))
            FilesDropped?.Invoke((string[])e.Data.GetData(DataFormats.FileDrop), ReorderIndex(p.Y));
        e.Handled = true;
    }

    /// <summary>
    /// None means idle. TrackMove uses it to choose hover cursors instead of drag updates.
    /// </summary>
    enum Drag { None, Keys, LayerMove, TrimIn, TrimOut, Marquee }
}
