/*
 * Chooses software or hardware rendering, routes recognised command-line switches to Cli, and
 * otherwise opens the editor window through AppHost. A --gpu switch must come first and is removed
 * before any other argument is examined.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Interop;
using Dratazo.Common;

namespace Dratazo.Vector
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Software rendering by default; --gpu enables hardware rendering.
            var a = new List<string>(args);
            if (a.Count > 0 && a[0] == "--gpu") a.RemoveAt(0);
            else RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;

            // Only the four switches Cli.Handles accepts take the headless path; any other "--"
            // argument falls through to the window.
            if (a.Count > 0 && a[0].StartsWith("--") && Cli.Handles(a[0])) return Cli.Run(a.ToArray());

            string file = a.Count > 0 && !a[0].StartsWith("--") ? a[0] : null;
            // extra holds the arguments after the file, or all of them when there is no file, and
            // is null when none remain; ["a.svg", "--x"] gives file "a.svg" and extra ["--x"].
            string[] extra = a.Count > (file == null ? 0 : 1) ? a.GetRange(file == null ? 0 : 1, a.Count - (file == null ? 0 : 1)).ToArray() : null;
            return AppHost.Run(Palette.Dark("#4FB39A"), () =>
            {
                try { return new VectorWindow(file, extra); }
                catch (Exception ex) { try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "dratazo-vector-startup.txt"), ex.ToString()); } catch { } MessageBox.Show("Dratazo Vector could not start:\n\n" + ex.Message, "Dratazo Vector", MessageBoxButton.OK, MessageBoxImage.Error); throw; }
            });
        }
    }
}
