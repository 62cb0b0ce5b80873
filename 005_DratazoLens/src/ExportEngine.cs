/*
 * Turns one edited photo into a new file on disk. BaseName expands the naming template. ExportOne
 * loads the original at full size and renders it with the photo's own settings. It then optionally
 * shrinks the result, picks a path that clashes with nothing, and passes the pixels to
 * ImageIO.Save. A batch caller can pass one shared set to every ExportOne call, so names taken
 * earlier in the run stay reserved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Dratazo.Lens
{
    public static class ExportEngine
    {
        /// <summary>
        /// Replaces each character the file system rejects in a file name with an underscore and
        /// trims surrounding whitespace, so token values such as a camera model can go straight
        /// into a name.
        /// </summary>
        static string Safe(string s)
        {
            var sb = new System.Text.StringBuilder();
            foreach (char c in s)
                sb.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 ? '_' : c);
            return sb.ToString().Trim();
        }

        /// <summary>File name (no extension) for one photo using the template tokens.</summary>
        public static string BaseName(Photo p, ExportOptions o, int seq)
        {
            // Tokens are replaced literally, and any unknown brace text stays in the name.
            // Example: template "{name}-{seq}" with photo "IMG_1.jpg" and seq 7 gives "IMG_1-007".
            // An empty camera becomes "camera".
            string t = string.IsNullOrEmpty(o.Template) ? "{name}" : o.Template;
            string name = Path.GetFileNameWithoutExtension(p.Path);
            t = t.Replace("{name}", name)
                 .Replace("{seq}", seq.ToString("000", CultureInfo.InvariantCulture))
                 .Replace("{date}", p.SortDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
                 .Replace("{rating}", p.Rating.ToString(CultureInfo.InvariantCulture))
                 .Replace("{camera}", p.Camera.Length > 0 ? p.Camera : "camera");
            t = Safe(t);
            // If sanitizing leaves nothing, for example a template of only spaces, the original
            // file name is used instead.
            return t.Length > 0 ? t : name;
        }

        /// <summary>Render one photo with its own edits and write it out. Returns the path written.</summary>
        public static string ExportOne(Photo p, ExportOptions o, int seq, HashSet<string> used)
        {
            Directory.CreateDirectory(o.Folder);
            // Decodes at full resolution (maxEdge 0) with the photo's orientation already applied,
            // before the edits are rendered.
            PixelBuffer src = ImageIO.Load(p.Path, 0, p.Orientation);
            PixelBuffer buf = Processor.Render(src, p.Settings, true);
            src = null;
            // Only shrinks: a smaller image is never enlarged, and a LongEdge of 0 means no limit.
            if (o.Resize && o.LongEdge > 0 && buf.LongEdge > o.LongEdge) buf = buf.Downscale(o.LongEdge);

            string ext = o.Png ? ".png" : ".jpg";
            string baseName = BaseName(p, o, seq);
            string final = Path.Combine(o.Folder, baseName + ext);
            // Clashes get "-2", "-3" and so on. For example, if "IMG_1.jpg" exists the file
            // becomes "IMG_1-2.jpg", and then "IMG_1-3.jpg".
            int dup = 2;
            // Never overwrite an original, and never collide within one batch.
            while ((used != null && used.Contains(final.ToLowerInvariant())) ||
                   (string.Equals(final, p.Path, StringComparison.OrdinalIgnoreCase)) ||
                   File.Exists(final))
                final = Path.Combine(o.Folder, baseName + "-" + (dup++) + ext);
            // Reserved in lowercase, matching the lookup above, so later photos in the same batch
            // skip this name.
            if (used != null) used.Add(final.ToLowerInvariant());

            ImageIO.Save(buf, final, o.Png, o.Quality);
            return final;
        }
    }
}
