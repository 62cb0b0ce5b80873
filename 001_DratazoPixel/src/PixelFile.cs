/*
 * Moves pictures between disk, clipboard and a Document whose layers hold pixels as int arrays
 * converted by Raster. The native .cwpx file is a System.IO.Packaging container holding
 * manifest.xml with canvas and layer attributes, one full-canvas PNG per layer, and a flattened
 * preview.png of at most 256 px. Export and SaveCwpx both write to path + ".tmp" and only then
 * replace the target, so a failure while encoding leaves the existing file alone. Loading checks
 * the canvas size, fills missing layer parts with zeroed pixels, fits mismatched layers to the
 * canvas, and clamps opacity and the active index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

namespace Dratazo.Pixel
{
    public static class PixelFile
    {
        /// <summary>
        /// Dialog filter syntax alternates description and patterns separated by '|'. The first
        /// pair lets native files and every raster type show up together.
        /// </summary>
        public const string OpenFilter =
            "All images|*.cwpx;*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff" +
            "|Dratazo Pixel (*.cwpx)|*.cwpx|PNG|*.png|JPEG|*.jpg;*.jpeg" +
            "|Bitmap|*.bmp|GIF|*.gif|TIFF|*.tif;*.tiff";
        /// <summary>
        /// Saving offers only the native format; flat images go out through Export instead.
        /// </summary>
        public const string SaveFilter = "Dratazo Pixel (*.cwpx)|*.cwpx";
        /// <summary>
        /// These are lower-case and include the leading dot, to match Path.GetExtension after
        /// ToLowerInvariant.
        /// </summary>
        static readonly string[] ImageExts = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff" };

        public static bool IsImage(string path)
        {
            // A null path becomes an empty string, which has no extension, so IsImage and IsNative
            // return false instead of throwing.
            string ext = Path.GetExtension(path ?? "").ToLowerInvariant();
            return Array.IndexOf(ImageExts, ext) >= 0;
        }

        public static bool IsNative(string path)
        {
            return Path.GetExtension(path ?? "").ToLowerInvariant() == ".cwpx";
        }

        public static int[] LoadImage(string path, out int w, out int h)
        {
            using (var fs = File.OpenRead(path))
            {
                // IgnoreColorProfile keeps pixel values as they are stored. OnLoad decodes
                // everything up front, so the bitmap stays usable after the using block closes the
                // stream.
                var dec = BitmapDecoder.Create(fs,
                    BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile,
                    BitmapCacheOption.OnLoad);
                // Only the first frame is read, so any further frames in a GIF or TIFF are
                // ignored.
                return Raster.FromBitmap(dec.Frames[0], out w, out h);
            }
        }

        /// <summary>
        /// A native file keeps its layers; any other image becomes a one-layer document whose
        /// single layer is named "Background".
        /// </summary>
        public static Document Open(string path)
        {
            if (IsNative(path))
                return LoadCwpx(path);
            int w, h;
            int[] px = LoadImage(path, out w, out h);
            var doc = new Document(w, h);
            doc.Layers.Add(new Layer("Background", px));
            return doc;
        }

        public static byte[] PngBytes(int[] px, int w, int h)
        {
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(Raster.ToBitmap(px, w, h)));
            using (var ms = new MemoryStream()) { enc.Save(ms); return ms.ToArray(); }
        }

        /// <summary>
        /// JPEG and BMP carry no alpha, so for them the flattened pixels are laid onto the
        /// background passed as -1 and converted to Bgr24. Quality is clamped to 1..100, so 0
        /// becomes 1 and 150 becomes 100. Any other extension, .gif and .tif included, gets
        /// PNG-encoded data.
        /// </summary>
        public static void Export(Document d, string path, int jpegQuality)
        {
            int[] flat = Compositor.Flatten(d);
            string ext = Path.GetExtension(path).ToLowerInvariant();
            BitmapEncoder enc;
            BitmapSource src;
            if (ext == ".jpg" || ext == ".jpeg")
            {
                enc = new JpegBitmapEncoder { QualityLevel = Math.Max(1, Math.Min(100, jpegQuality)) };
                src = new FormatConvertedBitmap(Raster.ToBitmap(Compositor.OnBackground(flat, -1), d.Width, d.Height),
                                                         System.Windows.Media.PixelFormats.Bgr24, null, 0);
            }
            else if (ext == ".bmp")
            {
                enc = new BmpBitmapEncoder();
                src = new FormatConvertedBitmap(Raster.ToBitmap(Compositor.OnBackground(flat, -1), d.Width, d.Height),
                                                         System.Windows.Media.PixelFormats.Bgr24, null, 0);
            }
            else
            {
                enc = new PngBitmapEncoder();
                src = Raster.ToBitmap(flat, d.Width, d.Height);
            }
            enc.Frames.Add(BitmapFrame.Create(src));
            string tmp = path + ".tmp";
            using (var fs = File.Create(tmp)) enc.Save(fs);
            Replace(tmp, path);
        }

        /// <summary>
        /// File.Move will not overwrite an existing file, so the old target is deleted first.
        /// </summary>
        static void Replace(string tmp, string path)
        {
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        /// <summary>
        /// Writes at most four decimals with a '.' on any locale, so 0.5 becomes "0.5", 1/3 becomes
        /// "0.3333" and 1.0 becomes "1". This matches the invariant-culture parse in LoadCwpx.
        /// </summary>
        static string F(double v) { return v.ToString("0.####", CultureInfo.InvariantCulture); }

        public static void SaveCwpx(Document d, string path)
        {
            string tmp = path + ".tmp";
            // A leftover temp file from an earlier failed save is removed before the package is
            // created.
            if (File.Exists(tmp)) File.Delete(tmp);
            using (var pkg = Package.Open(tmp, FileMode.Create))
            {
                var x = new XElement("pixel",
                    new XAttribute("version", "1"),
                    new XAttribute("width", d.Width),
                    new XAttribute("height", d.Height),
                    new XAttribute("active", d.ActiveIndex));
                for (int i = 0; i < d.Layers.Count; i++)
                {
                    var l = d.Layers[i];
                    // Part names come from the layer's index, and manifest order is layer order,
                    // so LoadCwpx rebuilds the stack bottom to top in the same sequence.
                    string src = "/layers/layer" + i + ".png";
                    x.Add(new XElement("layer",
                        new XAttribute("name", l.Name),
                        new XAttribute("visible", l.Visible ? "1" : "0"),
                        new XAttribute("opacity", F(l.Opacity)),
                        new XAttribute("blend", l.Blend.ToString()),
                        new XAttribute("locked", l.Locked ? "1" : "0"),
                        new XAttribute("src", src)));
                    // Every layer is stored at full canvas size, whatever its content covers.
                    WritePart(pkg, src, "image/png", PngBytes(l.Px, d.Width, d.Height));
                }
                byte[] man;
                using (var ms = new MemoryStream())
                { new XDocument(x).Save(ms); man = ms.ToArray(); }
                WritePart(pkg, "/manifest.xml", "application/xml", man);
                // A flattened preview of at most 256 px, so a reader can show the
                // file without understanding layers.
                int pw = d.Width, ph = d.Height;
                // Only shrinks, never enlarges. A 1000×500 canvas gives ps = 0.256 and a 256×128
                // preview, while 100×50 keeps ps = 1. For 4000×1, the height of 0.064 truncates to
                // 0 and is raised back to 1.
                double ps = Math.Min(1.0, 256.0 / Math.Max(pw, ph));
                pw = Math.Max(1, (int)(pw * ps)); ph = Math.Max(1, (int)(ph * ps));
                int[] flat = Compositor.Flatten(d);
                int[] prev = ps < 1.0 ? Raster.Resample(flat, d.Width, d.Height, pw, ph) : flat;
                WritePart(pkg, "/preview.png", "image/png", PngBytes(prev, pw, ph));
            }
            // The replace runs only after the package has been disposed, so the zip is complete
            // before it takes the target's place.
            Replace(tmp, path);
        }

        static void WritePart(Package pkg, string name, string type, byte[] data)
        {
            var uri = PackUriHelper.CreatePartUri(new Uri(name, UriKind.Relative));
            // Part names here are all distinct, which matters because CreatePart refuses a name
            // that already exists in the package.
            var part = pkg.CreatePart(uri, type, CompressionOption.Normal);
            using (var s = part.GetStream()) s.Write(data, 0, data.Length);
        }

        static byte[] ReadPart(Package pkg, string name)
        {
            var uri = PackUriHelper.CreatePartUri(new Uri(name, UriKind.Relative));
            // A missing part returns null rather than throwing, so callers choose between failing
            // and falling back.
            if (!pkg.PartExists(uri)) return null;
            using (var s = pkg.GetPart(uri).GetStream())
            using (var ms = new MemoryStream()) { s.CopyTo(ms); return ms.ToArray(); }
        }

        public static Document LoadCwpx(string path)
        {
            using (var pkg = Package.Open(path, FileMode.Open, FileAccess.Read))
            {
                byte[] man = ReadPart(pkg, "/manifest.xml");
                if (man == null) throw new InvalidDataException("This file has no layer manifest.");
                XElement x;
                using (var ms = new MemoryStream(man)) x = XDocument.Load(ms).Root;
                // Explicit XAttribute casts throw on a missing or non-numeric width or height, so
                // a damaged manifest fails here.
                int w = (int)x.Attribute("width"), h = (int)x.Attribute("height");
                // The long multiply keeps the check itself from overflowing. For example,
                // 30000×20000×4 = 2.4e9 is above int.MaxValue and is rejected.
                if (w <= 0 || h <= 0 || (long)w * h * 4 > int.MaxValue)
                    throw new InvalidDataException("This file's canvas size is not valid.");
                var doc = new Document(w, h);
                foreach (var le in x.Elements("layer"))
                {
                    string src = (string)le.Attribute("src");
                    byte[] png = ReadPart(pkg, src);
                    int[] px;
                    // A layer whose PNG part is absent loads as a zeroed canvas-sized array rather
                    // than failing the whole file.
                    if (png == null) { px = new int[w * h]; }
                    else
                    {
                        using (var ms = new MemoryStream(png))
                        {
                            var dec = BitmapDecoder.Create(ms,
                                BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile,
                                BitmapCacheOption.OnLoad);
                            int lw, lh;
                            px = Raster.FromBitmap(dec.Frames[0], out lw, out lh);
                            // A PNG whose size differs from the manifest is placed at 0,0 on a w×h
                            // canvas, so every layer array matches the document.
                            if (lw != w || lh != h) px = Raster.Canvas(px, lw, lh, w, h, 0, 0);
                        }
                    }
                    var l = new Layer((string)le.Attribute("name") ?? "Layer", px);
                    // A missing visible attribute means visible, since only "0" hides a layer;
                    // locked is set only by an exact "1".
                    l.Visible = (string)le.Attribute("visible") != "0";
                    l.Locked = (string)le.Attribute("locked") == "1";
                    double op;
                    // A missing opacity reads as "1"; a parsed value is clamped to 0..1, so 1.7
                    // becomes 1; unparsable text leaves the Layer's own default.
                    if (double.TryParse((string)le.Attribute("opacity") ?? "1", NumberStyles.Float,
                        CultureInfo.InvariantCulture, out op)) l.Opacity = Math.Max(0, Math.Min(1, op));
                    BlendMode bm;
                    // Enum.TryParse is case-sensitive here, so an unknown or differently cased
                    // blend name keeps the layer's default mode.
                    if (Enum.TryParse((string)le.Attribute("blend") ?? "Normal", out bm)) l.Blend = bm;
                    doc.Layers.Add(l);
                }
                // A manifest with no layer elements still yields one blank Background layer, so
                // later code can assume at least one layer.
                if (doc.Layers.Count == 0) doc.Layers.Add(new Layer("Background", w, h));
                // A missing or non-numeric active attribute leaves act at 0; the clamp then keeps
                // it inside the layer list, so 9 with three layers becomes 2.
                int act; int.TryParse((string)x.Attribute("active") ?? "0", out act);
                doc.ActiveIndex = Math.Max(0, Math.Min(doc.Layers.Count - 1, act));
                return doc;
            }
        }

        // The clipboard carries PNG beside a plain bitmap, so alpha survives the trip.
        public static void CopyToClipboard(int[] px, int w, int h)
        {
            var data = new System.Windows.DataObject();
            byte[] png = PngBytes(px, w, h);
            // Autoconvert is off, so the PNG stream is offered only under its own name and WPF
            // does not create converted copies of it.
            data.SetData("PNG", new MemoryStream(png), false);
            // The plain bitmap gets the same -1 background as JPEG export, for programs that read
            // only the standard image format.
            data.SetImage(Raster.ToBitmap(Compositor.OnBackground(px, -1), w, h));
            // Passing true asks the clipboard to keep the data after this application exits.
            System.Windows.Clipboard.SetDataObject(data, true);
        }

        /// <summary>
        /// Tries in order: a PNG stream, then the first dropped file with an image extension, then
        /// a plain bitmap. If none works, or if anything throws along the way, it returns null.
        /// </summary>
        public static int[] FromClipboard(out int w, out int h)
        {
            w = h = 0;
            try
            {
                if (System.Windows.Clipboard.ContainsData("PNG"))
                {
                    // Data under "PNG" that is not a MemoryStream is skipped, and the search falls
                    // through to the file list.
                    var ms = System.Windows.Clipboard.GetData("PNG") as MemoryStream;
                    if (ms != null)
                    {
                        var dec = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat,
                                                       BitmapCacheOption.OnLoad);
                        return Raster.FromBitmap(dec.Frames[0], out w, out h);
                    }
                }
                if (System.Windows.Clipboard.ContainsFileDropList())
                {
                    var list = System.Windows.Clipboard.GetFileDropList();
                    foreach (string f in list)
                        if (IsImage(f)) return LoadImage(f, out w, out h);
                }
                if (System.Windows.Clipboard.ContainsImage())
                {
                    BitmapSource img = System.Windows.Clipboard.GetImage();
                    if (img == null) return null;
                    // Bgr32 has no alpha, so the top byte of every pixel is forced to all ones,
                    // making pasted pixels fully opaque.
                    int[] px = Raster.FromBitmap(new FormatConvertedBitmap(img,
                        System.Windows.Media.PixelFormats.Bgr32, null, 0), out w, out h);
                    for (int i = 0; i < px.Length; i++) px[i] |= unchecked((int)0xFF000000);
                    return px;
                }
            }
            catch { }
            return null;
        }
    }
}
