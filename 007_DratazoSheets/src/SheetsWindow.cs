/*
 * A spreadsheet editor window built around one SheetView, which holds the workbook and does all
 * cell work. The constructor creates the view with a blank workbook, builds the ribbon, backstage,
 * status bar and shortcuts, then wires the view's events to the dirty flag, the status bar and the
 * ribbon. Most ribbon buttons and menu items go through Cmd or MI, which commit the cell being
 * typed, run the action and then return focus to the grid. The _syncRibbon flag is raised while
 * SyncRibbon and SyncZoom write into controls, so those controls' change handlers don't push the
 * values back onto the selection. New, Open, the templates and Close ask ConfirmDiscard first,
 * passing Save as the way to keep changes; Save falls back to SaveAs while no save path is known.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Dratazo.Common;

namespace Dratazo.Sheets
{
    /// <summary>The spreadsheet editor (sheets, charts and functions), hosting <see cref="SheetView"/>.</summary>
    public class SheetsWindow : AppWindow
    {
        /// <summary>
        /// Save As filter, in label|pattern pairs; its first entry matches the ".cwsheet" name that
        /// SaveAs suggests.
        /// </summary>
        private const string FileFilter = "Dratazo workbook (*.cwsheet)|*.cwsheet|Excel workbook (*.xlsx)|*.xlsx|CSV (comma separated) (*.csv)|*.csv";
        /// <summary>
        /// Open accepts more extensions than OpenPath keeps as a save target: .xlsm, .tsv and .txt
        /// files load, but they leave _path null, so the next Save opens Save As.
        /// </summary>
        private const string OpenFilter = "Spreadsheets (*.cwsheet;*.xlsx;*.csv)|*.cwsheet;*.xlsx;*.xlsm;*.csv;*.tsv;*.txt|Dratazo workbook (*.cwsheet)|*.cwsheet|Excel workbook (*.xlsx)|*.xlsx|CSV (*.csv)|*.csv|All files (*.*)|*.*";

        /// <summary>
        /// Every command, edit and file load goes through this view, and it owns the workbook being
        /// edited.
        /// </summary>
        private readonly SheetView _view;
        /// <summary>
        /// File that Save writes to. It is null for a new, template or non-savable document, and
        /// that null is what sends Save to SaveAs.
        /// </summary>
        private string _path;
        /// <summary>
        /// Shows the view's Mode text; null until BuildStatus runs, which UpdateStatus checks for.
        /// </summary>
        private TextBlock _mode;
        /// <summary>
        /// Shows average, count and sum for the selection, or nothing.
        /// </summary>
        private TextBlock _agg;

        // zoom display
        private TextBlock _zoomText;
        /// <summary>
        /// Slider works in percent (25 to 400), while the view's zoom is a factor, so 1.0 on the
        /// view is 100 here.
        /// </summary>
        private Slider _zoom;

        // style buttons and combos (kept so the ribbon can be synced to the selection)
        private ToggleButton _bold, _italic, _underline, _alL, _alC, _alR;
        /// <summary>
        /// View toggles; SyncRibbon refreshes only _grid from the current sheet.
        /// </summary>
        private ToggleButton _grid, _heads;
        private ComboBox _font, _size, _num;
        /// <summary>
        /// True while code writes ribbon or slider values. The font, size, number-format and zoom
        /// handlers return early while it is set, so a sync doesn't reformat the selection or
        /// re-set the zoom.
        /// </summary>
        private bool _syncRibbon;

        /// <summary>
        /// Colours applied by the main half of the colour buttons. Picking a colour from the
        /// dropdown replaces them; picking "Automatic" or "No fill" applies null but keeps the
        /// remembered colour.
        /// </summary>
        private string _lastFontColor = "#C25E3A";
        private string _lastFill = "#F3E3A6";
        /// <summary>
        /// Thin bars under the colour glyphs, repainted when a new colour is remembered.
        /// </summary>
        private Rectangle _fontColorBar, _fillBar;

        /// <summary>
        /// Tabs collected so NoFocus can walk each tab's content at the end of BuildRibbon.
        /// </summary>
        private readonly List<RibbonTab> _tabs = new List<RibbonTab>();

        public SheetsWindow(string path)
            : base("Dratazo Sheets", true)
        {
            // Starts on a blank workbook; a path passed in is opened later, on Loaded.
            _view = new SheetView(Workbook.Blank());
            Body = _view;
            DocumentName = "Book1";
            BuildRibbon();
            BuildBackstage();
            BuildStatus();
            BuildShortcuts();

            // Quick-access buttons; Undo and Redo put focus back on the grid because the button
            // click takes it.
            AddQuickAction("\uE74E", "Save (Ctrl+S)", () => Save());
            AddQuickAction("\uE7A7", "Undo (Ctrl+Z)", () => { _view.Undo(); _view.FocusGrid(); });
            AddQuickAction("\uE7A6", "Redo (Ctrl+Y)", () => { _view.Redo(); _view.FocusGrid(); });

            // Any content change marks the document dirty; loading and saving clear it again.
            _view.ContentChanged += () => Dirty = true;
            // A new selection changes the status aggregates and the formatting shown on the
            // ribbon, so both are refreshed.
            _view.SelectionChanged += () => { UpdateStatus(); SyncRibbon(); };
            _view.ModeChanged += () => UpdateStatus();
            _view.ZoomChanged += () => SyncZoom();
            _view.InsertFunctionRequested += () => ShowInsertFunction();
            // The pending edit is committed before ConfirmDiscard, so a typed but uncommitted
            // value is in the workbook when the user is asked and when Save runs. A false result,
            // from Cancel or a failed save, keeps the window open.
            Closing += (s, e) =>
            {
                _view.CommitEdit();
                if (!ConfirmDiscard(delegate { return Save(); })) e.Cancel = true;
            };
            // Loaded handlers run in the order they are added, so the file opens first and the
            // status and ribbon refresh then reflect it.
            if (!string.IsNullOrEmpty(path)) Loaded += delegate { OpenPath(path); };
            Loaded += delegate { UpdateStatus(); SyncRibbon(); };
        }

        // Wrap a command so the in-progress edit is committed first.
        private RoutedEventHandler Cmd(Action a)
        {
            // Commit before the action so it sees the typed value, and return focus to the grid
            // afterwards because ribbon buttons can't hold focus, unless the action opened the
            // cell editor (AutoSum, Insert Function), which keeps it.
            return delegate { _view.CommitEdit(); a(); if (!_view.IsEditing) _view.FocusGrid(); };
        }

        #region ribbon building

        /// <summary>
        /// Text-labelled ribbon button; a null click handler leaves it with no handler at all.
        /// </summary>
        private static Button TextButton(string text, string tip, RoutedEventHandler click)
        {
            Button b = new Button();
            b.Content = new TextBlock { Text = text, FontSize = 12.5, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center };
            b.MinWidth = 26; b.Height = 24; b.Padding = new Thickness(4, 0, 4, 0);
            b.ToolTip = tip;
            if (click != null) b.Click += click;
            return b;
        }

        /// <summary>
        /// The bar is handed back through the out parameter so the dropdown handler can repaint it
        /// later; the click itself runs through Cmd.
        /// </summary>
        private Button ColorButton(string glyph, string tip, out Rectangle bar, string initial, Action apply)
        {
            Button b = new Button();
            b.Width = 28; b.Height = 24; b.Padding = new Thickness(0); b.ToolTip = tip;
            StackPanel sp = new StackPanel();
            sp.VerticalAlignment = VerticalAlignment.Center;
            sp.Children.Add(Theme.Icon(glyph, 13));
            bar = new Rectangle();
            bar.Width = 16; bar.Height = 3.5; bar.Fill = Theme.B(initial);
            bar.Margin = new Thickness(0, 1, 0, 0);
            sp.Children.Add(bar);
            b.Content = sp;
            b.Click += Cmd(apply);
            return b;
        }

        /// <summary>
        /// Narrow arrow beside a colour button; it commits the edit and passes itself to open as
        /// the anchor for the popup.
        /// </summary>
        private Button DropArrow(string tip, Action<FrameworkElement> open)
        {
            Button b = new Button();
            b.Width = 14; b.Height = 24; b.Padding = new Thickness(0); b.ToolTip = tip;
            b.Content = Theme.Icon("\uE70D", 8);
            b.Click += delegate { _view.CommitEdit(); open(b); };
            return b;
        }

        /// <summary>
        /// Pops a menu with a swatch grid of Dialogs.StandardColors, a "none" item and a custom
        /// picker. apply receives a "#RRGGBB" string, or null for the "none" item.
        /// </summary>
        private void ColorMenu(FrameworkElement target, string noneLabel, Action<string> apply)
        {
            ContextMenu cm = new ContextMenu();
            UniformGrid grid = new UniformGrid();
            // Ten swatches per row; the negative left margin shifts the grid 24 units left inside
            // the menu.
            grid.Columns = 10; grid.Margin = new Thickness(-24, 2, 0, 2);
            foreach (string hex in Dialogs.StandardColors)
            {
                // Per-iteration copy, so each swatch's handler keeps its own colour.
                string h = hex;
                Button b = new Button();
                b.Width = 20; b.Height = 20; b.Margin = new Thickness(1);
                b.Padding = new Thickness(0); b.Focusable = false; b.ToolTip = h;
                b.Content = new Border { Width = 15, Height = 15, Background = Theme.B(h), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(0.5) };
                // A plain Button inside a ContextMenu doesn't close it the way a MenuItem does, so
                // the handler closes the menu before applying the colour.
                b.Click += delegate { cm.IsOpen = false; apply(h); _view.FocusGrid(); };
                grid.Children.Add(b);
            }
            cm.Items.Add(grid);
            cm.Items.Add(new Separator());
            cm.Items.Add(Menus.Item(noneLabel, delegate { apply(null); _view.FocusGrid(); }));
            cm.Items.Add(Menus.Item("\uE790", "More colors...", delegate
            {
                // Cancelling the picker returns null, so nothing is applied, but the grid still
                // gets focus back.
                Color? c = Dialogs.PickColor(this, "Colour", Colors.Black);
                // Alpha is dropped and each channel becomes two uppercase hex digits, e.g. R=255,
                // G=128, B=0 gives "#FF8000".
                if (c != null) apply(string.Format("#{0:X2}{1:X2}{2:X2}", c.Value.R, c.Value.G, c.Value.B));
                _view.FocusGrid();
            }));
            cm.PlacementTarget = target;
            cm.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            cm.IsOpen = true;
        }

        /// <summary>
        /// After the menu closes, focus returns to the grid unless the chosen item opened the cell
        /// editor.
        /// </summary>
        private void ShowMenu(FrameworkElement target, params object[] items)
        {
            ContextMenu cm = Menus.Show(target, items);
            cm.Closed += delegate { if (!_view.IsEditing) _view.FocusGrid(); };
        }

        /// <summary>
        /// Menu-item form of Cmd: commit, run, refocus unless editing. A null glyph gives a
        /// text-only item.
        /// </summary>
        private MenuItem MI(string glyph, string label, Action a)
        {
            Action go = delegate { _view.CommitEdit(); a(); if (!_view.IsEditing) _view.FocusGrid(); };
            return glyph == null ? Menus.Item(label, go) : Menus.Item(glyph, label, go);
        }

        /// <summary>
        /// Clicking inserts the function name through the view; the tooltip puts the syntax on the
        /// first line and the help below it.
        /// </summary>
        private MenuItem FnMenuItem(FunctionDef d)
        {
            MenuItem item = Menus.Item(d.Name, delegate { _view.InsertFunctionText(d.Name); });
            item.ToolTip = d.Syntax + "\n" + d.Help;
            return item;
        }

        /// <summary>
        /// Gathers the functions whose Category equals any of cats. The break stops a repeated
        /// category from adding a function twice. The list is sorted by ordinal name comparison, so
        /// "Math" and "Statistical" merge into one alphabetical list.
        /// </summary>
        private object[] FunctionsIn(params string[] cats)
        {
            List<object> list = new List<object>();
            List<FunctionDef> fns = new List<FunctionDef>();
            foreach (FunctionDef d in Functions.List)
                foreach (string c in cats) if (d.Category == c) { fns.Add(d); break; }
            fns.Sort(delegate(FunctionDef a, FunctionDef b) { return string.CompareOrdinal(a.Name, b.Name); });
            foreach (FunctionDef d in fns) list.Add(FnMenuItem(d));
            return list.ToArray();
        }

        private void BuildRibbon()
        {
            Ribbon ribbon = Ribbon;
            RibbonTab tab;
            RibbonGroup g;

            // ---------------- Home ----------------
            tab = ribbon.AddTab("Home");
            _tabs.Add(tab);

            g = tab.AddGroup("Undo");
            // Undo and Redo go through Cmd, so a half-typed cell is committed and becomes part of
            // the history first.
            g.AddSmall("\uE7A7", "Undo", "Undo (Ctrl+Z)", Cmd(delegate { _view.Undo(); }));
            g.AddSmall("\uE7A6", "Redo", "Redo (Ctrl+Y)", Cmd(delegate { _view.Redo(); }));

            g = tab.AddGroup("Clipboard");
            g.AddLarge("\uE77F", "Paste", "Paste (Ctrl+V)", Cmd(delegate { _view.Paste(); }));
            // Copy(true) is the cut form; Copy(false) only copies.
            g.AddSmall("\uE8C6", "Cut", "Cut (Ctrl+X)", Cmd(delegate { _view.Copy(true); }));
            g.AddSmall("\uE8C8", "Copy", "Copy (Ctrl+C)", Cmd(delegate { _view.Copy(false); }));

            g = tab.AddGroup("Font");
            _font = new ComboBox();
            _font.Width = 116; _font.Height = 24; _font.IsEditable = false;
            _font.ToolTip = "Font"; _font.FontSize = 12;
            _font.VerticalContentAlignment = VerticalAlignment.Center;
            foreach (string f in new string[] { "Calibri", "Arial", "Segoe UI", "Cambria", "Consolas", "Georgia", "Times New Roman", "Verdana", "Tahoma", "Courier New" })
                _font.Items.Add(f);
            // A null SelectedItem happens when SyncRibbon sets a family that isn't in the list;
            // nothing is applied then.
            _font.SelectionChanged += delegate
            {
                if (!_syncRibbon && _font.SelectedItem != null) { _view.SetFontFamily((string)_font.SelectedItem); _view.FocusGrid(); }
            };

            // Editable so sizes outside the list can be typed; typed values are applied on Return
            // by the KeyDown handler, not by SelectionChanged.
            _size = new ComboBox();
            _size.Width = 50; _size.Height = 24; _size.IsEditable = true;
            _size.ToolTip = "Font size"; _size.FontSize = 12;
            _size.Margin = new Thickness(3, 0, 0, 0);
            _size.VerticalContentAlignment = VerticalAlignment.Center;
            foreach (int sz in new int[] { 8, 9, 10, 11, 12, 14, 16, 18, 20, 24, 28, 36, 48, 72 })
                _size.Items.Add(sz.ToString(System.Globalization.CultureInfo.InvariantCulture));
            _size.SelectionChanged += delegate
            {
                if (_syncRibbon || _size.SelectedItem == null) return;
                // Items were added as invariant-culture strings, so they are parsed with the same
                // culture.
                double d = double.Parse((string)_size.SelectedItem, System.Globalization.CultureInfo.InvariantCulture);
                _view.SetFontSize(d); _view.FocusGrid();
            };
            // Return parses the typed text with the invariant culture: "10.5" applies 10.5, while
            // text that fails to parse is ignored and only refocuses the grid. Handled stops the
            // key from going any further.
            _size.KeyDown += delegate(object s, System.Windows.Input.KeyEventArgs e)
            {
                if (e.Key != System.Windows.Input.Key.Return) return;
                double d;
                if (double.TryParse(_size.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d))
                    _view.SetFontSize(d);
                _view.FocusGrid();
                e.Handled = true;
            };

            // These step through the same fixed size list as the combo, via StepFont.
            Button inc = RibbonGroup.IconButton("\uE8E8", "Increase font size", Cmd(delegate { StepFont(1); }));
            Button dec = RibbonGroup.IconButton("\uE8E7", "Decrease font size", Cmd(delegate { StepFont(-1); }));
            g.AddRow(_font, _size, inc, dec);

            _bold = RibbonGroup.IconToggle("\uE8DD", "Bold (Ctrl+B)", Cmd(delegate { _view.ToggleBold(); }));
            _italic = RibbonGroup.IconToggle("\uE8DB", "Italic (Ctrl+I)", Cmd(delegate { _view.ToggleItalic(); }));
            _underline = RibbonGroup.IconToggle("\uE8DC", "Underline (Ctrl+U)", Cmd(delegate { _view.ToggleUnderline(); }));
            // The main half re-applies the remembered colour; the arrow beside it opens the full
            // menu.
            Button fontColor = ColorButton("\uE8D3", "Font colour", out _fontColorBar, _lastFontColor,
                delegate { _view.SetFontColor(_lastFontColor); });
            Button fontArrow = DropArrow("Font colour", delegate(FrameworkElement t)
            {
                ColorMenu(t, "Automatic", delegate(string hex)
                {
                    // Only a real colour becomes the remembered one and repaints the bar;
                    // "Automatic" (null) is applied to the cells without replacing it.
                    if (hex != null) { _lastFontColor = hex; _fontColorBar.Fill = Theme.B(hex); }
                    _view.SetFontColor(hex);
                });
            });
            Button fillColor = ColorButton("\uE790", "Fill colour", out _fillBar, _lastFill,
                delegate { _view.SetFill(_lastFill); });
            Button fillArrow = DropArrow("Fill colour", delegate(FrameworkElement t)
            {
                ColorMenu(t, "No fill", delegate(string hex)
                {
                    if (hex != null) { _lastFill = hex; _fillBar.Fill = Theme.B(hex); }
                    _view.SetFill(hex);
                });
            });
            // Thin vertical divider between the style toggles and the colour buttons.
            Border sep = new Border();
            sep.Width = 1; sep.Height = 18; sep.Background = Theme.B(Theme.Current.Border);
            sep.Margin = new Thickness(5, 0, 5, 0);
            g.AddRow(_bold, _italic, _underline, sep, fontColor, fontArrow, fillColor, fillArrow);

            g = tab.AddGroup("Alignment");
            _alL = RibbonGroup.IconToggle("\uE8E4", "Align left", Cmd(delegate { _view.SetAlign(HAlign.Left); }));
            _alC = RibbonGroup.IconToggle("\uE8E3", "Center", Cmd(delegate { _view.SetAlign(HAlign.Center); }));
            _alR = RibbonGroup.IconToggle("\uE8E2", "Align right", Cmd(delegate { _view.SetAlign(HAlign.Right); }));
            g.AddRow(_alL, _alC, _alR);

            g = tab.AddGroup("Number");
            _num = new ComboBox();
            _num.Width = 122; _num.Height = 24; _num.ToolTip = "Number format";
            _num.FontSize = 12; _num.VerticalContentAlignment = VerticalAlignment.Center;
            foreach (string n in new string[] { "General", "Number", "Currency", "Percent", "Date", "Text" })
                _num.Items.Add(n);
            // The item texts must match NumberFormat member names exactly for Enum.Parse to work.
            // This combo passes -1 as the decimals argument, while the quick buttons below pass
            // fixed counts.
            _num.SelectionChanged += delegate
            {
                if (_syncRibbon || _num.SelectedItem == null) return;
                NumberFormat f = (NumberFormat)Enum.Parse(typeof(NumberFormat), (string)_num.SelectedItem);
                _view.SetNumFmt(f, -1); _view.FocusGrid();
            };
            g.AddRow(_num);
            // Quick formats: currency with 2 decimals, percent with 0, and comma style as Number
            // with 2. The last two buttons shift the decimal count by one either way.
            g.AddRow(
                TextButton("$", "Currency format", Cmd(delegate { _view.SetNumFmt(NumberFormat.Currency, 2); })),
                TextButton("%", "Percent style", Cmd(delegate { _view.SetNumFmt(NumberFormat.Percent, 0); })),
                TextButton(",", "Comma style (thousands separator)", Cmd(delegate { _view.SetNumFmt(NumberFormat.Number, 2); })),
                TextButton(".0→.00", "Increase decimal", Cmd(delegate { _view.ChangeDecimals(1); })),
                TextButton(".00→.0", "Decrease decimal", Cmd(delegate { _view.ChangeDecimals(-1); })));

            g = tab.AddGroup("Cells");
            // Large button created with no handler; its Click is wired afterwards so the handler
            // can anchor the menu on the button itself.
            Button insB = g.AddLarge("\uE710", "Insert", "Insert rows, columns or a sheet", null);
            insB.Click += delegate
            {
                _view.CommitEdit();
                ShowMenu(insB,
                    MI("\uE710", "Insert sheet rows", delegate { _view.InsertRows(); }),
                    MI("\uE710", "Insert sheet columns", delegate { _view.InsertCols(); }),
                    new Separator(),
                    MI("\uE7C3", "Insert sheet", delegate { _view.AddSheet(); }));
            };
            Button delB = g.AddLarge("\uE74D", "Delete", "Delete rows, columns or the sheet", null);
            delB.Click += delegate
            {
                _view.CommitEdit();
                ShowMenu(delB,
                    MI("\uE74D", "Delete sheet rows", delegate { _view.DeleteRows(); }),
                    MI("\uE74D", "Delete sheet columns", delegate { _view.DeleteCols(); }),
                    new Separator(),
                    MI("\uE7C3", "Delete sheet", delegate { _view.DeleteSheet(_view.Wb.Active); }));
            };
            Button fmtB = g.AddLarge("\uE80A", "Format", "Row height, column width, sheet options", null);
            fmtB.Click += delegate
            {
                _view.CommitEdit();
                ShowMenu(fmtB,
                    MI(null, "Row height...", delegate { _view.SetRowHeight(); }),
                    MI(null, "Column width...", delegate { _view.SetColumnWidth(); }),
                    MI(null, "AutoFit column width", delegate { _view.AutoFitColumns(-1); }),
                    new Separator(),
                    MI("\uE70F", "Rename sheet...", delegate { _view.RenameSheet(_view.Wb.Active); }),
                    MI("\uE8C8", "Duplicate sheet", delegate { _view.DuplicateSheet(_view.Wb.Active); }));
            };

            g = tab.AddGroup("Editing");
            // Same action as Alt+= in BuildShortcuts.
            g.AddLarge("Σ", "AutoSum", "AutoSum (Alt+=): sum of the numbers above or to the left",
                Cmd(delegate { _view.AutoSum("SUM"); }));
            Button fillB = g.AddSmall("\uE70D", "Fill", "Fill down / right", null);
            fillB.Click += delegate
            {
                _view.CommitEdit();
                ShowMenu(fillB,
                    MI("\uE70D", "Down  (Ctrl+D)", delegate { _view.FillDown(); }),
                    MI("\uE72A", "Right  (Ctrl+R)", delegate { _view.FillRight(); }));
            };
            Button clr = g.AddSmall("\uE75C", "Clear", "Clear contents or formats", null);
            clr.Click += delegate
            {
                _view.CommitEdit();
                ShowMenu(clr,
                    MI(null, "Clear all", delegate { _view.ClearAll(); }),
                    MI(null, "Clear formats", delegate { _view.ClearFormats(); }),
                    MI(null, "Clear contents  (Delete)", delegate { _view.ClearContents(); }));
            };
            Button srt = g.AddSmall("\uE8CB", "Sort", "Sort the selection by its first column", null);
            srt.Click += delegate
            {
                _view.CommitEdit();
                ShowMenu(srt,
                    MI("\uE70E", "Sort A to Z", delegate { _view.Sort(true); }),
                    MI("\uE70D", "Sort Z to A", delegate { _view.Sort(false); }));
            };
            g.AddLarge("\uE721", "Find", "Find (Ctrl+F)", Cmd(delegate { Find(); }));

            // ---------------- Insert ----------------
            tab = ribbon.AddTab("Insert");
            _tabs.Add(tab);
            g = tab.AddGroup("Charts");
            // Chart kinds are passed to the view as plain strings.
            g.AddLarge("\uE9D2", "Column", "Insert a column chart from the selected data", Cmd(delegate { _view.InsertChart("Column"); }));
            g.AddLarge("\uE9D9", "Line", "Insert a line chart from the selected data", Cmd(delegate { _view.InsertChart("Line"); }));
            g.AddLarge("\uEB05", "Pie", "Insert a pie chart from the first data column", Cmd(delegate { _view.InsertChart("Pie"); }));
            g = tab.AddGroup("Function");
            g.AddLarge("\uE8F1", "Insert Function", "Browse all functions", Cmd(delegate { ShowInsertFunction(); }));
            g = tab.AddGroup("Sheet");
            g.AddLarge("\uE7C3", "New Sheet", "Add a sheet", Cmd(delegate { _view.AddSheet(); }));

            // ---------------- Formulas ----------------
            tab = ribbon.AddTab("Formulas");
            _tabs.Add(tab);
            g = tab.AddGroup("Function Library");
            g.AddLarge("\uE8F1", "Insert Function", "Browse all functions", Cmd(delegate { ShowInsertFunction(); }));
            Button asum = g.AddLarge("Σ", "AutoSum", "Sum, average, count, max or min", null);
            asum.Click += delegate
            {
                _view.CommitEdit();
                ShowMenu(asum,
                    MI(null, "Sum", delegate { _view.AutoSum("SUM"); }),
                    MI(null, "Average", delegate { _view.AutoSum("AVERAGE"); }),
                    MI(null, "Count numbers", delegate { _view.AutoSum("COUNT"); }),
                    MI(null, "Max", delegate { _view.AutoSum("MAX"); }),
                    MI(null, "Min", delegate { _view.AutoSum("MIN"); }));
            };
            // Some menus span several categories: Logical also lists Information functions, and
            // Math & Stats merges Math and Statistical.
            AddFnMenu(g, "\uE8FB", "Logical", "Logical", "Information");
            AddFnMenu(g, "\uE8D2", "Text", "Text");
            AddFnMenu(g, "\uE787", "Date & Time", "Date");
            AddFnMenu(g, "\uE721", "Lookup", "Lookup");
            AddFnMenu(g, "\uE8EF", "Math & Stats", "Math", "Statistical");
            g = tab.AddGroup("Calculation");
            // Also bound to F9.
            g.AddLarge("\uE7AD", "Calculate Now", "Recalculate every formula (refreshes RAND, NOW...)",
                Cmd(delegate { _view.Recalculate(); }));

            // ---------------- Data ----------------
            tab = ribbon.AddTab("Data");
            _tabs.Add(tab);
            g = tab.AddGroup("Sort");
            g.AddLarge("\uE70E", "Sort A to Z", "Sort the selection (or the current region) ascending by its first column",
                Cmd(delegate { _view.Sort(true); }));
            g.AddLarge("\uE70D", "Sort Z to A", "Sort descending by the first column", Cmd(delegate { _view.Sort(false); }));
            g = tab.AddGroup("Get & Export Data");
            g.AddLarge("\uE8E5", "Import CSV", "Import a CSV file into a new sheet", Cmd(delegate { ImportCsv(); }));
            g.AddLarge("\uEDE1", "Export CSV", "Save the current sheet as CSV", Cmd(delegate { ExportCsv(); }));

            // ---------------- View ----------------
            tab = ribbon.AddTab("View");
            _tabs.Add(tab);
            g = tab.AddGroup("Zoom");
            // Each step is 0.1 of the factor, i.e. ten percentage points.
            g.AddLarge("\uE8A3", "Zoom In", "Zoom in (Ctrl+wheel)", Cmd(delegate { _view.SetZoom(_view.Zoom + 0.1); }));
            g.AddLarge("\uE71F", "Zoom Out", "Zoom out", Cmd(delegate { _view.SetZoom(_view.Zoom - 0.1); }));
            g.AddLarge("\uE71E", "100%", "Reset zoom to 100%", Cmd(delegate { _view.SetZoom(1); }));
            g = tab.AddGroup("Show");
            _grid = g.AddToggle("\uE80A", "Gridlines", "Show gridlines",
                Cmd(delegate { _view.SetGridlines(_grid.IsChecked == true); }));
            _heads = g.AddToggle("\uE80A", "Headings", "Show row and column headings",
                Cmd(delegate { _view.SetHeadings(_heads.IsChecked == true); }));
            // Both start checked to match the default view. Setting IsChecked in code doesn't
            // raise Click, so the view isn't called here.
            _grid.IsChecked = true; _heads.IsChecked = true;
            _grid.HorizontalAlignment = HorizontalAlignment.Left;
            _heads.HorizontalAlignment = HorizontalAlignment.Left;
            // Each tab's content and the ribbon itself are walked, so every ribbon button gives up
            // keyboard focus.
            foreach (RibbonTab rt in _tabs) NoFocus(rt.Content);
            NoFocus(ribbon);
        }

        // Pop a list of Insert Function entries for some categories.
        private void AddFnMenu(RibbonGroup g, string glyph, string label, params string[] cats)
        {
            // The label doubles as the tooltip, e.g. "Text functions".
            Button b = g.AddLarge(glyph, label, label + " functions", null);
            b.Click += delegate
            {
                _view.CommitEdit();
                Menus.Show(b, FunctionsIn(cats));
            };
        }

        // Make ribbon buttons not keep keyboard focus (so the grid stays editable).
        private static void NoFocus(DependencyObject o)
        {
            // ButtonBase covers both buttons and toggle buttons; logical children that aren't
            // DependencyObjects, such as plain strings, are skipped by the recursion.
            ButtonBase b = o as ButtonBase;
            if (b != null) b.Focusable = false;
            foreach (object child in LogicalTreeHelper.GetChildren(o))
            {
                DependencyObject d = child as DependencyObject;
                if (d != null) NoFocus(d);
            }
        }

        // Step the selected font size up or down one stop.
        private void StepFont(int dir)
        {
            // Same stops as the size combo. Stepping up from 11.5 gives 12, and down gives 11. At
            // 72 going up, or at 8 or below going down, no stop qualifies, next stays equal to cur
            // and no size is set.
            double[] steps = new double[] { 8, 9, 10, 11, 12, 14, 16, 18, 20, 24, 28, 36, 48, 72 };
            double cur = _view.ActiveFormat.SizeOrDefault;
            double next = cur;
            if (dir > 0)
            {
                foreach (double s in steps) { if (s > cur) { next = s; break; } }
            }
            else
            {
                for (int i = steps.Length - 1; i >= 0; i--) { if (steps[i] < cur) { next = steps[i]; break; } }
            }
            if (next != cur) _view.SetFontSize(next);
        }

        // Reflect the active cell's formatting on the ribbon.
        private void SyncRibbon()
        {
            // SyncRibbon can fire before the ribbon exists; _bold is null until BuildRibbon runs.
            if (_bold == null) return;
            // Raised so the assignments below don't trigger the combos' handlers and reformat the
            // selection.
            _syncRibbon = true;
            CellFormat f = _view.ActiveFormat;
            _bold.IsChecked = f.Bold;
            _italic.IsChecked = f.Italic;
            _underline.IsChecked = f.Underline;
            _alL.IsChecked = f.Align == HAlign.Left;
            _alC.IsChecked = f.Align == HAlign.Center;
            _alR.IsChecked = f.Align == HAlign.Right;
            // A null family shows as Calibri. A family not in the list leaves SelectedItem null,
            // and its name is then put in Text.
            _font.SelectedItem = f.FontFamily ?? "Calibri";
            if (_font.SelectedItem == null) _font.Text = f.FontFamily;
            // Invariant text so it matches the list items: 11 gives "11" and is selected, while
            // 10.5 gives "10.5", which leaves no item selected but still shows in the editable
            // box.
            string sz = f.SizeOrDefault.ToString(System.Globalization.CultureInfo.InvariantCulture);
            _size.SelectedItem = _size.Items.Contains(sz) ? sz : null;
            _size.Text = sz;
            // The enum's name is what _num holds, so this selects the matching item.
            _num.SelectedItem = f.Num.ToString();
            _grid.IsChecked = _view.Wb.Current.ShowGridlines;
            // Cleared only after every control has been written.
            _syncRibbon = false;
        }

        #endregion

        /// <summary>
        /// Status bar from left to right: mode text, zoom percent, "+" (zoom in by 0.1), slider,
        /// "−" (zoom out by 0.1), then the selection aggregates.
        /// </summary>
        private void BuildStatus()
        {
            _mode = AddStatus("Ready", false);
            _zoomText = AddStatus("100%", true);
            _zoomText.MinWidth = 38;
            Button zOut = StatusButton("+", delegate { _view.SetZoom(_view.Zoom + 0.1); });
            AddStatusElement(zOut, true);
            _zoom = new Slider();
            // 100 on the slider matches the view's initial factor of 1.0.
            _zoom.Minimum = 25; _zoom.Maximum = 400; _zoom.Value = 100; _zoom.Width = 110;
            _zoom.VerticalAlignment = VerticalAlignment.Center;
            _zoom.IsMoveToPointEnabled = true; _zoom.Focusable = false;
            // Slider to view, percent to factor (150 becomes 1.5); skipped while SyncZoom writes
            // the slider.
            _zoom.ValueChanged += delegate { if (!_syncRibbon) _view.SetZoom(_zoom.Value / 100.0); };
            AddStatusElement(_zoom, true);
            Button zIn = StatusButton("−", delegate { _view.SetZoom(_view.Zoom - 0.1); });
            AddStatusElement(zIn, true);
            _agg = AddStatus("", true);
            _agg.Margin = new Thickness(0, 0, 28, 0);
        }

        /// <summary>
        /// Not focusable, and refocuses the grid after its action so typing keeps reaching the
        /// sheet.
        /// </summary>
        private Button StatusButton(string text, Action a)
        {
            Button b = new Button();
            b.Content = text; b.Padding = new Thickness(6, 0, 6, 0);
            b.Focusable = false; b.FontSize = 13;
            b.Click += delegate { a(); _view.FocusGrid(); };
            return b;
        }

        /// <summary>
        /// Zoom comes from the view as a factor and is shown as a whole percent: 1.1000000000000001
        /// becomes 110. Writing Value raises ValueChanged, so the flag stops the slider from
        /// setting the rounded value back onto the view.
        /// </summary>
        private void SyncZoom()
        {
            _syncRibbon = true;
            _zoom.Value = Math.Round(_view.Zoom * 100.0);
            _syncRibbon = false;
            _zoomText.Text = Math.Round(_view.Zoom * 100.0).ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// The mode null check covers events that fire before BuildStatus. The average is shown
        /// only when there are numeric cells, so sum/nums never divides by zero. For example, sum
        /// 30 over 3 numbers in 4 counted cells gives an average of 10, a count of 4 and a sum of
        /// 30. If Aggregate fails or counts nothing, the text is cleared.
        /// </summary>
        private void UpdateStatus()
        {
            if (_mode == null) return;
            _mode.Text = _view.Mode;
            double sum; int nums, count;
            if (_view.Aggregate(out sum, out nums, out count) && count > 0)
            {
                string s = "";
                if (nums > 0) s += "Average: " + Formatter.General(sum / nums) + "      ";
                s += "Count: " + count;
                if (nums > 0) s += "      Sum: " + Formatter.General(sum);
                _agg.Text = s;
            }
            else _agg.Text = "";
        }

        #region shortcuts / find / insert function

        /// <summary>
        /// Ctrl+PageDown/PageUp pass Active plus or minus one to SwitchSheet unchecked, so an index
        /// past either end reaches the view as is.
        /// </summary>
        private void BuildShortcuts()
        {
            Shortcut(Key.N, ModifierKeys.Control, delegate { New(); });
            Shortcut(Key.O, ModifierKeys.Control, delegate { Open(); });
            Shortcut(Key.S, ModifierKeys.Control, delegate { Save(); });
            Shortcut(Key.S, ModifierKeys.Control | ModifierKeys.Shift, delegate { SaveAs(); });
            Shortcut(Key.F12, ModifierKeys.None, delegate { SaveAs(); });
            Shortcut(Key.B, ModifierKeys.Control, delegate { _view.ToggleBold(); _view.FocusGrid(); });
            Shortcut(Key.I, ModifierKeys.Control, delegate { _view.ToggleItalic(); _view.FocusGrid(); });
            Shortcut(Key.U, ModifierKeys.Control, delegate { _view.ToggleUnderline(); _view.FocusGrid(); });
            Shortcut(Key.F, ModifierKeys.Control, delegate { Find(); });
            Shortcut(Key.F9, ModifierKeys.None, delegate { _view.Recalculate(); });
            Shortcut(Key.F1, ModifierKeys.Alt, delegate { _view.InsertChart("Column"); });
            Shortcut(Key.F11, ModifierKeys.Shift, delegate { _view.AddSheet(); });
            Shortcut(Key.OemPlus, ModifierKeys.Alt, delegate { _view.AutoSum("SUM"); });
            Shortcut(Key.PageDown, ModifierKeys.Control, delegate { _view.SwitchSheet(_view.Wb.Active + 1); });
            Shortcut(Key.PageUp, ModifierKeys.Control, delegate { _view.SwitchSheet(_view.Wb.Active - 1); });
        }

        /// <summary>
        /// The prompt is pre-filled with the last search. An empty or cancelled prompt only
        /// refocuses the grid, and only non-empty terms are remembered.
        /// </summary>
        private void Find()
        {
            _view.CommitEdit();
            string terms = Dialogs.Prompt(this, "Find", "Find what:", _lastFind);
            if (string.IsNullOrEmpty(terms)) { _view.FocusGrid(); return; }
            _lastFind = terms;
            if (!_view.FindNext(terms))
                Dialogs.Info(this, "Find", "Dratazo Sheets couldn't find \"" + terms + "\" on this sheet.");
            _view.FocusGrid();
        }
        /// <summary>
        /// Text of the last successful prompt, kept for the window's lifetime.
        /// </summary>
        private string _lastFind = "";

        /// <summary>
        /// Builds a modal picker in code. Typing in the search box or changing the category refills
        /// the list, and each selection shows that function's syntax and help. Insert or a
        /// double-click records the name and closes the dialog with true; only then is the name
        /// inserted into the cell, otherwise the grid just gets focus back.
        /// </summary>
        private void ShowInsertFunction()
        {
            _view.CommitEdit();
            Palette pal = Theme.Current;
            Window d = new Window();
            d.Title = "Insert function"; d.Width = 540; d.Height = 470;
            d.Owner = this; d.ShowInTaskbar = false; d.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            d.ResizeMode = ResizeMode.NoResize; d.Background = Brushes.White; d.FontFamily = Theme.UiFont;
            DockPanel root = new DockPanel();
            root.Margin = new Thickness(16);

            Grid top = new Grid();
            top.Margin = new Thickness(0, 0, 0, 10);
            top.ColumnDefinitions.Add(new ColumnDefinition());
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            TextBox search = new TextBox();
            search.Padding = new Thickness(4, 3, 4, 3); search.FontSize = 13;
            search.ToolTip = "Search for a function";
            ComboBox cat = new ComboBox();
            cat.Margin = new Thickness(8, 0, 0, 0); cat.FontSize = 12.5;
            List<string> cats = new List<string>();
            cats.Add("All");
            // Categories appear after "All" in the order they are first met in Functions.List,
            // each only once.
            foreach (FunctionDef fd in Functions.List) if (!cats.Contains(fd.Category)) cats.Add(fd.Category);
            foreach (string c in cats) cat.Items.Add(c);
            cat.SelectedIndex = 0;
            Grid.SetColumn(cat, 1);
            top.Children.Add(search);
            top.Children.Add(cat);
            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);

            StackPanel bottom = new StackPanel();
            bottom.Margin = new Thickness(0, 10, 0, 0);
            TextBlock syn = Theme.Text("", 13);
            syn.FontWeight = FontWeights.SemiBold; syn.TextWrapping = TextWrapping.Wrap;
            TextBlock help = Theme.Text("", 12.5, Theme.B(pal.SubText));
            help.TextWrapping = TextWrapping.Wrap; help.Margin = new Thickness(0, 4, 0, 0);
            bottom.Children.Add(syn); bottom.Children.Add(help);
            StackPanel btns = new StackPanel();
            btns.Orientation = Orientation.Horizontal; btns.HorizontalAlignment = HorizontalAlignment.Right;
            btns.Margin = new Thickness(0, 14, 0, 0);
            Button ok = new Button();
            ok.Content = "Insert"; ok.MinWidth = 84; ok.IsDefault = true;
            ok.Style = (Style)Application.Current.FindResource("AccentButton");
            ok.Margin = new Thickness(0, 0, 8, 0);
            Button cancel = new Button();
            cancel.Content = "Cancel"; cancel.MinWidth = 84; cancel.IsCancel = true;
            cancel.BorderBrush = Theme.B(pal.Border);
            btns.Children.Add(ok); btns.Children.Add(cancel);
            bottom.Children.Add(btns);
            DockPanel.SetDock(bottom, Dock.Bottom);
            root.Children.Add(bottom);

            ListBox list = new ListBox();
            list.FontSize = 13; list.BorderBrush = Theme.B(pal.Border);
            root.Children.Add(list);

            // The query is upper-cased, then compared ordinally with the name as stored and with
            // the upper-cased help. Typing "sum" becomes "SUM" and matches any name containing
            // SUM, or any help text containing "sum" in any case. The first match is selected so
            // Enter (the default button) can insert it at once.
            Action refill = delegate
            {
                list.Items.Clear();
                string q = search.Text.Trim().ToUpperInvariant();
                string c = (string)cat.SelectedItem;
                List<FunctionDef> all = new List<FunctionDef>(Functions.List);
                all.Sort(delegate(FunctionDef a, FunctionDef b) { return string.CompareOrdinal(a.Name, b.Name); });
                foreach (FunctionDef fd in all)
                {
                    if (c != "All" && fd.Category != c) continue;
                    if (q.Length > 0 && fd.Name.IndexOf(q, StringComparison.Ordinal) < 0
                        && fd.Help.ToUpperInvariant().IndexOf(q, StringComparison.Ordinal) < 0) continue;
                    ListBoxItem it = new ListBoxItem();
                    it.Content = fd.Name; it.Tag = fd; it.Padding = new Thickness(6, 3, 6, 3);
                    list.Items.Add(it);
                }
                if (list.Items.Count > 0) list.SelectedIndex = 0;
            };
            // A cleared list has no selection, so both texts are emptied.
            list.SelectionChanged += delegate
            {
                ListBoxItem it = list.SelectedItem as ListBoxItem;
                FunctionDef fd = it != null ? (FunctionDef)it.Tag : null;
                syn.Text = fd != null ? fd.Syntax : "";
                help.Text = fd != null ? fd.Help : "";
            };
            string chosen = null;
            // With nothing selected, Insert does nothing and the dialog stays open; setting
            // DialogResult closes it.
            Action accept = delegate
            {
                ListBoxItem it = list.SelectedItem as ListBoxItem;
                if (it == null) return;
                chosen = ((FunctionDef)it.Tag).Name;
                d.DialogResult = true;
            };
            ok.Click += delegate { accept(); };
            list.MouseDoubleClick += delegate { accept(); };
            search.TextChanged += delegate { refill(); };
            cat.SelectionChanged += delegate { refill(); };
            // Up and Down in the search box move the list selection, kept within bounds, and are
            // marked handled so the caret doesn't move.
            search.PreviewKeyDown += delegate(object s, System.Windows.Input.KeyEventArgs e)
            {
                if (e.Key == System.Windows.Input.Key.Down && list.Items.Count > 0)
                { list.SelectedIndex = Math.Min(list.Items.Count - 1, list.SelectedIndex + 1); e.Handled = true; }
                if (e.Key == System.Windows.Input.Key.Up && list.Items.Count > 0)
                { list.SelectedIndex = Math.Max(0, list.SelectedIndex - 1); e.Handled = true; }
            };

            // The category index was set before its handler was attached, so the first fill is
            // done explicitly here.
            refill();
            d.Content = root;
            d.Loaded += delegate { search.Focus(); };
            // Blocks until the dialog closes; true comes only from accept, since Cancel (IsCancel)
            // closes without a result.
            bool? ok2 = d.ShowDialog();
            if (ok2 == true && chosen != null) _view.InsertFunctionText(chosen);
            else _view.FocusGrid();
        }

        #endregion

        #region backstage: new / open / save

        /// <summary>
        /// Backstage commands reuse the same methods as the shortcuts; the home page is built by
        /// BuildHome when the backstage asks for it.
        /// </summary>
        private void BuildBackstage()
        {
            BackstageItems.Add(new BackstageItem("\uE8A5", "New", delegate { New(); }));
            BackstageItems.Add(new BackstageItem("\uE8E5", "Open", delegate { Open(); }));
            BackstageItems.Add(new BackstageItem("\uE74E", "Save", delegate { Save(); }));
            BackstageItems.Add(new BackstageItem("\uE792", "Save As", delegate { SaveAs(); }));
            BackstageItems.Add(new BackstageItem("\uEDE1", "Export CSV", delegate { ExportCsv(); }));
            BackstageItems.Add(new BackstageItem("\uE711", "Close", delegate { Close(); }));
            BackstageHome = BuildHome;
        }

        /// <summary>
        /// The recent-files callback hides the backstage, then opens the path only if
        /// ConfirmDiscard allows it.
        /// </summary>
        private UIElement BuildHome()
        {
            StackPanel root = new StackPanel();
            TextBlock h = Theme.Heading("New", 20);
            h.Margin = new Thickness(0, 0, 0, 10);
            root.Children.Add(h);
            WrapPanel tiles = new WrapPanel();
            tiles.Children.Add(Tile("Blank workbook", 0, delegate { New(); }));
            tiles.Children.Add(Tile("Monthly budget", 1, delegate { FromTemplate(Templates.Budget(), "Monthly budget"); }));
            tiles.Children.Add(Tile("Grade book", 2, delegate { FromTemplate(Templates.GradeBook(), "Grade book"); }));
            root.Children.Add(tiles);
            UIElement rec = Recent.Panel("Sheets", delegate(string path)
            {
                HideBackstage();
                if (ConfirmDiscard(delegate { return Save(); })) OpenPath(path);
            });
            FrameworkElement fe = rec as FrameworkElement;
            if (fe != null) fe.Margin = new Thickness(0, 18, 0, 0);
            root.Children.Add(rec);
            return root;
        }

        /// <summary>
        /// Kind 0 is the blank workbook, 1 the budget, 2 the grade book. Each card is 168×116 with
        /// grid lines every 15 down (y 15 to 105) and every 38 across (x 38 to 152).
        /// </summary>
        private Button Tile(string name, int kind, Action open)
        {
            Palette pal = Theme.Current;
            Button b = new Button();
            b.Margin = new Thickness(0, 0, 16, 8); b.Padding = new Thickness(6);
            StackPanel sp = new StackPanel();
            Border card = new Border();
            card.Width = 168; card.Height = 116;
            card.BorderBrush = Theme.B(pal.Border); card.BorderThickness = new Thickness(1);
            card.Background = Brushes.White;
            // little mini-chart / grid drawn with lines and rectangles
            Canvas draw = new Canvas();
            draw.ClipToBounds = true;
            Brush grid = Theme.B(pal.Border);
            for (int i = 1; i < 8; i++) draw.Children.Add(new Line { X1 = 0, X2 = 168, Y1 = i * 15, Y2 = i * 15, Stroke = grid, StrokeThickness = 1 });
            for (int i = 1; i < 5; i++) draw.Children.Add(new Line { X1 = i * 38, X2 = i * 38, Y1 = 0, Y2 = 116, Stroke = grid, StrokeThickness = 1 });
            Brush accent = Theme.B(pal.Accent);
            Brush sheetBg = Theme.B(Theme.Mix(pal.Accent, Colors.White, 0.78));
            if (kind == 0)
            {
                Rectangle r = new Rectangle();
                r.Width = 38; r.Height = 15; r.Stroke = accent; r.StrokeThickness = 2;
                Canvas.SetLeft(r, 0); Canvas.SetTop(r, 0);
                draw.Children.Add(r);
            }
            else
            {
                Rectangle head = new Rectangle();
                // The budget header stops at 114 to leave room for its bars at x 122 to 159 (122 +
                // 3×10 + 7); the grade book header spans the full card.
                head.Width = kind == 1 ? 114 : 168; head.Height = 15;
                head.Fill = accent;
                Canvas.SetTop(head, 15);
                draw.Children.Add(head);
                Rectangle rows = new Rectangle();
                rows.Width = kind == 1 ? 114 : 168; rows.Height = 15;
                rows.Fill = sheetBg;
                // Shaded band at y 90 to 105.
                Canvas.SetTop(rows, 90);
                draw.Children.Add(rows);
                if (kind == 1)
                {
                    double[] heights = new double[] { 40, 26, 34, 18 };
                    for (int i = 0; i < heights.Length; i++)
                    {
                        Rectangle bar = new Rectangle();
                        bar.Width = 7; bar.Height = heights[i];
                        bar.Fill = new SolidColorBrush(ChartRender.Colors[i % 2]);
                        // Bars share a baseline at y 80, so a bar 40 high starts at 40. They
                        // alternate between the first two chart colours.
                        Canvas.SetLeft(bar, 122 + i * 10); Canvas.SetTop(bar, 80 - heights[i]);
                        draw.Children.Add(bar);
                    }
                }
                TextBlock ct = Theme.Text(kind == 1 ? "Budget" : "Grades", 10, Theme.B(pal.Accent));
                ct.FontWeight = FontWeights.Bold;
                Canvas.SetLeft(ct, 3); Canvas.SetTop(ct, 0);
                draw.Children.Add(ct);
            }
            card.Child = draw;
            sp.Children.Add(card);
            TextBlock label = Theme.Text(name, 13);
            label.Margin = new Thickness(0, 6, 0, 0);
            sp.Children.Add(label);
            b.Content = sp;
            // The backstage is hidden before open runs, so any prompt or dialog from open shows
            // over the sheet.
            b.Click += delegate { HideBackstage(); open(); };
            return b;
        }

        /// <summary>
        /// The template replaces the workbook with no file behind it: _path is cleared so the first
        /// Save asks for a location, and the document starts clean.
        /// </summary>
        private void FromTemplate(Workbook wb, string name)
        {
            if (!ConfirmDiscard(delegate { return Save(); })) return;
            _view.LoadWorkbook(wb);
            _path = null;
            DocumentName = name;
            Dirty = false;
            SyncRibbon();
        }

        /// <summary>
        /// The number is static, so it is shared by every Sheets window. The constructor names the
        /// first book "Book1" without touching the counter, so the first New gives "Book2".
        /// </summary>
        private void New()
        {
            _view.CommitEdit();
            if (!ConfirmDiscard(delegate { return Save(); })) return;
            _view.LoadWorkbook(Workbook.Blank());
            _path = null;
            DocumentName = "Book" + (++_bookCounter);
            Dirty = false;
            SyncRibbon();
        }
        /// <summary>
        /// Starts at 1 to match the constructor's fixed "Book1".
        /// </summary>
        private static int _bookCounter = 1;

        /// <summary>
        /// The discard prompt comes before the file dialog; cancelling the dialog leaves the
        /// current workbook as it was.
        /// </summary>
        private void Open()
        {
            _view.CommitEdit();
            if (!ConfirmDiscard(delegate { return Save(); })) return;
            string open = Dialogs.OpenFile(OpenFilter);
            if (open != null) OpenPath(open);
        }

        /// <summary>
        /// The file is loaded before the view is touched, so a failed load leaves the current
        /// workbook, path and name in place and only shows the error. Only .cwsheet, .xlsx and .csv
        /// are kept as the save target; other extensions leave _path null so Save goes to Save As.
        /// This method doesn't ask about unsaved changes, so callers do that first.
        /// </summary>
        public void OpenPath(string path)
        {
            try
            {
                Workbook wb = FileIO.Load(path);
                _view.LoadWorkbook(wb);
                string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
                _path = ext == ".cwsheet" || ext == ".xlsx" || ext == ".csv" ? path : null;
                DocumentName = System.IO.Path.GetFileName(path);
                Dirty = false;
                Recent.Add("Sheets", path);
                SyncRibbon();
                UpdateStatus();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Couldn't open " + System.IO.Path.GetFileName(path) + ".\n\n" + ex.Message,
                    "Dratazo Sheets", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// The bool result is what ConfirmDiscard gets back: false when the user cancels Save As or
        /// the write fails, which keeps the current document open.
        /// </summary>
        private bool Save()
        {
            _view.CommitEdit();
            if (_path == null) return SaveAs();
            return WriteTo(_path);
        }

        /// <summary>
        /// Suggests the document name with .cwsheet in place of its extension: "Budget.xlsx"
        /// becomes "Budget.cwsheet". A name typed without an extension gets .cwsheet added. _path
        /// and the title change only after a successful write.
        /// </summary>
        private bool SaveAs()
        {
            _view.CommitEdit();
            string baseName = System.IO.Path.GetFileNameWithoutExtension(DocumentName);
            string path = Dialogs.SaveFile(FileFilter, baseName + ".cwsheet");
            if (path == null) return false;
            if (System.IO.Path.GetExtension(path).Length == 0) path += ".cwsheet";
            if (!WriteTo(path)) return false;
            _path = path;
            DocumentName = System.IO.Path.GetFileName(path);
            return true;
        }

        /// <summary>
        /// Dirty is cleared and the file added to recent files only when FileIO.Save doesn't throw;
        /// any exception is shown and reported as false.
        /// </summary>
        private bool WriteTo(string path)
        {
            try
            {
                FileIO.Save(_view.Wb, path);
                Dirty = false;
                Recent.Add("Sheets", path);
                Toast("Saved " + System.IO.Path.GetFileName(path));
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Couldn't save " + System.IO.Path.GetFileName(path) + ".\n\n" + ex.Message,
                    "Dratazo Sheets", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }
        }

        /// <summary>
        /// Writes only the current sheet, as UTF-8 with a byte-order mark. _path and Dirty are left
        /// unchanged, so this is an export, not a save.
        /// </summary>
        private void ExportCsv()
        {
            _view.CommitEdit();
            string path = Dialogs.SaveFile("CSV (comma separated) (*.csv)|*.csv", _view.Wb.Current.Name + ".csv");
            if (path == null) return;
            try
            {
                System.IO.File.WriteAllText(path, FileIO.ExportCsv(_view.Wb, _view.Wb.Current), new System.Text.UTF8Encoding(true));
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Couldn't export.\n\n" + ex.Message,
                    "Dratazo Sheets", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// The file name becomes the new sheet's name, cut to 31 characters. If ValidateSheetName
        /// returns a message, the workbook's UniqueSheetName("Data") is used instead. The sheet is
        /// added, renamed, filled from the text, and then the view reloads the workbook.
        /// </summary>
        private void ImportCsv()
        {
            string open = Dialogs.OpenFile("CSV / text (*.csv;*.tsv;*.txt)|*.csv;*.tsv;*.txt|All files (*.*)|*.*");
            if (open == null) return;
            try
            {
                string text = System.IO.File.ReadAllText(open);
                string name = System.IO.Path.GetFileNameWithoutExtension(open);
                if (name.Length > 31) name = name.Substring(0, 31);
                // A non-null result from ValidateSheetName means the name was rejected.
                if (SheetView.ValidateSheetName(name, _view.Wb, null) != null) name = _view.Wb.UniqueSheetName("Data");
                _view.AddSheet();
                _view.Wb.RenameSheet(_view.Wb.Current, name);
                FileIO.ImportCsv(_view.Wb, _view.Wb.Current, text);
                _view.LoadWorkbookKeep();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Couldn't import.\n\n" + ex.Message,
                    "Dratazo Sheets", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        #endregion
    }
}
