/*
 * Runs a fixed set of spreadsheet checks and writes a pass/fail report. Run resets the shared log
 * and counters, then calls Body, which drives Check and Expect; each compares a display string
 * with an expected one and bumps a counter. Body builds a workbook, recalculates it and checks the
 * displayed results. It then checks reference rewriting, a row insert, a 5000-cell chain, and
 * round trips through the native format, XLSX and CSV. The first coordinate given to Get and
 * SetInput is the zero-based row and the second is the column, so A21 is written at (20, 0).
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Dratazo.Sheets {

    /// <summary>Exercises the evaluator, the reference rewriter, native save, XLSX save and reload,
    /// and CSV export/import, writing PASS/FAIL per check to a report file.</summary>
    public static class SelfTest {

        /// <summary>
        /// Report text and tallies shared by Check, Expect and Run; Run clears all three at its
        /// start, so they hold only the current run's results.
        /// </summary>
        static StringBuilder _log;
        static int _pass;
        static int _fail;

        /// <summary>
        /// Compares what a cell shows, not its raw value: the computed value is formatted with the
        /// cell's own format, or with none when the cell is absent, and the raw input is logged
        /// beside the result.
        /// </summary>
        static void Check(Workbook wb, Sheet s, string addr, string expected) {
            // The first out value serves as the row index and the second as the column, matching
            // the argument order of Get.
            Addr.TryParse(addr, out int c, out int r);
            Cell cell = s.Get(c, r);
            string got = Formatter.Display(wb.GetValue(s, c, r), cell == null ? null : cell.FormatParser);
            bool ok = got == expected;
            if (ok) _pass++;
            else _fail++;
            _log.AppendLine((ok ? "PASS " : "FAIL ") + s.Name + "!" + addr + "  " + (cell == null ? "" : cell.Raw) + "  => " + got + (ok ? "" : "   (expected " + expected + ")"));
        }

        /// <summary>
        /// Like Check, but for any string the caller has already produced, such as rewritten
        /// formula text or a reloaded property turned into text.
        /// </summary>
        static void Expect(string what, string got, string expected) {
            bool ok = got == expected;
            if (ok) _pass++;
            else _fail++;
            _log.AppendLine((ok ? "PASS " : "FAIL ") + what + " => " + got + (ok ? "" : "   (expected " + expected + ")"));
        }

        public static int Run(string[] args) {
            _log = new StringBuilder();
            _pass = _fail = 0;
            // The report goes to the second argument when one is given, otherwise to a fixed file
            // in the temp folder.
            string outPath = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "dratazo-sheets-selftest.txt");
            try {
                Body();
            } catch (Exception ex) {
                _fail++;
                _log.AppendLine("EXCEPTION " + ex);
            }
            // The summary is put at the front only after Body finishes, because the counts are not
            // known before that.
            _log.Insert(0, "Dratazo Sheets self-test: " + _pass + " passed, " + _fail + " failed\r\n\r\n");
            File.WriteAllText(outPath, _log.ToString());
            // The exit code is 0 only when no check failed.
            return _fail == 0 ? 0 : 1;
        }

        static void Body() {
            var wb = Workbook.Blank();
            Sheet s = wb.Sheets[0];

            // Inputs for the main sheet.
            var data = new[,] {
                {"A1","10"},{"A2","20"},{"A3","30"},{"A4","abc"},{"A5",""},
                {"B1","=A1+A2*2"},{"B2","=(A1+A2)*2"},{"B3","=-2^2"},{"B4","=2^3^2"},{"B5","=10/4"},
                {"B6","=1/0"},{"B7","=A4+1"},{"B8","=\"x\"&A1&TRUE"},{"B9","=50%"},{"B10","=A1>=10"},
                {"C1","=SUM(A1:A5)"},{"C2","=AVERAGE(A1:A3)"},{"C3","=MIN(A1:A3)+MAX(A1:A3)"},{"C4","=COUNT(A1:A5)"},
                {"C5","=COUNTA(A1:A5)"},{"C6","=COUNTBLANK(A1:A5)"},{"C7","=PRODUCT(A1:A2)"},{"C8","=MEDIAN(A1:A3,100)"},
                {"C9","=SUM(A:A)"},{"C10","=sum($a$1:a2)"},
                {"D1","=IF(A1>5,\"big\",\"small\")"},{"D2","=IFERROR(1/0,\"oops\")"},{"D3","=AND(TRUE,A1>5)"},
                {"D4","=OR(FALSE,A1>50)"},{"D5","=NOT(TRUE)"},{"D6","=ROUND(2.675,2)"},{"D7","=ROUNDUP(1.21,1)"},
                {"D8","=ROUNDDOWN(-1.29,1)"},{"D9","=INT(-3.5)"},{"D10","=ABS(-4)+SQRT(16)+POWER(2,10)+MOD(-7,3)"},
                {"E1","=LEN(\"hello\")"},{"E2","=UPPER(\"ab\")&LOWER(\"CD\")"},{"E3","=TRIM(\"  a   b  \")"},
                {"E4","=LEFT(\"hello\",2)&RIGHT(\"hello\",2)&MID(\"hello\",2,3)"},{"E5","=CONCAT(A1:A3)"},
                {"E6","=CONCATENATE(\"a\",1,\"b\")"},{"E7","=TEXT(1234.5,\"#,##0.00\")"},{"E8","=TEXT(0.256,\"0.0%\")"},
                {"E9","=TEXT(45000,\"yyyy-mm-dd\")"},{"E10","=ROUND(PI(),4)"},
                {"F1","=SUMIF(A1:A3,\">15\")"},{"F2","=COUNTIF(A1:A4,\">=20\")"},{"F3","=AVERAGEIF(A1:A3,\"<>20\")"},
                {"F4","=VLOOKUP(\"pear\",H1:I3,2,FALSE)"},{"F5","=HLOOKUP(\"q2\",H5:J6,2,FALSE)"},{"F6","=INDEX(H1:I3,2,2)"},
                {"F7","=MATCH(\"plum\",H1:H3,0)"},{"F8","=VLOOKUP(25,A1:B3,2)"},{"F9","=VLOOKUP(\"kiwi\",H1:I3,2,FALSE)"},
                {"F10","=nosuch(1)"},
                {"G1","=G2+1"},{"G2","=G1+1"},{"G3","=Sheet2!A1*2"},{"G4","=YEAR(DATE(2024,3,15))"},
                {"G5","=COUNTIF(H1:H3,\"p*\")"},{"G6","=RANDBETWEEN(5,5)"},{"G7","=1+"},{"G8","=SUM(A1:A3)/COUNT(A1:A3)=AVERAGE(A1:A3)"},
                {"G9","=MAX(A1:A3)-MIN(A1:A3)"},{"G10","=\"a\"<\"B\""},
                {"H1","apple"},{"I1","1.5"},{"H2","pear"},{"I2","2.25"},{"H3","plum"},{"I3","3"},{"H5","q1"},{"I5","q2"},
                {"J5","q3"},{"H6","100"},{"I6","200"},{"J6","300"}
            };
            var other = new Sheet("Sheet2");
            wb.Sheets.Add(other);
            // Sheet2!A1 holds 21 so that G3, =Sheet2!A1*2, should show 42 through a cross-sheet
            // reference.
            wb.SetInput(other, 0, 0, "21");
            for (int i = 0; i < data.GetLength(0); i++) {
                Addr.TryParse(data[i, 0], out int c, out int r);
                wb.SetInput(s, c, r, data[i, 1]);
            }
            // One recalculation runs after all inputs, so formulas that refer to cells entered
            // later in the table still see those values.
            wb.Recalc();

            // Several values pin down operator rules. B3 =-2^2 gives 4, so negation applies before
            // the power, and B4 =2^3^2 gives 64, so powers group left as (2^3)^2. Over A1:A5,
            // COUNT sees three numbers, COUNTA sees four non-empty cells because abc counts, and
            // COUNTBLANK sees the one empty cell. G1 and G2 refer to each other and both show
            // #CIRC!, while the incomplete G7 shows #ERROR!.
            var expect = new[,] {
                {"B1","50"},{"B2","60"},{"B3","4"},{"B4","64"},{"B5","2.5"},{"B6","#DIV/0!"},{"B7","#VALUE!"},{"B8","x10TRUE"},{"B9","0.5"},{"B10","TRUE"},
                {"C1","60"},{"C2","20"},{"C3","40"},{"C4","3"},{"C5","4"},{"C6","1"},{"C7","200"},{"C8","25"},{"C9","60"},{"C10","30"},
                {"D1","big"},{"D2","oops"},{"D3","TRUE"},{"D4","FALSE"},{"D5","FALSE"},{"D6","2.68"},{"D7","1.3"},{"D8","-1.2"},{"D9","-4"},{"D10","1034"},
                {"E1","5"},{"E2","ABcd"},{"E3","a b"},{"E4","heloell"},{"E5","102030"},{"E6","a1b"},{"E7","1,234.50"},{"E8","25.6%"},{"E9","2023-03-15"},{"E10","3.1416"},
                {"F1","50"},{"F2","2"},{"F3","20"},{"F4","2.25"},{"F5","200"},{"F6","2.25"},{"F7","3"},{"F8","60"},{"F9","#N/A"},{"F10","#NAME?"},
                {"G1","#CIRC!"},{"G2","#CIRC!"},{"G3","42"},{"G4","2024"},{"G5","2"},{"G6","5"},{"G7","#ERROR!"},{"G8","TRUE"},{"G9","20"},{"G10","TRUE"}
            };
            for (int i = 0; i < expect.GetLength(0); i++) Check(wb, s, expect[i, 0], expect[i, 1]);

            // Row 9, column 2 is C10; its lowercase input is expected back in uppercase with its
            // dollar signs kept.
            Expect("normalize =sum($a$1:a2)", s.Get(9, 2).Raw, "=SUM($A$1:A2)");

            // Typed inputs: currency, percent, date, and number formats chosen from them.
            wb.SetInput(s, 20, 0, "$1,234.5");
            wb.SetInput(s, 21, 0, "12.5%");
            wb.SetInput(s, 22, 0, "2024-01-15");
            // Each typed input is expected to pick its own display format, so the formatted text
            // is checked rather than the bare number.
            Check(wb, s, "A21", "$1,234.50");
            Check(wb, s, "A22", "12.5%");
            Check(wb, s, "A23", "1/15/2024");

            // Reference rewriting, straight.
            Expect("shift A1+$B$2+B$3 by (2,1)", RefRewriter.Shift("=A1+$B$2+B$3", 2, 1), "=B3+$B$2+C$3");
            // Shift moves relative parts by rows, then columns, so with (2,1) A1 becomes B3 while
            // $-fixed parts stay put; moving A1 up one row leaves the sheet and yields #REF!.
            Expect("shift off-sheet", RefRewriter.Shift("=A1", -1, 0), "=#REF!");
            Expect("insert rows", RefRewriter.InsertRows("=SUM(A1:A5)+A7", "S", "S", 2, 2), "=SUM(A1:A7)+A9");
            // Deleting two rows from index 2 removes rows 3 and 4. The range A1:A5 shrinks to
            // A1:A3, a single reference inside the removed rows becomes #REF!, and A9 below them
            // moves up to A7.
            Expect("delete rows", RefRewriter.DeleteRows("=SUM(A1:A5)+A3+A9", "S", "S", 2, 2), "=SUM(A1:A3)+#REF!+A7");
            // Only references to the edited sheet move, so Other!B1 stays as it is.
            Expect("insert cols", RefRewriter.InsertCols("=B1+Other!B1", "S", "S", 0, 1), "=C1+Other!B1");
            Expect("delete cols", RefRewriter.DeleteCols("=SUM(A1:D1)", "S", "S", 1, 2), "=SUM(A1:B1)");
            // The new name contains a space, so every reference to it is expected in quoted form.
            Expect("rename sheet", RefRewriter.RenameSheet("=Sheet2!A1+'Sheet2'!B2", "Sheet2", "My Data"), "='My Data'!A1+'My Data'!B2");

            // Structural edit through the workbook operation.
            var wb2 = Workbook.Blank();
            Sheet s2 = wb2.Sheets[0];
            wb2.SetInput(s2, 0, 0, "1");
            wb2.SetInput(s2, 1, 0, "2");
            wb2.SetInput(s2, 2, 0, "=SUM(A1:A2)");
            // Inserting one row at index 1 pushes A2 and the sum in A3 down one row, and the sum
            // should widen to A1:A3. After A2 is set to 5, A4 shows 1 + 5 + 2 = 8.
            wb2.InsertRows(s2, 1, 1);
            wb2.SetInput(s2, 1, 0, "5");
            wb2.Recalc();
            Check(wb2, s2, "A4", "8");
            Expect("formula after insert", s2.Get(3, 0).Raw, "=SUM(A1:A3)");

            // A long dependency chain.
            var wb3 = Workbook.Blank();
            Sheet s3 = wb3.Sheets[0];
            wb3.SetInput(s3, 0, 0, "=A2+1");
            // A1 is =A2+1, each row down to A4999 adds one to the cell below it, and A5000 holds
            // 0. Values therefore climb from 0 at A5000 to 4999 at A1 through a chain of 5000
            // dependencies.
            for (int r = 1; r < 5000; r++) wb3.SetInput(s3, r, 0, r == 4999 ? "0" : "=A" + (r + 2) + "+1");
            wb3.Recalc();
            Check(wb3, s3, "A1", "4999");

            // Native save and reload.
            string dir = Path.Combine(Path.GetTempPath(), "dratazo-sheets-selftest");
            // Bold, a fill, a width for column index 7 and one chart are set just before saving,
            // so the reload checks that formatting, layout and charts survive, not only values.
            Directory.CreateDirectory(dir);
            s.Get(0, 0).EnsureFmt().Bold = true;
            s.Get(0, 0).FormatParser.Fill = "#FFFF00";
            s.ColW[7] = 120;
            s.Charts.Add(new ChartModel());
            string native = Path.Combine(dir, "t.cwsheet");
            FileIO.SaveNative(wb, native);
            Workbook back = FileIO.Load(native);
            Check(back, back.Sheets[0], "C1", "60");
            Check(back, back.Sheets[0], "G3", "42");
            Expect("native bold", back.Sheets[0].Get(0, 0).FormatParser.Bold.ToString(), "True");
            Expect("native chart", back.Sheets[0].Charts.Count.ToString(), "1");

            // XLSX save and reload.
            string xlsx = Path.Combine(dir, "t.xlsx");
            // The same workbook goes through XLSX. The checks cover computed values, the
            // cross-sheet reference, typed formats, the formula text in C1, A1's bold and fill,
            // the column width and the second sheet's name.
            Xlsx.Save(wb, xlsx);
            Workbook x = Xlsx.Load(xlsx);
            Sheet xs = x.Sheets[0];
            Check(x, xs, "C1", "60");
            Check(x, xs, "D1", "big");
            Check(x, xs, "E5", "102030");
            Check(x, xs, "G3", "42");
            Check(x, xs, "A21", "$1,234.50");
            Check(x, xs, "A22", "12.5%");
            Check(x, xs, "A23", "1/15/2024");
            Check(x, xs, "H2", "pear");
            Expect("xlsx formula text", xs.Get(0, 2).Raw, "=SUM(A1:A5)");
            // FormatParser can be null after reload, so these checks report False or null instead
            // of throwing.
            Expect("xlsx bold", ((xs.Get(0, 0).FormatParser != null) && xs.Get(0, 0).FormatParser.Bold).ToString(), "True");
            Expect("xlsx fill", xs.Get(0, 0).FormatParser == null ? "null" : xs.Get(0, 0).FormatParser.Fill, "#FFFF00");
            Expect("xlsx col width", xs.ColWidth(7).ToString(CultureInfo.InvariantCulture), "120");
            Expect("xlsx sheets", x.Sheets.Count + " " + x.Sheets[1].Name, "2 Sheet2");

            // CSV out and back in.
            string csv = Path.Combine(dir, "t.csv");
            // Only the main sheet is exported; the reload checks one computed number and one text
            // result.
            File.WriteAllText(csv, FileIO.ExportCsv(wb, s));
            Workbook cw = FileIO.Load(csv);
            Check(cw, cw.Sheets[0], "C1", "60");
            Check(cw, cw.Sheets[0], "E3", "a b");
        }
    }
}
