using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Dratazo.PDF
{
    /// <summary>Assemble the final document: vector pages are copied, everything with something
    /// on top is flattened to a JPEG page (same renderer the preview uses, so what you see is
    /// what is saved).</summary>
    public static class Exporter
    {
        public const double RasterDpi = 200;

        /// <summary>
        /// A page is rasterised when its marks must be burned in, or when its source cannot hand
        /// pages over for copying; blank pages never need the source, so they skip the second test.
        /// </summary>
        static bool NeedsRaster(PageItem p, bool flatten) =>
            (flatten && p.Annots.Count > 0) || (!p.Blank && !p.Src.CanCopyPages);

        static void AddOne(PdfBuilder b, PageItem p, bool flatten, BitmapSource raster, BuildResult res)
        {
            // Sizes are in 96-per-inch units; multiplying by 72/96 turns them into PDF points, so
            // 816 x 1056 becomes 612 x 792.
            var sz = p.SizeWithRotation(0);
            // The raster is rendered at RasterDpi, so its physical size is exact as-is.
            double w = sz.Width * 72.0 / 96.0, h = sz.Height * 72.0 / 96.0;
            if (raster != null)
            {
                // The image goes in at JPEG quality 88.
                b.AddImagePage(raster, w, h, 88);
                res.Rasterised++;
            }
            else if (p.Blank)
            {
                b.AddBlankPage(w, h);
                res.Blank++;
            }
            else
            {
                // Only reached for non-blank pages that passed NeedsRaster, so Src and Parsed are
                // expected to be set here.
                b.AddCopiedPage(p.Src!.Parsed!, p.Index, p.Rotation);
                res.Copied++;
            }
        }

        /// <summary>
        /// Synchronous variant; it blocks on every engine render, so a long document freezes the
        /// caller until done.
        /// </summary>
        public static BuildResult Build(IList<PageItem> pages, bool flatten, string title)
        {
            var b = new PdfBuilder { Title = title ?? "" };
            var res = new BuildResult();
            foreach (var p in pages)
            {
                // Pages that need no raster get null, and AddOne then copies them or writes a
                // blank page.
                BitmapSource? raster = NeedsRaster(p, flatten) ? AnnotRender.Composite(p, RasterDpi, flatten) : null;
                // A raster that came out Empty throws when turned into an image stream; never
                // let one bad page kill the whole save.
                try { AddOne(b, p, flatten, raster, res); }
                catch (Exception) { AddOne(b, p, flatten, AnnotRender.Composite(p, RasterDpi, flatten), res); }
            }
            // Finish produces the whole file in memory; nothing reaches disk here.
            res.Bytes = b.Finish();
            return res;
        }

        /// <summary>Yields to the dispatcher between pages (awaiting engine pages) and writes the
        /// file off the UI thread, so the window stays alive while a big document is written.
        /// Must be called on the UI thread.</summary>
        public static async System.Threading.Tasks.Task<BuildResult> BuildAsync(
            IList<PageItem> pages, bool flatten, string title, Action<int, int> progress)
        {
            var b = new PdfBuilder { Title = title ?? "" };
            var res = new BuildResult();
            for (int i = 0; i < pages.Count; i++)
            {
                var p = pages[i];
                // Progress reports the index being started, so it runs 0..Count-1 and never
                // reports Count itself.
                progress?.Invoke(i, pages.Count);
                // Background priority lets input and rendering run before each page is built.
                await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
                var raster = NeedsRaster(p, flatten) ? await CompositeAsync(p, RasterDpi, flatten) : null;
                bool bad = false;
                // The retry sits outside the catch because C# 5 cannot await inside a catch block.
                try { AddOne(b, p, flatten, raster, res); } catch (Exception) { bad = true; }
                // The retry always goes down the image path, even for a page that failed while
                // being copied or written blank.
                if (bad) AddOne(b, p, flatten, await CompositeAsync(p, RasterDpi, flatten), res);
            }
            // Finish runs on the thread pool; the builder is not touched again until it returns.
            byte[] bytes = await System.Threading.Tasks.Task.Run(() => b.Finish());
            res.Bytes = bytes;
            return res;
        }

        /// <summary>Same output as AnnotRender.Composite, but awaits the engine page render
        /// instead of blocking on it, so the UI thread can keep pumping (engine -> RenderTargetBitmap
        /// only, never a FlowDocument layout from a worker thread).</summary>
        public static async System.Threading.Tasks.Task<BitmapSource?> CompositeAsync(PageItem p, double dpi, bool annots)
        {
            // Zoom converts 96-per-inch layout units to the target dpi; 200 dpi gives about 2.08.
            double zoom = dpi / 96.0;
            BitmapSource? baseImg = null;
            if (!p.Blank && p.Src != null)
                baseImg = await p.Src.Engine.RenderAsync(p.Index, (int)Math.Round(p.BaseSize.Width * zoom), ReadingTone.Normal);
            var sz = p.SizeWithRotation(0);
            // Clamped to at least one pixel, since RenderTargetBitmap rejects a zero size.
            int pw = Math.Max(1, (int)Math.Round(sz.Width * zoom));
            int ph = Math.Max(1, (int)Math.Round(sz.Height * zoom));
            var dv = new DrawingVisual();
            using (var ctx = dv.RenderOpen())
                AnnotRender.DrawPage(ctx, p, baseImg, zoom, annots);
            var rtb = new RenderTargetBitmap(pw, ph, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(dv);
            // Freezing lets the bitmap be used after the await continues and from other threads.
            rtb.Freeze();
            return rtb;
        }

        /// <summary>"3" -> {2}; "1-3, 7" -> {0,1,2}, {6}. Indices relative to 1..count; returns null
        /// when a part is out of range or the text makes no sense at all.</summary>
        public static List<List<int>>? ParseRanges(string text, int count)
        {
            var res = new List<List<int>>();
            // Commas and semicolons both split parts; empty parts are dropped, so "1,,3" reads as
            // "1,3".
            foreach (var part0 in (text ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var part = part0.Trim();
                if (part.Length == 0) continue;
                int from, to;
                // Only the first dash splits, so negative numbers cannot be written; "-5" reads as
                // an open start instead.
                int dash = part.IndexOf('-');
                if (dash < 0)
                {
                    if (!int.TryParse(part, out from)) return null;
                    to = from;
                }
                else
                {
                    var a = part.Substring(0, dash).Trim();
                    var bpart = part.Substring(dash + 1).Trim();
                    if (a.Length == 0) from = 1;            // "-5" = from the start
                    else if (!int.TryParse(a, out from)) return null;
                    if (bpart.Length == 0) to = count;      // "5-" = to the end
                    else if (!int.TryParse(bpart, out to)) return null;
                }
                // Any one bad part rejects the whole text rather than being skipped; "5-3" and "0"
                // are rejected.
                if (from < 1 || to > count || from > to) return null;
                var chunk = new List<int>();
                // Indices are 1-based in the text and 0-based in the result; a page named twice
                // shows up in both chunks.
                for (int i = from; i <= to; i++) chunk.Add(i - 1);
                res.Add(chunk);
            }
            // Text with no usable parts also gives null, not an empty list.
            return res.Count > 0 ? res : null;
        }

        /// <summary>Writes the PDF and, if any page carries a mark, a sidecar that lets the
        /// document be reopened later with its marks still there.</summary>
        public static void WritePdfWithSidecar(string path, IList<PageItem> pages, BuildResult res)
        {
            // The PDF is written before the sidecar; if the sidecar save throws, the PDF is
            // already on disk.
            File.WriteAllBytes(path, res.Bytes);
            string side = Sidecar.PathFor(path);
            bool any = false;
            foreach (var pg in pages) if (pg.Annots.Count > 0) { any = true; break; }
            // A sidecar left over from an earlier save with marks is removed, so it cannot bring
            // back marks this document no longer has.
            if (any) Sidecar.Save(side, pages, Path.GetFileName(path));
            else if (File.Exists(side)) File.Delete(side);
        }
    }
}
