/*
 * Two side-panel cards for a layout editor: PagesCard shows master tiles and page thumbnails
 * grouped by spread, and SwatchesCard shows the document's swatches split into brand and document
 * groups. Both cards rebuild all of their child elements from W.Doc whenever Refresh runs. Every
 * edit (navigate, reorder, apply master, apply swatch) is passed to a LayoutWindow method rather
 * than changed here. PagesCard rebuilds two parallel lists of thumbnails and page indexes on each
 * Refresh, and its drag-to-reorder hit-testing depends on those lists. Callers can use Later to
 * debounce a rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Dratazo.Layout
{
    // ================================================================= PAGES
    public class PagesCard : Card
    {
        readonly LayoutWindow W;
        readonly WrapPanel _masters = new WrapPanel();
        readonly WrapPanel _pages = new WrapPanel();
        /// <summary>
        /// Parallel to _thumbIndex: entry k is a page thumbnail and _thumbIndex[k] is the page it
        /// shows, both in spread order, so hit-tests can map an element back to a page index.
        /// </summary>
        readonly List<FrameworkElement> _thumbs = new List<FrameworkElement>();
        readonly List<int> _thumbIndex = new List<int>();
        /// <summary>
        /// Debounce timer: Later restarts it on every call, so a burst of calls gives one Refresh
        /// 260 ms after the last call.
        /// </summary>
        readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(260) };
        Point _dragStart;
        bool _dragging;
        /// <summary>
        /// -1 means no press is in progress; otherwise it holds the pressed page, and every thumb's
        /// move and up handlers ignore events unless it matches their own page.
        /// </summary>
        int _dragFrom = -1;
        Border _insertMark;
        /// <summary>
        /// Stays -1 until the first Refresh, so the first build never counts as a page being added
        /// and plays no pop-in animation.
        /// </summary>
        int _prevCount = -1;

        public PagesCard(LayoutWindow w) : base("Pages", true)
        {
            W = w;
            HeadButton("\uE710", "Add page after the current one", () => W.AddPages(1));
            // The tick stops the timer first, so each Later produces a single Refresh rather than
            // a repeating one.
            _timer.Tick += (s, e) => { _timer.Stop(); Refresh(); };

            Body.Children.Add(UI.Label("Masters"));
            Body.Children.Add(_masters);

            var hdr = new DockPanel();
            hdr.Children.Add(UI.Label("Pages"));
            Body.Children.Add(hdr);
            var grid = new Grid();
            grid.Children.Add(_pages);
            // The mark shares the grid cell with _pages and is aligned top-left, so its Margin
            // works as a position in _pages coordinates. It is not hit-testable, so it never takes
            // mouse events from the thumbs while a drag is in progress.
            _insertMark = new Border { Width = 3, Background = Common.Theme.B(Common.Theme.Current.Accent), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Visibility = Visibility.Collapsed, IsHitTestVisible = false, CornerRadius = new CornerRadius(1.5) };
            grid.Children.Add(_insertMark);
            Body.Children.Add(grid);

            var row = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            row.Children.Add(UI.Small("\uE8C8", null, "Duplicate page", () => W.DuplicatePage()));
            row.Children.Add(UI.Small("\uE74D", null, "Delete page", () => W.DeletePage()));
            row.Children.Add(UI.Small("\uE710", "Master", "New master", () => W.NewMaster()));
            Body.Children.Add(row);
        }

        public void Later() { _timer.Stop(); _timer.Start(); }

        public void Refresh()
        {
            var doc = W.Doc; var t = Common.Theme.Current;
            // Thumbnail size follows page shape: landscape pages are 50 wide in facing mode or 60
            // otherwise, and portrait pages are 40 wide. Height keeps the aspect ratio and is
            // capped at 64, for example 100×200 gives th 80, which is clamped to 64 and then tw
            // becomes 32.
            double tw = doc.PageW >= doc.PageH ? (doc.Facing ? 50 : 60) : 40;
            double th = tw * doc.PageH / doc.PageW;
            if (th > 64) { th = 64; tw = th * doc.PageW / doc.PageH; }
            _masters.Children.Clear();
            // Master tiles are drawn at 70% of the page thumbnail size, and the first tile (null)
            // stands for no master.
            _masters.Children.Add(MasterTile(null, tw * .7, th * .7));
            foreach (var m in doc.Masters) _masters.Children.Add(MasterTile(m, tw * .7, th * .7));

            _pages.Children.Clear(); _thumbs.Clear(); _thumbIndex.Clear();
            var spreads = doc.Spreads();
            foreach (var sp in spreads)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 14, 10) };
                // In facing mode a spread holding only page 0 is shifted right by one thumbnail
                // width (tw plus its 4 of border) so it sits where a right-hand page would.
                if (doc.Facing && sp.Count == 1 && sp[0] == 0) row.Margin = new Thickness(tw + 4, 0, 14, 10);
                foreach (int i in sp)
                {
                    var thumb = PageThumb(i, tw, th);
                    row.Children.Add(thumb);
                    _thumbs.Add(thumb); _thumbIndex.Add(i);
                }
                _pages.Children.Add(row);
            }
            // pop in newly added page
            if (_prevCount >= 0 && doc.Pages.Count > _prevCount && _thumbs.Count > 0)
            {
                for (int k = 0; k < _thumbs.Count; k++)
                    if (_thumbIndex[k] == W.CurrentPage) Common.Anim.PopIn(_thumbs[k], 220, 0);
            }
            _prevCount = doc.Pages.Count;
        }

        FrameworkElement MasterTile(Master m, double tw, double th)
        {
            var t = Common.Theme.Current;
            // The null "None" tile is never highlighted, even when EditingMaster is null.
            bool cur = ReferenceEquals(W.EditingMaster, m) && m != null;
            var sp = new StackPanel { Margin = new Thickness(0, 0, 8, 4), Cursor = Cursors.Hand };
            var b = new Border { Width = tw + 4, Height = th + 4, BorderThickness = new Thickness(cur ? 2 : 1), BorderBrush = Common.Theme.B(cur ? t.Accent : t.Border), Background = Brushes.White, Padding = new Thickness(1) };
            // Master previews are rendered with page index -1 and the master's own Right flag in
            // place of a real page.
            if (m != null) { var img = new Image { Source = Renderer.Thumbnail(W.Lay, -1, m.Right, true), Stretch = Stretch.Uniform }; RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality); b.Child = img; }
            else { b.Background = Common.Theme.B(t.Window); var none = Common.Theme.Text("None", 10, Common.Theme.B(t.SubText)); none.HorizontalAlignment = HorizontalAlignment.Center; b.Child = none; }
            sp.Children.Add(b);
            var lbl = Common.Theme.Text(m == null ? "[None]" : m.Label, 10.5, Common.Theme.B(cur ? t.Accent : t.SubText));
            lbl.MaxWidth = Math.Max(tw + 18, 60); lbl.TextTrimming = TextTrimming.CharacterEllipsis; lbl.HorizontalAlignment = HorizontalAlignment.Center; lbl.Margin = new Thickness(0, 3, 0, 0);
            sp.Children.Add(lbl);
            sp.ToolTip = m == null ? "Drop pages here: no master items" : m.Label + " — click to edit, right-click for more";
            // A left click on the None tile does not enter master editing; it clears the master of
            // the current page.
            sp.MouseLeftButtonUp += (s, e) => { if (m != null) W.EditMaster(m); else W.ApplyMasterToCurrent(null); };
            sp.MouseRightButtonUp += (s, e) =>
            {
                e.Handled = true;
                if (m == null) { Common.Menus.Show(sp, Common.Menus.Item("Apply to current page", () => W.ApplyMasterToCurrent(null))); return; }
                Common.Menus.Show(sp,
                    Common.Menus.Item("\uE70F", "Edit " + m.Label, () => W.EditMaster(m)),
                    Common.Menus.Item("Apply to current page", () => W.ApplyMasterToCurrent(m)),
                    Common.Menus.Item("Apply to all pages", () => W.ApplyMasterToAll(m)),
                    new Separator(),
                    Common.Menus.Item("Rename…", () => W.RenameMaster(m)),
                    Common.Menus.Item("\uE8C8", "Duplicate master", () => W.DuplicateMaster(m)),
                    Common.Menus.Item("\uE74D", "Delete master", () => W.DeleteMaster(m)));
            };
            return sp;
        }

        FrameworkElement PageThumb(int i, double tw, double th)
        {
            var doc = W.Doc; var t = Common.Theme.Current;
            // No page counts as current while a master is being edited.
            bool cur = W.EditingMaster == null && W.CurrentPage == i;
            var wrap = new Grid { Margin = new Thickness(0, 0, doc.Facing ? 0 : 8, 0), Cursor = Cursors.Hand, Background = Brushes.Transparent };
            var col = new StackPanel();
            // Padding shrinks to 1 when the border grows to 2, so border plus padding stays 3 and
            // the image keeps the same size whether or not the page is current.
            var border = new Border { Width = tw + 4, Height = th + 4, BorderThickness = new Thickness(cur ? 2 : 1), BorderBrush = Common.Theme.B(cur ? t.Accent : t.Border), Background = Brushes.White, Padding = new Thickness(cur ? 1 : 2) };
            var grid = new Grid();
            var img = new Image { Source = Renderer.Thumbnail(W.Lay, i, null, doc.IsRightPage(i)), Stretch = Stretch.Fill };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
            grid.Children.Add(img);
            var m = doc.FindMaster(doc.Pages[i].MasterId);
            if (m != null)
            {
                var tag = Common.Theme.Text(m.Prefix, 9, Brushes.White);
                // The master prefix chip sits on the outer corner: top-right for right pages,
                // top-left otherwise.
                var chip = new Border { Child = tag, Background = new SolidColorBrush(Color.FromArgb(176, 23, 21, 15)), Padding = new Thickness(3, 0, 3, 1), HorizontalAlignment = doc.IsRightPage(i) ? HorizontalAlignment.Right : HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, CornerRadius = new CornerRadius(2), Margin = new Thickness(2) };
                grid.Children.Add(chip);
            }
            border.Child = grid;
            col.Children.Add(border);
            var num = Common.Theme.Text((i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), 10.5, Common.Theme.B(cur ? t.Text : t.SubText));
            num.HorizontalAlignment = HorizontalAlignment.Center; num.Margin = new Thickness(0, 3, 0, 0);
            if (cur) num.FontWeight = FontWeights.SemiBold;
            col.Children.Add(num);
            wrap.Children.Add(col);
            wrap.ToolTip = "Page " + (i + 1) + (m != null ? "  ·  " + m.Label : "") + "\nDouble-click to fit, drag to reorder";

            wrap.MouseLeftButtonDown += (s, e) =>
            {
                // A double-click navigates with the second argument true and returns before drag
                // state is set, so it never starts a drag.
                if (e.ClickCount == 2) { W.GoToPage(i, true); e.Handled = true; return; }
                // The mouse is captured so move and up events still reach this thumb after the
                // pointer leaves it. The start point is taken in _pages coordinates, the same
                // space that DropIndex uses.
                _dragFrom = i; _dragStart = e.GetPosition(_pages); _dragging = false;
                wrap.CaptureMouse(); e.Handled = true;
            };
            wrap.MouseMove += (s, e) =>
            {
                if (_dragFrom != i || !wrap.IsMouseCaptured) return;
                var pt = e.GetPosition(_pages);
                // A 5-pixel threshold separates a click from a drag; below it the release is
                // treated as navigation.
                if (!_dragging && (pt - _dragStart).Length > 5) { _dragging = true; wrap.Opacity = 0.5; }
                if (_dragging) ShowInsert(pt);
            };
            wrap.MouseLeftButtonUp += (s, e) =>
            {
                if (_dragFrom != i) return;
                wrap.ReleaseMouseCapture(); wrap.Opacity = 1; _insertMark.Visibility = Visibility.Collapsed;
                if (_dragging)
                {
                    // DropIndex gives a slot in the order before the move, and removing the source
                    // shifts later slots down by one. For example, dragging page 1 into the gap
                    // before page 4 gives 4, then dst 3, then MovePage(1, 3). Dropping on either
                    // edge of the dragged page gives i, so nothing moves.
                    int dst = DropIndex(e.GetPosition(_pages)); if (dst > i) dst--;
                    if (dst != i) W.MovePage(i, dst);
                }
                else W.GoToPage(i, false);
                _dragFrom = -1; _dragging = false; e.Handled = true;
            };
            wrap.MouseRightButtonUp += (s, e) =>
            {
                // The page is selected first because the menu's duplicate, delete, apply-master
                // and detach items act on the current page.
                e.Handled = true; W.GoToPage(i, false);
                var pop = new List<object>
                {
                    Common.Menus.Item("\uE710", "Insert page before", () => W.InsertPagesAt(i, 1)),
                    Common.Menus.Item("\uE710", "Insert page after", () => W.InsertPagesAt(i + 1, 1)),
                    Common.Menus.Item("\uE8C8", "Duplicate page", () => W.DuplicatePage()),
                    Common.Menus.Item("\uE74D", "Delete page", () => W.DeletePage()),
                    new Separator()
                };
                var sub = Common.Menus.Item("Apply master", (Action)null);
                sub.Items.Add(Common.Menus.Item("[None]", () => W.ApplyMasterToCurrent(null)));
                foreach (var mm in W.Doc.Masters) { var mm2 = mm; sub.Items.Add(Common.Menus.Item(mm2.Label, () => W.ApplyMasterToCurrent(mm2))); }
                pop.Add(sub);
                pop.Add(Common.Menus.Item("Detach master items onto page", () => W.DetachMaster()));
                Common.Menus.Show(wrap, pop.ToArray());
            };
            return wrap;
        }

        /// <summary>
        /// Only thumbs whose vertical band (6 px above and below) contains the point are
        /// considered, and the edge nearest the point horizontally wins. A left edge gives that
        /// page's index and a right edge gives index + 1. Because the test is strict, the earlier
        /// thumb wins a tie. If no row matches, the result is Pages.Count, which places the page at
        /// the end.
        /// </summary>
        int DropIndex(Point pt)
        {
            int idx = W.Doc.Pages.Count;
            double best = double.MaxValue;
            for (int i = 0; i < _thumbs.Count; i++)
            {
                var th = _thumbs[i];
                var p0 = th.TranslatePoint(new Point(0, 0), _pages);
                var r = new Rect(p0, new Size(th.ActualWidth, th.ActualHeight));
                if (pt.Y < r.Top - 6 || pt.Y > r.Bottom + 6) continue;
                double dl = Math.Abs(pt.X - r.Left), dr = Math.Abs(pt.X - r.Right);
                if (dl < best) { best = dl; idx = _thumbIndex[i]; }
                if (dr < best) { best = dr; idx = _thumbIndex[i] + 1; }
            }
            return idx;
        }
        /// <summary>
        /// Places the mark on the left edge of the thumb for dst, or on the right edge of thumb
        /// dst-1 when that thumb ends a row or the list. A gap that falls at a row end is therefore
        /// drawn after that row rather than at the start of the next one. If no thumb matches, the
        /// mark keeps its previous state.
        /// </summary>
        void ShowInsert(Point pt)
        {
            int dst = DropIndex(pt);
            // find thumb boundary to position the mark
            for (int i = 0; i < _thumbs.Count; i++)
            {
                bool before = _thumbIndex[i] == dst;
                // Inside a row the loop reaches dst-1 first but skips it here, because the next
                // thumb is dst on the same row and its left edge is used instead.
                bool after = _thumbIndex[i] == dst - 1 && (i == _thumbs.Count - 1 || _thumbIndex[i + 1] != dst || !SameRow(i, i + 1));
                if (before || after)
                {
                    var th = _thumbs[i]; var p0 = th.TranslatePoint(new Point(0, 0), _pages);
                    _insertMark.Height = th.ActualHeight;
                    // Offsetting by 2 roughly centres the 3-wide mark on the thumb edge.
                    _insertMark.Margin = new Thickness((before ? p0.X : p0.X + th.ActualWidth) - 2, p0.Y, 0, 0);
                    _insertMark.Visibility = Visibility.Visible; return;
                }
            }
        }
        /// <summary>
        /// Two thumbs count as the same row when their tops in _pages differ by under 2 px.
        /// </summary>
        bool SameRow(int a, int b) { var pa = _thumbs[a].TranslatePoint(new Point(0, 0), _pages); var pb = _thumbs[b].TranslatePoint(new Point(0, 0), _pages); return Math.Abs(pa.Y - pb.Y) < 2; }
    }

    // ================================================================= SWATCHES
    public class SwatchesCard : Card
    {
        readonly LayoutWindow W;
        readonly WrapPanel _brand = new WrapPanel();
        readonly WrapPanel _docSw = new WrapPanel();
        readonly System.Windows.Controls.Primitives.ToggleButton _fill;
        readonly System.Windows.Controls.Primitives.ToggleButton _stroke;
        /// <summary>
        /// Chip clicks read this flag to decide whether a swatch goes to the stroke or the fill;
        /// the segment buttons set it through SetTarget.
        /// </summary>
        public bool StrokeTarget;

        public SwatchesCard(LayoutWindow w) : base("Swatches", true)
        {
            W = w;
            HeadButton("\uE710", "New swatch", () => W.NewSwatch());
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
            _fill = UI.Seg("Fill", "Swatch clicks set the fill", true, () => SetTarget(false));
            _stroke = UI.Seg("Stroke", "Swatch clicks set the stroke", false, () => SetTarget(true));
            row.Children.Add(_fill); row.Children.Add(_stroke);
            Body.Children.Add(row);
            Body.Children.Add(UI.Label("Dratazo brand"));
            Body.Children.Add(_brand);
            Body.Children.Add(UI.Label("Document"));
            Body.Children.Add(_docSw);
        }

        /// <summary>
        /// Keeps the two toggles mutually exclusive and in step with StrokeTarget.
        /// </summary>
        void SetTarget(bool stroke) { StrokeTarget = stroke; _fill.IsChecked = !stroke; _stroke.IsChecked = stroke; }

        public void Refresh()
        {
            _brand.Children.Clear(); _docSw.Children.Clear();
            // The None chip is always the first entry in the brand group and applies a null swatch
            // reference.
            _brand.Children.Add(SwatchChip(null)); // "None"
            // The Brand flag alone decides which panel a swatch goes into.
            foreach (var s in W.Doc.Swatches) (s.Brand ? _brand : _docSw).Children.Add(SwatchChip(s));
            // The hint is added only when no document swatches exist.
            if (_docSw.Children.Count == 0)
            { var hint = Common.Theme.Text("No document swatches yet — use + to add one.", 11.5, Common.Theme.B(Common.Theme.Current.SubText)); hint.TextWrapping = TextWrapping.Wrap; _docSw.Children.Add(hint); }
        }

        FrameworkElement SwatchChip(Swatch s)
        {
            var chip = UI.Chip(s == null ? System.Windows.Media.Colors.White : s.Color, 22, s == null);
            var host = new Border { Child = chip, Margin = new Thickness(0, 0, 5, 5), Cursor = Cursors.Hand, ToolTip = s == null ? "None" : s.Name + "  " + Common.Theme.Hex(s.Color).Substring(3) + (s.Brand ? "  (brand)" : "") };
            host.MouseLeftButtonUp += (o, e) =>
            {
                // A double-click opens the editor, but only for document swatches. Other clicks
                // apply "sw:" plus the swatch name, or null for None, to the target chosen by
                // StrokeTarget.
                if (e.ClickCount == 2 && s != null && !s.Brand) { W.EditSwatch(s); return; }
                W.ApplySwatch(s == null ? null : "sw:" + s.Name, StrokeTarget);
            };
            // The hover animation scales the chip, not the host, so the host's margins and layout
            // stay fixed.
            host.MouseEnter += (o, e) => Common.Anim.ScaleTo(Common.Anim.Scale(chip), 1.15, 120);
            host.MouseLeave += (o, e) => Common.Anim.ScaleTo(Common.Anim.Scale(chip), 1, 160);
            // Brand swatches and None get no context menu, so they cannot be edited or deleted
            // from here.
            if (s != null && !s.Brand)
                host.MouseRightButtonUp += (o, e) => { e.Handled = true; Common.Menus.Show(host, Common.Menus.Item("\uE70F", "Edit swatch…", () => W.EditSwatch(s)), Common.Menus.Item("\uE74D", "Delete swatch", () => W.DeleteSwatch(s))); };
            return host;
        }
    }
}
