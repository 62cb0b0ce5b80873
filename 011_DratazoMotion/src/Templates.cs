/*
 * Builds ready-made starter projects for four named templates. Create maps a display name to a
 * builder method, and unknown names get a blank project. Each builder creates a Composition and
 * adds layers through small helpers that set static property values, add snapped keyframes, add
 * strokes and add effects. Presets.Apply layers canned animations on top. Helpers append layers to
 * the end of Composition.Layers in creation order. Some builders then remove and re-add a layer to
 * move it to the end or the start of that list, which changes how it stacks against the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.IO;
using System.Xml.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Media.Effects;

namespace Dratazo.Motion {
    public static class Templates {
        /// <summary>
        /// Names and Blurbs are parallel arrays matched by index. Create's switch compares against
        /// these exact strings, so renaming an entry here without renaming its case makes that
        /// template produce a blank project.
        /// </summary>
        public static readonly string[] Names = { "Lower third", "Logo reveal", "Kinetic type", "Explainer steps" };
        public static readonly string[] Blurbs = {
            "Name + title bar that wipes in and out",
            "Line-drawn ring, bouncing star, glowing wordmark",
            "Square social post with punchy words",
            "Three nested badge comps with staggered timing" };

        /// <summary>
        /// A name that matches no case, including null, falls through to Project.Blank instead of
        /// throwing.
        /// </summary>
        public static Project Create(string name) {
            switch (name) {
                case "Lower third": return LowerThird();
                case "Logo reveal": return LogoReveal();
                case "Kinetic type": return KineticType();
                case "Explainer steps": return Explainer();
            }
            return Project.Blank();
        }

        // ---------- helpers ----------
        static double[] V(params double[] v) { return v; }
        /// <summary>
        /// Accepts both #RRGGBB and #AARRGGBB. In the eight-digit form alpha comes first, as in
        /// #CC17150F. The parsed colour is converted into the numeric array form that Prop values
        /// use.
        /// </summary>
        static double[] Col(string hex) { return Prop.FromColor((Color)ColorConverter.ConvertFromString(hex)); }

        /// <summary>
        /// Appends to the end of the list, so layers sit in the order they were created unless a
        /// builder moves them afterwards.
        /// </summary>
        static Layer Add(Composition c, LayerKind k, string name) {
            var l = Layer.Create(k, c, name); c.Layers.Add(l); return l;
        }

        /// <summary>
        /// Writes a static value. The array length is whatever the caller passes: two numbers for
        /// position or size, one for fontsize or roundness.
        /// </summary>
        static void Set(Layer l, string key, params double[] v) {
            l.P(key).Value = v;
        }

        // Adds a keyframe at time t (snapped to the frame grid), replacing any key already there.
        static void Key(Composition c, Layer l, string key, double t, double[] v, string ease) {
            var p = l.P(key);
            // The first key on a property that isn't yet animated clears any leftover keys. Later
            // calls see Animated already true and keep the keys added before.
            if (!p.Animated) { p.Animated = true; p.Keys.Clear(); }
            // Snapping means two times that round to the same frame produce equal key times. The
            // KeyAt check below then makes the later call win.
            var k = new Keyframe { Time = c.Snap(t), V = v };
            if (ease != null) Ease.Apply(k, ease);
            // Keeps at most one key per snapped time. Sort leaves Keys in time order, which the
            // timeline depends on when it draws a line from the first to the last key.
            var dup = p.KeyAt(k.Time); if (dup != null) p.Keys.Remove(dup);
            p.Keys.Add(k); p.Sort();
        }

        static Layer Text(Composition c, string name, string text, double size, string color, double x, double y, bool bold) {
            var l = Add(c, LayerKind.Text, name);
            l.Text = text; l.Bold = bold; l.Font = "Segoe UI";
            Set(l, "fontsize", size);
            l.P("fill").Value = Col(color);
            Set(l, "position", x, y);
            return l;
        }

        static Layer Shape(Composition c, string name, ShapeKind k, double w, double h, string fill, double x, double y) {
            var l = Add(c, LayerKind.Shape, name);
            l.Shape = k;
            Set(l, "size", w, h);
            // A null fill turns the fill off instead of setting a colour. The stroke-only rings,
            // tick and frame use this.
            if (fill != null) l.P("fill").Value = Col(fill); else l.FillOn = false;
            Set(l, "position", x, y);
            return l;
        }

        static void Stroke(Layer l, string color, double width) {
            l.StrokeOn = true;
            l.P("stroke").Value = Col(color);
            Set(l, "strokewidth", width);
        }

        static Effect Fx(Layer l, EffectKind k) {
            // Effects are appended, so several Fx calls on one layer keep their call order in
            // l.Effects.
            var fx = Effect.Create(k); l.Effects.Add(fx); return fx;
        }

        static Project Wrap(Composition c) {
            // Produces a one-composition project with that composition active. Explainer builds
            // its project directly because it needs two compositions.
            var p = new Project(); p.Comps.Add(c); p.ActiveCompId = c.Id; return p;
        }

        // ---------- templates ----------

        // One null parents the whole card, so it slides out together at the end.
        static Project LowerThird() {
            var c = Composition.Create("Lower third", 1920, 1080, 30, 6);
            c.Background = (Color)ColorConverter.ConvertFromString("#1E2430");

            // The whole card is parented to this null. Its position holds at (0,0) until 5.0 s,
            // then moves 60 px down by 5.7 s, so the children slide together.
            var group = Add(c, LayerKind.Null, "Group control");
            Set(group, "position", 0, 0);
            Key(c, group, "position", 5.0, V(0, 0), "easeout");
            Key(c, group, "position", 5.7, V(0, 60), "easein");

            var title = Text(c, "Title", "Motion designer  ·  Dratazo studio",
                             34, "#F0ECE1", 176, 952, false);
            title.Align = 0; title.ParentId = group.Id;
            // Presets run after the static values and keys are set. Here the typewriter preset
            // gets 0.9 as its time argument. The title then fades from 100 to 0 between 5.1 s and
            // 5.5 s, before the group finishes its slide.
            Presets.Apply(null, c, title, "Typewriter", 0.9);
            Key(c, title, "opacity", 5.1, V(100), null);
            Key(c, title, "opacity", 5.5, V(0), null);

            var name = Text(c, "Name", "Nora Vance", 70, "#17150F", 176, 862, true);
            // With the character animator on, an.opacity 0 and the 40 px an.position offset are
            // applied to characters inside the animator's range. Keying an.start from 0 to 100
            // between 0.5 s and 1.3 s sweeps where that range begins.
            name.Align = 0; name.ParentId = group.Id; name.AnimatorOn = true;
            name.P("an.opacity").Value = V(0);
            name.P("an.position").Value = V(0, 40);
            Set(name, "an.smooth", 50);
            Key(c, name, "an.start", 0.5, V(0), "easeout");
            Key(c, name, "an.start", 1.3, V(100), "easein");
            Key(c, name, "opacity", 5.0, V(100), null);
            Key(c, name, "opacity", 5.4, V(0), null);

            var bar = Shape(c, "Accent strip", ShapeKind.Rectangle, 14, 132, "#F0ECE1", 140, 880);
            bar.ParentId = group.Id;
            Key(c, bar, "scale", 0.2, V(100, 0), "easeout");
            Key(c, bar, "scale", 0.55, V(100, 100), "easein");

            var line = Shape(c, "Bar", ShapeKind.Rectangle, 780, 132, "#E3C567", 150, 880);
            Set(line, "anchor", -390, 0);            // pivot at the bar's left edge
            Set(line, "roundness", 4);
            line.ParentId = group.Id;
            // Because the anchor sits at the left edge, horizontal scale 0 to 100 (0.3–0.95 s)
            // wipes the bar in rightwards. The extra 100 key at 5.1 s holds it full until the wipe
            // back to 0 at 5.6 s.
            Key(c, line, "scale", 0.3, V(0, 100), "easeout");
            Key(c, line, "scale", 0.95, V(100, 100), "easein");
            Key(c, line, "scale", 5.1, V(100, 100), "easeout");
            Key(c, line, "scale", 5.6, V(0, 100), "easein");

            var shadow = Fx(line, EffectKind.DropShadow);
            shadow.Get("opacity").Value = V(40);
            shadow.Get("distance").Value = V(8);
            shadow.Get("softness").Value = V(24);

            var band = Shape(c, "Title band", ShapeKind.Rectangle, 640, 58, "#17150F", 150, 952);
            // An anchor of -320 is half the 640 px width, which puts the pivot on the band's left
            // edge, as with the bar above.
            Set(band, "anchor", -320, 0);
            band.ParentId = group.Id;
            // Replaces the opaque fill set by Shape with the same RGB at alpha CC, about 80%
            // opacity.
            band.P("fill").Value = Col("#CC17150F");
            Key(c, band, "scale", 0.6, V(0, 100), "easeout");
            Key(c, band, "scale", 1.2, V(100, 100), "easein");
            Key(c, band, "opacity", 5.1, V(100), null);
            Key(c, band, "opacity", 5.5, V(0), null);

            // Backdrop & depth sit BELOW everything so nothing else is hidden
            var fill = Add(c, LayerKind.Solid, "Backdrop");
            var grad = Fx(fill, EffectKind.GradientFill);
            grad.Get("color").Value = Col("#2B3445"); grad.Get("color2").Value = Col("#141821");
            grad.Get("angle").Value = V(70d);

            // A large ellipse with alpha 40 in its fill, blurred with radius 120. It drifts from
            // (1450,300) to (1300,380) across 0–6 s with ease in and out on both keys.
            var glow = Shape(c, "Soft light", ShapeKind.Ellipse, 900, 900, "#406FA8C9", 1450, 300);
            var blur = Fx(glow, EffectKind.Blur); blur.Get("radius").Value = V(120d);
            Key(c, glow, "position", 0, V(1450, 300), "easeinout");
            Key(c, glow, "position", 6, V(1300, 380), "easeinout");

            // Removing both layers and adding them back moves them to the end of the list, glow
            // first and then fill. The backdrop solid ends up as the very last entry.
            c.Layers.Remove(glow); c.Layers.Remove(fill);
            c.Layers.Add(glow); c.Layers.Add(fill);
            return Wrap(c);
        }

        static Project LogoReveal() {
            var c = Composition.Create("Logo reveal", 1920, 1080, 30, 5);
            c.Background = (Color)ColorConverter.ConvertFromString("#14120D");
            // Shared centre point for the star, both rings, the glow and the orbit null.
            const double cx = 960, cy = 430;

            var tag = Text(c, "Tagline", "make it move", 38, "#B3AB95", cx, 822, false);
            Set(tag, "tracking", 320);
            Presets.Apply(null, c, tag, "Fade up", 2.6);

            var word = Text(c, "Wordmark", "DRATAZO", 120, "#F0ECE1", cx, 716, true);
            word.AnimatorOn = true;
            word.P("an.opacity").Value = V(0);
            // Characters inside the range are offset to 180% scale and zero opacity. The tracking
            // keys tighten the letter spacing from 420 to 90 between 1.5 s and 3.4 s while the
            // range sweeps.
            Set(word, "an.scale", 180, 180);
            word.P("an.position").Value = V(0, 0);
            Set(word, "an.smooth", 60);
            Key(c, word, "an.start", 1.5, V(0), "easeout");
            Key(c, word, "an.start", 2.5, V(100), "easein");
            Key(c, word, "tracking", 1.5, V(420), "easeout");
            Key(c, word, "tracking", 3.4, V(90), "easein");
            var glow = Fx(word, EffectKind.Glow);
            glow.Get("radius").Value = V(26d); glow.Get("opacity").Value = V(45d);

            // Orbit null rotates a dot around the star
            var orbit = Add(c, LayerKind.Null, "Orbit");
            Set(orbit, "position", cx, cy);
            Key(c, orbit, "rotation", 0.6, V(-40), "easeout");
            Key(c, orbit, "rotation", 5.0, V(320), null);
            // The position (0,-232) is relative to the orbit parent at the centre, so the dot sits
            // 232 px above the star. The orbit turns from -40 to 320 degrees between 0.6 s and 5.0
            // s, one full circle.
            var sat = Shape(c, "Satellite", ShapeKind.Ellipse, 34, 34, "#F0ECE1", 0, -232);
            sat.ParentId = orbit.Id;
            Key(c, sat, "scale", 1.1, V(0, 0), "easeout");
            Key(c, sat, "scale", 1.5, V(100, 100), "easein");

            var star = Shape(c, "Star", ShapeKind.Star, 230, 230, "#E3C567", cx, cy);
            star.Points = 5; Set(star, "inner", 46);
            Presets.Apply(null, c, star, "Bounce scale", 0.9);
            // -72 degrees is a fifth of a turn. A five-pointed star therefore starts in a pose
            // that matches its final outline and settles at 0 by 1.8 s.
            Key(c, star, "rotation", 0.9, V(-72), "easeout");
            Key(c, star, "rotation", 1.8, V(0), "easein");
            var sglow = Fx(star, EffectKind.Glow);
            sglow.Get("color").Value = Col("#E3C567");
            sglow.Get("radius").Value = V(40d); sglow.Get("opacity").Value = V(55d);

            var ring = Shape(c, "Ring", ShapeKind.Ellipse, 400, 400, null, cx, cy);
            Stroke(ring, "#E3C567", 14);
            Presets.Apply(null, c, ring, "Line draw", 0.2);
            // Along with the line-draw preset, moving the trim offset from -90 to 0 rotates where
            // the drawn stroke starts while it grows.
            Key(c, ring, "trimoffset", 0.2, V(-90), "easeout");
            Key(c, ring, "trimoffset", 1.4, V(0), "easein");

            var ring2 = Shape(c, "Outer ring", ShapeKind.Ellipse, 470, 470, null, cx, cy);
            Stroke(ring2, "#5AE3C567", 3);
            // Both trim ends travel from 0 to 100, but trimend leads (0.4–1.5 s) and trimstart
            // follows (0.6–1.8 s). A short arc runs round the ring and disappears once both ends
            // reach 100.
            Key(c, ring2, "trimstart", 0.6, V(0), "easeout");
            Key(c, ring2, "trimstart", 1.8, V(100), "easein");
            Key(c, ring2, "trimend", 0.4, V(0), "easeout");
            Key(c, ring2, "trimend", 1.5, V(100), "easein");

            var haze = Shape(c, "Glow behind", ShapeKind.Ellipse, 760, 760, "#30E3C567", cx, cy);
            var hz = Fx(haze, EffectKind.Blur); hz.Get("radius").Value = V(140d);
            Key(c, haze, "opacity", 0.8, V(0), "easeout");
            Key(c, haze, "opacity", 2.0, V(100), "easein");

            return Wrap(c);
        }

        static Project KineticType() {
            var c = Composition.Create("Kinetic type", 1080, 1080, 30, 4);
            c.Background = (Color)ColorConverter.ConvertFromString("#F2EEE3");

            var under = Add(c, LayerKind.Shape, "Underline");
            // An open three-vertex path. The middle vertex carries two handle vectors that mirror
            // each other, so the underline curves smoothly through it. Vertex points are relative
            // to the layer position set below.
            under.Shape = ShapeKind.Path; under.PathClosed = false;
            under.Path.Add(new PathVertex(new Point(-330, 0)));
            under.Path.Add(new PathVertex(new Point(0, 0), new Vector(-140, 26), new Vector(140, -26)));
            under.Path.Add(new PathVertex(new Point(330, -10)));
            under.FillOn = false; Stroke(under, "#C25E3A", 18);
            Set(under, "position", 540, 905);
            Presets.Apply(null, c, under, "Line draw", 1.4);

            var move = Text(c, "MOVE", "MOVE", 250, "#C25E3A", 540, 770, true);
            Presets.Apply(null, c, move, "Spin in", 0.9);
            Presets.Apply(null, c, move, "Wiggle", 2.0);
            var it = Text(c, "IT", "IT", 250, "#17150F", 540, 540, true);
            Presets.Apply(null, c, it, "Slide from left", 0.5);
            var makes = Text(c, "MAKE", "MAKE", 250, "#17150F", 540, 310, true);
            Presets.Apply(null, c, makes, "Pop in", 0.1);

            var sun = Shape(c, "Sun", ShapeKind.Ellipse, 560, 560, "#E3C567", 760, 380);
            sun.Blend = BlendMode.Multiply;
            Presets.Apply(null, c, sun, "Bounce scale", 0);
            Key(c, sun, "position", 0, V(760, 380), "easeinout");
            Key(c, sun, "position", 4, V(700, 430), "easeinout");
            // Removing the sun and inserting it at index 0 puts it at the opposite end of the list
            // from the LowerThird backdrops. Its Multiply blend darkens whatever it overlaps.
            c.Layers.Remove(sun); c.Layers.Insert(0, sun);

            var frame = Shape(c, "Frame", ShapeKind.Rectangle, 960, 960, null, 540, 540);
            Stroke(frame, "#17150F", 4);
            Set(frame, "roundness", 28);
            Presets.Apply(null, c, frame, "Line draw", 0);

            return Wrap(c);
        }

        static Project Explainer() {
            // This builder creates its own Project because it holds two compositions, and it
            // passes that project to every Presets.Apply call, unlike the builders that pass null.
            var proj = new Project();

            // A transparent 400×400 composition used as a reusable badge. It is placed three times
            // below as precomp layers.
            var badge = Composition.Create("Badge", 400, 400, 30, 3); badge.Transparent = true;
            var tick = Add(badge, LayerKind.Shape, "Tick");
            tick.Shape = ShapeKind.Path; tick.PathClosed = false;
            tick.Path.Add(new PathVertex(new Point(-60, 0)));
            tick.Path.Add(new PathVertex(new Point(-15, 45)));
            tick.Path.Add(new PathVertex(new Point(70, -50)));
            tick.FillOn = false; Stroke(tick, "#14120D", 22);
            Set(tick, "position", 200, 205);
            Presets.Apply(proj, badge, tick, "Line draw", 0.5);
            var bdisc = Shape(badge, "Disc", ShapeKind.Ellipse, 260, 260, "#E3C567", 200, 200);
            Presets.Apply(proj, badge, bdisc, "Pop in", 0);
            var ring = Shape(badge, "Ring", ShapeKind.Ellipse, 330, 330, null, 200, 200);
            Stroke(ring, "#E3C567", 6);
            Presets.Apply(proj, badge, ring, "Line draw", 0.2);
            Key(badge, ring, "rotation", 0.2, V(-90), "easeout");
            Key(badge, ring, "rotation", 1.6, V(0), "easein");

            var comp = Composition.Create("Explainer steps", 1920, 1080, 30, 6);
            comp.Background = (Color)ColorConverter.ConvertFromString("#1B1812");
            // The main composition is added first and made active. The badge is added only as a
            // source for the precomp layers.
            proj.Comps.Add(comp); proj.Comps.Add(badge);
            proj.ActiveCompId = comp.Id;

            // The blur adjustment layer goes from 30 to 0 over the first 0.7 s, so the scene comes
            // into focus.
            var blurL = Add(comp, LayerKind.Blur, "Focus pull");
            Key(comp, blurL, "blur", 0.0, V(30), "easeout");
            Key(comp, blurL, "blur", 0.7, V(0), "easein");

            var head = Text(comp, "Heading", "Three steps to your first animation",
                            64, "#F0ECE1", 960, 210, false);
            head.Font = "Palatino Linotype";
            Presets.Apply(proj, comp, head, "Fade up", 0.2);

            string[] words = { "Plan", "Build", "Launch" };
            for (int i = 0; i < 3; i++) {
                // Staggered layout. i=0 gives x 480 and t0 0.8, i=1 gives 960 and 1.25, i=2 gives
                // 1440 and 1.7. Each label fades up at t0+0.5 and its step tag at t0+0.7.
                double x = 480 + i * 480, t0 = 0.8 + i * 0.45;
                var inst = Add(comp, LayerKind.Precomp, "Badge " + (i + 1));
                inst.CompId = badge.Id;
                // An anchor of (200,200) is the badge composition's centre, so position puts the
                // badge centre at (x,520) and the 80% scale shrinks around that centre.
                Set(inst, "anchor", 200, 200);
                Set(inst, "position", x, 520);
                Set(inst, "scale", 80, 80);
                // StartTime equal to InPoint shifts the badge's own timeline, so its tick, disc
                // and ring animations begin when the instance appears at t0. The timeline panel
                // likewise draws keys at key time plus StartTime.
                inst.StartTime = t0; inst.InPoint = t0; inst.OutPoint = comp.Duration;
                var lbl = Text(comp, words[i], words[i], 52, "#F0ECE1", x, 760, true);
                Presets.Apply(proj, comp, lbl, "Fade up", t0 + 0.5);
                var tag = Text(comp, "Step " + (i + 1), "STEP " + (i + 1),
                               22, "#E3C567", x, 830, true);
                Set(tag, "tracking", 300);
                Presets.Apply(proj, comp, tag, "Fade up", t0 + 0.7);
            }

            // Added after every other layer, so the backdrop is the last entry in the list without
            // the remove-and-add step LowerThird needs.
            var fill = Add(comp, LayerKind.Solid, "Backdrop");
            var grad = Fx(fill, EffectKind.GradientFill);
            grad.Get("color").Value = Col("#26211A"); grad.Get("color2").Value = Col("#100E0A");
            grad.Get("angle").Value = V(90d);

            return proj;
        }
    }
}
