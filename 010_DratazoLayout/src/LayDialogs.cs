/*
 * Modal WPF dialogs for a page-layout document: document setup, paragraph and character style
 * editing, PNG export options and print options. Each method builds a FormDialog, fills its
 * controls from the model, and wires event handlers that keep related controls in step. Most also
 * register a validation callback that parses the fields into captured locals. Only after
 * ShowDialog returns true are those parsed values written back to the model or returned, so a
 * cancelled dialog leaves the passed-in objects unchanged. Within a method, the event handlers and
 * the validation closure share the same captured variables, such as the current unit and a
 * re-entrancy flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dratazo.Common;

namespace Dratazo.Layout
{
    /// <summary>
    /// Holds no state apart from the cached font list. Every method blocks on ShowDialog and
    /// returns null or false when the dialog is not confirmed.
    /// </summary>
    public static class LayDialogs
    {
        /// <summary>
        /// Edits doc in place and returns it, or starts from a blank 210 × 297 mm template when doc
        /// is null. Returns null on cancel. New pages are only added when isNew is set.
        /// </summary>
        public static LayDoc DocumentSetup(Window owner, LayDoc doc, bool isNew)
        {
            LayDoc d = doc ?? Templates.Blank(Units.ToPx(210, "mm"), Units.ToPx(297, "mm"), 1, false);
            // A new document made without a source always starts with single (non-facing) pages.
            if (isNew && doc == null)
                d.Facing = false;
            var f = new FormDialog(owner, isNew ? "New document" : "Document setup", 470);
            // Tracks the unit the text boxes currently hold. The handlers and validation parse
            // with it, so it must change together with the box contents.
            string unit = d.Unit;
            var presets = new List<string>();
            foreach (var p in PagePreset.All)
                presets.Add(p.Name);
            // The preset combo starts on whatever PagePreset.Match reports for the current page
            // size.
            var preset = FormDialog.Combo(presets, PagePreset.Match(d.PageW, d.PageH));
            var units = FormDialog.Combo(Units.All, unit);
            var w = FormDialog.Box(Units.Fmt(d.PageW, unit));
            var h = FormDialog.Box(Units.Fmt(d.PageH, unit));
            // A square page has PageH >= PageW, so it counts as portrait and the Landscape button
            // starts unchecked.
            var rb = new RadioButton { Content = "Portrait", IsChecked = d.PageH >= d.PageW, Foreground = Theme.B(Theme.Current.Text), Margin = new Thickness(0, 0, 12, 0) };
            var landscape = new RadioButton { Content = "Landscape", IsChecked = d.PageW > d.PageH, Foreground = Theme.B(Theme.Current.Text) };
            var orient = new StackPanel { Orientation = Orientation.Horizontal };
            orient.Children.Add(rb);
            orient.Children.Add(landscape);
            // Editable only for new documents. For an existing document it just displays the page
            // count, and its value is never applied because pages are only added when isNew.
            var pages = FormDialog.Box(isNew ? "1" : d.Pages.Count.ToString(CultureInfo.InvariantCulture));
            pages.IsEnabled = isNew;
            var facing = new CheckBox { Content = "Facing pages (spreads)", IsChecked = d.Facing, Foreground = Theme.B(Theme.Current.Text) };
            var mt = FormDialog.Box(Units.Fmt(d.MTop, unit));
            var mb = FormDialog.Box(Units.Fmt(d.MBottom, unit));
            var mi = FormDialog.Box(Units.Fmt(d.MInside, unit));
            var mo = FormDialog.Box(Units.Fmt(d.MOutside, unit));
            var cols = FormDialog.Box(d.Columns.ToString(CultureInfo.InvariantCulture));
            var gut = FormDialog.Box(Units.Fmt(d.Gutter, unit));
            var bleed = FormDialog.Box(Units.Fmt(d.Bleed, unit));
            f.Row(2, f.Field("Page size", preset), f.Field("Units", units));
            f.Row(3, f.Field("Width", w), f.Field("Height", h), f.Field("Pages", pages));
            f.Row(2, f.Field("Orientation", orient), f.Field(" ", facing));
            f.Section("Margins");
            // The Field wrappers are kept so the facing checkbox can relabel them later:
            // "Inside/Outside" for spreads, "Left/Right" otherwise.
            var insideLabel = f.Field(d.Facing ? "Inside" : "Left", mi);
            var outsideLabel = f.Field(d.Facing ? "Outside" : "Right", mo);
            f.Row(4, f.Field("Top", mt), f.Field("Bottom", mb), insideLabel, outsideLabel);
            f.Section("Columns and bleed");
            f.Row(3, f.Field("Columns", cols), f.Field("Gutter", gut), f.Field("Bleed", bleed));

            // Guards against handlers triggering each other. For example, writing w.Text from a
            // preset fires sizeChanged, which would otherwise reselect the preset while the preset
            // handler is still running.
            bool busy = false;
            preset.SelectionChanged += delegate
            {
                if (busy) return;
                // Presets with a width of zero or less carry no size, so selecting one leaves the
                // boxes as they are.
                foreach (var p in PagePreset.All)
                    if (p.Name == (string)preset.SelectedItem && p.Wmm > 0)
                    {
                        busy = true;
                        double pw = Units.ToPx(p.Wmm, "mm"), ph = Units.ToPx(p.Hmm, "mm");
                        // In landscape the larger side becomes the width. For example, 210 × 297
                        // mm becomes 297 × 210 mm. Business card is excluded and keeps its stored
                        // proportions.
                        if (landscape.IsChecked == true && p.Name != "Business card") { double t = pw; pw = Math.Max(pw, ph); ph = Math.Min(t, ph); }
                        // Formatted in the unit selected in the combo, which is the unit the boxes
                        // hold once the unit handler has run.
                        w.Text = Units.Fmt(pw, (string)units.SelectedItem);
                        h.Text = Units.Fmt(ph, (string)units.SelectedItem);
                        busy = false;
                    }
            };
            // Reformats each length box from the old unit to the new one. A box that does not
            // parse keeps its text and is afterwards read in the new unit. Columns and pages are
            // counts without a unit, so they are left out.
            units.SelectionChanged += delegate
            {
                string u2 = (string)units.SelectedItem;
                foreach (var tb in new[] { w, h, mt, mb, mi, mo, gut, bleed })
                {
                    double v;
                    if (Units.TryParse(tb.Text, unit, out v))
                        tb.Text = Units.Fmt(v, u2);
                }
                // Updated only after the loop, because each box must be parsed in the unit it was
                // written in.
                unit = u2;
            };
            // Swaps width and height when the typed sizes contradict the chosen orientation, for
            // example 210 × 297 with Landscape becomes 297 × 210. If either box does not parse,
            // nothing happens.
            RoutedEventHandler orientChanged = delegate
            {
                double ww, hh;
                if (!Units.TryParse(w.Text, unit, out ww) || !Units.TryParse(h.Text, unit, out hh))
                    return;
                bool wantLandscape = landscape.IsChecked == true;
                if ((wantLandscape && hh > ww) || (!wantLandscape && ww > hh))
                {
                    // Set during the two assignments, because the first one leaves a half-swapped
                    // size that sizeChanged would otherwise match against the presets.
                    busy = true;
                    w.Text = Units.Fmt(hh, unit);
                    h.Text = Units.Fmt(ww, unit);
                    busy = false;
                }
            };
            rb.Checked += orientChanged;
            landscape.Checked += orientChanged;
            // Reselects the preset that matches the typed size. The flag is set because assigning
            // SelectedItem fires the preset handler, which would otherwise rewrite the boxes.
            TextChangedEventHandler sizeChanged = delegate
            {
                if (busy) return;
                double ww, hh;
                if (Units.TryParse(w.Text, unit, out ww) && Units.TryParse(h.Text, unit, out hh))
                {
                    busy = true;
                    preset.SelectedItem = PagePreset.Match(ww, hh);
                    busy = false;
                }
            };
            w.TextChanged += sizeChanged;
            h.TextChanged += sizeChanged;
            // Relies on Field returning a StackPanel whose first child is the label TextBlock. A
            // change to that layout breaks these casts.
            facing.Click += delegate
            {
                ((TextBlock)((StackPanel)insideLabel).Children[0]).Text = facing.IsChecked == true ? "Inside" : "Left";
                ((TextBlock)((StackPanel)outsideLabel).Children[0]).Text = facing.IsChecked == true ? "Outside" : "Right";
            };
            // Filled by the validation closure and read only after the dialog has been confirmed.
            // The initial values are never applied.
            double vw = 0, vh = 0, vmt = 0, vmb = 0, vmi = 0, vmo = 0, vg = 0, vb = 0;
            int vc = 1, vp = 1;
            f.Validate(delegate
            {
                // The && chain short-circuits, so each value is parsed only when everything before
                // it succeeded. Width and height must be at least 20 and under 20000 as returned
                // by Units.TryParse. Columns must be 1–20 and pages 1–999.
                bool ok = Units.TryParse(w.Text, unit, out vw) && Units.TryParse(h.Text, unit, out vh)
                    && vw >= 20 && vh >= 20 && vw < 20000 && vh < 20000
                    && Units.TryParse(mt.Text, unit, out vmt) && Units.TryParse(mb.Text, unit, out vmb)
                    && Units.TryParse(mi.Text, unit, out vmi) && Units.TryParse(mo.Text, unit, out vmo)
                    && Units.TryParse(gut.Text, unit, out vg) && Units.TryParse(bleed.Text, unit, out vb)
                    && int.TryParse(cols.Text.Trim(), out vc) && vc >= 1 && vc <= 20
                    && int.TryParse(pages.Text.Trim(), out vp) && vp >= 1 && vp <= 999;
                // Opposite margins must together stay smaller than the page. For example, with
                // width 100, inside 60 plus outside 40 equals 100 and is rejected. Negative
                // margins pass here and are clamped to zero below.
                if (ok && (vmi + vmo >= vw || vmt + vmb >= vh))
                    ok = false;
                if (!ok)
                    MessageBox.Show(f, "Please check the sizes: page at least 20 px, margins smaller than the page, 1–20 columns, 1–999 pages.", f.Title);
                return ok;
            });
            // Returning before any assignment leaves an existing document untouched on cancel.
            if (f.ShowDialog() != true) return null;
            d.PageW = vw;
            d.PageH = vh;
            d.Unit = unit;
            // Negative margin, gutter and bleed values become 0. Columns need no clamp because
            // validation already limits them to 1–20.
            d.MTop = Math.Max(0, vmt);
            d.MBottom = Math.Max(0, vmb);
            d.MInside = Math.Max(0, vmi);
            d.MOutside = Math.Max(0, vmo);
            d.Columns = vc;
            d.Gutter = Math.Max(0, vg);
            d.Bleed = Math.Max(0, vb);
            d.Facing = facing.IsChecked == true;
            // Pages are only appended, up to vp. Each gets a fresh id and the first master when
            // one exists. A template that already has more pages keeps them all.
            if (isNew)
                while (d.Pages.Count < vp)
                    d.Pages.Add(new Page { Id = d.NewId("p"), MasterId = d.Masters.Count > 0 ? d.Masters[0].Id : null });
            // Called once, after every field has been written.
            d.Touch();
            return d;
        }

        /// <summary>
        /// Filled on the first EditParaStyle call and reused for the rest of the process. Fonts
        /// installed later do not appear in it.
        /// </summary>
        private static List<string> _fonts;
        /// <summary>
        /// Collects the Source names of the system font families, sorted without regard to case.
        /// </summary>
        private static IEnumerable<string> FontNames()
        {
            var list = new List<string>();
            foreach (var ff in Fonts.SystemFontFamilies)
                list.Add(ff.Source);
            list.Sort(StringComparer.OrdinalIgnoreCase);
            return list;
        }

        /// <summary>
        /// Edits s in place and returns true when confirmed. Renaming an existing style also
        /// rewrites paragraph references and Next links that use the old name.
        /// </summary>
        public static bool EditParaStyle(Window owner, LayDoc d, ParaStyle s, bool isNew)
        {
            if (_fonts == null)
                _fonts = new List<string>(FontNames());
            var f = new FormDialog(owner, isNew ? "New paragraph style" : "Paragraph style", 480);
            var name = FormDialog.Box(s.Name);
            // Editable so that a font missing from the system list can be typed. Text is set
            // explicitly so the current font shows even when it is not in the list.
            var font = FormDialog.Combo(_fonts, s.Font);
            font.IsEditable = true;
            font.Text = s.Font;
            var size = FormDialog.Box(s.Size.ToString("0.##", CultureInfo.InvariantCulture));
            var lead = FormDialog.Box(s.Leading.ToString("0.##", CultureInfo.InvariantCulture));
            var colorNames = new List<string>(new[] { "(none)" });
            foreach (var sw in d.Swatches)
                colorNames.Add(sw.Name);
            // Colours are stored as "sw:" followed by a swatch name. Any other stored value is
            // shown as "(none)".
            var color = FormDialog.Combo(colorNames, s.Color != null && s.Color.StartsWith("sw:") ? s.Color.Substring(3) : "(none)");
            var align = FormDialog.Combo(new[] { "Left", "Center", "Right", "Justify" }, s.Align.ToString());
            var bold = new CheckBox { Content = "Bold", IsChecked = s.Bold, Foreground = Theme.B(Theme.Current.Text) };
            var ital = new CheckBox { Content = "Italic", IsChecked = s.Italic, Foreground = Theme.B(Theme.Current.Text) };
            var caps = new CheckBox { Content = "All caps", IsChecked = s.Caps, Foreground = Theme.B(Theme.Current.Text) };
            var keep = new CheckBox { Content = "Keep with next", IsChecked = s.KeepNext, Foreground = Theme.B(Theme.Current.Text) };
            var before = FormDialog.Box(s.SpaceBefore.ToString("0.##", CultureInfo.InvariantCulture));
            var after = FormDialog.Box(s.SpaceAfter.ToString("0.##", CultureInfo.InvariantCulture));
            var indent = FormDialog.Box(s.Indent.ToString("0.##", CultureInfo.InvariantCulture));
            var styleNames = new List<string>();
            foreach (var ps in d.ParaStyles)
                styleNames.Add(ps.Name);
            // When Next is unset, the combo preselects the style's own name.
            var next = FormDialog.Combo(styleNames, s.Next ?? s.Name);
            f.Row(2, f.Field("Name", name), f.Field("Font", font));
            f.Row(4, f.Field("Size (pt)", size), f.Field("Leading (×)", lead), f.Field("Colour", color), f.Field("Align", align));
            var checks = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            foreach (var c in new[] { bold, ital, caps, keep })
            {
                c.Margin = new Thickness(0, 0, 14, 0);
                checks.Children.Add(c);
            }
            f.Body.Children.Add(checks);
            f.Row(4, f.Field("Space before", before), f.Field("Space after", after), f.Field("First indent", indent), f.Field("Next style", next));
            var sample = new TextBlock { Text = "The harbour wakes before the town does.", Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap, Foreground = Theme.B(Theme.Current.Text) };
            var box = new Border { Child = sample, Background = Brushes.White, Padding = new Thickness(10), CornerRadius = new CornerRadius(4) };
            f.Body.Children.Add(box);
            // Rebuilds the sample from the current control values. Exceptions are swallowed so
            // that a partly typed font name cannot break the dialog. The display size is clamped
            // to 6–40 after TextEngine.Pt converts it.
            Action preview = delegate
            {
                try
                {
                    sample.FontFamily = new FontFamily(font.Text);
                    double ps;
                    if (double.TryParse(size.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out ps))
                        sample.FontSize = Math.Max(6, Math.Min(40, TextEngine.Pt(ps)));
                    sample.FontWeight = bold.IsChecked == true ? FontWeights.Bold : FontWeights.Normal;
                    sample.FontStyle = ital.IsChecked == true ? FontStyles.Italic : FontStyles.Normal;
                    var sw = d.FindSwatch(color.SelectedItem as string ?? "");
                    sample.Foreground = new SolidColorBrush(sw != null ? sw.Color : Colors.Black);
                    TextAlignment ta;
                    if (Enum.TryParse(align.SelectedItem as string ?? "Left", out ta))
                        sample.TextAlignment = ta;
                    sample.Text = caps.IsChecked == true ? "THE HARBOUR WAKES BEFORE THE TOWN DOES." : "The harbour wakes before the town does.";
                }
                catch
                {
                }
            };
            // Deferred through the dispatcher because the editable combo's Text has not yet been
            // updated when SelectionChanged fires.
            font.SelectionChanged += delegate { font.Dispatcher.BeginInvoke(preview); };
            // Font names typed by hand are previewed when the combo loses focus. Leading, spacing
            // and "Keep with next" are not previewed.
            font.LostFocus += delegate { preview(); };
            size.TextChanged += delegate { preview(); };
            color.SelectionChanged += delegate { preview(); };
            align.SelectionChanged += delegate { preview(); };
            foreach (var c in new[] { bold, ital, caps })
                c.Click += delegate { preview(); };
            f.Loaded += delegate { preview(); };
            double vsize = 0, vlead = 0, vb = 0, va = 0, vi = 0;
            f.Validate(delegate
            {
                // The duplicate check skips s itself, so keeping the current name passes. The
                // comparison is exact and case-sensitive.
                string nm = name.Text.Trim();
                bool dup = false;
                foreach (var ps in d.ParaStyles)
                    if (ps != s && ps.Name == nm)
                        dup = true;
                // The name must be non-empty and must not contain '|'. Size must be 2–1000 and
                // leading 0.5–5. Spacing and indent only need to parse, so negative values are
                // accepted.
                bool ok = nm.Length > 0 && !dup && nm.IndexOf('|') < 0
                    && double.TryParse(size.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out vsize) && vsize >= 2 && vsize <= 1000
                    && double.TryParse(lead.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out vlead) && vlead >= 0.5 && vlead <= 5
                    && double.TryParse(before.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out vb)
                    && double.TryParse(after.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out va)
                    && double.TryParse(indent.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out vi);
                // When the name is a duplicate, that message is shown even if other fields are
                // also invalid.
                if (!ok)
                    MessageBox.Show(f, dup ? "Another style already has that name." : "Please check the values (size 2–1000 pt, leading 0.5–5).", f.Title);
                return ok;
            });
            if (f.ShowDialog() != true) return false;
            string oldName = s.Name;
            s.Name = name.Text.Trim();
            // An empty font name falls back to Georgia.
            s.Font = font.Text.Trim().Length > 0 ? font.Text.Trim() : "Georgia";
            s.Size = vsize;
            s.Leading = vlead;
            s.SpaceBefore = vb;
            s.SpaceAfter = va;
            s.Indent = vi;
            // Choosing "(none)" stores sw:Ink, so after saving the style always refers to a
            // swatch.
            s.Color = (color.SelectedItem as string) == "(none)" ? "sw:Ink" : "sw:" + color.SelectedItem;
            TextAlignment al;
            if (Enum.TryParse(align.SelectedItem as string ?? "Left", out al))
                s.Align = al;
            s.Bold = bold.IsChecked == true;
            s.Italic = ital.IsChecked == true;
            s.Caps = caps.IsChecked == true;
            s.KeepNext = keep.IsChecked == true;
            // A style whose Next pointed at itself follows the rename. For example, "Body" with
            // Next "Body" renamed to "Text" gets Next "Text".
            s.Next = ((next.SelectedItem as string) == oldName) ? s.Name : (next.SelectedItem as string);
            // Rename propagation runs only for existing styles, since a new style has no
            // references yet. The ParaStyles loop also covers s, whose Next has already been set.
            if (oldName != s.Name && !isNew)
            {
                foreach (var story in d.Stories.Values)
                    foreach (var p in story.Paras)
                        if (p.Style == oldName)
                            p.Style = s.Name;
                foreach (var ps in d.ParaStyles)
                    if (ps.Next == oldName)
                        ps.Next = s.Name;
            }
            return true;
        }

        /// <summary>
        /// The name is shown read-only, and only bold, italic, underline and colour can be changed.
        /// A null Color means the text uses the paragraph's colour.
        /// </summary>
        public static bool EditCharStyle(Window owner, LayDoc d, CharStyle s)
        {
            var f = new FormDialog(owner, "Character style", 400);
            f.Body.Children.Add(f.Field("Name", Theme.Text(s.Name, 14)));
            var bold = new CheckBox { Content = "Bold", IsChecked = s.Bold, Foreground = Theme.B(Theme.Current.Text), Margin = new Thickness(0, 0, 14, 0) };
            var ital = new CheckBox { Content = "Italic", IsChecked = s.Italic, Foreground = Theme.B(Theme.Current.Text), Margin = new Thickness(0, 0, 14, 0) };
            var under = new CheckBox { Content = "Underline", IsChecked = s.Underline, Foreground = Theme.B(Theme.Current.Text) };
            var checks = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            checks.Children.Add(bold);
            checks.Children.Add(ital);
            checks.Children.Add(under);
            f.Body.Children.Add(checks);
            var colorNames = new List<string>(new[] { "(paragraph colour)" });
            foreach (var sw in d.Swatches)
                colorNames.Add(sw.Name);
            var color = FormDialog.Combo(colorNames, s.Color != null && s.Color.StartsWith("sw:") ? s.Color.Substring(3) : "(paragraph colour)");
            f.Body.Children.Add(f.Field("Colour", color));
            if (f.ShowDialog() != true) return false;
            s.Bold = bold.IsChecked == true;
            s.Italic = ital.IsChecked == true;
            s.Underline = under.IsChecked == true;
            // "(paragraph colour)" is stored as null rather than as a swatch reference.
            s.Color = (color.SelectedItem as string) == "(paragraph colour)" ? null : "sw:" + color.SelectedItem;
            return true;
        }

        /// <summary>PNG export options. Returns (dpi, page scope index, include bleed as 1 or 0) or null if cancelled.</summary>
        public static double[] PngOptions(Window owner, int pageCount, int current)
        {
            // The resolution combo is editable so a custom dpi can be typed, and it defaults to
            // 150. The scope list shows current + 1 because the page index passed in is
            // zero-based.
            var f = new FormDialog(owner, "Export PNG", 380);
            var dpi = FormDialog.Combo(new[] { "72", "96", "150", "300", "600" }, "150");
            dpi.IsEditable = true;
            var scope = FormDialog.Combo(new[] { "All pages", "Current page (" + (current + 1) + ")" }, "All pages");
            var bleed = new CheckBox { Content = "Include bleed", Foreground = Theme.B(Theme.Current.Text) };
            f.Row(2, f.Field("Resolution (dpi)", dpi), f.Field("Pages", scope));
            f.Body.Children.Add(bleed);
            var note = Theme.Text("One PNG file is written per page, named after the document.", 11.5, Theme.B(Theme.Current.SubText));
            note.Margin = new Thickness(0, 10, 0, 0);
            note.TextWrapping = TextWrapping.Wrap;
            f.Body.Children.Add(note);
            // Overwritten by the validation closure. The default only matters if validation never
            // runs.
            double d96 = 150;
            f.Validate(delegate
            {
                // Parsed with the invariant culture, so a comma decimal separator fails. The
                // accepted range is 24–1200 inclusive.
                bool ok = double.TryParse(dpi.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out d96) && d96 >= 24 && d96 <= 1200;
                if (!ok)
                    MessageBox.Show(f, "Choose a resolution between 24 and 1200 dpi.", f.Title);
                return ok;
            });
            if (f.ShowDialog() != true) return null;
            // The scope is SelectedIndex as a double: 0 for all pages, 1 for the current page.
            return new[] { d96, scope.SelectedIndex, bleed.IsChecked == true ? 1.0 : 0 };
        }

        /// <summary>Print / PDF options. Returns whether crop marks and bleed are wanted, or null if cancelled.</summary>
        public static bool? PrintOptions(Window owner, string title, bool pdf)
        {
            // The pdf flag only changes the explanatory note. The returned value is the crop-marks
            // checkbox either way.
            var f = new FormDialog(owner, title, 400);
            var bleed = new CheckBox { Content = "Crop marks and bleed", Foreground = Theme.B(Theme.Current.Text) };
            f.Body.Children.Add(bleed);
            var note = Theme.Text(pdf
                ? "The Windows print dialog opens with “Microsoft Print to PDF” selected. Choose where to save the PDF there."
                : "Crop marks add a margin around each page with trim marks and a slug line, ready for a print shop.", 11.5, Theme.B(Theme.Current.SubText));
            note.Margin = new Thickness(0, 10, 0, 0);
            note.TextWrapping = TextWrapping.Wrap;
            f.Body.Children.Add(note);
            // A cancelled dialog returns null, which is distinct from false meaning "no crop
            // marks".
            if (f.ShowDialog() != true) return null;
            return bleed.IsChecked == true;
        }
    }
}
