/*
 * Declares the enumerations that name the vector editor's tools, paint kinds, boolean shape
 * operations, alignment modes and stacking moves.
 */
namespace Dratazo.Vector
{
    /// <summary>
    /// Select is listed first, so it is the default value of an unset VTool.
    /// </summary>
    public enum VTool
    {
        Select,
        Direct,
        Pen,
        Pencil,
        Rect,
        Ellipse,
        Polygon,
        Star,
        Line,
        Text,
        Eyedropper,
        Hand,
        Zoom
    }
    /// <summary>
    /// None is listed first, so an unset PaintKind defaults to None.
    /// </summary>
    public enum PaintKind
    {
        None,
        Solid,
        Linear,
        Radial
    }
    public enum BoolOp
    {
        Union,
        Subtract,
        Intersect,
        Exclude
    }
    public enum AlignMode
    {
        Left,
        Center,
        Right,
        Top,
        Middle,
        Bottom
    }
    public enum ArrangeMode
    {
        Front,
        Forward,
        Backward,
        Back
    }
}
