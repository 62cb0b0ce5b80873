/*
 * Edits one frame's story in a floating panel built around a WPF RichTextBox. Opening converts the
 * story's paragraphs and runs into a FlowDocument, and each paragraph's style name is kept in
 * Paragraph.Tag. Each edit marks the panel dirty and signals the window with BeginChange. A short
 * debounce timer then converts the FlowDocument back and replaces the story's paragraphs. During
 * that conversion, character styles are inferred from run formatting by comparing it with the
 * document's character styles. The shared _loading flag silences the change handlers while the
 * code itself rebuilds the editor or the toolbar. Close flushes pending text and calls EndChange
 * only if an edit happened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Dratazo.Common;

namespace Dratazo.Layout
{
    /* ================================================================ story editor */
    public class StoryEditor : Border
    {
        /// <summary>
        /// Owning window; it supplies the document, the layout, the canvas and the BeginChange,
        /// EndChange and StoryLive hooks used throughout.
        /// </summary>
        private readonly LayoutWindow W;
        private LayDoc Doc { get { return W.Doc; } }
        /// <summary>
        /// Frame whose story is being edited; null means the editor is closed, which is what IsOpen
        /// reports.
        /// </summary>
        public Item Frame;
        public bool IsOpen { get { return Frame != null; } }

        private readonly RichTextBox _rtb = new RichTextBox();
        private readonly ComboBox _style = new ComboBox();
        private readonly WrapPanel _charBar = new WrapPanel();
        /// <summary>
        /// Restarted on every text change, so Push runs once typing has paused for 140 ms rather
        /// than on every keystroke.
        /// </summary>
        private readonly DispatcherTimer _debounce =
            new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(140) };
        private readonly TextBlock _info, _title;
        /// <summary>
        /// _loading is set while the code fills the editor or toolbar itself, so the handlers
        /// ignore those changes; _dirty records whether any edit happened since Open and decides
        /// whether Close ends the window's change.
        /// </summary>
        private bool _loading, _dirty;

        public StoryEditor(LayoutWindow w)
        {
            W = w;
            var th = Theme.Current;
            Width = 430; MaxHeight = 560;
            HorizontalAlignment = HorizontalAlignment.Right;
            VerticalAlignment = VerticalAlignment.Top;
            Margin = new Thickness(0, 30, 22, 22);
            Background = Theme.B(th.Panel);
            BorderBrush = Theme.B(th.Border); BorderThickness = new Thickness(1); CornerRadius = new CornerRadius(10);
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 28, ShadowDepth = 6, Opacity = 0.35 };
            // Starts hidden; Open makes it visible and Close fades it out.
            Visibility = Visibility.Collapsed;

            var root = new DockPanel();
            var head = new DockPanel { Margin = new Thickness(16, 12, 10, 6) };
            var done = new Button { Content = "Done", Padding = new Thickness(14, 4, 14, 4) };
            done.Style = (Style)Application.Current.FindResource("AccentButton");
            done.ToolTip = "Close the story editor (Esc)";
            done.Click += (_, __) => Close();
            DockPanel.SetDock(done, Dock.Right);
            head.Children.Add(done);
            var tbits = new StackPanel();
            _title = Theme.Heading("Story", 19);
            tbits.Children.Add(_title);
            _info = Theme.Text("", 11.5, Theme.B(th.SubText));
            _info.Margin = new Thickness(0, 2, 0, 0);
            tbits.Children.Add(_info);
            head.Children.Add(tbits);
            DockPanel.SetDock(head, Dock.Top);
            root.Children.Add(head);

            var bar = new DockPanel { Margin = new Thickness(14, 2, 14, 8) };
            _style.Width = 150; _style.ToolTip = "Paragraph style";
            // The _loading check stops SyncToolbar's own update of the combo from reapplying a
            // style to the selection.
            _style.SelectionChanged += (_, __) => { if (!_loading && _style.SelectedItem != null) ApplyParaStyle((string)_style.SelectedItem); };
            DockPanel.SetDock(_style, Dock.Left);
            bar.Children.Add(_style);
            _charBar.Margin = new Thickness(8, 0, 0, 0);
            bar.Children.Add(_charBar);
            DockPanel.SetDock(bar, Dock.Top);
            root.Children.Add(bar);

            // docked at the bottom BEFORE the (fill-the-rest) editor below,
            // otherwise the editor swallows the whole panel and the button
            // disappears off the bottom edge.
            var derive = new Button { Content = "Fill with placeholder text", Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(14, 0, 14, 12), HorizontalAlignment = HorizontalAlignment.Left, Foreground = Theme.B(th.SubText) };
            derive.Click += (_, __) => FillPlaceholder();
            DockPanel.SetDock(derive, Dock.Bottom);
            root.Children.Add(derive);

            _rtb.Margin = new Thickness(14, 0, 14, 10);
            _rtb.MinHeight = 220;
            _rtb.Padding = new Thickness(10);
            // Word-processor page: black text on white.
            _rtb.Background = Brushes.White;
            _rtb.Foreground = Brushes.Black;
            _rtb.BorderBrush = Theme.B(th.Border);
            _rtb.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            _rtb.AcceptsTab = true;
            _rtb.SpellCheck.IsEnabled = true;
            // Loads set _loading and are skipped; a real edit marks dirty, tells the window a
            // change has begun and restarts the debounce so Push follows the pause.
            _rtb.TextChanged += (_, __) => { if (_loading) return; _dirty = true; W.BeginChange(); _debounce.Stop(); _debounce.Start(); };
            _rtb.SelectionChanged += (_, __) => { if (!_loading) SyncToolbar(); };
            _rtb.PreviewKeyDown += OnKey;
            // Pasted content goes through OnPaste, which reduces it to plain text or cancels it.
            DataObject.AddPastingHandler(_rtb, OnPaste);
            root.Children.Add(_rtb);
            Child = root;
            // Stopping the timer first makes each pause produce exactly one Push.
            _debounce.Tick += (_, __) => { _debounce.Stop(); Push(); };
        }

        /* ---------------- doc ↔ flow document ---------------- */

        private static Color Shown(Color c)
        {
            // Perceived luminance from weighted RGB; above 0.82 the colour is replaced by a dark
            // one so text stays readable on the white page. For example, white gives 1.0 and
            // becomes dark, while a mid grey of 128 gives about 0.50 and is kept.
            double l = (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255.0;
            return l > 0.82 ? Color.FromRgb(48, 44, 36) : c;
        }
        private Brush ShownBrush(string cref, Color fallback) { return new SolidColorBrush(Shown(Doc.ColorOr(cref, fallback))); }

        private void StyleParagraph(Paragraph para, ParaStyle ps)
        {
            // The style name travels in Tag; FromFlow, SyncToolbar and ApplyParaStyle read it
            // back.
            para.Tag = ps.Name;
            para.FontFamily = new FontFamily(ps.Font);
            // The converted size is clamped to 10..26, so large display styles and tiny captions
            // both stay editable in the panel.
            para.FontSize = Math.Max(10, Math.Min(26, TextEngine.Pt(ps.Size)));
            para.FontWeight = ps.Bold ? FontWeights.Bold : FontWeights.Normal;
            para.FontStyle = ps.Italic ? FontStyles.Italic : FontStyles.Normal;
            para.Foreground = ShownBrush(ps.Color, Colors.Black);
            // Justified styles are shown left-aligned in the editor; every other alignment passes
            // through unchanged.
            para.TextAlignment = ps.Align == TextAlignment.Justify ? TextAlignment.Left : ps.Align;
            // Spacing before and after is capped at 10 and 8, so the panel keeps its text compact.
            para.Margin = new Thickness(0, Math.Min(10, TextEngine.Pt(ps.SpaceBefore)), 0, Math.Min(8, TextEngine.Pt(ps.SpaceAfter)));
            // NaN restores automatic line height.
            para.LineHeight = double.NaN;
        }

        private void StyleRun(Inline r, ParaStyle ps, string cstyles)
        {
            bool bold, italic, underline; Color color;
            // Combines the paragraph style with the run's character styles into its effective
            // bold, italic, underline and colour.
            TextEngine.Resolve(Doc, ps, cstyles, out bold, out italic, out underline, out color);
            // Only values that differ from the paragraph are set locally; everything else is
            // inherited. CharStylesOf depends on this when it compares a run against its
            // paragraph.
            if (bold != ps.Bold) r.FontWeight = bold ? FontWeights.Bold : FontWeights.Normal;
            if (italic != ps.Italic) r.FontStyle = italic ? FontStyles.Italic : FontStyles.Normal;
            if (underline) r.TextDecorations = TextDecorations.Underline;
            Color baseC = Doc.ColorOr(ps.Color, Colors.Black);
            // The comparison uses the stored colour; only the value actually set passes through
            // Shown.
            if (color != baseC) r.Foreground = new SolidColorBrush(Shown(color));
        }

        private FlowDocument ToFlow(Story s)
        {
            var fd = new FlowDocument();
            fd.PagePadding = new Thickness(0);
            // Default for the whole document; each paragraph overrides it in StyleParagraph.
            fd.FontFamily = new FontFamily("Georgia");
            foreach (var para in s.Paras)
            {
                ParaStyle ps = Doc.PStyle(para.Style);
                Paragraph p = new Paragraph();
                StyleParagraph(p, ps);
                foreach (Run run in para.Runs)
                {
                    // U+2028 (line separator) shows as a manual line break
                    string[] chunks = run.Text.Split('\u2028');
                    for (int i = 0; i < chunks.Length; i++)
                    {
                        if (i > 0) p.Inlines.Add(new LineBreak());
                        if (chunks[i].Length == 0) continue;
                        Inline r = new System.Windows.Documents.Run(chunks[i]);
                        StyleRun(r, ps, run.CStyle);
                        p.Inlines.Add(r);
                    }
                }
                fd.Blocks.Add(p);
            }
            // An empty story still gets one Body paragraph, so the caret has somewhere to go.
            if (fd.Blocks.Count == 0)
            {
                Paragraph p = new Paragraph();
                StyleParagraph(p, Doc.PStyle("Body"));
                fd.Blocks.Add(p);
            }
            return fd;
        }

        private List<Para> FromFlow(FlowDocument fd)
        {
            List<Para> res = new List<Para>();
            // A paragraph without a string Tag takes the style of the paragraph before it; the
            // first one falls back to Body.
            string prevStyle = "Body";
            foreach (Block bl in fd.Blocks) CollectBlock(bl, res, ref prevStyle);
            // The story always comes back with at least one paragraph.
            if (res.Count == 0) res.Add(new Para("Body", ""));
            return res;
        }

        private void CollectBlock(Block bl, List<Para> res, ref string prevStyle)
        {
            Paragraph p = bl as Paragraph;
            if (p != null)
            {
                string sname = p.Tag as string ?? prevStyle;
                ParaStyle ps = Doc.PStyle(sname);
                Para sp = new Para { Style = ps.Name };
                foreach (Inline il in p.Inlines) CollectInline(il, ps, sp);
                // An empty paragraph keeps a single empty run, so the story still has a run to
                // hold its style.
                if (sp.Runs.Count == 0) sp.Runs.Add(new Run("", null));
                res.Add(sp);
                prevStyle = ps.Name;
                return;
            }
            // Lists and Sections, for example from typed or pasted structure, are flattened into
            // plain paragraphs in document order.
            List lst = bl as List;
            if (lst != null)
            {
                foreach (ListItem li in lst.ListItems)
                    foreach (Block b2 in li.Blocks) CollectBlock(b2, res, ref prevStyle);
                return;
            }
            Section sec = bl as Section;
            if (sec != null)
                foreach (Block b2 in sec.Blocks) CollectBlock(b2, res, ref prevStyle);
        }

        private void CollectInline(Inline il, ParaStyle ps, Para p)
        {
            // The inverse of ToFlow: a LineBreak becomes U+2028 with no character style, which
            // Append merges only with an unstyled run before it.
            if (il is LineBreak) { Append(p, "\u2028", null); return; }
            System.Windows.Documents.Run r = il as System.Windows.Documents.Run;
            // Empty runs are dropped. CR is removed and LF becomes U+2028, so a CRLF inside run
            // text becomes one line separator.
            if (r != null) { if (r.Text.Length == 0) return; Append(p, r.Text.Replace("\r", "").Replace("\n", "\u2028"), CharStylesOf(r, ps)); return; }
            Span sp = il as Span;
            // Span children are visited recursively; their own formatting is read from the child
            // runs' effective values in CharStylesOf.
            if (sp != null) foreach (Inline c in sp.Inlines) CollectInline(c, ps, p);
        }

        private static void Append(Para p, string text, string cs)
        {
            // Adjacent text with the same style list is merged. For example, "He" then "llo" both
            // styled "Bold" become one run "Hello".
            if (p.Runs.Count > 0 && p.Runs[p.Runs.Count - 1].CStyle == cs)
                p.Runs[p.Runs.Count - 1].Text += text;
            else p.Runs.Add(new Run(text, cs));
        }

        /// <summary>Which character styles a formatted run corresponds to.</summary>
        private string CharStylesOf(TextElement r, ParaStyle ps)
        {
            List<string> names = new List<string>(2);
            // Weights of 600 and above, semibold and heavier, count as bold.
            bool bold = r.FontWeight.ToOpenTypeWeight() >= 600;
            bool italic = r.FontStyle != FontStyles.Normal;
            SolidColorBrush br = r.Foreground as SolidColorBrush;
            // A non-solid brush is treated as black.
            Color col = br != null ? br.Color : Colors.Black;
            // The paragraph colour is passed through Shown so it matches what the editor actually
            // displays.
            Color paraCol = Shown(Doc.ColorOr(ps.Color, Colors.Black));
            bool under = false;
            System.Windows.Documents.Run run = r as System.Windows.Documents.Run;
            if (run != null && run.TextDecorations != null && run.TextDecorations.Count > 0) under = true;
            // Underline can also come from an enclosing Span, so the parent chain is walked until
            // underline is found or a non-Span is reached.
            DependencyObject cur = r.Parent;
            while (cur != null && !under && cur is Span)
            {
                Span sp = (Span)cur;
                if (sp.TextDecorations != null && sp.TextDecorations.Count > 0) under = true;
                cur = sp.Parent;
            }
            CharStyle coloured = null;
            // A run whose colour differs from its paragraph is matched to the first coloured
            // character style with the same displayed colour.
            if (!Same(col, paraCol))
                foreach (CharStyle cs in Doc.CharStyles)
                    if (!string.IsNullOrEmpty(cs.Color) && Same(Shown(Doc.ColorOr(cs.Color, Colors.Black)), col)) { coloured = cs; break; }
            if (coloured != null) names.Add(coloured.Name);
            // Bold only counts when it differs from the paragraph style and isn't already supplied
            // by the matched colour style. For example, bold text in a bold heading adds nothing.
            bool wantB = bold != ps.Bold && bold && !(coloured != null && coloured.Bold);
            bool wantI = italic != ps.Italic && italic && !(coloured != null && coloured.Italic);
            // Picks the first style that is bold only: not italic and without a colour.
            if (wantB)
                foreach (CharStyle cs in Doc.CharStyles)
                    if (cs.Bold && !cs.Italic && string.IsNullOrEmpty(cs.Color)) { names.Add(cs.Name); break; }
            if (wantI)
                foreach (CharStyle cs in Doc.CharStyles)
                    if (cs.Italic && !cs.Bold && string.IsNullOrEmpty(cs.Color)) { names.Add(cs.Name); break; }
            // Takes the first underline style and skips it if it is already in the list.
            if (under)
                foreach (CharStyle cs in Doc.CharStyles)
                    if (cs.Underline) { if (!names.Contains(cs.Name)) names.Add(cs.Name); break; }
            // Names are joined with '|'; plain text returns null, matching runs with no character
            // style.
            return names.Count == 0 ? null : string.Join("|", names.ToArray());
        }

        private static bool Same(Color a, Color b)
        {
            // Colours count as the same when the summed channel difference is below 6. For
            // example, (200,10,10) and (202,12,11) differ by 5 and match.
            return Math.Abs(a.R - b.R) + Math.Abs(a.G - b.G) + Math.Abs(a.B - b.B) < 6;
        }

        /* ---------------- open / close / push ---------------- */

        public void Open(Item frame)
        {
            // Closing first pushes the previous frame's text before switching.
            if (IsOpen) Close();
            Story s = Doc.GetStory(frame.StoryId);
            // A frame without a story gets a new empty Body story, so editing always has a target.
            if (s == null) s = Doc.NewStory(frame, "Body", "");
            Frame = frame;
            // Everything up to the document assignment runs under _loading, so filling the combo
            // and the editor triggers no style application or Push.
            _loading = true;
            _style.Items.Clear();
            foreach (ParaStyle p in Doc.ParaStyles) _style.Items.Add(p.Name);
            BuildCharBar();
            _rtb.Document = ToFlow(s);
            _loading = false;
            _dirty = false;
            UpdateInfo();
            Visibility = Visibility.Visible;
            Anim.PopIn(this, 200, 0);
            // The caret is placed at the end of the story.
            _rtb.Focus(); _rtb.CaretPosition = _rtb.Document.ContentEnd;
            SyncToolbar();
        }

        public void Close()
        {
            if (!IsOpen) return;
            // The pending debounce is cancelled and Push runs immediately, so the last keystrokes
            // reach the story; Push needs Frame, so it runs before Frame is cleared.
            _debounce.Stop();
            Push();
            Frame = null;
            // EndChange is called only when an edit occurred since Open, matching the BeginChange
            // calls made by edits.
            if (_dirty) W.EndChange(true);
            _dirty = false;
            // The fade callback rechecks IsOpen because Open may run again within the 140 ms fade;
            // hiding then would hide the reopened editor.
            Anim.FadeOut(this, 140, () => { if (!IsOpen) Visibility = Visibility.Collapsed; });
            W.Canvas.Board.Focus();
        }

        /// <summary>External edit (e.g. from a doc script): refresh if open.</summary>
        public void Reload()
        {
            if (!IsOpen) return;
            Item fr = Doc.FindItem(Frame.Id);
            // When the frame no longer exists, the editor hides itself without pushing or ending a
            // change.
            if (fr == null) { Frame = null; Visibility = Visibility.Collapsed; return; }
            Frame = fr;
            // The editor is refilled from the story under _loading, so the reload isn't pushed
            // back or counted as an edit.
            _loading = true;
            _rtb.Document = ToFlow(Doc.GetStory(fr.StoryId));
            _loading = false;
            UpdateInfo();
        }

        public void Push()
        {
            // Push does nothing while closed or while the code is loading.
            if (!IsOpen || _loading) return;
            Story s = Doc.GetStory(Frame.StoryId);
            if (s == null) return;
            List<Para> ps = FromFlow(_rtb.Document);
            // The paragraph list is replaced in place, so the same Story object now holds the
            // edited text.
            s.Paras.Clear();
            s.Paras.AddRange(ps);
            W.StoryLive();
            UpdateInfo();
        }

        private void UpdateInfo()
        {
            if (!IsOpen) return;
            Story s = Doc.GetStory(Frame.StoryId);
            if (s == null) return;
            // Layout for the current page, used below for the overset warning.
            StoryLayout sl = W.Lay.LayoutFor(Frame, W.CurrentPage);
            int words = 0;
            foreach (Para p in s.Paras) words += p.Text.Split(new char[] { ' ', '\u2028', '\t' }, StringSplitOptions.RemoveEmptyEntries).Length;
            string info = s.Chain.Count + (s.Chain.Count == 1 ? " frame" : " threaded frames") + "  ·  " + words + " words";
            if (sl != null && sl.Overset) info += "  ·  overset: " + sl.OversetChars + " characters don't fit";
            _info.Text = info;
            // The info line turns red while the story is overset.
            _info.Foreground = sl != null && sl.Overset ? new SolidColorBrush(Color.FromRgb(224, 90, 74)) : Theme.B(Theme.Current.SubText);
            _title.Text = string.IsNullOrEmpty(Frame.Name) ? "Story" : Frame.Name;
        }

        /* ---------------- character styles & paragraph styles ---------------- */

        private void BuildCharBar()
        {
            _charBar.Children.Clear();
            foreach (CharStyle cs in Doc.CharStyles)
            {
                // Captured by the Click handler below.
                CharStyle c = cs;
                var tb = new ToggleButton { Height = 28, MinWidth = 30, Padding = new Thickness(8, 0, 8, 0), Margin = new Thickness(0, 0, 3, 0), Tag = c.Name };
                // The Bold and Italic styles show as "B" and "I"; other styles show their full
                // name.
                TextBlock lab = Theme.Text(c.Name == "Bold" ? "B" : c.Name == "Italic" ? "I" : c.Name, 12.5, null);
                if (c.Bold) lab.FontWeight = FontWeights.Bold;
                if (c.Italic) lab.FontStyle = FontStyles.Italic;
                if (!string.IsNullOrEmpty(c.Color)) lab.Foreground = new SolidColorBrush(Doc.ColorOr(c.Color, Colors.White));
                tb.Content = lab;
                tb.ToolTip = "Character style: " + c.Name + (c.Name == "Bold" ? " (Ctrl+B)" : c.Name == "Italic" ? " (Ctrl+I)" : "");
                // The button's new checked state decides whether the style is applied or removed.
                tb.Click += (_, __) => { ApplyCharStyle(c, tb.IsChecked == true); _rtb.Focus(); };
                _charBar.Children.Add(tb);
            }
        }

        private void SyncToolbar()
        {
            // Setting the combo here would otherwise fire ApplyParaStyle through its
            // SelectionChanged handler.
            _loading = true;
            Paragraph ip = _rtb.Selection.Start.Paragraph;
            string sn = ip != null ? ip.Tag as string : null;
            // A paragraph with no known style clears the combo selection.
            if (sn != null && _style.Items.Contains(sn)) _style.SelectedItem = sn; else _style.SelectedItem = null;
            ParaStyle ps = Doc.PStyle(sn ?? "Body");
            // For a selection with mixed values these return DependencyProperty.UnsetValue rather
            // than a FontWeight or FontStyle, so the checks below leave the button off.
            object wv = _rtb.Selection.GetPropertyValue(System.Windows.Documents.TextElement.FontWeightProperty);
            object stv = _rtb.Selection.GetPropertyValue(System.Windows.Documents.TextElement.FontStyleProperty);
            object brv = _rtb.Selection.GetPropertyValue(System.Windows.Documents.TextElement.ForegroundProperty);
            foreach (UIElement ue in _charBar.Children)
            {
                ToggleButton tb = (ToggleButton)ue;
                CharStyle cs = Doc.CStyle((string)tb.Tag);
                bool on = false;
                if (cs != null)
                {
                    if (!string.IsNullOrEmpty(cs.Color))
                    {
                        // Shown() darkens near-white colours, so compare the
                        // same way the rest of the editor does — otherwise a
                        // white-text selection looks inactive here.
                        SolidColorBrush sb = brv as SolidColorBrush;
                        on = sb != null && Same(sb.Color, Shown(Doc.ColorOr(cs.Color, Colors.Black)));
                    }
                    else if (cs.Bold) on = wv is FontWeight && ((FontWeight)wv).ToOpenTypeWeight() >= 600 && !ps.Bold;
                    else if (cs.Italic) on = stv is FontStyle && (FontStyle)stv != FontStyles.Normal && !ps.Italic;
                    else if (cs.Underline) { TextDecorationCollection ud = _rtb.Selection.GetPropertyValue(Inline.TextDecorationsProperty) as TextDecorationCollection; on = ud != null && ud.Count > 0; }
                }
                tb.IsChecked = on;
            }
            _loading = false;
        }

        public void ApplyParaStyle(string name)
        {
            if (!IsOpen) return;
            ParaStyle ps = Doc.PStyle(name);
            TextPointer selStart = _rtb.Selection.Start, selEnd = _rtb.Selection.End;
            System.Windows.Documents.Paragraph p1 = selStart.Paragraph, p2 = selEnd.Paragraph;
            bool inSel = false;
            // Walks a copy of the top-level blocks from the selection's first paragraph to its
            // last; blocks that aren't Paragraphs are skipped.
            foreach (Block bl in new List<Block>(_rtb.Document.Blocks))
            {
                System.Windows.Documents.Paragraph p = bl as System.Windows.Documents.Paragraph;
                if (p == null) continue;
                if (p == p1) inSel = true;
                if (inSel)
                {
                    // Remember each character style while the old paragraph style is active.
                    List<KeyValuePair<Inline, string>> cs = new List<KeyValuePair<Inline, string>>();
                    // Untagged paragraphs are read as Body.
                    ParaStyle oldPS = Doc.PStyle(p.Tag as string ?? "Body");
                    foreach (Inline il in p.Inlines)
                        cs.Add(new KeyValuePair<Inline, string>(il, il is System.Windows.Documents.Run ? CharStylesOf(il, oldPS) : null));
                    StyleParagraph(p, ps);
                    foreach (KeyValuePair<Inline, string> kv in cs)
                    {
                        // Local formatting is cleared so the new paragraph style shows through;
                        // StyleRun then reapplies only the recorded character styles.
                        kv.Key.ClearValue(TextElement.FontWeightProperty);
                        kv.Key.ClearValue(TextElement.FontStyleProperty);
                        kv.Key.ClearValue(TextElement.ForegroundProperty);
                        kv.Key.ClearValue(TextElement.FontSizeProperty);
                        kv.Key.ClearValue(TextElement.FontFamilyProperty);
                        if (kv.Key is System.Windows.Documents.Run) StyleRun(kv.Key, ps, kv.Value);
                    }
                }
                if (p == p2) break;
            }
            // Restyling counts as an edit and is pushed immediately, without waiting for the
            // debounce.
            _dirty = true; W.BeginChange(); Push();
            SyncToolbar();
        }

        private void ApplyCharStyle(CharStyle cs, bool on)
        {
            TextSelection sel = _rtb.Selection;
            System.Windows.Documents.Paragraph p = sel.Start.Paragraph;
            // The paragraph at the selection start supplies the base style that "off" returns to.
            ParaStyle ps = Doc.PStyle(p != null ? p.Tag as string ?? "Body" : "Body");
            // Turning a colour style off restores the paragraph's displayed colour instead of
            // clearing the value.
            if (!string.IsNullOrEmpty(cs.Color))
                sel.ApplyPropertyValue(TextElement.ForegroundProperty,
                    on ? new SolidColorBrush(Shown(Doc.ColorOr(cs.Color, Colors.Black))) : ShownBrush(ps.Color, Colors.Black));
            if (cs.Bold)
                sel.ApplyPropertyValue(TextElement.FontWeightProperty, on ? FontWeights.Bold : (ps.Bold ? FontWeights.Bold : FontWeights.Normal));
            if (cs.Italic)
                sel.ApplyPropertyValue(TextElement.FontStyleProperty, on ? FontStyles.Italic : (ps.Italic ? FontStyles.Italic : FontStyles.Normal));
            if (cs.Underline)
                sel.ApplyPropertyValue(Inline.TextDecorationsProperty, on ? TextDecorations.Underline : null);
            _dirty = true; W.BeginChange(); Push();
        }

        public void ToggleCharStyle(string name)
        {
            CharStyle cs = Doc.CStyle(name);
            if (cs == null) return;
            foreach (UIElement ue in _charBar.Children)
            {
                ToggleButton tb = (ToggleButton)ue;
                if ((string)tb.Tag != name) continue;
                // Used for keyboard shortcuts: the matching button flips and the style follows its
                // new state.
                bool on = !(tb.IsChecked == true);
                tb.IsChecked = on;
                ApplyCharStyle(cs, on);
            }
            _rtb.Focus();
        }

        /* ---------------- placeholder text ---------------- */

        /// <summary>Adds placeholder paragraphs for as long as they fit, so the
        /// story threads without needing real copy.</summary>
        public void FillPlaceholder()
        {
            // A story whose IsEmpty is true is cleared first, so placeholders replace its empty
            // paragraph.
            W.BeginChange(); _dirty = true;
            Story s = Doc.GetStory(Frame.StoryId);
            if (s.IsEmpty) s.Paras.Clear();
            // Adds up to 40 paragraphs, cycling through the placeholder texts. The paragraph that
            // makes the layout report overset is removed and the loop stops.
            for (int i = 0; i < 40; i++)
            {
                s.Paras.Add(new Para("Body", Ops.Placeholder[i % Ops.Placeholder.Length]));
                Doc.Touch();
                StoryLayout sl = W.Lay.LayoutFor(Frame, W.CurrentPage);
                if (sl != null && sl.Overset) { s.Paras.RemoveAt(s.Paras.Count - 1); Doc.Touch(); break; }
            }
            // If even the first paragraph overflowed, one placeholder is still kept.
            if (s.Paras.Count == 0) s.Paras.Add(new Para("Body", Ops.Placeholder[0]));
            _loading = true;
            // The editor is rebuilt from the story under _loading, since the story was changed
            // directly.
            _rtb.Document = ToFlow(s);
            _loading = false;
            W.StoryLive();
            UpdateInfo();
        }

        /* ---------------- keys / paste ---------------- */

        private void OnKey(object sender, KeyEventArgs e)
        {
            // Esc closes the editor, which also flushes pending text.
            if (e.Key == Key.Escape) { Close(); e.Handled = true; return; }
            if (e.Key == Key.Return && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
            {
                // "Next style": after Return, continue in the style
                // designated by the paragraph being left (heading → body).
                System.Windows.Documents.Paragraph cur = _rtb.CaretPosition.Paragraph;
                string sname = cur != null ? cur.Tag as string : null;
                // Counts as the end when at most one position remains before the paragraph's
                // content end.
                bool atEnd = cur != null && _rtb.CaretPosition.GetOffsetToPosition(cur.ContentEnd) <= 1;
                if (sname != null && atEnd)
                {
                    ParaStyle ps = Doc.PStyle(sname);
                    if (!string.IsNullOrEmpty(ps.Next) && ps.Next != sname)
                        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
                        {
                            System.Windows.Documents.Paragraph np = _rtb.CaretPosition.Paragraph;
                            if (np != null && np != cur && new TextRange(np.ContentStart, np.ContentEnd).Text.Length == 0)
                            { StyleParagraph(np, Doc.PStyle(ps.Next)); SyncToolbar(); }
                        }));
                }
            }
            if (e.Key == Key.Return && (Keyboard.Modifiers & ModifierKeys.Shift) != 0)
            {
                // Shift+Return inserts a LineBreak, which FromFlow stores as U+2028.
                _rtb.CaretPosition.InsertLineBreak();
                // Moves the caret past the inserted break, staying put if there is no next
                // position.
                _rtb.CaretPosition = _rtb.CaretPosition.GetNextInsertionPosition(LogicalDirection.Forward) ?? _rtb.CaretPosition;
                e.Handled = true;
            }
        }

        private void OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            // Only the plain Unicode text of the clipboard is passed on, so pasted formatting
            // never enters the story. Content without text is refused.
            if (e.DataObject.GetDataPresent(DataFormats.UnicodeText))
            {
                string t = (string)e.DataObject.GetData(DataFormats.UnicodeText);
                DataObject d2 = new DataObject();
                d2.SetData(DataFormats.UnicodeText, t);
                e.DataObject = d2;
            }
            else e.CancelCommand();
        }

        /* ---------------- external: doc scripts ---------------- */

        /// <summary>Replaces the story with plain text.</summary>
        public void SetText(string text)
        {
            // A temporary story built from the text is converted for display, then Push writes its
            // paragraphs into the frame's real story.
            _rtb.Document = ToFlow(Story.FromText("tmp", "Body", text));
            _dirty = true; W.BeginChange(); Push();
        }
    }
}
