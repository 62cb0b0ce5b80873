/*
 * Declares two plain enumerations, one for editing tools and one for shape kinds, with no logic.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace Dratazo.Motion
{
    public enum Tool { Select, Hand, Rect, Ellipse, Polygon, Star, Pen, Text }
    /// <summary>
    /// Values do not map one-to-one onto Tool: Path has no same-named tool, while Tool adds Select,
    /// Hand, Pen and Text.
    /// </summary>
    public enum ShapeKind { Rectangle, Ellipse, Polygon, Star, Path }
}
