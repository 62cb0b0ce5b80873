/*
 * Lays out pages on one WPF element: each Slot holds a page, its position in board coordinates and
 * its own DrawingVisual, and Board hosts those visuals with an Overlay on top and a Paste
 * background beneath.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Dratazo.Layout
{
    public class Slot
    {
        public Page Page;
        public int Index;
        public bool Right;
        public Point Origin;            // top-left in board coords
        /// <summary>
        /// The size comes from the document, so every slot of one document gets the same size.
        /// </summary>
        public Rect Rect(LayDoc d) => new Rect(Origin, new Size(d.PageW, d.PageH));
        public DrawingVisual Visual = new DrawingVisual();
    }

    // Hosts page visuals and an overlay visual in scene coordinates.
    public class Board : FrameworkElement
    {
        readonly VisualCollection _visuals;
        public readonly DrawingVisual Overlay = new DrawingVisual();
        public Size Extent = new Size(800, 600);
        public Brush Paste;             // colour around the page

        public Board()
        {
            _visuals = new VisualCollection(this);
            Focusable = true;
            FocusVisualStyle = null;
        }

        /// <summary>
        /// Clearing first detaches the visuals, since a visual can have only one parent; Overlay is
        /// added last so it renders above the pages.
        /// </summary>
        public void SetSlots(List<Slot> slots)
        {
            _visuals.Clear();
            foreach (var s in slots) _visuals.Add(s.Visual);
            _visuals.Add(Overlay);
            InvalidateMeasure();
        }

        protected override int VisualChildrenCount => _visuals.Count;
        protected override Visual GetVisualChild(int index) => _visuals[index];
        /// <summary>
        /// Layout size is Extent whatever space is offered; assigning Extent alone starts no new
        /// layout pass, while SetSlots does.
        /// </summary>
        protected override Size MeasureOverride(Size available) => Extent;
        protected override Size ArrangeOverride(Size final) => Extent;

        protected override void OnRender(DrawingContext dc)
        {
            // The transparent fallback still makes the whole extent hit-testable.
            dc.DrawRectangle(Paste ?? Brushes.Transparent, null, new Rect(new Point(0, 0), Extent));
        }
    }
}
