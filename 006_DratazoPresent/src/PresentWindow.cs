/*
 * Runs the main window of a slide presentation editor: a filmstrip of slide thumbnails, a slide
 * editing canvas with a speaker notes pane, a ribbon of commands, a backstage file menu and a
 * status bar. The constructor builds these pieces, hooks the editor's change, selection and zoom
 * events, and then loads the given file or starts a new presentation. The window owns the live
 * Presentation, the index of the slide on show and the file path. Slide operations commit pending
 * text and notes, push a snapshot of the whole presentation for undo, change the presentation, and
 * then rebuild thumbnails and reload the editor and notes. Keyboard input is routed by focus to
 * the filmstrip, to the selected objects or to slide navigation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Xml.Linq;
using Dratazo.Common;
using Path = System.IO.Path;

namespace Dratazo.Present
{
	// The Present application window: ribbon, slide panel, editor, status bar and backstage.
	public class PresentWindow : AppWindow
	{
		/// <summary>
		/// Key under which this window's files are recorded in, and read back from, the recent
		/// files list.
		/// </summary>
		const string AppKey = "Present";
		/// <summary>
		/// Custom clipboard format name: Copy stores the selected elements as XML under it, and
		/// Paste checks for it before images or text.
		/// </summary>
		const string ClipFormat = "DratazoPresentElements";
		/// <summary>
		/// Shared by every window in the process; each NewPresentation takes the current value for
		/// its "PresentationN" name and then increments it.
		/// </summary>
		static int _untitled = 1;
		/// <summary>
		/// Ascending ladder of font sizes, used for the size combo box and by StepSize, whose
		/// searches depend on the ascending order.
		/// </summary>
		static readonly double[] Sizes = { 8, 9, 10, 10.5, 11, 12, 14, 16, 18, 20, 24, 28, 32, 36, 40, 44, 48, 54, 60, 66, 72, 80, 88, 96 };
		/// <summary>
		/// ShapeNames and ShapeKinds are parallel arrays: entry i of one labels entry i of the
		/// other, so both must keep the same length and order.
		/// </summary>
		static readonly string[] ShapeNames = { "Rectangle", "Rounded Rectangle", "Oval", "Triangle", "Arrow", "Line", "Star" };
		static readonly ShapeKind[] ShapeKinds = { ShapeKind.Rectangle, ShapeKind.RoundedRectangle, ShapeKind.Ellipse,
			ShapeKind.Triangle, ShapeKind.Arrow, ShapeKind.Line, ShapeKind.Star };

		/// <summary>
		/// The canvas editor for the current slide; it raises BeforeChange and AfterChange around
		/// its own edits, and this window turns those into undo snapshots and thumbnail refreshes.
		/// </summary>
		readonly SlideEditor _editor = new SlideEditor();
		/// <summary>
		/// Holds one Grid per slide, in slide order, so child index equals slide index; each Grid
		/// also stores its index in Tag.
		/// </summary>
		readonly StackPanel _thumbs = new StackPanel();   // filmstrip
		readonly ScrollViewer _thumbScroll = new ScrollViewer();
		readonly TextBox _notes = new TextBox();
		readonly TextBlock _notesHint = new TextBlock();
		/// <summary>
		/// Tracks whether the notes pane is shown, so the Notes buttons can toggle it.
		/// </summary>
		bool _notesVisible = true;
		/// <summary>
		/// The notes row is 92 high when shown and 0 when hidden; the split row holds the splitter
		/// between the editor and the notes.
		/// </summary>
		RowDefinition _notesRow, _splitRow;
		GridSplitter _notesSplit;
		Border _notesBorder;
		/// <summary>
		/// Set while LoadNotes fills the notes box from a slide, so CommitNotes does nothing during
		/// that programmatic change.
		/// </summary>
		bool _loadingNotes;

		/// <summary>
		/// The live presentation; it is replaced wholesale by load, new, undo and redo.
		/// </summary>
		Presentation _pres;
		/// <summary>
		/// Index of the slide in the editor; the slide operations keep it between 0 and
		/// Slides.Count - 1.
		/// </summary>
		int _cur;
		/// <summary>
		/// Null until the presentation has been loaded from, or saved to, a .cwshow file; Save then
		/// falls back to Save As.
		/// </summary>
		string _path;
		/// <summary>
		/// Undo and redo stacks of whole-presentation snapshots; the last element is the top.
		/// PushUndo keeps at most 200 undo entries.
		/// </summary>
		readonly List<Snap> _undo = new List<Snap>();
		readonly List<Snap> _redo = new List<Snap>();
		/// <summary>
		/// Clones of the last copied elements, kept in the process so Paste still works when the
		/// system clipboard cannot be read or holds nothing usable.
		/// </summary>
		List<SlideElement> _clip = new List<SlideElement>();

		// status bar
		TextBlock _stSlide, _stTheme, _stZoom;
		int _pasteCount;

		// ribbon refs
		ComboBox _fontBox, _sizeBox;
		ToggleButton _bold, _italic, _underline, _bullets;
		ToggleButton _alL, _alC, _alR, _vT, _vM, _vB;
		/// <summary>
		/// The button at index i stands for the TransitionKind whose integer value is i, because
		/// UpdateTransitionButtons compares them that way; they are added in the order None, Fade,
		/// Push.
		/// </summary>
		readonly List<Button> _transButtons = new List<Button>();
		/// <summary>
		/// One frame per theme tile, in the order of DesignTheme.All, so UpdateThemeTiles can pair
		/// them by index.
		/// </summary>
		readonly List<Border> _themeTiles = new List<Border>();
		/// <summary>
		/// True while UpdateRibbonState writes into the font and size boxes, so ApplyFontFromBox
		/// and ApplySizeFromBox do not treat those writes as user choices.
		/// </summary>
		bool _uiUpdating;

		public PresentWindow(string file) : base("Dratazo Present", true)
		{
			// Every part of the UI must exist before the handlers below are attached and before
			// NewPresentation or Load calls RefreshAll, which touches the ribbon toggles, theme
			// tiles, transition buttons and status texts.
			BuildBody();
			BuildRibbon();
			BuildBackstage();
			BuildStatus();
			BuildShortcuts();

			// BeforeChange snapshots the presentation before the editor mutates it. AfterChange
			// then marks the document dirty and redraws only the current slide's thumbnail.
			_editor.BeforeChange += PushUndo;
			_editor.AfterChange += () => { Dirty = true; RefreshThumb(_cur); };
			_editor.SelectionChanged += UpdateRibbonState;
			_editor.ZoomChanged += UpdateStatus;
			_editor.ContextRequested += ShowCanvasMenu;
			PreviewKeyDown += OnPreviewKey;
			PreviewTextInput += OnPreviewText;
			Closing += OnClosing;

			// A missing path, a file that no longer exists or a failed load (including a refused
			// .pptx) all fall through to a new presentation in the first theme.
			if (file != null && File.Exists(file) && Load(file)) return;
			NewPresentation(DesignTheme.All[0]);
		}

		/// <summary>
		/// Lays out three columns: the filmstrip (200 wide, resizable from 120 to 420), a vertical
		/// splitter, and a right side stacking the editor, a row splitter and the notes pane.
		/// </summary>
		void BuildBody()
		{
			var p = Theme.Current;
			var grid = new Grid();
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200), MinWidth = 120, MaxWidth = 420 });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			grid.ColumnDefinitions.Add(new ColumnDefinition());

			_thumbs.Margin = new Thickness(0, 6, 0, 12);
			_thumbScroll.Content = _thumbs;
			_thumbScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
			_thumbScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
			_thumbScroll.Focusable = true;   // slides can be selected and deleted from the keyboard
			_thumbScroll.FocusVisualStyle = null;
			_thumbScroll.Background = Theme.B(p.Panel);
			// Thumbnails mark their own right-clicks handled, so this menu only appears for clicks
			// on empty filmstrip space.
			_thumbScroll.MouseRightButtonUp += (s, e) => {
				if (e.Handled) return;
				e.Handled = true;
				ShowMenuAtMouse(_thumbScroll,
					Menus.Item("\uE710", "New Slide", () => NewSlide("Title and Content")));
			};
			// Commits any text being typed on the canvas before a thumbnail click can switch
			// slides.
			_thumbScroll.PreviewMouseLeftButtonDown += (s, e) => _editor.CommitTextEdit();
			var stripBorder = new Border { Child = _thumbScroll, BorderBrush = Theme.B(p.Border),
				BorderThickness = new Thickness(0, 0, 1, 0) };
			grid.Children.Add(stripBorder);

			var split = new GridSplitter { Width = 4, HorizontalAlignment = HorizontalAlignment.Stretch,
				Background = Theme.B(p.Panel), ResizeBehavior = GridResizeBehavior.PreviousAndNext };
			Grid.SetColumn(split, 1);
			grid.Children.Add(split);

			//right side: slide + (optional) notes
			var right = new Grid();
			right.RowDefinitions.Add(new RowDefinition());
			// An auto-height row that holds only the notes splitter.
			_splitRow = new RowDefinition { Height = GridLength.Auto };
			right.RowDefinitions.Add(_splitRow);
			_notesRow = new RowDefinition { Height = new GridLength(92), MinHeight = 0 };
			right.RowDefinitions.Add(_notesRow);
			right.Children.Add(_editor);

			_notesSplit = new GridSplitter { Height = 5, HorizontalAlignment = HorizontalAlignment.Stretch,
				VerticalAlignment = VerticalAlignment.Center, Background = Theme.B(p.Border),
				ResizeBehavior = GridResizeBehavior.PreviousAndNext, ResizeDirection = GridResizeDirection.Rows };
			Grid.SetRow(_notesSplit, 1);
			right.Children.Add(_notesSplit);

			var notesGrid = new Grid();
			_notes.AcceptsReturn = true;
			_notes.TextWrapping = TextWrapping.Wrap;
			_notes.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
			_notes.BorderThickness = new Thickness(0);
			_notes.Background = Brushes.Transparent;   // the panel behind shows through
			_notes.Padding = new Thickness(14, 8, 14, 8);
			_notes.FontSize = 13.5;
			_notes.FontFamily = Theme.UiFont;
			// Leaving the notes box writes its text to the current slide as an undoable change.
			_notes.LostKeyboardFocus += (s, e) => { CommitNotes(); UpdateNotesHint(); };
			_notes.TextChanged += (s, e) => UpdateNotesHint();
			// Commits any canvas text edit when focus moves into the notes, then hides the hint.
			_notes.GotKeyboardFocus += (s, e) => { _editor.CommitTextEdit(); UpdateNotesHint(); };
			_notesHint.Text = "Click to add notes";
			_notesHint.FontSize = 13.5;
			_notesHint.Foreground = Theme.B(p.SubText);
			_notesHint.Margin = new Thickness(18, 8, 14, 8);
			// The hint lies over the text box; leaving it out of hit testing lets clicks reach the
			// text box beneath.
			_notesHint.IsHitTestVisible = false;
			_notesHint.VerticalAlignment = VerticalAlignment.Top;
			notesGrid.Children.Add(_notes);
			notesGrid.Children.Add(_notesHint);
			_notesBorder = new Border { Child = notesGrid, Background = Brushes.White };
			Grid.SetRow(_notesBorder, 2);
			right.Children.Add(_notesBorder);

			Grid.SetColumn(right, 2);
			grid.Children.Add(right);
			Body = grid;
		}

		/// <summary>
		/// Shows the "Click to add notes" hint only when the notes are empty and the box does not
		/// have keyboard focus.
		/// </summary>
		void UpdateNotesHint()
		{
			_notesHint.Visibility = (_notes.Text.Length == 0 && !_notes.IsKeyboardFocused)
				? Visibility.Visible : Visibility.Collapsed;
		}

		/// <summary>
		/// Hides the notes pane, its splitter and the row height together; the notes text itself
		/// stays in the box and on the slide.
		/// </summary>
		void SetNotesVisible(bool v)
		{
			_notesVisible = v;
			_notesBorder.Visibility = v ? Visibility.Visible : Visibility.Collapsed;
			_notesSplit.Visibility = v ? Visibility.Visible : Visibility.Collapsed;
			_notesRow.Height = v ? new GridLength(92) : new GridLength(0);
		}

		// ---------------------------------------------------------------- status bar
		void BuildStatus()
		{
			// The slide and theme texts are placeholders until UpdateStatus fills them in.
			_stSlide = AddStatus("Slide 1 of 1", false);
			_stTheme = AddStatus("Dratazo", false);
			var fit = StatusButton("\uE9A6", "Fit slide to window", (s, e) => _editor.FitToWindow());
			AddStatusElement(fit, true);
			var zin = StatusButton("\uE710", "Zoom in", (s, e) => ZoomStep(1));
			AddStatusElement(zin, true);
			_stZoom = Theme.Text("100%", 12);
			_stZoom.Margin = new Thickness(6, 0, 6, 0);
			_stZoom.MinWidth = 36;
			_stZoom.TextAlignment = TextAlignment.Center;
			AddStatusElement(_stZoom, true);
			var zout = StatusButton("\uE738", "Zoom out", (s, e) => ZoomStep(-1));
			AddStatusElement(zout, true);
			var show = StatusButton("\uE768", "Slide Show from current slide (Shift+F5)",
				(s, e) => StartShow(_cur));
			show.Margin = new Thickness(0, 0, 14, 0);
			AddStatusElement(show, true);
			var notes = StatusButton("\uE70B", "Show or hide speaker notes",
				(s, e) => SetNotesVisible(!_notesVisible));
			((StackPanel)notes.Content).Children.Add(Theme.Text("Notes", 12));
			((TextBlock)((StackPanel)notes.Content).Children[1]).Margin = new Thickness(5, 0, 0, 0);
			notes.Margin = new Thickness(0, 0, 10, 0);
			AddStatusElement(notes, true);
		}

		/// <summary>
		/// Builds an icon-only status button. It is not focusable, so clicking it leaves keyboard
		/// focus where it was, which OnPreviewKey relies on to route keys.
		/// </summary>
		Button StatusButton(string glyph, string tip, RoutedEventHandler click)
		{
			var b = new Button();
			var sp = new StackPanel { Orientation = Orientation.Horizontal };
			sp.Children.Add(Theme.Icon(glyph, 11));
			b.Content = sp;
			b.Padding = new Thickness(5, 1, 5, 1);
			b.ToolTip = tip;
			b.Focusable = false;
			b.Click += click;
			return b;
		}

		/// <summary>
		/// Moves to the nearest preset strictly beyond the current zoom. The 0.005 tolerance makes
		/// a zoom already sitting on a preset move on to the next one. For example, zoom 0.8 goes
		/// in to 0.85 and out to 0.75, and zoom 1.002 goes in to 1.25. At 4 or 0.25 there is no
		/// further preset, so nothing changes.
		/// </summary>
		void ZoomStep(int dir)
		{
			double[] steps = { 0.25, 0.33, 0.4, 0.5, 0.66, 0.75, 0.85, 1, 1.25, 1.5, 2, 3, 4 };
			double cur = _editor.Zoom;
			if (dir > 0)
			{
				foreach (double s in steps) if (s > cur + 0.005) { _editor.SetZoom(s); return; }
			}
			else
			{
				for (int i = steps.Length - 1; i >= 0; i--)
					if (steps[i] < cur - 0.005) { _editor.SetZoom(steps[i]); return; }
			}
		}

		void UpdateStatus()
		{
			// ZoomChanged can fire before a presentation exists or before the status texts are
			// built.
			if (_pres == null || _stSlide == null) return;
			_stSlide.Text = "Slide " + (_cur + 1) + " of " + _pres.Slides.Count;
			_stTheme.Text = _pres.ThemeName;
			// Zoom is shown as a rounded percentage; 0.666 displays as "67%".
			_stZoom.Text = Math.Round(_editor.Zoom * 100) + "%";
		}

		// ---------------------------------------------------------------- icons
		static System.Windows.Shapes.Path PathIcon(string data, bool filled)
		{
			var p = new System.Windows.Shapes.Path();
			p.Data = Geometry.Parse(data);
			p.Width = 16;
			p.Height = 16;
			p.Stretch = Stretch.None;
			p.SnapsToDevicePixels = true;
			if (filled) p.Fill = Theme.B(Theme.Current.Text);
			else
			{
				p.Stroke = Theme.B(Theme.Current.Text);
				p.StrokeThickness = 1.2;
			}
			return p;
		}

		/// <summary>
		/// Draws a small preview of a shape kind inside a host two units larger than the icon.
		/// Arrows use 70% of the size on one axis, lines get no fill, and other shapes get a
		/// translucent fill with alpha 40.
		/// </summary>
		static FrameworkElement ShapeIcon(ShapeKind k, double size)
		{
			var p = new System.Windows.Shapes.Path();
			double h = size;
			double w = k == ShapeKind.Arrow ? size * 0.7 : size;
			p.Data = SlideRender.ShapeGeometry(k, h, w, false);
			p.Stroke = Theme.B(Theme.Current.Text);
			p.StrokeThickness = 1.1;
			p.Fill = k == ShapeKind.Line ? null :
				Theme.B(Color.FromArgb(40, 183, 71, 42));
			var host = new Grid { Width = size + 2, Height = size + 2 };
			p.HorizontalAlignment = HorizontalAlignment.Center;
			p.VerticalAlignment = VerticalAlignment.Center;
			host.Children.Add(p);
			return host;
		}

		/// <summary>
		/// Builds the Shapes menu items; k is copied per iteration so each item starts drawing its
		/// own shape kind.
		/// </summary>
		object[] ShapeMenu()
		{
			var items = new List<object>();
			for (int i = 0; i < ShapeKinds.Length; i++)
			{
				ShapeKind k = ShapeKinds[i];
				var m = Menus.Item(ShapeNames[i], () => _editor.StartDraw(k));
				m.Icon = ShapeIcon(k, 16);
				items.Add(m);
			}
			return items.ToArray();
		}

		/// <summary>
		/// Builds a menu item for each layout name, each passing its name to pick; n is copied so
		/// each closure keeps its own name.
		/// </summary>
		object[] LayoutMenu(Action<string> pick)
		{
			var items = new List<object>();
			foreach (string name in Layouts.Names)
			{
				string n = name;
				var m = Menus.Item(n, () => pick(n));
				m.Icon = LayoutIcon(n);
				items.Add(m);
			}
			return items.ToArray();
		}

		/// <summary>
		/// Renders a fresh slide of the layout into a 48 by 27 box, using the presentation's design
		/// or the first theme before a presentation exists.
		/// </summary>
		FrameworkElement LayoutIcon(string layout)
		{
			Slide s = Layouts.Create(layout, _pres != null ? _pres.Design : DesignTheme.All[0]);
			Canvas c = SlideRender.BuildSlide(s, _pres != null ? _pres.Design : DesignTheme.All[0], true);
			var vb = new Viewbox { Width = 48, Height = 27, Child = c };
			return new Border { Child = vb, BorderBrush = Theme.B(Theme.Current.Border), BorderThickness = new Thickness(1) };
		}

		static Border Swatch(Color c)
		{
			return new Border { Width = 14, Height = 14, Background = new SolidColorBrush(c),
				BorderBrush = Brushes.Gray, BorderThickness = new Thickness(0.5) };
		}

		/// <summary>
		/// Builds a colour menu in three parts: an optional item that applies null (for "No Fill"
		/// or "No Outline"), fourteen named colours (the first five from the current design, the
		/// rest fixed), and a picker. The picker starts from the first selected element's fill, or
		/// its text colour when it has no fill, or black. A cancelled picker applies nothing.
		/// </summary>
		object[] ColorMenu(string noneLabel, Action<Color?> apply, string title)
		{
			var design = _pres.Design;
			var items = new List<object>();
			if (noneLabel != null)
				items.Add(Menus.Item("\uE711", noneLabel, () => apply(null)));
			// names and colors are parallel arrays and must stay the same length.
			string[] names = { "Accent", "Accent 2", "Title", "Body", "Background", "White",
				"Black", "Red", "Orange", "Yellow", "Green", "Blue", "Purple", "Grey" };
			Color[] colors = { design.Accent, design.Accent2, design.Title, design.Body, design.Background,
				Colors.White, Colors.Black, Theme.C("#C00000"), Theme.C("#F28C28"), Theme.C("#FFC000"),
				Theme.C("#00B050"), Theme.C("#0070C0"), Theme.C("#7030A0"), Theme.C("#7F7F7F") };
			for (int i = 0; i < names.Length; i++)
			{
				Color c = colors[i];
				var m = Menus.Item(names[i], () => apply(c));
				m.Icon = Swatch(c);
				items.Add(m);
			}
			items.Add(new Separator());
			items.Add(Menus.Item("\uE790", "More Colors...", () =>
			{
				Color cur = Colors.Black;
				SlideElement sel = _editor.Selection.Count > 0 ? _editor.Selection[0] : null;
				if (sel != null) cur = sel.Fill ?? sel.TextColor;
				var c = Dialogs.PickColor(this, title, cur);
				if (c != null) apply(c);
			}));
			return items.ToArray();
		}

		// ---------------------------------------------------------------- ribbon
		void BuildRibbon()
		{
			// Home
			var home = Ribbon.AddTab("Home");
			var clip = home.AddGroup("Clipboard");
			clip.AddLarge("\uE77F", "Paste", "Paste (Ctrl+V)", (s, e) => Paste());
			clip.AddSmall("\uE8C6", "Cut", "Cut (Ctrl+X)", (s, e) => Cut());
			clip.AddSmall("\uE8C8", "Copy", "Copy (Ctrl+C)", (s, e) => Copy());
			clip.AddSmall("\uE8C8", "Duplicate", "Duplicate (Ctrl+D)", (s, e) => Duplicate());

			var slides = home.AddGroup("Slides");
			var ns = slides.AddLarge("\uE7F4", "New Slide", "New slide (Ctrl+M) - choose a layout", null);
			// Menus.Attach takes a function that builds the items, here the layout menu wired to
			// NewSlide.
			Menus.Attach(ns, () => LayoutMenu(delegate (string l) { NewSlide(l); }));
			var lay = slides.AddSmall("\uE80A", "Layout", "Change the layout of this slide", null);
			Menus.Attach(lay, () => LayoutMenu(ChangeLayout));
			slides.AddSmall("\uE8C8", "Duplicate Slide", "Duplicate this slide", (s, e) => DuplicateSlide());
			slides.AddSmall("\uE74D", "Delete Slide", "Delete this slide", (s, e) => DeleteSlide());

			var font = home.AddGroup("Font");
			_fontBox = new ComboBox { Width = 150, IsEditable = true,
				Height = 24, VerticalContentAlignment = VerticalAlignment.Center };
			var fams = new List<string>();
			// Lists installed font families sorted without regard to case; the box is editable, so
			// unlisted names can be typed.
			foreach (FontFamily f in Fonts.SystemFontFamilies) fams.Add(f.Source);
			fams.Sort(StringComparer.OrdinalIgnoreCase);
			_fontBox.ItemsSource = fams;
			_fontBox.ToolTip = "Font";
			// A font is applied when the drop-down closes or Return is pressed; Return also sends
			// focus back to the slide page.
			_fontBox.DropDownClosed += (s, e) => ApplyFontFromBox();
			_fontBox.KeyDown += (s, e) => { if (e.Key == Key.Return) { ApplyFontFromBox(); _editor.FocusPage(); } };
			_sizeBox = new ComboBox { Width = 58, IsEditable = true, Height = 24, Margin = new Thickness(4, 0, 0, 0),
				VerticalContentAlignment = VerticalAlignment.Center };
			// Sizes are listed in invariant culture ("10.5"), matching how ApplySizeFromBox parses
			// them.
			foreach (double s in Sizes) _sizeBox.Items.Add(s.ToString(CultureInfo.InvariantCulture));
			_sizeBox.ToolTip = "Font size";
			_sizeBox.DropDownClosed += (s, e) => ApplySizeFromBox();
			_sizeBox.KeyDown += (s, e) => { if (e.Key == Key.Return) { ApplySizeFromBox(); _editor.FocusPage(); } };
			var up = RibbonGroup.IconButton("\uE8E8", "Increase font size (Ctrl+])", (s, e) => StepSize(1));
			var dn = RibbonGroup.IconButton("\uE8E7", "Decrease font size (Ctrl+[)", (s, e) => StepSize(-1));
			font.AddRow(_fontBox, _sizeBox, up, dn);
			_bold = RibbonGroup.IconToggle("\uE8DD", "Bold (Ctrl+B)", (s, e) => ToggleBold());
			_italic = RibbonGroup.IconToggle("\uE8DB", "Italic (Ctrl+I)", (s, e) => ToggleItalic());
			_underline = RibbonGroup.IconToggle("\uE8DC", "Underline (Ctrl+U)", (s, e) => ToggleUnderline());
			var colour = RibbonGroup.IconButton("\uE8D3", "Font colour", null);
			// The font colour menu has no "none" item, but null is still ignored in case it
			// arrives.
			Menus.Attach(colour, () => ColorMenu(null, c => { if (c != null) Format(e => e.TextColor = c.Value); }, "Font Colour"));
			var clear = RibbonGroup.IconButton("\uE894", "Clear formatting", (s, e) => ClearFormatting());
			font.AddRow(_bold, _italic, _underline, colour, clear);

			var para = home.AddGroup("Paragraph");
			_bullets = RibbonGroup.IconToggle("\uE8FD", "Bullets",
				(s, e) => Format(el => { if (el.HasText) el.Bullets = _bullets.IsChecked == true; }));
			_alL = RibbonGroup.IconToggle("\uE8E4", "Align left (Ctrl+L)", (s, e) => SetAlign(TextAlignment.Left));
			_alC = RibbonGroup.IconToggle("\uE8E3", "Center (Ctrl+E)", (s, e) => SetAlign(TextAlignment.Center));
			_alR = RibbonGroup.IconToggle("\uE8E2", "Align right (Ctrl+R)", (s, e) => SetAlign(TextAlignment.Right));
			para.AddRow(_bullets, _alL, _alC, _alR);
			_vT = RibbonGroup.IconToggle("\uE70E", "Align text to top", (s, e) => SetVAlign(VAlign.Top));
			// Each vertical-align toggle's glyph content is replaced with a drawn icon: a bar at
			// the top, middle or bottom beside a box.
			_vT.Content = PathIcon("M1,1.5 H15 M5,4.5 H11 V14.5 H5 Z", false);
			_vM = RibbonGroup.IconToggle("\uE70E", "Align text to middle", (s, e) => SetVAlign(VAlign.Middle));
			_vM.Content = PathIcon("M1,8 H4 M12,8 H15 M5,2.5 H11 V13.5 H5 Z", false);
			_vB = RibbonGroup.IconToggle("\uE70E", "Align text to bottom", (s, e) => SetVAlign(VAlign.Bottom));
			_vB.Content = PathIcon("M1,14.5 H15 M5,1.5 H11 V11.5 H5 Z", false);
			para.AddRow(_vT, _vM, _vB);

			var draw = home.AddGroup("Drawing");
			var shapes = draw.AddLarge("\uE7B8", "Shapes", "Insert a shape, then drag on the slide", null);
			Menus.Attach(shapes, ShapeMenu);
			var align = draw.AddLarge("\uE81E", "Arrange", "Order and align objects", null);
			Menus.Attach(align, ArrangeMenu);
			var fill = draw.AddSmall("\uE790", "Shape Fill", "Fill colour of the selected objects", null);
			Menus.Attach(fill, () => ColorMenu("No Fill", c =>
				Format(e => { if (e.Kind != ElementKind.Picture) e.Fill = c; }), "Shape Fill"));
			var outline = draw.AddSmall("\uEDFB", "Shape Outline", "Outline colour and weight", null);
			Menus.Attach(outline, OutlineMenu);
			draw.AddSmall("\uE8B3", "Select All", "Select all objects (Ctrl+A)", (s, e) => _editor.SelectAll());

			// Insert
			var insert = Ribbon.AddTab("Insert");
			var slides2 = insert.AddGroup("Slides");
			var ns2 = slides2.AddLarge("\uE7F4", "New Slide", "New slide", null);
			Menus.Attach(ns2, () => LayoutMenu(delegate (string l) { NewSlide(l); }));
			var images = insert.AddGroup("Images");
			images.AddLarge("\uEB9F", "Picture", "Insert a picture from a file", (s, e) => InsertPicture());
			var illus = insert.AddGroup("Illustrations");
			var shapes2 = illus.AddLarge("\uE7B8", "Shapes", "Insert a shape", null);
			Menus.Attach(shapes2, ShapeMenu);
			var quick = new StackPanel { Orientation = Orientation.Horizontal };
			var more = new StackPanel { Orientation = Orientation.Horizontal };
			// The first four shapes go in the top quick row and the rest in a second row, both in
			// one extra column of the group.
			for (int i = 0; i < ShapeKinds.Length; i++)
			{
				ShapeKind k = ShapeKinds[i];
				var b = new Button { Width = 28, Height = 26, Padding = new Thickness(0),
					ToolTip = ShapeNames[i], Content = ShapeIcon(k, 15) };
				b.Click += (s, e) => _editor.StartDraw(k);
				(i < 4 ? quick : more).Children.Add(b);
			}
			illus.NewColumn();
			illus.AddToColumn(quick);
			illus.AddToColumn(more);
			var text = insert.AddGroup("Text");
			// StartDraw with no shape kind and true puts the editor in text-box drawing mode.
			text.AddLarge("\uE8D2", "Text Box", "Draw a text box", (s, e) => _editor.StartDraw(null, true));

			// Design
			var design = Ribbon.AddTab("Design");
			var themes = design.AddGroup("Themes");
			var gallery = new StackPanel { Orientation = Orientation.Horizontal };
			// Each theme gets a tile whose outer frame border is later coloured by
			// UpdateThemeTiles to mark the active theme; th is copied for the click closure.
			foreach (DesignTheme t in DesignTheme.All)
			{
				DesignTheme th = t;
				var tile = new Button { Padding = new Thickness(3, 2, 3, 0), ToolTip = t.Name + " theme" };
				var panel = new StackPanel();
				var frame = new Border { Width = 74, Height = 46, BorderThickness = new Thickness(2),
					BorderBrush = Brushes.Transparent,
					Child = new Border { BorderThickness = new Thickness(1), BorderBrush = Theme.B("#CFCFCF"),
						Child = ThemePreview(t, 68, 40) } };
				_themeTiles.Add(frame);
				panel.Children.Add(frame);
				var nm = Theme.Text(t.Name, 11);
				nm.HorizontalAlignment = HorizontalAlignment.Center;
				nm.Margin = new Thickness(0, 2, 0, 0);
				panel.Children.Add(nm);
				tile.Content = panel;
				tile.Click += (s, e) => ApplyTheme(th);
				gallery.Children.Add(tile);
			}
			themes.AddToColumn(gallery);
			var custom = design.AddGroup("Customize");
			var bg = custom.AddLarge("\uE790", "Format Background", "Background colour", null);
			Menus.Attach(bg, () => new object[] {
				Menus.Item("\uE790", "Background Colour (this slide)...", () => FormatBackground(false)),
				Menus.Item("\uE790", "Background Colour (all slides)...", () => FormatBackground(true)),
				new Separator(),
				Menus.Item("\uE7A7", "Reset Background to Theme", () => ResetBackground())
			});

			// Transitions
			var tr = Ribbon.AddTab("Transitions");
			var to = tr.AddGroup("Transition to This Slide");
			// These three buttons must be added in TransitionKind order; see _transButtons.
			_transButtons.Add(to.AddLarge("\uE711", "None", "No transition", (s, e) => SetTransition(TransitionKind.None, false)));
			_transButtons.Add(to.AddLarge("\uE706", "Fade", "Fade in smoothly", (s, e) => SetTransition(TransitionKind.Fade, false)));
			_transButtons.Add(to.AddLarge("\uE72A", "Push", "Push the previous slide off", (s, e) => SetTransition(TransitionKind.Push, false)));
			var tin = tr.AddGroup("Timing");
			tin.AddLarge("\uE768", "Preview", "Preview this slide's transition", (s, e) => PreviewTransition());
			tin.AddLarge("\uE8B3", "Apply To All", "Use this slide's transition on every slide",
				(s, e) => SetTransition(_pres.Slides[_cur].Transition, true));

			// Slide Show
			var show = Ribbon.AddTab("Slide Show");
			var start = show.AddGroup("Start Slide Show");
			start.AddLarge("\uE768", "From Beginning", "Start from the first slide (F5)", (s, e) => StartShow(0));
			start.AddLarge("\uE7F4", "From Current Slide", "Start from this slide (Shift+F5)", (s, e) => StartShow(_cur));

			// View
			var view = Ribbon.AddTab("View");
			var zoom = view.AddGroup("Zoom");
			zoom.AddLarge("\uE71E", "Fit to Window", "Fit the slide to the window", (s, e) => _editor.FitToWindow());
			zoom.AddLarge("\uE71E", "100%", "Zoom to 100%", (s, e) => _editor.SetZoom(1));
			zoom.AddSmall("\uE8A3", "Zoom In", "Zoom in (Ctrl+wheel)", (s, e) => ZoomStep(1));
			zoom.AddSmall("\uE71F", "Zoom Out", "Zoom out (Ctrl+wheel)", (s, e) => ZoomStep(-1));
			var show2 = view.AddGroup("Show");
			show2.AddLarge("\uE70B", "Notes", "Show or hide speaker notes", (s, e) => SetNotesVisible(!_notesVisible));

			// Make ribbon controls pass keys to the editor (no stuck button focus).
			foreach (RibbonTab tab in new RibbonTab[] { home, insert, design, tr, show, view })
				NoFocus(tab.Content);
		}

		/// <summary>
		/// Recursively walks the logical tree, making every ButtonBase, toggle buttons included,
		/// non-focusable. It does not descend into combo boxes, which keep their focus behaviour so
		/// they can be typed into.
		/// </summary>
		static void NoFocus(DependencyObject d)
		{
			if (d is ButtonBase) ((ButtonBase)d).Focusable = false;
			foreach (object o in LogicalTreeHelper.GetChildren(d))
			{
				var child = o as DependencyObject;
				if (child != null && !(child is ComboBox)) NoFocus(child);
			}
		}

		/// <summary>
		/// Builds a miniature of a theme from its Title Slide layout: a large "Aa" in the first
		/// element, an empty second element, and an accent bar drawn at fixed slide coordinates,
		/// all stretched to w by h.
		/// </summary>
		FrameworkElement ThemePreview(DesignTheme t, double w, double h)
		{
			Slide s = Layouts.Create("Title Slide", t);
			s.Elements[0].Text = "Aa";
			s.Elements[0].Size = 120;
			s.Elements[0].Y = 120;
			s.Elements[0].H = 200;
			s.Elements[1].Text = "";
			Canvas c = SlideRender.BuildSlide(s, t);
			var bar = new Rectangle { Width = 300, Height = 22, Fill = new SolidColorBrush(t.Accent) };
			Canvas.SetLeft(bar, 330);
			Canvas.SetTop(bar, 350);
			c.Children.Add(bar);
			return new Viewbox { Width = w, Height = h, Child = c, Stretch = Stretch.Fill };
		}

		/// <summary>
		/// The editor's Arrange codes 0 to 3 and Align codes 0 to 5 follow the order of the labels
		/// here.
		/// </summary>
		object[] ArrangeMenu()
		{
			return new object[] {
				Menus.Item("\uE74A", "Bring to Front", () => _editor.Arrange(0)),
				Menus.Item("\uE74B", "Send to Back", () => _editor.Arrange(1)),
				Menus.Item("\uE70E", "Bring Forward", () => _editor.Arrange(2)),
				Menus.Item("\uE70D", "Send Backward", () => _editor.Arrange(3)),
				new Separator(),
				Menus.Item("\uE8E4", "Align Left", () => _editor.Align(0)),
				Menus.Item("\uE8E3", "Align Center", () => _editor.Align(1)),
				Menus.Item("\uE8E2", "Align Right", () => _editor.Align(2)),
				Menus.Item("Align Top", () => _editor.Align(3)),
				Menus.Item("Align Middle", () => _editor.Align(4)),
				Menus.Item("Align Bottom", () => _editor.Align(5)) };
		}

		/// <summary>
		/// Puts a Weight submenu and a separator before the outline colour items. Picking a colour
		/// also gives a width of 1 to elements whose width is zero or less, so the outline shows.
		/// Picking a weight on an element with no line also gives it the design's outline colour.
		/// </summary>
		object[] OutlineMenu()
		{
			var items = new List<object>(ColorMenu("No Outline", c =>
				Format(e => { e.Line = c; if (c != null && e.LineWidth <= 0) e.LineWidth = 1; }), "Shape Outline"));
			var weight = Menus.Item("\uE76F", "Weight");
			foreach (double w in new double[] { 0.75, 1, 1.5, 2.25, 3, 4.5, 6 })
			{
				double ww = w;
				weight.Items.Add(Menus.Item(w.ToString(CultureInfo.InvariantCulture) + " pt", () => Format(e =>
				{
					e.LineWidth = ww;
					if (e.Line == null) e.Line = _pres.Design.ShapeOutline;
				})));
			}
			items.Insert(0, new Separator());
			items.Insert(0, weight);
			return items.ToArray();
		}

		// ---------------------------------------------------------------- backstage
		void BuildBackstage()
		{
			BackstageItems.Add(new BackstageItem("\uE8A5", "New", () =>
			{
				if (ConfirmDiscard(Save)) NewPresentation(_pres.Design);
			}));
			BackstageItems.Add(new BackstageItem("\uE8E5", "Open", () => OpenDialog()));
			BackstageItems.Add(new BackstageItem("\uE74E", "Save", () => Save()));
			BackstageItems.Add(new BackstageItem("\uE792", "Save As", () => SaveAs()));
			BackstageItems.Add(new BackstageItem("\uE91B", "Export Slides as PNG", () => ExportPngs()));
			BackstageItems.Add(new BackstageItem("\uEDE1", "Export to PowerPoint", () => ExportPptx()));
			BackstageItems.Add(new BackstageItem("\uE749", "Print / PDF", () => Print()));
			BackstageItems.Add(new BackstageItem("\uE711", "Close", () => Close()));

			BackstageHome = BuildBackstageHome;
		}

		/// <summary>
		/// Builds the backstage start page: a clickable preview tile for each theme (the first
		/// labelled "Blank Presentation"), followed by the recent files panel.
		/// </summary>
		UIElement BuildBackstageHome()
		{
			var panel = new StackPanel();
			var hdr = Theme.Text("New", 16);
			hdr.FontWeight = FontWeights.SemiBold;
			hdr.Margin = new Thickness(0, 0, 0, 10);
			panel.Children.Add(hdr);
			var grid = new WrapPanel();
			foreach (DesignTheme t in DesignTheme.All)
			{
				DesignTheme th = t;
				var tile = new Button { Padding = new Thickness(6), Margin = new Thickness(0, 0, 12, 12) };
				var p = new StackPanel();
				Slide s = Layouts.Create("Title Slide", t);
				s.Elements[0].Text = (t == DesignTheme.All[0]) ? "Blank Presentation" : t.Name;
				s.Elements[1].Text = "Dratazo Present";
				var border = new Border { BorderBrush = Theme.B(Theme.Current.Border), BorderThickness = new Thickness(1) };
				border.Child = new Viewbox { Width = 192, Height = 108, Child = SlideRender.BuildSlide(s, t) };
				p.Children.Add(border);
				var label = Theme.Text(t == DesignTheme.All[0] ? "Blank Presentation" : t.Name, 12.5);
				label.Margin = new Thickness(0, 6, 0, 0);
				p.Children.Add(label);
				tile.Content = p;
				tile.Click += (s2, e) =>
				{
					// The backstage closes before the save prompt, so the dialog appears over the
					// editor.
					HideBackstage();
					if (ConfirmDiscard(Save)) NewPresentation(th);
				};
				grid.Children.Add(tile);
			}
			panel.Children.Add(grid);
			// Opening a recent file also goes through the save-or-discard prompt; Load reports its
			// own errors.
			panel.Children.Add(Recent.Panel(AppKey, path =>
			{
				HideBackstage();
				if (ConfirmDiscard(Save)) Load(path);
			}));
			return panel;
		}

		// ---------------------------------------------------------------- shortcuts
		void BuildShortcuts()
		{
			Shortcut(Key.N, ModifierKeys.Control, () => { if (ConfirmDiscard(Save)) NewPresentation(_pres.Design); });
			Shortcut(Key.O, ModifierKeys.Control, () => OpenDialog());
			Shortcut(Key.S, ModifierKeys.Control, () => Save());
			Shortcut(Key.S, ModifierKeys.Control | ModifierKeys.Shift, () => SaveAs());
			Shortcut(Key.F12, ModifierKeys.None, () => SaveAs());
			Shortcut(Key.P, ModifierKeys.Control, () => Print());
			Shortcut(Key.Z, ModifierKeys.Control, () => Undo());
			Shortcut(Key.Y, ModifierKeys.Control, () => Redo());
			Shortcut(Key.C, ModifierKeys.Control, () => { if (!InTextBox()) Copy(); });
			Shortcut(Key.X, ModifierKeys.Control, () => { if (!InTextBox()) Cut(); });
			Shortcut(Key.V, ModifierKeys.Control, () => { if (!InTextBox()) Paste(); });
			Shortcut(Key.D, ModifierKeys.Control, () => { if (!InTextBox()) { if (_thumbScroll.IsKeyboardFocusWithin) DuplicateSlide(); else Duplicate(); } });
			Shortcut(Key.A, ModifierKeys.Control, () => { if (!InTextBox()) _editor.SelectAll(); });
			Shortcut(Key.M, ModifierKeys.Control, () => NewSlide("Title and Content"));
			Shortcut(Key.F5, ModifierKeys.None, () => StartShow(0));
			Shortcut(Key.F5, ModifierKeys.Shift, () => StartShow(_cur));
			Shortcut(Key.B, ModifierKeys.Control, () => ToggleBold());
			Shortcut(Key.I, ModifierKeys.Control, () => ToggleItalic());
			Shortcut(Key.U, ModifierKeys.Control, () => ToggleUnderline());
			Shortcut(Key.L, ModifierKeys.Control, () => SetAlign(TextAlignment.Left));
			Shortcut(Key.E, ModifierKeys.Control, () => SetAlign(TextAlignment.Center));
			Shortcut(Key.R, ModifierKeys.Control, () => SetAlign(TextAlignment.Right));
			Shortcut(Key.Oem6, ModifierKeys.Control, () => StepSize(1));   // ]
			Shortcut(Key.Oem4, ModifierKeys.Control, () => StepSize(-1));  // [
			// Ctrl+Shift+period and Ctrl+Shift+comma step font sizes, as Ctrl+] and Ctrl+[ do.
			Shortcut(Key.OemPeriod, ModifierKeys.Control | ModifierKeys.Shift, () => StepSize(1));
			Shortcut(Key.OemComma, ModifierKeys.Control | ModifierKeys.Shift, () => StepSize(-1));
		}

		/// <summary>
		/// True when keyboard focus is in any TextBox, including the notes box.
		/// </summary>
		bool InTextBox()
		{
			return Keyboard.FocusedElement is TextBox;
		}

		/// <summary>
		/// Treats a root grid with more than one child as a sign that the backstage is open over
		/// the window.
		/// </summary>
		bool BackstageOpen
		{
			get
			{
				var g = Content as Grid;
				return g != null && g.Children.Count > 1;
			}
		}

		/// <summary>
		/// Runs on the preview pass, so it sees keys before child controls do. Text entry, combo
		/// boxes, menu items and any Alt combination are left alone. The rest are tried in order:
		/// filmstrip keys, Escape and Tab, keys for the selected objects, and finally slide
		/// navigation.
		/// </summary>
		void OnPreviewKey(object sender, KeyEventArgs e)
		{
			if (e.Handled || BackstageOpen || _pres == null) return;
			object focus = Keyboard.FocusedElement;
			if (focus is TextBox || focus is ComboBox || focus is ComboBoxItem || focus is System.Windows.Controls.MenuItem)
				return;
			// Keys pressed with Alt or F10 arrive as Key.System, with the real key in SystemKey.
			Key key = e.Key == Key.System ? e.SystemKey : e.Key;
			bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
			bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
			if ((Keyboard.Modifiers & ModifierKeys.Alt) != 0) return;

			// keyboard reordering/selection of slides in the filmstrip
			if (_thumbScroll.IsKeyboardFocusWithin)
			{
				switch (key)
				{
					case Key.Up: case Key.Left: case Key.PageUp:
						// Ctrl moves the current slide one place; MoveSlide clamps the target at
						// either end. Without Ctrl, the key selects the neighbouring slide if
						// there is one.
						if (ctrl) MoveSlide(_cur, _cur - 1); else if (_cur > 0) SelectSlide(_cur - 1);
						e.Handled = true;
						break;
					case Key.Down: case Key.Right: case Key.PageDown:
						if (ctrl) MoveSlide(_cur, _cur + 1); else if (_cur < _pres.Slides.Count - 1) SelectSlide(_cur + 1);
						e.Handled = true;
						break;
					case Key.Home: SelectSlide(0); e.Handled = true; break;
					case Key.End: SelectSlide(_pres.Slides.Count - 1); e.Handled = true; break;
					case Key.Delete: case Key.Back: DeleteSlide(); e.Handled = true; break;
					case Key.Return: NewSlide("Title and Content"); e.Handled = true; break;
				}
				// While the filmstrip has focus, keys not matched above are not handled here at
				// all.
				return;
			}

			if (key == Key.Escape)
			{
				// Escape first leaves draw mode, then clears the selection; with neither in effect
				// it falls through and nothing below handles it.
				if (_editor.IsDrawing) { _editor.CancelDrawMode(); e.Handled = true; return; }
				if (_editor.Selection.Count > 0) { _editor.ClearSelection(); e.Handled = true; return; }
			}
			else if (key == Key.Tab && !ctrl)
			{
				_editor.SelectNext(shift);
				e.Handled = true;
				return;
			}

			if (_editor.Selection.Count > 0)
			{
				// Arrow keys nudge the selection by 6 units, or by 1 with Ctrl held for fine
				// positioning.
				double step = ctrl ? 1 : 6;
				switch (key)
				{
					case Key.Delete: case Key.Back:
						_editor.DeleteSelection();
						e.Handled = true;
						return;
					case Key.Left: _editor.Nudge(-step, 0); e.Handled = true; return;
					case Key.Right: _editor.Nudge(step, 0); e.Handled = true; return;
					case Key.Up: _editor.Nudge(0, -step); e.Handled = true; return;
					case Key.Down: _editor.Nudge(0, step); e.Handled = true; return;
					// Return or F2 opens text editing only for a single selected element that
					// holds text; the method returns either way.
					case Key.Return: case Key.F2:
						if (_editor.Selection.Count == 1 && _editor.Selection[0].HasText)
						{
							_editor.BeginTextEdit(_editor.Selection[0], null);
							e.Handled = true;
						}
						return;
				}
			}

			// With nothing selected, arrows and the page keys step through slides, stopping at the
			// first and last.
			switch (key)
			{
				case Key.PageUp:
				case Key.Left:
				case Key.Up:
					if (_cur > 0) SelectSlide(_cur - 1);
					e.Handled = true;
					break;
				case Key.PageDown:
				case Key.Right:
				case Key.Down:
					if (_cur < _pres.Slides.Count - 1) SelectSlide(_cur + 1);
					e.Handled = true;
					break;
				case Key.Home:
					SelectSlide(0);
					e.Handled = true;
					break;
				case Key.End:
					SelectSlide(_pres.Slides.Count - 1);
					e.Handled = true;
					break;
			}
		}

		/// <summary>
		/// Receives typed characters. When exactly one text element is selected and not already
		/// being edited, the first character opens text editing with that character as the initial
		/// text. Control characters are ignored, and so is typing in text boxes, combo boxes or the
		/// filmstrip.
		/// </summary>
		void OnPreviewText(object sender, TextCompositionEventArgs e)
		{
			if (BackstageOpen) return;
			if (Keyboard.FocusedElement is TextBox || Keyboard.FocusedElement is ComboBox) return;
			if (_thumbScroll.IsKeyboardFocusWithin) return;
			if (string.IsNullOrEmpty(e.Text) || char.IsControl(e.Text[0])) return;
			// Typing with one object selected edits its text; the first keystroke arrives here.
			if (_editor.Selection.Count == 1 && _editor.Selection[0].HasText && !_editor.IsEditingText)
			{
				_editor.BeginTextEdit(_editor.Selection[0], null, e.Text);
				e.Handled = true;
			}
		}

		// ---------------------------------------------------------------- slides
		void NewPresentation(DesignTheme t)
		{
			_editor.CommitTextEdit();
			_pres = Presentation.CreateNew(t);
			_cur = 0;
			_path = null;
			_undo.Clear(); _redo.Clear();
			DocumentName = "Presentation" + (_untitled++);
			Dirty = false;
			RefreshAll();
		}

		/// <summary>
		/// Refuses .pptx files with a message. ShowFile.Load runs before any field changes, so a
		/// failing load keeps the current presentation intact and shows the error instead. A
		/// successful load resets the undo history, marks the document clean and records the path
		/// in the recent list.
		/// </summary>
		bool Load(string path)
		{
			try
			{
				if (Path.GetExtension(path).Equals(".pptx", StringComparison.OrdinalIgnoreCase))
				{
					System.Windows.MessageBox.Show(this, "Opening PowerPoint files is not supported yet. " +
						"You can export to .pptx from File > Export to PowerPoint.", AppName);
					return false;
				}
				Presentation p = ShowFile.Load(path);
				_editor.CommitTextEdit();
				_pres = p;
				_cur = 0;
				_path = path;
				_undo.Clear(); _redo.Clear();
				DocumentName = Path.GetFileNameWithoutExtension(path);
				Dirty = false;
				Recent.Add(AppKey, path);
				RefreshAll();
				return true;
			}
			catch (Exception ex)
			{
				System.Windows.MessageBox.Show(this, "Could not open " + Path.GetFileName(path) + ":\n\n" + ex.Message,
					AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
				return false;
			}
		}

		/// <summary>
		/// Asks about unsaved changes before the file dialog; a cancelled dialog keeps the current
		/// presentation.
		/// </summary>
		void OpenDialog()
		{
			if (!ConfirmDiscard(Save)) return;
			string path = Dialogs.OpenFile("Dratazo Presentation (*.cwshow)|*.cwshow|All files (*.*)|*.*");
			if (path != null) Load(path);
		}

		/// <summary>
		/// Pushes both pending canvas text and notes-box text into the presentation; called before
		/// saves, exports, undo and slide changes.
		/// </summary>
		void CommitAll()
		{
			_editor.CommitTextEdit();
			CommitNotes();
		}

		/// <summary>
		/// A document without a path goes through Save As; returns whether the file was written.
		/// </summary>
		bool Save()
		{
			if (_path == null) return SaveAs();
			return WriteTo(_path);
		}

		/// <summary>
		/// Choosing .pptx exports instead and leaves _path, the document name and the dirty flag
		/// untouched. A name with no extension gets ".cwshow"; any other extension is written as
		/// given.
		/// </summary>
		bool SaveAs()
		{
			CommitAll();
			string path = Dialogs.SaveFile(
				"Dratazo Presentation (*.cwshow)|*.cwshow|PowerPoint Presentation (*.pptx)|*.pptx", DocumentName);
			if (path == null) return false;
			if (Path.GetExtension(path).Equals(".pptx", StringComparison.OrdinalIgnoreCase))
				return WritePptx(path);
			if (Path.GetExtension(path).Length == 0) path += ".cwshow";
			return WriteTo(path);
		}

		/// <summary>
		/// On failure, the path, name and dirty flag keep their old values; on success they follow
		/// the new file, and the file is added to recent.
		/// </summary>
		bool WriteTo(string p)
		{
			CommitAll();
			try
			{
				ShowFile.Save(_pres, p);
			}
			catch (Exception ex)
			{
				System.Windows.MessageBox.Show(this, "Could not save:\n\n" + ex.Message, AppName,
					MessageBoxButton.OK, MessageBoxImage.Warning);
				return false;
			}
			_path = p;
			DocumentName = Path.GetFileNameWithoutExtension(p);
			Dirty = false;
			Recent.Add(AppKey, p);
			return true;
		}

		/// <summary>
		/// Writes a .pptx copy and shows a summary that notes speaker notes are not included.
		/// </summary>
		bool WritePptx(string p)
		{
			try
			{
				Exporter.ExportPptx(_pres, p);
				Dialogs.Info(this, AppName, "Exported " + _pres.Slides.Count + " slide(s) to " + Path.GetFileName(p) +
					".\n\nText, shapes, pictures, backgrounds and transitions are included. " +
					"Speaker notes are kept only in the .cwshow file.");
				return true;
			}
			catch (Exception ex)
			{
				System.Windows.MessageBox.Show(this, "Could not export:\n\n" + ex.Message, AppName,
					MessageBoxButton.OK, MessageBoxImage.Warning);
				return false;
			}
		}

		void ExportPptx()
		{
			CommitAll();
			string p = Dialogs.SaveFile("PowerPoint Presentation (*.pptx)|*.pptx", DocumentName + ".pptx");
			if (p != null) WritePptx(p);
		}

		/// <summary>
		/// Takes the chosen file name's folder plus the name without its extension as the base path
		/// for 1920 by 1080 images. For example, "Deck.png" in some folder gives the base "Deck" in
		/// that folder. Explorer can then be opened at that base path. The wait cursor is reset on
		/// both success and error.
		/// </summary>
		void ExportPngs()
		{
			CommitAll();
			string p = Dialogs.SaveFile("PNG images (*.png)|*.png", DocumentName);
			if (p == null) return;
			string dir = Path.GetDirectoryName(p);
			string baseName = Path.GetFileNameWithoutExtension(p);
			try
			{
				Cursor = Cursors.Wait;
				int n = Exporter.ExportPngs(_pres, Path.Combine(dir, baseName), 1920, 1080);
				Cursor = null;
				if (System.Windows.MessageBox.Show(this, "Saved " + n + " slide image(s) (1920 x 1080) to:\n" +
						Path.Combine(dir, baseName) + "\n\nOpen the folder?", AppName,
					MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
					Process.Start("explorer.exe", "\"" + Path.Combine(dir, baseName) + "\"");
			}
			catch (Exception ex)
			{
				Cursor = null;
				System.Windows.MessageBox.Show(this, "Could not export:\n\n" + ex.Message, AppName,
					MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		}

		/// <summary>
		/// Commits pending edits and hands the presentation to the exporter's print routine; errors
		/// are reported in a message box.
		/// </summary>
		void Print()
		{
			CommitAll();
			try
			{
				Exporter.Print(this, _pres, DocumentName);
			}
			catch (Exception ex)
			{
				System.Windows.MessageBox.Show(this, "Could not print:\n\n" + ex.Message, AppName,
					MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		}

		/// <summary>
		/// Cancels closing when the save-or-discard prompt returns false.
		/// </summary>
		void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			CommitAll();
			if (!ConfirmDiscard(Save)) e.Cancel = true;
		}

		// ---------------------------------------------------------------- undo
		void PushUndo()
		{
			_undo.Add(new Snap(_pres.Clone(), _cur));
			if (_undo.Count > 200) _undo.RemoveAt(0);
			_redo.Clear();
			Dirty = true;
		}

		/// <summary>
		/// Ignored while a TextBox has focus, leaving Ctrl+Z to the text box. CommitAll runs first,
		/// so uncommitted text or notes become their own undo step before the stacks are read. The
		/// current state then goes onto redo and the top undo snapshot is restored.
		/// </summary>
		void Undo()
		{
			if (InTextBox()) return;
			CommitAll();
			if (_undo.Count == 0) return;
			_redo.Add(new Snap(_pres.Clone(), _cur));
			Snap s = _undo[_undo.Count - 1];
			_undo.RemoveAt(_undo.Count - 1);
			Restore(s);
		}

		/// <summary>
		/// Mirror of Undo: the current state goes onto the undo stack and the top redo snapshot is
		/// restored.
		/// </summary>
		void Redo()
		{
			if (InTextBox()) return;
			CommitAll();
			if (_redo.Count == 0) return;
			_undo.Add(new Snap(_pres.Clone(), _cur));
			Snap s = _redo[_redo.Count - 1];
			_redo.RemoveAt(_redo.Count - 1);
			Restore(s);
		}

		/// <summary>
		/// The snapshot's presentation becomes the live one directly. The index is clamped because
		/// the restored slide count may differ. Dirty is set unconditionally.
		/// </summary>
		void Restore(Snap s)
		{
			_pres = s.P;
			_cur = Math.Max(0, Math.Min(s.Index, _pres.Slides.Count - 1));
			Dirty = true;
			RefreshAll();
		}

		// ---------------------------------------------------------------- refresh
		void RefreshAll()
		{
			RebuildThumbs();
			_editor.SetSlide(_pres.Slides[_cur], _pres.Design);
			LoadNotes();
			UpdateStatus();
			UpdateThemeTiles();
			UpdateTransitionButtons();
			UpdateRibbonState();
		}

		/// <summary>
		/// Clamps i into range. It commits first so text and notes land on the slide being left
		/// before _cur changes, then loads the new slide into the editor and notes and scrolls its
		/// thumbnail into view.
		/// </summary>
		void SelectSlide(int i)
		{
			if (_pres == null) return;
			i = Math.Max(0, Math.Min(i, _pres.Slides.Count - 1));
			CommitAll();
			_cur = i;
			_editor.SetSlide(_pres.Slides[_cur], _pres.Design);
			LoadNotes();
			UpdateThumbHighlight();
			UpdateStatus();
			UpdateTransitionButtons();
			if (i < _thumbs.Children.Count) ((FrameworkElement)_thumbs.Children[i]).BringIntoView();
		}

		/// <summary>
		/// Slides store notes with "\n" line breaks while the box uses "\r\n"; "a\nb" shows as
		/// "a\r\nb", and CommitNotes converts it back.
		/// </summary>
		void LoadNotes()
		{
			_loadingNotes = true;
			_notes.Text = _pres.Slides[_cur].Notes.Replace("\n", "\r\n");
			_loadingNotes = false;
			UpdateNotesHint();
		}

		/// <summary>
		/// Does nothing while notes are being loaded or when the text matches the slide's notes, so
		/// focus changes alone never add undo steps.
		/// </summary>
		void CommitNotes()
		{
			if (_loadingNotes || _pres == null || _cur >= _pres.Slides.Count) return;
			string t = _notes.Text.Replace("\r\n", "\n");
			Slide s = _pres.Slides[_cur];
			if (s.Notes == t) return;
			PushUndo();
			s.Notes = t;
			Dirty = true;
		}

		// ---------------------------------------------------------------- slide ops
		void NewSlide(string layout)
		{
			CommitAll();
			PushUndo();
			Slide s = Layouts.Create(layout, _pres.Design);
			s.Background = _pres.Slides.Count > 0 ? _pres.Slides[_cur].Background : s.Background;
			if (_pres.Slides.Count > 0) s.Transition = _pres.Slides[_cur].Transition;
			_pres.Slides.Insert(_cur + 1, s);
			_cur++;
			// Thumbnails are rebuilt before SelectSlide because SelectSlide scrolls the thumb at
			// the new index into view. The notes box is loaded from the slide now at _cur first,
			// so SelectSlide's commit doesn't write the previous slide's notes onto it.
			RebuildThumbs();
			LoadNotes();
			SelectSlide(_cur);
		}

		/// <summary>
		/// Inserts a clone of the current slide right after it and selects the clone.
		/// </summary>
		void DuplicateSlide()
		{
			CommitAll();
			PushUndo();
			_pres.Slides.Insert(_cur + 1, _pres.Slides[_cur].Clone());
			_cur++;
			RebuildThumbs();
			SelectSlide(_cur);
		}

		/// <summary>
		/// Deleting removes the current slide and moves to the slide that takes its place, or to
		/// the new last slide when the last one was removed.
		/// </summary>
		void DeleteSlide()
		{
			CommitAll();
			if (_pres.Slides.Count <= 1)
			{
				// A presentation always keeps one slide; reset it instead.
				PushUndo();
				_pres.Slides[0] = Layouts.Create("Title Slide", _pres.Design);
				RefreshAll();
				return;
			}
			PushUndo();
			_pres.Slides.RemoveAt(_cur);
			if (_cur >= _pres.Slides.Count) _cur = _pres.Slides.Count - 1;
			RebuildThumbs();
			LoadNotes();
			SelectSlide(_cur);
		}

		/// <summary>
		/// Clamps the destination, and moving a slide onto itself does nothing. The selection
		/// follows the moved slide. With four slides, moving index 3 to 5 clamps to 3 and returns
		/// without an undo step.
		/// </summary>
		void MoveSlide(int from, int to)
		{
			if (from < 0 || from >= _pres.Slides.Count) return;
			to = Math.Max(0, Math.Min(to, _pres.Slides.Count - 1));
			if (from == to) return;
			CommitAll();
			PushUndo();
			Slide s = _pres.Slides[from];
			_pres.Slides.RemoveAt(from);
			_pres.Slides.Insert(to, s);
			_cur = to;
			RebuildThumbs();
			LoadNotes();
			SelectSlide(_cur);
		}

		/// <summary>
		/// Rearranges the current slide's elements for the new layout, then reloads the editor and
		/// redraws that slide's thumbnail.
		/// </summary>
		void ChangeLayout(string layout)
		{
			CommitAll();
			PushUndo();
			Layouts.ChangeLayout(_pres.Slides[_cur], layout, _pres.Design);
			_editor.SetSlide(_pres.Slides[_cur], _pres.Design);
			RefreshThumb(_cur);
		}

		// ---------------------------------------------------------------- thumbnails
		void RebuildThumbs()
		{
			_thumbs.Children.Clear();
			for (int i = 0; i < _pres.Slides.Count; i++) _thumbs.Children.Add(MakeThumb(i));
		}

		/// <summary>
		/// Replaces one thumbnail in place; an index out of range for either list falls back to a
		/// full rebuild.
		/// </summary>
		void RefreshThumb(int i)
		{
			if (i < 0 || i >= _thumbs.Children.Count || i >= _pres.Slides.Count)
			{ RebuildThumbs(); return; }
			_thumbs.Children.RemoveAt(i);
			_thumbs.Children.Insert(i, MakeThumb(i));
		}

		/// <summary>
		/// Depends on MakeThumb's structure: grid child 0 is the StackPanel whose first child is
		/// the number, and child 1 is the frame border.
		/// </summary>
		void UpdateThumbHighlight()
		{
			for (int i = 0; i < _thumbs.Children.Count; i++)
			{
				var g = _thumbs.Children[i] as Grid;
				if (g == null) continue;
				var frame = (Border)g.Children[1];
				frame.BorderBrush = i == _cur ? Theme.B(Theme.Current.Accent) : Brushes.Transparent;
				var num = (TextBlock)((StackPanel)g.Children[0]).Children[0];
				num.Foreground = i == _cur ? Theme.B(Theme.Current.Accent) : Theme.B(Theme.Current.SubText);
				num.FontWeight = i == _cur ? FontWeights.SemiBold : FontWeights.Normal;
			}
		}

		/// <summary>
		/// Builds one filmstrip entry: a number column (with a small icon when the slide has a
		/// transition) and a framed, scaled rendering of the slide. Handlers read the index from
		/// Tag rather than from index.
		/// </summary>
		FrameworkElement MakeThumb(int index)
		{
			var p = Theme.Current;
			Slide s = _pres.Slides[index];
			var grid = new Grid { Margin = new Thickness(0, 5, 10, 5), Background = Brushes.Transparent, Tag = index,
				AllowDrop = true };
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
			grid.ColumnDefinitions.Add(new ColumnDefinition());

			var left = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 2, 6, 0) };
			var num = Theme.Text((index + 1).ToString(), 12, Theme.B(index == _cur ? p.Accent : p.SubText));
			num.HorizontalAlignment = HorizontalAlignment.Right;
			if (index == _cur) num.FontWeight = FontWeights.SemiBold;
			left.Children.Add(num);
			if (s.Transition != TransitionKind.None)
			{
				var star = Theme.Icon("\uE734", 9);
				star.Foreground = Theme.B(p.SubText);
				star.HorizontalAlignment = HorizontalAlignment.Right;
				star.Margin = new Thickness(0, 4, 0, 0);
				star.ToolTip = s.Transition + " transition";
				left.Children.Add(star);
			}
			grid.Children.Add(left);

			var frame = new Border { BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(3),
				Padding = new Thickness(1) };
			frame.BorderBrush = index == _cur ? Theme.B(p.Accent) : Brushes.Transparent;
			var inner = new Border { BorderBrush = Theme.B("#C8C8C8"), BorderThickness = new Thickness(0.5) };
			var thumb = new Viewbox { Stretch = Stretch.Uniform, Child = SlideRender.BuildSlide(s, _pres.Design) };
			inner.Child = thumb;
			frame.Child = inner;
			Grid.SetColumn(frame, 1);
			grid.Children.Add(frame);

			// Hovering a thumbnail other than the current one tints its frame with a light accent;
			// leaving restores the accent or clears it.
			grid.MouseEnter += (sender, e) => { if ((int)grid.Tag != _cur) frame.BorderBrush = Theme.B(Theme.Mix(p.Accent, Colors.White, 0.6)); };
			grid.MouseLeave += (sender, e) => frame.BorderBrush = (int)grid.Tag == _cur ? Theme.B(p.Accent) : Brushes.Transparent;
			grid.MouseLeftButtonDown += (sender, e) =>
			{
				_thumbScroll.Focus();   // so Delete removes the slide, not text
				int i = (int)grid.Tag;
				if (i != _cur) SelectSlide(i);
				// Arms a possible drag from this slide, remembering where the press happened.
				_dragFrom = i;
				_dragStart = e.GetPosition(_thumbScroll);
				e.Handled = true;
			};
			grid.MouseMove += (sender, e) =>
			{
				// A drag starts only once the pointer has moved 6 units on an axis with the button
				// held. _dragFrom is cleared first, so one press starts at most one drag.
				if (e.LeftButton != MouseButtonState.Pressed || _dragFrom < 0) return;
				Vector d = e.GetPosition(_thumbScroll) - _dragStart;
				if (Math.Abs(d.Y) < 6 && Math.Abs(d.X) < 6) return;
				int from = _dragFrom;
				_dragFrom = -1;
				// DoDragDrop runs until the drop or cancel; the payload is just the source slide
				// index under a private format name.
				System.Windows.DragDrop.DoDragDrop(grid, new DataObject("DratazoSlideIndex", from),
					DragDropEffects.Move);
			};
			grid.MouseLeftButtonUp += (sender, e) => _dragFrom = -1;
			grid.DragOver += (sender, e) =>
			{
				// Accepts only the filmstrip's own slide-index data and tints the target while
				// hovering.
				e.Effects = e.Data.GetDataPresent("DratazoSlideIndex") ? DragDropEffects.Move : DragDropEffects.None;
				if (e.Effects == DragDropEffects.Move)
					grid.Background = Theme.B(Theme.Mix(p.Accent, Colors.White, 0.85));
				e.Handled = true;
			};
			grid.DragLeave += (sender, e) => grid.Background = Brushes.Transparent;
			grid.Drop += (sender, e) =>
			{
				grid.Background = Brushes.Transparent;
				if (!e.Data.GetDataPresent("DratazoSlideIndex")) return;
				int from = (int)e.Data.GetData("DratazoSlideIndex");
				// Moves the dragged slide to the target thumbnail's position; dropping on the
				// first thumbnail moves it to the front.
				MoveSlide(from, (int)grid.Tag);
				e.Handled = true;
			};
			grid.MouseRightButtonUp += (sender, e) =>
			{
				// Marks the click handled so the filmstrip's own empty-space menu does not open as
				// well.
				e.Handled = true;
				int i = (int)grid.Tag;
				if (i != _cur) SelectSlide(i);
				_thumbScroll.Focus();
				var layoutMenu = Menus.Item("\uE80A", "Layout");
				foreach (object o in LayoutMenu(ChangeLayout)) layoutMenu.Items.Add(o);
				ShowMenuAtMouse(grid,
					Menus.Item("\uE710", "New Slide", () => NewSlide("Title and Content")),
					Menus.Item("\uE8C8", "Duplicate Slide", () => DuplicateSlide()),
					Menus.Item("\uE74D", "Delete Slide", () => DeleteSlide()),
					new Separator(),
					layoutMenu,
					Menus.Item("\uE70E", "Move Up", () => MoveSlide(_cur, _cur - 1)),
					Menus.Item("\uE70D", "Move Down", () => MoveSlide(_cur, _cur + 1)),
					new Separator(),
					Menus.Item("\uE790", "Format Background...", () => FormatBackground(false)));
			};
			return grid;
		}
		/// <summary>
		/// Drag state shared by all thumbnails; -1 means no drag is armed.
		/// </summary>
		Point _dragStart;
		int _dragFrom = -1;

		/// <summary>
		/// Opens a throwaway context menu at the mouse pointer, anchored to target.
		/// </summary>
		static void ShowMenuAtMouse(FrameworkElement target, params object[] items)
		{
			var menu = new System.Windows.Controls.ContextMenu();
			foreach (object i in items) menu.Items.Add(i);
			menu.PlacementTarget = target;
			menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
			menu.IsOpen = true;
		}

		/// <summary>
		/// The canvas menu depends on the selection. With objects selected it offers clipboard,
		/// text, order, fill and outline commands. With none it offers Paste, layout, background
		/// and a new slide.
		/// </summary>
		void ShowCanvasMenu(Point at)
		{
			bool any = _editor.Selection.Count > 0;
			var items = new List<object>();
			if (any)
			{
				items.Add(Menus.Item("\uE8C6", "Cut", () => Cut()));
				items.Add(Menus.Item("\uE8C8", "Copy", () => Copy()));
			}
			items.Add(Menus.Item("\uE77F", "Paste", () => Paste()));
			if (any)
			{
				items.Add(Menus.Item("\uE8C8", "Duplicate", () => Duplicate()));
				items.Add(Menus.Item("\uE74D", "Delete", () => _editor.DeleteSelection()));
				items.Add(new Separator());
				if (_editor.Selection.Count == 1 && _editor.Selection[0].HasText)
				{
					SlideElement el = _editor.Selection[0];
					items.Add(Menus.Item("\uE70F", "Edit Text", () => _editor.BeginTextEdit(el)));
				}
				items.Add(Menus.Item("\uE74A", "Bring to Front", () => _editor.Arrange(0)));
				items.Add(Menus.Item("\uE74B", "Send to Back", () => _editor.Arrange(1)));
				var fill = Menus.Item("\uE790", "Fill");
				foreach (object m in ColorMenu("No Fill", c =>
					Format(e => { if (e.Kind != ElementKind.Picture) e.Fill = c; }), "Shape Fill")) fill.Items.Add(m);
				items.Add(fill);
				var outline = Menus.Item("\uEDFB", "Outline");
				foreach (object m in OutlineMenu()) outline.Items.Add(m);
				items.Add(outline);
			}
			else
			{
				items.Add(new Separator());
				var layout = Menus.Item("\uE80A", "Layout");
				foreach (object m in LayoutMenu(ChangeLayout)) layout.Items.Add(m);
				items.Add(layout);
				items.Add(Menus.Item("\uE790", "Format Background...", () => FormatBackground(false)));
				items.Add(Menus.Item("\uE710", "New Slide", () => NewSlide("Title and Content")));
			}
			ShowMenuAtMouse(_editor, items.ToArray());
		}

		// ---------------------------------------------------------------- editing
		void Copy()
		{
			if (_editor.Selection.Count == 0) return;
			_editor.CommitTextEdit();
			_clip = new List<SlideElement>();
			var root = new XElement("elements");
			var text = new List<string>();
			foreach (SlideElement e in _editor.Slide.Elements)
			{
				if (!_editor.Selection.Contains(e)) continue;
				_clip.Add(e.Clone());
				root.Add(ShowFile.ElementToXml(e));
				if (e.Text.Length > 0) text.Add(e.Text);
			}
			_pasteCount = 0;
			try
			{
				var data = new DataObject();
				data.SetData(ClipFormat, root.ToString());
				// Converts "\n" to "\r\n" and then collapses "\r\r\n", so text already using
				// "\r\n" is not doubled: "a\r\nb" becomes "a\r\r\nb" and then "a\r\nb".
				if (text.Count > 0) data.SetText(string.Join("\r\n", text.ToArray()).Replace("\n", "\r\n").Replace("\r\r\n", "\r\n"));
				System.Windows.Clipboard.SetDataObject(data, true);
			}
			catch { }
		}

		void Cut()
		{
			if (_editor.Selection.Count == 0) return;
			Copy();
			_editor.DeleteSelection();
		}

		/// <summary>
		/// Tries the custom format first, then an image (stored as PNG), then text, which becomes a
		/// 600 by 60 text box at 180,200. Clipboard errors are swallowed, and clones of _clip are
		/// used when nothing was read. Pasted items lose their Role, so they are plain objects
		/// rather than layout placeholders.
		/// </summary>
		void Paste()
		{
			_editor.CommitTextEdit();
			var items = new List<SlideElement>();
			try
			{
				if (System.Windows.Clipboard.ContainsData(ClipFormat))
				{
					XElement root = XElement.Parse((string)System.Windows.Clipboard.GetData(ClipFormat));
					foreach (XElement el in root.Elements("element")) items.Add(ShowFile.ElementFromXml(el));
				}
				else if (System.Windows.Clipboard.ContainsImage())
				{
					BitmapSource bmp = System.Windows.Clipboard.GetImage();
					if (bmp != null)
					{
						byte[] png = SlideRender.PngBytes(bmp);
						items.Add(Layouts.NewPicture(png, bmp.PixelWidth, bmp.PixelHeight));
					}
				}
				else if (System.Windows.Clipboard.ContainsText())
				{
					string t = System.Windows.Clipboard.GetText().Replace("\r\n", "\n");
					SlideElement tb = Layouts.NewTextBox(_pres.Design, new Rect(180, 200, 600, 60));
					tb.Text = t;
					items.Add(tb);
				}
			}
			catch { }
			if (items.Count == 0 && _clip.Count > 0)
				foreach (SlideElement e in _clip) items.Add(e.Clone());
			if (items.Count == 0) return;
			foreach (SlideElement e in items) e.Role = "";
			// Offset slightly on repeated pastes so the new items aren't on top of the old.
			int guard = 0;
			// Shifts the batch by 16 until no item sits exactly on an existing element, at most 40
			// times. Pasting an element copied from 100,100 onto the same slide lands at 116,116,
			// and a second paste lands at 132,132.
			while (guard++ < 40 && Overlaps(items))
				foreach (SlideElement e in items) { e.X += 16; e.Y += 16; }
			_editor.AddElements(items);
		}

		/// <summary>
		/// True when any item matches an element on the slide in position and size, each within
		/// half a unit.
		/// </summary>
		bool Overlaps(List<SlideElement> items)
		{
			foreach (SlideElement a in items)
				foreach (SlideElement b in _editor.Slide.Elements)
					if (Math.Abs(a.X - b.X) < 0.5 && Math.Abs(a.Y - b.Y) < 0.5
						&& Math.Abs(a.W - b.W) < 0.5 && Math.Abs(a.H - b.H) < 0.5) return true;
			return false;
		}

		/// <summary>
		/// Clones the selected objects in stacking order, offsets each by 16 in both directions,
		/// clears their Role and adds them through the editor, which handles undo and selection.
		/// </summary>
		void Duplicate()
		{
			if (_editor.Selection.Count == 0) return;
			_editor.CommitTextEdit();
			var copies = new List<SlideElement>();
			foreach (SlideElement e in _editor.Slide.Elements)
			{
				if (!_editor.Selection.Contains(e)) continue;
				SlideElement c = e.Clone();
				c.Role = "";
				c.X += 16;
				c.Y += 16;
				copies.Add(c);
			}
			_editor.AddElements(copies);
		}

		/// <summary>
		/// Reads the file once, decodes it to learn its pixel size, and inserts the original bytes
		/// as a picture. An undecodable file raises an error that is reported in a message box.
		/// </summary>
		void InsertPicture()
		{
			string path = Dialogs.OpenFile("Pictures (*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.tif;*.tiff)|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.tif;*.tiff|All files (*.*)|*.*");
			if (path == null) return;
			try
			{
				byte[] data = File.ReadAllBytes(path);
				BitmapSource bmp = SlideRender.Bitmap(data);
				if (bmp == null) throw new InvalidDataException("The file is not a supported picture.");
				var items = new List<SlideElement>();
				items.Add(Layouts.NewPicture(data, bmp.PixelWidth, bmp.PixelHeight));
				_editor.AddElements(items);
			}
			catch (Exception ex)
			{
				System.Windows.MessageBox.Show(this, "Could not insert the picture:\n\n" + ex.Message, AppName,
					MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		}

		// ---------------------------------------------------------------- formatting
		void Format(Action<SlideElement> f)
		{
			_editor.ApplyToSelection(f);
		}

		/// <summary>
		/// The first selected element that holds text; its values drive the toggle commands and the
		/// ribbon state. Null means no text element is selected.
		/// </summary>
		SlideElement FirstText()
		{
			foreach (SlideElement e in _editor.Selection) if (e.HasText) return e;
			return null;
		}

		/// <summary>
		/// The new value comes from the first text element and is applied to the whole selection,
		/// so a mixed selection becomes uniform: one bold and one plain box both turn plain.
		/// </summary>
		void ToggleBold()
		{
			SlideElement e = FirstText();
			if (e == null) return;
			bool v = !e.Bold;
			Format(o => o.Bold = v);
		}

		void ToggleItalic()
		{
			SlideElement e = FirstText();
			if (e == null) return;
			bool v = !e.Italic;
			Format(o => o.Italic = v);
		}

		void ToggleUnderline()
		{
			SlideElement e = FirstText();
			if (e == null) return;
			bool v = !e.Underline;
			Format(o => o.Underline = v);
		}

		void SetAlign(TextAlignment a)
		{
			Format(e => e.Align = a);
		}

		void SetVAlign(VAlign v)
		{
			Format(e => e.VAlign = v);
		}

		/// <summary>
		/// Clears bold, italic and underline. Elements with a Role are restyled for that role from
		/// the theme. Other text boxes get the body font and colour, and shapes get the body font
		/// with the theme's shape text colour.
		/// </summary>
		void ClearFormatting()
		{
			DesignTheme t = _pres.Design;
			Format(e =>
			{
				e.Bold = false;
				e.Italic = false;
				e.Underline = false;
				if (e.Role.Length > 0) Layouts.StyleForRole(e, t);
				else if (e.Kind == ElementKind.Text) { e.Font = t.BodyFont; e.TextColor = t.Body; }
				else { e.Font = t.BodyFont; e.TextColor = t.ShapeText; }
			});
		}

		/// <summary>
		/// Steps each selected element from its own size along the Sizes ladder. Going up takes the
		/// next larger entry, or adds 4 above 96. Going down takes the next smaller entry, or
		/// subtracts 4 (never below 1) under 8. For example, 13 goes to 14 or 12, 100 goes up to
		/// 104, and 6 goes down to 2.
		/// </summary>
		void StepSize(int dir)
		{
			SlideElement ed = FirstText();
			if (ed == null) return;
			Format(e =>
			{
				double cur = e.Size;
				double target = cur;
				if (dir > 0)
				{
					target = cur + 4;
					foreach (double s in Sizes) if (s > cur + 0.01) { target = s; break; }
				}
				else
				{
					target = Math.Max(1, cur - 4);
					for (int i = Sizes.Length - 1; i >= 0; i--)
						if (Sizes[i] < cur - 0.01) { target = Sizes[i]; break; }
				}
				e.Size = target;
			});
		}

		/// <summary>
		/// Takes any typed name; when it already matches the first text element's font nothing is
		/// applied, which avoids an empty undo step.
		/// </summary>
		void ApplyFontFromBox()
		{
			if (_uiUpdating) return;
			string name = (_fontBox.Text ?? "").Trim();
			if (name.Length == 0) return;
			SlideElement ed = FirstText();
			if (ed == null || ed.Font == name) return;
			Format(e => { if (e.HasText) e.Font = name; });
		}

		/// <summary>
		/// Parses with invariant culture and clamps to 1 through 400, so "500" applies 400; text
		/// that does not parse is ignored.
		/// </summary>
		void ApplySizeFromBox()
		{
			if (_uiUpdating) return;
			double v;
			if (!double.TryParse((_sizeBox.Text ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return;
			v = Math.Max(1, Math.Min(400, v));
			SlideElement ed = FirstText();
			if (ed == null || Math.Abs(ed.Size - v) < 0.01) return;
			Format(e => { if (e.HasText) e.Size = v; });
		}

		/// <summary>
		/// Mirrors the first text element into the font, size and toggle controls. With no text
		/// selected it shows the design's body font, size 18 and every toggle off.
		/// </summary>
		void UpdateRibbonState()
		{
			if (_fontBox == null || _pres == null) return;
			_uiUpdating = true;
			SlideElement fe = FirstText();
			bool any = fe != null;
			if (any)
			{
				_fontBox.Text = fe.Font;
				_sizeBox.Text = fe.Size.ToString("0.#", CultureInfo.InvariantCulture);
			}
			else
			{
				_fontBox.Text = _pres.Design.BodyFont;
				_sizeBox.Text = "18";
			}
			_bold.IsChecked = any && fe.Bold;
			_italic.IsChecked = any && fe.Italic;
			_underline.IsChecked = any && fe.Underline;
			_bullets.IsChecked = any && fe.Bullets;
			_alL.IsChecked = any && fe.Align == TextAlignment.Left;
			_alC.IsChecked = any && fe.Align == TextAlignment.Center;
			_alR.IsChecked = any && fe.Align == TextAlignment.Right;
			_vT.IsChecked = any && fe.VAlign == VAlign.Top;
			_vM.IsChecked = any && fe.VAlign == VAlign.Middle;
			_vB.IsChecked = any && fe.VAlign == VAlign.Bottom;
			_uiUpdating = false;
		}

		// ---------------------------------------------------------------- design
		void ApplyTheme(DesignTheme t)
		{
			CommitAll();
			PushUndo();
			Layouts.ApplyTheme(_pres, t);
			RefreshAll();
		}

		/// <summary>
		/// Marks the tile whose theme name matches the presentation's theme name.
		/// </summary>
		void UpdateThemeTiles()
		{
			for (int i = 0; i < _themeTiles.Count && i < DesignTheme.All.Count; i++)
				_themeTiles[i].BorderBrush = DesignTheme.All[i].Name == _pres.ThemeName
					? Theme.B(Theme.Current.Accent) : Brushes.Transparent;
		}

		/// <summary>
		/// The picker starts from the current slide's background; cancelling it adds no undo step.
		/// "All" recolours every slide and rebuilds every thumbnail.
		/// </summary>
		void FormatBackground(bool all)
		{
			CommitAll();
			Color? c = Dialogs.PickColor(this, all ? "Background (all slides)" : "Background (this slide)", _pres.Slides[_cur].Background);
			if (c == null) return;
			PushUndo();
			if (all) foreach (Slide s in _pres.Slides) s.Background = c.Value;
			else _pres.Slides[_cur].Background = c.Value;
			if (all) RebuildThumbs(); else RefreshThumb(_cur);
			_editor.SetSlide(_pres.Slides[_cur], _pres.Design);
		}

		/// <summary>
		/// Sets every slide's background back to the design's background colour.
		/// </summary>
		void ResetBackground()
		{
			CommitAll();
			PushUndo();
			foreach (Slide s in _pres.Slides) s.Background = _pres.Design.Background;
			RebuildThumbs();
			_editor.SetSlide(_pres.Slides[_cur], _pres.Design);
		}

		// ---------------------------------------------------------------- transitions
		void SetTransition(TransitionKind k, bool all)
		{
			CommitAll();
			PushUndo();
			if (all) foreach (Slide s in _pres.Slides) s.Transition = k;
			else _pres.Slides[_cur].Transition = k;
			if (all) RebuildThumbs(); else RefreshThumb(_cur);
			UpdateTransitionButtons();
			if (!all && k != TransitionKind.None) PreviewTransition();
		}

		/// <summary>
		/// Highlights the button whose index equals the current slide's transition value.
		/// </summary>
		void UpdateTransitionButtons()
		{
			if (_pres == null) return;
			TransitionKind k = _pres.Slides[_cur].Transition;
			for (int i = 0; i < _transButtons.Count; i++)
			{
				bool on = (int)k == i;
				_transButtons[i].Background = on ? Theme.B(Theme.Current.Pressed) : Brushes.Transparent;
				_transButtons[i].BorderBrush = on ? Theme.B(Theme.Current.SubText) : Brushes.Transparent;
			}
		}

		/// <summary>
		/// Fade animates the editor's opacity from 0 to 1 over 700 ms. Other kinds slide the editor
		/// in from its own width to 0 over 600 ms with easing, and then remove the transform.
		/// </summary>
		void PreviewTransition()
		{
			Slide s = _pres.Slides[_cur];
			if (s.Transition == TransitionKind.None) return;
			if (s.Transition == TransitionKind.Fade)
			{
				var a = new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(700)));
				_editor.BeginAnimation(UIElement.OpacityProperty, a);
			}
			else
			{
				var tt = new TranslateTransform();
				_editor.RenderTransform = tt;
				var a = new DoubleAnimation(_editor.ActualWidth, 0, new Duration(TimeSpan.FromMilliseconds(600)));
				a.EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut };
				a.Completed += (sender, e) => _editor.RenderTransform = Transform.Identity;
				tt.BeginAnimation(TranslateTransform.XProperty, a);
			}
		}

		// ---------------------------------------------------------------- show
		void StartShow(int from)
		{
			CommitAll();
			_editor.CancelDrawMode();
			var show = new SlideShowWindow(_pres, from);
			show.Owner = this;
			show.ShowDialog();
			SelectSlide(show.LastIndex);
			Activate();
		}

		// ---------------------------------------------------------------- test hook
		public void RunTestHook(string hook, string arg)
		{
			switch (hook)
			{
				case "select":
					if (_editor.Slide.Elements.Count > 0) _editor.SelectOnly(_editor.Slide.Elements[_editor.Slide.Elements.Count - 1]);
					break;
				case "slide":
					{
						int n;
						if (int.TryParse(arg, out n)) SelectSlide(n - 1);
						if (_editor.Slide.Elements.Count > 1) _editor.SelectOnly(_editor.Slide.Elements[1]);
						break;
					}
				case "edit":
					if (_editor.Slide.Elements.Count > 0) _editor.BeginTextEdit(_editor.Slide.Elements[0], null);
					break;
				case "selftest":
				{
					var log = new System.Text.StringBuilder();
					Action<string, bool> check = (name, ok) => log.AppendLine((ok ? "PASS " : "FAIL ") + name);
					int before = _pres.Slides.Count;
					NewSlide("Title and Content");
					// A Title and Content slide inserted after slide 0 must become index 1.
					check("new slide added after current", _pres.Slides.Count == before + 1 &&
						_cur == 1 && _pres.Slides[1].Layout == "Title and Content");
					_editor.StartDraw(ShapeKind.Star);
					var items0 = new List<SlideElement>();
					items0.Add(Layouts.NewShape(ShapeKind.Star, _pres.Design, new Rect(100, 100, 120, 120)));
					_editor.AddElements(items0);
					_editor.CancelDrawMode();
					// Expects the new slide's two layout elements plus the star, with the star
					// alone selected.
					check("shape added + selected", _editor.Slide.Elements.Count == 3 && _editor.Selection.Count == 1);
					_editor.Nudge(6, 0);
					check("nudge", Math.Abs(_editor.Selection[0].X - 106) < 0.01);
					Duplicate();
					// The nudge moved the star from 100 to 106, and the duplicate adds 16 more, so
					// its X is 122.
					check("duplicate", _editor.Slide.Elements.Count == 4 && Math.Abs(_editor.Selection[0].X - 122) < 0.01);
					_editor.Arrange(1);
					check("send to back", _editor.Slide.Elements[0] == _editor.Selection[0]);
					Format(e => { e.Bold = true; e.Size = 40; });
					check("format", _editor.Selection[0].Bold && _editor.Selection[0].Size == 40);
					_editor.DeleteSelection();
					check("delete element", _editor.Slide.Elements.Count == 3);
					Undo();
					check("undo delete", _pres.Slides[_cur].Elements.Count == 4);
					// These four undos reverse the format, send to back, duplicate and nudge
					// steps, returning the star to X 100.
					Undo(); Undo(); Undo(); Undo();
					check("undo back to one star", _pres.Slides[_cur].Elements.Count == 3
						&& Math.Abs(_pres.Slides[_cur].Elements[2].X - 100) < 0.01);
					Redo();
					check("redo nudge", Math.Abs(_pres.Slides[_cur].Elements[2].X - 106) < 0.01);
					ApplyTheme(DesignTheme.Get("Midnight"));
					check("theme applied to all", _pres.ThemeName == "Midnight" &&
						_pres.Slides.TrueForAll(s => s.Background == DesignTheme.Get("Midnight").Background));
					check("theme restyles star fill", _pres.Slides[_cur].Elements[2].Fill ==
						DesignTheme.Get("Midnight").Accent);
					_pres.Slides[_cur].Elements[0].Text = "Hello";
					_pres.Slides[_cur].Elements[1].Text = "One\nTwo";
					ChangeLayout("Two Content");
					check("change layout keeps text", _pres.Slides[_cur].Elements[0].Text == "Hello" &&
						_pres.Slides[_cur].Elements[1].Text == "One\nTwo" && _pres.Slides[_cur].Elements.Count == 4);
					MoveSlide(_cur, 0);
					check("move slide", _cur == 0 && _pres.Slides[0].Layout == "Two Content");
					DuplicateSlide();
					check("duplicate slide", _pres.Slides.Count == before + 2 && _cur == 1);
					DeleteSlide();
					check("delete slide", _pres.Slides.Count == before + 1);
					SetTransition(TransitionKind.Push, true);
					check("transition apply to all", _pres.Slides.TrueForAll(s => s.Transition == TransitionKind.Push));
					_notes.Text = "Speaker note";
					CommitNotes();
					check("notes", _pres.Slides[_cur].Notes == "Speaker note");
					string tmp = Path.Combine(Path.GetTempPath(), "present-selftest.cwshow");
					WriteTo(tmp);
					Presentation loaded = ShowFile.Load(tmp);
					check("save/load slide count", loaded.Slides.Count == _pres.Slides.Count && loaded.ThemeName == "Midnight");
					check("save/load xml identical", ShowFile.ToXml(loaded).ToString() == ShowFile.ToXml(_pres).ToString());
					check("dirty cleared after save", !Dirty);
					_editor.SelectOnly(_editor.Slide.Elements[0]);
					_editor.BeginTextEdit(_editor.Slide.Elements[0], null, "Typed");
					_editor.CommitTextEdit();
					check("text edit commit", _editor.Slide.Elements[0].Text == "Typed" && Dirty);
					int count = _editor.Slide.Elements.Count;
					var empty = new List<SlideElement>();
					empty.Add(Layouts.NewTextBox(_pres.Design, new Rect(10, 10, 200, 40)));
					_editor.AddElements(empty);
					_editor.BeginTextEdit(empty[0], null, "");
					_editor.CommitTextEdit();
					// Committing an empty new text box is expected to remove it, restoring the
					// earlier element count.
					check("empty text box removed", _editor.Slide.Elements.Count == count);
					File.WriteAllText(arg, log.ToString());
					break;
				}
				case "newslide":
					NewSlide(arg.Length > 0 ? arg : "Title and Content");
					break;
				case "backstage":
					ShowBackstage();
					break;
				// Clicks every button directly under a StackPanel in the ribbon whose string
				// content equals arg.
				case "tab":
					foreach (object o in LogicalTreeHelper.GetChildren(Ribbon))
					{
						var sp = o as StackPanel;
						if (sp == null) continue;
						foreach (object child in sp.Children)
						{
							var b = child as Button;
							if (b != null && b.Content as string == arg)
								b.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
						}
					}
					break;
				// Opens the show without blocking, captures its content to a PNG at arg after 1.5
				// seconds and advances, then 0.3 seconds later captures again to the same name
				// with ".mid.png" ("x.png" becomes "x.mid.png").
				case "show":
					{
						var show = new SlideShowWindow(_pres, 0);
						show.Owner = this;
						show.Show();
						var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
						t.Tick += (sender, e) =>
						{
							t.Stop();
							try
							{
								var bg = (FrameworkElement)show.Content;
								var rtb = new RenderTargetBitmap((int)bg.ActualWidth, (int)bg.ActualHeight, 96, 96,
									PixelFormats.Pbgra32);
								rtb.Render(bg);
								SlideRender.SavePng(rtb, arg);
								show.Next();
							}
							catch { }
							var t2 = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(0.3) };
							t2.Tick += (d, f) =>
							{
								t2.Stop();
								try
								{
									var bg = (FrameworkElement)show.Content;
									var rtb = new RenderTargetBitmap((int)bg.ActualWidth, (int)bg.ActualHeight, 96, 96,
										PixelFormats.Pbgra32);
									rtb.Render(bg);
									SlideRender.SavePng(rtb, Path.ChangeExtension(arg, ".mid.png"));
								}
								catch { }
							};
							t2.Start();
						};
						t.Start();
						break;
					}
			}
		}

		/// <summary>
		/// One undo or redo entry: a presentation snapshot and the slide index to return to.
		/// </summary>
		class Snap
		{
			public Presentation P;
			public int Index;

			public Snap(Presentation p, int i)
			{
				P = p;
				Index = i;
			}
		}
	}
}
