using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Dratazo.Lens
{
    /// <summary>
    /// Developed thumbnails for the grid, the film strip and the info panel. The undeveloped base
    /// (long edge 384) is decoded once and kept on disk in the data folder; two background threads
    /// develop it with the photo's settings. Everything but the workers runs on the UI thread, and
    /// Ready is raised there when a thumbnail arrives.
    /// </summary>
    public class ThumbCache
    {
        const int Edge = 384, Keep = 400, KeepBases = 40;

        class Entry
        {
            public BitmapSource Bmp;
            public DateTime Shown;
            public bool Stale = true, Busy, Failed;
            public int Version;
            public long Used;
        }

        class Job
        {
            public Photo P;
            public Entry E;
            public int Version;
            public DevelopSettings S;
            public PixelBuffer Base;
        }

        readonly Dispatcher _ui;
        readonly Dictionary<Photo, Entry> _entries = new Dictionary<Photo, Entry>();
        readonly Dictionary<Photo, PixelBuffer> _bases = new Dictionary<Photo, PixelBuffer>();
        readonly List<Photo> _baseOrder = new List<Photo>();
        readonly List<Job> _queue = new List<Job>();
        bool _stop;

        public event Action<Photo> Ready;

        public ThumbCache(Dispatcher ui)
        {
            _ui = ui;
            for (int i = 0; i < 2; i++)
                new Thread(Work) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "Lens thumbnails" }.Start();
        }

        /// <summary>The developed thumbnail, or null while it isn't there yet. With load, a missing
        /// or outdated one is queued (newest request first); an outdated one is returned meanwhile.</summary>
        public BitmapSource Get(Photo p, bool load)
        {
            Entry e;
            if (!_entries.TryGetValue(p, out e))
            {
                if (!load) return null;
                e = new Entry();
                _entries[p] = e;
            }
            e.Used = Environment.TickCount64;
            if (load && e.Stale && !e.Busy && !e.Failed)
            {
                e.Busy = true;
                PixelBuffer b;
                _bases.TryGetValue(p, out b);
                var j = new Job { P = p, E = e, Version = e.Version, S = p.Settings.Clone(), Base = b };
                lock (_queue) { _queue.Add(j); Monitor.Pulse(_queue); }
            }
            return e.Bmp;
        }

        /// <summary>When the thumbnail first arrived, for the grid's fade-in.</summary>
        public DateTime ShownAt(Photo p)
        {
            Entry e;
            return _entries.TryGetValue(p, out e) && e.Bmp != null ? e.Shown : DateTime.MinValue;
        }

        public bool Failed(Photo p)
        {
            Entry e;
            return _entries.TryGetValue(p, out e) && e.Failed;
        }

        /// <summary>The settings changed: develop again, showing the old thumbnail until then.</summary>
        public void Invalidate(Photo p)
        {
            Entry e;
            if (!_entries.TryGetValue(p, out e)) return;
            e.Stale = true;
            e.Failed = false;
            e.Version++;
        }

        public void Clear()
        {
            lock (_queue) _queue.Clear();
            _entries.Clear();
            _bases.Clear();
            _baseOrder.Clear();
        }

        public void Stop()
        {
            lock (_queue)
            {
                _stop = true;
                _queue.Clear();
                Monitor.PulseAll(_queue);
            }
        }

        /// <summary>The undeveloped base in memory, if a recent thumbnail left one.</summary>
        public PixelBuffer BaseOf(Photo p)
        {
            PixelBuffer b;
            return _bases.TryGetValue(p, out b) ? b : null;
        }

        /// <summary>The oriented, undeveloped base: from the disk cache, else decoded from the
        /// original and written to the cache.</summary>
        public static PixelBuffer LoadBase(Photo p)
        {
            string file = CacheFile(p);
            if (File.Exists(file))
                try { return ImageIO.Load(file, 0, 1); } catch { }
            var b = ImageIO.Load(p.Path, Edge, p.Orientation);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                ImageIO.Save(b, file, false, 90);
            }
            catch { }
            return b;
        }

        /// <summary>The cache file of a photo, named by a hash of its path, size and date, so it
        /// stays the same from run to run and changes with the file.</summary>
        public static string CacheFile(Photo p)
        {
            using (var sha = SHA1.Create())
            {
                var h = sha.ComputeHash(Encoding.UTF8.GetBytes(p.Path.ToLowerInvariant() + "|" + p.FileSize + "|" + p.FileDate.Ticks));
                return Path.Combine(LensPaths.DataDir, "Thumbs", BitConverter.ToString(h, 0, 12).Replace("-", "") + ".jpg");
            }
        }

        void Work()
        {
            while (true)
            {
                Job j;
                lock (_queue)
                {
                    while (_queue.Count == 0 && !_stop) Monitor.Wait(_queue);
                    if (_stop) return;
                    j = _queue[_queue.Count - 1];
                    _queue.RemoveAt(_queue.Count - 1);
                }
                PixelBuffer b = j.Base;
                BitmapSource bmp = null;
                try
                {
                    if (b == null) b = LoadBase(j.P);
                    bmp = Processor.Render(b, j.S, true).ToBitmap();
                }
                catch { }
                _ui.BeginInvoke((Action)delegate { Done(j, b, bmp); });
            }
        }

        void Done(Job j, PixelBuffer b, BitmapSource bmp)
        {
            Entry e;
            // Cleared or evicted meanwhile.
            if (!_entries.TryGetValue(j.P, out e) || e != j.E) return;
            // Before e stops being busy, so the thumbnail that just arrived is never the one dropped.
            if (_entries.Count > Keep) Evict();
            e.Busy = false;
            if (bmp == null) e.Failed = true;
            else
            {
                if (e.Bmp == null) e.Shown = DateTime.Now;
                e.Bmp = bmp;
                // Invalidated while developing: the next Get develops it again.
                e.Stale = e.Version != j.Version;
                if (!_bases.ContainsKey(j.P))
                {
                    _bases[j.P] = b;
                    _baseOrder.Add(j.P);
                    if (_baseOrder.Count > KeepBases) { _bases.Remove(_baseOrder[0]); _baseOrder.RemoveAt(0); }
                }
            }
            if (Ready != null) Ready(j.P);
        }

        /// <summary>Drops the least recently drawn fifth of the thumbnails not being developed,
        /// never one drawn in the last second, so a screen of more than Keep cells isn't
        /// developed over and over.</summary>
        void Evict()
        {
            long old = Environment.TickCount64 - 1000;
            foreach (var kv in _entries.Where(kv => !kv.Value.Busy && kv.Value.Used < old).OrderBy(kv => kv.Value.Used).Take(Keep / 5).ToList())
                _entries.Remove(kv.Key);
        }
    }
}
