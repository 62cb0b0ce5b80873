/*
 * Side panel with two tabs that switch between a page thumbnail list and a document outline.
 * `Build` creates one cheap placeholder per page, scaled so its longer side is 116 units. It then
 * defers real `PageThumb` creation to `LoadVisible`, which runs after layout and on every scroll
 * and fills only items near the viewport. `SetCurrent` moves the highlight to one item and scrolls
 * it into view. Clicks on thumbnails and outline rows report a zero-based page index through
 * `GoTo`, which the owner sets. The thumbnail rows depend on `_items` staying index-aligned with
 * `doc.Pages`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Dratazo.Common;

namespace Dratazo.PDF;

/// <summary>Page thumbnails + outline.</summary>
public class SidePanel : DockPanel
{
    /// <summary>
    /// Handed to each `PageThumb` as it is created; reassigning it affects only thumbnails made
    /// afterwards.
    /// </summary>
    public ThumbService Thumbs;
    /// <summary>
    /// Called with a zero-based page index; the null-conditional invoke makes clicks a no-op while
    /// it is unset.
    /// </summary>
    public Action<int> GoTo;
    private readonly ToggleButton _tabPages, _tabOutline;
    private readonly ScrollViewer _thumbScroll = new();
    private readonly StackPanel _thumbList = new();
    /// <summary>
    /// Item i belongs to page i; `SetCurrent` and `LoadVisible` both rely on this order.
    /// </summary>
    private readonly List<Border> _items = new();
    private readonly ScrollViewer _outlineScroll = new();
    private readonly StackPanel _outlineList = new();
    private PdfDoc _doc;
    /// <summary>
    /// -1 means no item is highlighted.
    /// </summary>
    private int _current = -1;

    public SidePanel(ThumbService thumbs)
    {
        Thumbs = thumbs;
        Palette p = Theme.Current;
        Background = Theme.B(p.Panel);

        StackPanel tabs = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 10, 10, 6) };
        _tabPages = Tab("pages", "Pages");
        _tabOutline = Tab("outline", "Outline");
        tabs.Children.Add(_tabPages);
        tabs.Children.Add(_tabOutline);
        DockPanel.SetDock(tabs, Dock.Top);
        Children.Add(tabs);

        Grid body = new();
        _thumbScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        _thumbScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        _thumbScroll.Content = _thumbList;
        _thumbList.Margin = new Thickness(0, 4, 0, 16);
        _thumbScroll.ScrollChanged += (s, e) => { };

        _outlineScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        _outlineScroll.Content = _outlineList;
        _outlineList.Margin = new Thickness(8, 4, 8, 16);
        _outlineScroll.Visibility = Visibility.Collapsed;

        body.Children.Add(_thumbScroll);
        body.Children.Add(_outlineScroll);
        Children.Add(body);

        _tabPages.IsChecked = true;
        // A `ToggleButton` flips its own check state on click; `ShowTab` then sets both states
        // explicitly, so clicking the active tab leaves it checked.
        _tabPages.Click += (s, e) => ShowTab(false);
        _tabOutline.Click += (s, e) => ShowTab(true);
    }

    private ToggleButton Tab(string icon, string label)
    {
        ToggleButton b = new() { Padding = new Thickness(10, 5, 12, 5), Margin = new Thickness(0, 0, 4, 0),
            Focusable = false };
        StackPanel sp = new() { Orientation = Orientation.Horizontal };
        sp.Children.Add(Icons.Make(icon, 14));
        TextBlock t = Theme.Text(label, 12);
        t.Margin = new Thickness(7, 0, 0, 0);
        sp.Children.Add(t);
        b.Content = sp;
        return b;
    }

    private void ShowTab(bool outline)
    {
        _tabPages.IsChecked = !outline;
        _tabOutline.IsChecked = outline;
        // The panel being shown slides in from the right for the outline and from the left for
        // pages.
        UIElement sl = outline ? (UIElement)_outlineScroll : _thumbScroll;
        _thumbScroll.Visibility = outline ? Visibility.Collapsed : Visibility.Visible;
        _outlineScroll.Visibility = outline ? Visibility.Visible : Visibility.Collapsed;
        Dratazo.Common.Anim.SlideIn(sl, outline ? 14 : -14, 0, 200);
    }

    /// <summary>
    /// Resets all thumbnail state first; a null document leaves the list empty and shows the
    /// no-outline message.
    /// </summary>
    public void Build(PdfDoc doc)
    {
        _doc = doc;
        _thumbList.Children.Clear();
        _items.Clear();
        _current = -1;
        if (doc == null)
        {
            BuildOutline(null);
            return;
        }
        Palette p = Theme.Current;
        for (int i = 0; i < doc.Pages.Count; i++)
        {
            // A per-iteration copy, because the `for` variable is shared by all lambdas created in
            // the loop.
            int index = i;
            PageItem pg = doc.Pages[i];
            Border item = new()
            {
                Margin = new Thickness(10, 3, 10, 3), Padding = new Thickness(8, 8, 8, 6),
                CornerRadius = new CornerRadius(6), Background = Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            StackPanel col = new();
            Border frame = new() { HorizontalAlignment = HorizontalAlignment.Center, BorderThickness = new Thickness(2),
                BorderBrush = Brushes.Transparent, CornerRadius = new CornerRadius(3), Padding = new Thickness(1) };
            Size s = pg.SizeWithRotation(0);
            // Fits the longer side to 116; for example, a 612×792 page gets scale 116/792 ≈ 0.146,
            // giving a placeholder of about 89.6×116.
            double scale = 116.0 / Math.Max(s.Width, s.Height);
            Border ph = new() { Width = s.Width * scale, Height = s.Height * scale,
                Background = Theme.B(Color.FromArgb(34, 255, 255, 255)) };
            frame.Child = ph;
            col.Children.Add(frame);
            Border num = new() { HorizontalAlignment = HorizontalAlignment.Center, CornerRadius = new CornerRadius(8),
                Padding = new Thickness(7, 0, 7, 1), Margin = new Thickness(0, 5, 0, 0) };
            num.Child = Theme.Text((i + 1).ToString(), 11.5, Theme.B(p.SubText));
            col.Children.Add(num);
            item.Child = col;
            // The page stored in `Tag` is what `LoadVisible` and `RefreshThumb` use to find and
            // build thumbnails.
            item.Tag = pg;
            item.MouseLeftButtonUp += (s, e) => { GoTo?.Invoke(index); };
            // The current item keeps its selected style, so hover tinting skips it.
            item.MouseEnter += (s, e) => { if (index != _current) item.Background = Theme.B(Color.FromArgb(20, 255, 255, 255)); };
            item.MouseLeave += (s, e) => { if (index != _current) item.Background = Brushes.Transparent; };
            _items.Add(item);
            _thumbList.Children.Add(item);
        }
        // Removing before adding keeps repeated `Build` calls from attaching the handler more than
        // once.
        _thumbScroll.ScrollChanged -= OnScrolled;
        _thumbScroll.ScrollChanged += OnScrolled;
        // Deferring to Loaded priority lets layout run first, so the item heights read in
        // `LoadVisible` are real.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, (Action)LoadVisible);
        BuildOutline(doc);
    }

    private void OnScrolled(object sender, ScrollChangedEventArgs e) { LoadVisible(); }

    private void LoadVisible()
    {
        // Nothing is loaded while the thumbnail list is hidden or empty.
        if (_items.Count == 0 || !_thumbScroll.IsVisible) return;
        // A 200-unit margin above and below the viewport preloads neighbouring pages.
        double top = _thumbScroll.VerticalOffset - 200, bot = _thumbScroll.VerticalOffset + _thumbScroll.ViewportHeight + 200;
        // 4 is the list's top margin, and the extra 6 covers each item's 3-unit top and bottom
        // margins; with 140-unit items, the second item starts at y = 150.
        double y = 4;
        foreach (Border item in _items)
        {
            double h = item.ActualHeight + 6;
            if (y + h >= top && y <= bot)
            {
                Border frame = (Border)((StackPanel)item.Child).Children[0];
                // An existing `PageThumb` is kept, so each item is built at most once by this
                // method.
                if (!(frame.Child is PageThumb))
                    frame.Child = new PageThumb((PageItem)item.Tag, 116, Thumbs);
            }
            y += h;
            // Items are stacked in order, so once y passes the lower bound no later item can
            // overlap.
            if (y > bot) break;
        }
    }

    public void SetCurrent(int index)
    {
        if (index == _current) return;
        Palette p = Theme.Current;
        // The old highlight is cleared only if its index is still valid for the current list.
        if (_current >= 0 && _current < _items.Count) Style(_items[_current], false, p);
        _current = index;
        // An out-of-range index just clears the highlight.
        if (index < 0 || index >= _items.Count) return;
        Border b = _items[index];
        Style(b, true, p);
        // make sure visible
        System.Windows.Point pt = b.TranslatePoint(new System.Windows.Point(0, 0), _thumbList);
        double top = pt.Y, h = b.ActualHeight;
        // If the item is off-screen or within 10 units of either edge, it is centred; for example,
        // top 1000, viewport 600 and height 140 give offset 1000 − 300 + 70 = 770, clamped at 0.
        if (top < _thumbScroll.VerticalOffset + 10 || top + h > _thumbScroll.VerticalOffset + _thumbScroll.ViewportHeight - 10)
            _thumbScroll.ScrollToVerticalOffset(Math.Max(0, top - _thumbScroll.ViewportHeight / 2 + h / 2));
    }

    /// <summary>
    /// Relies on the layout built in `Build`: child 0 of the column is the thumbnail frame and
    /// child 1 is the page-number badge.
    /// </summary>
    private static void Style(Border item, bool on, Palette p)
    {
        StackPanel col = (StackPanel)item.Child;
        Border frame = (Border)col.Children[0];
        Border num = (Border)col.Children[1];
        frame.BorderBrush = on ? Theme.B(p.Accent) : Brushes.Transparent;
        item.Background = on ? Theme.B(Color.FromArgb(26, p.Accent.R, p.Accent.G, p.Accent.B)) : Brushes.Transparent;
        num.Background = on ? Theme.B(p.Accent) : Brushes.Transparent;
        ((TextBlock)num.Child).Foreground = on ? Theme.B(Color.FromRgb(20, 18, 13)) : Theme.B(p.SubText);
        if (on) Dratazo.Common.Anim.PopIn(frame, 160, 0);
    }

    /// <summary>
    /// Rebuilds the thumbnail of every item whose `Tag` is this same `PageItem` instance, whether
    /// or not it is on screen.
    /// </summary>
    public void RefreshThumb(PageItem p)
    {
        foreach (Border b in _items)
            if (b.Tag == p)
            {
                Border frame = (Border)((StackPanel)b.Child).Children[0];
                frame.Child = new PageThumb(p, 116, Thumbs);
            }
    }

    private void BuildOutline(PdfDoc doc)
    {
        _outlineList.Children.Clear();
        Palette p = Theme.Current;
        if (doc == null || doc.Outline == null || doc.Outline.Count == 0)
        {
            TextBlock info = Theme.Text("This document has no outline.", 12.5, Theme.B(p.SubText));
            info.TextWrapping = TextWrapping.Wrap;
            info.Margin = new Thickness(6, 8, 6, 0);
            _outlineList.Children.Add(info);
            return;
        }
        // At most 2000 outline rows are built.
        foreach (OutlineItem it in doc.Outline.Take(2000))
        {
            OutlineItem item = it;
            Button row = new()
            {
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(6 + it.Level * 14, 5, 6, 5), Focusable = false
            };
            DockPanel dp = new();
            // A negative `Page` means no target page: no number is shown and a click does nothing.
            if (it.Page >= 0)
            {
                TextBlock pn = Theme.Text((it.Page + 1).ToString(), 11, Theme.B(p.SubText));
                DockPanel.SetDock(pn, Dock.Right);
                dp.Children.Add(pn);
            }
            TextBlock t = Theme.Text(it.Title, it.Level == 0 ? 12.5 : 12, Theme.B(it.Level == 0 ? p.Text : p.SubText));
            t.TextTrimming = TextTrimming.CharacterEllipsis;
            t.ToolTip = it.Title;
            dp.Children.Add(t);
            row.Content = dp;
            row.Click += (s, e) => { if (item.Page >= 0) GoTo?.Invoke(item.Page); };
            _outlineList.Children.Add(row);
        }
    }

    /// <summary>
    /// Rebuilds only the outline, leaving thumbnails and the highlight untouched.
    /// </summary>
    public void SetOutline(PdfDoc doc) => BuildOutline(doc);
}
