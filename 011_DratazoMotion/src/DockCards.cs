/*
 * A WPF scrolling side panel for the motion editor that stacks five cards (composition, selected
 * layer, effects, presets, project) and builds their controls from the editor's current state.
 * Every control handler changes the model directly and then calls the editor's Commit with a label
 * that names the change. The constructor subscribes to the editor's Changed event: a Structure
 * change rebuilds every card except Presets, a Selection change rebuilds the Layer and Effects
 * cards only when the primary layer's id differs, and any other change refreshes only the
 * registered live editors without rebuilding controls. The host supplies image import, image
 * replace, new-composition and preset-apply actions. Preset tiles and composition rows are drag
 * sources under the custom "DratazoPreset" and "DratazoComp" formats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dratazo.Common;
using Dratazo.Motion;

namespace Dratazo.Motion {

    /// <summary>The editor's side panel: cards for the composition, the selected layer, its
    /// effects, presets and the project's compositions and images.</summary>
    public class DockCards : ScrollViewer {
        /// <summary>
        /// Source of everything the cards show (Comp, Primary, Project, Time) and the target of
        /// every Commit.
        /// </summary>
        private readonly Editor _ed;
        /// <summary>
        /// Holds the five cards in the order the constructor adds them. It is the ScrollViewer's
        /// only content.
        /// </summary>
        private readonly StackPanel _stack = new StackPanel();
        /// <summary>
        /// Public so the host can reach the cards. FocusText uses LayerCard to open it before
        /// focusing text.
        /// </summary>
        public readonly Card CompCard = new Card("Composition"), LayerCard = new Card("Layer"), FxCard = new Card("Effects"), PresetCard = new Card("Presets"), ProjectCard = new Card("Project");
        /// <summary>Numeric fields are rebuilt rarely -- these are the ones that show animating
        /// values, refreshed in place on every value change instead.</summary>
        private readonly List<FrameworkElement> _liveEditors = new List<FrameworkElement>();
        /// <summary>
        /// Set only while the shown layer is a text layer. BuildLayer resets it to null before
        /// rebuilding, so FocusText does nothing for any other kind of layer.
        /// </summary>
        private System.Windows.Controls.TextBox _textBox;
        /// <summary>
        /// Id of the layer the Layer and Effects cards were last built for, or null when none was.
        /// The Selection branch of the Changed handler compares it with the current primary layer
        /// to skip needless rebuilds.
        /// </summary>
        private string _shownLayer;
        /// <summary>
        /// Each of these host actions is checked for null before it is invoked, so leaving one
        /// unset makes its button do nothing. ApplyPreset receives the preset name, and a
        /// double-click passes null for the layer.
        /// </summary>
        public Action<string, Layer> ApplyPreset;
        public Action ImportImage;
        public Action<Layer> ReplaceImage;
        public Action NewComp;

        /// <summary>
        /// The constructor leaves the Layer, Effects and Project cards empty until RebuildAll or a
        /// Structure change fills them.
        /// </summary>
        public DockCards(Editor ed) {
            _ed = ed;
            Background = Theme.B(Theme.Current.Panel);
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            // Keeps the panel itself from taking keyboard focus when it is clicked or scrolled.
            Focusable = false;
            _stack.Children.Add(CompCard);
            _stack.Children.Add(LayerCard);
            _stack.Children.Add(FxCard);
            _stack.Children.Add(PresetCard);
            _stack.Children.Add(ProjectCard);
            Content = _stack;
            // Presets are built only once, here. RebuildAll never calls BuildPresets, because the
            // tiles read only Presets.All and the theme.
            BuildPresets();
            // Example: if the primary layer stays the same while the selection changes around it,
            // nothing is rebuilt. Value-type changes, including the live drags raised by PropLine
            // editors, only call PropUI.Refresh on each entry in _liveEditors.
            _ed.Changed += c => { if (c == Change.Structure) RebuildAll(); else if (c == Change.Selection) { if (_shownLayer != (_ed.Primary == null ? null : _ed.Primary.Id)) { BuildLayer(); BuildEffects(); } } else foreach (var e in _liveEditors) PropUI.Refresh(e); };
            // Each card gets its own slide-in. The last argument rises by 45 per card (160, 205,
            // 250, 295, 340 for the five cards), so the cards come in one after another.
            Loaded += (s, e) => { int i = 0; foreach (UIElement u in _stack.Children) Dratazo.Common.Anim.SlideIn(u, 24, 0, 300, 160 + 45 * i++); };
        }

        /// <summary>
        /// The order matters. BuildLayer clears _liveEditors, and BuildEffects then adds the effect
        /// editors back, so calling them in the opposite order would drop the effect rows from live
        /// refresh.
        /// </summary>
        public void RebuildAll() { BuildComp(); BuildLayer(); BuildEffects(); BuildProject(); }

        /// <summary>
        /// All edits in this class go through here, after the model has already been changed.
        /// </summary>
        private void Commit(string label) { _ed.Commit(label); }

        // === a stopwatchable property row ====================================

        private FrameworkElement PropLine(string label, Layer l, Prop p, double fieldW) {
            // Builds one property row: a stopwatch toggle, a fixed-width caption, and the value
            // editor.
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2), LastChildFill = false };
            var sw = new System.Windows.Controls.Primitives.ToggleButton { Width = 22, Height = 20, Padding = new Thickness(0), Focusable = false,
                IsChecked = p.Animated, ToolTip = "Stopwatch: animate with keyframes", Margin = new Thickness(0, 0, 4, 0) };
            sw.Content = Theme.Icon("\uE916", 11); // the stopwatch glyph
            if (p.Animated) sw.Foreground = G.Accent;
            // The keyframe time is the playhead converted to layer-local time and then snapped by
            // the composition. Once animating, the property is also shown in the graph. The undo
            // label is built from the property name, so a property named "Opacity" gives "Start
            // animating opacity".
            sw.Click += (s, e) => { p.ToggleStopwatch(_ed.Comp.Snap(l.LocalTime(_ed.Time))); if (p.Animated) _ed.ShowInGraph(l, p); Commit((p.Animated ? "Start animating " : "Stop animating ") + p.Name.ToLowerInvariant()); };
            row.Children.Add(sw);
            var lab = G.Caption(label);
            // A fixed 92-pixel caption keeps the editors of different rows lined up. Longer labels
            // are cut with an ellipsis.
            lab.Width = 92;
            lab.TextTrimming = TextTrimming.CharacterEllipsis;
            row.Children.Add(lab);
            // The first callback raises Change.Values for in-progress edits, which comes back
            // through the Changed handler as a live refresh. The second commits with the label the
            // editor supplies.
            var editor = PropUI.Editors(_ed, l, p, () => _ed.Raise(Change.Values), label2 => Commit(label2), fieldW);
            // Registering the editor is what lets non-structural changes update its displayed
            // value in place.
            _liveEditors.Add(editor);
            row.Children.Add(editor);
            return row;
        }

        // === composition card ================================================

        private void BuildComp() {
            var c = _ed.Comp;
            // The body is cleared first so repeated builds don't stack rows. With no composition
            // open, the card stays empty.
            CompCard.Body.Children.Clear();
            if (c == null) return;
            var name = G.Box(c.Name, 190);
            // Trimmed text that is empty or equal to the current name is ignored. So Return
            // followed by losing focus commits only once, because the second call finds the name
            // already matches.
            Action applyName = () => { if (name.Text.Trim().Length > 0 && name.Text.Trim() != c.Name) { c.Name = name.Text.Trim(); Commit("Rename composition"); } };
            name.LostKeyboardFocus += (s, e) => applyName();
            name.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Return) applyName(); };
            CompCard.Body.Children.Add(G.Row("Name", 70, name));

            // Preset.
            var presetNames = new List<string>();
            // The start value equals All.Length, which is the index of "Custom" appended after the
            // loop. Any preset matching the width, the height and the frame rate (within 0.01)
            // overrides it, and if several match, the last one wins.
            int presetSel = CompPreset.All.Length;
            for (int i = 0; i < CompPreset.All.Length; i++) {
                presetNames.Add(CompPreset.All[i].Name);
                if (CompPreset.All[i].W == c.Width && CompPreset.All[i].H == c.Height && Math.Abs(CompPreset.All[i].Fps - c.Fps) < 0.01) presetSel = i;
            }
            presetNames.Add("Custom");
            var preset = G.Combo(presetNames, presetSel, 190);
            preset.SelectionChanged += (s, e) => {
                // Choosing "Custom" (index All.Length) or clearing the selection does nothing, so
                // Custom is only a label for a non-matching size.
                if (preset.SelectedIndex < 0 || preset.SelectedIndex >= CompPreset.All.Length) return;
                var pr = CompPreset.All[preset.SelectedIndex];
                // Re-selecting a preset that already matches records no commit.
                if (pr.W == c.Width && pr.H == c.Height && pr.Fps == c.Fps) return;
                // Size and frame rate change together under one commit.
                Resize(c, pr.W, pr.H); c.Fps = pr.Fps; Commit("Composition preset");
            };
            CompCard.Body.Children.Add(G.Row("Preset", 70, preset));

            // Min 16 matches the clamp in Resize. Typed values are rounded to whole pixels in the
            // Committed handlers, so 1919.6 becomes 1920.
            var w = new ScrubField(c.Width, 54) { Min = 16, Max = 8192, Decimals = 0, Suffix = "" };
            var h = new ScrubField(c.Height, 54) { Min = 16, Max = 8192, Decimals = 0 };
            w.Committed += v => { Resize(c, (int)Math.Round(v), c.Height); Commit("Composition size"); };
            h.Committed += v => { Resize(c, c.Width, (int)Math.Round(v)); Commit("Composition size"); };
            CompCard.Body.Children.Add(G.Row("Size", 70, w, Theme.Text("×", 12, G.Sub), h, Theme.Text("px", 11.5, G.Sub)));

            var rates = new double[] { 12, 15, 23.976, 24, 25, 29.97, 30, 50, 60 };
            var labels = new List<string>(); int sel = -1;
            // Labels use up to three decimals (23.976 shows as "23.976 fps", 24 as "24 fps"). A
            // composition rate that is not in the list within 0.001 leaves sel at -1.
            for (int i = 0; i < rates.Length; i++) { labels.Add(rates[i].ToString("0.###", Fmt.C) + " fps"); if (Math.Abs(rates[i] - c.Fps) < 0.001) sel = i; }
            var fps = G.Combo(labels, sel, 90);
            // The handler assigns only a listed rate, and only when it differs from the current
            // one.
            fps.SelectionChanged += (s, e) => { if (fps.SelectedIndex >= 0 && rates[fps.SelectedIndex] != c.Fps) { c.Fps = rates[fps.SelectedIndex]; Commit("Frame rate"); } };
            var dur = new ScrubField(c.Duration, 52) { Min = 0.1, Max = 3600, Step = 0.05, Suffix = " s", Decimals = 2 };
            dur.Committed += v => { SetDuration(c, v); Commit("Duration"); };
            CompCard.Body.Children.Add(G.Row("Rate", 70, fps, dur));

            var bg = new Swatch(c.Background, 40, 18);
            // The colour is rebuilt from R, G and B alone, so any alpha in the picked colour is
            // dropped. Transparent is switched off so the chosen colour is actually used.
            bg.Picked += col => { c.Background = Color.FromRgb(col.R, col.G, col.B); c.Transparent = false; Commit("Background colour"); };
            var tr = new CheckBox { Content = Theme.Text("Transparent", 12), IsChecked = c.Transparent, VerticalAlignment = VerticalAlignment.Center, Focusable = false };
            tr.Click += (s, e) => { c.Transparent = tr.IsChecked == true; Commit(c.Transparent ? "Transparent background" : "Solid background"); };
            CompCard.Body.Children.Add(G.Row("Background", 70, bg, tr));
            // The work-area length is rounded to two places before formatting. For example, a
            // start of 1 and an end of 3.456 give 2.46.
            var info = Theme.Text(c.FrameCount + " frames  ·  work area " + Fmt.Num(Math.Round(c.WorkEnd - c.WorkStart, 2)) + " s", 11.5, G.Sub);
            info.Margin = new Thickness(0, 6, 0, 0);
            CompCard.Body.Children.Add(info);
        }

        /// <summary>
        /// Each side is kept at 16 or more. There is no upper bound here, so preset sizes pass
        /// through unchanged.
        /// </summary>
        private void Resize(Composition c, int w, int h) { c.Width = Math.Max(16, w); c.Height = Math.Max(16, h); }

        /// <summary>Changing the duration moves the out point of every layer that ran to the old
        /// end, and the end of the work area if it was there, along to the new end.</summary>
        public static void SetDuration(Composition c, double v) {
            var old = c.Duration;
            // The duration never drops below one frame. At 25 fps, a request for 0.01 s becomes
            // 0.04 s.
            c.Duration = Math.Max(1.0 / c.Fps, v);
            // The 1e-6 tolerance treats layers ending within rounding of the old end as running to
            // it. Example: shortening 10 s to 6 s moves an out point of 10 to 6, while an out
            // point of 8 stays at 8.
            foreach (var l in c.Layers) if (l.OutPoint >= old - 1e-6) l.OutPoint = c.Duration;
            // The work-area end is also pulled in when it would lie past the new end, so a WorkEnd
            // of 8 becomes 6 in the example above.
            if (c.WorkEnd >= old - 1e-6 || c.WorkEnd > c.Duration) c.WorkEnd = c.Duration;
            // If that leaves the start at or after the end (for example, a start of 7 against an
            // end of 6), the start falls back to 0.
            if (c.WorkStart >= c.WorkEnd) c.WorkStart = 0;
        }

        // === layer card ======================================================

        private void BuildLayer() {
            // Clearing here drops the previous layer's editors from live refresh. The effect
            // editors are re-added by BuildEffects, which always runs after this.
            _liveEditors.Clear();
            LayerCard.Body.Children.Clear();
            var l = _ed.Primary;
            // Recorded before the null check, so "no layer" is also remembered and re-selecting
            // nothing doesn't rebuild.
            _shownLayer = l == null ? null : l.Id;
            _textBox = null;
            if (l == null) {
                var hint = Theme.Text("Select a layer in the viewer or the timeline to edit it here.", 12, G.Sub);
                hint.TextWrapping = TextWrapping.Wrap;
                LayerCard.Body.Children.Add(hint);
                return;
            }
            var c = _ed.Comp;

            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var glyph = TimelinePanel.KindIcon(l.Kind, l.Shape);
            glyph.Margin = new Thickness(0, 0, 8, 0);
            glyph.Foreground = Theme.B(G.Label(l.Label));
            head.Children.Add(glyph);
            var name = G.Box(l.Name, 200);
            Action applyName = () => { if (name.Text.Trim().Length > 0 && name.Text.Trim() != l.Name) { l.Name = name.Text.Trim(); Commit("Rename layer"); } };
            name.LostKeyboardFocus += (s, e) => applyName();
            name.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Return) applyName(); };
            head.Children.Add(name);
            LayerCard.Body.Children.Add(head);

            if (l.Kind != LayerKind.Null && l.Kind != LayerKind.Blur) {
                // The combo index is cast straight to BlendMode, so the four strings must stay in
                // the enum's order. Null and Blur layers get no blend row.
                var blend = G.Combo(new[] { "Normal", "Add", "Multiply", "Screen" }, (int)l.Blend, 110);
                blend.SelectionChanged += (s, e) => { if ((int)l.Blend != blend.SelectedIndex) { l.Blend = (BlendMode)blend.SelectedIndex; Commit("Blend mode"); } };
                LayerCard.Body.Children.Add(G.Row("Blend", 70, blend));
            }
            // The scrub step is one frame, for example 0.04 s at 25 fps.
            var inP = new ScrubField(l.InPoint, 54) { Step = 1.0 / c.Fps, Suffix = " s", Decimals = 2 };
            var outP = new ScrubField(l.OutPoint, 54) { Step = 1.0 / c.Fps, Suffix = " s", Decimals = 2 };
            // The in point is snapped and kept at least one frame before the out point. At 25 fps
            // with an out point of 2.0, entering 2.5 gives 1.96.
            inP.Committed += v => { l.InPoint = Math.Min(c.Snap(v), l.OutPoint - 1.0 / c.Fps); Commit("Layer in point"); };
            // This mirrors the in point: the out point stays at least one frame after the in
            // point.
            outP.Committed += v => { l.OutPoint = Math.Max(c.Snap(v), l.InPoint + 1.0 / c.Fps); Commit("Layer out point"); };
            LayerCard.Body.Children.Add(G.Row("In / out", 70, inP, outP));

            switch (l.Kind) {
            case LayerKind.Text: BuildText(l); break;
            case LayerKind.Shape: BuildShape(l); break;
            case LayerKind.Solid:
                LayerCard.Body.Children.Add(PropLine("Colour", l, l.P("fill"), 60));
                LayerCard.Body.Children.Add(PropLine("Size", l, l.P("size"), 56));
                { var fit = G.TextButton("Fit to composition", "Make the solid fill the composition", () => {
                      l.P("size").Value = new[] { (double)c.Width, (double)c.Height };
                      l.P("anchor").Value = new[] { c.Width / 2.0, c.Height / 2.0 };
                      l.P("position").Value = new[] { c.Width / 2.0, c.Height / 2.0 };
                      Commit("Fit solid"); });
                  fit.Margin = new Thickness(26, 6, 0, 0); fit.HorizontalAlignment = HorizontalAlignment.Left;
                  LayerCard.Body.Children.Add(fit);
                }
                break;
            case LayerKind.Image: {
                // A missing AssetId or an id not found in Project.Assets both show "Missing
                // image". Replace stays available either way, but the embed checkbox is hidden.
                var asset = l.AssetId != null && _ed.Project.Assets.TryGetValue(l.AssetId, out var a2) ? a2 : null;
                var tb = Theme.Text(asset == null ? "Missing image" : asset.Name + "  ·  " + asset.PixelWidth + "×" + asset.PixelHeight, 12, G.Sub);
                tb.TextTrimming = TextTrimming.CharacterEllipsis;
                LayerCard.Body.Children.Add(tb);
                var pick = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
                pick.Children.Add(G.TextButton("Replace…", "Choose another image file", () => { if (ReplaceImage != null) ReplaceImage(l); }));
                if (asset != null) {
                    var emb = new CheckBox { Content = Theme.Text("Embed in project", 12), IsChecked = asset.Embedded, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Focusable = false,
                        ToolTip = "Embedded images travel inside the .cwmo file; otherwise the file keeps a path to the original" };
                    emb.Click += (s, e) => {
                        // Unlinking is refused when the asset has no Path. The box is forced back
                        // to checked, a message is shown, and nothing is committed.
                        if (emb.IsChecked != true && string.IsNullOrEmpty(asset.Path)) { emb.IsChecked = true; Dialogs.Info(Window.GetWindow(this), "Dratazo Motion", "This image has no file on disk to link to, so it stays embedded."); return; }
                        // Dirty is set in addition to the commit.
                        asset.Embedded = emb.IsChecked == true; _ed.Dirty = true; Commit("Image storage"); };
                    pick.Children.Add(emb);
                }
                LayerCard.Body.Children.Add(pick);
                break; }
            case LayerKind.Precomp: {
                // The options are the compositions that can be nested in the current one without a
                // cycle, plus the layer's current source even if it would fail that test, so the
                // present choice always appears in the list.
                var opts = _ed.Project.Comps.Where(x => x == _ed.Project.Find(l.CompId) || !_ed.Project.WouldCycle(c, x)).ToList();
                // If the current source is not in the list, FindIndex gives -1.
                var pick = G.Combo(opts.Select(x => x.Name), opts.FindIndex(x => x.Id == l.CompId), 170);
                pick.SelectionChanged += (s, e) => {
                    if (pick.SelectedIndex < 0) return;
                    var target = opts[pick.SelectedIndex];
                    // Picking the source that is already set commits nothing.
                    if (target.Id == l.CompId) return;
                    l.CompId = target.Id;
                    Commit("Change nested composition");
                };
                LayerCard.Body.Children.Add(G.Row("Source", 70, pick));
                var open = G.TextButton("Open composition", "Edit the nested composition (double-click the layer)", () => _ed.OpenComp(_ed.Project.Find(l.CompId)));
                open.HorizontalAlignment = HorizontalAlignment.Left;
                open.Margin = new Thickness(70, 4, 0, 0);
                LayerCard.Body.Children.Add(open);
                break; }
            case LayerKind.Null:
                var nul = Theme.Text("A null draws nothing. Parent other layers to it (the link column in the timeline) and animate it to move them together.", 12, G.Sub);
                nul.TextWrapping = TextWrapping.Wrap;
                nul.Margin = new Thickness(0, 4, 0, 0);
                LayerCard.Body.Children.Add(nul);
                break;
            case LayerKind.Blur:
                LayerCard.Body.Children.Add(PropLine("Blurriness", l, l.P("blur"), 60));
                var bl = Theme.Text("Blurs every layer below it in this composition.", 12, G.Sub);
                bl.TextWrapping = TextWrapping.Wrap;
                LayerCard.Body.Children.Add(bl);
                break;
            }

            // Blur layers have no transform section, and Null layers get every transform row
            // except Opacity.
            if (l.Kind != LayerKind.Blur) {
                var xform = Theme.Text("TRANSFORM", 10.5, G.Sub);
                xform.FontWeight = FontWeights.SemiBold;
                xform.Margin = new Thickness(0, 10, 0, 2);
                LayerCard.Body.Children.Add(xform);
                LayerCard.Body.Children.Add(PropLine("Position", l, l.P("position"), 56));
                LayerCard.Body.Children.Add(PropLine("Scale", l, l.P("scale"), 56));
                LayerCard.Body.Children.Add(PropLine("Rotation", l, l.P("rotation"), 60));
                if (l.Kind != LayerKind.Null) LayerCard.Body.Children.Add(PropLine("Opacity", l, l.P("opacity"), 60));
                LayerCard.Body.Children.Add(PropLine("Anchor", l, l.P("anchor"), 56));
            }
        }

        private void BuildText(Layer l) {
            var p = Theme.Current;
            // The content: a multi-line editor commits when the user pauses or leaves it.
            var tb = new System.Windows.Controls.TextBox { Text = l.Text, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 54, MaxHeight = 140, FontSize = 13,
                Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 6, 0, 6), VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Background = Theme.B(p.Window), Foreground = Theme.B(p.Text), BorderBrush = Theme.B(p.Border), CaretBrush = Theme.B(p.Accent) };
            // Remembered so that FocusText can focus this box later.
            _textBox = tb;
            // Each keystroke writes the text to the layer with CRLF turned into LF and raises a
            // value change, so the canvas updates at once. The commit is debounced: every change
            // restarts a 700 ms timer, so typing "Hello" quickly produces one "Edit text" commit
            // 700 ms after the last key.
            tb.TextChanged += (s, e) => { if (tb.Text == l.Text) return; l.Text = tb.Text.Replace("\r\n", "\n"); _ed.Raise(Change.Values); // the canvas follows every keystroke
                // The timer is created on first use and kept in the field, so a single timer
                // serves every later text box.
                if (_textTimer == null) { _textTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) }; _textTimer.Tick += (c, z) => { _textTimer.Stop(); Commit("Edit text"); }; }
                _textTimer.Stop(); _textTimer.Start(); };
            // Leaving the box while a commit is pending commits right away instead of waiting for
            // the timer.
            tb.LostKeyboardFocus += (s, e) => { if (_textTimer != null && _textTimer.IsEnabled) { _textTimer.Stop(); Commit("Edit text"); } };
            LayerCard.Body.Children.Add(tb);

            // Font family: a combo of the installed fonts, sorted by name.
            var fonts = Fonts.SystemFontFamilies.Select(f => f.Source).OrderBy(s => s).ToList();
            var font = G.Combo(fonts, fonts.IndexOf(l.Font), 150);
            font.SelectionChanged += (s, e) => { if (font.SelectedIndex >= 0 && fonts[font.SelectedIndex] != l.Font) { l.Font = fonts[font.SelectedIndex]; Commit("Font"); } };
            var bold = G.IconToggle("\uE8DD", "Bold", 12, l.Bold, on => { l.Bold = on; Commit("Bold"); });
            var italic = G.IconToggle("\uE8DB", "Italic", 12, l.Italic, on => { l.Italic = on; Commit("Italic"); });
            LayerCard.Body.Children.Add(G.Row("Font", 70, font, bold, italic));

            var align = new StackPanel { Orientation = Orientation.Horizontal };
            string[] glyphs = { "\uE8E4", "\uE8E3", "\uE8E2" };
            // idx is copied per iteration so each closure keeps its own value. Every toggle sets
            // Align to its index (0, 1, 2) whatever its new on state is.
            for (int i = 0; i < 3; i++) { int idx = i; align.Children.Add(G.IconToggle(glyphs[i], new[] { "Align left", "Centre", "Align right" }[i], 12, l.Align == i, on => { l.Align = idx; Commit("Alignment"); })); }
            LayerCard.Body.Children.Add(G.Row("Align", 70, align));

            LayerCard.Body.Children.Add(PropLine("Size", l, l.P("fontsize"), 60));
            LayerCard.Body.Children.Add(PropLine("Colour", l, l.P("fill"), 60));
            LayerCard.Body.Children.Add(PropLine("Tracking", l, l.P("tracking"), 60));
            LayerCard.Body.Children.Add(PropLine("Stroke", l, l.P("strokewidth"), 60));

            // Animator: characters inside a range. The point of it.
            var an = new CheckBox { Content = Theme.Text("Per-character animator", 12), IsChecked = l.AnimatorOn, Margin = new Thickness(0, 8, 0, 2), Focusable = false,
                ToolTip = "Offsets opacity, position, rotation and scale of the characters inside a range. Animate Range start for reveals." };
            // Turning the animator on also adds the layer to _ed.Twirled. The range rows below
            // appear only if AnimatorOn was set when this card was built.
            an.Click += (s, e) => { l.AnimatorOn = an.IsChecked == true; Commit("Character animator"); if (l.AnimatorOn) _ed.Twirled.Add(l.Id); };
            LayerCard.Body.Children.Add(an);
            if (l.AnimatorOn) {
                LayerCard.Body.Children.Add(PropLine("Range start", l, l.P("an.start"), 60));
                LayerCard.Body.Children.Add(PropLine("Range end", l, l.P("an.end"), 60));
                LayerCard.Body.Children.Add(PropLine("Offset", l, l.P("an.offset"), 60));
                LayerCard.Body.Children.Add(PropLine("Opacity", l, l.P("an.opacity"), 60));
                LayerCard.Body.Children.Add(PropLine("Position", l, l.P("an.position"), 56));
            }
        }

        /// <summary>Opens the layer card and focuses the layer's text box, so the user can type
        /// straight away.</summary>
        public void FocusText() {
            // Focus is posted at Input priority through the dispatcher rather than set at once.
            // The local t pins the box, so a rebuild that clears _textBox before the post runs
            // doesn't change which box is focused.
            if (!LayerCard.IsOpen) LayerCard.SetOpen(true);
            if (_textBox != null) { var t = _textBox; Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, (Action)(() => { t.Focus(); t.SelectAll(); t.BringIntoView(); })); }
        }

        private void BuildShape(Layer l) {
            // The index is cast to ShapeKind, so the five names must follow the enum's order.
            var kind = G.Combo(new[] { "Rectangle", "Ellipse", "Polygon", "Star", "Pen path" }, (int)l.Shape, 110);
            kind.SelectionChanged += (s, e) => {
                var to = (ShapeKind)kind.SelectedIndex;
                if (to == l.Shape) return;
                // Switching to a freehand path bakes the current outline into editable vertices,
                // so converting keeps the shape.
                if (to == ShapeKind.Path && l.Path.Count == 0) {
                    l.P("size").AtPoint(l.LocalTime(_ed.Time));
                    var flat = Renderer.ShapeGeometry(l, l.LocalTime(_ed.Time)).GetFlattenedPathGeometry(2, ToleranceType.Absolute);
                    foreach (var f in flat.Figures) {
                        l.Path.Add(new PathVertex(f.StartPoint));
                        foreach (var seg in f.Segments) if (seg is PolyLineSegment poly) foreach (var pt in poly.Points) l.Path.Add(new PathVertex(pt));
                        break; // the first figure is the shape itself
                    }
                }
                // The new kind is set after any conversion, and both are recorded under one
                // commit.
                l.Shape = to; Commit("Shape type"); };
            // The field is rounded to a whole point count between 3 and 64 on commit.
            var pts = new ScrubField(l.Points, 40) { Min = 3, Max = 64, Step = 0.1, Decimals = 0 };
            pts.Committed += v => { l.Points = (int)Math.Round(v); Commit("Points"); };
            // The points field appears only for polygons and stars.
            if (l.Shape == ShapeKind.Polygon || l.Shape == ShapeKind.Star) LayerCard.Body.Children.Add(G.Row("Shape", 70, kind, G.Caption("points"), pts));
            else LayerCard.Body.Children.Add(G.Row("Shape", 70, kind));
            // Pen paths show a closed-path checkbox instead of a size row.
            if (l.Shape != ShapeKind.Path) LayerCard.Body.Children.Add(PropLine("Size", l, l.P("size"), 56));
            else {
                var closed = new CheckBox { Content = Theme.Text("Closed path", 12), IsChecked = l.PathClosed, Focusable = false, Margin = new Thickness(26, 2, 0, 2) };
                closed.Click += (s, e) => { l.PathClosed = closed.IsChecked == true; Commit("Closed path"); };
                LayerCard.Body.Children.Add(closed);
            }
            if (l.Shape == ShapeKind.Rectangle) LayerCard.Body.Children.Add(PropLine("Roundness", l, l.P("roundness"), 60));
            if (l.Shape == ShapeKind.Star) LayerCard.Body.Children.Add(PropLine("Inner radius", l, l.P("inner"), 60));
            var fillOn = new CheckBox { Content = Theme.Text("Fill", 12), IsChecked = l.FillOn, Focusable = false, Margin = new Thickness(0, 8, 0, 2) };
            fillOn.Click += (s, e) => { l.FillOn = fillOn.IsChecked == true; Commit(l.FillOn ? "Fill on" : "Fill off"); };
            LayerCard.Body.Children.Add(fillOn);
            // The fill colour row appears only when fill was on at build time. The stroke rows
            // below follow the same rule.
            if (l.FillOn) LayerCard.Body.Children.Add(PropLine("Fill colour", l, l.P("fill"), 60));
            var strokeOn = new CheckBox { Content = Theme.Text("Stroke", 12), IsChecked = l.StrokeOn, Focusable = false, Margin = new Thickness(0, 6, 0, 2) };
            strokeOn.Click += (s, e) => { l.StrokeOn = strokeOn.IsChecked == true; Commit(l.StrokeOn ? "Stroke on" : "Stroke off"); };
            LayerCard.Body.Children.Add(strokeOn);
            if (l.StrokeOn) {
                LayerCard.Body.Children.Add(PropLine("Stroke colour", l, l.P("stroke"), 60));
                LayerCard.Body.Children.Add(PropLine("Width", l, l.P("strokewidth"), 60));
            }
            // The trim rows are added for every shape kind.
            var trim = Theme.Text("TRIM PATHS", 10.5, G.Sub);
            trim.FontWeight = FontWeights.SemiBold;
            trim.Margin = new Thickness(0, 10, 0, 2);
            LayerCard.Body.Children.Add(trim);
            LayerCard.Body.Children.Add(PropLine("Start", l, l.P("trimstart"), 60));
            LayerCard.Body.Children.Add(PropLine("End", l, l.P("trimend"), 60));
            LayerCard.Body.Children.Add(PropLine("Offset", l, l.P("trimoffset"), 60));
        }

        // === effects card ====================================================

        private void BuildEffects() {
            // The header is cleared too, so the + button from an earlier build is not duplicated.
            FxCard.Body.Children.Clear();
            FxCard.HeadRight.Children.Clear();
            var l = _ed.Primary;
            if (l == null || l.Kind == LayerKind.Null || l.Kind == LayerKind.Blur) {
                var hint = Theme.Text(l == null ? "Select a layer to add drop shadows, blur, glow and fills." : "This layer type has no effects.", 12, G.Sub);
                hint.TextWrapping = TextWrapping.Wrap;
                FxCard.Body.Children.Add(hint);
                return;
            }
            // + in the card header.
            var add = G.Icon("\uE710", "Add an effect", 12, null);
            // The menu lists every EffectKind in enum order. Picking one appends a new effect at
            // the end, twirls the layer open and commits.
            add.Click += (s, e) => {
                var items = new List<object>();
                foreach (EffectKind kind in Enum.GetValues(typeof(EffectKind))) {
                    // k is copied per iteration so each menu item creates its own kind.
                    var k = kind;
                    items.Add(Dratazo.Common.Menus.Item(Dratazo.Motion.Effect.NameOf(kind), () => { l.Effects.Add(Dratazo.Motion.Effect.Create(k)); _ed.Twirled.Add(l.Id); Commit("Add " + Dratazo.Motion.Effect.NameOf(k).ToLowerInvariant()); }));
                }
                Dratazo.Common.Menus.Show(add, items.ToArray());
            };
            FxCard.HeadRight.Children.Add(add);

            if (l.Effects.Count == 0) {
                var hint = Theme.Text("No effects yet. Use + to add a drop shadow, blur, glow, colour overlay or gradient fill.", 12, G.Sub);
                hint.TextWrapping = TextWrapping.Wrap;
                FxCard.Body.Children.Add(hint);
                return;
            }
            for (int i = 0; i < l.Effects.Count; i++) {
                var fx = l.Effects[i];
                int idx = i;
                var box = new Border { BorderBrush = G.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 4, 6, 6), Margin = new Thickness(0, 0, 0, 8) };
                var stack = new StackPanel();
                var head = new DockPanel();
                var on = new CheckBox { IsChecked = fx.Enabled, VerticalAlignment = VerticalAlignment.Center, Focusable = false, ToolTip = "On / off" };
                on.Click += (s, e) => { fx.Enabled = on.IsChecked == true; Commit(fx.Enabled ? "Enable effect" : "Disable effect"); };
                head.Children.Add(on);
                var hb = new StackPanel { Orientation = Orientation.Horizontal };
                // Moving works by removing the effect and inserting it one step over. For example,
                // with [A, B, C], moving C up gives [A, C, B].
                var up = G.Icon("\uE70E", "Move up (applied earlier)", 9, () => { if (idx > 0) { l.Effects.RemoveAt(idx); l.Effects.Insert(idx - 1, fx); Commit("Reorder effects"); } });
                var dn = G.Icon("\uE70D", "Move down (applied later)", 9, () => { if (idx < l.Effects.Count - 1) { l.Effects.RemoveAt(idx); l.Effects.Insert(idx + 1, fx); Commit("Reorder effects"); } });
                // Removal is by reference, not by index.
                var del = G.Icon("\uE74D", "Remove effect", 10, () => { l.Effects.Remove(fx); Commit("Remove effect"); });
                // The end buttons are disabled, and the index checks inside the handlers also
                // block out-of-range moves.
                up.IsEnabled = idx > 0; dn.IsEnabled = idx < l.Effects.Count - 1;
                hb.Children.Add(up); hb.Children.Add(dn); hb.Children.Add(del);
                DockPanel.SetDock(hb, Dock.Right);
                head.Children.Add(hb);
                var name = Theme.Text(fx.Name, 12.5);
                name.FontWeight = FontWeights.SemiBold;
                name.Margin = new Thickness(6, 0, 0, 0);
                head.Children.Add(name);
                stack.Children.Add(head);
                // The effect properties use the same rows as the layer, so they also join live
                // refresh.
                foreach (var p in fx.Props) stack.Children.Add(PropLine(p.Name, l, p, 58));
                box.Child = stack;
                FxCard.Body.Children.Add(box);
            }
        }

        // === presets card ====================================================

        private void BuildPresets() {
            var p = Theme.B(Theme.Current.Window);
            var hint = Theme.Text("Drag onto a layer (timeline or viewer), or double-click to apply to the selection at the playhead.", 11.5, G.Sub);
            hint.TextWrapping = TextWrapping.Wrap;
            hint.Margin = new Thickness(0, 0, 0, 8);
            PresetCard.Body.Children.Add(hint);
            var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };
            // Tiles fill a two-column grid in Presets.All order.
            foreach (var preset in Presets.All) {
                var tile = new Border { BorderBrush = G.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
                    Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(8, 7, 6, 7), Background = p, Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = preset.Description };
                var row = new DockPanel();
                // The chip uses the theme accent at an alpha of 48 out of 255.
                var chip = new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(5), Background = Theme.B(Color.FromArgb(48, Theme.Current.Accent.R, Theme.Current.Accent.G, Theme.Current.Accent.B)), Margin = new Thickness(0, 0, 8, 0) };
                var glyph = G.Sym(preset.Glyph, 12);
                glyph.Foreground = G.Accent;
                glyph.FontWeight = FontWeights.Bold;
                chip.Child = glyph;
                row.Children.Add(chip);
                var label = Theme.Text(preset.Name, 12);
                label.TextTrimming = TextTrimming.CharacterEllipsis;
                row.Children.Add(label);
                tile.Child = row;
                // Preview on hover: the chip does the motion, so the user sees what they are
                // about to apply without committing anything.
                tile.MouseEnter += (s, e) => { tile.BorderBrush = G.Accent; PreviewMotion(chip, preset.Name); };
                tile.MouseLeave += (s, e) => tile.BorderBrush = G.Line;
                // Double-click applies; dragging away starts a drag the timeline or the viewer
                // accepts (a preset needs a layer to land on, unlike an effect).
                var down = new Point();
                bool pressed = false;
                tile.MouseLeftButtonDown += (s, e) => {
                    // A double-click clears the pending press, applies the preset with no layer,
                    // and marks the event handled.
                    if (e.ClickCount == 2) { pressed = false; if (ApplyPreset != null) ApplyPreset(preset.Name, null); e.Handled = true; return; }
                    down = e.GetPosition(tile); pressed = true; };
                tile.MouseMove += (s, e) => {
                    // If the button is released outside the tile, the next move without the button
                    // pressed cancels the press.
                    if (!pressed || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) { pressed = false; return; }
                    // Dragging starts only after 5 pixels of movement. A move of 3 pixels right
                    // and 3 down measures about 4.24 and does not start a drag.
                    if ((e.GetPosition(tile) - down).Length < 5) return;
                    pressed = false;
                    // The preset travels by name under the "DratazoPreset" format, which drop
                    // targets must read.
                    DragDrop.DoDragDrop(tile, new DataObject("DratazoPreset", preset.Name), DragDropEffects.Copy); };
                // Releasing the button ends the press, so a plain click never starts a drag.
                tile.MouseLeftButtonUp += (s, e) => pressed = false;
                grid.Children.Add(tile);
            }
            PresetCard.Body.Children.Add(grid);
        }

        /// <summary>Plays the preset's motion on its chip so hovering the tile shows what it does.</summary>
        private static void PreviewMotion(Border chip, string name) {
            // A fresh set of transforms each time, so a re-hover re-plays from rest.
            var move = new System.Windows.Media.TranslateTransform();
            var scale = new System.Windows.Media.ScaleTransform(1, 1);
            var spin = new System.Windows.Media.RotateTransform(0);
            var g = new System.Windows.Media.TransformGroup();
            // Scale, then rotation, then translation, all around the glyph's centre, so the offset
            // is not itself scaled or rotated.
            g.Children.Add(scale); g.Children.Add(spin); g.Children.Add(move);
            var glyph = chip.Child;
            glyph.RenderTransform = g; glyph.RenderTransformOrigin = new Point(0.5, 0.5);
            // This helper makes a from-to animation over the given milliseconds with the shared
            // easing.
            Func<double, double, double, System.Windows.Media.Animation.DoubleAnimation> tween = (from, to, ms) =>
                new System.Windows.Media.Animation.DoubleAnimation(from, to, System.TimeSpan.FromMilliseconds(ms)) { EasingFunction = Dratazo.Common.Anim.Ease };
            // Names are matched literally against the preset names. Any unmatched name falls back
            // to a plain fade-in.
            switch (name) {
            case "Fade up":  move.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, tween(8, 0, 420)); glyph.BeginAnimation(UIElement.OpacityProperty, tween(0, 1, 380)); break;
            case "Pop in":
            case "Bounce scale": {
                var ky = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames();
                ky.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(0, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.Zero)));
                // The scale runs 0 → 1.25 at 220 ms → (0.85 at 360 ms, for Bounce scale only) → 1
                // at 480 ms.
                ky.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(1.25, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(220)), Dratazo.Common.Anim.Ease));
                if (name == "Bounce scale") ky.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(0.85, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(360)), Dratazo.Common.Anim.Ease));
                ky.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(1, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(480)), Dratazo.Common.Anim.Ease));
                scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, ky);
                scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, ky);
                break; }
            case "Slide from left": move.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, tween(-14, 0, 420)); glyph.BeginAnimation(UIElement.OpacityProperty, tween(0, 1, 300)); break;
            case "Spin in":
                spin.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, tween(-180, 0, 520));
                scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, tween(0, 1, 520)); scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, tween(0, 1, 520));
                break;
            case "Wiggle": {
                var kx = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames();
                var xs = new[] { 0.0, 3, -3, 2, -2, 0 };
                // Keyframes fall every 70 ms, from 0 to 350 ms. No easing is given, so the
                // movement between them is linear.
                for (int i = 0; i < xs.Length; i++) kx.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(xs[i], System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(i * 70))));
                move.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, kx);
                break; }
            // The fade runs 1 to 0 over 400 ms and then back, 800 ms in all, so the glyph ends
            // visible.
            case "Fade out": glyph.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(1, 0, System.TimeSpan.FromMilliseconds(400)) { AutoReverse = true }); break;
            default: glyph.BeginAnimation(UIElement.OpacityProperty, tween(0, 1, 500)); break;
            }
        }

        /// <summary>
        /// This timer is shared across all text boxes. It is created by BuildText and stopped by
        /// its own Tick handler.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _textTimer;

        // === project card ====================================================

        private void BuildProject() {
            ProjectCard.Body.Children.Clear();
            ProjectCard.HeadRight.Children.Clear();
            // Both header buttons hand off to host actions. This panel does not create
            // compositions or import images itself.
            var addComp = G.Icon("\uE710", "New composition", 12, () => { if (NewComp != null) NewComp(); });
            ProjectCard.HeadRight.Children.Add(addComp);
            var addImg = G.Icon("\uEB9F", "Import image as a layer", 12, () => { if (ImportImage != null) ImportImage(); });
            ProjectCard.HeadRight.Children.Add(addImg);
            var p = Theme.Current;
            var cur = _ed.Comp;
            foreach (var c in _ed.Project.Comps) {
                var row = new Border { CornerRadius = new CornerRadius(5), Padding = new Thickness(8, 5, 4, 5), Margin = new Thickness(0, 0, 0, 2), Cursor = System.Windows.Input.Cursors.Hand,
                    Background = c == cur ? Theme.B(Color.FromArgb(38, p.Accent.R, p.Accent.G, p.Accent.B)) : Brushes.Transparent };
                var head = new DockPanel();
                var ic = Theme.Icon("\uE81E", 13);
                ic.Margin = new Thickness(0, 0, 8, 0);
                ic.Foreground = c == cur ? G.Accent : G.Sub;
                head.Children.Add(ic);
                var right = new StackPanel { Orientation = Orientation.Horizontal };
                var nest = G.Icon("\uE710", "Add to the open composition as a layer", 10, () => {
                    // Nesting is checked for cycles first. The button is also disabled on the
                    // current composition's own row.
                    if (_ed.Project.WouldCycle(_ed.Comp, c)) { Dialogs.Info(Window.GetWindow(this), "Dratazo Motion", "A composition can't be placed inside itself."); return; }
                    _ed.NestComp(c); });
                nest.IsEnabled = c != cur;
                right.Children.Add(nest);
                var more = G.Icon("\uE712", "More", 10, null);
                more.Click += (s, e) => Dratazo.Common.Menus.Show(more,
                    Dratazo.Common.Menus.Item("\uE8E5", "Open", () => _ed.OpenComp(c)),
                    Dratazo.Common.Menus.Item("\uE8C8", "Duplicate", () => DuplicateComp(c)),
                    Dratazo.Common.Menus.Item("\uE74D", "Delete", () => DeleteComp(c)));
                right.Children.Add(more);
                DockPanel.SetDock(right, Dock.Right);
                head.Children.Add(right);
                var txt = new StackPanel();
                var name = Theme.Text(c.Name, 12.5);
                name.TextTrimming = TextTrimming.CharacterEllipsis;
                txt.Children.Add(name);
                // The summary uses two decimals for fps and duration. For example, 23.976 fps
                // shows as "23.98", and "alpha" is added when the composition is transparent.
                txt.Children.Add(Theme.Text(c.Width + "×" + c.Height + "  ·  " + c.Fps.ToString("0.##", Fmt.C) + " fps  ·  " + Fmt.Num(Math.Round(c.Duration, 2)) + " s" + (c.Transparent ? "  ·  alpha" : ""), 10.5, G.Sub));
                head.Children.Add(txt);
                row.Child = head;
                // Click opens; dragging onto the timeline nests it as a layer.
                var down = new Point();
                bool pressed = false;
                row.MouseLeftButtonDown += (s, e) => { down = e.GetPosition(row); pressed = true; };
                row.MouseMove += (s, e) => {
                    if (!pressed || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) { pressed = false; return; }
                    if ((e.GetPosition(row) - down).Length < 5) return;
                    pressed = false;
                    // The comp travels by id under the "DratazoComp" format.
                    DragDrop.DoDragDrop(row, new DataObject("DratazoComp", c.Id), DragDropEffects.Copy); };
                // A release that was not turned into a drag opens the composition, unless it is
                // already the open one. Starting a drag clears pressed, so a drag never also
                // opens.
                row.MouseLeftButtonUp += (s, e) => { if (pressed) { pressed = false; if (c != _ed.Comp) _ed.OpenComp(c); } };
                row.ToolTip = "Click to open · drag into the timeline to nest";
                ProjectCard.Body.Children.Add(row);
            }
            // Only the number of assets is shown, with a plural for any count other than 1.
            int imgs = _ed.Project.Assets.Count;
            if (imgs > 0) {
                var gal = Theme.Text(imgs + " image" + (imgs == 1 ? "" : "s") + " in the project", 11.5, G.Sub);
                gal.Margin = new Thickness(8, 6, 0, 0);
                ProjectCard.Body.Children.Add(gal);
            }
        }

        private void DuplicateComp(Composition c) {
            // The copy gets a unique name based on "<name> copy" and the source's size, rate and
            // duration.
            var copy = Composition.Create(_ed.Project.UniqueCompName(c.Name + " copy"), c.Width, c.Height, c.Fps, c.Duration);
            copy.Background = c.Background; copy.Transparent = c.Transparent; copy.WorkStart = c.WorkStart; copy.WorkEnd = c.WorkEnd;
            var map = new Dictionary<string, string>();
            // The first pass clones each layer and maps its old id to the new one.
            foreach (var l in c.Layers) { var nl = l.Clone(true); map[l.Id] = nl.Id; copy.Layers.Add(nl); }
            // The second pass needs the complete map, because a child can come before its parent
            // in Layers. Parents not found in the map are left as they are.
            foreach (var l in copy.Layers) if (l.ParentId != null && map.ContainsKey(l.ParentId)) l.ParentId = map[l.ParentId];
            _ed.Project.Comps.Add(copy);
            _ed.Commit("Duplicate composition");
        }

        private void DeleteComp(Composition c) {
            // The last composition cannot be deleted.
            if (_ed.Project.Comps.Count <= 1) { Dialogs.Info(Window.GetWindow(this), "Dratazo Motion", "A project needs at least one composition."); return; }
            int nested = 0;
            // Counts precomp layers pointing at c in every composition, including c itself.
            foreach (var other in _ed.Project.Comps) foreach (var l in other.Layers) if (l.Kind == LayerKind.Precomp && l.CompId == c.Id) nested++;
            var msg = "Delete the composition “" + c.Name + "”?" + (nested > 0 ? "\n\nIt is nested " + nested + " time" + (nested == 1 ? "" : "s") + "; those layers will be removed too." : "") + "\n\nYou can undo this with Ctrl+Z.";
            if (System.Windows.MessageBox.Show(Window.GetWindow(this), msg, "Dratazo Motion", System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.OK) return;
            // Nested references are removed before the composition itself, so no layer is left
            // pointing at a deleted id.
            foreach (var other in _ed.Project.Comps) other.Layers.RemoveAll(l => l.Kind == LayerKind.Precomp && l.CompId == c.Id);
            _ed.Project.Comps.Remove(c);
            _ed.OpenComps.Remove(c.Id);
            // Comps[0] exists here because there were at least two compositions before the
            // removal.
            if (_ed.Project.ActiveCompId == c.Id) _ed.Project.ActiveCompId = _ed.Project.Comps[0].Id;
            // If nothing is left open, the active composition is reopened.
            if (_ed.OpenComps.Count == 0) _ed.OpenComps.Add(_ed.Project.ActiveCompId);
            // The selection is cleared, and the whole deletion is recorded under a single commit.
            _ed.Selected.Clear();
            _ed.Commit("Delete composition");
        }
    }
}
