/*
 * Shows a document as page bitmaps on a scrolling WPF canvas and lets the user select text and
 * create, move, resize and edit annotations on it. Relayout computes one canvas rectangle per page
 * for single, continuous or spread view, UpdateVisible keeps PageSlot controls only for pages near
 * the viewport, and Pump renders those slots one at a time at the pixel size the zoom needs. Zoom
 * and scroll changes run through ApplyZoom, Relayout and a settle timer, so re-rendering waits
 * until movement stops. Mouse input drives a drag state machine that works in unzoomed page
 * coordinates and raises BeforeChange once per gesture before it edits anything, then Changed.
 * RenderOverlay, the inline TextBox editor and the floating note card all read the same selection,
 * drag and edit fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Dratazo.Common;

namespace Dratazo.PDF
{
    /// <summary>The document viewer canvas: continuous scroll with per-page
    /// virtualisation, fit/zoom navigation and annotation editing surfaces.</summary>
    public class DocViewer : Grid
    {
        /// <summary>
        /// Document being shown; when null, most public and input methods return early and the
        /// canvas is sized to zero.
        /// </summary>
        public PdfDoc Doc;
        /// <summary>
        /// Bitmap store keyed by page and tone: UpdateVisible seeds each new slot from it, and Pump
        /// writes every successful render into it.
        /// </summary>
        public readonly RenderCache Cache;

        /// <summary>
        /// Ascending zoom ladder used by ZoomStep. Ctrl+wheel multiplies the zoom instead, so the
        /// zoom can sit between two steps, and ZoomStep then moves to the nearest step beyond it.
        /// </summary>
        public static readonly double[] Steps = { .25,.33,.5,.67,.75,.9,1,1.1,1.25,1.5,1.75,2,2.5,3,4 };

        /// <summary>
        /// Fills for search hits and for the current hit, plus an outline drawn only around the
        /// current hit; all are applied in page units inside RenderOverlay's zoom transform.
        /// </summary>
        private static readonly Brush HitBrush = Theme.B(Color.FromArgb(85, 255, 213, 74));
        private static readonly Brush CurHitBrush = Theme.B(Color.FromArgb(112, 255, 138, 30));
        private static readonly Pen CurHitPen = new Pen(Theme.B(Color.FromRgb(224, 106, 0)), 1.2);

        /// <summary>
        /// Margin pads the outer edges of the content and Gap separates rows in continuous and
        /// spread layouts. ApplyFit also takes Gap off the control width before fitting.
        /// </summary>
        private const double Margin = 28, Gap = 18;
        private ViewMode _mode;
        /// <summary>
        /// Width fitting is the default. Any direct ZoomTo call resets this to None, and ApplyFit
        /// puts its own mode back after calling ZoomTo.
        /// </summary>
        private FitMode _fit = FitMode.Width;
        private double _zoom = 1;
        /// <summary>
        /// View-only rotation in degrees, kept in 0..359 by the setter and added to each page's own
        /// Rotation when slots are placed and points are mapped.
        /// </summary>
        private int _viewRot;
        private ReadingTone _tone = ReadingTone.Normal;
        private Tool _tool = Tool.Select;
        /// <summary>
        /// Index into Doc.Pages. In single mode it decides which page is laid out; in the scrolling
        /// modes UpdateVisible recomputes it from the scroll position.
        /// </summary>
        private int _current;

        public bool ReadOnly;
        public string Author = Environment.UserName;
        /// <summary>
        /// Queried at the start and end of each gesture and in drag previews for the active tool's
        /// colour, fill, width, opacity and font size; the default returns a fresh ToolStyle each
        /// time.
        /// </summary>
        public Func<Tool, ToolStyle> StyleFor = _ => new ToolStyle();
        public SavedSignature PendingSignature;
        /// <summary>
        /// Text for the next stamp placed by FinishShape, which falls back to the same literal when
        /// this is null.
        /// </summary>
        public string PendingStamp = "Approved";

        /// <summary>
        /// BeforeChange fires before annotations are mutated, at most once per gesture through
        /// PushUndo; Changed fires after the mutation, so a listener can snapshot state first and
        /// save afterwards.
        /// </summary>
        public event Action BeforeChange, Changed, SelectionChanged, PageChanged, ZoomChanged;
        public event Action<string> Hint;

        private readonly ScrollViewer _scroll = new ScrollViewer();
        private readonly Canvas _canvas = new Canvas();
        private readonly Canvas _overlay = new Canvas();
        /// <summary>
        /// Slots currently on the canvas, keyed by page. Detached slots go to _pool, which is
        /// capped at 12, so scrolling reuses controls instead of creating new ones.
        /// </summary>
        private readonly Dictionary<PageItem, PageSlot> _slots = new();
        private readonly List<PageSlot> _pool = new();
        /// <summary>
        /// Canvas rectangles parallel to Doc.Pages, rebuilt by Relayout. Rect.Empty marks a page
        /// that is not laid out, which in single mode is every page except the current one.
        /// </summary>
        private Rect[] _rects = new Rect[0];
        /// <summary>
        /// Device pixels per device-independent pixel, read once the control is loaded; NeedPx
        /// multiplies by it so that, for example, a 1.5 factor asks for renders 1.5 times wider
        /// than the on-screen size.
        /// </summary>
        private double _dpi = 1;
        /// <summary>
        /// Debounce for rendering. UpdateVisible and ApplyZoom restart it on each scroll or zoom
        /// frame, so RequestRenders runs only after 170 ms without further movement.
        /// </summary>
        private readonly DispatcherTimer _settle = new() { Interval = TimeSpan.FromMilliseconds(170) };

        /// <summary>
        /// Builds a Grid holding the ScrollViewer with the page canvas, plus a transparent overlay
        /// canvas in the same cell for the note card, and wires the scroll, size, mouse, key and
        /// timer handlers.
        /// </summary>
        public DocViewer(RenderCache cache)
        {
            Cache = cache;
            ClipToBounds = true;
            var pal = Theme.Current;
            Background = Theme.B(pal.Canvas);
            _scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            _scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            _scroll.Focusable = true;
            _scroll.FocusVisualStyle = null;
            // The canvas is the scroll content, so the Width and Height that Relayout assigns to
            // it define the scrollable extent.
            _scroll.Content = _canvas;
            _canvas.Background = Brushes.Transparent;
            _canvas.HorizontalAlignment = HorizontalAlignment.Left;
            _canvas.VerticalAlignment = VerticalAlignment.Top;
            Children.Add(_scroll);
            _overlay.IsHitTestVisible = true;
            // With a null background the overlay's empty area takes no hits, so clicks fall
            // through to the pages; only the note card placed on it receives input.
            _overlay.Background = null;
            Children.Add(_overlay);

            // Each scroll re-evaluates which pages need slots, may change the current page, and
            // moves the note card so it stays next to its annotation.
            _scroll.ScrollChanged += (_, __) => { UpdateVisible(); PositionNoteCard(); };
            // On resize, an active fit mode is reapplied so fit-width follows the window; without
            // a fit mode the layout is recomputed only to re-centre pages at the existing zoom.
            SizeChanged += (_, __) => { if (Doc != null) { if (_fit != FitMode.None) ApplyFit(false); else Relayout(); } };
            _scroll.PreviewMouseWheel += OnWheel;
            _canvas.MouseLeftButtonDown += OnDown;
            _canvas.MouseMove += OnMove;
            _canvas.MouseLeftButtonUp += OnUp;
            _canvas.MouseRightButtonUp += OnRightUp;
            _canvas.PreviewMouseDown += OnMiddleDown;
            // If mouse capture is taken away in the middle of a drag, the gesture is finished at
            // the last known page point so the drag state does not stay active.
            _canvas.LostMouseCapture += (_,__) => { if (_drag != Drag.None) EndDrag(); };
            _scroll.PreviewKeyDown += OnKey;
            // The composition target's transform gives the device scale, which is only available
            // once the control is attached to a presentation source.
            Loaded += (_, __) => { var p = PresentationSource.FromVisual(this); if (p != null && p.CompositionTarget != null) _dpi = p.CompositionTarget.TransformToDevice.M11; };
            // The timer stops itself, so each quiet period after scrolling or zooming triggers
            // exactly one RequestRenders.
            _settle.Tick += (_, __) => { _settle.Stop(); RequestRenders(); };
        }

        // ---------------- document -------------------------------------

        public void SetDocument(PdfDoc d, int page)
        {
            // Replaces the shown document; ClearSlots first commits any inline edit, because the
            // editor lives inside a slot that is about to be recycled.
            Doc = d;
            ClearSlots();
            // Selection, text selection and search state refer to the previous document's pages,
            // so all of it is dropped.
            Selected = null; SelectedPage = null; _textSelPage = null; Hits = new List<SearchHit>(); CurrentHit = null;
            // Clamps the requested page, for example 50 on a 12-page document becomes 11 and -3
            // becomes 0; a null document gives 0.
            _current = Math.Max(0, Math.Min(page, d == null ? 0 : d.Pages.Count - 1));
            HideNoteCard();
            if (d == null) { _canvas.Width = 0; _canvas.Height = 0; return; }
            // ApplyFit needs a real control width. Before the first layout ActualWidth is 0, so
            // only the plain layout at the current zoom runs.
            if (ActualWidth > 0) ApplyFit(false);
            else Relayout();
            // A second pass at Loaded priority runs after layout has measured the viewport, refits
            // and scrolls to the page. The check against d skips it if another document was set in
            // the meantime.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => { if (Doc != d) return; if (_fit != FitMode.None) ApplyFit(false); GoToPage(_current, false); }));
        }

        /// <summary>Re-render after the document gained/lost/rearranged pages (keep position).</summary>
        public void Refresh()
        {
            // Called after pages were added, removed or reordered; it keeps the current page
            // index, slots of pages that still exist, and scroll position where possible.
            if (Doc == null) return;
            // The selection is kept only if its page still belongs to the document and still
            // contains the annotation.
            if (Selected != null && (SelectedPage == null || !Doc.Pages.Contains(SelectedPage) || !SelectedPage.Annots.Contains(Selected)))
            { Selected = null; SelectedPage = null; HideNoteCard(); }
            // Search hits on removed pages are discarded so RenderOverlay and ShowHit never refer
            // to them.
            if (Hits != null) Hits.RemoveAll(h => !Doc.Pages.Contains(h.Page));
            // ToList takes a copy because RemoveSlot removes entries from _slots while the loop
            // runs.
            foreach (var s in _slots.Values.ToList())
                if (!Doc.Pages.Contains(s.Page)) RemoveSlot(s);
            // Clamps the current index to the new page count; an empty document gives Max(0, -1) =
            // 0.
            _current = Math.Max(0, Math.Min(_current, Doc.Pages.Count - 1));
            Relayout();
            // Surviving pages may have changed index or rotation, so every kept slot is
            // repositioned and its overlay redrawn before renders are requested.
            foreach (var s in _slots.Values) { UpdateSlotGeometry(s); s.Layer.InvalidateVisual(); }
            RequestRenders();
        }

        /// <summary>
        /// Only pages that currently have a slot are redrawn; an off-screen page draws its overlay
        /// when UpdateVisible later gives it a slot.
        /// </summary>
        public void InvalidatePage(PageItem p) { if (p != null && _slots.TryGetValue(p, out var s)) s.Layer.InvalidateVisual(); }
        public void InvalidateAll() { foreach (var s in _slots.Values) s.Layer.InvalidateVisual(); }

        public ViewMode Mode
        {
            get => _mode;
            set
            {
                // Remembers the current page, clears every slot because the new layout places
                // pages differently, lays out again or refits, and then scrolls back to that page.
                if (_mode == value) return;
                int c = _current; _mode = value; ClearSlots();
                if (_fit != FitMode.None) ApplyFit(false); else Relayout();
                GoToPage(c, false);
            }
        }

        public FitMode Fit => _fit;
        public double Zoom => _zoom;
        public int CurrentPage => _current;
        public int PageCount => Doc == null ? 0 : Doc.Pages.Count;

        public int ViewRotation
        {
            get => _viewRot;
            set
            {
                // The double modulo maps any integer into 0..359, for example -90 becomes 270 and
                // 450 becomes 90. The setter has no equality check, so assigning the same value
                // still lays out again.
                int c = _current; _viewRot = ((value % 360) + 360) % 360;
                if (_fit != FitMode.None) ApplyFit(false); else Relayout();
                foreach (var s in _slots.Values) UpdateSlotGeometry(s);
                GoToPage(c, false);
            }
        }

        public ReadingTone Tone
        {
            get => _tone;
            set
            {
                if (_tone == value) return;
                _tone = value;
                // Setting ShownPx to 0 makes Pump treat every visible slot as needing a render in
                // the new tone, while the paper colour changes at once behind the old bitmap.
                foreach (var s in _slots.Values) { s.ShownPx = 0; s.Paper.Background = PaperBrush(); }
                RequestRenders();
            }
        }

        private Brush PaperBrush()
        {
            // Paper colour shown behind a page until its bitmap arrives: Night and Sepia get their
            // own fixed colours and every other tone gets white.
            return _tone == ReadingTone.Night ? Theme.B(Color.FromRgb(0x1F, 0x1C, 0x17))
                 : _tone == ReadingTone.Sepia ? Theme.B(Color.FromRgb(0xF4, 0xEA, 0xD4))
                 : Brushes.White;
        }

        public Tool Tool
        {
            get => _tool;
            set
            {
                // Commits any inline text edit before the tool changes. Leaving Select also drops
                // the text selection, and UpdateCursor with no slot gives the new tool's default
                // cursor.
                CommitEdit();
                _tool = value;
                if (value != Tool.Select) { _textSelPage = null; InvalidateAll(); }
                UpdateCursor(null, default);
            }
        }

        // ---------------- layout ---------------------------------------

        private Size DispSize(PageItem p) { var s = p.SizeWithRotation(_viewRot); return new Size(s.Width * _zoom, s.Height * _zoom); }

        /// <summary>
        /// Rebuilds _rects and the canvas size for the current mode and zoom, then repositions or
        /// removes existing slots and lets UpdateVisible add the slots that are missing.
        /// </summary>
        private void Relayout()
        {
            if (Doc == null) return;
            int n = Doc.Pages.Count;
            _rects = new Rect[n];
            // Before the ScrollViewer is measured its viewport is 0, so the control's own size is
            // used, with 100 as the floor for both dimensions.
            double vw = Math.Max(100, _scroll.ViewportWidth > 0 ? _scroll.ViewportWidth : ActualWidth);
            double vh = Math.Max(100, _scroll.ViewportHeight > 0 ? _scroll.ViewportHeight : ActualHeight);
            double contentW = 0, y = Margin;
            // Single mode lays out only the current page and centres it both ways. Example: a
            // 1000x900 viewport and a 600x800 page at zoom 1 give x = 200, y = max(28, 50) = 50
            // and a canvas height of 878.
            if (_mode == ViewMode.Single)
            {
                for (int i = 0; i < n; i++) _rects[i] = Rect.Empty;
                if (n > 0)
                {
                    var s = DispSize(Doc.Pages[_current]);
                    contentW = Math.Max(vw, s.Width + Margin * 2);
                    double x = (contentW - s.Width) / 2;
                    y = Math.Max(Margin, (vh - s.Height) / 2);
                    _rects[_current] = new Rect(x, y, s.Width, s.Height);
                    y += s.Height + Margin;
                }
            }
            else if (_mode == ViewMode.Continuous)
            {
                // Continuous mode: the widest page sets the content width, each page is centred on
                // it, pages stack with Gap between them, and 10 extra units follow the last Gap.
                double maxW = 0; for (int i = 0; i < n; i++) maxW = Math.Max(maxW, DispSize(Doc.Pages[i]).Width);
                contentW = Math.Max(vw, maxW + Margin * 2);
                for (int i = 0; i < n; i++)
                {
                    var s = DispSize(Doc.Pages[i]);
                    _rects[i] = new Rect((contentW - s.Width) / 2, y, s.Width, s.Height);
                    y += s.Height + Gap;
                }
                y += 10;
            }
            else // spread
            {
                // Spread mode pairs pages (0,1), (2,3) and so on, with 9 units between partners,
                // so each page sits 4.5 from a gutter at the content centre.
                double maxW = 0;
                for (int i = 0; i < n; i += 2)
                {
                    var a = DispSize(Doc.Pages[i]);
                    // Row width is the left page plus 9 plus the right page. With a 600-wide and a
                    // 500-wide page that is 1109, so the content is at least 1109 + 56 + 18 = 1183
                    // wide.
                    double w = a.Width + (i + 1 < n ? 9 + DispSize(Doc.Pages[i + 1]).Width : 0);
                    maxW = Math.Max(maxW, w);
                }
                contentW = Math.Max(vw, maxW + Margin * 2 + Gap);
                double gutter = contentW / 2;
                for (int i = 0; i < n; i += 2)
                {
                    var a = DispSize(Doc.Pages[i]);
                    var b = i + 1 < n ? DispSize(Doc.Pages[i + 1]) : new Size(0, 0);
                    // The row is as tall as its taller page, and the shorter page is centred
                    // vertically within it.
                    double rowH = Math.Max(a.Height, b.Height);
                    if (i + 1 < n)
                    {
                        _rects[i] = new Rect(gutter - 4.5 - a.Width, y + (rowH - a.Height) / 2, a.Width, a.Height);
                        _rects[i + 1] = new Rect(gutter + 4.5, y + (rowH - b.Height) / 2, b.Width, b.Height);
                    }
                    else _rects[i] = new Rect(gutter - a.Width / 2, y, a.Width, a.Height);
                    y += rowH + Gap;
                }
                y += 10;
            }
            _canvas.Width = contentW;
            // The height is kept at 1 or more, so an empty layout still gives the canvas a
            // positive size.
            _canvas.Height = Math.Max(y, 1);
            // Slots whose page is gone or no longer laid out, such as the previous page in single
            // mode, are recycled; all others are moved to their new rectangles.
            foreach (var s in _slots.Values.ToList())
            {
                int pi = Doc.Pages.IndexOf(s.Page);
                if (pi < 0 || _rects[pi].IsEmpty) RemoveSlot(s);
                else UpdateSlotGeometry(s);
            }
            UpdateVisible();
        }

        private void UpdateSlotGeometry(PageSlot s)
        {
            // The index is looked up again because pages may have been reordered; a page missing
            // from the document or outside a stale _rects array is left untouched.
            int pi = Doc.Pages.IndexOf(s.Page);
            if (pi < 0 || pi >= _rects.Length) return;
            var r = _rects[pi];
            Canvas.SetLeft(s, r.X); Canvas.SetTop(s, r.Y);
            // The slot takes the rotated display size while Host keeps the unrotated base size
            // times zoom. Rot receives the combined angle, for example page rotation 270 plus view
            // 180 gives 450 % 360 = 90.
            s.Width = r.Width; s.Height = r.Height;
            var bs = s.Page.BaseSize;
            s.Host.Width = bs.Width * _zoom; s.Host.Height = bs.Height * _zoom;
            s.Rot.Angle = (s.Page.Rotation + _viewRot) % 360;
            s.Layer.InvalidateVisual();
        }

        /// <summary>
        /// Viewport in canvas coordinates. The width and height are kept at 1 or more so the
        /// rectangle stays valid before the first measure.
        /// </summary>
        private Rect ViewportRect { get { return new Rect(_scroll.HorizontalOffset, _scroll.VerticalOffset, Math.Max(1, _scroll.ViewportWidth), Math.Max(1, _scroll.ViewportHeight)); } }

        private void UpdateVisible()
        {
            if (Doc == null) return;
            var vp = ViewportRect;
            // The wanted span reaches 80% of the viewport height above and below the viewport, so
            // nearby pages get slots before they scroll into view. Example: offset 1000 and height
            // 800 give the span 360..2440.
            var span = vp; span.Inflate(0, vp.Height * 0.8);
            var want = new HashSet<PageItem>();
            for (int i = 0; i < _rects.Length && i < Doc.Pages.Count; i++)
                if (!_rects[i].IsEmpty && _rects[i].IntersectsWith(span)) want.Add(Doc.Pages[i]);
            foreach (var s in _slots.Values.ToList()) if (!want.Contains(s.Page)) RemoveSlot(s);
            bool added = false;
            foreach (var p in want)
                if (!_slots.ContainsKey(p))
                {
                    // Reuses the most recently pooled slot when one is available, and otherwise
                    // creates a new PageSlot.
                    var s = _pool.Count > 0 ? _pool[_pool.Count - 1] : new PageSlot(this);
                    if (_pool.Count > 0) _pool.RemoveAt(_pool.Count - 1);
                    // A recycled slot is reset first; a stale ShownPx would make Pump think the
                    // new page already has a good enough bitmap.
                    s.Page = p; s.ShownPx = 0; s.Img.Source = null; s.Paper.Background = PaperBrush();
                    int spx;
                    // Any cached bitmap is shown at once, whatever its resolution; Pump replaces
                    // it later if its width is outside the tolerance window.
                    var cached = Cache.Get(p, _tone, out spx);
                    if (cached != null) { s.Img.Source = cached; s.ShownPx = spx; }
                    _slots[p] = s; _canvas.Children.Add(s); UpdateSlotGeometry(s); added = true;
                }
            // Current page = the one nearest a line 35% down the viewport.
            double mid = vp.Y + vp.Height * 0.35;
            // The distance is 0 when the line crosses a page and otherwise measures to the nearest
            // edge. Requiring an improvement of more than 0.5 lets the earlier page win near-ties.
            int cur = _current;
            if (_mode != ViewMode.Single)
            {
                double best = double.MaxValue;
                for (int i = 0; i < _rects.Length; i++)
                {
                    var r = _rects[i]; if (r.IsEmpty) continue;
                    double d = mid < r.Top ? r.Top - mid : mid > r.Bottom ? mid - r.Bottom : 0;
                    if (d < best - 0.5) { best = d; cur = i; }
                }
            }
            if (cur != _current) { _current = cur; PageChanged?.Invoke(); }
            // Newly added slots start rendering at once; otherwise the settle timer restarts, so
            // plain scrolling or zooming re-renders only once movement pauses.
            if (added) RequestRenders(); else { _settle.Stop(); _settle.Start(); }
        }

        private void RemoveSlot(PageSlot s)
        {
            // Detaches the slot and drops its bitmap so a pooled slot holds no image. An inline
            // editor hosted inside this slot is committed because its host is leaving the canvas.
            _canvas.Children.Remove(s);
            _slots.Remove(s.Page);
            s.Img.Source = null; s.Page = null;
            if (_editBox != null && _editBox.Parent == s.Host) CommitEdit();
            // At most 12 slots are kept for reuse; any slot beyond that is simply dropped.
            if (_pool.Count < 12) _pool.Add(s);
        }

        private void ClearSlots()
        {
            // Any inline edit is committed first so its annotation is finalised before every slot
            // is detached.
            CommitEdit();
            foreach (var s in _slots.Values.ToList()) RemoveSlot(s);
        }

        // ---------------- rendering pump -------------------------------

        private int NeedPx(PageItem p) { return (int)Math.Min(3400, Math.Max(32, Math.Round(p.BaseSize.Width * _zoom * _dpi))); }

        public void RequestRenders()
        {
            // Starts the pump only if it is not already running; a running pump scans all slots on
            // each loop, so it picks up new needs on its own.
            _renderGen++;
            if (!_pumping) Pump();
        }

        private bool _pumping;
        private int _renderGen;

        private async void Pump()
        {
            // _pumping keeps only one pump running. The method runs on the UI thread and resumes
            // there after each await because of ConfigureAwait(true), so slot and field access
            // needs no locking.
            _pumping = true;
            try
            {
                // Each iteration renders at most one page, the most urgent one, and the loop ends
                // when no slot needs a render or the document is cleared.
                while (Doc != null)
                {
                    var vp = ViewportRect;
                    var centre = new Point(vp.X + vp.Width / 2, vp.Y + vp.Height / 2);
                    PageSlot pick = null; double best = double.MaxValue;
                    foreach (var s in _slots.Values)
                    {
                        // Blank pages have nothing to render and keep only their paper background.
                        if (s.Page.Blank) continue;
                        int need = NeedPx(s.Page);
                        // A bitmap counts as good enough from 92% to 170% of the needed width; for
                        // a need of 1000 that is 920..1700, so small zoom-outs keep the sharper
                        // bitmap instead of rendering again.
                        bool goodEnough = s.ShownPx >= need * 0.92 && s.ShownPx <= need * 1.7;
                        if (goodEnough) continue;
                        var cached = Cache.Get(s.Page, _tone, out int cp);
                        // A cached bitmap inside the same tolerance window is used directly
                        // without calling the engine.
                        if (cached != null && cp >= need * 0.92 && cp <= need * 1.7)
                        { SetBitmap(s, cached, cp); continue; }
                        int pi = Doc.Pages.IndexOf(s.Page);
                        if (pi < 0) continue;
                        var r = _rects[pi];
                        // Priority is the distance from the page centre to the viewport centre,
                        // plus 100000 for pages outside the viewport, so visible pages render
                        // before the pre-fetched ones.
                        double d = Math.Abs(r.Y + r.Height / 2 - centre.Y) + (r.IntersectsWith(vp) ? 0 : 100000);
                        if (d < best) { best = d; pick = s; }
                    }
                    if (pick == null) break;
                    var page = pick.Page;
                    PdfEngine.Trace("pump pick p" + page.Index + " need " + NeedPx(page) + " shown " + pick.ShownPx);
                    int px = NeedPx(page);
                    // The tone is captured before the await because the user can change it while
                    // the render runs; the result is cached and applied under the tone it was made
                    // with.
                    var tone = _tone;
                    BitmapSource bmp = null;
                    try { bmp = await page.Src.Engine.RenderAsync(page.Index, px, tone).ConfigureAwait(true); } catch { bmp = null; }
                    // On failure or a null result, ShownPx is set to the requested width so the
                    // page counts as good enough and the loop does not retry it until zoom or tone
                    // changes reset the need.
                    if (bmp == null) { pick.ShownPx = px; continue; }
                    Cache.Put(page, bmp, px, tone);
                    // The slot is looked up again because the picked slot may have been recycled
                    // or given to another page during the await; the bitmap is applied only if the
                    // tone is still the same.
                    if (tone == _tone && _slots.TryGetValue(page, out var s2)) SetBitmap(s2, bmp, px);
                    var src = page.Src; int pi2 = page.Index;
                    // Text extraction for the page starts on the thread pool if its source does
                    // not report it ready, so cursor and selection code can use it later; any
                    // errors are discarded.
                    if (!src.TextReady(pi2)) { _ = System.Threading.Tasks.Task.Run(() => { try { src.Text(pi2); } catch { } }); }
                }
            }
            finally { _pumping = false; PdfEngine.Trace("pump exit"); }
        }

        private void SetBitmap(PageSlot s, BitmapSource b, int px)
        {
            // Only the first bitmap of a slot fades in; later sharper bitmaps replace it directly
            // so the page does not flicker.
            bool first = s.Img.Source == null;
            s.Img.Source = b; s.ShownPx = px;
            if (first) s.Img.BeginAnimation(OpacityProperty, Anim.FromTo(0, 1, 160));
        }

        // ---------------- zoom & fit -----------------------------------

        public void SetFit(FitMode f)
        {
            // Explicit fit requests animate the zoom change; internal refits after resize or
            // layout changes pass false.
            _fit = f;
            ApplyFit(true);
        }

        private void ApplyFit(bool animate)
        {
            if (Doc == null || Doc.Pages.Count == 0 || _fit == FitMode.None) return;
            // Usable size is the control size minus Gap horizontally and 4 vertically, with 100 as
            // the floor for each.
            double vw = Math.Max(100, ActualWidth - Gap);
            double vh = Math.Max(100, ActualHeight - 4);
            double pg = 0, ph = 0;
            if (_mode == ViewMode.Spread)
            {
                // Subtracting _current % 2 gives the left page of the current pair, for example 5
                // becomes 4; the height comes from that pair only.
                int i = _current - _current % 2;
                var a = Doc.Pages[i].SizeWithRotation(_viewRot);
                var b = i + 1 < Doc.Pages.Count ? Doc.Pages[i + 1].SizeWithRotation(_viewRot) : new Size(0, 0);
                pg = a.Width + b.Width + Gap; ph = Math.Max(a.Height, b.Height);
                // The fit width is widened to the widest complete pair, so the zoom stays the same
                // while scrolling through spreads; a final odd page does not take part.
                for (int k = 0; k + 1 < Doc.Pages.Count; k += 2)
                    pg = Math.Max(pg, Doc.Pages[k].SizeWithRotation(_viewRot).Width + Doc.Pages[k + 1].SizeWithRotation(_viewRot).Width + Gap);
            }
            else
            {
                var s = Doc.Pages[_current].SizeWithRotation(_viewRot);
                pg = s.Width; ph = s.Height;
                // In continuous mode the widest page sets the width while the height still comes
                // from the current page.
                if (_mode == ViewMode.Continuous)
                    foreach (var p in Doc.Pages) pg = Math.Max(pg, p.SizeWithRotation(_viewRot).Width);
            }
            // 56 is twice Margin. Example: a usable width of 1018 and a 612-wide page give (1018 -
            // 56) / 612, about 1.57.
            double toW = (vw - 56) / Math.Max(1, pg);
            double toH = (vh - 56) / Math.Max(1, ph);
            // Width fitting ignores height; page fitting takes the smaller scale so the whole page
            // fits.
            double target = _fit == FitMode.Width ? toW : Math.Min(toW, toH);
            // ZoomTo resets _fit to None, so the mode is saved and restored; the result is also
            // capped at 4.
            FitMode keep = _fit;
            ZoomTo(Math.Min(target, _fit == FitMode.Width ? 4 : 4), null, animate);
            _fit = keep;
            // Page fitting in the scrolling modes also re-centres the current page vertically.
            if (_fit == FitMode.Page && _mode != ViewMode.Single) GoToPage(_current, animate);
        }

        public void ZoomStep(int dir, Point? anchor)
        {
            // While an animation is running the step starts from its target, so repeated presses
            // add up. From 1.2, stepping up gives 1.25 and stepping down gives 1.1; at 4, stepping
            // up leaves 4.
            double cur = _target > 0 ? _target : _zoom;
            double next = cur;
            if (dir > 0) { foreach (var s in Steps) if (s > cur + 0.001) { next = s; break; } }
            else { for (int i = Steps.Length - 1; i >= 0; i--) if (Steps[i] < cur - 0.001) { next = Steps[i]; break; } }
            ZoomTo(next, anchor, true);
        }

        public void ZoomTo(double z, Point? anchor = null, bool animate = true)
        {
            // The zoom is limited to 0.1..4, and any direct zoom leaves fit mode.
            z = Math.Max(0.1, Math.Min(4, z));
            _fit = FitMode.None;
            // Immediate zoom also cancels a running animation so its frames do not overwrite the
            // new value.
            if (!animate || !IsLoaded) { if (_animating) { CompositionTarget.Rendering -= OnZoomFrame; _animating = false; } _target = -1; ApplyZoom(z, anchor); ZoomChanged?.Invoke(); return; }
            // A new target restarts the 190 ms timeline from the present zoom; the frame handler
            // is subscribed only once, and a running animation is just retargeted.
            _animFrom = _zoom; _target = z; _animStart = DateTime.Now; _animAnchor = anchor;
            if (!_animating) { _animating = true; CompositionTarget.Rendering += OnZoomFrame; }
        }

        /// <summary>
        /// A _target of -1 means no zoom animation is pending; ZoomStep and the wheel handler check
        /// it to decide where to start.
        /// </summary>
        private double _target = -1, _animFrom;
        private DateTime _animStart;
        private Point? _animAnchor;
        private bool _animating;

        private void OnZoomFrame(object sender, EventArgs e)
        {
            // Cubic ease-out over 190 ms: at t = 0.5 the zoom has covered 1 - 0.5^3 = 87.5% of the
            // way to the target.
            double t = Math.Min(1, (DateTime.Now - _animStart).TotalMilliseconds / 190.0);
            double ease = 1 - Math.Pow(1 - t, 3);
            ApplyZoom(_animFrom + (_target - _animFrom) * ease, _animAnchor);
            if (t >= 1) { CompositionTarget.Rendering -= OnZoomFrame; _animating = false; _target = -1; }
            ZoomChanged?.Invoke();
        }

        private void ApplyZoom(double z, Point? anchor)
        {
            // Without pages there is nothing to lay out or anchor, so only the value is stored.
            if (Doc == null || Doc.Pages.Count == 0) { _zoom = z; return; }
            // The default anchor is horizontally centred, a quarter of the way down in the
            // scrolling modes and halfway down in single mode.
            var ap = anchor ?? new Point(_scroll.ViewportWidth / 2, _scroll.ViewportHeight * (_mode == ViewMode.Single ? 0.5 : 0.25));
            var cpInView = new Point(_scroll.HorizontalOffset + ap.X, _scroll.VerticalOffset + ap.Y);
            // Records which page, and which fraction of it, lies under the anchor, so the same
            // spot can be put back under the anchor after the layout changes.
            int anchorPage = PageAt(cpInView, true);
            double fx = 0.5, fy = 0;
            // Example: an anchor 300 below the top of a 1000-tall page gives fy = 0.3. After
            // doubling the zoom that spot is 600 below the page top, and the offsets are set to
            // keep it at the same screen position.
            if (anchorPage >= 0) { var r = _rects[anchorPage]; fx = (cpInView.X - r.X) / Math.Max(1, r.Width); fy = (cpInView.Y - r.Y) / Math.Max(1, r.Height); }
            _zoom = z;
            Relayout();
            if (anchorPage >= 0 && anchorPage < _rects.Length && !_rects[anchorPage].IsEmpty)
            {
                var r = _rects[anchorPage];
                double nx = r.X + fx * r.Width - ap.X;
                double ny = r.Y + fy * r.Height - ap.Y;
                // Offsets are kept at 0 or more; near the top or left edge the anchor therefore
                // cannot stay exactly in place.
                _scroll.ScrollToHorizontalOffset(Math.Max(0, nx));
                _scroll.ScrollToVerticalOffset(Math.Max(0, ny));
            }
            // Overlays draw in page units under a zoom transform, so every slot must redraw after
            // a zoom change; the bitmaps wait for the settle timer.
            foreach (var s in _slots.Values) s.Layer.InvalidateVisual();
            if (_editBox != null) PositionEditBox();
            PositionNoteCard();
            _settle.Stop(); _settle.Start();
        }

        private int PageAt(Point cp, bool nearest)
        {
            // A rectangle that contains the point returns at once. Otherwise, when nearest is set,
            // the closest laid-out page wins, or -1 is returned if none is laid out.
            int best = -1; double bestD = double.MaxValue;
            for (int i = 0; i < _rects.Length; i++)
            {
                var r = _rects[i]; if (r.IsEmpty) continue;
                if (r.Contains(cp)) return i;
                if (nearest)
                {
                    double dx = cp.X < r.Left ? r.Left - cp.X : cp.X > r.Right ? cp.X - r.Right : 0;
                    double dy = cp.Y < r.Top ? r.Top - cp.Y : cp.Y > r.Bottom ? cp.Y - r.Bottom : 0;
                    // Vertical distance counts double: a point 10 left of one page scores 10,
                    // while a point 10 above another scores 20, which favours pages on the same
                    // row.
                    double d = dx + dy * 2; if (d < bestD) { bestD = d; best = i; }
                }
            }
            return best;
        }

        // ---------------- navigation -----------------------------------

        public void GoToPage(int index, bool animate = true)
        {
            // Moves to a page, clamping the index into range, and raises PageChanged.
            if (Doc == null || Doc.Pages.Count == 0) return;
            index = Math.Max(0, Math.Min(Doc.Pages.Count - 1, index));
            // In single mode changing page changes which page is laid out, so the layout or fit
            // runs again, the view scrolls to the top, and the new slot slides in from the side it
            // came from.
            if (_mode == ViewMode.Single)
            {
                int old = _current;
                _current = index;
                if (_fit != FitMode.None) ApplyFit(false); else Relayout();
                _scroll.ScrollToVerticalOffset(0);
                if (old != index && animate && _slots.TryGetValue(Doc.Pages[index], out var s))
                    Anim.SlideIn(s, index > old ? 40 : -40, 0, 220);
                PageChanged?.Invoke();
                return;
            }
            // Skips the move if _rects is shorter than the index, which can happen before the
            // layout has caught up with the page list.
            if (index >= _rects.Length) return;
            // The page top ends up Margin - 11.2 = 16.8 below the top of the viewport.
            double target = Math.Max(0, _rects[index].Y - (Margin - 11.2));
            // With page fitting the page is centred vertically in the viewport instead.
            if (_fit == FitMode.Page) target = Math.Max(0, _rects[index].Y - (_scroll.ViewportHeight - _rects[index].Height) / 2);
            _current = index;
            // Horizontal offset is kept; only the vertical position moves to the page.
            ScrollTo(_scroll.HorizontalOffset, target, animate);
            PageChanged?.Invoke();
        }

        private void ScrollTo(double x, double y, bool animate)
        {
            // Jumps of more than 6000 units, calls before loading and non-animated calls set the
            // offsets directly.
            if (!animate || !IsLoaded || Math.Abs(y - _scroll.VerticalOffset) > 6000)
            { _scroll.ScrollToHorizontalOffset(x); _scroll.ScrollToVerticalOffset(y); return; }
            // A new request retargets from the present offsets, and the frame handler stays
            // subscribed only once.
            _sFromY = _scroll.VerticalOffset; _sToY = y; _sFromX = _scroll.HorizontalOffset; _sToX = x;
            _sStart = DateTime.Now;
            if (!_scrolling) { _scrolling = true; CompositionTarget.Rendering += OnScrollFrame; }
        }

        private double _sFromY, _sToY, _sFromX, _sToX;
        private DateTime _sStart;
        private bool _scrolling;

        private void OnScrollFrame(object sender, EventArgs e)
        {
            // Same cubic ease-out as zooming, spread over 260 ms.
            double t = Math.Min(1, (DateTime.Now - _sStart).TotalMilliseconds / 260.0);
            double ease = 1 - Math.Pow(1 - t, 3);
            _scroll.ScrollToVerticalOffset(_sFromY + (_sToY - _sFromY) * ease);
            _scroll.ScrollToHorizontalOffset(_sFromX + (_sToX - _sFromX) * ease);
            if (t >= 1) { CompositionTarget.Rendering -= OnScrollFrame; _scrolling = false; }
        }

        public void NextPage(int d)
        {
            // In spread mode the move starts from the left page of the pair and goes two pages per
            // step, for example from 5 with d = 1 to 4 + 2 = 6; GoToPage clamps the result.
            int step = _mode == ViewMode.Spread ? 2 : 1;
            int target = _mode == ViewMode.Spread ? _current - _current % 2 + d * step : _current + d;
            GoToPage(target, true);
        }

        /// <summary>Scroll (and in single-page mode page across) so the given
        /// page-space rectangle is visible — used by search and annotation lists.</summary>
        public void Reveal(PageItem p, Rect pageRect)
        {
            // Takes a rectangle in page space and scrolls just enough to bring its centre into
            // view.
            if (Doc == null) return;
            int idx = Doc.Pages.IndexOf(p); if (idx < 0) return;
            // In single mode the page must become current first, since only the current page has a
            // canvas rectangle.
            if (_mode == ViewMode.Single && idx != _current) { GoToPage(idx, true); }
            if (idx >= _rects.Length || _rects[idx].IsEmpty) return;
            // The target is the centre of the rectangle, mapped through rotation and zoom onto the
            // canvas.
            var c = PageToCanvas(p, new Point(pageRect.X + pageRect.Width / 2, pageRect.Y + pageRect.Height / 2), idx);
            double vy = _scroll.VerticalOffset;
            // Scrolls vertically only if the centre is outside the viewport or within 60 of its
            // top or bottom edge, and then places it 40% of the way down.
            if (c.Y < vy + 60 || c.Y > vy + _scroll.ViewportHeight - 60) vy = c.Y - _scroll.ViewportHeight * 0.4;
            double hx = _scroll.HorizontalOffset;
            // Horizontally the margin is 40, and the centre is placed in the middle when it falls
            // outside.
            if (c.X < hx + 40 || c.X > hx + _scroll.ViewportWidth - 40) hx = c.X - _scroll.ViewportWidth / 2;
            ScrollTo(Math.Max(0, hx), Math.Max(0, vy), true);
            if (_current != idx && _mode != ViewMode.Single) { _current = idx; PageChanged?.Invoke(); }
        }

        private Point PageToCanvas(PageItem p, Point pt, int idx)
        {
            var r = _rects[idx];
            var bs = p.BaseSize;
            // The AnnotRender transform for the combined page and view rotation maps the point
            // into the rotated page at scale 1; the result is then scaled by zoom and offset by
            // the page rectangle.
            var q = AnnotRender.RotationTransform(p.Rotation + _viewRot, bs).Transform(pt);
            return new Point(r.X + q.X * _zoom, r.Y + q.Y * _zoom);
        }

        private PageSlot SlotAt(Point canvasPt)
        {
            foreach (var s in _slots.Values)
            {
                // Tests against each slot's placed position and size, which are the rotated
                // display rectangle; returns the first slot containing the point or null.
                double x = Canvas.GetLeft(s), y = Canvas.GetTop(s);
                if (canvasPt.X >= x && canvasPt.X <= x + s.Width && canvasPt.Y >= y && canvasPt.Y <= y + s.Height) return s;
            }
            return null;
        }

        private Point ToPage(PageSlot s, MouseEventArgs e)
        {
            // The position is measured in the slot's Layer and divided by zoom, giving the page
            // units that annotations are stored in.
            var p = e.GetPosition(s.Layer);
            return new Point(p.X / _zoom, p.Y / _zoom);
        }

        private void PushUndo()
        {
            // Latch so a gesture raises BeforeChange at most once. OnDown clears it at the start
            // of each press, and PushUndoNow clears it for single-step commands.
            if (_pushedUndo) return;
            _pushedUndo = true;
            BeforeChange?.Invoke();
        }

        // ---------------- input: tools ---------------------------------

        private Drag _drag = Drag.None;
        private PageSlot _dragSlot;
        /// <summary>
        /// Canvas scroll offsets when a pan started; panning subtracts the pointer movement from
        /// them.
        /// </summary>
        private Point _dragStartPage;      // 1:1 page coords of pointer-down
        private Point _dragStartScreen;
        private Point _panScroll;
        /// <summary>
        /// Last pointer position in page units. It is used when the mouse-up cannot be mapped or
        /// capture is lost, and for Shift-constrained lines it holds the snapped end point.
        /// </summary>
        private Point _lastPage;

        // text markup in progress
        private bool _markupText;
        /// <summary>
        /// Text index under the pointer when a markup drag started, or -1 when the press was not on
        /// text, in which case a freeform rectangle is used.
        /// </summary>
        private int _markupStart;
        private List<Point> _inkPts;
        private Rect _shapeRect;

        // selection / editing
        private Annot _dragOrig;
        /// <summary>
        /// Corner index 0..3 (top-left, top-right, bottom-right, bottom-left) for boxed
        /// annotations, or 0 for point A and 1 for point B on lines, as returned by HandleAt.
        /// </summary>
        private int _handle;
        private bool _pushedUndo;

        public Annot Selected;
        public PageItem SelectedPage;
        private PageItem _textSelPage;
        /// <summary>
        /// Text selection on _textSelPage: _tsA is the anchor and _tsB the moving end, both
        /// character indices into the page text; equal values mean an empty selection.
        /// </summary>
        private int _tsA, _tsB;

        public List<SearchHit> Hits = new();
        public SearchHit CurrentHit;

        private TextBox _editBox;
        private Annot _editing;
        private PageItem _editPage;
        private PageSlot _editSlot;
        /// <summary>
        /// Text the edited annotation had when editing began; Escape restores it, and CommitEdit
        /// compares against it to decide whether to update Modified.
        /// </summary>
        private string _editOriginal;
        private Border _noteCard;
        private Annot _noteAnnot;
        /// <summary>
        /// Note card shown on the overlay, with the annotation and page it is attached to;
        /// PositionNoteCard reads these on every scroll and zoom.
        /// </summary>
        private PageItem _notePage;

        private void OnMiddleDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Middle) return;
            // The middle button pans with any tool.
            StartPan(e); e.Handled = true;
        }

        /// <summary>
        /// Pan positions are taken relative to this Grid rather than the canvas, because the canvas
        /// itself moves as the view scrolls.
        /// </summary>
        private void StartPan(MouseEventArgs e)
        {
            _drag = Drag.Pan;
            _dragStartScreen = e.GetPosition(this);
            _panScroll = new Point(_scroll.HorizontalOffset, _scroll.VerticalOffset);
            _canvas.CaptureMouse();
            _canvas.Cursor = Cursors.SizeAll;
        }

        private static bool Within(object source, DependencyObject parent)
        {
            var d = source as DependencyObject;
            // Walks up the visual tree, and the logical tree for elements that are not visuals, to
            // test whether the event source lies inside parent.
            while (d != null) { if (d == parent) return true; d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d); }
            return false;
        }

        private void OnDown(object sender, MouseButtonEventArgs e)
        {
            // Clicks inside the inline editor are left to the editor and do not commit it.
            if (_editBox != null && Within(e.OriginalSource, _editBox)) return;
            // Focus moves to the ScrollViewer so OnKey receives shortcuts; any open edit is
            // committed before the press is interpreted.
            _scroll.Focus(); CommitEdit();
            if (Doc == null) return;
            // Each new press may record one undo point.
            _pushedUndo = false;
            bool spaceHeld = Keyboard.IsKeyDown(Key.Space);
            // The Hand tool, or holding Space with any tool, turns the press into a pan.
            if (_tool == Tool.Hand || spaceHeld) { StartPan(e); e.Handled = true; return; }
            var cp = e.GetPosition(_canvas);
            var slot = SlotAt(cp);
            // A press on empty canvas with Select clears both selections and pans; other tools
            // ignore it.
            if (slot == null) { if (_tool == Tool.Select) { Select(null, null); ClearTextSelection(); StartPan(e); } return; }
            var pp = ToPage(slot, e);
            _dragSlot = slot; _dragStartPage = pp; _lastPage = pp;
            e.Handled = true;

            // Tolerance is 6 screen pixels expressed in page units, for example 3 units at zoom 2.
            double tol = 6.0 / _zoom;
            // Read-only mode uses the Select behaviour with any tool, but never hits or drags
            // annotations.
            if (ReadOnly || _tool == Tool.Select)
            {
                if (Selected != null && SelectedPage == slot.Page && !ReadOnly)
                {
                    // Handles of the already selected annotation are tested first, with a 40%
                    // wider tolerance, so a handle wins over the annotation body beneath it.
                    int h = HandleAt(Selected, pp, tol * 1.4);
                    // _dragOrig is a snapshot, so every move re-applies the total delta to the
                    // original instead of adding up rounding errors.
                    if (h >= 0) { _drag = Selected.Kind == AnnotKind.Line || Selected.Kind == AnnotKind.Arrow ? Drag.LineEnd : Drag.Resize; _handle = h; _dragOrig = Selected.Clone(); _canvas.CaptureMouse(); return; }
                }
                var hit = ReadOnly ? null : HitAnnot(slot.Page, pp, tol);
                if (hit != null)
                {
                    Select(hit, slot.Page); ClearTextSelection();
                    // A double click on a text box or fill-text annotation opens the inline editor
                    // instead of starting a move.
                    if (e.ClickCount == 2 && (hit.Kind == AnnotKind.TextBox || hit.Kind == AnnotKind.FillText)) { BeginEdit(hit, slot); return; }
                    _drag = Drag.Move; _dragOrig = hit.Clone(); _canvas.CaptureMouse();
                    return;
                }
                // No annotation: text selection or pan.
                Select(null, null);
                var text = slot.Page.Text;
                int ti = text.HitIndex(pp, false);
                // Text selection starts only when the index lookup succeeds and text lies within
                // 14 screen pixels; otherwise the press pans.
                if (ti >= 0 && text.HasTextAt(pp, 14.0 / _zoom))
                {
                    // A double click on text selects the word under the pointer without starting a
                    // drag.
                    if (e.ClickCount == 2) { SelectWord(slot.Page, text, ti); return; }
                    _textSelPage = slot.Page; _tsA = _tsB = ti; _drag = Drag.TextSelect; _canvas.CaptureMouse();
                    InvalidateAll();
                }
                else { ClearTextSelection(); StartPan(e); }
                return;
            }

            var st = StyleFor(_tool);
            switch (_tool)
            {
                case Tool.Highlight:
                case Tool.Underline:
                case Tool.Strike:
                {
                    var text = slot.Page.Text;
                    // If the press lands on text the markup follows the text range; otherwise it
                    // becomes a freeform rectangle.
                    _markupText = text.HasTextAt(pp, 3.0 / _zoom + 2);
                    _markupStart = _markupText ? text.HitIndex(pp, false) : -1;
                    if (_markupStart < 0) _markupText = false;
                    _shapeRect = new Rect(pp, pp);
                    _drag = Drag.Markup;
                    break;
                }
                case Tool.Ink:
                    _inkPts = new List<Point> { pp };
                    _drag = Drag.Ink;
                    break;
                case Tool.TextBox:
                case Tool.Rect:
                case Tool.Ellipse:
                case Tool.Line:
                case Tool.Arrow:
                case Tool.Stamp:
                case Tool.Signature:
                    // These tools record only a rectangle during the drag; FinishShape turns it
                    // into an annotation on release.
                    _shapeRect = new Rect(pp, pp);
                    _drag = Drag.Shape;
                    break;
                case Tool.Note:
                {
                    // A note is created on the press itself as a 22-unit icon offset 2 up and left
                    // of the click, and its card opens with focus.
                    PushUndo();
                    var a = NewAnnot(AnnotKind.Note, st);
                    a.Bounds = new Rect(pp.X - 2, pp.Y - 2, 22, 22);
                    AddAnnot(slot.Page, a);
                    ShowNoteCard(a, slot.Page, true);
                    return;
                }
                case Tool.FillText:
                case Tool.Date:
                {
                    PushUndo();
                    var a = NewAnnot(AnnotKind.FillText, st);
                    a.FontSize = st.FontSize;
                    // Date fills in the current date formatted with the invariant culture;
                    // FillText starts empty.
                    a.Text = _tool == Tool.Date ? DateTime.Now.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture) : "";
                    // Bounds come from the measured text; an empty text measures "M" so the box
                    // has a one-line height, width is at least 8, and the box is centred
                    // vertically on the click.
                    var ft = AnnotRender.Text(a.Text.Length > 0 ? a.Text : "M", a.FontSize, Brushes.Black);
                    a.Bounds = new Rect(pp.X, pp.Y - ft.Height / 2, Math.Max(ft.Width, 8), ft.Height);
                    AddAnnot(slot.Page, a);
                    // Only FillText opens the editor straight away; a Date annotation is complete
                    // as placed.
                    if (_tool == Tool.FillText) BeginEdit(a, slot);
                    return;
                }
                case Tool.Check:
                case Tool.Cross:
                {
                    PushUndo();
                    var a = NewAnnot(_tool == Tool.Check ? AnnotKind.Check : AnnotKind.Cross, st);
                    // Mark size is 1.1 times the font size with a minimum of 10, for example 13.2
                    // at font size 12, centred on the click.
                    double s = Math.Max(10, st.FontSize * 1.1);
                    a.Bounds = new Rect(pp.X - s / 2, pp.Y - s / 2, s, s);
                    AddAnnot(slot.Page, a);
                    return;
                }
            }
            // Capture is taken only for drag tools; the one-shot tools returned earlier.
            _canvas.CaptureMouse();
        }

        private Annot NewAnnot(AnnotKind k, ToolStyle st)
        {
            // Copies the tool style and author onto a new annotation; Created and Modified share
            // one timestamp.
            var a = new Annot { Kind = k, Color = st.Color, Fill = st.Fill, Width = st.Width, Opacity = st.Opacity, FontSize = st.FontSize, Author = Author };
            a.Created = a.Modified = DateTime.Now;
            return a;
        }

        private void AddAnnot(PageItem p, Annot a)
        {
            // Appending puts the annotation on top, because the overlay draws in list order and
            // HitAnnot searches from the end; it is also selected.
            p.Annots.Add(a);
            Select(a, p);
            InvalidatePage(p);
            Changed?.Invoke();
        }

        private void OnMove(object sender, MouseEventArgs e)
        {
            // Panning subtracts the pointer movement from the offsets saved at the start of the
            // pan.
            if (_drag == Drag.Pan)
            {
                var pt = e.GetPosition(this);
                var d = pt - _dragStartScreen;
                _scroll.ScrollToHorizontalOffset(_panScroll.X - d.X);
                _scroll.ScrollToVerticalOffset(_panScroll.Y - d.Y);
                return;
            }
            // Without an active drag the move only updates the cursor.
            if (_drag == Drag.None || _dragSlot == null || _dragSlot.Page == null)
            {
                if (_drag == Drag.None && Doc != null)
                {
                    var s = SlotAt(e.GetPosition(_canvas));
                    UpdateCursor(s, s == null ? default(Point) : ToPage(s, e));
                }
                return;
            }
            Point pp = ToPage(_dragSlot, e);
            var page = _dragSlot.Page;

            switch (_drag)
            {
                case Drag.TextSelect:
                {
                    var text = page.Text;
                    int i = text.HitIndex(pp, true);
                    // Dragging uses the nearest-match lookup; -1 leaves the selection end
                    // unchanged.
                    if (i >= 0) { _tsB = i; _dragSlot.Layer.InvalidateVisual(); }
                    break;
                }
                case Drag.Markup:
                {
                    _shapeRect = new Rect(_dragStartPage, pp);
                    _lastPage = pp;
                    _dragSlot.Layer.InvalidateVisual();
                    break;
                }
                case Drag.Ink:
                    // A new ink point is added only when the pointer has moved more than 1.5
                    // screen pixels, which keeps the point list short.
                    if ((pp - _inkPts[_inkPts.Count - 1]).Length * _zoom > 1.5) { _inkPts.Add(pp); _dragSlot.Layer.InvalidateVisual(); }
                    break;
                case Drag.Shape:
                {
                    Point end = pp;
                    // Shift snaps line and arrow angles to multiples of 45 degrees and keeps the
                    // length: a vector (10, 3), about 16.7 degrees, snaps to 0 and ends at about
                    // (10.44, 0).
                    if (Keyboard.Modifiers == ModifierKeys.Shift && (_tool == Tool.Line || _tool == Tool.Arrow))
                    {
                        var v = end - _dragStartPage;
                        double ang = Math.Round(Math.Atan2(v.Y, v.X) / (Math.PI / 4)) * Math.PI / 4;
                        end = _dragStartPage + new Vector(Math.Cos(ang), Math.Sin(ang)) * v.Length;
                    }
                    _lastPage = end;
                    _shapeRect = new Rect(_dragStartPage, end);
                    _dragSlot.Layer.InvalidateVisual();
                    break;
                }
                case Drag.Move:
                {
                    var d = pp - _dragStartPage;
                    // Moves under 2 screen pixels are ignored until the gesture has already
                    // changed something, so a plain click records no undo point.
                    if (d.Length * _zoom < 2 && !_pushedUndo) break;
                    PushUndo();
                    var a = Selected; var o = _dragOrig;
                    // The original geometry is restored, then the total delta is applied.
                    RestoreGeometry(a, o);
                    a.Offset(d.X, d.Y);
                    _dragSlot.Layer.InvalidateVisual();
                    PositionNoteCard();
                    break;
                }
                case Drag.Resize:
                {
                    PushUndo();
                    // Works on the original extent; the dragged handle moves its own left or right
                    // edge and top or bottom edge.
                    var o = _dragOrig; var box = o.Extent;
                    double L = box.Left, T = box.Top, R = box.Right, B = box.Bottom;
                    // Handles 0 and 3 move the left edge and 0 and 1 the top edge; building the
                    // Rect from two points normalises it if the drag crosses the opposite edge.
                    if (_handle == 0 || _handle == 3) L = pp.X; else R = pp.X;
                    if (_handle == 0 || _handle == 1) T = pp.Y; else B = pp.Y;
                    var nb = new Rect(new Point(L, T), new Point(R, B));
                    // Signatures, stamps, checks and crosses keep their aspect ratio, and so does
                    // any boxed annotation while Shift is held.
                    bool keep = Selected.Kind == AnnotKind.Signature || Selected.Kind == AnnotKind.Stamp ||
                                Selected.Kind == AnnotKind.Check || Selected.Kind == AnnotKind.Cross || Keyboard.Modifiers == ModifierKeys.Shift;
                    if (keep && box.Height > 0)
                    {
                        // Example: a 100x50 box has aspect 2; a drag to 80x60 gives width max(80,
                        // 120) = 120 and height 60, placed against the corner opposite the handle.
                        double ar = box.Width / box.Height;
                        double h = Math.Max(nb.Width, nb.Height * ar);
                        double w = h / ar;
                        double anchorX = _handle == 0 || _handle == 3 ? box.Right : box.Left;
                        double anchorY = _handle == 0 || _handle == 1 ? box.Bottom : box.Top;
                        nb = new Rect(_handle == 0 || _handle == 3 ? anchorX - h : anchorX,
                                      _handle == 0 || _handle == 1 ? anchorY - w : anchorY, h, w);
                    }
                    RestoreGeometry(Selected, _dragOrig);
                    if (Selected.Kind == AnnotKind.FillText) { Selected.FontSize = _dragOrig.FontSize; Selected.Bounds = _dragOrig.Bounds; }
                    Selected.SetBounds(nb);
                    _dragSlot.Layer.InvalidateVisual();
                    break;
                }
                case Drag.LineEnd:
                {
                    PushUndo();
                    // Handle 0 moves point A and handle 1 moves point B directly to the pointer.
                    if (_handle == 0) Selected.A = pp; else Selected.B = pp;
                    _dragSlot.Layer.InvalidateVisual();
                    break;
                }
            }
        }

        private static void RestoreGeometry(Annot cur, Annot orig)
        {
            // Copies the lists so the current annotation does not share Rects or Strokes lists
            // with the snapshot, which later moves would otherwise change.
            cur.Rects = new List<Rect>(orig.Rects);
            cur.Strokes = orig.Strokes.Select(s => new List<Point>(s)).ToList();
            cur.Bounds = orig.Bounds;
            cur.A = orig.A; cur.B = orig.B;
            cur.FontSize = orig.FontSize;
        }

        private void OnUp(object sender, MouseButtonEventArgs e)
        {
            if (_drag == Drag.None) return;
            // If the slot was recycled during the drag, the last recorded page point is used.
            var pp = _dragSlot != null && _dragSlot.Page != null ? ToPage(_dragSlot, e) : _lastPage;
            EndDragAt(pp);
        }

        private void EndDrag() { EndDragAt(_lastPage); }

        private void EndDragAt(Point pp)
        {
            // Drag state is cleared before capture is released; releasing raises LostMouseCapture,
            // whose handler then sees Drag.None and does not finish the gesture twice.
            var d = _drag;
            _drag = Drag.None;
            if (_canvas.IsMouseCaptured) _canvas.ReleaseMouseCapture();
            _canvas.Cursor = null;
            var slot = _dragSlot;
            _dragSlot = null;
            if (slot == null || slot.Page == null) return;
            var page = slot.Page;
            var st = StyleFor(_tool);

            switch (d)
            {
                case Drag.TextSelect:
                    // A click without movement leaves an empty selection, which is cleared.
                    if (_tsA == _tsB) ClearTextSelection();
                    else Hint?.Invoke("Ctrl+C copies the selected text");
                    SelectionChanged?.Invoke();
                    break;
                case Drag.Markup:
                {
                    AnnotKind k = _tool == Tool.Highlight ? AnnotKind.Highlight : _tool == Tool.Underline ? AnnotKind.Underline : AnnotKind.Strike;
                    // The rectangles are computed again from the final point; nothing is added if
                    // none result.
                    var rects = MarkupRects(page, pp);
                    if (rects.Count > 0)
                    {
                        PushUndo();
                        var a = NewAnnot(k, st);
                        a.Rects = rects;
                        AddAnnot(page, a);
                    }
                    break;
                }
                case Drag.Ink:
                {
                    // A stroke needs at least two points to become an ink annotation.
                    if (_inkPts != null && _inkPts.Count > 1)
                    {
                        PushUndo();
                        var a = NewAnnot(AnnotKind.Ink, st);
                        a.Strokes.Add(_inkPts);
                        AddAnnot(page, a);
                    }
                    _inkPts = null;
                    break;
                }
                case Drag.Shape: FinishShape(slot, page, st); break;
                case Drag.Move:
                case Drag.Resize:
                case Drag.LineEnd:
                    // Modified is updated and Changed raised only if the drag actually changed the
                    // annotation.
                    if (_pushedUndo && Selected != null) { Selected.Modified = DateTime.Now; Changed?.Invoke(); }
                    break;
            }
            slot.Layer.InvalidateVisual();
        }

        private List<Rect> MarkupRects(PageItem page, Point end)
        {
            var rects = new List<Rect>();
            // Text mode orders the two indices, for example a start of 40 and an end of 12 give
            // 12..40, and widens an empty range to one character.
            if (_markupText)
            {
                var text = page.Text;
                int i = text.HitIndex(end, true);
                if (i < 0) return rects;
                int a = Math.Min(_markupStart, i), b = Math.Max(_markupStart, i);
                if (b == a) b = a + 1;
                foreach (var r in text.RangeRects(a, b)) rects.Add(r);
            }
            else
            {
                // Freeform markup is dropped if it is under 4 screen pixels in either dimension.
                var r = new Rect(_dragStartPage, end);
                if (r.Width * _zoom < 4 || r.Height * _zoom < 4) return rects;
                if (_tool != Tool.Highlight) r = new Rect(r.X, r.Y, r.Width, r.Height);
                rects.Add(r);
            }
            return rects;
        }

        private void FinishShape(PageSlot s, PageItem page, ToolStyle st)
        {
            var r = _shapeRect;
            // A drag under 5 screen pixels in both directions counts as a click.
            bool tiny = r.Width * _zoom < 5 && r.Height * _zoom < 5;
            Annot a = null;
            switch (_tool)
            {
                // Clicks create no rectangles, ellipses, lines or arrows.
                case Tool.Rect: case Tool.Ellipse:
                    if (tiny) return;
                    a = NewAnnot(_tool == Tool.Rect ? AnnotKind.Rect : AnnotKind.Ellipse, st);
                    a.Bounds = r;
                    break;
                case Tool.Line: case Tool.Arrow:
                    if (tiny) return;
                    a = NewAnnot(_tool == Tool.Line ? AnnotKind.Line : AnnotKind.Arrow, st);
                    a.A = _dragStartPage; a.B = _lastPage;
                    break;
                case Tool.TextBox:
                    a = NewAnnot(AnnotKind.TextBox, st);
                    // A clicked text box gets a 220x64 default size at the click point.
                    a.Bounds = tiny ? new Rect(r.X, r.Y, 220, 64) : r;
                    a.Width = Math.Max(1, st.Width);
                    break;
                case Tool.Stamp:
                    a = NewAnnot(AnnotKind.Stamp, st);
                    a.Text = PendingStamp ?? "Approved";
                    a.Color = AnnotRender.StampColor(a.Text);
                    // A clicked stamp is centred on the click at 210x68.
                    a.Bounds = tiny ? new Rect(r.X - 105, r.Y - 34, 210, 68) : r;
                    // A flat drag under 30 tall is resized to width/3.1 with a width of at least
                    // 120, for example 200 wide gives about 64.5 tall.
                    if (!tiny && a.Bounds.Height < 30) a.Bounds = new Rect(r.X, r.Y, Math.Max(r.Width, 120), Math.Max(r.Width, 120) / 3.1);
                    break;
                case Tool.Signature:
                    if (PendingSignature == null) { Hint?.Invoke("Create a signature first (Fill & Sign › Signature)"); return; }
                    // A click places the signature at the top-left with width 190; a drag centres
                    // it in the rectangle using the dragged width, at least 40.
                    a = tiny ? PendingSignature.ToAnnot(r.TopLeft, 190) : PendingSignature.ToAnnot(new Point(r.X + r.Width / 2, r.Y + r.Height / 2), Math.Max(40, r.Width));
                    a.Author = Author;
                    break;
            }
            if (a == null) return;
            // The undo point is recorded only once an annotation is sure to be added.
            PushUndo();
            AddAnnot(page, a);
            if (a.Kind == AnnotKind.TextBox) BeginEdit(a, s);
        }

        // ---------------- right-click ----------------------------------

        private void OnRightUp(object sender, MouseButtonEventArgs e)
        {
            if (Doc == null || ReadOnly) return;
            var cp = e.GetPosition(_canvas);
            var slot = SlotAt(cp);
            if (slot == null) return;
            var pp = ToPage(slot, e);
            // A right-click builds an annotation menu when it hits an annotation, a text menu when
            // a non-empty text selection exists, and otherwise shows nothing.
            var hit = HitAnnot(slot.Page, pp, 6.0 / _zoom);
            var items = new List<object>();
            if (hit != null)
            {
                Select(hit, slot.Page);
                if (hit.Kind == AnnotKind.Note || hit.IsMarkup)
                    items.Add(Menus.Item("\uE70F", hit.Kind == AnnotKind.Note ? "Edit note" : "Add comment", () => ShowNoteCard(hit, slot.Page, true)));
                if (hit.Kind == AnnotKind.TextBox || hit.Kind == AnnotKind.FillText)
                    items.Add(Menus.Item("\uE70F", "Edit text", () => BeginEdit(hit, slot)));
                // Moving the annotation to the end of the list draws it last and makes it the
                // first found by HitAnnot.
                items.Add(Menus.Item("\uE70E", "Bring to front", () => { PushUndoNow(); slot.Page.Annots.Remove(hit); slot.Page.Annots.Add(hit); InvalidatePage(slot.Page); Changed?.Invoke(); }));
                items.Add(Menus.Item("\uE74D", "Delete", () => DeleteSelected()));
            }
            else if (_textSelPage != null && _tsA != _tsB)
            {
                items.Add(Menus.Item("\uE8C8", "Copy text", () => CopySelection()));
                items.Add(Menus.Item("\uE771", "Highlight selection", () => MarkSelection(AnnotKind.Highlight)));
                items.Add(Menus.Item("\uE8DC", "Underline selection", () => MarkSelection(AnnotKind.Underline)));
            }
            else return;
            // The menu is built on demand and opened directly, without a placement target.
            var cm = new ContextMenu();
            foreach (var it in items) cm.Items.Add(it);
            cm.IsOpen = true;
            e.Handled = true;
        }

        /// <summary>
        /// Forces a fresh undo point even during a gesture, so each discrete command can be undone
        /// on its own.
        /// </summary>
        private void PushUndoNow() { _pushedUndo = false; PushUndo(); }

        public void MarkSelection(AnnotKind k)
        {
            if (_textSelPage == null || _tsA == _tsB) return;
            var page = _textSelPage;
            // Uses the same ordered range as the visible selection; an empty range adds nothing.
            var rects = page.Text.RangeRects(Math.Min(_tsA, _tsB), Math.Max(_tsA, _tsB));
            if (rects.Count == 0) return;
            PushUndoNow();
            // The style comes from the matching markup tool; any kind other than highlight or
            // underline uses the strike style.
            var a = NewAnnot(k, StyleFor(k == AnnotKind.Highlight ? Tool.Highlight : k == AnnotKind.Underline ? Tool.Underline : Tool.Strike));
            a.Rects = rects;
            ClearTextSelection();
            AddAnnot(page, a);
        }

        // ---------------- wheel / keys ---------------------------------

        private void OnWheel(object sender, MouseWheelEventArgs e)
        {
            if (Doc == null) return;
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                // Ctrl+wheel zooms around the pointer. Starting from a pending target makes fast
                // wheel turns compound, for example 1 becomes 1.15 and then 1.3225.
                var ap = e.GetPosition(_scroll);
                double cur = _target > 0 ? _target : _zoom;
                ZoomTo(cur * (e.Delta > 0 ? 1.15 : 1 / 1.15), ap, true);
                e.Handled = true;
                return;
            }
            if (_mode == ViewMode.Single)
            {
                // In single mode, scrolling past the bottom moves to the next page and scrolling
                // past the top moves to the previous one; other wheel input is left to the
                // ScrollViewer.
                if (e.Delta < 0 && _scroll.VerticalOffset >= _scroll.ScrollableHeight - 1 && _current < Doc.Pages.Count - 1)
                { GoToPage(_current + 1, true); e.Handled = true; }
                else if (e.Delta > 0 && _scroll.VerticalOffset <= 0 && _current > 0)
                { GoToPage(_current - 1, true); Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => _scroll.ScrollToVerticalOffset(_scroll.ScrollableHeight))); e.Handled = true; }
            }
        }

        private void OnKey(object sender, KeyEventArgs e)
        {
            // Keys are ignored while the inline editor is open or when they come from any TextBox
            // such as the note card.
            if (Doc == null || _editBox != null) return;
            if (e.OriginalSource is TextBox) return;
            // Ctrl must be the only modifier held.
            bool ctrl = Keyboard.Modifiers == ModifierKeys.Control;
            switch (e.Key)
            {
                case Key.Delete: case Key.Back:
                    if (Selected != null && !ReadOnly) { DeleteSelected(); e.Handled = true; }
                    break;
                case Key.Escape:
                    if (Selected != null || _textSelPage != null) { Select(null, null); ClearTextSelection(); e.Handled = true; }
                    break;
                case Key.C:
                    if (ctrl && _textSelPage != null) { CopySelection(); e.Handled = true; }
                    break;
                case Key.A:
                    if (ctrl) { SelectAllText(); e.Handled = true; }
                    break;
                case Key.PageDown:
                    // In the scrolling modes without page fitting, Page Up and Page Down are left
                    // to the ScrollViewer.
                    if (_mode == ViewMode.Single || _fit == FitMode.Page) { NextPage(1); e.Handled = true; }
                    break;
                case Key.PageUp:
                    if (_mode == ViewMode.Single || _fit == FitMode.Page) { NextPage(-1); e.Handled = true; }
                    break;
                case Key.Home:
                    // Home and End without Ctrl go to the first or last page only in single mode.
                    if (ctrl || _mode == ViewMode.Single) { GoToPage(0, true); e.Handled = true; }
                    break;
                case Key.End:
                    if (ctrl || _mode == ViewMode.Single) { GoToPage(Doc.Pages.Count - 1, true); e.Handled = true; }
                    break;
                case Key.Left: case Key.Right: case Key.Up: case Key.Down:
                    if (Selected != null && !ReadOnly)
                    {
                        // Arrow keys nudge the selected annotation by 1 page unit, or by 10 with
                        // Shift, each press recording its own undo point.
                        double step = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 10 : 1;
                        double ox = e.Key == Key.Left ? -step : e.Key == Key.Right ? step : 0;
                        double oy = e.Key == Key.Up ? -step : e.Key == Key.Down ? step : 0;
                        PushUndoNow();
                        Selected.Offset(ox, oy);
                        InvalidatePage(SelectedPage); PositionNoteCard(); Changed?.Invoke(); e.Handled = true;
                    }
                    else if ((e.Key == Key.Left || e.Key == Key.Right) && (_mode == ViewMode.Single || _fit == FitMode.Page || _scroll.ScrollableWidth < 1))
                    { NextPage(e.Key == Key.Right ? 1 : -1); e.Handled = true; }
                    break;
            }
        }

        // ---------------- cursors & hit testing ------------------------

        private void UpdateCursor(PageSlot s, Point pp)
        {
            Cursor c = null;
            switch (_tool)
            {
                case Tool.Hand: c = Cursors.Hand; break;
                case Tool.Ink: c = Cursors.Pen; break;
                case Tool.Select:
                    // In Select the order is resize handle, then annotation body, then text; text
                    // is checked only once its source reports it ready.
                    if (s != null && !ReadOnly && Selected != null && SelectedPage == s.Page && HandleAt(Selected, pp, 8.0 / _zoom) >= 0) c = Cursors.SizeNWSE;
                    else if (s != null && !ReadOnly && HitAnnot(s.Page, pp, 5.0 / _zoom) != null) c = Cursors.SizeAll;
                    else if (s != null && !s.Page.Blank && s.Page.Src.TextReady(s.Page.Index) && s.Page.Text.HasTextAt(pp, 2.0 / _zoom)) c = Cursors.IBeam;
                    break;
                case Tool.Highlight: case Tool.Underline: case Tool.Strike:
                    c = s != null && !s.Page.Blank && s.Page.Src.TextReady(s.Page.Index) && s.Page.Text.HasTextAt(pp, 2.0 / _zoom) ? Cursors.IBeam : Cursors.Cross;
                    break;
                default: c = Cursors.Cross; break;
            }
            _canvas.Cursor = c;
        }

        public void Select(Annot a, PageItem p)
        {
            // Selecting the same annotation again does nothing; otherwise both the old and new
            // pages redraw and the note card follows the selection.
            if (Selected == a && SelectedPage == p) return;
            var old = SelectedPage;
            Selected = a; SelectedPage = a == null ? null : p;
            InvalidatePage(old); InvalidatePage(p);
            if (a == null || a.Kind != AnnotKind.Note) HideNoteCard();
            if (a != null && a.Kind == AnnotKind.Note) ShowNoteCard(a, p, false);
            SelectionChanged?.Invoke();
        }

        public void DeleteSelected()
        {
            // Deletes the selection as one undo step and clears it, raising both Changed and
            // SelectionChanged.
            if (Selected == null || SelectedPage == null) return;
            PushUndoNow();
            var p = SelectedPage;
            p.Annots.Remove(Selected);
            Selected = null; SelectedPage = null; HideNoteCard();
            InvalidatePage(p);
            Changed?.Invoke(); SelectionChanged?.Invoke();
        }

        public void DeleteAnnot(PageItem p, Annot a)
        {
            PushUndoNow();
            p.Annots.Remove(a);
            // The selection is cleared only if it was the deleted annotation.
            if (Selected == a) { Selected = null; SelectedPage = null; HideNoteCard(); }
            InvalidatePage(p);
            Changed?.Invoke();
        }

        public void ApplyStyleToSelection(Action<Annot> change)
        {
            if (Selected == null) return;
            // One undo point per call; the caller supplies the mutation, and Modified and Changed
            // follow it.
            PushUndoNow();
            change(Selected);
            Selected.Modified = DateTime.Now;
            InvalidatePage(SelectedPage);
            Changed?.Invoke();
        }

        private Annot HitAnnot(PageItem p, Point pt, double tol)
        {
            // Searches from the top of the drawing order down and skips the annotation being
            // edited, which the editor covers.
            for (int i = p.Annots.Count - 1; i >= 0; i--)
            {
                var a = p.Annots[i];
                if (a == _editing) continue;
                switch (a.Kind)
                {
                    case AnnotKind.Highlight: case AnnotKind.Underline: case AnnotKind.Strike:
                        foreach (var r in a.Rects)
                        {
                            // Markup is hit within half the tolerance around any of its
                            // rectangles.
                            var rr = r; rr.Inflate(tol / 2, tol / 2);
                            if (rr.Contains(pt)) return a;
                        }
                        break;
                    case AnnotKind.Ink:
                        foreach (var s in a.Strokes)
                            for (int k = 0; k + 1 < s.Count; k++)
                                if (SegDist(pt, s[k], s[k + 1]) <= tol + a.Width / 2) return a;
                        break;
                    case AnnotKind.Line: case AnnotKind.Arrow:
                        if (SegDist(pt, a.A, a.B) <= tol + a.Width / 2) return a;
                        break;
                    case AnnotKind.Rect: case AnnotKind.Ellipse:
                    {
                        // A hollow shape is hit only near its outline. Example: 100x100, tolerance
                        // 3, width 2: outer -3..103, inner 5..95, so (50, 50) misses unless
                        // filled.
                        var bounds = a.Bounds; var inner = bounds;
                        bounds.Inflate(tol, tol);
                        // Inflating by a negative amount larger than the shape gives an empty
                        // inner rectangle, so small shapes are hit anywhere inside.
                        inner.Inflate(-tol - a.Width, -tol - a.Width);
                        if (bounds.Contains(pt) && (a.Fill.A > 0 || inner.IsEmpty || !inner.Contains(pt))) return a;
                        break;
                    }
                    default:
                        // All other kinds are hit inside their bounds inflated by half the
                        // tolerance.
                        var ext = a.Bounds; ext.Inflate(tol / 2, tol / 2);
                        if (ext.Contains(pt)) return a;
                        break;
                }
            }
            return null;
        }

        private static double SegDist(Point p, Point a, Point b)
        {
            // Projects p onto the segment and clamps the parameter to 0..1. For a (0,0), b (10,0):
            // p (5,5) gives 5, p (15,0) clamps to b and gives 5; a zero-length segment gives the
            // point distance.
            var ab = b - a;
            double l2 = ab.LengthSquared;
            if (l2 < 1e-9) return (p - a).Length;
            double t = Math.Max(0, Math.Min(1, Vector.Multiply(p - a, ab) / l2));
            return (p - (a + ab * t)).Length;
        }

        private int HandleAt(Annot a, Point pt, double tol)
        {
            // Lines and arrows have two endpoint handles; other boxed kinds have four corner
            // handles in the order the Resize drag expects; everything else has none.
            if (a.Kind == AnnotKind.Line || a.Kind == AnnotKind.Arrow)
            {
                if ((pt - a.A).Length <= tol) return 0;
                if ((pt - a.B).Length <= tol) return 1;
                return -1;
            }
            if (!a.IsBoxed) return -1;
            var r = a.Extent;
            var pts = new[] { r.TopLeft, r.TopRight, r.BottomRight, r.BottomLeft };
            for (int i = 0; i < 4; i++) if ((pt - pts[i]).Length <= tol) return i;
            return -1;
        }

        // ---------------- text selection -------------------------------

        public string SelectedText
        {
            get
            {
                // Indices are clamped to the page text length, and newlines become the platform
                // line break for the clipboard.
                if (_textSelPage == null || _tsA == _tsB) return "";
                var t = _textSelPage.Text.Text;
                int a = Math.Max(0, Math.Min(_tsA, _tsB)), b = Math.Min(t.Length, Math.Max(_tsA, _tsB));
                return b > a ? t.Substring(a, b - a).Replace("\n", Environment.NewLine) : "";
            }
        }

        public bool HasTextSelection { get { return _textSelPage != null && _tsA != _tsB; } }

        public void CopySelection()
        {
            string s = SelectedText;
            if (s.Length == 0) return;
            // Clipboard.SetText can throw when another process holds the clipboard; such failures
            // are silently ignored.
            try { Clipboard.SetText(s); Hint?.Invoke("Copied " + s.Length + " characters"); } catch { }
        }

        private void SelectWord(PageItem p, PageText t, int i)
        {
            // Expands both ways over letters and digits, so clicking inside "bar" in "foo-bar"
            // selects "bar"; a click on punctuation or a space selects that single character.
            int a = i, b = i;
            while (a > 0 && char.IsLetterOrDigit(t.Text[a - 1])) a--;
            while (b < t.Text.Length && char.IsLetterOrDigit(t.Text[b])) b++;
            if (b == a) b = Math.Min(t.Text.Length, a + 1);
            _textSelPage = p; _tsA = a; _tsB = b;
            InvalidatePage(p); SelectionChanged?.Invoke();
        }

        public void SelectAllText()
        {
            if (Doc == null || Doc.Pages.Count == 0) return;
            // Selects all the text of the current page only; a page without text leaves the
            // selection unchanged.
            var p = Doc.Pages[_current];
            var t = p.Text;
            if (t.Text.Length == 0) return;
            ClearTextSelection();
            _textSelPage = p; _tsA = 0; _tsB = t.Text.Length;
            InvalidatePage(p); SelectionChanged?.Invoke();
        }

        public void ClearTextSelection()
        {
            // Only the page that held the selection needs to redraw.
            if (_textSelPage == null) return;
            var p = _textSelPage;
            _textSelPage = null;
            InvalidatePage(p);
        }

        /// <summary>Show/clear a global search hit highlight and reveal it.</summary>
        public void ShowHit(SearchHit h)
        {
            // The old hit's page is redrawn so its highlight changes back; the view scrolls to the
            // union of the new hit's rectangles.
            var old = CurrentHit;
            CurrentHit = h;
            if (old != null) InvalidatePage(old.Page);
            if (h == null) return;
            var union = Rect.Empty; foreach (var r in h.Rects) union.Union(r);
            if (!union.IsEmpty) Reveal(h.Page, union);
            InvalidatePage(h.Page);
        }

        public void RevealAnnot(PageItem p, Annot a)
        {
            // An annotation with an empty extent is selected without scrolling.
            var ext = a.Extent;
            if (!ext.IsEmpty) Reveal(p, ext);
            Select(a, p);
        }

        // ---------------- overlay rendering ----------------------------

        internal void RenderOverlay(DrawingContext dc, PageSlot s)
        {
            // Draws in page units under a zoom scale, so pens divide their width by the zoom;
            // later layers paint over earlier ones: hits, annotations, text selection, drag
            // preview, selection frame.
            var page = s.Page; if (page == null) return;
            double z = _zoom;
            var pal = Theme.Current;
            dc.PushTransform(new ScaleTransform(z, z));

            // search hits
            if (Hits != null && Hits.Count > 0)
            {
                foreach (var h in Hits)
                    if (h.Page == page)
                    {
                        bool cur = h == CurrentHit;
                        foreach (var r in h.Rects) dc.DrawRoundedRectangle(cur ? CurHitBrush : HitBrush, cur ? CurHitPen : null, Inflated(r, 1.2), 2, 2);
                    }
            }

            // The annotation being edited is left out because its TextBox shows the text instead.
            foreach (var a in page.Annots)
                if (a != _editing) AnnotRender.Draw(dc, a);

            // active text selection
            if (_textSelPage == page && _tsA != _tsB)
            {
                var brush = Theme.B(Color.FromArgb(96, 59, 130, 246));
                foreach (var r in page.Text.RangeRects(Math.Min(_tsA, _tsB), Math.Max(_tsA, _tsB)))
                    dc.DrawRectangle(brush, null, r);
            }

            // drag previews
            if (_dragSlot == s)
            {
                var st = StyleFor(_tool);
                if (_drag == Drag.Markup)
                {
                    var prev = NewAnnot(_tool == Tool.Highlight ? AnnotKind.Highlight : _tool == Tool.Underline ? AnnotKind.Underline : AnnotKind.Strike, st);
                    // The preview uses the same MarkupRects as the final annotation, so what is
                    // shown is what is added.
                    prev.Rects = MarkupRects(page, _lastPage);
                    AnnotRender.Draw(dc, prev);
                    // Freeform underline and strike also show the dragged box as a dashed outline.
                    if (!_markupText && _tool != Tool.Highlight)
                        dc.DrawRectangle(null, DashPen(pal.Accent, z), _shapeRect);
                }
                else if (_drag == Drag.Ink && _inkPts != null)
                {
                    var pen = new Pen(AnnotRender.Solid(st.Color, st.Opacity), st.Width) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
                    dc.DrawGeometry(null, pen, AnnotRender.Smooth(_inkPts));
                }
                else if (_drag == Drag.Shape)
                {
                    Annot prev = null;
                    switch (_tool)
                    {
                        case Tool.Rect: prev = NewAnnot(AnnotKind.Rect, st); prev.Bounds = _shapeRect; break;
                        case Tool.Ellipse: prev = NewAnnot(AnnotKind.Ellipse, st); prev.Bounds = _shapeRect; break;
                        case Tool.Line: prev = NewAnnot(AnnotKind.Line, st); prev.A = _dragStartPage; prev.B = _lastPage; break;
                        case Tool.Arrow: prev = NewAnnot(AnnotKind.Arrow, st); prev.A = _dragStartPage; prev.B = _lastPage; break;
                        default:
                            // Tools without a shape preview, such as text box, stamp and
                            // signature, show a translucent dashed rectangle.
                            dc.DrawRectangle(Theme.B(Color.FromArgb(24, pal.Accent.R, pal.Accent.G, pal.Accent.B)), DashPen(pal.Accent, z), _shapeRect);
                            break;
                    }
                    if (prev != null) AnnotRender.Draw(dc, prev);
                }
            }

            // selection chrome
            if (Selected != null && SelectedPage == page && Selected != _editing && !ReadOnly)
                DrawSelection(dc, Selected, z, pal);

            dc.Pop();
        }

        private static Rect Inflated(Rect r, double d) { r.Inflate(d, d); return r; }
        /// <summary>
        /// Width 1.2 divided by zoom stays 1.2 screen pixels after the overlay's scale.
        /// </summary>
        private static Pen DashPen(Color c, double z) { return new Pen(Theme.B(c), 1.2 / z) { DashStyle = new DashStyle(new double[] { 4, 3 }, 0) }; }

        private void DrawSelection(DrawingContext dc, Annot a, double z, Palette pal)
        {
            var dash = DashPen(pal.Accent, z);
            var handle = Brushes.White;
            var handlePen = new Pen(Theme.B(pal.Accent), 1.4 / z);
            // Handles are 4.5 screen pixels from centre to edge at any zoom.
            double hs = 4.5 / z;
            if (a.Kind == AnnotKind.Line || a.Kind == AnnotKind.Arrow)
            {
                dc.DrawEllipse(handle, handlePen, a.A, hs, hs);
                dc.DrawEllipse(handle, handlePen, a.B, hs, hs);
                return;
            }
            var r = a.Extent;
            if (r.IsEmpty) return;
            var box = r; box.Inflate(3 / z, 3 / z);
            // Markup gets a dashed outline around each of its rectangles and no handles.
            if (a.IsMarkup)
            {
                foreach (var mr in a.Rects) dc.DrawRectangle(null, dash, Inflated(mr, 2 / z));
                return;
            }
            dc.DrawRectangle(null, dash, box);
            // Only boxed annotations get the four corner handles that HandleAt tests.
            if (!a.IsBoxed) return;
            var pts = new[] { r.TopLeft, r.TopRight, r.BottomRight, r.BottomLeft };
            foreach (var pt in pts)
                dc.DrawRectangle(handle, handlePen, new Rect(pt.X - hs, pt.Y - hs, hs * 2, hs * 2));
        }

        // ---------------- note edit (boxes) ----------------------------

        internal void BeginEdit(Annot a, PageSlot s)
        {
            // Commits any earlier edit first, so only one editor is open at a time.
            CommitEdit();
            if (s == null || s.Page == null) return;
            // An undo point is recorded only for existing text; a new empty box is removed on
            // commit if it stays blank.
            if (!string.IsNullOrEmpty(a.Text)) PushUndoNow();
            _editing = a; _editPage = s.Page; _editSlot = s; _editOriginal = a.Text;
            // Only the TextBox kind takes Enter and wraps; fill text stays on one line, where
            // Enter commits.
            var tb = new TextBox
            {
                Text = a.Text,
                Background = a.Kind == AnnotKind.TextBox && a.Fill.A > 0 ? AnnotRender.Solid(a.Fill, 1) : Theme.B(Color.FromArgb(22, 154, 166, 90)),
                Foreground = AnnotRender.Solid(a.Color, 1),
                CaretBrush = Theme.B(Theme.Current.Accent),
                BorderBrush = Theme.B(Theme.Current.Accent), BorderThickness = new Thickness(1),
                FontFamily = new FontFamily("Segoe UI"), Padding = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                AcceptsReturn = a.Kind == AnnotKind.TextBox, TextWrapping = a.Kind == AnnotKind.TextBox ? TextWrapping.Wrap : TextWrapping.NoWrap
            };
            tb.PreviewKeyDown += (o, e) =>
            {
                // Escape restores the original text and commits, which removes a new box whose
                // original text was empty.
                if (e.Key == Key.Escape) { _editing.Text = _editOriginal; CancelOrCommit(); e.Handled = true; }
                else if (e.Key == Key.Return && !tb.AcceptsReturn) { CommitEdit(); e.Handled = true; }
            };
            // Commit on focus loss is deferred and runs only if this editor is still the open one.
            tb.LostKeyboardFocus += (_, __) => Dispatcher.BeginInvoke(new Action(() => { if (_editBox == tb) CommitEdit(); }));
            tb.TextChanged += (_, __) =>
            {
                // Text is written into the annotation on each keystroke, and fill-text bounds grow
                // to fit.
                if (_editing != null) { _editing.Text = tb.Text; FitFillText(); }
            };
            _editBox = tb;
            // The editor is placed in the slot's Host and positioned by its margin in zoomed
            // units.
            s.Host.Children.Add(tb);
            PositionEditBox();
            InvalidatePage(s.Page);
            // Focus waits for Input priority, after the TextBox is in the visual tree.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => { tb.Focus(); tb.CaretIndex = tb.Text.Length; }));
        }

        private void FitFillText()
        {
            if (_editing == null || _editing.Kind != AnnotKind.FillText) return;
            // Width is the measured text including trailing spaces plus 2, at least 8, with one
            // line of height; "M" is measured when the text is empty.
            var ft = AnnotRender.Text(_editing.Text.Length > 0 ? _editing.Text : "M", _editing.FontSize, Brushes.Black);
            var b = _editing.Bounds;
            _editing.Bounds = new Rect(b.X, b.Y, Math.Max(8, ft.WidthIncludingTrailingWhitespace + 2), ft.Height);
            PositionEditBox();
        }

        private void PositionEditBox()
        {
            if (_editBox == null || _editing == null) return;
            var b = _editing.Bounds;
            // Text boxes have 6 units of padding. Example at zoom 2 with bounds (100, 50, 220,
            // 64): margin left 210, top 107, width 418, height 114.
            double pad = _editing.Kind == AnnotKind.TextBox ? 6 : 0;
            _editBox.Margin = new Thickness(b.X * _zoom + (pad - 1) * _zoom, b.Y * _zoom + (pad > 0 ? 4 * _zoom - 1 : -1), 0, 0);
            _editBox.FontSize = Math.Max(4, _editing.FontSize * _zoom);
            if (_editing.Kind == AnnotKind.TextBox)
            {
                _editBox.Width = Math.Max(20, (b.Width - 12) * _zoom + 2);
                _editBox.Height = Math.Max(16, (b.Height - 8) * _zoom + 2);
            }
            else { _editBox.Width = double.NaN; _editBox.MinWidth = 24; _editBox.Height = double.NaN; }
        }

        private void CancelOrCommit()
        {
            // Escape handling ends here; CommitEdit removes the annotation if its restored text is
            // blank.
            CommitEdit();
        }

        public void CommitEdit()
        {
            if (_editBox == null) return;
            var tb = _editBox;
            var a = _editing;
            var p = _editPage;
            // Fields are cleared before the TextBox is removed, so the deferred focus-loss handler
            // finds no open editor and does nothing.
            _editBox = null; _editing = null; _editPage = null;
            if (tb.Parent is Panel par) par.Children.Remove(tb);
            if (a == null || p == null) return;
            // An edit that ends blank deletes the annotation and any selection of it.
            if (string.IsNullOrWhiteSpace(a.Text))
            {
                p.Annots.Remove(a);
                if (Selected == a) { Selected = null; SelectedPage = null; }
            }
            else if (a.Text != _editOriginal) a.Modified = DateTime.Now;
            InvalidatePage(p);
            Changed?.Invoke();
            _scroll.Focus();
        }

        public bool IsEditing { get { return _editBox != null; } }

        public void ShowNoteCard(Annot a, PageItem p, bool focus)
        {
            // Opens a single card in read-write mode: it edits Text for notes and Comment for
            // other kinds.
            if (ReadOnly) return;
            HideNoteCard();
            _noteAnnot = a; _notePage = p;
            var pal = Theme.Current;
            var card = new Border
            {
                Width = 250, Background = Theme.B(pal.IsDark ? Color.FromRgb(0x26, 0x23, 0x1B) : Colors.White),
                BorderBrush = Theme.B(pal.Border), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 10, 12, 10),
                Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 4, Opacity = 0.35 }
            };
            var dock = new DockPanel();
            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var swatch = new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(5), Background = Theme.B(a.Kind == AnnotKind.Note ? a.Color : a.Color), Margin = new Thickness(0, 0, 8, 0) };
            head.Children.Add(swatch);
            var del = RibbonGroup.IconButton("\uE74D", "Delete", null);
            del.Width = 24; del.Height = 22;
            // Delete removes a note entirely, but on other kinds it only clears the comment.
            del.Click += (_, __) => { if (a.Kind == AnnotKind.Note) DeleteAnnot(p, a); else { PushUndoNow(); a.Comment = ""; HideNoteCard(); Changed?.Invoke(); } };
            var close = RibbonGroup.IconButton("\uE711", "Close", null);
            close.Width = 24; close.Height = 22;
            close.Click += (_, __) => HideNoteCard();
            DockPanel.SetDock(close, Dock.Right); DockPanel.SetDock(del, Dock.Right);
            head.Children.Add(close); head.Children.Add(del);
            var who = new StackPanel();
            var tName = Theme.Text(string.IsNullOrEmpty(a.Author) ? "You" : a.Author, 12.5, Theme.B(pal.Text));
            tName.FontWeight = FontWeights.SemiBold;
            who.Children.Add(tName);
            who.Children.Add(Theme.Text(a.Modified.ToString("d MMM yyyy, HH:mm"), 11, Theme.B(pal.SubText)));
            head.Children.Add(who);
            DockPanel.SetDock(head, Dock.Top);
            dock.Children.Add(head);
            var tb = new TextBox
            {
                Text = a.Kind == AnnotKind.Note ? a.Text : a.Comment, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
                MinHeight = 64, MaxHeight = 220, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Background = Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = Theme.B(pal.Text),
                CaretBrush = Theme.B(pal.Accent), FontSize = 13, Padding = new Thickness(0)
            };
            var stack = new Grid();
            var hint = Theme.Text(a.Kind == AnnotKind.Note ? "Write a note…" : "Add a comment…", 13, Theme.B(pal.SubText));
            hint.VerticalAlignment = VerticalAlignment.Top;
            hint.IsHitTestVisible = false;
            // The hint label sits under the TextBox and shows only while the text is empty.
            hint.Visibility = tb.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            stack.Children.Add(hint);
            stack.Children.Add(tb);
            // Each card records one undo point, on its first keystroke.
            bool pushed = false;
            tb.TextChanged += (_, __) =>
            {
                hint.Visibility = tb.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                if (!pushed) { pushed = true; PushUndoNow(); }
                if (a.Kind == AnnotKind.Note) a.Text = tb.Text; else a.Comment = tb.Text;
                a.Modified = DateTime.Now;
                Changed?.Invoke();
            };
            // Escape closes the card and returns focus to the view.
            tb.PreviewKeyDown += (o, e) => { if (e.Key == Key.Escape) { HideNoteCard(); _scroll.Focus(); e.Handled = true; } };
            dock.Children.Add(stack);
            card.Child = dock;
            _noteCard = card;
            _overlay.Children.Add(card);
            PositionNoteCard();
            Anim.PopIn(card, 180);
            if (focus) Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => { tb.Focus(); tb.CaretIndex = tb.Text.Length; }));
        }

        public void HideNoteCard()
        {
            if (_noteCard == null) return;
            var c = _noteCard;
            // Fields are cleared at once so a new card can open while this one fades out; hit
            // testing is turned off during the fade.
            _noteCard = null; _noteAnnot = null; _notePage = null;
            c.IsHitTestVisible = false;
            Anim.FadeOut(c, 120, () => _overlay.Children.Remove(c));
        }

        private void PositionNoteCard()
        {
            if (_noteCard == null || _notePage == null || Doc == null) return;
            // The card is hidden while its page is not laid out, for example after scrolling in
            // single mode.
            int idx = Doc.Pages.IndexOf(_notePage);
            if (idx < 0 || idx >= _rects.Length || _rects[idx].IsEmpty) { _noteCard.Visibility = Visibility.Collapsed; return; }
            var r = _noteAnnot.Extent;
            var cp = PageToCanvas(_notePage, new Point(r.Right, r.Top), idx);
            // The card is placed 12 pixels right of the annotation's top-right corner, in viewport
            // coordinates.
            double x = cp.X - _scroll.HorizontalOffset + 12;
            double y = cp.Y - _scroll.VerticalOffset;
            // If the 250-wide card would pass the right edge, it moves to the left of the
            // annotation.
            if (x + 260 > ActualWidth) { x = PageToCanvas(_notePage, new Point(r.Left, r.Top), idx).X - _scroll.HorizontalOffset - 262; }
            // The card is finally kept 8 pixels from the left and top edges and inside the right
            // and bottom edges.
            x = Math.Max(8, Math.Min(x, ActualWidth - 262));
            y = Math.Max(8, Math.Min(y, ActualHeight - 140));
            _noteCard.Visibility = Visibility.Visible;
            Canvas.SetLeft(_noteCard, x);
            Canvas.SetTop(_noteCard, y);
        }

        public void FocusView()
        {
            _scroll.Focus();
        }

        /// <summary>
        /// Mouse gesture states: None is idle, and each other value selects the handling in OnMove
        /// and EndDragAt.
        /// </summary>
        private enum Drag { None, Pan, TextSelect, Markup, Ink, Shape, Move, Resize, LineEnd }
    }
}
