/*
 * Defines the data model for a timeline video editor: media files on disk, clips placed on tracks,
 * and output presets. Each clip carries its timing, look, transform, transition and optional title
 * settings. Clips point to media through MediaId and to other clips through LinkId, using string
 * ids rather than object references. Media, clips and tracks each get a short random id when
 * constructed. The static helper class formats and parses numbers with the invariant culture and
 * turns seconds into timecode or display text.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;

namespace Dratazo.Cut
{
    // ---------- small utilities ----------
    public static class U
    {
        public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Prints up to six decimals and drops trailing zeros, always with '.' as the decimal
        /// point, so 2.5 gives "2.5" and 1.0 gives "1".
        /// </summary>
        public static string F(double v)  { return v.ToString("0.######", Inv); }
        public static string F3(double v) { return v.ToString("0.000", Inv); }
        /// <summary>
        /// Returns def for null or unparsable text; NumberStyles.Float accepts a sign, a decimal
        /// point and an exponent but no thousands separators.
        /// </summary>
        public static double D(string s, double def) { double d; return (s != null && double.TryParse(s, NumberStyles.Float, Inv, out d)) ? d : def; }
        public static double Clamp(double v, double lo, double hi) { return v < lo ? lo : (v > hi ? hi : v); }
        /// <summary>
        /// Rounds to the nearest frame boundary: 1.02 s at 30 fps gives round(30.6) = 31 frames,
        /// which is 1.0333 s.
        /// </summary>
        public static double Snap(double t, double fps) { return Math.Round(t * fps) / fps; }

        /// <summary>Timecode HH:MM:SS:FF from seconds.</summary>
        public static string TC(double t, double fps)
        {
            if (t < 0) t = 0;
            // The frame base is fps rounded to a whole number, so 29.97 counts 30 frames per
            // labelled second; fps must be at least 0.5 or the modulo below divides by zero.
            int ff0 = (int)Math.Round(fps);
            // Example: 65.5 s at 30 fps gives 1965 frames, so ff = 15, s = 65, sec = 5, min = 1,
            // hr = 0, which is "00:01:05:15".
            long total = (long)Math.Round(t * fps);
            long ff = total % ff0;
            long s = total / ff0;
            long sec = s % 60;
            long min = (s / 60) % 60;
            long hr = s / 3600;
            return string.Format(Inv, "{0:00}:{1:00}:{2:00}:{3:00}", hr, min, sec, ff);
        }

        /// <summary>Seconds to m:ss / h:mm:ss for display.</summary>
        public static string Dur(double t)
        {
            if (t < 0) t = 0;
            // Rounds to whole seconds first, so 59.6 shows as "1:00" and 3725.4 shows as
            // "1:02:05".
            int total = (int)Math.Round(t);
            int s = total % 60, m = (total / 60) % 60, h = total / 3600;
            return h > 0 ? string.Format(Inv, "{0}:{1:00}:{2:00}", h, m, s) : string.Format(Inv, "{0}:{1:00}", m, s);
        }

        /// <summary>
        /// Keeps the first 10 hex characters of a GUID, which is 40 bits, so ids are short but not
        /// guaranteed unique.
        /// </summary>
        public static string NewId() { return Guid.NewGuid().ToString("N").Substring(0, 10); }

        /// <summary>Quote a path for command lines.</summary>
        public static string Q(string path) { return "\"" + path + "\""; }
    }

    public class MediaItem
    {
        public string Id = U.NewId();
        public string Path;
        public MediaKind Kind;
        public double Duration;   // seconds
        public int Width, Height;
        public double Fps;
        public bool HasVideo, HasAudio;
        public bool Missing;

        /// <summary>
        /// Returns an empty string when Path is null.
        /// </summary>
        public string Name { get { return System.IO.Path.GetFileName(Path ?? ""); } }
        /// <summary>
        /// A still image has no length of its own, so it reports double.MaxValue and can be
        /// stretched to any duration.
        /// </summary>
        public double SourceLength { get { return Kind == MediaKind.Image ? double.MaxValue : Duration; } }

        public static readonly string[] VideoExts = { ".mp4",".mov",".m4v",".mkv",".avi",".webm",".wmv",".mpg",".mpeg",".mts",".m2ts",".3gp",".flv" };
        public static readonly string[] AudioExts = { ".mp3",".wav",".m4a",".aac",".flac",".ogg",".wma",".opus",".aiff",".aif" };
        public static readonly string[] ImageExts = { ".png",".jpg",".jpeg",".bmp",".gif",".tif",".tiff",".webp" };

        public static bool IsMediaFile(string path)
        {
            // Lowercasing lets ".MP4" match; the lists hold lowercase extensions with a leading
            // dot, the same form GetExtension returns.
            string e = System.IO.Path.GetExtension(path ?? "").ToLowerInvariant();
            return VideoExts.Contains(e) || AudioExts.Contains(e) || ImageExts.Contains(e);
        }

        public static string ImportFilter
        {
            get
            {
                // Builds a file-dialog filter of description|pattern pairs with patterns joined by
                // ';', such as "Video|*.mp4;*.mov;…".
                Func<string[], string> join = a => string.Join(";", a.Select(x => "*" + x).ToArray());
                return "Media files|" + join(VideoExts) + ";" + join(AudioExts) + ";" + join(ImageExts) +
                       "|Video|" + join(VideoExts) + "|Audio|" + join(AudioExts) + "|Pictures|" + join(ImageExts) + "|All files|*.*";
            }
        }
    }

    public class TitleSpec
    {
        public string Text = "Your title";
        public string Font = "Segoe UI";
        public double Size = 96;
        public string Color = "#FFFFFF";
        public string Position = "Center";   // Center | Lower third | Top | Bottom
        public bool Bold = true;
        public bool Box = false;
        public string BoxColor = "#B4000000";
        public string Anim = "Fade";         // None | Fade | Slide up | Typewriter

        public static readonly string[] Positions = { "Center", "Lower third", "Top", "Bottom" };
        public static readonly string[] Anims = { "None", "Fade", "Slide up", "Typewriter" };

        /// <summary>
        /// A shallow copy is enough because every field is a string, double or bool.
        /// </summary>
        public TitleSpec Clone() { return (TitleSpec)MemberwiseClone(); }
    }

    public class Clip
    {
        public string Id = U.NewId();
        public ClipKind Kind;
        public string MediaId;
        public double Start;          // position on the timeline (sec)
        public double Duration;       // length on the timeline (sec)
        public double In;             // source in-point (sec)
        public double Speed = 1.0;
        public double Volume = 1.0;
        public double Opacity = 1.0;
        public double FadeIn, FadeOut;
        public string LinkId;

        // --- look & transform ---
        public double Brightness = 0;   // 0 = unchanged
        public double Contrast = 1.0;   // 1 = unchanged
        public double Saturation = 1.0; // 1 = unchanged
        public double Blur = 0;
        public bool BW;                 // black & white
        public double Scale = 1.0;
        public double PosX, PosY;
        public double CropL, CropT, CropR, CropB;
        public string Trans;            // transition into this clip: dissolve|fadeblack|slide|wipe
        public double TransDur = 1.0;   // transition length (sec)

        public TitleSpec Title;

        public double End { get { return Start + Duration; } }
        /// <summary>
        /// Source time reached at the clip's end: In 2, Duration 4 and Speed 2 give 10.
        /// </summary>
        public double SourceOut { get { return In + Duration * Speed; } }
        public bool IsVisual { get { return Kind != ClipKind.Audio; } }
        /// <summary>
        /// Exact comparisons against the neutral values, so any change, however small, counts as an
        /// effect.
        /// </summary>
        public bool HasEffects { get { return Brightness != 0 || Contrast != 1.0 || Saturation != 1.0 || Blur > 0 || BW; } }
        public bool HasTransform { get { return Scale != 1.0 || PosX != 0 || PosY != 0 || CropL > 0 || CropT > 0 || CropR > 0 || CropB > 0; } }

        public Clip CloneWithNewId()
        {
            // Copies every field, including MediaId, LinkId and Trans; Title is copied separately
            // so edits to the copy leave the original's title alone.
            Clip c = (Clip)MemberwiseClone();
            c.Id = U.NewId();
            if (Title != null) c.Title = Title.Clone();
            return c;
        }
    }

    public static class Trans
    {
        public static readonly string[] Types = { "dissolve", "fadeblack", "slide", "wipe" };
        /// <summary>
        /// Null or unknown types map to "None".
        /// </summary>
        public static string Label(string t) { switch (t) { case "dissolve": return "Cross dissolve"; case "fadeblack": return "Dip to black"; case "slide": return "Slide"; case "wipe": return "Wipe"; default: return "None"; } }
    }

    public class Track
    {
        public string Id = U.NewId();
        public TrackKind Kind;
        public string Name;
        public bool Mute, Solo, Lock;
        public readonly List<Clip> Clips = new List<Clip>();

        /// <summary>
        /// List.Sort is not stable, so clips with equal Start may swap order.
        /// </summary>
        public void Sort() { Clips.Sort((a, b) => a.Start.CompareTo(b.Start)); }

        /// <summary>Returns the clip covering time t, or null.</summary>
        public Clip ClipAt(double t)
        {
            // Half-open interval with both bounds shifted by 1e-9, so at a cut where one clip ends
            // at 4 and the next starts at 4, t = 4 resolves to the later clip despite
            // floating-point error; with overlapping clips, the first one in list order wins.
            foreach (Clip c in Clips) if (t >= c.Start - 1e-9 && t < c.End - 1e-9) return c;
            return null;
        }
    }

    public class ProjectPreset
    {
        public string Name, Label;
        public int W, H;
        public double Fps;
        public ProjectPreset(string name, string label, int w, int h, double fps) { Name = name; Label = label; W = w; H = h; Fps = fps; }
        public static readonly ProjectPreset[] All = {
            new ProjectPreset("1080p30",  "Full HD · 30 fps",  1920, 1080, 30),
            new ProjectPreset("1080p60",  "Full HD · 60 fps",  1920, 1080, 60),
            new ProjectPreset("4K30",     "4K UHD · 30 fps",   3840, 2160, 30),
            new ProjectPreset("720p30",   "HD · 30 fps",       1280, 720,  30),
            new ProjectPreset("Vertical", "Vertical 9:16 · shorts & reels", 1080, 1920, 30),
            new ProjectPreset("Square",   "Square 1:1 · feeds",              1080, 1080, 30) };
        /// <summary>
        /// Exact, case-sensitive name match; returns null when no preset has that name.
        /// </summary>
        public static ProjectPreset Find(string name) { foreach (ProjectPreset p in All) if (p.Name == name) return p; return null; }
    }
}
