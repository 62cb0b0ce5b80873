/*
 * Applies a named animation preset to one layer by writing keyframes into its properties around a
 * snapped playhead time. Apply first samples the layer's position, scale, opacity and rotation at
 * that time as base values. Each preset then calls Clear on the time window it is about to fill,
 * so earlier keys in that window are replaced rather than mixed in. It then writes its keys
 * through Key. Apply returns null when the preset was applied and a message string when it was
 * refused or unknown.
 */
using System;
using System.Windows;

namespace Dratazo.Motion
{
    /// <summary>
    /// Animation presets, applied the same way a designer would: read the selected
    /// layer's transform and author keyframes on it, with easing, about one second
    /// on or around the playhead.
    /// </summary>
    public static class Presets
    {
        /// <summary>
        /// Each Name in All matches one case label in Apply, which switches on the name string, so
        /// renaming an entry here without renaming its case makes Apply return the unknown-preset
        /// message.
        /// </summary>
        public class Info
        {
            public string Name;
            public string Description;
            public string Glyph;
            public Info(string n, string d, string g) { Name = n; Description = d; Glyph = g; }
        }

        public static readonly Info[] All = new[]
        {
            new Info("Fade up", "Rises 80 px while fading in", "↑"),
            new Info("Pop in", "Scales up from nothing with a small overshoot", "◉"),
            new Info("Slide from left", "Enters from outside the left edge and settles", "→"),
            new Info("Typewriter", "Text appears one character at a time", "T"),
            new Info("Wiggle", "Two seconds of lively random position jitter", "∿"),
            new Info("Spin in", "Turns half a circle while growing in", "↻"),
            new Info("Line draw", "Draws a shape's outline with trim paths", "✎"),
            new Info("Bounce scale", "Springs to size with a few bounces", "↕"),
            new Info("Blur in", "Comes into focus from a soft blur", "◌"),
            new Info("Fade out", "Fades away, ending at the playhead", "↓"),
        };

        // Sets a keyframe at an explicit time without moving the playhead.
        static void Key(Composition c, Prop p, double t, double[] v, string inEase, string outEase)
        {
            t = c.Snap(t);
            // A static property becomes animated with an empty key list, so the key written here
            // is its first key.
            if (!p.Animated) { p.Animated = true; p.Keys.Clear(); }
            // Snapping happens first so that a key already at the same frame is reused and
            // overwritten rather than duplicated.
            var ex = p.KeyAt(t);
            if (ex == null) { ex = new Keyframe { Time = t }; p.Keys.Add(ex); }
            ex.V = p.Clamp(v);
            // Resetting to linear first means a reused keyframe does not keep easing from before;
            // a null ease name skips that side and leaves it linear.
            Ease.Apply(ex, "linear");
            if (inEase != null) Ease.Apply(ex, inEase);
            if (outEase != null) Ease.Apply(ex, outEase);
            // New keys are appended to the end of Keys, so the list is sorted again after every
            // write.
            p.Sort();
        }

        static void Clear(Prop p, double a, double b)
        {
            if (!p.Animated) return;
            // The value is sampled before removal so that, if the window held every key, the
            // property freezes at the value it had at the window's start.
            var hold = p.At(a);
            // The 1e-6 margin makes keys sitting exactly on a or b count as inside, since both
            // ends come from snapped times.
            p.Keys.RemoveAll(k => k.Time >= a - 1e-6 && k.Time <= b + 1e-6);
            if (p.Keys.Count == 0) { p.Animated = false; p.Value = hold; }
        }

