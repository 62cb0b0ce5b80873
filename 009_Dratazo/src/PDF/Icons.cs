/*
 * Builds small stroked line icons from a fixed table of path-markup strings keyed by name. Make
 * parses a key's markup into a frozen Geometry on first use and caches it, so every later icon
 * with that key shares one geometry object. Each call still builds a new Path on a 16-unit Canvas
 * inside a Viewbox, so one drawing scales to any requested size. The stroke colour comes from the
 * Foreground of the nearest enclosing Control.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows;
using WpfPath = System.Windows.Shapes.Path;

namespace Dratazo.PDF
{
    /// <summary>Single-stroke 16px glyph library (line-icon style). Glyphs are parsed
    /// once and shared; tinted via the enclosing control's Foreground.</summary>
    public static class Icons
    {
        /// <summary>
        /// Filled lazily by Make. A key missing from Paths is cached as Geometry.Empty, so Paths is
        /// searched only once for that key.
        /// </summary>
        static readonly Dictionary<string, Geometry> _cache = new Dictionary<string, Geometry>();
        /// <summary>
        /// Markup is drawn in a 16 by 16 coordinate space, which matches the Canvas in Make. Make
        /// sets no Fill, so closing a figure with Z only joins its outline.
        /// </summary>
        static readonly Dictionary<string, string> Paths = new Dictionary<string, string>
        {
            { "select", "M4,2 L4,13 L6.8,10.4 L9,14.6 L10.9,13.7 L8.7,9.6 L12.4,9.4 Z" },
            { "hand", "M5,9.2 L5,4.6 A1,1 0 0 1 7,4.6 L7,8 M7,7.6 L7,3.2 A1,1 0 0 1 9,3.2 L9,8 M9,7.6 L9,3.9 A1,1 0 0 1 11,3.9 L11,8.4 M11,6.6 A1,1 0 0 1 13,6.6 L13,10 C13,13 11.2,14.8 8.6,14.8 C6.6,14.8 5.6,13.9 4.6,12.4 L2.9,9.9 A1,1 0 0 1 4.6,8.9 L5,9.5" },
            { "highlight", "M6.6,11.6 L4.4,9.4 L10.4,3.4 L12.6,5.6 Z M4.4,9.4 L2.8,13 L6.6,11.6 M1.8,14.6 L14.2,14.6" },
            { "underline", "M5,2.8 L5,8 A3,3 0 0 0 11,8 L11,2.8 M3.4,13.6 L12.6,13.6" },
            { "strike", "M11,4.6 C10,2.9 6.1,2.8 5.6,5 C5.2,6.9 11,7.4 11,10.4 C11,13.1 6.4,13.6 4.9,11.5 M2.4,8 L13.6,8" },
            { "ink", "M2,12.4 C4,6 6,6 6.5,9 C7,12 9,12 10,8 C10.8,5 12.5,4.5 14,6.2" },
            { "note", "M3,2.5 L13,2.5 L13,10 L9.8,13.5 L3,13.5 Z M13,10 L9.8,10 L9.8,13.5 M5.4,6 L10.6,6 M5.4,8.4 L8.4,8.4" },
            { "textbox", "M2.5,3 L13.5,3 L13.5,13 L2.5,13 Z M5.4,5.8 L10.6,5.8 M8,5.8 L8,10.6" },
            { "rect", "M2.5,4 L13.5,4 L13.5,12 L2.5,12 Z" },
            { "ellipse", "M2,8 A6,4.6 0 1 1 14,8 A6,4.6 0 1 1 2,8 Z" },
            { "line", "M3,13 L13,3" },
            { "arrow", "M3,13 L13,3 M7.6,3 L13,3 L13,8.4" },
            { "shapes", "M2.5,7.5 L8,7.5 L8,13.5 L2.5,13.5 Z M8.6,5 A3,3 0 1 1 14.6,5 A3,3 0 1 1 8.6,5 Z" },
            { "stamp", "M6,2.4 L10,2.4 L9.2,7.8 L13.2,8.9 L13.2,11.4 L2.8,11.4 L2.8,8.9 L6.8,7.8 Z M2.8,14 L13.2,14" },
            { "sign", "M1.8,11 C3.4,6 5,2.8 6,3.9 C7,5 4,12 5.6,12 C7,12 8,8 9,8.5 C10,9 9.6,11 11,10.5 C12,10.2 12.6,9.5 14.2,9.5 M1.8,14 L14.2,14" },
            { "filltext", "M1.8,5.2 L14.2,5.2 L14.2,11.4 L1.8,11.4 Z M5.4,6.8 L5.4,9.8 M4.4,6.8 L6.4,6.8 M4.4,9.8 L6.4,9.8 M8.4,9.4 L12,9.4" },
            { "check", "M3,8.6 L6.5,12 L13,4.4" },
            { "cross", "M4,4 L12,12 M12,4 L4,12" },
            { "date", "M2.5,4 L13.5,4 L13.5,13.5 L2.5,13.5 Z M2.5,7 L13.5,7 M5.5,2.4 L5.5,5 M10.5,2.4 L10.5,5 M5,9.6 L6.4,9.6 M8,9.6 L9.4,9.6 M5,11.6 L6.4,11.6" },
            { "organise", "M2.5,2.5 L7,2.5 L7,7 L2.5,7 Z M9,2.5 L13.5,2.5 L13.5,7 L9,7 Z M2.5,9 L7,9 L7,13.5 L2.5,13.5 Z M9,9 L13.5,9 L13.5,13.5 L9,13.5 Z" },
            { "sidebar", "M2.5,3 L13.5,3 L13.5,13 L2.5,13 Z M6.2,3 L6.2,13" },
            { "dock", "M2.5,3 L13.5,3 L13.5,13 L2.5,13 Z M9.8,3 L9.8,13" },
            { "single", "M4.5,2.5 L11.5,2.5 L11.5,13.5 L4.5,13.5 Z" },
            { "continuous", "M4.5,0.8 L11.5,0.8 L11.5,6.6 L4.5,6.6 Z M4.5,9.4 L11.5,9.4 L11.5,15.2 L4.5,15.2 Z" },
            { "spread", "M1.5,3.5 L7.5,3.5 L7.5,12.5 L1.5,12.5 Z M8.5,3.5 L14.5,3.5 L14.5,12.5 L8.5,12.5 Z" },
            { "night", "M10.5,2.4 A6,6 0 1 0 13.6,11 A4.8,4.8 0 0 1 10.5,2.4 Z" },
            { "fullscreen", "M2.5,6 L2.5,2.5 L6,2.5 M10,2.5 L13.5,2.5 L13.5,6 M13.5,10 L13.5,13.5 L10,13.5 M6,13.5 L2.5,13.5 L2.5,10" },
            { "rotate", "M12.6,8 A4.6,4.6 0 1 1 10.9,4.4 M11.1,1.6 L11.1,4.6 L8.1,4.6" },
            { "rotateleft", "M3.4,8 A4.6,4.6 0 1 0 5.1,4.4 M4.9,1.6 L4.9,4.6 L7.9,4.6" },
            { "blank", "M4,2.5 L10,2.5 L12.5,5 L12.5,13.5 L4,13.5 Z M10,2.5 L10,5 L12.5,5 M8.2,7.4 L8.2,11.4 M6.2,9.4 L10.2,9.4" },
            { "insert", "M3,2.5 L9,2.5 L11.5,5 L11.5,9 M3,2.5 L3,13.5 L8,13.5 M12,10 L12,15 M9.5,12.5 L14.5,12.5" },
            { "extract", "M3,2.5 L9,2.5 L11.5,5 L11.5,8 M3,2.5 L3,13.5 L8.5,13.5 M10,12.5 L14.6,12.5 M12.6,10.5 L14.6,12.5 L12.6,14.5" },
            { "split", "M8,1.5 L8,14.5 M2.5,4 L6,4 L6,12 L2.5,12 M13.5,4 L10,4 L10,12 L13.5,12" },
            { "combine", "M2.5,3 L7,3 L7,9 L2.5,9 Z M9,7 L13.5,7 L13.5,13 L9,13 Z M7,6 L9.4,6 L9.4,7" },
            { "trash", "M3,4.5 L13,4.5 M6.2,4.5 L6.6,2.6 L9.4,2.6 L9.8,4.5 M4.4,4.5 L5.2,13.6 L10.8,13.6 L11.6,4.5 M7,7 L7,11.4 M9,7 L9,11.4" },
            { "comments", "M2.5,3 L13.5,3 L13.5,10.5 L7.5,10.5 L4.5,13.4 L4.5,10.5 L2.5,10.5 Z M5,6 L11,6 M5,8 L9,8" },
            { "props", "M2.5,4.5 L13.5,4.5 M2.5,11.5 L13.5,11.5 M6,2.6 L6,6.4 M10,9.6 L10,13.4" },
            { "search", "M6.8,2.4 A4.4,4.4 0 1 1 6.79,2.4 Z M10,10 L14,14" },
            { "outline", "M2.6,3.6 L4,3.6 M6,3.6 L13.4,3.6 M4.6,7.8 L6,7.8 M8,7.8 L13.4,7.8 M4.6,12 L6,12 M8,12 L13.4,12" },
            { "pages", "M3,2.5 L9.5,2.5 L9.5,10.5 L3,10.5 Z M6.5,10.5 L6.5,13.5 L13,13.5 L13,5.5 L9.5,5.5" },
        };

        /// <summary>
        /// Returns a new element on every call; only the geometry is shared. size is the Viewbox
        /// edge, and the 16-unit drawing is scaled uniformly to fit it.
        /// </summary>
        public static FrameworkElement Make(string key, double size = 16)
        {
            Geometry g;
            if (!_cache.TryGetValue(key, out g))
            {
                string d;
                // An unknown key gives an empty geometry, which yields an invisible icon of the
                // requested size instead of an exception.
                g = Paths.TryGetValue(key, out d) ? Geometry.Parse(d) : Geometry.Empty;
                // Freezing makes the geometry read-only, which lets the one cached instance serve
                // as Data for many Path elements.
                g.Freeze(); _cache[key] = g;
            }
            // StrokeThickness is in the 16-unit space and scales with the Viewbox. At size 24 the
            // factor is 24 / 16 = 1.5, so the drawn line is about 1.35 × 1.5 ≈ 2.0 units wide.
            var p = new WpfPath { Data = g, StrokeThickness = 1.35, StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round };
            // AncestorLevel 1 picks the closest Control above the icon, so a hosting button
            // recolours the glyph when its Foreground changes. Until the icon sits inside a
            // Control, the binding has no source, the stroke stays unset and nothing is drawn.
            p.SetBinding(WpfPath.StrokeProperty, new System.Windows.Data.Binding("Foreground") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(Control), 1) });
            var vb = new Viewbox { Width = size, Height = size, Stretch = Stretch.Uniform };
            // The fixed 16 by 16 Canvas gives the Viewbox a stable extent to scale, even where a
            // glyph does not fill it.
            var c = new Canvas { Width = 16, Height = 16 }; c.Children.Add(p);
            vb.Child = c; vb.SnapsToDevicePixels = true; return vb;
        }
    }
}
