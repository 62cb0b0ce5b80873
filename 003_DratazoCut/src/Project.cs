/*
 * Holds an editing timeline: its output size and frame rate, view state such as playhead, marks
 * and zoom, a pool of media items, and an ordered list of tracks that hold clips, with lookups
 * across all of them. ToXml and FromXml turn it into a "cwcut" XML element and back. Save and Load
 * add files to that round trip, while Snapshot, FromSnapshot and Clone run it in memory with no
 * project path, so no relative media paths are written or resolved. Track order is kept as video
 * tracks first, top-most first, then audio tracks, and Rename derives display names from that
 * order. Loading fills defaults for absent attributes and ensures at least one video and one audio
 * track.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Dratazo.Cut
{
    /// <summary>The timeline document.</summary>
    public class Project
    {
        /// <summary>
        /// Output frame size and rate, which Create overwrites from a preset and FromXml from the
        /// root attributes.
        /// </summary>
        public int    Width  = 1920;
        public int    Height = 1080;
        public double Fps    = 30;
        public string Preset = "1080p30";

        /// <summary>
        /// View state that is saved with the document. MarkIn and MarkOut start at -1, the same
        /// default FromXml uses when their attributes are absent.
        /// </summary>
        public double Playhead;
        public double MarkIn = -1, MarkOut = -1;
        public double Zoom = 60;

        /// <summary>
        /// Clips refer to Media entries by MediaId. The order of Tracks is the display order: video
        /// tracks top-most first, then audio tracks.
        /// </summary>
        public readonly List<MediaItem> Media  = new List<MediaItem>();
        public readonly List<Track>     Tracks = new List<Track>();

        /// <summary>
        /// A null preset keeps 1920x1080 at 30 fps. Each video track is inserted at index 0, so the
        /// result is ordered V2, V1, A1, A2.
        /// </summary>
        public static Project Create(ProjectPreset preset)
        {
            var p = new Project();
            if (preset != null) { p.Width = preset.W; p.Height = preset.H; p.Fps = preset.Fps; p.Preset = preset.Name; }
            p.AddTrack(TrackKind.Video); p.AddTrack(TrackKind.Video);
            p.AddTrack(TrackKind.Audio); p.AddTrack(TrackKind.Audio);
            return p;
        }

        /// <summary>
        /// Seconds per frame, for example 0.04 at 25 fps.
        /// </summary>
        public double FrameDur { get { return 1.0 / Fps; } }

        public IEnumerable<Track> VideoTracks { get { return Tracks.Where(t => t.Kind == TrackKind.Video); } }
        public IEnumerable<Track> AudioTracks { get { return Tracks.Where(t => t.Kind == TrackKind.Audio); } }

        /// <summary>Video tracks bottom-up.</summary>
        public List<Track> VideoBottomUp
        {
            // VideoTracks yields the top track first, so the reversed copy starts at the bottom
            // video track, V1, and ends at the top one.
            get { var l = VideoTracks.ToList(); l.Reverse(); return l; }
        }

        /// <summary>
        /// Lazily walks tracks in list order and each track's clips in their list order. Changing
        /// Tracks or a Clips list during enumeration makes List throw InvalidOperationException.
        /// </summary>
        public IEnumerable<Clip> AllClips
        {
            get
            {
                foreach (Track t in Tracks)
                    foreach (Clip c in t.Clips)
                        yield return c;
            }
        }

        /// <summary>
        /// The latest End of any clip on any track. For clips ending at 4.5 and 10 the result is
        /// 10, and an empty timeline gives 0.
        /// </summary>
        public double Duration
        {
            get
            {
                double d = 0;
                foreach (Clip c in AllClips) d = Math.Max(d, c.End);
                return d;
            }
        }

        /// <summary>
        /// Linear search that returns the first match, or null for a null id or when nothing
        /// matches.
        /// </summary>
        public MediaItem FindMedia(string id)
        {
            if (id == null) return null;
            foreach (MediaItem m in Media) if (m.Id == id) return m;
            return null;
        }

        /// <summary>
        /// Returns the first track whose Clips list contains c by List.Contains, or null when c is
        /// on no track.
        /// </summary>
        public Track TrackOf(Clip c)
        {
            foreach (Track t in Tracks) if (t.Clips.Contains(c)) return t;
            return null;
        }

        public Clip FindClip(string id)
        {
            foreach (Clip c in AllClips) if (c.Id == id) return c;
            return null;
        }

        /// <summary>
        /// Every other clip sharing c's LinkId, excluding c itself by reference. The list is empty,
        /// never null, when c or its LinkId is null.
        /// </summary>
        public List<Clip> Linked(Clip c)
        {
            var r = new List<Clip>();
            if (c == null || c.LinkId == null) return r;
            foreach (Clip o in AllClips)
                if (!ReferenceEquals(o, c) && o.LinkId == c.LinkId) r.Add(o);
            return r;
        }

        /// <summary>
        /// A new video track goes to index 0 and becomes the top layer, while audio is appended at
        /// the bottom. Names of all tracks are then refreshed.
        /// </summary>
        public Track AddTrack(TrackKind kind)
        {
            var t = new Track { Kind = kind };
            if (kind == TrackKind.Video) Tracks.Insert(0, t);   // video above existing
            else Tracks.Add(t);
            Rename();
            return t;
        }

        /// <summary>
        /// Video tracks count down from their total and audio tracks count up from 1. For example,
        /// [video, video, audio] is named V2, V1, A1.
        /// </summary>
        public void Rename()
        {
            int v = VideoTracks.Count();
            int a = 0;
            foreach (Track t in Tracks)
            {
                if (t.Kind == TrackKind.Video) t.Name = "V" + (v--);
                else t.Name = "A" + (++a);
            }
        }

        /// <summary>
        /// A muted track is never audible. If any track of the same kind is soloed, only soloed
        /// tracks are audible, so soloing A1 silences A2 but leaves video tracks unaffected.
        /// </summary>
        public bool TrackAudible(Track t)
        {
            if (t.Mute) return false;
            bool anySolo = Tracks.Any(x => x.Kind == t.Kind && x.Solo);
            return !anySolo || t.Solo;
        }

        // ------------------------------------------------------------------ save

        public XDocument ToXml(string projectPath)
        {
            // Numbers are written through U.F and read back through U.D in FromXml, so the two
            // must stay matched. A null Preset is written as an empty string.
            var root = new XElement("cwcut",
                new XAttribute("version", 1),
                new XAttribute("width", Width), new XAttribute("height", Height),
                new XAttribute("fps", U.F(Fps)), new XAttribute("preset", Preset ?? ""),
                new XAttribute("playhead", U.F(Playhead)),
                new XAttribute("markIn", U.F(MarkIn)), new XAttribute("markOut", U.F(MarkOut)),
                new XAttribute("zoom", U.F(Zoom)));

            // Folder of the project file. It is null for snapshots, which makes Relative return
            // null.
            string baseDir = projectPath != null ? Path.GetDirectoryName(Path.GetFullPath(projectPath)) : null;
            foreach (MediaItem m in Media)
            {
                var e = new XElement("media",
                    new XAttribute("id", m.Id), new XAttribute("path", m.Path ?? ""),
                    new XAttribute("kind", m.Kind), new XAttribute("duration", U.F(m.Duration)),
                    new XAttribute("width", m.Width), new XAttribute("height", m.Height),
                    new XAttribute("fps", U.F(m.Fps)),
                    new XAttribute("video", m.HasVideo ? 1 : 0), new XAttribute("audio", m.HasAudio ? 1 : 0));
                // The relative path is stored next to the absolute one so FromXml can fall back to
                // it when the absolute path no longer exists.
                string rel = Relative(baseDir, m.Path);
                if (rel != null) e.Add(new XAttribute("rel", rel));
                root.Add(e);
            }

            foreach (Track t in Tracks)
            {
                var te = new XElement("track",
                    new XAttribute("id", t.Id), new XAttribute("kind", t.Kind),
                    new XAttribute("mute", t.Mute ? 1 : 0), new XAttribute("solo", t.Solo ? 1 : 0),
                    new XAttribute("lock", t.Lock ? 1 : 0));
                foreach (Clip c in t.Clips)
                {
                    var ce = new XElement("clip",
                        new XAttribute("id", c.Id), new XAttribute("kind", c.Kind),
                        new XAttribute("start", U.F(c.Start)), new XAttribute("dur", U.F(c.Duration)),
                        new XAttribute("in", U.F(c.In)));
                    if (c.MediaId != null) ce.Add(new XAttribute("media", c.MediaId));
                    // Opt omits values equal to the default given here. Each default must match
                    // the one FromXml passes to A, or an omitted value would reload differently.
                    Opt(ce, "speed", c.Speed, 1); Opt(ce, "volume", c.Volume, 1);
                    Opt(ce, "fadeIn", c.FadeIn, 0); Opt(ce, "fadeOut", c.FadeOut, 0);
                    Opt(ce, "opacity", c.Opacity, 1); Opt(ce, "brightness", c.Brightness, 0);
                    Opt(ce, "contrast", c.Contrast, 1); Opt(ce, "saturation", c.Saturation, 1);
                    Opt(ce, "blur", c.Blur, 0);
                    Opt(ce, "scale", c.Scale, 1); Opt(ce, "posX", c.PosX, 0); Opt(ce, "posY", c.PosY, 0);
                    Opt(ce, "cropL", c.CropL, 0); Opt(ce, "cropT", c.CropT, 0); Opt(ce, "cropR", c.CropR, 0); Opt(ce, "cropB", c.CropB, 0);
                    if (c.BW) ce.Add(new XAttribute("bw", 1));
                    if (c.LinkId != null) ce.Add(new XAttribute("link", c.LinkId));
                    // transDur is written only together with trans. When absent, FromXml loads 1.
                    if (c.Trans != null) { ce.Add(new XAttribute("trans", c.Trans)); ce.Add(new XAttribute("transDur", U.F(c.TransDur))); }
                    if (c.Title != null)
                    {
                        TitleSpec tl = c.Title;
                        // The title text becomes the element's content, which FromXml reads back
                        // through Value.
                        ce.Add(new XElement("title",
                            new XAttribute("font", tl.Font), new XAttribute("size", U.F(tl.Size)),
                            new XAttribute("color", tl.Color), new XAttribute("pos", tl.Position),
                            new XAttribute("bold", tl.Bold ? 1 : 0), new XAttribute("box", tl.Box ? 1 : 0),
                            new XAttribute("boxColor", tl.BoxColor), new XAttribute("anim", tl.Anim),
                            tl.Text));
                    }
                    te.Add(ce);
                }
                root.Add(te);
            }
            return new XDocument(root);
        }

        private static void Opt(XElement e, string name, double v, double def)
        {
            // The 1e-9 tolerance drops float noise, so a speed of 1.0000000001 is omitted and
            // reloads as exactly 1.
            if (Math.Abs(v - def) > 1e-9) e.Add(new XAttribute(name, U.F(v)));
        }

        private static string Relative(string baseDir, string path)
        {
            try
            {
                if (baseDir == null || string.IsNullOrEmpty(path)) return null;
                // The trailing backslash makes Uri treat baseDir as a folder rather than a file
                // whose parent would become the base. With base C:\proj, C:\proj\media\a.mp4
                // becomes media\a.mp4 and C:\other\b.mp4 becomes ..\other\b.mp4.
                var folder = new Uri(baseDir.TrimEnd('\\') + "\\");
                var file = new Uri(path);
                // Paths on different schemes, or a local file against a network share, for which
                // MakeRelativeUri returns the absolute address, cannot be made relative, so no rel
                // attribute is written.
                if (folder.Scheme != file.Scheme) return null;
                Uri relUri = folder.MakeRelativeUri(file);
                if (relUri.IsAbsoluteUri) return null;
                // Unescaping restores characters such as spaces that the URI encodes as %20, and
                // the slashes become backslash separators. Any exception, such as a path Uri
                // cannot parse, yields null.
                return Uri.UnescapeDataString(relUri.ToString()).Replace('/', '\\');
            }
            catch { return null; }
        }

        // ------------------------------------------------------------------ load

        private static double A(XElement e, string name, double def)
        {
            // An absent attribute returns def. A present value is handed to U.D together with def.
            XAttribute a = e.Attribute(name);
            return a != null ? U.D(a.Value, def) : def;
        }

        private static string S(XElement e, string name, string def)
        {
            XAttribute a = e.Attribute(name);
            // A present but empty attribute returns the empty string, not def.
            return a != null ? a.Value : def;
        }

        public static Project FromXml(XDocument doc, string projectPath)
        {
            XElement root = doc.Root;
            // Only the root name is checked; the version attribute is not read.
            if (root == null || root.Name != "cwcut") throw new InvalidDataException("This is not a Dratazo Cut project.");
            var p = new Project
            {
                Width = (int)A(root, "width", 1920), Height = (int)A(root, "height", 1080),
                Fps = A(root, "fps", 30), Preset = S(root, "preset", ""),
                Playhead = A(root, "playhead", 0),
                MarkIn = A(root, "markIn", -1), MarkOut = A(root, "markOut", -1),
                Zoom = A(root, "zoom", 60),
            };
            string baseDir = projectPath != null ? Path.GetDirectoryName(Path.GetFullPath(projectPath)) : null;

            foreach (XElement me in root.Elements("media"))
            {
                var m = new MediaItem
                {
                    Id = S(me, "id", U.NewId()), Path = S(me, "path", ""),
                    Duration = A(me, "duration", 0), Width = (int)A(me, "width", 0), Height = (int)A(me, "height", 0),
                    Fps = A(me, "fps", 0),
                    HasVideo = A(me, "video", 0) > 0, HasAudio = A(me, "audio", 0) > 0,
                };
                // When parsing fails, TryParse leaves mk at the enum's default value, which may
                // differ from the "Video" used when the attribute is absent.
                MediaKind mk; Enum.TryParse(S(me, "kind", "Video"), out mk); m.Kind = mk;
                // The stored absolute path is tried first, then rel resolved against the project
                // folder, which replaces Path only if that file exists. Missing reflects the
                // result of both tries, and File.Exists is false for an empty path.
                if (!File.Exists(m.Path))
                {
                    string rel = S(me, "rel", null);
                    if (rel != null && baseDir != null)
                    {
                        string full = Path.GetFullPath(Path.Combine(baseDir, rel));
                        if (File.Exists(full)) m.Path = full;
                    }
                }
                m.Missing = !File.Exists(m.Path);
                p.Media.Add(m);
            }

            foreach (XElement te in root.Elements("track"))
            {
                var t = new Track { Id = S(te, "id", U.NewId()) };
                TrackKind tk; Enum.TryParse(S(te, "kind", "Video"), out tk); t.Kind = tk;
                t.Mute = A(te, "mute", 0) > 0; t.Solo = A(te, "solo", 0) > 0; t.Lock = A(te, "lock", 0) > 0;
                foreach (XElement ce in te.Elements("clip"))
                {
                    var c = new Clip { Id = S(ce, "id", U.NewId()) };
                    ClipKind ck; Enum.TryParse(S(ce, "kind", "Video"), out ck); c.Kind = ck;
                    c.MediaId = S(ce, "media", null);
                    // These defaults mirror the ones ToXml passes to Opt, except dur, which is
                    // always written.
                    c.Start = A(ce, "start", 0); c.Duration = A(ce, "dur", 1); c.In = A(ce, "in", 0);
                    c.Speed = A(ce, "speed", 1); c.Volume = A(ce, "volume", 1);
                    c.FadeIn = A(ce, "fadeIn", 0); c.FadeOut = A(ce, "fadeOut", 0);
                    c.Opacity = A(ce, "opacity", 1); c.Brightness = A(ce, "brightness", 0);
                    c.Contrast = A(ce, "contrast", 1); c.Saturation = A(ce, "saturation", 1); c.Blur = A(ce, "blur", 0);
                    c.Scale = A(ce, "scale", 1); c.PosX = A(ce, "posX", 0); c.PosY = A(ce, "posY", 0);
                    c.CropL = A(ce, "cropL", 0); c.CropT = A(ce, "cropT", 0); c.CropR = A(ce, "cropR", 0); c.CropB = A(ce, "cropB", 0);
                    c.BW = A(ce, "bw", 0) > 0; c.LinkId = S(ce, "link", null);
                    c.Trans = S(ce, "trans", null); c.TransDur = A(ce, "transDur", 1);
                    XElement tle = ce.Element("title");
                    if (tle != null)
                    {
                        // TitleSpec's own initial values serve as defaults for absent attributes.
                        // bold defaults to 1 because ToXml always writes it.
                        var tl = new TitleSpec { Text = tle.Value };
                        tl.Font = S(tle, "font", tl.Font); tl.Size = A(tle, "size", tl.Size);
                        tl.Color = S(tle, "color", tl.Color); tl.Position = S(tle, "pos", tl.Position);
                        tl.Bold = A(tle, "bold", 1) > 0; tl.Box = A(tle, "box", 0) > 0;
                        tl.BoxColor = S(tle, "boxColor", tl.BoxColor); tl.Anim = S(tle, "anim", tl.Anim);
                        c.Title = tl;
                    }
                    t.Clips.Add(c);
                }
                t.Sort();
                p.Tracks.Add(t);
            }
            // Ensures at least one track of each kind. The names AddTrack assigns here are
            // replaced by the Rename after the reorder.
            if (!p.Tracks.Any(x => x.Kind == TrackKind.Video)) p.AddTrack(TrackKind.Video);
            if (!p.Tracks.Any(x => x.Kind == TrackKind.Audio)) p.AddTrack(TrackKind.Audio);
            // video tracks first, then audio tracks
            var all = p.Tracks.Where(x => x.Kind == TrackKind.Video).Concat(p.Tracks.Where(x => x.Kind == TrackKind.Audio)).ToList();
            // The contents are replaced in place because Tracks is readonly. Tracks of the same
            // kind keep their order from the file.
            p.Tracks.Clear(); p.Tracks.AddRange(all);
            p.Rename();
            return p;
        }

        public void Save(string path)
        {
            // The file is written to path + ".tmp" first, so if ToXml or the write throws, the
            // existing project file is left untouched. ToXml receives the final path so rel is
            // computed against its folder.
            string tmp = path + ".tmp";
            ToXml(path).Save(tmp);
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        public static Project Load(string path)
        {
            return FromXml(XDocument.Load(path), path);
        }

        public string Snapshot()
        {
            // Unformatted XML built with no project path, so media entries carry no rel attribute.
            return ToXml(null).ToString(SaveOptions.DisableFormatting);
        }

        public static Project FromSnapshot(string xml)
        {
            return FromXml(XDocument.Parse(xml), null);
        }

        public Project Clone()
        {
            // A deep copy by full XML round trip. The ids are kept, Missing is recomputed from
            // disk, and the tracks are reordered and renamed as in FromXml.
            return FromSnapshot(Snapshot());
        }
    }
}
