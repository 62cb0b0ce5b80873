/*
 * Builds a bordered card whose header, a title plus a chevron, collapses or expands the given
 * content when clicked. Open state is kept per title in a static map, so a later card with the
 * same title starts in the state last chosen, open by default. Each click flips the state, stores
 * it, then animates the chevron's rotation and the body's height.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Dratazo.Common;

namespace Dratazo.Cut {
    public class Card : Border {
        public Card(string title, UIElement content) {
            var p = Theme.Current;
            Background = Theme.B(p.Window);
            BorderBrush = Theme.B(p.Border);
            BorderThickness = new Thickness(1);
            CornerRadius = new CornerRadius(8);
            Margin = new Thickness(10, 0, 10, 10);

            var outer = new DockPanel();
            var header = new DockPanel {
                Background = Brushes.Transparent, Cursor = Cursors.Hand,
                Margin = new Thickness(14, 10, 10, 8)
            };
            _chev = Theme.Icon("\uE70D", 10);
            _chev.Foreground = Theme.B(p.SubText);
            _chev.RenderTransformOrigin = new Point(0.5, 0.5);
            _chev.RenderTransform = new RotateTransform(0);
            DockPanel.SetDock(_chev, Dock.Right);
            header.Children.Add(_chev);
            header.Children.Add(Theme.Heading(title, 16));
            DockPanel.SetDock(header, Dock.Top);
            outer.Children.Add(header);
            _body = new Border { Padding = new Thickness(14, 0, 14, 12), Child = content, ClipToBounds = true };
            outer.Children.Add(_body);
            Child = outer;

            // Titles not seen before start open; cards sharing a title share one entry.
            if (!_open.TryGetValue(title, out bool o)) o = true;
            _isOpen = o;
            // Cards that start collapsed are set directly to zero height and a -90 chevron, with
            // no animation.
            if (!o) {
                _body.Height = 0;
                ((RotateTransform)_chev.RenderTransform).Angle = -90;
            }
            header.MouseLeftButtonUp += (_, __) => { _isOpen = !_isOpen; _open[title] = _isOpen; Toggle(); };
        }
        private void Toggle() {
            var rt = (RotateTransform)_chev.RenderTransform;
            rt.BeginAnimation(RotateTransform.AngleProperty, Anim.To(_isOpen ? 0 : -90, 200, 0));
            // Read before any change, so a collapse shrinks from whatever height is shown now.
            var from = _body.ActualHeight;
            if (_isOpen) {
                _body.BeginAnimation(FrameworkElement.HeightProperty, null);
                // Clearing the height and measuring with unbounded height yields the content's
                // natural height; two is removed from the width for the 1-pixel border on each
                // side, and Math.Max keeps the width at least 1 before layout.
                _body.Height = double.NaN; _body.Measure(new Size(Math.Max(1, ActualWidth - 2), double.PositiveInfinity));
                var to = _body.DesiredSize.Height;
                var da = Anim.FromTo(0, to, 240, 0);
                // Returning to auto height once done lets the body follow later content changes.
                da.Completed += (_, __) => { _body.BeginAnimation(FrameworkElement.HeightProperty, null); _body.Height = double.NaN; };
                _body.BeginAnimation(FrameworkElement.HeightProperty, da);
            } else _body.BeginAnimation(FrameworkElement.HeightProperty, Anim.FromTo(from, 0, 200, 0));
        }
        /// <summary>
        /// Static, so one map is shared by every Card instance.
        /// </summary>
        private static readonly Dictionary<string, bool> _open = new Dictionary<string, bool>();
        private readonly TextBlock _chev;
        private readonly Border _body = new Border();
        private bool _isOpen;
    }
}
