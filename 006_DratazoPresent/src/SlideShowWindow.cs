/*
 * Shows a presentation full screen, one slide at a time, on a fixed 960 by 540 stage that a
 * Viewbox scales to fit the window. Keys, mouse buttons and the wheel all lead into Next, Prev,
 * GoTo and ToggleBlank. GoTo builds the slide with SlideRender.BuildSlide and hands it to Swap,
 * which brings it in over the previous one using the slide's transition. After the last slide an
 * end screen appears, and one more Next closes the window. A timer hides the cursor after 2.5
 * seconds without mouse movement.
 */
namespace Dratazo.Present;

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

public class SlideShowWindow : Window
{
    private readonly Presentation _p;
    private readonly DesignTheme _t;
    private readonly Grid _stage;
    private readonly Border _blank;
    private readonly DispatcherTimer _cursorTimer;
    /// <summary>
    /// Starts at -1 so that no slide is current before Loaded runs GoTo.
    /// </summary>
    private int _index = -1;
    /// <summary>
    /// True while the end screen is showing; it changes what Next and Prev do.
    /// </summary>
    private bool _end;
    private FrameworkElement _current;
    private readonly int _start;

    /// <summary>
    /// Clamped so callers always get a valid index. Before the first slide shows, or with zero
    /// slides, Min gives -1 and Max turns it into 0.
    /// </summary>
    public int LastIndex { get { return Math.Max(0, Math.Min(_index, _p.Slides.Count - 1)); } }

    public SlideShowWindow(Presentation p, int start)
    {
        _p = p; _t = p.Design;
        _start = Math.Max(0, Math.Min(start, p.Slides.Count - 1));
        Title = "Slide Show";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        Background = Brushes.Black;
        Topmost = true;
        WindowState = WindowState.Maximized;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // The 960 width is also the push distance in Swap, so change both together.
        _stage = new Grid { Width = 960, Height = 540, ClipToBounds = true, Background = Brushes.Black };
        Viewbox vb = new Viewbox { Stretch = Stretch.Uniform, Child = _stage };
        Grid outer = new Grid { Background = Brushes.Black };
        outer.Children.Add(vb);
        // Added after the Viewbox so it draws over the stage; it stays collapsed until B, W,
        // period or comma is pressed.
        _blank = new Border { Visibility = Visibility.Collapsed };
        outer.Children.Add(_blank);
        Content = outer;
        // Focus is taken here so KeyDown reaches the window; the first slide is shown only once
        // the window has loaded.
        Loaded += (s, e) => { Focus(); Keyboard.Focus(this); GoTo(_start, true); };
        KeyDown += OnKey;
        // A click while the screen is blanked only removes the blank and does not advance.
        MouseLeftButtonUp += (s, e) => { if (_blank.Visibility == Visibility.Visible) { _blank.Visibility = Visibility.Collapsed; return; } Next(); };
        MouseRightButtonUp += (s, e) => { e.Handled = true; Prev(); };
        MouseWheel += (s, e) => { if (e.Delta < 0) Next(); else Prev(); };
        _cursorTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
        _cursorTimer.Tick += (s, e) => { Cursor = Cursors.None; _cursorTimer.Stop(); };
        // Any movement restores the default cursor and restarts the 2.5-second countdown.
        MouseMove += (s, e) => { if (Cursor != null) Cursor = null; _cursorTimer.Stop(); _cursorTimer.Start(); };
        _cursorTimer.Start();
        Closed += (s, e) => _cursorTimer.Stop();
    }

    /// <summary>
    /// Digits typed so far; Return then jumps to that slide number, counting from 1.
    /// </summary>
    private string _typed = "";

    private void OnKey(object sender, KeyEventArgs e)
    {
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
        Key k = e.Key == Key.System ? e.SystemKey : e.Key;
        e.Handled = true;
        if (k >= Key.D0 && k <= Key.D9) { _typed += (char)('0' + (k - Key.D0)); return; }
        if (k >= Key.NumPad0 && k <= Key.NumPad9) { _typed += (char)('0' + (k - Key.NumPad0)); return; }
        if (k == Key.Return && _typed.Length > 0)
        {
            int target;
            // Example with 5 slides: typed "12" gives target 12, then Min(11, 4) clamps to index
            // 4. The move counts as forward when the target is at or after the current slide. A
            // number too long for int fails TryParse, and the buffer is just cleared.
            if (int.TryParse(_typed, out target)) GoTo(Math.Max(0, Math.Min(target - 1, _p.Slides.Count - 1)), target - 1 >= _index);
            _typed = "";
            return;
        }
        // Any other key clears the buffer, so the digits must be followed directly by Return. A
        // Return with an empty buffer falls through to Next.
        _typed = "";
        if (k == Key.Escape || k == Key.OemMinus) { Close(); return; }
        if (k == Key.Right || k == Key.Down || k == Key.Space || k == Key.Return || k == Key.Next || k == Key.PageDown || k == Key.N) Next();
        else if (k == Key.Left || k == Key.Up || k == Key.Back || k == Key.Prior || k == Key.PageUp || k == Key.P) Prev();
        else if (k == Key.Home) GoTo(0, false);
        else if (k == Key.End) GoTo(_p.Slides.Count - 1, true);
        else if (k == Key.B || k == Key.OemPeriod) ToggleBlank(Brushes.Black);
        else if (k == Key.W || k == Key.OemComma) ToggleBlank(Brushes.White);
        else e.Handled = false;
    }

