/*
 * Builds the WPF widgets of the inspector panels. NumBox is a text field that evaluates typed
 * arithmetic, writes the result through a setter delegate and reads the value back through a
 * getter, so the shown text comes from the model. DockCard is a bordered section whose header
 * click animates its body open or shut. Ui holds static factories for labels, text boxes, buttons,
 * paint swatches and segment rows, and NumBox builds its field and caption from them. Styling
 * comes from Theme.Current when each control is built, and changes leave only through the
 * delegates and click handlers passed in.
 */
using System;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Dratazo.Common;

namespace Dratazo.Vector
{
    /// <summary>
    /// Scriptable numeric field. Type an expression (`100`, `1/3`, `320*2`, `50%`),
    /// arrow keys step it. Enter or focus-loss commits through
    /// <c>set</c>; Escape reloads from <c>get</c>.
    /// </summary>
    public class NumBox : Grid
    {
        public readonly TextBox Box;
        /// <summary>
        /// Reads the model value; null shows as an empty field, and Commit then accepts any number
        /// that parses.
        /// </summary>
        readonly Func<double?> _get;
        readonly Action<double> _set;

        /// <summary>
        /// Arrow-key increment; Shift multiplies it by 10, so with Step 1, Shift+Up on 5 gives 15.
        /// </summary>
        public double    Step   = 1;
        /// <summary>
        /// Formatted with the invariant culture, so 1/3 shows as "0.33". Parse strips '%', '°' and
        /// "px", so suffixes made of those read back cleanly.
        /// </summary>
        public string    Format = "0.##";
        public string    Suffix = "";

        public NumBox(string label, Func<double?> get, Action<double> set)
        {
            _get = get; _set = set;
            Box = Ui.Box();
            // Left padding leaves room for the label drawn over the box: a one-character label
            // gets 18, a longer one 4 + 7 per character, so "Size" gets 32.
            Box.Padding = new Thickness(label.Length > 1 ? 4 + 7 * label.Length : 18, 3, 4, 3);
            Children.Add(Box);

            var l = Ui.Label(label);
            l.Margin = new Thickness(6, 0, 0, 0);
            l.HorizontalAlignment = HorizontalAlignment.Left;
            // The label sits on top of the TextBox, so it must not take clicks meant for the
            // field.
            l.IsHitTestVisible = false;
            Children.Add(l);

            Box.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Return)
                {
                    Commit();
                    // Reselecting after Enter lets the next keystrokes replace the value.
                    Box.SelectAll();
                    e.Handled = true;
                }
                else if (e.Key == Key.Escape)
                {
                    // Forced because the box still has focus. The ClearFocus that follows fires
                    // LostKeyboardFocus and so Commit, which finds the restored text unchanged and
                    // sets nothing.
                    Refresh(true);
                    System.Windows.Input.Keyboard.ClearFocus();
                    e.Handled = true;
                }
            };
            // Preview stage, so Up and Down are handled before the TextBox acts on them itself.
            Box.PreviewKeyDown += (s, e) =>
            {
                if (e.Key != Key.Up && e.Key != Key.Down) return;
                var cur = _get();
                // Starts from the typed text if it parses, else the model value, else 0; "2*3"
                // with Step 1 and Up gives 7.
                double v = Parse(Box.Text) ?? cur ?? 0;
                double m = Step * ((System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 10 : 1);
                v += e.Key == Key.Up ? m : -m;
                _set(v);
                Refresh(true);
                Box.SelectAll();
                e.Handled = true;
            };
            Box.LostKeyboardFocus += (s, e) => Commit();
            // Deferred through the dispatcher so the selection is made after the focus change has
            // finished.
            Box.GotKeyboardFocus  += (s, e) => Box.Dispatcher.BeginInvoke((Action)Box.SelectAll);
            Refresh();
        }

