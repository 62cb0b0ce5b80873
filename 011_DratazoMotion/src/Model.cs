/*
 * The data model for a motion-compositing project. A Project holds Compositions and an asset
 * dictionary, and each Composition holds Layers. Each Layer has its own Props plus Effects, and
 * effect props carry keys prefixed with the effect id, so Layer.P and AllProps can search both
 * lists as one. Factory methods (Effect.Create, Layer.Create, Composition.Create, Project.Blank)
 * fill in default props, value ranges and ids drawn from the shared Ids counter. Clone methods
 * rebuild the prop, effect and vertex lists so a copy does not share them with its source, and Fmt
 * formats numbers and timecodes with the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Dratazo.Motion
{
    // ════════════════════════════════════════════════════════════════════════
    //  Model — a compositing project: compositions, layers, effects, assets.
    //  Layer times are in seconds on the composition's timeline.
    // ════════════════════════════════════════════════════════════════════════

    public class Effect
    {
        /// <summary>
        /// Besides identifying the effect, this id is embedded in every prop key as
        /// "fx.&lt;Id&gt;.&lt;short key&gt;", so changing it without rewriting the keys breaks Get.
        /// </summary>
        public string Id;
        public EffectKind Kind;
        public bool Enabled = true;
        public List<Prop> Props = new List<Prop>();

        /// <summary>
        /// The default branch answers for GradientFill and for any other enum value, so an unlisted
        /// kind is named "Gradient fill".
        /// </summary>
        public static string NameOf(EffectKind k)
        {
            switch (k)
            {
                case EffectKind.DropShadow: return "Drop shadow";
                case EffectKind.Blur: return "Blur";
                case EffectKind.Glow: return "Glow";
                case EffectKind.ColorOverlay: return "Colour overlay";
                default: return "Gradient fill";
            }
        }
        public string Name { get { return NameOf(Kind); } }

        /// <summary>
        /// Compares against the full baked key, for example "fx.&lt;Id&gt;.radius"; callers holding
        /// only the short key use Get instead.
        /// </summary>
        public Prop P(string key) { foreach (var p in Props) if (p.Key == key) return p; return null; }

        // ── factory ─────────────────────────────────────────────────────────
        public static Effect Create(EffectKind kind)
        {
            // The id is assigned here so the key-baking loop after the switch can read it.
            var fx = new Effect { Kind = kind, Id = Ids.Next("fx") };
            // The display name is passed in the same argument slot where Layer.Create passes
            // section names such as "Transform", so each effect's props are grouped under the
            // effect's name.
            string g = NameOf(kind);
            // A kind with no case here leaves Props empty, and the effect is still returned.
            switch (kind)
            {
                case EffectKind.DropShadow:
                    fx.Add(new Prop("color", "Shadow colour", g, PropKind.Color, 0, 0, 0, 1));
                    fx.Add(Range(new Prop("opacity", "Opacity", g, PropKind.Percent, 55), 0, 100));
                    fx.Add(new Prop("angle", "Direction", g, PropKind.Angle, 135));
                    fx.Add(Range(new Prop("distance", "Distance", g, PropKind.Number, 12), 0, 2000));
                    fx.Add(Range(new Prop("softness", "Softness", g, PropKind.Number, 18), 0, 250));
                    break;
                case EffectKind.Blur: fx.Add(Range(new Prop("radius", "Blurriness", g, PropKind.Number, 10), 0, 250)); break;
                case EffectKind.Glow:
                    fx.Add(new Prop("color", "Glow colour", g, PropKind.Color, 1, 0.85, 0.45, 1));
                    fx.Add(Range(new Prop("radius", "Radius", g, PropKind.Number, 30), 0, 250));
                    fx.Add(Range(new Prop("opacity", "Intensity", g, PropKind.Percent, 90), 0, 100));
                    break;
                case EffectKind.ColorOverlay:
                    fx.Add(new Prop("color", "Colour", g, PropKind.Color, 0.89, 0.77, 0.40, 1));
                    fx.Add(Range(new Prop("amount", "Amount", g, PropKind.Percent, 100), 0, 100));
                    break;
                case EffectKind.GradientFill:
                    fx.Add(new Prop("color", "Start colour", g, PropKind.Color, 0.98, 0.83, 0.38, 1));
                    fx.Add(new Prop("color2", "End colour", g, PropKind.Color, 0.86, 0.33, 0.25, 1));
                    fx.Add(new Prop("angle", "Angle", g, PropKind.Angle, 90));
                    fx.Add(Range(new Prop("amount", "Amount", g, PropKind.Percent, 100), 0, 100));
                    break;
            }
            // Bake the effect id into keys so it can live among a layer's own props.
            foreach (var p in fx.Props) p.Key = "fx." + fx.Id + "." + p.Key;
            return fx;
        }
        void Add(Prop p) { Props.Add(p); }
        /// <summary>
        /// Sets only Min and Max; unlike Layer.R it leaves Step at whatever the Prop constructor
        /// gave it.
        /// </summary>
        static Prop Range(Prop p, double min, double max) { p.Min = min; p.Max = max; return p; }
        public Prop Get(string shortKey)            // by its un-suffixed key
        {
            // Rebuilds the baked key from the short key: with Id "fxa1b2" and "radius" it searches
            // for "fx.fxa1b2.radius".
            string target = "fx." + Id + "." + shortKey;
            foreach (var p in Props) if (p.Key == target) return p;
            return null;
        }
        /// <summary>
        /// With newId false the copy keeps the same id and prop keys; with newId true every key is
        /// rebuilt from the text after its last dot, which recovers the short key because none of
        /// the keys Create makes contain a dot.
        /// </summary>
        public Effect Clone(bool newId)
        {
            var e = new Effect { Id = Id, Kind = Kind, Enabled = Enabled };
            if (newId) e.Id = Ids.Next("fx");
            foreach (var p in Props)
            {
                var c = p.Clone();
                if (newId) c.Key = "fx." + e.Id + "." + p.Key.Substring(p.Key.LastIndexOf('.') + 1);
                e.Props.Add(c);
            }
            return e;
        }
    }

    public static class Ids
    {
        /// <summary>
        /// The counter starts from the low 16 bits of the tick count, so ids from separate runs
        /// begin at different numbers.
        /// </summary>
        static int _n = Environment.TickCount & 0xFFFF;
        public static string Next(string prefix)
        {
            _n++;
            // The result is the prefix, the counter in lower-case hex, and four hex characters
            // from a new GUID; with prefix "ly" and the counter going from 0x1234 to 0x1235 it
            // starts "ly1235".
            return prefix + _n.ToString("x", CultureInfo.InvariantCulture) + Guid.NewGuid().ToString("N").Substring(0, 4);
        }
    }

    public class PathVertex
    {
        public Point P;       // in the path's own space
        public Vector In;     // incoming tangent, relative
        public Vector Out;    // outgoing tangent, relative
        public PathVertex() { }
        public PathVertex(Point p) { P = p; }
        public PathVertex(Point p, Vector inT, Vector outT) { P = p; In = inT; Out = outT; }
    }
    public class Layer
    {
        public string Id, Name;
        public LayerKind Kind;
        public bool Visible = true;
        /// <summary>
        /// Both points are in composition seconds; the layer shows for InPoint &lt;= t &lt;
        /// OutPoint, a half-open span.
        /// </summary>
        public double InPoint, OutPoint;      // seconds
        public double StartTime = 0;  // where its own time base begins, on the timeline
        public string ParentId;
        public BlendMode Blend;
        public bool Solo, Locked;

        /// <summary>
        /// Create sets this per kind (0 to 6), and each such value indexes LabelColors.
        /// </summary>
        public int Label;
        public bool Bold, Italic;          // text, beyond what the property grid edits
        public bool AnimatorOn;            // a character animator is attached
        public int AnimatorShape;
        public List<Prop> Props = new List<Prop>();
        public List<Effect> Effects = new List<Effect>();

        // Text
        public string Text = "Text", Font = "Segoe UI"; public int Align = 1;
        // Shape
        public ShapeKind Shape; public int Points = 5; public bool FillOn = true; public bool StrokeOn;
        // Path — bezier vertices with their tangents.
        public List<PathVertex> Path = new List<PathVertex>();
        public bool PathClosed = true;
        // Asset
        public string AssetId;
        // Precomp: renders another composition.
        public string CompId;

        public Prop P(string key)
        {
            foreach (var p in Props) if (p.Key == key) return p;
            // The layer's own props are searched before effect props, so on a duplicate key the
            // layer prop wins.
            foreach (var e in Effects) foreach (var p in e.Props) if (p.Key == key) return p;
            return null;
        }
        public IEnumerable<Prop> AllProps()
        {
            foreach (var p in Props) yield return p;
            foreach (var e in Effects) foreach (var p in e.Props) yield return p;
        }

        // ── queries every tool needs ────────────────────────────────────────
        public bool IsActive(double t) { return t >= InPoint - 1e-9 && t < OutPoint - 1e-9; }
        /// <summary>
        /// IsActive above shifts both ends by 1e-9 to absorb float error, so a frame time that
        /// lands exactly on OutPoint counts as outside. LocalTime subtracts StartTime; with
        /// StartTime 2 and composition time 3.5 it returns 1.5.
        /// </summary>
        public double LocalTime(double compTime) { return compTime - StartTime; }
        /// <summary>
        /// Null and Blur layers draw nothing of their own; every other kind counts as having
        /// content.
        /// </summary>
        public bool HasContent { get { return Kind != LayerKind.Null && Kind != LayerKind.Blur; } }
        public bool HasKeyframes
        {
            // A prop counts only if it is flagged Animated and holds at least one key, so an
            // animated prop with no keys does not count.
            get { foreach (var p in AllProps()) if (p.Animated && p.Keys.Count > 0) return true; return false; }
        }

        public Layer Clone(bool newIds)
        {
            // MemberwiseClone copies scalars and references. The three lists are then replaced so
            // the copy never shares Props, Effects or Path with the source. With newIds false the
            // copy keeps the original Id.
            var l = (Layer)MemberwiseClone();
            if (newIds) l.Id = Ids.Next("ly");
            l.Props = new List<Prop>(); foreach (var p in Props) l.Props.Add(p.Clone());
            // Effect ids, and therefore effect prop keys, are renewed only when the layer id is.
            l.Effects = new List<Effect>(); foreach (var e in Effects) l.Effects.Add(e.Clone(newIds));
            l.Path = new List<PathVertex>(); foreach (var v in Path) l.Path.Add(new PathVertex(v.P, v.In, v.Out));
            return l;
        }

        // ── a layer's own animatable properties ─────────────────────────────
        static Prop R(Prop p, double min, double max, double step) { p.Min = min; p.Max = max; p.Step = step; return p; }
        public static Layer Create(LayerKind kind, Composition comp, string name)
        {
            var l = new Layer { Id = Ids.Next("ly"), Kind = kind, Name = name };
            // A new layer spans the whole composition, and its time base starts at zero.
            l.InPoint = 0; l.OutPoint = comp.Duration; l.StartTime = 0;
            // Position defaults to the composition centre, while the anchor stays at 0,0 except
            // for solids.
            double cx = comp.Width / 2.0, cy = comp.Height / 2.0;
            l.Props.Add(new Prop("anchor", "Anchor point", "Transform", PropKind.Point, 0, 0));
            l.Props.Add(new Prop("position", "Position", "Transform", PropKind.Point, cx, cy));
            l.Props.Add(new Prop("scale", "Scale", "Transform", PropKind.Size, 100, 100));
            l.Props.Add(new Prop("rotation", "Rotation", "Transform", PropKind.Angle, 0));
            l.Props.Add(R(new Prop("opacity", "Opacity", "Transform", PropKind.Percent, 100), 0, 100, 1));

            switch (kind)
            {
                case LayerKind.Text:
                    l.Label = 0;
                    // An empty or null name still gives visible text by falling back to "Text".
                    l.Text = string.IsNullOrEmpty(name) ? "Text" : name;
                    l.Props.Add(R(new Prop("fontsize", "Font size", "Text", PropKind.Number, 96), 1, 2000, 1));
                    l.Props.Add(new Prop("fill", "Fill colour", "Text", PropKind.Color, 0.96, 0.95, 0.92, 1));
                    l.Props.Add(R(new Prop("tracking", "Tracking", "Text", PropKind.Number, 0), -500, 2000, 1));
                    l.Props.Add(R(new Prop("leading", "Line spacing", "Text", PropKind.Percent, 120), 50, 400, 1));
                    l.Props.Add(new Prop("strokecolor", "Stroke colour", "Text", PropKind.Color, 0, 0, 0, 1));
                    l.Props.Add(R(new Prop("strokewidth", "Stroke width", "Text", PropKind.Number, 0), 0, 200, 0.5));
                    // The character-animator range and the offsets it applies.
                    l.Props.Add(R(new Prop("an.start", "Range start", "Character animator", PropKind.Percent, 0), -100, 200, 1));
                    l.Props.Add(R(new Prop("an.end", "Range end", "Character animator", PropKind.Percent, 100), -100, 200, 1));
                    l.Props.Add(R(new Prop("an.offset", "Range offset", "Character animator", PropKind.Percent, 0), -200, 200, 1));
                    l.Props.Add(R(new Prop("an.smooth", "Smoothness", "Character animator", PropKind.Percent, 0), 0, 100, 1));
                    l.Props.Add(R(new Prop("an.opacity", "Opacity", "Character animator", PropKind.Percent, 0), 0, 100, 1));
                    l.Props.Add(new Prop("an.position", "Position offset", "Character animator", PropKind.Point, 0, 60));
                    l.Props.Add(new Prop("an.rotation", "Rotation", "Character animator", PropKind.Angle, 0));
                    l.Props.Add(new Prop("an.scale", "Scale", "Character animator", PropKind.Size, 100, 100));
                    break;
                case LayerKind.Shape:
                    l.Label = 1;
                    l.Props.Add(R(new Prop("size", "Size", "Contents", PropKind.Size, 400, 400), 0, 100000, 1));
                    l.Props.Add(R(new Prop("roundness", "Roundness", "Contents", PropKind.Number, 0), 0, 10000, 1));
                    l.Props.Add(R(new Prop("inner", "Inner radius", "Contents", PropKind.Percent, 45), 1, 100, 1)); // star
                    l.Props.Add(new Prop("fill", "Fill colour", "Contents", PropKind.Color, 0.89, 0.77, 0.40, 1));
                    l.Props.Add(new Prop("stroke", "Stroke colour", "Contents", PropKind.Color, 0.96, 0.95, 0.92, 1));
                    l.Props.Add(R(new Prop("strokewidth", "Stroke width", "Contents", PropKind.Number, 8), 0, 1000, 0.5));
                    l.Props.Add(R(new Prop("trimstart", "Trim start", "Trim paths", PropKind.Percent, 0), 0, 100, 1));
                    l.Props.Add(R(new Prop("trimend", "Trim end", "Trim paths", PropKind.Percent, 100), 0, 100, 1));
                    l.Props.Add(new Prop("trimoffset", "Trim offset", "Trim paths", PropKind.Angle, 0));
                    break;
                case LayerKind.Solid:
                    l.Label = 2;
                    // A solid starts at exactly the composition size, so a 1920×1080 composition
                    // gives a 1920×1080 solid.
                    l.Props.Add(R(new Prop("size", "Size", "Contents", PropKind.Size, comp.Width, comp.Height), 1, 100000, 1));
                    l.Props.Add(new Prop("fill", "Colour", "Contents", PropKind.Color, 0.16, 0.15, 0.12, 1));
                    // Moves the anchor to the middle of the default size (960,540 for 1920×1080),
                    // which matches the centred position.
                    l.P("anchor").Value = new[] { comp.Width / 2.0, comp.Height / 2.0 };
                    break;
                case LayerKind.Image: l.Label = 3; break;
                case LayerKind.Null: l.Label = 6; break;
                case LayerKind.Precomp: l.Label = 5; break;
                case LayerKind.Blur:
                    l.Label = 4;
                    l.Props.Add(R(new Prop("blur", "Blurriness", "Adjustment", PropKind.Number, 12), 0, 250, 0.5));
                    break;
            }
            return l;
        }

        /// <summary>
        /// Eight colours, enough for every Label value (0 to 6) that Create assigns.
        /// </summary>
        public static readonly string[] LabelColors =
        {
            "#E3C567","#6FA8C9","#C77D9B","#4FB39A","#E0825A","#8C7AE6","#9AA65A","#D06A6A"
        };
    }

    public class Composition
    {
        public string Id, Name;
        public int Width = 1920, Height = 1080;
        public double Fps = 30, Duration = 5;
        public Color Background = Color.FromRgb(20, 18, 13);
        public bool Transparent;
        public double WorkStart = 0, WorkEnd = 5;  // the export range
        public List<Layer> Layers = new List<Layer>();
        /// <summary>
        /// Never below 1: 5 s at 30 fps gives 150, while 0.01 s at 30 fps rounds to 0 and becomes
        /// 1.
        /// </summary>
        public int FrameCount { get { return Math.Max(1, (int)Math.Round(Duration * Fps)); } }
        /// <summary>
        /// Rounds to the nearest frame time: at 30 fps, 0.51 s becomes round(15.3) = 15 frames,
        /// which is 0.5 s.
        /// </summary>
        public double Snap(double t) { return Math.Round(t * Fps) / Fps; }
        public Layer Find(string id)
        {
            // A null id returns null without scanning the layers.
            if (id != null) foreach (var l in Layers) if (l.Id == id) return l;
            return null;
        }
        /// <summary>
        /// Returns the base name if it is free, otherwise the first free "name N" from 2 upward;
        /// with "Solid" and "Solid 2" taken it returns "Solid 3". The loop ends because the set of
        /// names is finite.
        /// </summary>
        public string UniqueName(string baseName)
        {
            var have = new HashSet<string>();
            foreach (var l in Layers) have.Add(l.Name);
            if (!have.Contains(baseName)) return baseName;
            for (int i = 2; ; i++) if (!have.Contains(baseName + " " + i)) return baseName + " " + i;
        }

        public static Composition Create(string name, int w, int h, double fps, double dur)
        {
            var c = new Composition { Id = Ids.Next("cp"), Name = name, Width = w, Height = h, Fps = fps, Duration = dur };
            // The export range starts as the full duration.
            c.WorkStart = 0; c.WorkEnd = dur;
            return c;
        }
    }

    // An imported picture or footage.
    public class Asset
    {
        public string Id, Name, Path;
        public byte[] Data;
        public int PixelWidth, PixelHeight;
        public bool Embedded = true;
    }

    public class Project
    {
        public List<Composition> Comps = new List<Composition>();
        public Dictionary<string, Asset> Assets = new Dictionary<string, Asset>();
        public string ActiveCompId;
        public Composition Find(string id)
        {
            foreach (var c in Comps) if (c.Id == id) return c;
            return null;
        }
        /// <summary>
        /// Falls back to the first composition when ActiveCompId is missing or unknown, and to null
        /// when there are no compositions.
        /// </summary>
        public Composition Active { get { return Find(ActiveCompId) ?? (Comps.Count > 0 ? Comps[0] : null); } }
        // Would putting comp `inner` inside `outer` create a loop?
        public bool WouldCycle(Composition outer, Composition inner)
        {
            // Walks depth-first through the precomp layers nested inside inner. Reaching outer
            // itself means a loop, and precomp ids that match no composition are skipped.
            if (ReferenceEquals(outer, inner)) return true;
            foreach (var l in inner.Layers)
                if (l.Kind == LayerKind.Precomp)
                {
                    var c = Find(l.CompId);
                    if (c != null && WouldCycle(outer, c)) return true;
                }
            return false;
        }
        public string UniqueCompName(string baseName)
        {
            // Same numbering scheme as Composition.UniqueName, applied to composition names.
            var have = new HashSet<string>(); foreach (var c in Comps) have.Add(c.Name);
            if (!have.Contains(baseName)) return baseName;
            for (int i = 2; ; i++) if (!have.Contains(baseName + " " + i)) return baseName + " " + i;
        }

        public static Project Blank()
        {
            var p = new Project();
            // A blank project has one composition, "Main" at 1920×1080, 30 fps and 5 s, and it is
            // made the active one.
            var c = Composition.Create("Main", 1920, 1080, 30, 5);
            p.Comps.Add(c); p.ActiveCompId = c.Id;
            return p;
        }
    }

    public class CompPreset
    {
        public string Name; public int W, H; public double Fps;
        public CompPreset(string n, int w, int h, double fps) { Name = n; W = w; H = h; Fps = fps; }
        /// <summary>
        /// Presets fix only size and frame rate; duration comes from elsewhere when a composition
        /// is created.
        /// </summary>
        public static readonly CompPreset[] All = new CompPreset[]
        {
            new CompPreset("HD 1080p · 30 fps", 1920, 1080, 30),
            new CompPreset("HD 1080p · 60 fps", 1920, 1080, 60),
            new CompPreset("Vertical 1080×1920 · 30 fps", 1080, 1920, 30),
            new CompPreset("Square 1080×1080 · 30 fps", 1080, 1080, 30),
            new CompPreset("4K UHD 2160p · 30 fps", 3840, 2160, 30),
            new CompPreset("HD 720p · 30 fps", 1280, 720, 30),
            new CompPreset("Film 1080p · 24 fps", 1920, 1080, 24),
        };
    }

    // ── small formatting helpers used by panels that build labels by hand ────
    public static class Fmt
    {
        public static readonly CultureInfo C = CultureInfo.InvariantCulture;
        public static string Num(double v)
        {
            // Values within 1e-6 of a whole number print with no decimals, so 3.0000001 gives "3".
            // Other values keep one to two decimals, so 0.1 gives "0.1" and 1.25 gives "1.25".
            if (Math.Abs(v - Math.Round(v)) < 1e-6) return Math.Round(v).ToString("0", C);
            return v.ToString("0.0#", C);
        }
        public static string Timecode(double t, double fps)
        {
            // Negative times clamp to zero. The rate is rounded before the division, so 29.97 fps
            // counts 30 frames per second. At 30 fps, 65.5 s gives 1965 frames, which is 65 s and
            // 15 frames, shown as "1:05:15".
            if (t < 0) t = 0;
            int frames = (int)Math.Round(t * fps);
            int f = (int)(frames % Math.Round(fps));
            int s = (int)(frames / Math.Round(fps));
            return string.Format(C, "{0}:{1:00}:{2:00}", s / 60, s % 60, f);
        }
        /// <summary>
        /// Only red, green and blue are written; alpha is dropped.
        /// </summary>
        public static string Hex(Color c) { return string.Format("#{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B); }
    }
}
