/*
 * Builds a collapsible section: a bordered panel whose header row holds a title, a slot for extra
 * controls and a chevron button, above a clipped host for the body element. Clicking the chevron,
 * or the header background or title, calls Toggle. Toggle flips the open flag, rotates the
 * chevron, animates the body host's height and then raises Toggled. SmallIcon is a static factory
 * for compact icon buttons.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Dratazo.Common;

namespace Dratazo.Pixel
{
    /// <summary>A collapsible panel section: header row + animated body.</summary>
    public class Card : Border
    {
        private readonly Border _bodyHost = new Border();
        /// <summary>
        /// Docked right before the title is added, so it sits between the title and the chevron;
        /// callers put their own controls here.
        /// </summary>
        public readonly StackPanel HeaderRight = new StackPanel { Orientation = Orientation.Horizontal };
        private readonly FrameworkElement _chev;
        private bool _open = true;
        public event Action Toggled;
        public bool IsOpen { get { return _open; } }

        public Card(string title, UIElement body)
        {
            var p = Theme.Current;
            BorderBrush = Theme.B(p.Border);
            BorderThickness = new Thickness(0, 0, 0, 1);
            var dock = new DockPanel();
            // Header
            var head = new DockPanel
            {
                Background = Brushes.Transparent,
                Margin = new Thickness(14, 10, 8, 6),
                Cursor = Cursors.Hand
            };
            var chevBtn = new Button
            {
                Width = 22,
                Height = 22,
                Padding = new Thickness(0),
                Focusable = false,
                Foreground = Theme.B(p.SubText)
            };
            _chev = Icons.Make("chevron", 12);
            _chev.RenderTransformOrigin = new Point(0.5, 0.5);
            // Starts at 0 degrees, the open angle; Toggle animates this transform between 0 and
            // -90.
            _chev.RenderTransform = new RotateTransform(0);
            chevBtn.Content = _chev;
            chevBtn.Click += (s, e) => Toggle();
            DockPanel.SetDock(chevBtn, Dock.Right);
            head.Children.Add(chevBtn);
            DockPanel.SetDock(HeaderRight, Dock.Right);
            head.Children.Add(HeaderRight);
            var t = Theme.Heading(title, 15.5);
            head.Children.Add(t);
            head.MouseLeftButtonUp += (s, e) =>
            {
                // Toggles only when the original source is the header panel itself or the title,
                // so clicks that land on controls in HeaderRight don't collapse the card.
                if (e.OriginalSource == head || e.OriginalSource == t) Toggle();
            };
            DockPanel.SetDock(head, Dock.Top);
            dock.Children.Add(head);
            _bodyHost.Child = body;
            // Clipping makes the shrinking height hide the body instead of letting it draw past
            // the host.
            _bodyHost.ClipToBounds = true;
            dock.Children.Add(_bodyHost);
            Child = dock;
        }

        public void Toggle()
        {
            _open = !_open;
            ((RotateTransform)_chev.RenderTransform).BeginAnimation(
                RotateTransform.AngleProperty, Anim.To(_open ? 0 : -90, 220, 0));
            if (_open)
            {
                _bodyHost.Visibility = Visibility.Visible;
                // Removes any running height animation first, because an active animation would
                // override the auto (NaN) height set next and the measure would see a stale
                // height.
                _bodyHost.BeginAnimation(HeightProperty, null);
                _bodyHost.Height = double.NaN;
                // Measures with unlimited height to get the body's natural height; before the card
                // has been laid out ActualWidth is 0, so 280 is used as the width.
                _bodyHost.Measure(new Size(ActualWidth > 0 ? ActualWidth : 280, double.PositiveInfinity));
                double h = _bodyHost.DesiredSize.Height;
                var a = Anim.FromTo(0, h, 240, 0);
                // Once fully open, drops the animation and returns to auto height so later body
                // size changes are followed; the _open check skips this if the card was closed
                // again mid-animation.
                a.Completed += (s, e) => { if (_open) { _bodyHost.BeginAnimation(HeightProperty, null); _bodyHost.Height = double.NaN; } };
                _bodyHost.BeginAnimation(HeightProperty, a);
                Anim.FadeIn(_bodyHost, 260, 40);
            }
            else
            {
                var a = Anim.FromTo(_bodyHost.ActualHeight, 0, 200, 0);
                // Collapses only if still closed when the animation ends, so a quick reopen is not
                // hidden afterwards.
                a.Completed += (s, e) => { if (!_open) _bodyHost.Visibility = Visibility.Collapsed; };
                _bodyHost.BeginAnimation(HeightProperty, a);
            }
            // Raised at once, before the animations finish; IsOpen already reports the new state.
            if (Toggled != null) Toggled();
        }

        /// <summary>
        /// Makes a 26x24 non-focusable button with a 14-pixel icon and a tooltip; click is invoked
        /// with no arguments on each Click.
        /// </summary>
        public static Button SmallIcon(string icon, string tip, Action click)
        {
            var p = Theme.Current;
            var b = new Button { Width = 26, Height = 24, Padding = new Thickness(0), ToolTip = tip, Focusable = false, Foreground = Theme.B(p.SubText) };
            b.Content = Icons.Make(icon, 14);
            b.Click += (s, e) => click();
            return b;
        }
    }
}