    private void ToggleBlank(Brush b)
    {
        // Pressing the same colour again hides the blank; the other colour switches it.
        if (_blank.Visibility == Visibility.Visible && _blank.Background == b) _blank.Visibility = Visibility.Collapsed;
        else { _blank.Background = b; _blank.Visibility = Visibility.Visible; }
    }

    public void Next()
    {
        // Next and Prev first only dismiss a visible blank.
        if (_blank.Visibility == Visibility.Visible) { _blank.Visibility = Visibility.Collapsed; return; }
        if (_end) { Close(); return; }
        // Past the last slide the end screen appears instead of wrapping around.
        if (_index + 1 >= _p.Slides.Count) { ShowEnd(); return; }
        GoTo(_index + 1, true);
    }

    public void Prev()
    {
        if (_blank.Visibility == Visibility.Visible) { _blank.Visibility = Visibility.Collapsed; return; }
        // Going back from the end screen returns to the last slide, moving backward.
        if (_end) { _end = false; GoTo(_p.Slides.Count - 1, false); return; }
        if (_index > 0) GoTo(_index - 1, false);
    }

    private void ShowEnd()
    {
        _end = true;
        Grid host = new Grid { Background = Brushes.Black };
        TextBlock t = new TextBlock
        {
            Text = "End of slide show, click to exit.",
            Foreground = new SolidColorBrush(Color.FromRgb(208, 208, 208)),
            FontFamily = new FontFamily("Segoe UI"), FontSize = 18,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Margin = new Thickness(0, 16, 0, 0)
        };
        host.Children.Add(t);
        // TransitionKind.None makes the end screen replace the slide at once.
        Swap(host, TransitionKind.None, true);
    }

    public void GoTo(int i, bool forward)
    {
        // An empty presentation goes straight to the end screen, so the first Next closes it.
        if (_p.Slides.Count == 0) { ShowEnd(); return; }
        i = Math.Max(0, Math.Min(i, _p.Slides.Count - 1));
        _end = false;
        _index = i;
        Slide s = _p.Slides[i];
        Swap(SlideRender.BuildSlide(s, _t, false), s.Transition, forward);
    }

    private void Swap(FrameworkElement next, TransitionKind tr, bool forward)
    {
        // Drops any outgoing slides still animating, so fast navigation never stacks more than two
        // elements.
        for (int k = _stage.Children.Count - 1; k >= 0; k--) if (_stage.Children[k] != _current) _stage.Children.RemoveAt(k);
        // Stops any running fade on the current slide and resets it to rest, so it leaves from a
        // known state.
        if (_current != null) { _current.BeginAnimation(OpacityProperty, null); _current.Opacity = 1; _current.RenderTransform = Transform.Identity; }
        FrameworkElement old = _current; _current = next;
        _stage.Children.Add(next);
        if (old == null && tr == TransitionKind.None) return;
        if (tr == TransitionKind.None) { _stage.Children.Remove(old); return; }
        // Fade lasts 700 ms and Push 600 ms.
        Duration d = new Duration(TimeSpan.FromMilliseconds(tr == TransitionKind.Fade ? 700 : 600));
        if (tr == TransitionKind.Fade)
        {
            DoubleAnimation a = new DoubleAnimation(0, 1, d);
            a.Completed += (s, e) => { if (old != null && old != _current) _stage.Children.Remove(old); };
            // The new slide is added last, so it fades in on top of the still-opaque old one.
            next.Opacity = 0; next.BeginAnimation(OpacityProperty, a);
            return;
        }
        // Moving forward, the new slide enters from +960 while the old one moves to -960; moving
        // backward mirrors this.
        double dir = forward ? 1 : -1;
        CubicEase ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
        TranslateTransform tt = new TranslateTransform(960 * dir, 0);
        next.RenderTransform = tt;
        DoubleAnimation ax = new DoubleAnimation(960 * dir, 0, d) { EasingFunction = ease };
        ax.Completed += (s, e) => { if (old != null && old != _current) _stage.Children.Remove(old); };
        tt.BeginAnimation(TranslateTransform.XProperty, ax);
        // On the first slide there is no old one, so only the incoming slide moves.
        if (old != null)
        {
            TranslateTransform to = new TranslateTransform(0, 0); old.RenderTransform = to;
            DoubleAnimation ao = new DoubleAnimation(0, -960 * dir, d) { EasingFunction = ease };
            to.BeginAnimation(TranslateTransform.XProperty, ao);
        }
    }
}
