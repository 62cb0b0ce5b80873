using System;
using System.Windows;
using System.Windows.Media;

namespace Dratazo.Motion
{
    /// <summary>Tiny inert FrameworkElement whose only job is to own a DrawingContext.</summary>
    internal class PaintLayer : FrameworkElement
    {
        private readonly Action<DrawingContext> _paint;
        public PaintLayer(Action<DrawingContext> paint)
        {
            _paint = paint;
            // Hit testing is off so clicks pass through to elements underneath; this layer never
            // becomes a mouse target.
            IsHitTestVisible = false;
        }
        /// <summary>
        /// WPF calls this whenever the element is rendered or invalidated, so the delegate must
        /// redraw everything each time.
        /// </summary>
        protected override void OnRender(DrawingContext dc) => _paint(dc);
    }
}
