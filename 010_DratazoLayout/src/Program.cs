/*
 * Picks a run mode from the command line: the headless self-test, writing a template file, a
 * scripted UI step, or the normal editor window. A leading --gpu is removed and keeps hardware
 * rendering; otherwise the whole process renders in software.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Dratazo.Common;

/// <summary>Layout entry point.
///
///   --selftest &lt;folder&gt;        run the headless suite
///   --ui &lt;file&gt; &lt;hook&gt; [async]    drive one scripted step, screenshot it, keep the window alive
///   --make-template &lt;kind&gt; &lt;out&gt;   write a sample document</summary>
namespace Dratazo.Layout
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // --gpu is only recognised as the first argument.
            if (args.Length > 0 && args[0] == "--gpu") { string[] rest = new string[args.Length - 1]; Array.Copy(args, 1, rest, 0, rest.Length); args = rest; }
            else RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;

            // The self-test's result becomes the process exit code.
            if (args.Length >= 2 && args[0] == "--selftest") return SelfTest.Run(args[1]);
            if (args.Length >= 3 && args[0] == "--make-template")
            {
                // On failure the exception text is written beside the intended output with
                // ".err.txt" appended, and the exit code is 2.
                try { LayFile.Save(Templates.Create(args[1]), args[2], null); return 0; }
                catch (Exception ex) { File.WriteAllText(args[2] + ".err.txt", ex.ToString()); return 2; }
            }
            if (args.Length >= 3 && args[0] == "--ui")
            {
                string file = args[1], hook = args[2], arg = args.Length > 3 ? args[3] : "";
                return AppHost.Run(Palette.Dark("#6FA8C9"), () => {
                    var w = new LayoutWindow(file);
                    w.ContentRendered += delegate {
                        // The hook is queued at ApplicationIdle after the first render, so it runs
                        // once the window has been drawn.
                        w.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => w.RunHook(hook, arg)));
                    };
                    return w;
                });
            }
            // An optional first argument is passed to the window as the file to open.
            return AppHost.Run(Palette.Dark("#6FA8C9"), () => new LayoutWindow(args.Length > 0 ? args[0] : null));
        }
    }
}
