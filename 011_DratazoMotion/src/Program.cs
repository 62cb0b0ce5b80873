/*
 * Entry point that picks a run mode from the command line. A leading --gpu keeps hardware
 * rendering; otherwise WPF renders in software. The remaining arguments choose self-test,
 * benchmark, sample-file creation, a screenshot run with an optional hook, or the editor window
 * with an optional file to open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Dratazo.Common;

namespace Dratazo.Motion
{
    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Software rendering unless `--gpu` is given as the first argument.
            var argv = new List<string>(args);
            // --gpu is only recognised as the first argument, and it is removed so the mode checks
            // below see the remaining arguments at index 0.
            if (argv.Count > 0 && argv[0] == "--gpu") argv.RemoveAt(0);
            else RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
            args = argv.ToArray();
            if (args.Length > 0 && args[0] == "--selftest") return SelfTest.Run(args);
            if (args.Length > 2 && args[0] == "--bench")
            {
                var proj = MotionFile.Load(args[1]);
                var c = proj.Active;
                int bw = int.Parse(args[2]);
                // Height keeps the comp's aspect ratio: a 1920×1080 comp benchmarked at width 960
                // gives 540.
                int bh = (int)((double)c.Height * bw / c.Width);
                var sw = System.Diagnostics.Stopwatch.StartNew();
                int n = 0; double bt = 0;
                // Renders every second frame across the duration, so a 10 s comp at 30 fps renders
                // 150 frames.
                while (bt < c.Duration) { Renderer.RenderFrame(proj, c, bt, bw, bh); n++; bt += 2.0 / c.Fps; }
                sw.Stop();
                double buildMs = 0;
                var swB = System.Diagnostics.Stopwatch.StartNew();
                double tb = 0;
                // Builds the visual tree without rasterizing, stepping the same way, so dividing
                // by n from the first loop gives a per-frame figure.
                while (tb < c.Duration) { Renderer.BuildComp(proj, c, tb, 0.25, 0); tb += 2.0 / c.Fps; }
                buildMs = (double)swB.ElapsedMilliseconds / n;
                // Writes into a fixed subfolder of the temp path, created here if missing.
                string benchDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "claude", "motion-test");
                System.IO.Directory.CreateDirectory(benchDir);
                System.IO.File.WriteAllText(System.IO.Path.Combine(benchDir, "bench.txt"),
                    $"frames {n}  render {sw.ElapsedMilliseconds / (double)n:0.0} ms/frame  build-only {buildMs:0.0} ms");
                return 0;
            }
            if (args.Length > 1 && args[0] == "--make-sample")
            {
                MotionFile.Save(Templates.Create(args.Length > 2 ? args[2] : "Logo reveal"), args[1]);
                return 0;
            }
            if (args.Length > 1 && args[0] == "--shot")
            {
                // Optional second argument runs a hook once the window has rendered.
                string hook = args.Length > 2 ? args[2] : "";
                return AppHost.Run(Palette.Dark("#E3C567"), () =>
                {
                    var w = new MotionWindow(args[1]);
                    if (hook.Length > 0)
                    {
                        // The hook is queued at ApplicationIdle after ContentRendered, so it runs
                        // once the first frame is on screen.
                        w.ContentRendered += (s, e) => w.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => w.TestHook(hook)));
                    }
                    return w;
                });
            }
            return AppHost.Run(Palette.Dark("#E3C567"), () =>
            {
                var w = new MotionWindow(args.Length > 0 ? args[0] : null);
                return w;
            });
        }
    }
}
