/*
 * Shows every page of the host's document as a tile in a wrapping, scrollable grid, under a
 * toolbar whose buttons hand the selected pages, or an insert position, to the host window, which
 * does the actual editing. Selection is one shared list that mouse, keyboard and context-menu
 * handlers all change, and RefreshSelection repaints every tile from it. Tiles are only created in
 * Rebuild, which reads the host document afresh and can slide surviving tiles from their old
 * places. A drag starts in a tile's MouseMove, DragTo tracks the drop slot and draws a marker on
 * an overlay canvas, and EndDrag passes the dragged pages and that slot to the host's MovePages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Dratazo.Common;

namespace Dratazo.PDF
{
    // Every page of the document in one wrapping grid. Drag to reorder,
    // Ctrl/Shift to select several, and the page tools sit in one row.
    public class OrganiseView : Grid
    {
        readonly PdfWindow _host;
        readonly ScrollViewer _scroll = new ScrollViewer();
        readonly WrapPanel _wrap = new WrapPanel();
        readonly Canvas _overlay = new Canvas();
        readonly Border _marker = new Border();
        readonly TextBlock _count;
        /// <summary>
        /// Tiles in document order as of the last Rebuild; each tile's Tag is its PageItem, which
        /// selection, drag and animation code read back.
        /// </summary>
        readonly List<Border> _tiles = new List<Border>();
        /// <summary>
        /// Kept in click order, not document order; Targets restores document order.
        /// </summary>
        public readonly List<PageItem> Selection = new List<PageItem>();
        /// <summary>
        /// Set by a Control-click or a plain click on an unselected page; a Shift-click selects the
        /// range between it and the clicked page without moving it.
        /// </summary>
        PageItem _anchor;
        const double Box = 150;

        bool _dragging;
        Border _ghost;
        List<PageItem> _dragPages;
        /// <summary>
        /// Slot in the tile sequence where the dragged pages should land, from 0 to the tile count;
        /// -1 means no slot has been chosen yet.
        /// </summary>
        int _dropIndex = -1;

        public OrganiseView(PdfWindow host)
        {
            _host = host;
            var p = Theme.Current;
            Background = Theme.B(p.Canvas);

            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Row 0 holds the toolbar at its natural height, and row 1 gives all remaining height
            // to the scroll viewer and the overlay stacked on it.
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // ---- toolbar
            var bar = new Border { Background = Theme.B(p.Window), BorderBrush = Theme.B(p.Border),
                BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(18, 10, 14, 10) };
            var dock = new DockPanel();

            var done = new Button { Content = "Done", Padding = new Thickness(18, 6, 18, 6) };
            done.Style = (Style)Application.Current.FindResource("AccentButton");
            done.Click += (s, e) => _host.CloseOrganise();
            // Done and the heading are docked before the tools panel is added, so the tools, as
            // the last child, fill whatever width remains between them.
            DockPanel.SetDock(done, Dock.Right);
            dock.Children.Add(done);

            var left = new StackPanel { Margin = new Thickness(0, 0, 24, 0), VerticalAlignment = VerticalAlignment.Center };
            left.Children.Add(Theme.Heading("Organise pages", 20));
            _count = Theme.Text("", 11.5, Theme.B(p.SubText));
            left.Children.Add(_count);
            DockPanel.SetDock(left, Dock.Left);
            dock.Children.Add(left);

            var tools = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
            // Each callback calls Targets or InsertIndex when clicked, so tools act on the
            // selection at that moment; with nothing selected they pass an empty list.
            tools.Children.Add(Tool("rotateleft", "Rotate left", () => _host.RotatePages(Targets(), -90)));
            tools.Children.Add(Tool("rotate", "Rotate right", () => _host.RotatePages(Targets(), 90)));
            tools.Children.Add(Tool("trash", "Delete", () => _host.DeletePages(Targets())));
            tools.Children.Add(Sep());
            tools.Children.Add(Tool("blank", "Blank page", () => _host.InsertBlank(InsertIndex())));
            tools.Children.Add(Tool("insert", "Insert from PDF", () => _host.InsertFromFile(InsertIndex())));
            tools.Children.Add(Sep());
            tools.Children.Add(Tool("extract", "Extract", () => _host.ExtractPages(Targets())));
            tools.Children.Add(Tool("split", "Split", () => _host.SplitDialog()));
            tools.Children.Add(Tool("combine", "Combine files", () => _host.CombineFiles()));
            dock.Children.Add(tools);

            bar.Child = dock;
            Children.Add(bar);

            // ---- pages
            _wrap.Margin = new Thickness(26, 22, 26, 40);
            _scroll.Content = _wrap;
            _scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            // Without horizontal scrolling the wrap panel is given the viewport width, so tiles
            // wrap into rows instead of running in one line.
            _scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            // The scroll viewer is the focus target for the shortcuts below; tiles focus it on
            // press, and the empty focus style hides the dashed focus rectangle.
            _scroll.Focusable = true;
            _scroll.FocusVisualStyle = null;
            Grid.SetRow(_scroll, 1); Children.Add(_scroll);

            _overlay.IsHitTestVisible = false;
            Grid.SetRow(_overlay, 1); Children.Add(_overlay);
            _marker.Width = 3; _marker.CornerRadius = new CornerRadius(2);
            _marker.Background = Theme.B(p.Accent);
            _marker.Visibility = Visibility.Collapsed;
            _overlay.Children.Add(_marker);

            _scroll.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Delete) { _host.DeletePages(Targets()); e.Handled = true; }
                else if (e.Key == Key.A && Keyboard.Modifiers == ModifierKeys.Control)
                { Selection.Clear(); Selection.AddRange(_host.Doc.Pages); RefreshSelection(); e.Handled = true; }
                else if (e.Key == Key.Escape) { _host.CloseOrganise(); e.Handled = true; }
            };
            // Registered to fire even for handled events, but it only clears the selection when
            // the original source is the scroll viewer itself, not a tile or its content.
            _scroll.AddHandler(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventHandler((s, e) =>
            { if (e.OriginalSource == _scroll) { Selection.Clear(); RefreshSelection(); } }), true);
        }

        Button Tool(string icon, string label, Action a)
        {
            // Buttons are not focusable, so clicking a tool leaves focus on the scroll viewer and
            // the keyboard shortcuts keep working.
            var b = new Button { Padding = new Thickness(9, 5, 11, 5), Margin = new Thickness(0, 0, 2, 0), Focusable = false, ToolTip = label };
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            sp.Children.Add(Icons.Make(icon, 15));
            var t = Theme.Text(label, 12);
            t.Margin = new Thickness(7, 0, 0, 0);
            sp.Children.Add(t);
            b.Content = sp;
            b.Click += (s, e) => a();
            return b;
        }

        static UIElement Sep()
        {
            return new Border { Width = 1, Height = 20, Background = Theme.B(Theme.Current.Border),
                Margin = new Thickness(6, 0, 8, 0) };
        }

        // The selection, in document order.
        List<PageItem> Targets()
        {
            // Filtering the page list instead of copying Selection yields document order:
            // selecting page 5 then page 2 gives [2, 5].
            return Selection.Count > 0 ? _host.Doc.Pages.Where(p => Selection.Contains(p)).ToList()
                                       : new List<PageItem>();
        }

        /// <summary>
        /// With no selection this appends at the end; otherwise it returns the slot after the
        /// highest selected index, e.g. selected indices 1 and 4 give 5.
        /// </summary>
        int InsertIndex()
        {
            if (Selection.Count == 0) return _host.Doc.Pages.Count;
            var last = -1;
            foreach (var p in Selection) last = Math.Max(last, _host.Doc.Pages.IndexOf(p));
            return last + 1;
        }

        // Rebuild the grid. When animating, capture where every page was first and
        // slide each one to its new place, so deleting a page visibly closes the gap.
        public void Rebuild(bool animate)
        {
            // Positions, relative to the wrap panel, of tiles already laid out, keyed by page and
            // captured before the old tiles are cleared.
            var before = new Dictionary<PageItem, Point>();
            if (animate)
            {
                foreach (var t in _tiles)
                    if (t.IsLoaded) before[(PageItem)t.Tag] = t.TranslatePoint(new Point(0, 0), _wrap);
            }

            _wrap.Children.Clear();
            _tiles.Clear();
            var doc = _host.Doc;
            if (doc == null) return;
            // Drops selected pages that are no longer in the document, so Targets and the
            // highlight never refer to removed pages.
            Selection.RemoveAll(p => !doc.Pages.Contains(p));

            for (int i = 0; i < doc.Pages.Count; i++)
            {
                var t = MakeTile(doc.Pages[i], i);
                _tiles.Add(t);
                _wrap.Children.Add(t);
            }

            // Gives "1 page" for a single page and "3 pages" for three.
            _count.Text = doc.Pages.Count + " page" + (doc.Pages.Count == 1 ? "" : "s") + "  ·  drag to reorder, Ctrl/Shift to select several";
            RefreshSelection();

            if (!animate)
            {
                int n = 0;
                // Only the first 40 tiles get the entrance animation, its last argument growing by
                // 18 per tile; later tiles appear at once.
                foreach (var t in _tiles) { if (n < 40) Anim.SlideIn(t, 0, 14, 260, 18 * n); n++; }
                return;
            }
            // At Loaded priority the new tiles have been laid out, so TranslatePoint gives their
            // new places; a tile that was at (190, 0) and is now at (0, 0) starts offset 190 right
            // and slides back to zero.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                foreach (Border t in _tiles)
                {
                    var page = (PageItem)t.Tag;
                    Point was;
                    // Pages without a recorded position are new, so they pop in instead of
                    // sliding; moves under half a unit are skipped.
                    if (!before.TryGetValue(page, out was)) { Anim.PopIn(t); continue; }
                    var now = t.TranslatePoint(new Point(0, 0), _wrap);
                    var d = was - now;
                    if (d.Length < 0.5) continue;
                    var tt = Anim.Translate(t);
                    tt.BeginAnimation(TranslateTransform.XProperty, Anim.FromTo(d.X, 0, 260));
                    tt.BeginAnimation(TranslateTransform.YProperty, Anim.FromTo(d.Y, 0, 260));
                }
            }));
        }

        Border MakeTile(PageItem page, int index)
        {
            var p = Theme.Current;
            var tile = new Border
            {
                Width = 176, Margin = new Thickness(0, 0, 14, 16), Padding = new Thickness(12, 12, 12, 8),
                CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1.5),
                BorderBrush = Brushes.Transparent, Background = Brushes.Transparent,
                Cursor = Cursors.Hand, Tag = page
            };
            var col = new StackPanel();

            var box = new Grid { Width = Box, Height = Box };
            var thumb = new PageThumb(page, Box, _host.Thumbs)
            { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            thumb.Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 8, ShadowDepth = 1.5, Opacity = 0.35 };
            box.Children.Add(thumb);
            col.Children.Add(box);

            var bar = new DockPanel { Margin = new Thickness(2, 8, 2, 0) };
            // The rotation label shows only for pages rotated away from zero.
            if (page.Rotation != 0)
            {
                var rot = Theme.Text(page.Rotation + "°", 11, Theme.B(p.SubText));
                DockPanel.SetDock(rot, Dock.Right);
                bar.Children.Add(rot);
            }
            // Blank pages read "Blank", pages taken from another file show its name and one-based
            // page (Index 2 gives "p.3"), and main-document pages get no label.
            var src = page.Blank ? "Blank"
                    : !ReferenceEquals(page.Src, _host.Doc.Main) ? System.IO.Path.GetFileNameWithoutExtension(page.Src.Name) + " p." + (page.Index + 1)
                    : "";
            if (src.Length > 0)
            {
                var s = Theme.Text(src, 10.5, Theme.B(p.SubText));
                s.TextTrimming = TextTrimming.CharacterEllipsis;
                s.MaxWidth = 100;
                s.Margin = new Thickness(8, 0, 0, 0);
                DockPanel.SetDock(s, Dock.Right);
                bar.Children.Add(s);
            }
            var num = Theme.Text((index + 1).ToString(), 12.5, Theme.B(p.Text));
            num.FontWeight = FontWeights.SemiBold;
            bar.Children.Add(num);
            col.Children.Add(bar);
            tile.Child = col;

            // Press state belongs to this tile alone and is captured by its handlers, so a move
            // only drags when the press began on this tile.
            Point downAt = new Point();
            bool down = false;
            tile.MouseLeftButtonDown += (s, e) =>
            {
                _scroll.Focus();
                down = true;
                downAt = e.GetPosition(this);
                // A double-click opens the page at its current position in the document and leaves
                // the organiser.
                if (e.ClickCount == 2)
                { _host.CloseOrganise(); _host.Viewer.GoToPage(_host.Doc.Pages.IndexOf(page), false); e.Handled = true; return; }
                if (Keyboard.Modifiers == ModifierKeys.Control)
                { if (!Selection.Remove(page)) Selection.Add(page); _anchor = page; }
                else if (Keyboard.Modifiers == ModifierKeys.Shift && _anchor != null)
                {
                    // The range works in either direction: anchor index 6 and clicked index 2
                    // select 2 through 6. If the anchor was removed its index is -1, and the guard
                    // skips it, so 0 through the clicked page is selected.
                    int a = _host.Doc.Pages.IndexOf(_anchor), b = _host.Doc.Pages.IndexOf(page);
                    Selection.Clear();
                    for (int i = Math.Min(a, b); i <= Math.Max(a, b); i++) if (i >= 0) Selection.Add(_host.Doc.Pages[i]);
                }
                else if (!Selection.Contains(page)) { Selection.Clear(); Selection.Add(page); _anchor = page; }
                RefreshSelection();
                // Capturing the mouse keeps move and release events coming to this tile while the
                // pointer passes over other tiles or leaves the grid.
                tile.CaptureMouse();
                e.Handled = true;
            };
            tile.MouseMove += (s, e) =>
            {
                if (!down || e.LeftButton != MouseButtonState.Pressed) return;
                var pos = e.GetPosition(this);
                // The drag starts only after the pointer moves more than 6 units from the press
                // point, so a shaky click stays a click.
                if (!_dragging && (pos - downAt).Length > 6) StartDrag(tile, page);
                if (_dragging) DragTo(e);
            };
            tile.MouseLeftButtonUp += (s, e) =>
            {
                down = false;
                tile.ReleaseMouseCapture();
                if (_dragging) { EndDrag(); e.Handled = true; return; }
                // A plain click on an already-selected page collapses the selection.
                if (Keyboard.Modifiers == ModifierKeys.None && Selection.Count > 1)
                { Selection.Clear(); Selection.Add(page); _anchor = page; RefreshSelection(); }
            };
            tile.MouseRightButtonUp += (s, e) =>
            {
                // Right-clicking an unselected page makes it the only target of the menu, while
                // right-clicking inside a selection keeps the whole selection.
                if (!Selection.Contains(page)) { Selection.Clear(); Selection.Add(page); RefreshSelection(); }
                var menu = new ContextMenu();
                menu.Items.Add(Menus.Item("Open this page", () => { _host.CloseOrganise(); _host.Viewer.GoToPage(_host.Doc.Pages.IndexOf(page), false); }));
                menu.Items.Add(Menus.Item("\uE7AD", "Rotate right", () => _host.RotatePages(Targets(), 90)));
                menu.Items.Add(Menus.Item("Rotate left", () => _host.RotatePages(Targets(), -90)));
                menu.Items.Add(Menus.Item("\uE710", "Insert blank page after", () => _host.InsertBlank(_host.Doc.Pages.IndexOf(page) + 1)));
                menu.Items.Add(Menus.Item("\uEDE1", "Extract selected…", () => _host.ExtractPages(Targets())));
                menu.Items.Add(new Separator());
                menu.Items.Add(Menus.Item("\uE74D", "Delete", () => _host.DeletePages(Targets())));
                menu.IsOpen = true; e.Handled = true;
            };

            // Hover tint applies only to unselected tiles so it never hides the selection
            // highlight.
            tile.MouseEnter += (s, e) => { if (!Selection.Contains(page)) tile.Background = Theme.B(Color.FromArgb(18, 255, 255, 255)); };
            tile.MouseLeave += (s, e) => { if (!Selection.Contains(page)) tile.Background = Brushes.Transparent; };
            return tile;
        }

        public void RefreshSelection()
        {
            var p = Theme.Current;
            foreach (Border t in _tiles)
            {
                bool on = Selection.Contains((PageItem)t.Tag);
                t.BorderBrush = on ? Theme.B(p.Accent) : Brushes.Transparent;
                // Selected tiles get an accent border and an accent fill at alpha 34 of 255.
                t.Background = on ? Theme.B(Color.FromArgb(34, p.Accent.R, p.Accent.G, p.Accent.B)) : Brushes.Transparent;
            }
        }

        public void FocusGrid() { _scroll.Focus(); }

        // ------------------------------------------------------------- drag

        void StartDrag(Border tile, PageItem page)
        {
            _dragging = true;
            // A Control-click can toggle the pressed page off just before dragging, so it is
            // selected again here to be part of what moves.
            if (!Selection.Contains(page)) { Selection.Clear(); Selection.Add(page); RefreshSelection(); }
            // The pages to move are fixed at drag start in document order, and their tiles dim to
            // 0.35 opacity.
            _dragPages = Targets();
            foreach (Border t in _tiles)
                if (_dragPages.Contains((PageItem)t.Tag))
                    t.BeginAnimation(OpacityProperty, Anim.To(0.35));

            _ghost = new Border
            {
                Width = 90, Height = 110, CornerRadius = new CornerRadius(6),
                Background = Theme.B(Color.FromArgb(230, 255, 255, 255)),
                BorderBrush = Theme.B(Theme.Current.Accent), BorderThickness = new Thickness(2),
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 16, ShadowDepth = 4, Opacity = 0.4 },
            };
            // The ghost reads "Page 4" for one page or "3 pages" for several.
            var n = Theme.Text(_dragPages.Count == 1 ? "Page " + (_host.Doc.Pages.IndexOf(_dragPages[0]) + 1)
                                                     : _dragPages.Count + " pages", 13, Theme.B(Theme.Ink));
            n.HorizontalAlignment = HorizontalAlignment.Center;
            n.FontWeight = FontWeights.SemiBold;
            _ghost.Child = n;
            _overlay.Children.Add(_ghost);
            Anim.PopIn(_ghost, 160);
        }

        void DragTo(MouseEventArgs e)
        {
            var pos = e.GetPosition(_overlay);
            Canvas.SetLeft(_ghost, pos.X + 10);
            Canvas.SetTop(_ghost, pos.Y + 10);

            // Insert next to the nearest tile, left or right of it
            // by which half of the tile the cursor is over.
            var cur = e.GetPosition(_wrap);
            int best = -1; double bestDist = double.MaxValue; bool after = false;
            for (int i = 0; i < _tiles.Count; i++)
            {
                var t = _tiles[i];
                var p = t.TranslatePoint(new Point(0, 0), _wrap);
                var r = new Rect(p, new Size(t.ActualWidth, t.ActualHeight));
                // Per-axis distance outside the tile rectangle is zero inside it; vertical
                // distance counts three times, so a tile 30 units away in the same row (30) beats
                // one 15 units below (45).
                double dx = cur.X < r.Left ? r.Left - cur.X : cur.X > r.Right ? cur.X - r.Right : 0;
                double dy = cur.Y < r.Top ? r.Top - cur.Y : cur.Y > r.Bottom ? cur.Y - r.Bottom : 0;
                double d = dx + dy * 3;
                if (d < bestDist) { bestDist = d; best = i; after = cur.X > r.Left + r.Width / 2; }
            }
            if (best < 0) return;

            // Tile positions equal page indices because tiles were built in document order; the
            // marker sits 5 units right of the tile or 9 units left of it.
            _dropIndex = best + (after ? 1 : 0);
            var tile = _tiles[best];
            var tp = tile.TranslatePoint(new Point(after ? tile.ActualWidth + 5 : -9, 0), _overlay);
            _marker.Height = tile.ActualHeight;
            _marker.Visibility = Visibility.Visible;
            Canvas.SetLeft(_marker, tp.X);
            Canvas.SetTop(_marker, tp.Y);

            // Scroll when the cursor nears the top or bottom edge.
            var sp = e.GetPosition(_scroll);
            // Scrolls 12 units per mouse move while within 40 units of an edge, so scrolling only
            // continues while the mouse keeps moving.
            if (sp.Y < 40) _scroll.ScrollToVerticalOffset(_scroll.VerticalOffset - 12);
            else if (sp.Y > _scroll.ActualHeight - 40) _scroll.ScrollToVerticalOffset(_scroll.VerticalOffset + 12);
        }

        void EndDrag()
        {
            _dragging = false;
            _marker.Visibility = Visibility.Collapsed;
            if (_ghost != null)
            {
                var g = _ghost; _ghost = null;
                // The ghost is removed from the overlay only after its fade finishes, and the
                // field is cleared first so a new drag cannot reuse it.
                Anim.FadeOut(g, 120, () => _overlay.Children.Remove(g));
            }
            foreach (Border t in _tiles) t.BeginAnimation(OpacityProperty, Anim.To(1, 160));
            // Pages only move if a slot was chosen during the drag; both fields are then reset for
            // the next drag.
            if (_dropIndex >= 0 && _dragPages != null && _dragPages.Count > 0)
                _host.MovePages(_dragPages, _dropIndex);
            _dropIndex = -1;
            _dragPages = null;
        }
    }
}
