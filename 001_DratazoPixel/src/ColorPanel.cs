/*
 * Edits either the editor's foreground or its background colour through five inputs: the two
 * swatches, a hex box, a saturation/value square, a hue strip and a row of recent colours. Drags
 * and hex entry go through SetTarget, which writes the colour to the Editor with _sync raised. The
 * constructor subscribes Sync to the editor's ColorsChanged event, and Sync either just repaints
 * (while _sync is set) or rebuilds the panel's HSV state from the target colour. Dragging only
 * changes the colour, while releasing the mouse or applying a new hex value calls Commit, which
 * passes the colour to the editor's UseColor.
 */
using Dratazo.Common;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace Dratazo.Pixel
{
    /// <summary>
    /// Hex entry for an accurate colour,
    /// a saturation/value picker plus a hue strip for everything in between,
    /// and a row of recently worn colours so earlier finds are never lost.
    /// </summary>
    public class ColorPanel : StackPanel
    {
        readonly Editor _ed;
        /// <summary>
        /// _editBg picks which of the two editor colours every control reads and writes; _sync is
        /// true only for the duration of SetTarget's call into the editor.
        /// </summary>
        bool _editBg, _sync;
        /// <summary>
        /// The panel's own HSV state: hue in degrees, saturation and value in 0..1; kept apart from
        /// the packed colour so a hue survives picks of grey or black.
        /// </summary>
        double _h, _s, _v;
        readonly Border _fg = new Border(), _bg = new Border();
        readonly TextBox _hex = new TextBox();
        readonly Grid _sv = new Grid();
        readonly Rectangle _svHue = new Rectangle();
        readonly Ellipse _svThumb = new Ellipse();
        readonly Grid _hue = new Grid();
        readonly Border _hueThumb = new Border();
        readonly WrapPanel _recent = new WrapPanel();
        /// <summary>
        /// Copy of the recent list as last drawn, letting RefreshRecent skip rebuilding when
        /// nothing changed.
        /// </summary>
        readonly List<int> _shownRecent = new List<int>();

        public ColorPanel(Editor ed)
        {
            _ed = ed;
            Palette p = Theme.Current;
            Margin = new Thickness(14, 0, 14, 12);

            // current colours, with swap and reset to black and white
            DockPanel cur = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            Grid sw = new Grid { Width = 50, Height = 44 };
            _bg.Width = 28; _bg.Height = 28;
            _bg.HorizontalAlignment = HorizontalAlignment.Right;
            _bg.VerticalAlignment = VerticalAlignment.Bottom;
            _fg.Width = 28; _fg.Height = 28;
            _fg.HorizontalAlignment = HorizontalAlignment.Left;
            _fg.VerticalAlignment = VerticalAlignment.Top;
            foreach (Border sb in new[] { _bg, _fg })
            {
                sb.CornerRadius = new CornerRadius(5);
                sb.BorderThickness = new Thickness(2);
                sb.Cursor = Cursors.Hand;
                sb.Effect = new DropShadowEffect { BlurRadius = 6, ShadowDepth = 1, Opacity = .4 };
            }
            _fg.ToolTip = "Foreground colour (click to edit)";
            _bg.ToolTip = "Background colour (click to edit)";
            // Clicking a swatch only switches which colour is edited; Sync then reloads the square
            // and strip from that colour.
            _fg.MouseLeftButtonDown += delegate { _editBg = false; Sync(); };
            _bg.MouseLeftButtonDown += delegate { _editBg = true; Sync(); };
            sw.Children.Add(_bg); sw.Children.Add(_fg);
            DockPanel.SetDock(sw, Dock.Left);
            cur.Children.Add(sw);

            StackPanel mid = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 6, 0) };
            mid.Children.Add(Card.SmallIcon("swap", "Swap colours (X)", delegate { _ed.SwapColors(); }));
            Button reset = new Button { Width = 26, Height = 22, Padding = new Thickness(0), ToolTip = "Reset to black and white (D)", Focusable = false };
            Grid rg = new Grid { Width = 14, Height = 14 };
            rg.Children.Add(new Border { Width = 9, Height = 9, Background = Brushes.White, BorderBrush = Brushes.Black, BorderThickness = new Thickness(.5), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom });
            rg.Children.Add(new Border { Width = 9, Height = 9, Background = Brushes.Black, BorderBrush = Brushes.White, BorderThickness = new Thickness(.5), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top });
            reset.Content = rg;
            reset.Click += delegate { _ed.ResetColors(); };
            mid.Children.Add(reset);
            DockPanel.SetDock(mid, Dock.Left);
            cur.Children.Add(mid);

            StackPanel hx = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            TextBlock hexLabel = Theme.Text("Hex", 11, Theme.B(p.SubText));
            hexLabel.Margin = new Thickness(1, 0, 0, 3);
            hx.Children.Add(hexLabel);
            _hex.Height = 26; _hex.FontFamily = new FontFamily("Consolas"); _hex.FontSize = 12.5;
            // Seven characters fit a '#' followed by six hex digits.
            _hex.MaxLength = 7;
            // ClearFocus also raises LostKeyboardFocus, so ApplyHex can run a second time; once
            // the colour is already set it then only rewrites the text.
            _hex.KeyDown += delegate (object s, KeyEventArgs e) { if (e.Key == Key.Return) { ApplyHex(); Keyboard.ClearFocus(); e.Handled = true; } };
            _hex.LostKeyboardFocus += delegate { ApplyHex(); };
            hx.Children.Add(_hex);
            cur.Children.Add(hx);
            Children.Add(cur);

            // saturation/value square with the current hue behind it
            _sv.Height = 132; _sv.Cursor = Cursors.Cross; _sv.ClipToBounds = true;
            _svHue.RadiusX = 4; _svHue.RadiusY = 4;
            _sv.Children.Add(_svHue);
            // The white-to-transparent gradient at angle 0 fades saturation along X over the hue
            // fill, and the transparent-to-black one at angle 90 below it darkens value down Y,
            // matching the mapping in PickSV.
            _sv.Children.Add(new Rectangle
            {
                RadiusX = 4, RadiusY = 4,
                Fill = new LinearGradientBrush(Colors.White, Color.FromArgb(0, 255, 255, 255), 0)
            });
            _sv.Children.Add(new Rectangle
            {
                RadiusX = 4, RadiusY = 4,
                Fill = new LinearGradientBrush(Color.FromArgb(0, 0, 0, 0), Colors.Black, 90)
            });
            // Not hit-testable, so clicks on the thumb land on _sv itself.
            System.Windows.Controls.Canvas thumbs = new System.Windows.Controls.Canvas { IsHitTestVisible = false };
            _svThumb.Width = 12; _svThumb.Height = 12;
            _svThumb.Stroke = Brushes.White; _svThumb.StrokeThickness = 2;
            _svThumb.Effect = new DropShadowEffect { BlurRadius = 3, ShadowDepth = 0, Opacity = .8 };
            thumbs.Children.Add(_svThumb);
            _sv.Children.Add(thumbs);
            // Capturing keeps the drag alive when the pointer leaves the square; PickSV clamps
            // outside positions to the edges.
            _sv.MouseLeftButtonDown += delegate (object s, MouseButtonEventArgs e) { _sv.CaptureMouse(); PickSV(e.GetPosition(_sv)); e.Handled = true; };
            _sv.MouseMove += delegate (object s, MouseEventArgs e) { if (_sv.IsMouseCaptured) PickSV(e.GetPosition(_sv)); };
            // The colour is committed once, on release, not on every move.
            _sv.MouseLeftButtonUp += delegate { _sv.ReleaseMouseCapture(); Commit(); };
            // PlaceThumbs works from ActualWidth and ActualHeight, which are zero before layout,
            // so thumbs are repositioned whenever the size changes.
            _sv.SizeChanged += delegate { PlaceThumbs(); };
            Children.Add(_sv);

            // hue strip
            _hue.Height = 14; _hue.Margin = new Thickness(0, 10, 0, 0); _hue.Cursor = Cursors.Hand;
            LinearGradientBrush rain = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
            for (int i = 0; i <= 6; i++) // the hue circle in 60-degree steps
            {
                int rr, gg, bb;
                // Builds seven stops at 0, 1/6 … 1; for i = 6 the hue is 359.9, which is then
                // replaced by pure red so both ends of the strip match.
                Hsv(i * 60 % 360 + (i == 6 ? 359.9 : 0), 1, 1, out rr, out gg, out bb);
                if (i == 6) { rr = 255; gg = 0; bb = 0; } // close the loop back to red
                rain.GradientStops.Add(new GradientStop(Color.FromRgb((byte)rr, (byte)gg, (byte)bb), i / 6.0));
            }
            _hue.Children.Add(new Border { CornerRadius = new CornerRadius(7), Background = rain });
            System.Windows.Controls.Canvas hueLayer = new System.Windows.Controls.Canvas { IsHitTestVisible = false };
            _hueThumb.Width = 8; _hueThumb.Height = 18;
            _hueThumb.CornerRadius = new CornerRadius(3);
            _hueThumb.BorderBrush = Brushes.White; _hueThumb.BorderThickness = new Thickness(2);
            _hueThumb.Effect = new DropShadowEffect { BlurRadius = 3, ShadowDepth = 0, Opacity = .8 };
            // Lifting the 18-high thumb by 2 centres it on the 14-high strip.
            System.Windows.Controls.Canvas.SetTop(_hueThumb, -2);
            hueLayer.Children.Add(_hueThumb);
            _hue.Children.Add(hueLayer);
            _hue.MouseLeftButtonDown += delegate (object s, MouseButtonEventArgs e) { _hue.CaptureMouse(); PickHue(e.GetPosition(_hue).X); e.Handled = true; };
            _hue.MouseMove += delegate (object s, MouseEventArgs e) { if (_hue.IsMouseCaptured) PickHue(e.GetPosition(_hue).X); };
            _hue.MouseLeftButtonUp += delegate { _hue.ReleaseMouseCapture(); Commit(); };
            Children.Add(_hue);

            // recently worn colours
            TextBlock recentLabel = Theme.Text("Recent", 11, Theme.B(p.SubText));
            recentLabel.Margin = new Thickness(1, 12, 0, 5);
            Children.Add(recentLabel);
            _recent.MinHeight = 20;
            Children.Add(_recent);

            ed.ColorsChanged += Sync;
            Sync();
        }

        int Target { get { return _editBg ? _ed.T.Bg : _ed.T.Fg; } }

        /// <summary>
        /// Raising _sync tells Sync, if the editor fires ColorsChanged during this write, to keep
        /// the panel's HSV instead of recomputing it.
        /// </summary>
        void SetTarget(int c) { _sync = true; if (_editBg) _ed.SetBg(c); else _ed.SetFg(c); _sync = false; }

        /// <summary>
        /// Hands the chosen colour to the editor; this does not run during drags.
        /// </summary>
        void Commit() { _ed.UseColor(Target); }

        void ApplyHex()
        {
            int c;
            // Applies only parsable text that differs from the current colour; anything else falls
            // through to restoring the display.
            if (Px.TryParseHex(_hex.Text, out c) && c != Target)
            {
                SetTarget(c);
                _sync = false;
                // Recomputes HSV from the typed colour and rewrites the box in the normalised '#'
                // form.
                Sync();
                Commit();
            }
            else _hex.Text = "#" + Px.Hex(Target); // puts back the current colour if the input was not used
        }

        void PickSV(Point p)
        {
            // Maps the pointer to saturation and value, e.g. x = 50 on a 200-wide square gives s =
            // 0.25, and y past the bottom clamps to v = 0; Math.Max(1, …) avoids dividing by zero
            // before layout.
            _s = Math.Max(0, Math.Min(1, p.X / Math.Max(1, _sv.ActualWidth)));
            _v = 1 - Math.Max(0, Math.Min(1, p.Y / Math.Max(1, _sv.ActualHeight)));
            FromHsv();
        }

        void PickHue(double x)
        {
            // E.g. x = 120 on a 240-wide strip gives hue 180; the cap of 359.99 keeps the hue
            // below a full turn.
            _h = Math.Max(0, Math.Min(359.99, x / Math.Max(1, _hue.ActualWidth) * 360));
            FromHsv();
        }

        void FromHsv()
        {
            int r, g, b;
            Hsv(_h, _s, _v, out r, out g, out b);
            SetTarget(Px.Pack(255, r, g, b));
            // Passing false leaves the hex box alone while the user is typing in it.
            Refresh(false);
        }

        // pull the square and the strip onto whatever the target colour happens to be
        void Sync()
        {
            // For the panel's own edits the thumbs stay exactly where the pointer put them, rather
            // than at the spot recomputed from the 8-bit colour.
            if (_sync) { Refresh(false); return; }
            int c = Target;
            double h, s, v;
            ToHsv(c, out h, out s, out v);
            // E.g. #808080 converts to s = 0, so the previous hue is kept and the square keeps its
            // tint.
            if (s > .001 && v > .001) _h = h; // greys and black carry no hue worth keeping
            _s = s; _v = v;
            Refresh(true);
        }

        void Refresh(bool hex)
        {
            Palette p = Theme.Current;
            _fg.Background = new SolidColorBrush(Px.ToColor(_ed.T.Fg));
            _bg.Background = new SolidColorBrush(Px.ToColor(_ed.T.Bg));
            _fg.BorderBrush = Theme.B(_editBg ? p.Border : p.Accent);
            _bg.BorderBrush = Theme.B(_editBg ? p.Accent : p.Border);
            // The hex text is rewritten when forced or when the box is not focused.
            if (hex || !_hex.IsKeyboardFocused) _hex.Text = "#" + Px.Hex(Target); // never disturb typing
            int r, g, b;
            // The square's background is the current hue at full saturation and value.
            Hsv(_h, 1, 1, out r, out g, out b);
            _svHue.Fill = new SolidColorBrush(Color.FromRgb((byte)r, (byte)g, (byte)b));
            PlaceThumbs();
            RefreshRecent();
        }

        void PlaceThumbs()
        {
            // Subtracting 6 centres the 12-pixel ring on the point; below, 4 centres the 8-wide
            // hue thumb.
            System.Windows.Controls.Canvas.SetLeft(_svThumb, _s * _sv.ActualWidth - 6);
            System.Windows.Controls.Canvas.SetTop(_svThumb, (1 - _v) * _sv.ActualHeight - 6);
            System.Windows.Controls.Canvas.SetLeft(_hueThumb, _h / 360 * _hue.ActualWidth - 4);
        }

        void RefreshRecent()
        {
            List<int> recent = _ed.T.Recent;
            bool same = recent.Count == _shownRecent.Count;
            // Element-by-element comparison; a same-length list with any changed entry still
            // triggers a rebuild.
            for (int i = 0; same && i < recent.Count; i++) same = recent[i] == _shownRecent[i];
            if (same) return;
            // The animation plays only when a new colour has moved to the front, not when the list
            // merely reorders behind it.
            bool fresh = recent.Count > 0 && (_shownRecent.Count == 0 || _shownRecent[0] != recent[0]);
            _shownRecent.Clear();
            _shownRecent.AddRange(recent);
            _recent.Children.Clear();
            if (recent.Count == 0)
            {
                _recent.Children.Add(Theme.Text("Colours you paint with appear here", 11.5, Theme.B(Theme.Current.SubText)));
                return;
            }
            for (int i = 0; i < recent.Count; i++)
            {
                // Copied into a per-iteration local so each swatch's handler keeps its own colour.
                int c = recent[i];
                Border b = new Border
                {
                    Width = 19, Height = 19, CornerRadius = new CornerRadius(4),
                    Margin = new Thickness(0, 0, 4, 4), Cursor = Cursors.Hand,
                    Background = new SolidColorBrush(Px.ToColor(c)),
                    BorderBrush = Theme.B(Theme.Current.Border), BorderThickness = new Thickness(1),
                    ToolTip = "#" + Px.Hex(c)
                };
                // Writes the editor colour directly, bypassing SetTarget and Commit, so _sync
                // stays false and any resulting Sync reloads HSV from this colour.
                b.MouseLeftButtonDown += delegate { if (_editBg) _ed.SetBg(c); else _ed.SetFg(c); };
                Anim.HoverLift(b, 1.15);
                _recent.Children.Add(b);
                if (fresh && i == 0) Anim.PopIn(b, 220); // the colour just worn bounces in
            }
        }

        // hue in degrees, saturation and value 0..1 in; out 0..255
        public static void Hsv(double h, double s, double v, out int r, out int g, out int b)
        {
            // Chroma c, second component x and offset m of the sextant formula; e.g. h = 30, s = v
            // = 1 gives c = 1, x = 0.5, m = 0, so red 255, green about 127.5 before Px.Clamp, blue
            // 0.
            double c = v * s;
            double x = c * (1 - Math.Abs((h % 360) / 60 % 2 - 1));
            double m = v - c;
            double rr = 0, gg = 0, bb = 0;
            // Each 60-degree sextant assigns c and x to a different pair of channels.
            if (h % 360 < 60) { rr = c; gg = x; }
            else if (h % 360 < 120) { rr = x; gg = c; }
            else if (h % 360 < 180) { gg = c; bb = x; }
            else if (h % 360 < 240) { gg = x; bb = c; }
            else if (h % 360 < 300) { rr = x; bb = c; }
            else { rr = c; bb = x; }
            r = Px.Clamp((rr + m) * 255);
            g = Px.Clamp((gg + m) * 255);
            b = Px.Clamp((bb + m) * 255);
        }

        public static void ToHsv(int p, out double h, out double s, out double v)
        {
            // Value is the largest channel and saturation is the spread over it; black gives s = 0
            // rather than a division by zero.
            double r = Px.R(p) / 255.0, g = Px.G(p) / 255.0, b = Px.B(p) / 255.0;
            double mx = Math.Max(r, Math.Max(g, b)), mn = Math.Min(r, Math.Min(g, b));
            double d = mx - mn;
            v = mx;
            s = mx <= 0 ? 0 : d / mx;
            // E.g. pure blue: mx = b = 1, d = 1, so h = 60 × (0 + 4) = 240; a grey has d = 0 and
            // gets hue 0.
            if (d <= 0) h = 0;
            else if (mx == r) h = 60 * (((g - b) / d) % 6);
            else if (mx == g) h = 60 * ((b - r) / d + 2);
            else h = 60 * ((r - g) / d + 4);
            // The red branch can go negative, e.g. r = 1, g = 0, b = 0.5 gives 60 × −0.5 = −30,
            // which wraps to 330.
            if (h < 0) h += 360;
        }
    }
}
