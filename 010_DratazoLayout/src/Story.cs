using System;
using System.Collections.Generic;
using System.Text;

namespace Dratazo.Layout
{
    /// <summary>A run is plain text with an optional character style name (null = the paragraph reads as-is).</summary>
    public class Run
    {
        public string CStyle;        // null = paragraph reads as-is
        public string Text = "";
        public Run() { }
        public Run(string text, string cstyle) { Text = text; CStyle = cstyle; }
    }

    /// <summary>A paragraph is its style plus runs.</summary>
    public class Para
    {
        public string Style = "Body";
        public List<Run> Runs = new List<Run>();
        public Para() { }
        public Para(string style, string text) { Style = style; Runs.Add(new Run(text, null)); }
        public string Text { get { var b = new StringBuilder(); foreach (var r in Runs) b.Append(r.Text); return b.ToString(); } }
    }

    public class Story
    {
        public string Id;
        public List<Para> Paras = new List<Para>();
        /// <summary>Ordered, first = head. Empty or single = unchained story.</summary>
        public List<string> Chain = new List<string>();

        /// <summary>
        /// Counts characters only; the '\n' separators in PlainText are not included.
        /// </summary>
        public int Length { get { int n = 0; foreach (var p in Paras) n += p.Text.Length; return n; } }

        /// <summary>Paragraphs joined by '\n'.</summary>
        public string PlainText
        {
            get
            {
                var b = new StringBuilder();
                for (int i = 0; i < Paras.Count; i++) { if (i > 0) b.Append('\n'); b.Append(Paras[i].Text); }
                return b.ToString();
            }
        }

        /// <summary>
        /// A story of whitespace-only paragraphs, or with no paragraphs, counts as empty.
        /// </summary>
        public bool IsEmpty { get { foreach (var p in Paras) if (p.Text.Trim().Length > 0) return false; return true; } }

        public static Story FromText(string id, string style, string text)
        {
            var s = new Story { Id = id };
            // CRLF is folded to LF first so Windows line breaks don't leave a trailing '\r' in
            // each paragraph.
            var lines = text.Replace("\r\n", "\n").Split('\n');
            foreach (var ln in lines) s.Paras.Add(new Para(style, ln));
            // Split always returns at least one element, so this guard never fires for non-null
            // text; empty text already yields one empty paragraph.
            if (s.Paras.Count == 0) s.Paras.Add(new Para(style, ""));
            return s;
        }

        /// <summary>Paragraphs of the range — whole paragraphs except the two ends, which are trimmed to the offsets, so a run keeps its own style.</summary>
        public List<Para> Slice(int p0, int o0, int p1, int o1)
        {
            var res = new List<Para>();
            for (int p = p0; p <= p1 && p < Paras.Count; p++)
            {
                var pa = Paras[p];
                // Offsets apply only at the end paragraphs; middle paragraphs use 0 to
                // int.MaxValue and so are copied whole.
                int lo = p == p0 ? o0 : 0, hi = p == p1 ? o1 : int.MaxValue;
                var np = new Para { Style = pa.Style };
                int at = 0;
                foreach (var r in pa.Runs)
                {
                    // Clip the run span [at, at+len) to [lo, hi); runs outside the range give b <=
                    // a and are dropped.
                    int a = Math.Max(lo, at), b = Math.Min(hi, at + r.Text.Length);
                    if (b > a) np.Runs.Add(new Run(r.Text.Substring(a - at, b - a), r.CStyle));
                    at += r.Text.Length;
                }
                // A paragraph is added even when no run survives, so a range ending at offset 0
                // still yields an empty paragraph.
                res.Add(np);
            }
            return res;
        }
    }
}
