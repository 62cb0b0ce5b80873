/*
 * Runs the main editing window of the vector program: it builds the tool strip, tool-options bar,
 * drawing stage, Properties/Layers/Swatches dock, ribbon, backstage page and status bar around one
 * VectorCanvas, then keeps them in step by subscribing to the canvas events. Before each edit the
 * canvas raises BeforeEdit, which stores a cloned snapshot on the undo stack; after it, Edited
 * marks the document dirty and refreshes the panels, with Layers rebuilds batched by a 60 ms
 * timer. Keys reach the canvas two ways: the Ctrl combinations registered in BuildShortcuts, and
 * the unmodified or Shift/Alt keys decoded in HandleKey. File commands share _path, Dirty and the
 * undo stacks, and every path that loads or creates a document clears both stacks. Extra
 * command-line arguments are replayed by RunHooks once the window is idle.
 */
namespace Dratazo.Vector
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Media;
    using Dratazo.Common;

    /// <summary>
    /// Top-level window of the vector editor. The canvas must exist before any Build method runs,
    /// because every panel and handler created there reads it.
    /// </summary>
    public class VectorWindow : AppWindow
    {
        /// <summary>
        /// Passed to Recent.Add and Recent.Panel, so opened and saved files appear in this
        /// program's recent list.
        /// </summary>
        public const string AppKey = "Vector";

        /// <summary>
        /// Created in the constructor and never replaced; the ribbon, panels, shortcuts and menus
        /// all act through this one instance.
        /// </summary>
        public readonly VectorCanvas Cv;
        PropertiesPanel _props;
        LayersPanel _layers;
        SwatchesPanel _swatches;
        /// <summary>
        /// Sits in the same stage cell as the canvas and is added after it, so it draws above the
        /// artwork; it is handed to the canvas as its EditorLayer.
        /// </summary>
        readonly Canvas _editorLayer;

        /// <summary>
        /// One toggle per tool, filled while the tool strip is built; UpdateToolButtons walks it to
        /// check only the active tool's button.
        /// </summary>
        readonly Dictionary<VTool, ToggleButton> _toolButtons =
            new Dictionary<VTool, ToggleButton>();
        /// <summary>
        /// Bar above the canvas whose whole content BuildToolOptions replaces each time the tool
        /// changes.
        /// </summary>
        readonly Border _toolOptions = new Border();
        Button _fillChip;
        Button _strokeChip;
        TextBlock _stTool;
        TextBlock _stPos;
        TextBlock _stSel;
        TextBlock _stZoom;

        ToggleButton _gridT, _snapT, _guidesT, _rulersT, _outlineT;

        /// <summary>
        /// Native file the document was loaded from or saved to. Null means Save must ask for a
        /// name; this is also the case after opening an SVG, so the SVG is never overwritten in the
        /// native format.
        /// </summary>
        string _path;
        /// <summary>
        /// Set by QueueLayers and cleared by the timer tick, so several edits that land inside one
        /// timer interval cause a single Layers rebuild.
        /// </summary>
        bool _layersDirty;
        readonly System.Windows.Threading.DispatcherTimer _layersTimer;
        /// <summary>
        /// Undo and redo stacks of whole-document snapshots, newest at the end. PushUndo caps undo
        /// at 200 entries and empties redo whenever a fresh edit starts.
        /// </summary>
        readonly List<Snap> _undo = new List<Snap>();
        readonly List<Snap> _redo = new List<Snap>();

        public VectorWindow(string file) : this(file, null) { }

        /// <summary>
        /// The order below matters: the canvas and its editor layer are created first because
        /// BuildBody places them in the stage and passes the canvas to each panel; the panels exist
        /// before the event handlers that call them are attached.
        /// </summary>
        public VectorWindow(string file, string[] extra) : base("Dratazo Vector", true)
        {
            var wa = SystemParameters.WorkArea;
            // Fits the window inside the work area, at least 900 × 600 and at most 1440 × 900. A
            // 1366 × 768 work area gives min(1440, 1326) = 1326 wide and min(900, 738) = 738 tall;
            // a 1920-wide area stops at 1440.
            Width = Math.Max(900, Math.Min(1440, wa.Width - 40));
            Height = Math.Max(600, Math.Min(900, wa.Height - 30));
            Cv = new VectorCanvas();
            _editorLayer = new Canvas();
            Cv.EditorLayer = _editorLayer;

            BuildBody();
            BuildRibbon();
            BuildBackstage();
            BuildStatus();
            BuildShortcuts();

            AddQuickAction("\uE74E", "Save (Ctrl+S)", () => Save());
            AddQuickAction("\uE7A7", "Undo (Ctrl+Z)", () => Undo());
            AddQuickAction("\uE7A6", "Redo (Ctrl+Y)", () => Redo());

            // Snapshot is taken before the change is applied, so the stored state is the one Undo
            // must return to.
            Cv.BeforeEdit += () => PushUndo();
            // After a committed edit: mark unsaved, resync Properties, schedule a Layers rebuild,
            // then refresh the chips and status bar.
            Cv.Edited += () => { Dirty = true; _props.Sync(); QueueLayers(); UpdateChips(); UpdateStatus(); };
            // During a live drag only Properties and the status bar are refreshed, not the Layers
            // panel or chips.
            Cv.LiveEdited += () => { _props.SyncLive(); UpdateStatus(); };
            Cv.SelChanged += () => { _props.Sync(); _layers.UpdateSelection(); QueueLayers(); UpdateChips(); UpdateStatus(); };
            Cv.ToolChanged += () => { UpdateToolButtons(); BuildToolOptions(); UpdateStatus(); };
            Cv.ViewChanged += () => UpdateStatus();
            // Reports the pointer relative to the active artboard's origin, rounded to whole
            // units: a point at 1250.4 with the board starting at 1000 shows X 250.
            Cv.PointerMoved += d => _stPos.Text = "X " + Math.Round(d.X - Cv.Board.X) +
                "   Y " + Math.Round(d.Y - Cv.Board.Y);
            Cv.Message += m => Toast(m);
            Cv.ContextRequested += ShowCanvasMenu;
            Cv.DefaultsChanged += () => { _props.Rebuild(); UpdateChips(); };
            // layer-panel rebuilds are coalesced by a short timer
            _layersTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(60)
            };
            // One-shot timer: the tick stops it first, then rebuilds Layers only if something was
            // queued since the last rebuild.
            _layersTimer.Tick += (s, e) =>
            {
                _layersTimer.Stop();
                if (_layersDirty)
                {
                    _layersDirty = false;
                    _layers.Rebuild();
                }
            };

            PreviewKeyDown += OnPreviewKey;
            // Leaving hand mode on Space release; the Deactivated line below does the same because
            // once the window loses focus the key-up goes elsewhere and hand mode would otherwise
            // stay on.
            PreviewKeyUp += (s, e) => { if (e.Key == Key.Space) Cv.SetSpaceHand(false); };
            Deactivated += (s, e) => Cv.SetSpaceHand(false);
            Closing += OnClosing;

            AllowDrop = true;
            Drop += OnDrop;
            // Only acts when the drag does not carry the "CwVecObject" format: it allows Copy for
            // dropped files and refuses anything else, marking the event handled.
            DragOver += (s, e) =>
            {
                if (!e.Data.GetDataPresent("CwVecObject"))
                {
                    e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
                        ? DragDropEffects.Copy : DragDropEffects.None;
                    e.Handled = true;
                }
            };

            // Tries the file from the command line; if it is missing or OpenPath fails (after its
            // own message box), a blank 1920 × 1080 "Artboard 1" is created instead, so the window
            // always starts with a document.
            bool opened = false;
            if (file != null && File.Exists(file)) opened = OpenPath(file);
            if (!opened) NewDocument("Artboard 1", 1920, 1080);

            Ribbon.SetOpen(false, false);
            // The test flag is searched anywhere in the extra arguments, not just in first
            // position.
            if (extra != null && Array.IndexOf(extra, "--uitest") >= 0)
            {
                // Park the window off-screen while the UI test runs.
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = -32000;
                Top = -32000;
                ShowInTaskbar = false;
                ShowActivated = false;
            }
            // Hooks run at ApplicationIdle after Loaded, so layout and first rendering are
            // finished before they select objects, zoom or take screenshots.
            if (extra != null)
                Loaded += (s, e) => Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                    new Action(() => RunHooks(extra)));
        }

        // ------------------------------------------------------------------ body

        void BuildBody()
        {
            // Three columns: the tool strip and right dock size to their content, the middle star
            // column takes the remaining width for the canvas.
            var p = Theme.Current;
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // ---- tool strip
            var strip = new Border
            {
                Width = 50,
                Background = Theme.B(p.Window),
                BorderBrush = Theme.B(p.Border),
                BorderThickness = new Thickness(0, 0, 1, 0)
            };
            var stripDock = new DockPanel();
            var tools = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            // Tool order for the strip, where each null entry becomes a thin separator line
            // instead of a button.
            object[] order = new object[]
            {
                VTool.Select, VTool.Direct, null,
                VTool.Pen, VTool.Pencil, null,
                VTool.Rect, VTool.Ellipse, VTool.Polygon, VTool.Star, VTool.Line, null,
                VTool.Text, VTool.Eyedropper, null,
                VTool.Hand, VTool.Zoom
            };
            foreach (var entry in order)
            {
                if (entry == null)
                {
                    tools.Children.Add(new Border
                    {
                        Height = 1, Background = Theme.B(p.Border),
                        Margin = new Thickness(12, 5, 12, 5)
                    });
                    continue;
                }
                // Copied into a per-iteration local so each button's Click sets its own tool.
                var t = (VTool)entry;
                // Focusable is false so clicking a tool does not move keyboard focus away from the
                // canvas.
                var tb = new ToggleButton
                {
                    Width = 38, Height = 34, Margin = new Thickness(6, 1, 6, 1),
                    Padding = new Thickness(0), Focusable = false
                };
                tb.Content = ToolIcons.For(t);
                tb.Foreground = Theme.B(p.SubText);
                tb.HorizontalContentAlignment = HorizontalAlignment.Center;
                tb.ToolTip = ToolName(t) + "  (" + ToolKey(t) + ")";
                // Only sets the tool; the checked state of every button is rewritten by
                // UpdateToolButtons, which the ToolChanged handler calls.
                tb.Click += (s, e) => Cv.Tool = t;
                _toolButtons[t] = tb;
                tools.Children.Add(tb);
            }
            DockPanel.SetDock(tools, Dock.Top);
            stripDock.Children.Add(tools);

            // fill/stroke chip at the bottom of the strip
            var chipBox = new Grid
            {
                Width = 40, Height = 44,
                Margin = new Thickness(5, 0, 5, 12),
                VerticalAlignment = VerticalAlignment.Bottom
            };
            // Both chips start with Paint.None; UpdateChips replaces their paint once a document
            // is loaded.
            _strokeChip = Ui.Chip(Paint.None(), 24, "Stroke (Shift+click a swatch)",
                (s, e) => EditChip(true));
            _strokeChip.HorizontalAlignment = HorizontalAlignment.Right;
            _strokeChip.VerticalAlignment = VerticalAlignment.Bottom;
            _fillChip = Ui.Chip(Paint.None(), 24, "Fill", (s, e) => EditChip(false));
            _fillChip.HorizontalAlignment = HorizontalAlignment.Left;
            _fillChip.VerticalAlignment = VerticalAlignment.Top;
            chipBox.Children.Add(_strokeChip);
            // The fill chip is added after the stroke chip, so where the two overlap the fill chip
            // is drawn on top.
            chipBox.Children.Add(_fillChip);
            var swap = RibbonGroup.IconButton("\uE8AB", "Swap fill and stroke (Shift+X)",
                (s, e) => SwapFillStroke());
            swap.Width = 18; swap.Height = 18;
            ((TextBlock)swap.Content).FontSize = 9;
            swap.HorizontalAlignment = HorizontalAlignment.Right;
            swap.VerticalAlignment = VerticalAlignment.Top;
            swap.Margin = new Thickness(0, -4, -4, 0);
            chipBox.Children.Add(swap);
            DockPanel.SetDock(chipBox, Dock.Bottom);
            stripDock.Children.Add(chipBox);
            // A DockPanel's last child fills the leftover space, so this empty Border keeps the
            // tools docked at the top and the chip box at the bottom.
            stripDock.Children.Add(new Border()); // fill the middle
            strip.Child = stripDock;
            grid.Children.Add(strip);

            // ---- tool options + canvas
            var center = new DockPanel();
            _toolOptions.Height = 36;
            _toolOptions.Background = Theme.B(p.Panel);
            _toolOptions.BorderBrush = Theme.B(p.Border);
            _toolOptions.BorderThickness = new Thickness(0, 0, 0, 1);
            _toolOptions.Padding = new Thickness(12, 0, 12, 0);
            DockPanel.SetDock(_toolOptions, Dock.Top);
            center.Children.Add(_toolOptions);
            // ClipToBounds keeps the art and the editor layer from drawing over the tool-options
            // bar or the dock when zoomed or panned.
            var stage = new Grid { ClipToBounds = true };
            stage.Children.Add(Cv);
            stage.Children.Add(_editorLayer); // in-place text editor sits above the art
            center.Children.Add(stage);
            Grid.SetColumn(center, 1);
            grid.Children.Add(center);

            // ---- right dock
            var right = new Border
            {
                Width = 296,
                Background = Theme.B(p.Panel),
                BorderBrush = Theme.B(p.Border),
                BorderThickness = new Thickness(1, 0, 0, 0)
            };
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            var cards = new StackPanel();
            _props = new PropertiesPanel(Cv, this);
            _layers = new LayersPanel(Cv);
            _swatches = new SwatchesPanel(Cv);
            cards.Children.Add(new DockCard("Properties", _props));
            cards.Children.Add(new DockCard("Layers", _layers));
            cards.Children.Add(new DockCard("Swatches", _swatches));
            scroll.Content = cards;
            right.Child = scroll;
            Grid.SetColumn(right, 2);
            grid.Children.Add(right);

            Body = grid;
            // Staggers the dock cards' entrance: the last SlideIn argument is 160, 230 and 300 for
            // the three cards, and the strip uses 120.
            Loaded += (s, e) =>
            {
                int k = 0;
                foreach (UIElement card in cards.Children)
                    Anim.SlideIn(card, 26, 0, 320, 160 + 70 * k++);
                Anim.SlideIn(strip, -14, 0, 280, 120);
            };
            // Runs once here so the initial tool is checked and its options bar exists before the
            // first ToolChanged event.
            UpdateToolButtons();
            BuildToolOptions();
        }

        /// <summary>
        /// Display name used in the strip tooltips, the options bar title and the status bar; any
        /// tool not listed, including Zoom, falls to the default.
        /// </summary>
        public static string ToolName(VTool t)
        {
            switch (t)
            {
                case VTool.Select: return "Selection";
                case VTool.Direct: return "Direct selection";
                case VTool.Pen: return "Pen";
                case VTool.Pencil: return "Pencil";
                case VTool.Rect: return "Rectangle";
                case VTool.Ellipse: return "Ellipse";
                case VTool.Polygon: return "Polygon";
                case VTool.Star: return "Star";
                case VTool.Line: return "Line";
                case VTool.Text: return "Text";
                case VTool.Eyedropper: return "Eyedropper";
                case VTool.Hand: return "Hand";
                default: return "Zoom";
            }
        }

        /// <summary>
        /// Key hints for the tooltips; they match the letter keys that HandleKey maps to tools,
        /// with both Hand keys mentioned.
        /// </summary>
        static string ToolKey(VTool t)
        {
            switch (t)
            {
                case VTool.Select: return "V";
                case VTool.Direct: return "A";
                case VTool.Pen: return "P";
                case VTool.Pencil: return "N";
                case VTool.Rect: return "M";
                case VTool.Ellipse: return "L";
                case VTool.Polygon: return "Y";
                case VTool.Star: return "S";
                case VTool.Line: return "\\";
                case VTool.Text: return "T";
                case VTool.Eyedropper: return "I";
                case VTool.Hand: return "H, or hold Space";
                default: return "Z";
            }
        }

        /// <summary>
        /// One-line help shown on the right of the options bar; Rectangle and Ellipse share a hint,
        /// as do Polygon and Star.
        /// </summary>
        static string ToolHint(VTool t)
        {
            switch (t)
            {
                case VTool.Select:
                    return "Drag to move · handles scale (Shift keeps proportions, Alt from centre) · round handle rotates (Shift = 15°) · Alt-drag duplicates";
                case VTool.Direct:
                    return "Click points to edit them · drag handles to bend curves (Alt breaks the pair) · Alt-click a point: corner / smooth";
                case VTool.Pen:
                    return "Click for a corner, drag for a curve · click the first point to close · Enter or Esc to finish";
                case VTool.Pencil:
                    return "Draw freehand · ending near the start closes the shape";
                case VTool.Rect:
                case VTool.Ellipse:
                    return "Drag to draw · Shift = square / circle · Alt = from centre · click for a 100 × 100 shape";
                case VTool.Polygon:
                case VTool.Star:
                    return "Drag to draw · Shift keeps it regular · Alt draws from the centre";
                case VTool.Line:
                    return "Drag to draw · Shift snaps to 45°";
                case VTool.Text:
                    return "Click to type · click existing text to edit it · Esc finishes";
                case VTool.Eyedropper:
                    return "Click an object to copy its fill and stroke onto the selection";
                case VTool.Hand:
                    return "Drag to pan · Ctrl + wheel zooms";
                default:
                    return "Click to zoom in · Alt-click to zoom out · drag a box to zoom to it";
            }
        }

        /// <summary>
        /// Exactly the active tool is checked and drawn in the main text colour; every other tool
        /// uses the dimmer SubText colour.
        /// </summary>
        void UpdateToolButtons()
        {
            var p = Theme.Current;
            foreach (var kv in _toolButtons)
            {
                bool on = kv.Key == Cv.Tool;
                kv.Value.IsChecked = on;
                kv.Value.Foreground = Theme.B(on ? p.Text : p.SubText);
            }
        }

        /// <summary>
        /// Builds a fresh bar on every call: the tool name on the left, tool-specific controls next
        /// to it, and the hint filling the rest. Only Polygon, Star, Pencil, Select and Direct have
        /// controls.
        /// </summary>
        void BuildToolOptions()
        {
            var p = Theme.Current;
            var dock = new DockPanel { VerticalAlignment = VerticalAlignment.Center };

            var title = Theme.Heading(ToolName(Cv.Tool), 15);
            title.Margin = new Thickness(0, 0, 16, 0);
            DockPanel.SetDock(title, Dock.Left);
            dock.Children.Add(title);

            var opts = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };

            if (Cv.Tool == VTool.Polygon)
            {
                // The typed value is rounded and clamped to 3–60 sides: 4.6 becomes 5, 1 becomes
                // 3, 99 becomes 60.
                var sides = new NumBox("Sides",
                    () => (double?)Cv.PolySides,
                    v => Cv.PolySides = (int)Math.Max(3, Math.Min(60, Math.Round(v))))
                { Width = 90 };
                opts.Children.Add(sides);
            }
            else if (Cv.Tool == VTool.Star)
            {
                var pts = new NumBox("Points",
                    () => (double?)Cv.StarPoints,
                    v => Cv.StarPoints = (int)Math.Max(3, Math.Min(60, Math.Round(v))))
                { Width = 96 };
                // Shown as a percentage but stored as a fraction: the getter multiplies by 100 and
                // rounds, the setter clamps to 5–100 and divides, so typing 40 stores 0.4 and
                // typing 2 stores 0.05.
                var inner = new NumBox("Inner",
                    () => (double?)Math.Round(Cv.StarInner * 100),
                    v => Cv.StarInner = Math.Max(5, Math.Min(100, v)) / 100)
                { Suffix = "%", Width = 96, Margin = new Thickness(6, 0, 0, 0) };
                opts.Children.Add(pts);
                opts.Children.Add(inner);
            }
            else if (Cv.Tool == VTool.Pencil)
            {
                // Smoothing is clamped to 0–10 and is not rounded, so fractional values are kept.
                var smooth = new NumBox("Smoothing",
                    () => (double?)Cv.PencilSmooth,
                    v => Cv.PencilSmooth = Math.Max(0, Math.Min(10, v)))
                { Width = 120 };
                opts.Children.Add(smooth);
                var hint = Ui.Label("0 = exact, 10 = very smooth");
                hint.Margin = new Thickness(8, 0, 0, 0);
                opts.Children.Add(hint);
            }
            else if (Cv.Tool == VTool.Select || Cv.Tool == VTool.Direct)
            {
                // Six align buttons in two groups of three (horizontal, then vertical) separated
                // by spacers, followed by the four shape-combining commands.
                opts.Children.Add(AlignButton(
                    "M2,1 L2,15 M4,4 L12,4 L12,7 L4,7 Z M4,9 L9,9 L9,12 L4,12 Z",
                    "Align left", AlignMode.Left));
                opts.Children.Add(AlignButton(
                    "M8,1 L8,15 M3,4 L13,4 L13,7 L3,7 Z M5,9 L11,9 L11,12 L5,12 Z",
                    "Align centre", AlignMode.Center));
                opts.Children.Add(AlignButton(
                    "M14,1 L14,15 M4,4 L12,4 L12,7 L4,7 Z M7,9 L12,9 L12,12 L7,12 Z",
                    "Align right", AlignMode.Right));
                opts.Children.Add(new Border { Width = 8 });
                opts.Children.Add(AlignButton(
                    "M1,2 L15,2 M4,4 L4,12 L7,12 L7,4 Z M9,4 L9,9 L12,9 L12,4 Z",
                    "Align top", AlignMode.Top));
                opts.Children.Add(AlignButton(
                    "M1,8 L15,8 M4,3 L4,13 L7,13 L7,3 Z M9,5 L9,11 L12,11 L12,5 Z",
                    "Align middle", AlignMode.Middle));
                opts.Children.Add(AlignButton(
                    "M1,14 L15,14 M4,4 L4,12 L7,12 L7,4 Z M9,7 L9,12 L12,12 L12,7 Z",
                    "Align bottom", AlignMode.Bottom));
                opts.Children.Add(new Border { Width = 14 });
                opts.Children.Add(Ui.Small(null, "Unite", "Union: merge into one shape",
                    (s, e) => Cv.Boolean(BoolOp.Union)));
                opts.Children.Add(Ui.Small(null, "Subtract",
                    "Cut the front shapes out of the back one",
                    (s, e) => Cv.Boolean(BoolOp.Subtract)));
                opts.Children.Add(Ui.Small(null, "Intersect", "Keep only the overlap",
                    (s, e) => Cv.Boolean(BoolOp.Intersect)));
                opts.Children.Add(Ui.Small(null, "Exclude",
                    "Keep everything except the overlap",
                    (s, e) => Cv.Boolean(BoolOp.Exclude)));
                // Gives every child whose margin is still zero, spacers included, a 2-pixel gap on
                // its right; children that already have a margin keep it.
                foreach (UIElement el in opts.Children)
                {
                    var fe = el as FrameworkElement;
                    if (fe != null && fe.Margin == new Thickness(0))
                        fe.Margin = new Thickness(0, 0, 2, 0);
                }
            }
            DockPanel.SetDock(opts, Dock.Left);
            dock.Children.Add(opts);

            // Added last without a dock, so it takes the remaining width and trims with an
            // ellipsis when the bar is narrow.
            var hint2 = Theme.Text(ToolHint(Cv.Tool), 11.5, Theme.B(p.SubText));
            hint2.TextTrimming = TextTrimming.CharacterEllipsis;
            hint2.Margin = new Thickness(16, 0, 0, 0);
            hint2.HorizontalAlignment = HorizontalAlignment.Right;
            dock.Children.Add(hint2);

            _toolOptions.Child = dock;
            Anim.FadeIn(dock, 160);
        }

        /// <summary>
        /// Makes a 28 × 26 icon button from path geometry; the icon is stroked in the text colour
        /// and filled with the same colour at alpha 80 of 255, so it follows the current theme.
        /// </summary>
        Button AlignButton(string data, string tip, AlignMode mode)
        {
            var b = new Button
            {
                Width = 28, Height = 26, Padding = new Thickness(0),
                ToolTip = tip + " (to the artboard when one object is selected)",
                Focusable = false
            };
            var path = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(data),
                Width = 16, Height = 16,
                Stroke = Theme.B(Theme.Current.Text), StrokeThickness = 1.1,
                Fill = Theme.B(System.Windows.Media.Color.FromArgb(
                    80, Theme.Current.Text.R, Theme.Current.Text.G, Theme.Current.Text.B))
            };
            b.Content = path;
            b.Click += (s, e) => Cv.Align(mode);
            return b;
        }

        // ---------------------------------------------------------------- ribbon

        void BuildRibbon()
        {
            // Four tabs get a glyph set through SetRailGlyph after creation; groups are added in
            // the order they appear in the ribbon.
            var edit = Ribbon.AddTab("Edit");
            SetRailGlyph(edit, "\uE70F");
            var gHist = edit.AddGroup("History");
            gHist.AddLarge("\uE7A7", "Undo", "Undo (Ctrl+Z)", (s, e) => Undo());
            gHist.AddLarge("\uE7A6", "Redo", "Redo (Ctrl+Y)", (s, e) => Redo());
            var gClip = edit.AddGroup("Clipboard");
            gClip.AddSmall("\uE8C6", "Cut", "Cut (Ctrl+X)", (s, e) => Cv.Cut());
            gClip.AddSmall("\uE8C8", "Copy", "Copy (Ctrl+C)", (s, e) => Cv.Copy());
            gClip.AddSmall("\uE77F", "Paste", "Paste (Ctrl+V)", (s, e) => Cv.Paste());
            gClip.AddSmall("\uE8C8", "Duplicate", "Duplicate (Ctrl+D)", (s, e) => Cv.Duplicate());
            gClip.AddSmall("\uE74D", "Delete", "Delete (Del)", (s, e) => Cv.DeleteSelection());
            var gSel = edit.AddGroup("Selection");
            gSel.AddSmall("\uE8B3", "Select all", "Select all (Ctrl+A)", (s, e) => Cv.SelectAll());
            gSel.AddSmall(null, "Deselect", "Deselect (Ctrl+Shift+A)", (s, e) => Cv.Deselect());
            gSel.AddSmall("\uE72E", "Lock selection", "Lock (Ctrl+2)", (s, e) => Cv.LockSelection());
            gSel.AddSmall(null, "Unlock all", "Unlock all (Ctrl+Alt+2)", (s, e) => Cv.UnlockAll());
            gSel.AddSmall("\uE7B3", "Show all", "Show hidden objects (Ctrl+Alt+3)", (s, e) => Cv.ShowAll());
            var gImp = edit.AddGroup("Bring in");
            gImp.AddSmall("\uEB9F", "Place image…", "Embed a PNG or JPEG picture", (s, e) => PlaceImage());
            gImp.AddSmall("\uE8E5", "Import SVG…", "Add the contents of an SVG file", (s, e) => ImportSvg());

            var obj = Ribbon.AddTab("Object");
            SetRailGlyph(obj, "\uE7B8");
            var gArr = obj.AddGroup("Arrange");
            gArr.AddSmall("\uE70E", "Bring to front", "Ctrl+Shift+]", (s, e) => Cv.Arrange(ArrangeMode.Front));
            gArr.AddSmall("\uE70E", "Bring forward", "Ctrl+]", (s, e) => Cv.Arrange(ArrangeMode.Forward));
            gArr.AddSmall("\uE70D", "Send backward", "Ctrl+[", (s, e) => Cv.Arrange(ArrangeMode.Backward));
            gArr.AddSmall("\uE70D", "Send to back", "Ctrl+Shift+[", (s, e) => Cv.Arrange(ArrangeMode.Back));
            var gGrp = obj.AddGroup("Group");
            gGrp.AddLarge("\uE8F1", "Group", "Group (Ctrl+G)", (s, e) => Cv.Group());
            gGrp.AddLarge("\uE80A", "Ungroup", "Ungroup (Ctrl+Shift+G)", (s, e) => Cv.Ungroup());
            var gAlign = obj.AddGroup("Align");
            gAlign.AddRow(
                RibbonGroup.IconButton("\uE8E4", "Align left", (s, e) => Cv.Align(AlignMode.Left)),
                RibbonGroup.IconButton("\uE8E3", "Align centre", (s, e) => Cv.Align(AlignMode.Center)),
                RibbonGroup.IconButton("\uE8E2", "Align right", (s, e) => Cv.Align(AlignMode.Right)));
            gAlign.AddSmall(null, "Align top", "Align top edges", (s, e) => Cv.Align(AlignMode.Top));
            gAlign.AddSmall(null, "Align middle", "Align vertical centres", (s, e) => Cv.Align(AlignMode.Middle));
            gAlign.AddSmall(null, "Align bottom", "Align bottom edges", (s, e) => Cv.Align(AlignMode.Bottom));
            gAlign.AddSmall(null, "Distribute horizontally", "Even horizontal spacing (3+ objects)",
                (s, e) => Cv.Distribute(true));
            gAlign.AddSmall(null, "Distribute vertically", "Even vertical spacing (3+ objects)",
                (s, e) => Cv.Distribute(false));
            var gTx = obj.AddGroup("Transform");
            gTx.AddSmall("\uE7AD", "Rotate 90° right", "Rotate clockwise", (s, e) => Cv.RotateBy(90));
            gTx.AddSmall("\uE7AD", "Rotate 90° left", "Rotate counter-clockwise", (s, e) => Cv.RotateBy(-90));
            gTx.AddSmall(null, "Flip horizontal", "Mirror left to right", (s, e) => Cv.Flip(true));
            gTx.AddSmall(null, "Flip vertical", "Mirror top to bottom", (s, e) => Cv.Flip(false));

            var path = Ribbon.AddTab("Path");
            SetRailGlyph(path, "\uEDFB");
            var gBool = path.AddGroup("Combine shapes");
            gBool.AddLarge("\uE8E3", "Union", "Merge the shapes into one", (s, e) => Cv.Boolean(BoolOp.Union));
            gBool.AddLarge("\uE738", "Subtract", "Cut the front shapes out of the back one",
                (s, e) => Cv.Boolean(BoolOp.Subtract));
            gBool.AddLarge("\uE7A8", "Intersect", "Keep only where they overlap",
                (s, e) => Cv.Boolean(BoolOp.Intersect));
            gBool.AddLarge("\uE8C8", "Exclude", "Keep everything except the overlap",
                (s, e) => Cv.Boolean(BoolOp.Exclude));
            var gP = path.AddGroup("Path");
            gP.AddSmall("\uE70F", "Convert to path", "Make shapes and text editable paths (Ctrl+Shift+O)",
                (s, e) => Cv.ConvertToPath());
            gP.AddSmall(null, "Break apart", "Split a compound path into separate paths",
                (s, e) => Cv.BreakApart());
            gP.AddSmall(null, "Reverse direction", "Reverse the path direction",
                (s, e) => Cv.ReversePath());

            var board = Ribbon.AddTab("Artboard");
            SetRailGlyph(board, "\uE7C3");
            var gSize = board.AddGroup("Size");
            foreach (var preset in Presets)
            {
                // Per-iteration copy so each button resizes to its own preset.
                var pr = preset;
                gSize.AddSmall(null, pr[0] + "  " + pr[1] + " × " + pr[2],
                    "Resize the current artboard", (s, e) =>
                    {
                        Cv.ResizeBoard(Convert.ToDouble(pr[1]), Convert.ToDouble(pr[2]));
                        Cv.FitBoard(true);
                    });
            }
            gSize.AddSmall(null, "Custom size…", "Type a width and height",
                (s, e) => CustomBoardSize(false));
            var gB = board.AddGroup("Artboards");
            gB.AddSmall("\uE710", "Add artboard…", "Add another artboard to the right",
                (s, e) => CustomBoardSize(true));
            gB.AddSmall("\uE74D", "Delete artboard", "Remove the current artboard (objects stay)",
                (s, e) => Cv.DeleteBoard());
            gB.AddSmall("\uE72A", "Next artboard", "Ctrl+Alt+Right", (s, e) => Cv.NextBoard(1));
            gB.AddSmall("\uE72B", "Previous artboard", "Ctrl+Alt+Left", (s, e) => Cv.NextBoard(-1));

            var view = Ribbon.AddTab("View");
            var gZoom = view.AddGroup("Zoom");
            gZoom.AddRow(
                RibbonGroup.IconButton("\uE71F", "Zoom out (Ctrl+-)",
                    (s, e) => Cv.ZoomCenter(1.0 / 1.5)),
                RibbonGroup.IconButton("\uE8A3", "Zoom in (Ctrl+=)",
                    (s, e) => Cv.ZoomCenter(1.5)));
            gZoom.AddSmall(null, "Fit artboard", "Ctrl+0", (s, e) => Cv.FitBoard(true));
            gZoom.AddSmall(null, "Actual size (100%)", "Ctrl+1", (s, e) => Cv.ZoomTo(1, true));
            gZoom.AddSmall(null, "Zoom to selection", "Ctrl+Alt+0", (s, e) => ZoomToSelection());
            var gGuide = view.AddGroup("Guides");
            // Each toggle handler reads IsChecked back into the matching canvas setting; the Ctrl
            // shortcuts flip the same toggles so button and setting stay in step.
            _gridT = gGuide.AddToggle("\uE80A", "Show grid", "Ctrl+'",
                (s, e) => { Cv.ShowGrid = _gridT.IsChecked == true; Cv.Refresh(); });
            _snapT = gGuide.AddToggle(null, "Snap to grid", "Ctrl+Shift+'",
                (s, e) => Cv.SnapToGrid = _snapT.IsChecked == true);
            _guidesT = gGuide.AddToggle(null, "Smart guides", "Ctrl+U",
                (s, e) => Cv.SmartGuides = _guidesT.IsChecked == true);
            // Smart guides and rulers start out matching the canvas's current values.
            _guidesT.IsChecked = Cv.SmartGuides;
            _rulersT = gGuide.AddToggle(null, "Rulers", "Ctrl+R",
                (s, e) => { Cv.ShowRulers = _rulersT.IsChecked == true; Cv.RenderOverlay(); });
            _rulersT.IsChecked = Cv.ShowRulers;
            // The grid size is kept at least 1 and the canvas is refreshed after each change.
            var grid = new NumBox("Grid size",
                () => (double?)Cv.GridSize,
                v => { Cv.GridSize = Math.Max(1, v); Cv.Refresh(); }) { Margin = new Thickness(0, 4, 0, 2) };
            gGuide.AddToColumn(grid);
            var gDisp = view.AddGroup("Display");
            _outlineT = gDisp.AddToggle(null, "Outline view", "Show every path as a thin outline",
                (s, e) => { Cv.OutlineMode = _outlineT.IsChecked == true; Cv.Refresh(); });
        }

        /// <summary>Sets the glyph shown in a ribbon tab's header.</summary>
        static void SetRailGlyph(RibbonTab tab, string glyph)
        {
            // Expects the header to be a StackPanel whose first child is a TextBlock; with any
            // other header layout the call does nothing.
            var panel = tab.Header.Content as StackPanel;
            if (panel != null && panel.Children.Count > 0 && panel.Children[0] is TextBlock)
                ((TextBlock)panel.Children[0]).Text = glyph;
        }

        /// <summary>
        /// Shared by "Custom size…" (add false, resizes the current board and fits it) and "Add
        /// artboard…" (add true). The form opens with the current board's width and height filled
        /// in.
        /// </summary>
        void CustomBoardSize(bool add)
        {
            var r = Dialogs.Form(this, add ? "Add artboard" : "Artboard size",
                new[] { "Width (px)", "Height (px)" },
                new[] { Geo.F(Cv.Board.W), Geo.F(Cv.Board.H) });
            // A null result means the form was cancelled.
            if (r == null) return;
            double w = Geo.P(r[0], 0), h = Geo.P(r[1], 0);
            // Either dimension below 1 or above 100000 is refused with a toast and nothing
            // changes.
            if (w < 1 || h < 1 || w > 100000 || h > 100000)
            {
                Toast("Enter a size between 1 and 100000");
                return;
            }
            if (add)
                Cv.AddArtboard(w, h, null);
            else
            {
                Cv.ResizeBoard(w, h);
                Cv.FitBoard(true);
            }
        }

        /// <summary>
        /// With nothing selected the bounds are empty and the view fits the artboard. Otherwise
        /// each side gets a margin of 10% of that dimension, but at least 10: a 400 × 50 selection
        /// is widened by 40 per side and heightened by 10 per side, giving 480 × 70.
        /// </summary>
        void ZoomToSelection()
        {
            var b = Geo.Bounds(Cv.Sel);
            if (b.IsEmpty) { Cv.FitBoard(true); return; }
            b.Inflate(Math.Max(10, b.Width * 0.1), Math.Max(10, b.Height * 0.1));
            Cv.FitRect(b, true);
        }

        // ---------------------------------------------------------------- backstage

        void BuildBackstage()
        {
            // ConfirmDiscard receives Save as its callback and only when it returns true is the
            // document replaced.
            BackstageItems.Add(new BackstageItem("\uE8A5", "New", () =>
            {
                if (ConfirmDiscard(Save)) NewDocument("Artboard 1", 1920, 1080);
            }));
            BackstageItems.Add(new BackstageItem("\uE8E5", "Open", () => OpenDialog()));
            BackstageItems.Add(new BackstageItem("\uE74E", "Save", () => Save()));
            BackstageItems.Add(new BackstageItem("\uE792", "Save As", () => SaveAs()));
            BackstageItems.Add(new BackstageItem("\uE710", "Import SVG", () => ImportSvg()));
            BackstageItems.Add(new BackstageItem("\uEB9F", "Place Image", () => PlaceImage()));
            BackstageItems.Add(new BackstageItem("\uEDE1", "Export SVG", () => ExportSvg()));
            BackstageItems.Add(new BackstageItem("\uE91B", "Export PNG 1x", () => ExportPng(1)));
            BackstageItems.Add(new BackstageItem("\uE91B", "Export PNG 2x", () => ExportPng(2)));
            BackstageItems.Add(new BackstageItem("\uE91B", "Export PNG 4x", () => ExportPng(4)));
            BackstageItems.Add(new BackstageItem("\uE749", "Print", () => Print()));
            BackstageItems.Add(new BackstageItem("\uE711", "Close", () => Close()));

            // Stores the builder, not its result, so the home page is built when it is needed.
            BackstageHome = BuildBackstageHome;
        }

        /// <summary>
        /// One card per preset plus a "Custom" card with size 0 × 0; a zero width is what picks the
        /// "Any size" layout and the size dialog.
        /// </summary>
        UIElement BuildBackstageHome()
        {
            var p = Theme.Current;
            var root = new StackPanel();
            var head = Theme.Text("New artboard", 16);
            head.FontWeight = FontWeights.SemiBold;
            head.Margin = new Thickness(0, 0, 0, 12);
            root.Children.Add(head);

            var grid = new WrapPanel();
            var all = new List<object[]>(Presets) { new object[] { "Custom", 0, 0 } };
            foreach (var preset in all)
            {
                var pr = preset;
                // Declared inside the loop so each card's click handler captures its own size.
                double w = Convert.ToDouble(pr[1]), h = Convert.ToDouble(pr[2]);
                var card = new Button
                {
                    Padding = new Thickness(10),
                    Margin = new Thickness(0, 0, 14, 14),
                    Width = 168,
                    BorderBrush = Theme.B(p.Border)
                };
                var stack = new StackPanel();
                var sheet = new Grid { Width = 140, Height = 100 };
                if (w > 0)
                {
                    // Scales the page preview to fit 130 × 88 inside the 140 × 100 sheet. Screen
                    // 1920 × 1080 gives s ≈ 0.0677 and a 130 × 73 page; A4 794 × 1123 gives s ≈
                    // 0.0784 and a 62 × 88 page.
                    double s = Math.Min(130.0 / w, 88.0 / h);
                    var page = new Border
                    {
                        Width = w * s, Height = h * s,
                        Background = Brushes.White,
                        CornerRadius = new CornerRadius(2),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    page.Effect = new System.Windows.Media.Effects.DropShadowEffect
                    { BlurRadius = 10, ShadowDepth = 2, Opacity = 0.35 };
                    // A dot 34% of the preview's shorter side; at most about 30 pixels, so the
                    // corner radius of 100 always makes it a circle.
                    var mark = new Border
                    {
                        Width = Math.Min(w, h) * s * 0.34,
                        Height = Math.Min(w, h) * s * 0.34,
                        CornerRadius = new CornerRadius(100),
                        Background = Theme.B(p.Accent),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Opacity = 0.85
                    };
                    page.Child = mark;
                    sheet.Children.Add(page);
                }
                else
                {
                    var edit = new Border
                    {
                        Width = 96, Height = 70,
                        BorderBrush = Theme.B(p.SubText), BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(2),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    var glyph = Theme.Icon("\uE710", 18);
                    glyph.Foreground = Theme.B(p.SubText);
                    edit.Child = glyph;
                    sheet.Children.Add(edit);
                }
                stack.Children.Add(sheet);
                var nm = Theme.Text((string)pr[0], 13.5);
                nm.Margin = new Thickness(0, 8, 0, 0);
                stack.Children.Add(nm);
                stack.Children.Add(Theme.Text(w > 0 ? w + " × " + h + " px" : "Any size",
                    11.5, Theme.B(p.SubText)));
                card.Content = stack;
                // The backstage is hidden before ConfirmDiscard so any prompt appears over the
                // editor; a refusal then leaves the document untouched.
                card.Click += (s, e) =>
                {
                    HideBackstage();
                    if (!ConfirmDiscard(Save)) return;
                    if (w > 0)
                        NewDocument((string)pr[0], w, h);
                    else
                    {
                        // The custom size form starts at 1200 × 800; a cancelled form or a value
                        // below 1 in either box creates nothing, and the new board is always named
                        // "Artboard 1".
                        var r = Dialogs.Form(this, "New artboard",
                            new[] { "Width (px)", "Height (px)" }, new[] { "1200", "800" });
                        if (r == null) return;
                        double cw = Geo.P(r[0], 0), ch = Geo.P(r[1], 0);
                        if (cw >= 1 && ch >= 1) NewDocument("Artboard 1", cw, ch);
                    }
                };
                Anim.HoverLift(card, 1.03);
                grid.Children.Add(card);
            }
            root.Children.Add(grid);
            Anim.Stagger(grid, 12, 260, 45, 120);

            // Picking a recent file follows the same sequence: hide the backstage, confirm
            // discarding, then open.
            root.Children.Add(Recent.Panel(AppKey, path =>
            {
                HideBackstage();
                if (ConfirmDiscard(Save)) OpenPath(path);
            }));
            return root;
        }

        // ---------------------------------------------------------------- status

        void BuildStatus()
        {
            // Status slots in order: tool name, pointer position, selection summary, then the zoom
            // controls.
            _stTool = AddStatus("Selection");
            _stPos = AddStatus("");
            _stPos.MinWidth = 110;
            _stSel = AddStatus("");
            AddStatusElement(StatusButton("\uE9A6", "Fit artboard (Ctrl+0)",
                () => Cv.FitBoard(true)));
            AddStatusElement(StatusButton("\uE710", "Zoom in", () => Cv.ZoomCenter(1.25)));
            _stZoom = Theme.Text("100%", 12.0);
            _stZoom.Margin = new Thickness(6, 0, 6, 0);
            _stZoom.MinWidth = 40;
            _stZoom.TextAlignment = TextAlignment.Center;
            _stZoom.Cursor = Cursors.Hand;
            _stZoom.ToolTip = "Zoom presets";
            // Clicking the zoom readout opens presets from 25% to 800%; each label is the factor
            // times 100, so 0.25 shows "25%".
            _stZoom.MouseLeftButtonUp += (s, e) =>
            {
                var items = new List<object>();
                foreach (double pct in new[] { 0.25, 0.5, 1, 2, 4, 8 })
                {
                    double o = pct;
                    items.Add(Menus.Item(Math.Round(o * 100) + "%", () => Cv.ZoomTo(o, true)));
                }
                items.Add(new Separator());
                items.Add(Menus.Item("Fit artboard", () => Cv.FitBoard(true)));
                Menus.Show(_stZoom, items.ToArray());
            };
            AddStatusElement(_stZoom);
            AddStatusElement(StatusButton("\uE738", "Zoom out",
                () => Cv.ZoomCenter(1.0 / 1.25)));
        }

        Button StatusButton(string glyph, string tip, Action a)
        {
            var b = new Button
            {
                Width = 24, Height = 20, Padding = new Thickness(0),
                ToolTip = tip, Focusable = false
            };
            b.Content = Theme.Icon(glyph, 10);
            b.Click += (s, e) => a();
            return b;
        }

        /// <summary>
        /// Returns early until the zoom readout exists. With no selection it shows the board name
        /// and object count; with one it adds the rounded bounds, so 120.4 × 80.6 reads "120 × 81";
        /// with more it shows only the count.
        /// </summary>
        void UpdateStatus()
        {
            if (_stZoom == null) return;
            _stZoom.Text = Math.Round(Cv.Zoom * 100) + "%";
            _stTool.Text = ToolName(Cv.Tool);
            int n = Cv.Sel.Count;
            if (n == 0)
                _stSel.Text = Cv.Board.Name + "  ·  " + Cv.Doc.CountObjects() + " objects";
            else if (n == 1)
            {
                var b = Geo.Bounds(Cv.Sel[0]);
                _stSel.Text = Cv.Sel[0].DisplayName +
                    (b.IsEmpty ? "" : "  ·  " + Math.Round(b.Width) + " × " + Math.Round(b.Height));
            }
            else
                _stSel.Text = n + " objects selected";
        }

        // ---------------------------------------------------------------- chips

        void UpdateChips()
        {
            // The chips reflect the first leaf of the first selected object; with no selection, or
            // a selection without leaves, they show the canvas's default fill and stroke.
            Paint fill = Cv.DefFill;
            StrokeStyle stroke = Cv.DefStroke;
            if (Cv.Sel.Count > 0)
            {
                var leaves = VectorCanvas.Leaves(Cv.Sel[0]);
                if (leaves.Count > 0)
                {
                    fill = leaves[0].Fill;
                    stroke = leaves[0].Stroke;
                }
            }
            Ui.SetChip(_fillChip, fill);
            // A stroke that is switched off is shown as no paint rather than its stored colour.
            Ui.SetChip(_strokeChip, stroke.On ? Paint.Solid(stroke.Color) : Paint.None());
        }

        /// <summary>
        /// Opens the colour picker for the fill or stroke and applies the result to every selected
        /// leaf, or to the defaults when nothing is selected.
        /// </summary>
        void EditChip(bool stroke)
        {
            Paint fill = Cv.DefFill;
            StrokeStyle st = Cv.DefStroke;
            if (Cv.Sel.Count > 0)
            {
                var leaves = VectorCanvas.Leaves(Cv.Sel[0]);
                if (leaves.Count > 0)
                {
                    fill = leaves[0].Fill;
                    st = leaves[0].Stroke;
                }
            }
            // Picker start colour: for a stroke, its colour if on, else black; for a fill, its
            // colour if solid, else MainColor when that is not fully transparent, else white.
            Color cur = stroke
                ? (st.On ? st.Color : Colors.Black)
                : (fill.Kind == PaintKind.Solid ? fill.Color :
                   (fill.MainColor.A > 0 ? fill.MainColor : Colors.White));
            Color? c = Ui.PickColor(this,
                stroke ? "Stroke colour" : "Fill colour", cur);
            // A null result means the picker was cancelled and nothing changes.
            if (c == null) return;
            Color col = c.Value;
            if (Cv.Sel.Count > 0)
            {
                // Choosing a stroke colour also turns the stroke on, and a zero or negative width
                // is raised to 2 so the new colour is visible. A chosen fill always becomes a
                // solid paint.
                if (stroke)
                    Cv.EditLeaves(o =>
                    {
                        o.Stroke.On = true;
                        o.Stroke.Color = col;
                        if (o.Stroke.Width <= 0) o.Stroke.Width = 2;
                    });
                else
                    Cv.EditLeaves(o => o.Fill = Paint.Solid(col));
            }
            else
            {
                if (stroke)
                {
                    Cv.DefStroke.On = true;
                    Cv.DefStroke.Color = col;
                    if (Cv.DefStroke.Width <= 0) Cv.DefStroke.Width = 2;
                }
                else
                    Cv.DefFill = Paint.Solid(col);
            }
            // Called on both branches, after selection edits as well as default changes.
            Cv.NotifyDefaultsChanged();
        }

        /// <summary>
        /// The fill takes the stroke's colour as a solid paint if the stroke was on, otherwise
        /// becomes None; the stroke turns on only if there was a fill, takes the fill's MainColor,
        /// and gets width 2 if it had none. A red fill with no stroke becomes no fill and a red
        /// stroke.
        /// </summary>
        void SwapFillStroke()
        {
            Action<VObject> swap = o =>
            {
                var f = o.Fill.MainColor;
                bool fillOn = !o.Fill.IsNone;
                var sc = o.Stroke.Color;
                bool strokeOn = o.Stroke.On;
                o.Fill = strokeOn ? Paint.Solid(sc) : Paint.None();
                o.Stroke.On = fillOn;
                if (fillOn)
                {
                    o.Stroke.Color = f;
                    if (o.Stroke.Width <= 0) o.Stroke.Width = 2;
                }
            };
            if (Cv.Sel.Count > 0)
                Cv.EditLeaves(swap);
            else
            {
                // With nothing selected, a temporary VRect carries the defaults through the same
                // swap so both cases follow one rule; the results are copied back to the defaults.
                var d = new VRect { Fill = Cv.DefFill, Stroke = Cv.DefStroke };
                swap(d);
                Cv.DefFill = d.Fill;
                Cv.DefStroke = d.Stroke;
                Cv.NotifyDefaultsChanged();
            }
        }

        public LayersPanel Layers { get { return _layers; } }
        public PropertiesPanel Props { get { return _props; } }
        /// <summary>
        /// Number of stored undo steps, from 0 up to the 200-entry cap.
        /// </summary>
        public int UndoDepth { get { return _undo.Count; } }

        /// <summary>
        /// Restarting the timer pushes the rebuild back on every call: five edits 10 ms apart give
        /// a single rebuild 60 ms after the last one.
        /// </summary>
        void QueueLayers()
        {
            _layersDirty = true;
            _layersTimer.Stop();
            _layersTimer.Start();
        }

        // --------------------------------------------------------------- commands

        bool InTextBox() { return Keyboard.FocusedElement is TextBox; }

        /// <summary>
        /// Ctrl combinations live here; HandleKey declines any key with Ctrl held. Editing
        /// shortcuts check InTextBox first so undo, clipboard and select-all keep working inside
        /// text fields.
        /// </summary>
        void BuildShortcuts()
        {
            Shortcut(Key.N, ModifierKeys.Control, () => ShowBackstage());
            Shortcut(Key.O, ModifierKeys.Control, () => OpenDialog());
            Shortcut(Key.S, ModifierKeys.Control, () => Save());
            Shortcut(Key.S, ModifierKeys.Control | ModifierKeys.Shift, () => SaveAs());
            Shortcut(Key.P, ModifierKeys.Control, () => Print());
            Shortcut(Key.E, ModifierKeys.Control | ModifierKeys.Shift, () => ExportPng(2));
            Shortcut(Key.E, ModifierKeys.Alt | ModifierKeys.Control, () => ExportSvg());

            Shortcut(Key.Z, ModifierKeys.Control, () => { if (!InTextBox()) Undo(); });
            Shortcut(Key.Y, ModifierKeys.Control, () => { if (!InTextBox()) Redo(); });
            Shortcut(Key.Z, ModifierKeys.Control | ModifierKeys.Shift, () => { if (!InTextBox()) Redo(); });
            Shortcut(Key.C, ModifierKeys.Control, () => { if (!InTextBox()) Cv.Copy(); });
            Shortcut(Key.X, ModifierKeys.Control, () => { if (!InTextBox()) Cv.Cut(); });
            Shortcut(Key.V, ModifierKeys.Control, () => { if (!InTextBox()) Cv.Paste(); });
            Shortcut(Key.D, ModifierKeys.Control, () => { if (!InTextBox()) Cv.Duplicate(); });
            Shortcut(Key.A, ModifierKeys.Control, () => { if (!InTextBox()) Cv.SelectAll(); });
            Shortcut(Key.A, ModifierKeys.Control | ModifierKeys.Shift, () => { if (!InTextBox()) Cv.Deselect(); });
            Shortcut(Key.G, ModifierKeys.Control, () => { if (!InTextBox()) Cv.Group(); });
            Shortcut(Key.G, ModifierKeys.Control | ModifierKeys.Shift, () => { if (!InTextBox()) Cv.Ungroup(); });
            Shortcut(Key.OemCloseBrackets, ModifierKeys.Control, () => Cv.Arrange(ArrangeMode.Forward));
            Shortcut(Key.OemOpenBrackets, ModifierKeys.Control, () => Cv.Arrange(ArrangeMode.Backward));
            Shortcut(Key.OemCloseBrackets, ModifierKeys.Control | ModifierKeys.Shift, () => Cv.Arrange(ArrangeMode.Front));
            Shortcut(Key.OemOpenBrackets, ModifierKeys.Control | ModifierKeys.Shift, () => Cv.Arrange(ArrangeMode.Back));

            Shortcut(Key.D0, ModifierKeys.Control, () => Cv.FitBoard(true));
            Shortcut(Key.NumPad0, ModifierKeys.Control, () => Cv.FitBoard(true));
            Shortcut(Key.D0, ModifierKeys.Alt | ModifierKeys.Control, () => ZoomToSelection());
            Shortcut(Key.D1, ModifierKeys.Control, () => Cv.ZoomTo(1, true));
            Shortcut(Key.OemPlus, ModifierKeys.Control, () => Cv.ZoomCenter(1.5));
            Shortcut(Key.Add, ModifierKeys.Control, () => Cv.ZoomCenter(1.5));
            Shortcut(Key.OemMinus, ModifierKeys.Control, () => Cv.ZoomCenter(1.0 / 1.5));
            Shortcut(Key.Subtract, ModifierKeys.Control, () => Cv.ZoomCenter(1.0 / 1.5));
            // Oem7 is the apostrophe key on a US layout. The toggle is flipped first (a null state
            // counts as off) and the canvas setting is then read from it, keeping the ribbon
            // button in step.
            Shortcut(Key.Oem7, ModifierKeys.Control, () =>
            { _gridT.IsChecked = _gridT.IsChecked != true; Cv.ShowGrid = _gridT.IsChecked == true; Cv.Refresh(); });
            Shortcut(Key.Oem7, ModifierKeys.Control | ModifierKeys.Shift, () =>
            { _snapT.IsChecked = _snapT.IsChecked != true; Cv.SnapToGrid = _snapT.IsChecked == true;
              Toast(Cv.SnapToGrid ? "Snap to grid on" : "Snap to grid off"); });
            Shortcut(Key.U, ModifierKeys.Control, () => { if (InTextBox()) return;
              _guidesT.IsChecked = _guidesT.IsChecked != true;
              Cv.SmartGuides = _guidesT.IsChecked == true;
              Toast(Cv.SmartGuides ? "Smart guides on" : "Smart guides off"); });
            Shortcut(Key.R, ModifierKeys.Control, () =>
            { _rulersT.IsChecked = _rulersT.IsChecked != true;
              Cv.ShowRulers = _rulersT.IsChecked == true; Cv.RenderOverlay(); });
            Shortcut(Key.O, ModifierKeys.Control | ModifierKeys.Shift, () => Cv.ConvertToPath());
            Shortcut(Key.D2, ModifierKeys.Control, () => Cv.LockSelection());
            Shortcut(Key.D2, ModifierKeys.Alt | ModifierKeys.Control, () => Cv.UnlockAll());
            // Hides every selected object, then deselects so the hidden objects are no longer
            // selected.
            Shortcut(Key.D3, ModifierKeys.Control, () =>
            { if (Cv.Sel.Count > 0) Cv.EditSelection(o => o.Hidden = true); Cv.Deselect(); });
            Shortcut(Key.D3, ModifierKeys.Alt | ModifierKeys.Control, () => Cv.ShowAll());
            Shortcut(Key.Right, ModifierKeys.Alt | ModifierKeys.Control, () => Cv.NextBoard(1));
            Shortcut(Key.Left, ModifierKeys.Alt | ModifierKeys.Control, () => Cv.NextBoard(-1));
        }

        /// <summary>
        /// Skips keys already handled, keys while the backstage is open, and keys aimed at a
        /// TextBox or MenuItem so typing there is not taken as tool letters.
        /// </summary>
        void OnPreviewKey(object sender, KeyEventArgs e)
        {
            if (e.Handled || BackstageOpen) return;
            var f = Keyboard.FocusedElement;
            if (f is TextBox || f is MenuItem) return;
            // With Alt held WPF reports Key.System and puts the real key in SystemKey, so this
            // recovers it for Alt combinations.
            var k = e.Key == Key.System ? e.SystemKey : e.Key;
            if (HandleKey(k, Keyboard.Modifiers, e.IsRepeat)) e.Handled = true;
        }

        /// <summary>
        /// Feeds a key through the same decoding with no modifiers and no repeat.
        /// </summary>
        public void SimKey(Key k) { HandleKey(k, ModifierKeys.None, false); }

        /// <summary>
        /// Decodes keys in a fixed order: Space, then a Ctrl check, then arrows, Delete, Escape and
        /// Return, then Alt and Shift cases, and finally the single letters. The return value tells
        /// OnPreviewKey whether to mark the key handled.
        /// </summary>
        bool HandleKey(Key k, ModifierKeys mods, bool repeat)
        {
            var r = new KeyResult();
            bool ctrl = (mods & ModifierKeys.Control) != 0;
            bool shift = (mods & ModifierKeys.Shift) != 0;
            bool alt = (mods & ModifierKeys.Alt) != 0;

            // Space switches to hand mode once; auto-repeats are still reported handled but do not
            // call SetSpaceHand again.
            if (k == Key.Space && !ctrl)
            {
                if (!repeat) Cv.SetSpaceHand(true);
                return true;
            }
            if (ctrl) return false;

            // Arrow keys nudge by 1, or by 10 with Shift held.
            double z = shift ? 10 : 1;
            switch (k)
            {
                case Key.Left: Cv.Nudge(-z, 0); r.Handled = true; return true;
                case Key.Right: Cv.Nudge(z, 0); r.Handled = true; return true;
                case Key.Up: Cv.Nudge(0, -z); r.Handled = true; return true;
                case Key.Down: Cv.Nudge(0, z); r.Handled = true; return true;
                case Key.Delete: case Key.Back: Cv.DeleteSelection(); r.Handled = true; return true;
                // Escape first ends an open pen path; only if none is open does it clear the
                // selection. It is reported handled either way.
                case Key.Escape:
                    if (Cv.IsDrawingPath) Cv.FinishPen();
                    else if (Cv.Sel.Count > 0) Cv.Deselect();
                    r.Handled = true; return true;
                // Return is consumed only while a pen path is being drawn; otherwise it passes on.
                case Key.Return:
                    if (Cv.IsDrawingPath) { Cv.FinishPen(); r.Handled = true; }
                    return r.Handled;
            }
            // Alt and Shift combinations never pick tools; the only Shift key handled here is
            // Shift+X, which swaps fill and stroke.
            if (alt) return r.Handled;
            if (shift && k == Key.X) { SwapFillStroke(); r.Handled = true; return true; }
            if (shift) return r.Handled;

            VTool? t = null;
            switch (k)
            {
                case Key.V: t = VTool.Select; break;
                case Key.A: t = VTool.Direct; break;
                case Key.P: t = VTool.Pen; break;
                case Key.N: t = VTool.Pencil; break;
                case Key.M: t = VTool.Rect; break;
                case Key.L: t = VTool.Ellipse; break;
                case Key.Y: t = VTool.Polygon; break;
                case Key.S: t = VTool.Star; break;
                // Oem5 and Oem102 are both accepted so the Line tool can be chosen from either
                // backslash key found on different keyboard layouts.
                case Key.Oem5: case Key.Oem102: t = VTool.Line; break;
                case Key.T: t = VTool.Text; break;
                case Key.I: t = VTool.Eyedropper; break;
                case Key.H: t = VTool.Hand; break;
                case Key.Z: t = VTool.Zoom; break;
                // D does not pick a tool; it resets the defaults to white fill and a 1-unit black
                // stroke and announces it.
                case Key.D:
                    Cv.DefFill = Paint.Solid(Colors.White);
                    Cv.DefStroke = StrokeStyle.Solid(Colors.Black, 1);
                    Cv.NotifyDefaultsChanged();
                    Toast("Default colours: white fill, black stroke");
                    r.Handled = true; return r.Handled;
            }
            if (t != null) { Cv.Tool = t.Value; r.Handled = true; }
            return r.Handled;
        }

        class KeyResult { public bool Handled; }

        // ---------------------------------------------------------------- menu

        void ShowCanvasMenu(Point at)
        {
            bool has = Cv.Sel.Count > 0;
            bool multi = Cv.Sel.Count > 1;
            var menu = new ContextMenu();
            Action<object> add = o => menu.Items.Add(o);
            if (has)
            {
                add(Menus.Item("\uE8C6", "Cut", () => Cv.Cut()));
                add(Menus.Item("\uE8C8", "Copy", () => Cv.Copy()));
            }
            var paste = Menus.Item("\uE77F", "Paste", () => Cv.Paste());
            // Paste is listed even with an empty selection, but is disabled when the canvas
            // reports nothing to paste.
            paste.IsEnabled = Cv.CanPaste;
            add(paste);
            if (has)
            {
                add(Menus.Item("\uE8C8", "Duplicate", () => Cv.Duplicate()));
                add(Menus.Item("\uE74D", "Delete", () => Cv.DeleteSelection()));
                add(new Separator());
                var arr = Menus.Item("Arrange", (Action)null);
                arr.Items.Add(Menus.Item("Bring to front", () => Cv.Arrange(ArrangeMode.Front)));
                arr.Items.Add(Menus.Item("Bring forward", () => Cv.Arrange(ArrangeMode.Forward)));
                arr.Items.Add(Menus.Item("Send backward", () => Cv.Arrange(ArrangeMode.Backward)));
                arr.Items.Add(Menus.Item("Send to back", () => Cv.Arrange(ArrangeMode.Back)));
                add(arr);
                var tx = Menus.Item("Transform", (Action)null);
                tx.Items.Add(Menus.Item("Rotate 90° right", () => Cv.RotateBy(90)));
                tx.Items.Add(Menus.Item("Rotate 90° left", () => Cv.RotateBy(-90)));
                tx.Items.Add(Menus.Item("Flip horizontal", () => Cv.Flip(true)));
                tx.Items.Add(Menus.Item("Flip vertical", () => Cv.Flip(false)));
                add(tx);
                add(Menus.Item("\uE8F1", "Group", () => Cv.Group()));
                // Ungroup appears only when at least one selected object is a VGroup, and the
                // shape-combining submenu only when two or more objects are selected.
                bool hasGroup = false;
                foreach (var o in Cv.Sel) if (o is VGroup) hasGroup = true;
                if (hasGroup) add(Menus.Item("Ungroup", () => Cv.Ungroup()));
                if (multi)
                {
                    var bo = Menus.Item("Combine shapes", (Action)null);
                    bo.Items.Add(Menus.Item("Union", () => Cv.Boolean(BoolOp.Union)));
                    bo.Items.Add(Menus.Item("Subtract", () => Cv.Boolean(BoolOp.Subtract)));
                    bo.Items.Add(Menus.Item("Intersect", () => Cv.Boolean(BoolOp.Intersect)));
                    bo.Items.Add(Menus.Item("Exclude", () => Cv.Boolean(BoolOp.Exclude)));
                    add(bo);
                }
                add(Menus.Item("Convert to path", () => Cv.ConvertToPath()));
                add(new Separator());
                add(Menus.Item("\uE72E", "Lock", () => Cv.LockSelection()));
                add(Menus.Item("Hide", () =>
                {
                    Cv.EditSelection(o => o.Hidden = true);
                    Cv.Deselect();
                }));
            }
            else
            {
                add(Menus.Item("\uE8B3", "Select all", () => Cv.SelectAll()));
                add(new Separator());
                add(Menus.Item("Fit artboard", () => Cv.FitBoard(true)));
                add(Menus.Item("\uEB9F", "Place image…", () => PlaceImage()));
            }
            menu.PlacementTarget = Cv;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            menu.IsOpen = true;
        }

        // ------------------------------------------------------------------ undo

        class Snap
        {
            public VDoc Doc;
            public List<int> Sel;
            public int Board;
        }

        /// <summary>
        /// Called from BeforeEdit. The 201st push removes the oldest entry, keeping 200; any
        /// pending redo steps are dropped because they no longer follow from the new state.
        /// </summary>
        void PushUndo()
        {
            _undo.Add(new Snap { Doc = Cv.Doc.Clone(), Sel = Cv.SelIds(), Board = Cv.ActiveBoard });
            if (_undo.Count > 200) _undo.RemoveAt(0);
            _redo.Clear();
        }

        public void Undo()
        {
            // An open text edit is committed and an open pen path finished first, so that work is
            // part of the state saved for redo.
            if (Cv.IsEditingText) Cv.CommitText();
            if (Cv.IsDrawingPath) Cv.FinishPen();
            if (_undo.Count == 0) { Toast("Nothing to undo"); return; }
            // The current state goes onto redo before the top undo snapshot is restored, so Redo
            // can return to it.
            var cur = new Snap { Doc = Cv.Doc.Clone(), Sel = Cv.SelIds(), Board = Cv.ActiveBoard };
            var s = _undo[_undo.Count - 1];
            _undo.RemoveAt(_undo.Count - 1);
            _redo.Add(cur);
            Restore(s);
        }

        /// <summary>
        /// Mirror of Undo: the current state goes onto the undo stack and the newest redo snapshot
        /// is restored.
        /// </summary>
        public void Redo()
        {
            if (_redo.Count == 0) { Toast("Nothing to redo"); return; }
            var cur = new Snap { Doc = Cv.Doc.Clone(), Sel = Cv.SelIds(), Board = Cv.ActiveBoard };
            var s = _redo[_redo.Count - 1];
            _redo.RemoveAt(_redo.Count - 1);
            _undo.Add(cur);
            Restore(s);
        }

        /// <summary>
        /// The active board is set before the document. SetDoc receives a fresh Clone, so the
        /// stored snapshot object itself is never handed to the canvas. The document is marked
        /// dirty and both panels are fully rebuilt.
        /// </summary>
        void Restore(Snap s)
        {
            Cv.ActiveBoard = s.Board;
            Cv.SetDoc(s.Doc.Clone(), s.Sel);
            Dirty = true;
            _props.Rebuild();
            _layers.Rebuild();
            UpdateStatus();
        }

        // ----------------------------------------------------------------- files

        public static readonly object[][] Presets = new object[][]
        {
            new object[] { "Screen", 1920, 1080 },
            new object[] { "A4", 794, 1123 },
            new object[] { "Square", 1080, 1080 },
            new object[] { "Icon", 512, 512 }
        };

        /// <summary>
        /// Resets everything tied to the previous document: board index, path, both undo stacks,
        /// name, dirty flag and tool.
        /// </summary>
        void NewDocument(string name, double w, double h)
        {
            Cv.ActiveBoard = 0;
            Cv.SetDoc(VDoc.New(name == "Screen" || name == "A4" || name == "Square" || name == "Icon"
                ? name : name, w, h), null);
            _path = null;
            _undo.Clear();
            _redo.Clear();
            DocumentName = "Untitled";
            Dirty = false;
            Cv.Tool = VTool.Select;
            _props.Rebuild();
            _layers.Rebuild();
            // The fit is skipped while the canvas is not loaded, as on the constructor's first
            // call; the window is not shown yet at that point.
            if (Cv.IsLoaded) Cv.FitBoard(true);
            UpdateStatus();
        }

        /// <summary>
        /// Asks about unsaved changes before the file dialog; cancelling either leaves the current
        /// document open.
        /// </summary>
        void OpenDialog()
        {
            if (!ConfirmDiscard(Save)) return;
            var f = Dialogs.OpenFile("Vector files (*.cwvec;*.svg)|*.cwvec;*.svg" +
                "|Dratazo Vector (*.cwvec)|*.cwvec|SVG images (*.svg)|*.svg");
            if (f != null) OpenPath(f);
        }

        /// <summary>
        /// Loads SVG through SvgImport and any other extension as a native file. If loading throws,
        /// the message box appears before SetDoc runs, so the current document stays; the method
        /// then returns false.
        /// </summary>
        public bool OpenPath(string path)
        {
            try
            {
                bool svg = path.EndsWith(".svg", StringComparison.OrdinalIgnoreCase);
                VDoc d = svg ? SvgImport.LoadDoc(path) : NativeFile.Load(path);
                Cv.ActiveBoard = 0;
                Cv.SetDoc(d, null);
                // An opened SVG gets no _path, so the next Save goes through SaveAs and writes a
                // separate native file.
                _path = svg ? null : path;
                _undo.Clear();
                _redo.Clear();
                DocumentName = Path.GetFileName(path);
                Dirty = false;
                Recent.Add(AppKey, path);
                _props.Rebuild();
                _layers.Rebuild();
                if (Cv.IsLoaded) Cv.FitBoard(true);
                UpdateStatus();
                if (svg)
                    Toast("Opened " + Path.GetFileName(path) + " · " + d.CountObjects() + " objects");
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not open " + Path.GetFileName(path) + ":\n\n" + ex.Message,
                    AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        /// <summary>
        /// Commits any open text edit first so it is included. Returns whether the document was
        /// written, which is what ConfirmDiscard receives as its save callback.
        /// </summary>
        bool Save()
        {
            if (Cv.IsEditingText) Cv.CommitText();
            if (_path == null) return SaveAs();
            return SaveTo(_path);
        }

        bool SaveAs()
        {
            if (Cv.IsEditingText) Cv.CommitText();
            // Suggests "Drawing.cwvec" for an untitled document; otherwise the current name with
            // its extension swapped, so "logo.svg" suggests "logo.cwvec".
            string name = DocumentName == "Untitled" ? "Drawing" : Path.GetFileNameWithoutExtension(DocumentName);
            var f = Dialogs.SaveFile("Dratazo Vector (*.cwvec)|*.cwvec", name + ".cwvec");
            if (f == null) return false;
            return SaveTo(f);
        }

        /// <summary>
        /// Only after a successful write does it adopt the new path and name, clear Dirty and add
        /// the file to the recent list; on failure those stay as they were.
        /// </summary>
        public bool SaveTo(string f)
        {
            try
            {
                NativeFile.Save(Cv.Doc, f);
                _path = f;
                DocumentName = Path.GetFileName(f);
                Dirty = false;
                Recent.Add(AppKey, f);
                Toast("Saved " + Path.GetFileName(f));
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not save:\n\n" + ex.Message, AppName,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        /// <summary>
        /// File name used for export suggestions: "Drawing" when untitled, otherwise the document
        /// name without its extension.
        /// </summary>
        string BaseName
        {
            get { return DocumentName == "Untitled" ? "Drawing" : Path.GetFileNameWithoutExtension(DocumentName); }
        }

        /// <summary>
        /// Exports only the active artboard, passing the board along with the document.
        /// </summary>
        void ExportSvg()
        {
            if (Cv.IsEditingText) Cv.CommitText();
            var f = Dialogs.SaveFile("SVG image (*.svg)|*.svg", BaseName + ".svg");
            if (f == null) return;
            try { SvgExport.Save(Cv.Doc, Cv.Board, f); Toast("Exported " + Path.GetFileName(f)); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, AppName); }
        }

        void ExportPng(int scale)
        {
            if (Cv.IsEditingText) Cv.CommitText();
            string tag = scale == 1 ? "" : "@" + scale + "x";
            var f = Dialogs.SaveFile("PNG image (*.png)|*.png", BaseName + tag + ".png");
            if (f == null) return;
            try
            {
                var bmp = Dratazo.Vector.Render.RenderBoard(Cv.Doc, Cv.Board, scale, true);
                Dratazo.Vector.Render.SavePng(bmp, f);
                Toast("Exported " + Path.GetFileName(f) + " · " + bmp.PixelWidth + " × " + bmp.PixelHeight);
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, AppName); }
        }

        /// <summary>
        /// Prints the active board scaled into the printer's printable area with 24 passed as the
        /// last argument; a cancelled print dialog does nothing.
        /// </summary>
        void Print()
        {
            if (Cv.IsEditingText) Cv.CommitText();
            var pd = new PrintDialog();
            if (pd.ShowDialog() != true) return;
            try
            {
                var pw = pd.PrintableAreaWidth;
                var ph = pd.PrintableAreaHeight;
                var v = Dratazo.Vector.Render.PageVisual(Cv.Doc, Cv.Board, pw, ph, 24);
                pd.PrintVisual(v, DocumentName);
                Toast("Sent to the printer");
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, AppName); }
        }

        void ImportSvg()
        {
            var f = Dialogs.OpenFile("SVG images (*.svg)|*.svg");
            if (f != null) ImportSvgFile(f, null);
        }

        /// <summary>
        /// Parses the SVG text; a file with no items only gets a toast. A single item is inserted
        /// as it is, several are wrapped in a group named after the file.
        /// </summary>
        void ImportSvgFile(string f, Point? at)
        {
            try
            {
                var r = SvgImport.Parse(File.ReadAllText(f));
                if (r.Items.Count == 0) { Toast("Nothing to import in " + Path.GetFileName(f)); return; }
                var grp = new VGroup { Name = Path.GetFileNameWithoutExtension(f) };
                grp.Children.AddRange(r.Items);
                VObject obj = r.Items.Count == 1 ? r.Items[0] : grp;
                // drop it onto the chosen spot, or the middle of the open artboard
                var bb = Geo.Bounds(obj);
                // The target is the drop point, or the centre of the active artboard. Bounds x 10,
                // y 20, 100 × 50 have centre (60, 45); with a target of (960, 540) the translation
                // is (900, 495). Empty bounds leave the object where it is.
                Point where = at ?? new Point(Cv.Board.X + Cv.Board.W / 2,
                                              Cv.Board.Y + Cv.Board.H / 2);
                if (!bb.IsEmpty)
                {
                    Matrix m = Matrix.Identity;
                    m.Translate(where.X - (bb.X + bb.Width / 2),
                                where.Y - (bb.Y + bb.Height / 2));
                    obj = Geo.Apply(obj, m);
                }
                Cv.AddObjects(new List<VObject> { obj });
                Toast("Imported " + Path.GetFileName(f));
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not import " + Path.GetFileName(f) + ":\n\n" + ex.Message,
                    AppName);
            }
        }

        void PlaceImage()
        {
            var f = Dialogs.OpenFile("Pictures (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif");
            if (f != null) PlaceImageFile(f, null);
        }

        /// <summary>
        /// PNG and JPEG bytes are stored as they are; other formats are decoded and their first
        /// frame converted with Render.PngBytes. A picture that cannot be read ends in the catch
        /// block's message box.
        /// </summary>
        void PlaceImageFile(string f, Point? at)
        {
            try
            {
                byte[] bytes = File.ReadAllBytes(f);
                string ext = Path.GetExtension(f).ToLowerInvariant();
                var v = new VImage();
                if (ext == ".png" || ext == ".jpg" || ext == ".jpeg")
                    v.Data = bytes;
                else
                {
                    var dec = System.Windows.Media.Imaging.BitmapDecoder.Create(
                        new MemoryStream(bytes),
                        System.Windows.Media.Imaging.BitmapCreateOptions.None,
                        System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                    v.Data = Dratazo.Vector.Render.PngBytes(dec.Frames[0]);
                }
                var src = v.Bitmap;
                if (src == null) throw new InvalidDataException("The picture could not be read.");
                double w = src.PixelWidth, h = src.PixelHeight;
                // bring huge pictures down to a workable size
                double max = Math.Min(Cv.Board.W, Cv.Board.H) * 0.8;
                if (Math.Max(w, h) > max)
                {
                    double s = max / Math.Max(w, h);
                    w *= s; h *= s;
                }
                Point where = at ?? new Point(Cv.Board.X + Cv.Board.W / 2, Cv.Board.Y + Cv.Board.H / 2);
                // The box is centred on the drop point or on the artboard's centre.
                v.SetBox(new Rect(where.X - w / 2, where.Y - h / 2, w, h));
                v.Name = Path.GetFileNameWithoutExtension(f);
                Cv.AddObjects(new List<VObject> { v });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not place " + Path.GetFileName(f) + ":\n\n" + ex.Message,
                    AppName);
            }
        }

        /// <summary>
        /// Each dropped file is handled by extension and placed at the drop position in document
        /// coordinates. A .cwvec file replaces the document after confirmation and ends the loop,
        /// so files after it in the same drop are not processed.
        /// </summary>
        void OnDrop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            var files = (string[])e.Data.GetData(DataFormats.FileDrop);
            var at = Cv.ToDoc(e.GetPosition(Cv));
            foreach (string f in files)
            {
                string ext = Path.GetExtension(f).ToLowerInvariant();
                if (ext == ".cwvec")
                {
                    if (ConfirmDiscard(Save)) OpenPath(f);
                    return;
                }
                if (ext == ".svg")
                {
                    // An SVG dropped onto an empty, unsaved-change-free, never-saved document
                    // opens as the document; otherwise it is imported at the drop point.
                    if (Cv.Doc.Items.Count == 0 && !Dirty && _path == null) OpenPath(f);
                    else ImportSvgFile(f, at);
                }
                else if (ext == ".png" || ext == ".jpg" || ext == ".jpeg" ||
                         ext == ".bmp" || ext == ".gif")
                    PlaceImageFile(f, at);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Commits an open text edit before asking about unsaved changes; if ConfirmDiscard returns
        /// false the window stays open.
        /// </summary>
        void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (Cv.IsEditingText) Cv.CommitText();
            if (!ConfirmDiscard(Save)) e.Cancel = true;
        }

        // -------------------------------------------------------------- test hooks

        void RunHooks(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                string next = i + 1 < args.Length ? args[i + 1] : "";
                if (arg == "--select")
                {
                    var picked = new List<VObject>();
                    // Takes a comma-separated list of names; for each, the first object with that
                    // exact name (after trimming) is picked. Names with no match are skipped, and
                    // the resulting list replaces the selection.
                    foreach (string name in next.Split(','))
                    {
                        foreach (VObject o in Cv.Doc.All())
                        {
                            if (o.Name == name.Trim())
                            {
                                picked.Add(o);
                                break;
                            }
                        }
                    }
                    Cv.Select(picked);
                    i++;
                }
                else if (arg == "--tool")
                {
                    VTool t;
                    // The tool name is parsed ignoring case; an unknown name leaves the tool
                    // unchanged.
                    if (Enum.TryParse(next, true, out t)) Cv.Tool = t;
                    i++;
                }
                else if (arg == "--direct")
                {
                    // Switches to Direct selection and selects the first object whose name equals
                    // the value exactly, with no trimming.
                    Cv.Tool = VTool.Direct;
                    foreach (VObject o in Cv.Doc.All())
                    {
                        if (o.Name == next)
                        {
                            Cv.Select(new VObject[] { o });
                            break;
                        }
                    }
                    i++;
                }
                else if (arg == "--grid")
                {
                    _gridT.IsChecked = true;
                    Cv.ShowGrid = true;
                    Cv.Refresh();
                }
                else if (arg == "--backstage")
                {
                    ShowBackstage();
                }
                else if (arg == "--panel")
                {
                    Ribbon.SetOpen(true, false);
                }
                else if (arg == "--zoom")
                {
                    // Any other value is passed to Geo.P with a fallback of 1.
                    Cv.ZoomTo(Geo.P(next, 1), false);
                    i++;
                }
                else if (arg == "--render-picker")
                {
                    // Opens the colour picker off-screen and writes a picture of it to the path in
                    // the next argument. The opacity animation is removed and the transform reset
                    // so the snapshot shows the settled layout, not an animation frame.
                    Func<Color?> result;
                    var picker = ColorPicker.Create(this, "Fill colour", Color.FromRgb(79, 179, 154), out result);
                    picker.WindowStartupLocation = WindowStartupLocation.Manual;
                    picker.Left = -32000;
                    picker.Top = -32000;
                    picker.ShowActivated = false;
                    picker.Show();
                    picker.UpdateLayout();
                    var content = (FrameworkElement)picker.Content;
                    content.BeginAnimation(UIElement.OpacityProperty, null);
                    content.Opacity = 1;
                    content.RenderTransform = Transform.Identity;
                    content.UpdateLayout();
                    // The bitmap is 32 pixels larger than the content in each direction, and the
                    // content is drawn at (16, 16) over the picker's background, leaving a
                    // 16-pixel border on every side.
                    var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
                        (int)Math.Ceiling(content.ActualWidth + 32),
                        (int)Math.Ceiling(content.ActualHeight + 32),
                        96, 96, PixelFormats.Pbgra32);
                    var visual = new DrawingVisual();
                    using (var dc = visual.RenderOpen())
                    {
                        dc.DrawRectangle(picker.Background, null, new Rect(0, 0, bmp.Width, bmp.Height));
                        dc.DrawRectangle(new VisualBrush(content), null,
                            new Rect(16, 16, content.ActualWidth, content.ActualHeight));
                    }
                    bmp.Render(visual);
                    Dratazo.Vector.Render.SavePng(bmp, next);
                    picker.Close();
                    i++;
                }
                else if (arg == "--uitest")
                {
                    // Runs the UI test with the next argument, clears Dirty, then shuts the
                    // application down with the test's return code; the remaining arguments are
                    // not processed.
                    int code = UiTest.Run(this, next);
                    Dirty = false;
                    Application.Current.Shutdown(code);
                    return;
                }
            }
        }
    }
}
