/*
 * Picks the WPF render mode, then routes the command line to a self-test, a benchmark, a sample
 * generator, a window that runs a scripted hook, or a plain window. The "--gpu" switch is read
 * only as the first argument and is removed before the other switches are checked, so "--gpu
 * --selftest" still reaches the self-test. The sample generator fills one in-memory catalog, saves
 * it in Library mode, edits it further and saves it again in Develop mode, so the second file
 * holds every edit from the first plus the new ones.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Dratazo.Common;

namespace Dratazo.Lens
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Software rendering by default; a leading --gpu keeps the hardware renderer.
            var argv = new System.Collections.Generic.List<string>(args);
            // Removing the switch shifts the other arguments down, so the checks below can keep
            // testing index 0.
            if (argv.Count > 0 && argv[0] == "--gpu") argv.RemoveAt(0);
            else RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
            args = argv.ToArray();
            if (args.Length > 0 && args[0] == "--selftest") return SelfTest.Run(args.Length > 1 ? args[1] : null);
            if (args.Length > 1 && args[0] == "--bench") return Bench.Run(args[1]);
            if (args.Length > 1 && args[0] == "--make-sample") return MakeSample(args[1]);
            // Requiring hook > 0 means the file path must come first: "a.jpg --hook x" gives hook
            // 1 and cmd "x", while a leading "--hook" skips this branch.
            int hook = Array.IndexOf(args, "--hook");
            if (hook > 0 && hook + 1 < args.Length)
            {
                var file = args[0];
                var cmd = args[hook + 1];
                return AppHost.Run(Palette.Dark("#E0825A"), () =>
                {
                    var w = new LensWindow(file);
                    // The hook is queued at ApplicationIdle after the first render, so it runs
                    // once pending layout and rendering work has drained.
                    w.ContentRendered += (s, e) => w.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                        (Action)(() => w.RunHook(cmd)));
                    return w;
                });
            }
            return AppHost.Run(Palette.Dark("#E0825A"), () => new LensWindow(args.Length > 0 ? args[0] : null));
        }

        // Generates a sample library (library mode) + collections + a preset-developed image, so a fresh
        // install has something to show. Usage: Lens.exe --make-sample <folder>
        static int MakeSample(string dir)
        {
            try
            {
                var photos = Path.Combine(dir, "photos");
                Directory.CreateDirectory(photos);
                var specs = Samples.Library(24, 2400);
                var cat = new Catalog();
                foreach (var p in specs)
                {
                    // Any month other than April is filed under "May trips".
                    var sub = p.Taken.Month == 4 ? "April walks" : "May trips";
                    var path = Path.Combine(photos, sub);
                    var file = Samples.Write(p, path);
                    var model = ImageIO.ReadPhoto(file);
                    model.Imported = DateTime.Now.AddMinutes(-30);            // a recent batch -> "This session"
                    cat.Add(model);
                }
                cat.Roots.Add(photos);
                // The indices used below refer to the order this date-sorted query returns.
                var all = cat.Query(new Filter(), SortKey.Date, false);
                // A rating mix so filters/stars read.
                int[] stars = { 5, 3, 4, 0, 2, 5, 1, 3, 0, 4, 2, 3, 5, 0, 3, 4, 1, 2, 0, 3, 4, 5, 2, 1 };
                // The star table has 24 entries to match the 24 generated photos; the modulo
                // repeats it if there are more.
                for (int i = 0; i < all.Count; i++)
                {
                    all[i].Rating = stars[i % stars.Length];
                    if (stars[i % stars.Length] >= 4) all[i].Flag = PhotoFlag.Pick;
                    // This runs after the Pick rule, so a Reject always replaces a Pick on these
                    // two photos.
                    if (i == 8 || i == 18) all[i].Flag = PhotoFlag.Reject;
                }
                // A few colour labels and some keywords (for the keyword/folder sections).
                all[0].Label = 1; all[2].Label = 3; all[5].Label = 2; all[9].Label = 4; all[12].Label = 5; all[16].Label = 3;
                var buckets = new[] { new[] { "landscape", "sunset" }, new[] { "water", "calm" }, new[] { "desert" },
                                      new[] { "night", "city" }, new[] { "forest", "fog" }, new[] { "night", "sky" } };
                // The six keyword sets repeat in turn, so photo 7 gets set 1 ("water", "calm").
                for (int i = 0; i < all.Count; i++) all[i].Keywords.AddRange(buckets[i % buckets.Length]);
                // Spread edits across the library + two collections + a starting view.
                var pre = Preset.BuiltIns();
                // First throws if no built-in preset has this name, and the catch below turns that
                // into exit code 2.
                Func<string, Preset> P = n => System.Linq.Enumerable.First(pre, x => x.Name == n);
                P("Warm film").ApplyTo(all[1].Settings);
                P("Crisp").ApplyTo(all[2].Settings);
                P("Mono contrast").ApplyTo(all[4].Settings);
                P("Cool dusk").ApplyTo(all[6].Settings);
                P("Matte fade").ApplyTo(all[10].Settings);
                P("Golden hour").ApplyTo(all[13].Settings);
                // Photo 2 gets this crop on top of the "Crisp" preset.
                all[2].Settings.CropL = 0.08; all[2].Settings.CropR = 0.92; all[2].Settings.CropT = 0.05; all[2].Settings.CropB = 0.89;
                var pc = new PhotoCollection { Name = "Portfolio" };
                // With the star table, ratings of 4 or 5 fall at indices 0, 2, 5, 9, 12, 15, 20
                // and 21, so Portfolio holds 8 photos.
                foreach (var p in all.Where(x => x.Rating >= 4)) pc.PhotoIds.Add(p.Id);
                cat.Collections.Add(pc);
                var pc2 = new PhotoCollection { Name = "To print" };
                pc2.PhotoIds.Add(all[0].Id); pc2.PhotoIds.Add(all[5].Id); pc2.PhotoIds.Add(all[12].Id);
                cat.Collections.Add(pc2);
                cat.ThumbSize = 196;
                cat.Mode = "Library";
                cat.CurrentId = all[5].Id;
                cat.Save(Path.Combine(dir, "Sample.cwlens"));

                // A second state opened straight in Develop with a real edit, so the DEVELOP tab shows the
                // sliders, curve and colour mixer pre-filled.
                var dev = all[0];
                var s = dev.Settings;
                P("Warm film").ApplyTo(s);
                s.Exposure = 0.25; s.Highlights = -35; s.Shadows = 28;
                s.Clarity = 18; s.Vibrance = 22; s.Vignette = -22;
                s.Curve = new System.Collections.Generic.List<System.Windows.Point>
                    { new System.Windows.Point(0, .04), new System.Windows.Point(.28, .24), new System.Windows.Point(.72, .80), new System.Windows.Point(1, .98) };
                s.SatAdj[1] = 18;
                s.HueAdj[6] = 12;
                cat.Mode = "Develop";
                cat.CurrentId = dev.Id;
                // The first file is already written, so these Develop edits appear only in this
                // second file.
                cat.Save(Path.Combine(dir, "SampleDevelop.cwlens"));
                return 0;
            }
            catch (Exception ex) { File.WriteAllText(Path.Combine(dir, "make-sample-error.txt"), ex.ToString()); return 2; }
        }
    }
}
