using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml.Linq;

namespace Dratazo.Lens
{
    /// <summary>One photo of the library: where it is, what the file says about it, and what the
    /// user gave it. The file itself is never changed.</summary>
    public class Photo
    {
        public string Id = Guid.NewGuid().ToString("N");
        public string Path = "", Camera = "", Make = "", LensModel = "", Iso = "", Aperture = "", Shutter = "", Focal = "";
        public long FileSize;
        public DateTime FileDate, Imported;
        public DateTime? DateTaken;
        /// <summary>Display size, with the EXIF orientation already applied.</summary>
        public int Width, Height, Orientation = 1;
        public int Rating, Label;
        public PhotoFlag Flag;
        public List<string> Keywords = new List<string>();
        public DevelopSettings Settings = new DevelopSettings();

        public string Name { get { return System.IO.Path.GetFileName(Path); } }
        public string Folder { get { return System.IO.Path.GetDirectoryName(Path) ?? ""; } }
        public DateTime SortDate { get { return DateTaken ?? FileDate; } }
        public bool Edited { get { return !Settings.IsDefault; } }
        public bool Missing { get { return !File.Exists(Path); } }

        public bool HasKeyword(string k) { return Keywords.Any(x => string.Equals(x, k, StringComparison.OrdinalIgnoreCase)); }

        /// <summary>The size an export at full resolution has: turned by Rot, then cropped.</summary>
        public Size DevelopedSize
        {
            get
            {
                var s = Settings;
                // A quarter turn with odd Rot swaps width and height before cropping. Example: a
                // 4000×3000 photo with Rot 1 and CropL 0, CropR 0.5 gives w = 3000 and a width of
                // 1500.
                double w = s.Rot % 2 == 1 ? Height : Width, h = s.Rot % 2 == 1 ? Width : Height;
                // Crop edges are fractions of the turned size. The size is kept at least 1 so a
                // collapsed crop never gives a zero size.
                return new Size(Math.Max(1, Math.Round((s.CropR - s.CropL) * w)), Math.Max(1, Math.Round((s.CropB - s.CropT) * h)));
            }
        }
    }

    public class PhotoCollection
    {
        public string Id = Guid.NewGuid().ToString("N");
        public string Name = "";
        public List<string> PhotoIds = new List<string>();
    }

    /// <summary>What the grid shows: a source, then the filter bar's conditions.</summary>
    public class Filter
    {
        public string Text = "";
        public int MinRating;
        /// <summary>99 all, 2 all but rejects, 1 picks, 0 unflagged, -1 rejects.</summary>
        public int FlagMode = 99;
        public List<int> Labels = new List<int>();
        public SourceKind Source;
        public string SourceKey = "";

        /// <summary>Whether the filter bar narrows the source; the source itself doesn't count.</summary>
        public bool IsActive
        {
            get { return (Text ?? "").Trim().Length > 0 || MinRating > 0 || FlagMode != 99 || Labels.Count > 0; }
        }
    }

    /// <summary>The library: photos, the folders they were imported from, collections and the
    /// view state. Saved as .cwlens XML.</summary>
    public class Catalog
    {
        public List<Photo> Photos = new List<Photo>();
        public List<string> Roots = new List<string>();
        public List<PhotoCollection> Collections = new List<PhotoCollection>();
        public string FilePath;
        public string Mode = "Library";
        public string CurrentId = "";
        public SortKey Sort;
        public bool SortDesc;
        public double ThumbSize = 190;

        readonly Dictionary<string, Photo> _byId = new Dictionary<string, Photo>();
        /// <summary>
        /// Paths compare without case, so Contains treats "A.jpg" and "a.JPG" as the same file.
        /// </summary>
        readonly HashSet<string> _paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public void Add(Photo p)
        {
            Photos.Add(p);
            _byId[p.Id] = p;
            _paths.Add(p.Path);
        }

        public bool Contains(string path) { return _paths.Contains(path); }

        public void Remove(IEnumerable<Photo> photos)
        {
            // Photos are matched by reference, so only the instances held here leave Photos. The
            // lookups are cleared by Id and Path.
            var gone = new HashSet<Photo>(photos);
            Photos.RemoveAll(gone.Contains);
            foreach (var p in gone) { _byId.Remove(p.Id); _paths.Remove(p.Path); }
        }

        public Photo Get(string id)
        {
            Photo p;
            return id != null && _byId.TryGetValue(id, out p) ? p : null;
        }

        public PhotoCollection Collection(string id) { return Collections.FirstOrDefault(c => c.Id == id); }

