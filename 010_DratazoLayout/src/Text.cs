/*
 * Flows a story's paragraphs through a chain of text frames using WPF's TextFormatter. BuildSource
 * turns each paragraph's runs into a ParaSource: the joined text, the cumulative end offset of
 * each run, and that run's properties, resolved from the paragraph style and then the character
 * styles. Layout cuts every frame into column regions and formats one line at a time into the
 * horizontal gaps that obstacles leave. It records each line as a PlacedLine and tracks per-frame
 * FrameRanges in a StoryLayout. Text left over when the regions run out is counted as overset, and
 * frames aligned middle or bottom are shifted down at the end. Typefaces and brushes are cached in
 * static dictionaries shared by all calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;

namespace Dratazo.Layout
{
    /// <summary>
    /// X and Y are frame-local, because they come from region coordinates that start at the frame
    /// inset. Start and Length index the paragraph text built by BuildSource, after page-number
    /// substitution and caps, not the raw run text. Length never counts the end-of-paragraph
    /// marker.
    /// </summary>
    public class PlacedLine { public Item Frame; public double X; public double Y; public TextLine Line; public int Para; public int Start, Length; public string Text; }

    /// <summary>
    /// P0 and P1 stay -1 when the frame received no lines. O1 is an exclusive end offset in the
    /// built text of paragraph P1.
    /// </summary>
    public class FrameRange
    {
        public int P0 = -1, P1 = -1;   // ilk ve son paragraf indeksi
        public int O0, O1;             // paragraf içi karakter ofseti
        public int Chars, Lines;
    }

    /// <summary>Bir hikâyenin çerçevelere nasıl oturduğu.</summary>
    public class StoryLayout
    {
        /// <summary>
        /// Lines are in placement order: region by region, so frame by frame and column by column,
        /// and then top to bottom, with left-to-right segments within a row.
        /// </summary>
        public readonly List<PlacedLine> Lines = new List<PlacedLine>();
        /// <summary>
        /// Keyed by Item.Id. Layout creates an entry for every frame it is given, including frames
        /// that end up empty.
        /// </summary>
        public readonly Dictionary<string, FrameRange> Ranges = new Dictionary<string, FrameRange>();
        public bool Overset;             // son çerçeveden sonra metin taştı
        /// <summary>
        /// Counts characters after trimming whitespace, so a remainder that is only whitespace
        /// leaves Overset false and this value zero.
        /// </summary>
        public int OversetChars;
        public int PlacedChars;          // yerleşmiş toplam karakter

        /// <summary>
        /// Scans every placed line and keeps those whose Frame compares equal with ==, in placement
        /// order.
        /// </summary>
        public List<PlacedLine> LinesIn(Item frame)
        {
            var r = new List<PlacedLine>();
            foreach (var l in Lines) if (l.Frame == frame) r.Add(l);
            return r;
        }
        /// <summary>
        /// For a frame that was not part of the layout, returns a new empty range with P0 = -1 and
        /// does not store it.
        /// </summary>
        public FrameRange RangeOf(Item frame)
        {
            FrameRange r;
            if (!Ranges.TryGetValue(frame.Id, out r)) return new FrameRange();
            return r;
        }
    }

    // -------------------------------------------------------------------------

    /// <summary>Tek bir metin parçasının yazı özellikleri (yazı tipi, boyut, renk, alt çizgi).</summary>
    internal class RunProps : TextRunProperties
    {
        readonly Typeface _tf;
        readonly double _size;
        readonly Brush _fg;
        readonly TextDecorationCollection _dec;
        /// <summary>
        /// Underline selects the shared TextDecorations.Underline collection; otherwise the value
        /// is null, meaning no decoration. The hinting size equals the rendering size.
        /// </summary>
        public RunProps(Typeface tf, double size, Brush fg, bool underline)
        {
            _tf = tf; _size = size; _fg = fg;
            _dec = underline ? System.Windows.TextDecorations.Underline : null;
        }
        public override Typeface Typeface { get { return _tf; } }
        public override double FontRenderingEmSize { get { return _size; } }
        public override double FontHintingEmSize { get { return _size; } }
        public override TextDecorationCollection TextDecorations { get { return _dec; } }
        public override Brush ForegroundBrush { get { return _fg; } }
        public override Brush BackgroundBrush { get { return null; } }
        public override CultureInfo CultureInfo { get { return CultureInfo.CurrentUICulture; } }
        public override TextEffectCollection TextEffects { get { return null; } }
    }

    internal class ParaProps : TextParagraphProperties
    {
        readonly TextAlignment _align;
        readonly double _lineHeight;
        readonly double _indent;
        readonly TextRunProperties _def;
        /// <summary>
        /// Layout passes true only for a paragraph's first formatted line, so Indent acts as a
        /// first-line indent.
        /// </summary>
        readonly bool _first;
        public ParaProps(TextAlignment align, double lineHeight, double indent,
                         TextRunProperties def, bool first)
        {
            _align = align; _lineHeight = lineHeight; _indent = indent;
            _def = def; _first = first;
        }
        public override FlowDirection FlowDirection { get { return FlowDirection.LeftToRight; } }
        public override TextAlignment TextAlignment { get { return _align; } }
        /// <summary>
        /// A fixed line pitch: Layout passes the paragraph's lead, and rows advance by at least
        /// that amount.
        /// </summary>
        public override double LineHeight { get { return _lineHeight; } }
        public override bool FirstLineInParagraph { get { return _first; } }
        public override TextRunProperties DefaultTextRunProperties { get { return _def; } }
        public override TextWrapping TextWrapping { get { return TextWrapping.Wrap; } }
        public override TextMarkerProperties TextMarkerProperties { get { return null; } }
        /// <summary>
        /// Text always wraps, and tab stops fall every 48 pixels.
        /// </summary>
        public override double Indent { get { return _first ? _indent : 0; } }
        public override double DefaultIncrementalTab { get { return 48; } }
    }

    /// <summary>Bir paragrafın metin kaynağı: parça sonları ve her parçanın özellikleri.
    /// '\u2028' satır sonu olarak verilir.</summary>
    internal class ParaSource : TextSource
    {
        /// <summary>
        /// The concatenated run text, after substitution and caps.
        /// </summary>
        public string Text;
        /// <summary>
        /// Cumulative exclusive end offsets, kept in parallel with Props. BuildSource always leaves
        /// at least one entry, so Props[i] below always exists.
        /// </summary>
        public readonly List<int> Ends = new List<int>();
        public readonly List<TextRunProperties> Props = new List<TextRunProperties>();

        public override TextRun GetTextRun(int index)
        {
            if (index >= Text.Length) return new TextEndOfParagraph(1);
            if (Text[index] == '\u2028') return new TextEndOfLine(1);
            int i = 0;
            while (i < Ends.Count - 1 && Ends[i] <= index) i++;
            int end = Math.Min(Ends[i], Text.Length);
            int ls = Text.IndexOf('\u2028', index);
            if (ls >= 0 && ls < end) end = ls;
            // Ensures every run advances at least one character.
            if (end <= index) end = index + 1;
            return new TextCharacters(Text, index, end - index, Props[i]);
        }
        public override TextSpan<CultureSpecificCharacterBufferRange>
            GetPrecedingText(int limit)
        {
            // Clamps limit to the range 0 to Text.Length and returns the text from the start of
            // the buffer up to that point.
            int n = Math.Max(0, Math.Min(limit, Text.Length));
            CharacterBufferRange r = n == 0 ? CharacterBufferRange.Empty
                                            : new CharacterBufferRange(Text, 0, n);
            return new TextSpan<CultureSpecificCharacterBufferRange>(n,
                new CultureSpecificCharacterBufferRange(
                    CultureInfo.CurrentUICulture, r));
        }
        /// <summary>
        /// No text effects are used, so source and effect indices are the same.
        /// </summary>
        public override int GetTextEffectCharacterIndexFromTextSourceCharacterIndex(int index)
        { return index; }
    }

    public static class TextEngine
    {
        static TextFormatter _formatter;
        /// <summary>
        /// Created on the first request and then reused by every layout call.
        /// </summary>
        static TextFormatter Formatter
        {
            get
            {
                if (_formatter == null)
                    _formatter = TextFormatter.Create(TextFormattingMode.Ideal);
                return _formatter;
            }
        }

        /// <summary>Tipografik noktadan (72 dpi) ekran pikseline.</summary>
        public static double Pt(double pt) { return pt * 96.0 / 72.0; }

        /// <summary>
        /// Cache key looks like "Arial|True|False" because bool formats as True or False. A
        /// repeated request returns the same Typeface instance.
        /// </summary>
        public static Typeface Face(string family, bool bold, bool italic)
        {
            string key = family + "|" + bold + "|" + italic;
            Typeface tf;
            if (!_faces.TryGetValue(key, out tf))
            {
                tf = new Typeface(new FontFamily(family),
                                  italic ? FontStyles.Italic : FontStyles.Normal,
                                  bold ? FontWeights.Bold : FontWeights.Normal,
                                  FontStretches.Normal);
                _faces[key] = tf;
            }
            return tf;
        }

        static readonly Dictionary<string, Typeface> _faces = new Dictionary<string, Typeface>();
        static readonly Dictionary<Color, Brush> _brushes = new Dictionary<Color, Brush>();

        /// <summary>
        /// Returns one shared, frozen brush per Color; modifying a frozen brush throws, so callers
        /// must not try to change it.
        /// </summary>
        public static Brush BrushOf(Color c)
        {
            Brush b;
            if (!_brushes.TryGetValue(c, out b))
            {
                var sb = new SolidColorBrush(c);
                sb.Freeze();   // iplik emniyeti
                _brushes[c] = b = sb;
            }
            return b;
        }

        /// <summary>Paragrafın kendi stili üzerinde karakter stillerini zincir sırasıyla uygula.</summary>
        public static void Resolve(LayDoc doc, ParaStyle ps, string cstyles,
                                   out bool bold, out bool italic,
                                   out bool underline, out Color color)
        {
            // Underline always starts false because it comes only from character styles.
            bold = ps.Bold; italic = ps.Italic; underline = false;
            color = doc.ColorOr(ps.Color, Colors.Black);
            if (string.IsNullOrEmpty(cstyles)) return;
            // Character styles can turn bold, italic and underline on but never off. For colour,
            // the last listed style that has a non-empty colour wins. Example: "a|b", where a is
            // bold red and b is italic, gives bold, italic and red. Unknown ids are skipped.
            foreach (var id in cstyles.Split('|'))
            {
                var cs = doc.CStyle(id);
                if (cs == null) continue;
                if (cs.Bold) bold = true;
                if (cs.Italic) italic = true;
                if (cs.Underline) underline = true;
                if (!string.IsNullOrEmpty(cs.Color)) color = doc.ColorOr(cs.Color, color);
            }
        }

        /// <summary>{#} geçerli sayfa numarasıyla, {pages} toplam sayfa sayısıyla değiştirilir.</summary>
        public static string Substitute(string s, int pageNumber, int pageCount)
        {
            // Skips both replacements when there is no brace. Example: "Page {#} of {pages}" with
            // 3 and 10 gives "Page 3 of 10". With a page number of 0 or less it gives "Page # of
            // 10".
            if (s.IndexOf('{') < 0) return s;
            return s.Replace("{#}", pageNumber > 0
                                     ? pageNumber.ToString(CultureInfo.InvariantCulture) : "#")
                    .Replace("{pages}", pageCount.ToString(CultureInfo.InvariantCulture));
        }

        static ParaSource BuildSource(LayDoc doc, Para p, ParaStyle ps,
                                      int pageNumber, out TextRunProperties def)
        {
            var src = new ParaSource();
            var sb = new System.Text.StringBuilder();
            // All runs share the paragraph's size; character styles change only the face, colour
            // and underline.
            double size = Pt(ps.Size);
            bool pb, pi, pu; Color pc;
            Resolve(doc, ps, null, out pb, out pi, out pu, out pc);
            // def reflects the paragraph style alone. It serves as the formatter's default
            // properties and as the only run of an empty paragraph.
            def = new RunProps(Face(ps.Font, pb, pi), size, BrushOf(pc), pu);
            foreach (var r in p.Runs)
            {
                // Empty runs are skipped so that no zero-length run gets an end offset.
                if (r.Text.Length == 0) continue;
                // Substitution and caps happen before appending, so every offset, including
                // PlacedLine.Start, refers to the transformed text. Upper-casing one char at a
                // time keeps the length the same.
                string s = Substitute(r.Text, pageNumber, doc.Pages.Count);
                if (ps.Caps)   // CAPS: büyük harfe çevir
                {
                    var chars = s.ToCharArray();
                    for (int i = 0; i < chars.Length; i++)
                        chars[i] = char.ToUpperInvariant(chars[i]);
                    s = new string(chars);
                }
                sb.Append(s);
                bool bold, italic, underline; Color c;
                Resolve(doc, ps, r.CStyle, out bold, out italic, out underline, out c);
                // Recorded after the append, so each entry is the cumulative exclusive end of this
                // run.
                src.Ends.Add(sb.Length);
                src.Props.Add(new RunProps(Face(ps.Font, bold, italic), size,
                                           BrushOf(c), underline));
            }
            // An empty paragraph gets a single sentinel run [0] with def. Its only requested run
            // is then the end of paragraph, which still produces one line.
            if (src.Ends.Count == 0) { src.Ends.Add(0); src.Props.Add(def); }
            src.Text = sb.ToString();
            return src;
        }

        /// <summary>
        /// One column's rectangle in frame-local coordinates.
        /// </summary>
        sealed class Region { public Item Frame; public double X, Y, W, H; }

        /// <summary>Hikâyeyi zincirlenmiş çerçevelerin sütunlarına, engellerin çevresinden akıtarak dizer.</summary>
        public static StoryLayout Layout(LayDoc doc, Story story, List<Item> frames,
                                         Func<Item, int> pageOf,
                                         Func<Item, List<Rect>> obstaclesOf)
        {
            var r = new StoryLayout();
            var regions = new List<Region>();
            var seen = new Dictionary<Item, List<Rect>>();
            foreach (var f in frames)
            {
                r.Ranges[f.Id] = new FrameRange();
                // Example: W = 200, Inset = 10, Columns = 2, Gutter = 12 gives w = 180 and cw =
                // (180 - 12) / 2 = 84, so the regions start at x = 10 and x = 106. A negative
                // inset counts as 0, and Columns below 1 counts as 1.
                double a = Math.Max(0, f.Inset), w = f.W - 2 * a, h = f.H - 2 * a;
                int cols = Math.Max(1, f.Columns);
                double cw = (w - f.Gutter * (cols - 1)) / cols;
                for (int c = 0; c < cols; c++)
                    regions.Add(new Region { Frame = f, X = a + c * (cw + f.Gutter), Y = a,
                                             W = cw, H = h });
                // Obstacles are fetched once per frame and compared directly with region
                // coordinates, so they must be frame-local rectangles.
                seen[f] = obstaclesOf != null ? obstaclesOf(f) : new List<Rect>();
            }

            // Shared cursor across all paragraphs: ri is the current region and y the top of the
            // next row. atColTop suppresses SpaceBefore at the top of a column. stop ends the flow
            // once the regions run out or the guard trips.
            int ri = 0;
            double y = regions.Count > 0 ? regions[0].Y : 0;
            bool atColTop = true;
            bool stop = false;
            string stopText = "";
            int stopPara = -1;

            for (int pi = 0; pi < story.Paras.Count && !stop; pi++)
            {
                var para = story.Paras[pi];
                var ps = doc.PStyle(para.Style);
                // Leading is floored at 0.6. Example: 12 pt with leading 1.25 gives 16 * 1.25 = 20
                // px per line.
                double lead = Pt(ps.Size) * Math.Max(0.6, ps.Leading);
                // The page number comes from the frame where the paragraph starts and is used for
                // the whole paragraph, even if it flows onto another page.
                int page = (ri < regions.Count && pageOf != null)
                           ? pageOf(regions[ri].Frame) : 0;
                TextRunProperties def;
                var src = BuildSource(doc, para, ps, page, out def);
                // Includes the end-of-paragraph marker, so the loop must consume that last
                // character before moving on.
                int total = src.Text.Length + 1;   // +1: paragraf sonu
                int off = 0;
                bool first = true;
                TextLineBreak brk = null;

                if (!atColTop) y += Pt(ps.SpaceBefore);
                // sonrakiyle birlikte tut: paragraf ve sonraki paragrafın ilk iki satırı
                // bu sütuna sığmıyorsa sonraki sütuna geç.
                if (ps.KeepNext && !atColTop && ri < regions.Count - 1 && pi + 1 < story.Paras.Count)
                {
                    var cur = regions[ri];
                    int lines = 0, co2 = 0; TextLineBreak b2 = null;
                    while (co2 < total && lines < 6)
                    {
                        var ln = Formatter.FormatLine(src, co2, Math.Max(1, cur.W),
                            new ParaProps(ps.Align, lead, Pt(ps.Indent), def, lines == 0), b2);
                        if (ln.Length <= 0) break;
                        co2 += ln.Length; b2 = ln.GetTextLineBreak(); lines++;
                    }
                    var nps = doc.PStyle(story.Paras[pi + 1].Style);
                    double need = lines * lead + Pt(ps.SpaceAfter) + Pt(nps.SpaceBefore)
                                  + Pt(nps.Size) * Math.Max(0.6, nps.Leading) * 2;
                    if (y + need > cur.Y + cur.H + 0.01)
                    {
                        ri++;
                        y = regions[ri].Y;
                        atColTop = true;
                    }
                }

                // Caps the line loop at 20000 iterations per paragraph. Reaching that limit is
                // handled the same way as running out of regions.
                int guard = 0;
                while (off < total)
                {
                    if (++guard > 20000 || ri >= regions.Count)
                    {
                        stop = true;
                        stopPara = pi;
                        // Keeps the unplaced rest of this paragraph so the overset count can
                        // include it.
                        stopText = off < src.Text.Length ? src.Text.Substring(off) : "";
                        break;
                    }
                    var reg = regions[ri];
                    double bottom = reg.Y + reg.H;
                    // If a row of height lead does not fit, with a 0.01 tolerance, the code moves
                    // to the next region. When none remain, the next pass sets stop.
                    if (y + lead > bottom + 0.01)
                    {
                        ri++;
                        if (ri < regions.Count) { y = regions[ri].Y; atColTop = true; }
                        continue;
                    }
                    // With no usable gap on this row, y jumps to the bottom of the nearest
                    // blocking obstacle, and always moves down by at least 1 px.
                    var segs = FreeSegments(reg, y, lead, seen[reg.Frame]);
                    if (segs.Count == 0)
                    {
                        double ny = NextClearY(reg, y, lead, seen[reg.Frame]);
                        y = Math.Max(y + 1, ny);
                        continue;
                    }
                    // A row can hold several segments. The text continues left to right across the
                    // gaps, and brk carries the break state from one line into the next. The row
                    // advances by the tallest line, and never by less than lead.
                    double rowH = lead;
                    foreach (var seg in segs)
                    {
                        if (off >= total) break;
                        double w = seg[1] - seg[0];
                        var ppp = new ParaProps(ps.Align, lead, Pt(ps.Indent), def, first);
                        var line = Formatter.FormatLine(src, off, Math.Max(1, w), ppp, brk);
                        int len = line.Length;
                        if (len <= 0) break;
                        // Length is clipped to exclude the end marker. Example: text length 11,
                        // last line at off 6 with len 6 (five chars plus the marker) gives Length
                        // 5.
                        r.Lines.Add(new PlacedLine {
                            Frame = reg.Frame, X = seg[0], Y = y, Line = line,
                            Para = pi, Start = off,
                            Length = Math.Max(0, Math.Min(len, src.Text.Length - off))
                        });
                        r.Lines[r.Lines.Count - 1].Text = r.Lines[r.Lines.Count - 1].Length > 0
                            ? src.Text.Substring(off, r.Lines[r.Lines.Count - 1].Length) : "";
                        var rg = r.Ranges[reg.Frame.Id];
                        if (rg.P0 < 0) { rg.P0 = pi; rg.O0 = off; }
                        rg.P1 = pi;
                        rg.O1 = Math.Min(src.Text.Length, off + len);
                        rg.Lines++;
                        rg.Chars += r.Lines[r.Lines.Count - 1].Length;
                        r.PlacedChars += r.Lines[r.Lines.Count - 1].Length;
                        rowH = Math.Max(rowH, line.Height);
                        brk = line.GetTextLineBreak();
                        off += len;
                        first = false;
                    }
                    y += rowH;
                    atColTop = false;
                }
                if (stop) break;
                // SpaceAfter is added even when the paragraph ended at the bottom of a column; the
                // next paragraph's fit check then handles the overflow.
                y += Pt(ps.SpaceAfter);
            }

            if (stop)
            {
                // Overset counts the trimmed remainder plus the trimmed raw Text of every later
                // paragraph; substitution and caps are not applied to those.
                int chars = stopText.Trim().Length;
                for (int pi = stopPara + 1; pi < story.Paras.Count; pi++)
                    chars += story.Paras[pi].Text.Trim().Length;
                r.Overset = chars > 0;
                r.OversetChars = chars;
            }

            // dikey hizalama — satırlar yerleştirildikten sonra çerçeve içinde kaydırılır
            foreach (var f in frames)
            {
                if (f.VAlign == VAlign.Top) continue;
                var lines = r.LinesIn(f);
                if (lines.Count == 0) continue;
                double minY = double.MaxValue, maxY = double.MinValue;
                foreach (var l in lines)
                { minY = Math.Min(minY, l.Y); maxY = Math.Max(maxY, l.Y + l.Line.Height); }
                double pad = Math.Max(0, f.Inset);
                double space = f.H - pad - maxY;
                if (space <= 0) continue;
                double shift = f.VAlign == VAlign.Middle ? space / 2 : space;
                foreach (var l in lines) l.Y += shift;
            }
            return r;
        }

        /// <summary>
        /// Starts with the region's full width. Each obstacle that overlaps the band [y, y + h)
        /// cuts the segments it crosses into left and right remainders, which keeps the list in
        /// left-to-right order. Example: region 10..210 with an obstacle at 80..120 gives [10, 80]
        /// and [120, 210]. Segments narrower than 24 px are dropped.
        /// </summary>
        static List<double[]> FreeSegments(Region reg, double y, double h,
                                           List<Rect> obstacles)
        {
            var segs = new List<double[]>();
            segs.Add(new[] { reg.X, reg.X + reg.W });
            foreach (var o in obstacles)
            {
                if (o.Bottom <= y || o.Top >= y + h) continue;
                var next = new List<double[]>();
                foreach (var s in segs)
                {
                    if (o.Right <= s[0] || o.Left >= s[1]) { next.Add(s); continue; }
                    if (o.Left > s[0]) next.Add(new[] { s[0], o.Left });
                    if (o.Right < s[1]) next.Add(new[] { o.Right, s[1] });
                }
                segs = next;
            }
            segs.RemoveAll(s => s[1] - s[0] < 24);
            return segs;
        }

        /// <summary>
        /// Returns the smallest bottom among obstacles that overlap both the band and the region's
        /// width. If none qualify it returns y + 1. The caller re-checks the new row, so it can
        /// take several steps to clear stacked obstacles.
        /// </summary>
        static double NextClearY(Region reg, double y, double h, List<Rect> obstacles)
        {
            double best = double.MaxValue;
            foreach (var o in obstacles)
                if (o.Bottom > y && o.Top < y + h && o.Right > reg.X && o.Left < reg.X + reg.W)
                    best = Math.Min(best, o.Bottom);
            return best == double.MaxValue ? y + 1 : best;
        }
    }
}
