/*
 * Keeps each program's list of recently used files, most recent first, as full paths in a text
 * file under that program's data folder. Add reads the list through Get, moves the path to the
 * front, trims the list and rewrites the file. Panel reads the list again and builds one clickable
 * row for each path that still exists on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Dratazo.Common
{
    /// <summary>Each program's recently used files, newest first, one path a line.</summary>
    public static class Recent
    {
        const int Max = 12;

        static string FileOf(string app) { return Path.Combine(Theme.DataDir(app), "recent.txt"); }

        public static List<string> Get(string app)
        {
            var list = new List<string>();
            try
            {
                // Resolving the file also creates the program's data folder. A missing file yields
                // an empty list, and blank lines are dropped.
                string f = FileOf(app);
                if (File.Exists(f))
                    foreach (string line in File.ReadAllLines(f))
                        if (line.Trim().Length > 0) list.Add(line.Trim());
            }
            catch (IOException) { }
            return list;
        }

        public static void Add(string app, string path)
        {
            try
            {
                string full = Path.GetFullPath(path);
                var list = Get(app);
                // Paths are compared case-insensitively, so re-adding a file in other casing moves
                // it to the front instead of adding a second entry.
                list.RemoveAll(p => string.Equals(p, full, StringComparison.OrdinalIgnoreCase));
                list.Insert(0, full);
                // The list is capped at Max. With 12 stored and a new path inserted the count is
                // 13, and the one entry at index 12, the oldest, is dropped.
                if (list.Count > Max) list.RemoveRange(Max, list.Count - Max);
                File.WriteAllLines(FileOf(app), list);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>The backstage list of the files that still exist; a click opens one.</summary>
        public static UIElement Panel(string app, Action<string> open)
        {
            var p = Theme.Current;
            var sp = new StackPanel();
            var h = Theme.Heading("Recent", 20);
            h.Margin = new Thickness(0, 0, 0, 8);
            sp.Children.Add(h);
            int n = 0;
            foreach (string path in Get(app))
            {
                // Entries whose files are gone are skipped here but stay in the stored list. n
                // counts only the rows shown, so the empty message appears when none of them
                // exist.
                if (!File.Exists(path)) continue;
                var row = new StackPanel();
                row.Children.Add(Theme.Text(Path.GetFileName(path), 13.5, Theme.B(p.Text)));
                row.Children.Add(Theme.Text(Path.GetDirectoryName(path), 11.5, Theme.B(p.SubText)));
                var b = new Button
                {
                    Content = row,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(10, 6, 10, 6),
                    ToolTip = path
                };
                string f = path;
                b.Click += delegate { open(f); };
                sp.Children.Add(b);
                n++;
            }
            if (n == 0) sp.Children.Add(Theme.Text("No recent files yet.", 13, Theme.B(p.SubText)));
            return sp;
        }
    }
}
