using System;
using System.Windows.Interop;
using System.Windows.Media;
using Dratazo.Common;

/// <summary>Sheets entry point.
///
///   --selftest [report]   run the headless engine checks, exit 0 only when all pass
///   [file]                open a .cwsheet, .xlsx or .csv (none: a blank workbook)</summary>
namespace Dratazo.Sheets
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // "--gpu" is only honoured as the first argument and is stripped before the rest are
            // read; without it rendering is forced to software.
            if (args.Length > 0 && args[0] == "--gpu") { string[] rest = new string[args.Length - 1]; Array.Copy(args, 1, rest, 0, rest.Length); args = rest; }
            else RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;

            if (args.Length > 0 && args[0] == "--selftest") return SelfTest.Run(args);
            // Moss, the Sheets brand colour of the templates and charts.
            return AppHost.Run(Palette.Light("#3D7A55"), () => new SheetsWindow(args.Length > 0 ? args[0] : null));
        }
    }
}
