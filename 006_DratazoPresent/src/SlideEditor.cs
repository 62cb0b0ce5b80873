/*
 * Runs the interactive slide canvas: it shows one slide's elements, scales the page to a zoom
 * level, and turns mouse gestures into selection, moving, resizing, marquee picking, shape drawing
 * and in-place text editing. A drag is a small state machine. OnDown picks a Mode and captures the
 * mouse, OnMove updates the model live, and EndDrag or CancelDrag closes it. Every model change
 * sits between BeforeChange and AfterChange, so a host can take an undo snapshot and later redraw.
 * The shared Selection list, the _vis element-to-visual map and the editing fields are read by
 * nearly every method. The overlay is rebuilt from that state after each change.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Dratazo.Present {
  /// <summary>
  /// The control is a Grid that holds one ScrollViewer. All slide geometry is kept in page points,
  /// and Scale converts those points to screen pixels.
  /// </summary>
  public class SlideEditor : Grid {
    // ---------- visszahívások (EventHandler-mentes) ----------
    public event Action BeforeChange;       // módos. EL a változtatás előtt (undo-pillanatkép)
    /// <summary>
    /// Each call of this event pairs with exactly one earlier BeforeChange, including for drags
    /// that are cancelled.
    /// </summary>
    public event Action AfterChange;        // módosítás VÉGE (dokumentum átrajzolása)
    public event Action SelectionChanged;
    public event Action ZoomChanged;
    public event Action DrawFinished;
    public event Action<Point> ContextRequested;

    static readonly Brush SelBrush = Dratazo.Common.Theme.B("#6B6B6B");
    static readonly Brush HandleFill = Brushes.White;
    static readonly Brush GuideBrush = Dratazo.Common.Theme.B("#E0457B");

    /// <summary>
    /// The visual nesting is _scroll, then _center, then _shadow, then _box, then _page. The
    /// Viewbox scales the fixed-size page, so all mouse positions read from _page come back in page
    /// points whatever the zoom.
    /// </summary>
    readonly ScrollViewer _scroll = new ScrollViewer();
    readonly Grid _center = new Grid();
    readonly Border _shadow = new Border();
    readonly Viewbox _box = new Viewbox();   // a 960×540 tervezési térenek SKÁLÁZOTT nézete
    readonly Canvas _page = new Canvas();    // ez a valódi tér: 960×540 pt
    /// <summary>
    /// Layers are stacked in the order _bg, _layer, _overlay. The background sits under the
    /// elements, and the handles, guides and marquee are drawn on top.
    /// </summary>
    readonly Canvas _bg = new Canvas();
    readonly Canvas _layer = new Canvas();
    readonly Canvas _overlay = new Canvas();
    /// <summary>
    /// Maps each model element to its current visual, so single elements can be moved or rebuilt in
    /// place without a full Rebuild.
    /// </summary>
    readonly Dictionary<SlideElement, FrameworkElement> _vis = new Dictionary<SlideElement, FrameworkElement>();

    Slide _slide;
    DesignTheme _theme;
    /// <summary>
    /// A zoom of 1.0 means one point is drawn as one typographic point (96/72 pixels). When _fit is
    /// true, the zoom is recalculated whenever the viewer is resized.
    /// </summary>
    double _zoom = 1.0;
    bool _fit = true;

    public readonly List<SlideElement> Selection = new List<SlideElement>();
    enum Mode { None, Move, Resize, Marquee, Draw }
    Mode _mode = Mode.None;
    Point _start;
    bool _moved;
    /// <summary>
    /// This list runs parallel to Selection: index i holds the bounds of Selection[i] when the drag
    /// started, and DoMove relies on that order.
    /// </summary>
    readonly List<Rect> _origs = new List<Rect>();   // a kijelöltek kezdő pozíciói (mozgatáshoz)
    /// <summary>
    /// _handle is an index into HandlePoints. _origEl is a clone of the element taken when the
    /// resize starts, and every resize step is computed from it rather than from the live element.
    /// </summary>
    int _handle = -1;
    SlideElement _resizing;
    SlideElement _origEl;
    Vector _handleOffset;                            // a fogantyú és a kattintási pont eltérése
    SlideElement _clickedText;                       // egyszerű kattintásra elindított szöveg-szerkesztéshez
    bool _wasSelected;
    Rect _marquee = Rect.Empty;
    Rect _drawRect = Rect.Empty;
    Point _drawEnd;
    ShapeKind? _drawShape;
    bool _drawText;
    /// <summary>
    /// A value of NaN means no snap guide is shown on that axis.
    /// </summary>
    double _guideX = double.NaN, _guideY = double.NaN;

    // szerkesztés helyben
    SlideElement _editing;
    /// <summary>
    /// These fields exist only while a text edit is open; CommitTextEdit sets all three back to
    /// null.
    /// </summary>
    Grid _editHost;
    TextBox _editBox;

    // ---------------------------------------------------------------- ctor
    public SlideEditor() {
      // Falls back to light grey when no current theme is available.
      Background = Dratazo.Common.Theme.B(Dratazo.Common.Theme.Current?.Canvas ?? Color.FromRgb(230, 230, 230)); // a lap szürke háttere
      ClipToBounds = true;

      _page.Width = SlideRender.SlideW; _page.Height = SlideRender.SlideH;
      // A transparent brush, unlike a null background, makes empty parts of the page hit-testable,
      // so clicks on blank space still reach the page for marquee selection.
      _page.Background = Brushes.Transparent;          // hit-test a lapra hull
      _page.Focusable = true;                          // Ctrl+billentyűk a lapon
      _page.FocusVisualStyle = null;
      _bg.Width = SlideRender.SlideW; _bg.Height = SlideRender.SlideH; _bg.ClipToBounds = true;
      // The overlay ignores the mouse, so handles and guides never swallow clicks meant for the
      // elements underneath them.
      _overlay.IsHitTestVisible = false;
      _page.Children.Add(_bg); _page.Children.Add(_layer); _page.Children.Add(_overlay);
      TextOptions.SetTextFormattingMode(_page, TextFormattingMode.Ideal);

      _box.Stretch = Stretch.Uniform;
      _box.Child = _page;
      _shadow.Child = _box;
      _shadow.Background = Brushes.White;             // hogy ne villanjon be áttetszően nagyítva vagy átméretezve
      _shadow.Effect = new System.Windows.Media.Effects.DropShadowEffect {
        BlurRadius = 14, ShadowDepth = 2, Opacity = 0.28, Color = Colors.Black, Direction = 270 };
      // The 28-unit margin on every side is the 56 that ApplyFit subtracts from each dimension.
      _center.Margin = new Thickness(28);
      _center.HorizontalAlignment = HorizontalAlignment.Center;
      _center.VerticalAlignment = VerticalAlignment.Center;
      _center.Children.Add(_shadow);
      _scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
      _scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
      _scroll.Focusable = false;
      _scroll.Content = _center;
      _scroll.SizeChanged += delegate { if (_fit) ApplyFit(); };   // illesztés minden méretváltozáskor
      Children.Add(_scroll);

      // Preview (tunnelling) events let the editor see clicks before any element visual or the
      // edit box can handle them.
      PreviewMouseLeftButtonDown += OnDown;
      PreviewMouseMove += OnMove;
      PreviewMouseLeftButtonUp += OnUp;
      PreviewMouseRightButtonDown += OnRightDown;
      MouseRightButtonUp += OnRightUp;
      PreviewMouseWheel += OnWheel;
      // If capture is lost mid-drag, for example to another window, the drag is reset and its undo
      // bracket closed.
      _page.LostMouseCapture += delegate { if (_mode != Mode.None) CancelDrag(); };   // sosem marad „ragadt" húzás
      ApplyZoom();
    }

    public Slide Slide => _slide;
    public bool IsEditingText => _editing != null;
    public SlideElement EditingElement => _editing;
    public bool IsDrawing => _drawShape.HasValue || _drawText;

    public void SetSlide(Slide s, DesignTheme t) {
      // Any open text edit is committed first, so its text lands on the slide it belongs to and
      // not on the new one.
      CommitTextEdit();
      _slide = s; _theme = t;
      Selection.Clear();
      Rebuild();
      RaiseSelection();
    }
    public void SetTheme(DesignTheme t) { _theme = t; Rebuild(); }

    public void FocusPage() => _page.Focus();

    // ----------------------------------------------------------------- nagyítás
    public double Zoom => _zoom;
    public bool IsFit => _fit;
    /// <summary>
    /// Example: a zoom of 1.0 gives 1.333 pixels per point, so a 960-point-wide page is drawn 1280
    /// pixels wide.
    /// </summary>
    double Scale => _zoom * 96.0 / 72.0;   // képernyő-pixel / pont

    public void SetZoom(double z) {
      _fit = false;
      // The zoom is clamped to the range 0.1 to 4.0. Any explicit zoom turns fit mode off.
      _zoom = Math.Max(0.1, Math.Min(4.0, z));
      ApplyZoom();
    }
    public void FitToWindow() { _fit = true; ApplyFit(); }
    void ApplyFit() {
      // Example: a 1336×756 viewer gives w=1280 and h=700. Then sFit is min(1.333, 1.296) = 1.296,
      // and _zoom is 1.296×0.75 = 0.972. Very small viewers (under about 76 pixels) are skipped,
      // which leaves the last zoom in place.
      double w = _scroll.ActualWidth - 56, h = _scroll.ActualHeight - 56;
      if (w <= 20 || h <= 20) return;
      double sFit = Math.Min(w / SlideRender.SlideW, h / SlideRender.SlideH);   // desired on-screen scale
      _zoom = Math.Max(0.1, sFit * 72.0 / 96.0);
      ApplyZoom();
    }
    void ApplyZoom() {
      // The Viewbox is given an explicit pixel size. Its Uniform stretch then scales the fixed
      // page to fill that size exactly.
      _box.Width = SlideRender.SlideW * Scale; _box.Height = SlideRender.SlideH * Scale;
      UpdateOverlay();
      if (ZoomChanged != null) ZoomChanged();
    }

    // ----------------------------------------------------------- rajzolás
    public void StartDraw(ShapeKind? shape, bool text = false) {
      // Text mode is only on when no shape is given, so the two drawing modes never overlap.
      CommitTextEdit();
      _drawShape = shape; _drawText = text && !shape.HasValue;
      _page.Cursor = Cursors.Cross;
      Cursor = Cursors.Cross;
    }
    public void CancelDrawMode() {
      bool was = IsDrawing;
      _drawShape = null; _drawText = false;
      _page.Cursor = null; Cursor = null;
      // DrawFinished is raised only if a drawing mode was actually cancelled, not on every call.
      if (was && DrawFinished != null) DrawFinished();
    }

    void Fire(Action a) { if (a != null) a(); }
    void RaiseSelection() { if (SelectionChanged != null) SelectionChanged(); }

    // ----------------------------------------------------- felépítés
    public void Rebuild() {
      // Visuals are rebuilt in list order, so an element's place in _slide.Elements is its
      // stacking order, with the last element on top. Elements removed from the slide are also
      // dropped from Selection.
      _bg.Children.Clear(); _layer.Children.Clear(); _vis.Clear();
      if (_slide == null) return;
      SlideRender.AddBackground(_bg, _slide, _theme);
      foreach (var el in _slide.Elements) {
        var fe = SlideRender.BuildElement(el, true, el == _editing);
        _vis[el] = fe;
        _layer.Children.Add(fe);
      }
      Selection.RemoveAll(e => !_slide.Elements.Contains(e));
      UpdateOverlay();
    }

    public void RefreshElement(SlideElement e) {
      FrameworkElement fe;
      // An element without a visual falls back to a full Rebuild. Otherwise the new visual goes
      // into the same child index, so the stacking order stays the same.
      if (!_vis.TryGetValue(e, out fe)) { Rebuild(); return; }
      int idx = _layer.Children.IndexOf(fe);
      var nf = SlideRender.BuildElement(e, true, e == _editing);
      _vis[e] = nf;
      if (idx >= 0) { _layer.Children.RemoveAt(idx); _layer.Children.Insert(idx, nf); }
      else _layer.Children.Add(nf);
    }

    void Reposition(SlideElement e) {
      FrameworkElement fe;
      if (_vis.TryGetValue(e, out fe)) {
        // Only the visual's canvas position changes. This cheaper path serves drags, nudges and
        // alignment, where the size and content stay the same.
        Canvas.SetLeft(fe, e.X); Canvas.SetTop(fe, e.Y);
      }
    }

    // ----------------------------------------------------- kijelölés
    public void SelectOnly(SlideElement e) {
      Selection.Clear();
      if (e != null) Selection.Add(e);
      UpdateOverlay(); RaiseSelection();
    }
    public void SelectAll() {
      if (_slide == null) return;
      CommitTextEdit();
      Selection.Clear();
      Selection.AddRange(_slide.Elements);
      UpdateOverlay(); RaiseSelection();
    }
    public void ClearSelection() {
      if (Selection.Count == 0) return;
      Selection.Clear(); UpdateOverlay(); RaiseSelection();
    }
    public void SelectMany(IEnumerable<SlideElement> items) {
      Selection.Clear();
      Selection.AddRange(items);
      UpdateOverlay(); RaiseSelection();
    }
    public void SelectNext(bool back) {
      if (_slide == null || _slide.Elements.Count == 0) return;
      CommitTextEdit();
      int n = _slide.Elements.Count;
      // With no selection, forward starts from index -1 and backward from index 0. Example with
      // n=3: forward gives 0, backward gives ((−1 % 3)+3) % 3 = 2, which is the last element.
      int cur = Selection.Count > 0 ? _slide.Elements.IndexOf(Selection[Selection.Count - 1]) : (back ? 0 : -1);
      // Adding n before the second modulo keeps the result non-negative, because C# % keeps the
      // sign of a negative left operand.
      cur = ((back ? cur - 1 : cur + 1) % n + n) % n;
      SelectOnly(_slide.Elements[cur]);
    }

    // ----------------------------------------------------- szerkesztések
    public void ApplyToSelection(Action<SlideElement> f) {
      if (_slide == null || Selection.Count == 0) return;
      Fire(BeforeChange);
      // Each element's visual is rebuilt right after f changes it, so the style changes show at
      // once.
      foreach (var e in Selection) { f(e); RefreshElement(e); }
      // If a text edit is open, its box takes on the new formatting too, so the text keeps
      // matching what it is being typed into.
      if (_editing != null) StyleEditBox();
      UpdateOverlay();
      Fire(AfterChange);
      RaiseSelection();
    }

    public void AddElements(List<SlideElement> items) {
      if (_slide == null || items.Count == 0) return;
      CommitTextEdit();
      Fire(BeforeChange);
      // New items go on top of the stack, and afterwards they become the whole selection.
      _slide.Elements.AddRange(items);
      Rebuild();
      Selection.Clear();
      Selection.AddRange(items);
      UpdateOverlay();
      Fire(AfterChange);
      RaiseSelection();
    }

    public void DeleteSelection() {
      if (_slide == null || Selection.Count == 0) return;
      CommitTextEdit();
      Fire(BeforeChange);
      // Elements are removed by reference. The selection is cleared before Rebuild so no stale
      // handles are drawn.
      foreach (var e in Selection) _slide.Elements.Remove(e);
      Selection.Clear();
      Rebuild();
      Fire(AfterChange);
      RaiseSelection();
    }

    public void Nudge(double dx, double dy) {
      if (Selection.Count == 0) return;
      Fire(BeforeChange);
      // Nudge does not commit an open text edit. Each call is one separate
      // BeforeChange/AfterChange pair.
      foreach (var e in Selection) { e.X += dx; e.Y += dy; Reposition(e); }
      UpdateOverlay();
      Fire(AfterChange);
    }

    // 0 elölre, 1 hátulra, 2 eggyel előrébb, 3 eggyel hátrébb
    public void Arrange(int how) {
      if (_slide == null || Selection.Count == 0) return;
      CommitTextEdit();
      Fire(BeforeChange);
      var els = _slide.Elements;
      var keep = new List<SlideElement>();
      // keep holds the selected elements in their current stacking order, so moving a group to the
      // front or back keeps their order relative to each other.
      foreach (var e in els) if (Selection.Contains(e)) keep.Add(e);
      // Example: [A*, B, C*] with how=0 becomes [B, A*, C*]. With how=1, walking keep backwards
      // puts both at the front as [A*, C*, B].
      if (how == 0) foreach (var e in keep) { els.Remove(e); els.Add(e); }
      else if (how == 1) for (int i = keep.Count - 1; i >= 0; i--) { els.Remove(keep[i]); els.Insert(0, keep[i]); }
      else if (how == 2) {   // hátulról előre, egyenként egy szinttel
        // Scanning from the top down, each selected element swaps with an unselected element
        // directly above it. Example: [A, B*, C] becomes [A, C, B*]. Adjacent selected elements
        // move as a block and never swap with each other.
        for (int i = els.Count - 2; i >= 0; i--)
          if (Selection.Contains(els[i]) && !Selection.Contains(els[i + 1])) { var t = els[i]; els[i] = els[i + 1]; els[i + 1] = t; }
      } else {               // elölről hátra
        // This is the mirror of the forward step. Scanning from the bottom up, a selected element
        // swaps with an unselected element directly below it.
        for (int i = 1; i < els.Count; i++)
          if (Selection.Contains(els[i]) && !Selection.Contains(els[i - 1])) { var t = els[i]; els[i] = els[i - 1]; els[i - 1] = t; }
      }
      Rebuild();
      Fire(AfterChange);
    }

    // 0 balra, 1 középre víz., 2 jobbra, 3 felülre, 4 középre függ., 5 alulra — a csoport határához vagy a laphoz
    public void Align(int how) {
      if (Selection.Count == 0) return;
      // A single element is aligned to the page. Several elements are aligned to their shared
      // bounding box, so aligning a group never moves it as a whole past its own outer edges.
      var bounds = Selection.Count == 1 ? new Rect(0, 0, SlideRender.SlideW, SlideRender.SlideH) : UnionOf(Selection);
      Fire(BeforeChange);
      foreach (var e in Selection) {
        switch (how) {
          case 0: e.X = bounds.Left; break;
          case 1: e.X = bounds.Left + (bounds.Width - e.W) / 2; break;
          case 2: e.X = bounds.Right - e.W; break;
          case 3: e.Y = bounds.Top; break;
          // Example for how=4: bounds Top=100, Height=400 and an element with H=100 give Y = 100 +
          // 150 = 250. Any how outside 0 to 5 leaves the positions unchanged, but the undo bracket
          // is still raised.
          case 4: e.Y = bounds.Top + (bounds.Height - e.H) / 2; break;
          case 5: e.Y = bounds.Bottom - e.H; break;
        }
        Reposition(e);
      }
      UpdateOverlay();
      Fire(AfterChange);
    }

    static Rect UnionOf(IEnumerable<SlideElement> items) {
      // Rect.Empty is the neutral starting value for Union, so an empty input gives back
      // Rect.Empty.
      Rect r = Rect.Empty;
      foreach (var e in items) r.Union(e.Bounds);
      return r;
    }

    // ------------------------------------------------- szerkesztés helyben
    // replaceWith: ha nem null, ezzel a szöveggel indul a szerkesztés (gépelésre csere)
    public void BeginTextEdit(SlideElement el, Point? at = null, string replaceWith = null) {
      CommitTextEdit();
      if (el == null || !el.HasText || _slide == null) return;
      // Editing always happens on a single selected element. Any other selection is replaced
      // first.
      if (!Selection.Contains(el) || Selection.Count != 1) {
        Selection.Clear(); Selection.Add(el); RaiseSelection();
      }
      // _editing is set before RefreshElement, so BuildElement receives the editing flag for this
      // element.
      _editing = el;
      RefreshElement(el);   // a vizuális réteg szöveg nélkül újbóli építése

      // The minimum 20×10 size keeps very thin or zero-sized text elements editable.
      _editHost = new Grid {
        Width = Math.Max(20, el.W), Height = Math.Max(10, el.H)
      };
      Canvas.SetLeft(_editHost, el.X); Canvas.SetTop(_editHost, el.Y);
      // The model stores bare \n line breaks, while the multi-line TextBox works with \r\n.
      // CommitTextEdit converts back.
      _editBox = new TextBox {
        Text = replaceWith ?? el.Text.Replace("\n", "\r\n"),
        AcceptsReturn = true, AcceptsTab = true, TextWrapping = TextWrapping.Wrap,
        Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0),
        VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, FocusVisualStyle = null
      };
      StyleEditBox();
      // Losing keyboard focus commits the edit; OnEditLostFocus has the exceptions.
      _editBox.LostKeyboardFocus += OnEditLostFocus;
      _editBox.PreviewKeyDown += delegate(object s, KeyEventArgs ke) {
        if (ke.Key == Key.Escape) {   // bezárja a szerkesztést, és marad a kijelölt szövegdoboz
          ke.Handled = true;
          var want = _editing;
          CommitTextEdit();
          // Escape commits the text and leaves the element selected. If the commit deleted an
          // empty new text box, the selection is cleared instead.
          SelectOnly(_slide != null && _slide.Elements.Contains(want) ? want : null);
          _page.Focus();
        }
      };
      _editHost.Children.Add(_editBox);
      // The edit host is added to _page, not _layer. This puts it above the element layer and
      // outside what Rebuild clears.
      _page.Children.Add(_editHost);
      UpdateOverlay();

      // fókusz késleltetve, amikor a szövegmező már a fában van
      var box = _editBox;
      // Focus and caret placement are queued at Input priority because the box must be in the tree
      // and laid out first. The check against _editBox drops the callback if this edit was
      // committed or replaced before it runs.
      Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, (Action)(delegate {
        if (box != _editBox) return;
        box.Focus();
        if (replaceWith != null) { box.CaretIndex = box.Text.Length; return; }
        if (at.HasValue) {
          box.UpdateLayout();
          // The click point is turned from page points into TextBox coordinates, then mapped to
          // the nearest character.
          var pos = _page.TranslatePoint(at.Value, box);
          int ci = box.GetCharacterIndexFromPoint(pos, true);
          if (ci >= 0 && ci < box.Text.Length) {
            var rr = box.GetRectFromCharacterIndex(ci);
            var nxt = box.GetRectFromCharacterIndex(ci, true);
            char ch = box.Text[ci];
            // rr and nxt are the leading and trailing edges of that character. A click past their
            // midpoint puts the caret after the character. Line-break characters are left alone,
            // so the caret does not jump onto the next line.
            if (ch != '\r' && ch != '\n' && pos.X > (rr.X + nxt.X) / 2) ci++;
            box.CaretIndex = ci;
          } else box.CaretIndex = box.Text.Length;
        } else box.SelectAll();
      }));
    }

    // mindig az ÉPPEN szerkesztett elem stílusát veszi át
    void StyleEditBox() {
      if (_editBox == null || _editing == null) return;
      var el = _editing;
      var pad = SlideRender.TextInsets(el);
      // The TextBox insets mirror the element's rendered text insets, with 2 taken off each
      // horizontal side but never below 0.
      _editBox.Margin = new Thickness(Math.Max(0, pad.Left - 2), pad.Top, Math.Max(0, pad.Right - 2), pad.Bottom);
      _editBox.FontFamily = SlideRender.Font(el.Font);
      _editBox.FontSize = Math.Max(1, el.Size);
      _editBox.FontWeight = el.Bold ? FontWeights.Bold : FontWeights.Normal;
      _editBox.FontStyle = el.Italic ? FontStyles.Italic : FontStyles.Normal;
      _editBox.Foreground = new SolidColorBrush(el.TextColor);
      _editBox.CaretBrush = new SolidColorBrush(el.TextColor);
      _editBox.TextAlignment = el.Align;
      // Maps the model's Top, Middle and Bottom vertical alignment onto WPF alignment. Any other
      // value ends up as Bottom.
      _editBox.VerticalAlignment =
        el.VAlign == VAlign.Top ? System.Windows.VerticalAlignment.Top :
        el.VAlign == VAlign.Middle ? System.Windows.VerticalAlignment.Center : System.Windows.VerticalAlignment.Bottom;
    }

    void OnEditLostFocus(object sender, KeyboardFocusChangedEventArgs e) {
      if (sender != _editBox) return;
      var f = e.NewFocus as System.Windows.DependencyObject;
      // A null NewFocus, such as focus leaving the window, or focus moving into a context menu or
      // menu item, keeps the edit open. Formatting from the menu can then apply to the live edit.
      if (f == null || f is ContextMenu || f is MenuItem) return;   // formázás a kontextus-menüből
      CommitTextEdit();
    }

    public void CommitTextEdit() {
      if (_editing == null) return;
      var el = _editing;
      // Line endings are normalised to \n. A lone \r is also converted, so all three line-break
      // forms end up the same.
      string txt = _editBox.Text.Replace("\r\n", "\n").Replace("\r", "\n");
      // The handler is detached before the focused box is removed from the tree. Otherwise the
      // removal could raise LostKeyboardFocus and run this commit again.
      _editBox.LostKeyboardFocus -= OnEditLostFocus;
      _page.Children.Remove(_editHost);
      // The editing state is cleared before any refresh, so the element's visual is rebuilt
      // without the editing flag and its text shows again.
      _editing = null; _editHost = null; _editBox = null;

      // A new, blank plain-text element with no role, fill or line counts as abandoned. It is
      // deleted inside its own undo bracket instead of being kept as an empty box.
      bool wasEmptyNew = el.Kind == ElementKind.Text &&
        el.Role.Length == 0 && txt.Trim().Length == 0 && el.Fill == null && el.Line == null;
      if (_slide != null && _slide.Elements.Contains(el) && wasEmptyNew) {
        Fire(BeforeChange);
        _slide.Elements.Remove(el);
        Selection.Remove(el);
        Rebuild();
        Fire(AfterChange);
        RaiseSelection();
      } else if (_slide != null && _slide.Elements.Contains(el) && txt != el.Text) {
        Fire(BeforeChange);
        el.Text = txt;
        RefreshElement(el);
        UpdateOverlay();
        Fire(AfterChange);
      } else {
        if (_vis.ContainsKey(el)) RefreshElement(el);
        UpdateOverlay();
      }
    }

    // ----------------------------------------------------- találat-vizsgálat
    static double SegDist(Point p, Point a, Point b) {
      var ab = b - a; var ap = p - a;
      double len2 = ab.LengthSquared;
      // Projects p onto segment ab and clamps t to 0..1, so points beyond either end are measured
      // to the nearest endpoint. A zero-length segment measures the distance to a.
      double t = len2 < 1e-9 ? 0 : Math.Max(0, Math.Min(1, Vector.Multiply(ap, ab) / len2));
      var q = a + ab * t;
      return (p - q).Length;
    }

    static void LineEnds(SlideElement e, out Point a, out Point b) {
      // A line is stored as its bounding box. FlipV switches it from running top-left to
      // bottom-right to running bottom-left to top-right.
      a = e.FlipV ? new Point(e.X, e.Y + e.H) : new Point(e.X, e.Y);
      b = e.FlipV ? new Point(e.X + e.W, e.Y) : new Point(e.X + e.W, e.Y + e.H);
    }

    public SlideElement HitTest(Point p) {
      if (_slide == null) return null;
      // A tolerance of 4 screen pixels is converted to points, so the clickable margin looks the
      // same at every zoom.
      double tol = 4.0 / Scale;
      // Searching from the last element down means the topmost element under the cursor wins.
      for (int i = _slide.Elements.Count - 1; i >= 0; i--) {
        var e = _slide.Elements[i];
        if (e.IsLine) {
          Point a, b; LineEnds(e, out a, out b);
          // A line is hit within half its stroke width plus the tolerance, but never within less
          // than 6 screen pixels. This keeps thin lines easy to grab.
          if (SegDist(p, a, b) <= Math.Max(6.0 / Scale, e.LineWidth / 2 + tol)) return e;
        } else {
          var r = e.Bounds; r.Inflate(tol, tol);
          if (r.Contains(p)) return e;
        }
      }
      return null;
    }

    static Point[] HandlePoints(SlideElement e) {
      // A line has two handles: index 0 is start point a and index 1 is end point b.
      if (e.IsLine) { Point a, c; LineEnds(e, out a, out c); return new[] { a, c }; }
      // Box handles run clockwise from the top-left: 0 top-left, 1 top-middle, 2 top-right, 3
      // right-middle, 4 bottom-right, 5 bottom-middle, 6 bottom-left, 7 left-middle. DoResize and
      // HandleCursor depend on these indices.
      double l = e.X, t = e.Y, r = e.X + e.W, b = e.Y + e.H;
      double mx = e.X + e.W / 2, my = e.Y + e.H / 2;
      return new[] { new Point(l, t), new Point(mx, t), new Point(r, t), new Point(r, my), new Point(r, b), new Point(mx, b), new Point(l, b), new Point(l, my) };
    }

    int HitHandle(SlideElement e, Point p) {
      var hp = HandlePoints(e);
      // The hit zone is a square reaching 7 screen pixels each way. When handles overlap on a tiny
      // element, the lowest index wins.
      double tol = 7.0 / Scale;
      for (int i = 0; i < hp.Length; i++)
        if (Math.Abs(p.X - hp[i].X) <= tol && Math.Abs(p.Y - hp[i].Y) <= tol) return i;
      return -1;
    }
    /// <summary>
    /// Any handle index other than 0, 1, 2, 4, 5 or 6 gets the horizontal resize cursor; of the
    /// valid indices, that means 3 and 7.
    /// </summary>
    static Cursor HandleCursor(SlideElement e, int h) {
      if (e.IsLine) return Cursors.Cross;
      switch (h) {
        case 0: case 4: return Cursors.SizeNWSE;
        case 2: case 6: return Cursors.SizeNESW;
        case 1: case 5: return Cursors.SizeNS;
        default: return Cursors.SizeWE;
      }
    }

    // ----------------------------------------------------- egér-logika a lapon
    static bool IsWithin(DependencyObject d, DependencyObject ancestor) {
      while (d != null) {
        if (d == ancestor) return true;
        // Non-visual nodes, such as text content elements, have no visual parent, so the walk
        // climbs the logical tree for them instead.
        d = d is Visual || d is System.Windows.Media.Media3D.Visual3D
          ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
      }
      return false;
    }
    static bool IsInScrollBar(DependencyObject d) {
      while (d != null) {
        if (d is System.Windows.Controls.Primitives.ScrollBar) return true;
        d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
      }
      return false;
    }

    /// <summary>
    /// The order of checks sets the click priority: drawing mode, then a handle of a selected
    /// element, then an element, then empty space.
    /// </summary>
    void OnDown(object sender, MouseButtonEventArgs e) {
      var src = e.OriginalSource as DependencyObject;
      // Clicks inside the open edit box are left to the TextBox, so caret placement and text
      // selection work normally.
      if (_editHost != null && IsWithin(src, _editHost)) return;   // szerkesztés saját belül
      if (IsInScrollBar(src)) return;
      if (_slide == null) return;

      Point p = e.GetPosition(_page);
      CommitTextEdit();
      _page.Focus();
      // _start is the anchor for every later movement delta, and _moved stays false until the drag
      // threshold is crossed.
      _start = p; _moved = false; _clickedText = null;
      // Ctrl and Shift both act as the toggle/add modifier.
      bool mod = (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0;

      if (IsDrawing) {
        _mode = Mode.Draw; _drawRect = new Rect(p, p); _drawEnd = p;
        _page.CaptureMouse();
        e.Handled = true; return;
      }

      // 1) a már kijelöltek fogantyúján történt kattintás: átméretezés (CSAK a kijelöltek fogantyúin!)
      foreach (var el in Selection) {
        // Only handles of elements that are already selected can start a resize. Other elements'
        // handles are not drawn, so they cannot be grabbed.
        int h = HitHandle(el, p);
        if (h >= 0) {
          // The clone is the fixed reference for the whole resize, so repeated mouse moves never
          // add up rounding errors.
          _mode = Mode.Resize; _handle = h; _resizing = el; _origEl = el.Clone();
          // a fogantyú nem ugrik az egérre: a kattintási ponthoz képesti eltérés megmarad
          var hpts = HandlePoints(_resizing);
          var anchor = hpts[h];
          _start = p;
          // Keeping the offset between the handle and the click point means the handle follows the
          // mouse without first jumping to it.
          _handleOffset = anchor - p;
          _page.CaptureMouse();
          e.Handled = true; return;
        }
      }
      // 2) elem?
      var hit = HitTest(p);
      if (hit != null) {
        // szöveges keretre kétszer: helyben szerkesztés
        if (e.ClickCount >= 2 && hit.HasText) {
          // A double-click on a text-bearing element opens editing straight away, with the caret
          // at the click point.
          BeginTextEdit(hit, p, null);
          e.Handled = true; return;
        }
        _wasSelected = Selection.Contains(hit);
        // kijelölés
        if (mod) {
          // With a modifier the hit element is toggled. Without one, an element that is already
          // selected keeps the whole selection, so a group can be dragged.
          if (_wasSelected) Selection.Remove(hit); else Selection.Add(hit);
          UpdateOverlay(); RaiseSelection();
        } else if (!_wasSelected) {
          SelectOnly(hit);
        }
        // If a toggle has just deselected the element, no drag starts and the mouse is not
        // captured.
        if (Selection.Contains(hit)) {
          _mode = Mode.Move;
          _origs.Clear();
          foreach (var el in Selection) _origs.Add(el.Bounds);
          // egyszerű kattintás a szövegdoboz belsejében: elengedéskor szöveg-szerkesztés indul
          if (!mod && hit.Kind == ElementKind.Text && Selection.Count == 1 && InTextArea(hit, p)) _clickedText = hit;
        } else _mode = Mode.None;
      } else {
        // 3) üres terület: ha Shift/Ctrl van, megtartjuk a kijelölést; marquee indul
        if (!mod) ClearSelection();
        // Clicking empty space starts a marquee. With a modifier the existing selection is kept,
        // and the marquee adds to it.
        _mode = Mode.Marquee; _marquee = new Rect(p, p);
      }
      if (_mode != Mode.None) _page.CaptureMouse();
      e.Handled = true;
    }

    // a pont a szövegdoboz belsejében van-e (a szélétől kissé beljebb)
    bool InTextArea(SlideElement e, Point p) {
      var body = e.Bounds;
      double margin = 6.0 / Scale;
      // A 6-pixel border band is removed for dragging only when the box is more than three bands
      // wide and high. Smaller boxes count as all interior.
      if (body.Width > margin * 3 && body.Height > margin * 3) body.Inflate(-margin, -margin);
      return body.Contains(p);
    }

    /// <summary>
    /// A negative product of the drag deltas means the drag went up-right or down-left, so the
    /// drawn line needs FlipV.
    /// </summary>
    bool LineFlip => (_drawEnd.X - _start.X) * (_drawEnd.Y - _start.Y) < 0;

    void OnMove(object sender, MouseEventArgs e) {
      if (_slide == null) return;
      Point p = e.GetPosition(_page);
      // With no drag in progress, a mouse move only updates the cursor shape.
      if (_mode == Mode.None) { UpdateCursor(p, e.OriginalSource as DependencyObject); return; }
      // If the button was released without this control seeing MouseUp, the next move ends the
      // drag here.
      if (e.LeftButton != MouseButtonState.Pressed) { EndDrag(p); return; }

      var d = p - _start;
      if (!_moved) {
        // A drag counts only once the mouse has moved 3 screen pixels on one axis. Until then a
        // click is still a click, and nothing changes.
        if (Math.Abs(d.X) * Scale < 3 && Math.Abs(d.Y) * Scale < 3) return;
        _moved = true;
        // The undo snapshot is taken once, on the first real movement of a move or resize. Marquee
        // and drawing change no model data during the drag.
        if (_mode == Mode.Move || _mode == Mode.Resize) Fire(BeforeChange);
      }
      bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
      bool alt = (Keyboard.Modifiers & ModifierKeys.Alt) != 0;

      switch (_mode) {
        case Mode.Move:
          DoMove(d, shift, alt);
          break;
        case Mode.Resize:
          DoResize(p + _handleOffset, shift);
          break;
        case Mode.Marquee:
          _marquee = new Rect(_start, p);
          UpdateOverlay();
          break;
        case Mode.Draw:
          Point e2 = p;
          if (shift && _drawShape != ShapeKind.Line) {
            double m = Math.Max(Math.Abs(d.X), Math.Abs(d.Y));
            // With Shift held, shapes other than lines are forced to a square along the larger
            // delta, and a zero delta counts as positive. Example: d=(30,−10) gives the corner
            // start+(30,−30).
            e2 = new Point(_start.X + Math.Sign(d.X == 0 ? 1 : d.X) * m, _start.Y + Math.Sign(d.Y == 0 ? 1 : d.Y) * m);
          }
          _drawRect = new Rect(_start, e2);
          _drawEnd = e2;
          UpdateOverlay();
          break;
      }
      e.Handled = true;
    }

    void DoMove(Vector d, bool shift, bool alt) {
      double dx = d.X, dy = d.Y;
      // With Shift held, the move is locked to whichever axis the mouse has moved farther along.
      if (shift) { if (Math.Abs(dx) > Math.Abs(dy)) dy = 0; else dx = 0; }
      Rect u = Rect.Empty;
      foreach (var b in _origs) u.Union(b);
      _guideX = double.NaN; _guideY = double.NaN;
      // Alt turns off snapping to the page guides.
      if (!alt && !u.IsEmpty) {
        // segédvonalak: amikor a kijelölt-csoport bal/középső/jobb széle egy laptengelyhez közel kerül, oda igazítjuk
        double th = 6.0 / Scale;
        double[] vs = { u.Left + u.Width / 2, u.Left, u.Right };
        double[] tv = { 480.0, 0.0, 960.0 };
        // The group centre is tested first, then its left edge, then its right edge, and only the
        // first match snaps. Example: a group at Left=3 moved by dx=−1 ends up 2 points from page
        // edge 0, so dx becomes −3 and the guide is drawn at x=0.
        for (int i = 0; i < 3; i++) if (Math.Abs(vs[i] + dx - tv[i]) < th) { dx = tv[i] - vs[i]; _guideX = tv[i]; break; }
        double[] hs = { u.Top + u.Height / 2, u.Top, u.Bottom };
        double[] th2 = { 270.0, 0.0, 540.0 };
        for (int i = 0; i < 3; i++) if (Math.Abs(hs[i] + dy - th2[i]) < th) { dy = th2[i] - hs[i]; _guideY = th2[i]; break; }
      }
      // Positions are original bounds plus the total delta, not small steps added together, so a
      // long drag never drifts.
      for (int i = 0; i < Selection.Count && i < _origs.Count; i++) {
        var e = Selection[i];
        e.X = _origs[i].X + dx; e.Y = _origs[i].Y + dy;
        Reposition(e);
      }
      UpdateOverlay();
    }

    void DoResize(Point p, bool shift) {
      var e = _resizing; var o = _origEl;
      if (e == null) return;

      // Vonal
      if (e.IsLine) {
        // The line's original endpoints are taken from the clone. Only the grabbed end follows the
        // mouse, and the other end stays fixed.
        Point a0, b0; LineEnds(o, out a0, out b0);
        Point a = a0, b = b0;
        if (_handle == 0) a = p; else b = p;
        // The new endpoints are turned back into a bounding box plus a flip flag.
        e.X = Math.Min(a.X, b.X); e.Y = Math.Min(a.Y, b.Y);
        e.W = Math.Abs(b.X - a.X); e.H = Math.Abs(b.Y - a.Y);
        Point pl = a.X <= b.X ? a : b, ph = a.X <= b.X ? b : a;
        // FlipV is set when the left endpoint is lower (larger Y) than the right one. Example:
        // a=(0,100) and b=(200,0) give a flipped line.
        e.FlipV = pl.Y > ph.Y;
        RefreshElement(e);
        UpdateOverlay();
        return;
      }

      // The edges of the original box are the starting point. Each handle moves only the edges it
      // touches.
      double nl = o.X, nt = o.Y, nr = o.X + o.W, nb = o.Y + o.H;
      // a mozgatott fogantyúkat elmozdítjuk; a többit helyen tartjuk
      switch (_handle) {
        // Left-side handles (0, 6, 7) move the left edge and stop 4 points short of the right
        // edge, so the box can never turn inside out.
        case 0: case 6: case 7: nl = Math.Min(p.X, nr - 4); break;
      }
      if (_handle == 2 || _handle == 3 || _handle == 4) nr = Math.Max(p.X, nl + 4);
      if (_handle == 0 || _handle == 1 || _handle == 2) nt = Math.Min(p.Y, nb - 4);
      if (_handle == 4 || _handle == 5 || _handle == 6) nb = Math.Max(p.Y, nt + 4);

      // Only corner handles can resize in proportion; edge handles always stretch a single
      // dimension.
      if (_handle == 0 || _handle == 2 || _handle == 4 || _handle == 6) {
        // sarok-fogantyúnál Shifttel arányos átméretezés
        if (shift || e.Kind == ElementKind.Picture) {   // képnél alapból arányos
          if (o.W > 0 && o.H > 0) {
            // The larger scale factor wins, and the opposite corner stays fixed. Example: a
            // 200×100 box dragged to 300×120 gives sc=1.5 and becomes 300×150.
            double sc = Math.Max((nr - nl) / o.W, (nb - nt) / o.H);
            double nw = o.W * sc, nh = o.H * sc;
            if (_handle == 0 || _handle == 6) nl = nr - nw; else nr = nl + nw;
            if (_handle == 0 || _handle == 2) nt = nb - nh; else nb = nt + nh;
          }
        }
      }
      // The element is always rebuilt here, because a change of size can change its rendered
      // content.
      e.X = nl; e.Y = nt; e.W = nr - nl; e.H = nb - nt;
      RefreshElement(e);
      UpdateOverlay();
    }

    void OnUp(object sender, MouseButtonEventArgs e) {
      if (_mode == Mode.None) return;
      EndDrag(e.GetPosition(_page));
      e.Handled = true;
    }

    /// <summary>
    /// Positions are not reverted. Any change made so far is kept, and its undo bracket is closed
    /// with AfterChange.
    /// </summary>
    void CancelDrag() {
      var done = _mode;
      _mode = Mode.None; _marquee = Rect.Empty; _drawRect = Rect.Empty;
      _guideX = double.NaN; _guideY = double.NaN;
      if (_moved && (done == Mode.Move || done == Mode.Resize)) Fire(AfterChange);
      _moved = false;
      UpdateOverlay();
    }

    void EndDrag(Point p) {
      var done = _mode;
      bool moved = _moved;
      // _mode is cleared before the capture is released. The LostMouseCapture handler sees
      // Mode.None and does not run CancelDrag as well.
      _mode = Mode.None;
      _moved = false;
      _guideX = double.NaN; _guideY = double.NaN;
      if (_page.IsMouseCaptured) _page.ReleaseMouseCapture();
      if (done == Mode.Move || done == Mode.Resize) {
        // A move that never crossed the threshold and began on text in a lone selected text box
        // starts text editing instead.
        if (moved) Fire(AfterChange);
        else if (done == Mode.Move && _clickedText != null) BeginTextEdit(_clickedText, p, null);
      } else if (done == Mode.Marquee) {
        var r = _marquee;
        _marquee = Rect.Empty;
        // Only a marquee that was actually dragged changes the selection, so a plain click on
        // empty space just clears the selection.
        if (moved && _slide != null) {
          bool mod = (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0;
          if (!mod) Selection.Clear();
          // Only elements lying completely inside the marquee are selected. Ones it merely touches
          // are left out.
          foreach (var el in _slide.Elements)
            if (r.Contains(el.Bounds) && !Selection.Contains(el)) Selection.Add(el);
          RaiseSelection();
        }
      } else if (done == Mode.Draw) {
        var dr = _drawRect;
        _drawRect = Rect.Empty;
        FinishDraw(dr, moved);
      }
      _clickedText = null;
      UpdateOverlay();
    }

    void FinishDraw(Rect r, bool dragged) {
      var shape = _drawShape; bool text = _drawText;
      _drawShape = null; _drawText = false;
      _page.Cursor = null; Cursor = null;
      // Drawing mode ends even if there is no slide or theme, in which case nothing is created.
      if (_slide == null || _theme == null) return;

      SlideElement el;
      if (shape.HasValue) {
        // A click, or a drag under 4 points on both axes, makes a default-sized shape: 160×120, or
        // 200 wide for a line and 80 high for an arrow. The clicked point is its top-left corner.
        if (!dragged || (r.Width < 4 && r.Height < 4)) r = new Rect(r.X, r.Y, shape == ShapeKind.Line ? 200 : 160, shape == ShapeKind.Arrow ? 80 : 120);
        el = Layouts.NewShape(shape.Value, _theme, r);
        if (shape == ShapeKind.Line && dragged) el.FlipV = LineFlip;
      } else {
        // A text box narrower than 20 points gets the default size of 300×40.
        if (!dragged || r.Width < 20) r = new Rect(r.X, r.Y, 300, 40);
        el = Layouts.NewTextBox(_theme, r);
      }
      // AddElements handles the undo bracket, and the new element becomes the only selection.
      AddElements(new List<SlideElement> { el });
      if (DrawFinished != null) DrawFinished();
      // A new text box opens in edit mode with empty content. If it is left blank and passes
      // CommitTextEdit's empty-new test, it is removed again.
      if (text || !shape.HasValue) BeginTextEdit(el, null, "");
    }

    // ----------------------------------------------------- kurzor & rajzolás
    void UpdateCursor(Point p, DependencyObject src) {
      // The cursor checks follow the same order of priority as OnDown, so the cursor shows what a
      // click would do.
      if (IsDrawing) { _page.Cursor = Cursors.Cross; return; }
      if (_editHost != null && IsWithin(src, _editHost)) return;
      foreach (var e in Selection) {
        int h = HitHandle(e, p);
        if (h >= 0) { Cursor = HandleCursor(e, h); return; }
      }
      var hit = HitTest(p);
      if (hit == null) { Cursor = null; return; }
      // Inside a text box's interior the cursor is an I-beam, because a click there opens editing.
      // The border band shows the move cursor.
      if (hit.Kind == ElementKind.Text) Cursor = InTextArea(hit, p) ? Cursors.IBeam : Cursors.SizeAll;
      else Cursor = Cursors.SizeAll;
    }

    void OnRightDown(object sender, MouseButtonEventArgs e) {
      var src = e.OriginalSource as DependencyObject;
      if (_editHost != null && IsWithin(src, _editHost)) return;
      if (_slide == null || IsInScrollBar(src)) return;
      Point p = e.GetPosition(_page);
      CommitTextEdit();
      _page.Focus();
      var hit = HitTest(p);
      if (hit == null) { ClearSelection(); return; }
      // A right-click on an element that is already selected keeps a multi-selection, so the
      // context menu can act on the whole group.
      if (!Selection.Contains(hit)) SelectOnly(hit);
    }

    void OnRightUp(object sender, MouseButtonEventArgs e) {
      if (_editHost != null && IsWithin(e.OriginalSource as DependencyObject, _editHost)) return;
      if (IsInScrollBar(e.OriginalSource as DependencyObject)) return;
      // This uses the bubbling event, so a handler lower in the tree can stop the request. The
      // point is given in page coordinates.
      if (ContextRequested != null) { ContextRequested(e.GetPosition(_page)); e.Handled = true; }
    }

    void OnWheel(object sender, MouseWheelEventArgs e) {
      if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
      // The zoom-out factor is 1/1.1, so one notch in and one notch out give back the same zoom.
      // Without Ctrl the wheel event is left to the ScrollViewer.
      SetZoom(_zoom * (e.Delta > 0 ? 1.1 : 0.9090909090909091));
      e.Handled = true;
    }

    // ----------------------------------------------------- segédvonalak és fogantyúk
    public void UpdateOverlay() {
      // The overlay is rebuilt from scratch on every call from the current selection, guides,
      // marquee and draw state.
      _overlay.Children.Clear();
      if (_slide == null) return;
      // Sizes are divided by Scale so lines stay 1 pixel and handles 9 pixels on screen. Example:
      // at zoom 0.5, Scale is 0.667, so th is 1.5 points.
      double s = Scale, th = 1.0 / s, hs = 9.0 / s;
      // szelekció-fogantyúk
      foreach (var e in Selection) {
        if (!e.IsLine) {
          var r = new Rectangle { Width = Math.Max(0, e.W), Height = Math.Max(0, e.H), Stroke = SelBrush, StrokeThickness = th };
          // The element being edited gets a dashed outline instead of a solid one.
          if (e == _editing) r.StrokeDashArray = new DoubleCollection(new double[] { 4, 3 });
          Canvas.SetLeft(r, e.X); Canvas.SetTop(r, e.Y);
          _overlay.Children.Add(r);
        }
        // Lines get only their two end handles and no box outline.
        foreach (var hp in HandlePoints(e)) {
          var el = new System.Windows.Shapes.Ellipse { Width = hs, Height = hs, Fill = HandleFill, Stroke = SelBrush, StrokeThickness = th };
          Canvas.SetLeft(el, hp.X - hs / 2); Canvas.SetTop(el, hp.Y - hs / 2);
          _overlay.Children.Add(el);
        }
      }
      // Guides run from −2000 to 2000, well past the page in both directions, so they read as
      // lines that cross the whole page.
      if (!double.IsNaN(_guideX)) AddGuide(_guideX, -2000, _guideX, 2000, th);
      if (!double.IsNaN(_guideY)) AddGuide(-2000, _guideY, 2000, _guideY, th);
      // marquee
      if (!_marquee.IsEmpty && _mode == Mode.Marquee) {
        var r = new Rectangle { Width = _marquee.Width, Height = _marquee.Height, Stroke = Dratazo.Common.Theme.B("#6B6B6B"), StrokeThickness = th, Fill = new SolidColorBrush(Color.FromArgb(30, 0x40, 0x40, 0x40)) };
        Canvas.SetLeft(r, _marquee.X); Canvas.SetTop(r, _marquee.Y);
        _overlay.Children.Add(r);
      }
      // rajz sablon
      if (!_drawRect.IsEmpty && _mode == Mode.Draw) {
        var p = new System.Windows.Shapes.Path { Stroke = SelBrush, StrokeThickness = th, StrokeDashArray = new DoubleCollection(new double[] { 4, 3 }) };
        // A text box preview is drawn as a rectangle. A line preview uses the same flip test that
        // FinishDraw will apply.
        if (_drawShape.HasValue) p.Data = SlideRender.ShapeGeometry(_drawShape.Value, _drawRect.Width, _drawRect.Height, _drawShape == ShapeKind.Line && LineFlip);
        else p.Data = SlideRender.ShapeGeometry(ShapeKind.Rectangle, _drawRect.Width, _drawRect.Height, false);
        Canvas.SetLeft(p, _drawRect.X); Canvas.SetTop(p, _drawRect.Y);
        _overlay.Children.Add(p);
      }
    }

    /// <summary>
    /// A guide uses the pink guide brush and a longer dash pattern than the draw preview.
    /// </summary>
    void AddGuide(double x1, double y1, double x2, double y2, double th) {
      var l = new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = GuideBrush, StrokeThickness = th, StrokeDashArray = new DoubleCollection(new double[] { 5, 4 }) };
      _overlay.Children.Add(l);
    }
  }
}
