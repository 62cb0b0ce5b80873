/*
 * Builds the side-panel cards of the layout window (styles, layers, preflight) and an element that
 * draws one page. Each card keeps the LayoutWindow it was built with. It builds its fixed header
 * and buttons once, in the constructor, and then clears and refills its list from the window's
 * document each time Refresh is called. Clicks, double-clicks and context-menu items on the rows
 * call back into the window, which does the actual work. PageElement stores its settings when it
 * is built and draws the page only when WPF renders it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Dratazo.Common;

namespace Dratazo.Layout
{
    // ------------------------------------------------------------------ Styles card
    public class StylesCard : Card
    {
        /// <summary>
        /// The owning window; every action on this card is passed on to it.
        /// </summary>
        LayoutWindow W;
        StackPanel _para = new StackPanel(), _char = new StackPanel();
        public StylesCard(LayoutWindow w) : base("Styles", false)
        {
            W = w;
            HeadButton("\uE710", "New paragraph style", () => W.NewParaStyle());
            Body.Children.Add(UI.Label("Paragraph styles")); Body.Children.Add(_para);
            Body.Children.Add(UI.Label("Character styles")); Body.Children.Add(_char);
            var hint = Theme.Text("Click to apply · double-click to edit", 11, Theme.B(Theme.Current.SubText));
            hint.Margin = new Thickness(0, 6, 0, 0);
            Body.Children.Add(hint);
        }

        /// <summary>
        /// Empties both lists and adds one row per style, so the lists are only current after
        /// another Refresh. Each row's callbacks capture the style object of its own loop pass.
        /// </summary>
        public void Refresh()
        {
            _para.Children.Clear(); _char.Children.Clear();
            var doc = W.Doc;
            foreach (var s in doc.ParaStyles)
            {
                // The converted size is clamped to 11–17 so very large or very small styles still
                // fit a row; a size converting to 36 shows at 17.
                var sp = new TextBlock {
                    Text = s.Name, FontFamily = new FontFamily(s.Font),
                    FontSize = Math.Max(11, Math.Min(17, TextEngine.Pt(s.Size))),
                    FontWeight = s.Bold ? FontWeights.Bold : FontWeights.Normal,
                    FontStyle = s.Italic ? FontStyles.Italic : FontStyles.Normal
                };
                // A style without a usable colour falls back to white, the fallback passed to
                // ColorOr.
                var c = doc.ColorOr(s.Color, Colors.White);
                // Weighted luminance on the 0–255 scale; below 70 the theme text colour is used so
                // dark samples stay readable. Pure blue gives about 29 and is swapped, while pure
                // red gives about 76 and is kept.
                sp.Foreground = new SolidColorBrush(0.299 * c.R + 0.587 * c.G + 0.114 * c.B < 70 ? Theme.Current.Text : c);
                // The invariant "0.#" format keeps a dot as the separator and drops a zero
                // fraction: 12 shows as "12 pt", 10.5 as "10.5 pt".
                var meta = Theme.Text(s.Font + "  " + s.Size.ToString("0.#", CultureInfo.InvariantCulture) + " pt", 10.5, Theme.B(Theme.Current.SubText));
                // Docked right, and Row adds it before the sample, so the sample as last child
                // fills the rest.
                DockPanel.SetDock(meta, Dock.Right);
                _para.Children.Add(Row(sp, meta,
                    () => W.ApplyParaStyle(s.Name), () => W.EditParaStyle(s),
                    () => new[] { Menus.Item("\uE70F", "Edit style…", () => W.EditParaStyle(s)),
                                  Menus.Item("\uE8C8", "Duplicate", () => W.DuplicateParaStyle(s)),
                                  Menus.Item("\uE74D", "Delete",   () => W.DeleteParaStyle(s)) }));
            }
            // Character-style rows offer only an edit item in their menu, with no duplicate or
            // delete.
            foreach (var s in doc.CharStyles)
            {
                var sp = Theme.Text(s.Name, 12.5);
                if (s.Bold) sp.FontWeight = FontWeights.Bold;
                if (s.Italic) sp.FontStyle = FontStyles.Italic;
                if (s.Underline) sp.TextDecorations = TextDecorations.Underline;
                // The colour is applied only when one is set; otherwise the Theme.Text default
                // foreground stays.
                if (!string.IsNullOrEmpty(s.Color)) sp.Foreground = new SolidColorBrush(doc.ColorOr(s.Color, Colors.White));
                _char.Children.Add(Row(sp, null,
                    () => W.ApplyCharStyle(s.Name), () => W.EditCharStyle(s),
                    () => new[] { Menus.Item("\uE70F", "Edit style…", () => W.EditCharStyle(s)) }));
            }
        }

        /// <summary>
        /// Builds one clickable row. The optional right element is added first so the sample, added
        /// last, fills the remaining width. The menu is a factory, called on each right-click, so
        /// it builds new items every time.
        /// </summary>
        FrameworkElement Row(FrameworkElement sample, FrameworkElement right, Action click, Action edit, Func<object[]> menu)
        {
            // The negative side margins equal the padding, so the hover background spans the card
            // width while the text stays lined up with the labels.
            var row = new Border { Padding = new Thickness(8, 4, 8, 4), CornerRadius = new CornerRadius(5),
                Background = Brushes.Transparent, Cursor = Cursors.Hand, Margin = new Thickness(-8, 0, -8, 1) };
            var dp = new DockPanel();
            if (right != null) dp.Children.Add(right);
            sample.VerticalAlignment = VerticalAlignment.Center;
            dp.Children.Add(sample);
            row.Child = dp;
            // Each row owns its brush, so Anim.ColorTo changes only this row.
            var hover = new SolidColorBrush(Colors.Transparent); row.Background = hover;
            var hc = Theme.Current.Hover;
            row.MouseEnter += (s, e) => Anim.ColorTo(hover, hc, 120);
            // Fades to the hover colour with zero alpha, keeping its RGB so only the opacity
            // changes.
            row.MouseLeave += (s, e) => Anim.ColorTo(hover, Color.FromArgb(0, hc.R, hc.G, hc.B), 200);
            // A single click acts on release. The first click of a double-click still applies
            // before the second press runs edit.
            row.MouseLeftButtonUp += (s, e) => { if (e.ClickCount == 2) edit(); else click(); };
            row.MouseLeftButtonDown += (s, e) => { if (e.ClickCount == 2) { edit(); e.Handled = true; } };
            // Marked handled so the right-click stops here; a new menu is built and shown.
            row.MouseRightButtonUp += (s, e) => { e.Handled = true; Menus.Show(row, menu()); };
            return row;
        }
    }

    // ------------------------------------------------------------------ Layers card
    public class LayersCard : Card
    {
        LayoutWindow W;
        StackPanel _list = new StackPanel();
        public LayersCard(LayoutWindow w) : base("Layers", false)
        {
            W = w;
            HeadButton("\uE710", "New layer", () => W.NewLayer());
            Body.Children.Add(_list);
            var b = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            b.Children.Add(UI.Small("\uE70E", null, "Move layer up", () => W.MoveLayer(-1)));
            b.Children.Add(UI.Small("\uE70D", null, "Move layer down", () => W.MoveLayer(1)));
            b.Children.Add(UI.Small(null, "Move selection here", "Put the selected items on the active layer", () => W.MoveSelectionToLayer()));
            b.Children.Add(UI.Small("\uE74D", null, "Delete layer (its items move to the layer below)", () => W.DeleteLayer()));
            Body.Children.Add(b);
        }

        /// <summary>
        /// Rebuilds the list from the layers in reverse, so the last entry of doc.Layers is at the
        /// top. Layers [A, B, C] show as C, B, A.
        /// </summary>
        public void Refresh()
        {
            _list.Children.Clear();
            var t = Theme.Current;
            var doc = W.Doc;
            var selLayers = new HashSet<string>();
            // Collects the layers that hold selected items; items with a null LayerId are skipped.
            foreach (var it in W.Canvas.Selection) if (it.LayerId != null) selLayers.Add(it.LayerId);
            for (int i = doc.Layers.Count - 1; i >= 0; i--)
            {
                var l = doc.Layers[i];
                bool active = l.Id == W.ActiveLayerId;
                var row = new Border { Padding = new Thickness(6, 4, 6, 4), CornerRadius = new CornerRadius(5),
                    Margin = new Thickness(-6, 0, -6, 1), Cursor = Cursors.Hand,
                    Background = active ? new SolidColorBrush(Color.FromArgb(48, t.Accent.R, t.Accent.G, t.Accent.B)) : Brushes.Transparent };
                var dp = new DockPanel();
                var eye = RibbonGroup.IconButton(l.Visible ? "\uE7B3" : "\uE7B3", l.Visible ? "Hide layer" : "Show layer",
                    (s, e) => W.ToggleLayer(l, true));
                eye.Width = 26; eye.Height = 24;
                var lk = RibbonGroup.IconButton(l.Locked ? "\uE72E" : "\uE785", l.Locked ? "Unlock layer" : "Lock layer",
                    (s, e) => W.ToggleLayer(l, false));
                // When unlocked, the lock button is drawn at 45% opacity, so locked layers stand
                // out.
                lk.Width = 26; lk.Height = 24; lk.Opacity = l.Locked ? 1 : 0.45;
                // Eye, lock and colour swatch dock left in the order they are added; the name,
                // added last, fills the space left.
                DockPanel.SetDock(eye, Dock.Left); DockPanel.SetDock(lk, Dock.Left);
                dp.Children.Add(eye); dp.Children.Add(lk);
                var sw = new Border { Width = 4, Height = 16, Background = new SolidColorBrush(l.Color), CornerRadius = new CornerRadius(2), Margin = new Thickness(4, 0, 8, 0) };
                DockPanel.SetDock(sw, Dock.Left); dp.Children.Add(sw);
                // A small dot on the right appears only when a selected item lies on this layer.
                if (selLayers.Contains(l.Id))
                {
                    var dot = new Border { Width = 7, Height = 7, Background = new SolidColorBrush(l.Color), CornerRadius = new CornerRadius(1), ToolTip = "Selection is on this layer" };
                    DockPanel.SetDock(dot, Dock.Right); dp.Children.Add(dot);
                }
                var nm = Theme.Text(l.Name, 12.5, Theme.B(l.Visible ? t.Text : t.SubText));
                if (active) nm.FontWeight = FontWeights.SemiBold;
                dp.Children.Add(nm);
                row.Child = dp;
                row.ToolTip = active ? "Active layer: new items go here" : "Click to make active · double-click to rename";
                var ll = l;
                row.MouseLeftButtonUp += (s, e) => {
                    // Ignores clicks that land on text drawn in the icon font, so pressing the eye
                    // or lock glyph doesn't also make the layer active.
                    if (e.OriginalSource is TextBlock tb && tb.FontFamily == Theme.IconFont) return;
                    W.SetActiveLayer(ll.Id);
                };
                // A double-press renames the layer and is marked handled.
                row.MouseLeftButtonDown += (s, e) => { if (e.ClickCount == 2) { W.RenameLayer(ll); e.Handled = true; } };
                _list.Children.Add(row);
            }
        }
    }

    // ------------------------------------------------------------------ Preflight card
    public class PreflightCard : Card
    {
        LayoutWindow W;
        /// <summary>
        /// Replaced by a new list on every Refresh.
        /// </summary>
        public List<Issue> Issues = new List<Issue>();
        TextBlock _summary;
        StackPanel _list = new StackPanel();
        Ellipse _dot = new Ellipse { Width = 9, Height = 9, Margin = new Thickness(0, 0, 8, 0) };
        public PreflightCard(LayoutWindow w) : base("Preflight", false)
        {
            W = w;
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            row.Children.Add(_dot);
            _summary = Theme.Text("", 12.5);
            row.Children.Add(_summary);
            Body.Children.Add(row);
            Body.Children.Add(_list);
        }

        public void Refresh()
        {
            // Recomputes the issues from the current document and layout each time.
            Issues = Ops.Preflight(W.Doc, W.Lay);
            var t = Theme.Current;
            _list.Children.Clear();
            bool ok = Issues.Count == 0;
            _dot.Fill = new SolidColorBrush(ok ? Color.FromRgb(0x6B, 0xBF, 0x7A) : Color.FromRgb(0xE0, 0x5A, 0x4A));
            // The count covers every issue: 1 reads "1 problem", 3 reads "3 problems".
            _summary.Text = ok ? "No problems — ready to export" : Issues.Count + (Issues.Count == 1 ? " problem" : " problems") + " to check";
            // Groups are listed in this fixed order and empty groups are skipped. Issues whose
            // Kind is not one of these four are counted in the summary but get no row.
            foreach (var kind in new[] { "Overset text", "Missing image", "Low resolution", "Empty frame" })
            {
                var group = Issues.FindAll(i => i.Kind == kind);
                if (group.Count == 0) continue;
                _list.Children.Add(UI.Label(kind + "  (" + group.Count + ")"));
                foreach (var i in group)
                {
                    var row = new Border { Padding = new Thickness(6, 4, 6, 4), CornerRadius = new CornerRadius(5),
                        Margin = new Thickness(-6, 0, -6, 1), Cursor = Cursors.Hand, Background = Brushes.Transparent };
                    var dp = new DockPanel();
                    string ic = kind == "Overset text" ? "\uE8D2" : kind == "Missing image" ? "\uE783" : kind == "Low resolution" ? "\uEB9F" : "\uE739";
                    var icon = Theme.Icon(ic, 12);
                    // Empty frames use the theme's secondary text colour; every other kind uses
                    // red.
                    icon.Foreground = new SolidColorBrush(kind == "Empty frame" ? t.SubText : Color.FromRgb(0xE0, 0x5A, 0x4A));
                    icon.Margin = new Thickness(0, 0, 8, 0);
                    DockPanel.SetDock(icon, Dock.Left);
                    dp.Children.Add(icon);
                    // Only image issues get a Relink button. It first moves to the issue and then
                    // starts placing an image into that item.
                    if (kind == "Missing image" || kind == "Low resolution")
                    {
                        var fix = new Button { Content = Theme.Text("Relink…", 11), Padding = new Thickness(6, 1, 6, 1) };
                        fix.Click += (s, e) => { W.GoToIssue(i); W.PlaceImage(i.Item); };
                        DockPanel.SetDock(fix, Dock.Right);
                        dp.Children.Add(fix);
                    }
                    var lbl = Theme.Text(i.Text, 11.5, Theme.B(t.Text));
                    lbl.TextTrimming = TextTrimming.CharacterEllipsis;
                    dp.Children.Add(lbl);
                    row.Child = dp;
                    row.ToolTip = i.Item.DisplayName + " — click to show it";
                    // Clicking anywhere else on the row only moves to the issue.
                    row.MouseLeftButtonUp += (s, e) => W.GoToIssue(i);
                    _list.Children.Add(row);
                }
            }
            // Passes the same count to the window's status display.
            W.UpdatePreflightStatus(Issues.Count);
        }
    }

    // ------------------------------------------------------------------ page rendering element
    public class PageElement : FrameworkElement
    {
        /// <summary>
        /// Layout and page number to draw, crop-mark and bleed flags, padding, scale and the slug
        /// text handed to the crop-mark drawing.
        /// </summary>
        DocLayout _lay; int _index;
        bool _marks, _bleed;
        double _pad, _scale;
        string _slug;
        public PageElement(DocLayout lay, int index, bool marks, bool bleed, double pad, double scale, string slug)
        {
            _lay = lay; _index = index; _marks = marks; _bleed = bleed; _pad = pad; _scale = scale; _slug = slug;
        }
        /// <summary>
        /// The scale is pushed first, so the padding translation is in page units and then scaled.
        /// With scale 0.5 and pad 20, the page origin lands at 10 device units. The crop marks are
        /// drawn after popping only the translation, so they share the scale and take the padding
        /// as an argument. Export options are used, with bleed set from the flag.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            var doc = _lay.Doc;
            dc.PushTransform(new ScaleTransform(_scale, _scale));
            dc.PushTransform(new TranslateTransform(_pad, _pad));
            var o = RenderOpts.Export(); o.IncludeBleed = _bleed;
            Renderer.DrawPage(dc, _lay, _index, o);
            dc.Pop();
            if (_marks) Exporter.DrawCropMarks(dc, doc, _pad, _slug);
            dc.Pop();
        }
    }
}
