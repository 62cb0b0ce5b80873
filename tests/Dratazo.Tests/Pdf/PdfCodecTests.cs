/*
 * Checks the PDF decoding layer on small inputs built in the test: Flate inflate with and without
 * the zlib header, the PNG row predictors, the lexer's behaviour on cut-off input, decoding of
 * string bytes into text, glyph-name mapping, and how a composite font splits codes by codespace.
 * The data comes from a seeded generator, so the inputs are the same on every run.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Dratazo.PDF;
using Xunit;

namespace Dratazo.Tests.Pdf
{
    public class PdfCodecTests
    {
        static byte[] Sample(int n)
        {
            // A fixed seed gives the same bytes on every run; every third byte is random and the
            // rest repeat in runs of 40, so the data both compresses and varies.
            var r = new Random(7);
            var b = new byte[n];
            for (int i = 0; i < n; i++) b[i] = i % 3 == 0 ? (byte)r.Next(256) : (byte)(i / 40);
            return b;
        }

        [Fact]
        public void FlateRoundTripsWithAndWithoutTheZlibWrapper()
        {
            var data = Sample(20000);
            Assert.Equal(data, PdfFilters.Inflate(PdfFilters.Deflate(data)));
            // Some writers leave out the two-byte zlib header and store a bare deflate stream.
            var bare = new MemoryStream();
            // leaveOpen keeps the MemoryStream open after disposing the DeflateStream, and
            // disposing it writes out the last compressed block before ToArray reads it.
            using (var ds = new DeflateStream(bare, CompressionMode.Compress, true)) ds.Write(data, 0, data.Length);
            Assert.Equal(data, PdfFilters.Inflate(bare.ToArray()));
        }

        /// <summary>Encodes rows with one PNG filter type (the way a writer would) and checks that
        /// Predict gives the rows back; 3 colours of 8 bits, so "left" is 3 bytes back.</summary>
        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        [InlineData(3)]
        [InlineData(4)]
        public void PngPredictorsRoundTrip(int type)
        {
            // 7 pixels of 3 bytes make 21-byte rows, 6 rows in all.
            const int bpp = 3, cols = 7, rowLen = bpp * cols, rows = 6;
            var data = Sample(rowLen * rows);
            var enc = new MemoryStream();
            // The row above the first row is taken as zeros, as PNG filtering requires.
            var prev = new byte[rowLen];
            for (int y = 0; y < rows; y++)
            {
                var row = data.Skip(y * rowLen).Take(rowLen).ToArray();
                enc.WriteByte((byte)type);
                for (int i = 0; i < rowLen; i++)
                {
                    // Before the first pixel of a row, left and upper-left count as 0.
                    int left = i >= bpp ? row[i - bpp] : 0, up = prev[i], ul = i >= bpp ? prev[i - bpp] : 0;
                    int p = left + up - ul, pa = Math.Abs(p - left), pb = Math.Abs(p - up), pc = Math.Abs(p - ul);
                    // Type 3 averages left and up, rounding down; type 4 is Paeth, which prefers
                    // left, then up, then upper-left on ties.
                    int pred = type == 1 ? left : type == 2 ? up : type == 3 ? (left + up) / 2
                             : type == 4 ? (pa <= pb && pa <= pc ? left : pb <= pc ? up : ul) : 0;
                    // The byte cast wraps the difference mod 256, and decoding adds the prediction
                    // back the same way.
                    enc.WriteByte((byte)(row[i] - pred));
                }
                // The next row predicts from this row's raw bytes, not its encoded ones.
                prev = row;
            }
            // Predictor 12 marks PNG prediction with a type byte at the start of each row, so
            // every filter type here must decode under the same parameters.
            var parms = new PdfDict().Set("Predictor", 12d).Set("Colors", 3d).Set("Columns", (double)cols);
            Assert.Equal(data, PdfFilters.Predict(enc.ToArray(), parms));
        }

        static PdfLexer Lex(string s) { return new PdfLexer(Encoding.ASCII.GetBytes(s), 0); }

        [Fact]
        public void LexerStopsCleanlyOnTruncatedInput()
        {
            // The dictionary has no closing >>, yet the entries before the end are still returned.
            var d = (PdfDict)Lex("<< /Type /Page /Count 3").ReadObject();
            Assert.Equal("Page", d.NameOf("Type"));
            Assert.Equal(3d, d.Get("Count"));
            Assert.Equal(new object[] { 1d, 2d }, ((PdfArray)Lex("[1 2").ReadObject()).ToArray());
            // The escaped parenthesis is kept as text and does not close the string.
            Assert.Equal("ab(c", ((PdfString)Lex("(ab\\(c").ReadObject()).Text);
            // The final lone hex digit is read as if followed by 0, so 4 gives 0x40.
            Assert.Equal(new byte[] { 0x41, 0x40 }, ((PdfString)Lex("<41 4").ReadObject()).Bytes);
            // A number with no "R" after it is only a number, and the lexer backs up to read on.
            var lx = Lex("12 0");
            // 12 is followed by 0 but no R, so each comes back as a plain number, and the third
            // read at the end of input gives null.
            Assert.Equal(12d, lx.ReadObjectOrRef());
            Assert.Equal(0d, lx.ReadObjectOrRef());
            Assert.Null(lx.ReadObject());
            // A dictionary cut off by endobj ends there and leaves the keyword to be read.
            lx = Lex("<< /A 1 endobj");
            Assert.Equal(1d, ((PdfDict)lx.ReadObject()).Get("A"));
            Assert.True(lx.Match("endobj"));
            double v;
            // TryNumber is lenient: the doubled sign still reads as 5, and the second decimal
            // point ends the number at 1.2.
            Assert.True(PdfLexer.TryNumber("--5", out v));
            Assert.Equal(5d, v);
            Assert.True(PdfLexer.TryNumber("1.2.3", out v));
            Assert.Equal(1.2, v);
        }

        [Fact]
        public void StringsDecodeWinAnsiUtf16AndUtf8()
        {
            // 0x93..0x94 are WinAnsi's curly quotes; 0xE9 stays Latin-1.
            Assert.Equal("“Café”", new PdfString(new byte[] { 0x93, 0x43, 0x61, 0x66, 0xE9, 0x94 }).Text);
            Assert.Equal("Ωmega", PdfString.FromText("Ωmega").Text);
            // EF BB BF is the UTF-8 byte order mark, so the following C3 BC decodes as ü.
            Assert.Equal("ü", new PdfString(new byte[] { 0xEF, 0xBB, 0xBF, 0xC3, 0xBC }).Text);
        }

        [Fact]
        public void GlyphNamesMapToText()
        {
            // A standard glyph name, a name with a .suffix (dropped), an underscore ligature, a
            // uni name with two four-digit codes, a u name with a five-digit code and the name bar
            // all map to text; one unknown component makes the whole name null.
            Assert.Equal("é", FontEncodings.GlyphToUnicode("eacute"));
            Assert.Equal("a", FontEncodings.GlyphToUnicode("a.sc"));
            Assert.Equal("ffi", FontEncodings.GlyphToUnicode("f_f_i"));
            Assert.Equal("AB", FontEncodings.GlyphToUnicode("uni00410042"));
            Assert.Equal("😀", FontEncodings.GlyphToUnicode("u1F600"));
            Assert.Equal("|", FontEncodings.GlyphToUnicode("bar"));
            Assert.Null(FontEncodings.GlyphToUnicode("x_nothing"));
        }

        [Fact]
        public void FontSplitsCodesByCodespace()
        {
            var f = new TextFont { Composite = true };
            // Each codespace entry holds a byte length, then the low and high code: one byte
            // 00–80, or two bytes 8140–9FFC.
            f.CodeSpace.Add(new[] { 1, 0x00, 0x80 });
            f.CodeSpace.Add(new[] { 2, 0x8140, 0x9FFC });
            // 41 is one byte and 81 40 makes a two-byte code; the trailing 9F has no second byte,
            // so it comes back as a one-byte code although it is above 80.
            var codes = f.Split(new byte[] { 0x41, 0x81, 0x40, 0x42, 0x9F });
            Assert.Equal(new[] { 0x41, 0x8140, 0x42, 0x9F }, codes.Select(c => c.Value));
            Assert.Equal(new[] { 1, 2, 1, 1 }, codes.Select(c => c.Length));
            // No ToUnicode table: a composite code stands for itself.
            Assert.Equal("A", f.Unicode(0x41));
        }
    }
}
