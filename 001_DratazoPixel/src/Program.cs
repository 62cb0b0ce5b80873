/*
 * Runs in one of three modes chosen from the arguments: a self-test, writing the bundled sample to
 * a .cwpx file, or opening the editor window. In window mode, hooks and a capture path can be
 * given, and they drive the window after it first renders: a 900 ms wait, then the hooks in order,
 * then a 1.6 s wait, a PNG of the window, and closing the window. Sample.Make builds its document
 * by calling Editor commands in sequence. Many calls use colours and tool settings (ed.T) set by
 * earlier calls, so reordering them changes the picture.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Dratazo.Common;

namespace Dratazo.Pixel
{
    /// <summary>
    /// Pixel — a layer-based bitmap editor whose documents are .cwpx.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // The self-test needs a second argument, and its return value becomes the process exit
            // code.
            if (args.Length >= 2 && args[0] == "--selftest") return SelfTest.Run(args[1]);
            if (args.Length >= 2 && args[0] == "--make-sample")
            {
                // On failure the exception goes to stderr and to "<path>.err.txt", and the exit
                // code is 2.
                try { PixelFile.SaveCwpx(Sample.Make(), args[1]); return 0; }
                catch (Exception ex) { Console.Error.WriteLine(ex); File.WriteAllText(args[1] + ".err.txt", ex.ToString()); return 2; }
            }
            string? file = null, capture = null;
            var hooks = new System.Collections.Generic.List<string>();
            // --hook and --capture take the next argument whatever it is, even if it starts with
            // "--". --hook may repeat, and its values keep their order. Only the first bare
            // argument becomes the file, and unknown flags are ignored.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--hook" && i + 1 < args.Length) hooks.Add(args[++i]);
                else if (args[i] == "--capture" && i + 1 < args.Length) capture = args[++i];
                else if (args[i] == "--soft") RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
                else if (!args[i].StartsWith("--") && file == null) file = args[i];
            }
            return AppHost.Run(Palette.Dark("#D4A24C"), () =>
            {
                var w = new PixelWindow(file);
                if (hooks.Count > 0 || capture != null)
                {
                    bool ran = false;
                    // The ran flag keeps the scripted sequence to one run even if ContentRendered
                    // fires again.
                    w.ContentRendered += (_, _) =>
                    {
                        if (ran) return;
                        ran = true;
                        var drive = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
                        drive.Tick += (_, _) =>
                        {
                            drive.Stop();
                            foreach (var h in hooks) w.RunHook(h);
                            // Without a capture path the window stays open after the hooks run.
                            if (capture == null) return;
                            var cap = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.6) };
                            cap.Tick += (_, _) =>
                            {
                                cap.Stop();
                                // A failed capture is written to "<capture>.err.txt", and the
                                // window still closes.
                                try { SaveWindowPicture(w, capture); } catch (Exception ex) { File.WriteAllText(capture + ".err.txt", ex.ToString()); }
                                w.Ed.Dirty = false; w.Dirty = false; w.Close();
                            };
                            cap.Start();
                        };
                        drive.Start();
                    };
                }
                return w;
            });
        }

        /// <summary>
        /// Width and height are rounded up, so an ActualWidth of 1280.4 gives a 1281-pixel-wide
        /// PNG. The window background is painted before the content, so transparent parts of the
        /// content show that background in the image.
        /// </summary>
        private static void SaveWindowPicture(Window w, string path)
        {
            var root = (FrameworkElement)w.Content;
            int W = (int)Math.Ceiling(root.ActualWidth), H = (int)Math.Ceiling(root.ActualHeight);
            var bmp = new RenderTargetBitmap(W, H, 96, 96, PixelFormats.Pbgra32);
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                dc.DrawRectangle(w.Background, null, new Rect(0, 0, W, H));
                dc.DrawRectangle(new VisualBrush(root), null, new Rect(0, 0, W, H));
            }
            bmp.Render(dv);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using var fs = File.Create(path);
            enc.Save(fs);
        }
    }

    /// <summary>Builds the bundled sample document with a record of its own authoring.</summary>
    internal static class Sample
    {
        /// <summary>A 1600×1000 evening scene made through the very same commands a user has.</summary>
        public static Document Make()
        {
            int W = 1600, H = 1000;
            var ed = new Editor(Document.Blank(W, H));
            ed.Doc.Layers[0].Name = "Sky";
            ed.SetFg(Px.Pack(255, 42, 31, 61));
            ed.SetBg(Px.Pack(255, 242, 176, 106));
            // With Radial not yet set false, this is a top-to-bottom gradient from the foreground
            // colour to the background colour, ending at 0.78 × 1000 = 780 px.
            ed.Gradient(new Point(0, 0), new Point(0, H * 0.78));
            ed.AddLayer("Sun");
            ed.SetSelection(Sel.Ellipse(W, H, 1010, 250, 1290, 530), "Ellipse select");
            ed.Feather(6);
            ed.FillSelection(Px.Pack(255, 255, 217, 138), "Fill");
            ed.Deselect();
            var glow = ed.AddLayer("Glow");
            ed.ChangeLayer(glow, "Blend", l => { l.Blend = BlendMode.Screen; l.Opacity = 0.85; });
            ed.SetFg(Px.Pack(255, 212, 106, 44));
            ed.T.BrushSize = 420; ed.T.Hardness = 0; ed.T.Opacity = 0.7; ed.T.Flow = 0.35;
            // Two points 2 px apart make one large soft dab: 420 px wide, hardness 0, flow 0.35.
            ed.Stroke(Tool.Brush, new[] { new Point(1150, 390), new Point(1152, 392) });
            ed.T.ShapeNewLayer = true;
            // Both ellipses reach past the canvas (y up to 1400 or 1500 with H = 1000), so only
            // their upper arcs show, as hills. ShapeNewLayer is set to true just before these
            // calls.
            ed.DrawShape(ShapeKind.Ellipse, new Point(-300, 640), new Point(900, 1400), true, 0, Px.Pack(255, 59, 46, 69));
            ed.DrawShape(ShapeKind.Ellipse, new Point(500, 700), new Point(2000, 1500), true, 0, Px.Pack(255, 36, 28, 44));
            var shade = ed.AddLayer("Shade");
            ed.ChangeLayer(shade, "Blend", l => { l.Blend = BlendMode.Multiply; l.Opacity = 0.6; });
            ed.SetFg(Px.Pack(255, 140, 107, 176));
            ed.SetBg(Px.Pack(255, 255, 255, 255));
            ed.T.Radial = false;
            // This gradient runs upward from the bottom edge (1000) to 450, with Radial set false
            // just before.
            ed.Gradient(new Point(0, H), new Point(0, H * 0.45));
            ed.AddLayer("Birds");
            ed.SetFg(Px.Pack(255, 26, 20, 30));
            ed.T.BrushSize = 7; ed.T.Hardness = 0.9; ed.T.Opacity = 1; ed.T.Flow = 1;
            foreach (var bird in new[]
            {
                new[] { new Point(420, 240), new Point(445, 226), new Point(462, 240), new Point(480, 226), new Point(505, 240) },
                new[] { new Point(540, 300), new Point(558, 290), new Point(570, 300), new Point(583, 290), new Point(600, 300) },
                new[] { new Point(330, 330), new Point(347, 320), new Point(358, 330), new Point(370, 320), new Point(386, 330) },
            })
                ed.Stroke(Tool.Brush, bird);
            // An unfilled 4 px frame inset 60 px from each edge: 60..1540 by 60..940.
            ed.DrawShape(ShapeKind.Rectangle, new Point(60, 60), new Point(W - 60, H - 60), false, 4, Px.Pack(255, 245, 244, 239));
            ed.AddText("Evening, in layers", new Point(110, 96), "Palatino Linotype", 84, false, true, Px.Pack(255, 245, 244, 239));
            ed.AddText("Dratazo Pixel · sample", new Point(116, 206), "Segoe UI", 30, true, false, Px.Pack(255, 212, 162, 76));
            ed.DrawShape(ShapeKind.Line, new Point(116, 260), new Point(520, 260), false, 3, Px.Pack(255, 212, 162, 76));
            // The top layer is made the active one in the saved document.
            ed.Doc.ActiveIndex = ed.Doc.Layers.Count - 1;
            return ed.Doc;
        }
    }
}
