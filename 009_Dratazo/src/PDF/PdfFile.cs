/*
 * Parses a PDF held in memory into a table of objects, a flat list of pages and an outline. The
 * constructor first follows the startxref/Prev chain of cross-reference sections, which may be
 * classic tables or xref streams, to map each object number to a byte offset or to a place inside
 * an object stream. It then walks the page tree from the trailer's Root. If either step throws or
 * yields no pages, the tables are cleared and rebuilt by scanning the raw bytes for "N G obj"
 * headers. Objects load lazily through Resolve and GetObject and are cached by number only, with
 * generations ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Dratazo.PDF
{
    /// <summary>
    /// All offsets kept by this class index into Data, the whole file held as one byte array.
    /// </summary>
    public class PdfFile
    {
        public readonly byte[] Data;
        /// <summary>
        /// The newest section's trailer when the xref chain is used; after repair it may instead be
        /// an XRef stream, a parsed "trailer" dict, or a built dict holding only Root.
        /// </summary>
        public PdfDict Trailer;
        public bool IsEncrypted;
        /// <summary>
        /// Set when the xref chain could not be used and Reconstruct built the tables instead.
        /// </summary>
        public bool Repaired;

        // objNum → byte offset of the "N G obj" header, or -1 for free.
        private readonly Dictionary<int, long> _offsets = new Dictionary<int, long>();
        // objNum → (objStmNum, index)
        private readonly Dictionary<int, int[]> _inStream = new Dictionary<int, int[]>();
        /// <summary>
        /// Holds every loaded result, including PdfNull for missing or free objects, so a failed
        /// lookup is not parsed again.
        /// </summary>
        private readonly Dictionary<int, object> _cache = new Dictionary<int, object>();
        /// <summary>
        /// Maps an object stream's number to its parsed members; LoadObjStm stores the map before
        /// parsing, so a stream that reaches itself gets an empty map instead of recursing.
        /// </summary>
        private readonly Dictionary<int, Dictionary<int, object>> _objStms = new Dictionary<int, Dictionary<int, object>>();
        // objects marked free by the classic table of the section being read; its XRefStm may still locate them
        private readonly HashSet<int> _sectionFree = new HashSet<int>();

        /// <summary>
        /// Leaf pages in page-tree order, with inherited attributes already applied.
        /// </summary>
        public List<PdfPageInfo> Pages = new List<PdfPageInfo>();

        public PdfFile(byte[] data)
        {
            Data = data;
            bool ok = false;
            // Any exception while reading malformed xref data counts as failure rather than
            // escaping.
            try { ok = ReadXrefChain(); }
            catch { ok = false; }

            if (ok)
            {
                // verify the trailer/Pages walk actually works; fall back otherwise
                try { LoadPages(); }
                catch { ok = false; }
                // A chain that parses but gives zero pages is treated as broken too, for example
                // when stale offsets point at the wrong objects.
                if (Pages.Count == 0) ok = false;
            }

            if (!ok)
            {
                Repaired = true;
                // Clearing drops objects cached under bad offsets; Trailer is not reset, so a
                // chain trailer survives repair if Reconstruct finds nothing better and its Root
                // still resolves.
                _offsets.Clear();
                _inStream.Clear();
                _cache.Clear();
                _objStms.Clear();
                Pages.Clear();
                Reconstruct();
                // This second LoadPages is not guarded, so an exception here reaches the caller.
                LoadPages();
            }

            // Only records whether an Encrypt entry exists; nothing in this class decrypts strings
            // or streams.
            IsEncrypted = Trailer != null && Trailer.Get("Encrypt") != null;
        }

        /// <summary>
        /// Highest object number in either table, counting free (-1) entries; 0 when both tables
        /// are empty.
        /// </summary>
        public int MaxObjectNumber
        {
            get
            {
                int m = 0;
                foreach (int k in _offsets.Keys) m = Math.Max(m, k);
                foreach (int k in _inStream.Keys) m = Math.Max(m, k);
                return m;
            }
        }

        // ------------------------------------------------------------ xref --

        private bool ReadXrefChain()
        {
            // Searches backwards from the end, so with incremental updates the newest section is
            // read first.
            int idx = PdfLexer.LastIndexOf(Data, "startxref", Data.Length - 1);
            if (idx < 0) return false;
            PdfLexer lx = new PdfLexer(Data, idx + 9);
            object o = lx.ReadObject();
            if (!(o is double)) return false;
            long off = (long)(double)o;

            HashSet<long> seen = new HashSet<long>();
            bool first = true;
            // The seen set stops Prev loops; an offset of 0 or one outside the file ends the
            // chain.
            while (off > 0 && off < Data.Length && seen.Add(off))
            {
                // Reset per section, so only free entries from the current classic table can be
                // overridden by that section's XRefStm.
                _sectionFree.Clear();
                PdfDict trailer = ReadXrefAt((int)off);
                if (trailer == null) return false;
                // Only the first, newest trailer is kept; older sections just add numbers not
                // already mapped, so newer entries win.
                if (first) { Trailer = trailer; first = false; }

                object xs = trailer.Get("XRefStm");
                // In a hybrid file the XRefStm is read right after its classic table as part of
                // the same section; its returned dict is ignored.
                if (xs is double) ReadXrefAt((int)(double)xs);

                object prev = trailer.Get("Prev");
                off = prev is double ? (long)(double)prev : 0;
            }
            // Success also needs a Root entry in the kept trailer.
            return Trailer != null && Trailer.Get("Root") != null;
        }

        // Reads one xref section (classic or stream) at offset, fills tables, returns its trailer dict.
        private PdfDict ReadXrefAt(int off)
        {
            PdfLexer lx = new PdfLexer(Data, off);
            lx.SkipWhite();
            if (lx.Match("xref"))
            {
                // classic table
                while (true)
                {
                    lx.SkipWhite();
                    // Subsections repeat until the "trailer" keyword.
                    if (lx.Match("trailer")) break;
                    object a = lx.ReadObject();
                    object n = lx.ReadObject();
                    if (!(a is double) || !(n is double)) return null;
                    // A header such as "0 6" covers object numbers 0 through 5, one entry each.
                    int start = (int)(double)a;
                    int count = (int)(double)n;
                    for (int i = 0; i < count; i++)
                    {
                        object voff = lx.ReadObject();
                        // The generation field is read and discarded.
                        lx.ReadObject();
                        object kind = lx.ReadObject();
                        PdfOp op = kind as PdfOp;
                        if (!(voff is double) || op == null) return null;
                        int objn = start + i;
                        if (op.Name == "n")
                        {
                            // The first mapping seen for a number is kept; an in-use entry with
                            // offset 0 is ignored.
                            if (!_offsets.ContainsKey(objn) && !_inStream.ContainsKey(objn))
                                if ((double)voff > 0) _offsets[objn] = (long)(double)voff;
                        }
                        else if (op.Name == "f")
                        {
                            if (!_offsets.ContainsKey(objn) && !_inStream.ContainsKey(objn))
                            {
                                // Free entries are stored as -1 so older sections cannot bring the
                                // object back; LoadObject turns -1 into PdfNull.
                                _offsets[objn] = -1;
                                _sectionFree.Add(objn);
                            }
                        }
                    }
                }
                // The dict after the "trailer" keyword is this section's trailer.
                return lx.ReadObject() as PdfDict;
            }
            else
            {
                // xref stream
                object o1 = lx.ReadObject();
                object o2 = lx.ReadObject();
                // An xref stream starts with an "N G obj" header like any object.
                if (!(o1 is double) || !(o2 is double) || !lx.Match("obj")) return null;
                object so = ReadStreamAfterDict(lx);
                PdfStream s = so as PdfStream;
                if (s == null || s.NameOf("Type") != "XRef") return null;

                byte[] data = DecodeStream(s);
                PdfArray W = Resolve(s.Get("W")) as PdfArray;
                if (W == null || W.Count < 3) return null;
                // W gives the byte width of each field; for example W [1 2 1] makes 4-byte records
                // holding type, a 2-byte offset, and a 1-byte generation or index.
                int w0 = Int(W[0]), w1 = Int(W[1]), w2 = Int(W[2]);
                PdfArray index = Resolve(s.Get("Index")) as PdfArray;
                // Without Index, one subsection from 0 to Size is assumed.
                if (index == null) index = PdfArray.Of((double)0, (double)Int(s.Get("Size")));

                int p = 0;
                int recSize = w0 + w1 + w2;
                // Index is read as start/count pairs; an odd trailing element is ignored.
                for (int k = 0; k + 1 < index.Count; k += 2)
                {
                    int start = Int(index[k]);
                    int count = Int(index[k + 1]);
                    for (int i = 0; i < count; i++)
                    {
                        // Reading stops once a whole record no longer fits in the decoded data.
                        if (p + recSize > data.Length) break;
                        // A zero-width type field means every record has type 1.
                        long t = w0 == 0 ? 1 : Field(data, p, w0);
                        p += w0;
                        long f1 = Field(data, p, w1); p += w1;
                        long f2 = Field(data, p, w2); p += w2;
                        int objn = start + i;
                        // A number freed by this same section's classic table is taken from the
                        // stream instead; otherwise numbers already mapped by newer sections are
                        // skipped.
                        if (_sectionFree.Remove(objn)) _offsets.Remove(objn);
                        else if (_offsets.ContainsKey(objn) || _inStream.ContainsKey(objn)) continue;
                        // Type 1 gives a byte offset, type 2 gives an object-stream number and an
                        // index in it, type 0 marks it free; other types leave the number
                        // unmapped.
                        if (t == 1) _offsets[objn] = f1;
                        else if (t == 2) _inStream[objn] = new int[] { (int)f1, (int)f2 };
                        else if (t == 0) _offsets[objn] = -1;
                    }
                }
                // The xref stream's own dictionary serves as the section trailer.
                return s;
            }
        }

        /// <summary>
        /// Reads a big-endian unsigned field; for example bytes 0x01 0x2C with w=2 give 300, and
        /// w=0 gives 0.
        /// </summary>
        private static long Field(byte[] d, int p, int w)
        {
            long v = 0;
            for (int i = 0; i < w; i++) v = (v << 8) | d[p + i];
            return v;
        }

        /// <summary>
        /// Non-numbers become 0; fractions are truncated toward zero.
        /// </summary>
        public static int Int(object o) { return o is double ? (int)(double)o : 0; }
        public static double Num(object o, double dflt) { return o is double ? (double)o : dflt; }

        // ------------------------------------------------------- recovery --

        private void Reconstruct()
        {
            byte[] d = Data;
            // Pass 1: find every "N G obj" header outside streams
            for (int i = 0; i < d.Length - 4; i++)
            {
                // Finds "obj" followed by whitespace or a delimiter, then walks backwards over
                // whitespace, generation digits, whitespace and object-number digits.
                if (d[i] == 'o' && d[i + 1] == 'b' && d[i + 2] == 'j' &&
                    (i + 3 >= d.Length || PdfLexer.IsWhite(d[i + 3]) || PdfLexer.IsDelim(d[i + 3])))
                {
                    // For "12 0 obj" the walk steps back over the space, "0", the space and "12",
                    // and records the offset of "1".
                    int e = i - 1;
                    while (e >= 0 && PdfLexer.IsWhite(d[e])) e--;
                    int genEnd = e;
                    while (e >= 0 && d[e] >= '0' && d[e] <= '9') e--;
                    // Each number needs at least one digit, which rejects "endobj" and stray
                    // words.
                    if (genEnd == e) continue;
                    while (e >= 0 && PdfLexer.IsWhite(d[e])) e--;
                    int numEnd = e;
                    while (e >= 0 && d[e] >= '0' && d[e] <= '9') e--;
                    if (numEnd == e) continue;
                    int num;
                    // A later header for the same number overwrites an earlier one, so the last
                    // definition in the file wins.
                    if (int.TryParse(System.Text.Encoding.ASCII.GetString(d, e + 1, numEnd - e), out num))
                        _offsets[num] = e + 1;
                }
            }

            // Pass 2: index objects already inside object streams, and pick trailer
            foreach (KeyValuePair<int, long> kv in new List<KeyValuePair<int, long>>(_offsets))
            {
                PdfStream s = null;
                // Each located object is loaded; those that are object streams have their members
                // registered below.
                try { s = GetObject(kv.Key) as PdfStream; } catch { }
                if (s == null) continue;
                string type = s.NameOf("Type");
                if (type == "ObjStm")
                {
                    try
                    {
                        Dictionary<int, object> m = LoadObjStm(kv.Key);
                        foreach (int nested in m.Keys)
                            if (!_offsets.ContainsKey(nested)) _inStream[nested] = new int[] { kv.Key, -1 };
                    }
                    catch { }
                }
                else if (type == "XRef" && Trailer == null)
                {
                    // The first XRef stream met in this loop becomes the trailer candidate.
                    Trailer = s;
                }
            }

            // Pass 3: explicit trailer keyword
            int ti = PdfLexer.LastIndexOf(d, "trailer", d.Length - 1);
            if (ti >= 0)
            {
                PdfLexer lx = new PdfLexer(d, ti + 7);
                PdfDict t = lx.ReadObject() as PdfDict;
                // A "trailer" dict near the end of the file replaces that candidate only if it has
                // a Root.
                if (t != null && t.Get("Root") != null) Trailer = t;
            }

            // Fallback: find a Catalog by scanning
            if (Trailer == null || Resolve(Trailer.Get("Root")) == null)
            {
                // As a last resort, a trailer is built whose Root points to the first Catalog dict
                // found, with generation 0 assumed.
                Trailer = new PdfDict();
                foreach (int n in new List<int>(_offsets.Keys))
                {
                    PdfDict o = null;
                    try { o = GetObject(n) as PdfDict; } catch { }
                    if (o != null && o.NameOf("Type") == "Catalog")
                    {
                        Trailer["Root"] = new PdfRef(n, 0);
                        break;
                    }
                }
            }
        }

        // ---------------------------------------------------- resolution --

        public object Resolve(object o)
        {
            // Follows reference chains for up to 32 hops; a longer chain or a cycle returns the
            // last PdfRef instead of looping.
            int g = 0;
            while (o is PdfRef && g++ < 32) o = GetObject(((PdfRef)o).Num);
            return o;
        }

        /// <summary>
        /// Dict and Array return null when the resolved value has another type.
        /// </summary>
        public PdfDict Dict(object o) { return Resolve(o) as PdfDict; }
        public PdfArray Array(object o) { return Resolve(o) as PdfArray; }

        public object GetObject(int num)
        {
            object cached;
            if (_cache.TryGetValue(num, out cached)) return cached;
            object o = LoadObject(num);
            _cache[num] = o;
            return o;
        }

        private object LoadObject(int num)
        {
            long off;
            if (_offsets.TryGetValue(num, out off))
            {
                // Free entries and offsets outside the file give PdfNull.
                if (off < 0 || off >= Data.Length) return PdfNull.Value;
                PdfLexer lx = new PdfLexer(Data, (int)off);
                object h0 = lx.ReadObject();
                object h1 = lx.ReadObject();
                // The header must be two numbers and "obj"; those numbers are not compared with
                // num.
                if (!(h0 is double) || !(h1 is double) || !lx.Match("obj")) return PdfNull.Value;
                return ReadStreamAfterDict(lx);
            }
            int[] pos;
            if (_inStream.TryGetValue(num, out pos))
            {
                // Members of an object stream are found by object number, not by the stored index.
                Dictionary<int, object> m = LoadObjStm(pos[0]);
                object o;
                if (m != null && m.TryGetValue(num, out o)) return o;
            }
            return PdfNull.Value;
        }

        private Dictionary<int, object> LoadObjStm(int stmNum)
        {
            Dictionary<int, object> result;
            if (_objStms.TryGetValue(stmNum, out result)) return result;
            result = new Dictionary<int, object>();
            // Stored before parsing, so re-entry during parsing sees an empty map instead of
            // recursing.
            _objStms[stmNum] = result;

            PdfStream s = GetObject(stmNum) as PdfStream;
            if (s == null) return result;
            byte[] data = DecodeStream(s);
            int n = Int(Resolve(s.Get("N")));
            // every entry is a number pair taking at least two bytes of the decoded data
            if (n < 0) n = 0;
            // Caps N using the minimum entry size; for example 10 decoded bytes allow at most 5
            // entries.
            if (n > data.Length / 2) n = data.Length / 2;
            int first = Int(Resolve(s.Get("First")));
            PdfLexer lx = new PdfLexer(data, 0);
            int[] nums = new int[n];
            int[] offs = new int[n];
            for (int i = 0; i < n; i++)
            {
                object a = lx.ReadObject();
                object b = lx.ReadObject();
                nums[i] = Int(a);
                offs[i] = Int(b);
            }
            for (int i = 0; i < n; i++)
            {
                // Member offsets are relative to First; a member that fails to parse is left out.
                PdfLexer p = new PdfLexer(data, first + offs[i]);
                try { result[nums[i]] = p.ReadObjectOrRef(); }
                catch { }
            }
            return result;
        }

        private object ReadStreamAfterDict(PdfLexer lx)
        {
            object o = lx.ReadObjectOrRef();
            PdfDict d = o as PdfDict;
            // Anything other than a dict is returned as read.
            if (d == null) return o;
            int save = lx.Pos;
            // Without a "stream" keyword the position is restored and the plain dict is returned.
            if (!lx.Match("stream")) { lx.Pos = save; return d; }
            int p = lx.Pos;
            // Skips CR, LF or CRLF after the keyword, so the body starts at its first data byte.
            if (p < Data.Length && Data[p] == 13) p++;
            if (p < Data.Length && Data[p] == 10) p++;

            int len = -1;
            object lo = d.Get("Length");
            if (lo is double) len = (int)(double)lo;
            else if (lo is PdfRef)
            {
                // An indirect Length is resolved, which may load another object through GetObject.
                try { object rl = Resolve(lo); if (rl is double) len = (int)(double)rl; }
                catch { }
            }

            bool ok = len >= 0 && p + len <= Data.Length;
            if (ok)
            {
                int q = p + len;
                while (q < Data.Length && PdfLexer.IsWhite(Data[q])) q++;
                // Length is trusted only if "endstream" follows it after optional whitespace.
                ok = PdfLexer.IndexOf(Data, "endstream", q, q) == q;
            }
            if (!ok)
            {
                // Otherwise the body runs to the next "endstream" or to the end of the file,
                // dropping one trailing LF, CR or CRLF.
                int k = PdfLexer.IndexOf(Data, "endstream", p, Data.Length);
                if (k < 0) k = Data.Length;
                int end = k;
                if (end > p && Data[end - 1] == 10) end--;
                if (end > p && Data[end - 1] == 13) end--;
                len = Math.Max(0, end - p);
            }

            PdfStream st = new PdfStream();
            // The stream takes over the dict's entries and a copy of the body bytes.
            foreach (KeyValuePair<string, object> kv in d) st[kv.Key] = kv.Value;
            st.Data = new byte[len];
            System.Array.Copy(Data, p, st.Data, 0, len);
            return st;
        }

        // ----------------------------------------------------- filters --

        public byte[] DecodeStream(PdfStream s)
        {
            byte[] d = s.Data;
            object f = Resolve(s.Get("Filter"));
            object p = Resolve(s.Get("DecodeParms"));
            List<string> filters = new List<string>();
            List<PdfDict> parms = new List<PdfDict>();
            // Filter may be one name or an array; DecodeParms entries are matched to filters by
            // their position in the Filter array.
            if (f is PdfName)
            {
                filters.Add(((PdfName)f).Value);
                parms.Add(Dict(p));
            }
            else if (f is PdfArray)
            {
                PdfArray fa = (PdfArray)f;
                PdfArray pa = p as PdfArray;
                for (int i = 0; i < fa.Count; i++)
                {
                    PdfName fn = Resolve(fa[i]) as PdfName;
                    if (fn == null) continue;
                    filters.Add(fn.Value);
                    parms.Add(pa != null && i < pa.Count ? Dict(pa[i]) : null);
                }
            }

            // Filters are applied in the order listed, each working on the previous output.
            for (int i = 0; i < filters.Count; i++)
            {
                switch (filters[i])
                {
                    case "FlateDecode":
                    case "Fl":
                        d = PdfFilters.Predict(PdfFilters.Inflate(d), parms[i]);
                        break;
                    case "ASCIIHexDecode":
                    case "AHx":
                        d = PdfFilters.AsciiHex(d);
                        break;
                    case "ASCII85Decode":
                    case "A85":
                        d = PdfFilters.Ascii85(d);
                        break;
                    case "LZWDecode":
                    case "LZW":
                    {
                        PdfDict pd = parms[i];
                        // EarlyChange defaults to on; only an explicit numeric 0 turns it off.
                        bool early = pd == null || !(pd.Get("EarlyChange") is double) || (double)pd.Get("EarlyChange") != 0;
                        d = PdfFilters.Predict(PdfFilters.Lzw(d, early), pd);
                        break;
                    }
                    case "RunLengthDecode":
                    case "RL":
                        d = PdfFilters.RunLength(d);
                        break;
                    // Any other filter, for example an image codec, ends the chain and returns the
                    // bytes decoded so far.
                    default:
                        // DCT, JBIG2, JPX pass through as-is
                        return d;
                }
            }
            return d;
        }

        // ---------------------------------------------------- page tree --

        private void LoadPages()
        {
            Pages.Clear();
            PdfDict root = Dict(Trailer.Get("Root"));
            if (root == null) return;
            object pagesRef = root.Get("Pages");
            HashSet<int> seen = new HashSet<int>();
            // Walking starts with no inherited Resources, MediaBox, CropBox or Rotate.
            Walk(pagesRef, null, null, null, null, seen, 0);
        }

        private void Walk(object nodeRef, object res, object media, object crop, object rot,
            HashSet<int> seen, int depth)
        {
            // Depth is capped at 64, and seen object numbers stop cycles; a node reached twice is
            // visited only once.
            if (depth > 64) return;
            PdfRef nodeReference = nodeRef as PdfRef;
            if (nodeReference != null && !seen.Add(nodeReference.Num)) return;

            PdfDict d = Dict(nodeRef);
            if (d == null) return;

            // A node's own inheritable values replace the parent's for this node and its subtree
            // only.
            if (d.Get("Resources") != null) res = d.Get("Resources");
            if (d.Get("MediaBox") != null) media = d.Get("MediaBox");
            if (d.Get("CropBox") != null) crop = d.Get("CropBox");
            if (d.Get("Rotate") != null) rot = d.Get("Rotate");

            string type = d.NameOf("Type");
            PdfArray kids = Array(d.Get("Kids"));
            // A Pages node, or an untyped node with Kids, is an inner node; anything else is
            // treated as a leaf page.
            if (type == "Pages" || (type == null && kids != null))
            {
                if (kids == null) return;
                foreach (object k in kids) Walk(k, res, media, crop, rot, seen, depth + 1);
            }
            else
            {
                PdfPageInfo p = new PdfPageInfo();
                p.Ref = nodeReference;
                p.Dict = d;
                p.Resources = res;
                PdfArray mb = Array(media);
                // Without a usable MediaBox the page defaults to 612 by 792 points.
                p.MediaBox = ToRect(mb, new double[] { 0, 0, 612, 792 });
                // The CropBox is clipped to the MediaBox, and falls back to the MediaBox when they
                // do not overlap.
                p.CropBox = crop != null ? Intersect(ToRect(Array(crop), p.MediaBox), p.MediaBox) : p.MediaBox;
                int rr = Int(Resolve(rot));
                // Normalises rotation to 0-359 and rounds down to a multiple of 90; for example
                // -90 becomes 270 and 100 becomes 90.
                rr = ((rr % 360) + 360) % 360;
                p.Rotate = (rr / 90) * 90;
                Pages.Add(p);
            }
        }

        private double[] ToRect(PdfArray a, double[] dflt)
        {
            // Corners are put in order, and a box narrower or shorter than 1 unit gives the
            // default; non-numeric entries count as 0.
            if (a == null || a.Count < 4) return dflt;
            double x0 = Num(Resolve(a[0]), 0), y0 = Num(Resolve(a[1]), 0);
            double x1 = Num(Resolve(a[2]), 0), y1 = Num(Resolve(a[3]), 0);
            if (x1 < x0) { double t = x0; x0 = x1; x1 = t; }
            if (y1 < y0) { double t = y0; y0 = y1; y1 = t; }
            if (x1 - x0 < 1 || y1 - y0 < 1) return dflt;
            return new double[] { x0, y0, x1, y1 };
        }

        private static double[] Intersect(double[] a, double[] b)
        {
            double x0 = Math.Max(a[0], b[0]), y0 = Math.Max(a[1], b[1]);
            double x1 = Math.Min(a[2], b[2]), y1 = Math.Min(a[3], b[3]);
            // An overlap under 1 unit in either direction returns b unchanged.
            if (x1 - x0 < 1 || y1 - y0 < 1) return b;
            return new double[] { x0, y0, x1, y1 };
        }

        // ------------------------------------------------- content bytes --

        public int PageIndexOf(object pageRef)
        {
            // Pages are matched by object number only; direct objects and unknown numbers give -1.
            PdfRef r = pageRef as PdfRef;
            if (r == null) return -1;
            for (int i = 0; i < Pages.Count; i++)
                if (Pages[i].Ref != null && Pages[i].Ref.Num == r.Num) return i;
            return -1;
        }

        public byte[] PageContent(PdfPageInfo p)
        {
            object c = Resolve(p.Dict.Get("Contents"));
            MemoryStream ms = new MemoryStream();
            // Contents may be a single stream or an array; a missing value gives an empty result.
            if (c is PdfStream)
            {
                byte[] d = DecodeStream((PdfStream)c);
                ms.Write(d, 0, d.Length);
            }
            else if (c is PdfArray)
            {
                foreach (object o in (PdfArray)c)
                {
                    PdfStream s = Resolve(o) as PdfStream;
                    if (s == null) continue;
                    byte[] d = DecodeStream(s);
                    ms.Write(d, 0, d.Length);
                    // A newline after each array stream keeps tokens at stream boundaries from
                    // joining.
                    ms.WriteByte(10);
                }
            }
            return ms.ToArray();
        }

        // ------------------------------------------------------ outline --

        public List<OutlineItem> ReadOutline()
        {
            List<OutlineItem> items = new List<OutlineItem>();
            // Any exception ends reading, keeping the items collected so far.
            try
            {
                PdfDict root = Dict(Trailer.Get("Root"));
                PdfDict outlines = root == null ? null : Dict(root.Get("Outlines"));
                if (outlines == null) return items;
                HashSet<int> seen = new HashSet<int>();
                ReadOutlineLevel(outlines.Get("First"), 0, items, seen, root);
            }
            catch { }
            return items;
        }

        private void ReadOutlineLevel(object first, int level, List<OutlineItem> list,
            HashSet<int> seen, PdfDict root)
        {
            object cur = first;
            int guard = 0;
            // Builds a flat list in depth-first order; the guard caps each sibling chain at 5000,
            // and the seen set spans the whole tree.
            while (cur != null && guard++ < 5000)
            {
                PdfRef r = cur as PdfRef;
                if (r != null && !seen.Add(r.Num)) return;
                PdfDict d = Dict(cur);
                if (d == null) return;
                OutlineItem it = new OutlineItem();
                PdfString t = Resolve(d.Get("Title")) as PdfString;
                // A missing title becomes "(untitled)"; line breaks become spaces.
                it.Title = t == null ? "(untitled)" : t.Text.Replace("\r", " ").Replace("\n", " ").Trim();
                it.Level = level;
                object dest = d.Get("Dest");
                // A direct Dest is preferred; otherwise only a GoTo action's D is used.
                if (dest == null)
                {
                    PdfDict a = Dict(d.Get("A"));
                    if (a != null && a.NameOf("S") == "GoTo") dest = a.Get("D");
                }
                it.Page = DestPage(dest, root);
                list.Add(it);
                // Nesting deeper than 12 levels is not read.
                if (level < 12 && d.Get("First") != null)
                    ReadOutlineLevel(d.Get("First"), level + 1, list, seen, root);
                cur = d.Get("Next");
            }
        }

        private int DestPage(object dest, PdfDict root)
        {
            dest = Resolve(dest);
            // Named destinations are looked up first in the Catalog's Dests dict, only for names,
            // then in the Names tree by string bytes or by the Latin-1 bytes of the name.
            if (dest is PdfString || dest is PdfName)
            {
                string name = dest is PdfName ? ((PdfName)dest).Value : null;
                byte[] bytes = dest is PdfString ? ((PdfString)dest).Bytes : null;
                object resolved = null;
                PdfDict names1 = Dict(root.Get("Dests"));
                if (names1 != null && name != null) resolved = names1.Get(name);
                if (resolved == null)
                {
                    PdfDict names = Dict(root.Get("Names"));
                    PdfDict dests = names == null ? null : Dict(names.Get("Dests"));
                    if (dests != null)
                        resolved = LookupNameTree(dests, bytes ?? PdfString.Latin1(name), 0);
                }
                dest = Resolve(resolved);
                PdfDict dd = dest as PdfDict;
                // A named entry may be a dict whose D holds the destination array.
                if (dd != null) dest = Resolve(dd.Get("D"));
            }
            PdfArray arr = dest as PdfArray;
            if (arr == null || arr.Count == 0) return -1;
            object p = arr[0];
            // A number in first place is returned as the page index directly; -1 means no page was
            // found.
            if (p is double) return (int)(double)p;
            return PageIndexOf(p);
        }

        private object LookupNameTree(PdfDict node, byte[] key, int depth)
        {
            // Scans Names pairs in order, then searches Kids depth first without reading Limits;
            // depth is capped at 32 and the value is returned unresolved.
            if (depth > 32) return null;
            PdfArray names = Array(node.Get("Names"));
            if (names != null)
            {
                for (int i = 0; i + 1 < names.Count; i += 2)
                {
                    PdfString k = Resolve(names[i]) as PdfString;
                    if (k != null && SameBytes(k.Bytes, key)) return names[i + 1];
                }
            }
            PdfArray kids = Array(node.Get("Kids"));
            if (kids != null)
            {
                foreach (object k in kids)
                {
                    PdfDict kd = Dict(k);
                    if (kd == null) continue;
                    object r = LookupNameTree(kd, key, depth + 1);
                    if (r != null) return r;
                }
            }
            return null;
        }

        private static bool SameBytes(byte[] a, byte[] b)
        {
            // Byte-for-byte equality with no encoding conversion.
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
    }

    /// <summary>
    /// Per-page data with inherited values applied; Ref is null for a page given as a direct
    /// object, and Resources may still be an unresolved reference.
    /// </summary>
    public class PdfPageInfo
    {
        public PdfRef Ref;
        public PdfDict Dict;
        public object Resources;
        public double[] MediaBox;
        public double[] CropBox;
        public int Rotate;
    }

    /// <summary>
    /// Level 0 marks a top-level entry; Page is -1 when the destination could not be resolved.
    /// </summary>
    public class OutlineItem
    {
        public string Title;
        public int Level;
        public int Page;
    }
}
