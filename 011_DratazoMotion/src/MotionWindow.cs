/*
 * Builds the motion editor's main window and routes every user action into a single Editor
 * instance, which holds the project, active composition, selection, playhead and undo state. The
 * constructor assembles the viewer, transport, timeline, graph editor, card rail, ribbon,
 * backstage and status bar, then subscribes to the editor's Change events. OnChanged keeps the
 * composition tabs and status texts in step with those events. New, open and template projects all
 * pass through NewProject, while saves go through SaveTo. Export runs an asynchronous render job
 * behind a modal overlay, and OnPreviewKey sends shortcuts to the same methods the ribbon and
 * menus call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Dratazo.Common;

namespace Dratazo.Motion
{
    /// <summary>The Dratazo Motion document window: a preview on top of a timeline,
    /// with a ribbon for everything else and a properties card rail on the right.</summary>
    public class MotionWindow : AppWindow
    {
        /// <summary>
        /// Key for this window's recent-files list in Recent.Add and Recent.Panel, and the fallback
        /// file name in SaveAs when neither a document name nor a composition name is available.
        /// </summary>
        const string AppKey = "Motion";
        /// <summary>
        /// Project file filter shared by the open and save dialogs, written as alternating
        /// description|pattern pairs.
        /// </summary>
        const string Filter = "Dratazo Motion project (*.cwmo)|*.cwmo|All files (*.*)|*.*";

        /// <summary>
        /// Lowercase extensions that ImportFiles treats as images; each file's extension is
        /// lowercased before the lookup, so ".PNG" matches. The import and replace dialogs use
        /// their own filter strings, not this list.
        /// </summary>
        static readonly string[] ImageExts = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".webp" };

        /// <summary>
        /// The one editor behind the window: the viewer, timeline, graph editor and dock are all
        /// built with it, and every edit here ends in one of its Commit, Raise or state-changing
        /// calls.
        /// </summary>
        readonly Editor _ed;
        Viewer _viewer;
        TimelinePanel _timeline;
        GraphEditor _graph;
        DockCards _dock;
        /// <summary>
        /// Path of the file backing the document, or null while it is untitled; Save uses null as
        /// the signal to ask for a location through SaveAs.
        /// </summary>
        string _path;

        /// <summary>
        /// Holds one tab per open composition; RebuildTabs clears it and fills it again from
        /// scratch each time.
        /// </summary>
        readonly StackPanel _compTabs = new StackPanel { Orientation = Orientation.Horizontal };
        /// <summary>
        /// Maps each drawing tool to its toolbar button, filled by AddTool, so SetTool can check
        /// the chosen button and uncheck all the others.
        /// </summary>
        readonly Dictionary<Tool, ToggleButton> _tools = new Dictionary<Tool, ToggleButton>();
        Button _playBtn;
        TextBlock _statusComp, _statusFps, _statusZoom, _statusSel;
        ComboBox _zoomBox;
        /// <summary>
        /// The graph editor's grid column and splitter are kept so ShowGraph can collapse them to
        /// zero width without rebuilding the layout.
        /// </summary>
        ColumnDefinition _graphCol;
        GridSplitter _graphSplit;
        /// <summary>
        /// Root grid of the body; Export adds its progress overlay here and removes it again when
        /// the job ends.
        /// </summary>
        Grid _bodyGrid;

        public MotionWindow(string path) : base("Dratazo Motion", withRibbon: true)
        {
            // Size is capped at 1600×980 and kept inside the work area. For example, a 1920×1040
            // work area gives 1600×980 and stays normal, while 1366×728 gives 1326×698 and also
            // maximizes because it is under 1700×950.
            var work = SystemParameters.WorkArea;
            Width = Math.Min(1600, work.Width - 40);
            Height = Math.Min(980, work.Height - 30);
            if (work.Width < 1700 || work.Height < 950) WindowState = WindowState.Maximized;

            // Styles are merged only when an Application object exists; later lookups such as the
            // AccentButton style in ShowFfmpegMissing go through Application.Current's resources.
            if (Application.Current != null)
                Application.Current.Resources.MergedDictionaries.Add(MotionStyles.Build());

            // Starting on a blank project gives every panel a composition to bind to before any
            // file is opened.
            _ed = new Editor(Project.Blank());
            // Every Build step runs before the Change subscription below, and the first
            // Change.Structure is raised only on Loaded, so OnChanged never runs before the status
            // texts and tabs exist.
            BuildBody();
            BuildRibbon();
            BuildBackstage();
            BuildStatus();
            // Quick-access buttons call the same methods as the matching shortcuts and ribbon
            // commands.
            AddQuickAction("\uE74E", "Save (Ctrl+S)", () => Save());
            AddQuickAction("\uE7A7", "Undo (Ctrl+Z)", () => _ed.Undo());
            AddQuickAction("\uE7A6", "Redo (Ctrl+Y)", () => _ed.Redo());
            AddQuickAction("\uEDE1", "Export MP4 (Ctrl+M)", () => Export(ExportFormat.Mp4));
            // The ribbon starts collapsed; TestHook("export") is one caller that opens it.
            Ribbon.SetOpen(false);

            DocumentName = "Untitled";
            _ed.Changed += OnChanged;
            // After each commit the window's dirty marker is copied from the editor, so undo back
            // to the saved state can clear it again.
            _ed.Committed += () => Dirty = _ed.Dirty;
            Closing += OnClosing;
            PreviewKeyDown += OnPreviewKey;
            AllowDrop = true;
            Drop += OnFileDrop;
            // The window accepts file drags as a copy; other drag data is left unhandled so it
            // shows no drop effect here.
            DragOver += (s, e) => { if (e.Data.GetDataPresent(DataFormats.FileDrop)) { e.Effects = DragDropEffects.Copy; e.Handled = true; } };
            Loaded += (_, __) =>
            {
                // Refresh the UI, then open the file passed in, if any.
                _ed.Raise(Change.Structure);
                // A missing or null path leaves the blank project in place. The open is queued at
                // Loaded priority so the first layout and the Structure refresh above finish
                // before the file replaces the project.
                if (path != null && System.IO.File.Exists(path))
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() => Open(path)));
            };
        }

        /// <summary>
        /// Shorthand for the editor's active composition; several methods check it for null before
        /// reading it.
        /// </summary>
        Composition Comp => _ed.Comp;

        /// <summary>
        /// Lays out a two-column body: a flexible left side and a fixed 300 px card rail on the
        /// right, then connects the panels' delegate hooks and drag events back to this window.
        /// </summary>
        void BuildBody()
        {
            var pal = Theme.Current;

            _bodyGrid = new Grid();
            var inner = _bodyGrid;
            inner.ColumnDefinitions.Add(new ColumnDefinition());
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });

            // ---- Left: viewer, transport, timeline + graph editor ----
            var left = new Grid();
            // Left rows, top to bottom: toolbar (auto), viewer (1.25*), transport (auto), a 5 px
            // splitter and timeline area (1*). With 900 px left for the star rows, the viewer gets
            // 500 px and the bottom 400 px, subject to the 160 and 150 px minimums.
            left.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            left.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.25, GridUnitType.Star), MinHeight = 160 });
            left.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            left.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5) });
            left.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 150 });

            _viewer = new Viewer(_ed);
            // The toolbar stays in row 0 because no row is set; only its bottom edge gets a border
            // line, matching the transport's top edge.
            var toolbar = new Border { Child = BuildToolbar(), Background = Theme.B(pal.Window), BorderBrush = G.Line, BorderThickness = new Thickness(0, 0, 0, 1) };
            left.Children.Add(toolbar);
            Grid.SetRow(_viewer, 1);
            left.Children.Add(_viewer);
            var transport = new Border { Child = BuildTransport(), Background = Theme.B(pal.Window), BorderBrush = G.Line, BorderThickness = new Thickness(0, 1, 0, 0) };
            Grid.SetRow(transport, 2);
            left.Children.Add(transport);

            // Row splitter between the transport and the timeline area. It is kept out of keyboard
            // focus, like the other toolbar controls here.
            var tlSplit = new GridSplitter { Height = 5, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Theme.B(pal.Border), ResizeDirection = GridResizeDirection.Rows, Focusable = false };
            Grid.SetRow(tlSplit, 3);
            left.Children.Add(tlSplit);

            var bottom = new Grid();
            // Bottom columns: timeline at 1.7* with a 460 px minimum, an auto-width splitter, and
            // the graph editor at 1*. In 1305 px that is about 815 px for the timeline and 485 px
            // for the graph.
            bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.7, GridUnitType.Star), MinWidth = 460 });
            bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // MinWidth 0 lets ShowGraph shrink this column to a zero star width, so the timeline
            // then takes the whole bottom row.
            _graphCol = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 0 };
            bottom.ColumnDefinitions.Add(_graphCol);
            _timeline = new TimelinePanel(_ed);
            bottom.Children.Add(_timeline);
            _graphSplit = new GridSplitter { Width = 5, VerticalAlignment = VerticalAlignment.Stretch, HorizontalAlignment = HorizontalAlignment.Center, Background = Theme.B(pal.Border), ResizeDirection = GridResizeDirection.Columns, Focusable = false };
            Grid.SetColumn(_graphSplit, 1);
            bottom.Children.Add(_graphSplit);
            _graph = new GraphEditor(_ed);
            Grid.SetColumn(_graph, 2);
            bottom.Children.Add(_graph);
            Grid.SetRow(bottom, 4);
            left.Children.Add(bottom);

            inner.Children.Add(left);

            // ---- Right: the cards ----
            _dock = new DockCards(_ed);
            var rightBorder = new Border { Child = _dock, BorderBrush = G.Line, BorderThickness = new Thickness(1, 0, 0, 0) };
            Grid.SetColumn(rightBorder, 1);
            inner.Children.Add(rightBorder);

            // The assembled grid becomes the window's body content below the ribbon.
            Body = inner;

            // ---- Wiring ----------------------------------------------------
            _timeline.ApplyPreset = (name, l) => ApplyPreset(name, l);
            // Panels raise requests through these delegates rather than calling the window; a
            // precomp layer opens its nested composition, looked up by the layer's CompId.
            _timeline.OpenPrecomp = l => _ed.OpenComp(_ed.Project.Find(l.CompId));
            _timeline.FilesDropped = (files, index) => ImportFiles(files, index);
            _timeline.LayerMenu = (l, host) => ShowLayerMenu(l, host);
            _dock.ApplyPreset = ApplyPreset;
            _dock.ImportImage = () => ImportImageDialog();
            _dock.ReplaceImage = ReplaceImage;
            _dock.NewComp = () => NewCompDialog();
            // After the viewer creates a text layer, the tool drops back to Select and the dock's
            // text card takes focus so typing goes into the new layer.
            _viewer.TextCreated = l => { SetTool(Tool.Select); _dock.FocusText(); };
            _viewer.OpenPrecomp = l => _ed.OpenComp(_ed.Project.Find(l.CompId));
            _viewer.EmptyAction = EmptyAction;
            // The play button's icon follows the viewer's Playing state, so Space, the button and
            // stops from elsewhere all show the same state.
            _viewer.PlayStateChanged += () => _playBtn.Content = Theme.Icon(_viewer.Playing ? "\uE769" : "\uE768", 14);
            // A negative value clears the text. Otherwise, a measured 27.6 fps on a 30 fps
            // composition shows "Preview 28 / 30 fps".
            _viewer.FpsMeasured += fps => _statusFps.Text = fps < 0 ? "" : "Preview " + Math.Round(fps) + " / " + Comp.Fps.ToString("0.##", Fmt.C) + " fps";
            _viewer.ZoomChanged += UpdateZoomText;

            _viewer.DragOver += (s, e) =>
            {
                // The viewer accepts presets and compositions dragged from inside the app, plus
                // files, all as a copy.
                if (e.Data.GetDataPresent("DratazoPreset") || e.Data.GetDataPresent("DratazoComp")
                    || e.Data.GetDataPresent(DataFormats.FileDrop)) { e.Effects = DragDropEffects.Copy; e.Handled = true; }
            };
            // Preset drops convert the mouse point from viewer pixels to composition coordinates
            // by removing the pan and dividing by zoom. For example, X 500 with PanX 100 and zoom
            // 0.5 gives 800. A miss gives HitLayer's result; a null target makes ApplyPreset use
            // the selection. File drops stay unhandled here and bubble up to the window's
            // OnFileDrop.
            _viewer.Drop += (s, e) =>
            {
                if (e.Data.GetDataPresent("DratazoPreset"))
                {
                    var p = e.GetPosition(_viewer);
                    var ll = _viewer.HitLayer(new Point((p.X - _viewer.PanX) / _viewer.Zoom, (p.Y - _viewer.PanY) / _viewer.Zoom));
                    ApplyPreset((string)e.Data.GetData("DratazoPreset"), ll);
                    e.Handled = true;
                }
                else if (e.Data.GetDataPresent("DratazoComp"))
                {
                    var nested = _ed.Project.Find((string)e.Data.GetData("DratazoComp"));
                    // Nesting is skipped if the comp no longer exists or if placing it inside the
                    // active comp would create a loop.
                    if (nested != null && !_ed.Project.WouldCycle(Comp, nested)) _ed.NestComp(nested);
                    e.Handled = true;
                }
            };
        }

        /// <summary>
        /// Builds the tool strip on the left and the view toggles and zoom boxes on the right. The
        /// composition tabs are added last, so the DockPanel fills the remaining middle space with
        /// them.
        /// </summary>
        UIElement BuildToolbar()
        {
            var bar = new DockPanel { Height = 40, Margin = new Thickness(8, 0, 8, 0), LastChildFill = true };
            var tools = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            AddTool(tools, Tool.Select, Theme.Icon("\uE8B3", 13), "Select and transform (V)");
            AddTool(tools, Tool.Hand, Theme.Icon("\uE7C9", 13), "Hand: pan the view (H, or middle mouse)");
            tools.Children.Add(new Border { Width = 1, Height = 20, Background = G.Line, Margin = new Thickness(6, 0, 6, 0) });
            AddTool(tools, Tool.Rect, G.Sym("▭", 15), "Rectangle (R): drag on the canvas");
            AddTool(tools, Tool.Ellipse, G.Sym("◯", 13), "Ellipse (E)");
            AddTool(tools, Tool.Polygon, G.Sym("⬟", 13), "Polygon (O)");
            AddTool(tools, Tool.Star, G.Sym("☆", 15), "Star (S)");
            AddTool(tools, Tool.Pen, Theme.Icon("\uEDFB", 13), "Pen (G): click for corners, drag for curves, click the first point to close, Enter to finish");
            AddTool(tools, Tool.Text, Theme.Icon("\uE8D2", 13), "Text (T): click on the canvas");
            DockPanel.SetDock(tools, Dock.Left);
            bar.Children.Add(tools);
            // Select only appears checked here; SetTool isn't called, so the viewer's tool isn't
            // changed during construction.
            _tools[Tool.Select].IsChecked = true;

            var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The toggles are kept in fields so the View ribbon commands can flip the same buttons
            // and keep both controls in sync.
            _guidesBtn = G.IconToggle("\uECC6", "Safe-area guides", 13, false, on => { _viewer.Guides = on; _viewer.Invalidate(); });
            _checkerBtn = G.IconToggle("\uE80A", "Transparency grid", 13, true, on => { _viewer.ShowChecker = on; _viewer.Invalidate(); });
            _pathsBtn = G.IconToggle("\uE7AD", "Motion paths for the selected layer", 13, true, on => { _viewer.MotionPaths = on; _viewer.Invalidate(); });
            right.Children.Add(_guidesBtn);
            right.Children.Add(_checkerBtn);
            right.Children.Add(_pathsBtn);
            right.Children.Add(new Border { Width = 1, Height = 20, Background = G.Line, Margin = new Thickness(6, 0, 6, 0) });
            var res = G.Combo(new[] { "Full", "Half", "Quarter" }, 0, 78);
            res.ToolTip = "Preview resolution (lower is faster with heavy effects)";
            res.Focusable = false;
            // The Full, Half and Quarter entries set the viewer's Resolution to 1, 2 or 4, then
            // force a redraw.
            res.SelectionChanged += (s2, e2) => { _viewer.Resolution = res.SelectedIndex == 0 ? 1 : res.SelectedIndex == 1 ? 2 : 4; _viewer.Invalidate(); };
            right.Children.Add(res);
            _zoomBox = G.Combo(new[] { "Fit", "25%", "50%", "100%", "200%" }, 0, 74);
            _zoomBox.Margin = new Thickness(6, 0, 0, 0);
            _zoomBox.ToolTip = "Viewer zoom (mouse wheel zooms at the cursor)";
            _zoomBox.Focusable = false;
            // Each entry maps to a fixed zoom: index 0 fits the composition, and 1 to 4 set 25%,
            // 50%, 100% and 200%. Re-choosing the selected item raises no SelectionChanged, which
            // is why Fit elsewhere first sets the index to -1.
            _zoomBox.SelectionChanged += (s2, e2) =>
            {
                switch (_zoomBox.SelectedIndex)
                {
                    case 0: _viewer.Fit(); break;
                    case 1: _viewer.ZoomTo(0.25); break;
                    case 2: _viewer.ZoomTo(0.5); break;
                    case 3: _viewer.ZoomTo(1); break;
                    case 4: _viewer.ZoomTo(2); break;
                }
            };
            right.Children.Add(_zoomBox);
            DockPanel.SetDock(right, Dock.Right);
            bar.Children.Add(right);

            // Compositions currently open, shown as tabs.
            var tabsHost = new ScrollViewer
            {
                Content = _compTabs,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Margin = new Thickness(14, 0, 10, 0),
                Focusable = false
            };
            bar.Children.Add(tabsHost);
            return bar;
        }
        /// <summary>
        /// Set in BuildToolbar and BuildTransport, then read by the ribbon and keyboard handlers,
        /// which run only after both builders.
        /// </summary>
        ToggleButton _guidesBtn, _checkerBtn, _pathsBtn, _graphBtn, _loopBtn;

        /// <summary>
        /// Creates a tool button and registers it in _tools; clicking it always goes through
        /// SetTool, even when the button is already checked.
        /// </summary>
        void AddTool(StackPanel host, Tool t, TextBlock icon, string tip)
        {
            var b = new ToggleButton { Width = 32, Height = 30, Padding = new Thickness(0), ToolTip = tip, Focusable = false, Content = icon };
            b.Click += (s, e) => SetTool(t);
            _tools[t] = b;
            host.Children.Add(b);
        }

        void SetTool(Tool t)
        {
            // An active pen path is finished, with FinishPen(false), before another tool takes
            // over, so switching tools doesn't leave a half-drawn path.
            if (_viewer.PenActive && t != Tool.Pen) _viewer.FinishPen(false);
            _viewer.Tool = t;
            foreach (var kv in _tools) kv.Value.IsChecked = (kv.Key == t);
            // Text uses an I-beam, Hand a hand and Select null (the viewer's default cursor);
            // every drawing tool gets a crosshair.
            _viewer.Cursor = t == Tool.Text ? System.Windows.Input.Cursors.IBeam
                : t == Tool.Hand ? System.Windows.Input.Cursors.Hand
                : t == Tool.Select ? null : System.Windows.Input.Cursors.Cross;
        }

        UIElement BuildTransport()
        {
            // LastChildFill is false so the right-docked graph button keeps its natural width
            // instead of stretching across the bar.
            var bar = new DockPanel { Height = 38, Margin = new Thickness(10, 0, 10, 0), LastChildFill = false };

            var left = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Home and End jump to the work area's edges, not the composition's; Shift+Home and
            // Shift+End in OnPreviewKey reach the full range.
            left.Children.Add(G.Icon("\uE892", "Go to start of work area (Home)", 12, () => _ed.SetTime(Comp.WorkStart)));
            left.Children.Add(G.Icon("\uE76B", "Previous frame (PgUp / Ctrl+Left)", 11, () => _ed.SetFrame(_ed.Frame - 1)));
            _playBtn = new Button
            {
                Width = 40, Height = 30, Padding = new Thickness(0), Focusable = false, ToolTip = "Play / pause (Space)",
                Content = Theme.Icon("\uE768", 14), Margin = new Thickness(2, 0, 2, 0),
                Background = Theme.B(Color.FromArgb(48, Theme.Current.Accent.R, Theme.Current.Accent.G, Theme.Current.Accent.B))
            };
            _playBtn.Click += (s, e) => _viewer.TogglePlay();
            left.Children.Add(_playBtn);
            left.Children.Add(G.Icon("\uE76C", "Next frame (PgDn / Ctrl+Right)", 11, () => _ed.SetFrame(_ed.Frame + 1)));
            // The end is one frame before WorkEnd: with WorkEnd 5 s at 25 fps the playhead lands
            // on 4.96 s, the last frame inside the work area.
            left.Children.Add(G.Icon("\uE893", "Go to end of work area (End)", 12, () => _ed.SetTime(Comp.WorkEnd - 1 / Comp.Fps)));
            // Loop starts on, matching the toggle's initial checked value.
            _loopBtn = G.IconToggle("\uE8EE", "Loop playback", 12, true, on => _viewer.Loop = on);
            _loopBtn.Margin = new Thickness(8, 0, 0, 0);
            left.Children.Add(_loopBtn);
            bar.Children.Add(left);

            var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            _graphBtn = new ToggleButton
            {
                Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { Theme.Icon("\uE9D2", 12), Theme.Text("  Graph editor", 12) } },
                Padding = new Thickness(8, 4, 8, 4), IsChecked = true, Focusable = false,
                ToolTip = "Show or hide the graph editor (Shift+F3)"
            };
            // The click has already flipped IsChecked, so its new value is passed straight to
            // ShowGraph.
            _graphBtn.Click += (s, e) => ShowGraph(_graphBtn.IsChecked == true);
            right.Children.Add(_graphBtn);
            DockPanel.SetDock(right, Dock.Right);
            bar.Children.Add(right);
            return bar;
        }

        void ShowGraph(bool show)
        {
            // IsChecked is set here too, so calls from the keyboard and the ribbon keep the
            // transport button in step.
            _graphBtn.IsChecked = show;
            // A zero star width together with the collapsed splitter and editor gives the timeline
            // the whole row; showing restores the 1* share and slides the editor in.
            _graphCol.Width = new GridLength(show ? 1 : 0, GridUnitType.Star);
            _graphSplit.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            _graph.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (show) Anim.SlideIn(_graph, dx: 30, dy: 0, ms: 220);
        }

        void BuildStatus()
        {
            // Two status texts go on the left and two on the right. OnChanged, the viewer's
            // FpsMeasured event and UpdateZoomText fill them in later.
            _statusComp = AddStatus("");
            _statusSel = AddStatus("");
            _statusZoom = AddStatus("", right: true);
            _statusFps = AddStatus("", right: true);
        }

        /// <summary>
        /// Shows the zoom the viewer is heading to, rounded: a target of 0.333 reads "Zoom 33%".
        /// </summary>
        void UpdateZoomText() => _statusZoom.Text = "Zoom " + Math.Round(_viewer.TargetZoom * 100) + "%";

        /// <summary>Rebuilds the composition tabs, one per open comp.</summary>
        void RebuildTabs()
        {
            // Rebuilt from _ed.OpenComps on each call; ids whose composition no longer exists are
            // skipped rather than shown.
            _compTabs.Children.Clear();
            var pal = Theme.Current;
            foreach (var cid in _ed.OpenComps)
            {
                var c = _ed.Project.Find(cid);
                if (c == null) continue;
                // The active tab gets an accent fill and border, and the others stay transparent
                // with a plain line.
                bool active = (c == Comp);
                var border = new Border
                {
                    Padding = new Thickness(10, 4, 4, 4),
                    Margin = new Thickness(0, 0, 4, 0),
                    CornerRadius = new CornerRadius(6),
                    Background = active ? (Brush)Theme.B(Color.FromArgb(38, pal.Accent.R, pal.Accent.G, pal.Accent.B)) : Brushes.Transparent,
                    BorderBrush = active ? (Brush)Theme.B(Color.FromArgb(128, pal.Accent.R, pal.Accent.G, pal.Accent.B)) : G.Line,
                    BorderThickness = new Thickness(1),
                    Cursor = Cursors.Hand,
                    VerticalAlignment = VerticalAlignment.Center
                };
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                var icon = Theme.Icon("\uE81E", 11);
                icon.Foreground = active ? G.Accent : (Brush)G.Sub;
                icon.Margin = new Thickness(0, 0, 6, 0);
                row.Children.Add(icon);
                row.Children.Add(Theme.Text(c.Name, 12, active ? Theme.B(pal.Text) : (Brush)G.Sub));
                var comp = c;
                // A close button appears only when more than one composition is open, so the last
                // tab can't be closed; otherwise a 6 px spacer keeps the right padding even.
                if (_ed.OpenComps.Count > 1)
                {
                    var x = G.Icon("\uE711", "Close tab", 8, () =>
                    {
                        // Closing the active tab opens the first one still listed. Closing any
                        // other tab only changes the list, so the tabs are rebuilt directly.
                        _ed.OpenComps.Remove(comp.Id);
                        if (Comp == comp) _ed.OpenComp(_ed.Project.Find(_ed.OpenComps[0]));
                        else RebuildTabs();
                    });
                    x.Width = 20; x.Height = 18;
                    x.Margin = new Thickness(4, 0, 0, 0);
                    row.Children.Add(x);
                }
                else row.Children.Add(new Border { Width = 6 });
                border.Child = row;
                // Clicking the active tab does nothing; clicking another opens that composition.
                border.MouseLeftButtonUp += (s, e) => { if (comp != Comp) _ed.OpenComp(comp); };
                _compTabs.Children.Add(border);
            }
        }

        void OnChanged(Change c)
        {
            // Structure changes refresh the tabs, the composition summary and the dirty marker.
            // Structure and Selection both refresh the selection text. Time changes only scroll
            // the timeline, and only while playing.
            if (c == Change.Structure)
            {
                RebuildTabs();
                var comp = Comp;
                // For example "Main · 1920×1080 · 29.97 fps · " followed by the duration as
                // timecode, using the invariant-style number format in Fmt.C.
                if (comp != null)
                    _statusComp.Text = comp.Name + "  ·  " + comp.Width + "×" + comp.Height + "  ·  " + comp.Fps.ToString("0.##", Fmt.C)
                        + " fps  ·  " + Fmt.Timecode(comp.Duration, comp.Fps);
                Dirty = _ed.Dirty;
            }
            if (c == Change.Structure || c == Change.Selection)
            {
                var sel = _ed.SelectedLayers;
                int keys = _ed.SelectedKeys().Count();
                // No selection shows the layer count, or nothing without a composition; one layer
                // shows its name; more shows "3 layers selected". Then " · 1 keyframe" or " · 4
                // keyframes" is appended when keys are selected.
                _statusSel.Text = (sel.Count == 0 ? (Comp == null ? "" : Comp.Layers.Count + " layers")
                    : sel.Count == 1 ? sel[0].Name : sel.Count + " layers selected")
                  + (keys > 0 ? "  ·  " + keys + " keyframe" + (keys == 1 ? "" : "s") : "");
            }
            // Playhead scrolling is limited to playback so manual scrubbing doesn't make the
            // timeline jump around.
            if (c == Change.Time && _viewer.Playing) _timeline.EnsurePlayheadVisible();
        }

        // -- Ribbon ----------------------------------------------------------

        /// <summary>Replaces the rail glyph of a ribbon tab with an icon-font glyph,
        /// or with a symbol character when symbol is set.</summary>
        void RailGlyph(RibbonTab tab, string glyph, bool symbol = false)
        {
            // Only headers whose content is a StackPanel with at least one child are changed; the
            // first child is taken as the glyph and swapped, and any other header is left alone.
            if (!(tab.Header.Content is StackPanel sp) || sp.Children.Count == 0) return;
            sp.Children.RemoveAt(0);
            sp.Children.Insert(0, symbol ? (UIElement)G.Sym(glyph, 17) : Theme.Icon(glyph, 17));
        }

        void BuildRibbon()
        {
            // Builds the Composition, Layer, Animate, Effects, View and Export tabs. The View tab
            // keeps its default rail glyph because RailGlyph isn't called for it.
            var comp = Ribbon.AddTab("Composition"); RailGlyph(comp, "\uE81E");
            var g = comp.AddGroup("Composition");
            g.AddLarge("\uE710", "New", "New composition (Ctrl+N)", (s, e) => NewCompDialog());
            g.AddLarge("\uE713", "Settings", "Composition settings (Ctrl+K)", (s, e) => FocusCompCard());
            g.AddLarge("\uE8C8", "Pre-compose", "Move the selected layers into a new nested composition (Ctrl+Shift+C)", (s, e) => Precompose());
            g = comp.AddGroup("Work area");
            g.AddSmall("\uE76B", "Start at playhead", "Set the work area start (B)", (s, e) => SetWork(start: true));
            g.AddSmall("\uE76C", "End at playhead", "Set the work area end (N)", (s, e) => SetWork(start: false));
            // Resets the work area to the whole duration and commits at once, unlike the other
            // work-area buttons, which go through SetWork or TrimToWork.
            g.AddSmall("\uE72C", "Whole composition", "Reset the work area", (s, e) => { Comp.WorkStart = 0; Comp.WorkEnd = Comp.Duration; _ed.Commit("Reset work area"); });
            g.AddSmall("\uE7A8", "Trim comp to work area", "Shorten the composition to the work area", (s, e) => TrimToWork());

            var home = Ribbon.AddTab("Layer"); RailGlyph(home, "▣", symbol: true);
            g = home.AddGroup("New layer");
            // Text and Solid go through EmptyAction, the same path used by the viewer and by
            // Ctrl+Alt+T and Ctrl+Alt+Y.
            g.AddLarge("\uE8D2", "Text", "New text layer (Ctrl+Alt+T)", (s, e) => EmptyAction("text"));
            g.AddLarge("▭", "Rectangle", "New rectangle shape", (s, e) => NewShape(ShapeKind.Rectangle));
            g.AddLarge("◯", "Ellipse", "New ellipse shape", (s, e) => NewShape(ShapeKind.Ellipse));
            g.AddLarge("⬟", "Polygon", "New polygon shape", (s, e) => NewShape(ShapeKind.Polygon));
            g.AddLarge("☆", "Star", "New star shape", (s, e) => NewShape(ShapeKind.Star));
            g.AddLarge("■", "Solid", "New solid colour layer (Ctrl+Y in some apps; here Ctrl+Alt+Y)", (s, e) => EmptyAction("solid"));
            g.AddLarge("⌖", "Null", "New null: an invisible parent controller", (s, e) => NewNull());
            g.AddLarge("\uEB9F", "Image", "Import an image as a layer (Ctrl+I)", (s, e) => ImportImageDialog());
            g.AddLarge("\uE945", "Blur layer", "Adjustment layer that blurs everything below", (s, e) => NewBlur());
            g = home.AddGroup("Edit");
            g.AddSmall("\uE8C8", "Duplicate", "Duplicate layer (Ctrl+D)", (s, e) => _ed.Duplicate());
            g.AddSmall("\uE70F", "Rename", "Rename layer (F2)", (s, e) => _timeline.RenameSelected());
            g.AddSmall("\uE8C6", "Split at playhead", "Split the layer in two at the playhead (Ctrl+Shift+D)", (s, e) => Split());
            g.AddSmall("\uE76B", "Trim in to playhead", "Alt+[", (s, e) => Trim(inPoint: true));
            g.AddSmall("\uE76C", "Trim out to playhead", "Alt+]", (s, e) => Trim(inPoint: false));
            g.AddSmall("\uE74D", "Delete", "Delete layer (Del)", (s, e) => _ed.DeleteSelected());
            g = home.AddGroup("Arrange");
            // The front and back commands pass int.MinValue and int.MaxValue, and forward and
            // backward pass -1 and 1, the same values as the bracket shortcuts in OnPreviewKey.
            g.AddSmall("\uE70E", "Bring to front", "Ctrl+Shift+]", (s, e) => _ed.Arrange(int.MinValue));
            g.AddSmall("\uE70E", "Bring forward", "Ctrl+]", (s, e) => _ed.Arrange(-1));
            g.AddSmall("\uE70D", "Send backward", "Ctrl+[", (s, e) => _ed.Arrange(1));
            g.AddSmall("\uE70D", "Send to back", "Ctrl+Shift+[", (s, e) => _ed.Arrange(int.MaxValue));

            var anim = Ribbon.AddTab("Animate"); RailGlyph(anim, "\uE916");
            g = anim.AddGroup("Keyframes");
            g.AddSmall("\u25C6", "Add / remove keyframe", "On the property in the graph editor (Alt+K)", (s, e) => KeyOnGraphProp());
            g.AddSmall(null, "Linear", "Constant speed", (s, e) => _ed.ApplyEase("linear"));
            g.AddSmall(null, "Ease in", "Slow down into the keyframe (Shift+F9)", (s, e) => _ed.ApplyEase("easein"));
            g.AddSmall(null, "Ease out", "Start slowly from the keyframe (Ctrl+Shift+F9)", (s, e) => _ed.ApplyEase("easeout"));
            g.AddSmall(null, "Ease in-out", "Smooth both sides (F9)", (s, e) => _ed.ApplyEase("easeinout"));
            g.AddSmall(null, "Hold", "Jump to the next value (Ctrl+Alt+H)", (s, e) => _ed.ApplyEase("hold"));
            g = anim.AddGroup("Edit keyframes");
            g.AddSmall("\uE8C8", "Copy", "Copy selected keyframes (Ctrl+C)", (s, e) => { if (_ed.CopyKeys()) Toast("Copied " + Editor.KeyClipboard.Count + " keyframes"); });
            g.AddSmall("\uE77F", "Paste at playhead", "Paste keyframes onto the selected layer (Ctrl+V)", (s, e) => { if (!_ed.PasteKeys()) Toast("Select a layer to paste keyframes onto"); });
            g.AddSmall("\uE8B3", "Select all keyframes", "Ctrl+Alt+A", (s, e) => _ed.SelectAllKeys());
            g.AddSmall("\uE74D", "Delete keyframes", "Del", (s, e) => _ed.DeleteSelectedKeys());
            g = anim.AddGroup("Presets");
            // One button per preset; the name is copied into a local so each button applies its
            // own preset to the selection.
            foreach (var pr in Presets.All)
            {
                string n = pr.Name;
                g.AddSmall(null, pr.Name, pr.Description, (s, e) => ApplyPreset(n, null));
            }

            var fx = Ribbon.AddTab("Effects"); RailGlyph(fx, "\uE945");
            g = fx.AddGroup("Add to selected layer");
            // One button per EffectKind value, labelled with Effect.NameOf, all routed through
            // AddEffect.
            foreach (EffectKind k in Enum.GetValues(typeof(EffectKind)))
            {
                var kk = k;
                g.AddSmall(null, Dratazo.Motion.Effect.NameOf(k), null, (s, e) => AddEffect(kk));
            }
            g = fx.AddGroup("Manage");
            g.AddSmall("\uE74D", "Remove all effects", null, (s, e) =>
            {
                // Commits only when some selected layer actually had effects, so a no-op press
                // adds nothing to undo.
                bool any = false;
                foreach (var l in _ed.SelectedLayers) if (l.Effects.Count > 0) { l.Effects.Clear(); any = true; }
                if (any) _ed.Commit("Remove effects");
            });

            var view = Ribbon.AddTab("View");
            g = view.AddGroup("Zoom");
            // Setting the index to -1 first makes the later 0 a real change, so SelectionChanged
            // fires and Fit runs even when "Fit" was already selected.
            g.AddSmall("\uE9A6", "Fit", "Ctrl+0", (s, e) => { _zoomBox.SelectedIndex = -1; _zoomBox.SelectedIndex = 0; });
            g.AddSmall(null, "50%", null, (s, e) => _viewer.ZoomTo(0.5));
            g.AddSmall(null, "100%", "Ctrl+1", (s, e) => _viewer.ZoomTo(1));
            g.AddSmall(null, "200%", null, (s, e) => _viewer.ZoomTo(2));
            g = view.AddGroup("Show");
            // Each Show command flips its toolbar toggle, copies the new state into the viewer and
            // redraws. A null IsChecked ends up as false.
            g.AddSmall("\uECC6", "Safe-area guides", "Title / action safe and centre", (s, e) => { _guidesBtn.IsChecked = !_guidesBtn.IsChecked; _viewer.Guides = _guidesBtn.IsChecked == true; _viewer.Invalidate(); });
            g.AddSmall("\uE80A", "Transparency grid", null, (s, e) => { _checkerBtn.IsChecked = !_checkerBtn.IsChecked; _viewer.ShowChecker = _checkerBtn.IsChecked == true; _viewer.Invalidate(); });
            g.AddSmall("\uE7AD", "Motion paths", null, (s, e) => { _pathsBtn.IsChecked = !_pathsBtn.IsChecked; _viewer.MotionPaths = _pathsBtn.IsChecked == true; _viewer.Invalidate(); });
            g.AddSmall("\uE9D2", "Graph editor", "Shift+F3", (s, e) => ShowGraph(!(_graphBtn.IsChecked == true)));
            // Flips the editor's animated-only filter and twirls open layers with keyframes, the
            // same as the U key.
            g.AddSmall("\uE71C", "Only animated properties", "U", (s, e) => { _ed.AnimatedOnly = !_ed.AnimatedOnly; RevealAnimated(); });

            var ex = Ribbon.AddTab("Export"); RailGlyph(ex, "\uEDE1");
            g = ex.AddGroup("Render");
            g.AddLarge("\uE714", "MP4", "H.264 video (Ctrl+M)", (s, e) => Export(ExportFormat.Mp4));
            g.AddLarge("\uE714", "WebM", "VP9 video, keeps transparency", (s, e) => Export(ExportFormat.WebM));
            g.AddLarge("\uE91B", "GIF", "Animated GIF with an optimised palette", (s, e) => Export(ExportFormat.Gif));
            g.AddLarge("\uEB9F", "PNG frames", "A numbered PNG for every frame (no ffmpeg needed)", (s, e) => Export(ExportFormat.PngSequence));
            g.AddLarge("\uE722", "This frame", "Save the current frame as a PNG", (s, e) => SaveFramePng());
            g = ex.AddGroup("Options");
            // The toggles only update fields; Export reads them when it builds the job. Work area
            // starts on and Half size off.
            var toggleWa = g.AddToggle(null, "Work area only", "Render only the work area (otherwise the whole composition)");
            toggleWa.IsChecked = _exportWorkArea;
            toggleWa.Click += (s, e) => _exportWorkArea = toggleWa.IsChecked == true;
            var toggleHalf = g.AddToggle(null, "Half size", "Render at 50% resolution");
            toggleHalf.Click += (s, e) => _exportHalf = toggleHalf.IsChecked == true;
            g.AddSmall("\uE8B7", "Locate ffmpeg…", "Choose the ffmpeg.exe used for MP4, WebM and GIF", (s, e) => LocateFfmpeg());
        }

        void FocusCompCard()
        {
            // Opens the composition card if it is closed, then scrolls it into view and plays a
            // pop-in so it is easy to spot.
            if (!_dock.CompCard.IsOpen) _dock.CompCard.SetOpen(true);
            _dock.CompCard.BringIntoView();
            Anim.PopIn(_dock.CompCard);
        }

        // -- Backstage -------------------------------------------------------

        void BuildBackstage()
        {
            // Destructive entries first call ConfirmDiscard, passing Save as the save action;
            // declining leaves the current project untouched. BackstageHome receives the builder
            // method, not a built panel.
            BackstageItems.Add(new BackstageItem("\uE8A5", "New project", () => { if (ConfirmDiscard(Save)) NewProject(Project.Blank(), null); }));
            BackstageItems.Add(new BackstageItem("\uE8E5", "Open", () => OpenDialog()));
            BackstageItems.Add(new BackstageItem("\uE74E", "Save", () => Save()));
            BackstageItems.Add(new BackstageItem("\uE792", "Save As", () => SaveAs()));
            BackstageItems.Add(new BackstageItem("\uEB9F", "Import image", () => ImportImageDialog()));
            BackstageItems.Add(new BackstageItem("\uE714", "Export MP4", () => Export(ExportFormat.Mp4)));
            BackstageItems.Add(new BackstageItem("\uE91B", "Export GIF", () => Export(ExportFormat.Gif)));
            BackstageItems.Add(new BackstageItem("\uE711", "Close", () => Close()));
            BackstageHome = BuildHome;
        }

        UIElement BuildHome()
        {
            // Builds three stacked sections: one button per composition preset, one per starter
            // template with a rendered thumbnail, and the recent-files panel.
            var pal = Theme.Current;
            var host = new StackPanel();
            var h = Theme.Text("New composition", 16); h.FontWeight = FontWeights.SemiBold; h.Margin = new Thickness(0, 0, 0, 10);
            host.Children.Add(h);
            var row = new WrapPanel();
            foreach (var pr in CompPreset.All)
            {
                var preset = pr;
                var btn = new Button { Margin = new Thickness(0, 0, 12, 12), Padding = new Thickness(10), BorderBrush = Theme.B(pal.Border), Background = Theme.B(pal.Panel), Width = 150 };
                var sp = new StackPanel();
                // A little picture of the frame shape and rate at the top.
                double k = 70.0 / Math.Max(preset.W, preset.H);
                var ratio = new Border
                {
                    Width = preset.W * k, Height = preset.H * k,
                    BorderBrush = Theme.B(pal.Accent), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(3),
                    HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, (70 - preset.H * k) / 2 + 4, 0, (70 - preset.H * k) / 2 + 8)
                };
                ratio.Child = Theme.Text(preset.Fps.ToString("0", Fmt.C), 10, G.Sub);
                ((TextBlock)ratio.Child).HorizontalAlignment = HorizontalAlignment.Center;
                sp.Children.Add(ratio);
                string n = preset.Name;
                // A name containing " ·" after its first character is cut before it, so "X · Y"
                // shows as "X". The size and rate line below carries the rest.
                var nm = Theme.Text(n.IndexOf(" ·") > 0 ? n.Substring(0, n.IndexOf(" ·")) : n, 12.5);
                nm.HorizontalAlignment = HorizontalAlignment.Center;
                sp.Children.Add(nm);
                var sub = Theme.Text(preset.W + "×" + preset.H + "  ·  " + preset.Fps.ToString("0.##", Fmt.C) + " fps", 10.5, G.Sub);
                sub.HorizontalAlignment = HorizontalAlignment.Center;
                sp.Children.Add(sub);
                btn.Content = sp;
                btn.Click += (s, e) =>
                {
                    // The backstage hides before the discard prompt. A declined prompt returns
                    // without change; otherwise a fresh project gets a single 5-second "Main"
                    // composition at the preset's size and rate.
                    HideBackstage();
                    if (!ConfirmDiscard(Save)) return;
                    var p = new Project();
                    var c = Composition.Create("Main", preset.W, preset.H, preset.Fps, 5);
                    p.Comps.Add(c); p.ActiveCompId = c.Id;
                    NewProject(p, null);
                };
                row.Children.Add(btn);
            }
            host.Children.Add(row);
            // Starter templates, each shown with a rendered preview.
            var tHead = Theme.Text("Starter templates", 16); tHead.FontWeight = FontWeights.SemiBold;
            tHead.Margin = new Thickness(0, 14, 0, 10);
            host.Children.Add(tHead);
            var trow = new WrapPanel();
            // Names and Blurbs are read by the same index, so the two arrays must stay the same
            // length and order.
            for (int ti = 0; ti < Templates.Names.Length; ti++)
            {
                string name = Templates.Names[ti];
                var btn = new Button
                {
                    Margin = new Thickness(0, 0, 14, 14), Padding = new Thickness(0),
                    BorderBrush = Theme.B(pal.Border), Background = Theme.B(pal.Panel)
                };
                var sp = new StackPanel();
                // A live thumbnail of the template rendered a beat in.
                var shot = new System.Windows.Controls.Image { Width = 240, Height = 135, Stretch = System.Windows.Media.Stretch.Uniform };
                try
                {
                    // Renders within 480×270 at the composition's aspect, with at least 2 px per
                    // side: 1080×1920 gives s≈0.1406, so 151×270. The time is 55% of the duration
                    // capped at 2.4 s, so 4 s gives 2.2 s. Frozen, the bitmap becomes read-only.
                    var tp = Templates.Create(name);
                    var tc = tp.Active;
                    double tw = 480, th = 270;
                    double s = Math.Min(tw / tc.Width, th / tc.Height);
                    var bmp = Renderer.RenderFrame(tp, tc, Math.Min(tc.Duration * 0.55, 2.4), Math.Max(2, (int)(tc.Width * s)), Math.Max(2, (int)(tc.Height * s)));
                    bmp.Freeze();
                    shot.Source = bmp;
                }
                catch { }
                var shotHost = new Border { Child = shot, Background = Theme.B(Color.FromRgb(12, 11, 8)), CornerRadius = new CornerRadius(6, 6, 0, 0), ClipToBounds = true };
                sp.Children.Add(shotHost);
                var meta = new StackPanel { Margin = new Thickness(12, 8, 12, 10) };
                meta.Children.Add(Theme.Text(name, 13));
                meta.Children.Add(Theme.Text(Templates.Blurbs[ti], 11, G.Sub));
                sp.Children.Add(meta);
                btn.Content = sp;
                btn.Click += (s, e) =>
                {
                    // Opening a template frames its busiest animation with Showcase before
                    // pointing the user at Space to play.
                    HideBackstage();
                    if (!ConfirmDiscard(Save)) return;
                    NewProject(Templates.Create(name), null);
                    Showcase();
                    Toast("Template “" + name + "” — press Space to play");
                };
                trow.Children.Add(btn);
                Anim.HoverLift(btn);
            }
            host.Children.Add(trow);
            // Picking a recent file hides the backstage and asks about unsaved changes before
            // opening.
            host.Children.Add(Recent.Panel(AppKey, f => { HideBackstage(); if (ConfirmDiscard(Save)) Open(f); }));
            return host;
        }

        // -- Projects --------------------------------------------------------

        void NewProject(Project p, string path)
        {
            // Playback stops before the editor swaps projects. Callers are expected to have
            // confirmed discarding first, because this method doesn't ask. A null path yields an
            // untitled, clean document with the Select tool.
            _viewer.Stop();
            _path = path;
            _ed.Reset(p);
            _viewer.Fit(false);
            _timeline.FitAll();
            DocumentName = path == null ? "Untitled" : System.IO.Path.GetFileNameWithoutExtension(path);
            Dirty = false;
            SetTool(Tool.Select);
        }

        /// <summary>
        /// Asks about unsaved work before showing the file dialog, so cancelling the prompt skips
        /// the dialog entirely.
        /// </summary>
        void OpenDialog() { if (!ConfirmDiscard(Save)) return; var f = Dialogs.OpenFile(Filter); if (f != null) Open(f); }

        public void Open(string path)
        {
            // NewProject runs only after Load succeeds, so a failing file leaves the current
            // project in place and off the recent list. This method doesn't ask to discard; its
            // callers do.
            try
            {
                var p = MotionFile.Load(path);
                NewProject(p, path);
                Recent.Add(AppKey, path);
                Showcase();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Couldn't open " + System.IO.Path.GetFileName(path) + ":\n\n" + ex.Message,
                    "Dratazo Motion", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>Finds the layer with the most keyframes and presents its most
        /// animated property: the layer selected and twirled open, that property's
        /// keyframes selected and shown in the graph editor, and the playhead placed
        /// inside the keyframed span.</summary>
        public void Showcase()
        {
            // Layers count keys only on animated properties. Because the comparison is strictly
            // greater, the first of two equal layers wins and a composition with no keys returns
            // without changing anything. The winning layer's busiest property then becomes the
            // graph editor's property.
            var comp = Comp;
            if (comp == null) return;
            Layer best = null; int bestN = 0;
            foreach (var l in comp.Layers)
            {
                int n = 0;
                foreach (var pr in l.AllProps()) if (pr.Animated) n += pr.Keys.Count;
                if (n > bestN) { bestN = n; best = l; }
            }
            if (best == null) return;
            Prop caught = null;
            foreach (var pr in best.AllProps())
                if (pr.Animated && (caught == null || pr.Keys.Count > caught.Keys.Count)) caught = pr;
            _ed.Twirled.Add(best.Id);
            _ed.AnimatedOnly = true;
            // Selects only the chosen property's keys; the array wrapper skips the loop when that
            // property has none.
            foreach (var pr in caught.Keys.Count > 0 ? new[] { caught } : new Prop[0])
                foreach (var k in pr.Keys) k.Selected = true;
            _ed.Selected.Clear(); _ed.Selected.Add(best.Id);
            _ed.GraphLayerId = best.Id;
            _ed.GraphPropKey = caught.Key;
            // Playhead a little before the middle of the keyframed span.
            double first = caught.Keys[0].Time + best.StartTime;
            double last = caught.Keys[caught.Keys.Count - 1].Time + best.StartTime;
            // Keys at 1 s and 3 s on a layer starting at 0.5 s give first 1.5 and last 3.5. At 45%
            // that is 2.4 s, clamped to one frame before the end, and at 30 fps this becomes frame
            // 72.
            _ed.Frame = (int)Math.Round(Math.Min(comp.Duration - 1.0 / comp.Fps, first + (last - first) * 0.45) * comp.Fps);
            // Both Structure and Selection are raised so the timeline, graph editor and status bar
            // all pick up the twirl, filter and selection set above.
            _ed.Raise(Change.Structure);
            _ed.Raise(Change.Selection);
            _timeline.ScrollToLayer(best);
        }

        bool Save()
        {
            // An untitled document asks for a location; otherwise it writes straight to the
            // current path. Either way, true means the file was written.
            if (_path == null) return SaveAs();
            return SaveTo(_path);
        }

        bool SaveAs()
        {
            // The suggested name comes from the composition (or AppKey) while untitled, otherwise
            // from the current document name, plus the .cwmo extension.
            var f = Dialogs.SaveFile(Filter, (DocumentName == "Untitled" ? (Comp != null ? Comp.Name : AppKey) : DocumentName) + ".cwmo");
            return f != null && SaveTo(f);
        }

        bool SaveTo(string path)
        {
            try
            {
                // The file is written first; the path, saved mark, dirty flag, title and recent
                // list change only after that succeeds.
                MotionFile.Save(_ed.Project, path);
                _path = path;
                _ed.MarkSaved();
                Dirty = false;
                DocumentName = System.IO.Path.GetFileNameWithoutExtension(path);
                Recent.Add(AppKey, path);
                Toast("Saved " + System.IO.Path.GetFileName(path));
                return true;
            }
            catch (Exception ex)
            {
                // A failed write reports the error and returns false, so callers know the project
                // was not saved.
                MessageBox.Show(this, "Couldn't save:\n\n" + ex.Message, "Dratazo Motion", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing is refused while an export runs and when the user backs out of the discard
            // prompt; the viewer is detached only once the close will go ahead.
            if (_exporting) { e.Cancel = true; Toast("Wait for the export to finish (or cancel it)"); return; }
            if (!ConfirmDiscard(Save)) { e.Cancel = true; return; }
            _viewer.Detach();
        }

        // -- Files and media -------------------------------------------------

        void OnFileDrop(object sender, DragEventArgs e)
        {
            // Drops already handled by a child, such as presets on the viewer, are ignored here so
            // they aren't imported again.
            if (e.Handled || !e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            ImportFiles((string[])e.Data.GetData(DataFormats.FileDrop), 0);
            e.Handled = true;
        }

        void ImportFiles(string[] files, int index)
        {
            // A project file takes priority: the first .cwmo in the drop is opened, after
            // confirmation, and the rest of the drop is ignored.
            foreach (var f in files)
            {
                string ext = System.IO.Path.GetExtension(f).ToLowerInvariant();
                if (ext == ".cwmo") { if (ConfirmDiscard(Save)) Open(f); return; }
            }
            int n = 0;
            foreach (var f in files)
            {
                // Files not in ImageExts are skipped silently. Each image becomes a layer moved to
                // the drop index, clamped to Comp.Layers.Count - 1 so positions past the end go to
                // the last slot, and the whole drop is committed as one step.
                if (!ImageExts.Contains(System.IO.Path.GetExtension(f).ToLowerInvariant())) continue;
                var l = AddImageLayer(f);
                if (l != null) { _ed.MoveLayer(l, Math.Min(index, Comp.Layers.Count - 1)); n++; }
            }
            if (n > 0) _ed.Commit(n == 1 ? "Import image" : "Import images");
        }

        Asset LoadAsset(string file)
        {
            // The file is read once; the bytes are both decoded and stored on the asset as
            // embedded data. OnLoad decoding from a memory stream reads the pixel size without
            // keeping the file open. Errors propagate, so each caller catches them.
            byte[] data = System.IO.File.ReadAllBytes(file);
            var img = new System.Windows.Media.Imaging.BitmapImage();
            img.BeginInit();
            img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            img.StreamSource = new System.IO.MemoryStream(data);
            img.EndInit();
            var a = new Asset
            {
                Id = Ids.Next("as"),
                Name = System.IO.Path.GetFileName(file),
                Path = file,
                Data = data,
                Embedded = true,
                PixelWidth = img.PixelWidth,
                PixelHeight = img.PixelHeight
            };
            // Each call registers a new asset under a fresh id, even if the same file was loaded
            // before.
            _ed.Project.Assets[a.Id] = a;
            return a;
        }

        Layer AddImageLayer(string file)
        {
            try
            {
                var a = LoadAsset(file);
                var comp = Comp;
                // Builds the layer without committing; callers commit once after one or many
                // imports.
                var l = _ed.NewLayer(LayerKind.Image, System.IO.Path.GetFileNameWithoutExtension(file));
                l.AssetId = a.Id;
                // The anchor goes to the image centre so scaling and rotation pivot around its
                // middle.
                l.P("anchor").Value = new[] { a.PixelWidth / 2.0, a.PixelHeight / 2.0 };
                // Fits inside 90% of the composition but never enlarges. A 4000×3000 image in
                // 1920×1080 gives min(0.432, 0.324) = 32.4%, while 800×600 stays at 100%.
                double fit = Math.Min(1, Math.Min(comp.Width * 0.9 / a.PixelWidth, comp.Height * 0.9 / a.PixelHeight)) * 100;
                l.P("scale").Value = new[] { Math.Round(fit, 1), Math.Round(fit, 1) };
                return l;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Couldn't read " + System.IO.Path.GetFileName(file) + ":\n\n" + ex.Message,
                    "Dratazo Motion", MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }
        }

        void ImportImageDialog()
        {
            string f = Dialogs.OpenFile("Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff|All files (*.*)|*.*");
            if (f == null) return;
            // Commits only when the layer was actually made; a failed read has already shown its
            // own message.
            if (AddImageLayer(f) != null) _ed.Commit("Import image");
        }

        void ReplaceImage(Layer l)
        {
            string f = Dialogs.OpenFile("Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff|All files (*.*)|*.*");
            if (f == null) return;
            try
            {
                // The layer keeps its transform and only points at the new asset, so a
                // different-sized image keeps the old anchor and scale.
                var a = LoadAsset(f);
                l.AssetId = a.Id;
                _ed.Commit("Replace image");
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Dratazo Motion"); }
        }

        void EmptyAction(string what)
        {
            // Dispatches by keyword from the viewer's empty-state actions, the ribbon and
            // shortcuts; keywords not listed below do nothing.
            var comp = Comp;
            switch (what)
            {
                case "text":
                    {
                        var l = _ed.NewLayer(LayerKind.Text, "Your title");
                        l.Text = "Your title";
                        _ed.Commit("New text layer");
                        _dock.FocusText();
                        break;
                    }
                case "shape": NewShape(ShapeKind.Rectangle); break;
                case "solid":
                    {
                        var l = _ed.NewLayer(LayerKind.Solid, "Solid");
                        l.P("fill").Value = Prop.FromColor(Theme.Current.Accent);
                        // A new solid is moved to the end of the layer list rather than staying
                        // where NewLayer placed it.
                        _ed.MoveLayer(l, comp.Layers.Count);
                        _ed.Commit("New solid");
                        break;
                    }
                case "image": ImportImageDialog(); break;
                case "templates": ShowBackstage(); break;
            }
        }

        void NewShape(ShapeKind k)
        {
            var comp = Comp;
            // Every kind except Rectangle is named after its enum value.
            var l = _ed.NewLayer(LayerKind.Shape, k == ShapeKind.Rectangle ? "Rectangle" : k.ToString());
            l.Shape = k;
            // Polygons start with 6 points and every other kind with 5, so a new star has five
            // points.
            l.Points = k == ShapeKind.Polygon ? 6 : 5;
            // Shapes start square at 35% of the composition's shorter side: 1920×1080 gives
            // 378×378.
            double s = Math.Round(Math.Min(comp.Width, comp.Height) * 0.35);
            l.P("size").Value = new[] { s, s };
            _ed.Commit("New shape layer");
        }

        void NewNull()
        {
            _ed.NewLayer(LayerKind.Null, "Null");
            _ed.Commit("New null");
        }

        void NewBlur()
        {
            _ed.NewLayer(LayerKind.Blur, "Blur");
            _ed.Commit("New blur layer");
        }

        void AddEffect(EffectKind k)
        {
            // Only selected layers with content receive the effect. Each one is twirled open so
            // the new effect's controls are visible in the timeline.
            var targets = _ed.SelectedLayers.FindAll(l => l.HasContent);
            if (targets.Count == 0) { Toast("Select a layer first"); return; }
            foreach (var l in targets) { l.Effects.Add(Dratazo.Motion.Effect.Create(k)); _ed.Twirled.Add(l.Id); }
            _ed.Commit("Add " + Dratazo.Motion.Effect.NameOf(k).ToLowerInvariant());
        }

        /// <summary>A single layer when a target is given, else the selection. The
        /// preset opens up the keyframed properties so the motion is visible
        /// straight away.</summary>
        void ApplyPreset(string name, Layer target)
        {
            // Applies at each layer's local playhead time snapped to a frame. Layers that fail
            // keep only the last error message, which is shown only if no layer succeeded.
            // Dropping onto one layer also selects it.
            var layers = target != null ? new List<Layer> { target } : _ed.SelectedLayers;
            if (layers.Count == 0) { Toast("Select a layer, or drop the preset onto one"); return; }
            string last = null; int applied = 0;
            foreach (var l in layers)
            {
                string err = Presets.Apply(_ed.Project, Comp, l, name, Comp.Snap(l.LocalTime(_ed.Time)));
                if (err != null) last = err; else { applied++; _ed.Twirled.Add(l.Id); }
            }
            if (applied > 0)
            {
                _ed.AnimatedOnly = true;
                if (target != null) { _ed.Selected.Clear(); _ed.Selected.Add(target.Id); }
                _ed.Commit("Preset: " + name);
                Toast(name + " applied" + (applied > 1 ? " to " + applied + " layers" : ""));
            }
            else if (last != null) Toast(last);
        }

        void NewCompDialog()
        {
            var comp = Comp;
            // Defaults copy the active composition, or 1920×1080 at 30 fps when there is none.
            // Numbers are parsed with Fmt.C, so the decimal mark doesn't depend on the user's
            // locale.
            var vals = Dialogs.Form(this, "New composition", new[] { "Name", "Width (px)", "Height (px)", "Frame rate (fps)", "Duration (seconds)" },
                new[] { _ed.Project.UniqueCompName("Comp"), (comp != null ? comp.Width : 1920).ToString(), (comp != null ? comp.Height : 1080).ToString(), (comp != null ? comp.Fps : 30).ToString(Fmt.C), "5" });
            if (vals == null) return;
            if (!int.TryParse(vals[1], out int w) || !int.TryParse(vals[2], out int h)
                || !double.TryParse(vals[3], System.Globalization.NumberStyles.Float, Fmt.C, out double fps)
                || !double.TryParse(vals[4], System.Globalization.NumberStyles.Float, Fmt.C, out double dur))
            {
                Dialogs.Info(this, "New composition", "Please enter numbers for the size, frame rate and duration.");
                return;
            }
            // Values are clamped rather than rejected: width 10000 becomes 8192, 0 fps becomes 1,
            // a 0 s duration becomes 0.1 s, and a blank name becomes "Comp".
            var c = Composition.Create(vals[0].Trim().Length > 0 ? vals[0].Trim() : "Comp", Math.Max(16, Math.Min(8192, w)), Math.Max(16, Math.Min(8192, h)), Math.Max(1, Math.Min(120, fps)), Math.Max(0.1, dur));
            _ed.Project.Comps.Add(c);
            _ed.OpenComp(c);
            _ed.Commit("New composition");
        }

        void Precompose()
        {
            if (_ed.SelectedLayers.Count == 0) { Toast("Select the layers to pre-compose"); return; }
            // The suggestion is built from the primary layer's name plus " comp" and made unique.
            // Cancel returns null and does nothing; a blank entry becomes "Pre-comp".
            string name = Dialogs.Prompt(this, "Pre-compose", "Name of the new composition:", _ed.Project.UniqueCompName(_ed.Primary.Name + " comp"));
            if (name == null) return;
            _ed.Precompose(name.Trim().Length > 0 ? name.Trim() : "Pre-comp");
        }

        void SetWork(bool start)
        {
            var comp = Comp;
            double t = _ed.Time;
            // A new start pushes the end out to the full duration when it would no longer be after
            // the start. A new end sits one frame past the playhead, capped at the duration, so at
            // 30 fps and 2 s it becomes 2.0333 s; a start at or past it resets to 0.
            if (start) { comp.WorkStart = t; if (comp.WorkEnd <= t) comp.WorkEnd = comp.Duration; }
            else { comp.WorkEnd = Math.Min(comp.Duration, t + 1.0 / comp.Fps); if (comp.WorkStart >= comp.WorkEnd) comp.WorkStart = 0; }
            _ed.Commit("Work area");
        }

        void TrimToWork()
        {
            var comp = Comp;
            double a = comp.WorkStart, b = comp.WorkEnd;
            // Returns without change when the work area already spans the whole composition.
            if (a <= 0 && b >= comp.Duration) return;
            // Every layer shifts left by the work start, then out points are clamped to the new
            // duration. A 1–3 s work area on a 0–5 s layer leaves in -1 and out 2, with a 2 s
            // composition.
            foreach (var l in comp.Layers) { l.InPoint -= a; l.OutPoint -= a; l.StartTime -= a; }
            comp.Duration = b - a;
            comp.WorkStart = 0; comp.WorkEnd = comp.Duration;
            foreach (var l in comp.Layers) l.OutPoint = Math.Min(l.OutPoint, comp.Duration);
            _ed.SetFrame(0);
            _ed.Commit("Trim composition");
        }

        void Split()
        {
            var comp = Comp;
            double t = _ed.Time;
            // Only layers whose span strictly contains the playhead are split; a playhead exactly
            // on an in or out point leaves that layer alone.
            var eligible = _ed.SelectedLayers.FindAll(l => l.InPoint < t && l.OutPoint > t);
            if (eligible.Count == 0) { Toast("Put the playhead inside the selected layer"); return; }
            _ed.Selected.Clear();
            foreach (var l in eligible)
            {
                // The right half is a clone with new ids that starts at the playhead while the
                // original now ends there. It is inserted at the original's index, directly before
                // it in the list, and only the new halves stay selected.
                var right = l.Clone(newIds: true);
                right.Name = comp.UniqueName(l.Name);
                right.InPoint = t;
                l.OutPoint = t;
                comp.Layers.Insert(comp.Layers.IndexOf(l), right);
                _ed.Selected.Add(right.Id);
            }
            _ed.Commit("Split layer");
        }

        void Trim(bool inPoint)
        {
            double t = _ed.Time;
            bool any = false;
            foreach (var l in _ed.SelectedLayers)
            {
                // Trimming in needs the playhead before the out point. Trimming out sets the end
                // one frame past the playhead, so t = 2 s at 25 fps gives 2.04 s, and needs that
                // to be after the in point.
                if (inPoint && t < l.OutPoint) { l.InPoint = t; any = true; }
                if (!inPoint && t + 1.0 / Comp.Fps > l.InPoint) { l.OutPoint = t + 1.0 / Comp.Fps; any = true; }
            }
            if (any) _ed.Commit(inPoint ? "Trim in point" : "Trim out point");
        }

        void MoveInToPlayhead(bool outPoint)
        {
            double t = _ed.Time;
            bool any = false;
            foreach (var l in _ed.SelectedLayers)
            {
                // Moves each layer as a whole, shifting in, out and start by the same amount. With
                // in 1, out 3, t = 2 at 25 fps, false aligns the in point (d = 1, giving 2–4), and
                // true aligns the end one frame past the playhead (d = -0.96, giving 0.04–2.04).
                double d = outPoint ? (t + 1.0 / Comp.Fps - l.OutPoint) : (t - l.InPoint);
                l.InPoint += d; l.OutPoint += d; l.StartTime += d;
                any = true;
            }
            if (any) _ed.Commit("Move layer to playhead");
        }

        void KeyOnGraphProp()
        {
            var l = _ed.GraphLayer;
            var pr = _ed.GraphProp;
            // Works on whatever property the graph editor is showing, so one has to be picked in
            // the timeline first.
            if (l == null || pr == null) { Toast("Click a property name in the timeline first"); return; }
            _ed.ToggleKeyAtPlayhead(l, pr);
        }

        /// <summary>Opens up every animated property in the selection (or the whole
        /// comp) so what is keyframed is immediately visible, as in AE's U.</summary>
        void RevealAnimated()
        {
            // Only twirls layers open; layers that are already open stay open. Raising Structure
            // then redraws the timeline with the editor's animated-only setting.
            foreach (var l in _ed.SelectedLayers.Count > 0 ? _ed.SelectedLayers : (IEnumerable<Layer>)Comp.Layers)
                if (l.HasKeyframes) _ed.Twirled.Add(l.Id);
            _ed.Raise(Change.Structure);
        }

        void JumpKeyframe(int dir)
        {
            Layer l = null;
            // Picks the closest key time strictly after or before the playhead. The 1e-4 s margin
            // skips a key sitting under the playhead, so keys {0, 1, 2} at t = 1 give 2 forward
            // and 0 back. With no key in that direction the playhead stays put.
            var times = _ed.KeyTimes(l);
            double t = _ed.Time;
            double target = double.NaN;
            foreach (double ct in times)
            {
                if (dir > 0 && ct > t + 1e-4 && (double.IsNaN(target) || ct < target)) target = ct;
                if (dir < 0 && ct < t - 1e-4 && (double.IsNaN(target) || ct > target)) target = ct;
            }
            if (!double.IsNaN(target)) _ed.SetTime(target);
        }

        void ShowLayerMenu(Layer l, FrameworkElement target)
        {
            // The menu is built for the clicked layer, but blend mode, effects and presets act on
            // the selection, and the check mark shows only the clicked layer's blend mode.
            var menu = new ContextMenu();
            menu.Items.Add(Menus.Item("\uE70F", "Rename   F2", () => _timeline.RenameSelected()));
            menu.Items.Add(Menus.Item("\uE8C8", "Duplicate   Ctrl+D", () => _ed.Duplicate()));
            menu.Items.Add(Menus.Item("\uE8C6", "Split at playhead", () => Split()));
            menu.Items.Add(Menus.Item("\uE81E", "Pre-compose…", () => Precompose()));
            // The nested-composition entry appears only on precomp layers.
            if (l.Kind == LayerKind.Precomp)
                menu.Items.Add(Menus.Item("\uE8E5", "Open nested composition", () => _ed.OpenComp(_ed.Project.Find(l.CompId))));
            menu.Items.Add(new Separator());
            var blend = Menus.Item("Blend mode", null);
            foreach (BlendMode b in Enum.GetValues(typeof(BlendMode)))
            {
                var bb = b;
                blend.Items.Add(Menus.Item((l.Blend == b ? "✓  " : "     ") + b, () =>
                {
                    foreach (var s in _ed.SelectedLayers) s.Blend = bb;
                    _ed.Commit("Blend mode");
                }));
            }
            menu.Items.Add(blend);
            var fx = Menus.Item("Add effect", null);
            foreach (EffectKind k in Enum.GetValues(typeof(EffectKind)))
            {
                var kk = k;
                fx.Items.Add(Menus.Item(Dratazo.Motion.Effect.NameOf(k), () => AddEffect(kk)));
            }
            menu.Items.Add(fx);
            var pr = Menus.Item("Apply preset", null);
            foreach (var info in Presets.All)
            {
                string n = info.Name;
                pr.Items.Add(Menus.Item(info.Name, () => ApplyPreset(n, null)));
            }
            menu.Items.Add(pr);
            menu.Items.Add(new Separator());
            menu.Items.Add(Menus.Item("\uE74D", "Delete   Del", () => _ed.DeleteSelected()));
            menu.PlacementTarget = target;
            // Opens at the mouse position, anchored to the element that asked for the menu.
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            menu.IsOpen = true;
        }

        // -- Export ----------------------------------------------------------

        bool _exportWorkArea = true, _exportHalf, _exporting;

        void LocateFfmpeg()
        {
            // The only check on the choice is the dialog's file filter. FFmpeg.SaveCustom keeps
            // the chosen file, which Export then obtains through FFmpeg.Find.
            string f = Dialogs.OpenFile("ffmpeg.exe|ffmpeg.exe|Programs (*.exe)|*.exe");
            if (f == null) return;
            FFmpeg.SaveCustom(f);
            Toast("Using " + f);
        }

        /// <summary>Explains the one dependency: MP4/GIF/WebM need ffmpeg,
        /// PNG sequences don't. Offers the install command and a way to point at an
        /// existing ffmpeg.exe.</summary>
        void ShowFfmpegMissing()
        {
            var pal = Theme.Current;
            // A modal dialog owned by this window with a fixed width and content-driven height; it
            // returns only once closed.
            var w = new Window
            {
                Title = "ffmpeg is needed",
                Width = 520, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
                Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false,
                Background = Theme.B(pal.Panel), Foreground = Theme.B(pal.Text)
            };
            var sp = new StackPanel { Margin = new Thickness(22) };
            sp.Children.Add(Theme.Heading("Install the video encoder", 20));
            var body = Theme.Text(
                "Dratazo Motion uses the free ffmpeg encoder to write MP4, WebM and GIF files.\n\n" +
                "To install it, open a terminal (Windows key, type \"cmd\") and run:\n\n" +
                "    winget install Gyan.FFmpeg\n\n" +
                "then restart Dratazo Motion. You can also point Motion at an ffmpeg.exe you already have.\n" +
                "PNG sequence export works without ffmpeg.", 12.5);
            body.TextWrapping = TextWrapping.Wrap;
            body.Margin = new Thickness(0, 10, 0, 14);
            sp.Children.Add(body);
            var btns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            btns.Children.Add(G.TextButton("Copy command", null, () =>
            {
                // Clipboard errors are swallowed, so the copy button just does nothing if the
                // clipboard can't be set.
                try { System.Windows.Clipboard.SetText("winget install Gyan.FFmpeg"); Toast("Copied: winget install Gyan.FFmpeg"); }
                catch { }
            }));
            var locate = G.TextButton("Locate ffmpeg.exe…", null, () => { w.Close(); LocateFfmpeg(); });
            locate.Margin = new Thickness(8, 0, 8, 0);
            btns.Children.Add(locate);
            // IsCancel lets Escape close the dialog as well as the button.
            var close = new Button { Content = "Close", MinWidth = 80, IsCancel = true, Style = (Style)Application.Current.FindResource("AccentButton") };
            close.Click += (s, e) => w.Close();
            btns.Children.Add(close);
            sp.Children.Add(btns);
            w.Content = sp;
            w.Loaded += (s, e) => Anim.PopIn(sp);
            w.ShowDialog();
        }

        async void Export(ExportFormat f)
        {
            // Re-entry is refused while a job runs or when there is no composition. Playback stops
            // so the preview isn't rendering alongside the export.
            if (_exporting || Comp == null) return;
            _viewer.Stop();

            string ffmpeg = null;
            // ffmpeg is looked up only for the video and GIF formats. If it is missing, the help
            // dialog is shown and nothing is exported.
            if (f != ExportFormat.PngSequence)
            {
                ffmpeg = FFmpeg.Find();
                if (ffmpeg == null) { ShowFfmpegMissing(); return; }
            }

            var comp = Comp;
            string baseName = DocumentName == "Untitled" ? comp.Name : DocumentName;
            string file;
            if (f == ExportFormat.PngSequence)
            {
                file = Dialogs.SaveFile("PNG frames (a folder is created)|*.png", baseName + "_frames");
                if (file == null) return;
                // For frame sequences the chosen file's extension is dropped, so "clip_frames.png"
                // becomes the path "clip_frames" in the same directory.
                file = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(file), System.IO.Path.GetFileNameWithoutExtension(file));
            }
            else
            {
                string ext = f == ExportFormat.Mp4 ? "MP4 video (*.mp4)|*.mp4" : f == ExportFormat.WebM ? "WebM video (*.webm)|*.webm" : "Animated GIF (*.gif)|*.gif";
                file = Dialogs.SaveFile(ext, baseName + ExportJob.Ext(f));
                if (file == null) return;
            }

            // The render range is the work area when the option is on, otherwise the whole
            // composition; the scale is 0.5 when Half size is on.
            var job = new ExportJob
            {
                Project = _ed.Project, Comp = comp, Format = f, OutPath = file,
                Scale = _exportHalf ? 0.5 : 1,
                FFmpegPath = ffmpeg,
                From = _exportWorkArea ? comp.WorkStart : 0,
                To = _exportWorkArea ? comp.WorkEnd : comp.Duration
            };

            // The flag is set only after every dialog, so cancelling one leaves it false. While
            // set, it blocks closing, keyboard shortcuts and a second export.
            _exporting = true;
            bool cancel = false;
            // The overlay spans both body columns and covers the whole editor with a translucent
            // layer until the job ends.
            var overlay = new Grid { Background = new SolidColorBrush(Color.FromArgb(112, 0, 0, 0)) };
            var pal = Theme.Current;
            var card = new Border
            {
                Width = 420, Background = Theme.B(pal.Window), BorderBrush = Theme.B(pal.Border), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10), Padding = new Thickness(22), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            var sp = new StackPanel();
            sp.Children.Add(Theme.Heading("Exporting " + (f == ExportFormat.PngSequence ? "PNG frames" : f.ToString().ToUpperInvariant()), 20));
            // Shows the output size after scaling: 1920×1080 at half size reads 960×540, followed
            // by the job's frame count.
            var meta = Theme.Text(System.IO.Path.GetFileName(file) + "  ·  " + (int)Math.Round(comp.Width * job.Scale) + "×" + (int)Math.Round(comp.Height * job.Scale) + "  ·  " + job.FrameCount + " frames", 12, G.Sub);
            meta.Margin = new Thickness(0, 6, 0, 14);
            sp.Children.Add(meta);
            var bar = new ProgressBar { Height = 6, Minimum = 0, Maximum = job.FrameCount, Foreground = G.Accent, Background = Theme.B(pal.Border), BorderThickness = new Thickness(0) };
            sp.Children.Add(bar);
            var prog = Theme.Text("Starting…", 12);
            prog.Margin = new Thickness(0, 8, 0, 12);
            sp.Children.Add(prog);
            // The button only sets a local flag; the job reads it through the delegate passed to
            // RunAsync.
            var cancelBtn = G.TextButton("Cancel", null, () => cancel = true);
            cancelBtn.HorizontalAlignment = HorizontalAlignment.Right;
            sp.Children.Add(cancelBtn);
            card.Child = sp;
            overlay.Children.Add(card);
            _bodyGrid.Children.Add(overlay);
            Grid.SetColumnSpan(overlay, 2);
            Anim.FadeIn(overlay, 150);
            Anim.PopIn(card);

            var sw = DateTime.Now;
            // Estimates the time left from the average time per frame so far: 50 of 200 frames
            // after 10 s gives 10 / 50 × 150 = 30 s. At the last frame it shows "finishing…"
            // instead.
            string err = await job.RunAsync((done, total) =>
            {
                bar.Value = done;
                double elapsed = (DateTime.Now - sw).TotalSeconds;
                double eta = done > 0 ? elapsed / done * (total - done) : 0;
                prog.Text = "Frame " + done + " of " + total + (done < total ? "  ·  about " + Math.Ceiling(eta) + " s left" : "  ·  finishing…");
            }, () => cancel);

            // The flag is cleared before the fade, and the overlay is removed from the grid only
            // when its fade-out completes.
            _exporting = false;
            Anim.FadeOut(overlay, 160, () => _bodyGrid.Children.Remove(overlay));
            // A null result means success. The exact string "Cancelled" is treated as a user
            // cancel; any other text is shown as an error.
            if (err == null) Toast("Exported " + System.IO.Path.GetFileName(file) + " in " + Math.Round((DateTime.Now - sw).TotalSeconds, 1) + " s");
            else if (err != "Cancelled") MessageBox.Show(this, "The export didn't finish:\n\n" + err, "Dratazo Motion", MessageBoxButton.OK, MessageBoxImage.Warning);
            else Toast("Export cancelled");
        }

        void SaveFramePng()
        {
            var comp = Comp;
            // The suggested name carries the frame padded to four digits, so frame 42 gives
            // "_0042.png".
            string f = Dialogs.SaveFile("PNG image (*.png)|*.png", (DocumentName == "Untitled" ? comp.Name : DocumentName) + "_" + _ed.Frame.ToString("0000") + ".png");
            if (f == null) return;
            try
            {
                // Renders at the composition's full size whatever the Half size option or the
                // preview resolution is.
                var bmp = Renderer.RenderFrame(_ed.Project, comp, _ed.Time, comp.Width, comp.Height);
                var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
                enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
                using (var fs = System.IO.File.Create(f)) enc.Save(fs);
                Toast("Saved frame " + _ed.Frame);
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Dratazo Motion"); }
        }

        // -- Keyboard --------------------------------------------------------

        void OnPreviewKey(object sender, KeyEventArgs e)
        {
            // Handled on the preview (tunnelling) pass, so these shortcuts run before the focused
            // control sees the key. Nothing runs while the backstage is open or an export is in
            // progress.
            if (BackstageOpen || _exporting) return;
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so the Alt
            // combinations below need this mapping.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            var mods = Keyboard.Modifiers;
            bool ctrl = (mods & ModifierKeys.Control) != 0, shift = (mods & ModifierKeys.Shift) != 0, alt = (mods & ModifierKeys.Alt) != 0;
            var foc = Keyboard.FocusedElement;
            // Text boxes keep every key except Ctrl+S, and combo boxes keep arrows and Enter for
            // their own selection.
            if (foc is TextBox)
            {
                if (ctrl && key == Key.S) { Save(); e.Handled = true; }
                return;
            }
            if (foc is ComboBox && (key == Key.Up || key == Key.Down || key == Key.Return)) return;

            // Each branch clears this flag for keys it doesn't use, so only matched shortcuts mark
            // the event handled.
            bool did = true;
            if (ctrl && !alt)
            {
                // Ctrl without Alt; Shift picks the variant inside each case.
                switch (key)
                {
                    case Key.S: if (shift) SaveAs(); else Save(); break;
                    case Key.O: OpenDialog(); break;
                    case Key.N: NewCompDialog(); break;
                    case Key.Z: if (shift) _ed.Redo(); else _ed.Undo(); break;
                    case Key.Y: _ed.Redo(); break;
                    case Key.C:
                        // Order of priority: Shift pre-composes, then selected keyframes are
                        // copied, then selected layers. Copying layers empties the keyframe
                        // clipboard so the next Ctrl+V pastes layers.
                        if (shift) { Precompose(); break; }
                        if (_ed.CopyKeys()) { Toast("Copied " + Editor.KeyClipboard.Count + " keyframe" + (Editor.KeyClipboard.Count == 1 ? "" : "s")); break; }
                        if (_ed.SelectedLayers.Count > 0)
                        {
                            Editor.LayerClipboard = _ed.SelectedLayers.Select(l => l.Clone(false)).ToList();
                            Editor.KeyClipboard.Clear();
                            Toast("Copied " + Editor.LayerClipboard.Count + " layer" + (Editor.LayerClipboard.Count == 1 ? "" : "s"));
                        }
                        break;
                    case Key.X:
                        // Cut copies the selected layers the same way as Ctrl+C, then deletes
                        // them.
                        if (_ed.SelectedLayers.Count > 0)
                        {
                            Editor.LayerClipboard = _ed.SelectedLayers.Select(l => l.Clone(false)).ToList();
                            Editor.KeyClipboard.Clear();
                            _ed.DeleteSelected();
                        }
                        break;
                    case Key.V:
                        // Keyframes on the clipboard take priority over layers.
                        if (Editor.KeyClipboard.Count > 0) { if (!_ed.PasteKeys()) Toast("Select a layer to paste keyframes onto"); break; }
                        if (Editor.LayerClipboard.Count > 0)
                        {
                            _ed.Selected.Clear();
                            // The insert index counts up from 0, so pasted layers go to the top of
                            // the list in their copied order. Each paste clones with new ids, so
                            // pasting twice gives distinct layers.
                            int insert = 0;
                            foreach (var src in Editor.LayerClipboard)
                            {
                                var l = src.Clone(newIds: true);
                                // The parent or the nested comp may be gone since the copy;
                                // a pasted layer must not point at nothing.
                                if (l.ParentId != null && Comp.Find(l.ParentId) == null) l.ParentId = null;
                                if (l.Kind == LayerKind.Precomp &&
                                    (_ed.Project.Find(l.CompId) == null || _ed.Project.WouldCycle(Comp, _ed.Project.Find(l.CompId))))
                                    continue; // missing, or pasting the comp here would loop back into itself
                                l.Name = Comp.UniqueName(l.Name);
                                Comp.Layers.Insert(insert++, l);
                                _ed.Selected.Add(l.Id);
                            }
                            _ed.Commit("Paste layers");
                        }
                        break;
                    case Key.D: if (shift) Split(); else _ed.Duplicate(); break;
                    // Ctrl+A selects every layer in the composition and Ctrl+Shift+A clears the
                    // selection.
                    case Key.A: if (shift) _ed.Select(null); else _ed.SelectOnly(Comp.Layers); break;
                    case Key.K: FocusCompCard(); break;
                    case Key.M: Export(ExportFormat.Mp4); break;
                    case Key.I: ImportImageDialog(); break;
                    // Uses the same -1 then 0 reset as the ribbon's Fit, so Ctrl+0 refits even
                    // when Fit is already selected.
                    case Key.D0: _zoomBox.SelectedIndex = -1; _zoomBox.SelectedIndex = 0; break;
                    case Key.D1: _viewer.ZoomTo(1); break;
                    // Zoom steps by a factor of 1.25 from the target zoom: 100% → 125% → 156%, and
                    // back down by the same ratio.
                    case Key.OemPlus: case Key.Add: _viewer.ZoomTo(_viewer.TargetZoom * 1.25); break;
                    case Key.OemMinus: case Key.Subtract: _viewer.ZoomTo(_viewer.TargetZoom / 1.25); break;
                    case Key.OemCloseBrackets: _ed.Arrange(shift ? int.MinValue : -1); break;
                    case Key.OemOpenBrackets: _ed.Arrange(shift ? int.MaxValue : 1); break;
                    // Ctrl+Left and Ctrl+Right step one frame, or ten with Shift.
                    case Key.Left: _ed.SetFrame(_ed.Frame - (shift ? 10 : 1)); break;
                    case Key.Right: _ed.SetFrame(_ed.Frame + (shift ? 10 : 1)); break;
                    // Only Ctrl+Shift+F9 is bound here; plain Ctrl+F9 is left unhandled.
                    case Key.F9: if (shift) _ed.ApplyEase("easeout"); else did = false; break;
                    default: did = false; break;
                }
            }
            else if (ctrl)
            {
                // Ctrl+Alt combinations: new text and solid layers, hold easing and selecting all
                // keyframes.
                switch (key)
                {
                    case Key.T: EmptyAction("text"); break;
                    case Key.Y: EmptyAction("solid"); break;
                    case Key.H: _ed.ApplyEase("hold"); break;
                    case Key.A: _ed.SelectAllKeys(); break;
                    default: did = false; break;
                }
            }
            else if (alt)
            {
                // Alt alone: trim to the playhead and toggle a key on the graph editor's property.
                switch (key)
                {
                    case Key.OemOpenBrackets: Trim(inPoint: true); break;
                    case Key.OemCloseBrackets: Trim(inPoint: false); break;
                    case Key.K: KeyOnGraphProp(); break;
                    default: did = false; break;
                }
            }
            else
            {
                // No Ctrl or Alt; Shift still changes the step size and picks some variants.
                switch (key)
                {
                    case Key.Space: _viewer.TogglePlay(); break;
                    case Key.Home: _ed.SetTime(shift ? 0 : Comp.WorkStart); break;
                    case Key.End: _ed.SetTime(shift ? Comp.Duration : Comp.WorkEnd - 1.0 / Comp.Fps); break;
                    case Key.PageUp: _ed.SetFrame(_ed.Frame - (shift ? 10 : 1)); break;
                    case Key.PageDown: _ed.SetFrame(_ed.Frame + (shift ? 10 : 1)); break;
                    case Key.Left: case Key.Right: case Key.Up: case Key.Down:
                        {
                            double step = shift ? 10 : 1;
                            // With nothing selected, Left and Right step a frame and Up and Down
                            // pass through. With a selection, the arrows nudge the layers by 1, or
                            // 10 with Shift.
                            if (_ed.SelectedLayers.Count == 0)
                            {
                                if (key == Key.Left) _ed.SetFrame(_ed.Frame - 1);
                                else if (key == Key.Right) _ed.SetFrame(_ed.Frame + 1);
                                else did = false;
                            }
                            else _viewer.Nudge(key == Key.Right ? step : key == Key.Left ? -step : 0, key == Key.Down ? step : key == Key.Up ? -step : 0);
                            break;
                        }
                    case Key.Back:
                    case Key.Delete:
                        // Selected keyframes are deleted first; layers are deleted only when no
                        // keyframe is selected.
                        if (_ed.SelectedKeys().Any()) _ed.DeleteSelectedKeys();
                        else _ed.DeleteSelected();
                        break;
                    case Key.J: JumpKeyframe(-1); break;
                    case Key.K: JumpKeyframe(1); break;
                    case Key.V: SetTool(Tool.Select); break;
                    case Key.H: SetTool(Tool.Hand); break;
                    case Key.R: SetTool(Tool.Rect); break;
                    case Key.E: SetTool(Tool.Ellipse); break;
                    case Key.O: SetTool(Tool.Polygon); break;
                    case Key.S: SetTool(Tool.Star); break;
                    case Key.G: SetTool(Tool.Pen); break;
                    case Key.T: SetTool(Tool.Text); break;
                    case Key.U: _ed.AnimatedOnly = !_ed.AnimatedOnly; RevealAnimated(); break;
                    case Key.B: SetWork(true); break;
                    case Key.N: SetWork(false); break;
                    // [ aligns the selected layers' in points to the playhead, and ] aligns their
                    // ends to one frame past it.
                    case Key.OemOpenBrackets: MoveInToPlayhead(false); break;
                    case Key.OemCloseBrackets: MoveInToPlayhead(true); break;
                    case Key.F9: if (shift) _ed.ApplyEase("easein"); else _ed.ApplyEase("easeinout"); break;
                    case Key.F2: _timeline.RenameSelected(); break;
                    case Key.F3: if (shift) ShowGraph(!(_graphBtn.IsChecked == true)); else did = false; break;
                    // Enter finishes an open pen path, and otherwise stays with whatever else
                    // wants it.
                    case Key.Return: if (_viewer.PenActive) _viewer.FinishPen(false); else did = false; break;
                    case Key.Escape:
                        // Escape unwinds one level at a time: cancel the pen path, otherwise clear
                        // the keyframe selection, otherwise clear the layer selection.
                        if (_viewer.PenActive) _viewer.CancelPen();
                        else if (_ed.SelectedKeys().Any()) { _ed.ClearKeySelection(); _ed.Raise(Change.Selection); }
                        else _ed.Select(null);
                        break;
                    default: did = false; break;
                }
            }
            if (did) e.Handled = true;
        }

        /// <summary>Opens the backstage ("backstage") or the ribbon ("export") by name.</summary>
        public void TestHook(string hook)
        {
            // Any other hook name is ignored.
            switch (hook)
            {
                case "backstage": ShowBackstage(); break;
                case "export": Ribbon.SetOpen(true); break;
            }
        }
    }
}
