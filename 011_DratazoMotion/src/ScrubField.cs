/*
 * A numeric field that shows its value as text and is changed by dragging sideways or by typing. A
 * press records the start point and value; past a 3-pixel dead zone each move sets the value to
 * start plus offset times Step times a Shift/Ctrl factor, clamped, and raises Changing. Releasing
 * after a drag raises Committed; releasing without one swaps the label for a TextBox, whose entry
 * is parsed, clamped and committed. _edit is non-null only while that box is shown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Dratazo.Common;

namespace Dratazo.Motion {
    /// <summary>
    /// The numeric scrub control. Drag the value label horizontally to change the value,
    /// shift for larger steps, ctrl for fine. Click to type.
    /// </summary>
    public class ScrubField : Border {
        readonly TextBlock _text;
        TextBox _edit;
        double _value;

        public double Step = 1;
        /// <summary>
        /// The clamp covers both dragged and typed values.
        /// </summary>
        public double Min = double.NegativeInfinity, Max = double.PositiveInfinity;
        public string Suffix = "";
        public int Decimals = 1;

        public event Action<double> Changing;   // live, every mouse move
        public event Action<double> Committed;  // on mouse up or typed entry

        public ScrubField(double value, double width) {
            Width = width;
            Height = 20;
            Background = Brushes.Transparent;
            Cursor = Cursors.SizeWE;
            _text = Theme.Text("", 12, G.Accent);
            _text.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            _text.TextTrimming = System.Windows.TextTrimming.CharacterEllipsis;
            Child = _text;
            Value = value;
            ToolTip = "Drag to change · click to type · Shift = ×10, Ctrl = ×0.1";
        }

        public double Value {
            get { return _value; }
            // Raises no event; the label isn't touched while the edit box is showing.
            set { _value = value; if (_edit == null) _text.Text = Format(value); }
        }

        string Format(double v) {
            // Decimals 0 rounds to a whole number; otherwise the value is rounded to Decimals
            // places before formatting, e.g. 12.36 with 1 becomes 12.4, then the suffix is
            // appended.
            string s = Decimals == 0 ? Math.Round(v).ToString("0", Fmt.C) : Fmt.Num(Math.Round(v, Decimals));
            return s + Suffix;
        }

        Point _down;
        double _downValue;
        bool _dragging, _pressed;

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) {
            // While the edit box is showing, presses aren't treated as scrubs.
            if (_edit != null) return;
            _down = e.GetPosition(this);
            _downValue = _value;
            _pressed = true;
            _dragging = false;
            // Capture keeps move and release events arriving after the pointer leaves the field.
            CaptureMouse();
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            if (!_pressed) return;
            Point p = e.GetPosition(this);
            double dx = p.X - _down.X;
            // The dead zone tells a click from a drag; once passed, dragging stays on even if the
            // pointer comes back.
            if (!_dragging && Math.Abs(dx) < 3) return;
            _dragging = true;
            double mod = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 10.0
                       : (Keyboard.Modifiers & ModifierKeys.Control) != 0 ? 0.1 : 1.0;
            // Measured from the press, not added per move. E.g. Step 0.5, 40 pixels right, Shift
            // held: 40 × 0.5 × 10 = 200 added to the start value.
            double v = _downValue + dx * Step * mod;
            v = Math.Max(Min, Math.Min(Max, v));
            Value = v;
            if (Changing != null) Changing(v);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) {
            if (!_pressed) return;
            _pressed = false;
            ReleaseMouseCapture();
            if (_dragging) {
                // Only the final dragged value is committed; the intermediate ones went to
                // Changing.
                if (Committed != null) Committed(_value);
            } else {
                BeginEdit();
            }
            e.Handled = true;
        }

        public void BeginEdit() {
            var p = Theme.Current;
            // The text is rounded to 3 places and has no suffix, unlike the label.
            _edit = new TextBox {
                Text = Fmt.Num(Math.Round(_value, 3)), FontSize = 12,
                Padding = new Thickness(1, 0, 1, 0),
                BorderThickness = new Thickness(1), BorderBrush = Theme.B(p.Accent),
                Background = Theme.B(p.Panel), Foreground = Theme.B(p.Text),
                CaretBrush = Theme.B(p.Accent),
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center
            };
            Child = _edit;
            Cursor = Cursors.IBeam;
            // finish can be reached more than once, e.g. Enter and then the focus loss when the
            // box is removed; this flag keeps only the first.
            bool done = false;
            Action<bool> finish = delegate(bool apply) {
                if (done) return; done = true;
                string sfx = (Suffix ?? "").Trim();
                // Strips the suffix so a typed "45°" still parses.
                string t = sfx.Length > 0 ? _edit.Text.Trim().Replace(sfx, "") : _edit.Text.Trim();
                // Cleared before Value is set, because the setter only updates the label when
                // _edit is null.
                _edit = null;
                Child = _text;
                Cursor = Cursors.SizeWE;
                double v;
                if (apply && double.TryParse(t, System.Globalization.NumberStyles.Float, Fmt.C, out v)) {
                    v = Math.Max(Min, Math.Min(Max, v));
                    Value = v;
                    if (Committed != null) Committed(v);
                } else {
                    // Escape or unparsable text just restores the label to the old value, with no
                    // event.
                    Value = _value;
                }
            };
            _edit.KeyDown += delegate(object s, KeyEventArgs e) {
                if (e.Key == Key.Return || e.Key == Key.Tab) { finish(true); e.Handled = true; }
                else if (e.Key == Key.Escape) { finish(false); e.Handled = true; }
            };
            // Clicking away counts as accepting the entry.
            _edit.LostKeyboardFocus += delegate { finish(true); };
            // Focus is deferred to Loaded because the box must be in the visual tree to take it.
            _edit.Loaded += delegate { _edit.Focus(); _edit.SelectAll(); };
        }
    }
}