        static double? Parse(string s)
        {
            if (s == null) return null;
            // Every "px" is removed, and "50%" parses as 50, not 0.5.
            s = s.Trim().TrimEnd('%', '°').Replace("px", "").Trim();
            if (s.Length == 0) return null;
            try
            {
                // DataTable.Compute handles + - * / ( ) and unary minus.
                var table = new System.Data.DataTable();
                // Commas become dots, so "1,5" reads as 1.5. Compute evaluates + - * / and
                // parentheses.
                var res = table.Compute(s.Replace(',', '.'), null);
                // Any parse error or non-numeric result falls to the catch and yields null.
                return Convert.ToDouble(res, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch { return null; }
        }

        void Commit()
        {
            var cur = _get();
            var v = Parse(Box.Text);
            // The text-equality test stops display rounding from overwriting the model: with cur =
            // 1/3 the box shows "0.33", which parses to a different number but equals Text(cur),
            // so nothing is set.
            if (v != null && (cur == null || Math.Abs(v.Value - cur.Value) > 1e-9 && Box.Text != Text(cur)))
                _set(v.Value);
            // Runs even when nothing was set, so invalid input is replaced by the model value in
            // the normal format.
            Refresh(true);
        }

        string Text(double? v) => v == null ? "" : v.Value.ToString(Format, System.Globalization.CultureInfo.InvariantCulture) + Suffix;

        public void Refresh() { Refresh(false); }
        public void Refresh(bool force)
        {
            // Leaves the text alone while the user is typing unless the caller forces it.
            if (Box.IsKeyboardFocused && !force) return;
            Box.Text = Text(_get());
        }
    }

    /// <summary>
    /// Inspector section with a collapsible body: title bar, chevron rotates,
    /// content grows under it.
    /// </summary>
    public class DockCard : Border
    {
        public readonly DockPanel Header = new DockPanel();
        readonly Border _body = new Border();
        readonly TextBlock _chev;
        /// <summary>
        /// Cards start open with the body at its natural height.
        /// </summary>
        bool _open = true;

        public DockCard(string title, UIElement content)
        {
            var p = Theme.Current;
            BorderBrush = Theme.B(p.Border);
            BorderThickness = new Thickness(0, 0, 0, 1);

            var dock = new DockPanel();

            Header.Margin = new Thickness(14, 10, 8, 6);
            // A transparent background, unlike none, makes the empty parts of the header receive
            // clicks.
            Header.Background = System.Windows.Media.Brushes.Transparent;
            Header.Cursor = System.Windows.Input.Cursors.Hand;

            _chev = Theme.Icon("\uE70D", 10);                 // ChevronDown
            _chev.Foreground = Theme.B(p.SubText);
            _chev.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
            // Toggle animates this transform; the centred origin keeps the chevron turning in
            // place.
            _chev.RenderTransform = new RotateTransform(0);
            DockPanel.SetDock(_chev, Dock.Right);
            _chev.Margin = new Thickness(6, 0, 6, 0);
            Header.Children.Add(_chev);

            var t = Theme.Heading(title, 16);
            Header.Children.Add(t);
            Header.MouseLeftButtonUp += (s, e) =>
            {
                // Clicks on other controls in the header shouldn't toggle.
                if (e.OriginalSource is TextBlock || e.OriginalSource == Header) Toggle();
            };
            DockPanel.SetDock(Header, Dock.Top);
            dock.Children.Add(Header);

            _body.Padding = new Thickness(14, 0, 12, 12);
            _body.Child = content;
            // Clipping hides content that overflows while the height is animated below its natural
            // size.
            _body.ClipToBounds = true;
            dock.Children.Add(_body);

            Child = dock;
        }

        public void Toggle()
        {
            _open = !_open;
            // 0 degrees means open, -90 closed.
            _chev.RenderTransform.BeginAnimation(RotateTransform.AngleProperty, Anim.To(_open ? 0 : -90, 200));
            if (_open)
            {
                _body.Visibility = Visibility.Visible;
                // Measuring with unlimited height gives the body's natural height to grow to;
                // before first layout, when ActualWidth is 0, 280 stands in as the width.
                _body.Measure(new System.Windows.Size(ActualWidth > 0 ? ActualWidth : 280, double.PositiveInfinity));
                double h = _body.DesiredSize.Height;
                var dub = Anim.FromTo(0, h, 220);
                // Dropping the animation and setting Height to NaN (Auto) lets the body resize
                // with its content afterwards.
                dub.Completed += (s, e) => { _body.BeginAnimation(HeightProperty, null); _body.Height = double.NaN; };
                _body.BeginAnimation(HeightProperty, dub);
                Anim.FadeIn(_body, 220, 40);
            }
            else
            {
                // Starting from ActualHeight lets a collapse begin wherever an unfinished
                // expansion left off.
                var dub = Anim.FromTo(_body.ActualHeight, 0, 180);
                // The _open check stops a collapse that finishes after a reopen from hiding the
                // body.
                dub.Completed += (s, e) => { if (!_open) { _body.Visibility = Visibility.Collapsed; _body.BeginAnimation(HeightProperty, null); _body.Height = double.NaN; } };
                _body.BeginAnimation(HeightProperty, dub);
            }
        }
    }

    /// <summary>
    /// Small building blocks of the panels: labels, fields, buttons, paint chips and segment rows.
    /// </summary>
    public static class Ui
    {
        public static TextBlock Label(string text)
        {
            return Theme.Text(text, 11.5, Theme.B(Theme.Current.SubText));
        }

        /// <summary>Section heading of the properties panel.</summary>
        public static TextBlock Caption(string text)
        {
            var t = Theme.Text(text.ToUpperInvariant(), 10, Theme.B(Theme.Current.SubText));
            t.FontWeight = FontWeights.SemiBold;
            t.Margin = new Thickness(0, 10, 0, 6);
            return t;
        }

        public static TextBox Box()
        {
            return new TextBox { FontFamily = Theme.UiFont, FontSize = 12, VerticalContentAlignment = VerticalAlignment.Center };
        }

        public static Button Small(string glyph, string text, string tip, RoutedEventHandler click)
        {
            var b = new Button
            {
                Padding = new Thickness(8, 4, 8, 4),
                BorderBrush = Theme.B(Theme.Current.Border),
            };
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            if (glyph != null)
            {
                var g = Theme.Icon(glyph, 12);
                // The gap after the icon exists only when text follows it.
                g.Margin = new Thickness(0, 0, text != null ? 6 : 0, 0);
                sp.Children.Add(g);
            }
            if (text != null) sp.Children.Add(Theme.Text(text, 12));
            b.Content = sp;
            if (tip != null) b.ToolTip = tip;
            if (click != null) b.Click += click;
            return b;
        }

        /// <summary>A swatch button showing a paint; none is a white square crossed out in red.</summary>
        public static Button Chip(Paint paint, double size, string tip, RoutedEventHandler click)
        {
            var b = new Button
            {
                Width = size, Height = size,
                Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch,
                Focusable = false,
                Content = new Border
                {
                    CornerRadius = new CornerRadius(4),
                    BorderBrush = Theme.B(Theme.Mix(Theme.Current.Border, Colors.White, .25)),
                    BorderThickness = new Thickness(1),
                    ClipToBounds = true,
                },
            };
            // SetChip relies on the Content being the Border built above.
            SetChip(b, paint);
            if (tip != null) b.ToolTip = tip;
            if (click != null) b.Click += click;
            return b;
        }

        public static void SetChip(Button chip, Paint paint)
        {
            var face = (Border)chip.Content;
            if (paint == null || paint.IsNone)
            {
                // The cross is drawn from chip.Width, inset from top-right to bottom-left, which
                // fits chips made by Chip where Width is set.
                double size = chip.Width;
                face.Background = Brushes.White;
                face.Child = new System.Windows.Shapes.Line
                {
                    X1 = size - 3, Y1 = 2, X2 = 2, Y2 = size - 3,
                    Stroke = Brushes.Red, StrokeThickness = 1.5,
                };
            }
            else
            {
                // Clears any cross left by an earlier none paint.
                face.Child = null;
                face.Background = Render.MakeBrush(paint);
            }
        }

        public static Color? PickColor(Window owner, string title, Color initial)
        {
            return Dialogs.PickColor(owner, title, initial);
        }

        /// <summary>A row of toggles of which one is on; clicking one turns it on and reports its index.</summary>
        public static FrameworkElement Segments(string[] labels, int selected, Action<int> onPick)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            for (int i = 0; i < labels.Length; i++)
            {
                // Copies the loop index so each handler reports its own button.
                int k = i;
                var b = new System.Windows.Controls.Primitives.ToggleButton
                {
                    Content = Theme.Text(labels[i], 11.5),
                    Padding = new Thickness(8, 3, 8, 3),
                    Margin = new Thickness(0, 0, 3, 0),
                    IsChecked = i == selected,
                    BorderBrush = Theme.B(Theme.Current.Border),
                    Focusable = false,
                };
                b.Click += (s, e) =>
                {
                    // Also turns the clicked button back on, since clicking a ToggleButton that is
                    // already on turns it off. Every child of the row is cast to ToggleButton.
                    foreach (System.Windows.Controls.Primitives.ToggleButton o in row.Children) o.IsChecked = o == b;
                    onPick(k);
                };
                row.Children.Add(b);
            }
            return row;
        }
    }
}
