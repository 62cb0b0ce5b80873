/*
 * Draws one spreadsheet sheet inside a WPF element, including cell backgrounds, text with
 * overflow, gridlines, selection overlays and row and column headers, and turns mouse, wheel and
 * keyboard input into calls on the owning SheetView. The geometry helpers convert between row or
 * column indices and pixel positions, using TopRow, LeftCol and Zoom. OnRender builds per-frame
 * tables of column and row positions and reuses them for every drawing pass. Dragging is a small
 * state machine in _drag: left button down sets it, OnMouseMove and the auto-scroll timer advance
 * it through DragUpdate, and button up or lost capture clears it. The selection outline eases from
 * its last drawn position, driven by the SelT dependency property that NoteSelectionChange
 * animates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Dratazo.Common;

namespace Dratazo.Sheets
{
    public class SheetGrid : FrameworkElement
    {
        /// <summary>
        /// Owning view. Selection, editing, scrolling, undo and menus are all delegated to it, and
        /// its Wb.Current sheet supplies the data drawn here.
        /// </summary>
        public readonly SheetView View;

        /// <summary>
        /// First row and column drawn just past the headers. All geometry below is measured from
        /// these, so changing them scrolls the grid without touching sheet data.
        /// </summary>
        public int TopRow, LeftCol;
        /// <summary>
        /// Multiplies sheet sizes and font sizes. Control plus the mouse wheel asks View.SetZoom to
        /// step it by 0.1.
        /// </summary>
        public double Zoom = 1;
        public bool ShowHeadings = true;
        /// <summary>
        /// Frozen brushes and pens can be shared across every render and need no change tracking.
        /// </summary>
        static readonly Pen GridPen = FrozenPen(Frozen(Color.FromRgb(234, 230, 218)), 1);
        static readonly Typeface HeaderFace = new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        /// <summary>
        /// Palette for formula references while editing. The nth highlighted reference takes entry
        /// n modulo the palette length.
        /// </summary>
        static readonly Color[] RefColors = { Color.FromRgb(68, 114, 196), Color.FromRgb(192, 80, 77), Color.FromRgb(126, 60, 168),
            Color.FromRgb(46, 139, 87), Color.FromRgb(212, 127, 0), Color.FromRgb(0, 139, 139) };
        /// <summary>
        /// Animation progress of the selection outline. AffectsRender makes each animated value
        /// re-run OnRender, which blends from _selFrom toward the current selection.
        /// </summary>
        public static readonly DependencyProperty SelTProperty = DependencyProperty.Register("SelT", typeof(double), typeof(SheetGrid),
            new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));
        /// <summary>
        /// _selShown is the rectangle drawn by the last render; _selFrom is where the running
        /// animation started. Both start empty, so the first selection appears without easing.
        /// </summary>
        Rect _selShown = Rect.Empty, _selFrom = Rect.Empty;

        // selection smoothing (animate each drawn corner toward its target)
        public void NoteSelectionChange()
        {
            // With nothing drawn yet, or the element not loaded, there is no starting point to
            // animate from, and the outline simply appears at its target.
            if (_selShown.IsEmpty || !IsLoaded) return;
            // Snapshots the outline as currently drawn, even mid-animation, so a new change
            // continues from where the outline visibly is.
            _selFrom = _selShown;
            BeginAnimation(SelTProperty, Anim.FromTo(0, 1, 120));
        }
        /// <summary>
        /// Linear blend of position and size. An empty end, or t of 1 or more, returns the target.
        /// Example: a.X 100, b.X 200, t 0.25 gives X 125.
        /// </summary>
        static Rect Lerp(Rect a, Rect b, double t)
        {
            if (a.IsEmpty || b.IsEmpty || t >= 1) return b;
            return new Rect(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Width + (b.Width - a.Width) * t, a.Height + (b.Height - a.Height) * t);
        }

        /// <summary>
        /// Kind of drag in progress. Set on left button down; read by the mouse-move handler, the
        /// timer tick and button up.
        /// </summary>
        enum DragKind { None, Cells, ColHeader, RowHeader, ColResize, RowResize, Fill, PointRef }
        DragKind _drag;
        /// <summary>
        /// _dragIndex is the column or row being resized. _dragStart is the mouse coordinate at the
        /// press, and _dragOrig is the original size in unzoomed sheet units.
        /// </summary>
        int _dragIndex;
        double _dragStart, _dragOrig;
        /// <summary>
        /// Row and column fixed at the press. Header drags and reference pointing extend their
        /// range from this anchor.
        /// </summary>
        int _anchorR, _anchorC;
        /// <summary>
        /// Kept so the auto-scroll timer can continue the drag while the mouse rests outside the
        /// element.
        /// </summary>
        Point _lastMouse;
        readonly System.Windows.Threading.DispatcherTimer _autoScroll;
        /// <summary>
        /// Target range of a fill-handle drag. Drawn as a dashed outline and handed to View.FillTo
        /// on release.
        /// </summary>
        public CellRange? FillPreview;

        /// <summary>
        /// Caches keyed by colour text and by font family plus style flags, so many cells share one
        /// brush or typeface.
        /// </summary>
        readonly Dictionary<string, Brush> _brushes = new Dictionary<string, Brush>();
        readonly Dictionary<string, Typeface> _faces = new Dictionary<string, Typeface>();

        Brush HeaderBg, HeaderSelBg, HeaderFullBg, HeaderText, CornerMark;
        Brush _accent, _selFill;
        Pen HeaderPen, _selPen, _clipPen;

        /// <summary>
        /// Focusable lets key and text input arrive here. Aliased edges and display text mode keep
        /// one-pixel gridlines and small text crisp. Theme colours are read once, here, into frozen
        /// brushes and pens.
        /// </summary>
        public SheetGrid(SheetView view)
        {
            View = view;
            Focusable = true;
            FocusVisualStyle = null;
            ClipToBounds = true;
            SnapsToDevicePixels = true;
            RenderOptions.SetEdgeMode(this, EdgeMode.Aliased);
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

            var p = Theme.Current;
            var accent = p.Accent;
            _accent = Frozen(accent);
            HeaderBg = Frozen(p.Window);
            // Two header tints: HeaderSelBg marks headers inside the selection, HeaderFullBg marks
            // them when whole rows or whole columns are selected.
            HeaderSelBg = Frozen(Theme.Mix(accent, Colors.White, 0.80));
            HeaderFullBg = Frozen(Theme.Mix(accent, Colors.White, 0.66));
            HeaderText = Frozen(p.SubText);
            CornerMark = Frozen(Theme.Mix(p.SubText, Colors.White, 0.45));
            HeaderPen = FrozenPen(Frozen(p.Border), 1);
            // Selection fill is the accent colour at alpha 40 of 255, so cell content stays
            // readable under it.
            _selFill = Frozen(Color.FromArgb(40, accent.R, accent.G, accent.B));
            _selPen = FrozenPen(_accent, 2);
            // Dashed outline drawn around View.ClipRange.
            var dash = new Pen(_accent, 2) { DashStyle = new DashStyle(new double[] { 2, 2 }, 0) };
            dash.Freeze();
            _clipPen = dash;

            // Fires every 45 ms while a drag is held outside the cell area, scrolling one step per
            // tick.
            _autoScroll = new System.Windows.Threading.DispatcherTimer();
            _autoScroll.Interval = TimeSpan.FromMilliseconds(45);
            _autoScroll.Tick += (_, __) => AutoScrollTick();
        }

        /// <summary>
        /// Re-read on each access, so switching the workbook's current sheet takes effect at the
        /// next render or hit test.
        /// </summary>
        Sheet S { get { return View.Wb.Current; } }

        // ---------- geometry ----------
        public double HeaderW { get { if (!ShowHeadings) return 0; int d = (TopRow + 60).ToString(CultureInfo.InvariantCulture).Length; return Math.Round(Math.Max(34, d * 8 + 14) * Zoom); } }
        /// <summary>
        /// Header height is 22 units times zoom. HeaderW above sizes the row header to the digit
        /// count of TopRow + 60. Example: TopRow 9990 gives 5 digits, so max(34, 54) = 54 times
        /// Zoom.
        /// </summary>
        public double HeaderH { get { return ShowHeadings ? Math.Round(22 * Zoom) : 0; } }
        /// <summary>
        /// Offsets are taken relative to LeftCol or TopRow and shifted past the headers. Rounding
        /// puts edges on whole pixels, and columns before LeftCol get x values below HeaderW.
        /// </summary>
        public double ColX(int c) { return HeaderW + Math.Round((S.ColLeft(c) - S.ColLeft(LeftCol)) * Zoom); }
        public double RowY(int r) { return HeaderH + Math.Round((S.RowTop(r) - S.RowTop(TopRow)) * Zoom); }
        public double ColW(int c) { return Math.Round(S.ColWidth(c) * Zoom); }
        public double RowH(int r) { return Math.Round(S.RowHeight(r) * Zoom); }
        /// <summary>
        /// Width is the next edge minus this edge, so neighbouring cells share their rounded edges
        /// with no gap. Zero-size columns or rows clamp to 0.
        /// </summary>
        public Rect CellRect(int r, int c) { double x = ColX(c), y = RowY(r); return new Rect(x, y, Math.Max(0, ColX(c + 1) - x), Math.Max(0, RowY(r + 1) - y)); }

        /// <summary>
        /// Walks column edges from the header line. Left of the header it walks backwards from
        /// LeftCol, stopping at 0. Otherwise it adds widths up to the 256th column and returns 255
        /// past the end. Example: LeftCol 0, HeaderW 40, widths 64, zoom 1; x 110 passes edge 104,
        /// stops before 168, and gives column 1.
        /// </summary>
        public int ColAtX(double x)
        {
            var s = S; double edge = HeaderW;
            if (x < edge) { int cc = LeftCol; while (cc > 0 && x < edge) { cc--; edge -= s.ColWidth(cc) * Zoom; } return cc; }
            for (int c2 = LeftCol; c2 < 256; c2++) { edge += s.ColWidth(c2) * Zoom; if (x < edge) return c2; }
            return 255;
        }
        /// <summary>
        /// Same walk for rows. The forward scan is capped at 5000 rows past TopRow, and at 65536
        /// rows in total; past that cap it returns the last scanned row.
        /// </summary>
        public int RowAtY(double y)
        {
            var s = S; double edge = HeaderH;
            if (y < edge) { int r = TopRow; while (r > 0 && y < edge) { r--; edge -= s.RowHeight(r) * Zoom; } return r; }
            int limit = Math.Min(65536, TopRow + 5000);
            for (int rr = TopRow; rr < limit; rr++) { edge += s.RowHeight(rr) * Zoom; if (y < edge) return rr; }
            return limit - 1;
        }
        /// <summary>
        /// Counts only rows that fit entirely below the header; a partly visible last row is left
        /// out. The result is never below 1.
        /// </summary>
        public int FullRows
        {
            get { double avail = ActualHeight - HeaderH; double a = 0; int n = 0; for (int r = TopRow; r < 65536; r++) { a += RowH(r); if (a > avail) break; n++; } return Math.Max(1, n); }
        }
        public int FullCols
        {
            get { double avail = ActualWidth - HeaderW; double a = 0; int n = 0; for (int c = LeftCol; c < 256; c++) { a += ColW(c); if (a > avail) break; n++; } return Math.Max(1, n); }
        }
        /// <summary>
        /// TopRow plus FullRows is the first row not fully visible, clamped to the last sheet row;
        /// LastVisibleCol works the same way.
        /// </summary>
        public int LastVisibleRow { get { return Math.Min(65535, TopRow + FullRows); } }
        public int LastVisibleCol { get { return Math.Min(255, LeftCol + FullCols); } }

        /// <summary>
        /// Null returns the fallback and is not cached. A string that fails to parse caches the
        /// fallback, so it is not parsed again.
        /// </summary>
        Brush BrushFor(string hex, Brush fallback)
        {
            if (hex == null) return fallback;
            Brush b;
            if (!_brushes.TryGetValue(hex, out b))
            {
                try { b = Frozen((Color)ColorConverter.ConvertFromString(hex)); } catch { b = fallback; }
                _brushes[hex] = b;
            }
            return b;
        }
        /// <summary>
        /// A null format or family means Calibri regular. Example key for bold italic Arial:
        /// "Arial|bi".
        /// </summary>
        Typeface FaceFor(CellFormat f)
        {
            string fam = f != null && f.FontFamily != null ? f.FontFamily : "Calibri";
            bool b = f != null && f.Bold, it = f != null && f.Italic;
            string key = fam + (b ? "|b" : "|") + (it ? "i" : "");
            Typeface t;
            if (!_faces.TryGetValue(key, out t)) { t = new Typeface(new FontFamily(fam), it ? FontStyles.Italic : FontStyles.Normal, b ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal); _faces[key] = t; }
            return t;
        }
        /// <summary>
        /// Converts points to 96-dpi pixels. The default of 11 pt gives about 14.67 px.
        /// </summary>
        public static double PxSize(CellFormat f) { return (f != null && f.FontSize > 0 ? f.FontSize : 11) * 96.0 / 72.0; }
        FormattedText MakeText(string text, CellFormat f, Brush fg)
        {
            // Font size is scaled by zoom and kept at least 1 so tiny zooms still produce valid
            // text.
            var ft = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, FaceFor(f), Math.Max(1, PxSize(f) * Zoom), fg);
            if (f != null && f.Underline) ft.SetTextDecorations(TextDecorations.Underline);
            ft.Trimming = TextTrimming.None;
            return ft;
        }
        public double MeasureText(string text, CellFormat f)
        {
            var ft = MakeText(text, f, Brushes.Black);
            // Dividing by Zoom returns unzoomed sheet units, comparable with ColWidth.
            return ft.WidthIncludingTrailingWhitespace / Zoom;
        }

        // ---------- rendering ----------
        protected override void OnRender(DrawingContext dc)
        {
            var s = S; var wb = View.Wb;
            double w = ActualWidth, h = ActualHeight, z = Zoom;
            double hw = HeaderW, hh = HeaderH;
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, w, h));

            // The column table starts up to 8 columns before LeftCol, so text in scrolled-off
            // cells that spills rightward into view can still be laid out. acc is the x of column
            // look, left of the header.
            int look = Math.Max(0, LeftCol - 8);
            var cols = new List<int>(); var cx = new List<double>(); var cw = new List<double>();
            double acc = hw - (s.ColLeft(LeftCol) - s.ColLeft(look)) * z;
            // accL stays unrounded. Each column's x and width are rounded from it, so error never
            // builds up. Example: accL 40.4, width 64.3; x 40, and the width is round(104.7) - 40
            // = 65.
            double accL = acc;
            for (int c = look; c < 256 && Math.Round(accL) < w; c++)
            { double ww = s.ColWidth(c) * z; cols.Add(c); cx.Add(Math.Round(accL)); cw.Add(Math.Round(accL + ww) - Math.Round(accL)); accL += ww; }
            // si indexes LeftCol in the table. Entries before it are lookback columns, used only
            // for text layout.
            int si = cols.IndexOf(LeftCol); if (si < 0) si = 0;

            // Rows start at TopRow with no lookback, because text spills only sideways.
            var rows = new List<int>(); var ry = new List<double>(); var rh = new List<double>();
            double accT = hh;
            for (int r = TopRow; r < 65536 && Math.Round(accT) < h; r++)
            { double hgt = s.RowHeight(r) * z; rows.Add(r); ry.Add(Math.Round(accT)); rh.Add(Math.Round(accT + hgt) - Math.Round(accT)); accT += hgt; }

            // Right edge of the last laid-out column; horizontal gridlines end here.
            double rightEdge = cols.Count > 0 ? cx[cols.Count - 1] + cw[cols.Count - 1] : w;

            // Clips all cell-area drawing so lookback columns, spilled text and overlays cannot
            // paint over the headers. Popped before the headers are drawn.
            dc.PushClip(new RectangleGeometry(new Rect(hw, hh, Math.Max(0, w - hw), Math.Max(0, h - hh))));

            // cell backgrounds — visible rows only
            for (int ri = 0; ri < rows.Count; ri++)
            {
                int r = rows[ri];
                // Starts at si, so lookback columns get no background.
                for (int ci = si; ci < cols.Count; ci++)
                {
                    Cell cl = s.Get(r, cols[ci]);
                    if (cl == null || cl.FormatParser == null || cl.FormatParser.Fill == null) continue;
                    dc.DrawRectangle(BrushFor(cl.FormatParser.Fill, Brushes.White), null, new Rect(cx[ci], ry[ri], cw[ci], rh[ri]));
                }
            }

            // Marks borders covered by spilled text. Each key packs the table row index shifted 20
            // bits with the index of the column whose right border is hidden.
            var spill = new HashSet<long>();
            var items = new List<TextItem>();
            bool editing = View.IsEditing;
            for (int ri = 0; ri < rows.Count; ri++)
            {
                int r = rows[ri];
                // Starts at 0, so text in lookback columns is laid out too.
                for (int ci = 0; ci < cols.Count; ci++)
                {
                    int c = cols[ci];
                    Cell cell = s.Get(r, c);
                    if (cell == null || !cell.HasContent) continue;
                    // The cell being edited is skipped; the editor shows its text.
                    if (editing && r == View.EditRow && c == View.EditCol) continue;
                    object v = wb.GetValue(s, r, c);
                    if (v == null) continue;
                    CellFormat f = cell.FormatParser;
                    string txt = Formatter.Display(v, f);
                    if (txt.Length == 0) continue;
                    Brush fg = BrushFor(f != null ? f.FontColor : null, Brushes.Black);
                    // Error values get a fixed colour unless the format sets a font colour.
                    if (v is ErrorValue && (f == null || f.FontColor == null)) fg = BrushFor("#B0402A", Brushes.Black);
                    FormattedText ft = MakeText(txt, f, fg);
                    HAlign hal = f != null ? f.Align : HAlign.General;
                    // General alignment: numbers right, booleans and errors centred, everything
                    // else left.
                    if (hal == HAlign.General) hal = v is double ? HAlign.Right : (v is bool || v is ErrorValue ? HAlign.Center : HAlign.Left);
                    double pad = Math.Max(2, Math.Round(3 * z));
                    double needed = ft.WidthIncludingTrailingWhitespace;
                    int lo = ci, hi = ci;
                    // Overflow handling runs only when the text plus padding on both sides is
                    // wider than the cell.
                    if (needed + 2 * pad > cw[ci])
                    {
                        // shrink fractional numbers to fewer decimals first
                        if (v is double)
                        {
                            // Only numbers in General format with no fixed decimal count are
                            // shortened.
                            if (f == null || (f.Num == NumberFormat.General && f.Decimals < 0))
                            {
                                double num = (double)v;
                                int dot = txt.IndexOf('.');
                                // keep starts one below the decimals shown. Example: "3.14159" has
                                // its dot at 1 and length 7, so the loop tries 4, 3, 2, 1 and 0
                                // decimals, then -1, which is "0.0E+00" form. Text already in E
                                // form goes straight to -1.
                                int keep = dot >= 0 && txt.Contains("E") == false ? txt.Length - dot - 2 : -1;
                                for (int k = keep; k >= -1 && needed + 2 * pad > cw[ci]; k--)
                                {
                                    string t2 = k >= 0 ? Formatter.General(Math.Round(num, k)) : num.ToString("0.0E+00", CultureInfo.InvariantCulture);
                                    ft = MakeText(t2, f, fg); needed = ft.WidthIncludingTrailingWhitespace;
                                    // The scientific form is the last attempt, whether or not it
                                    // fits.
                                    if (k < 0) break;
                                }
                            }
                        }
                        // A number still too wide is shown as hashes. n = floor((cell width -
                        // 2*pad) / hash width), at least 1. Example: width 64, pad 3, hash 7 px
                        // gives 8 hashes.
                        if (v is double && needed + 2 * pad > cw[ci])
                        {
                            var hash = MakeText("#", f, fg);
                            int n = Math.Max(1, (int)((cw[ci] - 2 * pad) / Math.Max(1, hash.WidthIncludingTrailingWhitespace)));
                            ft = MakeText(new string('#', n), f, fg);
                            needed = ft.WidthIncludingTrailingWhitespace;
                        }
                        else if (!(v is double))
                        {
                            // Text grows into blank neighbours. Left-aligned text grows right
                            // only, right-aligned left only, centred both ways, one column per
                            // side per pass. It stops once the text fits or no blank neighbour is
                            // left within the column table.
                            double have = cw[ci];
                            bool canR = hal == HAlign.Left || hal == HAlign.Center;
                            bool canL = hal == HAlign.Right || hal == HAlign.Center;
                            while (have < needed + 2 * pad)
                            {
                                bool changed = false;
                                if (canR && hi + 1 < cols.Count && s.IsBlank(r, cols[hi + 1])) { hi++; have += cw[hi]; changed = true; }
                                if (have >= needed + 2 * pad) break;
                                if (canL && lo - 1 >= 0 && s.IsBlank(r, cols[lo - 1])) { lo--; have += cw[lo]; changed = true; }
                                if (!changed) break;
                            }
                        }
                    }
                    // Each border crossed by the spill range is recorded so its vertical gridline
                    // is skipped.
                    for (int k = lo; k < hi; k++) spill.Add(((long)ri << 20) | (uint)k);
                    double left = cx[lo], totalW = cx[hi] + cw[hi] - cx[lo];
                    double drawX;
                    // Position still comes from the cell itself, not the spill range, so centred
                    // text spreads evenly into both neighbours.
                    if (hal == HAlign.Left) drawX = cx[ci] + pad;
                    else if (hal == HAlign.Right) drawX = cx[ci] + cw[ci] - pad - needed;
                    else drawX = cx[ci] + (cw[ci] - needed) / 2;
                    // Centred text that could not spill and still overflows is drawn from the left
                    // padding, so its start stays visible.
                    if (lo == ci && hi == ci && hal == HAlign.Center && needed > cw[ci]) drawX = cx[ci] + pad;
                    // Math.Max picks the lower position. Example: row 20, text 15, zoom 1:
                    // centring gives 2.5 and bottom-minus-2 gives 3, so the text sits near the
                    // bottom. With row 17 the centred 1 wins.
                    double drawY = ry[ri] + Math.Max((rh[ri] - ft.Height) / 2, rh[ri] - ft.Height - Math.Round(2 * z));
                    // The clip covers the spill range, inset one pixel each side so the text does
                    // not cover the outer gridlines.
                    items.Add(new TextItem { Text = ft, Position = new Point(Math.Round(drawX), Math.Round(drawY)), Clip = new Rect(left + 1, ry[ri], Math.Max(0, totalW - 2), rh[ri]) });
                }
            }

            // gridlines
            if (s.ShowGridlines)
            {
                // Each horizontal line sits on the last pixel row of its grid row, from the header
                // to rightEdge.
                for (int ri = 0; ri < rows.Count; ri++)
                {
                    double y1 = ry[ri] + rh[ri] - 1;
                    dc.DrawLine(GridPen, new Point(hw, y1), new Point(rightEdge, y1));
                }
                for (int ci = Math.Max(0, si - 1); ci < cols.Count; ci++)
                {
                    double x1 = cx[ci] + cw[ci] - 1;
                    int segStart = -1;
                    // Vertical lines are drawn in runs of rows not in spill. The extra pass with
                    // ri equal to rows.Count acts as a sentinel that flushes the final run.
                    for (int ri = 0; ri <= rows.Count; ri++)
                    {
                        bool draw = ri < rows.Count && !spill.Contains(((long)ri << 20) | (uint)ci);
                        if (draw && segStart < 0) segStart = ri;
                        if (!draw && segStart >= 0)
                        {
                            dc.DrawLine(GridPen, new Point(x1, ry[segStart]), new Point(x1, ry[ri - 1] + rh[ri - 1]));
                            segStart = -1;
                        }
                    }
                }
            }

            // Text goes after the gridlines, each item under its own clip, so overflow never
            // escapes its spill range.
            foreach (var it in items)
            {
                dc.PushClip(new RectangleGeometry(it.Clip));
                dc.DrawText(it.Text, it.Position);
                dc.Pop();
            }

            // Formula reference boxes are drawn before the selection, which stays on top.
            if (editing) DrawRefHighlights(dc);

            var sel = View.Selection;
            // The drawn rectangle is the target blended by SelT. It is stored so the next
            // NoteSelectionChange can animate from it.
            Rect target = RangeRect(sel, w, h);
            Rect shown = Lerp(_selFrom, target, (double)GetValue(SelTProperty));
            _selShown = shown;
            if (!shown.IsEmpty)
            {
                var active = CellRect(View.ActR, View.ActC);
                // The fill excludes the active cell, which stays unshaded. A single cell at its
                // resting size gets no fill; while the outline is still larger, mid-animation, the
                // fill is drawn.
                if (!sel.IsSingle || shown.Width > active.Width + 1 || shown.Height > active.Height + 1)
                {
                    var geo = new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(shown), new RectangleGeometry(active));
                    dc.DrawGeometry(_selFill, null, geo);
                }
                // One pixel is taken off the size so the outline's right and bottom edges fall
                // inside the range's last pixels.
                dc.DrawRectangle(null, _selPen, new Rect(shown.X, shown.Y, Math.Max(0, shown.Width - 1), Math.Max(0, shown.Height - 1)));
                if (!editing)
                {
                    // Fill handle: a 6-pixel square at the outline's bottom-right corner on a
                    // white border, hidden while editing. OnFillHandle hit-tests a 5-pixel zone
                    // around the matching cell corner.
                    Rect handle = new Rect(shown.Right - 4, shown.Bottom - 4, 6, 6);
                    dc.DrawRectangle(Brushes.White, null, new Rect(handle.X - 1, handle.Y - 1, handle.Width + 2, handle.Height + 2));
                    dc.DrawRectangle(_accent, null, handle);
                }
            }
            if (FillPreview != null)
            {
                Rect fr = RangeRect(FillPreview.Value, w, h);
                var fpen = new Pen(Brushes.Gray, 1) { DashStyle = DashStyles.Dash };
                if (!fr.IsEmpty) dc.DrawRectangle(null, fpen, new Rect(fr.X, fr.Y, fr.Width - 1, fr.Height - 1));
            }
            // The dashed copy outline is shown only while the clipboard range belongs to the
            // displayed sheet.
            if (View.ClipRange != null && View.ClipSheet == s)
            {
                Rect cr = RangeRect(View.ClipRange.Value, w, h);
                if (!cr.IsEmpty) dc.DrawRectangle(null, _clipPen, new Rect(cr.X, cr.Y, cr.Width - 1, cr.Height - 1));
            }

            dc.Pop();

            if (!ShowHeadings) return;

            // ---------- headers ----------
            dc.DrawRectangle(HeaderBg, null, new Rect(0, 0, w, hh));
            dc.DrawRectangle(HeaderBg, null, new Rect(0, 0, hw, h));
            // Selection spanning every row means whole columns are chosen, so column headers take
            // the stronger tint; wholeCol does the same for row headers.
            bool wholeRow = sel.Row1 == 0 && sel.Row2 == 65535;
            bool wholeCol = sel.Col1 == 0 && sel.Col2 == 255;
            double hFont = 11.5 * z;

            // Clipping keeps a partly visible header cell out of the corner box.
            dc.PushClip(new RectangleGeometry(new Rect(hw, 0, Math.Max(0, w - hw), hh)));
            for (int ci = si; ci < cols.Count; ci++)
            {
                int c = cols[ci]; var r2 = new Rect(cx[ci], 0, cw[ci], hh);
                bool sel2 = c >= sel.Col1 && c <= sel.Col2;
                if (sel2) dc.DrawRectangle(wholeRow ? HeaderFullBg : HeaderSelBg, null, r2);
                var ft = new FormattedText(Addr.ColName(c), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, HeaderFace, hFont, sel2 ? _accent : HeaderText);
                if (sel2) ft.SetFontWeight(FontWeights.SemiBold);
                dc.DrawText(ft, new Point(Math.Round(cx[ci] + (cw[ci] - ft.Width) / 2), Math.Round((hh - ft.Height) / 2)));
                dc.DrawLine(HeaderPen, new Point(cx[ci] + cw[ci] - 1, 0), new Point(cx[ci] + cw[ci] - 1, hh));
                if (sel2) dc.DrawRectangle(_accent, null, new Rect(cx[ci], hh - 2, cw[ci], 2));
            }
            dc.Pop();

            dc.PushClip(new RectangleGeometry(new Rect(0, hh, hw, Math.Max(0, h - hh))));
            for (int ri = 0; ri < rows.Count; ri++)
            {
                int r = rows[ri]; var r2 = new Rect(0, ry[ri], hw, rh[ri]);
                bool sel2 = r >= sel.Row1 && r <= sel.Row2;
                if (sel2) dc.DrawRectangle(wholeCol ? HeaderFullBg : HeaderSelBg, null, r2);
                var ft = new FormattedText((r + 1).ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, HeaderFace, hFont, sel2 ? _accent : HeaderText);
                if (sel2) ft.SetFontWeight(FontWeights.SemiBold);
                dc.DrawText(ft, new Point(Math.Round((hw - ft.Width) / 2), Math.Round(ry[ri] + (rh[ri] - ft.Height) / 2)));
                dc.DrawLine(HeaderPen, new Point(0, ry[ri] + rh[ri] - 1), new Point(hw, ry[ri] + rh[ri] - 1));
                if (sel2) dc.DrawRectangle(_accent, null, new Rect(hw - 2, ry[ri], 2, rh[ri]));
            }
            dc.Pop();

            dc.DrawLine(HeaderPen, new Point(0, hh - 1), new Point(w, hh - 1));
            dc.DrawLine(HeaderPen, new Point(hw - 1, 0), new Point(hw - 1, h));
            // The corner box is repainted over the header ends, then a right-angle triangle of 9
            // zoomed units is drawn at its bottom-right.
            dc.DrawRectangle(HeaderBg, null, new Rect(0, 0, hw - 1, hh - 1));
            var mark = new StreamGeometry();
            using (var g = mark.Open())
            {
                double m = Math.Round(9 * z);
                g.BeginFigure(new Point(hw - 4, hh - 4 - m), true, true);
                g.LineTo(new Point(hw - 4, hh - 4), true, false);
                g.LineTo(new Point(hw - 4 - m, hh - 4), true, false);
            }
            dc.DrawGeometry(CornerMark, null, mark);
        }

        /// <summary>
        /// Returns Empty when the range lies wholly before the view or starts past it. A start
        /// before the view becomes 4 px inside the header, and an end well past the last visible
        /// cell becomes 4 px past the edge. Those sides then fall outside the clip and are not
        /// drawn. Example: Col1 below LeftCol gives x1 = HeaderW - 4.
        /// </summary>
        Rect RangeRect(CellRange rg, double w, double h)
        {
            if (rg.Row2 < TopRow || rg.Col2 < LeftCol) return Rect.Empty;
            double x1 = rg.Col1 < LeftCol ? HeaderW - 4 : ColX(rg.Col1);
            double y1 = rg.Row1 < TopRow ? HeaderH - 4 : RowY(rg.Row1);
            if (x1 > w || y1 > h) return Rect.Empty;
            double x2 = rg.Col2 >= LastVisibleCol + 2 ? w + 4 : ColX(rg.Col2 + 1);
            double y2 = rg.Row2 >= LastVisibleRow + 2 ? h + 4 : RowY(rg.Row2 + 1);
            return new Rect(x1, y1, Math.Max(0, x2 - x1), Math.Max(0, y2 - y1));
        }

        /// <summary>
        /// Lexes the edit text after "=" and skips drawing on any lexer exception. Each single
        /// reference, or a ref-colon-ref pair, becomes one range. Whole-column references are
        /// skipped and use no colour.
        /// </summary>
        void DrawRefHighlights(DrawingContext dc)
        {
            string txt = View.EditText;
            if (txt == null || !txt.StartsWith("=")) return;
            List<Token> toks;
            try { toks = Lexer.Lex(txt.Substring(1)); } catch { return; }
            int ci = 0; double w = ActualWidth, h = ActualHeight;
            for (int i = 0; i < toks.Count; i++)
            {
                var t = toks[i];
                if (t.Kind != TokenKind.Ref || t.WholeCol) continue;
                CellRange rg = new CellRange(t.Row, t.Col, t.Row, t.Col);
                if (i + 2 < toks.Count && toks[i + 1].Kind == TokenKind.Colon && toks[i + 2].Kind == TokenKind.Ref && !toks[i + 2].WholeCol)
                { rg = new CellRange(t.Row, t.Col, toks[i + 2].Row, toks[i + 2].Col); i += 2; }
                // References to another sheet are not drawn but still move the colour index
                // forward.
                if (t.Sheet != null && !string.Equals(t.Sheet, View.EditSheetName, StringComparison.OrdinalIgnoreCase)) { ci++; continue; }
                // When the displayed sheet is not the one being edited, nothing is drawn, but the
                // colour index still advances.
                if (View.Wb.Current.Name != View.EditSheetName) { ci++; continue; }
                var col = RefColors[ci++ % RefColors.Length];
                Rect r = RangeRect(rg, w, h);
                if (r.IsEmpty) continue;
                var pen = new Pen(new SolidColorBrush(col), 1.5);
                dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(28, col.R, col.G, col.B)), pen,
                    new Rect(r.X, r.Y, Math.Max(0, r.Width - 1), Math.Max(0, r.Height - 1)));
            }
        }

        // ---------- interaction ----------
        enum Area { Cells, ColHeader, RowHeader, Corner }
        /// <summary>
        /// The corner is where both header strips overlap.
        /// </summary>
        Area HitArea(Point p) { bool top = p.Y < HeaderH, left = p.X < HeaderW; if (top && left) return Area.Corner; if (top) return Area.ColHeader; if (left) return Area.RowHeader; return Area.Cells; }

        /// <summary>
        /// Returns the column whose right edge lies within 4 px of x, or -1. The scan stops 10 px
        /// past the element width. RowBorderNear uses a 3 px tolerance.
        /// </summary>
        int ColBorderNear(double x)
        {
            double edge = HeaderW;
            for (int c = LeftCol; c < 256 && edge < ActualWidth + 10; c++)
            { edge += ColW(c); if (Math.Abs(x - edge) <= 4) return c; }
            return -1;
        }
        int RowBorderNear(double y)
        {
            double edge = HeaderH;
            for (int r = TopRow; r < 65536 && edge < ActualHeight + 10; r++)
            { edge += RowH(r); if (Math.Abs(y - edge) <= 3) return r; }
            return -1;
        }
        /// <summary>
        /// Hits within 5 px of the selection's bottom-right cell corner, inside the cell area.
        /// Returns false while editing, or when the selection reaches the last row or column, as
        /// whole-row or whole-column selections do.
        /// </summary>
        bool OnFillHandle(Point p)
        {
            if (View.IsEditing) return false;
            var rg = View.Selection;
            if (rg.Row2 >= 65535 || rg.Col2 >= 255) return false;
            Rect ab = CellRect(rg.Row2, rg.Col2);
            return Math.Abs(p.X - ab.Right) <= 5 && Math.Abs(p.Y - ab.Bottom) <= 5 && p.X > HeaderW && p.Y > HeaderH;
        }

        /// <summary>
        /// In formula pointing mode a cell click inserts a reference and keeps the edit open.
        /// Otherwise the edit is committed and focus taken before any area-specific handling.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            Point p = e.GetPosition(this);
            _lastMouse = p;
            View.DeselectCharts();
            Area area = HitArea(p);
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;

            if (area == Area.Cells && View.IsEditing && View.CanPointRef())
            {
                _anchorR = RowAtY(p.Y); _anchorC = ColAtX(p.X);
                View.PointRef(new CellRange(_anchorR, _anchorC, _anchorR, _anchorC));
                _drag = DragKind.PointRef; CaptureMouse(); e.Handled = true; return;
            }
            View.CommitEdit();
            Focus();

            if (area == Area.Corner) { View.SelectAll(); e.Handled = true; return; }
            if (area == Area.ColHeader)
            {
                int border = ColBorderNear(p.X);
                if (border >= 0)
                {
                    // A double-click on a column border auto-fits that column instead of starting
                    // a resize.
                    if (e.ClickCount == 2) { View.AutoFitColumns(border); e.Handled = true; return; }
                    _drag = DragKind.ColResize; _dragIndex = border; _dragStart = p.X; _dragOrig = S.ColWidth(border);
                    // Undo is pushed on the first move, so a click on a border without dragging
                    // adds no undo step.
                    _resizeUndoPushed = false; CaptureMouse(); e.Handled = true; return;
                }
                int c = ColAtX(p.X);
                // Shift extends from the active column. A plain click sets the anchor and starts a
                // header drag.
                if (shift) View.SelectColumns(View.ActC, c, false); else { _anchorC = c; View.SelectColumns(c, c, true); }
                if (!shift) { _drag = DragKind.ColHeader; CaptureMouse(); }
                e.Handled = true; return;
            }
            if (area == Area.RowHeader)
            {
                int border = RowBorderNear(p.Y);
                if (border >= 0)
                {
                    _drag = DragKind.RowResize; _dragIndex = border; _dragStart = p.Y; _dragOrig = S.RowHeight(border);
                    _resizeUndoPushed = false; CaptureMouse(); e.Handled = true; return;
                }
                int r = RowAtY(p.Y);
                if (shift) View.SelectRows(View.ActR, r, false); else { _anchorR = r; View.SelectRows(r, r, true); }
                if (!shift) { _drag = DragKind.RowHeader; CaptureMouse(); }
                e.Handled = true; return;
            }

            if (OnFillHandle(p)) { _drag = DragKind.Fill; CaptureMouse(); e.Handled = true; return; }

            int row = RowAtY(p.Y), col = ColAtX(p.X);
            // A double-click makes the clicked cell active and opens its editor.
            if (e.ClickCount == 2) { View.SetActive(row, col); View.BeginEdit(null, true, false); e.Handled = true; return; }
            if (shift) View.ExtendTo(row, col); else View.SetActive(row, col);
            _drag = DragKind.Cells; CaptureMouse(); e.Handled = true;
        }

        bool _resizeUndoPushed;

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Point p = e.GetPosition(this);
            _lastMouse = p;
            // With no drag, movement only sets the cursor for borders, the fill handle or the
            // default.
            if (_drag == DragKind.None)
            {
                Area a = HitArea(p);
                if (a == Area.ColHeader && ColBorderNear(p.X) >= 0) Cursor = Cursors.SizeWE;
                else if (a == Area.RowHeader && RowBorderNear(p.Y) >= 0) Cursor = Cursors.SizeNS;
                else if (a == Area.Cells && OnFillHandle(p)) Cursor = Cursors.Cross;
                else Cursor = null;
                return;
            }
            DragUpdate(p);
            // Leaving the cell area into the headers or past an edge starts auto-scroll. Resize
            // drags never auto-scroll.
            bool outside = p.X < HeaderW || p.Y < HeaderH || p.X > ActualWidth || p.Y > ActualHeight;
            if (_drag == DragKind.ColResize || _drag == DragKind.RowResize) outside = false;
            if (outside) { if (!_autoScroll.IsEnabled) _autoScroll.Start(); }
            else if (_autoScroll.IsEnabled) _autoScroll.Stop();
        }

        void DragUpdate(Point p)
        {
            switch (_drag)
            {
                case DragKind.Cells:
                    // Positions above or left of the cells are clamped one pixel into the header.
                    // RowAtY and ColAtX map that to the row or column before TopRow or LeftCol, or
                    // to 0, so the selection reaches just past the visible edge.
                    View.ExtendTo(RowAtY(Math.Max(p.Y, HeaderH - 1)), ColAtX(Math.Max(p.X, HeaderW - 1)));
                    break;
                case DragKind.ColHeader:
                    View.SelectColumns(_anchorC, ColAtX(p.X), false); break;
                case DragKind.RowHeader:
                    View.SelectRows(_anchorR, RowAtY(p.Y), false); break;
                case DragKind.PointRef:
                    View.PointRef(new CellRange(_anchorR, _anchorC, RowAtY(p.Y), ColAtX(p.X))); break;
                case DragKind.ColResize:
                {
                    if (!_resizeUndoPushed) { View.PushUndo(); _resizeUndoPushed = true; }
                    // New size is the original plus the mouse delta over Zoom, at least 4,
                    // rounded. Example: 64 wide, dragged 30 px at zoom 1.5, gives 84.
                    double ww = Math.Max(4, _dragOrig + (p.X - _dragStart) / Zoom);
                    S.ColW[_dragIndex] = Math.Round(ww); View.LayoutChanged(); break;
                }
                case DragKind.RowResize:
                {
                    if (!_resizeUndoPushed) { View.PushUndo(); _resizeUndoPushed = true; }
                    double hh = Math.Max(4, _dragOrig + (p.Y - _dragStart) / Zoom);
                    S.RowH[_dragIndex] = Math.Round(hh); View.LayoutChanged(); break;
                }
                case DragKind.Fill:
                {
                    var sel = View.Selection;
                    int r = RowAtY(p.Y), c = ColAtX(p.X);
                    // Fill goes down when rows grew at least as much as columns, otherwise right;
                    // dragging up or left clears the preview. Example: selection ends at row 5,
                    // column 2; mouse at row 9, column 4 gives dr 4, dc 2, so it fills down to row
                    // 9.
                    int dr = r - sel.Row2, dc = c - sel.Col2;
                    FillPreview = null;
                    if (dr > 0 && dr >= dc) FillPreview = new CellRange(sel.Row1, sel.Col1, r, sel.Col2);
                    else if (dc > 0) FillPreview = new CellRange(sel.Row1, sel.Col1, sel.Row2, c);
                    InvalidateVisual(); break;
                }
            }
        }

        void AutoScrollTick()
        {
            // The timer stops itself once no drag is active.
            if (_drag == DragKind.None) { _autoScroll.Stop(); return; }
            Point p = _lastMouse;
            int dr = 0, dc = 0;
            // Scrolls one row or column per tick toward the side the mouse is beyond.
            // Column-header drags scroll only sideways and row-header drags only vertically.
            // DragUpdate then extends the drag to the new scroll position.
            if (p.Y > ActualHeight) dr = 1; else if (p.Y < HeaderH && _drag != DragKind.ColHeader) dr = -1;
            if (p.X > ActualWidth) dc = 1; else if (p.X < HeaderW && _drag != DragKind.RowHeader) dc = -1;
            if (_drag == DragKind.ColHeader) dr = 0;
            if (_drag == DragKind.RowHeader) dc = 0;
            if (dr != 0 || dc != 0) View.ScrollBy(dr, dc);
            DragUpdate(p);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            _autoScroll.Stop();
            // The kind is saved and _drag cleared before releasing capture. ReleaseMouseCapture
            // raises LostMouseCapture, whose handler would otherwise discard the fill preview.
            var d = _drag;
            _drag = DragKind.None;
            if (IsMouseCaptured) ReleaseMouseCapture();
            if (d == DragKind.Fill)
            {
                CellRange? target = FillPreview;
                FillPreview = null;
                if (target != null) View.FillTo(target.Value);
                InvalidateVisual();
            }
            if (d == DragKind.ColResize || d == DragKind.RowResize)
            { if (_resizeUndoPushed) View.MarkDirty(); }
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            _autoScroll.Stop();
            // Capture lost outside the normal release cancels the drag and any fill preview.
            if (_drag == DragKind.Fill) { FillPreview = null; InvalidateVisual(); }
            _drag = DragKind.None;
        }

        protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonDown(e);
            Point p = e.GetPosition(this);
            View.CommitEdit();
            Focus();
            Area a = HitArea(p);
            int r = RowAtY(p.Y), c = ColAtX(p.X);
            var sel = View.Selection;
            // Right-clicking inside the current selection keeps it, so the menu acts on the whole
            // range.
            if (a == Area.Cells && !sel.Contains(r, c)) View.SetActive(r, c);
            else
            {
                // A header right-click reselects that column, unless it already lies inside a
                // whole-column selection; row headers follow the same rule.
                if (a == Area.ColHeader && (c < sel.Col1 || c > sel.Col2 || sel.Row1 != 0 || sel.Row2 != 65535)) View.SelectColumns(c, c, true);
                if (a == Area.RowHeader && (r < sel.Row1 || r > sel.Row2 || sel.Col1 != 0 || sel.Col2 != 255)) View.SelectRows(r, r, true);
            }
            e.Handled = true;
        }

        protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonUp(e);
            View.ShowCellMenu(this);
            e.Handled = true;
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            var mods = Keyboard.Modifiers;
            // Control steps zoom by 0.1 and Shift scrolls 3 columns; otherwise the wheel scrolls 3
            // rows. The sign of Delta sets the direction.
            if ((mods & ModifierKeys.Control) != 0) View.SetZoom(Zoom + (e.Delta > 0 ? 0.1 : -0.1));
            else if ((mods & ModifierKeys.Shift) != 0) View.ScrollBy(0, e.Delta > 0 ? -3 : 3);
            else View.ScrollBy(e.Delta > 0 ? -3 : 3, 0);
            e.Handled = true;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Keys the base class leaves unhandled go to the view's grid key handling.
            if (!e.Handled) View.GridKey(e);
        }

        protected override void OnTextInput(TextCompositionEventArgs e)
        {
            base.OnTextInput(e);
            if (e.Handled || string.IsNullOrEmpty(e.Text)) return;
            // Control alone marks a shortcut and is ignored. Control with Alt passes, so
            // characters typed that way can still start an edit.
            if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt)) == ModifierKeys.Control) return;
            char ch = e.Text[0];
            // Control characters and DEL are ignored. Any other text opens the editor with that
            // text.
            if (ch < 32 || ch == 127) return;
            View.BeginEdit(e.Text, false, false);
            e.Handled = true;
        }

        /// <summary>
        /// One deferred text draw, collected during layout and drawn after the gridlines under its
        /// clip rectangle.
        /// </summary>
        class TextItem { public FormattedText Text; public Point Position; public Rect Clip; }

        static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
        static Pen FrozenPen(Brush b, double t) { var p = new Pen(b, t); p.Freeze(); return p; }
    }
}
