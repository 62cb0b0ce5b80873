/*
 * Builds a WPF main window with its own chrome. A top bar holds the app and document name,
 * quick-action buttons, an optional command-search button and the caption buttons. An optional
 * Ribbon sits on the left, a status bar at the bottom and the caller's Body fills the rest. All of
 * it sits in one root grid, so the toast, the command palette and the backstage are added later to
 * the same cell and draw over the chrome. The window title follows DocumentName and Dirty through
 * UpdateTitle. The palette and the backstage read BackstageItems, BackstageHome and
 * Ribbon.Commands each time they open, so later changes show on the next open.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using System.Windows.Threading;

namespace Dratazo.Common
{
    /// <summary>
    /// Base window for an application: the caller builds it with a name and a ribbon choice, then
    /// sets Body and adds status items, quick actions, shortcuts and BackstageItems.
    /// </summary>
    public class AppWindow : Window
    {
        /// <summary>
        /// Used only by FitMaximized, to measure how far a maximized window reaches past the screen
        /// edges.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int index);

        public readonly string AppName;
        /// <summary>
        /// Null when the window is built without a ribbon; ShowPalette then returns at once, and
        /// the Loaded handler skips the ribbon animation.
        /// </summary>
        public readonly Ribbon Ribbon;
        /// <summary>
        /// LastChildFill is turned off in the constructor, so items docked left and right keep
        /// their natural width instead of the last one stretching.
        /// </summary>
        public readonly DockPanel StatusBar = new DockPanel();

        /// <summary>
        /// Added last to the chrome DockPanel, so it takes whatever space the top bar, ribbon and
        /// status bar leave; Body reads and writes its Child.
        /// </summary>
        private readonly Border _contentHost = new Border();
        /// <summary>
        /// A single-cell grid: the chrome is its first child, and overlays added later share the
        /// cell and draw on top in the order they are added.
        /// </summary>
        private readonly Grid _root = new Grid();
        private readonly TextBlock _docTitle;
        /// <summary>
        /// Non-null only while a backstage is open; HideBackstage clears it before the fade ends,
        /// so BackstageOpen is already false during the fade-out.
        /// </summary>
        private Grid _backstage;
        private string _docName = "Document1";
        private bool _dirty;

        /// <summary>
        /// After Toast runs this holds only the toast it just added, because every earlier one is
        /// removed first.
        /// </summary>
        private readonly List<UIElement> _toasts = new List<UIElement>();
        private readonly StackPanel _quick = new StackPanel();
        /// <summary>
        /// Shared by the maximize caption button and FitMaximized, which swaps its text when the
        /// window state changes.
        /// </summary>
        private TextBlock _maxGlyph;
        /// <summary>
        /// Non-null while a palette is open; ShowPalette checks it so only one palette exists at a
        /// time.
        /// </summary>
        private Grid _paletteLayer;

        /// <summary>
        /// One file command: it is shown as a button in the backstage column and, under the section
        /// "File", as an entry in the command palette.
        /// </summary>
        public class BackstageItem
        {
            public string Glyph;
            public string Label;
            public Action Action;
            public BackstageItem(string glyph, string label, Action action)
            {
                Glyph = glyph;
                Label = label;
                Action = action;
            }
        }
        public readonly List<BackstageItem> BackstageItems = new List<BackstageItem>();
        /// <summary>
        /// Called on every ShowBackstage; its element goes under the app-name heading. If it is
        /// null, the pane shows only the heading.
        /// </summary>
        public Func<UIElement> BackstageHome;

        /// <summary>
        /// _docTitle and _maxGlyph must exist before UpdateTitle and the caption buttons use them,
        /// so the order of the steps below matters.
        /// </summary>
        public AppWindow(string appName, bool withRibbon)
        {
            AppName = appName;
            Palette t = Theme.Current;

            Width = 1280;
            Height = 800;
            MinWidth = 640;
            MinHeight = 420;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FontFamily = Theme.UiFont;
            Background = Theme.B(t.Window);
            Foreground = Theme.B(t.Text);
            // In the light theme the outer border uses a fixed color rather than the palette's
            // Border color.
            BorderBrush = Theme.B(t.IsDark ? t.Border : Color.FromRgb(0xCF, 0xC9, 0xB8));
            BorderThickness = new Thickness(1);

            // Custom chrome so the top bar doubles as the title bar.
            WindowChrome.SetWindowChrome(this, new WindowChrome
            {
                CaptionHeight = 38,
                ResizeBorderThickness = new Thickness(6),
                GlassFrameThickness = new Thickness(0),
                CornerRadius = new CornerRadius(0),
                UseAeroCaptionButtons = false
            });
            // SourceInitialized is the first point where a PresentationSource exists, so a window
            // that opens maximized gets its margin then; StateChanged covers every later maximize
            // and restore.
            StateChanged += delegate { FitMaximized(); };
            SourceInitialized += delegate { FitMaximized(); };

            var chrome = new DockPanel();

            // Its height matches the WindowChrome CaptionHeight, so the whole bar drags the
            // window; ShowBackstage uses the same 38 as its top margin to keep the bar visible.
            var topBar = new Border { Background = Theme.B(t.Window), Height = 38 };
            var tb = new Grid();
            tb.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // app + doc identity (left)
            tb.ColumnDefinitions.Add(new ColumnDefinition());                           // search (center)
            tb.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // caption buttons (right)

            var identity = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            var logo = Theme.Logo(!t.IsDark);
            if (logo != null)
            {
                var logoImg = new Image
                {
                    Source = logo,
                    Height = 20,
                    Margin = new Thickness(14, 0, 9, 0)
                };
                RenderOptions.SetBitmapScalingMode(logoImg, BitmapScalingMode.HighQuality);
                identity.Children.Add(logoImg);
            }
            var appLabel = Theme.Text(appName, 13, Theme.B(t.Text));
            appLabel.FontWeight = FontWeights.SemiBold;
            // With no logo the label takes the 14-unit left inset itself, because the logo image
            // would otherwise supply that inset.
            appLabel.Margin = new Thickness(logo != null ? 0 : 14, 0, 14, 0);
            identity.Children.Add(appLabel);
            var sep = Theme.Text("/", 13, Theme.B(t.Border));
            sep.Margin = new Thickness(0, 0, 10, 0);
            identity.Children.Add(sep);
            // Starts empty; UpdateTitle at the end of the constructor fills it.
            _docTitle = Theme.Text("", 13, Theme.B(t.SubText));
            _docTitle.TextTrimming = TextTrimming.CharacterEllipsis;
            _docTitle.MaxWidth = 260;
            _docTitle.Margin = new Thickness(0, 0, 12, 0);
            identity.Children.Add(_docTitle);
            _quick.Orientation = Orientation.Horizontal;
            _quick.VerticalAlignment = VerticalAlignment.Center;
            // WindowChrome treats the caption area as window drag surface; marking the panel
            // hit-test visible lets its buttons take clicks instead.
            WindowChrome.SetIsHitTestVisibleInChrome(_quick, true);
            identity.Children.Add(_quick);
            Grid.SetColumn(identity, 0);
            tb.Children.Add(identity);

            if (withRibbon)
            {
                // Not focusable, so clicking it leaves keyboard focus where it was.
                var search = new Button
                {
                    Width = 340,
                    Height = 28,
                    Padding = new Thickness(10, 0, 8, 0),
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Focusable = false
                };
                search.Background = Theme.B(t.IsDark ? t.Panel : Colors.White);
                search.BorderBrush = Theme.B(t.Border);
                search.HorizontalAlignment = HorizontalAlignment.Center;

                var sp = new DockPanel();
                // The hint matches the Control plus Key.Oem2 shortcut that the constructor
                // registers further down when the ribbon is present.
                var keyHint = Theme.Text("Ctrl /", 10.5, Theme.B(t.SubText));
                var hintBox = new Border
                {
                    Child = keyHint,
                    BorderBrush = Theme.B(t.Border),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(5, 0, 5, 1)
                };
                DockPanel.SetDock(hintBox, Dock.Right);
                sp.Children.Add(hintBox);

                var searchGlyph = Theme.Icon("\uE721", 12);
                searchGlyph.Foreground = Theme.B(t.SubText);
                searchGlyph.Margin = new Thickness(0, 0, 8, 0);
                sp.Children.Add(searchGlyph);
                sp.Children.Add(Theme.Text("Search commands", 12.5, Theme.B(t.SubText)));
                search.Content = sp;
                search.Click += delegate { ShowPalette(); };
                WindowChrome.SetIsHitTestVisibleInChrome(search, true);
                Grid.SetColumn(search, 1);
                tb.Children.Add(search);
            }

            var caption = new StackPanel { Orientation = Orientation.Horizontal };
            caption.Children.Add(CaptionButton("\uE921", false, delegate { WindowState = WindowState.Minimized; }));
            // Must be created before the CaptionButton call with a null glyph, which uses this
            // field; if that call came first, it would get null and fail when setting Foreground.
            _maxGlyph = Theme.Icon("\uE922", 10);
            caption.Children.Add(CaptionButton(null, false, delegate
            {
                WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            }));
            caption.Children.Add(CaptionButton("\uE8BB", true, delegate { Close(); }));
            Grid.SetColumn(caption, 2);
            tb.Children.Add(caption);

            topBar.Child = tb;
            topBar.BorderBrush = Theme.B(t.Border);
            topBar.BorderThickness = new Thickness(0, 0, 0, 1);
            DockPanel.SetDock(topBar, Dock.Top);
            chrome.Children.Add(topBar);

            // Docked after the top bar and before the status bar, so the ribbon runs from under
            // the top bar to the bottom edge, and the status bar spans only the width to its
            // right.
            if (withRibbon)
            {
                Ribbon = new Ribbon();
                DockPanel.SetDock(Ribbon, Dock.Left);
                Ribbon.FileClicked += delegate { ShowBackstage(); };
                chrome.Children.Add(Ribbon);
            }

            var statusBar = new Border
            {
                Background = Theme.B(t.Window),
                BorderBrush = Theme.B(t.Border),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(12, 3, 12, 3),
                Child = StatusBar
            };
            StatusBar.LastChildFill = false;
            // Text in the status bar that sets no Foreground of its own inherits this subdued
            // color.
            TextElement_SetForeground(StatusBar, Theme.B(t.SubText));
            DockPanel.SetDock(statusBar, Dock.Bottom);
            chrome.Children.Add(statusBar);

            chrome.Children.Add(_contentHost);
            _root.Children.Add(chrome);
            if (withRibbon)
            {
                // Bound only when there is a ribbon, because ShowPalette does nothing without one.
                Shortcut(Key.Oem2, ModifierKeys.Control, ShowPalette);
            }
            Content = _root;
            UpdateTitle();

            // The entry animations wait for Loaded so they run once the window is laid out; the
            // content host's animation gets an extra 90 as its last argument.
            Loaded += delegate
            {
                if (Ribbon != null) Anim.SlideIn(Ribbon, -16, 0, 300);
                Anim.SlideIn(_contentHost, 0, 18, 380, 90);
            };
        }

        /// <summary>
        /// Shows a short message centered near the bottom, over everything; a new toast replaces
        /// any toast still showing at once.
        /// </summary>
        public void Toast(string message)
        {
            var t = Theme.Current;
            // The colors are the reverse of the theme so the toast stands out, and hit testing is
            // off so clicks pass through to the window below.
            var box = new Border
            {
                Background = Theme.B(t.IsDark ? Color.FromRgb(0xF0, 0xF0, 0xF0) : Color.FromRgb(0x2B, 0x2B, 0x2B)),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(16, 8, 16, 8),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 44),
                IsHitTestVisible = false,
                Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 3, Opacity = 0.25 }
            };
            var tx = Theme.Text(message, 13, Theme.B(t.IsDark ? Colors.Black : Colors.White));
            box.Child = tx;

            // Earlier toasts are removed straight away, even if their own timer has not fired yet.
            foreach (var old in new List<UIElement>(_toasts)) _root.Children.Remove(old);
            _toasts.Clear();
            _toasts.Add(box);
            _root.Children.Add(box);
            Anim.SlideIn(box, 0, 14, 220);

            // Each toast has its own timer: after 1700 ms it stops itself so it fires once, fades
            // for 300 ms, then removes the box from the root grid and from _toasts.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1700) };
            timer.Tick += delegate
            {
                timer.Stop();
                Anim.FadeOut(box, 300, delegate
                {
                    _root.Children.Remove(box);
                    _toasts.Remove(box);
                });
            };
            timer.Start();
        }

        /// <summary>
        /// Appends an icon button to the title-bar strip and returns it so the caller can change it
        /// later; not focusable, so it does not take focus from the body.
        /// </summary>
        public Button AddQuickAction(string glyph, string tip, Action action)
        {
            var b = new Button { Width = 30, Height = 28, Padding = new Thickness(0), ToolTip = tip, Focusable = false };
            b.Content = Theme.Icon(glyph, 13);
            b.Click += delegate { action(); };
            _quick.Children.Add(b);
            return b;
        }

        /// <summary>
        /// Builds one 46-unit-wide caption button from a Border. A null glyph means the shared
        /// _maxGlyph is used, so FitMaximized can change that button's icon.
        /// </summary>
        private FrameworkElement CaptionButton(string glyph, bool isClose, Action click)
        {
            var t = Theme.Current;
            var box = new Border
            {
                Width = 46,
                Background = Brushes.Transparent
            };
            var ic = glyph != null ? Theme.Icon(glyph, 10) : _maxGlyph;
            ic.Foreground = Theme.B(t.Text);
            box.Child = ic;

            // A new brush for each button, so animating its color changes only this button's
            // background.
            var hover = new SolidColorBrush(Colors.Transparent);
            box.Background = hover;
            // The close button gets a fixed opaque hover color; the others get a faint translucent
            // overlay that suits the theme.
            Color target = isClose ? Color.FromRgb(0xC4, 0x2B, 0x1C)
                                   : (t.IsDark ? Color.FromArgb(0x30, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0x18, 0x00, 0x00, 0x00));
            box.MouseEnter += delegate
            {
                Anim.ColorTo(hover, target, 120);
                if (isClose) ic.Foreground = Brushes.White;
            };
            box.MouseLeave += delegate
            {
                // Fades to the same color with zero alpha, so the transition stays in the same hue
                // instead of blending toward another color.
                Anim.ColorTo(hover, Color.FromArgb(0, target.R, target.G, target.B), 200);
                ic.Foreground = Theme.B(t.Text);
            };
            // A Border has no Click event, so the action runs on left mouse-button up.
            box.MouseLeftButtonUp += delegate { click(); };
            WindowChrome.SetIsHitTestVisibleInChrome(box, true);
            return box;
        }

        /// <summary>
        /// Opens a dimmed overlay with a search box and a ranked, filtered list of commands; it
        /// returns at once if a palette is already open or there is no ribbon.
        /// </summary>
        public void ShowPalette()
        {
            if (_paletteLayer != null || Ribbon == null) return;
            Palette t = Theme.Current;

            // Rebuilt on every open: backstage items come first under section "File", then the
            // ribbon's commands. Each wrapper reads item.Action when it runs, not when the list is
            // built.
            var all = new List<CommandInfo>();
            foreach (var bi in BackstageItems)
            {
                var item = bi;
                all.Add(new CommandInfo { Glyph = bi.Glyph, Label = bi.Label, Section = "File",
                                          Action = delegate { item.Action(); } });
            }
            all.AddRange(Ribbon.Commands);

            // Covers the whole root cell with a translucent dim; a click that lands on the dim
            // itself, outside the box, closes the palette.
            var layer = new Grid { Background = new SolidColorBrush(Color.FromArgb(56, 23, 21, 15)) };
            var box = new Border
            {
                Width = 580,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 64, 0, 0),
                Background = Theme.B(t.IsDark ? t.Panel : Colors.White),
                CornerRadius = new CornerRadius(12),
                BorderBrush = Theme.B(t.Border),
                BorderThickness = new Thickness(1),
                Effect = new DropShadowEffect { BlurRadius = 30, ShadowDepth = 8, Opacity = 0.22 }
            };
            var stack = new DockPanel();

            var search = new Grid { Margin = new Thickness(16, 12, 16, 10) };
            // The left padding clears the icon. The TextBox is added after the hint with a
            // transparent background, so the hint shows through it, and the hint ignores hit
            // testing so clicks reach the TextBox.
            var box_ = new TextBox
            {
                FontSize = 16,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Foreground = Theme.B(t.Text),
                Padding = new Thickness(26, 4, 0, 4),
                CaretBrush = Theme.B(t.Accent)
            };
            var glass = Theme.Icon("\uE721", 15);
            glass.HorizontalAlignment = HorizontalAlignment.Left;
            glass.Foreground = Theme.B(t.SubText);
            var hint = Theme.Text("What do you want to do?", 16, Theme.B(t.SubText));
            hint.Margin = new Thickness(28, 0, 0, 0);
            hint.IsHitTestVisible = false;
            search.Children.Add(glass);
            search.Children.Add(hint);
            search.Children.Add(box_);
            DockPanel.SetDock(search, Dock.Top);
            stack.Children.Add(search);

            var rule = new Border { Height = 1, Background = Theme.B(t.Border) };
            DockPanel.SetDock(rule, Dock.Top);
            stack.Children.Add(rule);

            var list = new StackPanel { Margin = new Thickness(6) };
            // Limits the list to 400 units high and scrolls beyond that.
            var scroll = new ScrollViewer { Content = list, MaxHeight = 400, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            stack.Children.Add(scroll);
            box.Child = stack;
            layer.Children.Add(box);

            // State shared by the closures below: shown[i] is the command behind rows[i], and sel
            // is the highlighted index.
            var shown = new List<CommandInfo>();
            var rows = new List<Border>();
            int sel = 0;

            // Clamps the index to the rows. With 5 rows, 7 becomes 4 and -1 becomes 0. With no
            // rows the result is 0 and no row is touched.
            Action<int> highlight = delegate(int i)
            {
                sel = Math.Max(0, Math.Min(rows.Count - 1, i));
                for (int k = 0; k < rows.Count; k++)
                    rows[k].Background = k == sel
                        ? Theme.B(Color.FromArgb(28, t.Accent.R, t.Accent.G, t.Accent.B))
                        : Brushes.Transparent;
                if (rows.Count > 0) rows[sel].BringIntoView();
            };

            // Declared null first so the row click handlers built in refill can refer to it; it is
            // assigned further down, before refill first runs.
            Action<CommandInfo> run = null;
            Action refill = delegate
            {
                // Each space-separated word must appear in the lowercased label plus section.
                // "file save" matches a "Save" entry in section File, and "ins tab" matches
                // "Insert Table" in any section.
                string q = box_.Text.Trim().ToLowerInvariant();
                hint.Visibility = q.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                string[] words = q.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                var scored = new List<KeyValuePair<int, CommandInfo>>();
                var seen = new HashSet<string>();
                foreach (var c in all)
                {
                    // Commands whose ribbon button is disabled are left out; commands with no
                    // button are always listed.
                    if (c.Button != null && !c.Button.IsEnabled) continue;
                    string lab = c.Label.ToLowerInvariant();
                    string hay = lab + " " + (c.Section ?? "").ToLowerInvariant();
                    bool ok = true;
                    foreach (string w in words) if (!hay.Contains(w)) { ok = false; break; }
                    // Only the first command with a given label and section is kept, in `all`
                    // order, so a backstage item beats a ribbon command that matches it.
                    if (!ok || !seen.Add(c.Label + "|" + c.Section)) continue;
                    // The rank is 0 when the label starts with the whole query, 1 when the label
                    // contains it, and 2 when only the separate words matched. For "sa", "Save"
                    // ranks 0 and "Usage" ranks 1; an empty query ranks everything 0.
                    int rank = q.Length == 0 ? 0
                        : (lab.StartsWith(q) ? 0 : (lab.Contains(q) ? 1 : 2));
                    scored.Add(new KeyValuePair<int, CommandInfo>(rank, c));
                }
                // List.Sort is not stable, so items of the same rank may not keep their `all`
                // order.
                scored.Sort(delegate(KeyValuePair<int, CommandInfo> a, KeyValuePair<int, CommandInfo> b2)
                    { return a.Key.CompareTo(b2.Key); });
                list.Children.Clear();
                rows.Clear();
                shown.Clear();
                foreach (var kv in scored)
                {
                    // At most 60 rows are built; lower-ranked matches past that are dropped.
                    if (shown.Count >= 60) break;
                    var c = kv.Value;
                    shown.Add(c);
                    var row = new Border { CornerRadius = new CornerRadius(7), Padding = new Thickness(10, 7, 10, 7), Cursor = Cursors.Hand, Background = Brushes.Transparent };
                    var dp = new DockPanel();
                    var where = Theme.Text(c.Section ?? "", 11.5, Theme.B(t.SubText));
                    DockPanel.SetDock(where, Dock.Right);
                    dp.Children.Add(where);
                    var g = Theme.Icon(string.IsNullOrEmpty(c.Glyph) ? "\uE72A" : c.Glyph, 14);
                    g.Width = 22;
                    g.Margin = new Thickness(0, 0, 10, 0);
                    g.Foreground = Theme.B(t.SubText);
                    dp.Children.Add(g);
                    dp.Children.Add(Theme.Text(c.Label, 13.5, Theme.B(t.Text)));
                    row.Child = dp;
                    // idx and c are new for each row, so hover and click act on that row's own
                    // index and command.
                    int idx = rows.Count;
                    row.MouseEnter += delegate { highlight(idx); };
                    row.MouseLeftButtonUp += delegate { run(c); };
                    rows.Add(row);
                    list.Children.Add(row);
                }
                // With no matches a message replaces the list; shown stays empty, so Return does
                // nothing.
                if (rows.Count == 0)
                {
                    var none = Theme.Text("No commands match “" + box_.Text.Trim() + "”", 13, Theme.B(t.SubText));
                    none.Margin = new Thickness(12, 10, 0, 10);
                    list.Children.Add(none);
                }
                highlight(0);
            };

            // Clears _paletteLayer before fading, so a second close does nothing and ShowPalette
            // can open a new palette during the fade; hit testing is off while it fades.
            Action close = delegate
            {
                if (_paletteLayer == null) return;
                var gone = _paletteLayer;
                _paletteLayer = null;
                gone.IsHitTestVisible = false;
                Anim.FadeOut(gone, 120, delegate { _root.Children.Remove(gone); });
            };

            // If the command's button sits on a tab that is not showing, that tab is shown first.
            // The command then runs at Loaded priority, after queued layout and render work, and
            // any exception goes to a message box instead of out of the handler.
            run = delegate(CommandInfo c)
            {
                close();
                if (c.Tab != null && c.Button != null && !c.Button.IsVisible) Ribbon.Show(c.Tab);
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    try { c.Run(); }
                    catch (Exception e) { MessageBox.Show(this, e.Message, AppName); }
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            };

            box_.TextChanged += delegate { refill(); };
            // PreviewKeyDown catches Up, Down, Return and Escape before the TextBox acts on them,
            // and marks them handled.
            box_.PreviewKeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.Key == Key.Down) { highlight(sel + 1); e.Handled = true; }
                else if (e.Key == Key.Up) { highlight(sel - 1); e.Handled = true; }
                else if (e.Key == Key.Escape) { close(); e.Handled = true; }
                else if (e.Key == Key.Return)
                {
                    if (shown.Count > 0) run(shown[sel]);
                    e.Handled = true;
                }
            };
            // Clicks inside the box have a different OriginalSource, so only a click on the dim
            // itself closes the palette.
            layer.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e)
            {
                if (e.OriginalSource == layer) close();
            };

            _paletteLayer = layer;
            _root.Children.Add(layer);
            // The first refill runs with an empty query, so every enabled command is listed at
            // rank 0, up to 60.
            refill();
            Anim.FadeIn(layer, 140);
            Anim.SlideIn(box, 0, -14, 240);
            // Focuses the search box so typing goes straight in.
            box_.Focus();
        }

        /// <summary>
        /// Swaps the maximize icon and drops the 1-unit border when maximized. When maximized, it
        /// pads the root grid by the frame size converted to DIPs: a frame of 8 pixels at 150%
        /// scaling gives M11 = 1/1.5 and a margin of about 5.33.
        /// </summary>
        private void FitMaximized()
        {
            if (_maxGlyph != null)
                _maxGlyph.Text = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
            BorderThickness = new Thickness(WindowState == WindowState.Maximized ? 0 : 1);
            if (WindowState != WindowState.Maximized) { _root.Margin = new Thickness(0); return; }
            // Sizing frame plus padded border, in pixels, that a maximized window hangs off the screen.
            double frame = GetSystemMetrics(32) + GetSystemMetrics(92);
            PresentationSource src = PresentationSource.FromVisual(this);
            // Before a presentation source exists, pixels are taken as DIPs.
            double dpi = src != null && src.CompositionTarget != null
                ? src.CompositionTarget.TransformFromDevice.M11 : 1.0;       // pixels -> DIPs
            _root.Margin = new Thickness(frame * dpi);
        }

        /// <summary>
        /// Sets the inherited text foreground on any element, so text inside it that sets no color
        /// of its own uses this brush.
        /// </summary>
        static void TextElement_SetForeground(DependencyObject o, Brush b)
        {
            o.SetValue(TextElement.ForegroundProperty, b);
        }

        /// <summary>
        /// Setting Body replaces the content host's child at once, with no animation.
        /// </summary>
        public UIElement Body
        {
            get { return _contentHost.Child; }
            set { _contentHost.Child = value; }
        }

        public string DocumentName
        {
            get { return _docName; }
            // The setter updates the title every time, even when the name is the same.
            set { _docName = value; UpdateTitle(); }
        }

        public bool Dirty
        {
            get { return _dirty; }
            set
            {
                // Returns early when the value is unchanged, so UpdateTitle runs only on a real
                // change.
                if (_dirty == value) return;
                _dirty = value;
                UpdateTitle();
            }
        }

        /// <summary>
        /// With name "Report" and Dirty true, the top bar shows "Report •" and the window Title
        /// becomes "Report* - " followed by AppName.
        /// </summary>
        void UpdateTitle()
        {
            string doc = _docName + (_dirty ? " •" : "");
            _docTitle.Text = doc;
            Title = _docName + (_dirty ? "*" : "") + " - " + AppName;
        }

        /// <summary>
        /// Returns the TextBlock so the caller can update its text later. Left items stack from the
        /// left edge in the order added; right items stack inward from the right edge, so the first
        /// right item is the rightmost.
        /// </summary>
        public TextBlock AddStatus(string text, bool right = false)
        {
            var t = Theme.Text(text, 12, null);
            t.Margin = new Thickness(0, 0, 18, 0);
            DockPanel.SetDock(t, right ? Dock.Right : Dock.Left);
            StatusBar.Children.Add(t);
            return t;
        }

        public void AddStatusElement(FrameworkElement e, bool right = false)
        {
            DockPanel.SetDock(e, right ? Dock.Right : Dock.Left);
            StatusBar.Children.Add(e);
        }

        /// <summary>
        /// Each call makes its own RoutedCommand bound on the window, so the key fires when focus
        /// is anywhere in the window unless a focused element handles it first.
        /// </summary>
        public void Shortcut(Key key, ModifierKeys mods, Action action)
        {
            var c = new RoutedCommand();
            c.InputGestures.Add(new KeyGesture(key, mods));
            CommandBindings.Add(new CommandBinding(c, delegate { action(); }));
            InputBindings.Add(new KeyBinding(c, new KeyGesture(key, mods)));
        }

        /// <summary>
        /// Removes any open backstage at once, then builds a full overlay below the top bar: a
        /// 220-wide button column and a scrolling home pane. Each item button hides the backstage
        /// before running its action.
        /// </summary>
        public void ShowBackstage()
        {
            Palette t = Theme.Current;
            RemoveBackstageNow();
            _backstage = new Grid();
            _backstage.Margin = new Thickness(0, 38, 0, 0);
            _backstage.Background = Theme.B(t.IsDark ? t.Canvas : Colors.White);
            _backstage.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
            _backstage.ColumnDefinitions.Add(new ColumnDefinition());

            var col = new StackPanel();
            var colBg = new Border
            {
                Background = Theme.B(t.IsDark ? t.Panel : Theme.Ink),
                Child = col
            };
            // The light palette's hover and press fills are near-white; on the dark column the
            // items keep fills that their light text stays readable on.
            if (!t.IsDark)
            {
                colBg.Resources["HoverFill"] = Theme.B(Theme.Mix(Theme.Ink, Colors.White, 0.12));
                colBg.Resources["PressedFill"] = Theme.B(Theme.Mix(Theme.Ink, t.Accent, 0.35));
            }
            // The empty label makes MakeBackstageButton add only the icon.
            var back = MakeBackstageButton("\uE72B", "", delegate { HideBackstage(); });
            back.Margin = new Thickness(6, 10, 6, 14);
            back.HorizontalAlignment = HorizontalAlignment.Left;
            col.Children.Add(back);
            foreach (var bi in BackstageItems)
            {
                var it = bi;
                col.Children.Add(MakeBackstageButton(it.Glyph, it.Label, delegate { HideBackstage(); it.Action(); }));
            }
            _backstage.Children.Add(colBg);

            var paneScroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            var home = new StackPanel { Margin = new Thickness(40, 30, 40, 30) };
            home.Children.Add(Theme.Heading(AppName, 36));
            ((TextBlock)home.Children[0]).Margin = new Thickness(0, 0, 0, 20);
            if (BackstageHome != null) home.Children.Add(BackstageHome());
            paneScroll.Content = home;
            Grid.SetColumn(paneScroll, 1);
            _backstage.Children.Add(paneScroll);

            _root.Children.Add(_backstage);
            Anim.FadeIn(_backstage, 160);
            Anim.SlideIn(colBg, -60, 0, 260);
            int k = 0;
            // Each button's fifth argument grows by 35: 60 for the back button, then 95, 130 and
            // so on, which staggers their entry.
            foreach (UIElement ch in col.Children) Anim.SlideIn(ch, -24, 0, 240, 60 + 35 * k++);
            Anim.SlideIn(paneScroll, 40, 0, 320, 80);
        }

        /// <summary>
        /// Removes without animation. A backstage still fading out from HideBackstage is no longer
        /// in _backstage, so this leaves it alone.
        /// </summary>
        void RemoveBackstageNow()
        {
            if (_backstage != null)
            {
                _root.Children.Remove(_backstage);
                _backstage = null;
            }
        }

        /// <summary>
        /// Builds a column button with an icon and an optional label; in the light theme the text
        /// uses Paper, because the column there is filled with Ink.
        /// </summary>
        Button MakeBackstageButton(string glyph, string label, RoutedEventHandler click)
        {
            var t = Theme.Current;
            var b = new Button();
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            var ic = Theme.Icon(glyph, 16);
            ic.Margin = new Thickness(4, 0, 12, 0);
            sp.Children.Add(ic);
            if (label.Length > 0) sp.Children.Add(Theme.Text(label, 14, null));
            b.Content = sp;
            b.Foreground = Theme.B(t.IsDark ? t.Text : Theme.Paper);
            b.HorizontalContentAlignment = HorizontalAlignment.Left;
            b.Padding = new Thickness(18, 9, 18, 9);
            b.Click += click;
            return b;
        }

        /// <summary>
        /// Does nothing when no backstage is open; otherwise it fades the backstage out and then
        /// removes it from the root grid.
        /// </summary>
        public void HideBackstage()
        {
            if (_backstage == null) return;
            var closing = _backstage;
            _backstage = null;
            closing.IsHitTestVisible = false;
            Anim.FadeOut(closing, 140, delegate { _root.Children.Remove(closing); });
        }

        public bool BackstageOpen { get { return _backstage != null; } }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Escape closes the backstage only while one is open; otherwise the key goes on to the
            // base handling.
            if (e.Key == Key.Escape && _backstage != null)
            {
                HideBackstage();
                e.Handled = true;
                return;
            }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Returns true when the caller may go on. A clean document returns true without asking;
        /// Yes returns what save returns; No returns true without saving; Cancel returns false.
        /// save runs only on Yes.
        /// </summary>
        public bool ConfirmDiscard(Func<bool> save)
        {
            if (!_dirty) return true;
            var r = MessageBox.Show(this, "Do you want to save changes to " + _docName + "?", AppName,
                MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (r == MessageBoxResult.Cancel) return false;
            return r != MessageBoxResult.Yes || save();
        }
    }
}
