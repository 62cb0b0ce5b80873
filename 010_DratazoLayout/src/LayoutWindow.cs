using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml.Linq;
using Dratazo.Common;

namespace Dratazo.Layout
{
    /// <summary>The Layout main window: the canvas with its story editor, the cards on the right,
    /// the ribbon, the backstage and the undo history.</summary>
    public class LayoutWindow : AppWindow
    {
        public const string AppKey = "Layout";
        const string Filter = "Dratazo Layout (*.cwlay)|*.cwlay";

        public LayDoc Doc { get; private set; }
        public DocLayout Lay { get; private set; }
        public readonly LayoutCanvas Canvas;
        public Master EditingMaster { get; private set; }
        public string ActiveLayerId;

        readonly StoryEditor _editor;
        PropertiesCard _props;
        PagesCard _pages;
        SwatchesCard _swatches;
        StylesCard _styles;
        LayersCard _layers;
        PreflightCard _preflight;
        readonly Dictionary<Tool, ToggleButton> _tools = new Dictionary<Tool, ToggleButton>();
        TextBlock _stPage, _stPos, _stSel, _stZoom, _stPreflight;

        string _path, _uiFile;
        int _currentPage;
        // Undo snapshots are whole documents as XML. An open change keeps its first snapshot until
        // EndChange records it.
        Snap _pending;
        readonly List<Snap> _undo = new List<Snap>();
        readonly List<Snap> _redo = new List<Snap>();
        // Every image asset seen since the document was opened, so a redo finds the bytes of an
        // image that the restored snapshot before it did not hold.
        readonly Dictionary<string, ImageAsset> _images = new Dictionary<string, ImageAsset>();
        object _styleEdited;
        int _styleEditedAt;

        class Snap
        {
            public XElement Xml;
            public string MasterId, Layer;
            public int Page, SelPage;
            public bool SelMaster;
            public List<string> Sel;
        }

        public LayoutWindow(string file) : base("Dratazo Layout", true)
        {
            var wa = SystemParameters.WorkArea;
            // The window fills the work area less a margin, clamped to 900–1500 wide and 600–940
            // high. A 1920 wide area gives 1500, a 1024 wide one gives 984. On an 800 wide area
            // the floor wins and the window is 900, wider than the area.
            Width = Math.Max(900, Math.Min(1500, wa.Width - 40));
            Height = Math.Max(600, Math.Min(940, wa.Height - 30));
            _uiFile = file;
            Doc = Templates.Create("");
            Lay = new DocLayout(Doc);
            // The document from Templates.Create is taken to have at least one layer; the first
            // one starts active.
            ActiveLayerId = Doc.Layers[0].Id;
            Canvas = new LayoutCanvas(this);
            _editor = new StoryEditor(this);

            // The body comes first: it creates the cards and the canvas that the ribbon, status
            // bar and event handlers below refer to.
            BuildBody();
            BuildRibbon();
            BuildBackstage();
            BuildStatus();
            BuildShortcuts();
            AddQuickAction("\uE74E", "Save (Ctrl+S)", () => Save());
            AddQuickAction("\uE7A7", "Undo (Ctrl+Z)", () => Undo());
            AddQuickAction("\uE7A6", "Redo (Ctrl+Y)", () => Redo());

            Canvas.SelectionChanged += () => { _props.Refresh(); _layers.Refresh(); UpdateStatus(); };
            // While a master is edited the view shows no document page, so CurrentPage is left
            // alone.
            Canvas.ViewChanged += () => { if (EditingMaster == null) CurrentPage = Canvas.PageInView(); UpdateStatus(); };
            Canvas.MouseMoved += p => _stPos.Text = "X " + Units.Fmt(p.X, Doc.Unit) + "   Y " + Units.Fmt(p.Y, Doc.Unit) + " " + Doc.Unit;
            // The first fit waits for the canvas to have a size.
            Canvas.Loaded += (s, e) => Canvas.FitPage(EditingMaster != null ? -1 : CurrentPage, false, false);

            PreviewKeyDown += OnPreviewKey;
            // Releasing Space ends the temporary hand; so does losing focus, since the key-up
            // would then never arrive.
            PreviewKeyUp += (s, e) => { if (e.Key == Key.Space) Canvas.SpaceChanged(false); };
            Deactivated += (s, e) => Canvas.SpaceChanged(false);
            Closing += OnClosing;

            // A missing file or one that fails to open falls back to the template made above.
            // SetDocument also clears the history and fills the panels for it.
            if (file == null || !File.Exists(file) || !OpenPath(file)) SetDocument(Doc, null);
        }

        // ------------------------------------------------------------------ body

