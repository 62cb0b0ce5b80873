/*
 * Edits a LayDoc in place: threading text frames into story chains, cloning items along with their
 * text, moving, scaling and grouping items, managing pages and masters, and scanning for print
 * problems. A Story keeps an ordered Chain of frame ids plus its paragraphs, and each frame points
 * back through StoryId, so the chain methods update both sides together. Clone needs a DocLayout
 * to cut a threaded story into the part each frame shows, and DuplicatePage, DuplicateMaster and
 * DetachMaster all copy items through it. Most methods that change the document finish with
 * doc.Touch().
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using Dratazo.Common;

namespace Dratazo.Layout
{
    /// <summary>Document operations shared by the canvas, the code panel and the test hooks, so a
    /// gesture and a replayed script always do the same thing.</summary>
    public static class Ops
    {
        /// <summary>
        /// Five sample paragraphs that PlaceholderParas cycles through.
        /// </summary>
        public static readonly string[] Placeholder =
        {
            "The harbour wakes before the town does. By six the first boats are tied up, the crates are stacked and the gulls have already argued over everything worth arguing about.",
            "What looks like chaos from the sea wall is a careful choreography: each crew knows its berth, its buyer and the exact minute the ice truck will reverse down the slipway.",
            "Walk the quay slowly and you notice the details. Hand-painted numbers on the hulls, nets mended with three colours of twine, a radio somewhere playing last night's match.",
            "Nobody here calls it a tradition. It is simply how the week works, the same way the tide works, and it will keep working long after the visitors have caught their buses home.",
            "By noon the market has moved inland, the boats are hosed down and the quay belongs to the cats again. Tomorrow the whole thing starts over, a little earlier in summer."
        };

        /// <summary>
        /// Gives -1 both when the frame has no story and when its id is missing from the chain.
        /// </summary>
        public static int ChainIndex(LayDoc doc, Item f) { Story s = doc.GetStory(f.StoryId); return s == null ? -1 : s.Chain.IndexOf(f.Id); }
        public static Item NextInChain(LayDoc doc, Item f)
        {
            Story s = doc.GetStory(f.StoryId); if (s == null) return null;
            // Returns null when the frame is last in its chain or isn't in it.
            int i = s.Chain.IndexOf(f.Id); return i < 0 || i + 1 >= s.Chain.Count ? null : doc.FindItem(s.Chain[i + 1]);
        }
        public static Item PrevInChain(LayDoc doc, Item f)
        {
            Story s = doc.GetStory(f.StoryId); if (s == null) return null;
            // i <= 0 covers both the first frame and a frame that isn't in the chain.
            int i = s.Chain.IndexOf(f.Id); return i <= 0 ? null : doc.FindItem(s.Chain[i - 1]);
        }

        /// <summary>Frames can only be threaded within one "space": a master frame with a master
        /// frame, on a specific master side.</summary>
        static bool SameSpace(LayDoc doc, Item a, Item b)
        {
            // A page that FindItem reports but PageIndex can't find in doc.Pages is treated as a
            // master side.
            Page pa, pb; doc.FindItem(a.Id, out pa); doc.FindItem(b.Id, out pb);
            if (pa == null || pb == null) return false;
            bool am = doc.PageIndex(pa) < 0, bm = doc.PageIndex(pb) < 0;
            if (am != bm) return false;
            // Two document pages always match, whichever pages they are; two master sides must
            // belong to the same master, though either side will do.
            return !am || doc.MasterOf(pa) == doc.MasterOf(pb);
        }

        /// <summary>Thread <paramref name="to"/> after <paramref name="from"/> (which starts its own
        /// story if it doesn't have one). Returns null on success, otherwise the reason.</summary>
        public static string Link(LayDoc doc, Item from, Item to)
        {
            if (from == null || to == null || from.Kind != ItemKind.Text || to.Kind != ItemKind.Text) return "Only text frames can be threaded.";
            if (from == to) return "A frame can't be threaded to itself.";
            Story sStory = doc.GetStory(from.StoryId); Story tStory = doc.GetStory(to.StoryId);
            // A source frame with no story gets a fresh one before the remaining checks run.
            if (sStory == null) sStory = doc.NewStory(from, "Body", "");
            if (sStory == tStory) return "Those frames are already in the same story.";
            if (!SameSpace(doc, from, to)) return "Frames on a master can only be threaded to frames on the same master.";
            // Only the head of another chain can be linked; a frame partway along one is refused.
            if (tStory != null && tStory.Chain.Count > 0 && tStory.Chain[0] != to.Id)
                return "That frame already receives text from another frame.";

            // The target's frames go straight after from. For example, chain [a,b,c] with from = b
            // and a target chain [x,y] becomes [a,b,x,y,c].
            int at = sStory.Chain.IndexOf(from.Id) + 1;
            List<string> absorbed = tStory == null ? new List<string> { to.Id } : new List<string>(tStory.Chain);
            // Puts the target in front if its story's chain doesn't already list it.
            if (!absorbed.Contains(to.Id)) absorbed.Insert(0, to.Id);
            sStory.Chain.InsertRange(at, absorbed);
            if (tStory != null)
            {
                // Text is only merged when the target story has some; an empty target story is
                // just dropped.
                if (!tStory.IsEmpty)
                {
                    // Absorbing a story mid-flow: ensure there's a paragraph break at the join.
                    if (sStory.Paras.Count > 0 && sStory.Paras[sStory.Paras.Count - 1].Text.Length == 0
                        && sStory.Paras.Count > 1)
                        sStory.Paras.RemoveAt(sStory.Paras.Count - 1);
                    // An empty source story is cleared so the absorbed paragraphs aren't preceded
                    // by a blank one.
                    if (sStory.IsEmpty) sStory.Paras.Clear();
                    sStory.Paras.AddRange(tStory.Paras);
                }
                // Stories is keyed by story id, so this removes the absorbed story completely.
                doc.Stories.Remove(tStory.Id);
            }
            // Every absorbed frame now points at the surviving story, which keeps the two-way link
            // consistent.
            foreach (string id in absorbed) { var it = doc.FindItem(id); if (it != null) it.StoryId = sStory.Id; }
            doc.Touch();
            return null;
        }

        /// <summary>End this frame's story here; everything after moves to a new empty story.</summary>
        public static void BreakAfter(LayDoc doc, Item frame)
        {
            Story s = doc.GetStory(frame.StoryId); if (s == null) return;
            int at = s.Chain.IndexOf(frame.Id);
            // Nothing to detach if the frame is last or isn't in the chain.
            if (at < 0 || at == s.Chain.Count - 1) return;
            // For example, chain [a,b,c,d] broken after b keeps [a,b] with the text and hands
            // [c,d] to one new story.
            List<string> rest = s.Chain.GetRange(at + 1, s.Chain.Count - at - 1);
            s.Chain.RemoveRange(at + 1, rest.Count);
            Story ns = null;
            foreach (string id in rest)
            {
                Item f = doc.FindItem(id); if (f == null) continue;
                // The detached frames stay threaded together in one new empty story, so the text
                // stays with the chain that keeps the first frame.
                if (ns == null) ns = doc.NewStory(f, "Body", "");
                else { ns.Chain.Add(f.Id); f.StoryId = ns.Id; }
            }
            doc.Touch();
        }

        /// <summary>Remove this frame from its chain (it becomes its own story with the same text).</summary>
        public static void Unthread(LayDoc doc, Item frame)
        {
            // A frame that is alone in its story has nothing to leave.
            Story s = doc.GetStory(frame.StoryId); if (s == null || s.Chain.Count < 2) return;
            // The remaining frames keep the story and its paragraphs; the removed frame is given
            // to a story from NewStory.
            s.Chain.Remove(frame.Id);
            doc.NewStory(frame, "Body", "");
            doc.Touch();
        }

        /// <summary>Duplicate an item (and its group children), remap its ids, and, if it resumes a
        /// chain, give it its share of that chain's text.</summary>
        public static Item Clone(LayDoc doc, DocLayout lay, Item src, int contextPage)
        {
            // Writing the item to XML and reading it back gives a separate Item tree whose ids
            // still equal the source's until Reassign replaces them.
            Item c = LayFile.ItemFrom(LayFile.ItemXml(src));
            Reassign(doc, lay, src, c, contextPage);
            return c;
        }
        /// <summary>
        /// Walks the source and clone trees together, so it depends on both having the same child
        /// order.
        /// </summary>
        static void Reassign(LayDoc doc, DocLayout lay, Item src, Item c, int contextPage)
        {
            // Every cloned item, groups included, gets an id with the "f" prefix.
            c.Id = doc.NewId("f");
            if (c.Kind == ItemKind.Text)
            {
                Story parent = doc.GetStory(src.StoryId);
                Story ns = new Story { Id = doc.NewId("s") };
                if (parent != null)
                {
                    // A single-frame story, or any story when there is no layout, is copied in
                    // full through the same XML round trip.
                    if (parent.Chain.Count <= 1 || lay == null) ns.Paras.AddRange(LayFile.StoryFrom(LayFile.StoryXml(parent)).Paras);
                    else
                    {
                        // For a threaded frame, only the paragraphs this frame shows in the layout
                        // for contextPage are sliced off.
                        StoryLayout w = lay.LayoutFor(src, contextPage);
                        FrameRange fr = w == null ? null : w.RangeOf(src);
                        if (fr != null && fr.P0 >= 0) ns.Paras.AddRange(parent.Slice(fr.P0, fr.O0, fr.P1, fr.O1));
                    }
                }
                // With no layout range or no parent story, the clone still gets one empty Body
                // paragraph.
                if (ns.Paras.Count == 0) ns.Paras.Add(new Para("Body", ""));
                ns.Chain.Add(c.Id);
                c.StoryId = ns.Id;
                doc.Stories[ns.Id] = ns;
            }
            for (int i = 0; i < c.Children.Count; i++) Reassign(doc, lay, src.Children[i], c.Children[i], contextPage);
        }

        /// <summary>
        /// Children have absolute coordinates, so each one gets the same offset.
        /// </summary>
        public static void Move(Item it, double dx, double dy) { it.X += dx; it.Y += dy; foreach (Item ch in it.Children) Move(ch, dx, dy); }

        public static void MapRect(Item it, Rect from, Rect to)
        {
            // A near-zero source size keeps a scale of 1 instead of dividing by it. For example,
            // from x=0 w=100 to x=50 w=200 maps an item at x=10 w=20 to x=70 w=40.
            double sx = from.Width > 0.0001 ? to.Width / from.Width : 1, sy = from.Height > 0.0001 ? to.Height / from.Height : 1;
            it.X = to.X + (it.X - from.X) * sx; it.Y = to.Y + (it.Y - from.Y) * sy; it.W = it.W * sx; it.H = it.H * sy;
            foreach (Item ch in it.Children) MapRect(ch, from, to);
        }

        /// <summary>Re-fit a group's bounds to its children (after a move/resize of those).</summary>
        public static void FitGroup(Item g)
        {
            // Non-groups and empty groups keep their bounds.
            if (g.Kind != ItemKind.Group || g.Children.Count == 0) return;
            Rect all = Rect.Empty;
            // Nested groups are refitted first so their bounds are current. The union uses
            // RotatedBounds, so rotated children are covered completely.
            foreach (Item ch in g.Children) { FitGroup(ch); all.Union(ch.RotatedBounds); }
            g.X = all.X; g.Y = all.Y; g.W = all.Width; g.H = all.Height;
        }

        public static Item Group(LayDoc doc, Page page, List<Item> items)
        {
            List<Item> kids = new List<Item>();
            // Kids are gathered in page stacking order, not selection order, and only top-level
            // items on this page count.
            foreach (Item it in page.Items) if (items.Contains(it)) kids.Add(it);
            if (kids.Count < 2) return null;
            // The group takes the stacking slot and layer of the topmost kid.
            int at = page.Items.IndexOf(kids[kids.Count - 1]);
            Item g = new Item { Id = doc.NewId("g"), Kind = ItemKind.Group, LayerId = kids[kids.Count - 1].LayerId };
            foreach (Item k in kids) { page.Items.Remove(k); g.Children.Add(k); }
            FitGroup(g);
            // After the kids are removed, the topmost kid's slot moves down by count-1. For
            // example, [p,k1,q,k2] gives at = 3, leaves [p,q], and the group is inserted at 2.
            page.Items.Insert(Math.Min(at - kids.Count + 1, page.Items.Count), g);
            doc.Touch();
            return g;
        }

        public static List<Item> Ungroup(LayDoc doc, Page page, Item g)
        {
            List<Item> kids = new List<Item>();
            // Returns an empty list when the item isn't a top-level item on this page or isn't a
            // group.
            int at = page.Items.IndexOf(g); if (at < 0 || g.Kind != ItemKind.Group) return kids;
            page.Items.RemoveAt(at);
            Point pivot = g.Center;
            foreach (Item ch in g.Children)
            {
                // A rotated group's turn is baked into each child around the group's centre, so
                // the children stay where they appeared.
                if (Math.Abs(g.Rotation) > 0.001) Bake(ch, pivot, g.Rotation);
                // Children take the group's former slot, keeping their order.
                page.Items.Insert(at++, ch); kids.Add(ch);
            }
            doc.Touch();
            return kids;
        }

        /// <summary>
        /// Rotates the item's centre around the pivot. A leaf is re-centred there and its own
        /// rotation absorbs the angle, while a group passes the rotation to its children and
        /// refits.
        /// </summary>
        static void Bake(Item it, Point pivot, double angle)
        {
            System.Windows.Media.Matrix m = System.Windows.Media.Matrix.Identity;
            m.RotateAt(angle, pivot.X, pivot.Y);
            Point c = m.Transform(it.Center);
            if (it.Kind == ItemKind.Group) { foreach (Item ch in it.Children) Bake(ch, pivot, angle); FitGroup(it); }
            else { it.X = c.X - it.W / 2; it.Y = c.Y - it.H / 2; it.Rotation = Norm(it.Rotation + angle); }
        }

        /// <summary>
        /// Wraps into (-180, 180]. For example, 270 gives -90, and -190 gives 170 because C# %
        /// keeps the sign.
        /// </summary>
        public static double Norm(double a) { a %= 360; if (a > 180) a -= 360; if (a <= -180) a += 360; return a; }

        public static void InsertPages(LayDoc doc, int at, int count, string masterId)
        {
            // Out-of-range positions are clamped to the start or end, and a count of zero or less
            // adds no pages.
            at = Math.Max(0, Math.Min(doc.Pages.Count, at));
            for (int i = 0; i < count; i++) doc.Pages.Insert(at + i, new Page { Id = doc.NewId("p"), MasterId = masterId });
            doc.Touch();
        }

        public static bool DeletePage(LayDoc doc, int index)
        {
            // The document must always keep at least one page.
            if (doc.Pages.Count <= 1 || index < 0 || index >= doc.Pages.Count) return false;
            Page page = doc.Pages[index];
            // Loops over a copy, so removing items can't disturb the enumeration.
            foreach (Item it in new List<Item>(page.Items)) doc.RemoveItem(it);
            doc.Pages.RemoveAt(index);
            doc.Touch();
            return true;
        }

        public static void DuplicatePage(LayDoc doc, DocLayout lay, int index)
        {
            Page src = doc.Pages[index];
            Page dup = new Page { Id = doc.NewId("p"), MasterId = src.MasterId };
            dup.GuidesX.AddRange(src.GuidesX); dup.GuidesY.AddRange(src.GuidesY);
            // Cloning with the source index lets threaded frames pick up the text shown on the
            // source page.
            foreach (Item it in src.Items) dup.Items.Add(Clone(doc, lay, it, index));
            doc.Pages.Insert(index + 1, dup);
            doc.Touch();
        }

        /// <summary>Move the page at index <paramref name="from"/> so it sits at index <paramref name="to"/>,
        /// displacing everything in between by one place.</summary>
        public static void MovePage(LayDoc doc, int from, int to)
        {
            if (from < 0 || from >= doc.Pages.Count) return;
            // The target is clamped into the page range, and an out-of-range source does nothing.
            to = Math.Max(0, Math.Min(doc.Pages.Count - 1, to));
            if (from == to) return;
            Page p = doc.Pages[from];
            doc.Pages.RemoveAt(from);
            doc.Pages.Insert(to, p);
            doc.Touch();
        }

        public static string NextMasterPrefix(LayDoc doc)
        {
            for (char c = 'A'; c <= 'Z'; c++)
            {
                // Takes the first letter A–Z that no master uses as its prefix.
                bool used = false; foreach (Master m in doc.Masters) if (m.Prefix == c.ToString()) used = true;
                if (!used) return c.ToString();
            }
            // Used only once all 26 letters are taken.
            return "M" + doc.Masters.Count;
        }

        public static Master DuplicateMaster(LayDoc doc, DocLayout lay, Master src)
        {
            Master m = doc.AddMaster(NextMasterPrefix(doc), src.Name);
            // Master clones use context page -1, meaning a master rather than a document page.
            foreach (Item it in src.Left.Items) m.Left.Items.Add(Clone(doc, lay, it, -1));
            foreach (Item it in src.Right.Items) m.Right.Items.Add(Clone(doc, lay, it, -1));
            m.Left.GuidesX.AddRange(src.Left.GuidesX); m.Left.GuidesY.AddRange(src.Left.GuidesY);
            m.Right.GuidesX.AddRange(src.Right.GuidesX); m.Right.GuidesY.AddRange(src.Right.GuidesY);
            doc.Touch();
            return m;
        }

        public static void DeleteMaster(LayDoc doc, Master m)
        {
            foreach (Item it in new List<Item>(m.Left.Items)) doc.RemoveItem(it);
            foreach (Item it in new List<Item>(m.Right.Items)) doc.RemoveItem(it);
            doc.Masters.Remove(m);
            // Pages that used the deleted master are left with no master.
            foreach (Page p in doc.Pages) if (p.MasterId == m.Id) p.MasterId = null;
            doc.Touch();
        }

        /// <summary>Copy the pages's master items onto the page itself (and forget the link).</summary>
        public static void DetachMaster(LayDoc doc, DocLayout lay, int index)
        {
            // A page with no master has nothing to copy.
            Page mp = doc.MasterPageFor(index); if (mp == null) return;
            Page page = doc.Pages[index];
            int at = 0;
            // Master items go to the bottom of the page's stack in their master order, beneath the
            // page's own items.
            foreach (Item it in mp.Items)
            {
                Item c = Clone(doc, lay, it, index);
                if (c.Kind == ItemKind.Text)
                {
                    Story st = doc.GetStory(c.StoryId);
                    // Fields that are page numbers become static text.
                    if (st != null) foreach (Para pp in st.Paras) foreach (Run r in pp.Runs)
                            r.Text = TextEngine.Substitute(r.Text, index + 1, doc.Pages.Count);
                }
                page.Items.Insert(at++, c);
            }
            page.MasterId = null;
            doc.Touch();
        }

        /// <summary>Static problem scan: overset stories, empty frames, missing or low-resolution images.</summary>
        public static List<Issue> Preflight(LayDoc doc, DocLayout lay)
        {
            List<Issue> found = new List<Issue>();
            List<KeyValuePair<Page, int>> spaces = new List<KeyValuePair<Page, int>>();
            // Document pages are paired with their index, and both sides of each master with -1.
            for (int i = 0; i < doc.Pages.Count; i++) spaces.Add(new KeyValuePair<Page, int>(doc.Pages[i], i));
            foreach (Master m in doc.Masters) { spaces.Add(new KeyValuePair<Page, int>(m.Left, -1)); spaces.Add(new KeyValuePair<Page, int>(m.Right, -1)); }
            foreach (KeyValuePair<Page, int> sp in spaces)
            {
                Page page = sp.Key; int index = sp.Value;
                Master m = index < 0 ? doc.MasterOf(page) : null;
                // Single-sided documents skip the left master side.
                if (m != null && !doc.Facing && page == m.Left) continue;
                string where = index >= 0 ? "page " + (index + 1) : (m == null ? "" : m.Label);
                foreach (Item it in LayDoc.Walk(page.Items))
                {
                    if (it.Kind == ItemKind.Text)
                    {
                        StoryLayout sl = lay.LayoutFor(it, index);
                        // Overset is checked first. Only a frame that isn't overset, and has no
                        // layout or shows zero lines, is reported as empty.
                        if (lay.IsOversetFrame(it, index))
                            found.Add(new Issue { Kind = "Overset text", Text = sl.OversetChars + " characters don't fit · " + where, PageIndex = index, Page = page, Item = it });
                        else if (sl == null || sl.RangeOf(it).Lines == 0)
                            found.Add(new Issue { Kind = "Empty frame", Text = "Empty text frame · " + where, PageIndex = index, Page = page, Item = it });
                    }
                    else if (it.Kind == ItemKind.Image)
                    {
                        ImageAsset ia = doc.GetImage(it.ImageId);
                        // No image id means an empty frame, and an unknown or missing asset means
                        // a missing image. Otherwise the effective resolution is checked.
                        if (it.ImageId == null) found.Add(new Issue { Kind = "Empty frame", Text = "Empty image frame · " + where, PageIndex = index, Page = page, Item = it });
                        else if (ia == null || ia.Missing) found.Add(new Issue { Kind = "Missing image", Text = ShortName(ia) + " · " + where, PageIndex = index, Page = page, Item = it });
                        else
                        {
                            double eppi = Renderer.EffectivePpi(it, ia);
                            // Warns below 150 ppi; a non-positive effective ppi isn't reported.
                            if (eppi > 0 && eppi < 150) found.Add(new Issue { Kind = "Low resolution", Text = ShortName(ia) + " at " +
                                Math.Round(eppi).ToString(CultureInfo.InvariantCulture) + " ppi · " + where, PageIndex = index, Page = page, Item = it });
                        }
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Falls back to "Image" for a null asset, and to the asset id when it has no source path.
        /// </summary>
        static string ShortName(ImageAsset a) { return a == null ? "Image" : (string.IsNullOrEmpty(a.SourcePath) ? a.Id : System.IO.Path.GetFileName(a.SourcePath)); }

        public static List<Para> PlaceholderParas(int count)
        {
            List<Para> ps = new List<Para>();
            // Cycles the samples. For example, a count of 7 uses samples 0–4 followed by 0 and 1.
            for (int i = 0; i < count; i++) ps.Add(new Para("Body", Placeholder[i % Placeholder.Length]));
            return ps;
        }
    }
}
