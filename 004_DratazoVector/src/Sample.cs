/*
 * Assembles a fixed 1080×1080 badge illustration as a VDoc. Small helpers build closed polygons
 * and circles from coordinates. Items are appended in paint order, since DrawAll draws them first
 * to last. Boolean operations clip the mountain ranges to the disc and cut a ring around it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Dratazo.Common;

namespace Dratazo.Vector
{
    /// <summary>Builds the sample document: a layered badge illustration using paths, boolean builds, groups,
    /// gradient fills and text.</summary>
    public static class Sample
    {
        /// <summary>
        /// Hex colour strings are resolved through Theme.C.
        /// </summary>
        static Color C(string h) { return Theme.C(h); }

        /// <summary>
        /// Reads coordinates as x,y pairs into corner anchors of one closed subpath. A trailing
        /// unpaired value is ignored.
        /// </summary>
        static VPath Poly(string name, params double[] xy)
        {
            var p = new VPath { Name = name };
            var sp = new SubPath { Closed = true };
            for (int i = 0; i + 1 < xy.Length; i += 2) sp.Pts.Add(new Anchor(new Point(xy[i], xy[i + 1])));
            p.Subs.Add(sp);
            return p;
        }

        static VEllipse Circle(double cx, double cy, double r)
        {
            // The circle is defined by its bounding box, which is 2r wide and centred on (cx, cy).
            var e = new VEllipse(); e.SetBox(new Rect(cx - r, cy - r, 2 * r, 2 * r)); return e;
        }

        public static VDoc Build()
        {
            var d = VDoc.New("Atlas Peaks badge", 1080, 1080);
            d.Boards[0].Background = C("#F5F4EF");

            // ---- backing disc (gradient, radial)
            var disc = Circle(540, 470, 360);
            // Cy and R are fractions of the disc's box, which puts the bright centre slightly
            // above the middle.
            disc.Name = "Badge"; disc.Fill = Paint.Radial(C("#2E7480"), C("#0E2830")); disc.Fill.Cy = 0.42; disc.Fill.R = 0.60;
            d.Items.Add(disc);

            // ---- sun rays glow
            var rays = new VPolygon { Star = true, Sides = 24, Inner = 0.74, Name = "Sun rays" };
            rays.SetBox(new Rect(320, 180, 440, 440));
            // The third stop has alpha 0, so the rays fade to transparent at their outer edge.
            rays.Fill = Paint.Radial(Color.FromArgb(0xE6, 0xFF, 0xD9, 0x8A), Color.FromArgb(0x96, 0xF6, 0xB8, 0x60),
                                     Color.FromArgb(0x00, 0xF6, 0xB8, 0x60));
            rays.Rot = 7.5;
            d.Items.Add(rays);

            // ---- sun
            var sun = Circle(540, 400, 125); sun.Name = "Sun";
            sun.Fill = Paint.Linear(90, C("#FFE39A"), C("#F08A4B"));
            d.Items.Add(sun);

            // ---- birds (open strokes)
            var birds = new VPath { Name = "Birds" };
            // Each entry holds a centre x, y and a scale. The second bird, at scale 0.7, spans
            // ±18.2 instead of ±26.
            foreach (var b in new[] { new[] { 330.0, 330.0, 1.0 }, new[] { 392.0, 296.0, 0.7 } })
            {
                double cx = b[0], cy = b[1], s = b[2];
                var sp = new SubPath();
                sp.Pts.Add(new Anchor(new Point(cx - 26 * s, cy), new Point(cx - 26 * s, cy), new Point(cx - 16 * s, cy - 14 * s)));
                sp.Pts.Add(new Anchor(new Point(cx, cy), new Point(cx - 8 * s, cy - 14 * s), new Point(cx + 8 * s, cy - 14 * s)));
                sp.Pts.Add(new Anchor(new Point(cx + 26 * s, cy), new Point(cx + 16 * s, cy - 14 * s), new Point(cx + 26 * s, cy)));
                birds.Subs.Add(sp);
            }
            // The birds are given only a stroke, so they render as lines.
            birds.Stroke = StrokeStyle.Solid(C("#F5F4EF"), 5); birds.Stroke.Cap = PenLineCap.Round; birds.Stroke.Join = PenLineJoin.Round;
            d.Items.Add(birds);

            // ---- mountain silhouettes via Boolean build
            var back = Poly("Back range", 150, 700, 300, 520, 380, 590, 470, 470, 560, 560, 640, 430, 760, 600, 830, 540, 960, 700, 960, 900, 150, 900);
            // A fresh circle matching the disc (centre 540,470, radius 360) trims the range to the
            // badge's edge.
            var backClip = PathOps.BooleanPath(new List<VObject> { Circle(540, 470, 360), back }, BoolOp.Intersect);
            backClip.Name = "Back range"; backClip.Fill = Paint.Linear(90, C("#5CC4A8"), C("#1F5A50"));
            // Each snow cap starts at a peak vertex of the back range: (470,470) and (640,430).
            var cap1 = Poly("Snow cap", 470, 470, 512, 512, 496, 506, 484, 522, 468, 508, 454, 518, 438.5, 512);
            var cap2 = Poly("Snow cap", 640, 430, 682, 490, 664, 482, 652, 500, 638, 486, 622, 496, 603, 490);
            cap1.Fill = Paint.Solid(C("#F5F4EF")); cap2.Fill = Paint.Solid(C("#F5F4EF"));
            var front = Poly("Front range", 150, 760, 330, 610, 420, 670, 520, 585, 640, 695, 720, 640, 930, 790, 930, 900, 150, 900);
            var frontClip = PathOps.BooleanPath(new List<VObject> { Circle(540, 470, 360), front }, BoolOp.Intersect);
            frontClip.Name = "Front range"; frontClip.Fill = Paint.Linear(90, C("#2E6E6A"), C("#0F2E2B"));
            var mtns = new VGroup { Name = "Mountains" };
            // Child order sets the stacking, so the front range is painted over the back range and
            // its caps.
            mtns.Children.Add(backClip); mtns.Children.Add(cap1); mtns.Children.Add(cap2); mtns.Children.Add(frontClip);
            d.Items.Add(mtns);

            // ---- ring build: outer − disc  (= gold ring on the teal plate)
            var ring = PathOps.BooleanPath(new List<VObject> { Circle(540, 470, 384), Circle(540, 470, 360) }, BoolOp.Subtract);
            ring.Name = "Ring"; ring.Fill = Paint.Linear(90, C("#F6B860"), C("#C25E3A"));
            d.Items.Add(ring);

            // ---- ribbon banner under the title
            var rib = Poly("Banner", 230, 770, 850, 770, 816, 808, 850, 846, 230, 846, 264, 808);
            rib.Fill = Paint.Linear(0, C("#C25E3A"), C("#E0825A"), C("#C25E3A"));
            rib.Stroke = StrokeStyle.Solid(C("#F5F4EF"), 4); rib.Stroke.Join = PenLineJoin.Round;
            d.Items.Add(rib);

            // ---- title + tagline
            var title = new VText { Text = "ATLAS PEAKS", Font = "Segoe UI", Bold = true, Size = 52,
                                    Align = TextAlignment.Center, Name = "Title", Stretch = 1.06 };
            // Cy = 808 is the vertical middle of the banner, which spans y 770 to 846.
            title.Fill = Paint.Solid(C("#F5F4EF")); title.Relayout(false); title.Cx = 540; title.Cy = 808;
            d.Items.Add(title);
            var tag = new VText { Text = "DRATAZO  ·  EST. 2026", Font = "Palatino Linotype", Size = 30, Align = TextAlignment.Center, Name = "Tagline" };
            // The tagline is placed the same way as the title, after its properties are set and
            // Relayout is called.
            tag.Fill = Paint.Solid(C("#17150F")); tag.Relayout(false); tag.Cx = 540; tag.Cy = 935;
            d.Items.Add(tag);

            // ---- little rule under tagline
            var rule = new VRect { Name = "Rule", Radius = 2 }; rule.SetBox(new Rect(480, 975, 120, 4)); rule.Fill = Paint.Solid(C("#C25E3A"));
            d.Items.Add(rule);

            return d;
        }
    }
}