        public static string Apply(Project proj, Composition c, Layer l, string name, double lt)
        {
            lt = c.Snap(lt);
            var pos = l.P("position");
            var sc = l.P("scale");
            var op = l.P("opacity");
            var rot = l.P("rotation");
            // Cloned so P0 and S0 are arrays of their own, apart from whatever array At returned.
            var P0 = (double[])pos.At(lt).Clone();
            var S0 = (double[])sc.At(lt).Clone();
            // An opacity under 1 counts as 100, so a fade-in applied to an invisible layer still
            // ends visible: 0 becomes 100, while 40 stays 40.
            double O0 = op.At1(lt); if (O0 < 1) O0 = 100;
            double R0 = rot.At1(lt);

            switch (name)
            {
                case "Fade up":
                    {
                        // Position starts 80 px further along y and eases back to P0 by 0.6 s,
                        // while opacity reaches O0 earlier, at 0.45 s.
                        const double T = 0.6;
                        Clear(pos, lt, lt + T); Clear(op, lt, lt + T);
                        Key(c, pos, lt, new[] { P0[0], P0[1] + 80 }, null, "easeout");
                        Key(c, pos, lt + T, P0, "easein", null);
                        Key(c, op, lt, new[] { 0d }, null, "easeout");
                        Key(c, op, lt + T * 0.75, new[] { O0 }, "easein", null);
                        return null;
                    }
                case "Pop in":
                    {
                        Clear(sc, lt, lt + 0.5); Clear(op, lt, lt + 0.2);
                        Key(c, sc, lt, new[] { 0.0, 0.0 }, null, "easeout");
                        // The scale overshoots to 112% at 0.3 s and settles at S0 by 0.5 s, so
                        // with S0 at 100,100 the values go 0, 112, 100; opacity reaches O0
                        // linearly at 0.17 s.
                        Key(c, sc, lt + 0.3, new[] { S0[0] * 1.12, S0[1] * 1.12 }, "easein", "easeout");
                        Key(c, sc, lt + 0.5, S0, "easein", null);
                        Key(c, op, lt, new[] { 0d }, null, null);
                        Key(c, op, lt + 0.17, new[] { O0 }, null, null);
                        return null;
                    }
                case "Slide from left":
                    {
                        const double T = 0.7;
                        // Start fully outside the frame, not a fixed distance: on a wide composition
                        // a fixed distance is still on screen at t = 0.
                        var w = Renderer.WorldMatrix(c, l, lt + l.StartTime);
                        var wb = Rect.Transform(Renderer.ContentBounds(proj, l, lt), w);
                        // The start distance is the layer's comp-space right edge plus 60, with a
                        // floor of 120. A right edge at 500 gives 560, which leaves that edge at
                        // -60, off screen. Empty bounds fall back to the comp width.
                        double outside = wb.IsEmpty ? c.Width : Math.Max(120, wb.Right + 60);
                        var zoom = outside;
                        // A translation in comp pixels means a different local distance under each
                        // parent's rotation and scale, so ask the parent chain for that distance.
                        var inv = Renderer.ParentMatrix(c, l, lt + l.StartTime);
                        // The parent's world matrix is inverted to map a comp-space distance into
                        // the parent's own space; a non-invertible matrix is left as it is.
                        if (inv.HasInverse) inv.Invert();
                        // Transforming a Vector ignores the matrix offset, so only the parent
                        // chain's rotation and scale act on the 'zoom' distance.
                        var dv = inv.Transform(new Vector(-zoom, 0));
                        Clear(pos, lt, lt + T);
                        Key(c, pos, lt, new[] { P0[0] + dv.X, P0[1] + dv.Y }, null, null);
                        Key(c, pos, lt + T, P0, "easein", null);
                        // The keys are looked up again at their snapped times to give custom
                        // handles: a slow outgoing start and a sharp incoming settle.
                        var kIn = pos.KeyAt(c.Snap(lt + T));
                        if (kIn != null) { kIn.IX = 0.2; kIn.IY = 1; }
                        var kOut = pos.KeyAt(c.Snap(lt));
                        if (kOut != null) { kOut.OX = 0.25; kOut.OY = 0.6; kOut.OutType = EaseType.Custom; }
                        return null;
                    }
                case "Typewriter":
                    {
                        if (l.Kind != LayerKind.Text) return "Typewriter works on text layers.";
                        // One character per 55 ms, capped so a long paragraph is not a minute.
                        int chars = Math.Max(1, (l.Text ?? "").Replace("\n", "").Length);
                        double dur = Math.Max(0.3, Math.Min(4, chars * 0.055));
                        l.AnimatorOn = true;
                        // Shape 0 with zero smoothing makes the renderer's AnimatorAmount a hard
                        // step: glyphs inside the start..end range get amount 1 and are drawn with
                        // an opacity of 0, which hides them. Animating the start from 0 to 100
                        // against an end fixed at 100 shrinks that range to nothing, so characters
                        // appear in order.
                        l.AnimatorShape = 0;
                        var st = l.P("an.start");
                        Clear(st, lt, lt + dur);
                        l.P("an.end").Value = new[] { 100d }; l.P("an.end").Animated = false; l.P("an.end").Keys.Clear();
                        l.P("an.offset").Value = new double[] { 0 };
                        l.P("an.smooth").Value = new double[] { 0 };
                        l.P("an.opacity").Value = new double[] { 0 };
                        l.P("an.position").Value = new double[] { 0, 0 };
                        l.P("an.rotation").Value = new double[] { 0 };
                        l.P("an.scale").Value = new double[] { 100, 100 };
                        Key(c, st, lt, new double[] { 0 }, null, null);
                        Key(c, st, lt + dur, new double[] { 100 }, null, null);
                        return null;
                    }
                case "Wiggle":
                    {
                        double dur = 2.0;
                        Clear(pos, lt, lt + dur);
                        // The seed mixes the layer Id with the playhead in milliseconds; a null Id
                        // uses "x".
                        var rnd = new Random((l.Id ?? "x").GetHashCode() ^ (int)(lt * 1000));
                        // A key every four frames, for example 0.133 s at 30 fps, gives about 14
                        // random keys within ±24 px of P0. The loop stops half a step before the
                        // end so the last random key does not crowd the final key at P0.
                        double step = 4.0 / c.Fps;
                        Key(c, pos, lt, P0, null, "easeinout");
                        for (double t = lt + step; t < lt + dur - step / 2; t += step)
                            Key(c, pos, t, new[] { P0[0] + (rnd.NextDouble() * 2 - 1) * 24, P0[1] + (rnd.NextDouble() * 2 - 1) * 24 },
                                "easeinout", null);
                        Key(c, pos, lt + dur, P0, "easeinout", null);
                        return null;
                    }
                case "Spin in":
                    {
                        double dur = 0.8;
                        Clear(rot, lt, lt + dur); Clear(sc, lt, lt + dur); Clear(op, lt, lt + 0.3);
                        // Rotation turns from R0 - 180 up to R0 while scale grows from zero, both
                        // over 0.8 s; opacity reaches O0 at 0.3 s.
                        Key(c, rot, lt, new[] { R0 - 180 }, null, "easeout");
                        Key(c, rot, lt + dur, new[] { R0 }, "easein", null);
                        Key(c, sc, lt, new[] { 0.0, 0.0 }, null, "easeout");
                        Key(c, sc, lt + dur, S0, "easein", null);
                        Key(c, op, lt, new[] { 0d }, null, null);
                        Key(c, op, lt + 0.3, new[] { O0 }, null, null);
                        return null;
                    }
                case "Line draw":
                    {
                        if (l.Kind != LayerKind.Shape) return "Line draw works on shape layers (it animates the trim path).";
                        double dur = 1.2;
                        // The stroke is enabled, and a width under 1 becomes 8, so the animated
                        // outline has something visible to draw.
                        if (!l.StrokeOn) { l.StrokeOn = true; if (l.P("strokewidth").At1(lt) < 1) l.P("strokewidth").Value = new[] { 8.0 }; }
                        var te = l.P("trimend");
                        var ts = l.P("trimstart");
                        Clear(te, lt, lt + dur);
                        // Trim start is pinned static at 0 so trim end alone sets how much of the
                        // outline shows, going from 0 to 100 over 1.2 s.
                        ts.Animated = false; ts.Keys.Clear(); ts.Value = new[] { 0d };
                        Key(c, te, lt, new[] { 0d }, null, "easeout");
                        Key(c, te, lt + dur, new[] { 100d }, "easein", null);
                        if (l.FillOn)
                        {
                            var fill = l.P("fill");
                            var f0 = (double[])fill.At(lt).Clone();
                            // fT is the current fill with its fourth component set to 0. The fill
                            // moves from fT at 0.84 s to f0 at 1.5 s, so it finishes after the
                            // outline.
                            var fT = (double[])f0.Clone(); fT[3] = 0;
                            Clear(fill, lt, lt + dur + 0.4);
                            Key(c, fill, lt + dur * 0.7, fT, null, "easeout");
                            Key(c, fill, lt + dur + 0.3, f0, "easein", null);
                        }
                        return null;
                    }
                case "Bounce scale":
                    {
                        Clear(sc, lt, lt + 0.9);
                        // Times pair with scale factors. With S0 at 100 the keys read 0, 120, 90,
                        // 106, 97, 100 over 0.9 s. The first key has no in-ease and the last has
                        // no out-ease.
                        double[] at = { 0, 0.25, 0.42, 0.58, 0.74, 0.9 };
                        double[] f = { 0, 1.2, 0.9, 1.06, 0.97, 1 };
                        for (int i = 0; i < at.Length; i++)
                            Key(c, sc, lt + at[i], new[] { S0[0] * f[i], S0[1] * f[i] },
                                i == 0 ? (string)null : "easein", i == at.Length - 1 ? (string)null : "easeout");
                        return null;
                    }
                case "Blur in":
                    {
                        const double T = 0.7;
                        var fx = l.Effects.Find(e => e.Kind == EffectKind.Blur);
                        // An existing blur effect is reused; otherwise one is added. Its radius
                        // then animates from 40 to 0 over 0.7 s.
                        if (fx == null) { fx = Effect.Create(EffectKind.Blur); l.Effects.Add(fx); }
                        var rad = fx.Get("radius");
                        Clear(rad, lt, lt + T); Clear(op, lt, lt + T);
                        Key(c, rad, lt, new[] { 40d }, null, "easeout");
                        Key(c, rad, lt + T, new[] { 0d }, "easein", null);
                        Key(c, op, lt, new[] { 0d }, null, null);
                        Key(c, op, lt + T * 0.6, new[] { O0 }, "easein", null);
                        return null;
                    }
                case "Fade out":
                    {
                        double T = 0.5;
                        // 'end' is where the fade begins: 0.5 s before the playhead, but not
                        // before the layer's in point in local time. With lt 2 and an in point at
                        // local 1.8, the fade lasts 0.2 s.
                        double end = Math.Max(l.InPoint - l.StartTime, lt - T);
                        // The fade starts from the opacity at that moment, with values under 1
                        // raised to 100 so there is something to fade.
                        double from = op.At1(end); if (from < 1) from = 100;
                        Clear(op, end, lt);
                        Key(c, op, end, new[] { from }, null, "easeout");
                        Key(c, op, lt, new[] { 0d }, null, null);
                        return null;
                    }
                default:
                    // The caller gets a message for an unrecognised name; every applied preset
                    // returns null.
                    return "Unknown preset " + name;
            }
        }
    }
}
