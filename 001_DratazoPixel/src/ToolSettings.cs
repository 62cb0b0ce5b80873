/*
 * Holds the active tool, per-tool options and colors as public fields, with SizeFor and SetSize
 * mapping a tool to its own size field.
 */
using System;
using System.Collections.Generic;

namespace Dratazo.Pixel
{
    /// <summary>Current per-tool option values.</summary>
    public class ToolSettings
    {
        public Tool Current = Tool.Brush;
        public double BrushSize = 24, Hardness = .75, Opacity = 1, Flow = 1;
        public double PencilSize = 1, EraserSize = 40, CloneSize = 40;
        public int Tolerance = 32;
        public bool Contiguous = true, SampleAll, Radial, Reverse;
        public double GradientOpacity = 1, FillOpacity = 1;
        public ShapeKind Shape;
        public bool ShapeFill = true, ShapeNewLayer = true;
        public double StrokeWidth = 6;
        public string FontName = "Segoe UI"; public double FontSize = 72;
        public bool Bold, Italic;
        public SelMode SelMode;
        /// <summary>
        /// The hex literals exceed int.MaxValue, so unchecked keeps their bit patterns as negative
        /// ints.
        /// </summary>
        public int Fg = unchecked((int)0xFF000000), Bg = unchecked((int)0xFFFFFFFF);
        public readonly List<int> Recent = new List<int>();

        public double SizeFor(Tool t)
        {
            // Pencil, Eraser and Clone keep separate sizes; every other tool shares BrushSize.
            switch (t) { case Tool.Pencil: return PencilSize; case Tool.Eraser: return EraserSize; case Tool.Clone: return CloneSize; default: return BrushSize; }
        }
        public void SetSize(Tool t, double v)
        {
            // Clamps before storing, so 0 becomes 1 and 5000 becomes 2000.
            v = Math.Max(1, Math.Min(2000, v));
            switch (t) { case Tool.Pencil: PencilSize = v; break; case Tool.Eraser: EraserSize = v; break; case Tool.Clone: CloneSize = v; break; default: BrushSize = v; break; }
        }
    }
}
