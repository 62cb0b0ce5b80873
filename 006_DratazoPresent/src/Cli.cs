/*
 * Handles the command-line options for exporting, converting, sample generation and scripted UI
 * runs, and gives each a process exit code. Run runs after Program has chosen the render mode. It
 * strips an optional "--soft" prefix, then either opens the editor or matches one option in a
 * switch. Any exception in any branch is written to a fixed file in the temp folder, and Run
 * returns 2. Option arguments are read by position, and unknown options return 1. Sample builds a
 * demonstration deck in memory, with a picture drawn by SamplePicture, for "--make-sample" to
 * save.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Dratazo.Common;

namespace Dratazo.Present
{
    internal static class Cli
    {
        public static int Run(string[] args)
        {
            try
            {
                // Callers only reach Run with at least one argument that starts with "--", so
                // reading args[0] here does not need a length check.
                if (args[0] == "--soft")
                {
                    RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
                    string[] rest = new string[args.Length - 1];
                    Array.Copy(args, 1, rest, 0, rest.Length);
                    args = rest;
                    // After "--soft" is dropped, an empty list or a plain file path opens the
                    // editor, as a normal start would. Another option falls through to the switch
                    // with the shortened args.
                    if (args.Length == 0 || !args[0].StartsWith("--"))
                    {
                        return AppHost.Run(Palette.Light("#C25E3A"), () => new PresentWindow(args.Length > 0 ? args[0] : null));
                    }
                }
                switch (args[0])
                {
                    case "--export-png":
                        // Exit code 0 only when ExportPngs returns a positive value. Slides are
                        // rendered at 1920x1080 pixels.
                        return Exporter.ExportPngs(ShowFile.Load(args[1]), args[2], 1920, 1080) > 0 ? 0 : 1;
                    case "--export-pptx":
                        Exporter.ExportPptx(ShowFile.Load(args[1]), args[2]);
                        return 0;
                    case "--print-xps":
                        var pp = ShowFile.Load(args[1]);
                        // Success means the built document has exactly one page per slide in the
                        // loaded file.
                        return Exporter.BuildDocument(pp, 1056, 816).Pages.Count == pp.Slides.Count ? 0 : 1;
                    case "--roundtrip":
                        // Loads and re-saves without changes, so the output can be compared with
                        // the input file.
                        ShowFile.Save(ShowFile.Load(args[1]), args[2]);
                        return 0;
                    case "--make-sample":
                        ShowFile.Save(Sample(), args[1]);
                        return 0;
                    case "--ui":
                        // --ui <file> [hook [arg]] [capture.png]
                        string hook = args.Length > 2 ? args[2] : "";
                        // The hook and its argument default to empty strings, and capture stays
                        // null when no PNG path is given, so each trailing argument is optional.
                        string harg = args.Length > 3 ? args[3] : "";
                        string capture = args.Length > 4 ? args[4] : null;
                        return AppHost.Run(Palette.Light("#C25E3A"), () =>
                        {
                            var w = new PresentWindow(args[1]);
                            w.ContentRendered += delegate
                            {
                                // ApplicationIdle priority runs the test hook only after pending
                                // layout and render work has been handled, so the hook sees a
                                // window that is already laid out.
                                w.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => w.RunTestHook(hook, harg)));
                                if (capture != null)
                                {
                                    // Captures the window 2.5 seconds after first render, then
                                    // closes it. On this path, that close is what lets AppHost.Run
                                    // return.
                                    var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
                                    timer.Tick += delegate
                                    {
                                        timer.Stop();
                                        try
                                        {
                                            // Painting the content through a VisualBrush into a
                                            // rectangle at the origin captures how it looks,
                                            // whatever its offset inside the window. The bitmap is
                                            // at 96 DPI, so one pixel equals one DIP of
                                            // ActualWidth and ActualHeight.
                                            var el = (FrameworkElement)w.Content;
                                            var rtb = new RenderTargetBitmap((int)el.ActualWidth, (int)el.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                                            var dv = new DrawingVisual();
                                            using (var cx = dv.RenderOpen())
                                            {
                                                cx.DrawRectangle(new VisualBrush(el), null, new Rect(0, 0, el.ActualWidth, el.ActualHeight));
                                            }
                                            rtb.Render(dv);
                                            SlideRender.SavePng(rtb, capture);
                                        }
                                        catch (Exception ex) { File.WriteAllText(capture + ".err.txt", ex.ToString()); }
                                        foreach (Window child in w.OwnedWindows) child.Close();
                                        // Dirty is cleared and owned windows are closed before
                                        // Close, so the window closes without waiting on them.
                                        w.Dirty = false;
                                        w.Close();
                                    };
                                    timer.Start();
                                }
                            };
                            return w;
                        });
                }
            }
            catch (Exception e)
            {
                // Errors go to a file because this path may run with no console or window to show
                // them. A failure to write that file is ignored so that 2 is still returned.
                try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "dratazo-present-cli.txt"), e.ToString()); }
                catch { }
                return 2;
            }
            return 1;
        }

        /// <summary>
        /// Returns PNG bytes of a 400x260 picture, drawn as a vertical gradient sky with a circle
        /// and two overlapping triangles, for use as picture content in the sample deck.
        /// </summary>
        private static byte[] SamplePicture()
        {
            // draw one with shapes, then encode
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                var bg = new LinearGradientBrush(
                    Color.FromRgb(0x3A, 0x7B, 0xD5), Color.FromRgb(0xF6, 0xC1, 0x6B), 90);
                dc.DrawRectangle(bg, null, new Rect(0, 0, 400, 260));
                dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(0xFF, 0xE0, 0x82)), null, new Point(290, 120), 38, 38);
                dc.DrawGeometry(new SolidColorBrush(Color.FromRgb(0x2E, 0x5E, 0x3E)), null,
                    SlideRender.Poly(new Point(0, 260), new Point(120, 130), new Point(230, 260)));
                dc.DrawGeometry(new SolidColorBrush(Color.FromRgb(0x3F, 0x7A, 0x4F)), null,
                    SlideRender.Poly(new Point(140, 260), new Point(280, 150), new Point(400, 260)));
            }
            var rtb = new RenderTargetBitmap(400, 260, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(dv);
            return SlideRender.PngBytes(rtb);
        }

        /// <summary>
        /// Starts from the first slide that Presentation.CreateNew gives for the "Ember" theme, and
        /// fills its first two elements by index. Then adds four slides built from named layouts.
        /// </summary>
        public static Presentation Sample()
        {
            var t = DesignTheme.Get("Ember");
            var p = Presentation.CreateNew(t);
            var s0 = p.Slides[0];
            s0.Elements[0].Text = "Dratazo Present";
            s0.Elements[1].Text = "Our own slides, made in Morocco";
            s0.Notes = "Welcome everyone. This deck was built entirely in Dratazo Present.";
            s0.Transition = TransitionKind.Fade;

            var s1 = Layouts.Create("Title and Content", t);
            s1.Elements[0].Text = "Why build our own office suite?";
            // Lines that start with tabs become indented bullet levels when TextContent draws this
            // text. One tab gives level 1.
            s1.Elements[1].Text = "Free for every school and student\nWorks offline on any Windows PC\n\tNo installation needed\n\tStarts in under a second\nFamiliar ribbon, real features";
            s1.Transition = TransitionKind.Push;
            s1.Notes = "Three reasons. Keep it short.";
            p.Slides.Add(s1);

            var s2 = Layouts.Create("Two Content", t);
            s2.Elements[0].Text = "Shapes and pictures";
            s2.Elements[1].Text = "Rectangles, ovals, arrows\nStars, triangles and lines\nAny colour, any outline";
            // Removes the layout's third element, and the picture takes its place. 380x247 keeps
            // the source aspect ratio, because 380 / 400 * 260 = 247.
            s2.Elements.RemoveAt(2);
            var pic = Layouts.NewPicture(SamplePicture(), 400, 260);
            pic.X = 500; pic.Y = 150; pic.W = 380; pic.H = 247;
            s2.Elements.Add(pic);
            p.Slides.Add(s2);

            var s3 = Layouts.Create("Title Only", t);
            s3.Elements[0].Text = "Every shape";
            var kinds = new[] { ShapeKind.Rectangle, ShapeKind.RoundedRectangle, ShapeKind.Ellipse,
                                ShapeKind.Triangle, ShapeKind.Arrow, ShapeKind.Star };
            var names = new[] { "Plan", "Build", "Test", "Ship", "Next", "Wow" };
            for (int i = 0; i < kinds.Length; i++)
            {
                // Shapes are 120 wide and 140 apart: x runs 70, 210, ..., 770, so the last one
                // ends at 890. That matches the 820-wide line below, which runs from 70 to 890.
                var e = Layouts.NewShape(kinds[i], t, new Rect(70 + i * 140, 200, 120, 120));
                e.Text = names[i];
                // Odd positions (Build, Next, Wow) get the theme's second accent, so the fills
                // alternate.
                if (i % 2 == 1) e.Fill = t.Accent2;
                s3.Elements.Add(e);
            }
            var line = Layouts.NewShape(ShapeKind.Line, t, new Rect(70, 380, 820, 0));
            s3.Elements.Add(line);
            var tb = Layouts.NewTextBox(t, new Rect(70, 400, 820, 60));
            tb.Text = "Free text box, centred, italic";
            tb.Align = TextAlignment.Center; tb.Italic = true;
            s3.Elements.Add(tb);
            s3.Transition = TransitionKind.Fade;
            p.Slides.Add(s3);

            var s4 = Layouts.Create("Section Header", t);
            s4.Elements[0].Text = "Thank you";
            s4.Elements[1].Text = "slides.example";
            s4.Background = Color.FromRgb(0xFF, 0xF3, 0xEE);
            p.Slides.Add(s4);
            return p;
        }
    }
}
