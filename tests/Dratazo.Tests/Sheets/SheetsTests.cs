/*
 * Tests for the spreadsheet library: each test fills a blank workbook by cell address or loads a
 * file, then checks stored input, computed values or the text a user would see. Book builds and
 * recalculates a workbook from address/input pairs, and Shown formats one cell's value. File tests
 * save to and load from random temp paths, where the extension selects the format under test.
 */
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using Dratazo.Sheets;
using Xunit;

namespace Dratazo.Tests.Sheets
{
    public class SheetsTests
    {
        /// <summary>
        /// Takes alternating address and input strings. Each address is parsed to a zero-based row
        /// and column, so "B1" becomes row 0, column 1. Recalc runs once after all inputs, so a
        /// formula may refer to a cell set after it.
        /// </summary>
        static (Workbook, Sheet) Book(params string[] cells)
        {
            var wb = Workbook.Blank();
            Sheet s = wb.Sheets[0];
            for (int i = 0; i < cells.Length; i += 2)
            {
                Addr.TryParse(cells[i], out int r, out int c);
                wb.SetInput(s, r, c, cells[i + 1]);
            }
            wb.Recalc();
            return (wb, s);
        }

        /// <summary>
        /// A cell that was never created gives a null format, so its value is displayed with no
        /// format.
        /// </summary>
        static string Shown(Workbook wb, Sheet s, string addr)
        {
            Addr.TryParse(addr, out int r, out int c);
            Cell cell = s.Get(r, c);
            return Formatter.Display(wb.GetValue(s, r, c), cell == null ? null : cell.FormatParser);
        }

        /// <summary>
        /// Only builds a unique name in the temp folder; nothing is created until a test writes to
        /// it.
        /// </summary>
        static string Temp(string ext) { return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ext); }

        [Fact]
        public void SelfTestPasses()
        {
            string report = Temp(".txt");
            // The report path is passed as an argument, and its text becomes the failure message.
            int code = SelfTest.Run(new[] { "--selftest", report });
            Assert.True(code == 0, File.ReadAllText(report));
        }

        [Fact]
        public void FormulasEvaluateAcrossFunctionFamilies()
        {
            var (wb, s) = Book("A1", "4", "A2", "6", "A3", "pear",
                "B1", "=SUM(A1:A2)*2", "B2", "=IF(A1>5,\"big\",\"small\")", "B3", "=UPPER(LEFT(A3,2))",
                "B4", "=INDEX(A1:A3,MATCH(\"pear\",A1:A3,0))", "B5", "=ROUND(AVERAGE(A1:A2)/3,2)");
            // A1+A2 is 10, and doubled that is 20. A1 is 4, so the IF takes "small". LEFT gives
            // "pe", which UPPER turns into "PE".
            Assert.Equal("20", Shown(wb, s, "B1"));
            Assert.Equal("small", Shown(wb, s, "B2"));
            Assert.Equal("PE", Shown(wb, s, "B3"));
            // MATCH finds "pear" at position 3 with exact mode 0, and INDEX returns the third
            // cell.
            Assert.Equal("pear", Shown(wb, s, "B4"));
            // The average is 5, and 5/3 is 1.666…, which rounds to 1.67.
            Assert.Equal("1.67", Shown(wb, s, "B5"));
        }

