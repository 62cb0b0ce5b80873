/*
 * The develop screen of a photo editor, built as a three-column WPF grid with a preset list, a
 * centre stage with top bar and film strip, and a stack of adjustment cards. Sliders, the curve
 * editor, the crop overlay and preset rows write into the current photo's settings through the
 * window's edit calls, then ask RequestRender for a new image. A proxy of the photo is decoded off
 * the UI thread and shrunk into smaller copies. Submit runs a geometry pass and a develop pass on
 * a worker task, reusing a per-size geometry cache, and Display shows the result with its
 * histogram and refits the stage. A token bumped on every photo load discards work started for an
 * earlier photo, and only one pass runs at a time, with the newest waiting request replacing older
 * ones.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Threading.Tasks;
using System.Windows.Threading;
using Dratazo.Common;

namespace Dratazo.Lens
{
    /// <summary>The develop screen: the photo with the film strip under it, the presets to the
    /// left and the adjustment cards to the right (histogram, basic, tone curve, colour mix,
    /// detail, effects, crop), all worked over a downscaled proxy of the photo.</summary>
    public class DevelopView : Grid
    {
        /// <summary>
        /// The owning window: photo edits are wrapped in its BeginEdit/EndEdit or Change calls, and
        /// its SelectionChanged and PhotosChanged events drive reloads and refreshes here.
        /// </summary>
        private readonly LensWindow _w;
        /// <summary>
        /// The film strip, public so the window can reach it; its selection changes and rating
        /// clicks are handed straight to the window.
        /// </summary>
        public readonly ThumbGrid Film;

        // ---- the two panels on either side of the stage ---------------------------------
        // Each is a scrolling stack of DockCards; the right-hand cards carry a reset button
        // for their own group of settings.
        private const double LeftW = 228, RightW = 316;
        /// <summary>
        /// Fixed-width borders in columns 0 and 2; SetPanels animates their Width between the
        /// constants above and zero.
        /// </summary>
        private readonly Border _left, _right;
        /// <summary>
        /// Every card made by Card, kept so SetCrop can find the one titled "Crop" and unfold it.
        /// </summary>
        private readonly List<DockCard> _cards = new List<DockCard>();

        // ---- the top bar -----------------------------------------------------------------
        private readonly TextBlock _title, _subtitle;
        /// <summary>
        /// Mirrors of _showBefore, _split and _cropMode; SyncToggles writes the state back into
        /// them after every change.
        /// </summary>
        private System.Windows.Controls.Primitives.ToggleButton _tBefore, _tSplit, _tCrop;

        // ---- the stage -------------------------------------------------------------------
        private readonly Grid _stage = new Grid();
        /// <summary>
        /// Holds the after image, the before image, the split divider and the two tags, added in
        /// that order so each later child draws above the earlier ones.
        /// </summary>
        private readonly Canvas _canvas = new Canvas();
        /// <summary>
        /// Both images get the same rect in ApplyRect; the before image is only shown, whole or
        /// clipped, by UpdateBeforeAfter.
        /// </summary>
        private readonly Image _after = new Image(), _before = new Image();
        /// <summary>
        /// A 2-pixel vertical bar marking the split, sized and placed in UpdateBeforeAfter.
        /// </summary>
        private readonly Border _divider = new Border();
        /// <summary>
        /// Small captions drawn over the photo; they never take mouse input.
        /// </summary>
        private readonly Border _beforeTag, _afterTag;
        /// <summary>
        /// The crop frame, stacked above the canvas in the stage and visible only while the crop
        /// tool is open.
        /// </summary>
        private readonly CropOverlay _crop = new CropOverlay();
        /// <summary>
        /// The placeholder shown when no photo is loaded; it sits last in the stage so it covers
        /// everything else.
        /// </summary>
        private readonly Border _empty = new Border();

        // Where the photo sits in screen coordinates, and the split position (0..1).
        private Rect _rect = Rect.Empty;
        /// <summary>
        /// The split as a fraction of the photo width; dragging clamps it to 0.02..0.98.
        /// </summary>
        private double _splitX = 0.5;
        /// <summary>
        /// True from a mouse press on the photo in split mode until release, while the stage holds
        /// mouse capture.
        /// </summary>
        private bool _dragSplit;

        // Animated so the photo doesn't jump between two sizes.
        private Rect _rectFrom, _rectTo;
        /// <summary>
        /// Runs from 0 to 1 and calls ApplyRect on each step, which blends _rectFrom into _rectTo
        /// by its value.
        /// </summary>
        private readonly Tween _rectT;

        /// <summary>
        /// The before view and split view exclude each other, and opening the crop tool turns both
        /// off.
        /// </summary>
        private bool _showBefore, _split, _cropMode;
        /// <summary>
        /// A clone of the settings taken when the crop tool opens; CancelCrop restores the crop
        /// group from it.
        /// </summary>
        private DevelopSettings _cropStart;

        // ---- proxies ---------------------------------------------------------------------
        // The photo decoded once at 1600px; the sliders work on smaller derivatives of it.
        // A small ring of recent proxies makes stepping back and forth free.
        private PixelBuffer _proxy, _small, _tiny;
        /// <summary>
        /// Proxies keyed by photo Id, capped at four entries by RememberProxy using _proxyOrder
        /// (oldest first).
        /// </summary>
        private readonly Dictionary<string, PixelBuffer> _proxyCache = new Dictionary<string, PixelBuffer>();
        /// <summary>
        /// Ids in least-recent-first order; the head is the next to be evicted.
        /// </summary>
        private readonly List<string> _proxyOrder = new List<string>();

        // ---- the geometry cache: rotate, flip, crop and resize depend only on the photo and
        // the geometry values, so every other slider keeps this instead of redoing it per frame.
        private readonly object _geoLock = new object();
        /// <summary>
        /// One geometry entry per proxy size, keyed "f", "s" or "t"; entries are read and replaced
        /// by worker tasks, so every access takes _geoLock.
        /// </summary>
        private readonly Dictionary<string, GeoEntry> _geo = new Dictionary<string, GeoEntry>();
        /// <summary>
        /// Key records token, size and geometry values so a stale entry is detected; Geo is the
        /// geometry-only buffer and Bmp its bitmap, made only when a before image is asked for and
        /// then reused.
        /// </summary>
        private class GeoEntry { public string Key; public PixelBuffer Geo; public BitmapSource Bmp; }

        // ---- rendering -------------------------------------------------------------------
        // The slow path runs off the UI thread; if the user keeps dragging, only the latest
        // request matters.

        private Photo _photo;

        /// <summary>
        /// Restarted after each interactive pass that has nothing queued; when 180 ms pass with no
        /// restart, its Tick asks for one full-size pass.
        /// </summary>
        private readonly DispatcherTimer _refine = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };

        /// <summary>
        /// Bumped by LoadPhoto; proxy loads and render requests carry the value they started with,
        /// and results whose token no longer matches are thrown away.
        /// </summary>
        private int _token;
        /// <summary>
        /// True while a worker pass is in flight, so at most one pass runs at a time.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// S is a private clone of the settings with any hovered preset applied; Crop says whether
        /// the crop is applied; NeedBefore asks for the comparison bitmap; Key identifies the whole
        /// request for the skip check.
        /// </summary>
        private class Req { public DevelopSettings S; public bool Interactive, Crop, NeedBefore; public int Token; public string Key; }
        /// <summary>
        /// At most one queued request; a newer one overwrites it, so intermediate drag states are
        /// dropped rather than rendered.
        /// </summary>
        private Req _pending;
        /// <summary>
        /// Carries the bitmaps and histogram from the worker back to the UI thread, together with
        /// the request that produced them.
        /// </summary>
        class Result { public BitmapSource After, Before; public Histogram Hist; public Req R; }
        // the key of the last full pass shown, so an identical full request is skipped
        private string _lastFullKey;
        /// <summary>
        /// Set by Display; the refine timer only asks for a full pass when the image on screen came
        /// from an interactive pass.
        /// </summary>
        private bool _lastWasInteractive;

        // The time the last interactive pass took; over budget, dragging previews from the tiny
        // proxy instead. Written from worker threads, read on the UI thread.
        private long _lastInteractiveMs;

        /// <summary>
        /// The preset under the mouse; RequestRender applies it to a clone of the settings, so
        /// hovering previews a look without touching the photo.
        /// </summary>
        private Preset _hoverPreset;

        // ---- slider bindings -------------------------------------------------------------
        private readonly List<Bind> _binds = new List<Bind>();
        /// <summary>
        /// Pairs a slider with a getter so RefreshControls can push the stored value back into each
        /// slider created by AddSlider.
        /// </summary>
        private class Bind { public LensSlider S; public Func<DevelopSettings, double> Get; }

        /// <summary>
        /// Shows the histogram of the latest displayed pass, along with a caption of exposure data
        /// set in UpdateTitles.
        /// </summary>
        private HistogramView _hist;

        // ---- histogram, curve, HSL, colour presets ---------------------------------------
        private CurveEditor _curve;
        /// <summary>
        /// One slider per colour band; these are not in _binds because the array they edit depends
        /// on the HSL mode.
        /// </summary>
        private readonly LensSlider[] _hsl = new LensSlider[8];
        private Segmented _hslMode;          // 0 hue, 1 saturation, 2 luminance
        /// <summary>
        /// Index 0 is colour, 1 is black and white, matching the BW flag.
        /// </summary>
        private Segmented _treatment;
        /// <summary>
        /// Its segment index lines up with AspectRatios and with the names used in ApplyAspect.
        /// </summary>
        private Segmented _aspect;
        private readonly StackPanel _presetList = new StackPanel();

        /// <summary>
        /// Width/height per aspect segment: -1 means the photo's own ratio, worked out in
        /// CurrentRatio; 0 means free; 4:5 is 0.8 and 16:9 about 1.78.
        /// </summary>
        private static readonly double[] AspectRatios = { -1, 0, 1, 0.8, 1.5, 16 / 9.0 };

        /// <summary>
        /// Builds an auto, star, auto column layout with the left panel in column 0, the centre in
        /// 1 and the cards in 2, then wires the crop overlay, the refine timer and the window's
        /// events, and ends on the empty placeholder.
        /// </summary>
        public DevelopView(LensWindow w)
        {
            _w = w;
            var p = Theme.Current;
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ColumnDefinitions.Add(new ColumnDefinition());
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // ApplyRect is the tween's callback, so every step of the fit animation repositions
            // both images and the crop frame.
            _rectT = new Tween(1, ApplyRect);

            // ---- left: presets
            var leftStack = new StackPanel();
            var presetCard = new StackPanel();
            presetCard.Children.Add(_presetList);
            // Saving goes through the window, which owns the preset lists that RefreshPresets
            // reads.
            var save = UI.TextButton("\uE710", "Save current look…", "Save these settings as your own preset", _w.SavePreset);
            save.Margin = new Thickness(0, 10, 0, 0);
            save.HorizontalAlignment = HorizontalAlignment.Left;
            presetCard.Children.Add(save);
            var presetHint = Theme.Text("Hover a preset to preview it on the photo; click to apply.", 11.5, Theme.B(p.SubText));
            presetHint.TextWrapping = TextWrapping.Wrap;
            presetHint.Margin = new Thickness(0, 10, 0, 0);
            presetCard.Children.Add(presetHint);
            leftStack.Children.Add(new DockCard("Presets", presetCard));
            var leftScroll = new ScrollViewer
            {
                Content = leftStack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false
            };
            _left = new Border
            {
                Width = LeftW, Background = Theme.B(p.Panel), BorderBrush = Theme.B(p.Border),
                BorderThickness = new Thickness(0, 0, 1, 0), Child = leftScroll, ClipToBounds = true
            };
            Children.Add(_left);

            // ---- centre: top bar, film strip, stage
            var centre = new DockPanel();
            var bar = new Border
            {
                Background = Theme.B(p.Window), BorderBrush = Theme.B(p.Border),
                BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(14, 6, 10, 6)
            };
            var barDock = new DockPanel();
            var tools = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(tools, Dock.Right);
            // The toggles get no action of their own; their Click handlers flip the state and
            // SyncToggles sets IsChecked afterwards.
            _tBefore = UI.Toggle("\uE89A", "Before", "Show the original (\\)", null);
            _tBefore.Click += (s, e) => ToggleBefore();
            _tSplit = UI.Toggle("\uE89F", "Split", "Before / after side by side (Y)", null);
            _tSplit.Click += (s, e) => ToggleSplit();
            _tCrop = UI.Toggle("\uE7A8", "Crop", "Crop and straighten (R)", null);
            _tCrop.Click += (s, e) => ToggleCrop();
            tools.Children.Add(_tBefore);
            tools.Children.Add(_tSplit);
            tools.Children.Add(_tCrop);
            tools.Children.Add(new Border { Width = 1, Height = 18, Background = Theme.B(p.Border), Margin = new Thickness(8, 0, 8, 0) });
            tools.Children.Add(UI.IconButton("\uE8C8", "Copy settings (Ctrl+Shift+C)", _w.CopySettings));
            tools.Children.Add(UI.IconButton("\uE77F", "Paste settings (Ctrl+Shift+V)", _w.PasteSettings));
            tools.Children.Add(UI.IconButton("\uE895", "Sync settings to the selected photos (Ctrl+Shift+S)", _w.SyncSettings));
            tools.Children.Add(UI.IconButton("\uE777", "Reset to original (Ctrl+Shift+R)", _w.ResetSelected));
            barDock.Children.Add(tools);
            var nav = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(nav, Dock.Left);
            nav.Children.Add(UI.IconButton("\uE76B", "Previous photo (Left)", () => _w.Step(-1)));
            nav.Children.Add(UI.IconButton("\uE76C", "Next photo (Right)", () => _w.Step(1)));
            barDock.Children.Add(nav);
            var titles = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 10, 0) };
            _title = Theme.Text("", 13, Theme.B(p.Text));
            _title.FontWeight = FontWeights.SemiBold;
            _title.TextTrimming = TextTrimming.CharacterEllipsis;
            _subtitle = Theme.Text("", 12, Theme.B(p.SubText));
            _subtitle.Margin = new Thickness(10, 0, 0, 0);
            _subtitle.TextTrimming = TextTrimming.CharacterEllipsis;
            titles.Children.Add(_title);
            titles.Children.Add(_subtitle);
            barDock.Children.Add(titles);
            bar.Child = barDock;
            DockPanel.SetDock(bar, Dock.Top);
            centre.Children.Add(bar);

            // The strip uses the window's thumbnail source, so Thumbs.Invalidate after a crop
            // shows up here on Film.Refresh.
            Film = new ThumbGrid(w.Thumbs, true);
            Film.Height = 104;
            Film.SelectionChanged += () => w.OnGridSelection(Film);
            Film.RatingClicked += (ph, r) => w.SetRatingFor(ph, r);
            var filmHost = new Border
            {
                Child = Film, Background = Theme.B(p.Panel), BorderBrush = Theme.B(p.Border),
                BorderThickness = new Thickness(0, 1, 0, 0)
            };
            DockPanel.SetDock(filmHost, Dock.Bottom);
            centre.Children.Add(filmHost);

            // The stage backdrop is the canvas colour mixed a quarter of the way towards black.
            _stage.Background = Theme.B(Theme.Mix(p.Canvas, Colors.Black, 0.25));
            _stage.ClipToBounds = true;
            RenderOptions.SetBitmapScalingMode(_after, BitmapScalingMode.HighQuality);
            RenderOptions.SetBitmapScalingMode(_before, BitmapScalingMode.HighQuality);
            // Fill does not distort, because ApplyRect sizes both images to a rect already fitted
            // to the bitmap's aspect ratio.
            _after.Stretch = Stretch.Fill;
            _before.Stretch = Stretch.Fill;
            // Hidden until Before or Split is on and a before bitmap exists.
            _before.Visibility = Visibility.Collapsed;
            _canvas.Children.Add(_after);
            _canvas.Children.Add(_before);
            _divider.Width = 2;
            _divider.Background = Brushes.White;
            _divider.Cursor = Cursors.SizeWE;
            _divider.Visibility = Visibility.Collapsed;
            _divider.Effect = new DropShadowEffect { BlurRadius = 6, ShadowDepth = 0, Opacity = 0.6 };
            _canvas.Children.Add(_divider);
            _beforeTag = Tag("Before");
            _afterTag = Tag("After");
            _canvas.Children.Add(_beforeTag);
            _canvas.Children.Add(_afterTag);
            _stage.Children.Add(_canvas);
            _crop.Visibility = Visibility.Collapsed;
            _stage.Children.Add(_crop);
            _stage.Children.Add(_empty);
            // A resize refits the photo at once, without animating.
            _stage.SizeChanged += (s, e) => Layout(false);
            // The three mouse handlers implement dragging the split divider; they do nothing
            // outside split mode or in the crop tool.
            _stage.MouseLeftButtonDown += OnStageDown;
            _stage.MouseMove += OnStageMove;
            _stage.MouseLeftButtonUp += OnStageUp;
            centre.Children.Add(_stage);
            Grid.SetColumn(centre, 1);
            Children.Add(centre);

            // ---- right: the adjustment cards
            var rightStack = new StackPanel();
            BuildCards(rightStack);
            var rightScroll = new ScrollViewer
            {
                Content = rightStack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false
            };
            _right = new Border
            {
                Width = RightW, Background = Theme.B(p.Panel), BorderBrush = Theme.B(p.Border),
                BorderThickness = new Thickness(1, 0, 0, 0), Child = rightScroll, ClipToBounds = true
            };
            Grid.SetColumn(_right, 2);
            Children.Add(_right);

            // Crop-frame drags form one edit: BeginChange opens it, Changed writes the four edges
            // straight into the live settings, and EndChange closes it under the label "Crop".
            _crop.BeginChange += () => { if (_photo != null) _w.BeginEdit(new List<Photo> { _photo }); };
            _crop.Changed += () => {
                if (_photo == null) return;
                var s = _photo.Settings;
                s.CropL = _crop.L; s.CropT = _crop.T; s.CropR = _crop.R; s.CropB = _crop.B;
            };
            _crop.EndChange += () => _w.EndEdit("Crop");
            // Committing the frame leaves the crop tool, which renders again with the crop applied
            // and refreshes the thumbnail.
            _crop.Committed += () => SetCrop(false);
            // Stops itself first so it fires once per pause; a full pass is only asked for when
            // the last image shown was interactive.
            _refine.Tick += (s, e) => { _refine.Stop(); if (_lastWasInteractive) RequestRender(false); };
            // Only reloads while this view is active and the window's current photo differs;
            // Activate catches up on anything missed meanwhile.
            w.SelectionChanged += () => { if (_active && !ReferenceEquals(_w.Current, _photo)) LoadPhoto(_w.Current); };
            // When the changed photos include this one, sliders and curve are refreshed from its
            // settings, the crop frame is resynced if open, and a full pass is requested, which
            // RequestRender skips if its key matches the last full pass shown.
            w.PhotosChanged += list => {
                if (_photo != null && list.Contains(_photo))
                {
                    RefreshControls();
                    if (_cropMode) SyncCropOverlay();
                    RequestRender(false);
                }
            };
            RefreshPresets();
            ShowEmpty();
        }

        /// <summary>
        /// The new modifier hides FrameworkElement.Tag; this builds a hidden caption that never
        /// takes mouse input, placed later by Place.
        /// </summary>
        private static new Border Tag(string text)
        {
            var tag = new Border
            {
                Background = Theme.B(Color.FromArgb(176, 0, 0, 0)), CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 3, 8, 4), Visibility = Visibility.Collapsed, IsHitTestVisible = false
            };
            tag.Child = Theme.Text(text, 11.5, Brushes.White);
            return tag;
        }

        /// <summary>
        /// A one-line snapshot of the loaded photo, proxy size, token and busy flag, e.g. "IMG.jpg
        /// proxy=1600x1067 token=3 busy=False".
        /// </summary>
        public string DebugState
        {
            get
            {
                return (_photo == null ? "-" : _photo.Name) + " proxy=" + (_proxy == null ? "null" : _proxy.W + "x" + _proxy.H)
                    + " token=" + _token + " busy=" + _busy;
            }
        }

        /// <summary>
        /// Animates both side panels together to full width or zero, with different timings for
        /// showing and hiding.
        /// </summary>
        public void SetPanels(bool show)
        {
            _left.BeginAnimation(WidthProperty, Anim.To(show ? LeftW : 0, show ? 260 : 200, 0));
            _right.BeginAnimation(WidthProperty, Anim.To(show ? RightW : 0, show ? 260 : 200, 0));
        }

        /// <summary>
        /// Creates a slider, registers it in _binds for RefreshControls, and ties its events to
        /// whichever photo is loaded when they fire; BeginChange and EndChange bracket a drag as
        /// one edit labelled with the slider's label.
        /// </summary>
        private LensSlider AddSlider(Panel host, string label, double min, double max, double def, int dec,
                                     Func<DevelopSettings, double> get, Action<DevelopSettings, double> set)
        {
            var s = new LensSlider(label, min, max, def, dec);
            s.BeginChange += () => { if (_photo != null) _w.BeginEdit(new List<Photo> { _photo }); };
            s.ValueChanged += (v, interactive) => {
                // Values arriving with no photo loaded are ignored; otherwise set writes into the
                // live settings and the render is interactive or full as the slider reports.
                if (_photo == null) return;
                set(_photo.Settings, v);
                RequestRender(interactive);
            };
            s.EndChange += () => _w.EndEdit(label);
            host.Children.Add(s);
            _binds.Add(new Bind { S = s, Get = get });
            return s;
        }

        /// <summary>
        /// An upper-cased sub-heading inside a card, such as "WHITE BALANCE".
        /// </summary>
        private static TextBlock Group(string text)
        {
            var t = UI.Caps(text.ToUpperInvariant());
            t.FontSize = 10.5;
            t.Margin = new Thickness(0, 10, 0, 4);
            return t;
        }

        /// <summary>
        /// group is a bit flag passed to DevelopSettings.CopyFrom on reset: 1 basic, 2 tone curve,
        /// 4 HSL, 8 detail, 16 effects, 32 crop; 0 gives a card with no reset button, as for the
        /// histogram.
        /// </summary>
        private DockCard Card(StackPanel host, string title, UIElement body, int group)
        {
            var card = new DockCard(title, body);
            if (group != 0)
            {
                var reset = UI.IconButton("\uE777", "Reset " + title.ToLowerInvariant(), () => ResetGroup(group, title));
                reset.Width = 24; reset.Height = 22;
                ((TextBlock)reset.Content).FontSize = 11;
                reset.Foreground = Theme.B(Theme.Current.SubText);
                card.AddHeaderButton(reset);
            }
            host.Children.Add(card);
            _cards.Add(card);
            return card;
        }

        /// <summary>
        /// Copies one group's values from a fresh DevelopSettings, so the group returns to its
        /// defaults as a single labelled edit, e.g. "Reset tone curve".
        /// </summary>
        private void ResetGroup(int group, string title)
        {
            if (_photo == null) return;
            var ph = _photo;
            _w.Change("Reset " + title.ToLowerInvariant(), new List<Photo> { ph }, () => ph.Settings.CopyFrom(new DevelopSettings(), group));
        }

        /// <summary>
        /// Builds the cards top to bottom: histogram, basic, tone curve, HSL, detail, effects and
        /// crop, each with its reset group bit.
        /// </summary>
        private void BuildCards(StackPanel host)
        {
            // ---- Histogram: the picture of where the light sits, read-only.
            _hist = new HistogramView { Margin = new Thickness(0, 2, 0, 0) };
            Card(host, "Histogram", _hist, 0);

            // ---- Basic ------------------------------------------------------------------
            var basic = new StackPanel();
            var treat = new DockPanel { Margin = new Thickness(0, 0, 0, 2) };
            _treatment = new Segmented(96, "Colour", "Black & white");
            _treatment.Select(0, false);
            _treatment.HorizontalAlignment = HorizontalAlignment.Left;
            // The choice is recorded as one labelled edit that sets BW to true only for index 1.
            _treatment.Changed += i => {
                if (_photo == null) return;
                var p = _photo;
                _w.Change(i == 1 ? "Black & white" : "Colour", new List<Photo> { p }, () => p.Settings.BW = i == 1);
            };
            // Runs AutoTone, which fits exposure, whites and blacks through the processor.
            var auto = UI.TextButton("\uE8B3", "Auto", "Auto tone: exposure, whites and blacks", AutoTone);
            DockPanel.SetDock(auto, Dock.Right);
            treat.Children.Add(auto);
            treat.Children.Add(_treatment);
            basic.Children.Add(treat);

            basic.Children.Add(Group("White balance"));
            // The track shows a three-stop gradient across the -100..100 range.
            AddSlider(basic, "Temperature", -100, 100, 0, 0, d => d.Temp, (d, v) => d.Temp = v)
                .TrackBrush = Grad(Color.FromRgb(79, 134, 216), Color.FromRgb(201, 198, 188), Color.FromRgb(232, 190, 78));
            AddSlider(basic, "Tint", -100, 100, 0, 0, d => d.Tint, (d, v) => d.Tint = v)
                .TrackBrush = Grad(Color.FromRgb(92, 176, 94), Color.FromRgb(201, 198, 188), Color.FromRgb(200, 92, 192));

            basic.Children.Add(Group("Tone"));
            // Two decimals over -5..5, displayed signed with an EV suffix, e.g. "+1.25 EV".
            var exposure = AddSlider(basic, "Exposure", -5, 5, 0, 2, d => d.Exposure, (d, v) => d.Exposure = v);
            exposure.Format = v => UI.Signed(v, 2) + " EV";
            AddSlider(basic, "Contrast", -100, 100, 0, 0, d => d.Contrast, (d, v) => d.Contrast = v);
            AddSlider(basic, "Highlights", -100, 100, 0, 0, d => d.Highlights, (d, v) => d.Highlights = v);
            AddSlider(basic, "Shadows", -100, 100, 0, 0, d => d.Shadows, (d, v) => d.Shadows = v);
            AddSlider(basic, "Whites", -100, 100, 0, 0, d => d.Whites, (d, v) => d.Whites = v);
            AddSlider(basic, "Blacks", -100, 100, 0, 0, d => d.Blacks, (d, v) => d.Blacks = v);

            basic.Children.Add(Group("Presence"));
            AddSlider(basic, "Clarity", -100, 100, 0, 0, d => d.Clarity, (d, v) => d.Clarity = v);
            AddSlider(basic, "Vibrance", -100, 100, 0, 0, d => d.Vibrance, (d, v) => d.Vibrance = v);
            AddSlider(basic, "Saturation", -100, 100, 0, 0, d => d.Saturation, (d, v) => d.Saturation = v);
            Card(host, "Basic", basic, 1);

            // ---- Tone curve -------------------------------------------------------------
            var curveCard = new StackPanel();
            // The curve has its own BeginChange/EndChange bracket rather than going through
            // AddSlider, so it is not in _binds; RefreshControls updates it with SetPoints.
            _curve = new CurveEditor();
            _curve.BeginChange += () => { if (_photo != null) _w.BeginEdit(new List<Photo> { _photo }); };
            // interactive while dragging; one full pass when the drag ends
            _curve.Changed += pts => { if (_photo != null) { _photo.Settings.Curve = pts; RequestRender(true); } };
            // The end of a drag both closes the edit and asks for the full pass itself rather than
            // waiting for the refine timer.
            _curve.EndChange += () => { _w.EndEdit("Tone curve"); RequestRender(false); };
            curveCard.Children.Add(_curve);
            var presets = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            // Each preset is flattened x,y pairs in 0..1; Medium pulls the quarter point down to
            // 0.2 and lifts the three-quarter point to 0.8, Strong pushes both further, and Fade
            // raises black to 0.12 and lowers white to 0.95.
            presets.Children.Add(CurvePreset("Linear", 0, 0, 1, 1));
            presets.Children.Add(CurvePreset("Medium", 0, 0, 0.25, 0.2, 0.75, 0.8, 1, 1));
            presets.Children.Add(CurvePreset("Strong", 0, 0, 0.25, 0.15, 0.75, 0.86, 1, 1));
            presets.Children.Add(CurvePreset("Fade", 0, 0.12, 0.5, 0.52, 1, 0.95));
            curveCard.Children.Add(presets);
            var curveHint = Theme.Text("Click to add a point, drag it off the box or double-click to remove.", 11.5, Theme.B(Theme.Current.SubText));
            curveHint.TextWrapping = TextWrapping.Wrap;
            curveHint.Margin = new Thickness(0, 6, 0, 0);
            curveCard.Children.Add(curveHint);
            Card(host, "Tone curve", curveCard, 2);

            // ---- HSL / colour -------------------------------------------------------------
            var hsl = new StackPanel();
            _hslMode = new Segmented(88, "Hue", "Saturation", "Luminance");
            // Starts on saturation, which is also HslArray's fallback when the mode control does
            // not exist yet.
            _hslMode.Select(1, false);
            _hslMode.Margin = new Thickness(0, 0, 0, 6);
            _hslMode.HorizontalAlignment = HorizontalAlignment.Left;
            _hslMode.Changed += _ => UpdateHslSliders();
            hsl.Children.Add(_hslMode);
            // band is copied into a local so each slider's handlers keep their own index rather
            // than the loop variable.
            for (int i = 0; i < 8; i++)
            {
                int band = i;
                var s = new LensSlider(DevelopSettings.BandNames[i], -100, 100, 0, 0);
                s.BeginChange += () => { if (_photo != null) _w.BeginEdit(new List<Photo> { _photo }); };
                s.ValueChanged += (v, interactive) => {
                    if (_photo == null) return;
                    // HslArray picks the array for the current mode, so the same eight sliders
                    // edit hue, saturation or luminance.
                    HslArray(_photo.Settings)[band] = v;
                    RequestRender(interactive);
                };
                // The edit label is built from the band name and the mode word, e.g. the band's
                // name followed by " saturation".
                s.EndChange += () => _w.EndEdit(DevelopSettings.BandNames[band] + " " + new[] { "hue", "saturation", "luminance" }[_hslMode.Selected]);
                _hsl[i] = s;
                hsl.Children.Add(s);
            }
            // Runs once after the sliders exist, to give their tracks colours for the initial
            // mode.
            UpdateHslSliders();
            Card(host, "Colour mix (HSL)", hsl, 4);

            // ---- Detail -------------------------------------------------------------------
            var detail = new StackPanel();
            // Sharpening runs 0..150 and noise reduction 0..100; neither goes negative.
            AddSlider(detail, "Sharpening", 0, 150, 0, 0, d => d.Sharpen, (d, v) => d.Sharpen = v);
            AddSlider(detail, "Noise reduction", 0, 100, 0, 0, d => d.Noise, (d, v) => d.Noise = v);
            Card(host, "Detail", detail, 8);

            // ---- Effects -------------------------------------------------------------------
            var effects = new StackPanel();
            AddSlider(effects, "Vignette", -100, 100, 0, 0, d => d.Vignette, (d, v) => d.Vignette = v);
            // The vignette midpoint defaults to 50, the middle of its range.
            AddSlider(effects, "Midpoint", 0, 100, 50, 0, d => d.VignetteMid, (d, v) => d.VignetteMid = v);
            Card(host, "Effects", effects, 16);

            // ---- Transform ------------------------------------------------------------------
            var refit = new StackPanel();
            refit.Children.Add(Group("Aspect"));
            // Segment labels line up index for index with AspectRatios.
            _aspect = new Segmented(44, "Orig.", "Free", "1:1", "4:5", "3:2", "16:9");
            _aspect.Select(0, false);
            _aspect.Changed += i => ApplyAspect(i);
            refit.Children.Add(_aspect);
            // One decimal over -45..45 degrees, displayed signed with a degree sign.
            AddSlider(refit, "Straighten", -45, 45, 0, 1, d => d.Angle, (d, v) => d.Angle = v).Format = v => UI.Signed(v, 1) + "°";
            var rows = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            rows.Children.Add(UI.IconButton("\uE7AD", "Rotate left (Ctrl+[)", () => Rotate(-1)));
            rows.Children.Add(UI.IconButton("\uE7AD", "Rotate right (Ctrl+])", () => Rotate(1)));
            rows.Children.Add(UI.IconButton("\uE8AB", "Flip horizontal", () => Flip(true)));
            rows.Children.Add(UI.IconButton("\uE8AB", "Flip vertical", () => Flip(false)));
            ((FrameworkElement)rows.Children[3]).LayoutTransform = new RotateTransform(90);
            var doneCrop = UI.TextButton("\uE7A8", "Crop tool", "Show the crop frame (R)", ToggleCrop);
            doneCrop.Margin = new Thickness(8, 0, 0, 0);
            rows.Children.Add(doneCrop);
            refit.Children.Add(rows);
            // SetCrop finds this card by the title "Crop", so the two strings must stay equal.
            Card(host, "Crop", refit, 32);
        }

        /// <summary>The panel's eight bands edit a different array depending on the mode.</summary>
        private double[] HslArray(DevelopSettings s)
        {
            // Mode 2 edits luminance, 0 hue, and anything else saturation.
            switch (_hslMode == null ? 1 : _hslMode.Selected)
            {
                case 2:
                    return s.LumAdj;
                case 0:
                    return s.HueAdj;
                default:
                    return s.SatAdj;
            }
        }

        /// <summary>Recolours the eight handles and the fills behind them for the mode and the
        /// photo being edited.</summary>
        private void UpdateHslSliders()
        {
            // 0 hue, 1 saturation, 2 luminance, as in _hslMode's labels.
            int mode = _hslMode.Selected;
            for (int i = 0; i < 8; i++)
            {
                double hue = DevelopSettings.BandHues[i];
                LinearGradientBrush fill;
                switch (mode)
                {
                    case 1:  // saturation: grey through the hue at full strength
                        fill = Grad(Color.FromRgb(128, 128, 128), Hue(hue, 0.90, 0.90));
                        break;
                    case 0:  // hue: shifts reach roughly a band either side
                        fill = Grad(Hue(hue - 30, 0.75, 0.85), Hue(hue, 0.75, 0.85), Hue(hue + 30, 0.75, 0.85));
                        break;
                    default: // luminance: dark through the hue to light
                        fill = Grad(Hue(hue, 0.80, 0.25), Hue(hue, 0.80, 0.75), Hue(hue, 0.35, 1.0));
                        break;
                }
                _hsl[i].TrackBrush = fill;
                // Shows the photo's value from the array for the new mode, or 0 when no photo is
                // loaded.
                _hsl[i].SetValue(_photo == null ? 0 : HslArray(_photo.Settings)[i], false, false);
                _hsl[i].InvalidateVisual();
                foreach (UIElement ch in _hsl[i].Children) ch.InvalidateVisual();  // the wells, which are children
            }
        }

        // ---- presets --------------------------------------------------------------------

        public void RefreshPresets()
        {
            // Rebuilds the whole list: a heading, the built-in rows, a second heading, then either
            // a "None yet" line or the user rows.
            var p = Theme.Current;
            _presetList.Children.Clear();
            var originals = UI.Caps("DRATAZO ORIGINALS");
            originals.FontSize = 10.5; originals.Margin = new Thickness(0, 0, 0, 4);
            _presetList.Children.Add(originals);
            foreach (var pr in _w.BuiltInPresets) _presetList.Children.Add(PresetRow(pr));
            var mine = UI.Caps("YOUR PRESETS");
            mine.FontSize = 10.5; mine.Margin = new Thickness(0, 12, 0, 4);
            _presetList.Children.Add(mine);
            if (_w.UserPresets.Count == 0)
            {
                var none = Theme.Text("None yet", 12, Theme.B(p.SubText));
                none.Margin = new Thickness(8, 2, 0, 0);
                _presetList.Children.Add(none);
            }
            foreach (var pr in _w.UserPresets) _presetList.Children.Add(PresetRow(pr));
        }

        /// <summary>
        /// Pairs are read two at a time, so an odd trailing value is ignored; the point list is
        /// built fresh on each click so every edit gets its own list.
        /// </summary>
        private Button CurvePreset(string name, params double[] xy)
        {
            var b = UI.TextButton(null, name, "Tone curve: " + name, () => {
                if (_photo == null) return;
                var p = _photo; var pts = new List<Point>();
                for (int i = 0; i + 1 < xy.Length; i += 2) pts.Add(new Point(xy[i], xy[i + 1]));
                _w.Change("Curve " + name.ToLowerInvariant(), new List<Photo> { p }, () => p.Settings.Curve = pts);
            });
            b.Margin = new Thickness(0, 0, 6, 6); b.Padding = new Thickness(10, 3, 10, 4);
            return b;
        }

        /// <summary>
        /// Builds a left-to-right gradient with evenly spaced stops, e.g. three colours at 0, 0.5
        /// and 1, or a single colour at 0; it is frozen so it can be shared.
        /// </summary>
        private static LinearGradientBrush Grad(params Color[] c)
        {
            var b = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
            for (int i = 0; i < c.Length; i++) b.GradientStops.Add(new GradientStop(c[i], c.Length == 1 ? 0 : i / (double)(c.Length - 1)));
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Converts HSV to a colour, with h in degrees wrapped into 0..360 (so -30 becomes 330) and
        /// s, v in 0..1. For h=0, s=0.9, v=0.9: c=0.81, x=0, m=0.09, giving red 0.9 and green, blue
        /// 0.09, i.e. (229, 22, 22).
        /// </summary>
        private static Color Hue(double h, double s, double v)
        {
            h = (h % 360 + 360) % 360;
            double c = v * s, x = c * (1 - Math.Abs(h / 60 % 2 - 1)), m = v - c;
            double r, g, b;
            if (h < 60) { r = c; g = x; b = 0; }
            else if (h < 120) { r = x; g = c; b = 0; }
            else if (h < 180) { r = 0; g = c; b = x; }
            else if (h < 240) { r = 0; g = x; b = c; }
            else if (h < 300) { r = x; g = 0; b = c; }
            else { r = c; g = 0; b = x; }
            // The byte casts truncate: 0.9 × 255 = 229.5 becomes 229.
            return Color.FromRgb((byte)((r + m) * 255), (byte)((g + m) * 255), (byte)((b + m) * 255));
        }

        /// <summary>
        /// Each row owns its background brush so its hover and click animations don't affect other
        /// rows. Hover previews the preset except in the crop tool; leaving clears the preview only
        /// if it is still this row's; a click drops the preview and applies the preset through the
        /// window.
        /// </summary>
        private FrameworkElement PresetRow(Preset pr)
        {
            var p = Theme.Current;
            var bg = new SolidColorBrush(Colors.Transparent);
            var row = new Border
            {
                Padding = new Thickness(8, 5, 8, 5), CornerRadius = new CornerRadius(6),
                Background = bg, Cursor = Cursors.Hand, Margin = new Thickness(-6, 0, -6, 1)
            };
            var g = new DockPanel();
            var swatch = new Border
            {
                Width = 26, Height = 18, CornerRadius = new CornerRadius(3),
                Margin = new Thickness(0, 0, 10, 0), Background = Theme.B(PresetTint(pr))
            };
            DockPanel.SetDock(swatch, Dock.Left);
            g.Children.Add(swatch);
            g.Children.Add(Theme.Text(pr.Name, 12.8, Theme.B(p.Text)));
            row.Child = g;
            row.ToolTip = "Click to apply " + pr.Name;
            row.MouseEnter += (s, e) => { Anim.ColorTo(bg, Color.FromArgb(26, 255, 255, 255), 120); if (_photo != null && !_cropMode) { _hoverPreset = pr; RequestRender(true); } };
            row.MouseLeave += (s, e) => { Anim.ColorTo(bg, Colors.Transparent, 200); if (_hoverPreset == pr) { _hoverPreset = null; RequestRender(false); } };
            row.MouseLeftButtonUp += (s, e) => { _hoverPreset = null; _w.ApplyPreset(pr); Anim.ColorTo(bg, Color.FromArgb(64, p.Accent.R, p.Accent.G, p.Accent.B), 80); Anim.ColorTo(bg, Color.FromArgb(26, 255, 255, 255), 400); };
            // Only user presets get the right-click menu of rename, update and delete.
            if (!pr.BuiltIn)
                row.MouseRightButtonUp += delegate (object s, MouseButtonEventArgs e) {
                    e.Handled = true;
                    var m = new ContextMenu();
                    m.Items.Add(Menus.Item("\uE70F", "Rename…", () => _w.RenamePreset(pr)));
                    m.Items.Add(Menus.Item("\uE74E", "Update with current settings", () => {
                        if (_photo == null) return;
                        // The preset takes a clone of the photo's settings, so later photo edits
                        // don't change it.
                        pr.Settings = _photo.Settings.Clone();
                        // Save failures are swallowed; the preset stays updated in memory and the
                        // list is still rebuilt.
                        try { PresetStore.SaveUser(_w.UserPresets); } catch { }
                        RefreshPresets(); _w.Toast("Preset updated");
                    }));
                    m.Items.Add(new Separator());
                    m.Items.Add(Menus.Item("\uE74D", "Delete", () => _w.DeletePreset(pr)));
                    m.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
                    m.IsOpen = true;
                };
            return row;
        }

        /// <summary>The swatch for a preset, rendered from a 2×1 reference so built-ins and user
        /// presets share the code path.</summary>
        private static Color PresetTint(Preset pr)
        {
            var one = new PixelBuffer(2, 1);
            one.Px[0] = 120; one.Px[1] = 140; one.Px[2] = 170; one.Px[3] = 255;
            one.Px[4] = 70; one.Px[5] = 120; one.Px[6] = 200; one.Px[7] = 255;
            var o = Processor.Develop(one, pr.Settings);
            return Color.FromRgb((byte)((o.Px[2] + o.Px[6]) / 2), (byte)((o.Px[1] + o.Px[5]) / 2), (byte)((o.Px[0] + o.Px[4]) / 2));
        }

        // =========================================================================== activate

        public void Activate()
        {
            // Set before loading so later window selection changes reload this view.
            _active = true;
            // Reloads when the current photo changed while this view was hidden, or when its proxy
            // never arrived.
            if (!ReferenceEquals(_w.Current, _photo) || _proxy == null) LoadPhoto(_w.Current);
            if (_photo != null) Film.ScrollIntoView(_photo, false);
            // Deferred to Loaded priority so the stage has its real size when the photo is fitted.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => { Layout(false); Film.Refresh(); }));
        }

        public void Deactivate()
        {
            // Leaving the crop tool first applies the crop and refreshes the film strip thumbnail.
            if (_cropMode) SetCrop(false);
            _active = false;
            // Dropping the hovered preset stops its preview from outliving this view.
            _hoverPreset = null;
        }

        /// <summary>
        /// True between Activate and Deactivate; gates the reload on window selection changes.
        /// </summary>
        private bool _active;

        /// <summary>The cached proxy the develop pipeline works from, if this photo has one.</summary>
        public PixelBuffer ProxyFor(Photo p)
        {
            // Returns null for a null photo or one not in the four-entry ring.
            PixelBuffer b;
            return p != null && _proxyCache.TryGetValue(p.Id, out b) ? b : null;
        }

        /// <summary>
        /// Shows or hides the placeholder by whether a photo is loaded; when shown, it rebuilds the
        /// message and clears both images and the titles.
        /// </summary>
        private void ShowEmpty()
        {
            var p = Theme.Current;
            bool show = _photo == null;
            _empty.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (!show) return;
            var s = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            var head = Theme.Heading("Nothing to develop yet", 26); head.Foreground = Theme.B(p.Text);
            head.HorizontalAlignment = HorizontalAlignment.Center;
            s.Children.Add(head);
            var hint = Theme.Text("Pick a photo in the Library (G), then come back here with D or Space.", 13, Theme.B(p.SubText));
            hint.Margin = new Thickness(0, 8, 0, 0); s.Children.Add(hint);
            _empty.Child = s;
            _after.Source = null; _before.Source = null;
            _title.Text = ""; _subtitle.Text = "";
        }

        // =========================================================================== photo
        // A cached proxy renders at once; otherwise the Library's thumbnail shows first and
        // the real proxy swaps in the moment it decodes.

        private void LoadPhoto(Photo ph)
        {
            // The order matters: the crop tool is left while _photo is still the old photo, then
            // the token bump invalidates pending loads and renders, and the geometry cache, last
            // full key and proxies are dropped.
            if (_cropMode) SetCrop(false);
            _photo = ph;
            _token++;
            _pending = null;
            lock (_geoLock) _geo.Clear();
            _lastFullKey = null;
            _proxy = null; _small = null; _tiny = null;
            ShowEmpty();
            if (ph == null) return;
            UpdateTitles();
            RefreshControls();

            // The Library thumbnail stands in until the proxy decodes; Layout fits it so the stage
            // isn't blank.
            var tb = _w.Thumbs.Get(ph, true);
            if (tb != null) { _after.Source = tb; Layout(false); }
            Anim.FadeIn(_canvas, 160);

            // token is captured now so a proxy arriving after the user has moved on is ignored by
            // ProxyReady.
            int token = _token; var cached = ProxyFor(ph);
            if (cached != null) { ProxyReady(ph, token, cached); return; }
            string path = ph.Path; int orient = ph.Orientation;
            // Decodes at 1600 pixels with the photo's orientation on a worker; OnUi brings the
            // result back to the UI thread.
            Task.Factory.StartNew(() => ImageIO.Load(path, 1600, orient)).OnUi(Dispatcher, t => {
                // A failed load only raises a toast if this photo is still the current one.
                if (t.IsFaulted) { if (token == _token) _w.Toast(ph.Missing ? "The original file is missing" : "Couldn't open " + ph.Name); return; }
                // The proxy is cached even when the token has moved on, so returning to this photo
                // is instant.
                RememberProxy(ph.Id, t.Result);
                ProxyReady(ph, token, t.Result);
            });
        }

        /// <summary>Keeps the last four proxies so stepping back through the film strip is free.</summary>
        void RememberProxy(string id, PixelBuffer b)
        {
            // Re-adding an id moves it to the end of the order. With A, B, C, D cached, adding E
            // evicts A; adding B again instead makes the order A, C, D, B.
            _proxyCache[id] = b;
            _proxyOrder.Remove(id); _proxyOrder.Add(id);
            while (_proxyOrder.Count > 4) { _proxyCache.Remove(_proxyOrder[0]); _proxyOrder.RemoveAt(0); }
        }

        /// <summary>
        /// Ignores proxies for a photo no longer current, then derives the smaller copies and
        /// requests a full pass before warming the neighbours.
        /// </summary>
        void ProxyReady(Photo ph, int token, PixelBuffer proxy)
        {
            if (token != _token) return;
            _proxy = proxy;
            // A long edge over 900 is shrunk to 800, over 600 to 560: a 1600-pixel proxy gives 800
            // and 560, a 700-pixel one gives 700 and 560, and at 500 pixels all three are the same
            // buffer.
            _small = proxy.LongEdge > 900 ? proxy.Downscale(800) : proxy;
            _tiny = _small.LongEdge > 600 ? _small.Downscale(560) : _small;
            RequestRender(false);
            Prefetch();
        }

        /// <summary>Warms the ring with the neighbours either side, in the order the step buttons
        /// and the arrow keys go.</summary>
        void Prefetch()
        {
            // Does nothing when the photo isn't in the window's view list.
            int i = _w.View.IndexOf(_photo);
            if (i < 0) return;
            // The next photo is fetched before the previous one, skipping neighbours out of range
            // or already cached.
            foreach (int d in new[] { 1, -1 })
            {
                int j = i + d; if (j < 0 || j >= _w.View.Count) continue;
                var nb = _w.View[j]; if (_proxyCache.ContainsKey(nb.Id)) continue;
                string path = nb.Path; string id = nb.Id; int orient = nb.Orientation;
                // A failed decode returns null and is dropped; a result is stored only if that
                // photo wasn't cached meanwhile, and it is kept whatever photo is current by then.
                Task.Factory.StartNew(() => { try { return ImageIO.Load(path, 1600, orient); } catch { return null; } }).OnUi(Dispatcher, t => {
                    if (t.Result != null && !_proxyCache.ContainsKey(id)) RememberProxy(id, t.Result);
                });
            }
        }

        /// <summary>
        /// Fills the title with the name and the subtitle with parts joined by dots, e.g. "3 of
        /// 120", the date in invariant format and the camera, leaving out any that are missing.
        /// </summary>
        private void UpdateTitles()
        {
            if (_photo == null) return;
            var p = _photo;
            _title.Text = p.Name;
            int index = _w.View.IndexOf(p);
            var bits = new List<string>();
            if (index >= 0) bits.Add((index + 1) + " of " + _w.View.Count);
            if (p.DateTaken.HasValue) bits.Add(p.DateTaken.Value.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture));
            if (p.Camera.Length > 0) bits.Add(p.Camera);
            _subtitle.Text = string.Join("  ·  ", bits.ToArray());
            // The histogram caption lists only the non-empty ones of ISO, focal length, aperture
            // and shutter.
            _hist.Caption = string.Join("   ", new[] { p.Iso, p.Focal, p.Aperture, p.Shutter }.Where(s => s.Length > 0).ToArray());
            _hist.InvalidateVisual();
        }

        /// <summary>
        /// Pushes the stored settings back into every control: bound sliders, the HSL sliders for
        /// the current mode, the curve and the treatment switch.
        /// </summary>
        private void RefreshControls()
        {
            if (_photo == null) return;
            var s = _photo.Settings;
            foreach (var b in _binds) b.S.Show(b.Get(s));
            var hsl = HslArray(s);
            for (int i = 0; i < 8; i++) _hsl[i].Show(hsl[i]);
            _curve.SetPoints(s.Curve);
            _treatment.Select(s.BW ? 1 : 0, false);
            UpdateTitles();
        }

        /// <summary>The key of the geometry pass: only the crop group's values count, and the
        /// crop itself only when it is applied.</summary>
        static string GeoKey(DevelopSettings s, bool crop)
        {
            // Only the crop group's values (flag 32) are copied over defaults, so other sliders
            // share one geometry key.
            var g = new DevelopSettings();
            g.CopyFrom(s, 32);
            // With the crop not applied, the rectangle is reset to the full frame, so different
            // crops give the same key while the crop tool is open.
            if (!crop) { g.CropL = 0; g.CropT = 0; g.CropR = 1; g.CropB = 1; }
            return g.Key() + (crop ? "|c" : "|n");
        }

        // =========================================================================== render

        /// Interactive requests come from dragging and render from a smaller proxy; the full
        /// pass follows once the dragging stops.
        public void RequestRender(bool interactive)
        {
            // Without a proxy nothing is queued; ProxyReady requests the first pass itself when
            // the proxy arrives.
            if (_proxy == null || _photo == null) return;
            var s = _photo.Settings.Clone();
            if (_hoverPreset != null) _hoverPreset.ApplyTo(s);
            // The crop is applied except in the crop tool, where the overlay is drawn over the
            // uncropped frame.
            var r = new Req { S = s, Interactive = interactive, Crop = !_cropMode, NeedBefore = _showBefore || _split, Token = _token };
            // The key joins the settings key with the crop and before flags, e.g.
            // "<settings>|True|False".
            r.Key = s.Key() + "|" + r.Crop + "|" + r.NeedBefore;
            // a full pass for the settings already on screen is skipped
            if (!interactive && r.Key == _lastFullKey) return;
            Submit(r);
        }

        private void Submit(Req r)
        {
            // While a pass is running, the request only replaces _pending; the completion handler
            // submits it later.
            if (_busy) { _pending = r; return; }
            _busy = true;
            // interactive passes use the small proxy, and fall to the tiny one only when the
            // last interactive pass went over budget
            bool tiny = r.Interactive && _lastInteractiveMs > 110 && _tiny != null;
            // Full passes use the 1600-pixel proxy; interactive ones use the small copy, or the
            // proxy if no small copy exists.
            var src = !r.Interactive ? _proxy : (tiny ? _tiny : _small ?? _proxy);
            // The size letter also keys the geometry cache, so each proxy size keeps its own
            // geometry buffer.
            string level = r.Interactive ? (tiny ? "t" : "s") : "f";
            Task.Factory.StartNew(() => {
                var mine = Stopwatch.StartNew();
                // The token is part of the key so an entry built from another photo's proxy never
                // matches.
                var gk = r.Token + "|" + level + GeoKey(r.S, r.Crop);
                GeoEntry g;
                // The cached entry is reused only when its key matches exactly; a mismatch leaves
                // g null so geometry is rebuilt.
                lock (_geoLock) { if (!_geo.TryGetValue(level, out g) || g.Key != gk) g = null; }
                // Geometry is built outside the lock, so another task may build the same entry;
                // the last write in _geo wins.
                if (g == null) g = new GeoEntry { Key = gk, Geo = Processor.Geometry(src, r.S, r.Crop) };
                var buf = Processor.Develop(g.Geo, r.S);
                var res = new Result { R = r, Hist = Histogram.Of(buf), After = buf.ToBitmap() };
                // the comparison image only when Before / Split is on: the geometry buffer is
                // not mutated by the develop pass, so its own pixels are the "before"
                if (r.NeedBefore) { if (g.Bmp == null) g.Bmp = g.Geo.ToBitmap(); res.Before = g.Bmp; }
                // The entry is stored back even when reused, which also keeps a Bmp made on this
                // pass.
                lock (_geoLock) _geo[level] = g;
                // Only small-size interactive passes set the budget. A 150 ms pass is over 110, so
                // the next drag uses the tiny copy; a tiny pass under 40 ms resets the time to 0
                // and the next drag tries the small copy again.
                if (r.Interactive && !tiny) _lastInteractiveMs = mine.ElapsedMilliseconds;
                else if (tiny && mine.ElapsedMilliseconds < 40) _lastInteractiveMs = 0;
                return res;
            }).OnUi(Dispatcher, t => {
                // Runs on the UI thread; a result for an older token is discarded even when it
                // succeeded.
                _busy = false;
                // A faulted pass shows nothing but still lets the queue move on.
                if (!t.IsFaulted && t.Result.R.Token == _token) Display(t.Result);
                // A queued request for the current photo runs next; otherwise an interactive pass
                // restarts the refine timer.
                if (_pending != null) { var r2 = _pending; _pending = null; if (r2.Token == _token) Submit(r2); }
                else if (!t.IsFaulted && t.Result.R.Interactive) { _refine.Stop(); _refine.Start(); }   // one full pass when the dragging stops
            });
        }

        /// <summary>
        /// Shows a finished pass; a missing before bitmap leaves the previous one in place.
        /// </summary>
        private void Display(Result res)
        {
            _after.Source = res.After;
            if (res.Before != null) _before.Source = res.Before;
            _hist.Set(res.Hist);
            _curve.Hist = res.Hist;
            _curve.InvalidateVisual();
            _lastWasInteractive = res.R.Interactive;
            // Only a full pass is remembered as the skip key; an interactive pass clears it so the
            // following full pass isn't skipped.
            _lastFullKey = res.R.Interactive ? null : res.R.Key;
            Layout(true);
            UpdateBeforeAfter();
        }

        // =========================================================================== layout

        /// <summary>Fits the photo into the stage, centred; a size change is animated when
        /// asked for.</summary>
        void Layout(bool animate)
        {
            // Fits the bitmap inside the stage less 56 pixels across and 48 down, keeping its
            // ratio. A 1056×748 stage and a 3000×2000 bitmap give a 1000×700 box, width 1000 and
            // height 667, placed at (28, 41).
            var src = _after.Source as BitmapSource;
            // Nothing happens before a bitmap exists or before the stage is laid out.
            if (src == null || _stage.ActualWidth < 10) return;
            double W = Math.Max(10, _stage.ActualWidth - 56), H = Math.Max(10, _stage.ActualHeight - 48);
            double rw = src.PixelWidth / (double)src.PixelHeight;
            double w = W, h = w / rw;
            if (h > H) { h = H; w = h * rw; }
            var target = new Rect(Math.Round((_stage.ActualWidth - w) / 2), Math.Round((_stage.ActualHeight - h) / 2), Math.Round(w), Math.Round(h));
            // The first fit, or any non-animated one, jumps straight to the target.
            if (_rect.IsEmpty || !animate) { _rect = target; _rectTo = target; _rectT.Snap(1); ApplyRect(); return; }
            // A change under one pixel in width, height and left edge is ignored, so repeated
            // passes of the same size don't restart the animation.
            if (Math.Abs(target.Width - _rectTo.Width) < 1 && Math.Abs(target.Height - _rectTo.Height) < 1 && Math.Abs(target.X - _rectTo.X) < 1) return;
            // Animates from wherever the photo is now, even mid-animation, to the new target over
            // 240 ms.
            _rectFrom = _rect; _rectTo = target; _rectT.Snap(0); _rectT.To(1, 240);
        }

        /// <summary>
        /// Interpolates each edge by the tween value, e.g. at 0.5 the photo sits halfway between
        /// the two rects, then moves both images, the before view and the crop frame to match.
        /// </summary>
        void ApplyRect()
        {
            if (_rectTo.IsEmpty) return;
            double t = _rectT.Value;
            _rect = _rectFrom.IsEmpty || t >= 1
                ? _rectTo
                : new Rect(_rectFrom.X + (_rectTo.X - _rectFrom.X) * t, _rectFrom.Y + (_rectTo.Y - _rectFrom.Y) * t,
                           _rectFrom.Width + (_rectTo.Width - _rectFrom.Width) * t, _rectFrom.Height + (_rectTo.Height - _rectFrom.Height) * t);
            foreach (var im in new[] { _after, _before })
            {
                Canvas.SetLeft(im, _rect.X); Canvas.SetTop(im, _rect.Y);
                im.Width = _rect.Width; im.Height = _rect.Height;
            }
            UpdateBeforeAfter();
            _crop.ImageRect = _rect;
            _crop.InvalidateVisual();
        }

        /// <summary>Shows the "before" image whole or clipped to the split, with its divider and
        /// tags; hidden in the crop tool.</summary>
        void UpdateBeforeAfter()
        {
            // The before image shows only when Before or Split is on, a before bitmap exists, and
            // the crop tool is closed.
            bool show = (_showBefore || _split) && _before.Source != null && !_cropMode;
            _before.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (_split && show)
            {
                // The before image is clipped to the left part of the photo: a 1000-pixel photo at
                // 0.5 shows 500 pixels of before, with the divider one pixel left of x + 500 so it
                // is centred on the seam.
                double w = _rect.Width * _splitX;
                _before.Clip = new RectangleGeometry(new Rect(0, 0, w, _rect.Height));
                _divider.Visibility = Visibility.Visible; _divider.Height = _rect.Height;
                Canvas.SetLeft(_divider, _rect.X + w - 1); Canvas.SetTop(_divider, _rect.Y);
                Place(_beforeTag, _rect.X + 10, _rect.Y + 10, true);
                // The After tag is right-aligned by measuring its own width.
                Place(_afterTag, _rect.Right - 10 - Measure(_afterTag), _rect.Y + 10, true);
            }
            else
            {
                _before.Clip = null;
                _divider.Visibility = Visibility.Collapsed;
                Place(_beforeTag, _rect.X + 10, _rect.Y + 10, show);
                // Outside split mode the After tag is hidden; the Before tag shows only when the
                // before view is on.
                Place(_afterTag, 0, 0, false);
            }
        }

        /// <summary>
        /// Measures with unlimited room to get the element's natural width before it has been laid
        /// out.
        /// </summary>
        static double Measure(FrameworkElement e) { e.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity)); return e.DesiredSize.Width; }
        static void Place(FrameworkElement e, double x, double y, bool visible)
        {
            e.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            Canvas.SetLeft(e, x); Canvas.SetTop(e, y);
        }

        // =========================================================================== stage I/O

        void OnStageDown(object s, MouseButtonEventArgs e)
        {
            // Only split mode outside the crop tool reacts to presses on the stage.
            if (!_split || _cropMode) return;
            var p = e.GetPosition(_canvas);
            double x = _rect.X + _rect.Width * _splitX;
            // grab the knob (or anywhere near it) and drag; clicking elsewhere jumps the split there
            if (Math.Abs(p.X - x) < 14 || _rect.Contains(p))
            { _dragSplit = true; _stage.CaptureMouse(); OnStageMove(s, e); e.Handled = true; }
        }
        void OnStageMove(object s, MouseEventArgs e)
        {
            if (_split && !_cropMode)
            {
                var p = e.GetPosition(_canvas);
                _stage.Cursor = _rect.Contains(p) ? Cursors.SizeWE : null;
                // Maps the pointer to a fraction of the photo width; Math.Max(1, ...) avoids
                // dividing by a zero width.
                if (_dragSplit)
                { _splitX = Math.Max(0.02, Math.Min(0.98, (p.X - _rect.X) / Math.Max(1, _rect.Width))); UpdateBeforeAfter(); }
            }
            else _stage.Cursor = null;
        }
        /// <summary>
        /// Ends a split drag and releases mouse capture; other releases are ignored.
        /// </summary>
        void OnStageUp(object s, MouseButtonEventArgs e) { if (_dragSplit) { _dragSplit = false; _stage.ReleaseMouseCapture(); } }

        // =========================================================================== toggles

        public void ToggleBefore()
        {
            // Turning Before on turns Split off; a full pass is requested because the before
            // bitmap may not have been made yet.
            if (_cropMode) SetCrop(false);
            _showBefore = !_showBefore;
            if (_showBefore) _split = false;
            SyncToggles(); RequestRender(false); UpdateBeforeAfter();
            if (_showBefore) Anim.FadeIn(_before, 160);
        }

        public void ToggleSplit()
        {
            // Turning Split on turns Before off.
            if (_cropMode) SetCrop(false);
            _split = !_split;
            if (_split) _showBefore = false;
            SyncToggles(); RequestRender(false); UpdateBeforeAfter();
        }

        /// <summary>
        /// Flips the crop tool; SetCrop does the work.
        /// </summary>
        public void ToggleCrop() { SetCrop(!_cropMode); }

        private void SyncToggles()
        {
            _tBefore.IsChecked = _showBefore;
            _tSplit.IsChecked = _split;
            _tCrop.IsChecked = _cropMode;
        }

        /// <summary>
        /// Both early returns still resync the toggles, so a click with no photo or no change
        /// leaves the buttons showing the true state.
        /// </summary>
        void SetCrop(bool on)
        {
            if (_photo == null) { SyncToggles(); return; }
            if (on == _cropMode) { SyncToggles(); return; }
            _cropMode = on;
            if (on)
            {
                // The crop tool hides both comparison views, and _cropStart keeps the settings for
                // a later cancel.
                _showBefore = false; _split = false;
                _cropStart = _photo.Settings.Clone();
                SyncCropOverlay();
                _crop.Visibility = Visibility.Visible;
                Anim.FadeIn(_crop, 200);
                // the Crop panel holds Aspect and Straighten: open it if it is folded away
                foreach (var c in _cards) if (c.Title == "Crop" && !c.IsOpen) c.SetOpen(true, true);
            }
            else
            {
                _crop.Visibility = Visibility.Collapsed;
                // the geometry may have changed, so the film strip's thumbnail is refreshed
                _w.Thumbs.Invalidate(_photo); Film.Refresh();
            }
            // Either way a pass is requested, since the crop flag in the request key has changed.
            SyncToggles(); RequestRender(false);
        }

        /// <summary>The overlay works in unit coordinates over the *display* — so an aspect ratio
        /// has to be expressed in display proportions: a photo rotated 90° swaps its own.</summary>
        void SyncCropOverlay()
        {
            // Loads the settings' crop edges and ratio into the overlay; for a quarter-turn count
            // of 1 or 3 the photo's pixel width and height are swapped.
            var s = _photo.Settings;
            _crop.L = s.CropL; _crop.T = s.CropT; _crop.R = s.CropR; _crop.B = s.CropB;
            _crop.Ratio = CurrentRatio();
            _crop.ImageRect = _rect;
            bool rot = s.Rot % 2 == 1;
            _crop.PixelW = rot ? _photo.Height : _photo.Width;
            _crop.PixelH = rot ? _photo.Width : _photo.Height;
            _crop.InvalidateVisual();
        }

        /// <summary>The ratio of the selected aspect; index 0 is the photo's own, with its
        /// rotation applied.</summary>
        double CurrentRatio()
        {
            // Math.Max guards against a segment index of -1.
            int i = Math.Max(0, _aspect.Selected);
            double r = AspectRatios[i];
            if (r < 0 && _proxy != null)
            {
                var dev = _proxy;
                // The photo's own ratio comes from the proxy, inverted for an odd number of
                // quarter turns, e.g. a 1600×1067 proxy turned once gives about 0.67.
                bool rot = _photo.Settings.Rot % 2 == 1;
                r = rot ? dev.H / (double)dev.W : dev.W / (double)dev.H;
            }
            // vertical photos read naturally as tall-and-narrow
            if (r > 0 && _rect.Height > 0 && _rect.Width < _rect.Height && r > 1 && i > 1) r = 1 / r;
            // Before returning, fixed wide shapes are inverted on a tall display: 3:2 becomes
            // 1/1.5 ≈ 0.67, while the photo's own ratio, free, 1:1 and 4:5 are left as they are.
            return r;
        }

        /// <summary>Picking a shape while the Crop tool is off switches straight into the Crop
        /// tool, then fits the frame to the shape.</summary>
        void ApplyAspect(int i)
        {
            // Opens the crop tool if needed, refreshes the overlay's edges from the settings, then
            // lets the overlay fit the frame to the ratio.
            if (_photo == null) return;
            if (!_cropMode) SetCrop(true);
            double ratio = CurrentRatio();
            var p = _photo;
            _crop.ImageRect = _rect;
            _crop.L = p.Settings.CropL; _crop.T = p.Settings.CropT; _crop.R = p.Settings.CropR; _crop.B = p.Settings.CropB;
            _crop.ApplyRatio(ratio);
            // Only a positive ratio is recorded as an edit; free (0) just lifts the constraint on
            // the frame.
            if (ratio > 0)
            {
                // Labels line up with the aspect segments, e.g. index 4 gives "Crop 3:2".
                var ratioName = new[] { "original", "free", "1:1", "4:5", "3:2", "16:9" }[i];
                _w.Change("Crop " + ratioName, new List<Photo> { p }, () => { p.Settings.CropL = _crop.L; p.Settings.CropT = _crop.T; p.Settings.CropR = _crop.R; p.Settings.CropB = _crop.B; });
            }
        }

        void CancelCrop()
        {
            // With no photo or no snapshot it simply leaves the crop tool.
            if (_photo == null || _cropStart == null) { SetCrop(false); return; }
            var p = _photo; var start = _cropStart;
            // Restores only the crop group (flag 32) from the snapshot, as one labelled edit, then
            // leaves the crop tool.
            _w.Change("Cancel crop", new List<Photo> { p }, () => p.Settings.CopyFrom(start, 32));
            SetCrop(false);
        }

        // =========================================================================== commands

        void Rotate(int dir)
        {
            // Turns the crop rectangle with the photo so the same region stays framed. Right with
            // l=0.1, t=0.2, r=0.6, b=0.9 gives L=0.1, T=0.1, R=0.8, B=0.6; the quarter-turn count
            // wraps, so left from 0 gives 3.
            if (_photo == null) return;
            var p = _photo;
            _w.Change(dir < 0 ? "Rotate left" : "Rotate right", new List<Photo> { p }, () => {
                var s = p.Settings;
                double l = s.CropL, t = s.CropT, r = s.CropR, b = s.CropB;
                if (dir > 0) { s.CropL = 1 - b; s.CropT = l; s.CropR = 1 - t; s.CropB = r; }
                else { s.CropL = t; s.CropT = 1 - r; s.CropR = b; s.CropB = 1 - l; }
                s.Rot = ((s.Rot + dir) % 4 + 4) % 4;
            });
        }

        void Flip(bool horizontal)
        {
            // Mirrors the crop edges across the flipped axis and toggles the flag; l=0.1, r=0.6
            // flipped horizontally gives L=0.4, R=0.9. The straighten angle is negated so the tilt
            // stays aligned with the mirrored picture.
            if (_photo == null) return;
            var p = _photo;
            _w.Change(horizontal ? "Flip horizontal" : "Flip vertical", new List<Photo> { p }, () => {
                var s = p.Settings;
                if (horizontal) { double l = s.CropL; s.CropL = 1 - s.CropR; s.CropR = 1 - l; s.FlipH = !s.FlipH; }
                else { double t = s.CropT; s.CropT = 1 - s.CropB; s.CropB = 1 - t; s.FlipV = !s.FlipV; }
                s.Angle = -s.Angle;
            });
        }

        void AutoTone()
        {
            // Needs a proxy; measures the small copy (or the proxy) with the current geometry and
            // crop applied.
            if (_photo == null || _proxy == null) return;
            var p = _photo;
            // measured once, from the current crop — measuring again at apply time would fit the
            // sliders to their own output and ratchet on a second press
            var basis = Processor.Geometry(_small ?? _proxy, p.Settings, true);
            _w.Change("Auto tone", new List<Photo> { p }, () => Processor.AutoTone(basis, p.Settings));
            _w.Toast("Auto tone");
        }

        /// <summary>
        /// Returns true when the key was used by this view, false to let the caller handle it.
        /// </summary>
        public bool HandleKey(Key k)
        {
            switch (k)
            {
                // Both backslash key codes toggle the before view.
                case Key.OemBackslash: case Key.Oem5: ToggleBefore(); return true;
                case Key.Y: ToggleSplit(); return true;
                case Key.R: ToggleCrop(); return true;
                // Return commits the crop only in the crop tool.
                case Key.Return: if (_cropMode) { SetCrop(false); return true; } return false;
                // Escape undoes the topmost mode first: it cancels the crop, else leaves the
                // before view, else leaves split.
                case Key.Escape:
                    if (_cropMode) { CancelCrop(); return true; }
                    if (_showBefore) { ToggleBefore(); return true; }
                    if (_split) { ToggleSplit(); return true; }
                    return false;
                case Key.A: AutoTone(); return true;
                default: return false;
            }
        }
    }
}
