/*
 * Reads and writes image files through the WPF imaging codecs. ReadPhoto opens only the header to
 * fill a Photo with file size, upright dimensions and EXIF details, using ReadMetadata, Q and
 * Rational. Load decodes pixels into a PixelBuffer, optionally capped in size, and applies the
 * given orientation. Save encodes a buffer as PNG or JPEG through a temporary file, and FormatSize
 * turns byte counts into short labels. Both reads open files through OpenRead, so a file that
 * another program holds open can still be read.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Dratazo.Lens
{
    public static class ImageIO
    {
        /// <summary>
        /// Lowercase extensions that IsImage accepts.
        /// </summary>
        public static readonly string[] Extensions = { ".jpg", ".jpeg", ".png", ".bmp", ".tif", ".tiff", ".gif" };

        /// <summary>
        /// The extension is lowercased first, so "PHOTO.JPG" matches. A path with no extension
        /// yields "" and is rejected.
        /// </summary>
        public static bool IsImage(string path)
        {
            string ext = (Path.GetExtension(path) ?? "").ToLowerInvariant();
            return Array.IndexOf(Extensions, ext) >= 0;
        }

        /// <summary>
        /// Allows read, write and delete sharing so the open succeeds even when another program
        /// already has the file open for writing, and does not block that program from writing,
        /// renaming or deleting it.
        /// </summary>
        static FileStream OpenRead(string path)
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
        }

        /// <summary>Header-only read: dimensions, orientation and a handful of EXIF fields.</summary>
        public static Photo ReadPhoto(string path)
        {
            // Stored as a full path so it no longer depends on the current directory; ExportOne
            // compares it against the output path.
            var p = new Photo { Path = Path.GetFullPath(path) };
            var fi = new FileInfo(p.Path);
            p.FileSize = fi.Length;
            p.FileDate = fi.LastWriteTime;

            using (var fs = OpenRead(p.Path))
            {
                // DelayCreation with no caching reads the frame size and metadata without decoding
                // pixels. The stream stays open inside the using block while the frame is
                // accessed.
                var dec = BitmapDecoder.Create(fs,
                    BitmapCreateOptions.DelayCreation | BitmapCreateOptions.IgnoreColorProfile,
                    BitmapCacheOption.None);
                var frame = dec.Frames[0];
                int w = frame.PixelWidth, h = frame.PixelHeight;

                BitmapMetadata md = null;
                // Some codecs throw when metadata is requested; that is treated as having no
                // metadata.
                try { md = frame.Metadata as BitmapMetadata; } catch { }
                // Must run before the swap below, because it is what sets p.Orientation.
                if (md != null) ReadMetadata(md, p, Path.GetExtension(path).ToLowerInvariant());

                // EXIF orientation says how the decoded pixels are laid out.
                if (p.Orientation >= 5 && p.Orientation <= 8) { int t = w; w = h; h = t; }
                // Dimensions are stored upright: a 4000x3000 frame tagged with orientation 6
                // becomes Width 3000, Height 4000.
                p.Width = w; p.Height = h;
            }
            return p;
        }

        /// <summary>
        /// Returns the value at a metadata query path, or null when the path is absent or the codec
        /// throws for it.
        /// </summary>
        static object Q(BitmapMetadata md, string query)
        {
            try { return md.ContainsQuery(query) ? md.GetQuery(query) : null; }
            catch { return null; }
        }

        static double Rational(object o)
        {
            if (o == null) return double.NaN;
            try
            {
                // A packed rational keeps the numerator in the low 32 bits and the denominator in
                // the high 32. For example, numerator 28 with denominator 10 gives 2.8. The signed
                // long form is unpacked the same way.
                if (o is ulong) { ulong v = (ulong)o; uint n = (uint)(v & 0xFFFFFFFFUL), d = (uint)(v >> 32);
                    return d == 0 ? double.NaN : (double)n / d; }
                if (o is long) { long v = (long)o; int n = (int)(v & 0xFFFFFFFFL), d = (int)(v >> 32);
                    return d == 0 ? double.NaN : (double)n / d; }
                return Convert.ToDouble(o, CultureInfo.InvariantCulture);
            }
            catch { return double.NaN; }
        }

        /// <summary>
        /// Takes EXIF fields for JPEG and TIFF, then fills the date, camera model and maker from
        /// the generic properties for any format. Each field is read and parsed on its own, so one
        /// bad tag does not stop the rest.
        /// </summary>
        static void ReadMetadata(BitmapMetadata md, Photo p, string ext)
        {
            // EXIF lives under a different container for JPEG (app1/ifd) and TIFF (ifd).
            string prefix = (ext == ".jpg" || ext == ".jpeg") ? "/app1/ifd" :
                            (ext == ".tif" || ext == ".tiff") ? "/ifd" : null;
            // PNG, BMP and GIF get no prefix and use only the generic properties below.
            if (prefix != null)
            {
                object s = Q(md, prefix + "/exif/{ushort=36867}");  // DateTimeOriginal
                if (s is string)
                {
                    DateTime d;
                    // EXIF strings may be padded with NULs or spaces, so those are trimmed first.
                    // A string that fails to parse leaves DateTaken unset.
                    if (DateTime.TryParseExact(((string)s).Trim(new[] { '\0', ' ' }), "yyyy:MM:dd HH:mm:ss",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                        p.DateTaken = d;
                }
                object orient = Q(md, prefix + "/{ushort=274}");
                // Only values 1 to 8 are accepted; anything else leaves Orientation at its current
                // value.
                if (orient != null) try { int o = Convert.ToInt32(orient); if (o >= 1 && o <= 8) p.Orientation = o; } catch { }

                object iso = Q(md, prefix + "/exif/{ushort=34855}");
                if (iso != null) try { p.Iso = "ISO " + Convert.ToInt32(iso); } catch { }

                double f = Rational(Q(md, prefix + "/exif/{ushort=33437}"));
                // For example, 2.8 gives "f/2.8" and 8.0 gives "f/8".
                if (!double.IsNaN(f) && f > 0) p.Aperture = "f/" + f.ToString("0.#", CultureInfo.InvariantCulture);

                double sh = Rational(Q(md, prefix + "/exif/{ushort=33434}"));
                // Exposures of one second or longer are shown in seconds, as in "2.5 s". Shorter
                // ones are shown as a rounded reciprocal: 0.004 gives "1/250 s".
                if (!double.IsNaN(sh) && sh > 0)
                    p.Shutter = sh >= 1 ? sh.ToString("0.#", CultureInfo.InvariantCulture) + " s"
                                        : "1/" + Math.Round(1.0 / sh).ToString(CultureInfo.InvariantCulture) + " s";

                double fl = Rational(Q(md, prefix + "/exif/{ushort=37386}"));
                // Rounded to whole millimetres: 35.4 gives "35 mm".
                if (!double.IsNaN(fl) && fl > 0) p.Focal = Math.Round(fl).ToString(CultureInfo.InvariantCulture) + " mm";

                object lm = Q(md, prefix + "/exif/{ushort=42036}");
                if (lm is string) p.LensModel = ((string)lm).Trim(new[] { '\0', ' ' });
            }

            // Fall back to the generic metadata properties.
            try
            {
                // Used only when no EXIF date was found or parsed. It is parsed with the current
                // culture rather than a fixed format.
                if (p.DateTaken == null && md.DateTaken != null)
                {
                    DateTime d2;
                    if (DateTime.TryParse(md.DateTaken, CultureInfo.CurrentCulture, DateTimeStyles.None, out d2))
                        p.DateTaken = d2;
                }
            }
            catch { }
            try { if (md.CameraModel != null) p.Camera = md.CameraModel.Trim(new[] { '\0', ' ' }); } catch { }
            try { if (md.CameraManufacturer != null) p.Make = md.CameraManufacturer.Trim(new[] { '\0', ' ' }); } catch { }
        }

        /// <summary>
        /// Decode to a display buffer, optionally downsampled so the longest edge is at
        /// most maxEdge px. Orientation is applied to the returned buffer.
        /// </summary>
        public static PixelBuffer Load(string path, int maxEdge, int orientation)
        {
            BitmapSource img;
            using (var fs = OpenRead(path))
            {
                var bi = new BitmapImage();
                bi.BeginInit();
                // OnLoad decodes all pixels during EndInit, so the stream can be closed when the
                // using block ends.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                bi.StreamSource = fs;
                if (maxEdge > 0)
                {
                    // Peek at the pixel dimensions, then rewind.
                    int pw = 0, ph = 0;
                    try
                    {
                        fs.Position = 0;
                        var probe = BitmapDecoder.Create(fs, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                        pw = probe.Frames[0].PixelWidth; ph = probe.Frames[0].PixelHeight;
                        fs.Position = 0;
                    }
                    catch { fs.Position = 0; }
                    if (pw > 0 && Math.Max(pw, ph) > maxEdge)
                    {
                        if (pw >= ph) bi.DecodePixelWidth = maxEdge; else bi.DecodePixelHeight = maxEdge;
                    }
                }
                bi.EndInit();
                bi.Freeze();
                img = bi;
            }
            var b = PixelBuffer.From(img);
            // A 5% slack avoids a second resample for near matches: with maxEdge 1000, a long edge
            // of up to 1050 is kept as decoded.
            if (maxEdge > 0 && b.LongEdge > maxEdge * 1.05)
                b = b.Downscale(maxEdge);
            // Orientation is applied after scaling; rotating does not change the long edge, so the
            // size cap still holds.
            return Processor.Orient(b, orientation, 0, false, false);
        }

        public static void Save(PixelBuffer b, string path, bool png, int quality)
        {
            // JPEG quality is clamped to 1 to 100, while PNG ignores it.
            BitmapEncoder enc;
            if (png) enc = new PngBitmapEncoder();
            else enc = new JpegBitmapEncoder { QualityLevel = Math.Max(1, Math.Min(100, quality)) };

            BitmapSource bs = b.ToBitmap();
            if (!png)
            {
                // JPEG has no alpha; drop it cleanly.
                var conv = new FormatConvertedBitmap(bs, PixelFormats.Bgr24, null, 0);
                conv.Freeze();
                bs = conv;
            }
            enc.Frames.Add(BitmapFrame.Create(bs));

            // Encodes into a ".part" file beside the target, so the final path is only replaced
            // after encoding has finished.
            string tmp = path + ".part";
            using (var fs = new FileStream(tmp, FileMode.Create))
                enc.Save(fs);
            // File.Move fails when the destination exists, so any existing file is deleted first.
            if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
            System.IO.File.Move(tmp, path);
        }

        /// <summary>
        /// Uses 1024-based units. For example, 1536 gives "2 KB" after rounding, and 5,000,000
        /// gives "4.8 MB".
        /// </summary>
        public static string FormatSize(long bytes)
        {
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0", CultureInfo.InvariantCulture) + " KB";
            return (bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
        }
    }
}
