/*
 * Renders a photo collection as one custom-drawn, scrollable surface. The surface lays out either
 * a wrapping grid of square cells or a single horizontal strip, and turns mouse and wheel input,
 * plus keyboard-driven calls, into selection, rating, activation, drag and context events. The
 * outer Grid hosts the nested Surface beside a ScrollBar. The Surface computes every cell position
 * from its item list, cell size and one scroll offset, and pushes extent, viewport and offset back
 * through UpdateBar on each render. Scroll, zoom, reflow, appearance and lead-ring animations all
 * redraw through a frame hook that removes itself once the latest deadline has passed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Dratazo.Common;

namespace Dratazo.Lens {
// The single rendered photo surface: a virtualized multi-row grid and a one-row
// horizontal film-strip. One custom-drawn surface owns layout → selection, keyboard,
// wheel zoom all work across rows. Columns derive from the cell target and
// the viewport width; cells are drawn from the shared ThumbCache.
public class ThumbGrid : Grid {
  // ---- internal drawing surface: virtualizes the photo view ----------------------------
  class Surface : FrameworkElement {
    /// <summary>
    /// Back-reference used for Strip mode, the scroll bar and raising the public events.
    /// </summary>
    readonly ThumbGrid _owner;
    readonly ThumbCache _cache;
    /// <summary>
    /// Replaced, not edited in place, by SetItems; _index must always mirror it so
    /// photo-to-position lookups stay cheap.
    /// </summary>
    public List<Photo> Items = new List<Photo>();
    readonly Dictionary<Photo,int> _index = new Dictionary<Photo,int>();
    public readonly HashSet<Photo> Selection = new HashSet<Photo>();
    /// <summary>
    /// Lead is the photo drawn with the accent ring; Anchor is the fixed end for Shift range
    /// selection.
    /// </summary>
    public Photo Lead, Anchor;
    /// <summary>
    /// Requested cell width; layout reads the animated _cellT value instead, so the column count
    /// changes gradually while a zoom tween runs.
    /// </summary>
    public double CellTarget = 190;
    /// <summary>
    /// Scroll position along the layout axis (Y in the grid, X in the strip) in content pixels,
    /// kept within 0..Extent-Viewport by ClampOffset.
    /// </summary>
    double _offset;
    readonly Tween _scrollT, _cellT;
    Point _down;
    int _hover = -1, _hoverStar = -1, _downIndex = -1;
    /// <summary>
    /// _pendingSingle postpones collapsing a multi-selection to mouse-up, so a press on a selected
    /// cell can still drag the whole set.
    /// </summary>
    bool _pendingSingle, _dragging;
    const double MoveMs = 320;   // reflow when a photo joins/leaves the current set
    const double AppearMs = 300; // newly shown cells rise + fade
    const double LeadMs = 180;   // the lead ring travels between cells
    const double FadeMs = 220;   // thumbnails fading in off the decode cache
    /// <summary>
    /// Previous content position of each photo whose slot changed in the last animated SetItems.
    /// </summary>
    readonly Dictionary<Photo,Point> _moveFrom = new Dictionary<Photo,Point>();
    /// <summary>
    /// Start time of each photo's rise-and-fade; it may lie in the future to stagger arrivals.
    /// </summary>
    readonly Dictionary<Photo,double> _born = new Dictionary<Photo,double>();
    Rect _leadFrom = Rect.Empty;
    /// <summary>
    /// _animUntil is the latest time any animation still needs frames; Kick only ever extends it.
    /// </summary>
    double _moveStart, _leadStart, _animUntil;
    bool _hooked;
    bool Strip => _owner.Strip;
    double Pad => Strip ? 6 : 12;
    double Gap => Strip ? 6 : 8;
    // Footer (rating glyphs + name) hides below this cell width, so the narrow vertical
    // filmstrip cells don't clip stars into overlap with the labels.
    bool ShowFooter(double cw) => !Strip && cw >= 112;

    public Surface(ThumbGrid owner, ThumbCache cache) {
      _owner = owner; _cache = cache;
      // Scroll tweens write into _offset through ApplyScroll, so animated and instant scrolls end
      // at the same clamped place.
      _scrollT = new Tween(0, () => ApplyScroll(_scrollT.Value));
      // A new cell size changes Extent, so the offset is re-clamped on every zoom step to avoid
      // sitting past the new end.
      _cellT = new Tween(CellTarget, () => { _offset = ClampOffset(_offset); InvalidateVisual(); });
      Focusable = true;
      FocusVisualStyle = null;
      ClipToBounds = true;
      RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.LowQuality);
      // Decodes for photos outside the current set are ignored; the others redraw and keep frames
      // coming for their fade-in.
      cache.Ready += p => { if (_index.ContainsKey(p)) { Kick(FadeMs); InvalidateVisual(); } };
    }

    // Columns in the vertical grid; one row (1..N) in the strip. Zoom changes the cell
    // target, not the count — filling the viewport is what makes it feel like a grid.
    public int Columns {
      get {
        // In the strip every photo sits in the one row, so a vertical MoveLead step jumps to an
        // end.
        if (Strip) return Math.Max(1, Items.Count);
        double avail = ActualWidth - Pad * 2;
        // Example: width 1000, Pad 12, Gap 8, cell 190 gives avail 976 and floor(984/198) = 4;
        // adding Gap on both sides accounts for one fewer gap than cells.
        return Math.Max(1, (int)Math.Floor((avail + Gap) / (_cellT.Value + Gap)));
      }
    }
    void CellSize(out double cw, out double ch) {
      // Strip cells fill the height minus padding and are 1.28 times as wide: height 150 gives 138
      // by 177. Grid cells are square and stretched to fill the row: 4 columns in 1000 px gives
      // 238.
      if (Strip) { ch = Math.Max(20, ActualHeight - Pad*2); cw = Math.Round(ch * 1.28); }
      else { int cols = Columns; cw = Math.Max(40, (ActualWidth - Pad*2 - Gap*(cols-1)) / cols); ch = cw; }
    }
    Point ContentPos(int i) {
      CellSize(out double cw, out double ch);
      // Content coordinates ignore scrolling; CellRect subtracts _offset to get surface
      // coordinates.
      if (Strip) return new Point(Pad + i * (cw + Gap), Pad);
      int cols = Columns; return new Point(Pad + (i % cols) * (cw + Gap), Pad + (i / cols) * (ch + Gap));
    }
    double Extent { get { CellSize(out double cw, out double ch);
      if (Strip) return Pad*2 + Items.Count*(cw+Gap) - Gap;
      // One gap fewer than cells, plus padding at both ends: 10 photos in 4 columns of 238 px make
      // 3 rows, so 24 + 3*246 - 8 = 754.
      int cols = Columns, rows = (Items.Count + cols - 1) / cols; return Pad*2 + rows*(ch+Gap) - Gap; } }
    double Viewport => Strip ? ActualWidth : ActualHeight;
    /// <summary>
    /// When content is shorter than the viewport the upper bound is 0, pinning the offset to the
    /// start.
    /// </summary>
    double ClampOffset(double o) => Math.Max(0, Math.Min(Math.Max(0, Extent - Viewport), o));
    Rect CellRect(int i) { CellSize(out double cw, out double ch);
      var p = ContentPos(i); return Strip ? new Rect(p.X - _offset, p.Y, cw, ch) : new Rect(p.X, p.Y - _offset, cw, ch); }
    int IndexAt(Point pt) {
      CellSize(out double cw, out double ch);
      // The remainder past cw means the pointer is in a gap; points above or below the cell band
      // also miss.
      if (Strip) { double x = pt.X + _offset - Pad; int k = (int)Math.Floor(x / (cw + Gap)); if (x < 0 || k >= Items.Count || (x - k*(cw+Gap)) > cw || pt.Y < Pad || pt.Y > Pad + ch) return -1; return k; }
      double fx = pt.X - Pad, fy = pt.Y + _offset - Pad; if (fx < 0 || fy < 0) return -1;
      int col = (int)Math.Floor(fx / (cw + Gap)), row = (int)Math.Floor(fy / (ch + Gap));
      // With 238 px cells and 8 px gaps, x=260 gives col 1 with 2 px inside the cell, while x=255
      // gives col 0 with 243 > 238, a gap.
      if (col >= Columns || (fx - col*(cw+Gap)) > cw || (fy - row*(ch+Gap)) > ch) return -1;
      // Points in the empty tail of the last row return -1.
      int idx = row * Columns + col; return idx < Items.Count ? idx : -1;
    }
    // Index → set. Photos the current view doesn't contain drop out of the selection,
    // lead and anchor, so a selection can never point at something that can't be drawn.
    // `animate` lets the remaining photos glide into their new slots and gives
    // arrivals a soft landing.
    public void SetItems(List<Photo> items, bool animate) {
      var prev = new Dictionary<Photo,Point>();
      // Old slots must be read before Items and _index are replaced, while ContentPos still
      // reflects the previous layout.
      if (animate) foreach (var k in _index) prev[k.Key] = ContentPos(k.Value);
      Items = new List<Photo>(items);
      _index.Clear();
      for (int i = 0; i < Items.Count; i++) _index[Items[i]] = i;
      Selection.RemoveWhere(p => !_index.ContainsKey(p));
      if (Lead != null && !_index.ContainsKey(Lead)) Lead = null;
      if (Anchor != null && !_index.ContainsKey(Anchor)) Anchor = null;
      // Any reflow still running from an earlier call is dropped, and glides restart from the new
      // snapshot.
      _moveFrom.Clear();
      double now = Tween.Now;
      if (animate) {
        int delay = 0; double lo = _offset, hi = _offset + Viewport;
        foreach (var p in Items) {
          var to = ContentPos(_index[p]);
          if (prev.TryGetValue(p, out var from)) {
            if (from != to) _moveFrom[p] = from;
          } else {
            double at = Strip ? to.X : to.Y;
            // Only arrivals near the visible window rise and fade, staggered 22 apart and capped
            // after 12, so the last starts 264 in.
            if (at > lo - 400 && at < hi + 50) _born[p] = now + Math.Min(12, delay++) * 22;
          }
        }
        // The 600 beyond MoveMs leaves frames for the staggered arrivals to finish.
        _moveStart = now; Kick(MoveMs + 600);
      }
      // The new set may be shorter, so the offset is clamped and the scroll tween snapped there,
      // ending any scroll in flight.
      _offset = ClampOffset(_offset); _scrollT.Snap(_offset); InvalidateVisual();
    }
    // A just-imported photo rises + fades in, even if its slot barely moved.
    public void Appear(IEnumerable<Photo> photos) {
      double now = Tween.Now; int k = 0;
      // Stagger is 25 per photo, capped after 20, so the latest starts 500 in; Kick's 600 margin
      // covers that plus AppearMs.
      foreach (var p in photos) _born[p] = now + Math.Min(20, k++) * 25;
      Kick(AppearMs + 600);
    }
    public void SetCellSize(double v, bool animate) { CellTarget = v; if (animate) _cellT.To(v, 200); else _cellT.Snap(v); }
    public void Select(IEnumerable<Photo> photos, Photo lead, bool notify) {
      Selection.Clear();
      foreach (var p in photos) if (_index.ContainsKey(p)) Selection.Add(p);
      // The requested lead counts only if it is in the set; otherwise FirstOrDefault picks a
      // selected photo, or null when none is selected.
      SetLead(lead != null && _index.ContainsKey(lead) ? lead : Selection.FirstOrDefault());
      Anchor = Lead; InvalidateVisual(); if (notify) _owner.RaiseSelection();
    }
    // The ring eases from where it was to here. The start is kept in content
    // coordinates so scrolling during the travel doesn't throw it off.
    void SetLead(Photo p) {
      // Setting the same lead again leaves an in-flight ring animation untouched.
      if (p == Lead) return;
      if (Lead != null && _index.TryGetValue(Lead, out int oi)) {
        var r = CellRect(oi);
        // CellRect is in surface coordinates; adding _offset back stores the start in content
        // coordinates.
        if (Strip) r.Offset(_offset, 0); else r.Offset(0, _offset);
        _leadFrom = r; _leadStart = Tween.Now; Kick(200);
      } else _leadFrom = Rect.Empty;
      Lead = p;
    }
    public void MoveLead(int dx, int dy, bool extend) {
      if (Items.Count == 0) return;
      int cur = Lead != null && _index.ContainsKey(Lead) ? _index[Lead] : -1;
      // Without a lead the first move lands on index 0. Example: 4 columns, lead 5, dy=+1 gives 9;
      // results past either end are clamped to the first or last photo.
      int next = cur < 0 ? 0 : cur + dx + dy * Columns;
      next = Math.Max(0, Math.Min(Items.Count - 1, next));
      var p = Items[next];
      // Extending makes the selection exactly the span from anchor to the new lead, and the anchor
      // stays; otherwise everything collapses to the new lead, which becomes the anchor.
      if (extend && Anchor != null && _index.ContainsKey(Anchor)) {
        int a = _index[Anchor];
        Selection.Clear();
        for (int k = Math.Min(a, next); k <= Math.Max(a, next); k++) Selection.Add(Items[k]);
        SetLead(p);
      } else { Selection.Clear(); Selection.Add(p); SetLead(p); Anchor = p; }
      ScrollIntoView(p, true); InvalidateVisual(); _owner.RaiseSelection();
    }
    public void ScrollIntoView(Photo p, bool animate) {
      if (p == null || !_index.TryGetValue(p, out int i)) return;
      CellSize(out double cw, out double ch);
      var pos = ContentPos(i);
      double lo = Strip ? pos.X : pos.Y, ext = Strip ? cw : ch;
      // Starting from the running tween's target lets repeated moves build on where the scroll is
      // heading, not where it is mid-flight.
      double goal = _scrollT.Running ? _scrollT.Target : _offset;
      double vp = Viewport; if (vp <= 0) return;
      // The strip always centres the photo, and ClampOffset pulls the goal back near either end.
      if (Strip) goal = lo + ext / 2 - vp / 2;
      else { double lo2 = goal, hi2 = goal + vp; if (lo < lo2 + Pad) goal = lo - Pad; else if (lo + ext > hi2 - Pad) goal = lo + ext - vp + Pad; }
      goal = ClampOffset(goal); if (Math.Abs(goal - _offset) < 0.5) return;
      // Resetting the tween's value to the live offset makes the animation start from what is on
      // screen.
      if (animate) { _scrollT.Value = _offset; _scrollT.To(goal, 260); } else _scrollT.Snap(goal);
    }
    public void SetOffset(double v, bool animate) { v = ClampOffset(v); if (animate) { _scrollT.Value = _offset; _scrollT.To(v, 200); } else _scrollT.Snap(v); }
    // The tween writes `_offset` directly every frame.
    void ApplyScroll(double v) { _offset = ClampOffset(v); InvalidateVisual(); }
    // Animations are few and finish quickly, so they ride CompositionTarget.Rendering
    // rather than a timer: nothing is redrawn while the grid is idle, and the
    // cost stops exactly when the last tween lands.
    void Kick(double ms) { _animUntil = Math.Max(_animUntil, Tween.Now + ms); if (!_hooked) { _hooked = true; CompositionTarget.Rendering += OnFrame; } }
    /// <summary>
    /// Redraws every frame until the deadline passes, then unhooks; _hooked stops Kick from
    /// subscribing twice.
    /// </summary>
    void OnFrame(object s, EventArgs e) { InvalidateVisual(); if (Tween.Now > _animUntil) { CompositionTarget.Rendering -= OnFrame; _hooked = false; } }
    /// <summary>
    /// Ease-out cubic on input clamped to 0..1, so Ease(0.5) = 0.875 and any negative input gives
    /// 0.
    /// </summary>
    static double Ease(double k) { k = Math.Max(0, Math.Min(1, k)); return 1 - Math.Pow(1 - k, 3); }

    protected override void OnRender(DrawingContext dc) {
      var pal = Theme.Current;
      double W = ActualWidth, H = ActualHeight;
      // A full-size transparent fill makes the whole surface, gaps included, receive mouse hits.
      dc.DrawRectangle(Brushes.Transparent, null, new Rect(0,0,W,H));
      if (Items.Count == 0) { _owner.UpdateBar(0, Viewport, 0); return; }
      CellSize(out double cw, out double ch);
      _offset = ClampOffset(_offset);
      // The scroll bar is resynchronised on each render, which is how it follows tweens and zoom.
      _owner.UpdateBar(Extent, Viewport, _offset);
      double now = Tween.Now;
      // The reflow progress is constant for the pass.
      double moveT = Ease((now - _moveStart) / MoveMs);
      bool hasMoves = moveT < 1 && _moveFrom.Count > 0;
      int first, count;
      if (Strip) {
        first = Math.Max(0, (int)Math.Floor((_offset - Pad) / (cw + Gap)) - 1);
        int last = Math.Min(Items.Count - 1, (int)Math.Ceiling((_offset + W) / (cw + Gap)) + 1);
        count = Math.Max(0, last - first + 1);
      } else {
        int cols = Columns;
        // Visible rows are found first, with one extra row above and below, then turned into
        // indices. Example: offset 500 with 246 px rows gives floor(488/246) - 1 = 0, so first =
        // 0.
        first = Math.Max(0, ((int)Math.Floor((_offset - Pad) / (ch + Gap)) - 1) * cols);
        int last = Math.Min(Items.Count - 1, ((int)Math.Ceiling((_offset + H) / (ch + Gap)) + 1) * cols - 1);
        count = Math.Max(0, last - first + 1);
      }
      // Indices to paint: everything on screen, plus photos still gliding towards a
      // slot out of view.
      var draw = new List<int>(count);
      for (int i = 0; i < count; i++) draw.Add(first + i);
      // Photos gliding from a visible spot to an off-screen slot are still painted, so they don't
      // vanish mid-move.
      if (hasMoves) foreach (var p in _moveFrom.Keys) { int i = _index[p]; if (i < first || i >= first + count) draw.Add(i); }
      foreach (int i in draw) {
        var p = Items[i];
        var r = CellRect(i);
        // Mid-flight the photo is drawn AT its tween position, not the cell it's heading
        // for.
        if (hasMoves && _moveFrom.TryGetValue(p, out var from)) {
          var to = ContentPos(i);
          double x = from.X + (to.X - from.X) * moveT, y = from.Y + (to.Y - from.Y) * moveT;
          r = Strip ? new Rect(x - _offset, y, cw, ch) : new Rect(x, y - _offset, cw, ch);
        }
        // Culls cells wholly outside the surface, with a 4 px margin for border and ring.
        if (r.Bottom < -4 || r.Top > H + 4 || r.Right < -4 || r.Left > W + 4) continue;
        // A just-appeared thumbnail rises a notch as it fades in.
        double op = 1, rise = 0;
        if (_born.TryGetValue(p, out double born)) {
          // A future born time gives a negative k, which Ease turns into opacity 0, so the cell is
          // skipped until its staggered turn.
          double k = (now - born) / AppearMs;
          if (k >= 1) _born.Remove(p);
          else { double e = Ease(k); op = e; rise = 14 * (1 - e); }
        }
        if (op <= 0.001) continue;
        // Transform and opacity are pushed and popped in mirrored order so one cell's effects
        // don't leak into the next.
        if (rise != 0) dc.PushTransform(new TranslateTransform(0, rise));
        if (op < 1) dc.PushOpacity(op);
        DrawCell(dc, p, i, r, now);
        if (op < 1) dc.Pop();
        if (rise != 0) dc.Pop();
      }
      // Lead ring. Travels from `_leadFrom` to the lead's cell, else snaps.
      if (Lead != null && _index.TryGetValue(Lead, out int li)) {
        var r = CellRect(li);
        double lp = Ease((now - _leadStart) / LeadMs);
        if (!_leadFrom.IsEmpty && lp < 1) {
          // The stored start is in content coordinates, so the current offset is subtracted here,
          // keeping the ring's path right even if the view scrolled mid-travel.
          var f = _leadFrom; if (Strip) f.Offset(-_offset, 0); else f.Offset(0, -_offset);
          r = new Rect(f.X + (r.X - f.X) * lp, f.Y + (r.Y - f.Y) * lp, f.Width + (r.Width - f.Width) * lp, f.Height + (r.Height - f.Height) * lp);
        }
        // Inflated 1 px with a slightly larger corner radius, so the 2 px ring sits just outside
        // the cell's rounded fill.
        r.Inflate(1, 1);
        dc.DrawRoundedRectangle(null, new Pen(Theme.B(pal.Accent), 2), r, 7, 7);
      }
    }

    // FormattedText cache keyed by text, size, color and glyph font; cleared past 600
    // entries so it can't grow without bound across theme switches or many filenames.
    static readonly Dictionary<string, FormattedText> _ft = new Dictionary<string, FormattedText>();
    static FormattedText Text(string s, double size, Color c, bool icon) {
      string key = s + "|" + size + "|" + c + "|" + icon;
      // On overflow the whole cache is dropped at once instead of evicting entries one by one.
      if (!_ft.TryGetValue(key, out var f)) { f = UI.FT(s, size, Theme.B(c), icon); if (_ft.Count > 600) _ft.Clear(); _ft[key] = f; }
      return f;
    }

    void DrawCell(DrawingContext dc, Photo ph, int idx, Rect r, double now) {
      var pal = Theme.Current;
      bool sel = Selection.Contains(ph), hover = idx == _hover;
      var fill = sel ? Theme.Mix(pal.Window, Colors.White, 0.14)
               : hover ? Theme.Mix(pal.Window, Colors.White, 0.075)
               : Theme.Mix(pal.Window, Colors.White, 0.035);
      // A colour label tints the fill further, more strongly when selected; ph.Label indexes
      // UI.LabelColors directly.
      if (ph.Label > 0) fill = Theme.Mix(fill, UI.LabelColors[ph.Label], sel ? 0.22 : 0.15);
      dc.DrawRoundedRectangle(Theme.B(fill), sel ? new Pen(Theme.B(Color.FromArgb(112, pal.Accent.R, pal.Accent.G, pal.Accent.B)),1) : null, r, 6, 6);

      bool footer = ShowFooter(r.Width);
      // Inset widens with the cell so a large square thumb keeps a real gutter around it
      // instead of its aspect rectangle reading as the whole cell.
      double inset = Strip ? 4 : Math.Max(6, Math.Min(12, r.Width * 0.06));
      // The footer takes 18 px off the bottom of the image area when shown.
      var img = new Rect(r.X + inset, r.Y + inset, Math.Max(1,r.Width - inset*2), Math.Max(1,r.Height - inset*2 - (footer?18:0)));
      var bmp = _cache.Get(ph, true);
      if (bmp != null) {
        // The fit scale keeps the aspect: a 300×200 bitmap in a 200×180 area gives sc = min(0.667,
        // 0.9), a 200×133 image centred vertically.
        double iw = bmp.PixelWidth, ih = bmp.PixelHeight, sc = Math.Min(img.Width/iw, img.Height/ih);
        var dst = new Rect(img.X + (img.Width - iw*sc)/2, img.Y + (img.Height - ih*sc)/2, iw*sc, ih*sc);
        // Fade in over the cached pixels on first show. Rejects are dimmed.
        double fin = Math.Min(1, (DateTime.Now - _cache.ShownAt(ph)).TotalMilliseconds / FadeMs);
        // Rejects stay at 32% opacity, and the fade multiplies that, so they fade up to the dimmed
        // level.
        double a = (ph.Flag == PhotoFlag.Reject ? 0.32 : 1) * fin;
        if (a < 1) dc.PushOpacity(a);
        dc.DrawImage(bmp, dst);
        dc.DrawRectangle(null, new Pen(Theme.B(Color.FromArgb(0x50,0,0,0)), 1), dst);
        if (a < 1) dc.Pop();
        // Keeps frames coming until this thumbnail's fade reaches full.
        if (fin < 1) Kick(FadeMs);
      } else {
        // Not decoded yet or unreadable: placeholder at the photo's own aspect — no spinner.
        double ar = ph.Width > 0 && ph.Height > 0 ? (double)ph.Width / ph.Height : 1.5;
        double s = Math.Min(img.Width/ar, img.Height); var dst = new Rect(img.X + (img.Width - s*ar)/2, img.Y + (img.Height - s)/2, s*ar, s);
        dc.DrawRectangle(Theme.B(Theme.Mix(pal.Window, Colors.White, 0.06)), null, dst);
        if (ph.Missing || _cache.Failed(ph)) {
          var glyph = Text("\uE7BA", 18, pal.SubText, true);
          dc.DrawText(glyph, new Point(dst.X + (dst.Width - glyph.Width)/2, dst.Y + dst.Height/2 - glyph.Height));
          var note = Text(ph.Missing ? "File missing" : "Can't read", 11, pal.SubText, false);
          // The note is drawn only if it fits inside the placeholder's width.
          if (note.Width < dst.Width) dc.DrawText(note, new Point(dst.X + (dst.Width - note.Width)/2, dst.Y + dst.Height/2 + 2));
        }
      }

      if (footer) {
        double fy = r.Bottom - 21;
        bool hs = hover || sel;
        for (int k = 1; k <= 5; k++) {
          // Stars up to the rating are filled; hovering a star previews stars up to it in a
          // lighter accent.
          bool filled = k <= ph.Rating, pending = hover && _hoverStar > 0 && k <= _hoverStar;
          // Empty outlines show only on hovered or selected cells, so idle cells show just their
          // rating.
          if (!(filled || hs || pending)) continue;
          var c = pending ? Theme.Mix(pal.Accent, Colors.White, 0.25) : (filled ? pal.Accent : Theme.Mix(pal.SubText, pal.Window, 0.45));
          dc.DrawText(Text(filled || pending ? "\uE735" : "\uE734", 10.5, c, true), new Point(r.X + 9 + (k-1)*13, fy + 2));
        }
        double bx = r.Right - 10;
        // Flag and edited glyphs are laid out right to left, and each moves bx left by its width
        // plus 8 px.
        if (ph.Flag != PhotoFlag.None) { var g = ph.Flag == PhotoFlag.Pick ? Text("\uE7C1",11.5,pal.Text,true) : Text("\uE711",11,Color.FromRgb(0xE0,0x6C,0x5F),true); bx -= g.Width; dc.DrawText(g, new Point(bx, fy + 2)); bx -= 8; }
        if (ph.Edited) { var g = Text("\uE70F", 10.5, pal.SubText, true); bx -= g.Width; dc.DrawText(g, new Point(bx, fy + 3)); bx -= 8; }
        // The name shows only on hover in wide cells, squeezed between the star row (9 + 5×13 + 8
        // px) and the right-hand glyphs, trimmed to one line.
        if (r.Width >= 170 && hover) { var nm = Text(ph.Name, 10.5, pal.SubText, false); nm.MaxTextWidth = Math.Max(10, bx - (r.X + 9 + 65 + 8)); nm.MaxLineCount = 1; nm.Trimming = TextTrimming.CharacterEllipsis; dc.DrawText(nm, new Point(bx - nm.Width, fy + 2.5)); }
      } else {
        // Cells without a footer have no room for a per-cell name, so rating and flag
        // ride small badges: stars bottom-left, flag top-right.
        if (ph.Rating > 0) {
          var g = Text(new string('\uE735', ph.Rating), 7.5, pal.Accent, true);
          var rb = new Rect(r.X + 5, r.Bottom - 15, g.Width + 8, 12);
          dc.DrawRoundedRectangle(Theme.B(Color.FromArgb(0xA0,0,0,0)), null, rb, 3, 3);
          dc.DrawText(g, new Point(rb.X + 4, rb.Y + 2));
        }
        if (ph.Flag != PhotoFlag.None) {
          var g = ph.Flag == PhotoFlag.Pick ? Text("\uE7C1", 9, Colors.White, true) : Text("\uE711", 9, Color.FromRgb(0xFF,0x80,0x70), true);
          var rb = new Rect(r.Right - g.Width - 13, r.Y + 5, g.Width + 8, 14);
          dc.DrawRoundedRectangle(Theme.B(Color.FromArgb(0xA0,0,0,0)), null, rb, 3, 3);
          dc.DrawText(g, new Point(rb.X + 4, rb.Y + 2));
        }
      }
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e) {
      // Ctrl+wheel zooms the grid in 20 px steps between 90 and 400; in the strip Ctrl is ignored
      // and the wheel scrolls.
      if ((Keyboard.Modifiers & ModifierKeys.Control) != 0 && !Strip) { SetCellSize(Math.Max(90, Math.Min(400, CellTarget + (e.Delta>0?20:-20))), true); e.Handled = true; return; }
      // Wheel steps add onto the tween's target, so fast scrolling isn't lost while an animation
      // runs.
      double cur = _scrollT.Running ? _scrollT.Target : _offset;
      SetOffset(cur - (e.Delta * (Strip ? 1.2 : 1)), true);
      e.Handled = true;
    }
    protected override void OnMouseMove(MouseEventArgs e) {
      var pt = e.GetPosition(this); int i = IndexAt(pt), h = StarAt(i, pt);
      if (i != _hover || h != _hoverStar) { _hover = i; _hoverStar = h; Cursor = h > 0 ? Cursors.Hand : null; InvalidateVisual(); }
      // A drag starts only after a press on a cell, with capture held, followed by a move of more
      // than 6 px on either axis.
      if (e.LeftButton == MouseButtonState.Pressed && _downIndex >= 0 && !_dragging && IsMouseCaptured) {
        if (Math.Abs(pt.X - _down.X) > 6 || Math.Abs(pt.Y - _down.Y) > 6) {
          _dragging = true; _pendingSingle = false; ReleaseMouseCapture();
          // Dragging a selected photo carries the whole selection in grid order; an unselected one
          // travels alone.
          var ids = Selection.Contains(Items[_downIndex]) ? Items.Where(Selection.Contains).ToList() : new List<Photo> { Items[_downIndex] };
          // The payload is the photos' Id values joined with commas under the "LensPhotoIds"
          // format.
          var data = new DataObject("LensPhotoIds", string.Join(",", ids.Select(x=>x.Id).ToArray()));
          try { DragDrop.DoDragDrop(this, data, DragDropEffects.Copy | DragDropEffects.Link); } catch {}
          _dragging = false; _downIndex = -1;
        }
      }
    }
    /// <summary>
    /// The star hit band runs from 24 to 2 px above the cell bottom, with five 13 px slots from 9
    /// px in; dx 30 hits star 3.
    /// </summary>
    int StarAt(int i, Point pt) { if (i < 0) return -1; var r = CellRect(i); if (!ShowFooter(r.Width)) return -1; double fy = r.Bottom - 24; if (pt.Y < fy || pt.Y > r.Bottom - 2) return -1; double dx = pt.X - (r.Left + 9); return dx < 0 || dx >= 5*13 ? -1 : (int)(dx/13) + 1; }
    protected override void OnMouseLeave(MouseEventArgs e) { if (_hover != -1) { _hover = -1; _hoverStar = -1; InvalidateVisual(); } }
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) {
      Focus();
      var pt = e.GetPosition(this); int i = IndexAt(pt);
      _down = pt; _downIndex = i; _pendingSingle = false;
      // A plain click on empty grid space clears the selection; empty clicks in the strip or with
      // modifiers change nothing.
      if (i < 0) { if (!Strip && Keyboard.Modifiers == ModifierKeys.None && Selection.Count > 0) { Selection.Clear(); SetLead(null); InvalidateVisual(); _owner.RaiseSelection(); } return; }
      var ph = Items[i];
      if (e.ClickCount == 2) { _owner.RaiseActivated(ph); e.Handled = true; return; }
      int star = StarAt(i, pt);
      // Clicking the star equal to the current rating sends 0, clearing it, and disarms the drag.
      if (star > 0) { _owner.RaiseRating(ph, ph.Rating == star ? 0 : star); e.Handled = true; _downIndex = -1; return; }
      var m = Keyboard.Modifiers;
      // Shift selects the span from the anchor, keeping the previous selection only if Ctrl is
      // also held; the anchor does not move.
      if ((m & ModifierKeys.Shift) != 0 && Anchor != null && _index.ContainsKey(Anchor)) {
        int a = _index[Anchor];
        if ((m & ModifierKeys.Control) == 0) Selection.Clear();
        for (int k = Math.Min(a,i); k <= Math.Max(a,i); k++) Selection.Add(Items[k]);
        SetLead(ph);
      } else if ((m & ModifierKeys.Control) != 0) {
        // Ctrl toggles one photo; removing the lead hands the ring to another selected photo, or
        // to none.
        if (Selection.Contains(ph)) { Selection.Remove(ph); if (Lead == ph) SetLead(Selection.FirstOrDefault()); }
        else { Selection.Add(ph); SetLead(ph); }
        Anchor = ph;
      } else {
        // A press on a photo already in a multi-selection keeps the set for a possible drag;
        // mouse-up collapses it if no drag started.
        if (Selection.Contains(ph) && Selection.Count > 1) _pendingSingle = true;
        else { Selection.Clear(); Selection.Add(ph); }
        SetLead(ph); Anchor = ph;
      }
      // Capture keeps move and release events coming here even if the pointer leaves the surface.
      CaptureMouse(); InvalidateVisual(); _owner.RaiseSelection();
      e.Handled = true;
    }
    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) {
      if (IsMouseCaptured) ReleaseMouseCapture();
      // The bounds check covers an item set that shrank between press and release.
      if (_pendingSingle && _downIndex >= 0 && _downIndex < Items.Count) { Selection.Clear(); Selection.Add(Items[_downIndex]); InvalidateVisual(); _owner.RaiseSelection(); }
      _pendingSingle = false; _downIndex = -1;
    }
    protected override void OnMouseRightButtonUp(MouseButtonEventArgs e) {
      int i = IndexAt(e.GetPosition(this));
      // Right-click on an unselected photo selects just it first, so the context request applies
      // to what was clicked.
      if (i >= 0 && !Selection.Contains(Items[i])) { Selection.Clear(); Selection.Add(Items[i]); SetLead(Items[i]); Anchor = Items[i]; InvalidateVisual(); _owner.RaiseSelection(); }
      if (i >= 0 || Selection.Count > 0) _owner.RaiseContext();
      e.Handled = true;
    }

    /// <summary>
    /// A resize changes extent and viewport, so the offset is re-clamped; the strip also re-centres
    /// its lead at once.
    /// </summary>
    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo) { base.OnRenderSizeChanged(sizeInfo); _offset = ClampOffset(_offset); if (Strip && Lead != null) ScrollIntoView(Lead, false); }
  }

  public readonly bool Strip;
  readonly Surface _surface;
  readonly ScrollBar _bar;
  public ThumbGrid(ThumbCache cache, bool strip) {
    Strip = strip;
    _surface = new Surface(this, cache);
    // The scroller sits outside the surface and is driven by UpdateBar.
    _bar = new ScrollBar {
      Orientation = strip ? Orientation.Horizontal : Orientation.Vertical,
      SmallChange = 40, Focusable = false
    };
    if (strip) {
      RowDefinitions.Add(new RowDefinition());
      RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
      // The strip puts the bar in an auto-height row under the surface, fixed at 10 px.
      Grid.SetRow(_bar, 1); _bar.Height = 10;
    } else {
      ColumnDefinitions.Add(new ColumnDefinition());
      ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      Grid.SetColumn(_bar, 1);
    }
    Children.Add(_surface);
    Children.Add(_bar);
    // Dragging the bar sets the offset without animation; the next render writes the clamped value
    // back through UpdateBar.
    _bar.Scroll += (s, e) => _surface.SetOffset(_bar.Value, false);
    Background = Brushes.Transparent; ClipToBounds = true;
  }
  internal void UpdateBar(double extent, double viewport, double offset) {
    // Maximum is the scrollable distance, so Value maps one to one onto _offset: extent 754 and
    // viewport 500 give 254.
    _bar.Maximum = Math.Max(0, extent - viewport);
    _bar.ViewportSize = viewport;
    // Page steps move 90% of a viewport, so part of the previous page stays in view.
    _bar.LargeChange = viewport * 0.9;
    _bar.Value = offset;
    // An unneeded bar stays Hidden in both the strip and the grid, so its row height or column
    // width doesn't change.
    _bar.Visibility = extent > viewport + 1 ? Visibility.Visible : Visibility.Hidden;
  }
  public List<Photo> Items => _surface.Items;
  public HashSet<Photo> Selection => _surface.Selection;
  public Photo Lead => _surface.Lead;
  public int Columns => _surface.Columns;
  /// <summary>
  /// Setting animates the zoom; reading returns the target, not the mid-tween width.
  /// </summary>
  public double CellSize { get { return _surface.CellTarget; } set { _surface.SetCellSize(value, true); } }

  public event Action SelectionChanged; public event Action<Photo> Activated;
  public event Action<Photo,int> RatingClicked; public event Action ContextRequested;
  internal void RaiseSelection() { SelectionChanged?.Invoke(); }
  internal void RaiseActivated(Photo p) { Activated?.Invoke(p); }
  internal void RaiseRating(Photo p, int r) { RatingClicked?.Invoke(p, r); }
  internal void RaiseContext() { ContextRequested?.Invoke(); }

  public void SetItems(List<Photo> items, bool animate) { _surface.SetItems(items, animate); }
  public void Select(IEnumerable<Photo> photos, Photo lead, bool notify) { _surface.Select(photos, lead, notify); }
  /// <summary>
  /// Keeps the current lead if there is one, else the first photo, and raises SelectionChanged.
  /// </summary>
  public void SelectAll() { _surface.Select(_surface.Items, _surface.Lead ?? _surface.Items.FirstOrDefault(), true); }
  public void MoveLead(int dx, int dy, bool extend) { _surface.MoveLead(dx, dy, extend); }
  public void ScrollIntoView(Photo p, bool animate) { _surface.ScrollIntoView(p, animate); }
  /// <summary>
  /// Only redraws; cells read photo fields such as rating and flag afresh on each render.
  /// </summary>
  public void Refresh() { _surface.InvalidateVisual(); }
  public void PulseAppear(IEnumerable<Photo> photos) { _surface.Appear(photos); }
}
}