        void BuildBody()
        {
            var p = Theme.Current;
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The story editor floats over the canvas in the same cell.
            var stage = new Grid { ClipToBounds = true };
            stage.Children.Add(Canvas);
            stage.Children.Add(_editor);
            grid.Children.Add(stage);

            var right = new Border
            {
                Width = 300,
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
            _props = new PropertiesCard(this);
            _pages = new PagesCard(this);
            _swatches = new SwatchesCard(this);
            _styles = new StylesCard(this);
            _layers = new LayersCard(this);
            _preflight = new PreflightCard(this);
            // This order is both the order on the panel and the order of the slide-in below.
            foreach (Card c in new Card[] { _props, _pages, _swatches, _styles, _layers, _preflight }) cards.Children.Add(c);
            // Closed cards are filled when they open, so what they show is never stale.
            _styles.Opened += () => _styles.Refresh();
            _layers.Opened += () => _layers.Refresh();
            _preflight.Opened += () => _preflight.Refresh();
            scroll.Content = cards;
            right.Child = scroll;
            Grid.SetColumn(right, 1);
            grid.Children.Add(right);

            Body = grid;
            Loaded += (s, e) =>
            {
                int k = 0;
                // k counts up per card, so the six cards start 70 ms apart, from 160 ms to 510 ms
                // after load.
                foreach (UIElement card in cards.Children) Anim.SlideIn(card, 26, 0, 320, 160 + 70 * k++);
            };
        }

        // ------------------------------------------------------------------ ribbon

        static readonly Tool[] ToolOrder = { Tool.Select, Tool.Text, Tool.Image, Tool.Rect, Tool.Ellipse, Tool.Line, Tool.Hand };

        static string ToolName(Tool t)
        {
            switch (t)
            {
                case Tool.Select: return "Select";
                case Tool.Text: return "Text frame";
                case Tool.Image: return "Image frame";
                case Tool.Rect: return "Rectangle";
                case Tool.Ellipse: return "Ellipse";
                case Tool.Line: return "Line";
                default: return "Hand";
            }
        }

        static string ToolGlyph(Tool t)
        {
            switch (t)
            {
                case Tool.Select: return "\uE8B0";
                case Tool.Text: return "\uE8D2";
                case Tool.Image: return "\uEB9F";
                case Tool.Rect: return "\uE739";
                case Tool.Ellipse: return "\uEA3A";
                case Tool.Line: return "\uE738";
                default: return "\uE7C9";
            }
        }

        void BuildRibbon()
        {
            var home = Ribbon.AddTab("Home");
            var gHist = home.AddGroup("History");
            gHist.AddLarge("\uE7A7", "Undo", "Undo (Ctrl+Z)", (s, e) => Undo());
            gHist.AddLarge("\uE7A6", "Redo", "Redo (Ctrl+Y)", (s, e) => Redo());
            var gTools = home.AddGroup("Tools");
            foreach (var tool in ToolOrder)
            {
                // A local per pass, so each button's handler keeps its own tool.
                var t = tool;
                _tools[t] = gTools.AddToggle(ToolGlyph(t), ToolName(t),
                    t == Tool.Hand ? "Pan the view (or hold Space)" : t == Tool.Select ? "Select, move, resize and rotate" : "Drag on a page to draw one",
                    (s, e) => SetTool(t));
            }
            var gEdit = home.AddGroup("Edit");
            gEdit.AddSmall("\uE8B3", "Select all", "Select everything on the page (Ctrl+A)", (s, e) => Canvas.SelectAll());
            gEdit.AddSmall("\uE74D", "Delete", "Delete the selection (Del)", (s, e) => DeleteSelection());
            var gFrame = home.AddGroup("Frame");
            gFrame.AddSmall("\uE70F", "Edit story", "Open the story editor (Enter)", (s, e) => { if (Single(ItemKind.Text) != null) OpenStoryEditor(Single(ItemKind.Text)); });
            gFrame.AddSmall("\uE71B", "Unthread", "Take the frame out of its thread", (s, e) => UnthreadSelected());
            gFrame.AddSmall("\uEB9F", "Place image…", "Choose a picture for the image frame", (s, e) => PlaceImage(Single(ItemKind.Image)));
            gFrame.AddSmall(null, "Fit frame to image", "Resize the frame to the image's proportions", (s, e) => FitFrameToImage());
            var gArr = home.AddGroup("Arrange");
            gArr.AddSmall("\uE8F1", "Group", "Group (Ctrl+G)", (s, e) => Group());
            gArr.AddSmall("\uE80A", "Ungroup", "Ungroup (Ctrl+Shift+G)", (s, e) => Ungroup());
            gArr.AddSmall("\uE70E", "Bring to front", "Ctrl+Shift+]", (s, e) => Arrange(2));
            gArr.AddSmall("\uE70E", "Bring forward", "Ctrl+]", (s, e) => Arrange(1));
            gArr.AddSmall("\uE70D", "Send backward", "Ctrl+[", (s, e) => Arrange(-1));
            gArr.AddSmall("\uE70D", "Send to back", "Ctrl+Shift+[", (s, e) => Arrange(-2));

            var pages = Ribbon.AddTab("Pages");
            SetRailGlyph(pages, "\uE7C3");
            var gPg = pages.AddGroup("Pages");
            gPg.AddLarge("\uE710", "Add page", "Add a page after the current one", (s, e) => AddPages(1));
            gPg.AddSmall(null, "Insert page before", "Add a page before the current one", (s, e) => InsertPagesAt(CurrentPage, 1));
            gPg.AddSmall("\uE8C8", "Duplicate page", "Copy the current page and its frames", (s, e) => DuplicatePage());
            gPg.AddSmall("\uE74D", "Delete page", "Delete the current page", (s, e) => DeletePage());
            var gM = pages.AddGroup("Masters");
            gM.AddSmall("\uE710", "New master", "Add a master and edit it", (s, e) => NewMaster());
            gM.AddSmall("\uE70F", "Edit page's master", "Edit the master of the current page", (s, e) =>
            {
                var m = Doc.FindMaster(Doc.Pages[CurrentPage].MasterId);
                if (m == null) Toast("This page has no master"); else EditMaster(m);
            });
            gM.AddSmall("\uE72B", "Back to pages", "Stop editing the master", (s, e) => EditMaster(null));
            gM.AddSmall(null, "Detach master items", "Copy the master's items onto the current page", (s, e) => DetachMaster());
            var gDoc = pages.AddGroup("Document");
            gDoc.AddSmall("\uE713", "Document setup…", "Page size, margins, columns and bleed", (s, e) => DocumentSetup());

            var view = Ribbon.AddTab("View");
            var gShow = view.AddGroup("Show");
            // Declared first so each handler can read the button it belongs to.
            ToggleButton guides = null, edges = null, threads = null, snap = null, preview = null;
            guides = gShow.AddToggle("\uE80A", "Guides", "Margins, columns and ruler guides", (s, e) => { Canvas.ShowGuides = guides.IsChecked == true; Canvas.RedrawAll(); });
            edges = gShow.AddToggle(null, "Frame edges", "Outline empty frames", (s, e) => { Canvas.ShowEdges = edges.IsChecked == true; Canvas.RedrawAll(); });
            threads = gShow.AddToggle(null, "Text threads", "Show how the selected story runs between frames", (s, e) => { Canvas.ShowThreads = threads.IsChecked == true; Canvas.DrawOverlay(); });
            snap = gShow.AddToggle(null, "Snap", "Snap to guides, margins and other items (hold Ctrl to skip)", (s, e) => Canvas.Snap = snap.IsChecked == true);
            preview = gShow.AddToggle("\uE890", "Preview", "Show the pages as they will print", (s, e) => { Canvas.Preview = preview.IsChecked == true; Canvas.RedrawAll(); });
            // The toggles start from the canvas's current flags rather than from their own
            // defaults.
            guides.IsChecked = Canvas.ShowGuides; edges.IsChecked = Canvas.ShowEdges;
            threads.IsChecked = Canvas.ShowThreads; snap.IsChecked = Canvas.Snap; preview.IsChecked = Canvas.Preview;
            var gZoom = view.AddGroup("Zoom");
            gZoom.AddRow(
                RibbonGroup.IconButton("\uE71F", "Zoom out (Ctrl+-)", (s, e) => Canvas.ZoomStep(-1)),
                RibbonGroup.IconButton("\uE8A3", "Zoom in (Ctrl+=)", (s, e) => Canvas.ZoomStep(1)));
            gZoom.AddSmall(null, "Fit page", "Ctrl+0", (s, e) => FitPage(false));
            gZoom.AddSmall(null, "Fit spread", "Ctrl+Alt+0", (s, e) => FitPage(true));
            gZoom.AddSmall(null, "Actual size (100%)", "Ctrl+1", (s, e) => Canvas.AnimateZoom(1, null));
            // Marks the button of the canvas's current tool.
            UpdateToolButtons();
        }

        /// <summary>Sets the glyph shown in a ribbon tab's header.</summary>
        static void SetRailGlyph(RibbonTab tab, string glyph)
        {
            var panel = tab.Header.Content as StackPanel;
            // Only a header whose first child is a TextBlock is changed; any other header keeps
            // its look.
            if (panel != null && panel.Children.Count > 0 && panel.Children[0] is TextBlock)
                ((TextBlock)panel.Children[0]).Text = glyph;
        }

        void UpdateToolButtons()
        {
            foreach (var kv in _tools) kv.Value.IsChecked = kv.Key == Canvas.Tool;
        }

        void FitPage(bool spread)
        {
            // -1 asks the canvas for the master being edited instead of a document page.
            Canvas.FitPage(EditingMaster != null ? -1 : CurrentPage, spread, true);
        }

        // ------------------------------------------------------------------ backstage

        void BuildBackstage()
        {
            BackstageItems.Add(new BackstageItem("\uE8A5", "New", () => NewBlank()));
            BackstageItems.Add(new BackstageItem("\uE8E5", "Open", () => OpenDialog()));
            BackstageItems.Add(new BackstageItem("\uE74E", "Save", () => Save()));
            BackstageItems.Add(new BackstageItem("\uE792", "Save As", () => SaveAs()));
            BackstageItems.Add(new BackstageItem("\uE91B", "Export PNG", () => ExportPng()));
            BackstageItems.Add(new BackstageItem("\uEDE1", "Export XPS", () => ExportXps()));
            BackstageItems.Add(new BackstageItem("\uE749", "Print", () => Print(false)));
            BackstageItems.Add(new BackstageItem("\uEA90", "Save as PDF", () => Print(true)));
            BackstageItems.Add(new BackstageItem("\uE711", "Close", () => Close()));
            BackstageHome = BuildHome;
        }

        UIElement BuildHome()
        {
            var p = Theme.Current;
            var root = new StackPanel();
            var head = Theme.Text("New from template", 16);
            head.FontWeight = FontWeights.SemiBold;
            head.Margin = new Thickness(0, 0, 0, 12);
            root.Children.Add(head);
            var row = new WrapPanel();
            row.Children.Add(TemplateCard("Blank", "Choose size, margins and columns", () => NewBlank()));
            for (int i = 0; i < Templates.Names.Length; i++)
            {
                string name = Templates.Names[i];
                row.Children.Add(TemplateCard(name, Templates.Blurbs[i], () =>
                {
                    if (!ConfirmDiscard(Save)) return;
                    SetDocument(Templates.Create(name), null);
                    Toast("Template “" + name + "”");
                }));
            }
            root.Children.Add(row);
            Anim.Stagger(row, 12, 260, 45, 120);
            // The backstage is hidden before the discard prompt, for the same reason as on the
            // template cards.
            root.Children.Add(Recent.Panel(AppKey, f => { HideBackstage(); if (ConfirmDiscard(Save)) OpenPath(f); }));
            return root;
        }

        Button TemplateCard(string name, string blurb, Action open)
        {
            var p = Theme.Current;
            var b = new Button { Width = 168, Padding = new Thickness(10), Margin = new Thickness(0, 0, 14, 14), BorderBrush = Theme.B(p.Border) };
            var sp = new StackPanel();
            var g = Theme.Icon("\uE710", 18);
            g.Foreground = Theme.B(p.SubText);
            sp.Children.Add(new Border { Width = 80, Height = 110, Child = g, BorderBrush = Theme.B(p.SubText), BorderThickness = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Center });
            var nm = Theme.Text(name, 13.5);
            nm.Margin = new Thickness(0, 8, 0, 0);
            sp.Children.Add(nm);
            var bl = Theme.Text(blurb, 11.5, Theme.B(p.SubText));
            bl.TextWrapping = TextWrapping.Wrap;
            sp.Children.Add(bl);
            b.Content = sp;
            // The backstage closes first, so a save prompt is not hidden behind it.
            b.Click += (s, e) => { HideBackstage(); open(); };
            Anim.HoverLift(b, 1.03);
            return b;
        }

        // ------------------------------------------------------------------ status

        void BuildStatus()
        {
            _stPage = AddStatus("");
            _stPos = AddStatus("");
            _stPos.MinWidth = 150;
            _stSel = AddStatus("");
            _stPreflight = AddStatus("", true);
            _stPreflight.Cursor = Cursors.Hand;
            _stPreflight.ToolTip = "Open Preflight";
            // A closed Preflight card is opened before it is scrolled to, so the click always
            // shows its list.
            _stPreflight.MouseLeftButtonUp += (s, e) => { if (!_preflight.IsOpen) _preflight.SetOpen(true); _preflight.BringIntoView(); };
            _stZoom = Theme.Text("100%", 12);
            _stZoom.Margin = new Thickness(6, 0, 6, 0);
            _stZoom.MinWidth = 40;
            _stZoom.TextAlignment = TextAlignment.Center;
            _stZoom.Cursor = Cursors.Hand;
            _stZoom.ToolTip = "Zoom presets";
            _stZoom.MouseLeftButtonUp += (s, e) =>
            {
                var items = new List<object>();
                foreach (double pct in new[] { 0.25, 0.5, 1, 2, 4 })
                {
                    double z = pct;
                    // A local per pass, so each menu item keeps its own zoom. 0.25 shows as "25%".
                    items.Add(Menus.Item(Math.Round(z * 100) + "%", () => Canvas.AnimateZoom(z, null)));
                }
                items.Add(new Separator());
                items.Add(Menus.Item("Fit page", () => FitPage(false)));
                items.Add(Menus.Item("Fit spread", () => FitPage(true)));
                Menus.Show(_stZoom, items.ToArray());
            };
            AddStatusElement(StatusButton("\uE738", "Zoom out", () => Canvas.ZoomStep(-1)), true);
            AddStatusElement(_stZoom, true);
            AddStatusElement(StatusButton("\uE710", "Zoom in", () => Canvas.ZoomStep(1)), true);
        }

        Button StatusButton(string glyph, string tip, Action a)
        {
            var b = new Button { Width = 24, Height = 20, Padding = new Thickness(0), ToolTip = tip, Focusable = false };
            b.Content = Theme.Icon(glyph, 10);
            b.Click += (s, e) => a();
            return b;
        }

        void UpdateStatus()
        {
            // Runs before BuildStatus has made the status texts; until then there is nothing to
            // update.
            if (_stZoom == null) return;
            _stZoom.Text = Math.Round(Canvas.Zoom * 100) + "%";
            // CurrentPage counts from 0 and is shown from 1.
            _stPage.Text = EditingMaster != null ? "Master " + EditingMaster.Label
                : "Page " + (CurrentPage + 1) + " of " + Doc.Pages.Count;
            var sel = Canvas.Selection;
            _stSel.Text = ToolName(Canvas.Tool) + (sel.Count == 0 ? "" : sel.Count == 1 ? "  ·  " + sel[0].DisplayName : "  ·  " + sel.Count + " items");
        }

        public void UpdatePreflightStatus(int count)
        {
            _stPreflight.Text = count == 0 ? "Preflight: no problems" : "Preflight: " + count + (count == 1 ? " problem" : " problems");
            _stPreflight.Foreground = count == 0 ? Theme.B(Theme.Current.SubText) : new SolidColorBrush(Color.FromRgb(0xE0, 0x5A, 0x4A));
        }

        // ------------------------------------------------------------------ keys

        bool InText()
        {
            var f = Keyboard.FocusedElement as DependencyObject;
            // These controls handle Ctrl+Z, Ctrl+A and similar keys themselves.
            return f is TextBoxBase || f is ComboBox || f is ComboBoxItem;
        }

        void BuildShortcuts()
        {
            Shortcut(Key.N, ModifierKeys.Control, () => ShowBackstage());
            Shortcut(Key.O, ModifierKeys.Control, () => OpenDialog());
            Shortcut(Key.S, ModifierKeys.Control, () => Save());
            Shortcut(Key.S, ModifierKeys.Control | ModifierKeys.Shift, () => SaveAs());
            Shortcut(Key.P, ModifierKeys.Control, () => Print(false));
            Shortcut(Key.E, ModifierKeys.Control | ModifierKeys.Shift, () => ExportPng());
            // Inside a text box these keys are left to the box itself.
            Shortcut(Key.Z, ModifierKeys.Control, () => { if (!InText()) Undo(); });
            Shortcut(Key.Y, ModifierKeys.Control, () => { if (!InText()) Redo(); });
            Shortcut(Key.Z, ModifierKeys.Control | ModifierKeys.Shift, () => { if (!InText()) Redo(); });
            Shortcut(Key.A, ModifierKeys.Control, () => { if (!InText()) Canvas.SelectAll(); });
            Shortcut(Key.G, ModifierKeys.Control, () => { if (!InText()) Group(); });
            Shortcut(Key.G, ModifierKeys.Control | ModifierKeys.Shift, () => { if (!InText()) Ungroup(); });
            Shortcut(Key.OemCloseBrackets, ModifierKeys.Control, () => Arrange(1));
            Shortcut(Key.OemOpenBrackets, ModifierKeys.Control, () => Arrange(-1));
            Shortcut(Key.OemCloseBrackets, ModifierKeys.Control | ModifierKeys.Shift, () => Arrange(2));
            Shortcut(Key.OemOpenBrackets, ModifierKeys.Control | ModifierKeys.Shift, () => Arrange(-2));
            Shortcut(Key.D0, ModifierKeys.Control, () => FitPage(false));
            Shortcut(Key.NumPad0, ModifierKeys.Control, () => FitPage(false));
            Shortcut(Key.D0, ModifierKeys.Control | ModifierKeys.Alt, () => FitPage(true));
            Shortcut(Key.D1, ModifierKeys.Control, () => Canvas.AnimateZoom(1, null));
            Shortcut(Key.OemPlus, ModifierKeys.Control, () => Canvas.ZoomStep(1));
            Shortcut(Key.Add, ModifierKeys.Control, () => Canvas.ZoomStep(1));
            Shortcut(Key.OemMinus, ModifierKeys.Control, () => Canvas.ZoomStep(-1));
            Shortcut(Key.Subtract, ModifierKeys.Control, () => Canvas.ZoomStep(-1));
        }

        void OnPreviewKey(object sender, KeyEventArgs e)
        {
            // The story editor, the fields and the backstage keep their own keys.
            if (e.Handled || BackstageOpen || InText() || Keyboard.FocusedElement is MenuItem) return;
            var mods = Keyboard.Modifiers;
            // Control combinations are left to the shortcuts bound in BuildShortcuts.
            if ((mods & ModifierKeys.Control) != 0) return;
            // Shift nudges ten points instead of one.
            double step = Units.ToPx((mods & ModifierKeys.Shift) != 0 ? 10 : 1, "pt");
            switch (e.Key)
            {
                case Key.Space:
                    // Auto-repeat while Space is held is ignored, so the hand is entered once per
                    // press.
                    if (!e.IsRepeat) Canvas.SpaceChanged(true);
                    break;
                case Key.Left: Canvas.Nudge(-step, 0); break;
                case Key.Right: Canvas.Nudge(step, 0); break;
                case Key.Up: Canvas.Nudge(0, -step); break;
                case Key.Down: Canvas.Nudge(0, step); break;
                case Key.Delete:
                case Key.Back:
                    DeleteSelection();
                    break;
                case Key.Escape:
                    // Escape closes the story editor first and reaches the canvas only when the
                    // editor is closed.
                    if (_editor.IsOpen) _editor.Close(); else Canvas.Escape();
                    break;
                case Key.Return:
                    var f = Single(ItemKind.Text);
                    // Returns without marking the key handled, so Enter goes on to the focused
                    // element when no single text frame is selected.
                    if (f == null) return;
                    OpenStoryEditor(f);
                    break;
                default:
                    // Keys not listed keep their normal route.
                    return;
            }
            e.Handled = true;
        }

        // ------------------------------------------------------------------ context menu

        public void ShowContextMenu(bool onItem)
        {
            var menu = new ContextMenu();
            Action<object> add = o => menu.Items.Add(o);
            var sel = Canvas.Selection;
            if (onItem && sel.Count > 0)
            {
                var text = Single(ItemKind.Text);
                var img = Single(ItemKind.Image);
                if (text != null)
                {
                    add(Menus.Item("\uE70F", "Edit story", () => OpenStoryEditor(text)));
                    add(Menus.Item("\uE71B", "Unthread", () => UnthreadSelected()));
                }
                if (img != null)
                {
                    add(Menus.Item("\uEB9F", "Place image…", () => PlaceImage(img)));
                    add(Menus.Item("Fit frame to image", () => FitFrameToImage()));
                }
                if (text != null || img != null) add(new Separator());
                var arr = Menus.Item("Arrange", (Action)null);
                arr.Items.Add(Menus.Item("Bring to front", () => Arrange(2)));
                arr.Items.Add(Menus.Item("Bring forward", () => Arrange(1)));
                arr.Items.Add(Menus.Item("Send backward", () => Arrange(-1)));
                arr.Items.Add(Menus.Item("Send to back", () => Arrange(-2)));
                add(arr);
                // Group is offered only for two or more items, matching the check in Group.
                if (sel.Count > 1) add(Menus.Item("\uE8F1", "Group", () => Group()));
                if (sel.Exists(i => i.Kind == ItemKind.Group)) add(Menus.Item("\uE80A", "Ungroup", () => Ungroup()));
                // Unlock is offered only when every selected item is locked. Either command sets
                // every item to the same state.
                bool locked = sel.TrueForAll(i => i.Locked);
                add(Menus.Item("\uE72E", locked ? "Unlock" : "Lock", () => Edit(i => i.Locked = !locked, false)));
                add(Menus.Item("Move to active layer", () => MoveSelectionToLayer()));
                add(new Separator());
                add(Menus.Item("\uE74D", "Delete", () => DeleteSelection()));
            }
            else
            {
                add(Menus.Item("\uE8B3", "Select all", () => Canvas.SelectAll()));
                add(new Separator());
                add(Menus.Item("\uE710", "Add page", () => AddPages(1)));
                add(Menus.Item("Fit page", () => FitPage(false)));
                add(Menus.Item("\uE713", "Document setup…", () => DocumentSetup()));
            }
            menu.PlacementTarget = Canvas;
            menu.Placement = PlacementMode.MousePoint;
            menu.IsOpen = true;
        }

        // ------------------------------------------------------------------ undo

        Snap Capture()
        {
            // The selection is kept as ids, because restoring builds new item objects from the
            // XML.
            var ids = new List<string>();
            foreach (var it in Canvas.Selection) ids.Add(it.Id);
            var ss = Canvas.SelSlot;
            return new Snap
            {
                Xml = LayFile.ToXml(Doc),
                MasterId = EditingMaster != null ? EditingMaster.Id : null,
                Page = CurrentPage,
                Layer = ActiveLayerId,
                SelPage = ss != null ? ss.Index : -1,
                SelMaster = ss != null && ss.Index < 0,
                Sel = ids
            };
        }

        public void BeginChange()
        {
            // Only the first Begin of an open change captures; nested calls join it, so the
            // snapshot is the state before the whole change.
            if (_pending == null) _pending = Capture();
        }

        public void EndChange(bool reflow)
        {
            if (_pending != null)
            {
                _undo.Add(_pending);
                // At most 100 steps are kept; the oldest is dropped.
                if (_undo.Count > 100) _undo.RemoveAt(0);
                // Any new change ends the redo chain.
                _redo.Clear();
                _pending = null;
            }
            // Passing false marks a change that skips Doc.Touch.
            if (reflow) Doc.Touch();
            // Runs even with no open change, so a cancelled nested edit still redraws and marks
            // the document changed.
            Redraw();
            Dirty = true;
            RefreshPanels();
        }

        public void CancelChange()
        {
            _pending = null;
        }

        /// <summary>Runs an edit that may be refused (a dialog cancelled) as one undo step. A change
        /// that was already open stays open when the edit is refused.</summary>
        bool Change(Func<bool> edit, bool reflow)
        {
            // Remembers whether a caller already opened the change, so a refusal here does not
            // drop that caller's snapshot.
            bool open = _pending != null;
            BeginChange();
            if (edit()) { EndChange(reflow); return true; }
            if (!open) CancelChange();
            return false;
        }

        public void Undo()
        {
            // The editor is committed first, so text still being typed is part of the state saved
            // for redo.
            CommitEditors();
            if (_undo.Count == 0) { Toast("Nothing to undo"); return; }
            // The present state goes onto the opposite list, so Undo and Redo can alternate
            // without loss.
            _redo.Add(Capture());
            var s = _undo[_undo.Count - 1];
            _undo.RemoveAt(_undo.Count - 1);
            Restore(s);
        }

        public void Redo()
        {
            CommitEditors();
            if (_redo.Count == 0) { Toast("Nothing to redo"); return; }
            _undo.Add(Capture());
            var s = _redo[_redo.Count - 1];
            _redo.RemoveAt(_redo.Count - 1);
            Restore(s);
        }

        void Restore(Snap s)
        {
            // An open change would describe the document being replaced, so it is dropped.
            _pending = null;
            // The outgoing document's images are collected before it is replaced, so later
            // snapshots can still resolve them.
            foreach (var kv in Doc.Images) _images[kv.Key] = kv.Value;
            Doc = LayFile.FromXml(s.Xml, _images);
            Lay = new DocLayout(Doc);
            EditingMaster = Doc.FindMaster(s.MasterId);
            // The page is clamped into the restored document.
            _currentPage = Math.Max(0, Math.Min(Doc.Pages.Count - 1, s.Page));
            ActiveLayerId = s.Layer;
            // The snapshot's layer may not exist in it; CheckLayer then clears the active layer.
            CheckLayer();
            Canvas.CancelLink();
            Canvas.Rebuild();
            Canvas.Reselect(s.SelPage, s.SelMaster, s.Sel);
            _editor.Reload();
            // An undo back to the saved state still counts as a change.
            Dirty = true;
            RefreshPanels();
        }

        // ------------------------------------------------------------------ refresh

        /// <summary>The canvas slots follow the pages shown; a change of pages, order or sides
        /// needs a rebuild, anything else a redraw.</summary>
        void Redraw()
        {
            var want = new List<Page>();
            // A master shows its left page only in a facing document, then its right page.
            if (EditingMaster != null) { if (Doc.Facing) want.Add(EditingMaster.Left); want.Add(EditingMaster.Right); }
            else want.AddRange(Doc.Pages);
            bool same = want.Count == Canvas.Slots.Count;
            for (int i = 0; same && i < want.Count; i++)
                same = Canvas.Slots[i].Page == want[i] && (EditingMaster != null || Canvas.Slots[i].Right == Doc.IsRightPage(i));
            if (same) Canvas.RedrawAll(); else Canvas.Rebuild();
        }

        void RefreshPanels()
        {
            _props.Refresh();
            _pages.Later();
            _swatches.Refresh();
            _styles.Refresh();
            _layers.Refresh();
            _preflight.Refresh();
            UpdateStatus();
        }

        public void LiveProperties()
        {
            _props.Sync();
            UpdateStatus();
        }

        public void StoryLive()
        {
            Doc.Touch();
            Canvas.RedrawAll();
            Dirty = true;
            _pages.Later();
        }

        public void CommitEditors()
        {
            _editor.Close();
        }

        // ------------------------------------------------------------------ state

        public int CurrentPage
        {
            get { return _currentPage; }
            set
            {
                if (_currentPage == value) return;
                _currentPage = value;
                // During construction the cards do not exist yet; the value is stored and nothing
                // is refreshed.
                if (_pages == null) return;
                _pages.Later();
                _props.Refresh();
                Canvas.UpdateRulers();
                UpdateStatus();
            }
        }

        void CheckLayer()
        {
            var l = Doc.FindLayer(ActiveLayerId);
            ActiveLayerId = l != null ? l.Id : null;
        }

        public void SetTool(Tool t)
        {
            Canvas.SetTool(t);
            UpdateToolButtons();
            UpdateStatus();
        }

        Item Single(ItemKind kind)
        {
            var sel = Canvas.Selection;
            // Null unless exactly one item is selected and it is of this kind; two text frames
            // give null.
            return sel.Count == 1 && sel[0].Kind == kind ? sel[0] : null;
        }

        // ------------------------------------------------------------------ items

        public void Edit(Action<Item> change, bool reflow)
        {
            // With nothing selected no undo step is made.
            if (Canvas.Selection.Count == 0) return;
            BeginChange();
            foreach (var it in Canvas.Selection) change(it);
            EndChange(reflow);
        }

        public void SetBounds(double? x, double? y, double? w, double? h)
        {
            var sel = Canvas.Selection;
            if (sel.Count == 0) return;
            // If any selected item is locked, nothing changes. The properties card is synced so it
            // follows the unchanged items.
            if (sel.Exists(i => i.Locked)) { Toast("Locked"); _props.Sync(); return; }
            BeginChange();
            if (sel.Count == 1 && sel[0].Kind != ItemKind.Group)
            {
                var it = sel[0];
                if (x != null) it.X = x.Value;
                if (y != null) it.Y = y.Value;
                // A negative width or height is stored as 0.
                if (w != null) it.W = Math.Max(0, w.Value);
                if (h != null) it.H = Math.Max(0, h.Value);
            }
            else
            {
                // Groups and several items are mapped from their shared bounds into the new ones.
                Rect b = Canvas.SelectionBounds();
                // The new bounds are at least 1 wide and high, so they never collapse. Bounds
                // (10,10,100,50) with w = 200 give (10,10,200,50).
                var nb = new Rect(x ?? b.X, y ?? b.Y, Math.Max(1, w ?? b.Width), Math.Max(1, h ?? b.Height));
                foreach (var it in sel) Ops.MapRect(it, b, nb);
            }
            EndChange(true);
        }

        public void SetRotation(double deg)
        {
            var sel = Canvas.Selection;
            if (sel.Count == 0) return;
            if (sel.Exists(i => i.Locked)) { Toast("Locked"); _props.Sync(); return; }
            Edit(it => it.Rotation = Ops.Norm(deg), true);
        }

        void DeleteSelection()
        {
            // A copy, since ClearSelection empties the live selection before the items are
            // removed.
            var sel = new List<Item>(Canvas.Selection);
            if (sel.Count == 0) return;
            // The frame in the story editor may be one of those deleted, so the editor is
            // committed and closed first.
            CommitEditors();
            BeginChange();
            Canvas.ClearSelection();
            foreach (var it in sel) Doc.RemoveItem(it);
            EndChange(true);
        }

        void Group()
        {
            var s = Canvas.SelSlot;
            if (s == null || Canvas.Selection.Count < 2) { Toast("Select two or more items to group"); return; }
            // Same rule as Change: a change that was already open stays open when grouping is
            // refused.
            bool open = _pending != null;
            BeginChange();
            var g = Ops.Group(Doc, s.Page, Canvas.Selection);
            // Ops.Group returns null when the items are not all on one page.
            if (g == null) { if (!open) CancelChange(); Toast("Only items of one page can be grouped"); return; }
            EndChange(true);
            // The new group is selected after the change is recorded.
            Canvas.Select(s, new[] { g }, false);
        }

        void Ungroup()
        {
            var s = Canvas.SelSlot;
            if (s == null) return;
            // Only groups at the top level of the slot's page are taken; the others in the
            // selection are left as they are.
            var groups = Canvas.Selection.FindAll(i => i.Kind == ItemKind.Group && s.Page.Items.Contains(i));
            if (groups.Count == 0) return;
            BeginChange();
            var kids = new List<Item>();
            foreach (var g in groups) kids.AddRange(Ops.Ungroup(Doc, s.Page, g));
            EndChange(true);
            Canvas.Select(s, kids, false);
        }

        /// <summary>2 to the front, 1 forward, -1 backward, -2 to the back, within the page.</summary>
        void Arrange(int how)
        {
            var s = Canvas.SelSlot;
            if (s == null) return;
            var items = s.Page.Items;
            // The picked items are kept in page order, so their order among themselves survives
            // the move.
            var picked = items.FindAll(i => Canvas.Selection.Contains(i));
            if (picked.Count == 0) return;
            BeginChange();
            // The end of the list is the front. With [A,B,C,D] and B, D picked, front gives
            // [A,C,B,D] and back gives [B,D,A,C].
            if (how == 2 || how == -2)
            {
                foreach (var it in picked) items.Remove(it);
                if (how == 2) items.AddRange(picked); else items.InsertRange(0, picked);
            }
            else if (how == 1)
            {
                // Walking from the top down moves each picked item up past one unpicked neighbour
                // at most once. With B, C picked, [A,B,C,D] becomes [A,D,B,C]. An item already on
                // top stays there.
                for (int i = items.Count - 2; i >= 0; i--)
                    if (picked.Contains(items[i]) && !picked.Contains(items[i + 1])) { var t = items[i]; items[i] = items[i + 1]; items[i + 1] = t; }
            }
            else
            {
                // The mirror of the forward pass, walking from the bottom up.
                for (int i = 1; i < items.Count; i++)
                    if (picked.Contains(items[i]) && !picked.Contains(items[i - 1])) { var t = items[i]; items[i] = items[i - 1]; items[i - 1] = t; }
            }
            EndChange(true);
        }

        public void OpenStoryEditor(Item frame)
        {
            if (frame == null || frame.Kind != ItemKind.Text) return;
            _editor.Open(frame);
        }

        public void PlaceImage(Item frame)
        {
            if (frame == null || frame.Kind != ItemKind.Image) { Toast("Select an image frame first"); return; }
            var f = Dialogs.OpenFile("Pictures (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff)|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff");
            if (f == null) return;
            byte[] data;
            // The file is read before the change is opened, so a read error leaves no undo step.
            try { data = File.ReadAllBytes(f); }
            catch (Exception ex) { MessageBox.Show(this, "Could not read " + Path.GetFileName(f) + ":\n\n" + ex.Message, AppName); return; }
            Change(() =>
            {
                var a = Doc.AddImage(data, Path.GetExtension(f), f);
                // An asset that could not be decoded is taken out of Doc.Images again, and false
                // cancels the change.
                if (a.Missing) { Doc.Images.Remove(a.Id); Toast("That picture could not be read"); return false; }
                frame.ImageId = a.Id;
                return true;
            }, true);
        }

        public void FitFrameToImage()
        {
            var it = Single(ItemKind.Image);
            var a = it != null ? Doc.GetImage(it.ImageId) : null;
            // A width of 0 would divide by zero below.
            if (a == null || a.Missing || a.PixelW == 0) { Toast("Place an image in the frame first"); return; }
            // The width stays and the height follows the image: 400×300 pixels in a frame 120 wide
            // gives a height of 90.
            Edit(i => i.H = i.W * a.PixelH / a.PixelW, true);
        }

        public void UnthreadSelected()
        {
            var frames = Canvas.Selection.FindAll(i => i.Kind == ItemKind.Text);
            if (frames.Count == 0) return;
            CommitEditors();
            BeginChange();
            foreach (var f in frames) Ops.Unthread(Doc, f);
            EndChange(true);
        }

        public void DocumentSetup()
        {
            CommitEditors();
            // DocumentSetup gives null when cancelled.
            if (!Change(() => LayDialogs.DocumentSetup(this, Doc, false) != null, true)) return;
            // A new page size keeps the same page objects, so Redraw in EndChange would only
            // redraw; the slots are rebuilt here.
            Canvas.Rebuild();
            FitPage(false);
        }

        public void GoToIssue(Issue i)
        {
            // A negative PageIndex means the issue is on a master page.
            if (i.PageIndex >= 0) GoToPage(i.PageIndex, false);
            else
            {
                var m = Doc.MasterOf(i.Page);
                if (m != null && m != EditingMaster) EditMaster(m);
            }
            var s = Canvas.SlotOf(i.Page);
            if (s != null) Canvas.Select(s, new[] { i.Item }, true);
        }

        // ------------------------------------------------------------------ pages

        public void AddPages(int n)
        {
            InsertPagesAt(CurrentPage + 1, n);
        }

        public void InsertPagesAt(int at, int n)
        {
            // New pages take the master of the page they follow.
            var near = Doc.Pages[Math.Max(0, Math.Min(Doc.Pages.Count - 1, at - 1))];
            BeginChange();
            Ops.InsertPages(Doc, at, n, near.MasterId);
            EndChange(true);
            GoToPage(at, false);
        }

        public void DuplicatePage()
        {
            CommitEditors();
            BeginChange();
            Ops.DuplicatePage(Doc, Lay, CurrentPage);
            EndChange(true);
            // The copy lands right after the current page.
            GoToPage(CurrentPage + 1, false);
        }

        public void DeletePage()
        {
            if (Doc.Pages.Count <= 1) { Toast("A document keeps at least one page"); return; }
            CommitEditors();
            BeginChange();
            Canvas.ClearSelection();
            Ops.DeletePage(Doc, CurrentPage);
            // Set on the field before EndChange, so the redraw and panels see a valid page;
            // deleting the last page moves to the new last one.
            _currentPage = Math.Min(CurrentPage, Doc.Pages.Count - 1);
            EndChange(true);
        }

        public void MovePage(int from, int to)
        {
            BeginChange();
            Ops.MovePage(Doc, from, to);
            EndChange(true);
            GoToPage(to, false);
        }

        public void GoToPage(int index, bool fit)
        {
            // Going to a page ends master editing.
            if (EditingMaster != null) EditMaster(null);
            index = Math.Max(0, Math.Min(Doc.Pages.Count - 1, index));
            if (fit) Canvas.FitPage(index, false, true); else Canvas.ScrollToPage(index);
            // The scroll is laid out now, so the page in view that it reports gives way to the
            // page asked for.
            Canvas.UpdateLayout();
            CurrentPage = index;
            Canvas.UpdateRulers();
            _props.Refresh();
            UpdateStatus();
        }

        // ------------------------------------------------------------------ masters

        public void NewMaster()
        {
            CommitEditors();
            BeginChange();
            var m = Doc.AddMaster(Ops.NextMasterPrefix(Doc), "Master");
            EndChange(false);
            EditMaster(m);
        }

        public void EditMaster(Master m)
        {
            CommitEditors();
            Canvas.CancelLink();
            Canvas.ClearSelection();
            EditingMaster = m;
            Canvas.Rebuild();
            // A master is fitted as a spread only in a facing document.
            Canvas.FitPage(m != null ? -1 : CurrentPage, m != null && Doc.Facing, true);
            _pages.Later();
            _props.Refresh();
            UpdateStatus();
        }

        public void ApplyMasterToCurrent(Master m)
        {
            BeginChange();
            // Null takes the master off the page.
            Doc.Pages[CurrentPage].MasterId = m != null ? m.Id : null;
            EndChange(true);
        }

        public void ApplyMasterToAll(Master m)
        {
            BeginChange();
            foreach (var p in Doc.Pages) p.MasterId = m.Id;
            EndChange(true);
        }

        public void RenameMaster(Master m)
        {
            var r = Dialogs.Form(this, "Rename master", new[] { "Prefix", "Name" }, new[] { m.Prefix, m.Name });
            if (r == null) return;
            string prefix = r[0].Trim(), name = r[1].Trim();
            if (prefix.Length == 0 || name.Length == 0) { Toast("A master needs a prefix and a name"); return; }
            // Prefixes must differ between masters; names may repeat.
            if (Doc.Masters.Exists(o => o != m && o.Prefix == prefix)) { Toast("Another master uses the prefix " + prefix); return; }
            BeginChange();
            m.Prefix = prefix;
            m.Name = name;
            EndChange(false);
        }

        public void DuplicateMaster(Master m)
        {
            CommitEditors();
            BeginChange();
            Ops.DuplicateMaster(Doc, Lay, m);
            EndChange(true);
        }

        public void DeleteMaster(Master m)
        {
            CommitEditors();
            BeginChange();
            bool editing = EditingMaster == m;
            // Master editing ends before the master is deleted, so the rebuild does not show a
            // master that is gone.
            if (editing) { Canvas.ClearSelection(); EditingMaster = null; }
            Ops.DeleteMaster(Doc, m);
            EndChange(true);
            // The view was on the deleted master and now shows pages again.
            if (editing) FitPage(false);
        }

        public void DetachMaster()
        {
            if (Doc.MasterPageFor(CurrentPage) == null) { Toast("This page has no master"); return; }
            CommitEditors();
            BeginChange();
            Ops.DetachMaster(Doc, Lay, CurrentPage);
            EndChange(true);
        }

        // ------------------------------------------------------------------ swatches

        public void NewSwatch()
        {
            Color? c = Dialogs.PickColor(this, "New swatch", Theme.Current.Accent);
            if (c == null) return;
            // The suggested name can collide with an existing one; that case is refused below.
            string name = Dialogs.Prompt(this, "New swatch", "Name", "Swatch " + (Doc.Swatches.Count + 1));
            if (name == null || name.Trim().Length == 0) return;
            name = name.Trim();
            if (Doc.FindSwatch(name) != null) { Toast("There is already a swatch called " + name); return; }
            BeginChange();
            Doc.Swatches.Add(new Swatch { Name = name, Color = c.Value });
            EndChange(false);
        }

        public void EditSwatch(Swatch s)
        {
            Color? c = Dialogs.PickColor(this, "Swatch " + s.Name, s.Color);
            if (c == null) return;
            string name = s.Name;
            // Brand swatches keep their name; only the colour changes.
            if (!s.Brand)
            {
                name = Dialogs.Prompt(this, "Swatch", "Name", s.Name);
                if (name == null) return;
                name = name.Trim();
                // A name left empty keeps the old one.
                if (name.Length == 0) name = s.Name;
                if (name != s.Name && Doc.FindSwatch(name) != null) { Toast("There is already a swatch called " + name); return; }
            }
            BeginChange();
            // Items and styles refer to a swatch by "sw:" plus its name, so a rename rewrites
            // those references. "sw:Red" becomes "sw:Crimson".
            if (name != s.Name) Recolor("sw:" + s.Name, "sw:" + name);
            s.Name = name;
            s.Color = c.Value;
            EndChange(true);
            // Reloaded so an open story shows the new colour.
            _editor.Reload();
        }

        public void DeleteSwatch(Swatch s)
        {
            if (s.Brand) return;
            BeginChange();
            // References become the swatch's own colour as hex, so the items keep their look.
            Recolor("sw:" + s.Name, Theme.Hex(s.Color));
            Doc.Swatches.Remove(s);
            EndChange(true);
        }

        void Recolor(string from, string to)
        {
            // Masters are included, and only exact matches of the reference are rewritten.
            foreach (var p in Doc.AllPagesAndMasters())
                foreach (var it in LayDoc.Walk(p.Items))
                {
                    if (it.Fill == from) it.Fill = to;
                    if (it.Stroke == from) it.Stroke = to;
                }
            foreach (var ps in Doc.ParaStyles) if (ps.Color == from) ps.Color = to;
            foreach (var cs in Doc.CharStyles) if (cs.Color == from) cs.Color = to;
        }

        public void ApplySwatch(string cref, bool stroke)
        {
            if (Canvas.Selection.Count == 0) { Toast("Select an item to colour it"); return; }
            Edit(it => { if (stroke) it.Stroke = cref; else it.Fill = cref; }, false);
        }

        public void CustomColor(bool stroke)
        {
            if (Canvas.Selection.Count == 0) { Toast("Select an item to colour it"); return; }
            var first = Canvas.Selection[0];
            // The picker starts from the first selected item's colour, or black if that does not
            // resolve.
            Color cur = Doc.ColorOr(stroke ? first.Stroke : first.Fill, Colors.Black);
            Func<Color?> result;
            ColorPicker.Create(this, stroke ? "Stroke colour" : "Fill colour", cur, out result).ShowDialog();
            // Null when the dialog was cancelled.
            var c = result();
            // The choice is applied as a plain hex colour, not as a swatch.
            if (c != null) ApplySwatch(Theme.Hex(c.Value), stroke);
        }

        // ------------------------------------------------------------------ styles

        /// <summary>A double-click reaches the edit commands twice; the second call, for the same
        /// style while its dialog is open or right after it closed, is dropped.</summary>
        bool EditedJustNow(object style)
        {
            // TickCount is in milliseconds. The unchecked subtraction still gives the right
            // interval after TickCount wraps to a negative value.
            bool again = ReferenceEquals(style, _styleEdited) && Environment.TickCount - _styleEditedAt < 500;
            _styleEdited = style;
            _styleEditedAt = Environment.TickCount;
            return again;
        }

        void StyleEditDone(object style)
        {
            // The 500 ms window restarts when the dialog closes, so the second click of a
            // double-click, handled only after the modal dialog, is dropped.
            _styleEdited = style;
            _styleEditedAt = Environment.TickCount;
            _editor.Reload();
        }

        string UniqueStyleName(string stem)
        {
            string name = stem;
            // Names go "New style", "New style 2", "New style 3"; only paragraph styles are
            // checked.
            for (int n = 2; Doc.ParaStyles.Exists(s => s.Name == name); n++) name = stem + " " + n;
            return name;
        }

        public void NewParaStyle()
        {
            var s = Doc.PStyle("Body").Clone();
            s.Name = UniqueStyleName("New style");
            bool made = Change(() =>
            {
                // The style is added only when the dialog is accepted.
                if (!LayDialogs.EditParaStyle(this, Doc, s, true)) return false;
                Doc.ParaStyles.Add(s);
                return true;
            }, true);
            if (made && !_styles.IsOpen) _styles.SetOpen(true);
        }

        public void EditParaStyle(ParaStyle s)
        {
            if (EditedJustNow(s)) return;
            Change(() => LayDialogs.EditParaStyle(this, Doc, s, false), true);
            StyleEditDone(s);
        }

        public void DuplicateParaStyle(ParaStyle s)
        {
            var c = s.Clone();
            c.Name = UniqueStyleName(s.Name + " copy");
            BeginChange();
            // The copy is placed right after the original.
            Doc.ParaStyles.Insert(Doc.ParaStyles.IndexOf(s) + 1, c);
            EndChange(false);
        }

        public void DeleteParaStyle(ParaStyle s)
        {
            if (Doc.ParaStyles.Count <= 1) { Toast("A document keeps at least one paragraph style"); return; }
            // Paragraphs of a deleted style fall back to Body through LayDoc.PStyle.
            BeginChange();
            Doc.ParaStyles.Remove(s);
            EndChange(true);
            _editor.Reload();
        }

        public void ApplyParaStyle(string name)
        {
            // With the editor open, the style goes to the editor and its cursor paragraph.
            if (_editor.IsOpen) { _editor.ApplyParaStyle(name); return; }
            var frames = Canvas.Selection.FindAll(i => i.Kind == ItemKind.Text);
            if (frames.Count == 0) { Toast("Select a text frame, or place the cursor in the story editor"); return; }
            // Without the editor the style goes to every paragraph of the selected frames' stories.
            BeginChange();
            foreach (var f in frames)
            {
                var story = Doc.GetStory(f.StoryId);
                if (story != null) foreach (var p in story.Paras) p.Style = name;
            }
            EndChange(true);
        }

        public void EditCharStyle(CharStyle s)
        {
            if (EditedJustNow(s)) return;
            Change(() => LayDialogs.EditCharStyle(this, Doc, s), true);
            StyleEditDone(s);
        }

        public void ApplyCharStyle(string name)
        {
            if (!_editor.IsOpen) { Toast("Select text in the story editor to apply a character style"); return; }
            _editor.ToggleCharStyle(name);
        }

        // ------------------------------------------------------------------ layers

        public void NewLayer()
        {
            BeginChange();
            // The new layer becomes the active one.
            var l = new Layer { Id = Doc.NewId("l"), Name = "Layer " + (Doc.Layers.Count + 1) };
            Doc.Layers.Add(l);
            ActiveLayerId = l.Id;
            EndChange(false);
            if (!_layers.IsOpen) _layers.SetOpen(true);
        }

        public void DeleteLayer()
        {
            if (Doc.Layers.Count <= 1) { Toast("A document keeps at least one layer"); return; }
            int i = Doc.LayerIndex(ActiveLayerId);
            var gone = Doc.Layers[i];
            // The items go to the layer below, or above when the bottom layer is deleted.
            var to = Doc.Layers[i > 0 ? i - 1 : i + 1];
            CommitEditors();
            BeginChange();
            foreach (var p in Doc.AllPagesAndMasters())
                foreach (var it in LayDoc.Walk(p.Items))
                    if (it.LayerId == gone.Id) it.LayerId = to.Id;
            Doc.Layers.Remove(gone);
            ActiveLayerId = to.Id;
            EndChange(true);
        }

        public void MoveSelectionToLayer()
        {
            if (Canvas.Selection.Count == 0) { Toast("Select the items to move"); return; }
            Edit(it => it.LayerId = ActiveLayerId, true);
        }

        public void SetActiveLayer(string id)
        {
            ActiveLayerId = id;
            _layers.Refresh();
        }

        public void RenameLayer(Layer l)
        {
            string name = Dialogs.Prompt(this, "Rename layer", "Name", l.Name);
            if (name == null || name.Trim().Length == 0) return;
            BeginChange();
            l.Name = name.Trim();
            EndChange(false);
        }

        /// <summary>The panel lists the top layer first, so -1 (up) moves a layer towards the end
        /// of Doc.Layers.</summary>
        public void MoveLayer(int dir)
        {
            // Layer 2 moved up (dir -1) swaps with layer 3. Past either end nothing changes and no
            // undo step is made.
            int i = Doc.LayerIndex(ActiveLayerId), j = i - dir;
            if (j < 0 || j >= Doc.Layers.Count) return;
            BeginChange();
            var l = Doc.Layers[i];
            Doc.Layers[i] = Doc.Layers[j];
            Doc.Layers[j] = l;
            EndChange(true);
        }

        public void ToggleLayer(Layer l, bool visibility)
        {
            BeginChange();
            // visibility chooses the flag: true toggles Visible, false toggles Locked.
            if (visibility) l.Visible = !l.Visible; else l.Locked = !l.Locked;
            // Items that can no longer be picked leave the selection.
            if (!l.Visible || l.Locked)
            {
                var keep = Canvas.Selection.FindAll(i => i.LayerId != l.Id);
                if (keep.Count != Canvas.Selection.Count) Canvas.Select(Canvas.SelSlot, keep, false);
            }
            EndChange(true);
        }

        // ------------------------------------------------------------------ files

        string BaseName
        {
            get { return _path == null ? "Layout" : Path.GetFileNameWithoutExtension(_path); }
        }

        void SetDocument(LayDoc d, string path)
        {
            CommitEditors();
            Canvas.CancelLink();
            Doc = d;
            Lay = new DocLayout(d);
            // The history is cleared below, so images seen in the old document are no longer
            // needed.
            _images.Clear();
            _path = path;
            _undo.Clear();
            _redo.Clear();
            _pending = null;
            EditingMaster = null;
            _currentPage = 0;
            ActiveLayerId = d.Layers.Count > 0 ? d.Layers[0].Id : null;
            Canvas.Selection.Clear();
            Canvas.SelSlot = null;
            Canvas.Rebuild();
            // Before load the canvas has no size; the Loaded handler does the first fit then.
            if (Canvas.IsLoaded) FitPage(false);
            SetTool(Tool.Select);
            DocumentName = path == null ? "Untitled" : Path.GetFileName(path);
            Dirty = false;
            _pages.Refresh();
            RefreshPanels();
        }

        void NewBlank()
        {
            if (!ConfirmDiscard(Save)) return;
            // No document and true open the setup for a new document; null means cancelled.
            var d = LayDialogs.DocumentSetup(this, null, true);
            if (d != null) SetDocument(d, null);
        }

        void OpenDialog()
        {
            if (!ConfirmDiscard(Save)) return;
            var f = Dialogs.OpenFile(Filter);
            if (f != null) OpenPath(f);
        }

        public bool OpenPath(string path)
        {
            try
            {
                // If Load throws, the current document stays as it was.
                SetDocument(LayFile.Load(path), path);
                // Only a file that opened is added to the recent list.
                Recent.Add(AppKey, path);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not open " + Path.GetFileName(path) + ":\n\n" + ex.Message,
                    AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        bool Save()
        {
            CommitEditors();
            // With no path this becomes Save As. A cancelled dialog returns false, so a discard
            // prompt relying on it does not go ahead.
            return _path == null ? SaveAs() : SaveTo(_path);
        }

        bool SaveAs()
        {
            CommitEditors();
            var f = Dialogs.SaveFile(Filter, BaseName + ".cwlay");
            return f != null && SaveTo(f);
        }

        bool SaveTo(string path)
        {
            try
            {
                // The first page travels in the file as its thumbnail.
                byte[] thumb = Renderer.PngBytes(Renderer.RenderPage(Lay, 0, 36, false));
                LayFile.Save(Doc, path, thumb);
                // Path, name and the saved state change only after a successful write.
                _path = path;
                DocumentName = Path.GetFileName(path);
                Dirty = false;
                Recent.Add(AppKey, path);
                Toast("Saved " + Path.GetFileName(path));
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not save:\n\n" + ex.Message, AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        void ExportPng()
        {
            CommitEditors();
            var o = LayDialogs.PngOptions(this, Doc.Pages.Count, CurrentPage);
            if (o == null) return;
            var f = Dialogs.SaveFile("PNG image (*.png)|*.png", BaseName + ".png");
            if (f == null) return;
            try
            {
                // o[1] == 1 limits the export to the current page; otherwise null is passed for
                // the pages.
                var pages = o[1] == 1 ? new List<int> { CurrentPage } : null;
                var files = Exporter.ExportPngs(Lay, Path.GetDirectoryName(f), Path.GetFileNameWithoutExtension(f), o[0], o[2] == 1, pages);
                Toast("Exported " + files.Count + (files.Count == 1 ? " page" : " pages"));
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, AppName); }
        }

        void ExportXps()
        {
            CommitEditors();
            if (!Exporter.XpsAvailable) { MessageBox.Show(this, "XPS export is not available on this PC.", AppName); return; }
            bool? marks = LayDialogs.PrintOptions(this, "Export XPS", false);
            if (marks == null) return;
            var f = Dialogs.SaveFile("XPS document (*.xps)|*.xps", BaseName + ".xps");
            if (f == null) return;
            try { Exporter.ExportXps(Lay, f, marks.Value, BaseName); Toast("Exported " + Path.GetFileName(f)); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, AppName); }
        }

        void Print(bool pdf)
        {
            CommitEditors();
            bool? marks = LayDialogs.PrintOptions(this, pdf ? "Save as PDF" : "Print", pdf);
            if (marks == null) return;
            // The toast appears only when Exporter.Print returns true.
            try { if (Exporter.Print(this, Lay, marks.Value, pdf, BaseName)) Toast(pdf ? "Sent to Microsoft Print to PDF" : "Sent to the printer"); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, AppName); }
        }

        void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Committed before the prompt, so text still in the story editor counts as unsaved.
            CommitEditors();
            if (!ConfirmDiscard(Save)) e.Cancel = true;
        }

        // ------------------------------------------------------------------ test hooks

        /// <summary>One scripted step for --ui. The window is then saved as a picture beside the
        /// file, named after the hook. With arg "async" the step is queued, so a dialog it opens
        /// is shown in the picture instead of holding it up.</summary>
        public void RunHook(string hook, string arg)
        {
            Action step = () =>
            {
                switch (hook)
                {
                    case "backstage": ShowBackstage(); break;
                    case "story":
                        var slot = Canvas.CurrentSlot();
                        var f = slot == null ? null : slot.Page.Items.Find(i => i.Kind == ItemKind.Text);
                        if (f == null) break;
                        Canvas.Select(slot, new[] { f }, false);
                        OpenStoryEditor(f);
                        // An argument replaces the story's text.
                        if (arg.Length > 0 && arg != "async") _editor.SetText(arg);
                        break;
                    case "select": Canvas.SelectAll(); break;
                    case "page": int n; if (int.TryParse(arg, out n)) GoToPage(n - 1, true); break;
                    case "master": if (Doc.Masters.Count > 0) EditMaster(Doc.Masters[0]); break;
                    case "preview": Canvas.Preview = true; Canvas.RedrawAll(); break;
                    case "styles": _styles.SetOpen(true); break;
                    case "layers": _layers.SetOpen(true); break;
                    case "preflight": _preflight.SetOpen(true); _preflight.BringIntoView(); break;
                    case "setup": DocumentSetup(); break;
                    case "export": ExportPng(); break;
                    case "print": Print(false); break;
                }
            };
            // Background priority runs the step after pending layout and input work.
            if (arg == "async") Dispatcher.BeginInvoke(DispatcherPriority.Background, step); else step();
            // The picture waits for the window's fade-in and the cards' slide-ins (up to 830 ms
            // from load) and for the step's own fade to end.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.2) };
            // Stopped first, so each hook takes one picture.
            timer.Tick += delegate { timer.Stop(); Screenshot(hook); };
            timer.Start();
        }

        void Screenshot(string hook)
        {
            // The newest visible window is the one the step left on top, a dialog or this window.
            Window top = this;
            foreach (Window w in Application.Current.Windows) if (w.IsVisible) top = w;
            var content = top.Content as FrameworkElement;
            // A window not laid out yet gives no picture.
            if (content == null || content.ActualWidth < 1) return;
            var bmp = new RenderTargetBitmap((int)Math.Ceiling(content.ActualWidth), (int)Math.Ceiling(content.ActualHeight), 96, 96, PixelFormats.Pbgra32);
            bmp.Render(content);
            string full = Path.GetFullPath(_uiFile);
            // The picture goes beside the --ui file: "demo.cwlay" with hook "story" gives
            // "demo-story.png".
            Renderer.SavePng(bmp, Path.Combine(Path.GetDirectoryName(full), Path.GetFileNameWithoutExtension(full) + "-" + hook + ".png"));
        }
    }
}
