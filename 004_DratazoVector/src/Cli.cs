/*
 * Runs the headless command-line modes (self-test, sample creation, and SVG or PNG export of a
 * document's first board) without opening a window, and turns the outcome into a process exit
 * code. Program calls Handles first and passes the full argument array to Run only when it returns
 * true, so args[0] is always one of the four switches.
 */
using System;
using System.IO;
using System.Windows;
using Dratazo.Common;

namespace Dratazo.Vector
{
    static class Cli
    {
        public static bool Handles(string s) => s == "--selftest" || s == "--make-sample" || s == "--export-svg" || s == "--export-png";

        /// <summary>
        /// Returns 0 on success and 2 on any exception, including a missing positional argument
        /// that makes args[1] or args[2] throw. The trailing 1 is reached only when no case
        /// matched.
        /// </summary>
        public static int Run(string[] args)
        {
            try
            {
                // Set before any case runs, so any code that reads Theme.Current during self-test
                // or export sees this palette.
                Theme.Current = Palette.Dark("#4FB39A");
                switch (args[0])
                {
                    case "--selftest": return SelfTest.Run(args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "vector-selftest"));
                    case "--make-sample": NativeFile.Save(Sample.Build(), args[1]); return 0;
                    case "--export-svg":
                    {
                        var doc = Load(args[1]);
                        SvgExport.Save(doc, doc.Boards[0], args[2]);
                        return 0;
                    }
                    case "--export-png":
                    {
                        var doc = Load(args[1]);
                        // The optional fourth argument is the raster scale; when it is absent, 1.0
                        // is used.
                        double scale = args.Length > 3 ? Geo.P(args[3], 1) : 1.0;
                        Render.SavePng(Render.RenderBoard(doc, doc.Boards[0], scale, true), args[2]);
                        return 0;
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception text goes to a temp file as well as stderr; a failed file write is
                // swallowed so the exit code still comes back.
                try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "dratazo-vector-cli.txt"), ex.ToString()); } catch { }
                Console.Error.WriteLine(ex);
                return 2;
            }
            return 1;
        }
        /// <summary>
        /// Chooses the loader by extension, ignoring case, so "a.SVG" goes through SvgImport and
        /// every other path goes through NativeFile.
        /// </summary>
        static VDoc Load(string p) => p.EndsWith(".svg", StringComparison.OrdinalIgnoreCase) ? SvgImport.LoadDoc(p) : NativeFile.Load(p);
    }
}
