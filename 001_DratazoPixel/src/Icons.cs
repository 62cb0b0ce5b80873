/*
 * Looks up 20-unit path-markup strings by key, parses them into frozen Geometry, and wraps each in
 * a round-capped Path inside a 20×20 Canvas that a Viewbox scales to the requested size. The
 * Path's stroke is bound to the Foreground of its nearest Control ancestor, so an icon takes the
 * text color of whatever button or list item holds it. The three-argument Make builds the same
 * tree and then swaps that binding for a fixed brush. It depends on the Path always being the
 * canvas's last child.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Dratazo.Pixel
{
    /// <summary>
    /// Pixel's own icon set, drawn on a 20px grid in a single 1.5px line weight, round
    /// caps and joins.
    /// </summary>
    public static class Icons
    {
        /// <summary>
        /// Keys use the default case-sensitive comparer, so "Move" would not find "move"; every
        /// value is WPF path mini-language with coordinates inside the 0..20 grid that Make's
        /// canvas assumes.
        /// </summary>
        static readonly Dictionary<string, string> Data = new Dictionary<string, string>
        {
            // --- tools -----------------------------------------------------
            // Move: a cross of arrows, the universal "move anything" mark.
            {"move", "M10,2 V18 M2,10 H18 M7.5,4.5 L10,2 L12.5,4.5 M7.5,15.5 L10,18 L12.5,15.5 M4.5,7.5 L2,10 L4.5,12.5 M15.5,7.5 L18,10 L15.5,12.5"},
            {"marquee", "M3,4 H6 M8,4 H12 M14,4 H17 V7 M17,9 V11 M17,13 V16 H14 M12,16 H8 M6,16 H3 V13 M3,11 V9 M3,7 V4"},
            {"ellipse", "M10,3.5 C14,3.5 17.5,6.3 17.5,10 M17.5,10 C17.5,13.7 14,16.5 10,16.5 M10,16.5 C6,16.5 2.5,13.7 2.5,10 M2.5,10 C2.5,6.3 6,3.5 10,3.5"},
            {"lasso", "M6.5,13.5 C3,12 2.5,8.5 4.5,6 C7,3 13.5,2.5 16,5.5 C18,8 16,12 11,13 C9,13.4 7.4,13.3 6.5,13.5 M6.5,13.5 C5,14.5 5.5,16.5 7.5,16.5 C8.5,16.5 9,17.5 8,18.5"},
            {"wand", "M3,17 L12,8 M12,8 L13.5,9.5 M13,2.5 V5 M17.5,7 H15 M16.3,3.7 L14.6,5.4 M9,3.5 L10.2,5.2 M17,11 L15.3,9.8"},
            {"brush", "M17,3 L10.5,10.5 M9.5,9.5 L11.5,11.5 M9.8,11.2 C8,9.8 5.8,10.6 5.5,13 C5.3,14.6 4.4,15.8 3,16.5 C6.5,17.8 10.5,16.5 10.6,12.6"},
            {"pencil", "M4,16 L5,12.2 L13.5,3.7 L16.3,6.5 L7.8,15 Z M11.8,5.4 L14.6,8.2 M5,12.2 L7.8,15"},
            {"eraser", "M8,16.5 L3.5,12 L11,4.5 L16.5,10 L10,16.5 Z M7,8.5 L12.5,14 M8,16.5 H17"},
            {"fill", "M3.5,9.5 L9,4 L15.5,10.5 L10,16 Z M3.5,9.5 H15.5 M9,4 L7,2 M16.8,13 C17.8,14.6 18,15.6 16.8,16.6 C15.6,15.6 15.8,14.6 16.8,13 Z"},
            {"gradient", "M3,4 H17 V16 H3 Z M6,4 V16 M9,4 V16 M12,6.5 V13.5 M14.5,8.5 V11.5"},
            {"eyedropper", "M12.5,4.5 L15.5,7.5 M14,3 C15,2 16.5,2 17.5,3 C18.5,4 18.5,5.5 17.5,6.5 L15.8,8.2 L11.8,4.2 Z M13.8,6.2 L6,14 L5,16.5 L3.5,18 M6,14 L4.5,15.5"},
            {"clone", "M8,2.5 H12 V7 L15.5,9 V12 H4.5 V9 L8,7 Z M4,14.5 H16 V17.5 H4 Z"},
            {"text", "M4,5 V3.5 H16 V5 M10,3.5 V16.5 M7.5,16.5 H12.5"},
            {"shape", "M2.5,8.5 H10.5 V16.5 H2.5 Z M14,2.8 C16,2.8 17.5,4.3 17.5,6.3 C17.5,8.3 16,9.8 14,9.8 C12,9.8 10.5,8.3 10.5,6.3 C10.5,4.3 12,2.8 14,2.8 Z"},
            {"crop", "M5.5,2 V14.5 H18 M2,5.5 H14.5 V18"},
            {"hand", "M7,10 V5 C7,3.8 8.8,3.8 8.8,5 V9 V3.8 C8.8,2.6 10.6,2.6 10.6,3.8 V9 V4.6 C10.6,3.4 12.4,3.4 12.4,4.6 V9.5 V6.5 C12.4,5.3 14.2,5.3 14.2,6.5 V11.5 C14.2,15.5 12.5,17.5 9.8,17.5 C7.4,17.5 6.4,16.3 5,14 L3.6,11.6 C3,10.6 4.4,9.4 5.4,10.4 L7,12"},
            {"zoom", "M8.5,3 C11.5,3 14,5.5 14,8.5 C14,11.5 11.5,14 8.5,14 C5.5,14 3,11.5 3,8.5 C3,5.5 5.5,3 8.5,3 Z M12.5,12.5 L17.5,17.5"},

            // --- tool tabs -------------------------------------------------
            {"image", "M2.5,4 H17.5 V16 H2.5 Z M2.5,13 L7,9 L10.5,12 L13,10 L17.5,14 M13,6.3 C13.8,6.3 14.3,6.8 14.3,7.5 C14.3,8.2 13.8,8.7 13,8.7 C12.2,8.7 11.7,8.2 11.7,7.5 C11.7,6.8 12.2,6.3 13,6.3 Z"},
            {"adjust", "M3,5.5 H17 M3,10 H17 M3,14.5 H17 M7,3.8 V7.2 M13,8.3 V11.7 M9,12.8 V16.2"},
            {"filter", "M10,2.5 L11.6,7.2 L16.5,7.4 L12.6,10.4 L14,15.2 L10,12.4 L6,15.2 L7.4,10.4 L3.5,7.4 L8.4,7.2 Z"},
            {"layer", "M10,3 L17.5,7 L10,11 L2.5,7 Z M2.5,10.5 L10,14.5 L17.5,10.5 M2.5,14 L10,18 L17.5,14"},
            {"select", "M3,4 H5 M7,4 H9 M11,4 H13 M3,6 V8 M3,10 V12 M3,14 H5 M7,14 H8 M13,6 V8 M10,10 L17,12.5 L14,13.5 L16.5,17 L15.2,18 L12.8,14.5 L10.5,16.8 Z"},
            {"view", "M2,10 C4.5,5.5 7.2,4 10,4 C12.8,4 15.5,5.5 18,10 C15.5,14.5 12.8,16 10,16 C7.2,16 4.5,14.5 2,10 Z M10,7.3 C11.5,7.3 12.7,8.5 12.7,10 C12.7,11.5 11.5,12.7 10,12.7 C8.5,12.7 7.3,11.5 7.3,10 C7.3,8.5 8.5,7.3 10,7.3 Z"},

            // --- panel actions ---------------------------------------------
            {"eye", "M2.5,10 C4.8,6 7.3,4.8 10,4.8 C12.7,4.8 15.2,6 17.5,10 C15.2,14 12.7,15.2 10,15.2 C7.3,15.2 4.8,14 2.5,10 Z M10,7.8 C11.2,7.8 12.2,8.8 12.2,10 C12.2,11.2 11.2,12.2 10,12.2 C8.8,12.2 7.8,11.2 7.8,10 C7.8,8.8 8.8,7.8 10,7.8 Z"},
            {"eyeoff", "M2.5,10 C4.8,6 7.3,4.8 10,4.8 C12.7,4.8 15.2,6 17.5,10 C15.2,14 12.7,15.2 10,15.2 C7.3,15.2 4.8,14 2.5,10 Z M4,16 L16,4"},
            {"lock", "M5,9 H15 V17 H5 Z M7,9 V6.5 C7,4.5 8.3,3.2 10,3.2 C11.7,3.2 13,4.5 13,6.5 V9 M10,12 V14"},
            {"unlock", "M5,9 H15 V17 H5 Z M7,9 V6.5 C7,4.5 8.3,3.2 10,3.2 C11.4,3.2 12.4,4 12.8,5.3"},
            {"swap", "M5,14 V7 C5,5.9 5.9,5 7,5 H14 M11.5,2.5 L14,5 L11.5,7.5 M5,14 L2.5,11.5 M5,14 L7.5,11.5"},
            {"plus", "M10,4 V16 M4,10 H16"},
            {"duplicate", "M6.5,6.5 H16.5 V16.5 H6.5 Z M3.5,13.5 V3.5 H13.5"},
            {"trash", "M3.5,5.5 H16.5 M8,5.5 V3.5 H12 V5.5 M5.5,5.5 L6.5,17 H13.5 L14.5,5.5 M8.5,8.5 V14 M11.5,8.5 V14"},
            {"merge", "M5,3 V8 C5,10 10,10 10,12.5 V17 M15,3 V8 C15,10 10,10 10,12.5 M7.5,14.5 L10,17 L12.5,14.5"},
            {"up", "M10,16 V4 M5,9 L10,4 L15,9"},
            {"down", "M10,4 V16 M5,11 L10,16 L15,11"},
            {"close", "M5,5 L15,15 M15,5 L5,15"},
            {"rotate", "M15.5,8 C14.5,5.2 12.4,3.8 10,3.8 C6.6,3.8 3.8,6.6 3.8,10 C3.8,13.4 6.6,16.2 10,16.2 C12.6,16.2 14.8,14.6 15.7,12.3 M16,3.5 V8 H11.5"},
            {"chevron", "M6,8 L10,12 L14,8"},
            {"check", "M4,10.5 L8,14.5 L16,5.5"},
        };

        public static Geometry Geo(string key)
        {
            string d;
            // An unknown key does not throw; it quietly draws the "filter" entry instead, so a
            // misspelt key shows up on screen as the wrong icon rather than as an error.
            if (!Data.TryGetValue(key, out d)) d = Data["filter"];
            // The string is parsed again on each call, so every icon gets its own Geometry.
            var g = Geometry.Parse(d);
            // A frozen Geometry is read-only and can be shared across threads, and WPF does not
            // need to watch it for changes.
            g.Freeze();
            return g;
        }

        public static FrameworkElement Make(string key, double size)
        {
            // The thickness is in grid units and the Viewbox scales it along with the shape: at
            // size 20 the line is 1.5 px, and at size 40 it is 3 px. No Fill is set, so closed
            // figures still draw as outlines only.
            var p = new Path
            {
                Data = Geo(key),
                StrokeThickness = 1.5,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
            };
            // FindAncestor at level 1 picks the nearest Control above the icon. The binding
            // resolves only once the icon is placed in a tree under such a control, and until then
            // the stroke has no brush and nothing is drawn.
            BindingOperations.SetBinding(p, Shape.StrokeProperty,
                new Binding("Foreground") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Control), 1) });
            // Gradient gets a faint wash behind it, everything else is line only.
            if (key == "gradient")
            {
                // The rectangle sits at 3,4 with size 14×12, which matches the gradient icon's
                // outer frame. The angle-0 brush runs left to right from nearly opaque white to
                // fully transparent white, and Opacity 0.35 fades it further. It is white whatever
                // the stroke color is.
                var wash = new Rectangle
                {
                    Width = 14, Height = 12, Margin = new Thickness(3, 4, 0, 0),
                    Fill = new LinearGradientBrush(Color.FromArgb(224, 255, 255, 255),
                                                   Color.FromArgb(0, 255, 255, 255), 0),
                    Opacity = 0.35,
                };
                var c = new Canvas { Width = 20, Height = 20 };
                c.Children.Add(wash);
                // Adding the path after the wash draws it on top and leaves it as the last child,
                // which the fixed-stroke overload relies on.
                c.Children.Add(p);
                return new Viewbox { Width = size, Height = size, Child = c };
            }
            // A Canvas reports no size from its children, so the explicit 20×20 size is what gives
            // the Viewbox something to scale uniformly to size.
            var single = new Canvas { Width = 20, Height = 20 };
            single.Children.Add(p);
            return new Viewbox { Width = size, Height = size, Child = single };
        }

        /// <summary>With a fixed stroke instead of the inherited foreground.</summary>
        public static FrameworkElement Make(string key, double size, Brush stroke)
        {
            var e = Make(key, size);
            // This cast chain works only because both branches of Make return Viewbox → Canvas,
            // with the Path as the final child.
            var p = (Path)((Canvas)((Viewbox)e).Child).Children[((Canvas)((Viewbox)e).Child).Children.Count - 1];
            // Clearing the binding first means the Stroke set next is a plain local value that
            // nothing will override later.
            BindingOperations.ClearBinding(p, Shape.StrokeProperty);
            p.Stroke = stroke;
            return e;
        }
    }
}
