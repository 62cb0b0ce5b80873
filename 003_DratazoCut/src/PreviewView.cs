/*
 * Shows the project's output in a monitor panel with a transport bar under a stage sized to the
 * output resolution. The stage stacks a still image, a canvas of live media layers and a title
 * overlay. While paused, ShowStill uses a composited bitmap from FrameService's cache, or asks for
 * one after a short debounce and shows a busy badge. Results that arrive after the revision or
 * time has moved on are dropped. Play hooks CompositionTarget.Rendering so Tick moves the playhead
 * from a stopwatch scaled by the shuttle rate. Forward playback keeps one MediaElement or Image
 * layer per visible clip and one MediaPlayer per audio track in step, reverse falls back to cached
 * stills, and Stop returns to the still path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml.Linq;
using Wpf = System.Windows.Controls;
using Dratazo.Common;

namespace Dratazo.Cut {
    /// <summary>Program monitor. By default it paints one composited still per playhead position.
    /// Dragging the playhead shows that still immediately while it is refined to full quality in the
    /// background, and playback and Space hand over to the live path — long-GOP video layers, image
    /// clips and audio players — for real-time speed.</summary>
    public class PreviewView : DockPanel {
        /// <summary>
        /// Owning CutWindow; playhead moves, seeks, the edit revision and every playback command
        /// below go through it.
        /// </summary>
        readonly CutWindow W;
        Project P { get { return W.P; } }

        /// <summary>
        /// Reset sizes _stage to the project's output. Its children are added in the order still,
        /// live layers, titles, so titles sit above both pictures. ClipToBounds hides scaled or
        /// sliding layers that extend past the frame.
        /// </summary>
        readonly Grid _stage = new Grid { ClipToBounds = true };
        /// <summary>
        /// Uniform stretch scales the output-sized stage down or up to the panel while keeping its
        /// aspect ratio.
        /// </summary>
        readonly Viewbox _box = new Viewbox { Stretch = Stretch.Uniform };
        readonly Image _still = new Image { Stretch = Stretch.Fill };
        readonly Canvas _layers = new Canvas();
        readonly DrawHost _titles = new DrawHost { IsHitTestVisible = false };
        readonly Border _frame;
        readonly StackPanel _empty = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, IsHitTestVisible = false };
        readonly Border _busy = new Border();
        readonly TextBlock _tc, _total;
        readonly Button _playBtn;
        readonly TextBlock _playIcon;
        readonly TextBlock _rateText;
        /// <summary>
        /// Built with this view's Dispatcher. Stills are looked up and requested by revision, time,
        /// fps and pixel width.
        /// </summary>
        public readonly FrameService Frames;
        double _rate = 1;                 // the current shuttle rate
        public bool Playing { get; private set; }
        /// <summary>
        /// Tick derives the time from this start point and the stopwatch rather than adding up
        /// per-frame deltas, so a slow render frame causes no drift.
        /// </summary>
        double _t0;
        readonly Stopwatch _clock = new Stopwatch();
        /// <summary>
        /// One-shot timers: each tick handler stops its timer first. ShowStill restarts _stillTimer
        /// on every call, so a drag only requests a still once it pauses for 35 ms. The busy badge
        /// waits 220 ms so quick results never flash it.
        /// </summary>
        readonly DispatcherTimer _stillTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(35) }, _busyTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
        /// <summary>
        /// -1 means none. _stillT is the time last asked for and _shownT the time of the still on
        /// screen; the badge may appear only while they differ.
        /// </summary>
        double _stillT = -1, _shownT = -1;
        int _shownRev = -1;
        /// <summary>
        /// Guards against subscribing OnFrame to the Rendering event twice.
        /// </summary>
        bool _hooked;

        /// <summary>
        /// Static, so decoded images are shared by every PreviewView and keyed by file path.
        /// </summary>
        static readonly Dictionary<string, BitmapSource> _images = new Dictionary<string, BitmapSource>();
        /// <summary>
        /// One live visual per clip. Ready is set once media opens, or at once for images. Started
        /// is set when the first position of a play pass has been applied. Running holds while the
        /// element plays. Primed is set once a hidden upcoming clip has been pre-seeked.
        /// PendingSeek holds a target for media that has not opened yet (-1 for none).
        /// </summary>
        sealed class Layer {
            public Clip C; public string Path;
            public MediaElement Me; public Image Img;
            public bool Ready, Started, Running, Primed;
            public FrameworkElement El { get { return Me != null ? (FrameworkElement)Me : Img; } }
            public double PendingSeek = -1;
        }
        /// <summary>
        /// Keyed by clip Id; SyncLayers removes any entry whose clip is neither visible nor
        /// upcoming.
        /// </summary>
        readonly Dictionary<string, Layer> _active = new Dictionary<string, Layer>();

        /// <summary>
        /// The bar is added with Dock.Bottom before _frame, so _frame, as the last child, fills the
        /// space left over.
        /// </summary>
        public PreviewView(CutWindow w) {
            W = w; var t = Theme.Current;
            Frames = new FrameService(Dispatcher);
            Background = Theme.B(t.Canvas);
            var bar = new Border { Background = Theme.B(t.Window), BorderBrush = Theme.B(t.Border), BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(10, 5, 10, 5) };
            var cg = new DockPanel();
            // A fixed width and monospaced font keep the timecode from shifting as digits change.
            _tc = Theme.Text("00:00:00:00", 15, Theme.B(t.Text)); _tc.FontFamily = new FontFamily("Consolas"); _tc.Width = 118; DockPanel.SetDock(_tc, Dock.Left);
            cg.Children.Add(_tc);
            var export = new Button { Content = "Export", Focusable = false, Padding = new Thickness(16, 5, 16, 5), ToolTip = "Export video (Ctrl+E)" };
            export.Style = (Style)Application.Current.FindResource("AccentButton");
            export.Click += delegate { W.ShowExport(); }; DockPanel.SetDock(export, Dock.Right);
            cg.Children.Add(export);
            _total = Theme.Text("/ 00:00:00:00", 12, Theme.B(t.SubText)); _total.FontFamily = new FontFamily("Consolas"); _total.Margin = new Thickness(0, 0, 14, 0);
            DockPanel.SetDock(_total, Dock.Right); cg.Children.Add(_total);
            _rateText = Theme.Text("", 12, Theme.B(t.Accent)); _rateText.Margin = new Thickness(0, 0, 10, 0);
            DockPanel.SetDock(_rateText, Dock.Right); cg.Children.Add(_rateText);
            // Added to cg last and undocked, so it fills the centre between the left timecode and
            // the right-docked export, total and rate items.
            var tp = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            tp.Children.Add(Transport("\uE892", "Go to start (Home)", delegate { W.Seek(0, false); }));
            tp.Children.Add(Transport("\uE76B", "Previous frame (Left)", delegate { W.StepFrames(-1); }));
            _playBtn = new Button { Width = 40, Height = 32, Padding = new Thickness(0), Focusable = false, ToolTip = "Play / pause (Space)" };
            _playIcon = Theme.Icon("\uE768", 16); _playBtn.Content = _playIcon;
            _playBtn.Click += delegate { W.TogglePlay(); };
            tp.Children.Add(_playBtn);
            tp.Children.Add(Transport("\uE76C", "Next frame (Right)", delegate { W.StepFrames(1); }));
            tp.Children.Add(Transport("\uE893", "Go to end (End)", delegate { W.Seek(P.Duration, false); }));
            tp.Children.Add(new Border { Width = 1, Height = 18, Background = Theme.B(t.Border), Margin = new Thickness(8, 0, 8, 0) });
            tp.Children.Add(TextTransport("{", "Mark in (I)", delegate { W.MarkIn(); }));
            tp.Children.Add(TextTransport("}", "Mark out (O)", delegate { W.MarkOut(); }));
            cg.Children.Add(tp);
            bar.Child = cg; DockPanel.SetDock(bar, Dock.Bottom); Children.Add(bar);
            _frame = new Border { Background = Theme.B(Color.FromRgb(11, 10, 8)), Padding = new Thickness(14) };
            var gg = new Grid();
            var fbox = new Border { Background = Brushes.Black, Child = _stage };
            fbox.Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 0, Opacity = 0.5 };
            _box.Child = fbox;
            gg.Children.Add(_box);
            _stage.Children.Add(_still); _stage.Children.Add(_layers); _stage.Children.Add(_titles);
            _titles.Paint = PaintTitles;
            var ic = Theme.Icon("\uE714", 34); ic.Foreground = Theme.B(t.SubText); ic.Margin = new Thickness(0, 0, 0, 12);
            _empty.Children.Add(ic);
            var h = Theme.Heading("Nothing on the timeline yet", 20); h.HorizontalAlignment = HorizontalAlignment.Center; _empty.Children.Add(h);
            var sub = Theme.Text("Import media, then drag it onto the timeline below.", 12.5, Theme.B(t.SubText));
            sub.HorizontalAlignment = HorizontalAlignment.Center; sub.Margin = new Thickness(0, 6, 0, 0); _empty.Children.Add(sub);
            gg.Children.Add(_empty);
            _busy.HorizontalAlignment = HorizontalAlignment.Right; _busy.VerticalAlignment = VerticalAlignment.Top;
            _busy.Margin = new Thickness(0, 4, 4, 0); _busy.CornerRadius = new CornerRadius(4); _busy.Padding = new Thickness(8, 3, 8, 3);
            _busy.Background = Theme.B(Color.FromArgb(176, 0, 0, 0));
            _busy.Child = Theme.Text("Rendering frame…", 11, Theme.B(Color.FromRgb(224, 218, 202)));
            _busy.Visibility = Visibility.Collapsed; _busy.IsHitTestVisible = false;
            gg.Children.Add(_busy);
            _frame.Child = gg;
            Children.Add(_frame);
            // Debounced still request fires once, 35 ms after the last restart.
            _stillTimer.Tick += delegate { _stillTimer.Stop(); RequestStill(); };
            // Shows the badge only if, by then, the shown still still lags the requested time and
            // playback has not started.
            _busyTimer.Tick += delegate { _busyTimer.Stop(); if (!Playing && _shownT != _stillT) _busy.Visibility = Visibility.Visible; };
            AllowDrop = true;
            // Accepts files from outside, which are imported, and internal media dragged by a
            // "CutMedia" id, which are appended when found.
            Drop += delegate(object s, DragEventArgs e) {
                if (e.Data.GetDataPresent(DataFormats.FileDrop)) W.ImportAndPlace((string[])e.Data.GetData(DataFormats.FileDrop), null, -1);
                else if (e.Data.GetDataPresent("CutMedia")) { MediaItem m = P.FindMedia((string)e.Data.GetData("CutMedia")); if (m != null) W.Append(m); }
                e.Handled = true;
            };
            _frame.MouseLeftButtonDown += delegate(object s, System.Windows.Input.MouseButtonEventArgs e) { if (e.ClickCount == 2) W.TogglePlay(); };
            // Leaving the visual tree closes every media element and player.
            Unloaded += delegate { StopAll(); };
        }

        /// <summary>
        /// Focusable is false so clicking a transport button leaves keyboard focus, and with it the
        /// Space and arrow shortcuts, where it was.
        /// </summary>
        Button Transport(string glyph, string tip, Action a) {
            var b = new Button { Width = 34, Height = 30, Padding = new Thickness(0), Focusable = false, ToolTip = tip, Content = Theme.Icon(glyph, 13) };
            b.Click += delegate { a(); }; return b;
        }

        Button TextTransport(string text, string tip, Action a) {
            var lbl = Theme.Text(text, 15, null); lbl.FontWeight = FontWeights.Bold; lbl.HorizontalAlignment = HorizontalAlignment.Center;
            var b = new Button { Width = 30, Height = 30, Padding = new Thickness(0, 0, 0, 2), Focusable = false, ToolTip = tip, Content = lbl };
            b.Click += delegate { a(); }; return b;
        }

        /// <summary>
        /// Tears everything down and resizes the stage and title overlay to the project's output
        /// size. _shownT returns to -1 so nothing counts as shown.
        /// </summary>
        public void Reset() {
            StopAll();
            _stage.Width = P.Width; _stage.Height = P.Height;
            _titles.Width = P.Width; _titles.Height = P.Height;
            _still.Source = null; _shownT = -1;
            UpdateClock();
        }

        public void UpdateClock() {
            _tc.Text = U.TC(W.Playhead, P.Fps);
            _total.Text = "/ " + U.TC(P.Duration, P.Fps);
            // The placeholder shows only while no clip is visual.
            _empty.Visibility = P.AllClips.Any(c => c.IsVisual) ? Visibility.Collapsed : Visibility.Visible;
        }

        // ------------------------------------------------------------------
        // STILL PATH — the non-realtime preview
        // ------------------------------------------------------------------
        /// <summary>Show the composited frame at t. A dragged playhead repaints instantly from the
        /// title overlay until the exact still arrives a moment later.</summary>
        public void ShowStill(double t) {                      // drag or click in the ruler: paint now, refine after a beat.
            // The title overlay repaints at once for the new time. While playing, Tick owns the
            // picture, so the method stops there. A cache hit is applied directly. If no non-title
            // visual clip covers t, the still is cleared, since titles come from the overlay
            // anyway. Otherwise both timers restart, and the request waits for the drag to settle.
            _stillT = t;
            _titles.InvalidateVisual();
            UpdateClock();
            if (Playing) return;
            int w = StillWidth();
            BitmapSource hit = Frames.Cached(W.Revision, t, P.Fps, w);
            if (hit != null) { ApplyStill(hit, t); return; }
            // Covering means Start at most t (within 1e-6) and End strictly after t: for a clip
            // from 2 to 5, t = 5 is outside.
            bool anyVideo = P.AllClips.Any(c => c.IsVisual && c.Kind != ClipKind.Title && c.Start <= t + 1e-6 && c.End > t);
            if (!anyVideo) { ApplyStill(null, t); return; }
            _stillTimer.Stop(); _stillTimer.Start();
            _busyTimer.Stop(); _busyTimer.Start();
        }

        /// <summary>
        /// Width at which stills are rendered: at least 320, at most 1280 and the project width,
        /// following the frame's width, rounded down to even. A 901-pixel frame on a 1920-wide
        /// project gives 900; a 2000-pixel frame on a 1280-wide project gives 1280.
        /// </summary>
        int StillWidth() {
            double cap = Math.Max(320, _frame.ActualWidth);
            int w = (int)Math.Min(P.Width, Math.Min(1280, cap));
            return w - (w % 2);
        }

        void RequestStill() {
            if (!FF.Available) return;
            // Time and revision are taken when the timer fires, not when the drag began.
            double t = _stillT; int rev = W.Revision;
            Frames.Request(P, rev, t, StillWidth(), delegate(BitmapSource img, int r, double at) {
                if (Playing) return;
                // Half a frame of tolerance: at 25 fps a reply within 0.02 s of the current target
                // is still shown.
                if (r != W.Revision || Math.Abs(at - _stillT) > 0.5 / P.Fps) return;     // the user moved on
                ApplyStill(img, at);
            });
        }

        /// <summary>
        /// Hides every live layer so the still alone lies under the titles; a null image leaves the
        /// black frame.
        /// </summary>
        void ApplyStill(BitmapSource img, double t) {
            _still.Source = img;
            _shownT = t; _shownRev = W.Revision;
            _busy.Visibility = Visibility.Collapsed; _busyTimer.Stop();
            foreach (var l in _active.Values) l.El.Visibility = Visibility.Hidden;
            _still.Visibility = Visibility.Visible;
        }

        /// <summary>Titles draw here, in the output resolution (pixel-for-pixel with the export),
        /// over whichever path is showing — still, playback, or scrub.</summary>
        void PaintTitles(DrawingContext dc) {
            // Uses the playhead while playing. Otherwise it uses the last still time, or the
            // playhead if no still was asked for yet.
            double t = Playing ? W.Playhead : (_stillT >= 0 ? _stillT : W.Playhead);
            foreach (var tr in P.VideoBottomUp) {
                if (!P.TrackAudible(tr)) continue;
                foreach (var c in tr.Clips) {
                    // Titles use the same window as video: start inclusive within 1e-6, end
                    // exclusive.
                    if (c.Kind != ClipKind.Title || t < c.Start - 1e-6 || t >= c.End) continue;
                    // Clip opacity times fade gain; near-invisible titles are skipped instead of
                    // drawn.
                    double a = c.Opacity * FadeGain(c, t);
                    if (a <= 0.001) continue;
                    dc.PushOpacity(a);
                    // Opacity is pushed around the draw, which gets the time relative to the
                    // clip's start.
                    TitleArt.Draw(dc, c, P.Width, P.Height, t - c.Start);
                    dc.Pop();
                }
            }
        }

        /// <summary>
        /// Product of the fade-in ratio (time since Start over FadeIn) and the fade-out ratio (time
        /// to End over FadeOut), each passed through U.Clamp with 0 and 1. With FadeIn 2, no
        /// fade-out and t 0.5 s after Start, the gain is 0.25.
        /// </summary>
        static double FadeGain(Clip c, double t) {
            double g = 1;
            if (c.FadeIn > 0) g *= U.Clamp((t - c.Start) / c.FadeIn, 0, 1);
            if (c.FadeOut > 0) g *= U.Clamp((c.End - t) / c.FadeOut, 0, 1);
            return g;
        }

        // ------------------------------------------------------------------
        // PLAYBACK — real-time, layered media elements; shuttle rate from J/L
        // ------------------------------------------------------------------
        public void Play(double rate) {
            // The start time and stopwatch are reset for Tick. The rate label appears only for
            // rates other than 1, with an arrow showing direction. Started and Running are cleared
            // so every layer and voice seeks to the right spot on the first tick. Tick runs once
            // at once instead of waiting for the next render event.
            _rate = rate;
            _t0 = W.Playhead; _clock.Restart(); Playing = true;
            _playIcon.Text = "\uE769";
            _rateText.Text = Math.Abs(rate - 1) > 1e-6 ? (rate > 0 ? "▶ " : "◀ ") + U.F(Math.Abs(rate)) + "×" : "";
            _busy.Visibility = Visibility.Collapsed;
            if (!_hooked) { CompositionTarget.Rendering += OnFrame; _hooked = true; }
            foreach (var l in _active.Values) { l.Started = false; l.Running = false; }
            foreach (var v in _voices.Values) v.Started = false;
            Tick();
        }

        /// <summary>
        /// Pauses rather than closes layers and voices, so they stay open for the next Play. Then
        /// it lands on the exact still for the playhead.
        /// </summary>
        public void Stop() {
            if (!Playing) return;
            Playing = false;
            _playIcon.Text = "\uE768"; _rateText.Text = "";
            if (_hooked) { CompositionTarget.Rendering -= OnFrame; _hooked = false; }
            foreach (var l in _active.Values) {
                if (l.Me != null) l.Me.Pause();
                l.Started = false; l.Running = false;
            }
            foreach (var v in _voices.Values) { v.Player.Pause(); v.Started = false; }
            ShowStill(W.Playhead);                         // land on the exact still
        }

        /// <summary>
        /// Zero whenever paused.
        /// </summary>
        public double Rate { get { return Playing ? _rate : 0; } }

        /// <summary>
        /// Unlike Stop, closes and discards every layer and voice and shows no still. Errors from
        /// Close are ignored.
        /// </summary>
        void StopAll() {
            if (_hooked) { CompositionTarget.Rendering -= OnFrame; _hooked = false; }
            Playing = false;
            foreach (var l in _active.Values) RemoveLayer(l);
            _active.Clear();
            foreach (var v in _voices.Values) { try { v.Player.Close(); } catch { } }
            _voices.Clear();
            _layers.Children.Clear();
        }

        void OnFrame(object sender, EventArgs e) { Tick(); }

        void Tick() {
            if (!Playing) return;
            // Playback started at 4 s at rate 2 gives 7 s after 1.5 s of wall time.
            double t = _t0 + _clock.Elapsed.TotalSeconds * _rate;
            double end = P.Duration;
            // The out mark limits forward playback only if playback started before it. Starting
            // past it plays on to the project's end.
            if (P.MarkOut > 0 && _t0 < P.MarkOut - 1e-6) end = Math.Min(end, P.MarkOut);   // play-in/out range honoured
            if (_rate > 0 && t >= end) { W.SetPlayhead(end); W.StopPlayback(); return; }
            if (_rate < 0 && t <= 0) { W.SetPlayhead(0); W.StopPlayback(); return; }
            W.SetPlayhead(t);
            _tc.Text = U.TC(t, P.Fps);
            _titles.InvalidateVisual();                // titles paint in the monitor, every frame, live
            // Forward playback hides the still and drives live media.
            if (_rate > 0) {
                _still.Visibility = Visibility.Hidden;
                SyncLayers(t); SyncVoices(t);
            } else {
                // Reverse is a still step; the audio path is mono-directional and stays silent.
                foreach (var v in _voices.Values) v.Player.Pause();
                foreach (var l in _active.Values) { if (l.Me != null) l.Me.Pause(); l.Running = false; l.Started = false; l.El.Visibility = Visibility.Hidden; }
                _still.Visibility = Visibility.Visible;
                _stillT = t;
                BitmapSource cur = Frames.Cached(W.Revision, t, P.Fps, StillWidth());
                if (cur != null) { _still.Source = cur; return; }
                // Starts the timer only if idle instead of restarting it. During continuous
                // reverse a request still fires every 35 ms rather than being put off forever.
                if (!_stillTimer.IsEnabled) _stillTimer.Start();
            }
        }

        // ---- layering ---------------------------------------------------
        struct Vis { public Clip C; public Track T; public double Alpha, Dx, WipeFrom; public int Z; }

        /// <summary>
        /// Each track adds 10 to order, hidden tracks included, so clips on later tracks always
        /// stack above earlier ones. A clip in its incoming transition gets order+2 over the
        /// outgoing clip's order+1. A clip's span grows by half its incoming transition and half
        /// the next clip's: a 10–20 clip with a 1 s transition in and a 2 s one out is drawn from
        /// 9.5 to 21. Clips starting within 1.5 s are returned as upcoming.
        /// </summary>
        List<Vis> Visible(double t, out List<Clip> upcoming) {
            var list = new List<Vis>(); upcoming = new List<Clip>();
            int order = 0;
            foreach (var tr in P.VideoBottomUp) {                   // bottom track first: every later track wins a contested point
                if (!P.TrackAudible(tr)) { order += 10; continue; }
                foreach (var c in tr.Clips) {                        // the preview must see exactly what the export draws
                    if (c.Kind == ClipKind.Title || c.Kind == ClipKind.Audio) continue;
                    double before = Edits.TransLength(P, tr, c);
                    Clip next = Edits.NextAdjacent(P, tr, c);
                    double after = next != null ? Edits.TransLength(P, tr, next) : 0;
                    double vs = c.Start - before / 2, ve = c.End + after / 2;   // scene span, so a transition gets drawn
                    if (t >= vs && t < ve) {
                        // FadeGain is evaluated at t passed through U.Clamp with the clip's start
                        // and just under its end, so overhang time uses the edge gain.
                        var v = new Vis { C = c, T = tr, Alpha = c.Opacity * FadeGain(c, U.Clamp(t, c.Start, c.End - 1e-6)), WipeFrom = -1, Z = order + 1 };
                        // p runs from 0 at the span start to 1 at Start plus half the transition.
                        // With a 1 s transition into a clip at 10, t = 9.75 gives p = 0.25.
                        // Fade-through-black keeps the clip invisible until p = 0.5. Slide moves
                        // it in from one width to the right, and wipe moves the reveal edge from
                        // the right side to 0.
                        if (before > 0 && t < c.Start + before / 2) {
                            double p = U.Clamp((t - vs) / before, 0, 1); v.Z = order + 2;
                            switch (c.Trans) {
                            case "fadeblack": v.Alpha *= Math.Max(0, 2 * p - 1); break;      // out through black: this clip fades in over the second half
                            case "slide": v.Dx = (1 - p) * P.Width; break;
                            case "wipe": v.WipeFrom = P.Width * (1 - p); break;
                            default: v.Alpha *= p; break;
                            }
                        }
                        // The outgoing side reacts only to fade-through-black (gone by p = 0.5)
                        // and slide (pushed left by p widths). For other transitions the incoming
                        // clip simply covers it with its higher Z.
                        if (after > 0 && t >= c.End - after / 2) {
                            double p = U.Clamp((t - (c.End - after / 2)) / after, 0, 1);
                            switch (next.Trans) {
                            case "fadeblack": v.Alpha *= Math.Max(0, 1 - 2 * p); break;
                            case "slide": v.Dx = -p * P.Width; break;     // the next clip enters from the right
                            }
                        }
                        list.Add(v);
                    } else if (c.Start > t && c.Start - t < 1.5) upcoming.Add(c);
                }
                order += 10;
            }
            return list;
        }

        void SyncLayers(double t) {
            List<Clip> upcoming;
            var vis = Visible(t, out upcoming);
            var keep = new HashSet<string>();
            foreach (var v in vis) {
                var c = v.C; keep.Add(c.Id);
                var lay = EnsureLayer(c);
                if (lay == null) continue;
                Place(lay, v);
                lay.El.Visibility = Visibility.Visible;
                if (lay.Me == null) continue;
                // Not null here: EnsureLayer returns null for media it cannot find.
                var m = P.FindMedia(c.MediaId);
                // Source time is In + (t − Start) × Speed, passed through U.Clamp with 0 and the
                // duration less 0.04. In 3, Start 10, Speed 2 and t 11.5 give 6 s.
                double want = U.Clamp(c.In + (t - c.Start) * c.Speed, 0, Math.Max(0, m.Duration - 0.04));
                if (!lay.Ready) { lay.PendingSeek = want; continue; }
                lay.Me.SpeedRatio = c.Speed * _rate;
                // Outside its own range the clip is only in a transition overhang, so it is paused
                // on its current frame.
                bool outOfRange = t < c.Start || t >= c.End;       // end-of-stream / clip-end shows frozen last frame
                if (!lay.Started) { lay.Me.Position = TimeSpan.FromSeconds(want); lay.Started = true; lay.Running = false; }
                if (outOfRange) {
                    if (lay.Running) { lay.Me.Pause(); lay.Running = false; }
                } else if (!lay.Running) {
                    lay.Me.Position = TimeSpan.FromSeconds(want); lay.Me.Play(); lay.Running = true;
                } else if (Math.Abs(lay.Me.Position.TotalSeconds - want) > 0.30) {   // drift correction that doesn't hitch every cut
                    lay.Me.Position = TimeSpan.FromSeconds(want);
                }
            }
            // Media about to become visible: open it now, hidden; drop layers no longer needed.
            foreach (var c in upcoming) {
                if (keep.Contains(c.Id)) continue;
                keep.Add(c.Id);
                var lay = EnsureLayer(c);
                if (lay == null) continue;
                lay.El.Visibility = Visibility.Hidden;
                if (lay.Me != null && lay.Ready && !lay.Started && !lay.Primed) {
                    lay.Me.Position = TimeSpan.FromSeconds(c.In); lay.Me.Pause(); lay.Primed = true;
                }
            }
            // ToList snapshots the keys because entries are removed during the loop.
            foreach (var id in _active.Keys.ToList()) if (!keep.Contains(id)) { RemoveLayer(_active[id]); _active.Remove(id); }
        }

        /// <summary>
        /// Reuses the clip's layer while its media path is unchanged and rebuilds it if the path
        /// changed. Images are ready at once. Video uses a muted, manually driven MediaElement,
        /// since sound comes from the voices; scrubbing lets paused seeks show frames. Every new
        /// layer starts hidden.
        /// </summary>
        Layer EnsureLayer(Clip c) {
            var m = P.FindMedia(c.MediaId);
            if (m == null || m.Missing) return null;
            Layer lay;
            if (_active.TryGetValue(c.Id, out lay) && lay.Path == m.Path) return lay;
            if (lay != null) RemoveLayer(lay);
            lay = new Layer { C = c, Path = m.Path };
            if (c.Kind == ClipKind.Image) {
                lay.Img = new Image { Stretch = Stretch.Fill, Source = ImageFor(m.Path) };
                lay.Ready = true;
                _layers.Children.Add(lay.Img);
            } else {
                var me = new MediaElement {
                    LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Manual,
                    Stretch = Stretch.Fill, IsMuted = true, ScrubbingEnabled = true
                };
                // A separate local is captured so the handlers keep this layer.
                Layer ly = lay;
                // A seek asked for before opening is applied now. The element is paused again
                // unless playback is running.
                me.MediaOpened += delegate { ly.Ready = true; if (ly.PendingSeek >= 0) me.Position = TimeSpan.FromSeconds(ly.PendingSeek); if (!Playing) me.Pause(); };
                me.MediaFailed += delegate { ly.Ready = false; };
                me.Source = new Uri(m.Path);
                lay.Me = me;
                _layers.Children.Add(me);
                me.Pause();
            }
            lay.El.Visibility = Visibility.Hidden;
            _active[c.Id] = lay;
            return lay;
        }

        /// <summary>
        /// Reads the file fully into memory and decodes it with OnLoad, with width capped at 1920
        /// and height scaled in proportion. Freeze makes the bitmap shareable. On failure it
        /// returns null without caching, so a later call tries again.
        /// </summary>
        static BitmapSource ImageFor(string path) {
            BitmapSource s;
            if (_images.TryGetValue(path, out s)) return s;
            try {
                var bi = new BitmapImage();
                bi.BeginInit();
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.DecodePixelWidth = 1920;
                bi.StreamSource = new MemoryStream(File.ReadAllBytes(path));
                bi.EndInit(); bi.Freeze();
                _images[path] = bi;
                return bi;
            } catch { return null; }
        }

        /// <summary>
        /// Stops and closes video, then removes the element from the canvas; close errors are
        /// ignored.
        /// </summary>
        void RemoveLayer(Layer l) {
            if (l.Me != null) { try { l.Me.Stop(); l.Me.Close(); } catch { } }
            _layers.Children.Remove(l.El);
        }

        /// <summary>Output-pixel placement: the preview canvas is _stage, which is the project's output size.</summary>
        void Place(Layer l, Vis v) {
            var c = v.C;
            var m = P.FindMedia(c.MediaId);
            double sw = (m != null && m.Width > 0) ? m.Width : P.Width;
            double sh = (m != null && m.Height > 0) ? m.Height : P.Height;
            double fit = Math.Min(P.Width / sw, P.Height / sh) * c.Scale;
            double w = sw * fit, h = sh * fit;
            double left = (P.Width - w) / 2 + c.PosX * P.Width + v.Dx;   // a sliding transition moves the whole frame
            double top = (P.Height - h) / 2 + c.PosY * P.Height;
            var fe = (FrameworkElement)l.El;
            fe.Width = w; fe.Height = h;
            Canvas.SetLeft(fe, left); Canvas.SetTop(fe, top);
            Panel.SetZIndex(fe, v.Z);
            fe.Opacity = U.Clamp(v.Alpha, 0, 1);
            // Crop fractions become a visible rectangle in the element's own coordinates.
            var cr = new Rect(w * c.CropL, h * c.CropT, Math.Max(0, w * (1 - c.CropL - c.CropR)), Math.Max(0, h * (1 - c.CropT - c.CropB)));
            if (v.WipeFrom >= 0) {                         // a wiping transition reveals the frame from its right edge
                double re = v.WipeFrom - left;
                // Only the part from the wipe edge to the element's right side stays. A full-frame
                // layer at left 0 with WipeFrom 1440 shows x 1440 to 1920.
                cr = Rect.Intersect(cr, new Rect(Math.Max(0, re), 0, Math.Max(0, w - Math.Max(0, re)), h));
                if (cr.IsEmpty) cr = new Rect(0, 0, 0, 0);
            }
            bool cropped = c.CropL > 0 || c.CropT > 0 || c.CropR > 0 || c.CropB > 0 || v.WipeFrom >= 0;
            fe.Clip = cropped ? new RectangleGeometry(cr) : null;
            // Blur scales with output width relative to 1920: Blur 10 at 1280 wide gives radius
            // about 10.7.
            fe.Effect = c.Blur > 0 ? new BlurEffect { Radius = c.Blur * 1.6 * P.Width / 1920.0 } : null;
        }
        // ---- audio ------------------------------------------------------
        class Voice { public Clip C; public string Path; public bool Ready, Started; public MediaPlayer Player = new MediaPlayer(); }
        readonly Dictionary<Track, Voice> _voices = new Dictionary<Track, Voice>();

        /// <summary>One player per audio track; the clip under the playhead drives it.</summary>
        void SyncVoices(double t) {
            foreach (var tr in P.AudioTracks) {
                Voice v;
                if (!_voices.TryGetValue(tr, out v)) { v = new Voice(); _voices[tr] = v;
                    Voice vv = v;
                    v.Player.MediaOpened += delegate { vv.Ready = true; };
                }
                Clip c = P.TrackAudible(tr) ? tr.ClipAt(t) : null;
                var m = c != null ? P.FindMedia(c.MediaId) : null;
                if (c == null || m == null || m.Missing || !m.HasAudio) {
                    if (v.C != null) { v.Player.Pause(); v.C = null; v.Started = false; }
                    continue;
                }
                if (v.Path != m.Path) { v.Path = m.Path; v.Ready = false; v.Started = false; v.Player.Open(new Uri(m.Path)); }
                if (!ReferenceEquals(v.C, c)) { v.C = c; v.Started = false; }      // new clip → re-sync
                double vol = c.Volume * FadeGain(c, t);
                Clip next = Edits.NextAdjacent(P, tr, c);
                double after = next != null ? Edits.TransLength(P, tr, next) : 0;
                double before = Edits.TransLength(P, tr, c);
                // With a 1 s transition in and t 0.25 s after Start, volume is scaled by 0.5 + 0.5
                // × 0.5 = 0.75.
                if (before > 0 && t < c.Start + before / 2) vol *= 0.5 + 0.5 * U.Clamp((t - c.Start) / (before / 2), 0, 1);  // mirror the video fades, so sound crossfades too
                if (after > 0 && t > c.End - after / 2) vol *= 0.5 + 0.5 * U.Clamp((c.End - t) / (after / 2), 0, 1);
                v.Player.Volume = U.Clamp(vol, 0, 1);
                if (!v.Ready) continue;
                // Same source-time formula as video layers, passed through U.Clamp with 0 and the
                // full media duration.
                double want = U.Clamp(c.In + (t - c.Start) * c.Speed, 0, m.Duration);
                v.Player.SpeedRatio = c.Speed * _rate;
                if (!v.Started) { v.Player.Position = TimeSpan.FromSeconds(want); v.Player.Play(); v.Started = true; }
                else if (Math.Abs(v.Player.Position.TotalSeconds - want) > 0.30) v.Player.Position = TimeSpan.FromSeconds(want);
            }
            foreach (var tr in _voices.Keys.ToList()) if (!P.Tracks.Contains(tr)) { try { _voices[tr].Player.Close(); } catch { } _voices.Remove(tr); }
        }

        /// <summary>
        /// The still on screen, or null when none is shown.
        /// </summary>
        public BitmapSource CurrentStill { get { return _still.Source as BitmapSource; } }
    }
}
