using System.Windows;

namespace Dratazo.Layout
{
    /// <summary>Bir çerçevenin içindeki şeklin gösterim şekli.</summary>
    public enum FitMode { Fill, Fit, Center }

    public enum ItemKind { Text, Image, Rect, Ellipse, Line, Group }

    public enum Tool { Select, Text, Image, Rect, Ellipse, Line, Hand }

    /// <summary>Yazı kutusunun dikey hizalaması.</summary>
    public enum VAlign { Top, Middle, Bottom }

    public enum WrapMode
    {
        None,
        BoundingBox,
    }
}
