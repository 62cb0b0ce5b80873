/*
 * Builds a bordered, collapsible card whose header row holds a chevron, an optional badge text, an
 * icon and a title, with callers placing their content in `Body`. A left click on the header flips
 * `_open` through `SetOpen`. `SetOpen` rotates the chevron and animates the height of `_bodyHost`,
 * the border that wraps `Body`. Expanding measures `Body` to find the target height. When the
 * expand animation ends, the height animation is removed so the host sizes to its content again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Dratazo.Common;

namespace Dratazo.PDF;

/// <summary>Collapsible card.</summary>
public class DockCard : Border
{
    private readonly TextBlock _chev;
    private readonly TextBlock _badge;
    public readonly ContentControl Body = new();
    private readonly Border _bodyHost = new();
    private bool _open = true;

    public DockCard(string icon, string title)
    {
        Palette p = Theme.Current;
        Background = Theme.B(p.IsDark ? Color.FromRgb(27, 24, 18) : Colors.White);
        BorderBrush = Theme.B(p.Border);
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(8);
        Margin = new Thickness(10, 10, 10, 0);

        DockPanel root = new();
        Border head = new() { Padding = new Thickness(12, 9, 10, 9), Background = Brushes.Transparent, Cursor = Cursors.Hand };
        DockPanel hp = new();
        _chev = Theme.Icon("\uE70D", 10);
        _chev.Foreground = Theme.B(p.SubText);
        _chev.RenderTransformOrigin = new Point(0.5, 0.5);
        // The transform is created here so that `SetOpen` can cast it to `RotateTransform` and
        // animate its angle; replacing it elsewhere would make that cast fail.
        _chev.RenderTransform = new RotateTransform(0);
        // Right-docked children stack inward in the order they are added, so the chevron sits at
        // the far right with the badge to its left.
        DockPanel.SetDock(_chev, Dock.Right);
        hp.Children.Add(_chev);
        _badge = Theme.Text("", 11, Theme.B(p.SubText));
        _badge.Margin = new Thickness(0, 0, 10, 0);
        DockPanel.SetDock(_badge, Dock.Right);
        hp.Children.Add(_badge);
        ContentControl ic = new() { Content = Icons.Make(icon, 15), Foreground = Theme.B(p.Accent),
            Margin = new Thickness(0, 0, 9, 0), Focusable = false };
        hp.Children.Add(ic);
        // As the last child, the heading fills the remaining width of the header.
        hp.Children.Add(Theme.Heading(title, 16));
        head.Child = hp;
        head.MouseLeftButtonUp += (s, e) => SetOpen(!_open);
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);

        _bodyHost.Child = Body;
        // Clipping hides body content that overflows while the animated height is smaller than the
        // content.
        _bodyHost.ClipToBounds = true;
        root.Children.Add(_bodyHost);
        Child = root;
    }

    public string Badge { set => _badge.Text = value; }

    public void SetOpen(bool open)
    {
        // Returning when the state is unchanged avoids restarting both animations.
        if (open == _open) return;
        _open = open;
        ((RotateTransform)_chev.RenderTransform).BeginAnimation(RotateTransform.AngleProperty,
            Dratazo.Common.Anim.To(open ? 0 : -90, 200));
        // The current rendered height is the starting point for collapsing, so a partly open card
        // shrinks from where it is.
        double current = _bodyHost.ActualHeight;
        if (!open)
        {
            _bodyHost.BeginAnimation(HeightProperty, Dratazo.Common.Anim.FromTo(current, 0, 200));
        }
        else
        {
            // expand to natural height
            Body.Measure(new Size(Math.Max(10, ActualWidth - 2), double.PositiveInfinity));
            double target = Body.DesiredSize.Height;
            System.Windows.Media.Animation.DoubleAnimation a = Dratazo.Common.Anim.FromTo(0, target, 220);
            a.Completed += (s, e) =>
            {
                // Clearing the animation and setting `Height` to NaN (auto) lets the body follow
                // later content changes instead of staying at the measured height.
                _bodyHost.BeginAnimation(HeightProperty, null);
                _bodyHost.Height = double.NaN;
            };
            _bodyHost.BeginAnimation(HeightProperty, a);
        }
    }
}
