/*
 * Hosts a rich-text editor laid out as a paper page, with a ribbon, a floating format capsule, a
 * status bar, a find bar, a navigation pane and a crash-recovery banner. Documents enter through
 * OpenPath or a template and go to SetDocument, which swaps the editor's FlowDocument and resets
 * dirty state. Edits set Dirty and restart a debounce timer; when it fires, UpdateStats refreshes
 * word counts, page marks and the heading list. Saving goes through Save, SaveAs and SaveTo, which
 * choose a format by extension. An autosave timer writes a per-process recovery copy, which is
 * deleted on save or close and offered to a later window if its process is gone. The shared _setup
 * drives page size, page marks, picture widths and print margins. The _loading and _sync flags
 * stop programmatic changes from being treated as user edits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Dratazo.Common;

namespace Dratazo.Write
{
    /// <summary>
    /// Relies on members of AppWindow such as Ribbon, Body, Dirty, DocumentName, Toast,
    /// ConfirmDiscard and Shortcut. Every feature edits the single _rtb document, so most handlers
    /// end by giving it keyboard focus again.
    /// </summary>
    internal class WriteWindow : AppWindow
    {
        /// <summary>
        /// The one editor control. Opening a file replaces its Document as a whole through
        /// SetDocument. Its vertical scrollbar is disabled so it grows to the height of its content
        /// while _scroll does the scrolling. UpdatePageMarks relies on this when it counts pages
        /// from ActualHeight.
        /// </summary>
        private readonly RichTextBox _rtb = new RichTextBox();
        /// <summary>
        /// The page-shaped host around the editor. Its Width and Padding come from _setup, its
        /// MinHeight from UpdatePageMarks, and its LayoutTransform is _zoom.
        /// </summary>
        private readonly Border _page = new Border();
        /// <summary>
        /// Overlay that draws dashed page-end lines and "Page N" labels over the text.
        /// UpdatePageMarks clears and rebuilds it each time it runs.
        /// </summary>
        private readonly Canvas _pageMarks = new Canvas();
        private readonly ScrollViewer _scroll = new ScrollViewer();
        /// <summary>
        /// Applied as a LayoutTransform, so the scroll extents follow the zoomed page size. Only
        /// the zoom slider's ValueChanged handler animates it.
        /// </summary>
        private readonly ScaleTransform _zoom = new ScaleTransform(1, 1);
        /// <summary>
        /// Debounce timer. Text and selection changes restart it, so UpdateStats runs once, 350 ms
        /// after activity stops, instead of on every keystroke.
        /// </summary>
        private readonly DispatcherTimer _statsTimer = new DispatcherTimer();

        /// <summary>
        /// Paper size and margins in device-independent pixels (96 per inch). Open and New replace
        /// it. Page layout, picture sizing, the margin dialog, zoom fitting and printing all read
        /// it.
        /// </summary>
        private PageSetup _setup = new PageSetup();
        /// <summary>
        /// Background of the on-screen page only. NewFromTemplate resets it to white, and "No
        /// color" in the Page Color menu does the same.
        /// </summary>
        private Brush _pageColor = Brushes.White;
        private Border _findBar;
        private TextBox _findBox, _replaceBox;
        private TextBlock _findInfo;
        private CheckBox _matchCase;
        private ComboBox _fontBox, _sizeBox, _styleBox;
        private Border _capsule;
        private System.Windows.Controls.Primitives.ToggleButton _bold, _italic, _underline, _strike,
            _alignL, _alignC, _alignR, _alignJ, _spell, _marks;
        private TextBlock _pageStatus, _wordStatus, _zoomText;
        private Slider _zoomSlider;
        private Ribbon _ribbon;
        /// <summary>
        /// Full path of the file behind the document, or null for an unsaved one. Save falls back
        /// to SaveAs while it is null.
        /// </summary>
        private string _path;
        /// <summary>
        /// True from the start of SetDocument until its posted ContextIdle callback runs, so
        /// TextChanged events caused by loading do not set Dirty.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Raised by SyncToolbar while it writes control states, so the style, font and size
        /// handlers do not reapply formatting the editor already has.
        /// </summary>
        private bool _sync;
        /// <summary>
        /// Page count from the last UpdatePageMarks. UpdatePageStatus clamps the caret's page to it
        /// and ShowWordCount reports it.
        /// </summary>
        private int _pages = 1;
        /// <summary>
        /// Last chosen font colour, shown as the swatch on the font colour button.
        /// </summary>
        private Color _fontColor = Theme.C("#C00000");
        /// <summary>
        /// Last chosen highlight colour, shown as the swatch on the highlight button.
        /// </summary>
        private Color _highlight = Theme.C("#FFFF00");
        private Border _nav;
        /// <summary>
        /// Recovery banner slot, docked under the find bar. It stays collapsed until
        /// ShowRecoveryBanner fills it.
        /// </summary>
        private Border _banner;
        private StackPanel _navList;
        private System.Windows.Controls.Primitives.ToggleButton _navToggle;
        /// <summary>
        /// Ticks every 45 seconds but writes a recovery copy only while Dirty is set.
        /// </summary>
        private readonly DispatcherTimer _autosave = new DispatcherTimer();
        /// <summary>
        /// Filled lazily by the RecoveryFile property. It is tied to this process's id.
        /// </summary>
        private string _recoveryFile;
        /// <summary>
        /// True between StartPainter and ApplyPainter, or until Escape cancels. While it is set,
        /// releasing the left mouse button in the editor applies the captured formatting.
        /// </summary>
        private bool _painting;

        /// <summary>
        /// OnDrop matches the lower-cased extension of the first dropped file against these lists
        /// to decide between inserting pictures and opening a document.
        /// </summary>
        private static readonly string[] ImageExts = { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff" };
        private static readonly string[] DocExts = { ".docx", ".rtf", ".cwdoc", ".txt" };
        /// <summary>
        /// The first filter entry accepts every supported extension at once. The entries after it
        /// narrow the list to one format.
        /// </summary>
        private const string OpenFilter = "All documents|*.docx;*.rtf;*.cwdoc;*.txt|" +
                                          "Word document (*.docx)|*.docx|Rich Text (*.rtf)|*.rtf|Dratazo document (*.cwdoc)|*.cwdoc|Plain text (*.txt)|*.txt";
        /// <summary>
        /// .docx is the first choice. SaveAs also appends ".docx" when the chosen name has no
        /// extension.
        /// </summary>
        private const string SaveFilter = "Word document (*.docx)|*.docx|Dratazo document (*.cwdoc)|*.cwdoc|Rich Text (*.rtf)|*.rtf|Plain text (*.txt)|*.txt";

        public WriteWindow(string path) : base("Dratazo Write", true)
        {
            _ribbon = Ribbon;
            // The tick stops the timer first, which makes it a one-shot debounce rather than a
            // repeating refresh.
            _statsTimer.Interval = TimeSpan.FromMilliseconds(350);
            _statsTimer.Tick += (s, e) => { _statsTimer.Stop(); UpdateStats(); };

            // Build order matters. BuildBody creates the empty _capsule that BuildRibbon fills,
            // and BuildStatus creates _zoomSlider, which the wheel and zoom handlers only read
            // later. UpdatePageMarks, UpdatePageStatus and SyncToolbar check for controls that do
            // not exist yet, because they can fire before the ribbon and status bar are built.
            BuildBody();
            BuildRibbon();
            Ribbon.SetOpen(false, false);
            BuildStatus();
            BuildBackstage();
            BuildShortcuts();
            // Undo and Redo hand focus back to the editor so typing can continue straight after
            // the click.
            AddQuickAction("\uE74E", "Save (Ctrl+S)", () => Save());
            AddQuickAction("\uE7A7", "Undo (Ctrl+Z)", () => { Exec(ApplicationCommands.Undo); _rtb.Focus(); });
            AddQuickAction("\uE7A6", "Redo (Ctrl+Y)", () => { Exec(ApplicationCommands.Redo); _rtb.Focus(); });

            _autosave.Interval = TimeSpan.FromSeconds(45);
            // A clean document produces no recovery file, so a recovery file that survives a crash
            // always holds unsaved work.
            _autosave.Tick += (s, e) => { if (Dirty) WriteRecovery(); };
            _autosave.Start();

            // The tunnelling Preview events reach the window before the editor's own drag-and-drop
            // handling. This lets OnDrop claim file drops first.
            AllowDrop = true;
            PreviewDragOver += OnDragOver;
            PreviewDrop += OnDrop;

            // OpenPath sets _path only when loading succeeds, so the next line can tell whether a
            // document is in place.
            if (path != null && System.IO.File.Exists(path)) OpenPath(path);
            // A file that couldn't be opened leaves the blank document, as no file does.
            if (_path == null) SetDocument(Templates.Create("Blank document"), null);

            // These steps wait for Loaded, because focus, layout-based counts, the recovery banner
            // and the capsule animation need a window that is on screen.
            Loaded += (s, e) =>
            {
                _rtb.Focus();
                UpdateStats();
                OfferRecovery();
                Anim.SlideIn(_capsule, 0, -18, 360, 220);
            };
        }

        // ---- Body layout ---------------------------------------------------

        private void BuildBody()
        {
            // Configures the editor, wraps it in the page and scroll viewer, then docks the find
            // bar, banner and navigation pane around the editing area.
            var p = Theme.Current;
            _rtb.BorderThickness = new Thickness(0);
            _rtb.Background = Brushes.Transparent;
            _rtb.Padding = new Thickness(0);
            // With AcceptsTab, Tab indents text instead of moving focus out of the editor.
            _rtb.AcceptsTab = true;
            // IsDocumentEnabled lets hyperlinks and embedded controls such as pictures receive
            // mouse input, which the link handler and picture context menus depend on.
            _rtb.IsDocumentEnabled = true;
            _rtb.SpellCheck.IsEnabled = true;
            // With no scrollbar of its own, the editor grows to its full content height. Page
            // counting and the outer scroll viewer both depend on this.
            _rtb.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            _rtb.VerticalAlignment = VerticalAlignment.Top;
            _rtb.FocusVisualStyle = null;
            _rtb.SelectionBrush = Theme.B(Theme.Current.Accent);
            // Selection changes refresh the toggle states and the page indicator. UpdatePageStatus
            // also restarts the stats timer when text is selected.
            _rtb.SelectionChanged += (s, e) => { SyncToolbar(); UpdatePageStatus(); };
            _rtb.TextChanged += (s, e) =>
            {
                if (!_loading) Dirty = true;
                // Restarting the timer pushes UpdateStats back another 350 ms while typing
                // continues.
                _statsTimer.Stop(); _statsTimer.Start();
            };
            // The editor's height changes as text is added or removed, so the page count and page
            // marks are recomputed.
            _rtb.SizeChanged += (s, e) => UpdatePageMarks();
            _rtb.PreviewMouseLeftButtonUp += (s, e) =>
            {
                // Clicks have no painter effect until StartPainter has run.
                if (_painting)
                {
                    // The selection is final only once the mouse is up; apply
                    // there rather than fighting with the text box on press.
                    Dispatcher.BeginInvoke(new Action(ApplyPainter), DispatcherPriority.Input);
                }
            };
            // Hyperlink navigation is intercepted on the editor.
            _rtb.AddHandler(Hyperlink.RequestNavigateEvent,
                new System.Windows.Navigation.RequestNavigateEventHandler((s, e) =>
                {
                    var uri = e.Uri;
                    // Only absolute http, https and mailto addresses are passed to the shell. Any
                    // other scheme is silently dropped.
                    if (uri != null && uri.IsAbsoluteUri &&
                        (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeMailto))
                    {
                        // A failure to start the handler is swallowed.
                        try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); } catch { }
                    }
                    // The event is always marked handled, so the editor never navigates on its
                    // own.
                    e.Handled = true;
                }));

            // The editor and the marks canvas share one grid cell. The canvas is not hit-testable,
            // so clicks fall through to the text.
            var pageGrid = new Grid();
            pageGrid.Children.Add(_rtb);
            _pageMarks.IsHitTestVisible = false;
            pageGrid.Children.Add(_pageMarks);

            _page.Child = pageGrid;
            _page.Background = _pageColor;
            _page.Effect = new DropShadowEffect { BlurRadius = 12, ShadowDepth = 1, Opacity = 0.22, Color = Colors.Black };
            // The 84-pixel top margin keeps the start of the page below the floating format
            // capsule, which sits at the top of the same grid as the scroll viewer.
            _page.Margin = new Thickness(30, 84, 30, 40);
            _page.HorizontalAlignment = HorizontalAlignment.Center;
            _page.VerticalAlignment = VerticalAlignment.Top;
            // A LayoutTransform rather than a RenderTransform, so the scroll viewer sees the
            // zoomed size and scrolls the whole page.
            _page.LayoutTransform = _zoom;
            _page.Cursor = Cursors.IBeam;
            _page.MouseLeftButtonDown += (s, e) =>
            {
                // This runs only for clicks on the page's padding or the bare grid, not on text.
                // Clicks below the last line move the caret to the end, for example a click in the
                // empty lower part of a short page.
                if (e.OriginalSource == _page || e.OriginalSource == pageGrid)
                {
                    _rtb.Focus();
                    if (e.GetPosition(_rtb).Y > _rtb.ActualHeight) _rtb.CaretPosition = _rtb.Document.ContentEnd;
                    e.Handled = true;
                }
            };
            // Runs before the ribbon exists, so UpdatePageMarks sees a null _marks toggle and
            // draws the marks by default.
            ApplyPageSetup();

            _scroll.Content = _page;
            _scroll.Background = Theme.B(p.Canvas);
            _scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            _scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            _scroll.PreviewMouseWheel += (s, e) =>
            {
                // Wheel without Ctrl scrolls as usual.
                if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
                // Ctrl+wheel changes zoom in 10 percent steps, and SetZoom clamps to the slider's
                // 20–400 range. For example, 100 becomes 110 on wheel up and 90 on wheel down.
                SetZoom(_zoomSlider.Value + (e.Delta > 0 ? 10 : -10));
                e.Handled = true;
            };

            // DockPanel fills its last child. The find bar and banner dock at the top and the
            // navigation pane at the left, so they are added before the central grid.
            var dock = new DockPanel();
            _findBar = BuildFindBar();
            _findBar.Visibility = Visibility.Collapsed;
            DockPanel.SetDock(_findBar, Dock.Top);
            dock.Children.Add(_findBar);

            _banner = new Border { Visibility = Visibility.Collapsed };
            DockPanel.SetDock(_banner, Dock.Top);
            dock.Children.Add(_banner);

            _nav = BuildNav();
            _nav.Visibility = Visibility.Collapsed;
            DockPanel.SetDock(_nav, Dock.Left);
            dock.Children.Add(_nav);

            // The central grid overlays the floating capsule on top of the scroll viewer rather
            // than giving it a row of its own.
            var mid = new Grid();
            mid.Children.Add(_scroll);

            _capsule = new Border();
            mid.Children.Add(_capsule);
            dock.Children.Add(mid);
            Body = dock;
        }

        /// <summary>
        /// Applies only width and margins to the page. Height is not applied directly;
        /// UpdatePageMarks derives the page's MinHeight from the page count.
        /// </summary>
        private void ApplyPageSetup()
        {
            _page.Width = _setup.Width;
            _page.Padding = _setup.Margins;
            UpdatePageMarks();
        }

        /// <summary>
        /// Usable text height of one page, with a floor of 100. For example, a 1123-high page with
        /// 96 top and bottom margins gives 1123 − 192 = 931.
        /// </summary>
        private double ContentHeight => Math.Max(100, _setup.Height - _setup.Margins.Top - _setup.Margins.Bottom);

        private void UpdatePageMarks()
        {
            // Divides the editor's real height into page-sized bands and draws a divider at each
            // band edge.
            double ch = ContentHeight;
            double h = _rtb.ActualHeight;
            // The −1 allows one pixel of slack. With a content height of 931, a height of up to
            // 932 counts as one page and 933 counts as two. An empty editor still counts as one
            // page.
            int pages = Math.Max(1, (int)Math.Ceiling((h - 1) / ch));
            _pages = pages;
            // Pads the page to whole pages. For example, 2 pages of 931 with 96 margins gives 96 +
            // 1862 + 96 = 2150.
            _page.MinHeight = _setup.Margins.Top + pages * ch + _setup.Margins.Bottom;

            _pageMarks.Children.Clear();
            // Marks are drawn when the View toggle is checked, or before the ribbon has created
            // it.
            if (_marks == null || _marks.IsChecked == true)
            {
                // The canvas sits inside the page padding, so x is the width of the text area.
                // Lines start at −Left and end at x + Right to span the full page width.
                double x = _setup.Width - _setup.Margins.Left - _setup.Margins.Right;
                for (int i = 1; i < pages; i++)
                {
                    // The divider between page i and page i + 1 sits i whole content heights down.
                    // Its label is placed 8 pixels into the right margin, just below the line.
                    double y = i * ch;
                    var line = new System.Windows.Shapes.Line { X1 = -_setup.Margins.Left, X2 = x + _setup.Margins.Right, Y1 = y, Y2 = y,
                        Stroke = Theme.B("#C9C9C9"), StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 4, 4 } };
                    _pageMarks.Children.Add(line);
                    var lbl = Theme.Text("Page " + (i + 1), 10, Theme.B("#A0A0A0"));
                    Canvas.SetLeft(lbl, x + 8); Canvas.SetTop(lbl, y + 3);
                    _pageMarks.Children.Add(lbl);
                }
            }
            // Page count may have changed, so the "Page X of Y" text is refreshed.
            UpdatePageStatus();
        }

        // ---- Find bar ------------------------------------------------------

        private Border BuildFindBar()
        {
            // Builds the find-and-replace strip. Enter in the find box runs FindNext, Enter in the
            // replace box runs ReplaceOne, and Escape in either closes the strip.
            var p = Theme.Current;
            var bar = new Border
            {
                Background = Theme.B(p.Panel),
                BorderBrush = Theme.B(p.Border),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(10, 6, 10, 6)
            };
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            _findBox = new TextBox { Width = 200, Padding = new Thickness(3), VerticalContentAlignment = VerticalAlignment.Center };
            _replaceBox = new TextBox { Width = 200, Padding = new Thickness(3), VerticalContentAlignment = VerticalAlignment.Center };
            _matchCase = new CheckBox { Content = "Match case", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 10, 0) };
            _findInfo = Theme.Text("", 12, Theme.B(p.SubText));
            _findBox.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Return) { FindNext(); e.Handled = true; }
                else if (e.Key == Key.Escape) { CloseFind(); e.Handled = true; }
            };
            _replaceBox.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Return) { ReplaceOne(); e.Handled = true; }
                else if (e.Key == Key.Escape) { CloseFind(); e.Handled = true; }
            };
            row.Children.Add(Theme.Icon("\uE721", 14));
            row.Children.Add(Spacer(6));
            row.Children.Add(_findBox);
            row.Children.Add(BarButton("Next", (s, e) => FindNext()));
            row.Children.Add(Spacer(14));
            row.Children.Add(Theme.Text("Replace with", 12));
            row.Children.Add(Spacer(6));
            row.Children.Add(_replaceBox);
            row.Children.Add(BarButton("Replace", (s, e) => ReplaceOne()));
            row.Children.Add(BarButton("Replace All", (s, e) => ReplaceAll()));
            row.Children.Add(_matchCase);
            row.Children.Add(_findInfo);
            // The close button is docked right before the row is added, so the row takes whatever
            // width is left.
            var outer = new DockPanel();
            var close = RibbonGroup.IconButton("\uE711", "Close (Esc)", (s, e) => CloseFind());
            DockPanel.SetDock(close, Dock.Right);
            outer.Children.Add(close);
            outer.Children.Add(row);
            bar.Child = outer;
            return bar;
        }

        private static FrameworkElement Spacer(double w) => new Border { Width = w };

        /// <summary>
        /// Plain text button with a click handler, used in the find bar and the recovery banner.
        /// </summary>
        private static Button BarButton(string label, System.Windows.RoutedEventHandler click)
        {
            var b = new Button { Content = label, Margin = new Thickness(4, 0, 0, 0),
                Padding = new Thickness(10, 3, 10, 3), BorderBrush = Theme.B(Theme.Current.Border) };
            b.Click += click;
            return b;
        }

        // ---- Ribbon --------------------------------------------------------

        private RoutedEventHandler Do(Action a) => (s, e) => { a(); _rtb.Focus(); SyncToolbar(); };

        /// <summary>
        /// Runs a routed editing command with the editor as its target, so it applies to the
        /// editor's selection even while a ribbon button has focus. Ribbon buttons wrap their
        /// actions in Do, which runs the action, gives focus back to the editor and resyncs the
        /// toggle states.
        /// </summary>
        private void Exec(System.Windows.Input.RoutedUICommand cmd) => cmd.Execute(null, _rtb);

        /// <summary>
        /// Builds the Home, Insert, Layout, Review and View tabs. Each button either runs an
        /// editing command or opens a drop-down menu built at click time from the current state.
        /// </summary>
        private void BuildRibbon()
        {
            var home = _ribbon.AddTab("Home");

            var clip = home.AddGroup("Clipboard");
            clip.AddLarge("\uE77F", "Paste", "Paste (Ctrl+V)", Do(() => Exec(ApplicationCommands.Paste)));
            clip.AddSmall("\uE8C6", "Cut", "Cut (Ctrl+X)", Do(() => Exec(ApplicationCommands.Cut)));
            clip.AddSmall("\uE8C8", "Copy", "Copy (Ctrl+C)", Do(() => Exec(ApplicationCommands.Copy)));
            // Format painter captures formatting now. The next mouse-up over a selection applies
            // it (see StartPainter and ApplyPainter).
            clip.AddSmall("\uE771", "Format Painter", "Copy formatting from the selection, then select text to apply it",
                Do(StartPainter));

            var text = home.AddGroup("Text");
            text.AddRow(RibbonGroup.IconButton("\uE8E8", "Increase font size (Ctrl+])", Do(() => Exec(EditingCommands.IncreaseFontSize))),
                RibbonGroup.IconButton("\uE8E7", "Decrease font size (Ctrl+[)", Do(() => Exec(EditingCommands.DecreaseFontSize))),
                RibbonGroup.IconButton("\uE75C", "Clear all formatting", Do(ClearFormatting)));

            var para = home.AddGroup("Paragraph");
            // Line spacing factors go to SetLineSpacing. A factor of 1.0 resets to automatic line
            // height.
            var spacing = RibbonGroup.IconButton("", "Line spacing", null);
            spacing.Content = Theme.Text("↕", 14);
            spacing.Click += (s, e) => Menus.Show(spacing,
                Menus.Item("1.0", () => SetLineSpacing(1)), Menus.Item("1.15", () => SetLineSpacing(1.15)),
                Menus.Item("1.5", () => SetLineSpacing(1.5)), Menus.Item("2.0", () => SetLineSpacing(2)),
                Menus.Item("3.0", () => SetLineSpacing(3)), new Separator(),
                Menus.Item("Add space before paragraph", () => AddParagraphSpace(true)),
                Menus.Item("Add space after paragraph", () => AddParagraphSpace(false)));
            var shading = RibbonGroup.IconButton("\uE790", "Paragraph shading", null);
            // The colour is applied as a background brush on every paragraph the selection
            // touches. "No color" passes null and removes the shading.
            shading.Click += (s, e) => ColorMenu(shading, true, c =>
            {
                foreach (var para2 in SelectedParagraphs()) para2.Background = c.HasValue ? new SolidColorBrush(c.Value) : null;
                Dirty = true;
            });
            para.AddRow(RibbonGroup.IconButton("\uE290", "Decrease indent", Do(() => Exec(EditingCommands.DecreaseIndentation))),
                RibbonGroup.IconButton("\uE291", "Increase indent", Do(() => Exec(EditingCommands.IncreaseIndentation))),
                spacing, shading);

            // Fills the _capsule border that BuildBody created and placed over the page.
            BuildCapsule();

            var styles = home.AddGroup("Styles");
            foreach (var styleDef in new[] { Styles.Normal, Styles.Title, Styles.Subtitle, Styles.H1, Styles.H2, Styles.Quote })
            {
                // Each button's lambda captures its own style definition.
                var s = styleDef;
                var btn = styles.AddLarge(null, s.Name, "Apply the " + s.Name + " style", Do(() => ApplyStyle(s)));
                var panel = new StackPanel { Width = 66 };
                var sample = new TextBlock
                {
                    Text = "AaBbCc",
                    FontFamily = new FontFamily(s.Font),
                    FontSize = Math.Min(20, 11 + (s.Pt - 11) * 0.5),
                    Foreground = new SolidColorBrush(s.Color),
                    FontStyle = s.Italic ? FontStyles.Italic : FontStyles.Normal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Height = 30
                };
                panel.Children.Add(sample);
                panel.Children.Add(new TextBlock { Text = s.Name, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center });
                btn.Content = panel;
            }

            var edit = home.AddGroup("Editing");
            // Find and Replace are not wrapped in Do, because ShowFind moves focus to the find bar
            // itself.
            edit.AddSmall("\uE721", "Find", "Find (Ctrl+F)", (s, e) => ShowFind(false));
            edit.AddSmall("\uE8AB", "Replace", "Replace (Ctrl+H)", (s, e) => ShowFind(true));
            edit.AddSmall("\uE8B3", "Select All", "Select all (Ctrl+A)", Do(() => _rtb.SelectAll()));

            // Insert
            var insert = _ribbon.AddTab("Insert");
            var tables = insert.AddGroup("Tables");
            var tableBtn = tables.AddLarge("\uE80A", "Table", "Insert or edit a table", null);
            tableBtn.Click += (s, e) => TableMenu(tableBtn);

            var illustrations = insert.AddGroup("Illustrations");
            illustrations.AddLarge("\uEB9F", "Pictures", "Insert a picture from this computer", Do(InsertPictureFromFile));
            illustrations.AddSmall("\uE738", "Horizontal Line", "Insert a horizontal line", Do(InsertHorizontalLine));

            var links = insert.AddGroup("Links");
            links.AddLarge("\uE71B", "Link", "Insert a link (Ctrl+K)", Do(InsertLink));

            var text2 = insert.AddGroup("Text");
            // The menu is built at click time, so each stamp shows the current moment.
            // DateTime.ToString formats the month and day names in the current culture.
            text2.AddLarge("\uE787", "Date & Time", "Insert the current date or time", null).Click += (s, e) =>
            {
                var now = DateTime.Now;
                var items = new List<object>();
                foreach (var fmt in new[] { "MMMM d, yyyy", "dd/MM/yyyy", "yyyy-MM-dd", "dddd, MMMM d, yyyy", "HH:mm", "dd/MM/yyyy HH:mm" })
                {
                    string stamp = now.ToString(fmt);
                    // Each menu item captures its own stamp string and inserts exactly that text.
                    items.Add(Menus.Item(stamp, () => InsertText(stamp)));
                }
                Menus.Show((FrameworkElement)s, items.ToArray());
            };
            var symbol = text2.AddLarge("", "Symbol", "Insert a symbol", null);
            symbol.Content = LargeLabel("Ω", "Symbol");
            symbol.Click += (s, e) => SymbolMenu(symbol);
            text2.AddSmall("\uE7C3", "Page Break", "Start the next paragraph on a new page when printed", Do(InsertPageBreak));

            // Layout
            var layout = _ribbon.AddTab("Layout");
            var setup = layout.AddGroup("Page Setup");
            // Margins are in 96-per-inch pixels, so 96 is 2.54 cm, 48 is 1.27 cm, 72 is about 1.91
            // cm and 192 is 5.08 cm. Thickness order is left, top, right, bottom.
            var mb = setup.AddLarge("\uE7C3", "Margins", "Page margins", null);
            mb.Click += (s, e) => Menus.Show(mb,
                Menus.Item("Normal (2.54 cm)", () => SetMargins(new Thickness(96))),
                Menus.Item("Narrow (1.27 cm)", () => SetMargins(new Thickness(48))),
                Menus.Item("Moderate (1.91 / 2.54 cm)", () => SetMargins(new Thickness(72, 96, 72, 96))),
                Menus.Item("Wide (5.08 cm sides)", () => SetMargins(new Thickness(192, 96, 192, 96))),
                new Separator(),
                Menus.Item("Custom margins…", () => CustomMargins()));
            // Orientation swaps width and height without changing the paper size (see
            // SetOrientation).
            var ob = setup.AddLarge("\uE7AD", "Orientation", "Portrait or landscape", null);
            ob.Click += (s, e) => Menus.Show(ob,
                Menus.Item("Portrait", () => SetOrientation(false)),
                Menus.Item("Landscape", () => SetOrientation(true)));
            var sz = setup.AddLarge("\uE7C3", "Size", "Paper size", null);
            // Sizes are portrait pixels at 96 per inch. For example, Letter is 8.5 × 96 = 816 by
            // 11 × 96 = 1056, and A4 is 21 / 2.54 × 96 ≈ 794 by 1123. SetPaper swaps them if the
            // page is currently landscape.
            sz.Click += (s, e) => Menus.Show(sz,
                Menus.Item("A4 (21 × 29.7 cm)", () => SetPaper(794, 1123)),
                Menus.Item("Letter (8.5 × 11 in)", () => SetPaper(816, 1056)),
                Menus.Item("Legal (8.5 × 14 in)", () => SetPaper(816, 1344)),
                Menus.Item("A5 (14.8 × 21 cm)", () => SetPaper(559, 794)));
            var bg = layout.AddGroup("Page Background");
            var pc = bg.AddLarge("\uE790", "Page Color", "Background colour of the page", null);
            // Only the on-screen page brush changes. "No color" falls back to white.
            pc.Click += (s, e) => ColorMenu(pc, true, c =>
            {
                _pageColor = c.HasValue ? new SolidColorBrush(c.Value) : Brushes.White;
                _page.Background = _pageColor;
            });

            // Review
            var review = _ribbon.AddTab("Review");
            var proof = review.AddGroup("Proofing");
            // The toggle drives the editor's built-in spell checking directly. It starts checked
            // to match BuildBody, where checking is enabled.
            _spell = proof.AddToggle("\uE70F", "Check spelling", "Underline spelling mistakes as you type; right-click a word for suggestions",
                (s, e) => _rtb.SpellCheck.IsEnabled = _spell.IsChecked == true);
            _spell.IsChecked = true;
            proof.AddSmall("\uE946", "Word Count", "Count words, characters and paragraphs", (s, e) => ShowWordCount());

            // View
            var view = _ribbon.AddTab("View");
            var zoom = view.AddGroup("Zoom");
            zoom.AddLarge("\uE71E", "100%", "Zoom to 100%", (s, e) => SetZoom(100));
            zoom.AddLarge("\uE7C3", "One Page", "Fit a whole page in the window", (s, e) => FitPage());
            zoom.AddLarge("\uE7C2", "Page Width", "Fit the page width to the window", (s, e) => FitWidth());
            zoom.AddSmall("\uE8A3", "Zoom In", null, (s, e) => SetZoom(_zoomSlider.Value + 10));
            zoom.AddSmall("\uE71F", "Zoom Out", null, (s, e) => SetZoom(_zoomSlider.Value - 10));
            var show = view.AddGroup("Show");
            _navToggle = show.AddToggle("\uE8F1", "Navigation Pane", "Show your headings and jump between them",
                (s, e) => ShowNav(_navToggle.IsChecked == true));
            // UpdatePageMarks reads this toggle's IsChecked, so clicking it simply redraws with or
            // without the dividers.
            _marks = show.AddToggle("\uE7C3", "Page breaks", "Show where pages end", (s, e) => UpdatePageMarks());
            _marks.IsChecked = true;
            // ToggleFocus hides the ribbon. OnKeyDown brings it back on Escape, and F11 toggles
            // it.
            show.AddSmall("\uE7B3", "Focus mode", "Hide the ribbon (Esc or F11 to bring it back)", (s, e) => ToggleFocus());
        }

        private void BuildCapsule()
        {
            // The floating format bar holds the style, font and size boxes, character toggles,
            // colour buttons, alignment and list buttons. SyncToolbar keeps their states in line
            // with the selection.
            var p = Theme.Current;
            _capsule.HorizontalAlignment = HorizontalAlignment.Center;
            _capsule.VerticalAlignment = VerticalAlignment.Top;
            _capsule.Margin = new Thickness(16, 16, 16, 0);
            _capsule.Background = Theme.B(Colors.White);
            _capsule.BorderBrush = Theme.B(p.Border);
            _capsule.BorderThickness = new Thickness(1);
            _capsule.CornerRadius = new CornerRadius(23);
            _capsule.Padding = new Thickness(10, 5, 10, 5);
            _capsule.Effect = new DropShadowEffect { BlurRadius = 22, ShadowDepth = 4, Opacity = 0.13,
                Color = Color.FromRgb(23, 21, 15) };

            var row = new StackPanel { Orientation = Orientation.Horizontal };

            _styleBox = new ComboBox { Width = 116, Height = 28, Margin = new Thickness(0, 0, 4, 0),
                VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "Paragraph style" };
            // Items are style names only. The handler below looks the definition up again by name.
            _styleBox.ItemsSource = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(Styles.All, x => x.Name));
            _styleBox.SelectionChanged += (s, e) =>
            {
                // Ignores changes written by SyncToolbar, and the null selection it sets when the
                // caret has no paragraph.
                if (_sync || _styleBox.SelectedItem == null) return;
                var sd = System.Linq.Enumerable.FirstOrDefault(Styles.All, x => x.Name == (string)_styleBox.SelectedItem);
                if (sd != null) { ApplyStyle(sd); _rtb.Focus(); }
            };

            _fontBox = new ComboBox { IsEditable = true, Width = 140, Height = 28, Margin = new Thickness(0, 0, 4, 0),
                VerticalContentAlignment = VerticalAlignment.Center };
            // Virtualising the drop-down keeps it instant even with hundreds of
            // fonts installed.
            _fontBox.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(VirtualizingStackPanel)));
            // Lists every installed font family by its Source name, sorted alphabetically.
            _fontBox.ItemsSource = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.OrderBy(
                    System.Linq.Enumerable.Select(Fonts.SystemFontFamilies, f => f.Source), x => x));
            _fontBox.ToolTip = "Font";
            // Picking from the list applies on close. A typed name applies on Enter through
            // PreviewKeyDown, which marks the key handled so the combo box does not act on it as
            // well.
            _fontBox.DropDownClosed += (s, e) => { if (!_sync && _fontBox.SelectedItem != null) ApplyFont((string)_fontBox.SelectedItem); };
            _fontBox.PreviewKeyDown += (s, e) => { if (e.Key == Key.Return) { ApplyFont(_fontBox.Text); e.Handled = true; } };

            _sizeBox = new ComboBox { IsEditable = true, Width = 54, Height = 28, VerticalContentAlignment = VerticalAlignment.Center };
            // Sizes are strings. ApplySize parses whichever one is picked or typed.
            _sizeBox.ItemsSource = new[] { "8", "9", "10", "10.5", "11", "12", "14", "16", "18", "20", "22", "24", "26", "28", "36", "48", "72" };
            _sizeBox.ToolTip = "Font size";
            _sizeBox.DropDownClosed += (s, e) => { if (!_sync && _sizeBox.SelectedItem != null) ApplySize((string)_sizeBox.SelectedItem); };
            _sizeBox.PreviewKeyDown += (s, e) => { if (e.Key == Key.Return) { ApplySize(_sizeBox.Text); e.Handled = true; } };

            _bold = RibbonGroup.IconToggle("\uE8DD", "Bold (Ctrl+B)", Do(() => Exec(EditingCommands.ToggleBold)));
            _italic = RibbonGroup.IconToggle("\uE8DB", "Italic (Ctrl+I)", Do(() => Exec(EditingCommands.ToggleItalic)));
            _underline = RibbonGroup.IconToggle("\uE8DC", "Underline (Ctrl+U)", Do(() => ToggleDecoration(TextDecorationLocation.Underline)));
            // Strikethrough is built by hand with a struck-out "ab" label instead of an icon
            // glyph.
            _strike = new System.Windows.Controls.Primitives.ToggleButton { Width = 30, Height = 28,
                Padding = new Thickness(0), ToolTip = "Strikethrough" };
            _strike.Content = new TextBlock { Text = "ab", TextDecorations = TextDecorations.Strikethrough, FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center };
            _strike.Click += Do(() => ToggleDecoration(TextDecorationLocation.Strikethrough));

            var fontColor = ColorButton("A", true, "Font color");
            // Font colour is opened without a "No color" entry, and "More colors" calls back only
            // with a value, so c always has one here.
            fontColor.Click += (s, e) => ColorMenu(fontColor, false, c =>
            {
                _fontColor = c.Value;
                SetSwatch(fontColor, c.Value);
                ApplyProp(TextElement.ForegroundProperty, new SolidColorBrush(c.Value));
            });
            SetSwatch(fontColor, _fontColor);
            var highlight = ColorButton("\uEDFB", false, "Highlight");
            // "No color" removes highlighting. ApplyProp falls back to a transparent brush if null
            // is refused.
            highlight.Click += (s, e) => ColorMenu(highlight, true, c =>
            {
                if (c.HasValue) { _highlight = c.Value; SetSwatch(highlight, c.Value);
                    ApplyProp(TextElement.BackgroundProperty, new SolidColorBrush(c.Value)); }
                else ApplyProp(TextElement.BackgroundProperty, null);
            });
            SetSwatch(highlight, _highlight);

            _alignL = RibbonGroup.IconToggle("\uE8E4", "Align left (Ctrl+L)", Do(() => Exec(EditingCommands.AlignLeft)));
            _alignC = RibbonGroup.IconToggle("\uE8E3", "Center (Ctrl+E)", Do(() => Exec(EditingCommands.AlignCenter)));
            _alignR = RibbonGroup.IconToggle("\uE8E2", "Align right (Ctrl+R)", Do(() => Exec(EditingCommands.AlignRight)));
            _alignJ = RibbonGroup.IconToggle("\uE8E4", "Justify (Ctrl+J)", Do(() => Exec(EditingCommands.AlignJustify)));

            var items = new List<UIElement>
            {
                _styleBox, CapSep(),
                _fontBox, _sizeBox, CapSep(),
                _bold, _italic, _underline, _strike, fontColor, highlight, CapSep(),
                _alignL, _alignC, _alignR, _alignJ, CapSep(),
                RibbonGroup.IconButton("\uE8FD", "Bullets", Do(() => Exec(EditingCommands.ToggleBullets))),
                RibbonGroup.IconButton("\uE9D5", "Numbering", Do(() => Exec(EditingCommands.ToggleNumbering))),
                RibbonGroup.IconButton("\uE71B", "Link (Ctrl+K)", Do(InsertLink)),
                RibbonGroup.IconButton("\uEB9F", "Picture", Do(InsertPictureFromFile))
            };
            // Buttons are made non-focusable so clicking them leaves keyboard focus and the
            // selection in the editor. Combo boxes are not ButtonBase and keep their focus
            // behaviour.
            foreach (UIElement el in items)
            {
                if (el is System.Windows.Controls.Primitives.ButtonBase bb)
                {
                    bb.Focusable = false;
                    // Buttons with a text tooltip are registered as commands, labelled with the
                    // text before any "(". For example, "Bold (Ctrl+B)" is registered as "Bold".
                    if (bb.ToolTip is string tip)
                        Ribbon.Commands.Add(new CommandInfo { Button = bb, Label = tip.Split('(')[0].Trim(), Section = "Format bar" });
                }
                row.Children.Add(el);
            }
            _capsule.Child = row;
        }

        /// <summary>
        /// Thin vertical divider between groups in the capsule.
        /// </summary>
        private static FrameworkElement CapSep()
        {
            return new Border { Width = 1, Height = 20, Background = Theme.B(Theme.Current.Border),
                Margin = new Thickness(7, 0, 7, 0) };
        }

        /// <summary>
        /// Large button content: a big text glyph stacked over a caption. The Symbol button uses
        /// it.
        /// </summary>
        private static object LargeLabel(string big, string label)
        {
            var panel = new StackPanel();
            var g = Theme.Text(big, 20);
            g.HorizontalAlignment = HorizontalAlignment.Center;
            g.Margin = new Thickness(0, 0, 0, 2);
            panel.Children.Add(g);
            var t = Theme.Text(label, 11.5);
            t.HorizontalAlignment = HorizontalAlignment.Center;
            panel.Children.Add(t);
            return panel;
        }

        private static FrameworkElement Sep()
        {
            return new Border { Width = 1, Height = 18, Background = Theme.B(Theme.Current.Border),
                Margin = new Thickness(4, 0, 4, 0) };
        }

        // ---- Formatting ----------------------------------------------------

        private static Button ColorButton(string glyphOrLetter, bool letter, string tip)
        {
            // Colour button with a small swatch strip under its label. The strip is stored in Tag
            // so SetSwatch can recolour it later. letter selects a text letter rather than an icon
            // glyph.
            var b = new Button { Width = 30, Height = 24, Padding = new Thickness(0), ToolTip = tip };
            var panel = new StackPanel();
            UIElement label;
            if (letter)
            {
                var t = new TextBlock { Text = glyphOrLetter, FontSize = 13, FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, -2, 0, 0) };
                label = t;
            }
            else label = Theme.Icon(glyphOrLetter, 12);
            panel.Children.Add(label);
            var swatch = new Border { Height = 4, Width = 16, Margin = new Thickness(0, 1, 0, 0) };
            panel.Children.Add(swatch);
            b.Content = panel;
            b.Tag = swatch;
            return b;
        }

        /// <summary>
        /// Expects a button made by ColorButton, whose Tag holds the swatch Border.
        /// </summary>
        private static void SetSwatch(Button b, Color c)
        {
            ((Border)b.Tag).Background = new SolidColorBrush(c);
        }

        // Standard palette plus custom and no-colour options.
        private void ColorMenu(FrameworkElement target, bool allowNone, Action<Color?> pick)
        {
            // Palette menu laid out ten swatches per row. Every path calls pick at most once: a
            // swatch passes its colour, "No color" passes null, and "More colors" passes a colour
            // only if the dialog returns one.
            var cm = new ContextMenu();
            var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 10, Margin = new Thickness(4) };
            foreach (string hex in Dialogs.StandardColors)
            {
                var c = Theme.C(hex);
                var b = new Button { Width = 22, Height = 22, Margin = new Thickness(1), Padding = new Thickness(0), ToolTip = hex };
                b.Content = new Border { Width = 16, Height = 16, Background = new SolidColorBrush(c), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(0.5) };
                // The menu is closed before pick runs, so the formatting lands on the editor's
                // selection with the popup gone.
                b.Click += (s, e) => { cm.IsOpen = false; pick(c); _rtb.Focus(); };
                grid.Children.Add(b);
            }
            cm.Items.Add(grid);
            if (allowNone)
                cm.Items.Add(Menus.Item("No color", () => { pick(null); _rtb.Focus(); }));
            cm.Items.Add(Menus.Item("More colors…", () =>
            {
                // The custom colour dialog starts from black. Cancelling it leaves the formatting
                // untouched.
                var c = Dialogs.PickColor(this, "Colors", Colors.Black);
                if (c.HasValue) pick(c);
                _rtb.Focus();
            }));
            cm.PlacementTarget = target;
            cm.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            cm.IsOpen = true;
        }

        // ---- Status bar ----------------------------------------------------

        private void BuildStatus()
        {
            // Status bar: page indicator, word count, a fixed language label, then the zoom
            // percentage and slider on the other side.
            _pageStatus = AddStatus("Page 1 of 1", false);
            _wordStatus = AddStatus("0 words", false);
            AddStatus("English (United States)", false);

            _zoomText = Theme.Text("100%", 12);
            _zoomText.Margin = new Thickness(6, 0, 0, 0);
            _zoomText.Width = 40;
            AddStatusElement(_zoomText, true);
            // The slider is the single source of zoom. SetZoom, the zoom buttons and Ctrl+wheel
            // all write its Value.
            _zoomSlider = new Slider { Minimum = 20, Maximum = 400, Value = 100, Width = 120,
                VerticalAlignment = VerticalAlignment.Center, IsMoveToPointEnabled = true };
            _zoomSlider.ValueChanged += (s, e) =>
            {
                // The value is rounded, so a drag to 137.6 animates the scale to 1.38 and shows
                // "138%".
                double v = Math.Round(_zoomSlider.Value);
                Anim.ScaleTo(_zoom, v / 100.0, 160);
                _zoomText.Text = v + "%";
            };
            AddStatusElement(_zoomSlider, true);
        }

        // ---- Backstage -----------------------------------------------------

        private void BuildBackstage()
        {
            // "New" just shows the backstage home, which holds the template gallery.
            BackstageItems.Add(new BackstageItem("\uE8A5", "New", () => ShowBackstage()));
            BackstageItems.Add(new BackstageItem("\uE8E5", "Open", OpenDialog));
            BackstageItems.Add(new BackstageItem("\uE74E", "Save", () => Save()));
            BackstageItems.Add(new BackstageItem("\uE792", "Save As", () => SaveAs()));
            BackstageItems.Add(new BackstageItem("\uE749", "Print", Print));
            BackstageItems.Add(new BackstageItem("\uE711", "Close", () => Close()));

            // Built each time the backstage home is shown: a card per template name, then the
            // recent-file list.
            BackstageHome = () =>
            {
                var stack = new StackPanel();
                var head = Theme.Text("New", 16);
                head.FontWeight = FontWeights.SemiBold;
                head.Margin = new Thickness(0, 0, 0, 10);
                stack.Children.Add(head);
                var gallery = new WrapPanel();
                foreach (var n in Templates.Names)
                {
                    string name = n;
                    gallery.Children.Add(TemplateCard(name, () => { HideBackstage(); NewFromTemplate(name); }));
                }
                stack.Children.Add(gallery);
                // Opening a recent file first offers to save the current one. If the user cancels,
                // nothing is opened.
                stack.Children.Add(Recent.Panel("Write", f => { HideBackstage(); if (ConfirmDiscard(Save)) OpenPath(f); }));
                return stack;
            };
        }

        /// <summary>
        /// Thumbnails are drawn from coloured bars, not from the template's real content. "Blank
        /// document" stays empty, "Letter" gets a thin blue header, and every other name gets a
        /// darker heading bar.
        /// </summary>
        private static UIElement TemplateCard(string name, Action click)
        {
            var p = Theme.Current;
            var b = new Button { Margin = new Thickness(0, 0, 16, 16), Padding = new Thickness(0) };
            var panel = new StackPanel();
            var page = new Border { Width = 120, Height = 156, Background = Brushes.White,
                BorderBrush = Theme.B(p.Border), BorderThickness = new Thickness(1), Padding = new Thickness(14) };
            var lines = new StackPanel();
            if (name != "Blank document")
            {
                // A coloured bar standing in for a letterhead or heading.
                bool heading = name != "Letter";
                lines.Children.Add(new Border { Height = heading ? 9 : 6, Width = heading ? 70 : 50,
                    Background = Theme.B(heading ? "#404040" : "#2F5496"),
                    HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 8) });
                for (int i = 0; i < 9; i++)
                {
                    // "Report" and "Resume" get two bold blue lines at positions 1 and 5, standing
                    // in for section headings.
                    bool strong = (name == "Report" || name == "Resume") && (i == 1 || i == 5);
                    // Every third plain line is shorter (60 instead of 90) to suggest paragraph
                    // ends.
                    lines.Children.Add(new Border { Height = strong ? 5 : 3, Width = strong ? 46 : (i % 3 == 2 ? 60 : 90),
                        Background = Theme.B(strong ? "#2F5496" : "#C8C8C8"),
                        HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, strong ? 5 : 0, 0, 5) });
                }
            }
            page.Child = lines;
            panel.Children.Add(page);
            var label = Theme.Text(name, 12.5);
            label.Margin = new Thickness(0, 6, 0, 0);
            label.HorizontalAlignment = HorizontalAlignment.Center;
            panel.Children.Add(label);
            b.Content = panel;
            b.Click += (s, e) => click();
            return b;
        }

        // ---- Shortcuts & view ----------------------------------------------

        private void BuildShortcuts()
        {
            // Keyboard shortcuts. Ctrl+N (new blank) and Ctrl+Shift+N (Normal style) share the N
            // key and differ only by Shift, and Ctrl+Alt+1 to 3 apply heading styles.
            Shortcut(Key.N, ModifierKeys.Control, () => NewFromTemplate("Blank document"));
            Shortcut(Key.O, ModifierKeys.Control, OpenDialog);
            Shortcut(Key.S, ModifierKeys.Control, () => Save());
            Shortcut(Key.S, ModifierKeys.Control | ModifierKeys.Shift, () => SaveAs());
            Shortcut(Key.F12, ModifierKeys.None, () => SaveAs());
            Shortcut(Key.P, ModifierKeys.Control, Print);
            Shortcut(Key.F, ModifierKeys.Control, () => ShowFind(false));
            Shortcut(Key.H, ModifierKeys.Control, () => ShowFind(true));
            Shortcut(Key.K, ModifierKeys.Control, InsertLink);
            Shortcut(Key.F11, ModifierKeys.None, ToggleFocus);
            Shortcut(Key.D1, ModifierKeys.Alt | ModifierKeys.Control, () => ApplyStyle(Styles.H1));
            Shortcut(Key.D2, ModifierKeys.Alt | ModifierKeys.Control, () => ApplyStyle(Styles.H2));
            Shortcut(Key.D3, ModifierKeys.Alt | ModifierKeys.Control, () => ApplyStyle(Styles.H3));
            Shortcut(Key.N, ModifierKeys.Control | ModifierKeys.Shift, () => ApplyStyle(Styles.Normal));
            Shortcut(Key.D0, ModifierKeys.Control, () => SetZoom(100));
        }

        /// <summary>
        /// Escape with the ribbon hidden brings the ribbon back first. A second Escape is needed to
        /// cancel an active format painter. Both cases return without calling the base handler.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Escape && _ribbon.Visibility != Visibility.Visible)
            {
                ToggleFocus();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Escape && _painting)
            {
                _painting = false;
                _rtb.Cursor = null;
                e.Handled = true;
                return;
            }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Focus mode only collapses or restores the ribbon; the capsule and status bar stay.
        /// </summary>
        private void ToggleFocus()
        {
            _ribbon.Visibility = _ribbon.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }

        // ---- Toolbar sync --------------------------------------------------

        private void SyncToolbar()
        {
            // Mirrors the selection's formatting in the capsule. GetPropertyValue returns
            // UnsetValue when the selection mixes values, and the type checks below then show the
            // toggles as off and the boxes as empty.
            if (_bold == null) return;
            _sync = true;
            try
            {
                var sel = _rtb.Selection;
                object v = sel.GetPropertyValue(TextElement.FontWeightProperty);
                // Counts as bold at weight 600 or more, so SemiBold text also lights the button.
                _bold.IsChecked = v is FontWeight fw && fw.ToOpenTypeWeight() >= 600;
                v = sel.GetPropertyValue(TextElement.FontStyleProperty);
                _italic.IsChecked = v is FontStyle fs && fs == FontStyles.Italic;
                _underline.IsChecked = HasDecoration(TextDecorationLocation.Underline);
                _strike.IsChecked = HasDecoration(TextDecorationLocation.Strikethrough);

                v = sel.GetPropertyValue(TextElement.FontFamilyProperty);
                // Only the first name of a comma-separated fallback list is shown.
                _fontBox.Text = v is FontFamily ff ? ff.Source.Split(',')[0] : "";
                v = sel.GetPropertyValue(TextElement.FontSizeProperty);
                // The size is converted to points and rounded to the nearest half. For example,
                // 10.4 points shows as "10.5".
                _sizeBox.Text = v is double d ? (Math.Round(Styles.ToPt(d) * 2) / 2).ToString() : "";

                v = sel.GetPropertyValue(Block.TextAlignmentProperty);
                // A mixed alignment yields null, so none of the four alignment toggles is checked.
                TextAlignment? align = v is TextAlignment ta ? ta : (TextAlignment?)null;
                _alignL.IsChecked = align == TextAlignment.Left;
                _alignC.IsChecked = align == TextAlignment.Center;
                _alignR.IsChecked = align == TextAlignment.Right;
                _alignJ.IsChecked = align == TextAlignment.Justify;

                var caretPara = _rtb.Selection.Start.Paragraph;
                // The caret paragraph's Tag names its style, and untagged paragraphs count as
                // Normal. With no paragraph at the caret, the selection is cleared.
                var styleOfPara = caretPara == null ? null : Styles.ById(caretPara.Tag as string) ?? Styles.Normal;
                _styleBox.SelectedItem = styleOfPara?.Name;
            }
            finally { _sync = false; }
        }

        /// <summary>
        /// True only when the whole selection carries a decoration at that location. A mixed
        /// selection returns false.
        /// </summary>
        private bool HasDecoration(TextDecorationLocation loc)
        {
            object v = _rtb.Selection.GetPropertyValue(Inline.TextDecorationsProperty);
            if (!(v is TextDecorationCollection tdc)) return false;
            foreach (var d in tdc) if (d.Location == loc) return true;
            return false;
        }

        /// <summary>
        /// Builds a fresh collection that keeps every other decoration, then adds this one only if
        /// it was missing. Toggling strikethrough on underlined text keeps the underline.
        /// </summary>
        private void ToggleDecoration(TextDecorationLocation loc)
        {
            object v = _rtb.Selection.GetPropertyValue(Inline.TextDecorationsProperty);
            var cur = v as TextDecorationCollection;
            bool have = HasDecoration(loc);
            var col = new TextDecorationCollection();
            if (cur != null) foreach (var d in cur) if (d.Location != loc) col.Add(d);
            if (!have) col.Add(loc == TextDecorationLocation.Underline
                ? TextDecorations.Underline[0] : TextDecorations.Strikethrough[0]);
            _rtb.Selection.ApplyPropertyValue(Inline.TextDecorationsProperty, col);
            Dirty = true;
        }

        /// <summary>
        /// Every formatting change from the capsule ends here: it marks the document dirty and
        /// returns focus to the editor even when the fallback was needed.
        /// </summary>
        private void ApplyProp(DependencyProperty dp, object value)
        {
            try { _rtb.Selection.ApplyPropertyValue(dp, value); }
            catch (ArgumentException)
            {
                // Some combinations refuse null (e.g. removing a transparent
                // highlight). Fall back to explicit transparency.
                if (value == null) _rtb.Selection.ApplyPropertyValue(dp, Brushes.Transparent);
            }
            Dirty = true;
            _rtb.Focus();
        }

        /// <summary>
        /// Blank names are ignored, and surrounding spaces are trimmed from typed names.
        /// </summary>
        private void ApplyFont(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            ApplyProp(TextElement.FontFamilyProperty, new FontFamily(name.Trim()));
        }

        private void ApplySize(string text)
        {
            // Tries the invariant culture first, so "10.5" works everywhere, then the current
            // culture for typed values such as a comma decimal.
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double pt) &&
                !double.TryParse(text, out pt)) return;
            // Sizes are clamped to 1–1638 points before conversion, so "0" becomes 1 and "5000"
            // becomes 1638.
            pt = Math.Max(1, Math.Min(1638, pt));
            ApplyProp(TextElement.FontSizeProperty, Styles.Pt(pt));
        }

        /// <summary>
        /// With nothing selected, the caret's paragraphs go back to the Normal style. With a
        /// selection, all character and paragraph properties inside it are cleared.
        /// </summary>
        private void ClearFormatting()
        {
            var sel = _rtb.Selection;
            if (sel.IsEmpty)
            {
                foreach (var p in SelectedParagraphs()) Styles.Apply(p, Styles.Normal);
                return;
            }
            sel.ClearAllProperties();
            Dirty = true;
        }

        /// <summary>
        /// A paragraph counts when it overlaps the selection, including touching at either end.
        /// Paragraphs inside sections, lists and tables are included.
        /// </summary>
        private List<Paragraph> SelectedParagraphs()
        {
            var list = new List<Paragraph>();
            var start = _rtb.Selection.Start;
            var end = _rtb.Selection.End;
            foreach (var p in AllParagraphs(_rtb.Document.Blocks))
            {
                if (p.ContentEnd.CompareTo(start) >= 0 && p.ContentStart.CompareTo(end) <= 0) list.Add(p);
            }
            // A collapsed caret that matched nothing still gets its own paragraph.
            if (list.Count == 0 && start.Paragraph != null) list.Add(start.Paragraph);
            return list;
        }

        /// <summary>
        /// Lazily walks blocks in document order, descending into sections, list items and table
        /// cells. Other block types contribute nothing.
        /// </summary>
        private static IEnumerable<Paragraph> AllParagraphs(IEnumerable<Block> blocks)
        {
            foreach (var b in blocks)
            {
                if (b is Paragraph p) yield return p;
                else if (b is Section s)
                    foreach (var c in AllParagraphs(s.Blocks)) yield return c;
                else if (b is List l)
                    foreach (var item in l.ListItems)
                        foreach (var c in AllParagraphs(item.Blocks)) yield return c;
                else if (b is Table t)
                    foreach (var rg in t.RowGroups)
                        foreach (var row in rg.Rows)
                            foreach (var cell in row.Cells)
                                foreach (var c in AllParagraphs(cell.Blocks)) yield return c;
            }
        }

        /// <summary>
        /// The whole restyle is one change block, so a single undo reverts every paragraph.
        /// Character properties are forced across each paragraph's full text, then Styles.Apply
        /// sets the paragraph-level properties and Tag.
        /// </summary>
        private void ApplyStyle(StyleDef s)
        {
            _rtb.BeginChange();
            try
            {
                foreach (var p in SelectedParagraphs())
                {
                    var range = new TextRange(p.ContentStart, p.ContentEnd);
                    range.ApplyPropertyValue(TextElement.FontFamilyProperty, new FontFamily(s.Font));
                    range.ApplyPropertyValue(TextElement.FontSizeProperty, Styles.Pt(s.Pt));
                    range.ApplyPropertyValue(TextElement.FontWeightProperty, s.Bold ? FontWeights.Bold : FontWeights.Normal);
                    range.ApplyPropertyValue(TextElement.FontStyleProperty, s.Italic ? FontStyles.Italic : FontStyles.Normal);
                    range.ApplyPropertyValue(TextElement.ForegroundProperty, new SolidColorBrush(s.Color));
                    // Checked before Styles.Apply, which may change the margin.
                    bool inList = p.Parent is ListItem;
                    Styles.Apply(p, s);
                    // Paragraphs in list items get their left and right margins zeroed after
                    // styling, keeping only the style's top and bottom spacing.
                    if (inList) p.Margin = new Thickness(0, p.Margin.Top, 0, p.Margin.Bottom);
                }
            }
            finally { _rtb.EndChange(); }
            Dirty = true;
        }

        /// <summary>
        /// 1.0 or less resets LineHeight to automatic. Otherwise the height is the paragraph's
        /// FontSize × 1.22 × factor, so a 16-pixel paragraph at 1.5 gets 29.28.
        /// </summary>
        private void SetLineSpacing(double factor)
        {
            foreach (var p in SelectedParagraphs())
                p.LineHeight = factor <= 1 ? double.NaN : p.FontSize * 1.22 * factor;
            Dirty = true;
            _rtb.Focus();
        }

        /// <summary>
        /// Each call adds another 12 points, so the spacing accumulates. Auto (NaN) margins are
        /// treated as zero before adding.
        /// </summary>
        private void AddParagraphSpace(bool before)
        {
            foreach (var p in SelectedParagraphs())
            {
                var m = p.Margin;
                double top = double.IsNaN(m.Top) ? 0 : m.Top;
                double bottom = double.IsNaN(m.Bottom) ? 0 : m.Bottom;
                if (before) top += Styles.Pt(12);
                else bottom += Styles.Pt(12);
                p.Margin = new Thickness(double.IsNaN(m.Left) ? 0 : m.Left, top,
                    double.IsNaN(m.Right) ? 0 : m.Right, bottom);
            }
            Dirty = true;
        }

        /// <summary>
        /// Property values captured by StartPainter, keyed by property.
        /// </summary>
        private Dictionary<DependencyProperty, object> _painted;
        /// <summary>
        /// The character properties the painter copies: font, size, weight, style, both colours and
        /// decorations.
        /// </summary>
        private static readonly DependencyProperty[] PainterProps =
        {
            TextElement.FontFamilyProperty, TextElement.FontSizeProperty, TextElement.FontWeightProperty,
            TextElement.FontStyleProperty, TextElement.ForegroundProperty, TextElement.BackgroundProperty,
            Inline.TextDecorationsProperty
        };

        /// <summary>
        /// For each property, reads the value from the element at the start of the selection, which
        /// gives a value even for a collapsed caret. If that position has no parent element, it
        /// asks the selection instead. Mixed (unset) values are skipped.
        /// </summary>
        private void StartPainter()
        {
            _painted = new Dictionary<DependencyProperty, object>();
            // Capture the formatting at the start of the selection.
            foreach (var p in PainterProps)
            {
                object v = _rtb.Selection.Start.Parent is TextElement te
                    ? te.GetValue(p) : _rtb.Selection.GetPropertyValue(p);
                if (v != DependencyProperty.UnsetValue) _painted[p] = v;
            }
            _painting = true;
            _rtb.Cursor = Cursors.Pen;
            Toast("Formatting copied. Select text to apply it.");
        }

        /// <summary>
        /// One-shot: applies the captured values to a non-empty selection as one undo unit, then
        /// leaves painter mode. A click that leaves the selection empty keeps painter mode active.
        /// </summary>
        private void ApplyPainter()
        {
            if (!_painting || _rtb.Selection.IsEmpty) return;
            _rtb.BeginChange();
            foreach (var kv in _painted)
            {
                // Each property is applied on its own, and a value the selection refuses is
                // skipped without stopping the rest.
                try { _rtb.Selection.ApplyPropertyValue(kv.Key, kv.Value); } catch { }
            }
            _rtb.EndChange();
            _painting = false;
            _rtb.Cursor = null;
            Dirty = true;
        }

        // ---- Insert --------------------------------------------------------

        private void InsertText(string text)
        {
            // Replaces the selection, then collapses the caret after the new text so further
            // typing follows it.
            _rtb.Selection.Text = text;
            _rtb.Selection.Select(_rtb.Selection.End, _rtb.Selection.End);
            _rtb.Focus();
        }

        /// <summary>
        /// Walks logical parents from the caret's paragraph (or its parent element) up to the block
        /// that sits directly in the document. For example, a caret in a table cell yields the
        /// Table. Returns null if there is no such block.
        /// </summary>
        private Block TopLevelBlock(TextPointer pos)
        {
            DependencyObject d = pos.Paragraph != null ? (DependencyObject)pos.Paragraph : pos.Parent;
            while (d != null)
            {
                if (d is Block b && b.Parent is FlowDocument) return b;
                d = LogicalTreeHelper.GetParent(d);
            }
            return null;
        }

        /// <summary>
        /// Inserts after the top-level block at the caret, or at the end of the document if there
        /// is none.
        /// </summary>
        private void InsertBlock(Block block)
        {
            var blocks = _rtb.Document.Blocks;
            var anchor = TopLevelBlock(_rtb.CaretPosition);
            if (anchor == null) blocks.Add(block);
            else
            {
                // If the caret is in an empty paragraph, insert in front of it rather than behind.
                var pe = anchor as Paragraph;
                if (pe != null && new TextRange(pe.ContentStart, pe.ContentEnd).Text.Trim().Length == 0)
                {
                    blocks.InsertBefore(pe, block);
                    _rtb.CaretPosition = pe.ContentStart;
                    Dirty = true;
                    return;
                }
                blocks.InsertAfter(anchor, block);
            }
            // Guarantee an editable paragraph after a trailing block so the
            // caret always has somewhere to go.
            if (block.NextBlock == null) blocks.Add(new Paragraph());
            // The caret lands at the start of the block after the inserted one, which the previous
            // line guarantees exists.
            _rtb.CaretPosition = block.NextBlock.ContentStart;
            Dirty = true;
        }

        // ---- Tables --------------------------------------------------------

        private void TableMenu(Button target)
        {
            // Insert-table grid of 6 rows by 8 columns with a hover preview, a sized-table dialog,
            // and editing commands for the table under the caret.
            var cm = new ContextMenu();
            var grid = new StackPanel { Margin = new Thickness(6) };
            var label = Theme.Text("Insert Table", 12);
            label.Margin = new Thickness(0, 0, 0, 6);
            grid.Children.Add(label);
            var cells = new System.Windows.Controls.Primitives.UniformGrid { Columns = 8, Rows = 6 };
            var squares = new List<Border>();
            const int max = 8;
            for (int r = 0; r < 6; r++)
            for (int c = 0; c < max; c++)
            {
                int rr = r, cc = c;
                var sq = new Border { Width = 18, Height = 18, Margin = new Thickness(1),
                    BorderBrush = Brushes.Gray, BorderThickness = new Thickness(0.75), Background = Brushes.White };
                sq.MouseEnter += (s, e) =>
                {
                    // Labels read columns x rows. Hovering the third square of the second row
                    // shows "3 x 2 Table".
                    label.Text = (cc + 1) + " x " + (rr + 1) + " Table";
                    for (int i = 0; i < squares.Count; i++)
                    {
                        // Squares were added row by row, so index i maps back to row i / 8 and
                        // column i % 8. Every square up to the hovered row and column is shaded.
                        int ri = i / 8, ci = i % 8;
                        squares[i].Background = (ri <= rr && ci <= cc) ? Theme.B("#BDD7EE") : Brushes.White;
                    }
                };
                sq.MouseLeftButtonUp += (s, e) =>
                {
                    cm.IsOpen = false;
                    // rr and cc are zero-based, hence the +1 for the table size.
                    InsertBlock(Templates.NewTable(rr + 1, cc + 1));
                    _rtb.Focus();
                };
                squares.Add(sq);
                cells.Children.Add(sq);
            }
            grid.Children.Add(cells);
            cm.Items.Add(grid);
            cm.Items.Add(new Separator());
            cm.Items.Add(Menus.Item("\uE80A", "Insert table…", () =>
            {
                string[] v = Dialogs.Form(this, "Insert Table", new[] { "Number of columns", "Number of rows" },
                    new[] { "3", "3" });
                // The dialog accepts 1–63 columns and 1–500 rows. Anything else, or cancelling,
                // inserts nothing.
                if (v != null && int.TryParse(v[0], out int cols) && int.TryParse(v[1], out int rows) &&
                    cols > 0 && rows > 0 && cols <= 63 && rows <= 500) InsertBlock(Templates.NewTable(rows, cols));
            }));
            // Looked up once when the menu opens, to enable the editing items. Each item looks the
            // cell up again when chosen.
            var cell = CurrentCell();
            var rowBelow = Menus.Item("Insert row below", () => TableEdit("rowBelow"));
            var rowAbove = Menus.Item("Insert row above", () => TableEdit("rowAbove"));
            var colRight = Menus.Item("Insert column right", () => TableEdit("colRight"));
            var delRow = Menus.Item("Delete row", () => TableEdit("delRow"));
            var delCol = Menus.Item("Delete column", () => TableEdit("delCol"));
            var shade = Menus.Item("Cell shading…", () =>
            {
                var c = Dialogs.PickColor(this, "Cell shading", Colors.White);
                var cl = CurrentCell();
                if (c.HasValue && cl != null) { cl.Background = new SolidColorBrush(c.Value); Dirty = true; }
            });
            var delTable = Menus.Item("\uE74D", "Delete table", () => TableEdit("delTable"));
            foreach (var mi in new[] { rowAbove, rowBelow, colRight, delRow, delCol, shade, delTable })
            {
                mi.IsEnabled = cell != null;
                cm.Items.Add(mi);
            }
            cm.PlacementTarget = target;
            cm.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            cm.IsOpen = true;
        }

        /// <summary>
        /// Walks from the caret's parent element up the logical tree to the nearest TableCell.
        /// Returns null outside tables.
        /// </summary>
        private TableCell CurrentCell()
        {
            for (DependencyObject d = _rtb.CaretPosition.Parent; d != null; d = LogicalTreeHelper.GetParent(d))
                if (d is TableCell tc) return tc;
            return null;
        }

        /// <summary>
        /// Applies one named edit to the table around the caret. Unknown names only mark the
        /// document dirty.
        /// </summary>
        private void TableEdit(string op)
        {
            var cell = CurrentCell();
            if (cell == null) return;
            var row = (TableRow)cell.Parent;
            var group = (TableRowGroup)row.Parent;
            var table = (Table)group.Parent;
            int colIndex = row.Cells.IndexOf(cell);
            // New rows get as many cells as the wider of the column definitions and this row.
            int width = Math.Max(table.Columns.Count, row.Cells.Count);

            switch (op)
            {
                case "rowBelow":
                case "rowAbove":
                    var fresh = Templates.NewRow(width);
                    int i = group.Rows.IndexOf(row);
                    // rowAbove takes the current row's index, pushing it down. rowBelow takes the
                    // next index.
                    group.Rows.Insert(op == "rowBelow" ? i + 1 : i, fresh);
                    // The caret follows into the new row, in the same column where possible.
                    _rtb.CaretPosition = fresh.Cells[Math.Min(colIndex, fresh.Cells.Count - 1)].ContentStart;
                    break;
                case "colRight":
                    // Each row gets its new cell at colIndex + 1, clamped to that row's length, so
                    // shorter rows append at their end.
                    table.Columns.Insert(Math.Min(colIndex + 1, table.Columns.Count), new TableColumn());
                    foreach (var rg in table.RowGroups)
                        foreach (var r in rg.Rows)
                            r.Cells.Insert(Math.Min(colIndex + 1, r.Cells.Count), Templates.NewCell());
                    break;
                case "delRow":
                    group.Rows.Remove(row);
                    // Deleting the last row of its group removes the whole table.
                    if (group.Rows.Count == 0) RemoveTable(table);
                    break;
                case "delCol":
                    foreach (var rg in table.RowGroups)
                        foreach (var r in rg.Rows)
                            if (colIndex < r.Cells.Count) r.Cells.RemoveAt(colIndex);
                    if (table.Columns.Count > 0) table.Columns.RemoveAt(Math.Min(colIndex, table.Columns.Count - 1));
                    // The table is removed once it has no column definitions left.
                    if (table.Columns.Count == 0) RemoveTable(table);
                    break;
                case "delTable":
                    RemoveTable(table);
                    break;
            }
            Dirty = true;
            _rtb.Focus();
        }

        /// <summary>
        /// The neighbour is taken before removal, because NextBlock and PreviousBlock are no longer
        /// available once the table is detached.
        /// </summary>
        private void RemoveTable(Table t)
        {
            var next = t.NextBlock ?? t.PreviousBlock;
            t.SiblingBlocks.Remove(t);
            // The document is never left with no blocks; an empty paragraph is added if needed.
            if (_rtb.Document.Blocks.Count == 0) _rtb.Document.Blocks.Add(new Paragraph());
            // The caret moves to the neighbour only if it is still attached to the document.
            if (next != null && next.Parent != null) _rtb.CaretPosition = next.ContentStart;
        }

        // ---- Pictures ------------------------------------------------------

        private void InsertPictureFromFile()
        {
            // Cancelling the file dialog returns null and inserts nothing.
            string path = Dialogs.OpenFile("Pictures|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.tif;*.tiff|All files|*.*");
            if (path != null) InsertPicture(path);
        }

        /// <summary>
        /// Decodes the file through Docx.Bitmap and scales it down to the text width, keeping its
        /// aspect ratio. Any error is reported in a dialog and nothing is inserted.
        /// </summary>
        private void InsertPicture(string file)
        {
            try
            {
                var src = Docx.Bitmap(System.IO.File.ReadAllBytes(file));
                double maxW = _setup.Width - _setup.Margins.Left - _setup.Margins.Right;
                // Pictures are never enlarged. A 2000 × 1000 picture on a 794-wide page with 96
                // margins becomes 602 × 301.
                double w = Math.Min(src.PixelWidth, maxW);
                var img = new Image { Source = src, Stretch = Stretch.Fill, Width = w,
                    Height = w * src.PixelHeight / Math.Max(1, src.PixelWidth) };
                img.ToolTip = "Right-click to resize";
                AttachImageMenu(img);
                TextPointer pos = _rtb.Selection.IsEmpty ? _rtb.CaretPosition : _rtb.Selection.Start;
                if (!_rtb.Selection.IsEmpty) _rtb.Selection.Text = "";
                // The pointer is moved to a valid insertion spot. Constructing the
                // InlineUIContainer at that position inserts it into the document.
                pos = pos.GetInsertionPosition(LogicalDirection.Forward);
                new InlineUIContainer(img, pos);
                Dirty = true;
            }
            catch (Exception ex)
            {
                Dialogs.Info(this, "Insert Picture", "That picture could not be opened.\n\n" + ex.Message);
            }
        }

        /// <summary>
        /// Gives a picture its right-click menu: resize to a fraction of the text width, keeping
        /// the pixel aspect ratio, or delete it.
        /// </summary>
        private void AttachImageMenu(Image img)
        {
            var cm = new ContextMenu();
            foreach (int pct in new[] { 25, 50, 75, 100 })
            {
                int p = pct;
                cm.Items.Add(Menus.Item("Size " + p + "% of page width", () =>
                {
                    var src = img.Source as System.Windows.Media.Imaging.BitmapSource;
                    double maxW = _setup.Width - _setup.Margins.Left - _setup.Margins.Right;
                    // Sizes are relative to the current text width, so 50% on a 602-wide text area
                    // gives 301.
                    img.Width = maxW * p / 100.0;
                    if (src != null) img.Height = img.Width * src.PixelHeight / Math.Max(1, src.PixelWidth);
                    Dirty = true;
                }));
            }
            cm.Items.Add(new Separator());
            cm.Items.Add(Menus.Item("\uE74D", "Delete picture", () =>
            {
                // The picture is removed by taking its container out of its paragraph or span. In
                // any other parent it stays.
                if (img.Parent is InlineUIContainer c)
                {
                    if (c.Parent is Paragraph p) p.Inlines.Remove(c);
                    else if (c.Parent is Span s) s.Inlines.Remove(c);
                }
                Dirty = true;
            }));
            img.ContextMenu = cm;
        }

        /// <summary>
        /// Gives every picture found directly in a paragraph's inline list the same context menu.
        /// SetDocument calls this after each load. Pictures inside spans or hyperlinks are not
        /// visited.
        /// </summary>
        private void AttachImageMenus()
        {
            foreach (var p in AllParagraphs(_rtb.Document.Blocks))
                foreach (var c in System.Linq.Enumerable.OfType<InlineUIContainer>(p.Inlines))
                    if (c.Child is Image img) AttachImageMenu(img);
        }

        /// <summary>
        /// The rule is an empty paragraph with only a bottom border. The 4-pixel font keeps its
        /// line box thin.
        /// </summary>
        private void InsertHorizontalLine()
        {
            var p = new Paragraph
            {
                BorderBrush = Theme.B("#A6A6A6"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Margin = new Thickness(0, 0, 0, Styles.Pt(10)),
                FontSize = 4
            };
            InsertBlock(p);
        }

        private void InsertPageBreak()
        {
            // A paragraph that breaks on the page before it pushes everything
            // that follows onto the next page when paginated for printing.
            var p = new Paragraph { BreakPageBefore = true };
            InsertBlock(p);
            // InsertBlock put the caret after the break paragraph; this moves it into the break
            // paragraph so typing starts on the new page. On screen, page marks are computed from
            // height alone, so the break shows only in print.
            _rtb.CaretPosition = p.ContentStart;
            Dirty = true;
        }

        /// <summary>
        /// Prefills the dialog from the selection and normalises the address, then replaces the
        /// selection with a hyperlink as one undo unit.
        /// </summary>
        private void InsertLink()
        {
            string selected = _rtb.Selection.Text;
            string[] v = Dialogs.Form(this, "Insert Link", new[] { "Text to display", "Address" },
                new[] { selected, selected.StartsWith("http") ? selected : "https://" });
            if (v == null) return;
            string url = v[1].Trim();
            if (!url.Contains("://") && !url.StartsWith("mailto:"))
                url = url.Contains("@") ? "mailto:" + url : "https://" + url;
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
            {
                Dialogs.Info(this, "Insert Link", "That address is not valid.");
                return;
            }
            // With empty display text, the link shows its own address.
            string text = v[0].Length > 0 ? v[0] : url;
            _rtb.BeginChange();
            _rtb.Selection.Text = "";
            var pos = _rtb.Selection.Start.GetInsertionPosition(LogicalDirection.Forward);
            var link = new Hyperlink(new Run(text), pos) { NavigateUri = uri,
                ToolTip = uri.AbsoluteUri + "\nCtrl+Click to follow link" };
            // The caret goes after the link so further typing is not part of it.
            _rtb.CaretPosition = link.ElementEnd;
            _rtb.EndChange();
            Dirty = true;
        }

        /// <summary>
        /// Grid of fixed symbols, eight per row. Each one inserts its character at the caret
        /// through InsertText.
        /// </summary>
        private void SymbolMenu(Button target)
        {
            var cm = new ContextMenu();
            var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 8, Margin = new Thickness(4) };
            string[] glyphs = { "©", "®", "™", "€", "£", "$", "¥", "°", "±", "×", "÷", "≠", "≤", "≥", "∞",
                "√", "π", "Σ", "Ω", "µ", "α", "β", "→", "←", "↑", "↓", "✓", "✗", "★", "♥", "•", "…",
                "«", "»", "§", "¶", "½", "¼" };
            foreach (string g in glyphs)
            {
                string sym = g;
                var b = new Button { Width = 30, Height = 30, Content = sym, FontSize = 15, Padding = new Thickness(0) };
                b.Click += (s, e) => { cm.IsOpen = false; InsertText(sym); };
                grid.Children.Add(b);
            }
            cm.Items.Add(grid);
            cm.PlacementTarget = target;
            cm.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            cm.IsOpen = true;
        }

        // ---- Page setup ----------------------------------------------------

        private void SetMargins(Thickness m)
        {
            // Changes the shared page setup, then relays out the page and its marks.
            _setup.Margins = m;
            ApplyPageSetup();
            Dirty = true;
        }

        /// <summary>
        /// Margins are shown in centimetres and converted back to pixels at 96 per inch.
        /// </summary>
        private void CustomMargins()
        {
            var cur = _setup.Margins;
            // 96 pixels shows as "2.54". The current culture may write a comma decimal, which the
            // parser below accepts by swapping it for a point.
            Func<double, string> cm = pixels => (pixels / 96.0 * 2.54).ToString("0.##");
            string[] v = Dialogs.Form(this, "Margins (cm)", new[] { "Top", "Bottom", "Left", "Right" },
                new[] { cm(cur.Top), cm(cur.Bottom), cm(cur.Left), cm(cur.Right) });
            if (v == null) return;
            double[] px = new double[4];
            // All four values must parse and lie between 0 and 10 cm. The first failure shows a
            // message and changes nothing.
            for (int i = 0; i < 4; i++)
                if (!double.TryParse(v[i].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out px[i])
                    || px[i] < 0 || px[i] > 10)
                { Dialogs.Info(this, "Margins", "Enter margins between 0 and 10 cm."); return; }
            Func<double, double> toPx = c => c / 2.54 * 96.0;
            // The dialog asks Top, Bottom, Left, Right, but Thickness takes left, top, right,
            // bottom, hence the index order 2, 0, 3, 1.
            SetMargins(new Thickness(toPx(px[2]), toPx(px[0]), toPx(px[3]), toPx(px[1])));
        }

        /// <summary>
        /// Uses the smaller and larger sides, so repeating the same choice changes nothing. For
        /// example, landscape turns 794 × 1123 into 1123 × 794.
        /// </summary>
        private void SetOrientation(bool landscape)
        {
            double small = Math.Min(_setup.Width, _setup.Height);
            double big = Math.Max(_setup.Width, _setup.Height);
            _setup.Width = landscape ? big : small;
            _setup.Height = landscape ? small : big;
            ApplyPageSetup();
            Dirty = true;
        }

        /// <summary>
        /// Keeps the current orientation: on a landscape page, Letter becomes 1056 × 816.
        /// </summary>
        private void SetPaper(double w, double h)
        {
            bool wasLandscape = _setup.Width > _setup.Height;
            _setup.Width = wasLandscape ? h : w;
            _setup.Height = wasLandscape ? w : h;
            ApplyPageSetup();
            Dirty = true;
        }

        // ---- Zoom ----------------------------------------------------------

        private void SetZoom(double pct)
        {
            // Rounds to a whole percent and clamps to the slider's range. Setting Value triggers
            // ValueChanged, which animates the zoom. Setting the same value does nothing.
            _zoomSlider.Value = Math.Max(_zoomSlider.Minimum, Math.Min(_zoomSlider.Maximum, Math.Round(pct)));
        }

        /// <summary>
        /// Takes 60 off the viewport for the page's left and right margins of 30. For example, a
        /// 1000-wide viewport and a 794-wide page give 940 / 794 ≈ 118%.
        /// </summary>
        private void FitWidth()
        {
            double avail = _scroll.ViewportWidth - 60;
            // Below 50 pixels, for example before layout when the viewport is 0, zoom is left
            // alone.
            if (avail > 50) SetZoom(avail / _setup.Width * 100);
        }

        private void FitPage()
        {
            // Uses the smaller of the height and width ratios so the whole page fits both ways.
            double availH = _scroll.ViewportHeight - 64, availW = _scroll.ViewportWidth - 60;
            if (availH > 50 && availW > 50)
                SetZoom(Math.Min(availH / _setup.Height, availW / _setup.Width) * 100);
        }

        // ---- Find & replace ------------------------------------------------

        private void ShowFind(bool replace)
        {
            // Slides the bar in only when it was hidden. A single-line selection becomes the
            // search text.
            if (_findBar.Visibility != Visibility.Visible)
                Anim.SlideIn(_findBar, 0, -12, 200, 0);
            _findBar.Visibility = Visibility.Visible;
            if (!_rtb.Selection.IsEmpty && !_rtb.Selection.Text.Contains("\n"))
                _findBox.Text = _rtb.Selection.Text;
            // In replace mode, focus goes to the replace box only when there is already something
            // to find.
            if (replace && _findBox.Text.Length > 0) { _replaceBox.Focus(); _replaceBox.SelectAll(); }
            else { _findBox.Focus(); _findBox.SelectAll(); }
        }

        /// <summary>
        /// Hides the bar, clears its result text and returns focus to the editor.
        /// </summary>
        private void CloseFind()
        {
            _findBar.Visibility = Visibility.Collapsed;
            _findInfo.Text = "";
            _rtb.Focus();
        }

        /// <summary>
        /// With "Match case" unchecked, matching ignores case using ordinal rules.
        /// </summary>
        private StringComparison Cmp => _matchCase.IsChecked == true ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

        /// <summary>
        /// Scans forward one text run at a time from start, skipping element boundaries. A match
        /// must lie inside a single run, so text split across differently formatted runs is not
        /// found. Returns null when nothing matches.
        /// </summary>
        private TextRange FindFrom(TextPointer start, string q)
        {
            var t = start;
            while (t != null)
            {
                if (t.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text)
                {
                    string run = t.GetTextInRun(LogicalDirection.Forward);
                    int i = run.IndexOf(q, Cmp);
                    if (i >= 0)
                    {
                        var a = t.GetPositionAtOffset(i);
                        return new TextRange(a, a.GetPositionAtOffset(q.Length));
                    }
                    // No match in this run, so the search jumps past it to the next context.
                    t = t.GetPositionAtOffset(run.Length);
                }
                else t = t.GetNextContextPosition(LogicalDirection.Forward);
            }
            return null;
        }

        /// <summary>
        /// Searches from the end of the selection so repeated presses move forward. If nothing is
        /// found, it wraps once to the start of the document.
        /// </summary>
        private bool FindNext()
        {
            string q = _findBox.Text;
            if (q.Length == 0) return false;
            var r = FindFrom(_rtb.Selection.End, q);
            bool wrapped = false;
            if (r == null) { r = FindFrom(_rtb.Document.ContentStart, q); wrapped = true; }
            if (r == null) { _findInfo.Text = "No results"; return false; }
            _rtb.Selection.Select(r.Start, r.End);
            var rect = r.Start.GetCharacterRect(LogicalDirection.Forward);
            // Focusing the editor and then the find box leaves keyboard focus where the next Enter
            // will search again.
            _rtb.Focus();
            _findBox.Focus();
            BringSelectionIntoView(rect);
            _findInfo.Text = wrapped ? "Continued from the top" : "";
            return true;
        }

        /// <summary>
        /// Scrolls only when the match is above the viewport or within 40 pixels of its bottom. It
        /// then places the match a third of the way down: with offset 1000, match at 900 and
        /// viewport 800, the new offset is 1000 + 900 − 266.7 ≈ 1633.
        /// </summary>
        private void BringSelectionIntoView(Rect rect)
        {
            var pt = _rtb.TranslatePoint(new Point(rect.X, rect.Y), _scroll);
            if (pt.Y < 0 || pt.Y > _scroll.ViewportHeight - 40)
                _scroll.ScrollToVerticalOffset(Math.Max(0, _scroll.VerticalOffset + pt.Y - _scroll.ViewportHeight / 3));
        }

        /// <summary>
        /// Replaces only if the current selection equals the search text under the current case
        /// rule, then moves to the next match. So the first press on an unselected document just
        /// finds.
        /// </summary>
        private void ReplaceOne()
        {
            string q = _findBox.Text;
            if (q.Length == 0) return;
            if (string.Equals(_rtb.Selection.Text, q, Cmp))
            {
                _rtb.Selection.Text = _replaceBox.Text;
                _rtb.Selection.Select(_rtb.Selection.End, _rtb.Selection.End);
                Dirty = true;
            }
            FindNext();
        }

        /// <summary>
        /// Replaces every match as one undo unit.
        /// </summary>
        private void ReplaceAll()
        {
            string q = _findBox.Text;
            if (q.Length == 0) return;
            int count = 0;
            _rtb.BeginChange();
            var start = _rtb.Document.ContentStart;
            TextRange r;
            while ((r = FindFrom(start, q)) != null && count < 100000)
            {
                r.Text = _replaceBox.Text;
                // The search resumes after each replacement, so replacement text that contains the
                // search text (for example "a" to "aa") is not scanned again. The 100000 cap stops
                // the loop regardless.
                start = r.End;
                count++;
            }
            _rtb.EndChange();
            if (count > 0) Dirty = true;
            _findInfo.Text = count == 0 ? "No results" : count + " replaced";
            if (count > 0) Toast(count == 1 ? "Replaced 1 match" : "Replaced " + count + " matches");
        }

        // ---- Statistics ----------------------------------------------------

        private string AllText()
        {
            // Plain text of the whole document, as TextRange gives it, with line breaks between
            // paragraphs.
            return new TextRange(_rtb.Document.ContentStart, _rtb.Document.ContentEnd).Text;
        }

        /// <summary>
        /// Counts starts of runs of non-whitespace. "  one two\r\nthree " gives 3, and an empty or
        /// all-whitespace string gives 0.
        /// </summary>
        private static int CountWords(string t)
        {
            int n = 0; bool inWord = false;
            foreach (char c in t)
            {
                bool w = !char.IsWhiteSpace(c);
                if (w && !inWord) n++;
                inWord = w;
            }
            return n;
        }

        private void UpdateStats()
        {
            // With text selected, the status reads "x of y words". Otherwise it shows the total,
            // with the singular for exactly one word.
            int words = CountWords(_rtb.Selection.IsEmpty ? AllText() : _rtb.Selection.Text);
            int total = _rtb.Selection.IsEmpty ? words : CountWords(AllText());
            _wordStatus.Text = _rtb.Selection.IsEmpty
                ? (words == 1 ? "1 word" : words + " words")
                : words + " of " + total + " words";
            // Also reruns page marks and the heading list, since both depend on content that may
            // have changed.
            UpdatePageMarks();
            RefreshNav();
        }

        /// <summary>
        /// The page is the caret's top divided by the page content height, plus one, clamped to the
        /// last count. A top of 1000 with 931 per page gives page 2.
        /// </summary>
        private void UpdatePageStatus()
        {
            if (_pageStatus == null) return;
            int page = 1;
            try
            {
                var rect = _rtb.CaretPosition.GetCharacterRect(LogicalDirection.Forward);
                // Any failure to measure the caret leaves the page at 1.
                if (!rect.IsEmpty) page = Math.Max(1, Math.Min(_pages, (int)(rect.Top / ContentHeight) + 1));
            }
            catch { }
            _pageStatus.Text = "Page " + page + " of " + _pages;
            // With text selected, the word counter is refreshed after the debounce delay.
            if (!_rtb.Selection.IsEmpty) { _statsTimer.Stop(); _statsTimer.Start(); }
        }

        /// <summary>
        /// Counts only paragraphs with visible text. "With spaces" drops only carriage returns and
        /// line feeds, while "no spaces" drops all whitespace.
        /// </summary>
        private void ShowWordCount()
        {
            string t = AllText();
            int paras = 0;
            foreach (var p in AllParagraphs(_rtb.Document.Blocks))
                if (new TextRange(p.ContentStart, p.ContentEnd).Text.Trim().Length > 0) paras++;
            int chars = System.Linq.Enumerable.Count(t, c => c != '\r' && c != '\n');
            int charsNS = System.Linq.Enumerable.Count(t, c => !char.IsWhiteSpace(c));
            Dialogs.Info(this, "Word Count", "Pages\t\t\t" + _pages + "\nWords\t\t\t" + CountWords(t) +
                "\nCharacters (no spaces)\t" + charsNS + "\nCharacters (with spaces)\t" + chars +
                "\nParagraphs\t\t" + paras);
        }

        // ---- Document management -------------------------------------------

        private void SetDocument(FlowDocument doc, string path)
        {
            // Swaps in a new document and resets the path, name, caret and dirty state. Stats and
            // the heading list wait for a ContextIdle callback that runs after layout.
            _loading = true;
            // Margins come from the page border's Padding, so the document adds none of its own.
            doc.PagePadding = new Thickness(0);
            _rtb.Document = doc;
            _path = path;
            DocumentName = path != null ? System.IO.Path.GetFileName(path) : "Document1";
            // Gives pictures in the incoming document their resize and delete menu.
            AttachImageMenus();
            _rtb.CaretPosition = doc.ContentStart;
            Dirty = false;
            if (IsLoaded) Anim.SlideIn(_page, 0, 24, 380);
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Clears Dirty again here, because layout-time text changes may have set it before
                // _loading was lowered.
                _loading = false; Dirty = false; UpdateStats(); RefreshNav();
                _scroll.ScrollToTop();
            }), DispatcherPriority.ContextIdle);
        }

        private void NewFromTemplate(string name)
        {
            // Offers to save unsaved work first. Cancelling keeps the current document and page
            // settings.
            if (!ConfirmDiscard(Save)) return;
            _setup = new PageSetup();
            _pageColor = Brushes.White;
            _page.Background = _pageColor;
            ApplyPageSetup();
            SetDocument(Templates.Create(name), null);
            _rtb.Focus();
        }

        private void OpenDialog()
        {
            // The discard check comes before the file dialog, so cancelling it shows no dialog at
            // all.
            if (!ConfirmDiscard(Save)) return;
            string path = Dialogs.OpenFile(OpenFilter);
            if (path != null) OpenPath(path);
        }

        private void OpenPath(string path)
        {
            try
            {
                // The extension picks the loader: .docx through Docx.Load, which also supplies
                // page settings; .rtf and .cwdoc through TextRange.Load; anything else is read as
                // plain text.
                string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
                FlowDocument doc;
                // Only .docx carries page settings. Every other format opens with defaults.
                PageSetup setup = new PageSetup();
                if (ext == ".docx") doc = Docx.Load(path, out setup);
                else
                {
                    doc = Styles.BlankDocument();
                    var range = new TextRange(doc.ContentStart, doc.ContentEnd);
                    if (ext == ".rtf" || ext == ".cwdoc")
                    {
                        using (var fs = System.IO.File.OpenRead(path))
                            range.Load(fs, ext == ".rtf" ? DataFormats.Rtf : DataFormats.XamlPackage);
                    }
                    else range.Text = System.IO.File.ReadAllText(path);
                }
                // The page is resized before the document is swapped in, so the first layout uses
                // the new width.
                _setup = setup;
                ApplyPageSetup();
                SetDocument(doc, path);
                Recent.Add("Write", path);
            }
            catch (Exception ex)
            {
                // On failure the current document, path and page setup are left as they were.
                Dialogs.Info(this, "Open", "Dratazo Write couldn't open " + System.IO.Path.GetFileName(path) + ".\n\n" + ex.Message);
            }
        }

        private bool Save()
        {
            // The boolean result tells callers such as ConfirmDiscard(Save) whether saving
            // happened.
            if (_path == null) return SaveAs();
            return SaveTo(_path);
        }

        private bool SaveAs()
        {
            // Suggests the current file's name, or a name taken from the first line of text for a
            // new document.
            string name = _path != null ? System.IO.Path.GetFileNameWithoutExtension(_path) : FirstLineName();
            string path = Dialogs.SaveFile(SaveFilter, name);
            if (path == null) return false;
            // A name without an extension is saved as .docx.
            if (System.IO.Path.GetExtension(path).Length == 0) path += ".docx";
            return SaveTo(path);
        }

        /// <summary>
        /// Takes the first line of text, strips characters not allowed in file names and limits it
        /// to 40 characters. Empty results fall back to "Document1".
        /// </summary>
        private string FirstLineName()
        {
            string t = AllText().Trim();
            int nl = t.IndexOfAny(new[] { '\r', '\n' });
            if (nl >= 0) t = t.Substring(0, nl);
            foreach (char c in System.IO.Path.GetInvalidFileNameChars()) t = t.Replace(c.ToString(), "");
            t = t.Trim();
            if (t.Length > 40) t = t.Substring(0, 40).Trim();
            return t.Length > 0 ? t : "Document1";
        }

        private bool SaveTo(string path)
        {
            try
            {
                // .docx goes through Docx.Save with the page setup, and .txt is written as UTF-8
                // without a byte-order mark. Every other extension is written as RTF when it is
                // .rtf and as a XAML package otherwise.
                string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
                var range = new TextRange(_rtb.Document.ContentStart, _rtb.Document.ContentEnd);
                if (ext == ".docx") Docx.Save(_rtb.Document, path, _setup);
                else if (ext == ".txt") System.IO.File.WriteAllText(path, range.Text, new System.Text.UTF8Encoding(false));
                else
                {
                    // Writes to a temporary file first and replaces the target only after the
                    // stream has been fully written.
                    string tmp = path + ".tmp";
                    using (var fs = System.IO.File.Create(tmp))
                        range.Save(fs, ext == ".rtf" ? DataFormats.Rtf : DataFormats.XamlPackage);
                    if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
                    System.IO.File.Move(tmp, path);
                }
                // Success adopts the new path and name, clears Dirty and removes this process's
                // recovery files.
                _path = path;
                DocumentName = System.IO.Path.GetFileName(path);
                Dirty = false;
                Recent.Add("Write", path);
                ClearRecovery();
                Toast("Saved to " + System.IO.Path.GetFileName(path));
                return true;
            }
            catch (Exception ex)
            {
                // Returning false tells the caller the document was not saved.
                Dialogs.Info(this, "Save", "The document couldn't be saved.\n\n" + ex.Message);
                return false;
            }
        }

        private FlowDocument CloneDocument()
        {
            // Round-trip through the same format used for saving so the clone
            // carries every bit of formatting, including inline pictures.
            var range = new TextRange(_rtb.Document.ContentStart, _rtb.Document.ContentEnd);
            var ms = new System.IO.MemoryStream();
            range.Save(ms, DataFormats.XamlPackage);
            var copy = Styles.BlankDocument();
            ms.Position = 0;
            new TextRange(copy.ContentStart, copy.ContentEnd).Load(ms, DataFormats.XamlPackage);
            return copy;
        }

        /// <summary>
        /// Prints a copy of the document, so the pagination settings below never touch the
        /// on-screen document.
        /// </summary>
        private void Print()
        {
            var dlg = new System.Windows.Controls.PrintDialog();
            if (dlg.ShowDialog() != true) return;
            try
            {
                var doc = CloneDocument();
                doc.PageWidth = dlg.PrintableAreaWidth;
                doc.PageHeight = dlg.PrintableAreaHeight;
                // Margins are stored in document pixels; scale them to the
                // printable area so the layout matches what's on screen.
                double sx = dlg.PrintableAreaWidth / _setup.Width;
                var m = _setup.Margins;
                doc.PagePadding = new Thickness(m.Left * sx, m.Top * sx, m.Right * sx, m.Bottom * sx);
                // An unbounded column width keeps the printout to a single column instead of
                // letting FlowDocument split wide pages into several.
                doc.ColumnWidth = double.PositiveInfinity;
                doc.ColumnGap = 0;
                dlg.PrintDocument(((System.Windows.Documents.IDocumentPaginatorSource)doc).DocumentPaginator, DocumentName);
            }
            catch (Exception ex)
            {
                Dialogs.Info(this, "Print", "Printing failed.\n\n" + ex.Message);
            }
        }

        // ---- Drag and drop -------------------------------------------------

        private void OnDragOver(object sender, DragEventArgs e)
        {
            // Only file drops are accepted, as copies. Other data is left to the editor.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                e.Handled = true;
            }
        }

        /// <summary>
        /// The first file's extension decides what happens. For pictures, the caret moves to the
        /// drop point and every dropped file is inserted there. For documents, only the first file
        /// is opened, after the discard check.
        /// </summary>
        private void OnDrop(object sender, DragEventArgs e)
        {
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files == null || files.Length == 0) return;
            string ext = System.IO.Path.GetExtension(files[0]).ToLowerInvariant();
            if (Array.IndexOf(ImageExts, ext) >= 0)
            {
                var pt = _rtb.GetPositionFromPoint(e.GetPosition(_rtb), true);
                if (pt != null) _rtb.CaretPosition = pt;
                foreach (var f in files) InsertPicture(f);
                e.Handled = true;
                return;
            }
            if (Array.IndexOf(DocExts, ext) >= 0)
            {
                if (ConfirmDiscard(Save)) OpenPath(files[0]);
                e.Handled = true;
            }
        }

        // ---- Navigation pane -----------------------------------------------

        private Border BuildNav()
        {
            // Fixed-width side panel with a header and close button over a scrolling list that
            // RefreshNav fills.
            var p = Theme.Current;
            var b = new Border { Width = 250, Background = Theme.B(p.Panel),
                BorderBrush = Theme.B(p.Border), BorderThickness = new Thickness(0, 0, 1, 0) };
            var dock = new DockPanel();
            var head = new DockPanel { Margin = new Thickness(16, 14, 8, 8) };
            var close = RibbonGroup.IconButton("\uE711", "Close", (s, e) => ShowNav(false));
            DockPanel.SetDock(close, Dock.Right);
            head.Children.Add(close);
            head.Children.Add(Theme.Heading("Navigation", 19));
            DockPanel.SetDock(head, Dock.Top);
            dock.Children.Add(head);
            _navList = new StackPanel { Margin = new Thickness(8, 0, 8, 12) };
            dock.Children.Add(new ScrollViewer { Content = _navList,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            b.Child = dock;
            return b;
        }

        /// <summary>
        /// Keeps the View toggle in step, since this is also called from the pane's own close
        /// button. Content is refreshed and animated only when the pane actually changes from
        /// hidden to shown.
        /// </summary>
        private void ShowNav(bool show)
        {
            if (_navToggle != null) _navToggle.IsChecked = show;
            if (show && _nav.Visibility != Visibility.Visible)
            {
                _nav.Visibility = Visibility.Visible;
                RefreshNav();
                Anim.SlideIn(_nav, -30, 0, 240);
                Anim.Stagger(_navList, 6, 220, 25, 80);
            }
            else if (!show) _nav.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Maps a paragraph's style tag to an outline level: Title is 0, Heading1 to Heading3 are 1
        /// to 3, and anything else is −1, which means it is not a heading.
        /// </summary>
        private static int HeadingLevel(Paragraph p)
        {
            string tag = p.Tag as string;
            if (tag == "Title") return 0;
            if (tag == "Heading1") return 1;
            if (tag == "Heading2") return 2;
            if (tag == "Heading3") return 3;
            return -1;
        }

        /// <summary>
        /// Rebuilds the heading list from scratch, but only while the pane is visible. Empty
        /// headings are skipped.
        /// </summary>
        private void RefreshNav()
        {
            if (_nav == null || _nav.Visibility != Visibility.Visible) return;
            var p = Theme.Current;
            _navList.Children.Clear();

            Paragraph current = null;
            var headings = new List<Paragraph>();
            foreach (var para in AllParagraphs(_rtb.Document.Blocks))
            {
                if (HeadingLevel(para) < 0) continue;
                var txt = new TextRange(para.ContentStart, para.ContentEnd).Text.Trim();
                if (txt.Length == 0) continue;
                headings.Add(para);
                // The current heading is the last one that starts at or before the caret.
                if (para.ContentStart.CompareTo(_rtb.CaretPosition) <= 0) current = para;
            }
            if (headings.Count == 0)
            {
                var note = Theme.Text("Give your document headings (Home › Styles › Heading 1) and they will appear here so you can jump between sections.",
                    12.5, Theme.B(p.SubText));
                note.TextWrapping = TextWrapping.Wrap;
                note.Margin = new Thickness(8, 4, 8, 0);
                _navList.Children.Add(note);
                return;
            }
            foreach (var para in headings)
            {
                var target = para;
                int lvl = HeadingLevel(para);
                string txt = new TextRange(para.ContentStart, para.ContentEnd).Text.Trim();
                var row = new Button { HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(8 + Math.Max(0, lvl - 1) * 14, 5, 8, 5), Focusable = false };
                var label = Theme.Text(txt, lvl <= 1 ? 13 : 12.5, Theme.B(para == current ? p.Text : p.SubText));
                label.TextTrimming = TextTrimming.CharacterEllipsis;
                if (lvl <= 1) label.FontWeight = FontWeights.SemiBold;
                row.Content = label;
                if (para == current)
                {
                    row.BorderBrush = Theme.B(p.Accent);
                    row.BorderThickness = new Thickness(3, 0, 0, 0);
                }
                row.Click += (s, e) =>
                {
                    _rtb.Focus();
                    _rtb.CaretPosition = target.ContentStart;
                    // Scroll so the heading sits near the top of the window.
                    var rect = target.ContentStart.GetCharacterRect(LogicalDirection.Forward);
                    // Converts the heading's position to page coordinates, adds the page's top
                    // margin and scales by the zoom to get a scroll offset 30 pixels above the
                    // heading.
                    var pt = _rtb.TranslatePoint(new Point(0, rect.Top), _page);
                    _scroll.ScrollToVerticalOffset(Math.Max(0, (pt.Y + _page.Margin.Top) * _zoom.ScaleY - 30));
                    // Rebuilt so the clicked heading is marked as current.
                    RefreshNav();
                };
                _navList.Children.Add(row);
            }
        }

        // ---- Document recovery ---------------------------------------------

        private string RecoveryFile
        {
            // The file is named after this process's id, for example "recovery-4242.cwdoc".
            // OfferRecovery reads the id back from the name to tell live sessions from dead ones.
            get
            {
                // One recovery slot per process.
                if (_recoveryFile == null)
                    _recoveryFile = System.IO.Path.Combine(Theme.DataDir("Write"),
                        "recovery-" + Process.GetCurrentProcess().Id + ".cwdoc");
                return _recoveryFile;
            }
        }

        /// <summary>
        /// Saves the whole document as a XAML package, then writes a side file: the first line
        /// holds the name with trailing '*', ' ' and '•' removed, and the second holds the path, or
        /// nothing for a new document. Errors are ignored so autosave never interrupts editing.
        /// </summary>
        private void WriteRecovery()
        {
            try
            {
                using (var fs = System.IO.File.Create(RecoveryFile))
                    new TextRange(_rtb.Document.ContentStart, _rtb.Document.ContentEnd)
                        .Save(fs, DataFormats.XamlPackage);
                // Keep the title next to the file so it can be named if the
                // process vanished too quickly.
                string meta = RecoveryFile + ".txt";
                string name = DocumentName.TrimEnd('*', ' ', '•');
                System.IO.File.WriteAllText(meta, name + "\n" + (_path ?? ""));
            }
            catch { }
        }

        /// <summary>
        /// Deletes this process's recovery file and its side file. Errors are ignored.
        /// </summary>
        private void ClearRecovery()
        {
            try
            {
                if (System.IO.File.Exists(RecoveryFile)) System.IO.File.Delete(RecoveryFile);
                if (System.IO.File.Exists(RecoveryFile + ".txt")) System.IO.File.Delete(RecoveryFile + ".txt");
            }
            catch { }
        }

        /// <summary>
        /// Finds the first recovery file whose owning process is gone and offers it. Names that do
        /// not parse as an id are skipped, and later orphans wait for another window.
        /// </summary>
        private void OfferRecovery()
        {
            string dir = Theme.DataDir("Write");
            foreach (string f in System.IO.Directory.GetFiles(dir, "recovery-*.cwdoc"))
            {
                // A file that belongs to this process or to another running
                // Write process is not an orphan, so it is never announced.
                string stem = System.IO.Path.GetFileNameWithoutExtension(f).Substring("recovery-".Length);
                if (!int.TryParse(stem, out int pid) || pid == Process.GetCurrentProcess().Id) continue;
                bool live = false;
                // A process id that no longer exists makes GetProcessById throw, which leaves live
                // false and marks the file as an orphan. A reused id counts as live only if that
                // process's name matches.
                try { live = !Process.GetProcessById(pid).HasExited &&
                        Process.GetProcessById(pid).ProcessName.Equals("Write", StringComparison.OrdinalIgnoreCase); }
                catch { }
                if (live) continue;
                ShowRecoveryBanner(f);
                break;
            }
        }

        /// <summary>
        /// Shows the banner with Restore and Discard. Both end by deleting the recovery files and
        /// fading the banner out, except when Restore is cancelled at the save prompt.
        /// </summary>
        private void ShowRecoveryBanner(string file)
        {
            var p = Theme.Current;
            string title = "an unsaved document";
            // Quotes the document name from the first line of the side file, falling back to a
            // generic phrase.
            try { if (System.IO.File.Exists(file + ".txt")) title = "“" + System.IO.File.ReadAllLines(file + ".txt")[0] + "”"; }
            catch { }
            _banner.Background = Theme.B(Color.FromRgb(0xF6, 0xE7, 0xDC));
            _banner.BorderBrush = Theme.B(Color.FromRgb(0xE5, 0xC4, 0xAE));
            _banner.BorderThickness = new Thickness(0, 0, 0, 1);
            _banner.Padding = new Thickness(14, 8, 14, 8);
            var dock = new DockPanel();
            var restore = new Button { Content = "Restore", Margin = new Thickness(8, 0, 0, 0) };
            restore.Style = (Style)FindResource("AccentButton");
            restore.Padding = new Thickness(14, 4, 14, 4);
            restore.Click += (s, e) =>
            {
                if (!ConfirmDiscard(Save)) return;
                try
                {
                    var doc = Styles.BlankDocument();
                    using (var fs = System.IO.File.OpenRead(file))
                        new TextRange(doc.ContentStart, doc.ContentEnd).Load(fs, DataFormats.XamlPackage);
                    string originalPath = null;
                    try
                    {
                        string[] meta = System.IO.File.ReadAllLines(file + ".txt");
                        if (meta.Length > 1 && meta[1].Length > 0) originalPath = meta[1];
                    }
                    catch { }
                    // Loaded with a null path so the recovered copy is never mistaken for the
                    // saved file. The original path is restored afterwards so Save writes back to
                    // it.
                    SetDocument(doc, null);
                    if (originalPath != null) _path = originalPath;
                    DocumentName = (originalPath != null ? System.IO.Path.GetFileName(originalPath) : "Document1") + " (Recovered)";
                    // ApplicationIdle runs after SetDocument's ContextIdle callback has cleared
                    // Dirty, so the restored document stays marked as unsaved.
                    Dispatcher.BeginInvoke(new Action(() => Dirty = true), DispatcherPriority.ApplicationIdle);
                    Toast("Document restored");
                }
                catch (Exception ex)
                {
                    Dialogs.Info(this, "Restore", "The recovered document couldn't be opened.\n\n" + ex.Message);
                }
                // Reached whether the restore worked or failed, so the banner is always dismissed
                // after an attempt.
                Remove();
            };
            DockPanel.SetDock(restore, Dock.Right);
            var discard = BarButton("Discard", (s, e) => Remove());
            DockPanel.SetDock(discard, Dock.Right);
            dock.Children.Add(discard);
            dock.Children.Add(restore);
            var msg = Theme.Text("Dratazo Write closed before " + title + " was saved. We kept a copy for you.", 13, Theme.B(p.Text));
            msg.TextTrimming = TextTrimming.CharacterEllipsis;
            dock.Children.Add(msg);
            _banner.Child = dock;
            _banner.Visibility = Visibility.Visible;
            Anim.SlideIn(_banner, 0, -10, 260, 300);

            // Deletes the recovery file and its side file, then fades out the banner and resets
            // its opacity so it can be shown again.
            void Remove()
            {
                try { System.IO.File.Delete(file); if (System.IO.File.Exists(file + ".txt")) System.IO.File.Delete(file + ".txt"); }
                catch { }
                Anim.FadeOut(_banner, 180, () => { _banner.Visibility = Visibility.Collapsed; _banner.Opacity = 1; });
            }
        }

        /// <summary>
        /// Closing is cancelled if the user backs out of the save prompt or the save fails.
        /// Otherwise this process's recovery files are deleted, so the next window does not offer
        /// them.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (!ConfirmDiscard(Save)) e.Cancel = true;
            else ClearRecovery();
            base.OnClosing(e);
        }
    }
}
