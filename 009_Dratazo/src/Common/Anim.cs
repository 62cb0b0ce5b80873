/*
 * Static helpers for WPF motion that build eased double and colour animations and drive fades,
 * slides, scale pops, staggered entrances and hover scaling. Translate and Scale find or insert a
 * transform on an element's RenderTransform, and the effect methods animate that transform while
 * FadeIn animates opacity. Effects started with a delay set the base value first, so the element
 * shows its start state while waiting.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;

namespace Dratazo.Common
{
    public static class Anim
    {
        public static readonly IEasingFunction Ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        public static readonly IEasingFunction EaseInOut = new CubicEase { EasingMode = EasingMode.EaseInOut };

        /// <summary>
        /// Only a positive delay sets BeginTime; zero or negative starts at once.
        /// </summary>
        public static DoubleAnimation To(double to, double ms = 200, double delayMs = 0)
        {
            var a = new DoubleAnimation(to, TimeSpan.FromMilliseconds(ms)) { EasingFunction = Ease };
            if (delayMs > 0) a.BeginTime = TimeSpan.FromMilliseconds(delayMs);
            return a;
        }
        /// <summary>
        /// Forces the start value, e.g. FromTo(0.94, 1) always restarts at 0.94 even if the
        /// property is mid-animation.
        /// </summary>
        public static DoubleAnimation FromTo(double from, double to, double ms = 200, double delayMs = 0)
        {
            var a = To(to, ms, delayMs);
            a.From = from;
            return a;
        }

        // ensure element has TranslateTransform; returns it
        public static TranslateTransform Translate(UIElement e)
        {
            // A frozen transform cannot be animated, so it falls through and gets wrapped.
            var tt = e.RenderTransform as TranslateTransform;
            if (tt != null && !tt.IsFrozen) return tt;
            var tg = e.RenderTransform as TransformGroup;
            // An unfrozen group without a TranslateTransform falls through and is nested inside a
            // new group.
            if (tg != null && !tg.IsFrozen)
                foreach (System.Windows.Media.Transform t in tg.Children)
                    if (t is TranslateTransform) return (TranslateTransform)t;
            tt = new TranslateTransform();
            if (e.RenderTransform == null || e.RenderTransform == Transform.Identity)
                e.RenderTransform = tt;
            else
            {
                var g = new TransformGroup();
                // A frozen existing transform has its current value copied into the group; an
                // unfrozen one is reused so running animations and handlers stay attached.
                g.Children.Add(e.RenderTransform.IsFrozen ? e.RenderTransform.CloneCurrentValue() : e.RenderTransform);
                // Added after the existing transform, so the offset applies on top of whatever
                // that transform does.
                g.Children.Add(tt);
                e.RenderTransform = g;
            }
            return tt;
        }
        public static ScaleTransform Scale(UIElement e)
        {
            var st = e.RenderTransform as ScaleTransform;
            if (st != null && !st.IsFrozen) return st;
            var tg = e.RenderTransform as TransformGroup;
            if (tg != null && !tg.IsFrozen)
                foreach (System.Windows.Media.Transform t in tg.Children)
                    if (t is ScaleTransform) return (ScaleTransform)t;
            // Starts at 1,1 so inserting it leaves the element's size unchanged until animated.
            st = new ScaleTransform(1, 1);
            if (e.RenderTransform == null || e.RenderTransform == Transform.Identity)
                e.RenderTransform = st;
            else
            {
                var g = new TransformGroup();
                // Put first in the group, so scaling happens before any existing transform.
                g.Children.Add(st);
                g.Children.Add(e.RenderTransform.IsFrozen ? e.RenderTransform.CloneCurrentValue() : e.RenderTransform);
                e.RenderTransform = g;
            }
            // Only a newly created scale gets the centred origin; a reused one keeps its element's
            // origin.
            e.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
            return st;
        }

        public static void FadeIn(UIElement e, double ms = 200, double delayMs = 0)
        {
            // Base value 0 keeps the element hidden during any delay before the animation begins.
            e.Opacity = 0;
            e.BeginAnimation(UIElement.OpacityProperty, FromTo(0, 1, ms, delayMs));
        }
        /// <summary>
        /// With the default hold-end fill the opacity stays 0 after completion; done runs from
        /// Completed and may be null.
        /// </summary>
        public static void FadeOut(UIElement e, double ms, Action done)
        {
            var a = To(0, ms, 0);
            a.Completed += delegate { if (done != null) done(); };
            e.BeginAnimation(UIElement.OpacityProperty, a);
        }

        public static void SlideIn(UIElement e, double dx, double dy, double ms = 240, double delayMs = 0)
        {
            // dx/dy: desired travel direction magnitude in px, animate back to 0
            FadeIn(e, ms, delayMs);
            var tt = Translate(e);
            // Setting X first keeps the element offset during the delay; with dx 30 it sits 30px
            // right, then eases to 0.
            if (dx != 0) { tt.X = dx; tt.BeginAnimation(TranslateTransform.XProperty, FromTo(dx, 0, ms, delayMs)); }
            if (dy != 0) { tt.Y = dy; tt.BeginAnimation(TranslateTransform.YProperty, FromTo(dy, 0, ms, delayMs)); }
        }

        public static void PopIn(UIElement e, double ms = 220, double delayMs = 0)
        {
            FadeIn(e, ms, delayMs);
            var s = Scale(e);
            // One animation object drives both axes so they stay in step.
            var a = FromTo(0.94, 1, ms, delayMs);
            s.BeginAnimation(ScaleTransform.ScaleXProperty, a);
            s.BeginAnimation(ScaleTransform.ScaleYProperty, a);
        }

        // stagger children of a panel: each child slides up + fades, offset by i*stepMs
        public static void Stagger(Panel panel, double dy, double ms, double stepMs, double startDelayMs)
        {
            int i = 0;
            foreach (UIElement child in panel.Children)
            {
                // With startDelayMs 100 and stepMs 50 the third child (i = 2) starts at 200ms; dx
                // is 0 so only vertical travel occurs.
                SlideIn(child, 0, dy, ms, startDelayMs + stepMs * i);
                i++;
            }
        }

        // a hover lift for cards etc
        public static void ScaleTo(ScaleTransform s, double v, double ms)
        {
            // No From, so a new hover animation continues from the current animated scale instead
            // of jumping.
            s.BeginAnimation(ScaleTransform.ScaleXProperty, To(v, ms, 0));
            s.BeginAnimation(ScaleTransform.ScaleYProperty, To(v, ms, 0));
        }
        public static void HoverLift(FrameworkElement e, double scale = 1.04)
        {
            // The transform is captured once; each call adds another pair of enter and leave
            // handlers.
            var s = Scale(e);
            e.MouseEnter += delegate { ScaleTo(s, scale, 160); };
            e.MouseLeave += delegate { ScaleTo(s, 1.0, 220); };
        }

        // color animate a solid brush
        public static void ColorTo(System.Windows.Media.SolidColorBrush b, Color c, double ms)
        {
            var a = new ColorAnimation(c, TimeSpan.FromMilliseconds(ms)) { EasingFunction = Ease };
            b.BeginAnimation(System.Windows.Media.SolidColorBrush.ColorProperty, a);
        }
    }
}
