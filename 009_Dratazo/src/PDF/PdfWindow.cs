/*
 * Builds and runs the PDF window. The constructor creates the viewer, side panel and organiser,
 * then builds the body, ribbon, backstage, status bar and shortcuts, and hooks up the viewer's
 * events. Before each edit the viewer raises BeforeChange, which snapshots the whole document onto
 * the undo list. After it, Changed marks the window dirty and restarts a 150 ms timer whose tick
 * rebuilds the comments list, the status line and any thumbnails whose mark count changed. Page
 * operations and undo/redo push a snapshot first and finish through PagesChanged. Opening goes
 * through OpenSource and SetDoc; writing goes through Build, where the _busy flag allows one write
 * at a time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Dratazo.Common;

namespace Dratazo.PDF
{
    /// <summary>The Dratazo PDF window: thumbnails and outline on the left, the document (or the
    /// page organiser) in the middle, and cards for search, style and comments on the right.</summary>
    public class PdfWindow : AppWindow
    {
        /// <summary>
        /// Key for this app's data directory (Theme.DataDir), its recent-file list (Recent.Add) and
        /// the settings file.
        /// </summary>
        const string AppKey = "PDF";
        const string OpenFilter = "PDF documents (*.pdf;*.cwpdf)|*.pdf;*.cwpdf|All files (*.*)|*.*";
        const string PdfFilter = "PDF document (*.pdf)|*.pdf";

        /// <summary>
        /// Colour chips on the style card. For a fill row, SwatchRow redraws each one at alpha 64
        /// and puts a transparent "None" chip in front.
        /// </summary>
        static readonly string[] Swatches = { "#17150F", "#D9412B", "#FFD84A", "#2F6FDB", "#3E9A4E", "#1A2A5A", "#9B59B6", "#FFFFFF" };

        /// <summary>
        /// Shown in the centre column unless the organiser has replaced it; _center.Child switches
        /// between the two.
        /// </summary>
        public readonly DocViewer Viewer;
        /// <summary>
        /// Cleared in SetDoc, so thumbnails of the previous document are not reused.
        /// </summary>
        public readonly ThumbService Thumbs = new ThumbService();
        /// <summary>
        /// Null until a file opens; almost every command returns early while it is null.
        /// </summary>
        public PdfDoc Doc;

        readonly SidePanel _side;
        readonly OrganiseView _organise;
        readonly Border _center = new Border();
        ColumnDefinition _sideCol, _dockCol;
        Border _sideHost, _dockHost;
        DockCard _commentsCard, _styleCard, _searchCard;
        readonly StackPanel _commentList = new StackPanel { Margin = new Thickness(6, 0, 6, 8) };
        TextBox _searchBox;
        TextBlock _searchInfo;
        /// <summary>
        /// The query whose results Viewer.Hits holds. Null makes the next FindNext search again
        /// from scratch. SetDoc and PagesChanged reset it because hits refer to page objects and
        /// their text rectangles.
        /// </summary>
        string _searchFor;
        TextBlock _stPage, _stTool, _stMarks, _stZoom, _stInfo;
        ToggleButton _sideT, _dockT;
        readonly Dictionary<Tool, ToggleButton> _toolButtons = new Dictionary<Tool, ToggleButton>();
        readonly Dictionary<Tool, string> _toolNames = new Dictionary<Tool, string>();
        readonly Dictionary<ViewMode, ToggleButton> _modeButtons = new Dictionary<ViewMode, ToggleButton>();
        readonly Dictionary<ReadingTone, ToggleButton> _toneButtons = new Dictionary<ReadingTone, ToggleButton>();
        readonly Dictionary<string, RibbonTab> _tabs = new Dictionary<string, RibbonTab>();
        /// <summary>
        /// One default style per Tool, filled for every enum value in InitStyles. Viewer.StyleFor
        /// reads it for new marks, and the style card edits it when no mark is selected.
        /// </summary>
        readonly Dictionary<Tool, ToolStyle> _styles = new Dictionary<Tool, ToolStyle>();
        /// <summary>
        /// Whole-document snapshots, newest last. PushUndo caps the undo list at 100, and SetDoc
        /// clears both lists.
        /// </summary>
        readonly List<DocSnapshot> _undo = new List<DocSnapshot>();
        readonly List<DocSnapshot> _redo = new List<DocSnapshot>();
        /// <summary>
        /// Loaded once at start-up. A newly created signature is inserted at index 0 and the whole
        /// list is saved again.
        /// </summary>
        readonly List<SavedSignature> _signatures;
        /// <summary>
        /// The mark count last recorded for each page. RefreshMarks redraws only the thumbnails
        /// whose count differs from it; the dictionary is emptied whenever the page set is rebuilt.
        /// </summary>
        readonly Dictionary<PageItem, int> _marksShown = new Dictionary<PageItem, int>();
        /// <summary>
        /// Debounce: QueueRefresh restarts the timer on every change, so a burst of changes less
        /// than 150 ms apart ends in a single RefreshMarks.
        /// </summary>
        readonly DispatcherTimer _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        /// <summary>
        /// True while Build is writing. A second Build in that time shows a toast and returns null
        /// instead of starting another write.
        /// </summary>
        bool _busy;

        public PdfWindow(string path) : base("Dratazo PDF", true)
        {
            // The clamps below keep the window between 900×600 and 1480×960 and otherwise a margin
            // inside the work area. A 1366×728 work area gives 1326×698; a 1920×1040 one gives
            // 1480×960.
            var wa = SystemParameters.WorkArea;
            Width = Math.Max(900, Math.Min(1480, wa.Width - 40));
            Height = Math.Max(600, Math.Min(960, wa.Height - 30));

            Viewer = new DocViewer(new RenderCache());
            // A thumbnail or outline click closes the organiser first, so the chosen page is
            // always shown in the viewer.
            _side = new SidePanel(Thumbs) { GoTo = i => { CloseOrganise(); Viewer.GoToPage(i); } };
            _organise = new OrganiseView(this);
            // Every tool gets its style entry here, before the viewer can ask for one through
            // StyleFor.
            InitStyles();
            _signatures = SavedSignature.LoadAll();
            // Starts with the first saved signature, which is the newest because CreateSignature
            // inserts at the front. It is null when none are saved.
            Viewer.PendingSignature = _signatures.FirstOrDefault();
            // The lambda reads the dictionary each time it is called, so a later change on the
            // style card applies to the tool's next marks.
            Viewer.StyleFor = t => _styles[t];
            Viewer.Author = LoadAuthor();

            BuildBody();
            BuildRibbon();
            BuildBackstage();
            BuildStatus();
            BuildShortcuts();
            // The save task is discarded with "_ ="; write failures are reported inside Build and
            // SaveToAsync through Failed.
            AddQuickAction("\uE74E", "Save (Ctrl+S)", () => _ = SaveAsync());
            AddQuickAction("\uE7A7", "Undo (Ctrl+Z)", Undo);
            AddQuickAction("\uE7A6", "Redo (Ctrl+Y)", Redo);

            // Every edit in the viewer is announced before it happens (one undo step a gesture)
            // and after it; the lists and badges that follow the marks are rebuilt on a short timer.
            Viewer.BeforeChange += PushUndo;
            // Changed only queues the refresh, so rapid edits such as an ink stroke cost one
            // rebuild of the lists.
            Viewer.Changed += () => { Dirty = true; QueueRefresh(); };
            Viewer.PageChanged += () => { _side.SetCurrent(Viewer.CurrentPage); UpdateStatus(); };
            Viewer.ZoomChanged += UpdateStatus;
            // A different selection changes what the style card shows at once; the comment rows,
            // which highlight the selected mark, wait for the timer.
            Viewer.SelectionChanged += () => { BuildStyleCard(); QueueRefresh(); };
            Viewer.Hint += m => Toast(m);
            // One-shot: the tick stops the timer before refreshing, so it fires again only after
            // the next QueueRefresh.
            _refreshTimer.Tick += (_, __) => { _refreshTimer.Stop(); RefreshMarks(); };

            // OnClosing may cancel the close when unsaved changes are not resolved.
            Closing += OnClosing;
            AllowDrop = true;
            Drop += OnDrop;
            DragOver += (s, e) =>
            {
                // Only file drops are accepted; OnDrop then picks the first .pdf or .cwpdf among
                // them.
                e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
                e.Handled = true;
            };

            Ribbon.SetOpen(false, false);
            // Runs after BuildRibbon has filled _toolNames, which UpdateStatus reads for the tool
            // name.
            UpdateStatus();
            // With a file the window opens it once shown, so a password prompt has its owner;
            // without one, or when it can't be opened, the backstage offers the recent files.
            Loaded += async (_, __) =>
            {
                if (path == null || !await OpenPath(path)) ShowBackstage();
            };
        }

        // ---------------------------------------------------------------- body

        void BuildBody()
        {
            // Three columns: side panel, document and card dock. The side and dock widths are the
            // same values ShowSide and ShowDock restore.
            var pal = Theme.Current;
            var grid = new Grid();
            _sideCol = new ColumnDefinition { Width = new GridLength(190) };
            _dockCol = new ColumnDefinition { Width = new GridLength(290) };
            grid.ColumnDefinitions.Add(_sideCol);
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(_dockCol);

            _sideHost = new Border { Child = _side, BorderBrush = Theme.B(pal.Border), BorderThickness = new Thickness(0, 0, 1, 0) };
            grid.Children.Add(_sideHost);

            _center.Child = Viewer;
            Grid.SetColumn(_center, 1);
            grid.Children.Add(_center);

            // The search card keeps its content. The style card's content is replaced on every
            // BuildStyleCard, and the comments card shows _commentList, which RefreshComments
            // refills.
            _searchCard = new DockCard("search", "Search");
            _searchCard.Body.Content = BuildSearch();
            _styleCard = new DockCard("props", "Style");
            _commentsCard = new DockCard("comments", "Comments");
            _commentsCard.Body.Content = _commentList;
            var cards = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            cards.Children.Add(_searchCard);
            cards.Children.Add(_styleCard);
            cards.Children.Add(_commentsCard);
            var scroll = new ScrollViewer
            {
                Content = cards,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            _dockHost = new Border { Child = scroll, Background = Theme.B(pal.Window), BorderBrush = Theme.B(pal.Border), BorderThickness = new Thickness(1, 0, 0, 0) };
            Grid.SetColumn(_dockHost, 2);
            grid.Children.Add(_dockHost);

            Body = grid;
            // Fills the style and comments cards with their no-document state before any file is
            // open.
            BuildStyleCard();
            RefreshComments();
        }

        UIElement BuildSearch()
        {
            var pal = Theme.Current;
            var sp = new StackPanel { Margin = new Thickness(12, 0, 12, 12) };
            var row = new DockPanel();
            // Next is added first and docked right, so it sits at the far edge with Previous to
            // its left. The text box added last fills the remaining width.
            var next = RibbonGroup.IconButton("\uE70D", "Next match (F3)", (s, e) => FindNext(1));
            var prev = RibbonGroup.IconButton("\uE70E", "Previous match (Shift+F3)", (s, e) => FindNext(-1));
            DockPanel.SetDock(next, Dock.Right);
            DockPanel.SetDock(prev, Dock.Right);
            row.Children.Add(next);
            row.Children.Add(prev);
            _searchBox = new TextBox { Margin = new Thickness(0, 0, 4, 0), VerticalContentAlignment = VerticalAlignment.Center };
            _searchBox.KeyDown += (s, e) =>
            {
                // Enter steps forward, Shift+Enter steps back, and Escape clears the hits and
                // returns focus to the page.
                if (e.Key == Key.Return) { FindNext((Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? -1 : 1); e.Handled = true; }
                else if (e.Key == Key.Escape) { ClearSearch(); Viewer.FocusView(); e.Handled = true; }
            };
            row.Children.Add(_searchBox);
            sp.Children.Add(row);
            _searchInfo = Theme.Text("Words on every page; Enter finds the next.", 11.5, Theme.B(pal.SubText));
            _searchInfo.Margin = new Thickness(0, 6, 0, 0);
            sp.Children.Add(_searchInfo);
            return sp;
        }

        // ---------------------------------------------------------------- ribbon

        void BuildRibbon()
        {
            // Each tab is created through Tab, which records it by name so the "tab:NAME" view
            // hook can show it.
            var view = Tab("View", "single");
            var gMode = view.AddGroup("Page display");
            Mode(gMode, ViewMode.Single, "Single page", "single");
            Mode(gMode, ViewMode.Continuous, "Continuous", "continuous");
            Mode(gMode, ViewMode.Spread, "Two pages", "spread");
            var gZoom = view.AddGroup("Zoom");
            gZoom.AddSmall("\uE9A6", "Fit width", "Fit the page width (Ctrl+2)", (s, e) => Viewer.SetFit(FitMode.Width));
            gZoom.AddSmall("\uE740", "Fit page", "Show the whole page (Ctrl+0)", (s, e) => Viewer.SetFit(FitMode.Page));
            gZoom.AddSmall("\uE71E", "Actual size", "100% (Ctrl+1)", (s, e) => Viewer.ZoomTo(1));
            gZoom.AddRow(
                RibbonGroup.IconButton("\uE8A3", "Zoom in (Ctrl++)", (s, e) => Viewer.ZoomStep(1, null)),
                RibbonGroup.IconButton("\uE71F", "Zoom out (Ctrl+-)", (s, e) => Viewer.ZoomStep(-1, null)));
            var gRot = view.AddGroup("Rotate view");
            Ic(gRot.AddSmall(null, "Rotate left", "Turn the view left (Ctrl+Shift+R)", (s, e) => RotateView(-90)), "rotateleft");
            Ic(gRot.AddSmall(null, "Rotate right", "Turn the view right (Ctrl+R)", (s, e) => RotateView(90)), "rotate");
            var gTone = view.AddGroup("Reading");
            Tone(gTone, ReadingTone.Normal, "Paper", "\uE706");
            Tone(gTone, ReadingTone.Night, "Night", null);
            // Night is given no glyph, so its line icon from Ic takes the glyph's place.
            Ic(_toneButtons[ReadingTone.Night], "night");
            Tone(gTone, ReadingTone.Sepia, "Sepia", "\uE790");
            var gGo = view.AddGroup("Go to");
            gGo.AddSmall("\uE70E", "Previous page", "Previous page (Page Up)", (s, e) => Viewer.NextPage(-1));
            gGo.AddSmall("\uE70D", "Next page", "Next page (Page Down)", (s, e) => Viewer.NextPage(1));
            gGo.AddSmall("\uE8A4", "Go to page…", "Go to a page number (Ctrl+G)", (s, e) => GoToPageDialog());
            var gPanels = view.AddGroup("Panels");
            // The handler reads the toggle's new state, and ShowSide/ShowDock set IsChecked again.
            // Calls from elsewhere, such as FocusSearch, therefore keep the toggle in step.
            _sideT = Ic(gPanels.AddToggle(null, "Pages and outline", "Show the thumbnails and outline", (s, e) => ShowSide(_sideT.IsChecked == true)), "sidebar");
            _dockT = Ic(gPanels.AddToggle(null, "Cards", "Show search, style and comments", (s, e) => ShowDock(_dockT.IsChecked == true)), "dock");
            _sideT.IsChecked = true;
            _dockT.IsChecked = true;

            var comment = Tab("Comment", "comments");
            var gPoint = comment.AddGroup("Pointer");
            ToolButton(gPoint, Tool.Select, "Select", "select", "Select text and marks");
            ToolButton(gPoint, Tool.Hand, "Hand", "hand", "Drag the pages around (or hold Space)");
            var gText = comment.AddGroup("Mark text");
            ToolButton(gText, Tool.Highlight, "Highlight", "highlight", "Drag over text to highlight it");
            ToolButton(gText, Tool.Underline, "Underline", "underline", "Drag over text to underline it");
            ToolButton(gText, Tool.Strike, "Strikethrough", "strike", "Drag over text to strike it through");
            var gDraw = comment.AddGroup("Draw");
            ToolButton(gDraw, Tool.Ink, "Pen", "ink", "Draw freehand");
            ToolButton(gDraw, Tool.Rect, "Rectangle", "rect", "Drag a rectangle");
            ToolButton(gDraw, Tool.Ellipse, "Ellipse", "ellipse", "Drag an ellipse");
            ToolButton(gDraw, Tool.Line, "Line", "line", "Drag a line (Shift snaps to 45°)");
            ToolButton(gDraw, Tool.Arrow, "Arrow", "arrow", "Drag an arrow (Shift snaps to 45°)");
            var gAdd = comment.AddGroup("Add");
            ToolButton(gAdd, Tool.Note, "Note", "note", "Click to pin a note");
            ToolButton(gAdd, Tool.TextBox, "Text box", "textbox", "Click or drag a box to type in");
            var gMarks = comment.AddGroup("Marks");
            Ic(gMarks.AddSmall(null, "Delete mark", "Delete the selected mark (Del)", (s, e) => Viewer.DeleteSelected()), "trash");
            gMarks.AddSmall("\uE8C8", "Copy text", "Copy the selected text (Ctrl+C)", (s, e) => Viewer.CopySelection());
            gMarks.AddSmall("\uE77B", "Your name…", "The name shown on your comments", (s, e) => SetAuthor());

            var fill = Tab("Fill & Sign", "sign");
            var gFill = fill.AddGroup("Fill in");
            ToolButton(gFill, Tool.FillText, "Text", "filltext", "Click where the text goes and type");
            ToolButton(gFill, Tool.Check, "Check", "check", "Click to place a check mark");
            ToolButton(gFill, Tool.Cross, "Cross", "cross", "Click to place a cross");
            ToolButton(gFill, Tool.Date, "Date", "date", "Click to place today's date");
            var gSign = fill.AddGroup("Sign");
            var sign = ToolButton(gSign, Tool.Signature, "Signature", "sign", "Pick or create your signature, then click the page");
            // The menus are passed as methods, which mark the current pending signature or stamp
            // whenever they run.
            Menus.Attach(sign, SignatureMenu);
            var stamp = ToolButton(gSign, Tool.Stamp, "Stamp", "stamp", "Pick a stamp, then click the page");
            Menus.Attach(stamp, StampMenu);

            var pages = Tab("Pages", "pages");
            var gOrg = pages.AddGroup("Organise");
            Ic(gOrg.AddLarge(null, "Organise pages", "Reorder, rotate, delete and insert pages", (s, e) => OpenOrganise()), "organise");
            var gPage = pages.AddGroup("This page");
            // CurrentPages gives only the page in view; the organiser passes its own selection to
            // the same methods.
            Ic(gPage.AddSmall(null, "Rotate left", "Turn this page left", (s, e) => RotatePages(CurrentPages(), -90)), "rotateleft");
            Ic(gPage.AddSmall(null, "Rotate right", "Turn this page right", (s, e) => RotatePages(CurrentPages(), 90)), "rotate");
            Ic(gPage.AddSmall(null, "Delete page", "Take this page out", (s, e) => DeletePages(CurrentPages())), "trash");
            Ic(gPage.AddSmall(null, "Extract page…", "Save this page as a PDF of its own", (s, e) => ExtractPages(CurrentPages())), "extract");
            var gIns = pages.AddGroup("Insert");
            // Inserts after the page in view; the insert methods clamp the index to the page list.
            Ic(gIns.AddSmall(null, "Blank page", "Insert a blank page after this one", (s, e) => InsertBlank(Viewer.CurrentPage + 1)), "blank");
            Ic(gIns.AddSmall(null, "From PDF…", "Insert the pages of another PDF after this one", (s, e) => InsertFromFile(Viewer.CurrentPage + 1)), "insert");
            var gFiles = pages.AddGroup("Files");
            Ic(gFiles.AddSmall(null, "Split…", "Save page ranges as separate PDFs", (s, e) => SplitDialog()), "split");
            Ic(gFiles.AddSmall(null, "Combine files…", "Add other PDFs at the end", (s, e) => CombineFiles()), "combine");

            // The starting choices are the Select tool, continuous display and the paper tone.
            _toolButtons[Tool.Select].IsChecked = true;
            _modeButtons[ViewMode.Continuous].IsChecked = true;
            _toneButtons[ReadingTone.Normal].IsChecked = true;
        }

        /// <summary>
        /// Ribbon.AddTab builds the header. If that header is a StackPanel with children, its first
        /// child is swapped for a 17-pixel line icon.
        /// </summary>
        RibbonTab Tab(string name, string icon)
        {
            var tab = Ribbon.AddTab(name);
            _tabs[name] = tab;
            var sp = tab.Header.Content as StackPanel;
            if (sp != null && sp.Children.Count > 0)
            {
                var ic = Icons.Make(icon, 17);
                ic.HorizontalAlignment = HorizontalAlignment.Center;
                sp.Children.RemoveAt(0);
                sp.Children.Insert(0, ic);
            }
            return tab;
        }

        /// <summary>Puts the line icon of key where the ribbon button shows its glyph.</summary>
        static T Ic<T>(T b, string key) where T : ButtonBase
        {
            // A button whose content is not a non-empty StackPanel comes back unchanged. The same
            // button is returned so calls can be chained.
            var sp = b.Content as StackPanel;
            if (sp != null && sp.Children.Count > 0)
            {
                var ic = Icons.Make(key, 15);
                ic.Margin = new Thickness(2, 0, 11, 0);
                sp.Children.RemoveAt(0);
                sp.Children.Insert(0, ic);
            }
            return b;
        }

        /// <summary>
        /// The label also serves as the tool's name on the status bar and in the style card
        /// heading.
        /// </summary>
        ToggleButton ToolButton(RibbonGroup g, Tool t, string label, string icon, string tip)
        {
            var b = Ic(g.AddToggle(null, label, tip, (s, e) => SetTool(t)), icon);
            _toolButtons[t] = b;
            _toolNames[t] = label;
            return b;
        }

        void Mode(RibbonGroup g, ViewMode m, string label, string icon)
        {
            _modeButtons[m] = Ic(g.AddToggle(null, label, null, (s, e) => SetMode(m)), icon);
        }

        /// <summary>
        /// Tone buttons keep the glyph that was passed in; only Night gets a line icon afterwards.
        /// </summary>
        void Tone(RibbonGroup g, ReadingTone t, string label, string glyph)
        {
            _toneButtons[t] = g.AddToggle(glyph, label, null, (s, e) => SetTone(t));
        }

        /// <summary>
        /// Tool buttons behave like radio buttons: only the chosen one stays checked. The organiser
        /// is closed because tools act on the viewer.
        /// </summary>
        void SetTool(Tool t)
        {
            CloseOrganise();
            Viewer.Tool = t;
            foreach (var kv in _toolButtons) kv.Value.IsChecked = kv.Key == t;
            BuildStyleCard();
            UpdateStatus();
            Viewer.FocusView();
        }

        void SetMode(ViewMode m)
        {
            Viewer.Mode = m;
            foreach (var kv in _modeButtons) kv.Value.IsChecked = kv.Key == m;
        }

        void SetTone(ReadingTone t)
        {
            Viewer.Tone = t;
            foreach (var kv in _toneButtons) kv.Value.IsChecked = kv.Key == t;
        }

        /// <summary>
        /// Turns only the view. Page rotation that is written to the file goes through RotatePages.
        /// </summary>
        void RotateView(int deg) { Viewer.ViewRotation += deg; }

        /// <summary>
        /// Setting the column to zero as well as collapsing the host gives the space to the
        /// document column.
        /// </summary>
        void ShowSide(bool on)
        {
            _sideT.IsChecked = on;
            _sideCol.Width = new GridLength(on ? 190 : 0);
            _sideHost.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        }

        void ShowDock(bool on)
        {
            _dockT.IsChecked = on;
            _dockCol.Width = new GridLength(on ? 290 : 0);
            _dockHost.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The number is not range-checked here: typing 5 goes to index 4, and other numbers go to
        /// Viewer.GoToPage as they are. A cancelled or non-numeric entry does nothing.
        /// </summary>
        void GoToPageDialog()
        {
            if (Doc == null) return;
            var s = Dialogs.Prompt(this, "Go to page", "Page number (1 to " + Doc.Pages.Count + ")", (Viewer.CurrentPage + 1).ToString());
            int n;
            if (s != null && int.TryParse(s.Trim(), out n)) { CloseOrganise(); Viewer.GoToPage(n - 1); }
        }

        /// <summary>
        /// One item per stamp name, with a glyph on the one now pending. Picking one makes it
        /// pending and switches to the Stamp tool.
        /// </summary>
        object[] StampMenu()
        {
            return AnnotRender.StampNames.Select(n => (object)Menus.Item(n == Viewer.PendingStamp ? "\uE73E" : null, n, () =>
            {
                Viewer.PendingStamp = n;
                SetTool(Tool.Stamp);
            })).ToArray();
        }

        /// <summary>
        /// Signatures without typed text are labelled by list position from 1, so the third becomes
        /// "Drawn signature 3". The separator appears only when there is at least one saved
        /// signature.
        /// </summary>
        object[] SignatureMenu()
        {
            var items = new List<object>();
            for (int i = 0; i < _signatures.Count; i++)
            {
                var s = _signatures[i];
                items.Add(Menus.Item(s == Viewer.PendingSignature ? "\uE73E" : null,
                    s.Text.Length > 0 ? s.Text : "Drawn signature " + (i + 1), () => UseSignature(s)));
            }
            if (items.Count > 0) items.Add(new Separator());
            items.Add(Menus.Item("\uE710", "Create signature…", CreateSignature));
            return items.ToArray();
        }

        void UseSignature(SavedSignature s)
        {
            Viewer.PendingSignature = s;
            SetTool(Tool.Signature);
            Toast("Click or drag on the page to sign");
        }

        /// <summary>
        /// A cancelled dialog returns null and changes nothing.
        /// </summary>
        void CreateSignature()
        {
            var s = SignatureDialog.Show(this);
            if (s == null) return;
            _signatures.Insert(0, s);
            SavedSignature.SaveAll(_signatures);
            UseSignature(s);
        }

        /// <summary>
        /// A plain-text file holding only the author name.
        /// </summary>
        static string SettingsFile { get { return Path.Combine(Theme.DataDir(AppKey), "settings.txt"); } }

        /// <summary>
        /// A missing or whitespace-only file, or an IOException while reading, falls back to the
        /// Windows user name. Other exceptions are not caught here.
        /// </summary>
        static string LoadAuthor()
        {
            try
            {
                if (File.Exists(SettingsFile))
                {
                    var s = File.ReadAllText(SettingsFile).Trim();
                    if (s.Length > 0) return s;
                }
            }
            catch (IOException) { }
            return Environment.UserName;
        }

        /// <summary>
        /// Blank entries are ignored and the name is trimmed. If the write fails with an
        /// IOException, the name still holds for this session.
        /// </summary>
        void SetAuthor()
        {
            var n = Dialogs.Prompt(this, "Your name", "Shown on your comments and stamps", Viewer.Author);
            if (string.IsNullOrWhiteSpace(n)) return;
            Viewer.Author = n.Trim();
            try { File.WriteAllText(SettingsFile, Viewer.Author); } catch (IOException) { }
        }

        // ---------------------------------------------------------------- style card

        void InitStyles()
        {
            // Every tool gets its own ToolStyle first, so _styles[t] never misses. The lines after
            // it override colour and width for particular tools.
            foreach (Tool t in Enum.GetValues(typeof(Tool))) _styles[t] = new ToolStyle();
            Color red = Theme.C("#D9412B"), yellow = Theme.C("#FFD84A"), navy = Theme.C("#1A2A5A");
            _styles[Tool.Highlight].Color = yellow;
            _styles[Tool.Underline].Color = Theme.C("#2F6FDB");
            _styles[Tool.Strike].Color = red;
            _styles[Tool.Note].Color = yellow;
            _styles[Tool.TextBox].Width = 1;
            foreach (var t in new[] { Tool.Ink, Tool.Rect, Tool.Ellipse, Tool.Line, Tool.Arrow }) { _styles[t].Color = red; _styles[t].Width = 2.5; }
            foreach (var t in new[] { Tool.FillText, Tool.Date, Tool.Check, Tool.Cross }) _styles[t].Color = navy;
        }

        /// <summary>
        /// Which style rows a kind of mark offers: line width, fill, and font size.
        /// </summary>
        static bool HasWidth(AnnotKind k) { return k is AnnotKind.Ink or AnnotKind.Rect or AnnotKind.Ellipse or AnnotKind.Line or AnnotKind.Arrow or AnnotKind.TextBox or AnnotKind.Signature; }
        static bool HasFill(AnnotKind k) { return k is AnnotKind.Rect or AnnotKind.Ellipse or AnnotKind.TextBox; }
        static bool HasSize(AnnotKind k) { return k is AnnotKind.TextBox or AnnotKind.FillText; }

        /// <summary>Shows the selected mark's style, or else the current tool's; a change goes to
        /// the mark (as one undo step) or to the tool's next marks.</summary>
        void BuildStyleCard()
        {
            var pal = Theme.Current;
            var sp = new StackPanel { Margin = new Thickness(12, 0, 12, 12) };
            _styleCard.Body.Content = sp;
            // The kind decides which rows are shown. A selected mark uses its own kind; the Date
            // tool is edited as filled text; any other tool maps to the AnnotKind with the same
            // name. Stamp, Signature and any tool without a same-named kind get only the hint.
            var sel = Viewer.Selected;
            var tool = Viewer.Tool;
            AnnotKind kind;
            if (sel != null) kind = sel.Kind;
            else if (tool == Tool.Date) kind = AnnotKind.FillText;
            else if (tool == Tool.Stamp || tool == Tool.Signature || !Enum.TryParse(tool.ToString(), out kind))
            {
                var hint = Theme.Text("Pick a comment or fill-in tool, or select a mark, to set its look.", 12, Theme.B(pal.SubText));
                hint.TextWrapping = TextWrapping.Wrap;
                sp.Children.Add(hint);
                return;
            }
            // st is null when a mark is selected. Every row below reads sel first in that case, so
            // st is only read when there is no selection.
            var st = sel == null ? _styles[tool] : null;
            var what = Theme.Text(sel != null ? "Selected " + Annot.KindLabel(sel.Kind).ToLowerInvariant() : _toolNames[tool] + " tool", 12.5, Theme.B(pal.Text));
            what.FontWeight = FontWeights.SemiBold;
            what.Margin = new Thickness(0, 0, 0, 6);
            sp.Children.Add(what);

            // Stamps get no colour row.
            if (kind != AnnotKind.Stamp)
            {
                sp.Children.Add(Label("Colour"));
                sp.Children.Add(SwatchRow(sel != null ? sel.Color : st.Color, false,
                    c => SetStyle(a => a.Color = c, s => s.Color = c)));
            }
            if (HasFill(kind))
            {
                sp.Children.Add(Label("Fill"));
                sp.Children.Add(SwatchRow(sel != null ? sel.Fill : st.Fill, true,
                    c => SetStyle(a => a.Fill = c, s => s.Fill = c)));
            }
            if (HasWidth(kind))
            {
                sp.Children.Add(Label("Line width"));
                // Line width runs from 0.5 to 12 with one decimal; opacity runs from 0.1 to 1,
                // shown as a percentage.
                sp.Children.Add(new MiniSlider(0.5, 12, sel != null ? sel.Width : st.Width,
                    v => SetStyle(a => a.Width = v, s => s.Width = v), "0.0"));
            }
            sp.Children.Add(Label("Opacity"));
            sp.Children.Add(new MiniSlider(0.1, 1, sel != null ? sel.Opacity : st.Opacity,
                v => SetStyle(a => a.Opacity = v, s => s.Opacity = v), "0%"));
            // With a selection, only text boxes and filled text get a size row. For a tool, Check
            // and Cross get one too, labelled "Size".
            if (sel != null ? HasSize(kind) : HasSize(kind) || tool == Tool.Check || tool == Tool.Cross)
            {
                sp.Children.Add(Label(tool == Tool.Check || tool == Tool.Cross ? "Size" : "Font size"));
                sp.Children.Add(new MiniSlider(6, 48, sel != null ? sel.FontSize : st.FontSize,
                    v => SetStyle(a => SetFontSize(a, v), s => s.FontSize = v), "0"));
            }
        }

        static TextBlock Label(string s)
        {
            var t = Theme.Text(s, 11.5, Theme.B(Theme.Current.SubText));
            t.Margin = new Thickness(0, 8, 0, 3);
            return t;
        }

        /// <summary>
        /// A chip is drawn as current only when its colour equals current exactly, alpha included,
        /// and it then gets a 2-pixel accent border.
        /// </summary>
        UIElement SwatchRow(Color current, bool fill, Action<Color> pick)
        {
            var pal = Theme.Current;
            var row = new WrapPanel();
            var colors = Swatches.Select(h => Theme.C(h)).ToList();
            // Fill chips are the swatches at alpha 64, with fully transparent "None" first.
            if (fill) colors = colors.Select(c => Color.FromArgb(64, c.R, c.G, c.B)).Prepend(Colors.Transparent).ToList();
            foreach (var c0 in colors)
            {
                var c = c0;
                bool on = c == current;
                var chip = new Border
                {
                    Width = 18, Height = 18, CornerRadius = new CornerRadius(9),
                    Background = c.A == 0 ? Brushes.Transparent : Theme.B(c),
                    BorderBrush = Theme.B(on ? pal.Accent : pal.Border), BorderThickness = new Thickness(on ? 2 : 1)
                };
                // The transparent chip shows a thin bar turned 45° across it.
                if (c.A == 0) chip.Child = new Border { Width = 1.5, Height = 18, Background = Theme.B(pal.SubText), RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = new RotateTransform(45) };
                var b = new Button { Content = chip, Padding = new Thickness(2), Margin = new Thickness(0, 0, 2, 2), Focusable = false, ToolTip = c.A == 0 ? "None" : Theme.Hex(c).Substring(3) };
                b.Click += (s, e) => pick(c);
                row.Children.Add(b);
            }
            var more = RibbonGroup.IconButton("\uE790", "More colours…", (s, e) =>
            {
                // The picker starts from the current colour, or from white when the current one is
                // transparent. Cancelling leaves everything as it was.
                var c = Dialogs.PickColor(this, fill ? "Fill colour" : "Colour", current.A == 0 ? Colors.White : current);
                if (c.HasValue) pick(c.Value);
            });
            more.Width = 24; more.Height = 24;
            row.Children.Add(more);
            return row;
        }

        /// <summary>
        /// With a mark selected, the change goes through the viewer as an edit of the selection.
        /// Otherwise it changes the current tool's default. The card is rebuilt in both cases so
        /// the chips and sliders show the new value.
        /// </summary>
        void SetStyle(Action<Annot> onMark, Action<ToolStyle> onTool)
        {
            if (Viewer.Selected != null) Viewer.ApplyStyleToSelection(onMark);
            else onTool(_styles[Viewer.Tool]);
            BuildStyleCard();
        }

        /// <summary>Filled-in text keeps its box snug around the text at the new size.</summary>
        static void SetFontSize(Annot a, double v)
        {
            // Only filled text is resized. The box keeps its X and Y and takes the measured text's
            // height. Its width is the text width including trailing spaces plus 2, at least 8:
            // text measuring 40.3 gives 42.3.
            a.FontSize = v;
            if (a.Kind != AnnotKind.FillText) return;
            // Empty text is measured as "M", so an empty field still gets a box one letter wide.
            var ft = AnnotRender.Text(a.Text.Length > 0 ? a.Text : "M", v, Brushes.Black, a.FontName);
            a.Bounds = new Rect(a.Bounds.X, a.Bounds.Y, Math.Max(8, ft.WidthIncludingTrailingWhitespace + 2), ft.Height);
        }

        // ---------------------------------------------------------------- comments

        void QueueRefresh()
        {
            // Stopping before starting restarts the 150 ms interval from now.
            _refreshTimer.Stop();
            _refreshTimer.Start();
        }

        /// <summary>The comments list, its badge, the status line, and the thumbnails whose mark
        /// count changed (their badge dot).</summary>
        void RefreshMarks()
        {
            // Runs even with no document, so the cards and status show their empty state.
            RefreshComments();
            UpdateStatus();
            if (Doc == null) return;
            foreach (var p in Doc.Pages)
            {
                int n;
                // The first time a page is seen, its count is only recorded and no thumbnail is
                // redrawn. After that, a page shown with 2 marks that now has 3 is redrawn and 3
                // is recorded.
                if (_marksShown.TryGetValue(p, out n) && n == p.Annots.Count) continue;
                if (_marksShown.ContainsKey(p)) _side.RefreshThumb(p);
                _marksShown[p] = p.Annots.Count;
            }
        }

        /// <summary>
        /// Rebuilt from scratch on each call.
        /// </summary>
        void RefreshComments()
        {
            var pal = Theme.Current;
            _commentList.Children.Clear();
            // The badge is empty with no document and shows the document's total mark count
            // otherwise.
            _commentsCard.Badge = Doc == null ? "" : Doc.AnnotCount.ToString();
            if (Doc == null || Doc.AnnotCount == 0)
            {
                var none = Theme.Text(Doc == null ? "Open a PDF to see its comments." : "No comments or marks yet.", 12, Theme.B(pal.SubText));
                none.Margin = new Thickness(6, 0, 6, 6);
                _commentList.Children.Add(none);
                return;
            }
            // Rows follow page order, then each page's own order of marks.
            for (int i = 0; i < Doc.Pages.Count; i++)
                foreach (var a in Doc.Pages[i].Annots)
                    _commentList.Children.Add(CommentRow(Doc.Pages[i], i, a));
        }

        UIElement CommentRow(PageItem page, int index, Annot a)
        {
            var pal = Theme.Current;
            // The selected state is fixed when the row is built. Selection changes queue a
            // refresh, which rebuilds the rows.
            bool on = a == Viewer.Selected;
            var row = new Border
            {
                Padding = new Thickness(8, 6, 8, 6), CornerRadius = new CornerRadius(6), Cursor = Cursors.Hand,
                Background = on ? Theme.B(pal.Pressed) : Brushes.Transparent
            };
            var dp = new DockPanel();
            var dot = new Border { Width = 9, Height = 9, CornerRadius = new CornerRadius(5), Background = Theme.B(a.Color), Margin = new Thickness(0, 4, 9, 0), VerticalAlignment = VerticalAlignment.Top };
            dp.Children.Add(dot);
            var col = new StackPanel();
            var head = Theme.Text(Annot.KindLabel(a.Kind) + "  ·  p. " + (index + 1), 12, Theme.B(pal.Text));
            head.FontWeight = FontWeights.SemiBold;
            col.Children.Add(head);
            // A mark's comment is shown if it has one. Otherwise its text is shown, except for
            // signatures, which show no body.
            string body = !string.IsNullOrEmpty(a.Comment) ? a.Comment
                        : a.Kind == AnnotKind.Signature ? "" : a.Text;
            if (!string.IsNullOrEmpty(body))
            {
                var t = Theme.Text(body, 12, Theme.B(pal.SubText));
                t.TextWrapping = TextWrapping.Wrap;
                t.TextTrimming = TextTrimming.CharacterEllipsis;
                t.MaxHeight = 50;
                col.Children.Add(t);
            }
            // A mark with no author shows "You".
            col.Children.Add(Theme.Text((string.IsNullOrEmpty(a.Author) ? "You" : a.Author) + ", " + a.Modified.ToString("d MMM, HH:mm"), 10.5, Theme.B(pal.SubText)));
            dp.Children.Add(col);
            row.Child = dp;
            // Hover only changes rows that are not selected, so the selected row keeps its pressed
            // background.
            row.MouseEnter += (s, e) => { if (!on) row.Background = Theme.B(pal.Hover); };
            row.MouseLeave += (s, e) => { if (!on) row.Background = Brushes.Transparent; };
            // Clicking brings the mark into view. Markup marks also open their note card.
            row.MouseLeftButtonUp += (s, e) =>
            {
                CloseOrganise();
                Viewer.RevealAnnot(page, a);
                if (a.IsMarkup) Viewer.ShowNoteCard(a, page, false);
            };
            return row;
        }

        // ---------------------------------------------------------------- search

        void FocusSearch()
        {
            // The dock and the card are opened first so that the box can take keyboard focus.
            ShowDock(true);
            _searchCard.SetOpen(true);
            _searchBox.Focus();
            _searchBox.SelectAll();
        }

        /// <summary>A new query collects every match in the document (text is extracted off the UI
        /// thread) and shows the first one from the current page on; the same query steps through.</summary>
        async void FindNext(int dir)
        {
            // A whitespace-only query clears the search instead of searching.
            if (Doc == null) return;
            string q = _searchBox.Text.Trim();
            if (q.Length == 0) { ClearSearch(); return; }
            if (q != _searchFor)
            {
                _searchFor = q;
                // The document and a copy of its page list are captured, and Find runs on the
                // thread pool. If another document was opened, or the query changed while it ran,
                // the result is dropped.
                var doc = Doc;
                var pages = Doc.Pages.ToList();
                _searchInfo.Text = "Searching…";
                var found = await Task.Run(() => Find(pages, q));
                if (Doc != doc || _searchFor != q) return;
                Viewer.Hits = found;
                Viewer.CurrentHit = null;
                Viewer.InvalidateAll();
                if (found.Count == 0) { _searchInfo.Text = "No matches for “" + q + "”"; return; }
                int cur = Viewer.CurrentPage;
                // Shows the first hit on the current page or later, wrapping to the very first
                // hit. With hits on page indexes 1, 4 and 8: from index 6 it shows the hit on 8,
                // and from 9 it shows the hit on 1.
                ShowHit(found.FirstOrDefault(h => Doc.Pages.IndexOf(h.Page) >= cur) ?? found[0]);
                return;
            }
            var hits = Viewer.Hits;
            if (hits.Count == 0) { _searchInfo.Text = "No matches for “" + q + "”"; return; }
            int i = hits.IndexOf(Viewer.CurrentHit);
            // The double modulo wraps both ways. With 4 hits, stepping forward from index 3 gives
            // (4 % 4 + 4) % 4 = 0, and stepping back from 0 gives (-1 % 4 + 4) % 4 = 3.
            ShowHit(hits[((i + dir) % hits.Count + hits.Count) % hits.Count]);
        }

        void ShowHit(SearchHit h)
        {
            CloseOrganise();
            Viewer.ShowHit(h);
            // Position is shown from 1, as in "2 of 7".
            _searchInfo.Text = (Viewer.Hits.IndexOf(h) + 1) + " of " + Viewer.Hits.Count;
        }

        /// <summary>
        /// Reads only the pages it is given, so it can run off the UI thread.
        /// </summary>
        static List<SearchHit> Find(List<PageItem> pages, string q)
        {
            var hits = new List<SearchHit>();
            foreach (var p in pages)
            {
                var t = p.Text;
                // Line breaks count as spaces, so a phrase that wraps is still found.
                string flat = t.Text.Replace('\n', ' ');
                // The next search starts after the whole match, so overlapping matches are
                // skipped: "aa" in "aaa" is found once. Replacing characters one for one keeps
                // offsets the same for RangeRects.
                for (int at = flat.IndexOf(q, StringComparison.OrdinalIgnoreCase); at >= 0;
                     at = flat.IndexOf(q, at + q.Length, StringComparison.OrdinalIgnoreCase))
                {
                    // A match with no rectangles is not counted as a hit.
                    var rects = t.RangeRects(at, at + q.Length);
                    if (rects.Count > 0) hits.Add(new SearchHit { Page = p, Rects = rects });
                }
            }
            return hits;
        }

        /// <summary>
        /// Also forgets the query, so the next Enter searches again.
        /// </summary>
        void ClearSearch()
        {
            _searchFor = null;
            Viewer.Hits = new List<SearchHit>();
            Viewer.ShowHit(null);
            Viewer.InvalidateAll();
            _searchInfo.Text = "";
        }

        // ---------------------------------------------------------------- undo

        void PushUndo()
        {
            // Called before the change, so the snapshot holds the state that Undo brings back.
            // Once past 100 snapshots the oldest is dropped, and any new edit clears the redo
            // list.
            if (Doc == null) return;
            _undo.Add(DocSnapshot.Take(Doc));
            if (_undo.Count > 100) _undo.RemoveAt(0);
            _redo.Clear();
        }

        /// <summary>
        /// Undo and redo share Step; only the direction of the two lists differs.
        /// </summary>
        public void Undo() { Step(_undo, _redo, "Nothing to undo"); }
        public void Redo() { Step(_redo, _undo, "Nothing to redo"); }

        void Step(List<DocSnapshot> from, List<DocSnapshot> to, string none)
        {
            if (Doc == null) return;
            // Any edit still in progress is committed before the count check, so it becomes part
            // of the state being stepped over.
            Viewer.CommitEdit();
            if (from.Count == 0) { Toast(none); return; }
            // The present state goes onto the other list so the step can be reversed, then the
            // newest snapshot from this list is restored.
            to.Add(DocSnapshot.Take(Doc));
            var s = from[from.Count - 1];
            from.RemoveAt(from.Count - 1);
            s.Restore(Doc);
            // Clears the selection, because the selected mark may not be in the restored state.
            Viewer.Select(null, null);
            PagesChanged();
        }

        /// <summary>After pages were added, removed, moved or turned, or a snapshot restored.</summary>
        void PagesChanged()
        {
            Dirty = true;
            // Hits refer to page objects that may be gone, so the next search runs again.
            _searchFor = null;
            Viewer.Refresh();
            _side.Build(Doc);
            _side.SetCurrent(Viewer.CurrentPage);
            // Cleared so RefreshMarks records fresh counts for the rebuilt thumbnails instead of
            // redrawing each one.
            _marksShown.Clear();
            // The organiser is rebuilt only while it is on screen.
            if (_center.Child == _organise) _organise.Rebuild(true);
            RefreshMarks();
            BuildStyleCard();
        }

        // ---------------------------------------------------------------- pages

        List<PageItem> CurrentPages()
        {
            // With no document or no pages this is an empty list, which the page commands treat as
            // nothing to do.
            return Doc == null || Doc.Pages.Count == 0 ? new List<PageItem>() : new List<PageItem> { Doc.Pages[Viewer.CurrentPage] };
        }

        /// <summary>
        /// Commits the viewer's open edit, then opens the organiser with the page in view already
        /// selected.
        /// </summary>
        public void OpenOrganise()
        {
            if (Doc == null) return;
            Viewer.CommitEdit();
            _organise.Selection.Clear();
            if (Doc.Pages.Count > 0) _organise.Selection.Add(Doc.Pages[Viewer.CurrentPage]);
            _organise.Rebuild(false);
            _center.Child = _organise;
            _organise.FocusGrid();
        }

        public void CloseOrganise()
        {
            if (_center.Child != _organise) return;
            _center.Child = Viewer;
            Viewer.Refresh();
            Viewer.FocusView();
        }

        /// <summary>
        /// The angle stays within 0–359: 0 turned -90 gives (-90 % 360 + 360) % 360 = 270, and 270
        /// turned 90 gives 0.
        /// </summary>
        public void RotatePages(List<PageItem> pages, int deg)
        {
            if (Doc == null || pages.Count == 0) return;
            PushUndo();
            foreach (var p in pages) p.Rotation = ((p.Rotation + deg) % 360 + 360) % 360;
            PagesChanged();
        }

        /// <summary>
        /// Deleting as many pages as the document has is refused, so at least one page always
        /// remains. The snapshot comes before any removal.
        /// </summary>
        public void DeletePages(List<PageItem> pages)
        {
            if (Doc == null || pages.Count == 0) return;
            if (pages.Count >= Doc.Pages.Count) { Toast("A document keeps at least one page"); return; }
            PushUndo();
            foreach (var p in pages) Doc.Pages.Remove(p);
            PagesChanged();
            Toast(pages.Count == 1 ? "Page deleted" : pages.Count + " pages deleted");
        }

        /// <summary>
        /// The index is clamped to 0..Count, so a value past the end appends.
        /// </summary>
        public void InsertBlank(int index)
        {
            if (Doc == null) return;
            index = Math.Max(0, Math.Min(Doc.Pages.Count, index));
            PushUndo();
            // The size comes from the page before the index, or from the first page when inserting
            // at the front, taken unrotated. An empty document leaves the size unset.
            var blank = new PageItem { Blank = true };
            // A blank page takes the size of the page before it.
            if (Doc.Pages.Count > 0) blank.BlankSize = Doc.Pages[Math.Max(0, index - 1)].SizeWithRotation(0);
            Doc.Pages.Insert(index, blank);
            PagesChanged();
        }

        /// <summary>
        /// The chosen file's pages go in at the clamped index.
        /// </summary>
        public async void InsertFromFile(int index)
        {
            if (Doc == null) return;
            var f = Dialogs.OpenFile(PdfFilter);
            if (f != null) await InsertFiles(new[] { f }, Math.Max(0, Math.Min(Doc.Pages.Count, index)));
        }

        /// <summary>
        /// Files are appended at the end in the order the dialog returns them.
        /// </summary>
        public async void CombineFiles()
        {
            if (Doc == null) return;
            var d = new Microsoft.Win32.OpenFileDialog { Filter = PdfFilter, Multiselect = true, Title = "Combine files" };
            if (d.ShowDialog(this) == true) await InsertFiles(d.FileNames, Doc.Pages.Count);
        }

        async Task InsertFiles(string[] files, int index)
        {
            // Files are opened one at a time. A file that fails, or whose password prompt is
            // cancelled, is skipped, as is any file that arrives after a different document was
            // opened.
            var doc = Doc;
            int added = 0;
            foreach (var f in files)
            {
                var src = await OpenSource(f);
                if (src == null || Doc != doc) continue;
                // The snapshot is taken just before the first insertion, so one undo removes
                // everything this call added.
                if (added == 0) PushUndo();
                doc.Sources.Add(src);
                var pages = PdfDoc.FromSource(src).Pages;
                doc.Pages.InsertRange(index, pages);
                // The index moves past the inserted pages, so the files keep their order.
                index += pages.Count;
                added += pages.Count;
            }
            if (added == 0) return;
            PagesChanged();
            Toast(added == 1 ? "1 page added" : added + " pages added");
        }

        /// <summary>
        /// Pages are written without flattening, with their marks, through the same path as Save.
        /// </summary>
        public async void ExtractPages(List<PageItem> pages)
        {
            if (Doc == null) return;
            if (pages.Count == 0) { Toast("Select the pages to extract first"); return; }
            // The suggested name is the stem plus " p" and the page number for a single page (the
            // third page gives " p3"), or " extract" otherwise.
            var f = Dialogs.SaveFile(PdfFilter, Stem() + (pages.Count == 1 ? " p" + (Doc.Pages.IndexOf(pages[0]) + 1) : " extract") + ".pdf");
            if (f == null) return;
            Viewer.CommitEdit();
            var res = await Build(pages, false);
            if (res == null) return;
            try
            {
                Exporter.WritePdfWithSidecar(f, pages, res);
                Toast("Extracted " + pages.Count + (pages.Count == 1 ? " page" : " pages") + " to " + Path.GetFileName(f));
            }
            catch (Exception ex) { Failed("extract the pages", ex); }
        }

        public void SplitDialog()
        {
            if (Doc == null) return;
            int n = Doc.Pages.Count;
            // Suggests halves: 7 pages give "1-3, 4-", and a single page gives "1".
            var text = Dialogs.Prompt(this, "Split", "Page ranges, one new PDF each (for example 1-3, 4, 5-)", n > 1 ? "1-" + (n / 2) + ", " + (n / 2 + 1) + "-" : "1");
            if (text == null) return;
            // Null means the ranges do not fit the page count. Otherwise each range is a list of
            // page indexes.
            var ranges = Exporter.ParseRanges(text, n);
            if (ranges == null) { Dialogs.Info(this, "Split", "Those ranges don't fit this document's " + n + " pages."); return; }
            var f = Dialogs.SaveFile(PdfFilter, Stem() + ".pdf");
            if (f == null) return;
            Viewer.CommitEdit();
            string dir = Path.GetDirectoryName(f), stem = Path.GetFileNameWithoutExtension(f);
            try
            {
                // Each range becomes stem-1.pdf, stem-2.pdf… beside the chosen name.
                for (int i = 0; i < ranges.Count; i++)
                {
                    var part = ranges[i].Select(k => Doc.Pages[k]).ToList();
                    // Unlike Build, this writes on the UI thread. An exception stops the loop, and
                    // files already written stay where they are.
                    var res = Exporter.Build(part, false, stem + " " + (i + 1));
                    Exporter.WritePdfWithSidecar(Path.Combine(dir, stem + "-" + (i + 1) + ".pdf"), part, res);
                }
                Toast("Split into " + ranges.Count + " files");
            }
            catch (Exception ex) { Failed("split the document", ex); }
        }

        public void MovePages(List<PageItem> pages, int dropIndex)
        {
            if (Doc == null || pages.Count == 0) return;
            // The drop index counts the moved pages too; those before it move it back once they
            // are taken out.
            int at = dropIndex - pages.Count(p => { int i = Doc.Pages.IndexOf(p); return i >= 0 && i < dropIndex; });
            // With pages A B C D E, moving [B] to drop index 4 (before E): B lies before 4, so at
            // becomes 3. The remaining A C D E take B at 3, giving A C D B E.
            var order = Doc.Pages.Where(p => !pages.Contains(p)).ToList();
            order.InsertRange(Math.Max(0, Math.Min(order.Count, at)), pages);
            // A move that leaves the order unchanged adds no undo step and does not mark the
            // document dirty.
            if (order.SequenceEqual(Doc.Pages)) return;
            PushUndo();
            Doc.Pages.Clear();
            Doc.Pages.AddRange(order);
            PagesChanged();
        }

        // ---------------------------------------------------------------- files

        string Stem() { return Path.GetFileNameWithoutExtension(Doc.Name); }

        /// <summary>
        /// Shows the exception's message under a "Could not …" line.
        /// </summary>
        void Failed(string what, Exception ex)
        {
            MessageBox.Show(this, "Could not " + what + ":\n\n" + ex.Message, AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Returns without asking for a file when ConfirmDiscard answers false; SaveNow is its way
        /// to save.
        /// </summary>
        async void OpenDialog()
        {
            if (!ConfirmDiscard(SaveNow)) return;
            var f = Dialogs.OpenFile(OpenFilter);
            if (f != null) await OpenPath(f);
        }

        /// <summary>Opens a PDF (a .cwpdf opens the PDF beside it) with its saved marks, its outline
        /// and the page last read.</summary>
        public async Task<bool> OpenPath(string path)
        {
            // A .cwpdf path is turned into the .pdf with the same name, which is the file that
            // gets opened.
            path = Path.GetFullPath(path);
            string pdf = string.Equals(Path.GetExtension(path), ".cwpdf", StringComparison.OrdinalIgnoreCase) ? Path.ChangeExtension(path, ".pdf") : path;
            if (!File.Exists(pdf)) { Dialogs.Info(this, "Open", "Can't find " + Path.GetFileName(pdf) + "."); return false; }
            // The status shows the file being opened while OpenSource runs.
            _stInfo.Text = "Opening " + Path.GetFileName(pdf) + "…";
            var src = await OpenSource(pdf);
            _stInfo.Text = "";
            if (src == null) return false;
            // The object parse feeds the outline, the text layer and page copying; it runs off
            // the UI thread once and is kept.
            var parsed = await Task.Run(() => src.Parsed);
            var doc = PdfDoc.FromSource(src);
            // The outline comes only from a successful parse.
            if (parsed != null) doc.Outline = parsed.ReadOutline();
            string side = Sidecar.PathFor(pdf);
            if (File.Exists(side))
            {
                try
                {
                    var marks = Sidecar.Load(side, doc.Pages.Count);
                    // Saved marks are keyed by page index and replace that page's marks. If
                    // reading fails, the document still opens, without its marks, and a toast says
                    // so.
                    if (marks != null) foreach (var kv in marks) doc.Pages[kv.Key].Annots = kv.Value;
                }
                catch (Exception) { Toast("The saved marks beside this file could not be read"); }
            }
            // A value below zero opens at the first page.
            int last = Positions.Get(pdf);
            SetDoc(doc, Math.Max(0, last));
            Recent.Add(AppKey, pdf);
            // A repaired-file warning takes the place of the "back on page" message.
            if (parsed != null && parsed.Repaired) Toast("This file was damaged; it has been repaired for viewing");
            else if (last > 0) Toast("Back on page " + (last + 1) + ", where you left off");
            return true;
        }

        /// <summary>Loads a file for rendering, asking for the password for as long as the
        /// engine says the password is what's wrong.</summary>
        async Task<SourceDoc> OpenSource(string path)
        {
            // The bytes are read once and reused for every password attempt.
            string pw = null;
            try
            {
                var bytes = File.ReadAllBytes(path);
                while (true)
                {
                    try { return await SourceDoc.OpenAsync(path, bytes, pw); }
                    catch (Exception ex) when (PdfEngine.IsPasswordError(ex))
                    {
                        // The first prompt only asks for the password; later prompts first say the
                        // last one failed. Cancelling returns null.
                        pw = Dialogs.Prompt(this, "Password", (pw == null ? "" : "That password didn't work. ") + Path.GetFileName(path) + " is protected; enter its password.", "");
                        if (pw == null) return null;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other failure, reading the file included, is shown in a dialog and gives
                // null.
                Dialogs.Info(this, "Open", "Can't open " + Path.GetFileName(path) + ":\n\n" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The open edit is committed and the reading position saved while the old Doc is still
        /// set. Both belong to the outgoing document.
        /// </summary>
        void SetDoc(PdfDoc doc, int page)
        {
            Viewer.CommitEdit();
            RememberPosition();
            Doc = doc;
            // Snapshots, thumbnails, cached renders and search results all belong to the previous
            // document, so they are dropped here.
            _undo.Clear();
            _redo.Clear();
            Thumbs.Clear();
            Viewer.Cache.Clear();
            _searchFor = null;
            _searchInfo.Text = "";
            // The organiser, if it was open, is replaced by the viewer.
            _center.Child = Viewer;
            Viewer.SetDocument(doc, page);
            _side.Build(doc);
            _side.SetCurrent(Viewer.CurrentPage);
            _marksShown.Clear();
            DocumentName = doc.Name;
            Dirty = false;
            RefreshMarks();
            BuildStyleCard();
            Viewer.FocusView();
        }

        /// <summary>
        /// Only a document with a path on disk has a remembered page.
        /// </summary>
        void RememberPosition()
        {
            if (Doc != null && Doc.Path != null) Positions.Set(Doc.Path, Viewer.CurrentPage);
        }

        /// <summary>Writes the pages off the UI thread's way, with progress in the status bar.</summary>
        async Task<BuildResult> Build(IList<PageItem> pages, bool flatten)
        {
            // Writes the pages off the UI thread. The status bar shows progress from 1: with i = 0
            // and n = 12 it reads "Writing page 1 of 12…". The page list is copied, so later edits
            // to it do not touch a write in progress. Failure is reported and returns null, and
            // the finally block always resets the flag and the status.
            if (_busy) { Toast("Still writing the last file"); return null; }
            _busy = true;
            try
            {
                return await Exporter.BuildAsync(pages.ToList(), flatten, Stem(),
                    (i, n) => _stInfo.Text = "Writing page " + (i + 1) + " of " + n + "…");
            }
            catch (Exception ex) { Failed("write the PDF", ex); return null; }
            finally { _busy = false; _stInfo.Text = ""; }
        }

        async Task<bool> SaveAsync()
        {
            // With no document there is nothing to save, which counts as success for callers such
            // as ConfirmDiscard.
            if (Doc == null) return true;
            return Doc.Path == null ? await SaveAsAsync() : await SaveToAsync(Doc.Path);
        }

        async Task<bool> SaveAsAsync()
        {
            if (Doc == null) return true;
            // The dialog suggests the document's name; cancelling gives false.
            var f = Dialogs.SaveFile(PdfFilter, Doc.Name);
            return f != null && await SaveToAsync(f);
        }

        /// <summary>Untouched pages keep the main file's own bytes, and a changed page list is
        /// copied as it is; the marks go to the .cwpdf beside the file, so they stay editable;
        /// Export flattened burns them in instead.</summary>
        async Task<bool> SaveToAsync(string path)
        {
            // The document is captured before the await, so the path and name set below belong to
            // the document that was written.
            Viewer.CommitEdit();
            var doc = Doc;
            var pages = doc.Pages.ToList();
            // When the page list is pristine, no rebuild is needed and the main file's bytes are
            // written as they are.
            var res = doc.PagesPristine ? new BuildResult { Bytes = doc.Main.Bytes } : await Build(pages, false);
            if (res == null) return false;
            try { Exporter.WritePdfWithSidecar(path, pages, res); }
            catch (Exception ex) { Failed("save", ex); return false; }
            // The path changes only after a successful write, so a failed Save As leaves the old
            // target in place.
            doc.Path = path;
            DocumentName = Doc.Name;
            Dirty = false;
            Recent.Add(AppKey, path);
            Toast("Saved " + doc.Name);
            return true;
        }

        /// <summary>Save for ConfirmDiscard, which needs the answer at once: the dispatcher keeps
        /// running while the file is written.</summary>
        bool SaveNow()
        {
            // If the save has not finished, a nested dispatcher frame runs until a continuation on
            // the UI context ends it. Result is then ready, and it is false when the save failed
            // or was cancelled.
            var t = SaveAsync();
            if (!t.IsCompleted)
            {
                var frame = new DispatcherFrame();
                t.ContinueWith(_ => frame.Continue = false, TaskScheduler.FromCurrentSynchronizationContext());
                Dispatcher.PushFrame(frame);
            }
            return t.Result;
        }

        /// <summary>
        /// Pages are built flattened and only the PDF bytes are written; no marks file is written
        /// beside it.
        /// </summary>
        async void ExportFlattened()
        {
            if (Doc == null) return;
            var f = Dialogs.SaveFile(PdfFilter, Stem() + " (flattened).pdf");
            if (f == null) return;
            Viewer.CommitEdit();
            var res = await Build(Doc.Pages, true);
            if (res == null) return;
            try
            {
                File.WriteAllBytes(f, res.Bytes);
                Toast("Exported " + Path.GetFileName(f));
            }
            catch (Exception ex) { Failed("export", ex); }
        }

        void Print()
        {
            if (Doc == null) return;
            Viewer.CommitEdit();
            var pd = new PrintDialog();
            if (pd.ShowDialog() != true) return;
            try
            {
                // Pages are laid out for the printer's printable area.
                pd.PrintDocument(new PagePaginator(Doc.Pages.ToList(), new Size(pd.PrintableAreaWidth, pd.PrintableAreaHeight)), Doc.Name);
                Toast("Sent to the printer");
            }
            catch (Exception ex) { Failed("print", ex); }
        }

        // ---------------------------------------------------------------- backstage, status, keys

        void BuildBackstage()
        {
            // The backstage commands reuse the same methods as the shortcuts and the ribbon.
            BackstageItems.Add(new BackstageItem("\uE8E5", "Open", OpenDialog));
            BackstageItems.Add(new BackstageItem("\uE74E", "Save", () => _ = SaveAsync()));
            BackstageItems.Add(new BackstageItem("\uE792", "Save As", () => _ = SaveAsAsync()));
            BackstageItems.Add(new BackstageItem("\uEDE1", "Export flattened", ExportFlattened));
            BackstageItems.Add(new BackstageItem("\uE8F1", "Combine files", CombineFiles));
            BackstageItems.Add(new BackstageItem("\uE749", "Print", Print));
            BackstageItems.Add(new BackstageItem("\uE711", "Close", Close));
            // Picking a recent file hides the backstage first, then opens the file if
            // ConfirmDiscard allows it.
            BackstageHome = () => Recent.Panel(AppKey, f =>
            {
                HideBackstage();
                if (ConfirmDiscard(SaveNow)) _ = OpenPath(f);
            });
        }

        /// <summary>
        /// Five status fields, in order: page, tool, marks, zoom and info. Info shows opening and
        /// writing progress.
        /// </summary>
        void BuildStatus()
        {
            _stPage = AddStatus("");
            _stTool = AddStatus("");
            _stMarks = AddStatus("");
            _stZoom = AddStatus("", true);
            _stInfo = AddStatus("", true);
        }

        void UpdateStatus()
        {
            // The tool name is shown even with no document open.
            _stTool.Text = _toolNames[Viewer.Tool];
            if (Doc == null) { _stPage.Text = "No document open"; _stMarks.Text = ""; _stZoom.Text = ""; return; }
            _stPage.Text = "Page " + (Viewer.CurrentPage + 1) + " of " + Viewer.PageCount;
            int n = Doc.AnnotCount;
            _stMarks.Text = n == 0 ? "" : n == 1 ? "1 mark" : n + " marks";
            // A zoom of 1.257 shows as "126%".
            _stZoom.Text = Math.Round(Viewer.Zoom * 100) + "%";
        }

        /// <summary>
        /// Ctrl+Shift+Z also redoes, and zoom keys work from both the main row and the numeric
        /// keypad.
        /// </summary>
        void BuildShortcuts()
        {
            var ctrl = ModifierKeys.Control;
            var cs = ModifierKeys.Control | ModifierKeys.Shift;
            Shortcut(Key.O, ctrl, OpenDialog);
            Shortcut(Key.S, ctrl, () => _ = SaveAsync());
            Shortcut(Key.S, cs, () => _ = SaveAsAsync());
            Shortcut(Key.E, cs, ExportFlattened);
            Shortcut(Key.P, ctrl, Print);
            Shortcut(Key.Z, ctrl, Undo);
            Shortcut(Key.Y, ctrl, Redo);
            Shortcut(Key.Z, cs, Redo);
            Shortcut(Key.F, ctrl, FocusSearch);
            Shortcut(Key.F3, ModifierKeys.None, () => FindNext(1));
            Shortcut(Key.F3, ModifierKeys.Shift, () => FindNext(-1));
            Shortcut(Key.G, ctrl, GoToPageDialog);
            Shortcut(Key.OemPlus, ctrl, () => Viewer.ZoomStep(1, null));
            Shortcut(Key.Add, ctrl, () => Viewer.ZoomStep(1, null));
            Shortcut(Key.OemMinus, ctrl, () => Viewer.ZoomStep(-1, null));
            Shortcut(Key.Subtract, ctrl, () => Viewer.ZoomStep(-1, null));
            Shortcut(Key.D0, ctrl, () => Viewer.SetFit(FitMode.Page));
            Shortcut(Key.D1, ctrl, () => Viewer.ZoomTo(1));
            Shortcut(Key.D2, ctrl, () => Viewer.SetFit(FitMode.Width));
            Shortcut(Key.R, ctrl, () => RotateView(90));
            Shortcut(Key.R, cs, () => RotateView(-90));
        }

        void OnDrop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            // Only the first .pdf or .cwpdf among the dropped files is opened; the rest are
            // ignored.
            var f = ((string[])e.Data.GetData(DataFormats.FileDrop)).FirstOrDefault(x =>
                x.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) || x.EndsWith(".cwpdf", StringComparison.OrdinalIgnoreCase));
            if (f != null && ConfirmDiscard(SaveNow)) _ = OpenPath(f);
        }

        void OnClosing(object sender, CancelEventArgs e)
        {
            // The open edit is committed first, so a mark still being edited is in the document
            // before the unsaved-changes question and any save.
            Viewer.CommitEdit();
            if (!ConfirmDiscard(SaveNow)) { e.Cancel = true; return; }
            // The position is stored only when the close goes ahead.
            RememberPosition();
        }

        /// <summary>Hooks for --view: organise, single, spread, night, sepia, rotate, ribbon,
        /// backstage, tab:NAME, tool:NAME, search:WORDS and select (the first mark).</summary>
        public void RunViewHook(string hook)
        {
            // The hook is split at its first colon, so "search:two words" gives the name "search"
            // and the argument "two words". Unknown names do nothing.
            int c = hook.IndexOf(':');
            string name = c < 0 ? hook : hook.Substring(0, c), arg = c < 0 ? "" : hook.Substring(c + 1);
            Tool tool;
            switch (name)
            {
                case "organise": OpenOrganise(); break;
                case "single": SetMode(ViewMode.Single); break;
                case "spread": SetMode(ViewMode.Spread); break;
                case "night": SetTone(ReadingTone.Night); break;
                case "sepia": SetTone(ReadingTone.Sepia); break;
                case "rotate": RotateView(90); break;
                case "ribbon": Ribbon.SetOpen(true, false); break;
                case "backstage": ShowBackstage(); break;
                // Tab names must match exactly, as in "tab:Fill & Sign".
                case "tab": if (_tabs.ContainsKey(arg)) Ribbon.Show(_tabs[arg]); break;
                // Tool names are parsed from the Tool enum without regard to case.
                case "tool": if (Enum.TryParse(arg, true, out tool)) SetTool(tool); break;
                case "search": _searchBox.Text = arg; FindNext(1); break;
                case "select":
                    if (Doc == null) break;
                    // Reveals the first mark on the first page that has any.
                    var page = Doc.Pages.FirstOrDefault(p => p.Annots.Count > 0);
                    if (page != null) Viewer.RevealAnnot(page, page.Annots[0]);
                    break;
            }
        }
    }
}
