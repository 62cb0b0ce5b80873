using System.Collections.Generic;
using System.Windows;

namespace Dratazo.PDF
{
    /// <summary>One match of a search: its page and one box per line it covers, in page space.</summary>
    public class SearchHit
    {
        public PageItem Page;
        public List<Rect> Rects = new List<Rect>();
    }
}
