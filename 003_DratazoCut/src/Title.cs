/*
 * Animates and draws clip titles with WPF, and runs the final FFmpeg export. TitleArt.State turns
 * a clip-local time into opacity, vertical offset and visible character count. Draw uses that
 * state to paint the title onto the live canvas, and RenderPng paints it into a PNG still.
 * ExportPreset turns a preset into an even-sized output resolution for a project. ExportJob must
 * be prepared before it runs: Prepare writes the filter graph and builds Args, then Start or
 * RunNow launches FFmpeg, reports progress from its stdout and removes the work folder.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Dratazo.Cut {
    /// <summary>
    /// Title animation, sampled the same way by the canvas and by FFmpeg.
    /// </summary>
    public static class TitleArt {
        public static void State(Clip c, double lt, out double alpha, out double offY, out int chars) {
            TitleSpec ts = c.Title ?? new TitleSpec();
            double d = c.Duration;
            // Entry and exit times shrink for short clips: a 1.2 s clip gets enter 0.4 s and stay
            // 0.3 s, while clips of 2.4 s or longer get the full 0.6 s and 0.4 s.
            double enter = Math.Min(0.6, d / 3.0), stay = Math.Min(0.4, d / 4.0);
            // chars = int.MaxValue means no character is hidden; an unrecognised Anim value keeps
            // these defaults.
            alpha = 1; offY = 0; chars = int.MaxValue;
            // Fades out over the last stay seconds: with d = 3 and stay = 0.4, lt = 2.8 gives 0.5.
            double outA = ts.Anim == "None" ? 1 : U.Clamp((d - lt) / stay, 0, 1);
            switch (ts.Anim) {
                case "Fade": alpha = Ease(U.Clamp(lt / enter, 0, 1)) * outA; break;
                // The title starts 6% of the frame height lower and eases up to its resting place.
                case "Slide up": { double t = Ease(U.Clamp(lt / enter, 0, 1)); alpha = t * outA; offY = (1 - t) * 0.06; break; }
                case "Typewriter": {
                    int n = (ts.Text ?? "").Length;
                    // Reveals 0.06 s per character, capped at 60% of the clip: 20 characters in a
                    // 3 s clip span 1.2 s, so at lt = 0.6 floor(20 * 0.5) = 10 show.
                    double span = Math.Min(n * 0.06, d * 0.6);
                    // Empty text gives span 0, so chars is 0 and nothing is hidden.
                    chars = span <= 0 ? n : (int)Math.Floor(n * U.Clamp(lt / span, 0, 1));
                    alpha = outA; break;
                }
            }
        }
        /// <summary>
        /// Cubic ease-out: t = 0.5 gives 0.875, so motion is fast at first and settles gently.
        /// </summary>
        private static double Ease(double t) { return 1 - Math.Pow(1 - t, 3); }

        /// <summary>The renderer's pre-rendered PNG covers only these coarse states, so the cache re-renders on them.</summary>
        public static string StateKey(Clip c, double lt, int h) {
            State(c, lt, out double a, out double off, out int ch);
            // Opacity is quantised to 0..255 and the offset to half-pixel steps of height h, so
            // times that draw identically share a key: offset 0.03 at h = 1080 becomes 65.
            return (int)Math.Round(a * 255) + "|" + Math.Round(off * h * 2) + "|" + ch;
        }

        private static Color Col(string hex, Color def) {
            // Any conversion failure falls back to def.
            try { return (Color)ColorConverter.ConvertFromString(hex); } catch { return def; }
        }

        public static void Draw(DrawingContext dc, Clip c, double W, double H, double lt) {
            State(c, lt, out double alpha, out double offY, out int chars);
            if (alpha <= 0.001) return;
            TitleSpec ts = c.Title ?? new TitleSpec();
            // A blank title becomes a space so the text still has a measurable height.
            string txt = string.IsNullOrEmpty(ts.Text) ? " " : ts.Text;
            // Size is relative to a 1080-line frame: Size 48 on a 540-high frame draws at 24,
            // never below 4.
            double fs = Math.Max(4, ts.Size * H / 1080.0);
            Typeface face = new Typeface(new FontFamily(ts.Font), FontStyles.Normal,
                ts.Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
            Color fg = Col(ts.Color, Colors.White);
            FormattedText ft = new FormattedText(txt, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, face, fs, new SolidColorBrush(fg));
            bool lower = ts.Position == "Lower third";
            ft.TextAlignment = lower ? TextAlignment.Left : TextAlignment.Center;
            ft.MaxTextWidth = W * 0.86;
            // Characters not yet typed are made transparent rather than removed, so wrapping and
            // position stay fixed while the typewriter reveals text.
            if (chars < txt.Length) ft.SetForegroundBrush(Brushes.Transparent, Math.Max(0, chars), txt.Length - Math.Max(0, chars));
            // Placement uses the full wrap width (86% of the frame), not the measured text width,
            // so centred layouts centre the whole block.
            double ht = ft.Height, mw = ft.MaxTextWidth;
            double x, y;
            // Top sits 8% down, Bottom ends at 92%, Lower third ends at 80% and is left-aligned at
            // 7%, and any other value is centred.
            switch (ts.Position) {
                case "Top": x = (W - mw) / 2; y = H * 0.08; break;
                case "Bottom": x = (W - mw) / 2; y = H * 0.92 - ht; break;
                case "Lower third": x = W * 0.07; y = H * 0.80 - ht; break;
                default: x = (W - mw) / 2; y = (H - ht) / 2; break;
            }
            y += offY * H;
            double tw = Math.Min(ft.Width, mw);
            // The box hugs the actual text width, shifted into the centred block unless the text
            // is left-aligned.
            double bx = lower ? x : x + (mw - tw) / 2;
            // One opacity layer covers box, shadow and text together; Pop balances it after the
            // last draw.
            dc.PushOpacity(alpha);
            if (ts.Box) {
                // Padding and corner radius scale with font size, so the box looks the same at
                // every resolution.
                double padX = fs * 0.45, padY = fs * 0.2;
                Rect box = new Rect(bx - padX, y - padY, tw + 2 * padX, ht + 2 * padY);
                dc.DrawRoundedRectangle(new SolidColorBrush(Col(ts.BoxColor, Color.FromArgb(180, 0, 0, 0))), null, box, fs * 0.18, fs * 0.18);
            } else {
                // Without a box, a translucent black copy drawn slightly offset acts as a shadow;
                // it shares alignment, width and hidden characters so it lines up.
                FormattedText sh = new FormattedText(txt, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, face, fs, new SolidColorBrush(Color.FromArgb(112, 0, 0, 0)));
                sh.TextAlignment = ft.TextAlignment; sh.MaxTextWidth = ft.MaxTextWidth;
                if (chars < txt.Length) sh.SetForegroundBrush(Brushes.Transparent, Math.Max(0, chars), txt.Length - Math.Max(0, chars));
                dc.DrawText(sh, new Point(x + fs * 0.04, y + fs * 0.05));
            }
            dc.DrawText(ft, new Point(x, y));
            dc.Pop();
        }

        /// <summary>Redraws the clip at a sub-second offset into the still we hand FFmpeg.</summary>
        public static void RenderPng(Clip c, int W, int H, double lt, string file) {
            DrawingVisual vis = new DrawingVisual();
            using (DrawingContext dc = vis.RenderOpen()) {
                dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, W, H));
                Draw(dc, c, W, H, lt);
            }
            // At 96 DPI one WPF unit is one pixel, and premultiplied BGRA keeps the background
            // transparent for overlaying.
            RenderTargetBitmap rt = new RenderTargetBitmap(W, H, 96, 96, PixelFormats.Pbgra32);
            rt.Render(vis);
            PngBitmapEncoder enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(rt));
            using (FileStream fs = File.Create(file)) enc.Save(fs);
        }
    }

    /// <summary>Export presets. Sizes are a bounding box turned to the project's orientation, so landscape and portrait projects both fit it.</summary>
    public class ExportPreset {
        public string Name, Note;
        public int W, H;            //0,0 = project size
        public int Crf;
        public int AudioKbps;
        public string X264;

        /// <summary>
        /// The argument order puts the x264 preset before the audio bitrate, unlike the field
        /// order.
        /// </summary>
        public ExportPreset(string n, string note, int w, int h, int crf, string x, int ak) {
            Name = n; Note = note; W = w; H = h; Crf = crf; X264 = x; AudioKbps = ak;
        }

        public void SizeFor(Project p, out int w, out int h) {
            // W == 0 means project size, and presets whose name starts with "Shorts" use their
            // exact size.
            if (W == 0) { w = p.Width; h = p.Height; }
            else if (Name.StartsWith("Shorts")) { w = W; h = H; }
            else {
                // Otherwise the preset is a box whose long side follows the project's orientation
                // and aspect: a 1080×1920 project under the 1920×1080 preset gives 1080×1920, and
                // a square project gives 1080×1080.
                double longSide = Math.Max(W, H), shortSide = Math.Min(W, H);
                if (p.Width >= p.Height) { w = (int)longSide; h = (int)Math.Round(longSide * p.Height / p.Width); if (h > shortSide) { h = (int)shortSide; w = (int)Math.Round(shortSide * p.Width / p.Height); } }
                else { h = (int)longSide; w = (int)Math.Round(longSide * p.Width / p.Height); if (w > shortSide) { w = (int)shortSide; h = (int)Math.Round(shortSide * p.Height / p.Width); } }
            }
            // Rounds down to even sizes, which yuv420p needs: 1281 becomes 1280.
            w -= w % 2; h -= h % 2;
        }

        public static readonly ExportPreset[] All = {
            new ExportPreset("YouTube 1080p", "1920 × 1080, H.264 + AAC 192k", 1920, 1080, 20, "medium", 192),
            new ExportPreset("Shorts / Reels vertical", "1080 × 1920, H.264 + AAC 192k", 1080, 1920, 21, "medium", 192),
            new ExportPreset("High quality", "Project size, visually lossless", 0, 0, 16, "slow", 320),
            new ExportPreset("Small file", "720p, compact for sharing", 1280, 720, 28, "faster", 96),
        };
    }

    /// <summary>
    /// One export. Progress comes from FFmpeg's machine-readable <c>-progress pipe:1</c> counters, which is far more
    /// reliable than scraping the human log.
    /// </summary>
    public class ExportJob {
        public readonly Project Project;
        public readonly RenderSettings Settings;
        public readonly string OutFile;
        public event Action<double, TimeSpan, TimeSpan> Progress;   //0..1, elapsed, remaining
        public event Action<bool, string> Finished;                  //ok, errorText
        public string Args, GraphText;
        public bool Cancelled { get; private set; }
        private Process _proc;
        /// <summary>
        /// Output length from the graph, used as the progress denominator.
        /// </summary>
        private double _length;

        public ExportJob(Project p, RenderSettings s, string outFile) { Project = p; Settings = s; OutFile = outFile; }

        /// <summary>Builds the argument list up front so a 20-minute wait never ends on a typo.</summary>
        public void Prepare() {
            // A timestamped folder under the temp root; Run deletes it whatever the outcome.
            if (Settings.WorkDir == null) Settings.WorkDir = Path.Combine(FF.TempRoot, "export-" + DateTime.Now.Ticks);
            Directory.CreateDirectory(Settings.WorkDir);
            GraphBuilder gb = GraphBuilder.Build(Project, Settings);
            _length = gb.Length;
            GraphText = gb.Graph;
            string graphFile = Path.Combine(Settings.WorkDir, "graph.txt");
            File.WriteAllText(graphFile, gb.Graph);
            // -loglevel error keeps stderr to real errors for the failure message, -progress
            // pipe:1 writes the key=value counters Run parses, and -t caps output at the graph
            // length.
            Args = "-hide_banner -loglevel error -nostats -y " + gb.InputArgs + " "
                + FF.GraphOption(graphFile) + " -map \"[" + gb.VideoLabel + "]\" -map \"[" + gb.AudioLabel + "]\" "
                + "-c:v libx264 -preset " + Settings.X264Preset + " -crf " + Settings.Crf + " -pix_fmt yuv420p -r " + U.F(Project.Fps) + " "
                + "-c:a aac -b:a " + Settings.AudioKbps + "k -ar 48000 -movflags +faststart "
                + "-t " + U.F(gb.Length) + " -progress pipe:1 " + U.Q(OutFile);
        }

        /// <summary>
        /// The thread is a background thread, and Progress and Finished are raised on it, not on
        /// the UI thread.
        /// </summary>
        public void Start() {
            Thread t = new Thread(Run);
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>Test seam: run the job synchronously and return null on success or the error.</summary>
        public string RunNow() {
            string err = null; bool ok = false;
            // Runs on the calling thread; "failed" covers a failure without a message.
            Finished += (o, e) => { ok = o; err = e; };
            Run();
            return ok ? null : err ?? "failed";
        }

        public void Cancel() {
            // The flag is set before the kill, so Run reports cancellation rather than an FFmpeg
            // error; a Kill that races with exit is ignored.
            Cancelled = true;
            try { if (_proc != null && !_proc.HasExited) _proc.Kill(); } catch { }
        }

        private void Run() {
            Stopwatch sw = Stopwatch.StartNew();
            System.Text.StringBuilder err = new System.Text.StringBuilder();
            try {
                // Removes stale output so the later existence check reflects this run only.
                if (File.Exists(OutFile)) File.Delete(OutFile);
                _proc = FF.Start(FF.Ffmpeg, Args);
                // Stderr is read asynchronously into a locked buffer while stdout is read here, so
                // neither pipe can fill and stall FFmpeg.
                _proc.ErrorDataReceived += (s, a) => { if (a.Data != null) lock (err) err.AppendLine(a.Data); };
                _proc.BeginErrorReadLine();
                string line;
                while ((line = _proc.StandardOutput.ReadLine()) != null) {
                    // Both keys carry microseconds in FFmpeg's progress output, hence the same
                    // division.
                    if (line.StartsWith("out_time_us=") || line.StartsWith("out_time_ms=")) {
                        double us = U.D(line.Substring(line.IndexOf('=') + 1), -1);
                        if (us >= 0) {
                            // 30,000,000 µs into a 120 s export gives 0.25.
                            double pct = U.Clamp(us / 1e6 / Math.Max(0.001, _length), 0, 1);
                            TimeSpan el = sw.Elapsed;
                            // Remaining time extrapolates linearly: 10 s elapsed at 0.25 gives 30
                            // s; below 1% it stays zero instead of a wild guess.
                            TimeSpan rem = pct > 0.01 ? TimeSpan.FromSeconds(el.TotalSeconds * (1 - pct) / pct) : TimeSpan.Zero;
                            if (Progress != null) Progress(pct, el, rem);
                        }
                    }
                }
                // Also waits for the async stderr reader to finish, so the tail below is complete.
                _proc.WaitForExit();
                int code = _proc.ExitCode;
                if (Cancelled) { TryDelete(OutFile); if (Finished != null) Finished(false, "Export cancelled."); }
                else if (code != 0 || !File.Exists(OutFile)) {
                    TryDelete(OutFile);
                    string tail;
                    // Only the last six stderr lines go into the message.
                    lock (err) tail = FF.LastLines(err.ToString(), 6);
                    if (Finished != null) Finished(false, "FFmpeg stopped with an error (code " + code + ").\n\n" + tail);
                } else {
                    // A final 100% report, since the last counter may stop short of the length.
                    if (Progress != null) Progress(1, sw.Elapsed, TimeSpan.Zero);
                    if (Finished != null) Finished(true, null);
                }
            } catch (Exception ex) {
                // Launch or I/O failures also end in Finished, so listeners always hear back.
                if (Finished != null) Finished(false, ex.Message);
            } finally {
                // Deletes the graph file too, so running the job again needs a fresh Prepare.
                try { Directory.Delete(Settings.WorkDir, true); } catch { }
            }
        }

        /// <summary>
        /// Deletion errors are swallowed so cleanup never masks the real outcome.
        /// </summary>
        private static void TryDelete(string f) { try { if (File.Exists(f)) File.Delete(f); } catch { } }
    }
}
