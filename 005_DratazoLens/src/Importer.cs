/*
 * Gathers image files under a folder and adds the ones the catalog lacks. Scan walks folders
 * depth-first with an explicit stack, skipping subfolders named with a leading "." or "$", and
 * sorts paths case-insensitively. Import reads each new file into a Photo, adds it, reports
 * progress and records the folder as a root.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Dratazo.Lens
{
    public static class Importer
    {
        public static List<string> Scan(string folder, bool recursive)
        {
            var files = new List<string>();
            var stack = new Stack<string>();
            stack.Push(folder);
            while (stack.Count > 0)
            {
                string d = stack.Pop();
                // A folder that throws while listing is skipped; if only listing its subfolders
                // fails, its files already added stay.
                try
                {
                    foreach (string f in Directory.GetFiles(d))
                        if (ImageIO.IsImage(f)) files.Add(f);
                    if (recursive)
                        foreach (string dir in Directory.GetDirectories(d))
                        {
                            string name = Path.GetFileName(dir);
                            if (name.StartsWith(".") || name.StartsWith("$")) continue;  // skip hidden/system
                            stack.Push(dir);
                        }
                }
                catch { }
            }
            files.Sort(StringComparer.OrdinalIgnoreCase);
            return files;
        }

        public static List<Photo> Import(Catalog cat, string folder, bool recursive, Action<int, int> progress)
        {
            var added = new List<Photo>();
            var files = Scan(folder, recursive);
            for (int i = 0; i < files.Count; i++)
            {
                if (!cat.Contains(Path.GetFullPath(files[i])))
                {
                    try
                    {
                        var p = ImageIO.ReadPhoto(files[i]);
                        cat.Add(p);
                        added.Add(p);
                    }
                    catch { }
                    // Runs only for files the catalog lacked, including failed reads, so with 10
                    // files and 3 known the first value can jump.
                    if (progress != null) progress(i + 1, files.Count);
                }
            }
            // The folder is stored as passed, not as a full path.
            if (!cat.Roots.Contains(folder)) cat.Roots.Add(folder);
            return added;
        }
    }
}
