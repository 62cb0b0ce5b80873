/*
 * LayDoc holds a publication's page geometry, its pages and masters, text stories, styles,
 * swatches, layers and images, and answers the lookups and layout math the rest of the program
 * needs. Create builds a document by adding default swatches, styles and a layer, then one master
 * and the pages that point to it. Every id comes from the single NextId counter through NewId.
 * Items are found and removed by walking pages and master pages through nested groups, and
 * removing a text frame also unlinks it from its story. Colour references are either "sw:" swatch
 * names or WPF colour strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Dratazo.Layout
{
    /// <summary>
    /// The whole publication.
    /// </summary>
    public class LayDoc
    {
        /// <summary>
        /// Defaults give an A4-sized page, and all geometry fields hold values already passed
        /// through Units.ToPx.
        /// </summary>
        public double PageW = Units.ToPx(210, "mm");
        public double PageH = Units.ToPx(297, "mm");
        public string Unit = "mm";
        public double MTop = Units.ToPx(15, "mm");
        public double MBottom = Units.ToPx(18, "mm");
        /// <summary>
        /// Inside and outside margins trade sides on left pages of a facing document (see
        /// MarginsFor).
        /// </summary>
        public double MInside = Units.ToPx(15, "mm");
        public double MOutside = Units.ToPx(15, "mm");
        public int Columns = 2;
        public double Gutter = Units.ToPx(5, "mm");
        public double Bleed = Units.ToPx(3, "mm");
        /// <summary>
        /// The counter is shared by every prefix, so Create yields l1 for the layer, m2 for the
        /// master, p3 and p4 for its two pages, and p5 onward for document pages.
        /// </summary>
        public int NextId = 1;

        public List<Page> Pages = new List<Page>();
        public List<Master> Masters = new List<Master>();
        public Dictionary<string, Story> Stories = new Dictionary<string, Story>();
        public List<ParaStyle> ParaStyles = new List<ParaStyle>();
        public List<CharStyle> CharStyles = new List<CharStyle>();
        public List<Swatch> Swatches = new List<Swatch>();
        public List<Layer> Layers = new List<Layer>();
        public Dictionary<string, ImageAsset> Images = new Dictionary<string, ImageAsset>();
        public string Title = "";
        public bool Facing;
        public int Version;

        /// <summary>
        /// Post-increment returns the current number: with NextId at 7, NewId("f") gives "f7" and
        /// leaves NextId at 8.
        /// </summary>
        public string NewId(string prefix)
        {
            return prefix + (NextId++).ToString(CultureInfo.InvariantCulture);
        }

        public static LayDoc Create(double w, double h, int pages, bool facing)
        {
            var d = new LayDoc { PageW = w, PageH = h, Facing = facing };
            d.AddDefaults();
            var m = d.AddMaster("A", "Master");
            // A page count of zero or less still produces one page.
            for (int i = 0; i < Math.Max(1, pages); i++)
            {
                d.Pages.Add(new Page
                {
                    Id = d.NewId("p"),
                    MasterId = m.Id
                });
            }
            return d;
        }

        public Master AddMaster(string prefix, string name)
        {
            var m = new Master { Id = NewId("m"), Prefix = prefix, Name = name };
            // Master pages draw ids from the same "p" sequence as document pages, so FindItem can
            // search both kinds alike.
            m.Left.Id = NewId("p");
            m.Right.Id = NewId("p");
            Masters.Add(m);
            return m;
        }

        public void AddDefaults()
        {
            // Styles below and NewItem's defaults refer to these names through "sw:" references,
            // and a reference to a missing name resolves to black in TryColor.
            Swatches.Add(new Swatch("Ink", "#17150F", true));
            Swatches.Add(new Swatch("Paper", "#F5F4EF", true));
            Swatches.Add(new Swatch("Terracotta", "#C25E3A", true));
            Swatches.Add(new Swatch("Harbour", "#6FA8C9", true));
            Swatches.Add(new Swatch("Sage", "#7E9C7A", true));
            Swatches.Add(new Swatch("Saffron", "#D9A441", true));
            Swatches.Add(new Swatch("Stone", "#8C8574", true));
            Swatches.Add(new Swatch("White", "#FFFFFF", true));
            ParaStyles.Add(new ParaStyle
            {
                Name = "Heading",
                Font = "Palatino Linotype",
                Size = 30,
                Leading = 1.08,
                SpaceAfter = 10,
                Next = "Body",
                KeepNext = true
            });
            ParaStyles.Add(new ParaStyle
            {
                Name = "Subhead",
                Font = "Segoe UI",
                Size = 10.5,
                Bold = true,
                Caps = true,
                Color = "sw:Terracotta",
                Leading = 1.3,
                SpaceBefore = 8,
                SpaceAfter = 4,
                Next = "Body",
                KeepNext = true
            });
            // PStyle falls back to the style named Body, so this entry is the default for unknown
            // style names.
            ParaStyles.Add(new ParaStyle
            {
                Name = "Body",
                Font = "Georgia",
                Size = 9.5,
                Leading = 1.42,
                SpaceAfter = 5,
                Align = TextAlignment.Justify,
                Next = "Body"
            });
            ParaStyles.Add(new ParaStyle
            {
                Name = "Caption",
                Font = "Segoe UI",
                Size = 7.5,
                Italic = true,
                Color = "sw:Stone",
                Leading = 1.3,
                SpaceAfter = 3,
                Next = "Caption"
            });
            ParaStyles.Add(new ParaStyle
            {
                Name = "Pull quote",
                Font = "Palatino Linotype",
                Size = 17,
                Italic = true,
                Color = "sw:Terracotta",
                Leading = 1.22,
                SpaceBefore = 6,
                SpaceAfter = 8,
                Next = "Body"
            });
            CharStyles.Add(new CharStyle { Name = "Bold", Bold = true });
            CharStyles.Add(new CharStyle { Name = "Italic", Italic = true });
            CharStyles.Add(new CharStyle { Name = "Accent", Color = "sw:Terracotta", Bold = false });
            Layers.Add(new Layer { Id = NewId("l"), Name = "Layer 1" });
        }

        /// <summary>
        /// Tries an exact name, then "Body", then the first style. With no styles it returns a new
        /// Body style that is not added to the list, so the result is never null.
        /// </summary>
        public ParaStyle PStyle(string name)
        {
            foreach (var s in ParaStyles)
                if (s.Name == name) return s;
            foreach (var s in ParaStyles)
                if (s.Name == "Body") return s;
            return ParaStyles.Count > 0 ? ParaStyles[0] : new ParaStyle { Name = "Body" };
        }

        /// <summary>
        /// Unlike PStyle, returns null for an unknown name.
        /// </summary>
        public CharStyle CStyle(string name)
        {
            foreach (var s in CharStyles)
                if (s.Name == name) return s;
            return null;
        }

        public Swatch FindSwatch(string name)
        {
            foreach (var s in Swatches)
                if (s.Name == name) return s;
            return null;
        }

        public Master FindMaster(string id)
        {
            if (id == null) return null;
            foreach (var m in Masters)
                if (m.Id == id) return m;
            return null;
        }

        /// <summary>
        /// An unknown id falls back to the first layer. Null is returned only when there are no
        /// layers.
        /// </summary>
        public Layer FindLayer(string id)
        {
            foreach (var l in Layers)
                if (l.Id == id) return l;
            return Layers.Count > 0 ? Layers[0] : null;
        }

        /// <summary>
        /// An unknown id gives 0, the same result as the first layer.
        /// </summary>
        public int LayerIndex(string id)
        {
            for (int i = 0; i < Layers.Count; i++)
                if (Layers[i].Id == id) return i;
            return 0;
        }

        public Story GetStory(string id)
        {
            Story s;
            // The null check matters because Dictionary lookups throw on a null key.
            return id != null && Stories.TryGetValue(id, out s) ? s : null;
        }

        /// <summary>
        /// Null or empty gives false with Transparent. A "sw:" reference always returns true, using
        /// black when the swatch is missing. Anything else goes to ColorConverter, which accepts
        /// forms such as "#C25E3A" or named colours, and any parse exception becomes false.
        /// </summary>
        public bool TryColor(string cref, out Color c)
        {
            c = Colors.Transparent;
            if (string.IsNullOrEmpty(cref)) return false;
            if (cref.StartsWith("sw:"))
            {
                var sw = FindSwatch(cref.Substring(3));
                if (sw == null) { c = Colors.Black; return true; }
                c = sw.Color;
                return true;
            }
            try
            {
                c = (Color)ColorConverter.ConvertFromString(cref);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// The fallback applies only when TryColor returns false, so "sw:Missing" yields black, not
        /// the fallback.
        /// </summary>
        public Color ColorOr(string cref, Color fallback)
        {
            Color c;
            return TryColor(cref, out c) ? c : fallback;
        }

        /// <summary>
        /// Single-sided documents treat every page as right-hand. In facing mode even indexes are
        /// right pages, so index 0 is right, 1 left, 2 right.
        /// </summary>
        public bool IsRightPage(int index)
        {
            return !Facing || (index % 2 == 0);
        }

        public Page MasterPageFor(int index)
        {
            // Returns null for an out-of-range index or a page whose master id is not found.
            if (index < 0 || index >= Pages.Count) return null;
            var m = FindMaster(Pages[index].MasterId);
            if (m == null) return null;
            return IsRightPage(index) ? m.Right : m.Left;
        }

        /// <summary>
        /// Thickness takes left, top, right, bottom. Right pages put the inside margin on the left
        /// and left pages mirror it, while non-facing pages always use the right-page layout.
        /// </summary>
        public Thickness MarginsFor(bool rightPage)
        {
            if (!Facing) return new Thickness(MInside, MTop, MOutside, MBottom);
            return rightPage
                ? new Thickness(MInside, MTop, MOutside, MBottom)
                : new Thickness(MOutside, MTop, MInside, MBottom);
        }

        public List<double[]> ColumnsFor(bool rightPage)
        {
            var m = MarginsFor(rightPage);
            var r = new List<double[]>();
            // A Columns value below 1 is treated as one column.
            int cols = Math.Max(1, Columns);
            double colW = PageW - m.Left - m.Right;
            // For example, with a width of 600, both margins at 40, two columns and a gutter of
            // 20: colW is 520, w is (520 - 20) / 2 = 250, and the columns are [40, 290] and [310,
            // 560].
            double w = (colW - Gutter * (cols - 1)) / cols;
            for (int i = 0; i < cols; i++)
            {
                double x = m.Left + i * (w + Gutter);
                r.Add(new double[] { x, x + w });
            }
            return r;
        }

        /// <summary>
        /// Each row lists page indexes to show side by side. Facing documents start with page 0
        /// alone, then pair 1-2, 3-4 and so on, so four pages give [0], [1,2], [3].
        /// </summary>
        public List<List<int>> Spreads()
        {
            var r = new List<List<int>>();
            if (!Facing)
            {
                for (int i = 0; i < Pages.Count; i++)
                    r.Add(new List<int> { i });
                return r;
            }
            if (Pages.Count > 0) r.Add(new List<int> { 0 });
            for (int i = 1; i < Pages.Count; i += 2)
            {
                var row = new List<int> { i };
                if (i + 1 < Pages.Count) row.Add(i + 1);
                r.Add(row);
            }
            return r;
        }

        /// <summary>
        /// Depth-first and pre-order: a group is yielded before its children, and nested groups are
        /// entered recursively.
        /// </summary>
        public static IEnumerable<Item> Walk(IEnumerable<Item> items)
        {
            foreach (var it in items)
            {
                yield return it;
                if (it.Kind == ItemKind.Group)
                    foreach (var c in Walk(it.Children))
                        yield return c;
            }
        }

        /// <summary>
        /// Document pages come first, then each master's left and right page in list order.
        /// </summary>
        public IEnumerable<Page> AllPagesAndMasters()
        {
            foreach (var p in Pages) yield return p;
            foreach (var m in Masters)
            {
                yield return m.Left;
                yield return m.Right;
            }
        }

        /// <summary>
        /// Returns the first match in AllPagesAndMasters order. The owner is the top-level page
        /// even when the item sits inside a group.
        /// </summary>
        public Item FindItem(string id, out Page owner)
        {
            owner = null;
            if (id == null) return null;
            foreach (var p in AllPagesAndMasters())
                foreach (var it in Walk(p.Items))
                    if (it.Id == id)
                    {
                        owner = p;
                        return it;
                    }
            return null;
        }

        public Item FindItem(string id)
        {
            Page o;
            return FindItem(id, out o);
        }

        public int PageIndex(Page p)
        {
            // Master pages are not in Pages, so they give -1.
            return Pages.IndexOf(p);
        }

        public Master MasterOf(Page p)
        {
            // Matches by reference, so it only recognises the exact page objects held by a master.
            foreach (var m in Masters)
                if (ReferenceEquals(m.Left, p) || ReferenceEquals(m.Right, p))
                    return m;
            return null;
        }

        /// <summary>
        /// Stops at the first page where the item was removed, and unlinks stories only after a
        /// removal succeeded.
        /// </summary>
        public bool RemoveItem(Item it)
        {
            foreach (var p in AllPagesAndMasters())
                if (RemoveFrom(p.Items, it))
                {
                    DetachStories(it);
                    return true;
                }
            return false;
        }

        /// <summary>
        /// Tries the list itself first, then descends into each group's children.
        /// </summary>
        static bool RemoveFrom(List<Item> list, Item it)
        {
            if (list.Remove(it)) return true;
            foreach (var x in list)
                if (x.Kind == ItemKind.Group && RemoveFrom(x.Children, it))
                    return true;
            return false;
        }

        void DetachStories(Item it)
        {
            // Walks the removed item and any grouped children. Each text frame leaves its story's
            // chain, and the story is deleted only when no frames remain, so other threaded frames
            // keep the story alive.
            foreach (var f in Walk(new[] { it }))
            {
                if (f.Kind != ItemKind.Text) continue;
                var s = GetStory(f.StoryId);
                if (s == null) continue;
                s.Chain.Remove(f.Id);
                if (s.Chain.Count == 0) Stories.Remove(s.Id);
            }
        }

        public Story NewStory(Item frame, string style, string text)
        {
            // A null text becomes empty. The frame and story are then linked both ways: the chain
            // holds the frame id and the frame's StoryId points back.
            var s = Story.FromText(NewId("s"), style, text ?? "");
            s.Chain.Add(frame.Id);
            frame.StoryId = s.Id;
            Stories[s.Id] = s;
            return s;
        }

        public Item NewItem(ItemKind kind, Rect r, string layerId)
        {
            var it = new Item
            {
                Id = NewId("f"),
                Kind = kind,
                X = r.X,
                Y = r.Y,
                W = r.Width,
                H = r.Height,
                LayerId = layerId ?? (Layers.Count > 0 ? Layers[0].Id : null)
            };
            if (kind == ItemKind.Rect || kind == ItemKind.Ellipse)
            {
                it.Fill = "sw:Harbour";
                it.Stroke = null;
            }
            if (kind == ItemKind.Line)
            {
                it.Stroke = "sw:Ink";
                it.StrokeWidth = 1.5;
            }
            // Every new text frame gets its own empty Body story registered in Stories.
            if (kind == ItemKind.Text)
                NewStory(it, "Body", "");
            return it;
        }

        public ImageAsset AddImage(byte[] data, string ext, string source)
        {
            var a = new ImageAsset
            {
                Id = NewId("img"),
                Data = data,
                Ext = string.IsNullOrEmpty(ext) ? ".png" : ext.ToLowerInvariant(),
                SourcePath = source
            };
            // Decode eagerly.
            var bmp = a.Bitmap;
            // Registration happens after the Bitmap read, so if that read throws, the asset is not
            // added.
            Images[a.Id] = a;
            return a;
        }

        public ImageAsset GetImage(string id)
        {
            ImageAsset a;
            // Null-safe for the same reason as GetStory.
            return id != null && Images.TryGetValue(id, out a) ? a : null;
        }

        public void Touch()
        {
            // Nothing in this class calls Touch, so the mutators above do not change Version
            // themselves.
            Version++;
        }
    }

    public class Issue
    {
        public string Kind;
        public string Text;
        public Page Page;
        public Item Item;
        /// <summary>
        /// Defaults to -1, the same not-found value PageIndex returns.
        /// </summary>
        public int PageIndex = -1;
    }
}
