/*
 * Builds the Library screen as a three-column grid: a navigation rail on the left, a filter bar
 * above a thumbnail grid in the middle, and Info and Keywords cards on the right. Filter controls,
 * rail rows and context menus write into the window's shared Filter or call window methods, then
 * ask the window to requery. UpdateFilterUi and UpdateEmptyState then repaint the controls from
 * that filter state. The side cards are rebuilt whole through a short debounce timer when the
 * window reports selection or photo changes, or a thumbnail becomes ready. The rail is rebuilt on
 * catalog changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Dratazo.Common;

namespace Dratazo.Lens {
    /// <summary>Library mode — a Lightroom-style browser over the catalog.</summary>
    public class LibraryView : Grid {
        /// <summary>
        /// Expanded widths of the left rail and right panel. SetPanels animates each Border between
        /// its width and zero.
        /// </summary>
        const double LeftW = 232, RightW = 300;
        /// <summary>
        /// The owning window. It holds the catalog, the shared Filter, the selection and the
        /// actions this view triggers.
        /// </summary>
        readonly LensWindow _w;
        /// <summary>
        /// Public so the window can reach the thumbnail grid directly. It is built over the
        /// window's thumbnail source.
        /// </summary>
        public readonly ThumbGrid Grid;
        readonly StackPanel _nav;
        readonly Border _left, _right;
        /// <summary>
        /// Containers that RebuildInfo and RebuildKeywords clear and refill from scratch on every
        /// rebuild.
        /// </summary>
        readonly StackPanel _infoBody, _kwBody;
        /// <summary>
        /// The thumbnail grid and the empty-state overlay share this single cell. The overlay is
        /// added second, so it draws over the grid when visible.
        /// </summary>
        readonly Grid _gridHost;
        readonly Border _empty;
        TextBox _search;
        TextBlock _searchHint;
        /// <summary>
        /// The five filter stars, in order from one to five. PaintStars reaches them by index 0 to
        /// 4.
        /// </summary>
        readonly List<TextBlock> _ratingStars;
        TextBlock _ratingLabel;
        Segmented _flagSeg;
        /// <summary>
        /// Colour-label dots for labels 1 to 5. The dot at index i stands for label i + 1.
        /// </summary>
        readonly List<Border> _labelDots;
        Button _sortBtn, _dirBtn, _clearBtn;
        MiniSlider _size;
        /// <summary>
        /// Debounce timers. Each triggering event stops and restarts them, and each tick stops its
        /// timer before doing the work. A burst of keystrokes or notifications therefore produces
        /// one requery or one panel rebuild.
        /// </summary>
        readonly System.Windows.Threading.DispatcherTimer _searchTimer, _infoTimer;
        /// <summary>
        /// The thumbnail-size slider group. BuildFilterBar assigns it but never adds it to the
        /// filter bar's own row.
        /// </summary>
        public FrameworkElement SizeSlider;
        /// <summary>
        /// Starts at -1 because UpdateEmptyState never computes that value. Its first call
        /// therefore always builds the overlay.
        /// </summary>
        int _emptyKind = -1;   // -1 unset, 0 none, 1 empty library, 2 no match
        /// <summary>
        /// The keyword entry box from the most recent RebuildKeywords, kept so focus can be sent
        /// back to it.
        /// </summary>
        TextBox _kwBox;

        /// <summary>
        /// Creates the containers, lists and timers before calling BuildFilterBar, because that
        /// method and the timer handlers use them. It then lays out the three columns and
        /// subscribes to the window's events.
        /// </summary>
        public LibraryView(LensWindow w) {
            _w = w;
            _ratingStars = new List<TextBlock>();
            _nav = new StackPanel();
            _infoBody = new StackPanel();
            _kwBody = new StackPanel();
            _gridHost = new Grid();
            _empty = new Border();
            _labelDots = new List<Border>();
            // 180 ms after the last keystroke, the box's text is copied into the filter and the
            // window requeries. Typing faster than that only restarts the wait.
            _searchTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
            _searchTimer.Tick += (s, e) => { _searchTimer.Stop(); w.Filter.Text = _search.Text; w.Requery(true); UpdateFilterUi(); };
            // A 60 ms window merges selection, photo and thumbnail notifications into one rebuild
            // of both side cards.
            _infoTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
            _infoTimer.Tick += (s, e) => { _infoTimer.Stop(); RebuildInfo(); RebuildKeywords(); };

            var p = Theme.Current;
            // The outer columns size to their Borders. Animating a Border's Width to zero
            // collapses its column, and the centre column takes the space.
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ColumnDefinitions.Add(new ColumnDefinition());
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _left = new Border {
                Width = LeftW,
                Background = Theme.B(p.Panel),
                BorderBrush = Theme.B(p.Border),
                BorderThickness = new Thickness(0, 0, 1, 0),
                Child = new ScrollViewer {
                    Content = _nav, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false
                },
                ClipToBounds = true
            };
            _nav.Margin = new Thickness(0, 6, 0, 16);
            Children.Add(_left);

            var center = new DockPanel();
            var filterBar = BuildFilterBar();
            DockPanel.SetDock(filterBar, Dock.Top);
            center.Children.Add(filterBar);

            Grid = new ThumbGrid(w.Thumbs, false);
            // Grid selection is passed to the window, which owns the selection that the side cards
            // and menus read.
            Grid.SelectionChanged += () => w.OnGridSelection(Grid);
            // Activating a thumbnail first narrows the selection to that photo, then switches to
            // Develop.
            Grid.Activated += ph => { w.SelectOnly(ph); w.ShowMode("Develop", true); };
            Grid.RatingClicked += (ph, r) => w.SetRatingFor(ph, r);
            Grid.ContextRequested += ShowGridMenu;
            // Initial cell size. ApplyCatalogView later replaces it with the catalog's stored
            // thumbnail size.
            Grid.CellSize = 190;
            _gridHost.Background = Theme.B(p.Canvas);
            _gridHost.Children.Add(Grid);
            _gridHost.Children.Add(_empty);
            center.Children.Add(_gridHost);
            // Fully qualified because inside this class the simple name Grid refers to the
            // ThumbGrid field, not the WPF type.
            System.Windows.Controls.Grid.SetColumn(center, 1);
            Children.Add(center);

            var stack = new StackPanel();
            stack.Children.Add(new DockCard("Info", _infoBody));
            stack.Children.Add(new DockCard("Keywords", _kwBody));
            _right = new Border {
                Width = RightW,
                Background = Theme.B(p.Panel),
                BorderBrush = Theme.B(p.Border),
                BorderThickness = new Thickness(1, 0, 0, 0),
                Child = new ScrollViewer {
                    Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false
                },
                ClipToBounds = true
            };
            System.Windows.Controls.Grid.SetColumn(_right, 2);
            Children.Add(_right);

            // Stop followed by Start resets the countdown, so the rebuild happens 60 ms after the
            // last notification rather than the first.
            w.SelectionChanged += () => { _infoTimer.Stop(); _infoTimer.Start(); };
            w.PhotosChanged += _ => { _infoTimer.Stop(); _infoTimer.Start(); };
            // Rail rows show catalog counts and the selected source. The whole rail is rebuilt
            // from scratch when the catalog changes.
            w.CatalogChanged += () => RefreshNav();
            // Runs on every Loaded event, so the rails animate in each time the view enters the
            // visual tree.
            Loaded += (s, e) => {
                Anim.SlideIn(_left, -20, 0, RightW, 120);
                Anim.SlideIn(_right, 20, 0, RightW, 160);
            };
        }

        /// <summary>
        /// The grid's current cell size, kept in step by the size slider and StepThumbSize.
        /// </summary>
        public double ThumbSize => Grid.CellSize;

        /// <summary>
        /// Restores per-catalog view state: thumbnail size, search box, sort button and filter
        /// controls. If the search box had text, clearing it raises TextChanged and restarts the
        /// search timer. The filter text is then emptied and requeried 180 ms later.
        /// </summary>
        public void ApplyCatalogView() {
            Grid.CellSize = _w.Cat.ThumbSize;
            if (_size != null) _size.Value = _w.Cat.ThumbSize;
            if (_search != null) _search.Text = "";
            UpdateSortButton();
            UpdateFilterUi();
        }

        /// <summary>
        /// Steps by 30 pixels per unit of dir, clamped to the slider's range of 90 to 400. For
        /// example, 190 with dir = 1 gives 220, and 390 with dir = 1 stops at 400.
        /// </summary>
        public void StepThumbSize(int dir) {
            double v = Math.Max(90, Math.Min(400, Grid.CellSize + dir * 30));
            Grid.CellSize = v;
            _size.Value = v;
        }

        /// <summary>
        /// Panels collapse by animating Width to zero rather than by hiding. The Auto columns then
        /// shrink along with the animation.
        /// </summary>
        public void SetPanels(bool show) {
            _left.BeginAnimation(FrameworkElement.WidthProperty, Anim.To(show ? LeftW : 0, show ? 260 : 200));
            _right.BeginAnimation(FrameworkElement.WidthProperty, Anim.To(show ? RightW : 0, show ? 260 : 200));
        }

        /// <summary>
        /// Same timer restart as for selection changes. A run of ready thumbnails still causes only
        /// one rebuild, and that rebuild can pick up the preview.
        /// </summary>
        public void OnThumbReady(Photo p) {
            // Loading thumbnails nudges the info panel's preview into existence.
            _infoTimer.Stop();
            _infoTimer.Start();
        }

        /// <summary>One quiet row doing all the work: search, the rating / flag /
        /// colour-label filter with Clear, then the sort order at the end.</summary>
        Border BuildFilterBar() {
            // Adds groups to the row in this order: search, rating stars, flag segments, then
            // label dots with Clear. The sort group is appended last. Every filter control writes
            // the window's Filter, calls Requery(true), then UpdateFilterUi to repaint.
            var p = Theme.Current;
            var bar = new Border {
                Background = Theme.B(p.Window),
                BorderBrush = Theme.B(p.Border),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(12, 4, 12, 4)
            };
            // A WrapPanel lets the groups move to a second line when the centre column is narrow.
            var row = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };

            // Sorting
            var sort = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 3, 0, 3) };
            _sortBtn = UI.TextButton("\uE8CB", "Capture date", "Sort order", null);
            // The menu is rebuilt on every click, so SortItem reads the current key for each check
            // mark at that moment.
            _sortBtn.Click += (s, e) => Menus.Show(_sortBtn,
                SortItem("Capture date", SortKey.Date), SortItem("File name", SortKey.Name),
                SortItem("Rating", SortKey.Rating), SortItem("Import order", SortKey.Imported));
            sort.Children.Add(_sortBtn);
            // Flips the direction while keeping the current key. The arrow glyph and tooltip are
            // refreshed by UpdateSortButton, not here.
            _dirBtn = UI.IconButton("\uE74A", "Reverse the order", () => _w.SetSort(_w.Cat.Sort, !_w.Cat.SortDesc));
            _dirBtn.Margin = new Thickness(2, 0, 0, 0);
            sort.Children.Add(_dirBtn);
            var size = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 18, 0) };
            var mini = Theme.Icon("\uE80A", 10);
            mini.Foreground = Theme.B(p.SubText);
            size.Children.Add(mini);
            // The 90 to 400 range and the 190 start match StepThumbSize's clamp and the grid's
            // initial cell size.
            _size = new MiniSlider(90, 400, 190) { Width = 110, Margin = new Thickness(6, 0, 6, 0), Height = 16 };
            // Dragging writes both the live grid size and the catalog's stored size, which
            // ApplyCatalogView reads back later.
            _size.ValueChanged += v => { Grid.CellSize = v; _w.Cat.ThumbSize = v; };
            size.Children.Add(_size);
            var big = Theme.Icon("\uE80A", 13);
            big.Foreground = Theme.B(p.SubText);
            size.Children.Add(big);
            SizeSlider = size;

            // Search
            var box = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 3, 0, 3) };
            row.Children.Add(box);
            // The magnifier icon and hint text sit over the TextBox in one cell. The left padding
            // of 26 keeps typed text clear of the icon, and both overlays ignore hit testing so
            // clicks reach the box.
            var searchWrap = new Grid { Width = 190, Height = 28 };
            _search = new TextBox { Padding = new Thickness(26, 4, 6, 4), VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "Search names, keywords and cameras" };
            var glass = Theme.Icon("\uE721", 12);
            glass.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            glass.Margin = new Thickness(9, 0, 0, 0);
            glass.Foreground = Theme.B(p.SubText);
            glass.IsHitTestVisible = false;
            _searchHint = Theme.Text("Search name or keyword", 12.5, Theme.B(p.SubText));
            _searchHint.Margin = new Thickness(28, 0, 0, 0);
            _searchHint.IsHitTestVisible = false;
            searchWrap.Children.Add(_search);
            searchWrap.Children.Add(glass);
            searchWrap.Children.Add(_searchHint);
            // The hint shows only while the box is empty. Each keystroke restarts the debounce
            // timer instead of querying directly.
            _search.TextChanged += (s, e) => { _searchHint.Visibility = _search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; _searchTimer.Stop(); _searchTimer.Start(); };
            _search.KeyDown += (s, e) => {
                // Escape empties the box, which still schedules a requery through TextChanged,
                // then moves focus to the grid. Return or Down only moves focus and leaves the
                // pending timer to apply the text.
                if (e.Key == Key.Escape) { _search.Text = ""; Grid.Focus(); e.Handled = true; }
                else if (e.Key == Key.Return || e.Key == Key.Down) { Grid.Focus(); e.Handled = true; }
            };
            box.Children.Add(searchWrap);

            // Filters
            var grp = NewGroup(row);
            _ratingLabel = UI.Label("Rating", 12, p.SubText);
            _ratingLabel.Margin = new Thickness(0, 0, 6, 0);
            grp.Children.Add(_ratingLabel);
            // Stars that filter rather than rate: pick a number to show only
            // photos rated at least that highly. Clicking it again clears.
            var stars = new StackPanel { Orientation = Orientation.Horizontal, Background = Brushes.Transparent, Cursor = Cursors.Hand, ToolTip = "Show photos with at least this many stars" };
            // n is copied per iteration because a C# for loop shares one variable. Without the
            // copy, every handler would see 6.
            for (int i = 1; i <= 5; i++) {
                int n = i;
                var st = Theme.Icon("\uE734", 13);
                st.Padding = new Thickness(2, 2, 2, 2);
                // Hovering only previews a star count; the filter is untouched until a click.
                st.MouseEnter += (s, e) => PaintStars(n);
                // Clicking the star that is already the minimum clears the filter. For example,
                // with MinRating 3, clicking star 3 sets 0 and clicking star 4 sets 4.
                st.MouseLeftButtonUp += (s, e) => { _w.Filter.MinRating = _w.Filter.MinRating == n ? 0 : n; _w.Requery(true); UpdateFilterUi(); };
                _ratingStars.Add(st);
                stars.Children.Add(st);
            }
            // Leaving the strip repaints from the filter value alone, which drops the hover
            // preview.
            stars.MouseLeave += (s, e) => PaintStars(0);
            grp.Children.Add(stars);

            grp = NewGroup(row);
            _flagSeg = new Segmented(68, "All", "Picked", "Unflagged", "Rejected");
            _flagSeg.Select(0, false);
            _flagSeg.ToolTip = "Filter by flag";
            // Maps segment index to FlagMode: 0 to 99 (the value ClearFilters uses for All), 1 to
            // 1, 2 to 0, 3 to -1. UpdateFilterUi applies the reverse mapping.
            _flagSeg.Changed += i => { _w.Filter.FlagMode = i == 0 ? 99 : i == 1 ? 1 : i == 2 ? 0 : -1; _w.Requery(true); UpdateFilterUi(); };
            grp.Children.Add(_flagSeg);

            grp = NewGroup(row);
            // Colour labels are a filter; pick one and the grid shows only
            // photos carrying it.
            for (int i = 1; i <= 5; i++) {
                int n = i;
                var dot = new Border {
                    Width = 16, Height = 16, CornerRadius = new CornerRadius(8),
                    Margin = new Thickness(2, 0, 2, 0),
                    Background = Theme.B(UI.LabelColors[n]),
                    BorderThickness = new Thickness(2), BorderBrush = Brushes.Transparent,
                    Cursor = Cursors.Hand, ToolTip = UI.LabelNames[n] + " label"
                };
                // Labels toggle independently. A click adds the dot's number to the filter's label
                // set or removes it, so several labels can be chosen at once.
                dot.MouseLeftButtonUp += (s, e) => { if (_w.Filter.Labels.Contains(n)) _w.Filter.Labels.Remove(n); else _w.Filter.Labels.Add(n); _w.Requery(true); UpdateFilterUi(); };
                _labelDots.Add(dot);
                grp.Children.Add(dot);
            }

            // Starts collapsed. UpdateFilterUi shows it only while the filter reports itself
            // active.
            _clearBtn = UI.TextButton("\uE711", "Clear", "Clear all filters", ClearFilters);
            _clearBtn.Margin = new Thickness(12, 0, 0, 0);
            _clearBtn.Visibility = Visibility.Collapsed;
            grp.Children.Add(_clearBtn);

            // The sort group was not made with NewGroup, so it gets its leading separator here. It
            // is added last so it sits at the end of the row.
            sort.Children.Insert(0, Sep());
            row.Children.Add(sort);
            bar.Child = row;
            return bar;
        }

        /// <summary>
        /// Each group opens with a separator and is appended to host at once. Groups therefore
        /// appear in the order they are created.
        /// </summary>
        static StackPanel NewGroup(Panel host) {
            var s = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 3, 0, 3) };
            s.Children.Add(Sep());
            host.Children.Add(s);
            return s;
        }

        static FrameworkElement Sep() => new Border {
            Width = 1, Height = 18,
            Background = Theme.B(Theme.Current.Border),
            Margin = new Thickness(12, 0, 12, 0)
        };

        /// <summary>
        /// Choosing a key always resets the direction to ascending (false). IsChecked is read once
        /// when the menu is built.
        /// </summary>
        MenuItem SortItem(string label, SortKey k) {
            var m = Menus.Item(label, () => _w.SetSort(k, false));
            m.IsCheckable = true;
            m.IsChecked = _w.Cat.Sort == k;
            return m;
        }

        /// <summary>
        /// Does nothing before the filter bar exists. The label is the last child of the sort
        /// button's StackPanel content, and the direction button's content is a TextBlock. names is
        /// indexed by the numeric value of Cat.Sort, so its entries must line up with SortKey's
        /// values.
        /// </summary>
        public void UpdateSortButton() {
            if (_sortBtn == null) return;
            string[] names = { "Capture date", "File name", "Rating", "Import order" };
            var content = (StackPanel)_sortBtn.Content;
            ((TextBlock)content.Children[content.Children.Count - 1]).Text = names[(int)_w.Cat.Sort] + "  ▾";
            ((TextBlock)_dirBtn.Content).Text = _w.Cat.SortDesc ? "\uE74B" : "\uE74A";
            _dirBtn.ToolTip = _w.Cat.SortDesc ? "Descending - click for ascending" : "Ascending - click for descending";
        }

        /// <summary>
        /// A star is filled if it is below the filter minimum or below the hovered star. Previewed
        /// stars take the lighter mix colour. For example, with MinRating 2 and hover 4, stars 1 to
        /// 4 are filled and lighter, and star 5 is an outline. The label also shows the active
        /// minimum.
        /// </summary>
        void PaintStars(int hover) {
            var p = Theme.Current;
            int shown = _w.Filter.MinRating;
            for (int i = 0; i < 5; i++) {
                bool on = i < shown, previewed = hover > 0 && i < hover;
                _ratingStars[i].Text = on || previewed ? "\uE735" : "\uE734";
                _ratingStars[i].Foreground = Theme.B(previewed ? Theme.Mix(p.Accent, Colors.White, 0.3) : on ? p.Accent : p.SubText);
            }
            _ratingLabel.Text = shown > 0 ? "Rating ≥ " + shown : "Rating";
        }

        /// <summary>
        /// Syncs every filter-bar control and the empty-state overlay with the window's Filter. A
        /// FlagMode outside the four known values shows as All.
        /// </summary>
        void UpdateFilterUi() {
            var f = _w.Filter;
            PaintStars(0);
            _flagSeg.Select(f.FlagMode == 99 ? 0 : f.FlagMode == 1 ? 1 : f.FlagMode == 0 ? 2 : f.FlagMode == -1 ? 3 : 0, false);
            for (int i = 0; i < _labelDots.Count; i++) {
                bool on = f.Labels.Contains(i + 1);
                _labelDots[i].BorderBrush = on ? Theme.B(Theme.Current.Text) : Brushes.Transparent;
                // With no labels chosen, every dot is fully opaque. Once any label is chosen,
                // unchosen dots dim to 0.45 and chosen dots gain a text-coloured ring.
                _labelDots[i].Opacity = f.Labels.Count == 0 || on ? 1 : 0.45;
            }
            bool active = f.IsActive;
            // The slide-in runs only on the change from hidden to visible, not on every refresh
            // while filters stay active.
            if (active && _clearBtn.Visibility != Visibility.Visible) { _clearBtn.Visibility = Visibility.Visible; Anim.SlideIn(_clearBtn, -8, 0, 200, 0); }
            else if (!active) _clearBtn.Visibility = Visibility.Collapsed;
            UpdateEmptyState();
        }

        /// <summary>
        /// Resets the four filter parts to neutral values: rating 0, flag mode 99, no labels, empty
        /// text. Clearing the box restarts the search timer through TextChanged, so the timer is
        /// stopped afterwards. The direct requery below then runs once, immediately.
        /// </summary>
        public void ClearFilters() {
            var f = _w.Filter;
            f.MinRating = 0;
            f.FlagMode = 99;
            f.Labels.Clear();
            f.Text = "";
            _search.Text = "";
            _searchTimer.Stop();
            _w.Requery(true);
            UpdateFilterUi();
        }

        /// <summary>When the grid has nothing to show, name the reason and offer
        /// the next action — instead of 400 pixels of nothing.</summary>
        public void UpdateEmptyState() {
            // 0 = nothing to say, 1 = library is empty, 2 = toolbar / filters hide everything.
            int kind = _w.Cat.Photos.Count == 0 ? 1 : _w.View.Count == 0 ? 2 : 0;
            // Kind 1 (no photos at all) takes priority over kind 2. For example, 0 photos gives 1,
            // and 50 photos with an empty view gives 2. The early return means the overlay is
            // rebuilt and re-animated only when the kind changes.
            if (kind == _emptyKind) return;
            _emptyKind = kind;
            var p = Theme.Current;
            // Kind 0 drops the old overlay content and collapses it so the grid underneath gets
            // input again.
            if (kind == 0) { _empty.Child = null; _empty.Visibility = Visibility.Collapsed; return; }
            _empty.Visibility = Visibility.Visible;

            var stack = new StackPanel {
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 460
            };
            if (kind == 1) {
                var badge = new Border {
                    Width = 96, Height = 72, CornerRadius = new CornerRadius(12),
                    BorderBrush = Theme.B(p.Border), BorderThickness = new Thickness(1),
                    Background = Theme.B(UI.Raised),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 22)
                };
                var ic = Theme.Icon("\uEB9F", 30);
                ic.Foreground = Theme.B(p.Accent);
                badge.Child = ic;
                stack.Children.Add(badge);
                var hd = (TextBlock)Theme.Heading("Your library is empty", 30);
                hd.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                stack.Children.Add(hd);
                var tx = Theme.Text("Import a folder of photos to start. Lens reads them in place and never changes your originals: ratings, keywords and edits live in the catalog.", 13.5, Theme.B(p.SubText));
                tx.TextWrapping = TextWrapping.Wrap; tx.TextAlignment = TextAlignment.Center;
                tx.Margin = new Thickness(0, 10, 0, 22);
                stack.Children.Add(tx);
                var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
                var go = UI.AccentButton("Import a folder…", _w.Import);
                row.Children.Add(go);
                var seed = UI.TextButton("\uEB9F", "Try sample photos", "Lens paints 12 original sample photos into its data folder", _w.ImportSamples);
                seed.Margin = new Thickness(10, 0, 0, 0);
                row.Children.Add(seed);
                stack.Children.Add(row);
                var drop = Theme.Text("or drop folders and photos anywhere in this window", 12, Theme.B(p.SubText));
                drop.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                drop.Margin = new Thickness(0, 14, 0, 0);
                stack.Children.Add(drop);
            } else {
                // Library has photos, but filters or the toolbar exclude them.
                var ht = (TextBlock)Theme.Heading("No photos match", 24);
                ht.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                stack.Children.Add(ht);
                var tx = Theme.Text(_w.Filter.IsActive ? "Try fewer filters." : "This folder or collection is empty. Drag photos onto a collection to add them.", 13, Theme.B(p.SubText));
                tx.HorizontalAlignment = System.Windows.HorizontalAlignment.Center; tx.TextWrapping = TextWrapping.Wrap;
                tx.TextAlignment = TextAlignment.Center; tx.Margin = new Thickness(0, 8, 0, 16);
                stack.Children.Add(tx);
                // Clear filters is offered only when the filter is active. Otherwise the emptiness
                // comes from the chosen source.
                if (_w.Filter.IsActive) {
                    var clear = UI.TextButton("\uE71C", "Clear filters", null, ClearFilters);
                    clear.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                    stack.Children.Add(clear);
                }
            }
            _empty.Child = stack;
            Anim.SlideIn(stack, 0, 14, 320, 60);
        }

        /// <summary>Rebuilds the left rail: smart collections, the folders the
        /// library is imported from, and your own collections.</summary>
        public void RefreshNav() {
            // Rebuilds the rail from nothing on each call. A row is highlighted when its source
            // kind and key match the filter's Source and SourceKey.
            var p = Theme.Current;
            _nav.Children.Clear();
            var cat = _w.Cat;
            var f = _w.Filter;

            _nav.Children.Add(Section("Catalog", null));
            _nav.Children.Add(NavRow("\uEB9F", "All photographs", cat.Photos.Count, 0, f.Source == SourceKind.All,
                () => SetSource(SourceKind.All, "")));
            _nav.Children.Add(NavRow("\uE7C1", "Picks", cat.Photos.Count(x => x.Flag == PhotoFlag.Pick), 0, f.Source == SourceKind.Picks,
                () => SetSource(SourceKind.Picks, "")));
            _nav.Children.Add(NavRow("\uE790", "Edited", cat.Photos.Count(x => x.Edited), 0, f.Source == SourceKind.Edited,
                () => SetSource(SourceKind.Edited, "")));
            // The Previous import count runs a fresh Recent-only filter through Cat.Query. The
            // count comes from the catalog's own query rather than being worked out here.
            var recent = new Filter { Source = SourceKind.Recent };
            _nav.Children.Add(NavRow("\uE81C", "Previous import", cat.Query(recent, SortKey.Date, false).Count, 0,
                f.Source == SourceKind.Recent, () => SetSource(SourceKind.Recent, "")));

            _nav.Children.Add(Section("Folders", UI.IconButton("\uE710", "Import a folder", _w.Import)));
            // Folders the user imported from are real sources even before any
            // photo has landed in them — otherwise they'd vanish from the rail.
            var folders = new List<string>();
            // Roots come first, then Cat.Folders(), with case-insensitive duplicates dropped. A
            // case-insensitive sort then places any parent path before its subfolders.
            foreach (string r in cat.Roots)
                if (!folders.Any(x => string.Equals(x, r, StringComparison.OrdinalIgnoreCase))) folders.Add(r);
            foreach (string fo in cat.Folders())
                if (!folders.Any(x => string.Equals(x, fo, StringComparison.OrdinalIgnoreCase))) folders.Add(fo);
            folders.Sort(StringComparer.OrdinalIgnoreCase);
            if (folders.Count == 0) {
                var none = Theme.Text("No folders yet", 12, Theme.B(p.SubText));
                none.Margin = new Thickness(18, 2, 0, 6);
                _nav.Children.Add(none);
            }
            foreach (string fo in folders) {
                var roots = cat.Roots;
                // best is the longest root that equals the folder or contains it at a backslash
                // boundary. Adding the trailing backslash stops C:\Pic from matching C:\Pictures.
                // For example, root D:\Photos and folder D:\Photos\2021\Trip leave 2021\Trip after
                // trimming, which gives depth 2. A folder equal to a root, or under no root, stays
                // at depth 0.
                string best = roots.Where(r => fo.Equals(r, StringComparison.OrdinalIgnoreCase) ||
                    fo.StartsWith(r.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)).OrderByDescending(r => r.Length).FirstOrDefault();
                int depth = 0;
                if (best != null && fo.Length > best.Length)
                    depth = fo.Substring(best.Length).Trim('\\').Split('\\').Length;
                // Uses the last path segment as the row name, falling back to the full path when
                // GetFileName yields nothing.
                string name = System.IO.Path.GetFileName(fo.TrimEnd('\\'));
                if (string.IsNullOrEmpty(name)) name = fo;
                string folder = fo;
                // Counts photos in this folder or any folder beneath it, so a parent's count
                // includes its subfolders' photos.
                int count = cat.Photos.Count(x => x.Folder.Equals(folder, StringComparison.OrdinalIgnoreCase) ||
                    x.Folder.StartsWith(folder.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase));
                // Top-level folders get a different glyph from nested ones. The context menu is
                // produced by a function, so each right-click builds fresh items.
                var row = NavRow(depth == 0 ? "\uE8B7" : "\uE8D5", name, count, depth,
                    f.Source == SourceKind.Folder && string.Equals(f.SourceKey, fo, StringComparison.OrdinalIgnoreCase),
                    () => SetSource(SourceKind.Folder, folder), () => new object[] {
                        Menus.Item("\uE8E5", "Show in Explorer", () => { try { System.Diagnostics.Process.Start("explorer.exe", "\"" + folder + "\""); } catch { } }),
                        Menus.Item("\uE72C", "Re-scan for new photos", () => _w.ImportPaths(new[] { folder })),
                        new Separator(),
                        Menus.Item("\uE74D", "Remove from catalog…", () => _w.RemoveFolder(folder))
                    });
                row.ToolTip = fo;
                _nav.Children.Add(row);
            }

            _nav.Children.Add(Section("Collections", UI.IconButton("\uE710", "New collection (adds the selected photos)", _w.NewCollection)));
            if (cat.Collections.Count == 0) {
                var hint = Theme.Text("Drag photos here after you make one", 12, Theme.B(p.SubText));
                hint.Margin = new Thickness(18, 2, 0, 6);
                _nav.Children.Add(hint);
            }
            // Counts only ids the catalog still resolves through Get. Passing the collection as
            // the last argument makes the row accept dragged photos.
            foreach (var col in cat.Collections)
            _nav.Children.Add(NavRow("\uE8F1", col.Name, col.PhotoIds.Count(id => cat.Get(id) != null), 0,
                    f.Source == SourceKind.Collection && f.SourceKey == col.Id, () => SetSource(SourceKind.Collection, col.Id), () => new object[] {
                        Menus.Item("\uE710", "Add selected photos", () => _w.AddToCollection(col, _w.Selected)),
                        Menus.Item("\uE70F", "Rename…", () => _w.RenameCollection(col)),
                        new Separator(),
                        Menus.Item("\uE74D", "Delete collection…", () => _w.DeleteCollection(col))
                    }, col));
        }

        /// <summary>
        /// Only updates the filter and requeries. The rail's highlight is worked out in RefreshNav,
        /// not here.
        /// </summary>
        void SetSource(SourceKind k, string key) {
            _w.Filter.Source = k;
            _w.Filter.SourceKey = key;
            _w.Requery(true);
        }

        /// <summary>
        /// A header with the title and an optional action button docked to the right. The button is
        /// shrunk to 24 by 22, and its content must be a TextBlock for the font-size change.
        /// </summary>
        FrameworkElement Section(string title, Button action) {
            var p = Theme.Current;
            var d = new DockPanel { Margin = new Thickness(18, 14, 8, 4) };
            if (action != null) {
                action.Width = 24; action.Height = 22;
                ((TextBlock)action.Content).FontSize = 11;
                action.Foreground = Theme.B(p.SubText);
                DockPanel.SetDock(action, Dock.Right);
                d.Children.Add(action);
            }
            var t = Theme.Heading(title, 14.5);
            t.Foreground = Theme.B(p.SubText);
            d.Children.Add(t);
            return d;
        }

        /// <summary>
        /// Indents 14 pixels per depth level; for example, depth 2 gives a left padding of 38.
        /// Selected rows get an accent tint of alpha 42 and a 3-pixel accent bar. The bar's left
        /// margin of -10 - depth * 14 cancels the padding, so it sits at the row's left edge at any
        /// depth.
        /// </summary>
        FrameworkElement NavRow(string glyph, string name, int count, int depth, bool selected,
            Action click, Func<object[]> menu = null, PhotoCollection dropTarget = null) {
            var p = Theme.Current;
            // Each row gets its own brush, so hover and drag animations on it leave other rows
            // alone.
            var bg = new SolidColorBrush(selected
                ? Color.FromArgb(42, p.Accent.R, p.Accent.G, p.Accent.B) : Colors.Transparent);
            var row = new Border {
                Margin = new Thickness(8, 1, 8, 1),
                Padding = new Thickness(10 + depth * 14, 5, 10, 5),
                CornerRadius = new CornerRadius(6),
                Background = bg, Cursor = Cursors.Hand
            };
            var dock = new Grid();
            dock.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            dock.ColumnDefinitions.Add(new ColumnDefinition());
            dock.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var ic = Theme.Icon(glyph, 12.5);
            ic.Width = 18;
            ic.Foreground = Theme.B(selected ? p.Accent : p.SubText);
            ic.Margin = new Thickness(0, 0, 8, 0);
            dock.Children.Add(ic);
            var nameT = Theme.Text(name, 12.8, Theme.B(selected ? p.Text : Theme.Mix(p.Text, p.SubText, 0.35)));
            nameT.TextTrimming = TextTrimming.CharacterEllipsis;
            System.Windows.Controls.Grid.SetColumn(nameT, 1);
            dock.Children.Add(nameT);
            var cnt = Theme.Text(count.ToString(System.Globalization.CultureInfo.InvariantCulture), 11.5, Theme.B(p.SubText));
            cnt.Margin = new Thickness(8, 0, 0, 0);
            System.Windows.Controls.Grid.SetColumn(cnt, 2);
            dock.Children.Add(cnt);
            row.Child = dock;

            if (selected) {
                var bar = new Border {
                    Width = 3, CornerRadius = new CornerRadius(2), Background = Theme.B(p.Accent),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    Margin = new Thickness(-10 - depth * 14, 2, 0, 2)
                };
                dock.Children.Add(bar);
                Anim.SlideIn(bar, 0, 6, 200, 0);
            }

            var hoverC = Color.FromArgb(20, 255, 255, 255);
            // selected is captured when the row is built, so only unselected rows take the hover
            // tint.
            row.MouseEnter += (s, e) => { if (!selected) Anim.ColorTo(bg, hoverC, 120); };
            row.MouseLeave += (s, e) => { if (!selected) Anim.ColorTo(bg, Colors.Transparent, 200); };
            // Releasing the left button over the row runs its click action, usually a SetSource
            // call.
            row.MouseLeftButtonUp += (s, e) => click();
            // Builds a new ContextMenu from menu() on each right-click, so its items reflect the
            // state at that moment. Marking the event handled stops it from bubbling to parent
            // elements.
            if (menu != null) row.MouseRightButtonUp += (s, e) => {
                e.Handled = true;
                var cm = new ContextMenu();
                foreach (var it in menu()) cm.Items.Add(it);
                cm.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
                cm.IsOpen = true;
            };
            if (dropTarget != null) {
                row.AllowDrop = true;
                row.DragOver += (s, e) => {
                    // Only drags carrying LensPhotoIds data are accepted, as a copy, and the row
                    // brightens to alpha 80 while one is over it.
                    if (e.Data.GetDataPresent("LensPhotoIds")) { e.Effects = DragDropEffects.Copy; e.Handled = true; Anim.ColorTo(bg, Color.FromArgb(80, p.Accent.R, p.Accent.G, p.Accent.B), 100); }
                };
                // On leaving, the row returns to its resting tint: the selected accent or
                // transparent.
                row.DragLeave += (s, e) => Anim.ColorTo(bg, selected ? Color.FromArgb(42, p.Accent.R, p.Accent.G, p.Accent.B) : Colors.Transparent, 160);
                row.Drop += (s, e) => {
                    if (!e.Data.GetDataPresent("LensPhotoIds")) return;
                    e.Handled = true;
                    // The payload is a comma-separated id list, and ids the catalog cannot resolve
                    // are dropped. For example, a,b,zz with zz unknown adds two photos.
                    string ids = (string)e.Data.GetData("LensPhotoIds");
                    var list = ids.Split(',').Select(id => _w.Cat.Get(id)).Where(x => x != null).ToList();
                    _w.AddToCollection(dropTarget, list);
                };
            }
            return row;
        }

        // ---------------- context menu ----------------

        void ShowGridMenu() {
            // Does nothing when the selection is empty. sel is captured at open time for the
            // keyword and collection actions. Rating, flag and label items call window methods
            // that take no photo list.
            var sel = _w.Selected;
            if (sel.Count == 0) return;
            var rating = Menus.Item("\uE734", "Rating");
            // Text after the tab is shown as the shortcut hint. Items run from no stars up to five
            // stars.
            for (int i = 0; i <= 5; i++) { int r = i; rating.Items.Add(Menus.Item(i == 0 ? "No stars\t0" : new string('★', i) + "\t" + i, () => _w.SetRating(r))); }
            var flag = Menus.Item("\uE7C1", "Flag");
            flag.Items.Add(Menus.Item("Pick\tP", () => _w.SetFlag(PhotoFlag.Pick)));
            flag.Items.Add(Menus.Item("Reject\tX", () => _w.SetFlag(PhotoFlag.Reject)));
            flag.Items.Add(Menus.Item("Unflag\tU", () => _w.SetFlag(PhotoFlag.None)));
            var label = Menus.Item("\uE790", "Colour label");
            // Labels 1 to 4 show the shortcuts 6 to 9, so label 2 shows 7. Labels 0 and 5 show
            // none.
            for (int i = 0; i <= 5; i++) { int l = i; label.Items.Add(Menus.Item(UI.LabelNames[i] + (i >= 1 && i <= 4 ? "\t" + (i + 5) : ""), () => _w.SetLabel(l))); }
            var addTo = Menus.Item("\uE8F1", "Add to collection");
            foreach (var c in _w.Cat.Collections) { var cc = c; addTo.Items.Add(Menus.Item(c.Name, () => _w.AddToCollection(cc, sel))); }
            if (_w.Cat.Collections.Count > 0) addTo.Items.Add(new Separator());
            addTo.Items.Add(Menus.Item("New collection…", _w.NewCollection));
            var presets = Menus.Item("\uE790", "Apply preset");
            // Built-in presets are listed before user presets.
            foreach (var pr in _w.BuiltInPresets.Concat(_w.UserPresets)) { var pp = pr; presets.Items.Add(Menus.Item(pr.Name, () => _w.ApplyPreset(pp))); }

            var cm = new ContextMenu();
            cm.Items.Add(Menus.Item("\uE790", "Open in Develop\tD", () => _w.ShowMode("Develop", true)));
            cm.Items.Add(new Separator());
            cm.Items.Add(rating);
            cm.Items.Add(flag);
            cm.Items.Add(label);
            cm.Items.Add(Menus.Item("\uE70F", "Add keywords…", () => {
                // A null prompt result skips the call. Otherwise the text is split on commas and
                // handed to AddKeywords.
                string s = Dialogs.Prompt(_w, "Add keywords", "Keywords (separate with commas)", "");
                if (s != null) _w.AddKeywords(sel, s.Split(','));
            }));
            cm.Items.Add(addTo);
            cm.Items.Add(new Separator());
            cm.Items.Add(presets);
            cm.Items.Add(Menus.Item("\uE8C8", "Copy settings\tCtrl+Shift+C", _w.CopySettings));
            cm.Items.Add(Menus.Item("\uE77F", "Paste settings\tCtrl+Shift+V", _w.PasteSettings));
            // Sync is offered only when more than one photo is selected.
            if (sel.Count > 1)
                cm.Items.Add(Menus.Item("\uE895", "Sync settings…\tCtrl+Shift+S", _w.SyncSettings));
            cm.Items.Add(Menus.Item("\uE777", "Reset develop settings", _w.ResetSelected));
            cm.Items.Add(new Separator());
            cm.Items.Add(Menus.Item("\uEDE1", "Export…\tCtrl+Shift+E", _w.ExportSelected));
            cm.Items.Add(Menus.Item("\uE8E5", "Show in Explorer", _w.ShowInExplorer));
            cm.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            cm.IsOpen = true;
        }

        // ---------------- info panel ----------------

        void RebuildInfo() {
            // With no selection or no current photo, it shows a placeholder and stops. A single
            // selection shows the thumbnail preview, name and folder. A multiple selection shows a
            // count, and its rows show a shared value or Mixed.
            var p = Theme.Current;
            _infoBody.Children.Clear();
            var sel = _w.Selected;
            var cur = _w.Current;
            if (sel.Count == 0 || cur == null) {
                var t = Theme.Text("Select a photo to see its details.", 12.5, Theme.B(p.SubText));
                t.TextWrapping = TextWrapping.Wrap;
                _infoBody.Children.Add(t);
                return;
            }
            bool multi = sel.Count > 1;

            if (!multi) {
                // If no thumbnail is available yet, the preview is skipped. OnThumbReady schedules
                // another rebuild so it can appear later.
                var px = _w.Thumbs.Get(cur, true);
                if (px != null) {
                    var img = new System.Windows.Controls.Image {
                        Source = px, MaxHeight = 170, Stretch = Stretch.Uniform,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 2, 0, 10)
                    };
                    RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                    _infoBody.Children.Add(img);
                }
            }
            var nameT = Theme.Text(multi ? sel.Count + " photos selected" : cur.Name, 13.5, Theme.B(p.Text));
            nameT.FontWeight = FontWeights.SemiBold;
            nameT.TextTrimming = TextTrimming.CharacterEllipsis;
            _infoBody.Children.Add(nameT);
            var pathT = Theme.Text(multi ? "Changes apply to all of them" : cur.Folder, 11.5, Theme.B(p.SubText));
            pathT.TextTrimming = TextTrimming.CharacterEllipsis;
            pathT.ToolTip = multi ? null : cur.Folder;
            pathT.Margin = new Thickness(0, 1, 0, 10);
            _infoBody.Children.Add(pathT);

            // Flag + rating
            var frRow = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var flags = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(flags, Dock.Right);
            // allPick is true only if every selected photo is a pick. Pressing Pick then clears
            // the flag on all of them; otherwise it makes them all picks. Reject works the same
            // way.
            bool allPick = sel.All(x => x.Flag == PhotoFlag.Pick), allRej = sel.All(x => x.Flag == PhotoFlag.Reject);
            flags.Children.Add(FlagToggle("\uE7C1", "Pick (P)", allPick, () => _w.SetFlag(allPick ? PhotoFlag.None : PhotoFlag.Pick)));
            flags.Children.Add(FlagToggle("\uE711", "Reject (X)", allRej, () => _w.SetFlag(allRej ? PhotoFlag.None : PhotoFlag.Reject)));
            frRow.Children.Add(flags);
            // -1 marks differing ratings. StarPicker then shows every star as an outline and a
            // Mixed ratings tooltip.
            int commonRating = sel.All(x => x.Rating == cur.Rating) ? cur.Rating : -1;
            frRow.Children.Add(StarPicker(commonRating));
            _infoBody.Children.Add(frRow);

            var labRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            // -1 when labels differ, so no dot is ringed. Dot 0 means no label: it is a
            // transparent circle with an X glyph and a thin border.
            int commonLabel = sel.All(x => x.Label == cur.Label) ? cur.Label : -1;
            for (int i = 0; i <= 5; i++) {
                int l = i;
                bool on = commonLabel == i;
                // Border thickness is 2 for the current label, 1 for an unselected no-label dot,
                // and 0 otherwise.
                var dot = new Border {
                    Width = 18, Height = 18, CornerRadius = new CornerRadius(9),
                    Background = i == 0 ? Brushes.Transparent : Theme.B(UI.LabelColors[i]),
                    BorderThickness = new Thickness(on ? 2 : i == 0 ? 1 : 0),
                    BorderBrush = Theme.B(on ? p.Text : p.SubText),
                    Margin = new Thickness(0, 0, 7, 0), Cursor = Cursors.Hand,
                    ToolTip = UI.LabelNames[i] + (i >= 1 && i <= 4 ? " (" + (i + 5) + ")" : "")
                };
                if (i == 0) { var x = Theme.Icon("\uE711", 7); x.Foreground = Theme.B(p.SubText); dot.Child = x; }
                dot.MouseLeftButtonUp += (s, e) => _w.SetLabel(l);
                labRow.Children.Add(dot);
            }
            _infoBody.Children.Add(labRow);

            // Metadata grid
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(86) });
            g.ColumnDefinitions.Add(new ColumnDefinition());
            // Applies get to the current photo, then to each selected photo. It returns Mixed at
            // the first string that differs, otherwise the shared value.
            Func<Func<Photo, string>, string> mixed = get => {
                string first = get(cur); foreach (var x in sel) if (get(x) != first) return "Mixed"; return first;
            };
            AddMeta(g, "Captured", mixed(x => x.DateTaken?.ToString("d MMM yyyy, HH:mm", System.Globalization.CultureInfo.InvariantCulture) ?? "—"));
            // Prefixes Make unless Camera already starts with it. For example, Canon with EOS R5
            // gives Canon EOS R5, while Canon EOS R5 stays as it is. An empty Camera gives the
            // dash whatever Make holds.
            AddMeta(g, "Camera", mixed(x => x.Camera.Length > 0 ? (x.Make.Length > 0 && !x.Camera.StartsWith(x.Make) ? x.Make + " " : "") + x.Camera : "—"));
            AddMeta(g, "Lens", mixed(x => x.LensModel.Length > 0 ? x.LensModel : "—"));
            AddMeta(g, "Exposure", mixed(x => Expo(x)));
            AddMeta(g, "Dimensions", mixed(x => x.Width + " × " + x.Height));
            // With a crop or rotation, shows the developed size plus ", edited". Other edits show
            // Edited, and unedited photos show Original.
            AddMeta(g, "Developed", mixed(x => x.Edited ? (x.Settings.HasCrop || x.Settings.Rot != 0 ? x.DevelopedSize.Width + " × " + x.DevelopedSize.Height + ", edited" : "Edited") : "Original"));
            // Shows the extension without its dot, in upper case, followed by the formatted file
            // size.
            AddMeta(g, "File", mixed(x => (System.IO.Path.GetExtension(x.Path) ?? "").TrimStart('.').ToUpperInvariant() + "  ·  " + ImageIO.FormatSize(x.FileSize)));
            // The total is added only for multiple photos.
            if (multi) AddMeta(g, "Total size", ImageIO.FormatSize(sel.Sum(x => x.FileSize)));
            _infoBody.Children.Add(g);
        }

        /// <summary>
        /// Joins the non-empty shutter, aperture, ISO and focal strings with three spaces. All
        /// empty gives the dash.
        /// </summary>
        static string Expo(Photo x) {
            var parts = new[] { x.Shutter, x.Aperture, x.Iso, x.Focal }.Where(v => v.Length > 0);
            string s = string.Join("   ", parts.ToArray());
            return s.Length > 0 ? s : "—";
        }

        /// <summary>
        /// Appends an Auto-height row and places the key in column 0 and the value in column 1. The
        /// exact strings Mixed and the dash are drawn in the dimmer colour.
        /// </summary>
        static void AddMeta(Grid g, string k, string v) {
            var p = Theme.Current;
            int r = g.RowDefinitions.Count;
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var kt = Theme.Text(k, 12, Theme.B(p.SubText));
            kt.Margin = new Thickness(0, 3, 0, 3);
            kt.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            System.Windows.Controls.Grid.SetRow(kt, r);
            g.Children.Add(kt);
            var vt = Theme.Text(v, 12, Theme.B(v == "Mixed" || v == "—" ? p.SubText : p.Text));
            vt.TextWrapping = TextWrapping.Wrap;
            vt.Margin = new Thickness(0, 3, 0, 3);
            System.Windows.Controls.Grid.SetRow(vt, r); System.Windows.Controls.Grid.SetColumn(vt, 1);
            g.Children.Add(vt);
        }

        /// <summary>Pick / Reject — toggling the one that's already on clears
        /// the flag.</summary>
        Button FlagToggle(string glyph, string tip, bool on, Action click) {
            var p = Theme.Current;
            var b = UI.IconButton(glyph, tip, click);
            // An active reject toggle, recognised by its glyph, gets a red tone. An active pick
            // toggle uses the accent colour.
            b.Foreground = Theme.B(on ? (glyph == "\uE711" ? Color.FromRgb(224, 108, 95) : p.Accent) : p.SubText);
            if (on) b.Background = Theme.B(Color.FromArgb(34, 255, 255, 255));
            return b;
        }

        /// <summary>
        /// rating is fixed when the picker is built. Clicking the current rating sets 0; any other
        /// star sets that count. With -1 (mixed), every click sets the clicked count.
        /// </summary>
        FrameworkElement StarPicker(int rating) {
            var p = Theme.Current;
            var host = new StackPanel {
                Orientation = Orientation.Horizontal, Background = Brushes.Transparent,
                Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center
            };
            var stars = new List<TextBlock>();
            Action<int> paint = hover => {
                for (int i = 0; i < 5; i++) {
                    bool on = i < rating, previewed = hover > 0 && i < hover;
                    stars[i].Text = on || previewed ? "\uE735" : "\uE734";
                    stars[i].Foreground = Theme.B(previewed ? Theme.Mix(p.Accent, Colors.White, 0.3) : on ? p.Accent : p.SubText);
                }
            };
            for (int i = 1; i <= 5; i++) {
                int n = i;
                var st = Theme.Icon("\uE734", 15);
                st.Padding = new Thickness(0, 0, 5, 0);
                st.MouseEnter += (s, e) => paint(n);
                st.MouseLeftButtonUp += (s, e) => _w.SetRating(rating == n ? 0 : n);
                stars.Add(st);
                host.Children.Add(st);
            }
            host.MouseLeave += (s, e) => paint(0);
            paint(0);
            if (rating < 0) host.ToolTip = "Mixed ratings";
            return host;
        }

        void RebuildKeywords() {
            var p = Theme.Current;
            _kwBody.Children.Clear();
            var sel = _w.Selected;
            if (sel.Count == 0) {
                _kwBody.Children.Add(Theme.Text("Select photos to tag them.", 12.5, Theme.B(p.SubText)));
                return;
            }
            // Keywords only part of the selection carries show their count
            // and are dimmed.
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var order = new List<string>();
            foreach (var x in sel) foreach (var k in x.Keywords) {
                if (!counts.ContainsKey(k)) { counts[k] = 0; order.Add(k); }
                counts[k]++;
            }
            var wrap = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
            foreach (var k in order) {
                var kw = k;
                // The chip's remove action removes the keyword from every selected photo, not only
                // those that carry it.
                var chip = UI.Chip(counts[k] < sel.Count ? k + "  " + counts[k] + "/" + sel.Count : k, () => _w.RemoveKeyword(sel, kw), null);
                if (counts[k] < sel.Count) chip.Opacity = 0.7;
                wrap.Children.Add(chip);
            }
            if (order.Count == 0) {
                var none = Theme.Text("No keywords yet.", 12, Theme.B(p.SubText));
                none.Margin = new Thickness(0, 0, 0, 8);
                _kwBody.Children.Add(none);
            }
            else _kwBody.Children.Add(wrap);

            var grid = new Grid { Margin = new Thickness(0, 2, 0, 10) };
            var add = new TextBox();
            var hint = Theme.Text("Add keywords, separate with commas", 12, Theme.B(p.SubText));
            hint.Margin = new Thickness(9, 0, 0, 0);
            hint.IsHitTestVisible = false;
            add.TextChanged += (s, e) => hint.Visibility = add.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            add.KeyDown += (s, e) => {
                // Only a non-blank entry is sent; the raw comma-split parts go to AddKeywords for
                // the captured selection.
                if (e.Key == Key.Return && add.Text.Trim().Length > 0) {
                    e.Handled = true;
                    var parts = add.Text.Split(',');
                    _w.AddKeywords(sel, parts);
                    // The keyword set changed and the panel rebuilds; put
                    // keyboard focus back in the box for the next one.
                    Dispatcher.BeginInvoke(new Action(FocusKeywordBox), System.Windows.Threading.DispatcherPriority.Background);
                }
                else if (e.Key == Key.Escape) { add.Text = ""; Grid.Focus(); e.Handled = true; }
            };
            grid.Children.Add(add);
            grid.Children.Add(hint);
            _kwBody.Children.Add(grid);
            _kwBox = add;

            // Suggestions — keywords from the rest of the library.
            var suggest = _w.Cat.AllKeywords().Where(k => !counts.ContainsKey(k) || counts[k] < sel.Count).Take(24).ToList();
            if (suggest.Count > 0) {
                var lt = UI.Caps("SUGGESTIONS");
                lt.Margin = new Thickness(0, 0, 0, 6);
                _kwBody.Children.Add(lt);
                var sw = new WrapPanel();
                foreach (var k in suggest) {
                    var kw = k;
                    var chip = UI.Chip("+ " + k, null, () => _w.AddKeywords(sel, new[] { kw }));
                    chip.Background = Brushes.Transparent;
                    sw.Children.Add(chip);
                }
                _kwBody.Children.Add(sw);
            }
        }

        /// <summary>After keywords are added the info panel rebuilds its chips,
        /// which would strand focus on orphans; this pulls it back.</summary>
        void FocusKeywordBox() { if (_kwBox != null) _kwBox.Focus(); }
    }
}
