/*
 * Holds a slide deck in memory, builds slides and toolbar objects from a fixed set of colour
 * themes, and reads and writes the deck as a single XML file. A Presentation owns Slides, each
 * Slide owns SlideElements, and the theme is looked up by name on each access rather than stored.
 * Layouts creates styled placeholders, moves text between placeholders when a layout changes, and
 * repaints a deck when the theme changes. ApplyTheme compares each element with the old theme, so
 * it reads the current theme before it switches ThemeName. ShowFile writes every element field as
 * XML and reads it back, filling in defaults for any attribute that is missing or cannot be
 * parsed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;
using Dratazo.Common;

namespace Dratazo.Present {
    /// <summary>One object on a slide. Position and size are in slide points, where the slide
    /// is always 960 x 540 regardless of how big it is drawn on screen. Every colour is a
    /// literal value saved with the file.</summary>
    public class SlideElement {
        public ElementKind Kind = ElementKind.Text;
        public ShapeKind Shape = ShapeKind.Rectangle;
        /// <summary>
        /// A non-empty Role marks a layout placeholder: it picks the Hint, the styling in
        /// StyleForRole, the slot in ChangeLayout, and makes ApplyTheme restyle the element
        /// outright.
        /// </summary>
        public string Role = "";                      // "", "title", "subtitle", "body"
        public double X, Y, W, H;                     // slide points
        /// <summary>
        /// A null Fill is saved as "none" and read back as null, so "no fill" survives a round
        /// trip.
        /// </summary>
        public Color? Fill;                           // null = no fill
        public Color? Line;                           // null = no border
        public double LineWidth = 1.5;
        /// <summary>
        /// Only written to the file when true; a missing attribute reads back as false.
        /// </summary>
        public bool FlipV;

        // ----- text -----
        public string Text = "";
        public string Font = "Segoe UI";
        public double Size = 18;                      // slide points
        public Color TextColor = Colors.Black;
        public bool Bold, Italic, Underline;
        public TextAlignment Align = TextAlignment.Left;
        public VAlign VAlign = VAlign.Top;
        public bool Bullets;

        // ----- image -----
        public byte[] Image;

        /// <summary>
        /// MemberwiseClone copies fields shallowly, so the clone shares the Image byte array with
        /// the original; every other field is a value or an immutable string.
        /// </summary>
        public SlideElement Clone() { return (SlideElement)MemberwiseClone(); }

        /// <summary>True for the one shape that draws between two points rather than filling a box.</summary>
        public bool IsLine { get { return Kind == ElementKind.Shape && Shape == ShapeKind.Line; } }

        /// <summary>True for the things that accept typed text on a click.</summary>
        public bool HasText { get { return Kind != ElementKind.Picture && !IsLine; } }

        /// <summary>Prompt text unique to the slot, so nothing in the canvas needs to decide
        /// what a placeholder is called.</summary>
        public string Hint {
            get {
                if (Role == "title") return "Click to add title";
                if (Role == "subtitle") return "Click to add subtitle";
                if (Role == "body") return "Click to add text";
                return "";
            }
        }

        /// <summary>
        /// Negative sizes are clamped to zero, so an element with W = -20 gives an empty-width
        /// rectangle at X rather than extending leftward.
        /// </summary>
        public Rect Bounds { get { return new Rect(X, Y, Math.Max(0, W), Math.Max(0, H)); } }
    }

    public class Slide {
        /// <summary>
        /// Layout is a name from Layouts.Names; it matters only when placeholders are built, and an
        /// unknown name builds none.
        /// </summary>
        public string Layout = "Blank";
        public Color Background = Colors.White;
        public List<SlideElement> Elements = new List<SlideElement>();
        public string Notes = "";
        public TransitionKind Transition = TransitionKind.None;

        /// <summary>
        /// The element list is rebuilt with cloned elements, so edits to the copy's elements never
        /// reach the original slide.
        /// </summary>
        public Slide Clone() {
            Slide s = (Slide)MemberwiseClone();
            s.Elements = new List<SlideElement>();
            foreach (SlideElement e in Elements) s.Elements.Add(e.Clone());
            return s;
        }
    }

    public class Presentation {
        public List<Slide> Slides = new List<Slide>();
        public string ThemeName = "Dratazo";

        /// <summary>
        /// Looked up on every access; a ThemeName missing from the list falls back to the first
        /// theme.
        /// </summary>
        public DesignTheme Design { get { return DesignTheme.Get(ThemeName); } }

        public Presentation Clone() {
            Presentation p = new Presentation { ThemeName = ThemeName };
            foreach (Slide s in Slides) p.Slides.Add(s.Clone());
            return p;
        }

        /// <summary>
        /// A new deck starts with exactly one Title Slide in the given theme.
        /// </summary>
        public static Presentation CreateNew(DesignTheme t) {
            return new Presentation { ThemeName = t.Name, Slides = { Layouts.Create("Title Slide", t) } };
        }
    }

    /// <summary>A starting palette. Picking one only repaints elements that still have the
    /// theme's own colours; anything the person has specifically recoloured is left alone.</summary>
    public class DesignTheme {
        public string Name;
        public Color Background, Title, Body, Accent, Accent2;
        public string TitleFont, BodyFont;
        public Decor Decor;
        public bool TitleBold;

        /// <summary>
        /// Private, so the only themes are the entries in All.
        /// </summary>
        DesignTheme(string name, string bg, string title, string body, string accent, string accent2,
                    string titleFont, string bodyFont, Decor decor, bool titleBold) {
            Name = name;
            Background = Theme.C(bg);    Title = Theme.C(title);  Body = Theme.C(body);
            Accent = Theme.C(accent);    Accent2 = Theme.C(accent2);
            TitleFont = titleFont;       BodyFont = bodyFont;
            Decor = decor;               TitleBold = titleBold;
        }

        /// <summary>The outline is the accent taken a quarter of the way toward black.</summary>
        public Color ShapeOutline { get { return Theme.Mix(Accent, Colors.Black, 0.25); } }

        /// <summary>Paper or ink, whichever the accent can hold.</summary>
        public Color ShapeText {
            // Ink is chosen only for bright accents. For example, Midnight's accent #F2B33D gives
            // (0.299*242 + 0.587*179 + 0.114*61)/255 ≈ 0.72, so its shapes get dark text. Ember's
            // #B7472A gives about 0.40, so its shapes get white text.
            get { return Luma(Accent) > 0.62 ? Color.FromRgb(0x20, 0x20, 0x20) : Colors.White; }
        }

        /// <summary>
        /// Weighted brightness scaled to 0..1, with green counting most and blue least.
        /// </summary>
        public static double Luma(Color c) { return (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255.0; }

        /// <summary>
        /// The order matters: the first entry is the fallback in Get, and its name matches
        /// Presentation's default ThemeName.
        /// </summary>
        public static readonly List<DesignTheme> All = new List<DesignTheme> {
            new DesignTheme("Dratazo", "#FBFAF6", "#17150F", "#3A362C", "#C25E3A", "#2F5F8F",
                            "Palatino Linotype", "Segoe UI", Decor.None, false),
            new DesignTheme("Ember",   "#FFFFFF", "#B7472A", "#3B3B3B", "#B7472A", "#F2A541",
                            "Segoe UI Light", "Segoe UI", Decor.LeftBand, false),
            new DesignTheme("Midnight","#16213A", "#FFFFFF", "#C9D3E6", "#F2B33D", "#4F7CAC",
                            "Georgia", "Segoe UI", Decor.BottomBar, false),
            new DesignTheme("Slate",   "#2D3035", "#F5F5F5", "#BFC5CC", "#3FB6A8", "#E26D5A",
                            "Segoe UI Semibold", "Segoe UI", Decor.TopBand, false),
            new DesignTheme("Meadow",  "#F3F7EF", "#2F5D3A", "#3E4A3F", "#6BAA4F", "#C9D86B",
                            "Trebuchet MS", "Trebuchet MS", Decor.Corner, true),
            new DesignTheme("Blush",   "#FFF4F1", "#7A2E3B", "#5A4A4D", "#E07A8B", "#F3C1A8",
                            "Palatino Linotype", "Segoe UI", Decor.Frame, false),
            new DesignTheme("Ocean",   "#0F4C75", "#FFFFFF", "#D6E9F5", "#3FC1C9", "#BBE1FA",
                            "Segoe UI Light", "Segoe UI", Decor.Corner, false),
            new DesignTheme("Mono",    "#FAFAFA", "#111111", "#555555", "#111111", "#9A9A9A",
                            "Cambria", "Calibri", Decor.Frame, true),
        };

        /// <summary>
        /// The match ignores case. A null or unknown name returns the first theme instead of
        /// failing, so Design never yields null.
        /// </summary>
        public static DesignTheme Get(string name) {
            foreach (DesignTheme t in All)
                if (string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)) return t;
            return All[0];
        }
    }

    public static class Layouts {
        /// <summary>
        /// These strings must match the case labels in Placeholders exactly. "Blank" has no case
        /// and therefore yields no placeholders.
        /// </summary>
        public static readonly string[] Names = {
            "Title Slide", "Title and Content", "Section Header",
            "Two Content", "Title Only", "Blank"
        };

        /// <summary>
        /// Placeholders start with empty Text, so the canvas shows their Hint. Only body slots get
        /// bullets.
        /// </summary>
        static SlideElement Ph(string role, double x, double y, double w, double h, double size,
                               TextAlignment align, VAlign v, DesignTheme t) {
            SlideElement e = new SlideElement {
                Kind = ElementKind.Text, Role = role, X = x, Y = y, W = w, H = h,
                Size = size, Align = align, VAlign = v,
            };
            StyleForRole(e, t);
            e.Bullets = role == "body";
            return e;
        }

        /// <summary>Title, subtitle and body use the type the theme was designed for. Anything
        /// else is untouched: a colour or face the person chose themselves is never overwritten.</summary>
        public static void StyleForRole(SlideElement e, DesignTheme t) {
            // Subtitle and body are styled the same way. Only a title's Bold is set from the
            // theme, and size and alignment are never touched here.
            if (e.Role == "title") { e.Font = t.TitleFont; e.TextColor = t.Title; e.Bold = t.TitleBold; }
            else if (e.Role == "subtitle") { e.Font = t.BodyFont; e.TextColor = t.Body; }
            else if (e.Role == "body") { e.Font = t.BodyFont; e.TextColor = t.Body; }
        }

        /// <summary>
        /// Each call builds new element objects, so ChangeLayout can write text into them without
        /// touching another slide. In Two Content, the two 404-wide bodies start at 66 and 490, so
        /// the right one ends at 894, the same right edge as the 828-wide title.
        /// </summary>
        static List<SlideElement> Placeholders(string layout, DesignTheme t) {
            List<SlideElement> r = new List<SlideElement>();
            switch (layout) {
                case "Title Slide":
                    r.Add(Ph("title", 90, 130, 780, 170, 54, TextAlignment.Center, VAlign.Bottom, t));
                    r.Add(Ph("subtitle", 150, 312, 660, 100, 24, TextAlignment.Center, VAlign.Top, t));
                    break;
                case "Title and Content":
                    r.Add(Ph("title", 66, 30, 828, 98, 40, TextAlignment.Left, VAlign.Middle, t));
                    r.Add(Ph("body", 66, 140, 828, 350, 24, TextAlignment.Left, VAlign.Top, t));
                    break;
                case "Section Header":
                    r.Add(Ph("title", 66, 150, 828, 160, 50, TextAlignment.Left, VAlign.Bottom, t));
                    r.Add(Ph("subtitle", 66, 318, 828, 80, 22, TextAlignment.Left, VAlign.Top, t));
                    break;
                case "Two Content":
                    r.Add(Ph("title", 66, 30, 828, 98, 40, TextAlignment.Left, VAlign.Middle, t));
                    r.Add(Ph("body", 66, 140, 404, 350, 22, TextAlignment.Left, VAlign.Top, t));
                    r.Add(Ph("body", 490, 140, 404, 350, 22, TextAlignment.Left, VAlign.Top, t));
                    break;
                case "Title Only":
                    r.Add(Ph("title", 66, 30, 828, 98, 40, TextAlignment.Left, VAlign.Middle, t));
                    break;
            }
            return r;
        }

        /// <summary>A fresh slide with the layout's empty placeholders on the theme's background.</summary>
        public static Slide Create(string layout, DesignTheme t) {
            // The background comes from the theme at creation; later theme changes replace it
            // through ApplyTheme.
            Slide s = new Slide { Layout = layout, Background = t.Background };
            s.Elements.AddRange(Placeholders(layout, t));
            return s;
        }

        /// <summary>Titles go into the new title slots, subtitle and body text into the other slots
        /// in order. Text that finds no slot is kept as free text, so no one's words are lost.</summary>
        public static void ChangeLayout(Slide s, string layout, DesignTheme t) {
            // Elements are sorted by Role into buckets. Anything without one of the three roles,
            // such as pictures, shapes and free text, goes to other unchanged.
            List<SlideElement> titles = new List<SlideElement>(), subs = new List<SlideElement>();
            List<SlideElement> bodies = new List<SlideElement>(), other = new List<SlideElement>();
            foreach (SlideElement e in s.Elements) {
                if (e.Role == "title") titles.Add(e);
                else if (e.Role == "subtitle") subs.Add(e);
                else if (e.Role == "body") bodies.Add(e);
                else other.Add(e);
            }
            // Subtitles are queued ahead of bodies, so subtitle text takes the first non-title
            // slot. For example, Title Slide to Two Content puts the title in the title slot, the
            // subtitle text in the left body, and leaves the right body empty.
            List<SlideElement> textHolders = new List<SlideElement>();
            textHolders.AddRange(subs);
            textHolders.AddRange(bodies);
            List<SlideElement> ph = Placeholders(layout, t);
            int ti = 0, bi = 0;
            List<SlideElement> placed = new List<SlideElement>();
            // Only the Text moves across. The new placeholder keeps its own theme styling,
            // position and size, and the old element object is dropped.
            foreach (SlideElement e in ph) {
                if (e.Role == "title") {
                    if (ti < titles.Count) { e.Text = titles[ti++].Text; }
                } else if (bi < textHolders.Count) {
                    e.Text = textHolders[bi++].Text;
                }
                placed.Add(e);
            }
            // Anything that did not fit in a placeholder is kept as independent text on top.
            while (ti < titles.Count) {
                SlideElement e = titles[ti++];
                if (e.Text.Length > 0) { e.Role = ""; other.Add(e); }
            }
            while (bi < textHolders.Count) {
                SlideElement e = textHolders[bi++];
                if (e.Text.Length > 0) { e.Role = ""; other.Add(e); }
            }
            // Placeholders come first in the new list, followed by free elements and leftovers.
            placed.AddRange(other);
            s.Elements = placed;
            s.Layout = layout;
        }

        // ===== factories for the toolbar =====

        public static SlideElement NewTextBox(DesignTheme t, Rect r) {
            return new SlideElement {
                Kind = ElementKind.Text, X = r.X, Y = r.Y, W = r.Width, H = r.Height,
                Font = t.BodyFont, Size = 18, TextColor = t.Body,
            };
        }

        /// <summary>
        /// A line gets no fill and a thicker accent stroke. Every other shape is filled with the
        /// accent and outlined, and its text uses ShapeText so it stays readable on the fill.
        /// </summary>
        public static SlideElement NewShape(ShapeKind k, DesignTheme t, Rect r) {
            SlideElement e = new SlideElement {
                Kind = ElementKind.Shape, Shape = k, X = r.X, Y = r.Y, W = r.Width, H = r.Height,
                Font = t.BodyFont, Size = 18, TextColor = t.ShapeText,
                Align = TextAlignment.Center, VAlign = VAlign.Middle,
            };
            if (k == ShapeKind.Line) {
                e.Fill = null; e.Line = t.Accent; e.LineWidth = 2.25;
            } else {
                e.Fill = t.Accent; e.Line = t.ShapeOutline; e.LineWidth = 1;
            }
            return e;
        }

        /// <summary>
        /// Zero or negative pixel sizes are clamped to 1 to avoid dividing by zero. For example, a
        /// 1920x1080 image gives min(640/1920, 400/1080) = 0.333, so it becomes 640x360. A 200x100
        /// image keeps scale 1 and stays 200x100. The result is then centred on the slide.
        /// </summary>
        public static SlideElement NewPicture(byte[] data, double pixelW, double pixelH) {
            SlideElement e = new SlideElement { Kind = ElementKind.Picture, Image = data };
            double w = Math.Max(1, pixelW), h = Math.Max(1, pixelH);
            // Fit inside the visible part of the slide, preserving proportions, never up-scaled.
            double scale = Math.Min(1.0, Math.Min(640.0 / w, 400.0 / h));
            e.W = w * scale; e.H = h * scale;
            e.X = (SlideRender.SlideW - e.W) / 2; e.Y = (SlideRender.SlideH - e.H) / 2;
            e.Line = null;
            return e;
        }

        /// <summary>Repaint a deck from one theme to another. An element's colour is only replaced
        /// if it still equals the same role in the old theme; one somebody has deliberately picked
        /// is never second-guessed. The same rule applies to type.</summary>
        public static void ApplyTheme(Presentation p, DesignTheme nt) {
            // The old theme must be read here, before ThemeName is reassigned at the end;
            // otherwise every comparison would be made against the new theme.
            DesignTheme ot = p.Design;
            foreach (Slide s in p.Slides) {
                // Every slide's background is replaced, whatever it was before.
                s.Background = nt.Background;
                foreach (SlideElement e in s.Elements) {
                    // Placeholders are restyled without any comparison. Free elements fall through
                    // to the match-by-equality rules below.
                    if (e.Role.Length > 0) { StyleForRole(e, nt); continue; }
                    // The body font is checked first, so in a theme whose title and body fonts are
                    // equal, a matching element maps to the new body font.
                    if (e.Font == ot.BodyFont) e.Font = nt.BodyFont;
                    else if (e.Font == ot.TitleFont) e.Font = nt.TitleFont;
                    if (e.Kind == ElementKind.Shape) {
                        if (Same(e.Fill, ot.Accent)) e.Fill = nt.Accent;
                        else if (Same(e.Fill, ot.Accent2)) e.Fill = nt.Accent2;
                        if (Same(e.Line, ot.ShapeOutline)) e.Line = nt.ShapeOutline;
                        else if (Same(e.Line, ot.Accent)) e.Line = nt.Accent;
                        if (e.TextColor == ot.ShapeText) e.TextColor = nt.ShapeText;
                    } else {
                        // The order decides ties. In Mono, Title and Accent are both #111111, so
                        // text in that colour maps to the new theme's Title colour.
                        if (e.TextColor == ot.Body) e.TextColor = nt.Body;
                        else if (e.TextColor == ot.Title) e.TextColor = nt.Title;
                        else if (e.TextColor == ot.Accent) e.TextColor = nt.Accent;
                    }
                }
            }
            p.ThemeName = nt.Name;
        }
        /// <summary>
        /// A null colour never matches, so an element with no fill or no border stays without one.
        /// </summary>
        static bool Same(Color? a, Color b) { return a != null && a.Value == b; }
    }

    /// <summary>The presentation file. XML, with pictures stored as base64 so the whole deck
    /// is one file with nothing beside it to lose.</summary>
    public static class ShowFile {
        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator, so files read the same on any
        /// locale.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Up to three decimals with trailing zeros dropped: 12.5 is written "12.5", 24.0 is
        /// written "24", and 1/3 is written "0.333".
        /// </summary>
        static string D(double v) { return v.ToString("0.###", Inv); }
        /// <summary>
        /// A missing or unparseable number gives the caller's default rather than throwing.
        /// </summary>
        static double PD(XAttribute a, double def) { double v; return a != null && double.TryParse(a.Value, NumberStyles.Float, Inv, out v) ? v : def; }
        /// <summary>
        /// Only the exact strings "1" or "true" count as true; anything else, including "True",
        /// reads as false.
        /// </summary>
        static bool PB(XAttribute a) { return a != null && (a.Value == "1" || a.Value == "true"); }
        static string S(XAttribute a, string def) { return a == null ? def : a.Value; }
        static string C(Color? c) { return c == null ? "none" : Theme.Hex(c.Value); }
        /// <summary>
        /// "none" means no colour even where the default is non-null, and any exception from
        /// parsing falls back to the default.
        /// </summary>
        static Color? PC(XAttribute a, Color? def) {
            if (a == null) return def;
            if (a.Value == "none") return null;
            try { return Theme.C(a.Value); } catch { return def; }
        }
        /// <summary>
        /// Enum names are matched ignoring case; a missing or unrecognised value gives the default.
        /// </summary>
        static T PE<T>(XAttribute a, T def) where T : struct {
            T v; return a != null && Enum.TryParse(a.Value, true, out v) ? v : def;
        }

        /// <summary>
        /// Enums are written by name. Role, FlipV, text and image are written only when they differ
        /// from the defaults that ElementFromXml supplies when they are absent.
        /// </summary>
        public static XElement ElementToXml(SlideElement e) {
            XElement x = new XElement("element",
                new XAttribute("kind", e.Kind), new XAttribute("shape", e.Shape),
                new XAttribute("x", D(e.X)), new XAttribute("y", D(e.Y)),
                new XAttribute("w", D(e.W)), new XAttribute("h", D(e.H)),
                new XAttribute("fill", C(e.Fill)), new XAttribute("line", C(e.Line)),
                new XAttribute("lineWidth", D(e.LineWidth)),
                new XAttribute("font", e.Font), new XAttribute("size", D(e.Size)),
                new XAttribute("bold", e.Bold ? "1" : "0"),
                new XAttribute("italic", e.Italic ? "1" : "0"), new XAttribute("underline", e.Underline ? "1" : "0"),
                new XAttribute("color", Theme.Hex(e.TextColor)),
                new XAttribute("align", e.Align), new XAttribute("valign", e.VAlign),
                new XAttribute("bullets", e.Bullets ? "1" : "0"));
            if (e.Role.Length > 0) x.Add(new XAttribute("role", e.Role));
            if (e.FlipV) x.Add(new XAttribute("flipV", "1"));
            // Text goes in a child element rather than an attribute, so line breaks in it are kept
            // as written.
            if (e.Text.Length > 0) x.Add(new XElement("text", e.Text));
            if (e.Image != null) x.Add(new XElement("image", Convert.ToBase64String(e.Image)));
            return x;
        }

        /// <summary>
        /// Missing attributes take defaults. W and H default to 100 and 50 rather than the field
        /// defaults of zero, so an element without a size is still visible.
        /// </summary>
        public static SlideElement ElementFromXml(XElement x) {
            SlideElement e = new SlideElement();
            e.Kind = PE(x.Attribute("kind"), ElementKind.Text);
            e.Shape = PE(x.Attribute("shape"), ShapeKind.Rectangle);
            e.Role = S(x.Attribute("role"), "");
            e.X = PD(x.Attribute("x"), 0); e.Y = PD(x.Attribute("y"), 0);
            e.W = PD(x.Attribute("w"), 100); e.H = PD(x.Attribute("h"), 50);
            e.Fill = PC(x.Attribute("fill"), null); e.Line = PC(x.Attribute("line"), null);
            e.LineWidth = PD(x.Attribute("lineWidth"), 1.5);
            e.FlipV = PB(x.Attribute("flipV"));
            e.Font = S(x.Attribute("font"), "Segoe UI");
            // The size is clamped to at least 1, so a zero or negative size in the file cannot
            // produce an invisible font.
            e.Size = Math.Max(1, PD(x.Attribute("size"), 18));
            e.Bold = PB(x.Attribute("bold")); e.Italic = PB(x.Attribute("italic")); e.Underline = PB(x.Attribute("underline"));
            // A stored "none" parses to null here and becomes black, since text colour cannot be
            // absent.
            e.TextColor = PC(x.Attribute("color"), Colors.Black) ?? Colors.Black;
            e.Align = PE(x.Attribute("align"), TextAlignment.Left);
            e.VAlign = PE(x.Attribute("valign"), VAlign.Top);
            e.Bullets = PB(x.Attribute("bullets"));
            XElement t = x.Element("text");
            // Windows line endings are turned into "\n", so text edited outside the program
            // compares and renders the same as text typed inside it.
            e.Text = t != null ? t.Value.Replace("\r\n", "\n") : "";
            XElement im = x.Element("image");
            if (im != null) {
                // A picture whose base64 is damaged keeps the element but with no image data,
                // rather than failing the whole load.
                try { e.Image = Convert.FromBase64String(im.Value.Trim()); } catch { e.Image = null; }
            }
            return e;
        }

        /// <summary>
        /// The width and height attributes are fixed values and are not read back by FromXml.
        /// </summary>
        public static XDocument ToXml(Presentation p) {
            XElement root = new XElement("presentation",
                new XAttribute("app", "Dratazo Present"), new XAttribute("version", "1"),
                new XAttribute("theme", p.ThemeName),
                new XAttribute("width", "960"), new XAttribute("height", "540"));
            foreach (Slide s in p.Slides) {
                XElement sx = new XElement("slide",
                    new XAttribute("layout", s.Layout),
                    new XAttribute("background", Theme.Hex(s.Background)),
                    new XAttribute("transition", s.Transition));
                if (s.Notes.Length > 0) sx.Add(new XElement("notes", s.Notes));
                foreach (SlideElement e in s.Elements) sx.Add(ElementToXml(e));
                root.Add(sx);
            }
            return new XDocument(new XDeclaration("1.0", "utf-8", null), root);
        }

        public static Presentation FromXml(XDocument d) {
            XElement root = d.Root;
            if (root == null || root.Name.LocalName != "presentation")
                throw new InvalidDataException("This is not a Dratazo Present file.");
            // The theme name is passed through Get, so an unknown name becomes the first theme's
            // name and a differently cased name takes the list's spelling.
            Presentation p = new Presentation { ThemeName = DesignTheme.Get(S(root.Attribute("theme"), "Dratazo")).Name };
            foreach (XElement sx in root.Elements("slide")) {
                Slide s = new Slide {
                    Layout = S(sx.Attribute("layout"), "Blank"),
                    Background = PC(sx.Attribute("background"), Colors.White) ?? Colors.White,
                    Transition = PE(sx.Attribute("transition"), TransitionKind.None),
                };
                XElement notes = sx.Element("notes");
                s.Notes = notes != null ? notes.Value.Replace("\r\n", "\n") : "";
                foreach (XElement ex in sx.Elements("element")) s.Elements.Add(ElementFromXml(ex));
                p.Slides.Add(s);
            }
            // A file with no slides still yields one Title Slide, so callers can assume the deck
            // is never empty.
            if (p.Slides.Count == 0) p.Slides.Add(Layouts.Create("Title Slide", p.Design));
            return p;
        }

        /// <summary>Save via a side file and a rename, so a crash while writing does not leave
        /// a truncated deck at the target path.</summary>
        public static void Save(Presentation p, string path) {
            // The side file sits next to the target, so the final move stays in the same
            // directory. XDocument.Save overwrites any side file left from an earlier attempt.
            string tmp = path + ".saving";
            ToXml(p).Save(tmp);
            // File.Move fails when the destination exists, so the old deck is deleted first.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        public static Presentation Load(string path) {
            // DTDs are prohibited and no resolver is set, so a file with a DTD raises an error
            // instead of being expanded.
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            // PreserveWhitespace keeps leading and trailing spaces and line breaks in text and
            // notes exactly as saved.
            using (XmlReader r = XmlReader.Create(path, settings))
                return FromXml(XDocument.Load(r, LoadOptions.PreserveWhitespace));
        }
    }
}
