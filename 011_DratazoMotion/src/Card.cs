/*
 * Builds a collapsible section: a clickable header row with a chevron, a title and a right-hand
 * slot (HeadRight), above a body panel whose host is clipped and whose height is animated.
 * Clicking the header toggles SetOpen, except when the click lands inside HeadRight. SetOpen
 * rotates the chevron and animates the host height from its current on-screen height to the body's
 * measured height or to zero. When the animation ends, a fixed height is replaced by auto so the
 * open body can follow later content changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Dratazo.Common;

namespace Dratazo.Motion {
    /// <summary>
    /// A collapsible surface: a header with a chevron, and a body
    /// that slides open and closed.
    /// </summary>
    public class Card : Border {
        readonly TextBlock _chev;
        readonly DockPanel _head;
        readonly Border _bodyHost = new Border();
        /// <summary>
        /// Starts open, with the host height left at its default auto value.
        /// </summary>
        bool _open = true;
        /// <summary>
        /// Callers add their content here; it sits inside _bodyHost, whose Height is what opens and
        /// closes.
        /// </summary>
        public readonly StackPanel Body = new StackPanel();
        public readonly StackPanel HeadRight = new StackPanel { Orientation = Orientation.Horizontal };

        public Card(string title) {
            Palette p = Theme.Current;
            BorderBrush = Theme.B(p.Border);
            BorderThickness = new Thickness(0, 0, 0, 1);

            var outer = new DockPanel();
            // A transparent background, unlike a null one, makes the empty parts of the header
            // hit-testable, so the whole row toggles.
            _head = new DockPanel {
                Background = Brushes.Transparent,
                Margin = new Thickness(14, 10, 10, 6),
                Cursor = Cursors.Hand
            };
            _chev = Theme.Icon(G.ChevDown, 10);
            _chev.Foreground = Theme.B(p.SubText);
            // Centre origin so the chevron turns in place: 0 degrees when open, -90 when closed.
            _chev.RenderTransformOrigin = new Point(0.5, 0.5);
            _chev.RenderTransform = new RotateTransform(0);
            _chev.Margin = new Thickness(0, 0, 8, 0);
            DockPanel.SetDock(_chev, Dock.Left);
            _head.Children.Add(_chev);
            DockPanel.SetDock(HeadRight, Dock.Right);
            _head.Children.Add(HeadRight);
            // The title is added last so that, with DockPanel's last-child fill, it takes the
            // space between the chevron and HeadRight.
            TextBlock t = Theme.Heading(title, 16);
            _head.Children.Add(t);
            _head.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e) {
                // Lets buttons placed in HeadRight work without collapsing the card.
                if (e.OriginalSource is DependencyObject && IsInside(HeadRight, (DependencyObject)e.OriginalSource)) return;
                SetOpen(!_open, true);
            };
            DockPanel.SetDock(_head, Dock.Top);
            outer.Children.Add(_head);

            Body.Margin = new Thickness(14, 0, 12, 12);
            _bodyHost.Child = Body;
            // Clipping hides the part of the body that doesn't fit while the host height is below
            // its natural height.
            _bodyHost.ClipToBounds = true;
            outer.Children.Add(_bodyHost);
            Child = outer;
        }

        /// <summary>
        /// Walks up the visual tree from d; returns true if container is d or any ancestor of it,
        /// false once the root is passed.
        /// </summary>
        static bool IsInside(DependencyObject container, DependencyObject d) {
            while (d != null) { if (d == container) return true; d = VisualTreeHelper.GetParent(d); }
            return false;
        }

        public bool IsOpen { get { return _open; } }

        public void SetOpen(bool open, bool animate = true) {
            _open = open;
            var rot = (RotateTransform)_chev.RenderTransform;
            rot.BeginAnimation(RotateTransform.AngleProperty, Common.Anim.To(open ? 0 : -90, animate ? 180 : 0, 0));
            // Removing any running height animation lets the new one start from the height
            // actually shown, e.g. reversing mid-way.
            _bodyHost.BeginAnimation(FrameworkElement.HeightProperty, null);
            if (!animate) {
                // NaN is WPF's auto height, so an open card sizes to its content.
                _bodyHost.Height = open ? double.NaN : 0;
                return;
            }
            // Measure the body's natural height.
            Body.Measure(new Size(Math.Max(10, ActualWidth), double.PositiveInfinity));
            double from = Body.DesiredSize.Height;
            double cur = _bodyHost.ActualHeight;
            double to = open ? from : 0;
            var an = Common.Anim.FromTo(cur, to, 200, 0);
            // Stop hands the property back to the local value when done, so there is no jump to a
            // held end value.
            an.FillBehavior = FillBehavior.Stop;
            an.Completed += delegate {
                // Reads _open at completion time, so a toggle made during the animation decides
                // the final state.
                _bodyHost.Height = _open ? double.NaN : 0;
            };
            // The target is set as the local value first; the running animation overrides it until
            // it stops.
            _bodyHost.Height = open ? from : 0;
            _bodyHost.BeginAnimation(FrameworkElement.HeightProperty, an);
        }
    }
}
