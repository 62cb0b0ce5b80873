namespace Dratazo.Pixel
{
    /// <summary>The tools of the rail, in its order.</summary>
    public enum Tool { Move, RectSelect, EllipseSelect, Lasso, Wand, Brush, Pencil, Eraser, Fill, Gradient, Eyedropper, Clone, Text, Shape, Crop, Hand, Zoom }

    /// <summary>Layer blend modes. The names are saved in .cwpx files.</summary>
    public enum BlendMode { Normal, Multiply, Screen, Overlay, Darken, Lighten, Difference, Add }

    public enum ShapeKind { Rectangle, Ellipse, Line }

    public enum StrokeKind { Brush, Pencil, Eraser, Clone }
}