        public List<string> Folders()
        {
            return Photos.Select(p => p.Folder).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public List<string> AllKeywords()
        {
            return Photos.SelectMany(p => p.Keywords).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
        }

        static bool InFolder(Photo p, string folder)
        {
            // A folder matches itself and every folder below it. The appended backslash keeps
            // "C:\Pics" from matching "C:\Pics2", and TrimEnd keeps a trailing backslash from
            // doubling.
            return p.Folder.Equals(folder, StringComparison.OrdinalIgnoreCase)
                || p.Folder.StartsWith(folder.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The photos of the filter's source that pass its conditions, in the given order.
        /// Rating order is best first; desc reverses any order.</summary>
        public List<Photo> Query(Filter f, SortKey key, bool desc)
        {
            IEnumerable<Photo> src;
            switch (f.Source)
            {
                case SourceKind.Folder: src = Photos.Where(p => InFolder(p, f.SourceKey ?? "")); break;
                case SourceKind.Collection:
                    var c = Collection(f.SourceKey);
                    // Ids of photos no longer in the catalog give null and are dropped. Distinct
                    // shows a photo listed twice only once. An unknown collection gives an empty
                    // result.
                    src = c == null ? new Photo[0] : c.PhotoIds.Select(Get).Where(p => p != null).Distinct();
                    break;
                case SourceKind.Picks: src = Photos.Where(p => p.Flag == PhotoFlag.Pick); break;
                case SourceKind.Edited: src = Photos.Where(p => p.Edited); break;
                case SourceKind.Recent:
                    // The previous import: the newest photos, back to the first pause of more than
                    // five minutes between two of them.
                    var byImport = Photos.OrderByDescending(p => p.Imported).ToList();
                    int n = 0;
                    while (n < byImport.Count && (n == 0 || byImport[n - 1].Imported - byImport[n].Imported < TimeSpan.FromMinutes(5))) n++;
                    src = byImport.Take(n);
                    break;
                default: src = Photos; break;
            }
            // A blank or whitespace search matches everything. Otherwise it matches name, camera
            // or any keyword as a case-insensitive substring.
            string text = (f.Text ?? "").Trim();
            var list = src.Where(p => p.Rating >= f.MinRating
                && (f.FlagMode == 99 || (f.FlagMode == 2 ? p.Flag != PhotoFlag.Reject : (int)p.Flag == f.FlagMode))
                && (f.Labels.Count == 0 || f.Labels.Contains(p.Label))
                && (text.Length == 0 || p.Name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0
                    || p.Camera.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0
                    || p.Keywords.Any(k => k.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0))).ToList();

            Comparison<Photo> byName = (x, y) =>
            {
                int c = NaturalCompare(x.Name, y.Name);
                // The path breaks ties between equal names in different folders, so the order is
                // total and doesn't depend on List.Sort, which isn't stable.
                return c != 0 ? c : string.Compare(x.Path, y.Path, StringComparison.OrdinalIgnoreCase);
            };
            Comparison<Photo> cmp;
            switch (key)
            {
                case SortKey.Name: cmp = byName; break;
                case SortKey.Rating:
                    cmp = (x, y) =>
                    {
                        // y before x puts the higher rating first. Within one rating the oldest
                        // comes first.
                        int c = y.Rating.CompareTo(x.Rating);
                        if (c == 0) c = x.SortDate.CompareTo(y.SortDate);
                        return c != 0 ? c : byName(x, y);
                    };
                    break;
                case SortKey.Imported:
                    cmp = (x, y) => { int c = x.Imported.CompareTo(y.Imported); return c != 0 ? c : byName(x, y); };
                    break;
                default:
                    cmp = (x, y) => { int c = x.SortDate.CompareTo(y.SortDate); return c != 0 ? c : byName(x, y); };
                    break;
            }
            list.Sort(cmp);
            // Reversing after the sort also flips every tie-break, so a descending rating sort
            // gives the worst first.
            if (desc) list.Reverse();
            return list;
        }

        /// <summary>Case-insensitive, with runs of digits compared as numbers: img2 before img10.</summary>
        public static int NaturalCompare(string a, string b)
        {
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                if (IsDigit(a[i]) && IsDigit(b[j]))
                {
                    int si = i, sj = j;
                    while (i < a.Length && IsDigit(a[i])) i++;
                    while (j < b.Length && IsDigit(b[j])) j++;
                    // Leading zeros are dropped, and a longer run of digits is the larger number.
                    // Any length compares without parsing, so it can't overflow. Example: "2"
                    // against "10" gives length 1 < 2. "007" and "7" are equal and the compare
                    // goes on past them.
                    string na = a.Substring(si, i - si).TrimStart('0'), nb = b.Substring(sj, j - sj).TrimStart('0');
                    if (na.Length != nb.Length) return na.Length.CompareTo(nb.Length);
                    int c = string.CompareOrdinal(na, nb);
                    if (c != 0) return c;
                }
                else
                {
                    int c = char.ToLowerInvariant(a[i]).CompareTo(char.ToLowerInvariant(b[j]));
                    if (c != 0) return c;
                    i++; j++;
                }
            }
            // When one string runs out, the one with less left sorts first, so "img" comes before
            // "img1".
            return (a.Length - i).CompareTo(b.Length - j);
        }

        static bool IsDigit(char c) { return c >= '0' && c <= '9'; }

        // ------------------------------------------------------ file

        const string DateFormat = "yyyy-MM-ddTHH:mm:ss.fffffff";
        /// <summary>
        /// Seven fraction digits keep every tick, so a date written and read back compares equal.
        /// DateTimeKind is not stored.
        /// </summary>
        static string D(DateTime d) { return d.ToString(DateFormat, CultureInfo.InvariantCulture); }
        static DateTime D(string s) { return DateTime.ParseExact(s, DateFormat, CultureInfo.InvariantCulture); }
        static string S(XElement e, string name) { return (string)e.Attribute(name) ?? ""; }

        public XElement ToXml()
        {
            return new XElement("lenscatalog",
                new XAttribute("version", 1),
                new XAttribute("mode", Mode ?? "Library"),
                new XAttribute("current", CurrentId ?? ""),
                new XAttribute("sort", Sort),
                new XAttribute("desc", SortDesc ? 1 : 0),
                new XAttribute("thumb", ThumbSize),
                new XElement("roots", Roots.Select(r => new XElement("root", r))),
                new XElement("photos", Photos.Select(PhotoXml)),
                new XElement("collections", Collections.Select(c => new XElement("collection",
                    new XAttribute("id", c.Id), new XAttribute("name", c.Name), new XAttribute("photos", string.Join(",", c.PhotoIds))))));
        }

        static XElement PhotoXml(Photo p)
        {
            var e = new XElement("photo",
                new XAttribute("id", p.Id), new XAttribute("path", p.Path),
                new XAttribute("size", p.FileSize), new XAttribute("filedate", D(p.FileDate)), new XAttribute("imported", D(p.Imported)),
                new XAttribute("w", p.Width), new XAttribute("h", p.Height), new XAttribute("orientation", p.Orientation),
                new XAttribute("rating", p.Rating), new XAttribute("flag", (int)p.Flag), new XAttribute("label", p.Label),
                new XAttribute("camera", p.Camera), new XAttribute("make", p.Make), new XAttribute("lens", p.LensModel),
                new XAttribute("iso", p.Iso), new XAttribute("aperture", p.Aperture), new XAttribute("shutter", p.Shutter),
                new XAttribute("focal", p.Focal));
            if (p.DateTaken.HasValue) e.SetAttributeValue("taken", D(p.DateTaken.Value));
            foreach (var k in p.Keywords) e.Add(new XElement("keyword", k));
            var dev = p.Settings.ToXml();
            // A develop element with no attributes is left out. On load a missing element gives
            // FromXml null, which yields the defaults.
            if (dev.HasAttributes) e.Add(dev);
            return e;
        }

        public void Save(string path) { new XDocument(ToXml()).Save(path); }

        public static Catalog Load(string path)
        {
            var root = XDocument.Load(path).Root;
            // XDocument.Load and the date parsing below throw as well, so Load either returns a
            // full catalog or throws.
            if (root == null || root.Name != "lenscatalog") throw new InvalidDataException("This file is not a Lens catalog.");
            var cat = new Catalog { FilePath = path };
            cat.Mode = (string)root.Attribute("mode") ?? "Library";
            cat.CurrentId = S(root, "current");
            SortKey sort;
            // An unknown or missing sort name keeps the default SortKey.
            if (Enum.TryParse(S(root, "sort"), out sort)) cat.Sort = sort;
            cat.SortDesc = S(root, "desc") == "1";
            cat.ThumbSize = (double?)root.Attribute("thumb") ?? 190;
            foreach (var r in root.Elements("roots").Elements("root")) cat.Roots.Add(r.Value);
            foreach (var e in root.Elements("photos").Elements("photo"))
            {
                var p = new Photo
                {
                    Id = S(e, "id"), Path = S(e, "path"),
                    FileSize = (long?)e.Attribute("size") ?? 0, FileDate = D(S(e, "filedate")), Imported = D(S(e, "imported")),
                    Width = (int?)e.Attribute("w") ?? 0, Height = (int?)e.Attribute("h") ?? 0, Orientation = (int?)e.Attribute("orientation") ?? 1,
                    Rating = (int?)e.Attribute("rating") ?? 0, Flag = (PhotoFlag)((int?)e.Attribute("flag") ?? 0), Label = (int?)e.Attribute("label") ?? 0,
                    Camera = S(e, "camera"), Make = S(e, "make"), LensModel = S(e, "lens"),
                    Iso = S(e, "iso"), Aperture = S(e, "aperture"), Shutter = S(e, "shutter"), Focal = S(e, "focal"),
                    Keywords = e.Elements("keyword").Select(k => k.Value).ToList(),
                    Settings = DevelopSettings.FromXml(e.Element("develop")),
                };
                if (e.Attribute("taken") != null) p.DateTaken = D(S(e, "taken"));
                // Add fills the id and path lookups, so Get and Contains work on the loaded
                // catalog.
                cat.Add(p);
            }
            foreach (var e in root.Elements("collections").Elements("collection"))
                cat.Collections.Add(new PhotoCollection
                {
                    Id = S(e, "id"), Name = S(e, "name"),
                    PhotoIds = S(e, "photos").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList(),
                });
            return cat;
        }
    }
}
