/*
 * Draws whatever the caller's Paint delegate renders, above a transparent rectangle that fills the
 * element.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Dratazo.Cut {
    /// <summary>A hit-testable element that draws through a delegate.</summary>
    public class DrawHost : FrameworkElement {
        public Action<DrawingContext> Paint;

        protected override void OnRender(DrawingContext dc) {
            // A transparent fill still counts for hit testing, so clicks register anywhere in the
            // element.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
            if (Paint != null) Paint(dc);
        }
    }
}