        [Theory]
        [InlineData(".cwsheet")]
        [InlineData(".xlsx")]
        public void TemplateRoundTripsKeepingValuesFormulasFormatsAndWidths(string ext)
        {
            Workbook wb = Templates.Budget();
            wb.Recalc();
            string path = Temp(ext);
            FileIO.Save(wb, path);
            Workbook back = FileIO.Load(path);
            Assert.Equal(wb.Sheets.Count, back.Sheets.Count);
            for (int i = 0; i < wb.Sheets.Count; i++)
            {
                Sheet a = wb.Sheets[i], b = back.Sheets[i];
                Assert.Equal(a.Name, b.Name);
                foreach (var kv in a.Cells)
                {
                    int r = Sheet.KeyRow(kv.Key), c = Sheet.KeyCol(kv.Key);
                    Cell bc = b.Get(r, c);
                    // Empty cells are skipped, since a reloaded sheet need not hold them.
                    if (kv.Value.Raw.Length == 0) continue;
                    Assert.NotNull(bc);
                    // Only formulas are compared as raw text; literals are checked through their
                    // displayed value below.
                    if (kv.Value.IsFormula) Assert.Equal(kv.Value.Raw, bc.Raw);
                    Assert.Equal(Shown(wb, a, Addr.Name(r, c)), Shown(back, b, Addr.Name(r, c)));
                    // Default formats are not compared, so a format object created on load does
                    // not cause a mismatch.
                    if (kv.Value.FormatParser != null && !kv.Value.FormatParser.IsDefault)
                        Assert.Equal(kv.Value.FormatParser.Key(), bc.FormatParser.Key());
                }
                // Widths are compared with precision 0, which allows small rounding from the file
                // format.
                foreach (var w in a.ColW) Assert.Equal(w.Value, b.ColW[w.Key], 0);
            }
        }

        [Fact]
        public void CsvImportDetectsDelimiterAndKeepsQuotedFields()
        {
            string path = Temp(".csv");
            // Semicolons separate the header, and the first quoted field contains a semicolon.
            // Doubled quotes inside quotes stand for one quote character.
            File.WriteAllText(path, "name;note;qty\n\"Smith; J\";\"said \"\"hi\"\"\";3\n");
            Workbook wb = FileIO.Load(path);
            Sheet s = wb.Sheets[0];
            Assert.Equal("Smith; J", Shown(wb, s, "A2"));
            Assert.Equal("said \"hi\"", Shown(wb, s, "B2"));
            // The qty cell, C2 (row 1, column 2), is stored as the number 3.0, not as text.
            Assert.Equal(3.0, wb.GetValue(s, 1, 2));
            // Each line of this sample has more tabs than commas, so tab is chosen.
            Assert.Equal('\t', FileIO.DetectDelimiter("a\tb\tc\n1,2\t3\t4"));
        }

        [Fact]
        public void DeletingRowsTurnsReferencesIntoTheBandIntoRefErrors()
        {
            var (wb, s) = Book("A1", "1", "A2", "2", "A3", "3", "A5", "5", "B1", "=A2+A5", "B6", "=SUM(A1:A5)");
            // Row index 1 (A2) is removed. B1 had pointed at A2, so it becomes #REF!, and its A5
            // reference shifts to A4. B6 moves to B5, and its range shrinks to A1:A4, which holds
            // 1, 3 and 5, giving 9.
            wb.DeleteRows(s, 1, 1);
            wb.Recalc();
            Assert.Equal("=#REF!+A4", s.Get(0, 1).Raw);
            Assert.Equal("#REF!", Shown(wb, s, "B1"));
            Assert.Equal("=SUM(A1:A4)", s.Get(4, 1).Raw);
            Assert.Equal("9", Shown(wb, s, "B5"));
        }

        [Fact]
        public void CurrencyAndPercentInputParseAndDisplay()
        {
            // The "$" and the thousands comma are stripped, and the currency format comes back
            // through nf.
            object v = Formatter.ParseInput("$1,234.5", out NumberFormat nf, out int dec);
            Assert.Equal(1234.5, v);
            Assert.Equal(NumberFormat.Currency, nf);
            var (wb, s) = Book("A1", "$1,234.5", "A2", "12.5%", "A3", "=-A1");
            Assert.Equal("$1,234.50", Shown(wb, s, "A1"));
            Assert.Equal("12.5%", Shown(wb, s, "A2"));
            // The percent input is stored as a fraction: 12.5% gives 0.125.
            Assert.Equal(0.125, wb.GetValue(s, 1, 0));
            // The minus sign goes before the currency symbol.
            Assert.Equal("-$1,234.50", Formatter.Display(-1234.5, new CellFormat { Num = NumberFormat.Currency }));
        }

