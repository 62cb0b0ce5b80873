/*
 * Shows and edits the properties of whatever is selected in the layout window: the page when
 * nothing is selected, otherwise position, size, appearance, text wrap and lock, plus extra
 * sections for a single text, image or line item. Refresh works out a signature from the selection
 * kind and the document unit. It rebuilds the controls with Build only when that signature
 * changes, and it always calls Sync to write the current values into them. Each control sends its
 * edits back through the window (SetBounds, SetRotation, Edit, ApplySwatch and the like). Sync
 * sets _syncing while it fills controls so the name box does not write back values it is only
 * displaying.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using Brushes = System.Windows.Media.Brushes;
using Colors = System.Windows.Media.Colors;
using Dratazo.Common;

namespace Dratazo.Layout
{
    /// <summary>One card that adapts to the selection: page, text frame, image frame, line/shape, or several items.</summary>
    public class PropertiesCard : Card
    {
        /// <summary>
        /// Owning window; every document read, selection lookup and edit goes through it.
        /// </summary>
        private readonly LayoutWindow W;
        private readonly Dictionary<string, NumField> _fields = new Dictionary<string, NumField>();
        private bool _syncing;
        /// <summary>
        /// Signature of the last build, such as "Text|mm" or "multi|in". It starts empty so the
        /// first Refresh always builds.
        /// </summary>
        private string _shape = "";

        /// <summary>
        /// Created by Build and filled by Sync. They keep whatever the last non-empty build made,
        /// because an empty-selection build does not touch them.
        /// </summary>
        private NumField _x, _y, _w, _h, _rot, _sw, _op, _corner, _cols, _gut, _inset, _woff;
        private TextBlock _title, _ppi, _thread;
        private Border _fillChip, _strokeChip;
        private TextBlock _fillName, _strokeName;
        private CheckBox _lock;
        /// <summary>
        /// Build resets the text, image and shape sections to null on each non-empty build, and
        /// Sync skips any section that is null. _pageSec is only created for an empty selection.
        /// </summary>
        private StackPanel _textSec, _imgSec, _shapeSec, _pageSec;
        private TextBox _name;
        /// <summary>
        /// Button order matches the enum values: Sync checks button i when (int) of the item's
        /// value equals i.
        /// </summary>
        private List<ToggleButton> _fit = new List<ToggleButton>();
        private List<ToggleButton> _va = new List<ToggleButton>();
        private List<ToggleButton> _wrap = new List<ToggleButton>();

        public PropertiesCard(LayoutWindow w) : base("Properties", true) { W = w; }

        private LayDoc Doc { get { return W.Doc; } }
        private List<Item> Sel { get { return W.Canvas.Selection; } }
        /// <summary>
        /// Current document unit string, for example "in" or "mm"; lengths are formatted and parsed
        /// in it.
        /// </summary>
        private string U { get { return Doc.Unit; } }

        /// <summary>
        /// Builds a length field that shows and parses values in the document unit. The nudge step
        /// is 1/16 in for inches and one unit otherwise, converted with Units.ToPx. Step is fixed
        /// when the field is built, which is one reason a unit change triggers a rebuild. A parse
        /// failure returns null.
        /// </summary>
        private NumField Len(string label, Action<double> commit)
        {
            return new NumField(label, v => Units.Fmt(v, U),
                s => { double d; return Units.TryParse(s, U, out d) ? (double?)d : null; })
            { Step = Units.ToPx(U == "in" ? 1.0 / 16 : U == "mm" ? 1 : 1, U), Commit = commit };
        }

        /// <summary>
        /// Builds a plain number field shown with invariant culture "0.##" plus the suffix, so
        /// 12.345 with " pt" shows "12.35 pt".
        /// </summary>
        private NumField Num(string label, string suffix, Action<double> commit)
        {
            return new NumField(label, v => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + suffix,
                s =>
                {
                    // The suffix is trimmed before it is removed, so " pt" still matches "2pt".
                    // Degree and percent signs are always stripped and a comma is read as a
                    // decimal point, so "12,5 %" parses as 12.5.
                    if (suffix.Trim().Length > 0) s = s.Replace(suffix.Trim(), "");
                    s = s.Replace("°", "").Replace("%", "").Replace(',', '.').Trim();
                    double d; return double.TryParse(s, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out d) ? (double?)d : null;
                }) { Commit = commit };
        }

        /// <summary>
        /// Switching between two text frames keeps the signature "Text|mm", so no rebuild happens
        /// and only Sync runs. Going from one item to two changes it to "multi|mm" and rebuilds.
        /// The slide-in animation plays only on a rebuild.
        /// </summary>
        public void Refresh()
        {
            string kind = Sel.Count == 0 ? "page" : Sel.Count > 1 ? "multi" : Sel[0].Kind.ToString();
            string sig = kind + "|" + U;
            if (sig != _shape) { _shape = sig; Build(); Anim.SlideIn(Body, 0, 6, 180); }
            Sync();
        }

        private void Build()
        {
            Body.Children.Clear();
            var p = Theme.Current;
            _title = Theme.Text("", 13, Theme.B(p.Text)); _title.FontWeight = FontWeights.SemiBold;
            _title.Margin = new Thickness(0, 0, 0, 6); Body.Children.Add(_title);

            // With nothing selected, only the title and an empty page section are made; Sync's
            // page branch fills them and returns before touching any item field.
            if (Sel.Count == 0)
            {
                _pageSec = new StackPanel(); Body.Children.Add(_pageSec);
                return;
            }

            if (Sel.Count == 1)
            {
                _name = new TextBox { Background = Theme.B(p.Window), Foreground = Theme.B(p.Text),
                    BorderBrush = Theme.B(p.Border), Padding = new Thickness(4, 2, 4, 2),
                    Margin = new Thickness(0, 0, 8, 8), CaretBrush = Theme.B(p.Text) };
                _name.ToolTip = "Name (shown in Preflight and the story editor)";
                // Commits the name when focus leaves. The untrimmed text is compared with the
                // stored name, but the trimmed text is saved, and blank text clears the name to
                // null. Focus changes during Sync and changes with other than one item selected
                // are ignored.
                _name.LostKeyboardFocus += (_, e) =>
                {
                    if (_syncing || Sel.Count != 1) return;
                    var t = _name.Text.Trim();
                    if ((Sel[0].Name ?? "") != _name.Text)
                        W.Edit(it => it.Name = t.Length == 0 ? null : t, false);
                };
                // Return moves focus to the board, which raises LostKeyboardFocus above and so
                // commits the name.
                _name.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Return) W.Canvas.Board.Focus(); };
                Body.Children.Add(_name);
            }

            var g4 = UI.Grid2();
            // Each field passes only its own bound and leaves the others null.
            _x = Len("X", v => W.SetBounds(v, null, null, null));
            _y = Len("Y", v => W.SetBounds(null, v, null, null));
            _w = Len("W", v => W.SetBounds(null, null, v, null));
            _h = Len("H", v => W.SetBounds(null, null, null, v));
            g4.Children.Add(_x); g4.Children.Add(_y); g4.Children.Add(_w); g4.Children.Add(_h);
            // Children[0] of a NumField is its label TextBlock; here it gets an icon glyph in the
            // icon font instead of text.
            _rot = Num("\uE7AD", "°", v => W.SetRotation(v));
            ((TextBlock)_rot.Children[0]).FontFamily = Theme.IconFont; _rot.ToolTip = "Rotation"; _rot.Step = 1;
            g4.Children.Add(_rot);
            // Opacity is typed as a percentage, clamped to 0–100 and stored as 0–1, so 150 becomes
            // 1.0 and -5 becomes 0.
            _op = Num("\uE793", "%", v => W.Edit(it => it.Opacity = Math.Max(0, Math.Min(100, v)) / 100.0, false));
            ((TextBlock)_op.Children[0]).FontFamily = Theme.IconFont; _op.ToolTip = "Opacity"; _op.Step = 5;
            g4.Children.Add(_op);
            Body.Children.Add(g4);

            Body.Children.Add(UI.Label("Appearance"));
            var g2 = new Grid();
            g2.ColumnDefinitions.Add(new ColumnDefinition()); g2.ColumnDefinitions.Add(new ColumnDefinition());
            var fillCell = ColorButton("Fill", false, out _fillChip, out _fillName);
            var strokeCell = ColorButton("Stroke", true, out _strokeChip, out _strokeName);
            Grid.SetColumn(strokeCell, 1);
            g2.Children.Add(fillCell); g2.Children.Add(strokeCell);
            Body.Children.Add(g2);
            var g3 = UI.Grid2(); g3.Margin = new Thickness(0, 6, 0, 0);
            // Weight is typed in points and converted with TextEngine.Pt. Sync shows StrokeWidth ×
            // 72/96, so a stored 4 appears as 3 pt.
            _sw = Num("\uE76F", " pt", v => W.Edit(it => it.StrokeWidth = Math.Max(0, TextEngine.Pt(v)), false));
            ((TextBlock)_sw.Children[0]).FontFamily = Theme.IconFont; _sw.ToolTip = "Stroke weight (points)"; _sw.Step = 0.25;
            g3.Children.Add(_sw);
            _corner = Len("\uE71A", v => W.Edit(it => it.Corner = Math.Max(0, v), false));
            ((TextBlock)_corner.Children[0]).FontFamily = Theme.IconFont; _corner.ToolTip = "Corner radius";
            g3.Children.Add(_corner);
            Body.Children.Add(g3);

            // Kind-specific sections need exactly one item; a multiple selection gets only the
            // shared controls.
            var it1 = Sel.Count == 1 ? Sel[0] : null;
            // Cleared so Sync will not fill sections left over from a previous build of another
            // kind.
            _textSec = null; _imgSec = null; _shapeSec = null;

            if (it1 != null && it1.Kind == ItemKind.Text)
            {
                _textSec = new StackPanel();
                _textSec.Children.Add(UI.Label("Text frame"));
                var tg = UI.Grid2();
                // The column count is rounded and clamped to 1–8: 2.6 becomes 3, 12 becomes 8 and
                // 0 becomes 1.
                _cols = Num("\uE8A9", "", v => W.Edit(it => it.Columns = Math.Max(1, Math.Min(8, (int)Math.Round(v))), true));
                ((TextBlock)_cols.Children[0]).FontFamily = Theme.IconFont; _cols.ToolTip = "Columns inside the frame";
                _gut = Len("\uE89F", v => W.Edit(it => it.Gutter = Math.Max(0, v), true));
                ((TextBlock)_gut.Children[0]).FontFamily = Theme.IconFont; _gut.ToolTip = "Column gutter";
                _inset = Len("\uE740", v => W.Edit(it => it.Inset = Math.Max(0, v), true));
                ((TextBlock)_inset.Children[0]).FontFamily = Theme.IconFont; _inset.ToolTip = "Inset spacing";
                tg.Children.Add(_cols); tg.Children.Add(_gut); tg.Children.Add(_inset);
                _textSec.Children.Add(tg);
                var vp = new WrapPanel(); _va.Clear();
                string[] vl = { "Top", "Middle", "Bottom" };
                // Index i is cast to VAlign and copied into v, so each button's lambda keeps its
                // own value rather than the loop variable.
                for (int i = 0; i < 3; i++)
                {
                    var v = (VAlign)i;
                    var b = UI.Seg(vl[i], "Align text to the " + vl[i].ToLowerInvariant() + " of the frame", false,
                        () => W.Edit(it => it.VAlign = v, true));
                    _va.Add(b); vp.Children.Add(b);
                }
                _textSec.Children.Add(vp);
                _thread = Theme.Text("", 11.5, Theme.B(p.SubText)); _thread.TextWrapping = TextWrapping.Wrap;
                _thread.Margin = new Thickness(0, 4, 0, 6); _textSec.Children.Add(_thread);
                var rt = new WrapPanel();
                // Sel[0] is read when the button is clicked, so it uses the selection at that
                // moment.
                rt.Children.Add(UI.Small("\uE70F", "Edit story", "Open the story editor (Enter)",
                    () => W.OpenStoryEditor(Sel[0])));
                rt.Children.Add(UI.Small("\uE71B", "Unthread", "Take this frame out of its thread",
                    () => W.UnthreadSelected()));
                _textSec.Children.Add(rt);
                Body.Children.Add(_textSec);
            }

            if (it1 != null && it1.Kind == ItemKind.Image)
            {
                _imgSec = new StackPanel();
                _imgSec.Children.Add(UI.Label("Image frame"));
                var fp = new WrapPanel(); _fit.Clear();
                // Same index-to-enum pattern as the alignment buttons; Sync checks button i
                // against (int)it.Fit.
                string[] fl = { "Fill", "Fit", "Centre" };
                string[] ft = { "Fill the frame (crops the image)", "Fit the whole image inside the frame", "Centre the image at its own size" };
                for (int i = 0; i < 3; i++)
                {
                    var m = (FitMode)i;
                    var b = UI.Seg(fl[i], ft[i], false, () => W.Edit(it => it.Fit = m, false));
                    _fit.Add(b); fp.Children.Add(b);
                }
                _imgSec.Children.Add(fp);
                _ppi = Theme.Text("", 11.5, Theme.B(p.SubText)); _ppi.TextWrapping = TextWrapping.Wrap;
                _ppi.Margin = new Thickness(0, 2, 0, 6); _imgSec.Children.Add(_ppi);
                var rt = new WrapPanel();
                rt.Children.Add(UI.Small("\uEB9F", "Place image…", "Choose a picture for this frame", () => W.PlaceImage(Sel[0])));
                rt.Children.Add(UI.Small(null, "Fit frame to image", "Resize the frame to the image's proportions",
                    () => W.FitFrameToImage()));
                _imgSec.Children.Add(rt);
                Body.Children.Add(_imgSec);
            }

            // A line item gets only a button that toggles LineUp.
            if (it1 != null && it1.Kind == ItemKind.Line)
            {
                _shapeSec = new StackPanel();
                _shapeSec.Children.Add(UI.Small(null, "Flip direction", "Swap which corners the line joins",
                    () => W.Edit(it => it.LineUp = !it.LineUp, false)));
                Body.Children.Add(_shapeSec);
            }

            Body.Children.Add(UI.Label("Text wrap"));
            // _wrap[0] is None and _wrap[1] is Bounding box; Sync sets their checked state from
            // the first selected item.
            var wp = new DockPanel(); _wrap.Clear();
            var off = UI.Seg("None", "Text flows over this item", false, () => W.Edit(it => it.Wrap = WrapMode.None, true));
            var bb = UI.Seg("Bounding box", "Text in other frames flows around this item", false, () => W.Edit(it => it.Wrap = WrapMode.BoundingBox, true));
            _wrap.Add(off); _wrap.Add(bb);
            DockPanel.SetDock(off, Dock.Left); DockPanel.SetDock(bb, Dock.Left);
            wp.Children.Add(off); wp.Children.Add(bb);
            // A negative wrap offset is clamped to 0.
            _woff = Len("+", v => W.Edit(it => it.WrapOffset = Math.Max(0, v), true));
            _woff.ToolTip = "Wrap offset"; _woff.Margin = new Thickness(4, 0, 0, 4);
            wp.Children.Add(_woff);
            Body.Children.Add(wp);

            _lock = new CheckBox { Content = "Locked (can't be moved)", Margin = new Thickness(0, 8, 0, 0),
                Foreground = Theme.B(p.Text) };
            // The checkbox state is read once before the edit, so the lambda gets a fixed value.
            _lock.Click += (s, e) => { bool v = _lock.IsChecked == true; W.Edit(it => it.Locked = v, false); };
            Body.Children.Add(_lock);
        }

        /// <summary>
        /// Builds a colour button and returns its chip and name label through out parameters so
        /// Sync can update them later. The menu is rebuilt on each click, so it lists the
        /// document's current swatches. A swatch is applied as the reference "sw:" plus its name,
        /// and "None" applies null.
        /// </summary>
        private FrameworkElement ColorButton(string label, bool stroke, out Border chip, out TextBlock name)
        {
            var p = Theme.Current;
            var b = new Button { Padding = new Thickness(4), Margin = new Thickness(0, 0, 8, 0),
                HorizontalContentAlignment = HorizontalAlignment.Left, BorderBrush = Theme.B(p.Border) };
            var sp = new DockPanel();
            chip = UI.Chip(Colors.White, 18, true);
            chip.Margin = new Thickness(0, 0, 6, 0); DockPanel.SetDock(chip, Dock.Left); sp.Children.Add(chip);
            var txt = new StackPanel();
            txt.Children.Add(Theme.Text(label, 10, Theme.B(p.SubText)));
            name = Theme.Text("None", 11.5); name.TextTrimming = TextTrimming.CharacterEllipsis;
            txt.Children.Add(name); sp.Children.Add(txt);
            b.Content = sp; b.ToolTip = "Choose the " + label.ToLowerInvariant() + " colour";
            b.Click += delegate (object sender, RoutedEventArgs e)
            {
                var m = new List<object>();
                m.Add(Menus.Item("None", () => W.ApplySwatch(null, stroke)));
                foreach (Swatch s in Doc.Swatches)
                {
                    var sw = s;
                    var it = Menus.Item(s.Name, () => W.ApplySwatch("sw:" + sw.Name, stroke));
                    it.Icon = UI.Chip(s.Color, 14, false);
                    m.Add(it);
                }
                m.Add(new Separator());
                m.Add(Menus.Item("\uE790", "Custom colour…", () => W.CustomColor(stroke)));
                Menus.Show(b, m.ToArray());
            };
            return b;
        }

        /// <summary>
        /// Resolves a colour reference with Doc.TryColor. On success the chip is painted with that
        /// colour. On failure it shows the cross mark from a fresh "none" chip on white and the
        /// label reads "None". A swatch reference such as "sw:Paper" is labelled "Paper".
        /// </summary>
        private void ShowColor(Border chip, TextBlock name, string cref)
        {
            Color c; bool ok = Doc.TryColor(cref, out c);
            chip.Child = null;
            if (ok) chip.Background = new SolidColorBrush(c);
            else
            {
                var none = UI.Chip(Colors.White, 18, true);
                // The cross must be detached from its temporary chip before it is assigned,
                // because a WPF element can have only one parent.
                var cross = none.Child; none.Child = null;
                chip.Background = Brushes.White;
                chip.Child = cross;
            }
            name.Text = !ok ? "None" : (cref.StartsWith("sw:") ? cref.Substring(3) : Theme.Hex(c).Substring(3));
        }

        public void Sync()
        {
            // The try/finally clears the flag even if filling a control throws, so the name box
            // does not stay muted.
            _syncing = true;
            try
            {
                if (Sel.Count == 0)
                {
                    int pg = W.CurrentPage;
                    // Pages are counted from 1 for display: index 0 of 4 shows "Page 1 of 4".
                    // While a master is being edited, its label is shown instead.
                    _title.Text = W.EditingMaster != null ? "Editing " + W.EditingMaster.Label
                        : "Page " + (pg + 1) + " of " + Doc.Pages.Count;
                    _pageSec.Children.Clear();
                    // The master is looked up only when no master is being edited and the page
                    // index is in range; otherwise the value stays null.
                    var m = W.EditingMaster == null && pg < Doc.Pages.Count ? Doc.FindMaster(Doc.Pages[pg].MasterId) : null;
                    string info = PagePreset.Match(Doc.PageW, Doc.PageH) + "  ·  "
                        + Units.Fmt(Doc.PageW, U) + " × " + Units.Fmt(Doc.PageH, U) + " " + U + "\n"
                        + (Doc.Facing ? "Facing pages" : "Single pages") + "  ·  "
                        + Doc.Columns + (Doc.Columns == 1 ? " column" : " columns")
                        + (W.EditingMaster == null ? "\nMaster: " + (m != null ? m.Label : "None") : "");
                    var t = Theme.Text(info, 12, Theme.B(Theme.Current.SubText));
                    t.TextWrapping = TextWrapping.Wrap; t.Margin = new Thickness(0, 0, 0, 8);
                    _pageSec.Children.Add(t);
                    var rt = new WrapPanel();
                    rt.Children.Add(UI.Small("\uE713", "Document setup…", null, () => W.DocumentSetup()));
                    if (W.EditingMaster != null) rt.Children.Add(UI.Small("\uE72B", "Back to pages", null, () => W.EditMaster(null)));
                    _pageSec.Children.Add(rt);
                    var hint = Theme.Text("Select a frame to see its properties. Tip: drag from a ruler to add a guide.",
                        11.5, Theme.B(Theme.Current.SubText));
                    hint.TextWrapping = TextWrapping.Wrap; hint.Margin = new Thickness(0, 8, 0, 0);
                    _pageSec.Children.Add(hint);
                    return;
                }

                Item it = Sel.Count == 1 ? Sel[0] : null;
                var b = W.Canvas.SelectionBounds();
                _title.Text = it != null ? it.KindLabel : Sel.Count + " items";
                if (_name != null && it != null && !_name.IsKeyboardFocused) _name.Text = it.Name ?? "";

                // Groups and multiple selections show the combined selection bounds rather than a
                // single item's coordinates.
                bool nonGroup = it != null && it.Kind != ItemKind.Group;
                _x.Show(nonGroup ? it.X : b.X, false);
                _y.Show(nonGroup ? it.Y : b.Y, false);
                _w.Show(nonGroup ? it.W : b.Width, false);
                _h.Show(nonGroup ? it.H : b.Height, false);
                // Rotation is marked mixed and shown as 0 when several items are selected.
                _rot.Show(it != null ? it.Rotation : 0, it == null);
                // Shared values come from the first item and are marked mixed when AllSame finds
                // the selection differs.
                _op.Show(Sel[0].Opacity * 100, !AllSame(i => i.Opacity));
                _sw.Show(Sel[0].StrokeWidth * 72.0 / 96.0, !AllSame(i => i.StrokeWidth));
                _corner.Show(Sel[0].Corner, !AllSame(i => i.Corner));
                ShowColor(_fillChip, _fillName, Sel[0].Fill);
                ShowColor(_strokeChip, _strokeName, Sel[0].Stroke);
                _woff.Show(Sel[0].WrapOffset, false);
                _wrap[0].IsChecked = Sel[0].Wrap == WrapMode.None;
                _wrap[1].IsChecked = Sel[0].Wrap == WrapMode.BoundingBox;
                _lock.IsChecked = Sel[0].Locked;

                if (_textSec != null && it != null)
                {
                    _cols.Show(it.Columns, false); _gut.Show(it.Gutter, false); _inset.Show(it.Inset, false);
                    for (int i = 0; i < 3; i++) _va[i].IsChecked = (int)it.VAlign == i;
                    var story = Doc.GetStory(it.StoryId);
                    // The layout is looked up for the selected slot if there is one, otherwise for
                    // the current page. The overset check receives -1 when no slot is selected.
                    var lay = W.Lay.LayoutFor(it, W.Canvas.SelSlot != null ? W.Canvas.SelSlot.Index : W.CurrentPage);
                    // A threaded frame shows its position in the chain, for example "Frame 2 of 3
                    // in this story"; a story with one frame gets the threading hint.
                    string th = story == null ? "" :
                        story.Chain.Count > 1 ? "Frame " + (story.Chain.IndexOf(it.Id) + 1) + " of " + story.Chain.Count + " in this story"
                        : "Not threaded — click the out-port (right edge) to continue the story in another frame.";
                    if (lay != null && W.Lay.IsOversetFrame(it, W.Canvas.SelSlot != null ? W.Canvas.SelSlot.Index : -1))
                        th += "\nOverset: " + lay.OversetChars + " characters don't fit.";
                    _thread.Text = th;
                    // The text turns red whenever the frame's layout reports overset.
                    _thread.Foreground = lay != null && lay.Overset ? new SolidColorBrush(Color.FromRgb(224, 90, 74)) : Theme.B(Theme.Current.SubText);
                }
                if (_imgSec != null && it != null)
                {
                    for (int i = 0; i < 3; i++) _fit[i].IsChecked = (int)it.Fit == i;
                    var img = Doc.GetImage(it.ImageId);
                    // Three states: no image assigned, an image that is absent or flagged missing
                    // (shown in red with its file name when known), or a placed image with its
                    // pixel size and effective ppi.
                    if (it.ImageId == null) { _ppi.Text = "Empty frame — place an image (double-click the frame)."; _ppi.Foreground = Theme.B(Theme.Current.SubText); }
                    else if (img == null || img.Missing)
                    {
                        _ppi.Text = "Missing image" + (img != null && img.SourcePath != null ? ": " + System.IO.Path.GetFileName(img.SourcePath) : "");
                        _ppi.Foreground = new SolidColorBrush(Color.FromRgb(224, 90, 74));
                    }
                    else
                    {
                        // Below 150 effective ppi the line is marked "(low for print)" and shown
                        // in red; for example, 120 ppi is flagged and 300 ppi is not.
                        double ppi = Renderer.EffectivePpi(it, img);
                        _ppi.Text = img.PixelW + " × " + img.PixelH + " px  ·  effective " + Math.Round(ppi) + " ppi" +
                            (ppi < 150 ? "  (low for print)" : "");
                        _ppi.Foreground = ppi < 150 ? new SolidColorBrush(Color.FromRgb(224, 90, 74)) : Theme.B(Theme.Current.SubText);
                    }
                }
            }
            finally { _syncing = false; }
        }

        /// <summary>
        /// Compares every selected item's value with the first item's value within 0.000001. It
        /// needs a non-empty selection because it reads Sel[0]; Sync calls it only after checking
        /// for that.
        /// </summary>
        private bool AllSame(Func<Item, double> f)
        {
            double v = f(Sel[0]);
            foreach (var i in Sel) if (Math.Abs(f(i) - v) > 0.000001) return false;
            return true;
        }
    }
}
