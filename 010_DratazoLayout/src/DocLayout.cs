/*
 * Caches layout data derived from a LayDoc and rebuilds it lazily whenever the document's Version
 * differs from the one last seen. Ensure runs at the start of every lookup. When stale, it clears
 * all caches, then refills the id-to-item and id-to-owner-page maps from every page and master,
 * plus an index map of the regular pages. Story layouts come from TextEngine.Layout on first
 * request and are then memoized: once per story for regular pages, and once per story and visible
 * page index for masters. LinesFor and LayoutFor pick between the two by where the frame lives.
 */
using System;
using System.Collections.Generic;

namespace Dratazo.Layout {
    /// <summary>
    /// Owns all derived layout for a document, keyed by document version: per-story line
    /// layouts (for threaded chains, across every page and frame), per-master-context layouts,
    /// and item / owner-page lookups.
    /// </summary>
    public class DocLayout {
        private readonly LayDoc _doc;
        /// <summary>
        /// Version the caches were last built against; -1 is the stale marker that Invalidate also
        /// sets, so the next Ensure rebuilds.
        /// </summary>
        private int _ver = -1;
        private readonly Dictionary<string, StoryLayout> _stories = new Dictionary<string, StoryLayout>();
        /// <summary>
        /// Keyed by story id plus visible page index, because a master story lays out differently
        /// under each page it appears on.
        /// </summary>
        private readonly Dictionary<string, StoryLayout> _master = new Dictionary<string, StoryLayout>();
        private readonly Dictionary<string, Item> _items = new Dictionary<string, Item>();
        private readonly Dictionary<string, Page> _owner = new Dictionary<string, Page>();
        /// <summary>
        /// Holds only regular pages, so an owner missing from this map is taken to be a master
        /// page.
        /// </summary>
        private readonly Dictionary<Page, int> _pageIndex = new Dictionary<Page, int>();

        public DocLayout(LayDoc doc) { _doc = doc; }
        public LayDoc Doc { get { return _doc; } }
        public void Invalidate() { _ver = -1; }

        private void Ensure() {
            if (_ver == _doc.Version) return;
            _ver = _doc.Version;
            // Everything is cleared before refilling so entries for deleted items or stories
            // cannot survive a version change.
            _stories.Clear(); _master.Clear(); _items.Clear(); _owner.Clear(); _pageIndex.Clear();
            for (int i = 0; i < _doc.Pages.Count; i++) _pageIndex[_doc.Pages[i]] = i;
            foreach (Page p in _doc.AllPagesAndMasters()) {
                // If two items share an id, the one walked last wins in both maps.
                foreach (Item it in LayDoc.Walk(p.Items)) { _items[it.Id] = it; _owner[it.Id] = p; }
            }
        }

        public Page OwnerOf(Item it) { Ensure(); Page p; return _owner.TryGetValue(it.Id, out p) ? p : null; }
        public Item ItemById(string id) { Ensure(); Item it; return id == null || !_items.TryGetValue(id, out it) ? null : it; }

        public List<Item> ChainOf(Story s) {
            Ensure();
            List<Item> chain = new List<Item>();
            // Ids that no longer resolve, or that name a non-text item, are dropped silently, so
            // the returned chain can be shorter than s.Chain.
            foreach (string id in s.Chain) { Item it; if (_items.TryGetValue(id, out it) && it.Kind == ItemKind.Text) chain.Add(it); }
            return chain;
        }

        private bool OnMaster(Item it) {
            Page owner = OwnerOf(it);
            // An item with no known owner counts as not on a master.
            return owner != null && !_pageIndex.ContainsKey(owner);
        }

