/*
 * Keeps a reading position per PDF path in a text file of "path|page" lines, most recently set
 * first and capped at 200 entries. Get returns -1 for a null path, an unknown or unreadable entry,
 * or any I/O error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dratazo.PDF
{
    // Remembers how far the reader has read in each PDF. Purely local.
    public static class Positions
    {
        static string FilePath { get { return Path.Combine(Dratazo.Common.Theme.DataDir("PDF"), "positions.txt"); } }

        public static int Get(string path)
        {
            try
            {
                if (path == null || !File.Exists(FilePath)) return -1;
                foreach (var line in File.ReadAllLines(FilePath))
                {
                    // Splits at the last bar and compares paths ignoring case; a line with nothing
                    // before the bar is skipped.
                    var cut = line.LastIndexOf('|');
                    if (cut > 0 && string.Equals(line.Substring(0, cut), path, StringComparison.OrdinalIgnoreCase))
                    { int p; return int.TryParse(line.Substring(cut + 1), out p) ? p : -1; }
                }
            }
            catch { }
            return -1;
        }

        public static void Set(string path, int page)
        {
            if (path == null) return;
            try
            {
                var lines = File.Exists(FilePath) ? File.ReadAllLines(FilePath).ToList() : new List<string>();
                // Removes the old entry for this path and any line lacking a path before a bar,
                // then puts the new entry on top, so trimming past 200 drops the least recently
                // set.
                lines.RemoveAll(l => { var c = l.LastIndexOf('|'); return c <= 0 || string.Equals(l.Substring(0, c), path, StringComparison.OrdinalIgnoreCase); });
                lines.Insert(0, path + "|" + page);
                if (lines.Count > 200) lines.RemoveRange(200, lines.Count - 200);
                File.WriteAllLines(FilePath, lines.ToArray());
            }
            catch { }
        }
    }
}
