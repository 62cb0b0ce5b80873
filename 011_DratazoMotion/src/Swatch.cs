/*
 * A clickable colour chip. Its background shows only the RGB part of the colour, fully opaque. A
 * click opens the shared colour dialog seeded with the current colour, keeps the existing alpha
 * over the result, and raises Picked with the combined colour. A cancelled dialog leaves the chip
 * unchanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Dratazo.Common;

namespace Dratazo.Motion {
    public class Swatch : Border {
        Color _c;
        public event Action<Color> Picked;
        public Swatch(Color c, double w, double h) {
            Width = w; Height = h;
            CornerRadius = new CornerRadius(3);
            BorderBrush = Theme.B(Theme.Current.Border);
            BorderThickness = new Thickness(1);
            Cursor = Cursors.Hand;
            Color = c;
            ToolTip = "Click to pick a colour";
            MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e) {
                e.Handled = true;
                Window w2 = Window.GetWindow(this);
                Color? c2 = Common.Dialogs.PickColor(w2, "Colour", _c);
                // Setting Color goes through the property setter, so the background updates before
                // Picked fires.
                if (c2.HasValue) { Color = Color.FromArgb(_c.A, c2.Value.R, c2.Value.G, c2.Value.B); if (Picked != null) Picked(Color); }
            };
            // Both press and release are marked handled so the click doesn't also reach containers
            // such as a clickable header.
            MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) { e.Handled = true; };
        }

        public Color Color {
            get { return _c; }
            // Alpha is dropped for display only; the stored colour keeps it.
            set { _c = value; Background = new SolidColorBrush(Color.FromRgb(value.R, value.G, value.B)); }
        }
    }
}
