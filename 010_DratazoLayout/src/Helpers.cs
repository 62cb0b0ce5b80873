/*
 * Builds small themed WPF controls: a collapsible Card with a chevron header, a NumField that
 * parses, steps and commits numeric input, and UI factory methods for labels, buttons, segment
 * toggles, color chips and a two-column grid. Theme colors are read from Theme.Current when each
 * element is built. Card keeps its open state in _open and reports openings through the Opened
 * event. NumField keeps its last value and mixed flag and hands accepted edits to the Commit
 * delegate.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using Dratazo.Common;

namespace Dratazo.Layout
{
    /// Collapsible section with chevron header. Body slides in when opened.
    public class Card : Border
    {
        private readonly TextBlock _chev;
        private readonly Border _bodyHost;
        private bool _open;
        /// Fired whenever the card is opened.
        public event System.Action Opened;

        public readonly StackPanel Body = new StackPanel();
        public readonly DockPanel Head = new DockPanel();

        /// <summary>
        /// The chevron starts at 0 degrees when open and -90 when closed, the same angles SetOpen
        /// animates to, and the body host starts visible or collapsed without any animation.
        /// </summary>
        public Card(string title, bool open)
        {
            var p = Theme.Current;
            BorderBrush = Theme.B(p.Border);
            BorderThickness = new Thickness(0, 0, 0, 1);

            // Head is docked to the top, and _bodyHost, as the last child, fills the remaining
            // space.
            var stack = new DockPanel();

            Head.Margin = new Thickness(14, 10, 10, 8);
            // A transparent background makes the empty parts of the header hit-testable, so clicks
            // there reach the handler with Head as OriginalSource.
            Head.Background = Brushes.Transparent;
            Head.Cursor = System.Windows.Input.Cursors.Hand;
            _chev = Theme.Icon("\uE70D", 10);
            _chev.Foreground = Theme.B(p.SubText);
            _chev.Margin = new Thickness(0, 0, 9, 0);
            _chev.RenderTransformOrigin = new Point(.5, .5);
            _chev.RenderTransform = new RotateTransform(open ? 0 : -90);
            DockPanel.SetDock(_chev, Dock.Left);
            Head.Children.Add(_chev);
            var t = Theme.Heading(title, 16);
            Head.Children.Add(t);
            Head.MouseLeftButtonUp += (s, e) =>
            {
                // Only clicks that start on a TextBlock, such as the title or the chevron glyph,
                // or on the header background itself toggle the card.
                if (e.OriginalSource is TextBlock || e.OriginalSource == Head)
                    SetOpen(!_open);
            };
            DockPanel.SetDock(Head, Dock.Top);
            stack.Children.Add(Head);

            Body.Margin = new Thickness(14, 0, 14, 12);
            // Clipping hides the body's content while it slides in from its -8 offset.
            _bodyHost = new Border { Child = Body, ClipToBounds = true };
            stack.Children.Add(_bodyHost);

            Child = stack;
            _open = open;
            _bodyHost.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Inserting at index 1 keeps the title as the DockPanel's last child, so it still fills
        /// the leftover width. Each later button lands before the earlier ones and takes the
        /// rightmost slot.
        /// </summary>
        public Button HeadButton(string glyph, string tip, Action click)
        {
            var b = RibbonGroup.IconButton(glyph, tip, (s, e) => click());
            b.Width = 24; b.Height = 22;
            b.Foreground = Theme.B(Theme.Current.SubText);
            DockPanel.SetDock(b, Dock.Right);
            Head.Children.Insert(1, b);
            return b;
        }

        public bool IsOpen { get { return _open; } }
        public void SetOpen(bool open)
        {
            // Opening animates the chevron to 0 and shows the body with a slide. Opened fires on
            // every call with true, even when the card is already open. Closing collapses the body
            // at once, with no animation.
            _open = open;
            ((RotateTransform)_chev.RenderTransform).BeginAnimation(
                RotateTransform.AngleProperty, Anim.To(open ? 0 : -90, 180));
            if (open)
            {
                _bodyHost.Visibility = Visibility.Visible;
                Anim.SlideIn(Body, 0, -8, 200);
                if (Opened != null) Opened();
            }
            else _bodyHost.Visibility = Visibility.Collapsed;
        }
    }

    /// Small numeric text box with label. Commits on Enter and on focus loss;
    /// Escape reverts. While the box has focus, its text is not replaced.
    /// Up/Down steps; with shift it steps ten times as far.
    public class NumField : DockPanel
    {
        public readonly TextBox Box = new TextBox();
        private readonly Func<double, string> _fmt;
        private readonly Func<string, double?> _parse;
        public Action<double> Commit;
        private double _value;
        /// <summary>
        /// When true, the box shows empty text, meaning there is no single value. Show sets this
        /// flag and a successful commit clears it.
        /// </summary>
        private bool _mixed;
        public double Step = 1;

        public NumField(string label, Func<double, string> fmt, Func<string, double?> parse)
        {
            _fmt = fmt; _parse = parse;
            var p = Theme.Current;
            Margin = new Thickness(0, 0, 8, 6);

            var l = Theme.Text(label, 11, Theme.B(p.SubText));
            l.Width = 22;
            DockPanel.SetDock(l, Dock.Left);
            Children.Add(l);

            Box.Background = Theme.B(p.Window);
            Box.Foreground = Theme.B(p.Text);
            Box.BorderBrush = Theme.B(p.Border);
            Box.CaretBrush = Theme.B(p.Text);
            Box.Padding = new Thickness(4, 2, 4, 2);
            Box.FontSize = 12;
            // Return commits and then selects the text. Escape restores the last shown value, or
            // empty text when mixed, and commits nothing.
            Box.KeyDown += (s, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Return)
                {
                    Apply();
                    Box.SelectAll();
                    e.Handled = true;
                }
                else if (e.Key == System.Windows.Input.Key.Escape)
                {
                    Box.Text = _mixed ? "" : _fmt(_value);
                    e.Handled = true;
                }
            };
            // Up and Down are taken in the preview phase and always marked handled, even when the
            // text does not parse. For example, with Step 1 and text "5", Shift+Down gives 5 +
            // 1*10*-1 = -5, which is formatted and then committed through Apply.
            Box.PreviewKeyDown += (s, e) =>
            {
                if (e.Key != System.Windows.Input.Key.Up && e.Key != System.Windows.Input.Key.Down) return;
                double? cur = _parse(Box.Text);
                if (cur != null)
                {
                    double d = Step * ((System.Windows.Input.Keyboard.Modifiers &
                        System.Windows.Input.ModifierKeys.Shift) != 0 ? 10 : 1)
                        * (e.Key == System.Windows.Input.Key.Up ? 1 : -1);
                    Box.Text = _fmt(cur.Value + d);
                    Apply();
                }
                e.Handled = true;
            };
            // Commit on focus loss.
            Box.LostKeyboardFocus += (s, e) => Apply();
            // On focus, select the whole value.
            Box.GotKeyboardFocus += (s, e) => Box.Dispatcher.BeginInvoke(
                new Action(Box.SelectAll));
            Children.Add(Box);
        }

        /// <summary>
        /// The value and flag are stored even while the box is focused, so a later Escape or Apply
        /// compares against the newest value.
        /// </summary>
        public void Show(double v, bool mixed)
        {
            _value = v; _mixed = mixed;
            if (Box.IsKeyboardFocused) return;  // never yank text from under the caret
            Box.Text = mixed ? "" : _fmt(v);
        }

        /// <summary>
        /// Text that does not parse restores the stored display. If the value is not mixed and the
        /// parsed value is within 1e-6 of it, the text is only re-formatted and Commit does not
        /// fire; for example, value 2 and typed "2.0000001" just shows _fmt(2). When mixed, any
        /// parsed value commits, even one equal to _value.
        /// </summary>
        private void Apply()
        {
            if (Box.Text.Trim().Length == 0) return;  // still typing / emptied
            double? nv = _parse(Box.Text);
            if (nv == null) { Show(_value, _mixed); return; }
            if (!_mixed && Math.Abs(nv.Value - _value) < 1e-6)
            {
                Box.Text = _fmt(_value);   // unchanged → just re-format
                return;
            }
            _value = nv.Value; _mixed = false;
            Box.Text = _fmt(nv.Value);     // show the committed value, not mixed
            if (Commit != null) Commit(nv.Value);
        }
    }

    public static class UI
    {
        /// <summary>
        /// The text is uppercased and shown at size 10, semibold, in the subtext color, with 8
        /// above and 6 below.
        /// </summary>
        public static TextBlock Label(string text)
        {
            var t = Theme.Text(text.ToUpperInvariant(), 10, Theme.B(Theme.Current.SubText));
            t.FontWeight = System.Windows.FontWeights.SemiBold;
            t.Margin = new Thickness(0, 8, 0, 6);
            return t;
        }

        /// <summary>
        /// Either glyph or text may be null. The 6-unit gap after the icon is added only when both
        /// are present, and a null tip leaves no tooltip.
        /// </summary>
        public static Button Small(string glyph, string text, string tip, Action click)
        {
            var b = new Button
            {
                Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(0, 0, 4, 4),
                BorderBrush = Theme.B(Theme.Current.Border),
            };
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            if (glyph != null)
            {
                var g = Theme.Icon(glyph, 12);
                g.Margin = new Thickness(0, 0, text != null ? 6 : 0, 0);
                sp.Children.Add(g);
            }
            if (text != null) sp.Children.Add(Theme.Text(text, 12));
            b.Content = sp;
            if (tip != null) b.ToolTip = tip;
            b.Click += (s, e) => click();
            return b;
        }

        /// <summary>
        /// The callback receives no state, so callers read IsChecked on the returned button when
        /// they need to know whether it is on.
        /// </summary>
        public static ToggleButton Seg(string text, string tip, bool on, Action click)
        {
            var b = new ToggleButton
            {
                Content = Theme.Text(text, 11.5),
                Padding = new Thickness(8, 3, 8, 3),
                Margin = new Thickness(0, 0, 3, 4),
                IsChecked = on,
                BorderBrush = Theme.B(Theme.Current.Border),
            };
            if (tip != null) b.ToolTip = tip;
            b.Click += (s, e) => click();
            return b;
        }

        /// Color chip. none = white swatch crossed out in red.
        public static Border Chip(Color c, double size, bool none)
        {
            var p = Theme.Current;
            var b = new Border
            {
                Width = size, Height = size,
                CornerRadius = new CornerRadius(4),
                BorderBrush = Theme.B(Theme.Mix(p.Border, Colors.White, .25)),
                BorderThickness = new Thickness(1),
            };
            if (none)
            {
                var g = new Grid { Background = Brushes.White };
                g.Children.Add(new Line
                {
                    X1 = size - 3, Y1 = 2, X2 = 2, Y2 = size - 3,
                    Stroke = Brushes.Red, StrokeThickness = 1.5,
                });
                b.Child = g;
                b.ClipToBounds = true;
            }
            else b.Background = new SolidColorBrush(c);
            return b;
        }

        /// <summary>
        /// With Columns fixed at 2, the children fill the grid row by row, two per row.
        /// </summary>
        public static UniformGrid Grid2()
        {
            return new UniformGrid { Columns = 2 };
        }
    }
}
