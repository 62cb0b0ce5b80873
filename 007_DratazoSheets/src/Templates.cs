/*
 * Builds two ready-made sample workbooks, a monthly budget and a class grade book, by writing raw
 * cell inputs and layering formatting onto a fresh Workbook. The private helpers Set and Style
 * turn A1-style addresses into row and column indices and delegate the work to the Workbook and
 * Sheet. Each builder calls Workbook.Recalc once, after every input and style is in place, and
 * returns the finished workbook.
 */
using System;

namespace Dratazo.Sheets {
    /// <summary>Built-in starter spreadsheets. Every sheet teaches a habit: formulas total, relative references,
    /// IF logic, a chart. Striped rows, bold header, a single warm accent - beauty over typography.</summary>
    public static class Templates {
        const string Moss = "#3D7A55";
        const string Band = "#EFF4EE";
        const string Total = "#DCE8DE";

        /// <summary>
        /// Ignores whether the address parsed, so every literal passed in must be a valid A1
        /// address.
        /// </summary>
        static void Set(Workbook wb, Sheet s, string addr, string raw) {
            int r, c;
            Addr.TryParse(addr, out r, out c);
            wb.SetInput(s, r, c, raw, true);
        }

        /// <summary>
        /// Visits every cell of the range inclusively, creating missing cells. Each lambda sets
        /// only the properties it names, so later calls layer onto earlier ones: row 13 gets the
        /// Total fill first and the currency format afterwards.
        /// </summary>
        static void Style(Sheet s, string range, Action<CellFormat> a) {
            CellRange g;
            Addr.TryParseRange(range, out g);
            for (int r = g.Row1; r <= g.Row2; r++)
                for (int c = g.Col1; c <= g.Col2; c++) a(s.GetOrCreate(r, c).EnsureFmt());
        }