        private List<System.Windows.Rect> Obstacles(Item frame, Page page, Page masterPage) {
            List<System.Windows.Rect> obs = new List<System.Windows.Rect>();
            List<Item> cand = new List<Item>();
            if (page != null) cand.AddRange(LayDoc.Walk(page.Items));
            if (masterPage != null && !ReferenceEquals(masterPage, page)) cand.AddRange(LayDoc.Walk(masterPage.Items));
            foreach (Item it in cand) {
                // The frame never wraps around itself; non-wrapping, hidden and group items, and
                // items on hidden layers, are skipped.
                if (ReferenceEquals(it, frame) || it.Wrap == WrapMode.None || it.Hidden || it.Kind == ItemKind.Group) continue;
                Layer l = _doc.FindLayer(it.LayerId);
                if (l != null && !l.Visible) continue;
                System.Windows.Rect b = it.RotatedBounds;
                // Example: an item at (100,50) sized 40x20 with WrapOffset 5 grows to
                // (95,45,50,30), and a frame at (80,40) then sees it at (15,5,50,30) in
                // frame-local coordinates.
                b.Inflate(it.WrapOffset, it.WrapOffset);
                b.Offset(-frame.X, -frame.Y);
                obs.Add(b);
            }
            return obs;
        }

        /// <summary>Line layout for a story's chain, each frame anchored on its owning page.</summary>
        public StoryLayout Of(Story s) {
            Ensure();
            StoryLayout cached;
            if (_stories.TryGetValue(s.Id, out cached)) return cached;
            List<Item> chain = ChainOf(s);
            // Page numbers are 1-based, or 0 when the owner is missing or is a master; obstacles
            // come from the owning page plus the master assigned to that page index.
            StoryLayout lay = TextEngine.Layout(_doc, s, chain,
                it => { Page p = OwnerOf(it); int i; return p != null && _pageIndex.TryGetValue(p, out i) ? i + 1 : 0; },
                it => { Page p = OwnerOf(it); int i; Page mp = (p != null && _pageIndex.TryGetValue(p, out i)) ? _doc.MasterPageFor(i) : null; return Obstacles(it, p, mp); });
            _stories[s.Id] = lay;
            return lay;
        }

        public StoryLayout OfMaster(Story s, int pageIndex) {
            Ensure();
            // Invariant formatting gives a key like "s1@3" regardless of the current culture.
            string key = s.Id + "@" + pageIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
            StoryLayout cached;
            if (_master.TryGetValue(key, out cached)) return cached;
            List<Item> chain = ChainOf(s);
            StoryLayout lay = TextEngine.Layout(_doc, s, chain,
                it => pageIndex + 1,
                it => Obstacles(it, pageIndex >= 0 && pageIndex < _doc.Pages.Count ? _doc.Pages[pageIndex] : null, OwnerOf(it)));
            _master[key] = lay;
            return lay;
        }

        /// <summary>Placed lines for a text frame. For master items, pass the visible page index
        /// that the inherited rendering refers to.</summary>
        public List<PlacedLine> LinesFor(Item frame, int contextPage) {
            Story s = _doc.GetStory(frame.StoryId);
            if (s == null) return new List<PlacedLine>();
            // contextPage only matters for master frames; regular frames share one layout per
            // story.
            StoryLayout lay = OnMaster(frame) ? OfMaster(s, contextPage) : Of(s);
            return lay.LinesIn(frame);
        }

        public StoryLayout LayoutFor(Item frame, int contextPage) {
            Story s = _doc.GetStory(frame.StoryId);
            if (s == null) return null;
            return OnMaster(frame) ? OfMaster(s, contextPage) : Of(s);
        }

        public bool IsOversetFrame(Item frame, int contextPage) {
            Story s = _doc.GetStory(frame.StoryId);
            // Only the last frame of the chain can report overset, matched by id; an empty chain
            // or unknown story gives false.
            if (s == null || s.Chain.Count == 0 || s.Chain[s.Chain.Count - 1] != frame.Id) return false;
            StoryLayout lay = LayoutFor(frame, contextPage);
            return lay != null && lay.Overset;
        }
    }
}
