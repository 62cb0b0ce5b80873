using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Dratazo.Layout
{
    /// <summary>One object on a page. Geometry is in page pixels, y-down.</summary>
    public class Item
    {
        public string Id;
        public ItemKind Kind;
        public double X, Y, W, H;
        public double Rotation;                          // degrees
        public string Fill;
        public string Stroke;
        public double StrokeWidth = 1;                   // px
        public double Opacity = 1;
        public double Corner;                            // rect only
        public bool Locked, Hidden;
        public string Name;
        public string LayerId;
        public List<Item> Children = new List<Item>();   // group only

        // Story-bound fields.
        public string StoryId;
        public double Inset;             // inner padding, px
        public VAlign VAlign;
        public int Columns = 1;
        public double Gutter = 12;       // px, between columns
        public string ImageId;
        public FitMode Fit;

        // Wrap: how *this* object drags text aside.
        public WrapMode Wrap = WrapMode.None;
        public double WrapOffset = 8;    // px of clearance around the object
        public bool LineUp = false;      // snap the text block to the page's baseline grid

        /// <summary>
        /// Negative width or height is clamped to zero here only; Center and Corners still use the
        /// raw W and H.
        /// </summary>
        public Rect Bounds { get { return new Rect(X, Y, Math.Max(0, W), Math.Max(0, H)); } }
        public Point Center { get { return new Point(X + W / 2, Y + H / 2); } }

        /// <summary>Axis-aligned bounds of the rotated box.</summary>
        public Rect RotatedBounds
        {
            get
            {
                // Below a thousandth of a degree the box is treated as unrotated, so the cheaper
                // Bounds is returned.
                if (Math.Abs(Rotation) < 0.001) return Bounds;
                var r = Rect.Empty;
                // Union of the four rotated corners; a 100 by 50 box turned 90 degrees about its
                // centre yields a 50 by 100 box.
                foreach (var p in Corners()) r.Union(p);
                return r;
            }
        }

        /// <summary>Corners in page space, clockwise from top-left.</summary>
        public Point[] Corners()
        {
            var c = Center;
            var m = Matrix.Identity;
            // Rotation turns about the centre, so the centre stays fixed in page space for any
            // angle.
            m.RotateAt(Rotation, c.X, c.Y);
            var pts = new[] { new Point(X, Y), new Point(X + W, Y), new Point(X + W, Y + H), new Point(X, Y + H) };
            for (int i = 0; i < 4; i++) pts[i] = m.Transform(pts[i]);
            return pts;
        }

        // "Text frame" rather than "Text": a frame is not the text it holds.
        public string KindLabel
        {
            get
            {
                // Any kind not listed, including groups, falls through to "Group".
                switch (Kind)
                {
                    case ItemKind.Text: return "Text frame";
                    case ItemKind.Image: return "Image frame";
                    case ItemKind.Rect: return "Rectangle";
                    case ItemKind.Ellipse: return "Ellipse";
                    case ItemKind.Line: return "Line";
                    default: return "Group";
                }
            }
        }
        /// <summary>
        /// An empty or null Name shows the kind label instead.
        /// </summary>
        public string DisplayName { get { return string.IsNullOrEmpty(Name) ? KindLabel : Name; } }
    }
}