        /// <summary>Monthly budget: income, themed expenses with Actual, Difference = Budget - Actual,
        /// a Total row of SUMs, then an "At a glance" block with computed KPIs, and a column chart that
        /// reads the table above. Numbers are currency with 2 decimals; Budget/Actual align right.</summary>
        public static Workbook Budget() {
            var wb = new Workbook();
            var s = new Sheet("Budget");
            wb.Sheets.Add(s);

            Set(wb, s, "A1", "Monthly Budget");
            Style(s, "A1", f => { f.Bold = true; f.FontSize = 18; f.FontColor = Moss; });
            s.RowH[0] = 34;

            Set(wb, s, "A2", "Month of"); Set(wb, s, "B2", "=TODAY()");
            Style(s, "A2:B2", f => { f.FontColor = "#6D675A"; });
            Style(s, "B2", f => f.Align = HAlign.Left);

            string[] cols = { "Category", "Budget", "Actual", "Difference" };
            for (int c = 0; c < cols.Length; c++) Set(wb, s, Addr.Name(3, c), cols[c]);
            Style(s, "A4:D4", f => { f.Bold = true; f.Fill = Moss; f.FontColor = "#FFFFFF"; });
            Style(s, "B4:D4", f => f.Align = HAlign.Right);

            object[,] items = {
                { "Rent", "1200", "1200" }, { "Groceries", "400", "452.30" }, { "Utilities", "150", "138.75" },
                { "Transport", "120", "96" }, { "Internet & phone", "60", "60" }, { "Entertainment", "100", "143.50" },
                { "Savings", "300", "300" }, { "Other", "80", "41.20" }
            };
            for (int i = 0; i < items.GetLength(0); i++) {
                // Item i lands on 0-based row 4 + i, which is sheet row r + 1. For i = 0 the
                // Difference formula is "=B5-C5", and for the last item (i = 7) it is row 12,
                // matching the B5:B12 ranges summed below.
                int r = 4 + i;
                Set(wb, s, Addr.Name(r, 0), (string)items[i, 0]);
                Set(wb, s, Addr.Name(r, 1), (string)items[i, 1]);
                Set(wb, s, Addr.Name(r, 2), (string)items[i, 2]);
                Set(wb, s, Addr.Name(r, 3), "=B" + (r + 1) + "-C" + (r + 1));
                // Odd i stripes sheet rows 6, 8, 10 and 12 (Groceries, Transport, Entertainment,
                // Other).
                if (i % 2 == 1) Style(s, "A" + (r + 1) + ":D" + (r + 1), f => f.Fill = Band);
            }

            Set(wb, s, "A13", "Total");
            // With the sample data the totals are 2410 budgeted and 2431.75 actual, so D13 is
            // -21.75.
            Set(wb, s, "B13", "=SUM(B5:B12)");
            Set(wb, s, "C13", "=SUM(C5:C12)");
            Set(wb, s, "D13", "=SUM(D5:D12)");
            Style(s, "A13:D13", f => { f.Bold = true; f.Fill = Total; });
            Style(s, "B5:D13", f => { f.Num = NumberFormat.Currency; f.Decimals = 2; });

            // KPIs.
            Set(wb, s, "A15", "Spent of budget"); Set(wb, s, "B15", "=C13/B13");
            Style(s, "B15", f => { f.Num = NumberFormat.Percent; f.Decimals = 1; f.Bold = true; });
            // Finds the largest Actual (Rent, 1200) and returns the category on the same row. A
            // match type of 0 means exact match, so on a tie the first row wins.
            Set(wb, s, "A16", "Biggest expense"); Set(wb, s, "B16", "=INDEX(A5:A12,MATCH(MAX(C5:C12),C5:C12,0))");
            // Counts negative differences: Groceries (-52.30) and Entertainment (-43.50) give 2.
            Set(wb, s, "A17", "Over-budget items"); Set(wb, s, "B17", "=COUNTIF(D5:D12,\"<0\")");
            Set(wb, s, "A18", "Status"); Set(wb, s, "B18", "=IF(D13>=0,\"On track\",\"Over budget\")");
            Style(s, "B16:B18", f => f.Align = HAlign.Right);
            Style(s, "A15:A18", f => f.FontColor = "#6D675A");

            s.ColW[0] = 150; s.ColW[1] = 100; s.ColW[2] = 100; s.ColW[3] = 100;
            var ch = new ChartModel();
            // The range starts at the header row and spans Category, Budget and Actual, leaving
            // out Difference.
            ch.Type = "Column"; ch.Range = "A4:C12"; ch.Title = "Budget vs. actual";
            ch.Left = s.ColLeft(5); ch.Top = s.RowTop(1); ch.Width = 470; ch.Height = 290;
            s.Charts.Add(ch);
            // Evaluates all the formulas written above, including =TODAY() in B2, before the
            // workbook is handed back.
            wb.Recalc();
            return wb;
        }