        [Fact]
        public void EngineErrorPaths()
        {
            // A3 and A4 refer to each other, so the cycle is reported on A3. Adding text to a
            // number gives #VALUE!.
            var (wb, s) = Book("A1", "=1+", "A2", "=1/0", "A3", "=A4+1", "A4", "=A3+1", "A5", "=nosuch(1)", "A6", "=\"a\"+1");
            Assert.Equal("#ERROR!", Shown(wb, s, "A1"));
            Assert.Equal("#DIV/0!", Shown(wb, s, "A2"));
            Assert.Equal("#CIRC!", Shown(wb, s, "A3"));
            Assert.Equal("#NAME?", Shown(wb, s, "A5"));
            Assert.Equal("#VALUE!", Shown(wb, s, "A6"));
        }

        [Fact]
        public void TextFormattedLiteralStaysTextWhenRowsAreInserted()
        {
            var (wb, s) = Book("B3", "7");
            // The Text format is set before the input, so "=B3" is stored as literal text. After
            // the row insert, B3 moves down, but A1 must keep its raw text unchanged.
            s.GetOrCreate(0, 0).EnsureFmt().Num = NumberFormat.Text;
            wb.SetInput(s, 0, 0, "=B3");
            wb.InsertRows(s, 1, 1);
            wb.Recalc();
            Assert.Equal("=B3", s.Get(0, 0).Raw);
            Assert.Equal("=B3", Shown(wb, s, "A1"));
        }

        [Fact]
        public void SubstituteInstanceBelowOneAndWeekdayReturnType()
        {
            // SUBSTITUTE with instance 0 gives an error that IFERROR replaces with "bad". The date
            // is a Monday: return type 2 numbers Monday as 1, type 3 numbers it 0, and type 12
            // starts the week on Tuesday, which makes Monday 7.
            var (wb, s) = Book("A1", "=IFERROR(SUBSTITUTE(\"abc\",\"b\",\"x\",0),\"bad\")",
                "A2", "=WEEKDAY(DATE(2024,1,15),2)", "A3", "=WEEKDAY(DATE(2024,1,15),3)", "A4", "=WEEKDAY(DATE(2024,1,15),12)");
            Assert.Equal("bad", Shown(wb, s, "A1"));
            Assert.Equal("1", Shown(wb, s, "A2"));
            Assert.Equal("0", Shown(wb, s, "A3"));
            Assert.Equal("7", Shown(wb, s, "A4"));
        }

        [Fact]
        public void NonAsciiDigitsInAFormulaGiveAnErrorNotACrash()
        {
            var (wb, s) = Book("A1", "=\u0661+1");
            Assert.Equal("#ERROR!", Shown(wb, s, "A1"));
        }

        [Fact]
        public void XlsxDateFormatWithALocaleTagLoadsAsDate()
        {
            // A currency input gives the saved workbook a non-default number format.
            var (wb, _) = Book("A1", "$5");
            string path = Temp(".xlsx");
            FileIO.Save(wb, path);
            // The styles entry is read, deleted and written again, so each formatCode becomes a
            // date pattern led by a bracketed locale tag.
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Update))
            {
                ZipArchiveEntry e = zip.GetEntry("xl/styles.xml");
                string xml; using (var r = new StreamReader(e.Open())) xml = r.ReadToEnd();
                e.Delete();
                using (var w = new StreamWriter(zip.CreateEntry("xl/styles.xml").Open()))
                    w.Write(Regex.Replace(xml, "formatCode=\"[^\"]*\"", "formatCode=\"[$-409]dd/mm/yyyy\""));
            }
            // On load, the locale tag must not stop the pattern from being recognized as a date.
            Assert.Equal(NumberFormat.Date, FileIO.Load(path).Sheets[0].Get(0, 0).FormatParser.Num);
        }
    }
}
