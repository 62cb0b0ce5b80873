/*
 * Builds a WPF side panel that shows and edits the canvas selection, or the artboard and the style
 * for new shapes when nothing is selected. Rebuild throws away every child control and every
 * refresh closure, then builds fresh controls. Their getters read the canvas, and their setters
 * send edits back through canvas methods such as EditSelection, EditLeaves, SetGeometry and
 * EditBoard. Sync compares a structural signature: if it changed, the panel rebuilds, animating
 * only when the set of selected objects changed; otherwise it just runs the refresh closures.
 * SyncLive runs only the refresh closures, for per-frame updates while dragging.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Dratazo.Vector
{
    public class PropertiesPanel : StackPanel
    {
        readonly VectorCanvas _cv;
        readonly Window _owner;
        /// <summary>
        /// Kept as a field so the "Keep proportions" choice survives rebuilds; it seeds the toggle
        /// and is passed to SetGeometry for width and height edits.
        /// </summary>
        bool _lockRatio;
        /// <summary>
        /// Closures that reload each live control from current state; Sync and SyncLive run them,
        /// and Rebuild empties the list before building new controls.
        /// </summary>
        readonly List<Action> _updaters = new List<Action>();
        /// <summary>
        /// Signatures recorded by the last Rebuild, which Sync compares against to choose between
        /// rebuilding and refreshing.
        /// </summary>
        string _sig = "";
        string _idSig = "";
        /// <summary>
        /// Sync turns this off for one rebuild when only styling changed; it is true at all other
        /// times, so a direct Rebuild call animates.
        /// </summary>
        bool _animate = true;

        public PropertiesPanel(VectorCanvas cv, Window owner) { _cv = cv; _owner = owner; Rebuild(); }

        /// <summary>
        /// Encodes the things that need a different set of controls: the text-tool flag, the active
        /// board, and for each selected object its Id, type name, fill kind, stop count and stroke
        /// on/off. Position, size and colour values are left out, so edits to them refresh the
        /// panel instead of rebuilding it.
        /// </summary>
        string Signature()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(_cv.Tool == VTool.Text ? "T" : "").Append(_cv.ActiveBoard).Append('|');
            // RuntimeHelpers.GetHashCode gives the object-identity hash and ignores overrides, so
            // an object replaced by another with the same Id still changes the signature.
            foreach (var o in _cv.Sel) sb.Append(o.Id).Append(o.GetType().Name).Append((int)o.Fill.Kind).Append(o.Fill.Stops.Count).Append(o.Stroke.On ? 1 : 0).Append('#').Append(System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o)).Append(';');
            // With nothing selected, the default fill, default stroke and board count decide which
            // document controls exist.
            if (_cv.Sel.Count == 0) sb.Append((int)_cv.DefFill.Kind).Append(_cv.DefFill.Stops.Count).Append(_cv.DefStroke.On ? 1 : 0).Append(_cv.Doc.Boards.Count);
            return sb.ToString();
        }

        // Identity of the selection alone (which objects): when it changes the panel
        // rebuilds WITH the rise-in entrance; when it does not (plain drags) the cached
        // controls are only refreshed, so you never see them animate.
        string IdSig()
        {
            var sb = new System.Text.StringBuilder();
            foreach (var o in _cv.Sel) sb.Append(o.Id).Append(';');
            return sb.ToString();
        }

        /// <summary>Cheap per-frame update while dragging: only refresh the numeric fields
        /// from the canvas, without rebuilding the panel (rebuilding mid-drag would feel
        /// like the panel is collapsing and rising all the time).</summary>
        public void SyncLive() { foreach (var u in _updaters) u(); }

        /// <summary>
        /// Called after canvas changes. It rebuilds when the structural signature differs, and
        /// otherwise refreshes the existing controls in place.
        /// </summary>
        public void Sync()
        {
            var sig = Signature();
            // The rebuild animates only if the selected objects themselves changed. _animate is
            // restored afterwards so later direct Rebuild calls animate again.
            if (sig != _sig) { _animate = IdSig() != _idSig; Rebuild(); _animate = true; }
            else foreach (var u in _updaters) u();
        }

        public void Rebuild()
        {
            // Recording both signatures first means the next Sync compares against exactly what
            // this build shows.
            _sig = Signature(); _idSig = IdSig();
            // Clearing _updaters together with the children stops closures over discarded controls
            // from running on later syncs.
            Children.Clear(); _updaters.Clear();
            var sel = _cv.Sel;
            if (sel.Count == 0) { BuildDocument(); return; }
            // The first selected object supplies the name, title, opacity and style shown for the
            // whole selection.
            var first = sel[0];

            // Everything that belongs to the selection rises together with one staggered entrance.
            if (sel.Count == 1)
            {
                var name = Ui.Box();
                name.Text = first.Name ?? "";
                name.ToolTip = "Name";
                // The title shows the object's Kind, plus a locked marker when it is locked.
                var title = Ui.Label(first.Kind + (first.Locked ? "  ·  locked" : ""));
                title.Margin = new Thickness(0, 0, 0, 5);
                Children.Add(title);
                // Skips unchanged text, so focus loss without typing records no edit; an empty
                // name is stored as null.
                Action commitName = () =>
                {
                    if ((first.Name ?? "") == name.Text) return;
                    string v = name.Text;
                    _cv.EditSelection(o => o.Name = v.Length == 0 ? null : v);
                };
                // Commits on Return or when focus leaves the box, whichever comes first.
                name.KeyDown += (s, e) => { if (e.Key == Key.Return) commitName(); };
                name.LostKeyboardFocus += (_, __) => commitName();
                Children.Add(name);
            }
            else
            {
                var t = Ui.Label(sel.Count + " objects selected"); t.Margin = new Thickness(0, 0, 0, 2);
                Children.Add(t);
            }
            // Geometry grid
            Children.Add(Ui.Caption("Position and size"));
            var grid = Grid2();
            // X and Y are shown relative to the current board's origin, rounded to 2 decimals, and
            // as null when the selection box is invalid. Each setter fills only its own
            // SetGeometry slot and passes null for the rest.
            var nx = new NumBox("X", () => Box().Valid ? Math.Round(Geo.Bounds(_cv.Sel).X - _cv.Board.X, 2) : (double?)null, v => _cv.SetGeometry(v, null, null, null, null, false));
            var ny = new NumBox("Y", () => Box().Valid ? Math.Round(Geo.Bounds(_cv.Sel).Y - _cv.Board.Y, 2) : (double?)null, v => _cv.SetGeometry(null, v, null, null, null, false));
            // Width and height come from the selection box on every refresh, and _lockRatio is
            // read at edit time, so toggling it needs no rebuild.
            var nw = new NumBox("W", () => { var b = Box(); return b.Valid ? Math.Round(b.R.Width, 2) : (double?)null; }, v => _cv.SetGeometry(null, null, v, null, null, _lockRatio));
            var nh = new NumBox("H", () => { var b = Box(); return b.Valid ? Math.Round(b.R.Height, 2) : (double?)null; }, v => _cv.SetGeometry(null, null, null, v, null, _lockRatio));
            // The typed angle is normalised with Geo.NormAngle before it is applied; the step is 1
            // degree.
            var na = new NumBox("Rotate", () => { var b = Box(); return b.Valid ? Math.Round(b.Angle, 2) : (double?)null; }, v => _cv.SetGeometry(null, null, null, null, Geo.NormAngle(v), false)); na.Suffix = "°"; na.Step = 1;
            // Opacity is shown as a percentage of the first object. Input is clamped to 0..100
            // before dividing, so 150 becomes 1.0 and -5 becomes 0, and the result is applied to
            // every selected object.
            var nop = new NumBox("Opacity", () => Math.Round(first.Opacity * 100), v => { double op = Math.Max(0, Math.Min(100, v)) / 100;
                _cv.EditSelection(o => o.Opacity = op); }); nop.Suffix = "%";
            // Put maps logical columns 0 and 1 onto grid columns 0 and 2, giving three rows of
            // paired fields.
            Put(grid, nx, 0, 0); Put(grid, ny, 0, 1); Put(grid, nw, 1, 0); Put(grid, nh, 1, 1); Put(grid, na, 2, 0); Put(grid, nop, 2, 1);
            Children.Add(grid);
            var lockR = new System.Windows.Controls.Primitives.ToggleButton
            {
                Content = Dratazo.Common.Theme.Text("Keep proportions", 11, null), IsChecked = _lockRatio,
                Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, Focusable = false
            };
            // The field is updated on click; the canvas is not touched until the next width or
            // height edit.
            lockR.Click += (_, __) => _lockRatio = lockR.IsChecked == true;
            Children.Add(lockR);
            // Registers a refresh for every geometry field so that drags and syncs update the
            // values without a rebuild.
            foreach (var n in new NumBox[] { nx, ny, nw, nh, na, nop }) { var nn = n; _updaters.Add(() => nn.Refresh()); }

            // Corners of a rectangle
            if (sel.Count == 1 && first is VRect rect)
            {
                Children.Add(Ui.Caption("Corners"));
                // The radius is clamped to be non-negative. The cast relies on the selection being
                // the single VRect checked above.
                var rad = new NumBox("Radius", () => rect.Radius, v => _cv.EditSelection(o => ((VRect)o).Radius = Math.Max(0, v)));
                Children.Add(rad); _updaters.Add(() => rad.Refresh());
            }
            if (sel.Count == 1 && first is VPolygon poly)
            {
                Children.Add(Ui.Caption(poly.Star ? "Star" : "Polygon"));
                var g = Grid2();
                // The count is rounded and clamped to 3..60: 7.6 becomes 8, 2 becomes 3 and 75
                // becomes 60.
                var n1 = new NumBox(poly.Star ? "Points" : "Sides", () => (double)poly.Sides, v => { int s = (int)Math.Max(3, Math.Min(60, Math.Round(v))); _cv.EditSelection(o => ((VPolygon)o).Sides = s); });
                Put(g, n1, 0, 0);
                if (poly.Star)
                {
                    // The inner ratio is a percentage clamped to 5..100, so typing 3 stores 0.05;
                    // only stars get this field.
                    var n2 = new NumBox("Inner", () => Math.Round(poly.Inner * 100), v => { double i = Math.Max(5, Math.Min(100, v)) / 100; _cv.EditSelection(o => ((VPolygon)o).Inner = i); }); n2.Suffix = "%"; Put(g, n2, 0, 1);
                    _updaters.Add(() => n2.Refresh());
                }
                Children.Add(g); _updaters.Add(() => n1.Refresh());
            }
            // Text controls appear only for a single selected text object.
            if (sel.Count == 1 && first is VText t1) BuildText(t1);

            // Fill and stroke editors read from the first leaf, write to every leaf.
            Children.Add(Ui.Caption("Fill"));
            // change mutates each leaf's existing Fill. replace gives each leaf its own clone, so
            // no two leaves end up sharing one Paint instance.
            Children.Add(FillEditor(StyleSource(first).Fill, change => _cv.EditLeaves(o => change(o.Fill)),
                np => _cv.EditLeaves(o => o.Fill = np.Clone())));
            // Images get no stroke editor.
            if (!(first is VImage))
            {
                Children.Add(Ui.Caption("Stroke"));
                Children.Add(StrokeEditor(StyleSource(first).Stroke, change => _cv.EditLeaves(o => change(o.Stroke))));
            }
            if (_animate) Dratazo.Common.Anim.Stagger(this, 6, 200, 12, 0);
        }

        /// <summary>
        /// Fetched fresh on each call, so every getter reflects the box as it is at refresh time
        /// rather than at build time.
        /// </summary>
        SelBox Box() => _cv.CurrentBox();

        /// <summary>The first primitive underneath a selected object (a group reads its style from its first member).</summary>
        static VObject StyleSource(VObject o) { var l = VectorCanvas.Leaves(o); return l.Count > 0 ? l[0] : o; }

        /// <summary>
        /// Three columns: two equal fields with a fixed 6-pixel gutter between them.
        /// </summary>
        static Grid Grid2() => new Grid { ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition { Width = new GridLength(6) }, new ColumnDefinition() } };
        /// <summary>
        /// Adds Auto-height rows as needed, so rows can be filled in any order. It also overwrites
        /// the element's margin with a 5-pixel bottom gap.
        /// </summary>
        static void Put(Grid g, UIElement e, int row, int col)
        {
            while (g.RowDefinitions.Count <= row) g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(e, row); Grid.SetColumn(e, col * 2);
            if (e is FrameworkElement fe) fe.Margin = new Thickness(0, 0, 0, 5);
            g.Children.Add(e);
        }

        // Nothing selected: document properties (artboard, new-object style).
        void BuildDocument()
        {
            // The board is captured at build time for the name and background. The size getters
            // read _cv.Board afresh, so they follow later board changes.
            var ab = _cv.Board;
            var hint = Ui.Label("Nothing selected. These settings apply to the artboard and to new shapes.");
            hint.TextWrapping = TextWrapping.Wrap; hint.Margin = new Thickness(0, 0, 0, 4);
            Children.Add(hint);
            Children.Add(Ui.Caption("Artboard"));
            var name = Ui.Box(); name.Text = ab.Name;
            // The name is trimmed; blank names and unchanged names are ignored.
            Action commit = () => { if (name.Text != ab.Name && name.Text.Trim().Length > 0) { string v = name.Text.Trim(); _cv.EditBoard(a => a.Name = v); } };
            name.KeyDown += (s, e) => { if (e.Key == Key.Return) commit(); };
            name.LostKeyboardFocus += (_, __) => commit();
            Children.Add(name);

            var grid = Grid2(); grid.Margin = new Thickness(0, 6, 0, 0);
            // Artboard dimensions are clamped to at least 1.
            var nw = new NumBox("W", () => _cv.Board.W, v => _cv.EditBoard(a => a.W = Math.Max(1, v)));
            var nh = new NumBox("H", () => _cv.Board.H, v => _cv.EditBoard(a => a.H = Math.Max(1, v)));
            Put(grid, nw, 0, 0); Put(grid, nh, 0, 1); Children.Add(grid);
            _updaters.Add(() => { nw.Refresh(); nh.Refresh(); });

            var bgRow = new StackPanel { Orientation = Orientation.Horizontal };
            // Declared before assignment so the click handler can update its own chip after a
            // colour is chosen.
            Button chip = null;
            // A background with zero alpha is shown as "no paint" rather than as a colour.
            chip = Ui.Chip(ab.Background.A == 0 ? Paint.None() : Paint.Solid(ab.Background), 26, "Artboard background", (_, __) =>
            {
                // A transparent background opens the picker at white instead of at a colourless
                // value.
                var c = Ui.PickColor(_owner, "Artboard background", _cv.Board.Background.A == 0 ? Colors.White : _cv.Board.Background);
                if (c.HasValue) { var cc = c.Value; _cv.EditBoard(a => a.Background = cc); Ui.SetChip(chip, Paint.Solid(cc)); }
            });
            bgRow.Children.Add(chip);
            var trans = Ui.Small(null, "Transparent", "No background (PNG export keeps transparency)", (_, __) =>
            {
                _cv.EditBoard(a => a.Background = Colors.Transparent); Ui.SetChip(chip, Paint.None());
            });
            trans.Margin = new Thickness(6, 0, 0, 0); bgRow.Children.Add(trans);
            var lb = Ui.Label("Background"); lb.Margin = new Thickness(8, 0, 0, 0); bgRow.Children.Add(lb);
            Children.Add(bgRow);

            Children.Add(Ui.Caption("New shapes: fill"));
            // In document mode, edits go to the canvas default style. change mutates in place and
            // then calls Sync, which rebuilds only if the kind or stop count changed; replace
            // stores a clone and rebuilds.
            Children.Add(FillEditor(_cv.DefFill, change => { change(_cv.DefFill); Sync(); }, np => { _cv.DefFill = np.Clone(); Rebuild(); }));
            Children.Add(Ui.Caption("New shapes: stroke"));
            Children.Add(StrokeEditor(_cv.DefStroke, change => { change(_cv.DefStroke); Sync(); }));
            if (_animate) Dratazo.Common.Anim.Stagger(this, 6, 200, 12, 0);
        }

        void BuildText(VText t)
        {
            Children.Add(Ui.Caption("Text"));
            var content = Ui.Box(); content.AcceptsReturn = true; content.TextWrapping = TextWrapping.Wrap; content.MinHeight = 44; content.Text = t.Text;
            Action commit = () =>
            {
                // CRLF line breaks are normalised to LF before comparing, so unedited multi-line
                // text is not treated as a change; blank text is never applied.
                string v = content.Text.Replace("\r\n", "\n");
                if (v == t.Text || v.Trim().Length == 0) return;
                // Every text property change calls Relayout(true) on the object so its layout
                // matches the new value.
                _cv.EditSelection(o => { var tx = (VText)o; tx.Text = v; tx.Relayout(true); });
            };
            content.LostKeyboardFocus += (_, __) => commit();
            Children.Add(content);

            var font = Ui.Small(null, t.Font, "Font", null); font.HorizontalContentAlignment = HorizontalAlignment.Left;
            font.Margin = new Thickness(0, 6, 0, 0);
            ((StackPanel)font.Content).Children.Add(new TextBlock { Text = "  ▾", Foreground = Dratazo.Common.Theme.B(Dratazo.Common.Theme.Current.SubText) });
            font.Click += (_, __) =>
            {
                var items = new List<object>();
                // The installed families are matched case-insensitively by Source. Only entries in
                // Fonts that are installed are offered, plus Segoe UI in every case.
                var installed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var f in System.Windows.Media.Fonts.SystemFontFamilies) installed.Add(f.Source);
                foreach (var name in Fonts) if (installed.Contains(name) || name == "Segoe UI")
                {
                    string n = name;
                    // Each entry is drawn in its own font. Choosing one rebuilds the panel so the
                    // button shows the new name.
                    var mi = Dratazo.Common.Menus.Item(name, () => { _cv.EditSelection(o => { var tx = (VText)o; tx.Font = n; tx.Relayout(true); }); Rebuild(); });
                    mi.FontFamily = new FontFamily(name); mi.FontSize = 13; items.Add(mi);
                }
                items.Add(new Separator());
                items.Add(Dratazo.Common.Menus.Item("Other font…", () =>
                {
                    // Prompts with the current font filled in; a null or empty answer changes
                    // nothing, and any other answer is trimmed.
                    string v = Dratazo.Common.Dialogs.Prompt(_owner, "Font", "Font family name:", t.Font);
                    if (!string.IsNullOrEmpty(v)) { _cv.EditSelection(o => { var tx = (VText)o; tx.Font = v.Trim(); tx.Relayout(true); }); Rebuild(); }
                }));
                Dratazo.Common.Menus.Show(font, items.ToArray());
            };
            Children.Add(font);

            var grid = Grid2(); grid.Margin = new Thickness(0, 6, 0, 0);
            // Size is at least 1. Width is a stretch percentage clamped to 10..400, so 500 becomes
            // 4.0 and 5 becomes 0.1.
            var size = new NumBox("Size", () => Math.Round(t.Size, 2), v => _cv.EditSelection(o => { var tx = (VText)o; tx.Size = Math.Max(1, v); tx.Relayout(true); }));
            var st = new NumBox("Width", () => Math.Round(t.Stretch * 100), v => _cv.EditSelection(o => { var tx = (VText)o; tx.Stretch = Math.Max(10, Math.Min(400, v)) / 100; tx.Relayout(true); })); st.Suffix = "%";
            Put(grid, size, 0, 0); Put(grid, st, 0, 1); Children.Add(grid);
            _updaters.Add(() => { size.Refresh(); st.Refresh(); });

            var style = new StackPanel { Orientation = Orientation.Horizontal };
            var b = Dratazo.Common.RibbonGroup.IconToggle("\uE8DD", "Bold", null);
            b.IsChecked = t.Bold;
            // IsChecked is read inside the click handler, after the toggle has flipped, so it
            // gives the new state.
            b.Click += (_, __) => _cv.EditSelection(o => { var tx = (VText)o; tx.Bold = b.IsChecked == true; tx.Relayout(true); });
            var i = Dratazo.Common.RibbonGroup.IconToggle("\uE8DB", "Italic", null);
            i.IsChecked = t.Italic;
            i.Click += (_, __) => _cv.EditSelection(o => { var tx = (VText)o; tx.Italic = i.IsChecked == true; tx.Relayout(true); });
            style.Children.Add(b); style.Children.Add(i);
            style.Children.Add(new Border { Width = 10 });
            var al = new List<System.Windows.Controls.Primitives.ToggleButton>();
            var icons = new[] { "\uE8E4", "\uE8E3", "\uE8E2" };
            TextAlignment[] vals = { TextAlignment.Left, TextAlignment.Center, TextAlignment.Right };
            // The three toggles work as a radio group: a click unchecks all the others in al. The
            // icons and vals arrays are paired by index.
            for (int k = 0; k < 3; k++)
            {
                var a = vals[k];
                var tb = Dratazo.Common.RibbonGroup.IconToggle(icons[k], "Align " + a.ToString().ToLowerInvariant(), null);
                tb.IsChecked = t.Align == a;
                tb.Click += (_, __) =>
                {
                    foreach (var o in al) o.IsChecked = ReferenceEquals(o, tb);
                    _cv.EditSelection(o => { var tx = (VText)o; tx.Align = a; tx.Relayout(true); });
                };
                al.Add(tb); style.Children.Add(tb);
            }
            style.Margin = new Thickness(0, 2, 0, 0);
            Children.Add(style);
        }

        // ---- Paint editor ----------------------------------------------------

        UIElement FillEditor(Paint cur, Action<Action<Paint>> change, Action<Paint> replace)
        {
            // Builds the fill editor from cur: a colour chip, a kind selector, and for gradients a
            // preview bar, one row per stop, add and reverse buttons, and angle or radial fields.
            var col = new StackPanel();
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            Button chip = null;
            chip = Ui.Chip(cur, 26, "Fill colour", (_, __) =>
            {
                // Gradient colours are edited per stop below, so the main chip does nothing for
                // gradients.
                if (cur.IsGradient) return;
                var c = Ui.PickColor(_owner, "Fill colour", cur.Kind == PaintKind.Solid ? cur.Color : Colors.White);
                if (c.HasValue) replace(Paint.Solid(c.Value));
            });
            chip.Margin = new Thickness(0, 0, 8, 0);
            row.Children.Add(chip);
            // The segment index is the PaintKind integer, which assumes the labels are in the same
            // order as the enum values.
            int kind = (int)cur.Kind;
            row.Children.Add(Ui.Segments(new[] { "None", "Solid", "Linear", "Radial" }, kind, k =>
            {
                var p = cur.Clone();
                var nk = (PaintKind)k;
                // Gradient to solid keeps the first stop's colour, or the paint's own colour if
                // there are no stops; none to solid starts from a fixed colour.
                if (nk == PaintKind.Solid && cur.IsGradient) p.Color = cur.Stops.Count > 0 ? cur.Stops[0].Color : cur.Color;
                if (nk == PaintKind.Solid && cur.IsNone) p.Color = Color.FromRgb(0x4F, 0xB3, 0x9A);
                p.Kind = nk;
                // Entering a gradient from a non-gradient seeds two stops from the solid colour,
                // or from a fixed colour: offset 0 is mixed 25% toward white, offset 1 is darkened
                // by 0.4, and the angle is 90. Switching between linear and radial keeps the
                // stops.
                if (p.IsGradient && !cur.IsGradient) { p.Stops.Clear(); var inCol = cur.Kind == PaintKind.Solid ? cur.Color : Color.FromRgb(0xF6, 0xC1, 0x6B);
                    p.Stops.Add(new GradStop(0, Dratazo.Common.Theme.Mix(inCol, Colors.White, .25))); p.Stops.Add(new GradStop(1, ColorUtil.Darken(inCol, 0.4))); p.Angle = 90; }
                replace(p);
            }));
            col.Children.Add(row);
            if (cur.IsGradient)
            {
                var bar = new Border { Height = 14, CornerRadius = new CornerRadius(3), Margin = new Thickness(0, 8, 0, 4), BorderBrush = Dratazo.Common.Theme.B(Dratazo.Common.Theme.Current.Border), BorderThickness = new Thickness(1) };
                // The bar is always drawn as a horizontal linear gradient, so radial stops also
                // preview as a strip.
                var preview = cur.Clone(); preview.Kind = PaintKind.Linear; preview.Angle = 0;
                bar.Background = Dratazo.Vector.Render.MakeBrush(preview);
                col.Children.Add(bar);
                for (int i = 0; i < cur.Stops.Count; i++)
                {
                    // The index is copied so each row's closures keep their own stop.
                    int idx = i;
                    var gs = cur.Stops[i];
                    var sr = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                    var sw = Ui.Chip(Paint.Solid(gs.Color), 22, "Stop colour", (_, __) =>
                    {
                        var c = Ui.PickColor(_owner, "Gradient stop", gs.Color);
                        if (c.HasValue) { var cc = c.Value;
                            // The paint's base Color is kept equal to the first stop. The panel
                            // then rebuilds because chip colours are fixed when built.
                            change(p => { if (idx < p.Stops.Count) p.Stops[idx].Color = cc; p.Color = p.Stops[0].Color; });
                            Rebuild(); }
                    });
                    DockPanel.SetDock(sw, Dock.Left); sr.Children.Add(sw);
                    var stopDel = Dratazo.Common.RibbonGroup.IconButton("\uE74D", "Remove stop", (_, __) =>
                    {
                        // At least two stops are kept. The count is checked again inside change
                        // because each leaf may have a different number of stops.
                        if (cur.Stops.Count <= 2) return;
                        change(p => { if (idx < p.Stops.Count && p.Stops.Count > 2) p.Stops.RemoveAt(idx); });
                        Rebuild();
                    });
                    stopDel.Height = 22; stopDel.Width = 24; stopDel.IsEnabled = cur.Stops.Count > 2;
                    DockPanel.SetDock(stopDel, Dock.Right); sr.Children.Add(stopDel);
                    // Shows null when the stop no longer exists at this index.
                    var pos = new NumBox("At", () => idx < cur.Stops.Count ? Math.Round(cur.Stops[idx].Offset * 100) : (double?)null,
                        v => { double off = Math.Max(0, Math.Min(100, v)) / 100;
                            // The percentage is clamped, so 120 stores an offset of 1.0 and -10
                            // stores 0.
                            change(p => { if (idx < p.Stops.Count) p.Stops[idx].Offset = off; }); }); pos.Suffix = "%"; pos.Margin = new Thickness(6, 0, 4, 0);
                    sr.Children.Add(pos);
                    col.Children.Add(sr);
                }
                var btns = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
                btns.Children.Add(Ui.Small("\uE710", "Stop", "Add a colour stop", (_, __) =>
                {
                    // The new stop goes at 0.5 with the midpoint colour of the first and last
                    // stops, or gray if there are fewer than two. Sorting keeps the offsets
                    // ascending: 0, 1 becomes 0, 0.5, 1.
                    change(p => { var c = p.Stops.Count > 1 ? Dratazo.Common.Theme.Mix(p.Stops[0].Color, p.Stops[p.Stops.Count - 1].Color, .5) : Colors.Gray;
                        p.Stops.Add(new GradStop(0.5, c)); p.Stops.Sort((a, bb) => a.Offset.CompareTo(bb.Offset)); });
                    Rebuild();
                }));
                var rev = Ui.Small(null, "Reverse", "Reverse the gradient", (_, __) =>
                {
                    // Offsets are mirrored (0.2 becomes 0.8), then the list is reversed so the
                    // stops stay in ascending order.
                    change(p => { foreach (var x in p.Stops) x.Offset = 1 - x.Offset; p.Stops.Reverse(); p.Color = p.Stops[0].Color; });
                    Rebuild();
                });
                rev.Margin = new Thickness(4, 0, 0, 0);
                btns.Children.Add(rev);
                col.Children.Add(btns);
                if (cur.Kind == PaintKind.Linear)
                {
                    // Linear gradients get an angle field that steps by 15 degrees.
                    var ang = new NumBox("Angle", () => Math.Round(cur.Angle, 1), v => change(p => p.Angle = v)); ang.Suffix = "°"; ang.Step = 15;
                    ang.Margin = new Thickness(0, 6, 0, 0);
                    col.Children.Add(ang); _updaters.Add(() => ang.Refresh());
                }
                else
                {
                    var g = Grid2(); g.Margin = new Thickness(0, 6, 0, 0);
                    // The radius is a percentage with a minimum of 1, so 0 stores 0.01; Centre Y
                    // is stored as typed divided by 100.
                    var r = new NumBox("Radius", () => Math.Round(cur.R * 100), v => { double rr = Math.Max(1, v) / 100; change(p => p.R = rr); }); r.Suffix = "%";
                    var cy = new NumBox("Centre Y", () => Math.Round(cur.Cy * 100), v => { double c = v / 100; change(p => p.Cy = c); }); cy.Suffix = "%";
                    Put(g, r, 0, 0); Put(g, cy, 0, 1); col.Children.Add(g);
                }
            }
            // The chip refresh reads the first leaf of the live selection, and falls back to cur
            // when nothing is selected.
            _updaters.Add(() => Ui.SetChip(chip, FirstFill(cur)));
            return col;
        }

        /// <summary>
        /// Returns the first leaf's fill of the first selected object, or the fallback when there
        /// is no selection or no leaves.
        /// </summary>
        Paint FirstFill(Paint fallback)
        {
            if (_cv.Sel.Count > 0) { var leaves = VectorCanvas.Leaves(_cv.Sel[0]); if (leaves.Count > 0) return leaves[0].Fill; }
            return fallback;
        }

        UIElement StrokeEditor(StrokeStyle cur, Action<Action<StrokeStyle>> change)
        {
            // Builds the stroke editor; it has only a change callback, applied to each target's
            // StrokeStyle in place.
            var col = new StackPanel();
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            Button chip = null;
            chip = Ui.Chip(cur.On ? Paint.Solid(cur.Color) : Paint.None(), 26, "Stroke colour", (_, __) =>
            {
                var c = Ui.PickColor(_owner, "Stroke colour", cur.Color);
                if (c.HasValue)
                {
                    var cc = c.Value;
                    // Picking a colour also turns the stroke on and gives it width 1 if it had
                    // none, so the pick is always visible.
                    change(s => { s.Color = cc; s.On = true; if (s.Width <= 0) s.Width = 1; });
                    Rebuild();
                }
            });
            chip.Margin = new Thickness(0, 0, 8, 0);
            row.Children.Add(chip);
            // Turning the stroke on also fixes a non-positive width to 1; the panel rebuilds to
            // show or hide the detail rows.
            row.Children.Add(Ui.Segments(new[] { "None", "Solid" }, cur.On ? 1 : 0, k => { change(s => { s.On = k == 1; if (s.On && s.Width <= 0) s.Width = 1; }); Rebuild(); }));
            col.Children.Add(row);
            if (cur.On)
            {
                var g = Grid2(); g.Margin = new Thickness(0, 6, 0, 0);
                var w = new NumBox("Width", () => Math.Round(cur.Width, 2), v => { double ww = Math.Max(0, v); change(s => s.Width = ww); }); w.Step = 0.5;
                Put(g, w, 0, 0);
                col.Children.Add(g); _updaters.Add(() => w.Refresh());

                // Classifies the current dash array to choose a segment. An empty array is Solid
                // and 4 or more entries is Dash dot. Otherwise the pattern is Dotted if the first
                // dash is at most width×1.01, else Dashed. At width 2, {2,3} is dotted and {8,4}
                // is dashed.
                int dash = cur.Dash == null || cur.Dash.Length == 0 ? 0 : cur.Dash.Length >= 4 ? 3 : cur.Dash[0] <= cur.Width * 1.01 ? 2 : 1;
                col.Children.Add(Ui.Label("Dashes"));
                var dk = Ui.Segments(new[] { "Solid", "Dashed", "Dotted", "Dash dot" }, dash, k => change(s =>
                {
                    // Patterns scale with the stroke width, with a minimum of 1: width 0.5 gives
                    // Dashed {4,2}, and width 3 gives Dotted {3,4.5}.
                    double wd = Math.Max(1, s.Width);
                    s.Dash = k == 0 ? null : k == 1 ? new[] { wd * 4, wd * 2 } : k == 2 ? new[] { wd, wd * 1.5 } : new[] { wd * 4, wd * 1.5, wd, wd * 1.5 };
                }));
                dk.Margin = new Thickness(0, 3, 0, 6);
                col.Children.Add(dk);
                col.Children.Add(Ui.Label("Ends"));
                // PenLineCap.Flat is labelled "Butt"; any cap other than Round or Square shows as
                // index 0.
                int cap = cur.Cap == PenLineCap.Round ? 1 : cur.Cap == PenLineCap.Square ? 2 : 0;
                var capRow = Ui.Segments(new[] { "Butt", "Round", "Square" }, cap, k => change(s => s.Cap = k == 1 ? PenLineCap.Round : k == 2 ? PenLineCap.Square : PenLineCap.Flat));
                capRow.Margin = new Thickness(0, 3, 0, 6);
                col.Children.Add(capRow);
                col.Children.Add(Ui.Label("Corners"));
                int join = cur.Join == PenLineJoin.Round ? 1 : cur.Join == PenLineJoin.Bevel ? 2 : 0;
                var jn = Ui.Segments(new[] { "Miter", "Round", "Bevel" }, join, k => change(s => s.Join = k == 1 ? PenLineJoin.Round : k == 2 ? PenLineJoin.Bevel : PenLineJoin.Miter));
                jn.Margin = new Thickness(0, 3, 0, 0);
                col.Children.Add(jn);
            }
            return col;
        }

        /// <summary>
        /// Candidate families for the font menu; entries not installed on the machine are skipped
        /// when the menu opens.
        /// </summary>
        static readonly string[] Fonts = { "Segoe UI", "Segoe UI Semibold", "Segoe UI Black", "Segoe UI Light", "Bahnschrift", "Arial", "Arial Black", "Calibri", "Cambria", "Candara", "Consolas", "Constantia", "Corbel", "Franklin Gothic Medium", "Gabriola", "Georgia", "Impact", "Ink Free", "Palatino Linotype", "Segoe Print", "Segoe Script", "Sitka Heading", "Tahoma", "Times New Roman", "Trebuchet MS", "Verdana" };
    }
}
