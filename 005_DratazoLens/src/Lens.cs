/*
 * Defines three WPF controls: a numeric slider with an inline text editor, a segmented picker and
 * a floating progress card. LensSlider holds one clamped value, and its nested Track turns presses
 * and drags into SetValue calls and paints the track, fill and knob from that value. BeginChange
 * and EndChange wrap drags, accepted typed entries and resets around the ValueChanged
 * notifications. Segmented keeps one selected index and slides a single shared highlight under the
 * chosen cell. ProgressCard scales a bar to a clamped fraction of its track width, and Finish
 * swaps the cancel button for an optional action button.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Dratazo.Common;

namespace Dratazo.Lens {

// Linear slider: 7px circle inset, fill from min to value,
// track mixed 12%, 3px high. Shift+drag gives fine control (10%).
public class LensSlider : Grid {
	/// <summary>
	/// Min and Max bound every stored value, Default is both the starting value and the reset
	/// target, and Decimals sets the rounding in SetValue as well as the display format.
	/// </summary>
	public readonly double Min, Max, Default;
	public readonly int Decimals;
	public string LabelText;
	double _value;
	readonly TextBlock _label, _valueText;
	readonly TextBox _edit;
	readonly Track _track;
	public Brush TrackBrush;
	/// <summary>
	/// When set, this takes priority over the built-in formatting, both for the shown value and for
	/// the editor's starting text.
	/// </summary>
	public Func<double, string> Format;

	public LensSlider(string label, double min, double max, double def, int decimals) {
		Palette p = Theme.Current;
		Min = min; Max = max; Default = def; Decimals = decimals;
		_value = def;
		LabelText = label;
		Margin = new Thickness(0, 1, 0, 1);
		RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		// Row 0 overlays the label, the value text and the editor, and row 1 holds the 20px track.
		RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) });
		_label = Theme.Text(label, 12.2, Theme.B(p.SubText));
		_label.HorizontalAlignment = HorizontalAlignment.Left;
		Children.Add(_label);
		_valueText = Theme.Text("", 12.2, Theme.B(p.Text));
		_valueText.HorizontalAlignment = HorizontalAlignment.Right;
		_valueText.Cursor = Cursors.IBeam;
		_valueText.ToolTip = "Click to type a value";
		_valueText.Padding = new Thickness(6, 0, 0, 0);
		_valueText.Background = Brushes.Transparent;
		Children.Add(_valueText);
		// The editor shares the value text's cell and right alignment, and only one of the two is
		// visible at a time.
		_edit = new TextBox { Width = 64, HorizontalAlignment = HorizontalAlignment.Right,
			Visibility = Visibility.Collapsed, Padding = new Thickness(4, 0, 4, 0),
			FontSize = 12, TextAlignment = TextAlignment.Right, Height = 20 };
		Children.Add(_edit);
		_track = new Track(this);
		SetRow(_track, 1);
		Children.Add(_track);

		// Entering edit mode pre-fills the editor with the formatted value and selects all of it,
		// so typing replaces the text.
		_valueText.MouseLeftButtonDown += (s, e) => {
			e.Handled = true;
			_edit.Text = Text(_value);
			_edit.Visibility = Visibility.Visible;
			_valueText.Visibility = Visibility.Collapsed;
			_edit.Focus(); _edit.SelectAll();
		};
		_edit.KeyDown += (s, e) => {
			if (e.Key == Key.Return) { CommitEdit(); e.Handled = true; }
			else if (e.Key == Key.Escape) { CloseEdit(); e.Handled = true; }
		};
		// Losing focus commits rather than discards the entry; the visibility check stops a second
		// commit once Return or Escape has already collapsed the editor.
		_edit.LostKeyboardFocus += (s, e) => { if (_edit.Visibility == Visibility.Visible) CommitEdit(); };

		// Double-click the label to reset to default.
		_label.MouseLeftButtonDown += (s, e) => {
			if (e.ClickCount == 2) { Reset(); e.Handled = true; }
		};
		ToolTip = null;
		UpdateText();
	}

	/// <summary>
	/// The custom Format wins first, then signed text when the range goes below zero, otherwise
	/// fixed decimals in the invariant culture; for example, Decimals 2 gives the pattern "0.00",
	/// so 3.5 shows as "3.50".
	/// </summary>
	string Text(double v) {
		if (Format != null) return Format(v);
		if (Min < 0) return UI.Signed(v, Decimals);
		return v.ToString(Decimals == 0 ? "0" : "0." + new string('0', Decimals),
			CultureInfo.InvariantCulture);
	}

	void CommitEdit() {
		// Commas become points so that input typed with a decimal comma parses in the invariant
		// culture, e.g. "1,25" becomes 1.25. Text that fails to parse is dropped, and the editor
		// closes with the value unchanged.
		string s = _edit.Text.Trim().Replace(",", ".");
		double v;
		if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) {
			if (BeginChange != null) BeginChange();
			// A non-interactive SetValue reports the entry through ValueChanged even when it
			// equals the current value.
			SetValue(v, true, false);
			if (EndChange != null) EndChange();
		}
		CloseEdit();
	}
	void CloseEdit() { _edit.Visibility = Visibility.Collapsed; _valueText.Visibility = Visibility.Visible; }

	public void Reset() {
		// When the value already matches Default within 1e-9, nothing animates and neither
		// BeginChange nor EndChange fires.
		if (Math.Abs(_value - Default) < 1e-9) return;
		if (BeginChange != null) BeginChange();
		// AnimateTo has to run before SetValue, because it starts the glide from _value, which
		// still holds the old value at this point.
		_track.AnimateTo(Default);
		SetValue(Default, true, false);
		if (EndChange != null) EndChange();
	}

	public double Value { get { return _value; } }

	public void SetValue(double v, bool notify, bool interactive) {
		// The value is clamped and then rounded; with a range of 0..1 and Decimals 2, 1.237 clamps
		// to 1 and 0.456 rounds to 0.46.
		v = Math.Max(Min, Math.Min(Max, v));
		// Clamp to decimals so what's stored is what's displayed and serialised.
		double scale = Math.Pow(10, Decimals);
		v = Math.Round(v * scale) / scale;
		bool changed = Math.Abs(v - _value) > 1e-12;
		_value = v;
		UpdateText(); _track.InvalidateVisual();
		// An interactive call fires only when the rounded value moved. A non-interactive call
		// always fires, so a drag release or a typed entry reports a final value.
		if (notify && (changed || !interactive) && ValueChanged != null) ValueChanged(v, interactive);
	}

	/// <summary>
	/// Updates the value and its text without raising any event, and the knob glides there; _value
	/// is assigned after AnimateTo so the glide starts from the old value.
	/// </summary>
	public void Show(double v) {
		v = Math.Max(Min, Math.Min(Max, v));
		if (Math.Abs(v - _value) < 1e-12) return;
		_track.AnimateTo(v);
		_value = v;
		UpdateText();
	}

	void UpdateText() {
		_valueText.Text = Text(_value);
		// The value text is dimmed while it sits at Default and turns brighter once it moves away.
		_valueText.Foreground = Theme.B(
			Math.Abs(_value - Default) > 1e-9 ? Theme.Current.Text : Theme.Current.SubText);
	}

	/// <summary>
	/// These let the nested Track raise the outer events, because C# allows an event to be invoked
	/// only from inside its declaring class.
	/// </summary>
	internal void Begin() { if (BeginChange != null) BeginChange(); }
	internal void End() { if (EndChange != null) EndChange(); }
	public event Action BeginChange;
	public event Action<double, bool> ValueChanged;
	public event Action EndChange;

	// The track and the thumb are one element: dragging starts wherever you
	// press; grabbing the thumb keeps the relative offset.
	class Track : FrameworkElement {
		readonly LensSlider _s;
		bool _drag, _hover;
		double _grabOffset;     // cursor x minus thumb x at press
		double _shown;
		Point _down;
		readonly Tween _hoverT, _posT;
		double _startValue;     // for fine control
		/// <summary>
		/// The position tween starts at the current value, so the first render shows no glide.
		/// </summary>
		public Track(LensSlider s) { _s = s; _shown = s._value; Cursor = Cursors.Hand;
			_hoverT = new Tween(0, InvalidateVisual); _posT = new Tween(s._value, InvalidateVisual); Focusable = false; }

		// Programmatic value changes glide; thumb, track and fill move
		// together, while drag input stays 1:1.
		public void AnimateTo(double v) {
			// While dragging, Shown ignores the tween, so the tween is only snapped here to keep
			// it in step for later glides.
			if (_drag) { _posT.Snap(v); return; }
			// If a glide is already running, it continues from its current position instead of
			// restarting at the stored value.
			if (!_posT.Running) _posT.Value = _s._value;
			_posT.To(v, 220);
		}
		/// <summary>
		/// Returns the live value during a drag, the tween's value while a glide runs, and the
		/// stored value otherwise.
		/// </summary>
		double Shown { get { return _drag ? _s._value : (_posT.Running ? _posT.Value : _s._value); } }

		/// <summary>
		/// Maps values to pixels inside a 7px inset on each side, and V inverts the mapping; with
		/// ActualWidth 214 and a range of 0..100, value 50 gives 7 + 0.5 × 200 = 107, and x 107
		/// gives back 50.
		/// </summary>
		double X(double v) { double w = ActualWidth - 14; return 7 + (v - _s.Min) / (_s.Max - _s.Min) * w; }
		double V(double x) { double w = ActualWidth - 14; return _s.Min + (x - 7) / w * (_s.Max - _s.Min); }

		protected override void OnRender(DrawingContext dc) {
			Palette p = Theme.Current;
			double h = ActualHeight, cy = h / 2;
			// Track spans the full width of the control.
			double w = ActualWidth;
			// The transparent fill makes the whole element hit-testable, so a press anywhere
			// starts a drag.
			dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));
			Rect track = new Rect(7, cy - 1.5, Math.Max(0, w - 14), 3);
			// A custom TrackBrush replaces the track, the fill and the notch, and only the knob is
			// drawn over it.
			if (_s.TrackBrush != null)
				dc.DrawRoundedRectangle(_s.TrackBrush, null, new Rect(7, cy - 2, Math.Max(0, w - 14), 4), 2, 2);
			else {
				dc.DrawRoundedRectangle(Theme.B(Theme.Mix(p.Window, Colors.White, 0.12)), null, track, 1.5, 1.5);
				// The fill's origin is zero clamped into the range when Min is negative, and Min
				// otherwise; a range of -1..1 fills outward from the centre, while a range of 0..1
				// fills from the left end.
				double org = X(Math.Max(_s.Min, Math.Min(_s.Max, _s.Min < 0 ? 0 : _s.Min)));
				double vx = X(Shown);
				Rect fill = new Rect(Math.Min(org, vx), cy - 1.5, Math.Abs(vx - org), 3);
				// Accent fill from the origin to the value, indent notch at
				// the origin when range crosses zero.
				dc.DrawRoundedRectangle(Theme.B(Color.FromArgb(208, p.Accent.R, p.Accent.G, p.Accent.B)),
					null, fill, 1.5, 1.5);
				if (_s.Min < 0)
					dc.DrawRectangle(Theme.B(Theme.Mix(p.Window, Colors.White, 0.30)), null,
						new Rect(org - 0.5, cy - 4, 1, 8));
			}
			double px = X(Shown);
			// The knob radius grows from 5.5 to 7 with the hover tween and stays at 7 throughout a
			// drag.
			double r = 5.5 + 1.5 * Math.Max(_hoverT.Value, _drag ? 1 : 0);
			// Under-shadow: offset 1, black 25%.
			dc.DrawEllipse(Theme.B(Color.FromArgb(64, 0, 0, 0)), null,
				new Point(px, cy + 1), r + 1, r + 1);
			// Knob with the accent ring while dragging.
			dc.DrawEllipse(Theme.B(p.Text),
				new Pen(Theme.B(_drag ? p.Accent : Theme.Mix(p.Text, Colors.Black, 0.25)), _drag ? 2 : 1),
				new Point(px, cy), r, r);
		}
		protected override void OnMouseEnter(MouseEventArgs e) { _hover = true; _hoverT.To(1, 140); }
		protected override void OnMouseLeave(MouseEventArgs e) { _hover = false; _hoverT.To(0, 200); }
		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) {
			e.Handled = true;
			// The second press of a double click resets the value instead of starting a drag.
			if (e.ClickCount == 2) { _s.Reset(); return; }
			_down = e.GetPosition(this);
			double thumb = X(_s._value);
			_drag = true;
			_s.Begin();
			// A press within 8px of the knob's centre counts as grabbing the knob, and the offset
			// is kept so the knob does not jump.
			if (Math.Abs(_down.X - thumb) <= 8) {
				// On the knob: grab it where you caught it.
				_grabOffset = _down.X - thumb;
			} else {
				// On the track: move there and grab from the centre, so the
				// next sideways move is immediate rather than multiplied.
				_grabOffset = 0;
				_s.SetValue(V(_down.X), true, true);
			}
			// This is recorded after any jump to the pressed point, so Shift fine control measures
			// from where the knob ends up.
			_startValue = _s._value;
			CaptureMouse(); InvalidateVisual();
		}
		protected override void OnMouseMove(MouseEventArgs e) {
			if (!_drag) return;
			Point p = e.GetPosition(this);
			double v;
			// Measured from the press point at a tenth of the normal rate: with 200 usable pixels
			// and a range of 0..100, a 20px move adds 1 instead of 10.
			if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
				v = _startValue + (p.X - _down.X) / Math.Max(1, ActualWidth - 14) * (_s.Max - _s.Min) * 0.1;
			else
				v = V(p.X - _grabOffset);
			// Because these calls are interactive, ValueChanged fires during a drag only when the
			// rounded value actually changes.
			_s.SetValue(v, true, true);
		}
		protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) {
			if (!_drag) return;
			_drag = false; ReleaseMouseCapture();
			// Snapping stops any leftover glide, and the non-interactive SetValue then reports the
			// final value before EndChange.
			_posT.Snap(_s._value);
			_s.SetValue(_s._value, true, false);
			_s.End();
			InvalidateVisual();
		}
		protected override void OnLostMouseCapture(MouseEventArgs e) {
			// _drag is already false when the button-up handler releases capture, so this path
			// runs only when capture is taken away some other way; it still closes the gesture so
			// BeginChange and EndChange stay paired.
			if (_drag) { _drag = false; _s.SetValue(_s._value, true, false); _s.End(); InvalidateVisual(); }
		}
	}
}

// Segmented control: fixed column width, the selected cell lifts with a
// lighter background that slides between cells.
public class Segmented : Border {
	readonly Grid _grid = new Grid();
	readonly Border _glide = new Border();       // sliding selected cell
	readonly List<TextBlock> _labels = new List<TextBlock>();
	readonly System.Windows.Media.TranslateTransform _tt = new System.Windows.Media.TranslateTransform();
	/// <summary>
	/// -1 means nothing is selected, and the first real selection then places the highlight without
	/// animating.
	/// </summary>
	int _sel = -1;
	readonly double _itemW;
	public Segmented(double itemWidth, params string[] items) {
		Palette p = Theme.Current;
		_itemW = itemWidth;
		CornerRadius = new CornerRadius(7);
		Background = Theme.B(UI.Field);
		BorderBrush = Theme.B(p.Border); BorderThickness = new Thickness(1); Padding = new Thickness(2);
		// The cell slides rather than each cell changing colour in place.
		_glide.Width = itemWidth;
		_glide.CornerRadius = new CornerRadius(5);
		_glide.Background = Theme.B(Theme.Mix(p.Window, Colors.White, 0.10));
		_glide.HorizontalAlignment = HorizontalAlignment.Left;
		// The highlight moves only through this transform, at index × item width; an item width of
		// 60 and index 2 give 120.
		_glide.RenderTransform = _tt;
		// Added before the row so the highlight sits beneath the labels.
		_grid.Children.Add(_glide);
		StackPanel row = new StackPanel { Orientation = Orientation.Horizontal };
		for (int i = 0; i < items.Length; i++) {
			int idx = i;
			Border cell = new Border { Width = itemWidth, Padding = new Thickness(0, 4, 0, 5),
				Background = Brushes.Transparent, Cursor = Cursors.Hand };
			TextBlock tb = Theme.Text(items[i], 12.2, Theme.B(p.SubText));
			tb.HorizontalAlignment = HorizontalAlignment.Center;
			cell.Child = tb;
			// Clicking the cell that is already selected does nothing, because Select returns
			// early for the current index.
			cell.MouseLeftButtonDown += (s, e) => { e.Handled = true; Select(idx, true); };
			_labels.Add(tb);
			row.Children.Add(cell);
		}
		_grid.Children.Add(row);
		Child = _grid;
	}
	public event Action<int> Changed;
	public int Selected { get { return _sel; } }
	public void Select(int i, bool notify) {
		if (i == _sel) return;
		bool firstShow = _sel < 0;
		_sel = i;
		Palette p = Theme.Current;
		for (int j = 0; j < _labels.Count; j++)
			_labels[j].Foreground = Theme.B(j == i ? p.Text : p.SubText);
		_glide.Visibility = i < 0 ? Visibility.Hidden : Visibility.Visible;
		if (i >= 0) {
			// Clearing the animation with null is needed because an active animation would
			// otherwise override the direct X assignment.
			if (firstShow) { _tt.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null); _tt.X = i * _itemW; }
			else _tt.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, Anim.To(i * _itemW, 240, 0));
		}
		if (notify && Changed != null) Changed(i);
	}
}

// In-app progress panel floating at the bottom right edge.
public class ProgressCard : Border {
	readonly TextBlock _title, _detail;
	readonly Border _bar = new Border(), _track = new Border();
	readonly Button _cancelBtn;
	readonly StackPanel _buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
	/// <summary>
	/// The last requested fraction is kept so the bar can be rescaled whenever the track's size
	/// changes.
	/// </summary>
	double _frac;
	public ProgressCard(string title) {
		Palette p = Theme.Current;
		Width = 320; HorizontalAlignment = HorizontalAlignment.Right;
		VerticalAlignment = VerticalAlignment.Bottom;
		Margin = new Thickness(0, 0, 18, 16);
		CornerRadius = new CornerRadius(10);
		Background = Theme.B(UI.Raised);
		BorderBrush = Theme.B(p.Border); BorderThickness = new Thickness(1); Padding = new Thickness(16, 12, 12, 12);
		Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 24, ShadowDepth = 6, Opacity = 0.35 };
		StackPanel col = new StackPanel();
		DockPanel top = new DockPanel();
		Button cancel = UI.IconButton("\uE711", "Cancel", () => { if (Cancel != null) Cancel(); });
		cancel.Width = 24; cancel.Height = 22;
		DockPanel.SetDock(cancel, Dock.Right);
		top.Children.Add(cancel);
		_title = Theme.Heading(title, 15);
		top.Children.Add(_title);
		col.Children.Add(top);
		_detail = Theme.Text("", 12, Theme.B(p.SubText));
		_detail.TextTrimming = TextTrimming.CharacterEllipsis;
		_detail.Margin = new Thickness(0, 3, 0, 9);
		col.Children.Add(_detail);
		_track.Height = 4; _track.CornerRadius = new CornerRadius(2);
		_track.Background = Theme.B(Theme.Mix(p.Window, Colors.White, 0.10));
		_bar.HorizontalAlignment = HorizontalAlignment.Left;
		_bar.CornerRadius = new CornerRadius(2);
		_bar.Background = Theme.B(p.Accent);
		_bar.Width = 0;
		Grid bars = new Grid { Height = 4 };
		bars.Children.Add(_track);
		bars.Children.Add(_bar);
		// Until layout, the track's width is 0, so the stored fraction is applied again once a
		// real width arrives.
		bars.SizeChanged += (s, e) => SetProgress(_frac);
		col.Children.Add(bars);
		_buttons.Margin = new Thickness(0, 8, 0, 0);
		col.Children.Add(_buttons);
		Child = col;
		_cancelBtn = cancel;
	}
	public Action Cancel;
	/// <summary>
	/// The fraction is clamped, so 1.4 becomes 1; a 290px track at 0.5 animates the bar to 145px
	/// over 220.
	/// </summary>
	public void SetProgress(double frac) {
		_frac = Math.Max(0, Math.Min(1, frac));
		// The track's parent is the bars grid, so the bar's width is a fraction of that grid's
		// width.
		double w = ((FrameworkElement)_track.Parent).ActualWidth * _frac;
		_bar.BeginAnimation(WidthProperty, Anim.To(w, 220, 0));
	}
	public void SetText(string title, string detail) {
		// Passing null leaves that line unchanged, so the title and the detail can be updated
		// separately.
		if (title != null) _title.Text = title;
		if (detail != null) _detail.Text = detail;
	}
	public void Finish(string title, string detail, string buttonText, Action button) {
		SetText(title, detail);
		SetProgress(1);
		// The bar fills, the cancel button hides, and an action button slides in only when
		// buttonText is given.
		_cancelBtn.Visibility = Visibility.Collapsed;
		if (buttonText != null) {
			Button b = UI.TextButton("\uE8E5", buttonText, null, button);
			_buttons.Children.Add(b);
			Anim.SlideIn(b, 0, 6, 200, 0);
		}
	}
}

}
