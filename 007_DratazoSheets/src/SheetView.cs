/*
 * Hosts one workbook's editing surface in WPF, with a name box and formula bar on top, a SheetGrid
 * drawing surface under a Canvas overlay that carries the in-place editor and the chart cards, and
 * a tab strip with a horizontal scrollbar at the bottom. Keys and menu actions either change the
 * selection fields, enter edit mode, or run a change through Mutate. Mutate commits any pending
 * edit, snapshots every sheet for undo, applies the change, then recalculates and redraws through
 * AfterChange. The in-cell Editor and the FormulaBox copy each other's text, with the _sync flag
 * stopping the echo. Scroll position and selection are remembered per sheet name, and the internal
 * clipboard keeps cloned cells next to the tab-separated text it places on the system clipboard.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Text;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Runtime.InteropServices;
using System.Threading;

namespace Dratazo.Sheets {
    /// <summary>One sheet's worth of document: formula bar, the cell grid, charts, tab strip.</summary>
    public class SheetView : Grid {
        /// <summary>
        /// LoadWorkbook replaces this reference. The S accessor reads Wb.Current on every use, so
        /// changing Wb.Active changes which sheet every action targets.
        /// </summary>
        public Workbook Wb;
        public readonly SheetGrid Surface;
        /// <summary>
        /// Shares the cell-area grid cell with Surface. PlaceOverlay offsets its margin by the
        /// header width and height, so the editor and the chart cards are positioned in cell-area
        /// coordinates. ClipToBounds keeps them from drawing over the headers or the scrollbar.
        /// </summary>
        public readonly Canvas Overlay = new Canvas();
        /// <summary>
        /// Editor is the textbox inside the cell and FormulaBox is the one in the bar. Both feed
        /// OnEditorText and EditorKey, and ActiveBox picks the one that holds keyboard focus as the
        /// text to commit or point into.
        /// </summary>
        public readonly TextBox Editor = new TextBox(), FormulaBox = new TextBox(), NameBox = new TextBox();
        private readonly ScrollBar _vbar = new ScrollBar(), _hbar = new ScrollBar();
        private readonly StackPanel _tabs = new StackPanel();
        private readonly ScrollViewer _tabScroll = new ScrollViewer();
        /// <summary>
        /// UpdateEditButtons enables these two only while an edit is in progress.
        /// </summary>
        private readonly Button _cancelBtn, _enterBtn;
        /// <summary>
        /// Holds one card per chart model of the current sheet. RebuildCharts recreates the list
        /// from scratch, and PlaceOverlay and zoom changes reposition or redraw every card in it.
        /// </summary>
        private readonly List<ChartCard> _cards = new List<ChartCard>();
        private readonly Button _addSheet;

        // ---- selection / active cell ----
        public int ActR, ActC;           // the anchor (white) cell
        /// <summary>
        /// _anR/_anC is the selection anchor and _endR/_endC the corner that Shift+arrows move.
        /// Selection builds a CellRange from the two. The active cell usually equals the anchor,
        /// but SelectRange, SelectRows and SelectColumns can place it elsewhere.
        /// </summary>
        private int _anR, _anC, _endR, _endC;

        // ---- editing ----
        private bool _editing, _f2, _sync;
        /// <summary>
        /// True only while PointRef assigns the new text, so the TextChanged it fires does not
        /// reset _refStart.
        /// </summary>
        private bool _pointing;
        /// <summary>
        /// The edit target is captured at BeginEdit. CommitEdit writes there and PlaceEditor
        /// positions against it, whatever the active cell has become since.
        /// </summary>
        private int _editR, _editC;
        private Sheet _editSheet;
        /// <summary>
        /// This is the span of the reference that PointRef inserted last, with -1 meaning none.
        /// While the caret sits right at its end, the next pointed reference replaces it instead of
        /// being inserted beside it.
        /// </summary>
        private int _refStart = -1, _refLen;

        // ---- undo / redo ----
        private class Snapshot {
            /// <summary>
            /// Holds deep clones of every sheet, so Restore installs these copies as the workbook's
            /// sheet list instead of editing the live sheets back.
            /// </summary>
            public List<Sheet> Sheets;
            public int Active;
            public int ActR, ActC, AnR, AnC, EndR, EndC;
        }
        /// <summary>
        /// PushUndo caps the undo list at 80 entries by dropping the oldest. Any new change clears
        /// redo.
        /// </summary>
        private readonly List<Snapshot> _undo = new List<Snapshot>();
        private readonly List<Snapshot> _redo = new List<Snapshot>();

        // ---- clipboard (Excel marquee) ----
        private class ClipData {
            public Sheet Src;
            public CellRange R;
            /// <summary>
            /// Cells are clones taken at copy time, so later edits to the source don't change what
            /// an internal paste writes. Text is the tab-separated display text sent to the system
            /// clipboard, and Paste compares it against the clipboard to decide whether these cells
            /// still apply.
            /// </summary>
            public Cell[,] Cells;
            public string Text;
            /// <summary>
            /// A cut paste removes the source cells and disables both tiling and formula reference
            /// shifting.
            /// </summary>
            public bool Cut;
        }
        /// <summary>
        /// ClipRange and ClipSheet expose this so the surface can draw the marquee. Escape in the
        /// grid, Restore, LoadWorkbook and a finished cut paste all clear it.
        /// </summary>
        private ClipData _clip;

        // ---- per-sheet memory of scroll + selection ----
        private readonly Dictionary<string, int[]> _viewState = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Raised while UpdateScrollBars writes the bar values, so their ValueChanged handlers do
        /// not call ScrollTo in return.
        /// </summary>
        private bool _syncBars;

        public event Action SelectionChanged, ContentChanged, ModeChanged, ZoomChanged;

        /// <summary>
        /// Builds three rows: the ribbon with the name box and formula bar, the cell area, and the
        /// tab bar. The cell area stacks Surface and Overlay in one auto-stretched column, with the
        /// vertical scrollbar in a second auto-width column.
        /// </summary>
        public SheetView(Workbook wb) {
            Wb = wb;
            var p = Dratazo.Common.Theme.Current;

            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // ribbon + formula bar
            RowDefinitions.Add(new RowDefinition());                              // grid
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // tabs + zoom
            Background = Brushes.White;

            // ---------------- ribbon: formula bar ----------------
            var ribbon = new Border { Background = Dratazo.Common.Theme.B(p.Window), BorderBrush = Dratazo.Common.Theme.B(p.Border), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(6, 5, 6, 5) };
            var barRow = new DockPanel();
            NameBox.Width = 100; NameBox.Padding = new Thickness(4, 2, 4, 2); NameBox.VerticalContentAlignment = VerticalAlignment.Center; NameBox.FontSize = 12.5; NameBox.BorderBrush = Dratazo.Common.Theme.B(p.Border);
            NameBox.ToolTip = "Name box: type a cell like B7 or a range like A1:C10 and press Enter";
            DockPanel.SetDock(NameBox, Dock.Left);
            barRow.Children.Add(NameBox);
            var fxPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 0, 6, 0) };
            // Ribbon_IconButton makes these buttons non-focusable, so a click leaves keyboard
            // focus in the editor while Cancel or Enter runs.
            _cancelBtn = Ribbon_IconButton("\uE711", "Cancel (Esc)", delegate { CancelEdit(); FocusGrid(); });
            _enterBtn = Ribbon_IconButton("\uE73E", "Enter", delegate { CommitEdit(); FocusGrid(); });
            var fxBtn = new Button {
                Content = new TextBlock { Text = "fx", FontStyle = FontStyles.Italic, FontFamily = new FontFamily("Cambria, Times New Roman"), FontSize = 15 },
                Padding = new Thickness(8, 0, 8, 0), ToolTip = "Insert function"
            };
            fxBtn.Focusable = false;
            // The fx button only raises InsertFunctionRequested. What happens next is up to
            // whoever subscribes, typically by calling InsertFunctionText.
            fxBtn.Click += delegate { if (InsertFunctionRequested != null) InsertFunctionRequested(); };
            fxPanel.Children.Add(_cancelBtn); fxPanel.Children.Add(_enterBtn); fxPanel.Children.Add(fxBtn);
            DockPanel.SetDock(fxPanel, Dock.Left);
            barRow.Children.Add(fxPanel);
            var fxBorder = new Border { BorderBrush = Dratazo.Common.Theme.B(p.Border), BorderThickness = new Thickness(1), Background = Brushes.White };
            FormulaBox.BorderThickness = new Thickness(0); FormulaBox.Padding = new Thickness(4, 2, 4, 2); FormulaBox.FontSize = 13; FormulaBox.FontFamily = new FontFamily("Calibri, Segoe UI");
            FormulaBox.VerticalContentAlignment = VerticalAlignment.Center;
            fxBorder.Child = FormulaBox;
            barRow.Children.Add(fxBorder);
            ribbon.Child = barRow;
            Children.Add(ribbon);

            // ---------------- grid + scrollbars + in-place editor ----------------
            var middle = new Grid();
            middle.ColumnDefinitions.Add(new ColumnDefinition());
            middle.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            Surface = new SheetGrid(this);
            middle.Children.Add(Surface);

            Overlay.ClipToBounds = true;
            Overlay.Children.Add(Editor);
            // A high z-index keeps the editor above the chart cards that RebuildCharts adds to the
            // same canvas later.
            Panel.SetZIndex(Editor, 1000);
            middle.Children.Add(Overlay);

            _vbar.Orientation = Orientation.Vertical; _vbar.SmallChange = 1;
            Grid.SetColumn(_vbar, 1); middle.Children.Add(_vbar);
            Grid.SetRow(middle, 1); Children.Add(middle);

            // ---------------- sheet tabs + horizontal scrollbar ----------------
            var tabBar = new Border { Background = Dratazo.Common.Theme.B(p.Window), BorderBrush = Dratazo.Common.Theme.B(p.Border), BorderThickness = new Thickness(0, 1, 0, 0) };
            var tabGrid = new Grid();
            // The tab strip takes three fifths of the width and the horizontal scrollbar two
            // fifths, with the scrollbar never narrower than 120.
            tabGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
            tabGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star), MinWidth = 120 });
            var tabDock = new DockPanel();
            _addSheet = Ribbon_IconButton("\uE710", "New sheet", delegate { AddSheet(); });
            _addSheet.Margin = new Thickness(6, 2, 4, 2);
            _tabs.Orientation = Orientation.Horizontal;
            // The tab scroller hides its bar but can still scroll, so a long row of tabs doesn't
            // add a second scrollbar beside _hbar.
            _tabScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
            _tabScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            _tabScroll.Content = _tabs;
            _tabScroll.Margin = new Thickness(6, 0, 0, 0);
            tabDock.Children.Add(_tabScroll);
            tabGrid.Children.Add(tabDock);
            _hbar.Orientation = Orientation.Horizontal; _hbar.SmallChange = 1;
            _hbar.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(_hbar, 1); tabGrid.Children.Add(_hbar);
            tabBar.Child = tabGrid;
            Grid.SetRow(tabBar, 2); Children.Add(tabBar);

            // ---------------- events ----------------
            Editor.Visibility = Visibility.Collapsed;
            Editor.BorderThickness = new Thickness(0); Editor.Padding = new Thickness(1, 0, 1, 0);
            Editor.Background = Brushes.White; Editor.VerticalContentAlignment = VerticalAlignment.Center;
            Editor.TextChanged += delegate { OnEditorText(Editor); };
            Editor.PreviewKeyDown += EditorKey;
            FormulaBox.TextChanged += delegate { OnEditorText(FormulaBox); };
            FormulaBox.PreviewKeyDown += EditorKey;
            // Passing fromBar true makes BeginEdit leave focus in the bar and keep the bar's text.
            // Edit mode is chosen, so arrow keys move the caret there.
            FormulaBox.GotKeyboardFocus += delegate {
                if (!_editing) BeginEdit(null, true, true);  // clicking into the bar edits the cell
            };
            // Focusing the name box commits any pending edit first. SelectAll is queued on the
            // dispatcher so it runs after the focus change has finished.
            NameBox.GotKeyboardFocus += delegate {
                CommitEdit();
                NameBox.Dispatcher.BeginInvoke(new Action(delegate { NameBox.SelectAll(); }));
            };
            NameBox.KeyDown += NameBoxKey;
            // A resize changes how many rows and columns fit on screen, so the scroll ranges and
            // the overlay layout are recomputed.
            Surface.SizeChanged += delegate { UpdateScrollBars(); PlaceOverlay(); };
            // Bar values are rounded to whole row and column indices. The _syncBars check ignores
            // changes made by UpdateScrollBars itself.
            _vbar.ValueChanged += delegate { if (!_syncBars) ScrollTo((int)Math.Round(_vbar.Value), Surface.LeftCol); };
            _hbar.ValueChanged += delegate { if (!_syncBars) ScrollTo(Surface.TopRow, (int)Math.Round(_hbar.Value)); };

            // Tabs and chart cards are built once here for the initial sheet, and again whenever
            // the sheet list or the active sheet changes.
            RebuildTabs();
            RebuildCharts();

            // The formula bar and focus are set on Loaded because keyboard focus can only go to an
            // element that is in a loaded tree.
            Loaded += delegate { UpdateFormulaBar(); FocusGrid(); };
            UpdateEditButtons();
        }

        public event Action InsertFunctionRequested;

        /// <summary>
        /// Wraps the shared icon button and turns off focus, so a toolbar click never pulls focus
        /// away from the grid or the editor.
        /// </summary>
        private static Button Ribbon_IconButton(string glyph, string tip, RoutedEventHandler click) {
            var b = Dratazo.Common.RibbonGroup.IconButton(glyph, tip, click);
            b.Focusable = false;
            return b;
        }

        // ---------------- basic accessors ----------------
        private Window Owner { get { return Window.GetWindow(this); } }
        private Sheet S { get { return Wb.Current; } }
        public double Zoom { get { return Surface.Zoom; } }
        public CellRange Selection { get { return new CellRange(_anR, _anC, _endR, _endC); } }
        public bool IsEditing { get { return _editing; } }
        public int EditRow { get { return _editR; } }
        public int EditCol { get { return _editC; } }
        public string EditSheetName { get { return _editSheet == null ? "" : _editSheet.Name; } }
        /// <summary>
        /// Reads from whichever box has focus, and is null when no edit is open.
        /// </summary>
        public string EditText { get { return _editing ? ActiveBox.Text : null; } }
        public CellRange? ClipRange { get { return _clip == null ? (CellRange?)null : _clip.R; } }
        public Sheet ClipSheet { get { return _clip == null ? null : _clip.Src; } }
        /// <summary>
        /// Returns FormulaBox when it holds keyboard focus and Editor otherwise, even when no edit
        /// is open. Commit, pointing and function insertion all read and write this box.
        /// </summary>
        private TextBox ActiveBox { get { return FormulaBox.IsKeyboardFocusWithin ? FormulaBox : Editor; } }

        /// <summary>
        /// Point mode shows while PointRef runs or while the caret sits right after the last
        /// pointed reference. Otherwise the mode is Edit after F2 or a bar click, and Enter after
        /// typing began the edit. For example, pointing B3 into '=' gives _refStart 1 and _refLen
        /// 2, so a caret at index 3 reports Point.
        /// </summary>
        public string Mode {
            get {
                if (!_editing) return "Ready";
                if (_pointing || (_refStart >= 0 && ActiveBox.CaretIndex == _refStart + _refLen)) return "Point";
                return _f2 ? "Edit" : "Enter";
            }
        }

        /// <summary>
        /// Returns a new default CellFormat when the cell or its format is absent, so callers can
        /// read Bold and similar properties without null checks. The toggles below read it, then
        /// write through ApplyFormat.
        /// </summary>
        public CellFormat ActiveFormat {
            get {
                var c = S.Get(ActR, ActC);
                return c == null || c.FormatParser == null ? new CellFormat() : c.FormatParser;
            }
        }

        // ================= selection / navigation =================
        public void FocusGrid() { Surface.Focus(); Keyboard.Focus(Surface); }
        private void Raise(Action a) { if (a != null) a(); }
        /// <summary>
        /// Rows are indices 0 to 65535 and columns 0 to 255. Every selection entry point clamps to
        /// these limits, and the bulk actions test against the same bounds.
        /// </summary>
        private static int ClampR(int r) { return Math.Max(0, Math.Min(65535, r)); }
        private static int ClampC(int c) { return Math.Max(0, Math.Min(255, c)); }

        /// <summary>
        /// This is the shared tail of every selection change: it tells the surface, repaints,
        /// refreshes the name box and formula bar, and raises SelectionChanged.
        /// </summary>
        private void SelChanged() {
            Surface.NoteSelectionChange();
            Surface.InvalidateVisual();
            UpdateFormulaBar();
            Raise(SelectionChanged);
        }

        /// <summary>
        /// Collapses the selection to a single cell and scrolls it into view.
        /// </summary>
        public void SetActive(int r, int c) {
            ActR = _anR = _endR = ClampR(r);
            ActC = _anC = _endC = ClampC(c);
            EnsureVisible(ActR, ActC);
            SelChanged();
        }
        /// <summary>
        /// Moves only the end corner. When the selection runs from row 0 to 65535 or from column 0
        /// to 255, scrolling is skipped, so extending a whole-row or whole-column selection does
        /// not jump to the sheet's far edge.
        /// </summary>
        public void ExtendTo(int r, int c) {
            _endR = ClampR(r); _endC = ClampC(c);
            bool fullRow = (_anR == 0 && _endR == 65535);
            bool fullCol = (_anC == 0 && _endC == 255);
            if (!fullRow && !fullCol) EnsureVisible(_endR, _endC);
            SelChanged();
        }
        /// <summary>
        /// The far corner is scrolled into view first and the active cell second. When both can't
        /// fit on screen, the view ends up showing the active cell.
        /// </summary>
        public void SelectRange(CellRange rg, int activeR, int activeC) {
            _anR = rg.Row1; _anC = rg.Col1; _endR = rg.Row2; _endC = rg.Col2;
            ActR = activeR; ActC = activeC;
            EnsureVisible(rg.Row2, rg.Col2);
            EnsureVisible(activeR, activeC);
            SelChanged();
        }
        /// <summary>
        /// Commits any edit, then spans every row and column.
        /// </summary>
        public void SelectAll() { CommitEdit(); _anR = 0; _anC = 0; _endR = 65535; _endC = 255; SelChanged(); }
        /// <summary>
        /// Selects whole columns c1 to c2 over rows 0 to 65535. With newAnchor the active cell
        /// moves to column c1 at the top visible row. Without it only the end column changes, which
        /// is how Shift extends a column selection.
        /// </summary>
        public void SelectColumns(int c1, int c2, bool newAnchor) {
            if (newAnchor) { _anC = ClampC(c1); ActC = _anC; ActR = Surface.TopRow; }
            _anR = 0; _endR = 65535; _endC = ClampC(c2);
            SelChanged();
        }
        /// <summary>
        /// This is the row counterpart of SelectColumns. The active cell goes to row r1 at the
        /// leftmost visible column when a new anchor is set.
        /// </summary>
        public void SelectRows(int r1, int r2, bool newAnchor) {
            if (newAnchor) { _anR = ClampR(r1); ActR = _anR; ActC = Surface.LeftCol; }
            _anC = 0; _endC = 255; _endR = ClampR(r2);
            SelChanged();
        }
        /// <summary>
        /// Extending steps from the end corner and plain moves step from the active cell. ExtendTo
        /// and SetActive clamp the target, so moving off the sheet edge stays at the edge.
        /// </summary>
        public void Move(int dr, int dc, bool extend) { if (extend) ExtendTo(_endR + dr, _endC + dc); else SetActive(ActR + dr, ActC + dc); }
        /// <summary>
        /// Implements the Ctrl+arrow target. If the current and next cells both hold data, it walks
        /// to the last non-blank cell of that run. Otherwise it skips blanks to the next non-blank
        /// cell. Going down or right past MaxRow or MaxCol returns the sheet edge on that axis.
        /// Example: with data in A1:A5, Down from A1 returns A5, and Down from A5 finds A6 blank,
        /// passes MaxRow 4 and returns row 65535.
        /// </summary>
        private int[] Edge(int r, int c, int dr, int dc) {
            var s = S;
            Func<int, int, bool> inb = delegate(int rr, int cc) { return rr >= 0 && cc >= 0 && rr < 65536 && cc < 256; };
            int nr = r + dr, nc = c + dc;
            // Already at the sheet edge in that direction, so the position is unchanged.
            if (!inb(nr, nc)) return new int[] { r, c };
            if (!s.IsBlank(r, c) && !s.IsBlank(nr, nc)) {
                while (inb(nr + dr, nc + dc) && !s.IsBlank(nr + dr, nc + dc)) { nr += dr; nc += dc; }
                return new[] { nr, nc };
            }
            int maxR = s.MaxRow, maxC = s.MaxCol;
            while (inb(nr, nc) && s.IsBlank(nr, nc)) {
                if ((dr > 0 && nr > maxR) || (dc > 0 && nc > maxC))
                    return new[] { dr > 0 ? 65535 : nr, dc > 0 ? 255 : nc };
                nr += dr; nc += dc;
            }
            // The scan ran off the sheet while moving up or left through blanks, so it steps back
            // onto row 0 or column 0.
            if (!inb(nr, nc)) { nr -= dr; nc -= dc; }
            return new[] { nr, nc };
        }
        /// <summary>
        /// Extending jumps from the end corner so repeated Ctrl+Shift+arrows keep growing the
        /// range, while a plain jump starts from the active cell.
        /// </summary>
        private void Jump(int dr, int dc, bool extend) {
            int[] t = extend ? Edge(_endR, _endC, dr, dc) : Edge(ActR, ActC, dr, dc);
            if (extend) ExtendTo(t[0], t[1]); else SetActive(t[0], t[1]);
        }

        /// <summary>
        /// Scrolls only as far as needed. A target above or left of the view becomes the new top or
        /// left. Otherwise the top advances one row at a time until the height from the top row
        /// through row r, times the zoom, fits the viewport height. Columns use the same loop.
        /// Nothing scrolls down or right while the surface has no size yet.
        /// </summary>
        public void EnsureVisible(int r, int c) {
            var s = S;
            double z = Surface.Zoom;
            int top = Surface.TopRow, left = Surface.LeftCol;
            double viewH = Surface.ActualHeight - Surface.HeaderH;
            double viewW = Surface.ActualWidth - Surface.HeaderW;
            if (r < top) top = r;
            else if (viewH > 0) {
                if (r > top + 400) top = Math.Max(0, r - 5);   // don't reflow the whole viewport for big jumps
                while (top < r && (s.RowTop(r + 1) - s.RowTop(top)) * z > viewH) top++;
            }
            if (c < left) left = c;
            else if (viewW > 0) {
                while (left < c && (s.ColLeft(c + 1) - s.ColLeft(left)) * z > viewW) left++;
            }
            // Calls ScrollTo only on an actual change, avoiding a relayout and repaint.
            if (top != Surface.TopRow || left != Surface.LeftCol) ScrollTo(top, left);
        }
        /// <summary>
        /// Clamps both indices and returns early when nothing moves. Otherwise it updates the
        /// scrollbars and the overlay positions, then repaints.
        /// </summary>
        public void ScrollTo(int top, int left) {
            top = ClampR(top); left = ClampC(left);
            if (top == Surface.TopRow && left == Surface.LeftCol) return;
            Surface.TopRow = top; Surface.LeftCol = left;
            UpdateScrollBars(); PlaceOverlay(); Surface.InvalidateVisual();
        }
        public void ScrollBy(int dr, int dc) { ScrollTo(Surface.TopRow + dr, Surface.LeftCol + dc); }

        /// <summary>
        /// Scroll ranges grow with the data and with the current position. Rows reach at least
        /// 1000, or 40 past MaxRow, or 40 past the last visible row, capped at 65536. Columns reach
        /// at least 52, 10 past MaxCol or 6 past the view, capped at 256. Example: MaxRow 10,
        /// TopRow 0 and 30 full rows give max(1000, 50, 70) = 1000, so the vertical maximum is 970.
        /// </summary>
        private void UpdateScrollBars() {
            _syncBars = true;
            int vr = Surface.FullRows, vc = Surface.FullCols;
            int maxR = Math.Min(65536, Math.Max(1000, Math.Max(S.MaxRow + 40, Surface.TopRow + vr + 40)));
            int maxC = Math.Min(256, Math.Max(52, Math.Max(S.MaxCol + 10, Surface.LeftCol + vc + 6)));
            _vbar.Minimum = 0; _vbar.Maximum = Math.Max(0, maxR - vr); _vbar.ViewportSize = vr; _vbar.LargeChange = vr;
            _vbar.Value = Surface.TopRow;
            _hbar.Minimum = 0; _hbar.Maximum = Math.Max(0, maxC - vc); _hbar.ViewportSize = vc; _hbar.LargeChange = vc;
            _hbar.Value = Surface.LeftCol;
            _syncBars = false;
        }

        // ================= view options =================
        public void SetZoom(double z) {
            // Rounds to steps of 0.05, then clamps to 25% to 400%. For example 1.234 becomes
            // 24.68, rounds to 25, and divided by 20 gives 1.25. Changes under 0.001 are ignored,
            // so repeated calls cause no redraw.
            z = Math.Max(0.25, Math.Min(4.0, Math.Round(z * 20) / 20));
            if (Math.Abs(z - Surface.Zoom) < 0.001) return;
            Surface.Zoom = z;
            UpdateScrollBars(); PlaceOverlay();
            // Chart cards render at the zoom, so each one is redrawn as well as repositioned.
            foreach (var cc in _cards) cc.Redraw();
            Surface.InvalidateVisual();
            Raise(ZoomChanged);
        }
        /// <summary>
        /// Gridlines are stored on the sheet and mark the document changed. Headings live only on
        /// the surface, but they change the header offsets, so the overlay is placed again.
        /// </summary>
        public void SetGridlines(bool on) { S.ShowGridlines = on; Surface.InvalidateVisual(); MarkDirty(); }
        public void SetHeadings(bool on) { Surface.ShowHeadings = on; Surface.InvalidateVisual(); PlaceOverlay(); }

        /// <summary>
        /// The overlay's top-left follows the header size and its right margin equals the vertical
        /// scrollbar width. Every chart card and the editor are then positioned inside it.
        /// </summary>
        private void PlaceOverlay() {
            Overlay.Margin = new Thickness(Surface.HeaderW, Surface.HeaderH, _vbar.ActualWidth, 0);
            foreach (var c in _cards) c.Place();
            PlaceEditor();
        }
        /// <summary>
        /// Called after row heights or column widths change: repaints, recomputes the scroll ranges
        /// and moves the overlay children.
        /// </summary>
        public void LayoutChanged() { Surface.InvalidateVisual(); UpdateScrollBars(); PlaceOverlay(); }
        public void MarkDirty() { Raise(ContentChanged); }

        // ================= formula bar / name box =================
        private void UpdateFormulaBar() {
            // The name box always shows the active cell. During an edit the formula bar holds the
            // live edit text, so it is left alone. The _sync guard keeps the refresh from being
            // treated as typing.
            NameBox.Text = Addr.Name(ActR, ActC);
            if (_editing) return;
            var c = S.Get(ActR, ActC);
            _sync = true; FormulaBox.Text = c != null ? c.Raw : ""; _sync = false;
        }
        /// <summary>
        /// Accepts either 'Sheet!A1:C10' or 'A1'. Text before the last '!', with surrounding
        /// apostrophes trimmed, switches to that sheet if one exists. An unknown sheet name is
        /// ignored and the address applies to the current sheet. The parsed range's top-left cell
        /// becomes the active cell. Escape restores the active cell's name.
        /// </summary>
        private void NameBoxKey(object sender, KeyEventArgs e) {
            if (e.Key == Key.Escape) { UpdateFormulaBar(); FocusGrid(); e.Handled = true; return; }
            if (e.Key != Key.Return) return;
            e.Handled = true;
            string t = NameBox.Text.Trim();
            int bang = t.LastIndexOf('!');
            if (bang > 0) {
                string sn = t.Substring(0, bang).Trim('\'');
                var ws = Wb.FindSheet(sn);
                if (ws != null) SwitchSheet(Wb.Sheets.IndexOf(ws));
                t = t.Substring(bang + 1);
            }
            CellRange parsed;
            if (Addr.TryParseRange(t, out parsed)) SelectRange(parsed, parsed.Row1, parsed.Col1);
            else Dratazo.Common.Dialogs.Info(Owner, "Name box", "\"" + NameBox.Text + "\" is not a valid cell reference. Try something like B7 or A1:C10.");
            UpdateFormulaBar();
            FocusGrid();
        }

        // ================= cell editing =================
        public void BeginEdit(string initial, bool f2, bool fromBar) {
            // initial null keeps the cell's raw text, while a string such as "" from Backspace
            // replaces it. f2 picks Edit rather than Enter mode. fromBar leaves focus and text in
            // the formula bar. A second call while editing does nothing.
            if (_editing) return;
            var c = S.Get(ActR, ActC);
            string raw = c != null ? c.Raw : "";
            string start = initial != null ? initial : raw;
            _editing = true; _f2 = f2; _editR = ActR; _editC = ActC; _editSheet = S; _refStart = -1; _pointing = false;
            // Any range selection collapses to the edit cell, so pointing and the selection
            // outline start from one cell.
            _anR = _endR = ActR; _anC = _endC = ActC;
            EnsureVisible(ActR, ActC);
            var fmt = c != null ? c.FormatParser : null;
            // The editor copies the cell's font, zoom-scaled size, weight, style, colour and fill
            // so the typed text looks like the rendered cell. Calibri and black on white are used
            // when the cell has no format.
            Editor.FontFamily = new FontFamily(fmt != null && fmt.FontFamily != null ? fmt.FontFamily : "Calibri");
            Editor.FontSize = SheetGrid.PxSize(fmt) * Surface.Zoom;
            Editor.FontWeight = fmt != null && fmt.Bold ? FontWeights.Bold : FontWeights.Normal;
            Editor.FontStyle = fmt != null && fmt.Italic ? FontStyles.Italic : FontStyles.Normal;
            Editor.Foreground = fmt != null && fmt.FontColor != null ? Dratazo.Common.Theme.B(fmt.FontColor) : Brushes.Black;
            Editor.Background = fmt != null && fmt.Fill != null ? Dratazo.Common.Theme.B(fmt.Fill) : Brushes.White;
            // Both boxes are filled under _sync so OnEditorText does not treat the initial text as
            // typing and reset pointing.
            _sync = true; Editor.Text = start; if (!fromBar) FormulaBox.Text = start; _sync = false;
            Editor.Visibility = Visibility.Visible;
            PlaceEditor();
            if (!fromBar) {
                Editor.Focus(); Keyboard.Focus(Editor);
                // The caret goes to the end, so typed characters extend the starting text.
                Editor.CaretIndex = start.Length;
            }
            Surface.InvalidateVisual();
            UpdateEditButtons();
            Raise(ModeChanged);
            Raise(SelectionChanged);
        }

        /// <summary>
        /// Only positions the editor during an edit. When the current sheet differs from the edit
        /// sheet the editor is hidden instead of moved. The width grows with the text plus two 'M'
        /// widths of slack, up to the room left in the overlay, and never drops below the cell
        /// width minus 3. Example: a 64px cell, 150px of text and 300px of room give a 150px
        /// editor.
        /// </summary>
        private void PlaceEditor() {
            if (!_editing) return;
            if (!ReferenceEquals(S, _editSheet)) { Editor.Visibility = Visibility.Hidden; return; }
            Editor.Visibility = Visibility.Visible;
            var r = Surface.CellRect(_editR, _editC);
            // Surface coordinates include the headers, so their size is subtracted to reach
            // overlay coordinates. The extra 2px insets the editor inside the cell border.
            double x = r.X - Surface.HeaderW + 2, y = r.Y - Surface.HeaderH + 2;
            var c = S.Get(_editR, _editC);
            double want = Surface.MeasureText(Editor.Text + "MM", c != null ? c.FormatParser : null) * Surface.Zoom;
            double maxW = Math.Max(r.Width - 3, Overlay.ActualWidth - x - 4);
            Editor.Width = Math.Max(r.Width - 3, Math.Min(want, maxW));
            Editor.Height = Math.Max(8, r.Height - 3);
            Canvas.SetLeft(Editor, x); Canvas.SetTop(Editor, y);
        }

        /// <summary>
        /// Typing into the focused formula bar while no edit is open starts one first. Other
        /// changes outside an edit are ignored. During an edit the other box gets a copy under
        /// _sync. Typing that does not come from PointRef forgets the pointed reference, so the
        /// next arrow key inserts a new one instead of replacing.
        /// </summary>
        private void OnEditorText(TextBox source) {
            if (_sync) return;
            if (!_editing) {
                if (ReferenceEquals(source, FormulaBox) && FormulaBox.IsKeyboardFocusWithin) BeginEdit(null, true, true);
                else return;
            }
            _sync = true;
            if (ReferenceEquals(source, Editor)) FormulaBox.Text = Editor.Text; else Editor.Text = FormulaBox.Text;
            _sync = false;
            if (!_pointing) _refStart = -1;
            PlaceEditor();
            Surface.InvalidateVisual();
            Raise(ModeChanged);
        }

        private void UpdateEditButtons() {
            _cancelBtn.IsEnabled = _editing;
            _enterBtn.IsEnabled = _editing;
        }

        /// <summary>
        /// Reads the text from the focused box, tears down the edit UI, closes unbalanced
        /// parentheses in formulas, and writes to the cell captured at BeginEdit. An unchanged text
        /// takes no undo snapshot and marks nothing dirty. It returns true whether or not an edit
        /// was open.
        /// </summary>
        public bool CommitEdit() {
            if (!_editing) return true;
            string raw = ActiveBox.Text;
            var sheet = _editSheet; int r = _editR, c = _editC;
            EndEditUi();
            if (raw.StartsWith("=") && raw.Length > 1) {
                // Parentheses are counted outside double-quoted strings. For example '=SUM(A1:A3'
                // ends at depth 1 and becomes '=SUM(A1:A3)'. Nothing is added while a string is
                // still open, or when closing parentheses outnumber opening ones.
                int depth = 0; bool inStr = false;
                foreach (char ch in raw) {
                    if (ch == '"') inStr = !inStr;
                    else if (!inStr && ch == '(') depth++;
                    else if (!inStr && ch == ')') depth--;
                }
                if (depth > 0 && !inStr) raw += new string(')', depth);
            }
            var cur = sheet.Get(r, c);
            string curRaw = cur != null ? cur.Raw : "";
            if (raw != curRaw) {
                // The snapshot is taken before SetInput, so undo returns the cell's previous
                // content.
                PushUndo();
                Wb.SetInput(sheet, r, c, raw, true);
                AfterChange(true);
            } else {
                UpdateFormulaBar();
                Surface.InvalidateVisual();
            }
            return true;
        }

        /// <summary>
        /// Discards the typed text without touching the sheet. UpdateFormulaBar then shows the
        /// cell's stored raw text again.
        /// </summary>
        public void CancelEdit() {
            if (!_editing) return;
            EndEditUi();
            UpdateFormulaBar();
            Surface.InvalidateVisual();
        }

        /// <summary>
        /// Focus returns to the grid only if one of the edit boxes had it. A commit triggered by
        /// focusing the name box or by opening a dialog therefore leaves focus where it went.
        /// </summary>
        private void EndEditUi() {
            bool hadFocus = Editor.IsKeyboardFocusWithin || FormulaBox.IsKeyboardFocusWithin;
            _editing = false; _refStart = -1; _pointing = false;
            Editor.Visibility = Visibility.Collapsed;
            UpdateEditButtons();
            if (hadFocus) FocusGrid();
            Raise(ModeChanged);
        }

        // ----- point mode -----
        public bool CanPointRef() {
            // Pointing needs an open formula edit on the sheet being shown, because the pointed
            // cells are taken from the current sheet.
            if (!_editing || !ReferenceEquals(S, _editSheet)) return false;
            var tb = ActiveBox; string t = tb.Text;
            if (!t.StartsWith("=")) return false;
            int i = tb.CaretIndex;
            if (_refStart >= 0 && i == _refStart + _refLen) return true;
            // A reference may be pointed when the last non-space character before the caret is
            // '=', '(', a separator or an operator, as in '=A1+' or '=SUM( '. It is also allowed
            // when the caret still sits right after the previously pointed reference.
            int j = i - 1;
            while (j >= 0 && t[j] == ' ') j--;
            if (j < 0) return false;
            return "=(,;+-*/^&<>:".IndexOf(t[j]) >= 0;
        }
        /// <summary>
        /// Replaces the previous pointed reference when the caret is right after it, and otherwise
        /// inserts at the caret and records that position. Example: with text '=' and caret 1,
        /// pointing B2 gives '=B2' with _refStart 1 and _refLen 2. Pointing B2:C3 next gives
        /// '=B2:C3'. The caret ends after the reference.
        /// </summary>
        public void PointRef(CellRange rg) {
            var tb = ActiveBox;
            string ref1 = rg.ToString();
            string t = tb.Text;
            int i = tb.CaretIndex;
            if (_refStart >= 0 && i == _refStart + _refLen && _refStart + _refLen <= t.Length) {
                t = t.Remove(_refStart, _refLen).Insert(_refStart, ref1);
            } else {
                _refStart = i; t = t.Insert(i, ref1);
            }
            _refLen = ref1.Length;
            // _pointing stays true around the text assignment so the TextChanged it fires keeps
            // _refStart. Mode still reports Point afterwards because the caret sits at the
            // reference's end.
            _pointing = true;
            tb.Text = t;
            tb.CaretIndex = _refStart + _refLen;
            _pointing = false;
            tb.Focus();
            Raise(ModeChanged);
        }

        /// <summary>
        /// Shared by both edit boxes. Keys handled here set Handled so the textbox does not also
        /// process them. Keys left unhandled keep their normal textbox behaviour.
        /// </summary>
        private void EditorKey(object sender, KeyEventArgs e) {
            if (!_editing) return;
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            var tb = (TextBox)sender;
            switch (e.Key) {
            case Key.Return:
                // Alt+Enter puts a line break at the caret instead of committing.
                if ((Keyboard.Modifiers & ModifierKeys.Alt) != 0) {
                    int i = tb.CaretIndex;
                    tb.Text = tb.Text.Insert(i, "\n"); tb.CaretIndex = i + 1;
                } else {
                    CommitEdit();
                    // Ctrl+Enter commits and stays on the cell, while Shift+Enter moves up instead
                    // of down.
                    if (!ctrl) Move(shift ? -1 : 1, 0, false);
                    FocusGrid();
                }
                e.Handled = true;
                break;
            case Key.Tab:
                CommitEdit(); Move(0, shift ? -1 : 1, false); FocusGrid(); e.Handled = true;
                break;
            case Key.Escape:
                CancelEdit(); FocusGrid(); e.Handled = true;
                break;
            case Key.F2:
                // F2 toggles between Edit and Enter mode for the rest of this edit.
                _f2 = !_f2; Raise(ModeChanged); e.Handled = true;
                break;
            case Key.Left: case Key.Right: case Key.Up: case Key.Down:
                if (_f2) return;                 // F2 mode: normal caret movement
                // Only the in-cell editor turns arrows into pointing or committing. In the formula
                // bar arrows always move the caret.
                if (!ReferenceEquals(tb, Editor)) return;
                int dr = (e.Key == Key.Up ? -1 : (e.Key == Key.Down ? 1 : 0));
                int dc = (e.Key == Key.Left ? -1 : (e.Key == Key.Right ? 1 : 0));
                if (tb.Text.StartsWith("=") && CanPointRef()) {
                    // The first arrow starts from the edit cell and later arrows start from the
                    // last pointed cell. Shift keeps the pointed anchor and moves only the far
                    // corner, making a range, while a plain arrow collapses both to the moved
                    // cell. Example: editing C5 with '=', Down points C6, then Shift+Right points
                    // C6:D6.
                    int r0 = _refStart >= 0 ? _pointR : _editR, c0 = _refStart >= 0 ? _pointC : _editC;
                    if (!shift || _refStart < 0) { _pointR = ClampR(r0 + dr); _pointC = ClampC(c0 + dc); _pointAnR = _pointR; _pointAnC = _pointC; }
                    else { _pointR = ClampR(r0 + dr); _pointC = ClampC(c0 + dc); }
                    PointRef(new CellRange(_pointAnR, _pointAnC, _pointR, _pointC));
                    e.Handled = true;
                } else if (!tb.Text.StartsWith("=")) {
                    CommitEdit(); Move(dr, dc, false); FocusGrid(); e.Handled = true;
                }
                break;
            }
        }
        /// <summary>
        /// The pointing cursor and its anchor, which keep their values between arrow presses of one
        /// edit and are read only while _refStart is set.
        /// </summary>
        private int _pointR, _pointC, _pointAnR, _pointAnC;
        /// <summary>
        /// During an edit, inserts 'NAME(' at the caret, prefixed with '=' only when the box is
        /// empty, and leaves the caret after the parenthesis. With no edit open it starts one in
        /// Enter mode with '=NAME('.
        /// </summary>
        public void InsertFunctionText(string name) {
            if (_editing) {
                var tb = ActiveBox;
                int i = tb.CaretIndex;
                string ins = (tb.Text.Length == 0 ? "=" : "") + name + "(";
                tb.Text = tb.Text.Insert(i, ins);
                tb.CaretIndex = i + ins.Length;
                tb.Focus();
            } else {
                BeginEdit("=" + name + "(", false, false);
            }
        }

        // ================= sheet grid keys =================
        public void GridKey(KeyEventArgs e) {
            var mods = Keyboard.Modifiers;
            bool ctrl = (mods & ModifierKeys.Control) != 0;
            bool shift = (mods & ModifierKeys.Shift) != 0;
            // Alt combinations are left unhandled.
            if ((mods & ModifierKeys.Alt) != 0) return;
            switch (e.Key) {
            case Key.Left:  if (ctrl) Jump(0, -1, shift); else Move(0, -1, shift); break;
            case Key.Right: if (ctrl) Jump(0, 1, shift); else Move(0, 1, shift); break;
            case Key.Up:    if (ctrl) Jump(-1, 0, shift); else Move(-1, 0, shift); break;
            case Key.Down:  if (ctrl) Jump(1, 0, shift); else Move(1, 0, shift); break;
            // Page Down and Page Up scroll by a screenful and then move by the same amount, so the
            // active cell keeps its position on screen.
            case Key.Next:  ScrollBy(Surface.FullRows, 0); Move(Surface.FullRows, 0, shift); break;
            case Key.Prior: ScrollBy(-Surface.FullRows, 0); Move(-Surface.FullRows, 0, shift); break;
            // Ctrl+Home goes to A1. Plain Home goes to column 0 of the current row, and with Shift
            // it extends from the end corner's row.
            case Key.Home:  if (ctrl) { if (shift) ExtendTo(0, 0); else SetActive(0, 0); } else { if (shift) ExtendTo(_endR, 0); else SetActive(ActR, 0); } break;
            case Key.End:
                if (ctrl) {
                    // Ctrl+End goes to the last used row and column. Both are clamped to 0 in case
                    // MaxRow or MaxCol is negative.
                    int r = Math.Max(0, S.MaxRow), cc = Math.Max(0, S.MaxCol);
                    if (shift) ExtendTo(r, cc); else SetActive(r, cc);
                } else return;
                break;
            case Key.Return: Move(shift ? -1 : 1, 0, false); break;
            case Key.Tab: Move(0, shift ? -1 : 1, false); break;
            case Key.Delete: ClearContents(); break;
            // Backspace opens an edit with empty text, so committing it clears the cell. F2 opens
            // one with the cell's raw text in Edit mode.
            case Key.Back: BeginEdit("", false, false); break;
            case Key.F2: BeginEdit(null, true, false); break;
            // Escape drops the copy marquee. The internal clip data goes with it, so a later Paste
            // uses the clipboard text alone.
            case Key.Escape: if (_clip != null) { _clip = null; Surface.InvalidateVisual(); } break;
            case Key.A: if (ctrl) SelectAll(); else return; break;
            case Key.Z: if (ctrl) Undo(); else return; break;
            case Key.Y: if (ctrl) Redo(); else return; break;
            case Key.C: if (ctrl) Copy(false); else return; break;
            case Key.X: if (ctrl) Copy(true); else return; break;
            case Key.V: if (ctrl) Paste(); else return; break;
            case Key.D: if (ctrl) FillDown(); else return; break;
            case Key.R: if (ctrl) FillRight(); else return; break;
            case Key.Space:
                if (ctrl && !shift) { SelectColumns(ActC, ActC, true); }
                else if (shift && !ctrl) { SelectRows(ActR, ActR, true); }
                else if (ctrl && shift) { SelectAll(); }
                else return;
                break;
            default: return;
            }
            // Keys the grid does not use return earlier without setting Handled, so the event
            // keeps flowing.
            e.Handled = true;
        }

        // ================= undo / redo =================
        public void PushUndo() {
            // Every mutation calls this before changing anything. Redo is cleared because it no
            // longer follows from the new state.
            var sn = Take(); _undo.Add(sn);
            if (_undo.Count > 80) _undo.RemoveAt(0);
            _redo.Clear();
        }
        /// <summary>
        /// Each snapshot deep-clones every sheet in the workbook along with the active sheet index
        /// and the selection, so one undo step costs as much memory as the whole workbook.
        /// </summary>
        private Snapshot Take() {
            var sn = new Snapshot();
            sn.Sheets = new List<Sheet>();
            foreach (var s in Wb.Sheets) sn.Sheets.Add(s.CloneDeep(s.Name));
            sn.Active = Wb.Active;
            sn.ActR = ActR; sn.ActC = ActC; sn.AnR = _anR; sn.AnC = _anC; sn.EndR = _endR; sn.EndC = _endC;
            return sn;
        }
        /// <summary>
        /// Installs the snapshot's sheet list directly and clamps the active index into it. The
        /// internal clipboard is dropped because its source sheet object is not part of the
        /// restored list. Tabs, charts and all derived values are then rebuilt.
        /// </summary>
        private void Restore(Snapshot s) {
            Wb.Sheets = s.Sheets;
            Wb.Active = Math.Min(s.Active, s.Sheets.Count - 1);
            ActR = s.ActR; ActC = s.ActC; _anR = s.AnR; _anC = s.AnC; _endR = s.EndR; _endC = s.EndC;
            _clip = null;
            RebuildTabs(); RebuildCharts(); AfterChange(true); EnsureVisible(ActR, ActC);
        }
        public bool CanUndo { get { return _undo.Count > 0; } }
        public bool CanRedo { get { return _redo.Count > 0; } }
        /// <summary>
        /// While editing, Undo only cancels the edit. Otherwise the current state goes onto redo
        /// before the last snapshot is restored.
        /// </summary>
        public void Undo() {
            if (_editing) { CancelEdit(); return; }
            if (_undo.Count == 0) return;
            _redo.Add(Take());
            var s = _undo[_undo.Count - 1]; _undo.RemoveAt(_undo.Count - 1);
            Restore(s);
        }
        /// <summary>
        /// Commits first. If the edit changed the cell, that commit's PushUndo clears redo, so the
        /// method then returns without restoring anything.
        /// </summary>
        public void Redo() {
            if (_editing) CommitEdit();
            if (_redo.Count == 0) return;
            _undo.Add(Take());
            var s = _redo[_redo.Count - 1]; _redo.RemoveAt(_redo.Count - 1);
            Restore(s);
        }

        /// <summary>
        /// Runs a full workbook recalculation, then refreshes the grid, the charts, the formula
        /// bar, the scroll ranges and the overlay. SelectionChanged is always raised, and
        /// ContentChanged only when dirty is true.
        /// </summary>
        public void AfterChange(bool dirty) {
            Wb.Recalc();
            Surface.InvalidateVisual();
            foreach (var c in _cards) c.Redraw();
            UpdateFormulaBar();
            UpdateScrollBars(); PlaceOverlay();
            if (dirty) Raise(ContentChanged);
            Raise(SelectionChanged);
        }
        /// <summary>
        /// Order matters. The pending edit is committed first so it becomes its own undo step, and
        /// the snapshot is taken before the action so undo returns to the state just before it.
        /// </summary>
        private void Mutate(Action a) { CommitEdit(); PushUndo(); a(); AfterChange(true); }

        public void Recalculate() { AfterChange(false); }

        /// <summary>Clamps a range to the used area or the visible area, whichever reaches further.</summary>
        public CellRange ClampUsed(CellRange rg) {
            // The used area is MaxRow and MaxCol, and the visible area is the last visible row and
            // column. The range never shrinks below its first row or column. Example: all of
            // column B with MaxRow 20 and row 40 as the last visible row gives rows 0 to 40.
            int maxR = Math.Max(S.MaxRow, Surface.LastVisibleRow);
            int maxC = Math.Max(S.MaxCol, Surface.LastVisibleCol);
            return new CellRange(rg.Row1, rg.Col1, Math.Min(rg.Row2, Math.Max(rg.Row1, maxR)), Math.Min(rg.Col2, Math.Max(rg.Col1, maxC)));
        }
        /// <summary>Like ClampUsed, but never including the (empty) highlight margin beyond the data.</summary>
        private CellRange ClampData(CellRange rg) {
            // The visible area is ignored here. Max(0, ...) keeps an empty sheet's result at the
            // range's first row or column.
            int maxR = Math.Max(0, S.MaxRow), maxC = Math.Max(0, S.MaxCol);
            return new CellRange(rg.Row1, rg.Col1, Math.Min(rg.Row2, Math.Max(rg.Row1, maxR)), Math.Min(rg.Col2, Math.Max(rg.Col1, maxC)));
        }
        /// <summary>Expand a single cell to the surrounding contiguous block (for "Sort", charts etc).</summary>
        public CellRange CurrentRegion(int r, int c) {
            // Starts from one cell and, on each pass, grows any side that has a non-blank cell
            // next to it. Each side's scan runs one row or column past the corners, so diagonal
            // neighbours count. Passes repeat until none grows, capped at 10000 by the guard.
            var s = S;
            var rg = new CellRange(r, c, r, c);
            bool grew = true;
            int guard = 0;
            while (grew && guard++ < 10000) {
                grew = false;
                int r1 = rg.Row1, r2 = rg.Row2, c1 = rg.Col1, c2 = rg.Col2;
                int c1a = Math.Max(0, c1 - 1), c2a = Math.Min(255, c2 + 1);
                if (r1 > 0) for (int cc = c1a; cc <= c2a; cc++) if (!s.IsBlank(r1 - 1, cc)) { r1--; grew = true; break; }
                if (r2 < 65535) for (int cc = c1a; cc <= c2a; cc++) if (!s.IsBlank(r2 + 1, cc)) { r2++; grew = true; break; }
                int r1a = Math.Max(0, r1 - 1), r2a = Math.Min(65535, r2 + 1);
                if (c1 > 0) for (int rr = r1a; rr <= r2a; rr++) if (!s.IsBlank(rr, c1 - 1)) { c1--; grew = true; break; }
                if (c2 < 255) for (int rr = r1a; rr <= r2a; rr++) if (!s.IsBlank(rr, c2 + 1)) { c2++; grew = true; break; }
                rg = new CellRange(r1, c1, r2, c2);
            }
            return rg;
        }

        // ================= bulk actions on the selection =================
        public void ClearContents() {
            Mutate(delegate {
                // Only cells that exist in the selection are visited. Setting their input to ""
                // keeps their formats.
                foreach (var kv in S.CellsIn(Selection)) Wb.SetInput(S, Sheet.KeyRow(kv.Key), Sheet.KeyCol(kv.Key), "", false);
            });
        }
        public void ClearFormats() {
            Mutate(delegate {
                foreach (var kv in S.CellsIn(Selection)) {
                    // Formats are dropped, and cells that are left with no content are removed
                    // from the sheet.
                    kv.Value.FormatParser = null;
                    if (!kv.Value.HasContent) S.Remove(Sheet.KeyRow(kv.Key), Sheet.KeyCol(kv.Key));
                }
            });
        }
        public void ClearAll() {
            // Removes the selection's cells outright, with content and format both gone.
            Mutate(delegate { foreach (var kv in S.CellsIn(Selection)) S.Remove(Sheet.KeyRow(kv.Key), Sheet.KeyCol(kv.Key)); });
        }

        /// <summary>
        /// Visits every cell of the selection clamped by ClampUsed, so formatting whole columns
        /// touches rows only up to the used or visible extent. Cells are created as needed. A
        /// format left equal to the default is dropped, and a cell left with neither format nor
        /// content is removed.
        /// </summary>
        public void ApplyFormat(Action<CellFormat> change) {
            Mutate(delegate {
                var rg = ClampUsed(Selection);
                for (int r = rg.Row1; r <= rg.Row2; r++) for (int c = rg.Col1; c <= rg.Col2; c++) {
                    var cell = S.GetOrCreate(r, c);
                    change(cell.EnsureFmt());
                    if (cell.FormatParser.IsDefault) cell.FormatParser = null;
                    if (cell.FormatParser == null && !cell.HasContent) S.Remove(r, c);
                    cell.Gen = -1;
                }
            });
        }
        /// <summary>
        /// The new value comes from the active cell and is applied uniformly. For example, if the
        /// active cell is bold, every selected cell becomes not bold.
        /// </summary>
        public void ToggleBold() { bool v = !ActiveFormat.Bold; ApplyFormat(f => f.Bold = v); }
        public void ToggleItalic() { bool v = !ActiveFormat.Italic; ApplyFormat(f => f.Italic = v); }
        public void ToggleUnderline() { bool v = !ActiveFormat.Underline; ApplyFormat(f => f.Underline = v); }
        /// <summary>
        /// Choosing the alignment the active cell already has switches the selection back to
        /// General.
        /// </summary>
        public void SetAlign(HAlign a) { var v = ActiveFormat.Align == a ? HAlign.General : a; ApplyFormat(f => f.Align = v); }
        public void SetNumFmt(NumberFormat n, int decimals) { ApplyFormat(f => { f.Num = n; f.Decimals = decimals; }); }

        /// <summary>
        /// A Decimals value below 0 means unset. For General the current count is read from the
        /// general text of the value, so if Formatter.General gives '3.14' the count is 2, and an
        /// exponent form counts as 0. Other formats use their default count. The new count is
        /// clamped to 0 to 15, and Text or Date formats turn into Number.
        /// </summary>
        public void ChangeDecimals(int delta) {
            var f = ActiveFormat;
            int d = f.Decimals;
            if (d < 0) {
                if (f.Num == NumberFormat.General) {
                    var v = Wb.GetValue(S, ActR, ActC);
                    string s = v is double ? Formatter.General((double)v) : "";
                    int i = s.IndexOf('.');
                    d = (i < 0 || s.Contains("E")) ? 0 : s.Length - i - 1;
                } else d = Formatter.DefaultDecimals(f.Num);
            }
            int nd = Math.Max(0, Math.Min(15, d + delta));
            ApplyFormat(x => { if (x.Num == NumberFormat.Text || x.Num == NumberFormat.Date) x.Num = NumberFormat.Number; x.Decimals = nd; });
        }
        /// <summary>
        /// Sizes outside 1 to 409 are ignored, and 11pt is stored as 0. For selections up to 5000
        /// rows, each row's height is derived from its largest font as points × 96/72 × 1.3 + 2,
        /// rounded up. A 20pt font gives 37px.
        /// </summary>
        public void SetFontSize(double pt) {
            if (pt < 1 || pt > 409) return;
            ApplyFormat(f => f.FontSize = Math.Abs(pt - 11) < 0.01 ? 0 : pt);
            var r0 = ClampUsed(Selection);
            double needRow = Math.Ceiling(pt * 96.0 / 72.0 * 1.3 + 2);
            bool grew = false;
            if (r0.Rows <= 5000) for (int r = r0.Row1; r <= r0.Row2; r++) {
                double maxPt = 11;
                foreach (var kv in S.CellsIn(new CellRange(r, 0, r, Math.Max(0, S.MaxCol)))) {
                    if (kv.Value.FormatParser != null && kv.Value.FormatParser.FontSize > maxPt) maxPt = kv.Value.FormatParser.FontSize;
                }
                double want = Math.Max(Sheet.DefaultRowH, Math.Ceiling(maxPt * 96.0 / 72.0 * 1.3 + 2));
                double cur = S.RowHeight(r);
                // A row is changed when it must grow, has no explicit height, or has an explicit
                // height within 40px of what this font size needs. A result equal to the default
                // height removes the explicit entry.
                if (Math.Abs(want - cur) > 0.5 && (want > cur || !S.RowH.ContainsKey(r) || cur <= needRow + 40)) {
                    if (Math.Abs(want - Sheet.DefaultRowH) < .5) S.RowH.Remove(r); else S.RowH[r] = want;
                    grew = true;
                }
            }
            if (grew) LayoutChanged();
        }
        /// <summary>
        /// Calibri is stored as null, the same as having no font set.
        /// </summary>
        public void SetFontFamily(string fam) { ApplyFormat(f => f.FontFamily = fam == "Calibri" ? null : fam); }
        public void SetFontColor(string hex) { ApplyFormat(f => f.FontColor = hex); }
        public void SetFill(string hex) { ApplyFormat(f => f.Fill = hex); }

        /// <summary>
        /// Selections spanning all rows insert nothing. The same cut-off in DeleteRows clears the
        /// sheet instead, and charts are rebuilt after deleting.
        /// </summary>
        public void InsertRows() { var rg = Selection; if (rg.Rows >= 65536) return; Mutate(delegate { Wb.InsertRows(S, rg.Row1, rg.Rows); }); }
        public void DeleteRows() { var rg = Selection; if (rg.Rows >= 65536) { ClearAll(); return; } Mutate(delegate { Wb.DeleteRows(S, rg.Row1, rg.Rows); }); RebuildCharts(); }
        /// <summary>
        /// This is the column counterpart: all 256 columns selected means no insert, and ClearAll
        /// on delete.
        /// </summary>
        public void InsertCols() { var rg = Selection; if (rg.Cols >= 256) return; Mutate(delegate { Wb.InsertCols(S, rg.Col1, rg.Cols); }); }
        public void DeleteCols() { var rg = Selection; if (rg.Cols >= 256) { ClearAll(); return; } Mutate(delegate { Wb.DeleteCols(S, rg.Col1, rg.Cols); }); RebuildCharts(); }

        /// <summary>
        /// The value is prompted and parsed with the invariant culture. Only widths from 2 to 2000
        /// pixels are accepted, and every selected column gets the same width.
        /// </summary>
        public void SetColumnWidth() {
            CommitEdit();
            var rg = Selection;
            string cur = S.ColWidth(rg.Col1).ToString(CultureInfo.InvariantCulture);
            string t = Dratazo.Common.Dialogs.Prompt(Owner, "Column width", "Column width in pixels:", cur);
            double w;
            if (t == null || !double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out w) || w < 2 || w > 2000) return;
            Mutate(delegate { for (int c = rg.Col1; c <= Math.Min(rg.Col2, 255); c++) S.ColW[c] = w; });
        }
        /// <summary>
        /// Row heights from 2 to 1000 are accepted. The rows are clamped by ClampUsed, so a
        /// whole-column selection sets only used or visible rows.
        /// </summary>
        public void SetRowHeight() {
            CommitEdit();
            var rg = ClampUsed(Selection);
            string cur = S.RowHeight(rg.Row1).ToString(CultureInfo.InvariantCulture);
            string t = Dratazo.Common.Dialogs.Prompt(Owner, "Row height", "Row height in pixels:", cur);
            double h;
            if (t == null || !double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out h) || h < 2 || h > 1000) return;
            Mutate(delegate { for (int r = rg.Row1; r <= rg.Row2; r++) S.RowH[r] = h; });
        }

        /// <summary>
        /// clicked is a header column, or negative to fit the selection. If the clicked column lies
        /// inside a whole-column selection, all selected columns up to MaxCol are fitted. Each
        /// width is the widest displayed text plus 12px, at least 24. Example: 50.3px of text gives
        /// 63px. Columns with no content lose their explicit width.
        /// </summary>
        public void AutoFitColumns(int clicked) {
            var rg = Selection;
            int c1 = clicked, c2 = clicked;
            if (rg.Row1 == 0 && rg.Row2 == 65535 && clicked >= rg.Col1 && clicked <= rg.Col2) { c1 = rg.Col1; c2 = Math.Min(rg.Col2, Math.Max(clicked, S.MaxCol)); }
            if (clicked < 0) { c1 = rg.Col1; c2 = Math.Min(rg.Col2, Math.Max(rg.Col1, S.MaxCol)); }
            Mutate(delegate {
                for (int c = c1; c <= c2; c++) {
                    double wMax = 0;
                    foreach (var kv in S.CellsIn(new CellRange(0, c, Math.Max(0, S.MaxRow), c))) {
                        if (!kv.Value.HasContent) continue;
                        string disp = Formatter.Display(Wb.GetValue(S, Sheet.KeyRow(kv.Key), c), kv.Value.FormatParser);
                        wMax = Math.Max(wMax, Surface.MeasureText(disp, kv.Value.FormatParser));
                    }
                    if (wMax <= 0) S.ColW.Remove(c); else S.ColW[c] = Math.Max(24, Math.Ceiling(wMax + 12));
                }
            });
        }

        // ================= clipboard (Excel-style) =================
        private static void SetClipboardText(string text) {
            // Another program may briefly hold the clipboard — retry.
            for (int attempt = 0; attempt < 6; attempt++) {
                // Tries up to six times, 40 ms apart, and gives up silently. Copy still stores its
                // internal clip either way. Passing true asks the clipboard to keep the text after
                // the application exits.
                try { Clipboard.SetDataObject(text, true); return; }
                catch (COMException) { Thread.Sleep(40); }
            }
        }

        /// <summary>
        /// Clamps to the data area so copying whole columns doesn't clone empty rows, and refuses
        /// selections of more than 2,000,000 cells. Builds a grid of cloned cells and text of
        /// displayed values, with tab between columns and CRLF after each row, each value passed
        /// through FileIO.Quote.
        /// </summary>
        public void Copy(bool cut) {
            CommitEdit();
            var rg = ClampData(Selection);
            if (rg.Area > 2000000) { Dratazo.Common.Dialogs.Info(Owner, "Copy", "That selection is too large to copy."); return; }
            var cd = new ClipData();
            cd.Src = S; cd.R = rg; cd.Cut = cut;
            cd.Cells = new Cell[rg.Rows, rg.Cols];
            var sb = new StringBuilder();
            for (int r = 0; r < rg.Rows; r++) {
                for (int c = 0; c < rg.Cols; c++) {
                    var cell = S.Get(rg.Row1 + r, rg.Col1 + c);
                    cd.Cells[r, c] = cell != null ? cell.Clone() : null;
                    if (c > 0) sb.Append('\t');
                    if (cell != null && cell.HasContent) sb.Append(FileIO.Quote(Formatter.Display(Wb.GetValue(S, rg.Row1 + r, rg.Col1 + c), cell.FormatParser), '\t'));
                }
                sb.Append("\r\n");
            }
            cd.Text = sb.ToString();
            SetClipboardText(cd.Text);
            _clip = cd;
            Surface.InvalidateVisual();
        }

        public void Paste() {
            CommitEdit();
            string txt = null;
            try { if (Clipboard.ContainsText()) txt = Clipboard.GetText(); } catch { }
            // internal clipboard is used only when the system text still matches (or is absent)
            var cd = _clip;
            // The internal cells are used only if the clipboard text still matches this copy's
            // text when line endings are ignored. If another program replaced the clipboard, the
            // text path runs instead. Missing text keeps the internal copy.
            if (cd != null && txt != null && txt.Replace("\r\n", "\n") != cd.Text.Replace("\r\n", "\n")) cd = null;
            // A source sheet that has been deleted, or replaced by undo, disables the internal
            // paste.
            if (cd != null && !Wb.Sheets.Contains(cd.Src)) cd = null;

            if (cd != null) {
                var sel = Selection;
                // The copy is tiled when the selection is larger than the copied size and an exact
                // multiple of it. For example, a 1×2 copy into a 3×6 selection tiles 3×3. Cuts
                // never tile, and selections of all rows or all columns paste once.
                int tilesR = (sel.Rows > cd.R.Rows && sel.Rows % cd.R.Rows == 0 && !cd.Cut) ? sel.Rows / cd.R.Rows : 1;
                int tilesC = (sel.Cols > cd.R.Cols && sel.Cols % cd.R.Cols == 0 && !cd.Cut) ? sel.Cols / cd.R.Cols : 1;
                if (sel.Rows >= 65536 || sel.Cols >= 256) { tilesR = 1; tilesC = 1; }
                int r0 = sel.Row1, c0 = sel.Col1;
                CellRange resultSel = new CellRange(r0, c0, ClampR(r0 + cd.R.Rows * tilesR - 1), ClampC(c0 + cd.R.Cols * tilesC - 1));
                Mutate(delegate {
                    if (cd.Cut) {
                        // Cut removes the source before writing, so pasted cells that overlap the
                        // source are not erased afterwards.
                        for (int r = 0; r < cd.R.Rows; r++) for (int c = 0; c < cd.R.Cols; c++) cd.Src.Remove(cd.R.Row1 + r, cd.R.Col1 + c);
                    }
                    for (int tr = 0; tr < tilesR; tr++) for (int tc = 0; tc < tilesC; tc++) {
                        for (int r = 0; r < cd.R.Rows; r++) for (int c = 0; c < cd.R.Cols; c++) {
                            int nr = r0 + tr * cd.R.Rows + r, nc = c0 + tc * cd.R.Cols + c;
                            if (nr > 65535 || nc > 255) continue;
                            var src = cd.Cells[r, c];
                            // Empty source positions clear the destination, so the pasted block
                            // fully replaces what was there.
                            if (src == null) { S.Remove(nr, nc); continue; }
                            var nc2 = src.Clone();
                            // Formula references shift by the offset from the original position,
                            // so =A1 copied from B1 to B3 moves two rows down. Cut formulas keep
                            // their references.
                            if (!cd.Cut && nc2.IsFormula) nc2.Raw = RefRewriter.Shift(nc2.Raw, nr - (cd.R.Row1 + r), nc - (cd.R.Col1 + c));
                            S.Put(nr, nc, nc2);
                            Wb.Reparse(nc2);
                        }
                    }
                });
                // A cut pastes once, so the clip is dropped afterwards.
                if (cd.Cut) _clip = null;
                SelectRange(resultSel, r0, c0);
                return;
            }
            if (string.IsNullOrEmpty(txt)) return;
            var rows = FileIO.ParseDelimited(txt, '\t');
            // A final line break produces one empty row, which is discarded.
            if (rows.Count > 0 && rows[rows.Count - 1].Count == 1 && rows[rows.Count - 1][0].Length == 0) rows.RemoveAt(rows.Count - 1);
            if (rows.Count == 0) return;
            int pr = ActR, pc = ActC;
            int maxC = 1;
            Mutate(delegate {
                for (int r = 0; r < rows.Count; r++) for (int c = 0; c < rows[r].Count; c++) {
                    // The widest row decides the width of the selection shown after the paste.
                    maxC = Math.Max(maxC, rows[r].Count);
                    if (pr + r > 65535 || pc + c > 255) continue;
                    // Each piece of text goes through SetInput like typed input, at the active
                    // cell's offset. Pieces beyond row 65535 or column 255 are skipped.
                    Wb.SetInput(S, pr + r, pc + c, rows[r][c], true);
                }
            });
            SelectRange(new CellRange(pr, pc, ClampR(pr + rows.Count - 1), ClampC(pc + maxC - 1)), pr, pc);
        }

        /// <summary>
        /// Copies one cell as a fill step would. An empty source clears the target, and formula
        /// references shift by the distance moved.
        /// </summary>
        private void CopyCell(int sr, int sc, int tr, int tc) {
            var c = S.Get(sr, sc);
            if (c == null) { S.Remove(tr, tc); return; }
            var n = c.Clone();
            if (n.IsFormula) n.Raw = RefRewriter.Shift(n.Raw, tr - sr, tc - sc);
            S.Put(tr, tc, n);
            Wb.Reparse(n);
        }

        /// <summary>
        /// With one row selected the source is the row above, and nothing happens at row 0.
        /// Otherwise the first selected row is copied down over the rest.
        /// </summary>
        public void FillDown() {
            var rg = ClampUsed(Selection);
            int srcRow = rg.Rows == 1 ? rg.Row1 - 1 : rg.Row1;
            if (srcRow < 0) return;
            Mutate(delegate {
                for (int c = rg.Col1; c <= rg.Col2; c++) for (int r = srcRow + 1; r <= rg.Row2; r++) CopyCell(srcRow, c, r, c);
            });
        }
        /// <summary>
        /// The column counterpart of FillDown, filling from the column left of a single-column
        /// selection or from its first column.
        /// </summary>
        public void FillRight() {
            var rg = ClampUsed(Selection);
            int srcCol = rg.Cols == 1 ? rg.Col1 - 1 : rg.Col1;
            if (srcCol < 0) return;
            Mutate(delegate {
                for (int r = rg.Row1; r <= rg.Row2; r++) for (int c = srcCol + 1; c <= rg.Col2; c++) CopyCell(r, srcCol, r, c);
            });
        }
        /// <summary>
        /// Extends the selection toward target, downward if target ends below the selection and
        /// rightward otherwise. A column or row with at least two seed cells that are all plain
        /// numbers continues the linear series, using step = (last − first) / (count − 1).
        /// Otherwise the seed cells repeat in cycle. Example: seeds 2 and 5 in A1:A2 filled to A5
        /// give 8, 11 and 14.
        /// </summary>
        public void FillTo(CellRange target) {
            var rg = Selection;
            bool down = target.Row2 > rg.Row2;
            Mutate(delegate {
                int parallel = down ? rg.Cols : rg.Rows;
                int baseLen = down ? rg.Rows : rg.Cols;
                for (int p = 0; p < parallel; p++) {
                    var seedVals = new List<double>();
                    bool numeric = baseLen >= 2;
                    for (int i = 0; i < baseLen; i++) {
                        var sc = down ? S.Get(rg.Row1 + i, rg.Col1 + p) : S.Get(rg.Row1 + p, rg.Col1 + i);
                        if (sc == null || sc.IsFormula || !(sc.Value is double)) { numeric = false; break; }
                        seedVals.Add((double)sc.Value);
                    }
                    double step = numeric ? (seedVals[baseLen - 1] - seedVals[0]) / (baseLen - 1) : 0;
                    int end = down ? target.Row2 : target.Col2;
                    int start = down ? rg.Row2 + 1 : rg.Col2 + 1;
                    for (int k = start; k <= end; k++) {
                        int ord = k - (down ? rg.Row1 : rg.Col1);
                        int r = down ? k : rg.Row1 + p;
                        int c = down ? rg.Col1 + p : k;
                        if (numeric) {
                            // keep the seed column/row's number format for generated values
                            var fmtSeed = down ? S.Get(rg.Row1, rg.Col1 + p) : S.Get(rg.Row1 + p, rg.Col1);
                            double v = seedVals[0] + step * ord;
                            var cell = S.GetOrCreate(r, c);
                            // The format is cloned from the first seed, so the generated cells
                            // don't share a format object with it.
                            cell.FormatParser = fmtSeed.FormatParser != null ? fmtSeed.FormatParser.Clone() : null;
                            Wb.SetInput(S, r, c, Formatter.General(v), false);
                        } else {
                            // ord % baseLen cycles through the seeds, so with three seed rows ord
                            // 4 copies seed 1. Formulas shift as in CopyCell.
                            CopyCell(down ? rg.Row1 + (ord % baseLen) : rg.Row1 + p,
                                     down ? rg.Col1 + p : rg.Col1 + (ord % baseLen), r, c);
                        }
                    }
                }
            });
            SelectRange(target, ActR, ActC);
        }

        /// <summary>
        /// A single-cell selection sorts its current region, dropping the first row as a header
        /// when it is all text or blank and the second row has a number. Rows are ordered by the
        /// first column only. Blanks and empty strings go last in both directions, and ties keep
        /// their original order.
        /// </summary>
        public void Sort(bool ascending) {
            CommitEdit();
            var rg0 = Selection;
            bool wholeSheet = rg0.IsSingle;
            var rg = wholeSheet ? CurrentRegion(ActR, ActC) : rg0;
            rg = ClampData(rg);
            // Never sort a single header row into the data.
            if (wholeSheet && rg.Rows > 1) {
                bool header = true; bool hasNum = false;
                for (int c = rg.Col1; c <= rg.Col2; c++) {
                    var v = Wb.GetValue(S, rg.Row1, c);
                    if (v != null && !(v is string)) header = false;
                    if (Wb.GetValue(S, rg.Row1 + 1, c) is double) hasNum = true;
                }
                if (header && hasNum) rg = new CellRange(rg.Row1 + 1, rg.Col1, rg.Row2, rg.Col2);
            }
            if (rg.Rows < 2) return;
            var order = new List<int>();
            var keys = new List<object>();
            // Keys are read once before sorting, with empty strings treated as blank.
            for (int r = rg.Row1; r <= rg.Row2; r++) { order.Add(r); var k = Wb.GetValue(S, r, rg.Col1); if (k is string && ((string)k).Length == 0) k = null; keys.Add(k); }
            order.Sort(delegate(int a, int b) {
                var ka = keys[a - rg.Row1]; var kb = keys[b - rg.Row1];
                if (ka == null && kb == null) return a.CompareTo(b);
                if (ka == null) return 1;
                if (kb == null) return -1;
                int cmp = Coerce.Compare(ka, kb);
                if (!ascending) cmp = -cmp;
                return cmp != 0 ? cmp : a.CompareTo(b);
            });
            Mutate(delegate {
                // The cells are captured before any write because destination rows overlap source
                // rows. Each moved cell is cloned, and its formula references shift by the number
                // of rows it moved.
                var snapshot = new Cell[rg.Rows, rg.Cols];
                for (int r = 0; r < rg.Rows; r++) for (int c = 0; c < rg.Cols; c++) snapshot[r, c] = S.Get(rg.Row1 + r, rg.Col1 + c);
                for (int i = 0; i < order.Count; i++) {
                    int srcIdx = order[i] - rg.Row1, dest = rg.Row1 + i;
                    for (int c = 0; c < rg.Cols; c++) {
                        var cell = snapshot[srcIdx, c];
                        if (cell == null) { S.Remove(dest, rg.Col1 + c); continue; }
                        var nc = cell.Clone();
                        if (nc.IsFormula) nc.Raw = RefRewriter.Shift(nc.Raw, i - srcIdx, 0);
                        S.Put(dest, rg.Col1 + c, nc);
                        Wb.Reparse(nc);
                    }
                }
            });
            SelectRange(rg, rg.Row1, rg.Col1);
        }

        /// <summary>
        /// Anything outside the sheet counts as non-numeric, which lets the scans stop at row 0 or
        /// column 0.
        /// </summary>
        private bool IsNum(int r, int c) { return r >= 0 && c >= 0 && Wb.GetValue(S, r, c) is double; }
        /// <summary>
        /// With one cell selected, looks for a run of numbers above it, or else to its left. It
        /// then opens '=FN(range)' in Enter mode with the range marked as pointed, so arrows
        /// replace it. Example: SUM over A1:A4 gives _refStart 5, which is 'SUM'.Length + 2, and
        /// the caret lands after 'A1:A4'.
        /// </summary>
        public void AutoSum(string fn) {
            CommitEdit();
            var rg = Selection;
            if (rg.IsSingle) {
                int r = ActR, c = ActC;
                string range = null;
                if (IsNum(r - 1, c)) { int top = r - 1; while (top - 1 >= 0 && IsNum(top - 1, c)) top--; range = new CellRange(top, c, r - 1, c).ToString(); }
                else if (IsNum(r, c - 1)) { int left = c - 1; while (left - 1 >= 0 && IsNum(r, left - 1)) left--; range = new CellRange(r, left, r, c - 1).ToString(); }
                string f0 = "=" + fn + "(" + (range ?? "");
                BeginEdit(f0 + ")", false, false);
                if (range != null) { _refStart = fn.Length + 2; _refLen = range.Length; Editor.CaretIndex = _refStart + _refLen; }
                else Editor.CaretIndex = f0.Length;
            } else {
                rg = ClampData(rg);
                Mutate(delegate {
                    // For a multi-cell selection, a formula goes below each column that holds a
                    // number. A single-row selection instead gets a formula to the right of the
                    // row.
                    if (rg.Rows > 1) {
                        for (int c = rg.Col1; c <= rg.Col2; c++) {
                            bool ok = false;
                            for (int r = rg.Row1; r <= rg.Row2 && !ok; r++) ok = IsNum(r, c);
                            if (ok && rg.Row2 + 1 < 65536) Wb.SetInput(S, rg.Row2 + 1, c, "=" + fn + "(" + new CellRange(rg.Row1, c, rg.Row2, c) + ")", true);
                        }
                    } else {
                        for (int r = rg.Row1; r <= rg.Row2; r++) {
                            if (rg.Col2 + 1 < 256) Wb.SetInput(S, r, rg.Col2 + 1, "=" + fn + "(" + new CellRange(r, rg.Col1, r, rg.Col2) + ")", true);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Searches cells in sorted key order starting after the active cell and wrapping around. A
        /// cell matches when either its displayed text or its raw input contains the text, ignoring
        /// case. Returns false for empty text or no match.
        /// </summary>
        public bool FindNext(string what) {
            if (string.IsNullOrEmpty(what)) return false;
            CommitEdit();
            var cells = new List<long>(S.Cells.Keys);
            cells.Sort();
            long cur = Sheet.Key(ActR, ActC);
            int start = 0;
            while (start < cells.Count && cells[start] <= cur) start++;
            for (int k = 0; k < cells.Count; k++) {
                long key = cells[(start + k) % cells.Count];
                var cell = S.Cells[key];
                if (!cell.HasContent) continue;
                string disp = Formatter.Display(Wb.GetValue(S, Sheet.KeyRow(key), Sheet.KeyCol(key)), cell.FormatParser);
                if (disp.IndexOf(what, StringComparison.OrdinalIgnoreCase) >= 0 || cell.Raw.IndexOf(what, StringComparison.OrdinalIgnoreCase) >= 0) {
                    SetActive(Sheet.KeyRow(key), Sheet.KeyCol(key));
                    return true;
                }
            }
            return false;
        }

        /// <summary>Sum/Avg/Count over the selected range, for the status bar.</summary>
        public bool Aggregate(out double sum, out int numCount, out int count) {
            // Returns false for a single cell. Otherwise count covers non-empty values, and sum
            // and numCount cover numbers only, so the caller can derive the average.
            sum = 0; numCount = 0; count = 0;
            var rg = Selection;
            if (rg.IsSingle) return false;
            foreach (var kv in S.CellsIn(rg)) {
                if (!kv.Value.HasContent) continue;
                var v = Wb.GetValue(S, Sheet.KeyRow(kv.Key), Sheet.KeyCol(kv.Key));
                if (v == null || (v is string && ((string)v).Length == 0)) continue;
                count++;
                if (v is double) { sum += (double)v; numCount++; }
            }
            return true;
        }

        // ================= sheet switching =================
        private void SaveViewState() {
            // Written in the order that SwitchSheet reads back.
            _viewState[S.Name] = new[] { Surface.TopRow, Surface.LeftCol, ActR, ActC, _anR, _anC, _endR, _endC };
        }
        /// <summary>
        /// Commits first so the edit lands on its own sheet. Switching to the current index then
        /// does nothing more. A sheet seen for the first time opens at A1, scrolled to the
        /// top-left.
        /// </summary>
        public void SwitchSheet(int i) {
            if (i < 0 || i >= Wb.Sheets.Count) return;
            CommitEdit();
            if (i == Wb.Active) return;
            SaveViewState();
            Wb.Active = i;
            int[] vs;
            if (_viewState.TryGetValue(S.Name, out vs)) {
                Surface.TopRow = vs[0]; Surface.LeftCol = vs[1];
                ActR = vs[2]; ActC = vs[3]; _anR = vs[4]; _anC = vs[5]; _endR = vs[6]; _endC = vs[7];
            } else { Surface.TopRow = 0; Surface.LeftCol = 0; ActR = ActC = _anR = _anC = _endR = _endC = 0; }
            // Charts are rebuilt with animation and the selection is refreshed for the newly
            // active sheet.
            RebuildTabs(); RebuildCharts(true); UpdateScrollBars(); Surface.InvalidateVisual(); SelChanged();
            FocusGrid();
            Dratazo.Common.Anim.SlideIn(Surface, 18, 0, 220, 0);
        }
        /// <summary>
        /// The new sheet goes right after the active one inside Mutate, so one undo removes it. The
        /// switch happens afterwards.
        /// </summary>
        public void AddSheet() {
            CommitEdit();
            Mutate(delegate {
                var ns = new Sheet(Wb.UniqueSheetName("Sheet"));
                Wb.Sheets.Insert(Wb.Active + 1, ns);
            });
            SwitchSheet(Wb.Active + 1);
        }
        public void DeleteSheet(int i) {
            CommitEdit();
            // The last remaining sheet can't be deleted. Confirmation is asked only when the sheet
            // has cells.
            if (Wb.Sheets.Count <= 1) { Dratazo.Common.Dialogs.Info(Owner, "Delete sheet", "A workbook must contain at least one sheet."); return; }
            var s = Wb.Sheets[i];
            if (s.Cells.Count > 0 && MessageBox.Show(Owner, "Delete the sheet \"" + s.Name + "\"? You can undo this with Ctrl+Z.", "Delete sheet", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
            Mutate(delegate {
                Wb.Sheets.RemoveAt(i);
                // Keeps Active valid: it becomes the last sheet when it ran past the end, and
                // moves down one when a sheet before it was removed.
                if (Wb.Active >= Wb.Sheets.Count) Wb.Active = Wb.Sheets.Count - 1;
                else if (Wb.Active > i) Wb.Active--;
            });
            Surface.TopRow = 0; Surface.LeftCol = 0; ActR = ActC = _anR = _anC = _endR = _endC = 0;
            RebuildTabs(); RebuildCharts(); AfterChange(true);
        }
        /// <summary>
        /// Returns null when the name is acceptable and a message otherwise, checking for empty
        /// names, more than 31 characters, the characters listed, leading or trailing apostrophes,
        /// and duplicates. self lets a sheet keep a name that FindSheet matches to itself.
        /// </summary>
        public static string ValidateSheetName(string name, Workbook wb, Sheet self) {
            name = (name ?? "").Trim();
            if (name.Length == 0) return "The sheet name can't be empty.";
            if (name.Length > 31) return "Sheet names can have at most 31 characters.";
            foreach (char ch in name) if ("[]:*?/\\".IndexOf(ch) >= 0) return "Sheet names can't contain : \\ / ? * [ or ].";
            if (name.StartsWith("'") || name.EndsWith("'")) return "Sheet names can't start or end with an apostrophe.";
            var existing = wb.FindSheet(name);
            if (existing != null && !ReferenceEquals(existing, self)) return "There is already a sheet called \"" + name + "\".";
            return null;
        }
        public void RenameSheet(int i) {
            CommitEdit();
            var s = Wb.Sheets[i];
            string name = Dratazo.Common.Dialogs.Prompt(Owner, "Rename sheet", "New name for \"" + s.Name + "\":", s.Name);
            if (name == null) return;
            name = name.Trim();
            if (name == s.Name) return;
            string err = ValidateSheetName(name, Wb, s);
            if (err != null) { Dratazo.Common.Dialogs.Info(Owner, "Rename sheet", err); return; }
            string oldName = s.Name;
            Mutate(delegate { Wb.RenameSheet(s, name); });
            int[] vs;
            // The remembered view moves to the new key, so returning to this sheet restores its
            // scroll and selection.
            if (_viewState.TryGetValue(oldName, out vs)) { _viewState.Remove(oldName); _viewState[name] = vs; }
            RebuildTabs();
        }
        /// <summary>
        /// Swaps the sheet with its neighbour in direction dir. Active is recomputed from the sheet
        /// object so the same sheet stays active.
        /// </summary>
        public void MoveSheet(int i, int dir) {
            int j = i + dir; if (j < 0 || j >= Wb.Sheets.Count) return;
            Mutate(delegate {
                var s = Wb.Sheets[i];
                var cur = Wb.Current;
                Wb.Sheets.RemoveAt(i); Wb.Sheets.Insert(j, s);
                Wb.Active = Wb.Sheets.IndexOf(cur);
            });
            RebuildTabs();
        }

        private void RebuildTabs() {
            var p = Dratazo.Common.Theme.Current;
            _tabs.Children.Clear();
            for (int i = 0; i < Wb.Sheets.Count; i++) {
                // The loop variable is shared by every closure, so each tab captures its own copy
                // of the index.
                int idx = i;
                var s = Wb.Sheets[i];
                bool active = (i == Wb.Active);
                var b = new Button {
                    Focusable = false,
                    Content = s.Name,
                    Padding = new Thickness(16, 4, 16, 3),
                    Margin = new Thickness(0, 0, 1, 0),
                    MinWidth = 64,
                    FontSize = 12.5,
                    HorizontalContentAlignment = HorizontalAlignment.Center
                };
                if (active) {
                    b.Background = Brushes.White;
                    b.Foreground = Dratazo.Common.Theme.B(p.Accent);
                    b.FontWeight = FontWeights.SemiBold;
                    b.BorderBrush = Dratazo.Common.Theme.B(p.Accent);
                    b.BorderThickness = new Thickness(0, 0, 0, 2);
                } else {
                    b.Foreground = Dratazo.Common.Theme.B(p.SubText);
                    b.BorderThickness = new Thickness(0, 0, 0, 2);
                }
                b.ToolTip = "Double-click to rename, right-click for more";
                b.Click += delegate { SwitchSheet(idx); };
                b.MouseDoubleClick += delegate(object sender, MouseButtonEventArgs e) { RenameSheet(idx); e.Handled = true; };

                var cm = new ContextMenu();
                cm.Items.Add(Dratazo.Common.Menus.Item("\uE710", "Insert sheet", delegate { AddSheet(); }));
                cm.Items.Add(Dratazo.Common.Menus.Item("\uE70F", "Rename", delegate { RenameSheet(idx); }));
                cm.Items.Add(Dratazo.Common.Menus.Item("\uE8C8", "Duplicate", delegate { DuplicateSheet(idx); }));
                cm.Items.Add(Dratazo.Common.Menus.Item("\uE74D", "Delete", delegate { DeleteSheet(idx); }));
                cm.Items.Add(new Separator());
                var miLeft = Dratazo.Common.Menus.Item("\uE72B", "Move left", delegate { MoveSheet(idx, -1); });
                // Move left is disabled on the first tab and Move right on the last.
                miLeft.IsEnabled = idx > 0;
                var miRight = Dratazo.Common.Menus.Item("\uE72A", "Move right", delegate { MoveSheet(idx, 1); });
                miRight.IsEnabled = idx < Wb.Sheets.Count - 1;
                cm.Items.Add(miLeft); cm.Items.Add(miRight);
                b.ContextMenu = cm;

                _tabs.Children.Add(b);
            }
            // The add-sheet button is re-appended after Clear, so it always follows the last tab.
            _tabs.Children.Add(_addSheet);
        }
        /// <summary>
        /// Names the copy from the source name cut to 24 characters plus ' (n)', starting at 2 and
        /// counting up until FindSheet finds nothing. 'Data' becomes 'Data (2)' and then 'Data
        /// (3)'. Every cloned cell is reparsed, the copy is inserted after the source, and the view
        /// switches to it.
        /// </summary>
        public void DuplicateSheet(int i) {
            CommitEdit();
            var src = Wb.Sheets[i];
            string baseName = src.Name.Length > 24 ? src.Name.Substring(0, 24) : src.Name;
            string name = baseName + " (2)";
            int n = 2;
            while (Wb.FindSheet(name) != null) name = baseName + " (" + (++n) + ")";
            Mutate(delegate {
                var c = src.CloneDeep(name);
                foreach (var cell in c.Cells.Values) Wb.Reparse(cell);
                Wb.Sheets.Insert(i + 1, c);
            });
            SwitchSheet(i + 1);
        }

        public void LoadWorkbook(Workbook wb) {
            // Switching workbooks discards the edit, undo and redo, the clipboard marks and the
            // remembered views, and resets the view to A1.
            if (_editing) CancelEdit();
            Wb = wb;
            _undo.Clear(); _redo.Clear(); _clip = null; _viewState.Clear();
            Surface.TopRow = 0; Surface.LeftCol = 0; ActR = ActC = _anR = _anC = _endR = _endC = 0;
            RebuildTabs(); RebuildCharts(true); AfterChange(false);
            FocusGrid();
        }
        /// <summary>Refresh after an outside change: keep view state, just show the new cells.</summary>
        public void LoadWorkbookKeep() {
            // Keeps the selection and scroll, rebuilds the tabs and charts, then recalculates and
            // marks the document dirty.
            RebuildTabs(); RebuildCharts(); AfterChange(true); FocusGrid();
        }

        // ================= charts =================
        public void RebuildCharts() { RebuildCharts(false); }
        /// <summary>
        /// Redraws with animation only the card that shows the given model.
        /// </summary>
        public void AnimateChart(ChartModel m) { foreach (var c in _cards) { if (ReferenceEquals(c.Model, m)) c.Redraw(true); } }
        /// <summary>
        /// Removes every card from the overlay and creates one for each chart model on the current
        /// sheet, placing and drawing each one.
        /// </summary>
        public void RebuildCharts(bool animate) {
            foreach (var c in _cards) Overlay.Children.Remove(c);
            _cards.Clear();
            foreach (var m in S.Charts) {
                var card = new ChartCard(this, m);
                _cards.Add(card);
                Overlay.Children.Add(card);
                card.Place(); card.Redraw(animate);
                if (animate) Dratazo.Common.Anim.PopIn(card, 260, 0);
            }
        }
        public void DeselectCharts() { foreach (var c in _cards) c.Selected = false; }
        public void SelectChart(ChartCard card) {
            CommitEdit();
            // Leaves exactly one card selected after committing any edit.
            foreach (var c in _cards) c.Selected = ReferenceEquals(c, card);
        }
        public void DeleteChart(ChartCard card) {
            Mutate(delegate { S.Charts.Remove(card.Model); });
            RebuildCharts(); FocusGrid();
        }
        /// <summary>
        /// The change runs inside Mutate so it can be undone. Cards are recreated afterwards, so
        /// the card for the same model is found again, selected and focused.
        /// </summary>
        public void ChartEdited(ChartModel m, Action change) {
            Mutate(change);
            RebuildCharts();
            foreach (var c in _cards) if (ReferenceEquals(c.Model, m)) { c.Selected = true; c.Focus(); }
        }
        /// <summary>
        /// Uses the selection, or the current region of a single cell, and needs some content in
        /// it. The chart is placed in unzoomed sheet pixels, 24px right of the data's last column
        /// and pulled back inside the visible width if needed. Its top aligns with the data's first
        /// row, at least 12px below the visible top. The visible size is the overlay size divided
        /// by the zoom, at least 200.
        /// </summary>
        public void InsertChart(string type) {
            CommitEdit();
            var rg = Selection; if (rg.IsSingle) rg = CurrentRegion(ActR, ActC);
            rg = ClampData(rg);
            bool any = false;
            foreach (var kv in S.CellsIn(rg)) if (kv.Value.HasContent) { any = true; break; }
            if (!any) { Dratazo.Common.Dialogs.Info(Owner, "Insert chart", "Select the data for the chart first: labels in the first column and one or more columns of numbers next to it (with optional headers in the first row)."); return; }
            var m = new ChartModel();
            m.Type = type;
            m.Range = rg.ToString();
            double z = Surface.Zoom;
            double leftPx = S.ColLeft(Surface.LeftCol), topPx = S.RowTop(Surface.TopRow);
            double wPx = Math.Max(200, Overlay.ActualWidth / z), hPx = Math.Max(200, Overlay.ActualHeight / z);
            m.Left = S.ColLeft(rg.Col2 + 1) + 24;
            if (m.Left + m.Width > leftPx + wPx) m.Left = Math.Max(leftPx + 20, leftPx + wPx - m.Width - 20);
            m.Top = Math.Max(topPx + 12, S.RowTop(rg.Row1));
            if (m.Top + m.Height > topPx + hPx) m.Top = Math.Max(topPx + 12, topPx + hPx - m.Height - 12);
            Mutate(delegate { S.Charts.Add(m); });
            RebuildCharts();
            // The new model's card is selected and animated in.
            foreach (var c in _cards) if (ReferenceEquals(c.Model, m)) { c.Selected = true; c.Redraw(true); Dratazo.Common.Anim.PopIn(c, 280, 0); }
        }

        public void PlaceChart(ChartCard card) { card.Place(); }

        /// <summary>
        /// Opens the cell menu at the mouse position. Closing it returns focus to the grid.
        /// </summary>
        public void ShowCellMenu(FrameworkElement target) {
            var cm = new ContextMenu();
            cm.Items.Add(Dratazo.Common.Menus.Item("\uE8C6", "Cut", delegate { Copy(true); }));
            cm.Items.Add(Dratazo.Common.Menus.Item("\uE8C8", "Copy", delegate { Copy(false); }));
            cm.Items.Add(Dratazo.Common.Menus.Item("\uE77F", "Paste", delegate { Paste(); }));
            cm.Items.Add(new Separator());
            cm.Items.Add(Dratazo.Common.Menus.Item("\uE710", "Insert rows", delegate { InsertRows(); }));
            cm.Items.Add(Dratazo.Common.Menus.Item("\uE710", "Insert columns", delegate { InsertCols(); }));
            cm.Items.Add(Dratazo.Common.Menus.Item("\uE74D", "Delete rows", delegate { DeleteRows(); }));
            cm.Items.Add(Dratazo.Common.Menus.Item("\uE74D", "Delete columns", delegate { DeleteCols(); }));
            cm.Items.Add(new Separator());
            cm.Items.Add(Dratazo.Common.Menus.Item("\uE75C", "Clear contents", delegate { ClearContents(); }));
            cm.Items.Add(Dratazo.Common.Menus.Item("Clear formats", delegate { ClearFormats(); }));
            cm.Items.Add(new Separator());
            cm.Items.Add(Dratazo.Common.Menus.Item("\uE8CB", "Sort A to Z", delegate { Sort(true); }));
            cm.Items.Add(Dratazo.Common.Menus.Item("\uE8CB", "Sort Z to A", delegate { Sort(false); }));
            cm.Items.Add(new Separator());
            cm.Items.Add(Dratazo.Common.Menus.Item("\uE9D2", "Insert column chart", delegate { InsertChart("Column"); }));
            cm.PlacementTarget = target;
            cm.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            cm.Closed += delegate { FocusGrid(); };
            cm.IsOpen = true;
        }
    }
}
