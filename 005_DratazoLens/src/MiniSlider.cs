using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Dratazo.Common;

namespace Dratazo.Lens
{
    /// <summary>A small slider with no label (the thumbnail size). Setting Value from code only
    /// moves the knob; dragging raises ValueChanged with whole numbers.</summary>
    public class MiniSlider : FrameworkElement
    {
        readonly double _min, _max;
        double _value;
        bool _drag;

        public event Action<double> ValueChanged;

        public MiniSlider(double min, double max, double value)
        {
            _min = min; _max = max; _value = value;
            Cursor = Cursors.Hand;
            Focusable = false;
        }

        public double Value
        {
            get { return _value; }
            set { _value = Math.Max(_min, Math.Min(_max, value)); InvalidateVisual(); }
        }

        // The track is inset by the knob's radius at both ends.
        double X(double v) { return 5 + (v - _min) / (_max - _min) * Math.Max(0, ActualWidth - 10); }

        protected override void OnRender(DrawingContext dc)
        {
            var p = Theme.Current;
            double cy = ActualHeight / 2, x = X(_value);
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
            dc.DrawRoundedRectangle(Theme.B(Theme.Mix(p.Window, Colors.White, 0.12)), null, new Rect(5, cy - 1, Math.Max(0, ActualWidth - 10), 2), 1, 1);
            dc.DrawRoundedRectangle(Theme.B(p.Accent), null, new Rect(5, cy - 1, Math.Max(0, x - 5), 2), 1, 1);
            dc.DrawEllipse(Theme.B(_drag ? p.Accent : p.Text), null, new Point(x, cy), 5, 5);
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            _drag = true;
            CaptureMouse();
            MoveTo(e.GetPosition(this).X);
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e) { if (_drag) MoveTo(e.GetPosition(this).X); }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (!_drag) return;
            _drag = false;
            ReleaseMouseCapture();
            InvalidateVisual();
        }

        void MoveTo(double x)
        {
            double v = Math.Round(_min + (x - 5) / Math.Max(1, ActualWidth - 10) * (_max - _min));
            v = Math.Max(_min, Math.Min(_max, v));
            InvalidateVisual();
            if (v == _value) return;
            _value = v;
            if (ValueChanged != null) ValueChanged(v);
        }
    }
}
