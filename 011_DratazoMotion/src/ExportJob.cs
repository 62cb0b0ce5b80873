/*
 * Renders a composition's frames over a time range and writes them either as numbered PNG files
 * or, for MP4, WebM and GIF, as raw BGRA pixels piped into an ffmpeg child process. Begin fixes
 * the output size and starts the encoder and a writer thread, Frame renders one frame and saves or
 * queues it, and Finish closes the queue, waits for the writer and the process, and reports the
 * outcome. The bounded queue is the only handoff to the writer thread, whose failure message Frame
 * reads back. RunSync and RunAsync drive this Begin, Frame, Finish order and call Abort when a
 * frame fails.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Dratazo.Motion
{
    public class ExportJob
    {
        public Project Project;
        public Composition Comp;
        public ExportFormat Format;
        public string OutPath;            // file for video/gif, directory for PNG sequence
        /// <summary>
        /// Time span of the export; FrameCount multiplies it by Comp.Fps, so it is in the unit Fps
        /// counts frames per.
        /// </summary>
        public double From, To;
        public double Scale = 1;
        public string FFmpegPath;
        /// <summary>
        /// Begin replaces this with the full ffmpeg command line.
        /// </summary>
        public string Log = "";

        private Process _proc;
        private BlockingCollection<byte[]> _queue;
        private Thread _writer;
        /// <summary>
        /// Stderr lines arrive on a process event thread, so every access goes through a lock on
        /// this builder.
        /// </summary>
        private StringBuilder _err = new StringBuilder();
        /// <summary>
        /// Set by the writer thread when a pipe write fails; Frame checks it before queueing the
        /// next frame.
        /// </summary>
        private string _writeError;
        private int _w, _h;

        public int Width { get { return _w; } }
        public int Height { get { return _h; } }

        public int FrameCount
        {
            // From 0, To 2.5 at 24 fps gives 60 frames; an empty or reversed span still yields one
            // frame.
            get { return Math.Max(1, (int)Math.Round((To - From) * Comp.Fps)); }
        }

        public static string Ext(ExportFormat f)
        {
            switch (f)
            {
                case ExportFormat.Mp4: return ".mp4";
                case ExportFormat.WebM: return ".webm";
                case ExportFormat.Gif: return ".gif";
                default: return "";
            }
        }

        private bool Alpha
        {
            // Alpha is kept only if the format can carry it and the composition is transparent, so
            // MP4 always gets opaque pixels.
            get { return (Format == ExportFormat.WebM || Format == ExportFormat.Gif || Format == ExportFormat.PngSequence) && Comp.Transparent; }
        }

        // The exact command line – kept in Log so the render can be reproduced by hand
        private string Args()
        {
            var inv = CultureInfo.InvariantCulture;
            // Invariant culture keeps a dot as the decimal separator; "0.###" turns 30 into "30"
            // and 29.97 into "29.97".
            string fps = Comp.Fps.ToString("0.###", inv);
            // Raw BGRA frames of _w by _h are read from stdin ("-i -") with no audio, so _w and _h
            // must be set before this runs.
            string input = string.Format(inv,
                "-y -hide_banner -loglevel error -f rawvideo -pix_fmt bgra -s {0}x{1} -r {2} -i - -an ",
                _w, _h, fps);
            string o = "\"" + OutPath + "\"";

            switch (Format)
            {
                case ExportFormat.Mp4:
                    // yuv420p needs even dimensions, so odd sizes are padded up by one: 1281x721
                    // becomes 1282x722.
                    return input + "-vf \"pad=ceil(iw/2)*2:ceil(ih/2)*2\" " +
                        "-c:v libx264 -preset medium -crf 18 -pix_fmt yuv420p -movflags +faststart " + o;

                case ExportFormat.WebM:
                    // Same even-size padding, with a fully transparent fill so the added edge does
                    // not show.
                    return input + "-vf \"pad=ceil(iw/2)*2:ceil(ih/2)*2:color=black@0\" " +
                        "-c:v libvpx-vp9 -pix_fmt yuva420p -b:v 0 -crf 30 -deadline good -cpu-used 4 -row-mt 1 -auto-alt-ref 0 " + o;

                default: // GIF: the palette is generated from the frames themselves
                    // GIF frame rate is capped at 30; a 60 fps composition gets fps=30 and every
                    // other frame is dropped.
                    double gfps = Math.Min(Comp.Fps, 30);
                    string g = gfps.ToString("0.###", inv);
                    // reserve_transparent keeps a palette slot for transparency, and
                    // alpha_threshold=128 maps pixels below half alpha to it.
                    string pal = Comp.Transparent ? "palettegen=reserve_transparent=1:stats_mode=diff" : "palettegen=stats_mode=diff";
                    string use = Comp.Transparent ? "paletteuse=dither=sierra2_4a:alpha_threshold=128" : "paletteuse=dither=sierra2_4a";
                    return input + "-vf \"fps=" + g + ",split[s0][s1];[s0]" + pal + "[p];[s1][p]" + use + "\" -loop 0 " + o;
            }
        }

        /// <summary>Resolve the output size, start the encoder, and leave it ready to accept frames. Throws on failure.</summary>
        public void Begin()
        {
            // Width 1920 at Scale 0.5 gives 960; the floor of 2 keeps tiny scales from producing
            // an empty frame.
            _w = Math.Max(2, (int)Math.Round(Comp.Width * Scale));
            _h = Math.Max(2, (int)Math.Round(Comp.Height * Scale));

            if (Format == ExportFormat.PngSequence)
            {
                // PNG export needs no process, so _proc, _queue and _writer stay null on this
                // path.
                Directory.CreateDirectory(OutPath);
                return;
            }

            if (FFmpegPath == null || !File.Exists(FFmpegPath))
                throw new InvalidOperationException(
                    "ffmpeg was not found.\n\n" +
                    "Dratazo Motion uses the free ffmpeg encoder to write MP4, WebM and GIF files.\n\n" +
                    "To install it, open a terminal (Windows key, type \"cmd\") and run:\n\n" +
                    "    winget install Gyan.FFmpeg\n\n" +
                    "then restart Dratazo Motion. You can also point Motion at an ffmpeg.exe you already have.\n" +
                    "PNG sequence export works without ffmpeg.");

            // GetFullPath gives a bare file name a directory, so GetDirectoryName does not return
            // an empty string.
            string dir = Path.GetDirectoryName(Path.GetFullPath(OutPath));
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

            var psi = new ProcessStartInfo(FFmpegPath, Args())
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            };
            Log = FFmpegPath + " " + psi.Arguments;

            _proc = new Process { StartInfo = psi };
            // A null Data marks the end of the stream and is skipped.
            _proc.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (_err) { _err.AppendLine(e.Data); } };
            // Stdout is read and discarded so ffmpeg cannot block on a full output pipe.
            _proc.OutputDataReceived += (s, e) => { };
            _proc.Start();
            _proc.BeginErrorReadLine();
            _proc.BeginOutputReadLine();

            // The pipe is written from a dedicated thread so rendering never stalls waiting for the encoder. A bounded
            // queue keeps memory in check – frames are full screenshots (8MB at 4K) so only a few are ever buffered.
            _queue = new BlockingCollection<byte[]>(6);
            var stdin = _proc.StandardInput.BaseStream;
            _writer = new Thread(() =>
            {
                try
                {
                    // Each frame is written in order; the producer's Add blocks while six frames
                    // are already waiting.
                    foreach (var b in _queue.GetConsumingEnumerable()) stdin.Write(b, 0, b.Length);
                    stdin.Flush();
                }
                catch (Exception ex)
                {
                    // After a failure the remaining frames are consumed and thrown away, so Add
                    // never blocks on a dead pipe.
                    _writeError = ex.Message;
                    foreach (var _ in _queue.GetConsumingEnumerable()) { /* drain so the producer can finish */ }
                }
                finally
                {
                    // Closing stdin tells ffmpeg the input has ended so it can finalize the file.
                    try { stdin.Close(); } catch { }
                }
            });
            _writer.IsBackground = true;
            _writer.Start();
        }

        /// <summary>
        /// From 1 at 25 fps puts frame 10 at 1.4.
        /// </summary>
        public double TimeOf(int i) { return From + i / Comp.Fps; }

        /// <summary>Render and queue one frame.</summary>
        public void Frame(int i)
        {
            var rtb = Renderer.RenderFrame(Project, Comp, TimeOf(i), _w, _h);

            if (Format == ExportFormat.PngSequence)
            {
                var enc = new PngBitmapEncoder();
                BitmapSource img = rtb;
                if (!Comp.Transparent)
                {
                    // Opaque compositions are written without an alpha channel
                    img = new FormatConvertedBitmap(rtb, System.Windows.Media.PixelFormats.Bgr32, null, 0);
                }
                enc.Frames.Add(BitmapFrame.Create(img));

                // Files are named after the output folder plus a four-digit index, so the folder
                // "out/shot" yields "shot_0007.png".
                string name = Path.GetFileName(OutPath.TrimEnd('\\', '/')) + "_" + i.ToString("0000") + ".png";
                using (var fs = File.Create(Path.Combine(OutPath, name)))
                    enc.Save(fs);
                return;
            }

            // Four bytes per BGRA pixel, with a stride of one row of _w pixels.
            var buf = new byte[_w * _h * 4];
            rtb.CopyPixels(buf, _w * 4, 0);

            if (Alpha) Renderer.Unpremultiply(buf);
            else for (int o = 3; o < buf.Length; o += 4) buf[o] = 255;  // force opaque

            // A writer failure surfaces here on the next frame, together with ffmpeg's stderr
            // text.
            if (_writeError != null) throw new IOException("The encoder stopped: " + _writeError + "\n" + _err);
            _queue.Add(buf);
        }

        /// <summary>Close the pipe and wait for ffmpeg to finish writing. Returns null on success, otherwise the reason.</summary>
        public string Finish(bool cancelled)
        {
            if (Format == ExportFormat.PngSequence) return null;

            // Completing the queue ends the writer's loop, and Join waits until every queued frame
            // has been written and stdin closed.
            _queue.CompleteAdding();
            _writer.Join();

            if (cancelled)
            {
                try { if (!_proc.HasExited) _proc.Kill(); } catch { }
            }

            // Waits at most two minutes; a process still running afterwards is reported with code
            // -1.
            _proc.WaitForExit(120000);
            int code = _proc.HasExited ? _proc.ExitCode : -1;
            _proc.Dispose();

            if (cancelled)
            {
                // The partial output file is removed on cancel.
                try { if (File.Exists(OutPath)) File.Delete(OutPath); } catch { }
                return "Cancelled";
            }

            string err;
            lock (_err) err = _err.ToString();

            if (code != 0) return "ffmpeg reported an error (exit " + code + "):\n" + err;
            if (!File.Exists(OutPath)) return "ffmpeg did not write the file.\n" + err;
            return null;
        }

        /// <summary>Stop everything immediately so no orphaned ffmpeg keeps a lock on the file.</summary>
        public void Abort()
        {
            // Abort neither joins the writer nor disposes the process; completing the queue only
            // lets the writer thread end.
            try { if (_queue != null && !_queue.IsAddingCompleted) _queue.CompleteAdding(); } catch { }
            try { if (_proc != null && !_proc.HasExited) _proc.Kill(); } catch { }
        }

        /// <summary>Synchronous render on the current thread. Pumps nothing else, so keep the frame count modest.</summary>
        public string RunSync()
        {
            Begin();
            try
            {
                // Frame exceptions go through Abort so no ffmpeg process is left running.
                for (int i = 0; i < FrameCount; i++) Frame(i);
            }
            catch (Exception ex)
            {
                Abort();
                return ex.Message;
            }
            return Finish(false);
        }

        /// <summary>
        /// Run the whole job on a loop that yields between frames so the host can show progress and remain responsive.
        /// Returns null on success, otherwise the failure reason.
        /// </summary>
        public async Task<string> RunAsync(Action<int, int> progress, Func<bool> cancelled)
        {
            try { Begin(); }
            catch (Exception ex) { return ex.Message; }

            int n = FrameCount;
            for (int i = 0; i < n; i++)
            {
                // Cancellation is checked once before each frame and goes through Finish, which
                // kills the encoder and deletes the partial file.
                if (cancelled()) return Finish(true);

                try { Frame(i); }
                catch (Exception ex) { Abort(); return ex.Message; }

                if (progress != null) progress(i + 1, n);
                // Yielding at Background priority lets pending UI work, such as the progress
                // update, run between frames.
                await Dispatcher.Yield(DispatcherPriority.Background);
            }
            // Finish blocks on Join and WaitForExit, so it runs on the thread pool instead of the
            // dispatcher thread.
            return await Task.Run(() => Finish(false));
        }
    }
}
