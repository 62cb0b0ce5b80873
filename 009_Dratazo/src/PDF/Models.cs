/*
 * Enumerations for tools, page fit, layout, reading tone and annotation kinds.
 */
namespace Dratazo.PDF
{
    public enum Tool
    {
        Select, Hand,
        Highlight, Underline, Strike, Ink, Note, TextBox,
        Rect, Ellipse, Line, Arrow,
        Stamp, Signature, FillText, Check, Cross, Date
    }

    public enum FitMode { None, Width, Page }
    public enum ViewMode { Continuous, Single, Spread }
    public enum ReadingTone { Normal, Night, Sepia }

    /// <summary>
    /// Keeps Tool's order without Select, Hand and Date, but the numbers differ: Tool.Highlight is
    /// 2 while AnnotKind.Highlight is 0.
    /// </summary>
    public enum AnnotKind
    {
        Highlight, Underline, Strike, Ink, Note, TextBox,
        Rect, Ellipse, Line, Arrow,
        Stamp, Signature,
        FillText, Check, Cross
    }
}
