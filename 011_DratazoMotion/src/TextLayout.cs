using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Dratazo.Motion
{
    /// <summary>Shows a drawing, offset so its bounds start at the element's origin.</summary>
    public class DrawingHost : FrameworkElement
    {
        readonly Drawing _d;
        readonly Rect _b;

        public DrawingHost(Drawing d, Rect b)
        {
            _d = d;
            _b = b;
            // A minimum of 1 keeps an element with empty or zero-size bounds measurable.
            Width = Math.Max(1, b.Width);
            Height = Math.Max(1, b.Height);
            // Display only; mouse input passes through to whatever lies beneath.
            IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext dc)
        {
            // Shifts the drawing so the top-left of _b lands at (0,0), matching the Width and
            // Height set from _b.
            dc.PushTransform(new TranslateTransform(-_b.X, -_b.Y));
            dc.DrawDrawing(_d);
            dc.Pop();
        }
    }

    public class TextGlyph
    {
        public string Ch;
        public FormattedText Ft;   // one character
        public double X, Y, W, H;  // position of the character inside the layout
        public int Index;          // 0..n-1
    }

    public class TextLayout
    {
        public List<TextGlyph> Glyphs = new List<TextGlyph>();
        public Rect Bounds;
        public int Count;
    }
}
