/*
 * Builds the starter documents offered by name: Create picks one of five hand-coded layouts, or
 * falls back to a blank A4 page. Each builder sets page size, margins, columns, swatches and
 * paragraph styles on a new LayDoc. It then places boxes, ovals, rules, pictures and text frames
 * through the nested Bld helper, which takes millimetres and converts them. Text comes in as a
 * small markup that Parse turns into paragraphs of styled runs, and long stories are poured into
 * the first empty frame of a chain and carried on by Thread. Paragraphs record only a style name,
 * so a builder may define or restyle a style after text naming it is placed; the book chapter also
 * lays itself out to drop trailing pages its text never reaches.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace Dratazo.Layout
{
    // A handful of layouts that look finished the moment they open. Each one is built
    // in code - a template is a program, not a filled-in form.
    public static class Templates
    {
        /// <summary>
        /// Every coordinate and size in the builders is written in millimetres and goes through
        /// Units.ToPx with the "mm" unit before it reaches the document. Bld.R applies it to each
        /// of the four rectangle values.
        /// </summary>
        static double Mm(double v) { return Units.ToPx(v, "mm"); }

        /// <summary>
        /// Matches the exact display string, so these cases must stay in step with Names. Any other
        /// string, including null (a C# switch on a null string goes to default), yields a single
        /// non-facing 210 x 297 mm page.
        /// </summary>
        public static LayDoc Create(string name)
        {
            switch (name)
            {
                case "Poster":          return Poster();
                case "Tri-fold flyer":  return Trifold();
                case "Magazine":        return Magazine();
                case "Business card":   return Card();
                case "Book chapter":    return Book();
                default:                return Blank(Mm(210), Mm(297), 1, false);
            }
        }

        /// <summary>
        /// Passes straight to LayDoc.Create; w and h are already in document units, which is why
        /// Create wraps them in Mm before calling here.
        /// </summary>
        public static LayDoc Blank(double w, double h, int pages, bool facing)
        {
            return LayDoc.Create(w, h, pages, facing);
        }

        // Turns a small paragraph script into styled text.
        //   "Heading::Hello|world\nBody::**Bold** __italic__ ^^colour^^"
        // A missing style name means Body.  "|" inside text becomes a line break.
        public static List<Para> Parse(string markup)
        {
            // One Para is produced per '\n'-separated line, in input order, so the result always
            // has at least one entry, even for an empty string.
            var list = new List<Para>();
            foreach (var line in markup.Split('\n'))
            {
                var rest = line;
                var styleName = "Body";
                int at = rest.IndexOf("::");
                // A style prefix counts only when "::" sits at index 1 to 23. A line starting with
                // "::", or whose first "::" is further in, keeps all its text as Body. For
                // "Heading::Hello", at is 7, so the style is Heading and the text is "Hello".
                if (at > 0 && at < 24) { styleName = rest.Substring(0, at); rest = rest.Substring(at + 2); }
                var p = new Para { Style = styleName };
                // runStyle holds the open markers in the order they were opened. It is rebuilt for
                // each line, so an unclosed marker ends at the line break instead of carrying into
                // the next paragraph.
                var runStyle = new List<string>();
                string cur = null;
                int i = 0;
                var sb = new System.Text.StringBuilder();
                // flush emits the buffered characters as one Run with the current combined style
                // and empties the buffer. It skips an empty buffer, so back-to-back markers such
                // as "**__" never create empty runs.
                Action flush = () => { if (sb.Length > 0) { p.Runs.Add(new Run(sb.ToString(), cur)); sb.Length = 0; } };
                while (i < rest.Length)
                {
                    // Two characters are examined at once. At the last character, two is empty, so
                    // a lone trailing '*' or '_' stays as plain text.
                    string two = i + 1 < rest.Length ? rest.Substring(i, 2) : "";
                    string tag = two == "**" ? "Bold" : two == "__" ? "Italic" : two == "^^" ? "Accent" : null;
                    if (tag != null)
                    {
                        flush();
                        // Markers toggle: the first "**" opens Bold and the next closes it.
                        // Tracing "a **b __c** d__" gives the runs "a " (null), "b " (Bold), "c"
                        // (Bold|Italic) and " d" (Italic).
                        if (runStyle.Contains(tag)) runStyle.Remove(tag); else runStyle.Add(tag);
                        // The run style is the open markers joined by '|' in opening order. So
                        // "__**x**__" gives "Italic|Bold" and "**__x__**" gives "Bold|Italic";
                        // with nothing open it is null.
                        cur = runStyle.Count == 0 ? null : string.Join("|", runStyle.ToArray());
                        i += 2; continue;
                    }
                    // '|' becomes U+2028, the Unicode line separator. The line breaks inside the
                    // paragraph without starting a new Para, which is how the titles get two lines
                    // in one paragraph.
                    sb.Append(rest[i] == '|' ? '\u2028' : rest[i]); i++;
                }
                // Text after the last marker is still buffered when the loop ends, so this final
                // flush is required.
                flush();
                // A blank line, or one made only of markers, still yields a Para with a single
                // empty Run. Every input line therefore maps to exactly one paragraph with at
                // least one run.
                if (p.Runs.Count == 0) p.Runs.Add(new Run("", null));
                list.Add(p);
            }
            return list;
        }

        // ------------------------------------------------------------- styles used

        static ParaStyle Style(LayDoc d, string name, string font, double size, double leading, string color, TextAlignment align)
        {
            // The named style is looked up first, and its font, size, leading, colour and
            // alignment are then overwritten.
            var ps = d.PStyle(name);
            // When PStyle hands back a style whose Name differs, a fresh style is appended. When
            // the names match, that style is changed in place, keeping settings this helper does
            // not touch, such as SpaceAfter or Bold.
            if (ps.Name != name) { ps = new ParaStyle { Name = name }; d.ParaStyles.Add(ps); }
            ps.Font = font; ps.Size = size; ps.Leading = leading; ps.Color = color; ps.Align = align;
            return ps;
        }

        // ------------------------------------------------------------- poster

        static LayDoc Poster()
        {
            // The frames that follow fit this 297 x 420 mm page: x 18 with width 261 runs to 279,
            // leaving 18 mm on each side to match the margins set below.
            var d = LayDoc.Create(Mm(297), Mm(420), 1, false);        // A3
            d.Title = "Night market poster";
            d.MTop = d.MBottom = d.MInside = d.MOutside = Mm(18);
            d.Columns = 6; d.Gutter = Mm(5);
            d.Swatches.Add(new Swatch("Lantern", "#F6C564", false));
            d.Swatches.Add(new Swatch("Night", "#17213A", false));

            var title = Style(d, "Poster title", "Palatino Linotype", 96, 0.92, "sw:Paper", TextAlignment.Left);
            title.SpaceAfter = 6;
            var date = Style(d, "Poster date", "Segoe UI", 20, 1.2, "sw:Lantern", TextAlignment.Left);
            date.Bold = true; date.Caps = true;
            var body = Style(d, "Poster body", "Georgia", 13, 1.45, "sw:Paper", TextAlignment.Left);
            body.SpaceAfter = 6;
            var band = Style(d, "Poster band", "Segoe UI", 15, 1.3, "sw:Ink", TextAlignment.Center);
            band.Bold = true;
            var badge = Style(d, "Badge", "Palatino Linotype", 22, 1.0, "sw:Ink", TextAlignment.Center); badge.Italic = true;

            // The builder puts every item on the document's first layer. Clearing MasterId
            // detaches this page from any master, since the poster is drawn entirely by hand.
            var b = new Bld(d);
            var p = d.Pages[0];
            p.MasterId = null;
            // Starting at -3 and measuring 303 x 426 (297 + 6 by 420 + 6), the background runs 3
            // mm past every edge of the page.
            b.Box(p, -3, -3, 303, 426, "sw:Night");
            // The hero picture shares the background's -3 origin and ends at y 247, covering the
            // top part of the sheet.
            var hero = b.Pic(p, -3, -3, 303, 250, "night", 7); hero.Name = "Hero picture";
            // corner badge
            var circle = b.Oval(p, 222, 202, 56, 56, "sw:Lantern"); circle.Name = "Badge";
            // The 48 x 30 frame at (226, 216) is centred on (250, 231), within a millimetre of the
            // circle's centre (222 + 28, 202 + 28) = (250, 230). Middle alignment keeps both lines
            // on the badge, which straddles the hero's bottom edge at 247.
            var num = b.Text(p, 226, 216, 48, 30, "Badge::No. 04|of the season"); num.VAlign = VAlign.Middle;
            b.Text(p, 18, 258, 261, 70, "Poster title::Night Market|by the Sea").Name = "Title";
            b.Text(p, 18, 326, 261, 12, "Poster date::Fridays in June  ·  Old Harbour Quay  ·  18:00 until late");
            var about = b.Text(p, 18, 342, 261, 40,
                "Poster body::Forty stalls under strings of lights: grilled fish straight off the boats, " +
                "orange-blossom pastries, hand-thrown bowls and secondhand books. Bring a basket, bring a " +
                "friend, stay for the music.\nPoster body::The quay is closed to cars from five o'clock. " +
                "Buses 3 and 11 stop at the fish market gate.");
            // Columns and Gutter are set on the frame after it is made. The two body paragraphs
            // flow across two columns separated by 8 mm inside the 261 mm frame.
            about.Columns = 2; about.Gutter = Mm(8);
            // The band runs from y 388 to 423, past the 420 mm page bottom. The text frame from
            // 395 to 413 sits inside it and is middle-aligned below.
            b.Box(p, -3, 388, 303, 35, "sw:Terracotta");
            var bottomBar = b.Text(p, 18, 395, 261, 18,
                "Poster band::Free entry   ·   Street food   ·   Live music   ·   dratazo.example/market");
            bottomBar.VAlign = VAlign.Middle;

            // Touch is called once every edit is in place, just before the document is returned,
            // as in each of the builders.
            d.Touch();
            return d;
        }

        // ------------------------------------------------------------- tri-fold

        static LayDoc Trifold()
        {
            // Letter landscape is 279.4 x 215.9 mm. Page 0 is the outside of the folded sheet and
            // page 1 the inside.
            var d = LayDoc.Create(Mm(279.4), Mm(215.9), 2, false);    // letter landscape
            d.Title = "Makers club flyer";
            d.MTop = d.MBottom = d.MInside = d.MOutside = Mm(10);
            d.Columns = 3; d.Gutter = Mm(20);
            d.Swatches.Add(new Swatch("Circuit", "#3D7A55", false));
            d.Swatches.Add(new Swatch("Slate", "#2B3A44", false));
            Style(d, "Heading", "Palatino Linotype", 30, 1.02, "sw:Ink", TextAlignment.Left);
            // Body is not created here: the existing style from PStyle is adjusted in place,
            // keeping its font and colour.
            var body = d.PStyle("Body"); body.Size = 9.5; body.Leading = 1.45; body.Align = TextAlignment.Left;
            Style(d, "Cover title", "Palatino Linotype", 34, 0.98, "sw:Paper", TextAlignment.Left);
            var cs = Style(d, "Cover sub", "Segoe UI", 11, 1.35, "sw:Paper", TextAlignment.Left); cs.SpaceBefore = 6;

            var b = new Bld(d);
            var front = d.Pages[0];       // outside of the sheet
            var back  = d.Pages[1];       // inside of the sheet
            front.MasterId = null; back.MasterId = null;

            // Panel geometry: three panels of width pw with 20 mm gutters.
            double pw = (279.4 - 20 - 2 * 20) / 3.0;
            // With pw = (279.4 - 20 - 40) / 3 ≈ 73.13, the panels start at 10, ≈ 103.13 and ≈
            // 196.27. The right panel ends at ≈ 269.4, which is 10 mm from the sheet edge and
            // matches the margins.
            double left = 10, mid = 10 + pw + 20, right = 10 + 2 * (pw + 20);

            // OUTSIDE - left panel
            b.Text(front, left, 12, pw, 190, "Subhead::Who it's for\n" +
                "Heading::Curious hands, any level\n" +
                "Body::Students aged 11 to 16 who like taking things apart, and those who have never held a " +
                "soldering iron. You don't need to bring anything except questions.\n" +
                "Subhead::A typical Saturday\n" +
                "Body::**09:30**  Tea, toast and a quick demo\n" +
                "Body::**10:00**  Build sessions in small teams\n" +
                "Body::**12:00**  Show and tell, then lunch\n" +
                "Body::**13:00**  Open bench: finish, fix, tinker\n" +
                "Subhead::What it costs\n" +
                "Body::Nothing. Materials are covered by the parents' association and a few kind local " +
                "businesses. Spaces are limited to twenty-four per term, so sign up early.");
            // OUTSIDE - middle panel
            b.Pic(front, mid, 12, pw, 92, "map", 5).Name = "Map";
            b.Text(front, mid, 108, pw, 90,
                "Subhead::Find us\n" +
                "Body::Computer Room B, first floor\n" +
                "Body::Lycée Ibn Khaldoun, Avenue des Écoles\n" +
                "Body::Saturdays in term time, 09:30–14:00\n" +
                "Subhead::Get in touch\n" +
                "Body::makers@dratazo.example\n" +
                "Body::Ask for Mr Habbad at the IT desk\n" +
                "Caption::Parents are welcome to stay for show and tell at noon.");
            // OUTSIDE - front cover (right)
            b.Box(front, right - 10, -3, pw + 23, 221.9, "sw:Slate");
            // The slate box and this picture both start at right - 10, the middle of the 20 mm
            // gutter. A width of pw + 23 carries them to ≈ 282.4, 3 mm past the right edge, and
            // the box's 221.9 height is 215.9 plus 3 mm top and bottom.
            var coverPic = b.Pic(front, right - 10, -3, pw + 23, 115, "workshop", 3); coverPic.Name = "Cover picture";
            // The '|' in the title breaks "Saturday" and "Makers Club" onto two lines of one Cover
            // title paragraph, followed by the subtitle paragraph.
            b.Text(front, right, 120, pw, 58,
                "Cover title::Saturday|Makers Club\nCover sub::Robots, radios and other useful mischief. Free for students aged 11–16.");
            var when = b.Box(front, right, 186, 40, 11, "sw:Saffron");
            // A corner of 5.5 mm is half the 11 mm height, so the ends of the sign-up box are
            // fully rounded. The caption frame on the next line shares the exact same rectangle.
            when.Corner = Mm(5.5);
            var whenT = b.Text(front, right, 186, 40, 11, "Caption::**Sign up this week**");
            whenT.VAlign = VAlign.Middle;
            // Para stores only a style name, so this recolours the Caption style that every
            // Caption paragraph in the document names, including those placed above.
            d.PStyle("Caption").Color = "sw:Ink";

            // INSIDE - three panels, one story threaded through them
            b.Pic(back, left, 10, pw, 58, "workshop", 11);
            // The three inside frames start empty; only the first receives text further down.
            // Creation order (left, right picture, middle, right) does not matter: the Thread call
            // alone fixes the reading order.
            var findText = b.Text(back, left, 72, pw, 132, "");
            b.Pic(back, right, 10, pw, 58, "hills", 21);
            // The middle frame is full height, from 10 to 204 mm, so the pull quote placed at y
            // 100 to 125 lies inside its area.
            var hereText = b.Text(back, mid, 10, pw, 194, "");
            var join = b.Text(back, right, 72, pw, 92, "");
            // The rounded saffron box fills the right panel from 170 to 204, below the join frame,
            // which stops at 164. The label frame on it is inset 5 mm on each side (pw - 10 wide).
            var joinBoxFill = b.Box(back, right, 170, pw, 34, "sw:Saffron");
            joinBoxFill.Corner = Mm(3);
            var joinT = b.Text(back, right + 5, 170, pw - 10, 34,
                "Subhead::How to join\nBody::Fill in the slip at the IT desk or write to **makers@dratazo.example** with your name and class.");
            joinT.VAlign = VAlign.Middle;
            var quote = b.Text(back, mid, 100, pw, 25,
                "Pull quote::“My daughter came home and fixed the kitchen radio. We hadn't heard it in two years.”");
            // The quote frame overlaps the threaded middle column, and these are its wrap
            // settings: bounding-box shape with a 3 mm offset.
            quote.Wrap = WrapMode.BoundingBox; quote.WrapOffset = Mm(3);

            // The story belongs to the first frame of the chain. It is cleared and refilled after
            // all three frames exist, so the long text can run on through the thread.
            var story = d.GetStory(findText.StoryId);
            story.Paras.Clear();
            story.Paras.AddRange(Parse(
                "Heading::Learn by building\n" +
                "Body::Every term starts with a project that sounds slightly too ambitious. Last spring it was a " +
                "weather station for the school roof; in autumn, a pair of robots that could play a very slow " +
                "game of football.\n" +
                "Body::Nobody arrives knowing how to do it. That's the point. Students work in teams of three, " +
                "with one rule: if you're stuck for more than ten minutes, ask the person next to you before " +
                "you ask a teacher.\n" +
                "Subhead::Real tools, safely\n" +
                "Body::We use the same kit you'd find in a small workshop: breadboards, microcontrollers, a 3D " +
                "printer, hand tools and two soldering stations with extraction fans. Everything is introduced " +
                "step by step, and safety glasses are not optional.\n" +
                "Body::Students keep a build log, a simple notebook where they sketch ideas, record what failed " +
                "and stick in the odd photograph. By the end of the year it reads like a diary of small victories.\n" +
                "Subhead::Writing code that does something\n" +
                "Body::Programming is taught through the projects, never as a separate lesson. A loop makes " +
                "more sense when it is blinking a light; a variable means more when it is counting goals.\n" +
                "Body::Beginners start with blocks on the screen, then move to text when they're ready. Some " +
                "never do, and that's fine too.\n" +
                "Subhead::Room for everyone\n" +
                "Body::Half of our places are kept for students who have never been to a club like this before. " +
                "Teams are mixed by age, so the older ones learn to explain and the younger ones learn that " +
                "nobody, not even a sixteen-year-old, gets it right first time.\n" +
                "Subhead::Who runs it\n" +
                "Body::The club is run by two teachers and a rota of older students who once sat at the same " +
                "benches. They are not there to give answers. Their favourite phrase is “what happens if you " +
                "try it?”, which is both encouraging and, by lunchtime, slightly maddening.\n" +
                "Body::Former members now study engineering, design and medicine. One runs a phone repair " +
                "stall in the medina and comes back each June to judge the final projects with great seriousness.\n" +
                "Subhead::Showing the work\n" +
                "Body::At the end of each term we hold an open bench afternoon for families. Projects are " +
                "demonstrated, broken, repaired on the spot and occasionally applauded. Tea is served. The robots usually lose."));
            // Thread links findText to hereText and hereText to join, so the story reads left
            // panel, middle panel, right panel.
            b.Thread(findText, hereText, join);

            d.Touch();
            return d;
        }

        // ------------------------------------------------------------- card

        static LayDoc Card()
        {
            // Each side of the card gets its own 85 x 55 mm page: page 0 is the front and page 1
            // the back.
            var d = LayDoc.Create(Mm(85), Mm(55), 2, false);           // single pages, one per side
            d.Title = "Business card";
            // With a 2 mm bleed, the backgrounds below start at -2 and measure 89 x 59 (85 + 4 by
            // 55 + 4), filling the bleed area exactly.
            d.Bleed = Mm(2);
            d.MTop = d.MBottom = d.MInside = d.MOutside = Mm(5);
            d.Columns = 1;
            d.Swatches.Add(new Swatch("Glaze", "#2F6F73", false));
            Style(d, "Card name", "Palatino Linotype", 13, 1.1, "sw:Ink", TextAlignment.Left);
            var role = Style(d, "Card role", "Segoe UI", 6.5, 1.3, "sw:Terracotta", TextAlignment.Left);
            role.Caps = true; role.Bold = true; role.SpaceAfter = 5;
            Style(d, "Card info", "Segoe UI", 6.5, 1.45, "sw:Ink", TextAlignment.Left);
            Style(d, "Card logo", "Palatino Linotype", 16, 1.05, "sw:Paper", TextAlignment.Center);
            var tag = Style(d, "Card tagline", "Segoe UI", 5.5, 1.3, "sw:Saffron", TextAlignment.Center);
            tag.Caps = true; tag.SpaceBefore = 3;

            var b = new Bld(d);
            var front = d.Pages[0];
            var back = d.Pages[1];
            front.MasterId = null; back.MasterId = null;

            // FRONT
            b.Box(front, -2, -2, 89, 59, "sw:Paper");
            // The terracotta strip shares the -2 origin and is 9 mm wide, so 7 mm of it lies
            // inside the card. The text frames start at x 14, clear of it.
            b.Box(front, -2, -2, 9, 59, "sw:Terracotta");
            b.Text(front, 14, 7, 66, 22, "Card name::Salma Idrissi\nCard role::Studio lead · Ceramics");
            // A zero-height Rule is a horizontal line, here 20 mm long at y 29. It sits between
            // the name frame (7 to 29) and the info frame, which starts at 32.
            b.Rule(front, 14, 29, 20, 0, "sw:Terracotta", 1.0);
            b.Text(front, 14, 32, 66, 18,
                "Card info::+212 5 00 00 00 00\nCard info::salma@ateliernord.example\nCard info::12 Rue des Potiers, Fès");

            // BACK
            b.Box(back, -2, -2, 89, 59, "sw:Ink");
            // Passing null as fill and then setting Stroke gives an outline ring. Oval always
            // clears Stroke, so the stroke has to be set afterwards.
            var ring = b.Oval(back, 35.5, 9, 14, 14, null); ring.Stroke = "sw:Saffron"; ring.StrokeWidth = 1.2;
            // The dot is concentric with the ring. The ring's centre is (35.5 + 7, 9 + 7) = (42.5,
            // 16) and the dot's is (39.5 + 3, 13 + 3) = (42.5, 16), and 42.5 is also half the 85
            // mm card width.
            b.Oval(back, 39.5, 13, 6, 6, "sw:Terracotta");
            // The frame from x 8 to 77 is centred on 42.5 as well, so the centred logo lines sit
            // directly under the ring. Top alignment starts them at y 26, just below the ring's
            // bottom at 23.
            var logo = b.Text(back, 8, 26, 69, 22, "Card logo::Atelier Nord\nCard tagline::Ceramics  ·  Tableware  ·  Workshops");
            logo.VAlign = VAlign.Top;

            d.Touch();
            return d;
        }

        // ------------------------------------------------------------- magazine

        static LayDoc Magazine()
        {
            // Eight facing A4 pages: index 0 is the front cover and index 7 the back cover.
            var d = LayDoc.Create(Mm(210), Mm(297), 8, true);          // A4, 8 pages, facing
            d.Title = "Harbour & Hill, issue 12";
            d.MTop = Mm(18); d.MBottom = Mm(22); d.MInside = Mm(18); d.MOutside = Mm(15);
            d.Columns = 3; d.Gutter = Mm(5);
            d.Swatches.Add(new Swatch("Sea", "#2C5872", false));
            d.Swatches.Add(new Swatch("Sand", "#E9DCC3", false));
            Style(d, "Masthead", "Palatino Linotype", 66, 0.95, "sw:Paper", TextAlignment.Center);
            var cover = Style(d, "Cover line", "Palatino Linotype", 22, 1.05, "sw:Paper", TextAlignment.Left);
            cover.SpaceBefore = 8;
            Style(d, "Cover small", "Segoe UI", 9, 1.35, "sw:Paper", TextAlignment.Left);
            Style(d, "Folio", "Segoe UI", 7, 1.2, "sw:Stone", TextAlignment.Left);
            Style(d, "Folio right", "Segoe UI", 7, 1.2, "sw:Stone", TextAlignment.Right);
            var standfirst = Style(d, "Standfirst", "Palatino Linotype", 13, 1.3, "sw:Ink", TextAlignment.Left);
            standfirst.SpaceAfter = 6;
            var contents = Style(d, "Contents", "Palatino Linotype", 12, 1.3, "sw:Ink", TextAlignment.Left);
            contents.SpaceAfter = 9;
            var feature = Style(d, "Feature title", "Palatino Linotype", 54, 0.95, "sw:Ink", TextAlignment.Left);
            feature.SpaceAfter = 8;
            // Heading is an existing style changed in place; only its size moves to 28.
            var head = d.PStyle("Heading"); head.Size = 28;
            // Body is cloned into "Body first" before Body gets its indent of 10, so the clone
            // keeps Body's earlier indent. Swapping these two lines would indent first paragraphs
            // too.
            var body = d.PStyle("Body").Clone(); body.Name = "Body first"; d.ParaStyles.Add(body);
            d.PStyle("Body").Indent = 10;

            // The first master that LayDoc.Create made is renamed and receives the folios. A
            // second, empty master "B" is added after it for the covers.
            var mFolio = d.Masters[0]; mFolio.Name = "Folio";
            var b = new Bld(d);
            // Folio masters: number on each outside edge
            b.Rule(mFolio.Left, 15, 280, 177, 0, "sw:Stone", 0.5);
            // The left folio frame starts at the 15 mm outer edge and is left-aligned. The right
            // one ends at 75 + 120 = 195, the outer edge of a right page, and uses the
            // right-aligned style.
            b.Text(mFolio.Left, 15, 282, 120, 6, "Folio::**{#}**    Harbour & Hill  ·  Issue 12  ·  Spring");
            b.Rule(mFolio.Right, 18, 280, 177, 0, "sw:Stone", 0.5);
            b.Text(mFolio.Right, 75, 282, 120, 6, "Folio right::Stories from the coast and the hills above it    **{#}**");
            var mBlank = d.AddMaster("B", "No folio");

            var pCover = d.Pages[0];
            var pContents = d.Pages[1];
            var pNotes = d.Pages[2];
            var pFeatA = d.Pages[3];
            var pFeatB = d.Pages[4];
            var pFeatC = d.Pages[5];
            var pRecipe = d.Pages[6];
            var pBack = d.Pages[7];
            // The cover and back cover take the empty master, so no folio rule or line shows over
            // their full-page artwork.
            pCover.MasterId = mBlank.Id;
            pBack.MasterId = mBlank.Id;

            // COVER
            var coverPic = b.Pic(pCover, -3, -3, 210 + 6, 297 + 6, "coast", 1); coverPic.Name = "Cover picture";
            b.Text(pCover, 12, 14, 186, 30, "Masthead::Harbour & Hill").Name = "Masthead";
            b.Text(pCover, 12, 42, 186, 7,
                "Cover small::ISSUE 12  ·  SPRING  ·  STORIES FROM THE COAST AND THE HILLS ABOVE IT").Name = "Dateline";
            d.PStyle("Cover small").Align = TextAlignment.Left;
            var coverLines = b.Text(pCover, 15, 196, 110, 80,
                "Cover line::The quay at six\nCover small::A morning with the crews who feed the town\n" +
                "Cover line::Bread of the old medina\nCover small::Four ovens, one street, a hundred years\n" +
                "Cover line::Sardines, one good way\nCover small::Plus: the ridge road by bicycle, and letters from readers");
            coverLines.Name = "Cover lines";
            var barcode = b.Box(pCover, 168, 262, 27, 18, "sw:White"); barcode.Name = "Barcode panel";
            // Fourteen bars step 1.6 mm from x 170.5. Every third bar (k = 0, 3, 6, 9, 12) is 0.9
            // mm wide and the rest 0.5. The last ends at 170.5 + 13 × 1.6 + 0.5 = 191.8, inside
            // the 168 to 195 panel.
            for (int k = 0; k < 14; k++) b.Box(pCover, 170.5 + k * 1.6, 264, k % 3 == 0 ? 0.9 : 0.5, 11, "sw:Ink");
            b.Text(pCover, 169, 275.5, 25, 4, "Folio::25 MAD");

            // CONTENTS
            b.Text(pContents, 15, 18, 115, 22, "Feature title::Inside");
            // "^^**04**^^" nests Accent and Bold, so the page number becomes one run styled
            // "Accent|Bold". The '|' then breaks the line before the italic subtitle within the
            // same paragraph.
            b.Text(pContents, 15, 44, 115, 140,
                "Contents::^^**04**^^   The quay at six|__A morning with the crews who feed the town__\n" +
                "Contents::^^**03**^^   Notebook|__Small news from the coast road__\n" +
                "Contents::^^**07**^^   Sardines, one good way|__The only recipe you need this spring__\n" +
                "Contents::^^**08**^^   Subscribe|__Four issues, delivered to the door__");
            var contentsPic = b.Pic(pContents, 15, 186, 115, 70, "hills", 4); contentsPic.Name = "Contents picture";
            b.Text(pContents, 15, 258, 115, 10,
                "Caption::The ridge road above Tamri, an hour before sunset.");
            // The sand panel covers x 136 to 195 and y 18 to 268. The editor's frame inside it is
            // inset 5 mm on the left, 6 on top and 5 on the right (141 + 49 = 190).
            b.Box(pContents, 136, 18, 59, 250, "sw:Sand");
            b.Text(pContents, 141, 24, 49, 240,
                "Subhead::From the editor\nHeading::A town that gets up early\n" +
                "Body first::This issue started with an alarm clock. Our photographer wanted the light on the water " +
                "before the first boats came in, which meant leaving the office at a quarter to five and standing on " +
                "the sea wall with a flask of coffee that went cold far too quickly.\n" +
                "Body::What we found there was not the postcard. It was noisy and wet and extremely well organised, " +
                "and it changed how we think about the town we write about.\n" +
                "Body::Elsewhere: a street of bakers who share one wood store, a recipe that asks for almost nothing, " +
                "and a cyclist who has ridden the ridge road every Sunday for eleven years.\n" +
                "Body::As always, write to us. The best letters make it into print; the rest make it onto the fridge.\n" +
                "Caption::— Nadia Berrada, editor");

            // NOTEBOOK
            b.Text(pNotes, 18, 18, 177, 20, "Feature title::Notebook");
            b.Rule(pNotes, 18, 40, 177, 0, "sw:Ink", 1.0);
            string[] noteTitles = { "A new slipway", "Library on wheels", "The kite weekend" };
            string[] notePics = { "coast", "market", "hills" };
            string[] noteBody = {
                "Work on the north slipway finishes this month, two years late and, the harbour office insists, " +
                "exactly on budget. The old ramp will become a seating step for the Friday market.",
                "The mobile library now stops at the three hill villages every second Tuesday. Its driver reports that " +
                "cookbooks go first, then thrillers, then anything with a map in it.",
                "Forty kites, one beach and a forecast that nobody believed. The wind arrived at noon, as promised, " +
                "and the sky above the point was full until the light went." };
            // Three columns share the 177 mm measure with 5 mm gaps, each (177 - 10) / 3 ≈ 55.67
            // wide. Each picture gets its own seed: 30, 31, 32.
            for (int i = 0; i < 3; i++)
            {
                // x steps by 55.67 + 5 = 60.67, giving 18, 78.67 and 139.34, so the last column
                // ends at ≈ 195, the right margin.
                double x = 18 + i * 60.67;
                b.Pic(pNotes, x, 46, 55.67, 48, notePics[i], 30 + i);
                b.Text(pNotes, x, 98, 55.67, 72, "Subhead::" + noteTitles[i] + "\nBody first::" + noteBody[i]);
            }
            // Letters block
            b.Box(pNotes, 18, 176, 177, 96, "sw:Sea");
            // The letters frame is inset 6 mm on every side of the sea box: x 24 to 189 and y 182
            // to 266, within 18 to 195 and 176 to 272.
            var letters = b.Text(pNotes, 24, 182, 165, 84,
                "Subhead::Letters\n" +
                "Cover line::“Your piece on the coast road made me pack a bag the same evening.”\n" +
                "Cover small::— Driss, Agadir\n" +
                "Cover line::“Please, more about the bread.”\n" +
                "Cover small::— Imane and her grandmother, Essaouira");
            letters.Columns = 2; letters.Gutter = Mm(8);
            // Subhead is recoloured after it has been used here and on the contents page. Every
            // paragraph naming Subhead refers to this one style.
            d.PStyle("Subhead").Color = "sw:Terracotta";

            // FEATURE A - opening spread
            var featPic = b.Pic(pFeatA, -3, -3, 213, 150, "coast", 9); featPic.Name = "Feature picture";
            var featHead = b.Text(pFeatA, 15, 152, 177, 46,
                "Feature title::The quay at six\n" +
                "Standfirst::Before the town is awake, the harbour has already done a day's work. We spent a morning with " +
                "the crews, the buyers and the man who brings the ice.");
            featHead.Name = "Feature head";
            b.Text(pFeatA, 15, 198, 177, 6, "Caption::Words by Yasmine Alaoui  ·  Pictures by Karim Benali");
            // featBody heads the feature's chain. It starts empty, receives storyA further down
            // and is threaded into storyCont on the next page, then sideText on the closing page.
            var featBody = b.Text(pFeatA, 15, 207, 177, 70, "");
            featBody.Columns = 3; featBody.Gutter = Mm(5);           // deliberately overflows: continues on page B

            // FEATURE A continued - picture on top (wrapping), text continues
            var wrapPic = b.Pic(pFeatB, 18, 18, 177, 118, "market", 12);
            // The picture sits over the top of storyCont, which spans the whole text area from y
            // 18 to 276. It carries bounding-box wrap with a 4 mm offset, and the caption below it
            // carries 3 mm.
            wrapPic.Wrap = WrapMode.BoundingBox; wrapPic.WrapOffset = Mm(4); wrapPic.Name = "Market picture";
            var wrapCap = b.Text(pFeatB, 18, 137.5, 177, 6,
                "Caption::By nine the buyers have gone and the quay belongs to the market.");
            wrapCap.Wrap = WrapMode.BoundingBox; wrapCap.WrapOffset = Mm(3);
            // The rest of the story, three full columns under the picture
            var storyCont = b.Text(pFeatB, 18, 18, 177, 258, "");
            // The continued story gets the same three 5 mm-gutter columns as the opening frame, so
            // the column widths match across the spread.
            storyCont.Columns = 3; storyCont.Gutter = Mm(5);
            // At x 78.67 with width 55.67, the pull quote lines up exactly with the middle of
            // storyCont's three columns.
            var pull = b.Text(pFeatB, 78.67, 192, 55.67, 30,
                "Pull quote::“Nobody here calls it a tradition. It's just how the week works.”");
            pull.Wrap = WrapMode.BoundingBox; pull.WrapOffset = Mm(3); pull.Name = "Pull quote";

            // FEATURE A - closing page with a sidebar
            var sideText = b.Text(pFeatC, 15, 18, 55.67, 100, "");
            // The sidebar box spans x 75.67 to 192 and y 18 to 118. It sits beside the one-column
            // sideText frame (15 to 70.67), which is where the feature's closing lines land.
            b.Box(pFeatC, 75.67, 18, 116.33, 100, "sw:Sand").Name = "Sidebar";
            var sideBody = b.Text(pFeatC, 81.67, 24, 104.33, 88,
                "Subhead::If you go\n" +
                "Body first::**When** The quay is busiest between five and eight in the morning, every day except Friday. " +
                "Come before six for the boats, after seven for the market.\n" +
                "Body first::**Where** Enter by the fish market gate on the harbour road. The sea wall above the slipway " +
                "gives the best view without getting in anybody's way.\n" +
                "Body first::**Manners** Ask before you photograph a crew, never stand on a net, and if a forklift is " +
                "reversing, it has right of way. Always.\n" +
                "Body first::**Breakfast** The café by the ice store opens at half past five. Order the bread with olive " +
                "oil and the mint tea, and let the morning happen.");
            sideBody.Columns = 2; sideBody.Gutter = Mm(6);
            var closePic = b.Pic(pFeatC, 15, 126, 177, 132, "hills", 15); closePic.Name = "Closing picture";
            b.Text(pFeatC, 15, 260, 140, 8, "Caption::Above the harbour, the road climbs into the argan hills.");

            // As in the flyer, the feature text is attached to the first frame of the chain and
            // filled only after all three frames exist.
            var storyA = d.GetStory(featBody.StoryId);
            storyA.Paras.Clear();
            storyA.Paras.AddRange(Parse(
                "Body first::^^**I**^^t is still dark when the first engines cough on the far side of the harbour. " +
                "By the time the call to prayer drifts down from the old town, three boats are already tied up and a line " +
                "of plastic crates is growing along the quay like a wall someone forgot to finish.\n" +
                "Body::Hassan has worked this stretch of stone for thirty-one years. He does not own a boat and has " +
                "never sold a fish; his job is to know where everything is. Which crew is late. Which buyer owes money. " +
                "Which crate belongs to the restaurant that always complains.\n" +
                "Body::“People think it is chaos,” he says, watching a forklift reverse between two parked vans with " +
                "perhaps a hand's width to spare. “It is the most organised place in the town. Everybody knows their minute.”\n" +
                "Subhead::The ice truck\n" +
                "Body::The ice arrives at twenty past five, never earlier, never much later. The driver backs down the " +
                "slipway without looking, a manoeuvre he has repeated so often that the quay has a pale stripe where " +
                "his tyres stop.\n" +
                "Body::He shovels for eleven minutes. Then he leaves, and the morning properly begins.\n" +
                "Body::On the boats, the crews sort the catch by size and kind with a speed that is difficult to follow. " +
                "Sardines go one way, mackerel another; the odd surprise, a small octopus or a fish nobody can name, is " +
                "set aside for whoever is hungriest.\n" +
                "Subhead::Buyers and sellers\n" +
                "Body::The auction is not really an auction. There is no hammer and no podium, only a man with a notebook " +
                "and a voice that carries across the water. Prices are agreed in a language of nods, raised fingers and " +
                "long, theatrical sighs.\n" +
                "Body::Fatima buys for four restaurants and a hotel. She arrives with a list and leaves with something " +
                "else entirely. “The list is what I hope for,” she says. “The boats decide what we eat.”\n" +
                "Body::By seven the first vans pull away towards the market, the hotels and the towns along the coast road. " +
                "The smaller buyers arrive later, on foot, with baskets, and the crews make room for them without being asked.\n" +
                "Subhead::Mending\n" +
                "Body::Not everyone goes home when the selling stops. Along the back wall, older men sit on upturned " +
                "crates and mend nets, three colours of twine looped over their knees, talking about football and weather " +
                "and the price of diesel.\n" +
                "Body::Most of them have stopped going to sea. They come anyway, because the quay is where the news is, " +
                "and because a net mended by someone who has spent fifty years pulling on them simply lasts longer.\n" +
                "Body::Somewhere a radio is still playing last night's match. Nobody admits to owning it.\n" +
                "Subhead::After nine\n" +
                "Body::By the middle of the morning the stone has been hosed down and the gulls have given up. The cats " +
                "take over. The boats bob, empty and clean, their numbers freshly painted for the season.\n" +
                "Subhead::The young ones\n" +
                "Body::There are fewer young crews than there were, and everyone has an opinion about why. The work is " +
                "hard, the hours are worse and the sea does not care how many followers you have. And yet each season a " +
                "few new faces appear on the boats, usually somebody's nephew, sometimes somebody's daughter.\n" +
                "Body::Salma is twenty-two and has been going out with her uncle's boat since she finished school. She " +
                "keeps the accounts on her phone and the tide tables in her head. “The old men laughed for a month,” she " +
                "says. “Now they ask me to check their invoices.”\n" +
                "Body::She would like a bigger boat one day, and a cold store of her own, and perhaps a small restaurant " +
                "at the end of the quay where the fish goes from the crate to the grill in the time it takes to cross the " +
                "road. Nobody laughs at that plan either.\n" +
                "Body::It will all happen again tomorrow, a little earlier in summer and a little later in winter, for as " +
                "long as there are fish in the bay and people in the town who want them."));
            // The thread order is opening page, continuation page, closing page; this order
            // decides where the overflow goes.
            b.Thread(featBody, storyCont, sideText);

            // RECIPE
            b.Text(pRecipe, 18, 18, 177, 36,
                "Subhead::Kitchen\nFeature title::Sardines, simply");
            var recImg = b.Pic(pRecipe, 18, 58, 177, 110, "food", 8); recImg.Name = "Recipe picture";
            // The ingredients take one grid column (55.67 mm). The method frame at 78.67 spans the
            // other two, ending at 78.67 + 116.33 = 195.
            b.Text(pRecipe, 18, 174, 55.67, 98,
                "Subhead::You will need\nBody first::12 fresh sardines, cleaned\nBody first::2 lemons\n" +
                "Body first::A bunch of flat-leaf parsley\nBody first::3 cloves of garlic\nBody first::1 teaspoon cumin\n" +
                "Body first::1 teaspoon sweet paprika\nBody first::Olive oil, salt, good bread");
            var method = b.Text(pRecipe, 78.67, 174, 116.33, 98,
                "Subhead::Method\n" +
                "Body first::^^**1**^^  Chop the parsley and garlic together until fine. Stir in the spices, the juice " +
                "of one lemon, a pinch of salt and enough oil to make a loose paste.\n" +
                "Body first::^^**2**^^  Rub the paste into the fish, inside and out. Leave them for twenty minutes while " +
                "the grill gets properly hot.\n" +
                "Body first::^^**3**^^  Grill for two or three minutes a side, until the skin blisters and lifts. Resist " +
                "the urge to move them.\n" +
                "Body first::^^**4**^^  Serve at once with the second lemon, the bread and whoever happens to be around. " +
                "Eat with your fingers.");
            method.Columns = 2; method.Gutter = Mm(5);

            // BACK COVER
            b.Box(pBack, -3, -3, 216, 303, "sw:Sea");
            // The saffron oval covers x 120 to 190 and y 40 to 110, centred at (155, 75). The
            // price frame (125 to 185, 52 to 98) has the same centre.
            b.Oval(pBack, 120, 40, 70, 70, "sw:Saffron");
            // Parse puts all of this markup into one Masthead paragraph: '|' becomes a line break
            // and "Cover small::" stays as literal text. The two lines after the next one replace
            // these paragraphs.
            var backPrice = b.Text(pBack, 125, 52, 60, 46, "Masthead::4|Cover small::issues a year, delivered");
            d.PStyle("Masthead").Align = TextAlignment.Center; backPrice.VAlign = VAlign.Middle;
            Style(d, "Price small", "Segoe UI", 9, 1.3, "sw:Ink", TextAlignment.Center);
            // The story is emptied and refilled with Price big and Price small paragraphs. Price
            // big is defined only two lines later, which Parse allows because it records style
            // names without looking them up.
            d.GetStory(backPrice.StoryId).Paras.Clear();
            d.GetStory(backPrice.StoryId).Paras.AddRange(Parse("Price big::4\nPrice small::issues a year|delivered to your door"));
            Style(d, "Price big", "Palatino Linotype", 60, 0.9, "sw:Ink", TextAlignment.Center);
            b.Text(pBack, 15, 130, 160, 80,
                "Masthead::Subscribe\nStandfirst::Get Harbour & Hill at home four times a year, before it reaches the " +
                "shops. Each issue is printed on recycled paper by a family press in Casablanca.");
            // This recolours Standfirst for every paragraph that names it. The back-page
            // standfirst is moved to Back text just below.
            d.PStyle("Standfirst").Color = "sw:Ink";
            b.Text(pBack, 15, 230, 160, 30,
                "Cover line::dratazo.example/harbour\nCover small::Or ask at any of our stockists along the coast road.");
            b.Text(pBack, 15, 270, 120, 6, "Cover small::Harbour & Hill is an independent magazine. Printed in Morocco.");
            Style(d, "Back title", "Palatino Linotype", 56, 0.95, "sw:Paper", TextAlignment.Left);
            var backText = Style(d, "Back text", "Palatino Linotype", 14, 1.35, "sw:Paper", TextAlignment.Left); backText.SpaceBefore = 6;
            // Only the back page's items are visited. Masthead paragraphs there become Back title
            // and Standfirst ones become Back text, while the cover masthead and the feature
            // standfirst keep their styles. Items for which GetStory returns null are skipped.
            foreach (var it in pBack.Items) { var t = d.GetStory(it.StoryId); if (t == null) continue; foreach (var pp in t.Paras) { if (pp.Style == "Masthead") pp.Style = "Back title"; else if (pp.Style == "Standfirst") pp.Style = "Back text"; } }

            d.Touch();
            return d;
        }

        // ------------------------------------------------------------- book chapter

        static LayDoc Book()
        {
            // Six A5 facing pages: page 0 is the chapter opener and the rest carry the running
            // text.
            var d = LayDoc.Create(Mm(148), Mm(210), 6, true);          // A5, three sheets
            d.Title = "The Salt Road, chapter three";
            d.MTop = Mm(20); d.MBottom = Mm(22); d.MInside = Mm(20); d.MOutside = Mm(15);
            d.Columns = 1; d.Bleed = Mm(3);
            // The shared Body style is reset for book setting: justified, no space after, an
            // indent of 12. Body first is cloned afterwards, so it inherits all of this except the
            // indent, which it sets to zero.
            var body = d.PStyle("Body"); body.Font = "Georgia"; body.Size = 10; body.Leading = 1.5; body.SpaceAfter = 0; body.Indent = 12; body.Align = TextAlignment.Justify;
            var first = body.Clone(); first.Name = "Body first"; first.Indent = 0; d.ParaStyles.Add(first);
            var chNum = Style(d, "Chapter number", "Segoe UI", 8, 1.3, "sw:Terracotta", TextAlignment.Center);
            chNum.Caps = true; chNum.Bold = true; chNum.SpaceAfter = 6;
            var chT = Style(d, "Chapter title", "Palatino Linotype", 24, 1.1, "sw:Ink", TextAlignment.Center);
            var ha = Style(d, "Running head", "Palatino Linotype", 7.5, 1.2, "sw:Stone", TextAlignment.Center); ha.Italic = true;
            var folio = Style(d, "Folio", "Palatino Linotype", 8, 1.2, "sw:Ink", TextAlignment.Left);
            var folioR = Style(d, "Folio right", "Palatino Linotype", 8, 1.2, "sw:Ink", TextAlignment.Right);
            var folioC = Style(d, "Folio centre", "Palatino Linotype", 8, 1.2, "sw:Ink", TextAlignment.Center);
            var scene = Style(d, "Scene break", "Palatino Linotype", 10, 1.5, "sw:Stone", TextAlignment.Center);
            scene.SpaceBefore = 6; scene.SpaceAfter = 6;

            // Master 0 carries running heads and folios. Master "B" ("Opener") has only centred
            // folios and is assigned to page 0 alone.
            var mRun = d.Masters[0]; mRun.Name = "Running heads";
            var b = new Bld(d);
            b.Text(mRun.Left, 15, 11, 113, 5, "Running head::The Salt Road");
            b.Text(mRun.Left, 15, 193, 30, 5, "Folio::{#}");
            b.Text(mRun.Right, 20, 11, 113, 5, "Running head::Chapter Three  ·  The Lighthouse Keeper's Ledger");
            // The right-page folio ends at 103 + 30 = 133, which is 15 mm from the 148 mm edge,
            // matching the left page's folio on its outer 15 mm margin.
            b.Text(mRun.Right, 103, 193, 30, 5, "Folio right::{#}");
            var mOpen = d.AddMaster("B", "Opener");
            // The opener folios are 30 mm wide from x 59, centred on 74, half of 148, so one frame
            // position serves both sides.
            b.Text(mOpen.Right, 59, 193, 30, 5, "Folio centre::{#}");
            b.Text(mOpen.Left, 59, 193, 30, 5, "Folio centre::{#}");
            d.Pages[0].MasterId = mOpen.Id;

            var opener = d.Pages[0];
            b.Text(opener, 20, 40, 113, 30, "Chapter number::Chapter Three\nChapter title::The Lighthouse|Keeper's Ledger");
            // The 20 mm rule centres on 66.5 + 10 = 76.5, which is the middle of the 20 to 133
            // title frame above it rather than of the page.
            b.Rule(opener, 66.5, 74, 20, 0, "sw:Terracotta", 0.8);

            var entries = new List<Item>();
            entries.Add(b.Text(opener, 20, 84, 113, 104, ""));
            // Entry i always lives on page i. The trimming loop at the end depends on this when it
            // removes entries[k] together with Pages[k].
            for (int i = 1; i < d.Pages.Count; i++)
            {
                var odd = d.IsRightPage(i);
                // Right pages have the 20 mm inside margin on their left and left pages the 15 mm
                // outside margin, so x alternates between 20 and 15. The width stays 113 = 148 -
                // 35.
                entries.Add(b.Text(d.Pages[i], odd ? 20 : 15, 20, 113, 168, ""));
            }
            // The whole chapter goes into the opener frame's story and runs on through the other
            // frames once they are threaded.
            var story = d.GetStory(entries[0].StoryId);
            story.Paras.Clear();
            story.Paras.AddRange(Parse(
                "Body first::^^**T**^^he ledger was where her grandmother had said it would be, which surprised Leila " +
                "more than it should have. Behind the third stair from the top, under a board that lifted if you knew " +
                "where to press, wrapped in a flour sack and then, for reasons nobody would ever explain, in a page " +
                "of a Spanish newspaper from 1961.\n" +
                "Body::She sat on the stair with it on her knees and listened to the lighthouse. It made a great many " +
                "sounds for a building that was supposed to be empty: the slow tick of the cooling lamp housing, the " +
                "wind finding the gap under the door, the sea working away at the rocks below as if it had an appointment.\n" +
                "Body::The cover was green cloth gone grey at the corners. Someone had written a single word on it in " +
                "pencil, and then, years later by the look of it, gone over the word in ink. __Weather__.\n" +
                "Body::It was not about the weather. Or not only. The first page listed the wind direction and the " +
                "state of the sea for the morning of the fourth of March, in a tidy, upright hand, and underneath, in " +
                "the same hand but smaller, as though the writer were embarrassed: __Bread from the village. Hamid's " +
                "boat late again. A letter, but not the one I wanted__.\n" +
                "Body::Leila turned the pages slowly. The entries went on for years. Wind, sea, visibility; and then a " +
                "line or two of something else, a life squeezed into the margins of an official record. A storm that took " +
                "the roof off the oil store. A dog that arrived one winter and stayed. A wedding in the village that the " +
                "keeper watched through the telescope because he could not leave the light.\n" +
                "Scene break::*  *  *\n" +
                "Body first::Her grandmother had been eleven when her own father took the post. She had grown up on " +
                "this rock, gone to school in the village by boat when the sea allowed it and not at all when it didn't, " +
                "and had left at nineteen to marry a teacher from Rabat and never, as far as Leila knew, come back.\n" +
                "Body::“The ledger is the only thing I want,” she had said, a week before the end, in the bright hospital " +
                "room with the window that didn't open. “The house can go. The furniture can go. But somebody should read " +
                "what he wrote.”\n" +
                "Body::So here Leila was, with a borrowed key and a train ticket home for Sunday evening, reading.\n" +
                "Body::The keeper had been a careful man. He crossed nothing out. When he made a mistake he drew a single neat line through it and wrote the correction above, so that the error and its repair sat together on the page like an old married couple. He measured rain in millimetres and fog in the number of minutes he could not see the buoy at the harbour mouth.\n" +
                "Body::And he had noticed things. A particular gull that came back each spring with a damaged foot. The year the sardines arrived three weeks early and the whole village ate nothing else for a month. The night his daughter, Leila's grandmother, climbed to the gallery without permission and he found her there at two in the morning, wrapped in his coat, counting ships.\n" +
                "Body::__She counted nine__, he had written. __I counted seven. We agreed to disagree. She has her mother's eyes and my stubbornness, God help the man who marries her__.\n" +
                "Body::Leila laughed out loud on the stair, and the lighthouse, surprised, said nothing at all.\n" +
                "Scene break::*  *  *\n" +
                "Body first::Near the back of the ledger the handwriting changed. It grew larger and less certain, the lines drifting downwards across the page as though the paper itself were tilting. The weather entries became shorter. Then, for several weeks, they stopped altogether, and the only entries were in a different hand: rounder, younger, pressing hard.\n" +
                "Body::__Wind north-west, strong. Sea rough. Papa in bed. I lit the lamp myself at six and it did not go out__.\n" +
                "Body::Leila read the line three times. Then she closed the ledger, very gently, and went up the last three " +
                "stairs to the lamp room, where the great lens stood dusty and blind in the afternoon light, and she looked " +
                "out across the water towards the village for a long time, counting boats."));
            var threadFrames = entries.ToArray();
            // All six frames are linked in page order, opener first.
            b.Thread(threadFrames);
            d.Touch();

            // Drop trailing frames the story never reaches, with their pages; the first two always stay
            var ly = new DocLayout(d);
            var sl = ly.Of(story);
            // Walks back from the last frame and stops at the first one holding any line, removing
            // each empty frame with its page. If the text ends on page 3, frames 5 and 4 go and
            // six pages become four. Removing from the end keeps entries[k] matched to Pages[k] at
            // every step.
            for (int k = entries.Count - 1; k > 1; k--) { if (sl.RangeOf(entries[k]).Lines > 0) break; d.RemoveItem(entries[k]); d.Pages.RemoveAt(k); d.Touch(); }
            return d;
        }

        /// <summary>
        /// Names holds the exact strings Create switches on. Blurbs runs parallel to it, index for
        /// index, so the two arrays must keep the same order and length.
        /// </summary>
        public static readonly string[] Names = { "Poster", "Tri-fold flyer", "Magazine", "Business card", "Book chapter" };
        public static readonly string[] Blurbs = { "A3 event poster", "Letter, 3 panels, 2 sides", "A4, 8 pages, facing", "85 x 55 mm, front + back", "A5 chapter, facing pages" };

        // ------------------------------------------------------------- builder (all sizes in mm)

        class Bld
        {
            public LayDoc D;
            /// <summary>
            /// The Id of the document's first layer, read once in the constructor; every item the
            /// builder creates is placed on that layer.
            /// </summary>
            public string Layer;

            public Bld(LayDoc d)
            {
                D = d;
                Layer = d.Layers[0].Id;
            }

            /// <summary>
            /// Converts a millimetre rectangle into document units value by value, so every builder
            /// method takes mm.
            /// </summary>
            static Rect R(double x, double y, double w, double h) { return new Rect(Mm(x), Mm(y), Mm(w), Mm(h)); }

            /// <summary>
            /// Makes a filled rectangle with its stroke cleared and appends it to the page's Items
            /// after anything added earlier.
            /// </summary>
            public Item Box(Page p, double x, double y, double w, double h, string fill)
            {
                var it = D.NewItem(ItemKind.Rect, R(x, y, w, h), Layer);
                it.Fill = fill; it.Stroke = null;
                p.Items.Add(it);
                return it;
            }

            public Item Oval(Page p, double x, double y, double w, double h, string fill)
            {
                var it = D.NewItem(ItemKind.Ellipse, R(x, y, w, h), Layer);
                it.Fill = fill; it.Stroke = null;
                p.Items.Add(it);
                return it;
            }

            /// <summary>
            /// Makes a line item over the rectangle; callers pass h = 0 for horizontal rules. No
            /// fill is set, and weight is passed to StrokeWidth without Mm conversion, unlike
            /// position and size.
            /// </summary>
            public Item Rule(Page p, double x, double y, double w, double h, string color, double weight)
            {
                var it = D.NewItem(ItemKind.Line, R(x, y, w, h), Layer);
                it.Stroke = color; it.StrokeWidth = weight;
                p.Items.Add(it);
                return it;
            }

            /// <summary>
            /// NewItem gives the text item a story, which is emptied and filled by Parse. An empty
            /// markup string therefore leaves one Body paragraph with a single empty run, ready to
            /// receive a threaded story.
            /// </summary>
            public Item Text(Page p, double x, double y, double w, double h, string markup)
            {
                var it = D.NewItem(ItemKind.Text, R(x, y, w, h), Layer);
                var story = D.GetStory(it.StoryId);
                story.Paras.Clear();
                story.Paras.AddRange(Parse(markup));
                p.Items.Add(it);
                return it;
            }

            public Item Pic(Page p, double x, double y, double w, double h, string kind, int seed)
            {
                var it = D.NewItem(ItemKind.Image, R(x, y, w, h), Layer);
                // Pixel size follows the frame: width at 190 pixels per inch (w / 25.4 × 190),
                // clamped to 200–2200. Height keeps the frame's aspect with a floor of 120 and no
                // cap. The flyer's ≈ 73.13 x 92 mm map gives 547 x 688 px, and a 10 mm-wide frame
                // is raised to 200 px.
                int pxW = (int)Math.Min(2200, Math.Max(200, w / 25.4 * 190));
                int pxH = (int)Math.Max(120, pxW * h / w);
                // The generated image is added to the document with a ".jpg" extension and a null
                // third argument, and the item refers to it by Id. Fill is the fit mode for every
                // picture built here.
                var img = D.AddImage(Art.Make(kind, seed, pxW, pxH), ".jpg", null);
                it.ImageId = img.Id;
                it.Fit = FitMode.Fill;
                p.Items.Add(it);
                return it;
            }

            public void Thread(params Item[] frames)
            {
                // Links each frame to the next in argument order, so n frames make n - 1 links.
                // With fewer than two frames, nothing is linked.
                for (int i = 1; i < frames.Length; i++) Ops.Link(D, frames[i - 1], frames[i]);
            }
        }
    }
}
