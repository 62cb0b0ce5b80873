/*
 * Paints a WPF ruler along one edge of a view, mapping page values in Unit to screen pixels
 * through Origin and Zoom. Callers set the public fields and OnRender reads them on each pass;
 * they are plain fields, so changing one does not itself trigger a repaint.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Dratazo.Common;

namespace Dratazo.Layout
{
    // Ruler drawn with FormattedText. Vertical=true -> runs down the side, ticks grow from the right edge.
    public class Ruler : FrameworkElement
    {
        public bool Vertical;
        public double Origin;            // screen px of page zero
        public double Zoom = 1.0;
        public string Unit = "mm";
        public double Mouse = double.NaN;

        private readonly Brush _bg, _fg, _tick, _accent;

        public Ruler(bool vertical)
        {
            Vertical = vertical;
            var p = Theme.Current;
            _bg = Theme.B(p.Window);
            _fg = Theme.B(p.SubText);
            _tick = Theme.B(Theme.Mix(p.SubText, p.Window, .45));
            _accent = Theme.B(p.Accent);
            ClipToBounds = true;
            Cursor = vertical ? Cursors.SizeWE : Cursors.SizeNS;
        }

        protected override void OnRender(DrawingContext dc)
        {
            double len = Vertical ? ActualHeight : ActualWidth;
            double thick = Vertical ? ActualWidth : ActualHeight;
            dc.DrawRectangle(_bg, null, new Rect(0, 0, ActualWidth, ActualHeight));
            var pen = new Pen(_tick, 1);
            if (Vertical)
                dc.DrawLine(pen, new Point(thick - .5, 0), new Point(thick - .5, len));
            else
                dc.DrawLine(pen, new Point(0, thick - .5), new Point(len, thick - .5));
            // Pixels per one Unit at the current zoom; all tick values below are measured in Unit.
            double pxPerMm = Units.ToPx(1, Unit) * Zoom;
            if (pxPerMm <= 0) return;
            // Step so major ticks are >=64px apart, with minors at 1/10th, 1/5th or 1/2
            double[] steps = { .1, .25, .5, 1, 2, 5, 10, 20, 25, 50, 100, 200, 250, 500, 1000, 2000, 5000 };
            double major = 1000;
            // Takes the first step that spans at least 64px, e.g. at 3.78 px per unit, 10 gives
            // 37.8px and 20 gives 75.6px, so major is 20; if no step reaches 64px, major stays
            // 1000.
            foreach (var s in steps) { if (s * pxPerMm >= 64) { major = s; break; } }
            // Majors that are multiples of 10 split into tenths (20 gives minor 2), others into
            // fifths (25 gives minor 5).
            int divs = (major >= 10 && major / 10 % 1 == 0 && major % 5 == 0) ? 10 : 5;
            // Falls back to halves when minor ticks would sit under 4px apart.
            if (major * pxPerMm / divs < 4) divs = 2;
            double minor = major / divs;
            // Starts at the last major at or before the left or top edge, so minors stay aligned
            // to majors.
            double start = Math.Floor((0 - Origin) / pxPerMm / major) * major;
            double end = (len - Origin) / pxPerMm;
            var face = TextEngine.Face("Segoe UI", false, false);
            var penT = new Pen(_tick, 1);
            for (double v = start; v <= end + major; v += minor)
            {
                // Rounding and adding .5 centres the 1px line on a pixel so it draws sharp.
                double px = Math.Round(Origin + v * pxPerMm) + .5;
                if (px < -2 || px > len + 2) continue;
                // Repeated addition of minor drifts slightly, so major and half-major detection
                // uses a 1e-6 tolerance.
                bool isMaj = Math.Abs(v / major - Math.Round(v / major)) < 1e-6;
                double h = isMaj ? thick : Math.Abs(v / (major / 2) - Math.Round(v / (major / 2))) < 1e-6 ? thick * .45 : thick * .25;
                if (Vertical) dc.DrawLine(penT, new Point(thick - h, px), new Point(thick, px));
                else          dc.DrawLine(penT, new Point(px, thick - h), new Point(px, thick));
                if (isMaj)
                {
                    var t = new FormattedText(Math.Round(v, 2).ToString(CultureInfo.InvariantCulture),
                        CultureInfo.InvariantCulture, FlowDirection.LeftToRight, face, 9, _fg);
                    if (Vertical)
                    {
                        // Rotates the label about its anchor so it reads along the vertical ruler.
                        dc.PushTransform(new RotateTransform(-90, 2, px - 3));
                        dc.DrawText(t, new Point(2 - t.Width, px - 3 - 0));
                        dc.Pop();
                    }
                    else dc.DrawText(t, new Point(px + 3, 1));
                }
            }
            // Mouse is a screen coordinate along the ruler; NaN hides the marker.
            if (!double.IsNaN(Mouse))
            {
                var pm = new Pen(_accent, 1);
                if (Vertical) dc.DrawLine(pm, new Point(0, Mouse), new Point(thick, Mouse));
                else          dc.DrawLine(pm, new Point(Mouse, 0), new Point(Mouse, thick));
            }
        }
    }
}
