/*
 * Produces preview imagery for media files and project frames in the background and hands the
 * finished, frozen bitmaps to the WPF UI thread. MediaCache gives each file a poster frame, a
 * filmstrip and a waveform. Each one comes from a work item queued once per key and run on two
 * worker threads. Results are published through the dispatcher, then Changed is raised so callers
 * can ask again. FrameService turns project snapshots into single rendered stills on its own
 * thread, keeping only the newest request and a bounded memo of past frames.
 */
namespace Dratazo.Cut
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media.Imaging;
    using System.Windows.Threading;
    using System.Xml.Linq;
    using System.IO;
    
    /// <summary>
    /// One source file's timeline sampled as small frames with their times.
    /// Shared by every clip of the same file.
    /// </summary>
    public class Filmstrip
    {
        public List<BitmapSource> Frames = new List<BitmapSource>();
        public List<Double> Times = new List<Double>();
        public Double Aspect = 16.0 / 9.0;
        /// <summary>
        /// Linear scan for the frame whose sample time is nearest t, for example times 0, 2.5, 5
        /// and t=3.4 picks index 1; on equal distance the earlier frame wins because the test is
        /// strict. It assumes Times and Frames stay the same length, as Strip fills them in pairs.
        /// </summary>
        public BitmapSource At(Double t)
        {
            // An empty strip yields null, not an exception.
            if (this.Frames.Count == 0) return null;
            Int32 best = 0;
            var diff = Double.MaxValue;
            for (var i = 0; i < this.Times.Count; i++)
            {
                var d = Math.Abs(this.Times[i] - t);
                if (d < diff) { diff = d; best = i; }
            }
            return this.Frames[best];
        }
    }
    
    /// <summary>
    /// Per-file preview material, computed once on cache threads.
    /// All image objects are frozen so the UI thread can draw them directly;
    /// <see cref="Changed"/> fires on the UI thread when anything lands.
    /// </summary>
    public static class MediaCache
    {
        private static readonly Dictionary<String, BitmapSource> _thumbs = new Dictionary<String, BitmapSource>();
        private static readonly Dictionary<String, Filmstrip> _strips = new Dictionary<String, Filmstrip>();
        private static readonly Dictionary<String, BitmapSource> _waves = new Dictionary<String, BitmapSource>();
        private static readonly HashSet<String> _queued = new HashSet<String>();
        /// <summary>
        /// Unbounded queue of decode jobs drained by the worker threads started in Init.
        /// </summary>
        private static readonly BlockingCollection<Action> _work = new BlockingCollection<Action>();
        private static Dispatcher _ui;
        public static event Action Changed;

        /// <summary>
        /// Must run before any request, because Enqueue refuses work while no dispatcher is set.
        /// Each call starts two more below-normal background workers, and an exception in one job
        /// is swallowed so the worker keeps draining the queue.
        /// </summary>
        public static void Init(Dispatcher ui)
        {
            _ui = ui;
            for (var i = 0; i < 2; i++)
            {
                new Thread(() => { foreach (var w in _work.GetConsumingEnumerable()) { try { w(); } catch { /* one failed decode is just a missing preview */ } } })
                    { IsBackground = true, Priority = ThreadPriority.BelowNormal }.Start();
            }
        }
        /// <summary>
        /// Cache dictionaries are written only inside set, on the UI thread at Background priority,
        /// and Changed follows each write. With no dispatcher the write happens inline and Changed
        /// is not raised.
        /// </summary>
        private static void Publish(Action set)
        {
            if (_ui == null) { set(); return; }
            _ui.BeginInvoke(new Action(() => { set(); if (Changed != null) Changed(); }), DispatcherPriority.Background);
        }
        /// <summary>
        /// A key stays in _queued after its job finishes or fails, so a path is generated at most
        /// once until Forget clears it. Returns false when there is no dispatcher, when
        /// FF.Available is false, or when the key is already present.
        /// </summary>
        private static Boolean Enqueue(String key, Action a)
        {
            if (_ui == null || !FF.Available) return false;
            lock (_queued) { if (!_queued.Add(key)) return false; }
            _work.Add(a);
            return true;
        }

        /// <summary>One poster frame: near the start, so stills show themselves.</summary>
        public static BitmapSource Thumb(MediaItem m)
        {
            // Returns the cached poster if there is one; otherwise it queues generation and
            // returns null, and the caller should ask again after Changed.
            if (m == null || m.Missing) return null;
            BitmapSource t;
            if (_thumbs.TryGetValue(m.Path, out t)) return t;
            // Path, kind and duration are copied to locals so the worker job never reads the
            // MediaItem later.
            var path = m.Path;
            var kind = m.Kind;
            var dur = m.Duration;
            Enqueue("t|" + path, () =>
            {
                BitmapSource img = null;
                if (kind == MediaKind.Image)
                {
                    var bi = new BitmapImage();
                    // Decodes from an in-memory copy of the bytes at 320 pixels wide, then freezes
                    // the bitmap so the UI thread may use it.
                    bi.BeginInit(); bi.CacheOption = BitmapCacheOption.OnLoad; bi.DecodePixelWidth = 320;
                    bi.StreamSource = new MemoryStream(File.ReadAllBytes(path)); bi.EndInit(); bi.Freeze();
                    img = bi;
                }
                else if (kind == MediaKind.Video)
                {
                    var f = Path.Combine(FF.CacheFolder(path), "thumb.jpg");
                    // A thumb.jpg already in the cache folder is reused without regenerating it.
                    if (!File.Exists(f))
                    {
                        // Seeks a quarter of the way in but never past one second: a 2 s clip uses
                        // 0.5 s, a 10 s clip uses 1.0 s.
                        var at = Math.Min(1.0, dur * 0.25);
                        FF.Run(FF.Ffmpeg, "-hide_banner -loglevel error -y -ss " + U.F(at) + " -i " + U.Q(path) + " -frames:v 1 -vf scale=320:-2 -q:v 4 " + U.Q(f), 30000);
                    }
                    img = FF.LoadBitmap(f);
                }
                // Nothing is published when loading fails, so the path stays without a poster.
                if (img != null) Publish(() => _thumbs[path] = img);
            });
            return null;
        }

        /// <summary>
        /// The filmstrip: about one small frame per second, between 4 and 40 frames.
        /// Short videos are decoded in one pass; longer ones are seeked once per frame.
        /// </summary>
        public static Filmstrip Strip(MediaItem m)
        {
            // Only present video items get a strip; images, audio-only and missing items return
            // null.
            if (m == null || m.Missing || m.Kind != MediaKind.Video) return null;
            Filmstrip s;
            if (_strips.TryGetValue(m.Path, out s)) return s;
            var path = m.Path;
            var dur = m.Duration;
            // Falls back to 16:9 when the height is unknown (zero or less).
            var aspect = m.Height > 0 ? (Double)m.Width / m.Height : 16.0 / 9.0;
            Enqueue("s|" + path, () =>
            {
                var dir = Path.Combine(FF.CacheFolder(path), "strip");
                Directory.CreateDirectory(dir);
                // One frame per started second, clamped to 4..40: 12.3 s gives ceil 13, 2 s gives
                // 4, 300 s gives 40.
                var n = (Int32)Math.Max(4, Math.Min(40, Math.Ceiling(dur / 1.0)));
                var st = new Filmstrip { Aspect = aspect };
                // The marker records how many frames were written, so a later run loads those
                // files instead of regenerating them.
                var marker = Path.Combine(dir, "done.txt");
                if (!File.Exists(marker))
                {
                    // Short files are decoded in one pass; longer ones are seeked frame by frame.
                    if (dur <= 90.0)
                    {
                        // The fps filter spaces n frames over the whole clip: 13 frames over 12.3
                        // s asks for about 1.06 fps.
                        FF.Run(FF.Ffmpeg, "-hide_banner -loglevel error -y -i " + U.Q(path)
                            + " -an -vf \"fps=" + U.F(n / dur) + ",scale=-2:72\" -frames:v " + n + " -q:v 5 " + U.Q(Path.Combine(dir, "f_%03d.jpg")), 120000);
                    }
                    else
                    {
                        for (var i = 0; i < n; i++)
                        {
                            // Seek points are evenly spaced from zero, i.e. dur * i / n. With 40
                            // frames of a 300 s file the points are 0, 7.5, 15 s and so on.
                            var at = dur * i / n;
                            FF.Run(FF.Ffmpeg, "-hide_banner -loglevel error -y -ss " + U.F(at) + " -i " + U.Q(path)
                                + " -an -frames:v 1 -vf scale=-2:72 -q:v 5 " + U.Q(Path.Combine(dir, String.Format("f_{0:000}.jpg", i + 1))), 30000);
                        }
                    }
                    // Written only after every frame command has returned, so a partly built
                    // folder is regenerated on the next attempt.
                    File.WriteAllText(marker, n.ToString());
                }
                else
                {
                    n = (Int32)U.D(File.ReadAllText(marker).Trim(), n);
                }
                // Files that fail to load are skipped, and each kept frame gets the time from its
                // own index, so the times stay true even with gaps.
                for (var i = 0; i < n; i++)
                {
                    var img = FF.LoadBitmap(Path.Combine(dir, String.Format("f_{0:000}.jpg", i + 1)));
                    if (img != null) { st.Frames.Add(img); st.Times.Add(dur * i / n); }
                }
                if (st.Frames.Count > 0) Publish(() => _strips[path] = st);
            });
            return null;
        }

        /// <summary>The whole track as one mirrored white-on-clear strip (showwavespic).</summary>
        public static BitmapSource Wave(MediaItem m)
        {
            // Requires an item that is not missing and has audio; otherwise it returns null.
            if (m == null || m.Missing || !m.HasAudio) return null;
            BitmapSource w;
            if (_waves.TryGetValue(m.Path, out w)) return w;
            var path = m.Path;
            var dur = m.Duration;
            Enqueue("w|" + path, () =>
            {
                var f = Path.Combine(FF.CacheFolder(path), "wave.png");
                if (!File.Exists(f))
                {
                    // Eighty pixels per second, clamped to 400..8000: a 30 s track is 2400 wide, 3
                    // s gives 400, 200 s hits the 8000 cap.
                    var width = (Int32)Math.Max(400, Math.Min(8000, dur * 80));
                    // Downmixes to mono and draws a 120-pixel-high white waveform with square-root
                    // amplitude scaling.
                    FF.Run(FF.Ffmpeg, "-hide_banner -loglevel error -y -i " + U.Q(path)
                        + " -filter_complex \"aformat=channel_layouts=mono,showwavespic=s=" + width + "x120:colors=0xFFFFFF:scale=sqrt:draw=full\""
                        + " -frames:v 1 " + U.Q(f), 120000);
                }
                var img = FF.LoadBitmap(f);
                if (img != null) Publish(() => _waves[path] = img);
            });
            return null;
        }

        /// <summary>
        /// Drops the cached images and every queued key for the path (all three kinds share the
        /// "|path" suffix), so the next call queues fresh generation.
        /// </summary>
        public static void Forget(String path)
        {
            _thumbs.Remove(path); _strips.Remove(path); _waves.Remove(path);
            lock (_queued) { _queued.RemoveWhere(k => k.EndsWith("|" + path)); }
        }
    }
    
    /// <summary>
    /// One background render lane that keeps only the latest request (so scrubbing
    /// coalesces) and memoizes frames by (revision, time, width).
    /// </summary>
    public class FrameService
    {
        private readonly Dispatcher _ui;
        private readonly Object _lock = new Object();
        /// <summary>
        /// Auto-reset signal: several Requests made before the loop wakes collapse into one
        /// wake-up, which reads only the latest pending values.
        /// </summary>
        private readonly AutoResetEvent _signal = new AutoResetEvent(false);
        private readonly Dictionary<String, BitmapSource> _cache = new Dictionary<String, BitmapSource>();
        private readonly Queue<String> _order = new Queue<String>();
        private String _pendingXml;
        private Double _pendingT;
        private Int32 _pendingW;
        private Int32 _pendingRev;
        private Action<BitmapSource, Int32, Double> _pendingDone;
        private Int32 _counter;

        public FrameService(Dispatcher ui)
        {
            _ui = ui;
            new Thread(Loop) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Lets the UI show a memoized frame immediately, without a round trip through the render
        /// thread.
        /// </summary>
        public BitmapSource Cached(Int32 revision, Double t, Double fps, Int32 width)
        {
            lock (_lock) { BitmapSource b; return _cache.TryGetValue(Key(revision, t, fps, width), out b) ? b : null; }
        }
        /// <summary>
        /// Time is quantized to a frame index, so nearby times within one frame share an entry:
        /// t=1.234 at 25 fps gives round(30.85)=31, key "rev:31:w".
        /// </summary>
        private static String Key(Int32 rev, Double t, Double fps, Int32 w)
        {
            return rev + ":" + (Int64)Math.Round(t * fps) + ":" + w;
        }
        public void Request(Project p, Int32 revision, Double t, Int32 width, Action<BitmapSource, Int32, Double> done)
        {
            lock (_lock)
            {
                // Snapshot is taken on the caller's thread, so later edits to the project do not
                // affect this render. Each call overwrites the previous pending request and its
                // callback.
                _pendingXml = p.Snapshot(); _pendingT = t; _pendingW = width; _pendingRev = revision; _pendingDone = done;
            }
            _signal.Set();
        }

        private void Loop()
        {
            while (true)
            {
                _signal.WaitOne();
                String xml; Double t; Int32 w, rev; Action<BitmapSource, Int32, Double> done;
                // Clearing _pendingXml marks the request consumed, so an extra wake-up with
                // nothing new is skipped by the null check below.
                lock (_lock) { xml = _pendingXml; t = _pendingT; w = _pendingW; rev = _pendingRev; done = _pendingDone; _pendingXml = null; }
                if (xml == null || !FF.Available) continue;
                BitmapSource frame = null;
                try
                {
                    var p = Project.FromSnapshot(xml);
                    var key = Key(rev, t, p.Fps, w);
                    lock (_lock) { _cache.TryGetValue(key, out frame); }
                    if (frame == null)
                    {
                        frame = Render(p, t, w);
                        // The memo is first-in-first-out: past 150 entries the oldest inserted key
                        // is evicted.
                        if (frame != null) lock (_lock) { _cache[key] = frame; _order.Enqueue(key); while (_order.Count > 150) _cache.Remove(_order.Dequeue()); }
                    }
                }
                catch { frame = null; }
                var result = frame;
                // done always runs on the UI thread, even with a null frame, and gets rev and t
                // back so the caller can discard results for stale requests.
                _ui.BeginInvoke(new Action(() => done(result, rev, t)));
            }
        }

        private BitmapSource Render(Project p, Double t, Int32 width)
        {
            // Output height follows the project aspect, rounded up to an even value: width 300 of
            // 1920x1080 gives 168.75, rounded to 169, then 170.
            var h = (Int32)Math.Round(width * (Double)p.Height / p.Width);
            h += h % 2;
            // Renders exactly one frame's span starting at the snapped time, without titles or
            // audio.
            var s = new RenderSettings { OutW = width, OutH = h, Start = U.Snap(t, p.Fps), End = U.Snap(t, p.Fps) + 1.0 / p.Fps, Titles = false, Audio = false, Still = true, WorkDir = Path.Combine(FF.TempRoot, "frames") };
            Directory.CreateDirectory(s.WorkDir);
            var gb = GraphBuilder.Build(p, s);
            if (!gb.HasVisual) return null;
            // A small ring of output files so consecutive frames can overlap safely.
            var slot = Interlocked.Increment(ref _counter) % 4;
            var gf = Path.Combine(s.WorkDir, "still" + slot + ".txt");
            var jpg = Path.Combine(s.WorkDir, "still" + slot + ".jpg");
            File.WriteAllText(gf, gb.Graph);
            var args = "-hide_banner -loglevel error -y " + gb.InputArgs + " " + FF.GraphOption(gf) + " -map \"[" + gb.VideoLabel + "]\" -frames:v 1 -q:v 3 " + U.Q(jpg);
            var r = FF.Run(FF.Ffmpeg, args, 20000);
            // Any nonzero code means no frame; the failure shows up only as a null result.
            if (r.Code != 0) return null;
            return FF.LoadBitmap(jpg);
        }
    }
}
