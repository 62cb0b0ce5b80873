/*
 * Picks the WPF render mode for the whole process, then sends "--" options to Cli.Run and any
 * other start to the editor window, with an optional file path.
 */
using System;
using Dratazo.Common;

namespace Dratazo.Present
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // "--gpu" keeps the default hardware-capable rendering and is removed before Cli sees
            // the arguments. Without it, rendering is software-only.
            if (args.Length > 0 && args[0] == "--gpu")
            {
                var rest = new string[args.Length - 1];
                Array.Copy(args, 1, rest, 0, rest.Length);
                args = rest;
            }
            else
            {
                System.Windows.Media.RenderOptions.ProcessRenderMode =
                    System.Windows.Interop.RenderMode.SoftwareOnly;
            }
            // The render mode must already be set at this point, before any window or visual is
            // created.
            if (args.Length > 0 && args[0].StartsWith("--"))
                return Cli.Run(args);

            return AppHost.Run(Palette.Light("#C25E3A"), () => new PresentWindow(args.Length > 0 ? args[0] : null));
        }
    }
}
