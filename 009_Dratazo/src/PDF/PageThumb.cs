/*
 * Produces page thumbnails through one shared rendering queue. ThumbService renders one page at a
 * time, newest request first, and caches each successful bitmap by page Uid. It answers at once
 * when a bitmap is already cached or the page is blank. PageThumb sizes a white paper box to the
 * page, lays the rotated image over it, adds an annotation badge, and fades the bitmap in when the
 * service delivers it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Dratazo.Common;

namespace Dratazo.PDF
{
    /// <summary>Background rasteriser, shared by the sidebar and the Pages organiser. One render
    /// at a time, results cached, the newest request served first.</summary>
    public class ThumbService
    {
        public int Px = 200;                                  // longest-edge pixels for thumbnails
        private readonly Dictionary<int, BitmapSource> _done = new Dictionary<int, BitmapSource>();
        /// <summary>
        /// Used as a stack: Request appends and Pump takes from the end. The same page can be
        /// queued several times with different callbacks.
        /// </summary>
        private readonly List<KeyValuePair<PageItem, Action<BitmapSource>>> _queue =
            new List<KeyValuePair<PageItem, Action<BitmapSource>>>();
        private bool _busy;

        public BitmapSource Cached(PageItem p) { BitmapSource b; return _done.TryGetValue(p.Uid, out b) ? b : null; }

        public void Request(PageItem p, Action<BitmapSource> done)
        {
            // A blank page is never rendered. Its callback receives the cached bitmap or null,
            // synchronously within this call.
            var c = Cached(p); if (c != null || p.Blank) { done(c); return; }
            _queue.Add(new KeyValuePair<PageItem, Action<BitmapSource>>(p, done));
            // While Pump awaits a render, _busy stays true, so new requests only join the queue
            // and the running loop picks them up.
            if (!_busy) Pump();
        }

        private async void Pump()
        {
            _busy = true;
            try
            {
                while (_queue.Count > 0)
                {
                    var job = _queue[_queue.Count - 1]; _queue.RemoveAt(_queue.Count - 1);   // newest first
                    var p = job.Key;
                    var b = Cached(p);
                    if (b == null)
                    {
                        // A failed render yields null and is not cached, so a later request for
                        // that page tries again.
                        try { b = await p.Src.Engine.RenderAsync(p.Index, Px, ReadingTone.Normal); } catch { b = null; }
                        if (b != null) _done[p.Uid] = b;
                    }
                    job.Value(b);
                    // Serves every other queued job for the same page with this result, so
                    // duplicate requests cost one render. Walking backwards keeps the remaining
                    // indices valid after each RemoveAt.
                    for (int i = _queue.Count - 1; i >= 0; i--) if (_queue[i].Key == p) { var f = _queue[i].Value; _queue.RemoveAt(i); f(b); }
                }
            }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>
        /// Queued callbacks are dropped without being called. A render already being awaited still
        /// stores its bitmap and calls its own callback.
        /// </summary>
        public void Clear() { _done.Clear(); _queue.Clear(); }
    }

    /// <summary>One page thumbnail: the rendered strip, with an accent badge when it carries annotations.</summary>
    public class PageThumb : Grid
    {
        public readonly PageItem Page;
        private readonly Image _img = new Image();
        private readonly Border _paper = new Border();

        public PageThumb(PageItem p, double box, ThumbService thumbs)
        {
            Page = p;
            var r = p.SizeWithRotation(0);
            // Fits the longer edge to box. For example, 612 by 792 in a 200 box gives s ≈ 0.2525,
            // so the thumb is about 154.5 by 200.
            double s = box / Math.Max(r.Width, r.Height);
            Width = r.Width * s; Height = r.Height * s;
            _paper.Background = System.Windows.Media.Brushes.White;
            _paper.BorderBrush = new SolidColorBrush(Color.FromArgb(64, 0, 0, 0)); _paper.BorderThickness = new Thickness(0.5);
            Children.Add(_paper);
            var base_ = p.BaseSize;
            _img.Width = base_.Width * s; _img.Height = base_.Height * s; _img.Stretch = Stretch.Fill;
            // The image is sized from the unrotated base size with the same scale, then turned by
            // LayoutTransform. That transform also rotates its layout footprint, so width and
            // height swap at 90 degrees.
            _img.LayoutTransform = new RotateTransform(p.Rotation);
            _img.HorizontalAlignment = HorizontalAlignment.Center; _img.VerticalAlignment = VerticalAlignment.Center;
            RenderOptions.SetBitmapScalingMode(_img, BitmapScalingMode.HighQuality);
            Children.Add(_img);
            if (p.Annots.Count > 0)
            {
                // The tooltip pluralises: 1 gives "1 annotation" and 3 gives "3 annotations".
                var dot = new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(4),
                    Background = Theme.B(Theme.Current.Accent), HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 4, 4, 0),
                    ToolTip = p.Annots.Count + " annotation" + (p.Annots.Count == 1 ? "" : "s") };
                Children.Add(dot);
            }
            // A null result leaves the white paper showing. The fade runs only when the first
            // bitmap is set. The callback may run inside this constructor when the bitmap is
            // already cached.
            thumbs.Request(p, bmp => { if (bmp != null) { bool fresh = _img.Source == null; _img.Source = bmp; if (fresh) Anim.FadeIn(_img, 160, 0); } });
        }
    }
}
