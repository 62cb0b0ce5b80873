/*
 * Serves printing one page at a time: each page is composited at 200 DPI with its annotations,
 * scaled to fit inside the paper minus a margin, and centred.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Dratazo.PDF
{
    /// <summary>Printing, through the paginator interface XpsDocumentWriter asks a Visual for:
    /// every page is composited (zones and ink included) and fitted to the paper.</summary>
    public class PagePaginator : DocumentPaginator
    {
        readonly IList<PageItem> _pages;
        Size _size;

        public PagePaginator(IList<PageItem> pages, Size pageSize) { _pages = pages; _size = pageSize; }

        public override DocumentPage GetPage(int pageNumber)
        {
            var p = _pages[pageNumber];
            // This blocks on the synchronous composite, so rendering happens when the writer asks
            // for a page.
            var img = AnnotRender.Composite(p, 200, true);
            var sz = p.SizeWithRotation(0);
            double margin = 24;                                   // 1/4 inch at 96 DIP
            // The smaller ratio keeps the aspect and may scale up a small page; an 816×1056 page
            // on 816×1056 paper gives min(768/816, 1008/1056) ≈ 0.941.
            double scale = Math.Min((_size.Width - margin * 2) / sz.Width, (_size.Height - margin * 2) / sz.Height);
            double w = sz.Width * scale, h = sz.Height * scale;
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
                dc.DrawImage(img, new Rect((_size.Width - w) / 2, (_size.Height - h) / 2, w, h));
            // Media, bleed and content boxes all cover the full paper.
            return new DocumentPage(dv, _size, new Rect(_size), new Rect(_size));
        }

        public override bool IsPageCountValid => true;
        public override int PageCount => _pages.Count;
        public override Size PageSize { get => _size; set => _size = value; }
        public override IDocumentPaginatorSource? Source => null;
    }
}
