/*
 * Decodes and encodes PDF stream filter data as whole byte arrays: zlib/DEFLATE inflate and
 * deflate, undoing TIFF and PNG predictors, and ASCIIHex, ASCII85, LZW and RunLength decoding.
 * Each method is a static transform from one buffer to a new buffer and keeps no state between
 * calls. Most decoders skip or stop at unexpected input rather than throwing, and return the bytes
 * produced so far. Predict is meant to run on the output of Inflate or Lzw and reads its row
 * layout from a PdfDict. The ASCII decoders reuse PdfLexer's character helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Dratazo.PDF
{
    public static class PdfFilters
    {
        // DEFLATE with tolerance for the many ways real-world PDFs violate RFC 1950
        public static byte[] Inflate(byte[] data)
        {
            // Skip the two-byte zlib header only when it looks valid: the low nibble of the first
            // byte is 8 (DEFLATE) and the big-endian 16-bit pair is a multiple of 31, e.g. 0x78
            // 0x9C gives 30876 = 31 × 996. The trailing Adler-32 is never checked, because
            // DeflateStream stops at the end of the final block.
            int start = 0;
            if (data.Length >= 2 && (data[0] & 0x0F) == 8 && ((data[0] << 8) | data[1]) % 31 == 0) start = 2;
            var result = new MemoryStream();
            try
            {
                using (var ds = new DeflateStream(new MemoryStream(data, start, data.Length - start), CompressionMode.Decompress))
                {
                    byte[] buf = new byte[16384];
                    int n;
                    while ((n = ds.Read(buf, 0, buf.Length)) > 0) result.Write(buf, 0, n);
                }
            }
            catch (Exception)
            {
                // keep whatever was produced; try alternate start if nothing decoded
                if (result.Length == 0 && start == 0 && data.Length > 2) return InflateSkippingHeader(data);
            }
            // If the stream threw midway, the partial output is returned as is.
            return result.ToArray();
        }

        /// <summary>
        /// Fallback for data whose header failed the check in Inflate: it drops the first two bytes
        /// regardless and inflates the rest. Any exception yields whatever was decoded, which may
        /// be empty.
        /// </summary>
        static byte[] InflateSkippingHeader(byte[] data)
        {
            var result = new MemoryStream();
            try
            {
                using (var ds = new DeflateStream(new MemoryStream(data, 2, data.Length - 2), CompressionMode.Decompress))
                {
                    byte[] buf = new byte[16384]; int n;
                    while ((n = ds.Read(buf, 0, buf.Length)) > 0) result.Write(buf, 0, n);
                }
            }
            catch (Exception) { }
            return result.ToArray();
        }

        public static byte[] Deflate(byte[] data)
        {
            // zlib-wrapped for interoperability
            var ms = new MemoryStream();
            // Writes the zlib header bytes 0x78 0x9C before the raw stream. leaveOpen true keeps
            // ms usable after the DeflateStream is disposed, and disposing first flushes the final
            // compressed block before the checksum is appended.
            ms.WriteByte(0x78); ms.WriteByte(0x9C);
            using (var ds = new DeflateStream(ms, CompressionMode.Compress, true)) ds.Write(data, 0, data.Length);
            // Adler-32
            uint a = 1, b = 0;
            // Adler-32 over the uncompressed input with modulus 65521. An empty input gives a=1
            // and b=0, so the checksum is 1.
            foreach (byte x in data) { a = (a + x) % 65521; b = (b + a) % 65521; }
            uint adler = (b << 16) | a;
            // The checksum is appended big-endian to complete the zlib trailer.
            ms.WriteByte((byte)(adler >> 24)); ms.WriteByte((byte)(adler >> 16)); ms.WriteByte((byte)(adler >> 8)); ms.WriteByte((byte)adler);
            return ms.ToArray();
        }

        /// <summary>
        /// Reads Predictor, Colors, BitsPerComponent and Columns as doubles, falling back to 1, 1,
        /// 8 and 1 when a value is absent or not a number. A predictor below 2, a non-positive
        /// parameter, or a single row wider than all the data returns the input untouched.
        /// </summary>
        public static byte[] Predict(byte[] data, PdfDict parms)
        {
            if (parms == null) return data;
            object pv = parms.Get("Predictor");
            int pred = pv is double ? (int)(double)pv : 1;
            if (pred < 2) return data;
            int colors = parms.Get("Colors") is double ? (int)(double)parms.Get("Colors") : 1;
            int bpc = parms.Get("BitsPerComponent") is double ? (int)(double)parms.Get("BitsPerComponent") : 8;
            int columns = parms.Get("Columns") is double ? (int)(double)parms.Get("Columns") : 1;
            if (colors < 1 || bpc < 1 || columns < 1) return data;
            if ((double)colors * bpc * columns > 8.0 * data.Length) return data;
            // bpp is bytes per whole pixel, rounded up and at least 1, and rowLen is the packed
            // row width. For example, Colors 3, bpc 8 and Columns 100 give bpp 3 and rowLen 300,
            // while Colors 1, bpc 1 and Columns 10 give bpp 1 and rowLen 2.
            int bpp = (int)Math.Max(1L, ((long)colors * bpc + 7) / 8);
            int rowLen = (int)(((long)colors * bpc * columns + 7) / 8);

            if (pred == 2)
            {
                // TIFF predictor
                var res = (byte[])data.Clone();
                // Only 8-bit components are undone; other bit depths return an unchanged copy.
                // Each byte adds the byte bpp positions to its left within the same row, and a
                // trailing partial row is left as is.
                if (bpc == 8)
                {
                    for (int i = 0; i + rowLen <= res.Length; i += rowLen)
                        for (int j = bpp; j < rowLen; j++) res[i + j] = (byte)(res[i + j] + res[i + j - bpp]);
                }
                return res;
            }

            // PNG predictors
            var ms = new MemoryStream();
            // prev starts as all zeros, so the first row's Up and Paeth filters see a zero row
            // above.
            byte[] prev = new byte[rowLen];
            int p = 0;
            while (p < data.Length)
            {
                // Any predictor other than 2 takes this path, where each row is one filter-type
                // byte followed by rowLen bytes; with rowLen 5, each row is 6 bytes.
                int ft = data[p++];
                var row = new byte[rowLen];
                // A short last row is zero-padded to rowLen, and p moving past data.Length ends
                // the loop.
                int n = Math.Min(rowLen, data.Length - p);
                Array.Copy(data, p, row, 0, n);
                p += rowLen;
                for (int i = 0; i < rowLen; i++)
                {
                    int left = i >= bpp ? row[i - bpp] : 0;
                    int up = prev[i];
                    int upleft = i >= bpp ? prev[i - bpp] : 0;
                    // Filter 0 or an unknown type leaves the row as is. Sums wrap to a byte, and
                    // bytes are decoded in place, so left already holds the decoded neighbour.
                    switch (ft)
                    {
                        case 1: row[i] = (byte)(row[i] + left); break;
                        case 2: row[i] = (byte)(row[i] + up); break;
                        case 3: row[i] = (byte)(row[i] + (left + up) / 2); break;
                        case 4:
                            int pp = left + up - upleft, pa = Math.Abs(pp - left), pb = Math.Abs(pp - up), pc = Math.Abs(pp - upleft);
                            // Paeth picks the neighbour closest to left+up-upleft, preferring left
                            // and then up on ties. For example, left 10, up 20 and upleft 15 give
                            // an estimate of 15 and distances 5, 5 and 0, so upleft is chosen.
                            int paeth = (pa <= pb && pa <= pc) ? left : (pb <= pc ? up : upleft);
                            row[i] = (byte)(row[i] + paeth); break;
                    }
                }
                ms.Write(row, 0, rowLen);
                // The decoded row becomes the source of up values for the next row.
                prev = row;
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Decodes hex digit pairs up to the first '&gt;', skipping any non-hex byte such as
        /// whitespace. An odd trailing digit is padded with zero, so "A&gt;" yields 0xA0.
        /// </summary>
        public static byte[] AsciiHex(byte[] d)
        {
            var ms = new MemoryStream();
            int hi = -1;
            foreach (byte c in d)
            {
                if (c == '>') break;
                int v = PdfLexer.Hex(c);
                if (v < 0) continue;
                if (hi < 0) hi = v; else { ms.WriteByte((byte)(hi * 16 + v)); hi = -1; }
            }
            if (hi >= 0) ms.WriteByte((byte)(hi * 16));
            return ms.ToArray();
        }

        public static byte[] Ascii85(byte[] d)
        {
            var ms = new MemoryStream();
            uint v = 0; int n = 0;
            int i = 0;
            // An optional "<~" prefix is skipped, and '~' anywhere ends decoding.
            if (d.Length >= 2 && d[0] == '<' && d[1] == '~') i = 2;
            while (i < d.Length)
            {
                int c = d[i];
                if (c == '~') break;
                if (PdfLexer.IsWhite(c)) { i++; continue; }
                // 'z' stands for four zero bytes only between groups. Inside a group it reaches
                // the range check and is dropped, since it lies above 'u'.
                if (c == 'z' && n == 0) { ms.Write(new byte[4], 0, 4); i++; continue; }
                if (c < 33 || c > 117) { i++; continue; }
                // Five base-85 digits (character minus 33, in the range 0..84) build one 32-bit
                // big-endian group.
                v = v * 85 + (uint)(c - 33); n++;
                if (n == 5) { ms.WriteByte((byte)(v >> 24)); ms.WriteByte((byte)(v >> 16)); ms.WriteByte((byte)(v >> 8)); ms.WriteByte((byte)v); v = 0; n = 0; }
                i++;
            }
            // A final partial group of n digits is padded with the top digit 84 and yields n-1
            // bytes, so a lone trailing digit yields nothing.
            if (n > 1)
            {
                for (int k = n; k < 5; k++) v = v * 85 + 84;
                for (int k = 0; k < n - 1; k++) ms.WriteByte((byte)(v >> (24 - 8 * k)));
            }
            return ms.ToArray();
        }

        // LZW, MSB-first, 12-bit max
        public static byte[] Lzw(byte[] d, bool early)
        {
            var result = new MemoryStream();
            // Codes 0-255 are single bytes, and slots 256 (clear) and 257 (end) are null
            // placeholders, so new entries start at 258.
            var dict = new List<byte[]>();
            Action reset = delegate
            {
                dict.Clear();
                for (int k = 0; k < 256; k++) dict.Add(new byte[] { (byte)k });
                dict.Add(null); dict.Add(null);
            };
            reset();
            int bits = 9;
            long bitBuf = 0; int bitCount = 0;
            byte[] prev = null;
            // With early change, the code width grows one entry sooner: at 9 bits the switch
            // happens when the table reaches 511 entries instead of 512. Widths stop at 12, and
            // later entries are still added even though only codes below 4096 can be read.
            int lateChange = early ? 1 : 0;
            foreach (byte b in d)
            {
                // Bits are taken MSB-first from a sliding buffer, and the mask on the code
                // extraction ignores stale high bits.
                bitBuf = (bitBuf << 8) | b;
                bitCount += 8;
                while (bitCount >= bits)
                {
                    int code = (int)((bitBuf >> (bitCount - bits)) & ((1 << bits) - 1));
                    bitCount -= bits;
                    if (code == 256) { reset(); bits = 9; prev = null; continue; }
                    if (code == 257) return result.ToArray();
                    byte[] entry;
                    // A code not yet in the table means the previous string plus its own first
                    // byte. Such a code with no previous string ends decoding.
                    if (code < dict.Count && dict[code] != null) entry = dict[code];
                    else if (prev != null) { entry = new byte[prev.Length + 1]; Array.Copy(prev, entry, prev.Length); entry[prev.Length] = prev[0]; }
                    else return result.ToArray();
                    result.Write(entry, 0, entry.Length);
                    // Each code after the first adds the previous string plus the first byte of
                    // the current one.
                    if (prev != null) { var ne = new byte[prev.Length + 1]; Array.Copy(prev, ne, prev.Length); ne[prev.Length] = entry[0]; dict.Add(ne); }
                    prev = entry;
                    if (dict.Count + lateChange >= (1 << bits) && bits < 12) bits++;
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// A length byte below 128 copies the next l+1 bytes, a byte above 128 repeats the next
        /// byte 257-l times (255 gives 2 copies, 129 gives 128), and 128 ends the data. Truncated
        /// input stops early.
        /// </summary>
        public static byte[] RunLength(byte[] d)
        {
            var ms = new MemoryStream();
            int i = 0;
            while (i < d.Length)
            {
                int l = d[i++];
                if (l == 128) break;
                if (l < 128) { int n = Math.Min(l + 1, d.Length - i); ms.Write(d, i, n); i += n; }
                else
                {
                    if (i >= d.Length) break;
                    byte b = d[i++];
                    for (int k = 0; k < 257 - l; k++) ms.WriteByte(b);
                }
            }
            return ms.ToArray();
        }
    }
}