        /// <summary>Grade book: 10 students, three scored tests, an average (one decimal), a letter grade
        /// from nested IFs and a pass/fail result, plus class-average / highest / lowest, a
        /// pass count and the top student.</summary>
        public static Workbook GradeBook() {
            var wb = new Workbook();
            var s = new Sheet("Grades");
            wb.Sheets.Add(s);

            Set(wb, s, "A1", "Grade Book");
            Style(s, "A1", f => { f.Bold = true; f.FontSize = 18; f.FontColor = Moss; });
            s.RowH[0] = 34;
            Set(wb, s, "A2", "Class 3B - Term 1");
            Style(s, "A2", f => { f.FontColor = "#6D675A"; f.Italic = true; });

            string[] cols = { "Student", "Test 1", "Test 2", "Test 3", "Average", "Grade", "Result" };
            for (int c = 0; c < cols.Length; c++) Set(wb, s, Addr.Name(3, c), cols[c]);
            Style(s, "A4:G4", f => { f.Bold = true; f.Fill = Moss; f.FontColor = "#FFFFFF"; });
            Style(s, "B4:G4", f => f.Align = HAlign.Center);

            string[] names = { "Amina", "Youssef", "Sara", "Omar", "Lina", "Karim", "Nour", "Adam", "Salma", "Hamza" };
            int[,] marks = { { 88, 92, 79 }, { 72, 65, 70 }, { 95, 98, 91 }, { 55, 61, 58 }, { 81, 77, 85 },
                             { 67, 72, 74 }, { 90, 84, 88 }, { 48, 59, 62 }, { 76, 81, 79 }, { 84, 69, 91 } };
            for (int i = 0; i < names.Length; i++) {
                // Every row formula below is built from xl, so student i always refers to its own
                // scores.
                int r = 4 + i, xl = r + 1;   // 0-based row r holds 1-based row xl
                Set(wb, s, Addr.Name(r, 0), names[i]);
                for (int t = 0; t < 3; t++) Set(wb, s, Addr.Name(r, 1 + t), marks[i, t].ToString());
                // Amina's scores of 88, 92 and 79 average to 86.33, which rounds to 86.3.
                Set(wb, s, Addr.Name(r, 4), "=ROUND(AVERAGE(B" + xl + ":D" + xl + "),1)");
                // Thresholds are tested from highest to lowest, so the first true branch decides
                // the letter: 86.3 fails the test for 90 and passes the one for 80, giving "B".
                Set(wb, s, Addr.Name(r, 5), "=IF(E" + xl + ">=90,\"A\",IF(E" + xl + ">=80,\"B\",IF(E" + xl + ">=70,\"C\",IF(E" + xl + ">=60,\"D\",\"F\"))))");
                // Uses the same 60 cut-off as the D grade, so every F is a Fail. Omar (58) and
                // Adam (56.3) fail.
                Set(wb, s, Addr.Name(r, 6), "=IF(E" + xl + ">=60,\"Pass\",\"Fail\")");
                if (i % 2 == 1) Style(s, "A" + xl + ":G" + xl, f => f.Fill = Band);
            }
            Style(s, "B5:G14", f => f.Align = HAlign.Center);
            Style(s, "E5:E14", f => { f.Bold = true; f.Num = NumberFormat.Number; f.Decimals = 1; });

            Set(wb, s, "A16", "Class average"); Set(wb, s, "B16", "=AVERAGE(B5:B14)"); Set(wb, s, "C16", "=AVERAGE(C5:C14)");
            Set(wb, s, "D16", "=AVERAGE(D5:D14)"); Set(wb, s, "E16", "=AVERAGE(E5:E14)");
            Set(wb, s, "A17", "Highest"); Set(wb, s, "B17", "=MAX(B5:B14)"); Set(wb, s, "C17", "=MAX(C5:C14)");
            Set(wb, s, "D17", "=MAX(D5:D14)"); Set(wb, s, "E17", "=MAX(E5:E14)");
            Set(wb, s, "A18", "Lowest"); Set(wb, s, "B18", "=MIN(B5:B14)"); Set(wb, s, "C18", "=MIN(C5:C14)");
            Set(wb, s, "D18", "=MIN(D5:D14)"); Set(wb, s, "E18", "=MIN(E5:E14)");
            Style(s, "A16:E18", f => f.Bold = true);
            Style(s, "B16:E18", f => { f.Num = NumberFormat.Number; f.Decimals = 1; f.Align = HAlign.Center; });
            Style(s, "A16:G16", f => f.Fill = Total);

            // Joins the pass count and the student count into text, producing "8 of 10" with the
            // sample marks.
            Set(wb, s, "A20", "Students passed"); Set(wb, s, "B20", "=COUNTIF(G5:G14,\"Pass\")&\" of \"&COUNTA(A5:A14)");
            // Sara's average of 94.7 is the highest, so her name is returned. The exact match
            // returns the first student on a tie.
            Set(wb, s, "A21", "Top student"); Set(wb, s, "B21", "=INDEX(A5:A14,MATCH(MAX(E5:E14),E5:E14,0))");
            Style(s, "B20:B21", f => f.Bold = true);

            s.ColW[0] = 130;
            // Columns 1 to 6 are the six data columns B through G; only the name column is wider.
            for (int c = 1; c <= 6; c++) s.ColW[c] = 76;
            wb.Recalc();
            return wb;
        }
    }
}
