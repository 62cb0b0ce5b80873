/*
 * Implements an interactive vector editor surface as a WPF element that owns three drawing layers:
 * a screen-space background with artboards, a content layer drawn in document units and placed by
 * the view matrix, and a screen-space overlay for selection, handles, guides and rulers. Pointer
 * input flows through PointerDown, PointerMove and PointerUp, which pick a Mode from the current
 * tool on press, act on that Mode while the pointer moves and finish it on release; the mouse
 * overrides only forward to them. A drag snapshots the selection into clones and, on every move,
 * replaces each selected object with a freshly transformed clone, so Sel, _orig and the document
 * have to stay index-aligned for the whole gesture. Document changes are bracketed by BeforeEdit
 * before mutation and Edited afterwards, with LiveEdited raised during drags. Zoom animation, the
 * selection box glide and paste flashes share one per-frame ticker that unsubscribes itself when
 * nothing is left to animate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using Dratazo.Common;

namespace Dratazo.Vector {
	using Vector = System.Windows.Vector;

	/// <summary>The interactive editor surface.</summary>
	public class VectorCanvas : FrameworkElement {
		/// <summary>
		/// Duration of an animated zoom in milliseconds; OnTick divides the elapsed time by it to
		/// get a 0..1 progress value.
		/// </summary>
		const double ZoomMs = 230;
		/// <summary>
		/// Radius in screen pixels around the first pen anchor within which a click closes the
		/// subpath; because it is in screen space it feels the same at every zoom level.
		/// </summary>
		const double CloseSnapPx = 8;
		/// <summary>
		/// Screen pixels the pointer must travel from the press before a pending move, anchor drag
		/// or shape creation turns into a real drag; anything shorter is treated as a click.
		/// </summary>
		const double DragThreshold = 3;

		// -----------------------------------------------------------------
		// public state
		// -----------------------------------------------------------------
		public VDoc Doc;
		/// <summary>
		/// Selected objects. Transforms replace entries in place rather than reordering them,
		/// because ApplyLive pairs Sel[i] with _orig[i] by index.
		/// </summary>
		public readonly List<VObject> Sel = new List<VObject>();
		/// <summary>
		/// Anchors picked with the Direct tool, each naming an object, a subpath index and an
		/// anchor index; the Tool setter clears them whenever another tool is chosen.
		/// </summary>
		public readonly List<AnchorRef> SelAnchors = new List<AnchorRef>();
		/// <summary>
		/// May point past the end of Doc.Boards; the Board property clamps it into range, while
		/// RenderBack and DeleteBoard use the raw value.
		/// </summary>
		public int ActiveBoard; // display focus only
		public bool ShowGrid = false;
		public bool SnapToGrid = false;
		public bool SmartGuides = true;
		public bool ShowRulers = true;
		public bool OutlineMode = false;
		public double GridSize = 20;
		public Paint DefFill = Paint.Solid(Color.FromRgb(79, 179, 154));
		public StrokeStyle DefStroke = StrokeStyle.Off();
		public int PolySides = 6, StarPoints = 5;
		public double StarInner = 0.5;
		/// <summary>
		/// FinishPencil turns this into a simplification tolerance of (0.4 + 0.45 × value) screen
		/// pixels; the default 5 gives 2.65 px, 0 gives 0.4 px and 10 gives 4.9 px.
		/// </summary>
		public double PencilSmooth = 5; // 0 accurate .. 10 loose
		/// <summary>
		/// Host-supplied canvas on which the in-place TextBox is placed; while it is null
		/// BeginTextEdit returns at once and no text can be edited.
		/// </summary>
		public Canvas EditorLayer;

		/// <summary>
		/// Raised before the document is mutated, while Edited follows a finished change; most
		/// operations pair them, but a drag raises BeforeEdit at its start and Edited only on
		/// release.
		/// </summary>
		public event Action BeforeEdit;
		public event Action Edited;
		/// <summary>Fired continuously while something is being dragged.</summary>
		public event Action LiveEdited;
		public event Action SelChanged;
		public event Action ViewChanged;
		public event Action ToolChanged;
		public event Action<Point> PointerMoved;
		public event Action<string> Message;
		public event Action<Point> ContextRequested;
		public event Action DefaultsChanged;

		private VTool _tool;

		/// <summary>
		/// Switching tools first commits an open text edit and ends a pen path, so no half-finished
		/// interaction carries over into the new tool.
		/// </summary>
		public VTool Tool {
			get { return _tool; }
			set {
				if (_editing != null) CommitText();
				if (_pen != null) FinishPen();
				_tool = value;
				_hover = null;
				// Anchor selection only has meaning for the Direct tool, so it survives only when
				// that tool is chosen again.
				if (value != VTool.Direct) SelAnchors.Clear();
				// The point (-1, -1) makes UpdateCursor skip the handle hit test, since it treats
				// a negative X as "no pointer position".
				UpdateCursor(new Point(-1, -1));
				RenderOverlay();
				if (ToolChanged != null) ToolChanged();
			}
		}

		public void NotifyDefaultsChanged() { if (DefaultsChanged != null) DefaultsChanged(); }
		public double Zoom { get { return _zoom; } }

		/// <summary>
		/// Never fails on an empty board list: it adds a default artboard first, then clamps
		/// ActiveBoard into 0..Count-1, so an index of 5 with three boards returns board 2.
		/// </summary>
		public Artboard Board {
			get {
				if (Doc.Boards.Count == 0) Doc.Boards.Add(new Artboard());
				return Doc.Boards[Math.Max(0, Math.Min(ActiveBoard, Doc.Boards.Count - 1))];
			}
		}

		public bool IsEditingText { get { return _editing != null; } }
		public bool IsDrawingPath { get { return _pen != null; } }
		/// <summary>
		/// Document-to-screen mapping: uniform scale by _zoom followed by the pan offset, the same
		/// mapping that ToScreen applies point by point.
		/// </summary>
		public Matrix View { get { return new Matrix(_zoom, 0, 0, _zoom, _pan.X, _pan.Y); } }

		// -----------------------------------------------------------------
		// rendering layers
		//   back: board shadow, checkerboard, grid, labels
		//   content: every object in z order
		//   over: selection outlines, handles, pen preview, guides, rulers
		// -----------------------------------------------------------------
		private readonly DrawingVisual _back = new DrawingVisual();
		/// <summary>
		/// Content is drawn in document units; its MatrixTransform is set from View so a pan or
		/// zoom only swaps the transform instead of redrawing.
		/// </summary>
		private readonly DrawingVisual _content = new DrawingVisual();
		private readonly DrawingVisual _over = new DrawingVisual();
		/// <summary>
		/// Children are added in the order back, content, over, and that order is the draw order,
		/// so the overlay always sits on top.
		/// </summary>
		private readonly VisualCollection _vis;

		// -----------------------------------------------------------------
		// interaction state
		// -----------------------------------------------------------------
		private double _zoom = 0.5;
		/// <summary>
		/// Screen position, in pixels, where the document origin is drawn.
		/// </summary>
		private Vector _pan = new Vector(40, 40);
		/// <summary>
		/// Set on the first size change with a usable width, so the automatic fit to the artboard
		/// happens only once.
		/// </summary>
		private bool _fitted;
		/// <summary>
		/// State of the pointer state machine: PointerDown chooses it, PointerMove acts on it, and
		/// PointerUp finishes it and resets it to None.
		/// </summary>
		private Mode _mode;
		/// <summary>
		/// Press position on screen and in the document (the document one is snapped for creation
		/// tools), plus the latest document pointer position, which also drives the ruler markers
		/// and the readout label.
		/// </summary>
		private Point _downS, _downD, _lastD;
		/// <summary>
		/// _spaceHand is a temporary hand tool toggled from outside; _cancelClick stops the
		/// mouse-up after a shift-click from reducing the selection that the click just changed.
		/// </summary>
		private bool _spaceHand, _cancelClick;
		private Vector _panStart;
		/// <summary>
		/// Untouched clones of the selected objects taken when a transform starts, at the same
		/// indices as Sel; every move transforms a fresh clone of these, so errors do not
		/// accumulate.
		/// </summary>
		private List<VObject> _orig = new List<VObject>();
		/// <summary>
		/// Selection box captured when a scale or rotate starts; all later pointer positions are
		/// measured against it.
		/// </summary>
		private SelBox _startBox;
		/// <summary>
		/// Index of the grabbed handle: 0 to 7 resize, 8 rotate.
		/// </summary>
		private int _handle;
		/// <summary>
		/// Box angle used for a multi-object selection (a single object uses its own Rot);
		/// _multiAngle0 holds its value when a rotate starts.
		/// </summary>
		private double _multiAngle, _multiAngle0;
		/// <summary>
		/// _hover is the object under an idle pointer; _creating is the shape being sized by a
		/// creation drag and is already in the document.
		/// </summary>
		private VObject _hover, _creating;
		/// <summary>
		/// Path under construction by the pen tool; it is added to Doc.Items on the first click and
		/// stays there while more anchors are added.
		/// </summary>
		private VPath _pen;
		/// <summary>
		/// True after a click on the first anchor: the following drag shapes anchor 0's handles and
		/// the release finishes the path.
		/// </summary>
		private bool _penClosing;
		/// <summary>
		/// Raw document-space samples of a freehand stroke, drawn on the overlay until release
		/// turns them into a path.
		/// </summary>
		private List<Point> _pencil;
		private Point _penMouse;
		/// <summary>
		/// Cleared when the pointer leaves the element so the pen rubber band and close hint are
		/// not drawn from a stale position.
		/// </summary>
		private bool _penMouseValid;
		/// <summary>
		/// Text object under in-place editing; content rendering and hit testing skip it while the
		/// TextBox shows its text.
		/// </summary>
		private VText _editing;
		/// <summary>
		/// An already selected object that was shift-clicked; it is removed from the selection on
		/// release only if no drag happened in between.
		/// </summary>
		private VObject _pendingToggle;
		private TextBox _editor;
		private bool _editingNew;
		/// <summary>
		/// Text of the live label drawn near the pointer; shown only while a mode other than None
		/// is active.
		/// </summary>
		private string _readout;
		/// <summary>
		/// Alignment guides drawn on the overlay; SnapBox and SnapPoint clear and refill the list
		/// on every call.
		/// </summary>
		private readonly List<Guide> _guides = new List<Guide>();
		/// <summary>
		/// Snap targets on the X axis: left, centre and right of every candidate object and
		/// artboard, each paired with its rectangle so a guide can span both shapes.
		/// </summary>
		private readonly List<KeyValuePair<double, Rect>> _tx = new List<KeyValuePair<double, Rect>>();
		/// <summary>
		/// Snap targets on the Y axis: top, middle and bottom, stored like _tx.
		/// </summary>
		private readonly List<KeyValuePair<double, Rect>> _ty = new List<KeyValuePair<double, Rect>>();
		/// <summary>
		/// _ticking records whether OnTick is subscribed to the frame callback; _zoomAnim whether a
		/// zoom animation is running.
		/// </summary>
		private bool _ticking, _zoomAnim;
		private DateTime _zoomStart;
		/// <summary>
		/// Start and target zoom of the running animation.
		/// </summary>
		private double _z0, _z1;
		/// <summary>
		/// Screen point held fixed during a zoom animation, and the document points it shows at the
		/// start (_d0) and the end (_d1).
		/// </summary>
		private Point _anchorS, _d0, _d1;
		/// <summary>
		/// Document-space corners of the previously drawn selection box, from which the overlay box
		/// animates toward the new one.
		/// </summary>
		private Point[] _glideFrom;
		private DateTime _glideStart;
		/// <summary>
		/// Last box drawn by DrawBox; StartGlide uses it as the start of the next glide.
		/// </summary>
		private SelBox _lastBox;
		/// <summary>
		/// Objects to flash with the time they were added; their outlines fade out over 600 ms.
		/// </summary>
		private readonly List<KeyValuePair<VObject, DateTime>> _flash = new List<KeyValuePair<VObject, DateTime>>();

		/// <summary>
		/// Starts with a new 1920 × 1080 document and registers the three drawing visuals as
		/// children so WPF renders them.
		/// </summary>
		public VectorCanvas() {
			Doc = VDoc.New("Artboard 1", 1920, 1080);
			_vis = new VisualCollection(this);
			_vis.Add(_back); _vis.Add(_content); _vis.Add(_over);
			Focusable = true; FocusVisualStyle = null;
			ClipToBounds = true; AllowDrop = true;
			// The first size change wider than 50 px fits the artboard once; every size change
			// refreshes the view because the background, grid and rulers depend on the element
			// size.
			SizeChanged += delegate { if (!_fitted && ActualWidth > 50) { _fitted = true; FitBoard(false); } RefreshView(); };
		}

		/// <summary>
		/// The visual-children overrides are what make the three DrawingVisuals part of the visual
		/// tree.
		/// </summary>
		protected override int VisualChildrenCount { get { return _vis.Count; } }
		protected override Visual GetVisualChild(int index) { return _vis[index]; }

		protected override void OnRender(DrawingContext dc) {
			// catches clicks on empty pasteboard
			dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
		}

		/// <summary>
		/// Falls back to a fixed teal when no theme is loaded.
		/// </summary>
		private Color Accent { get { return Theme.Current == null ? Color.FromRgb(79, 179, 154) : Theme.Current.Accent; } }

		// -----------------------------------------------------------------
		// coordinates, document and selection
		// -----------------------------------------------------------------
		public Point ToDoc(Point s) { return new Point((s.X - _pan.X) / _zoom, (s.Y - _pan.Y) / _zoom); }
		public Point ToScreen(Point d) { return new Point(d.X * _zoom + _pan.X, d.Y * _zoom + _pan.Y); }

		/// <summary>
		/// Swaps in a new document and restores the selection by id; ids that the new document does
		/// not contain are silently dropped.
		/// </summary>
		public void SetDoc(VDoc doc, List<int> selIds) {
			// Text, pen and drag state still refer to the old document's objects, so it is
			// discarded before the swap.
			CancelInteraction();
			Doc = doc;
			// The active board is reset only when it no longer exists in the new document.
			if (ActiveBoard >= doc.Boards.Count) ActiveBoard = 0;
			Sel.Clear(); SelAnchors.Clear();
			if (selIds != null) {
				foreach (int id in selIds) {
					VObject o = doc.FindById(id);
					if (o != null) Sel.Add(o);
				}
			}
			// The previous box belongs to the old document, so the selection appears without a
			// glide.
			_glideFrom = null;
			Refresh();
			RaiseSel();
		}

		/// <summary>
		/// Drops in-progress text, pen, pencil and creation state without committing or removing
		/// anything; objects already added to the document (a pen path or a shape being created)
		/// stay in it.
		/// </summary>
		public void CancelInteraction() {
			if (_editor != null && EditorLayer != null) EditorLayer.Children.Remove(_editor);
			_editor = null; _editing = null;
			_pen = null; _pencil = null; _creating = null;
			_mode = Mode.None;
			_guides.Clear();
			if (IsMouseCaptured) ReleaseMouseCapture();
		}

		/// <summary>
		/// Ids in selection order; the counterpart of SetDoc's selIds argument.
		/// </summary>
		public List<int> SelIds() {
			List<int> l = new List<int>();
			foreach (VObject o in Sel) l.Add(o.Id);
			return l;
		}

		/// <summary>
		/// Replaces the selection and clears anchor picks; _multiAngle is reset so a new
		/// multi-selection box starts axis-aligned.
		/// </summary>
		public void Select(IEnumerable<VObject> objs) {
			Sel.Clear(); Sel.AddRange(objs);
			SelAnchors.Clear();
			_multiAngle = 0;
			// The glide must be set up before RenderOverlay so the very first frame already draws
			// from the previous box.
			StartGlide();
			RenderOverlay();
			RaiseSel();
		}

		public void SelectOne(VObject o) { Select(o == null ? new VObject[0] : new VObject[] { o }); }

		private void RaiseSel() { if (SelChanged != null) SelChanged(); }
		private void RaiseBefore() { if (BeforeEdit != null) BeforeEdit(); }
		private void RaiseEdited() { if (Edited != null) Edited(); }
		private void Say(string s) { if (Message != null) Message(s); }

		/// <summary>
		/// Adds a timestamped entry and starts the ticker, which keeps redrawing the overlay until
		/// every flash has faded.
		/// </summary>
		public void Flash(VObject o) {
			_flash.Add(new KeyValuePair<VObject, DateTime>(o, DateTime.Now));
			EnsureTicker();
		}

		/// <summary>
		/// Redraws all three layers; needed after any document change, whereas view changes only
		/// need RefreshView.
		/// </summary>
		public void Refresh() {
			RenderBack();
			RenderContent();
			RenderOverlay();
		}

		/// <summary>
		/// For pan and zoom only: the content layer is re-positioned by its transform rather than
		/// redrawn, while the screen-space background and overlay are redrawn and the text editor
		/// is moved.
		/// </summary>
		public void RefreshView() {
			_content.Transform = new MatrixTransform(View);
			RenderBack();
			RenderOverlay();
			if (_editor != null) PlaceEditor();
			if (ViewChanged != null) ViewChanged();
		}

		/// <summary>
		/// Draws every object in document units; in outline mode the pen width is 1 / zoom so it
		/// becomes exactly 1 screen pixel after the View transform, e.g. 2 units at zoom 0.5.
		/// </summary>
		public void RenderContent() {
			using (var dc = _content.RenderOpen()) {
				if (OutlineMode) {
					var p = new Pen(new SolidColorBrush(Color.FromRgb(48, 48, 48)), 1 / _zoom);
					foreach (VObject o in Doc.All()) {
						// The text under edit is left out because the TextBox shows its text
						// instead.
						if (o is VGroup || o.Hidden || o == _editing) continue;
						dc.DrawGeometry(null, p, Geo.WorldGeometry(o));
					}
				} else Render.DrawAll(dc, Doc, _editing);
			}
			// The transform is applied again after redrawing so the content always uses the
			// current view.
			_content.Transform = new MatrixTransform(View);
		}

		/// <summary>
		/// Everything here is in screen coordinates, which is why RefreshView must redraw it on
		/// every pan or zoom.
		/// </summary>
		private void RenderBack() {
			Palette p = Theme.Current;
			using (var dc = _back.RenderOpen()) {
				Rect all = new Rect(0, 0, Math.Max(1, ActualWidth), Math.Max(1, ActualHeight));
				dc.DrawRectangle(new SolidColorBrush(p == null ? Colors.DimGray : Theme.Mix(p.Canvas, Colors.White, 0.06)), null, all);
				var tf = new Typeface(Theme.UiFont, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
				for (int bi = 0; bi < Doc.Boards.Count; bi++) {
					Artboard ab = Doc.Boards[bi];
					Rect r = new Rect(ToScreen(new Point(ab.X, ab.Y)), ToScreen(new Point(ab.X + ab.W, ab.Y + ab.H)));
					// drop shadow: a few offset rounded layers
					for (int s = 1; s <= 4; s++) {
						// Four shadow layers, each 1.5 px larger per side and 1 px lower than the
						// last, with alpha 26 − 5s: 21, 16, 11 and 6 for s = 1..4.
						Rect sh = r; sh.Inflate(s * 1.5, s * 1.5); sh.Offset(0, s);
						dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb((byte)(26 - s * 5), 0, 0, 0)), null, sh, 2 + s, 2 + s);
					}
					// The checkerboard shows through a partly or fully transparent background; a
					// fully opaque background skips it.
					if (ab.Background.A < 255) DrawChecker(dc, r);
					if (ab.Background.A > 0) dc.DrawRectangle(new SolidColorBrush(ab.Background), null, r);
					if (ShowGrid) DrawGrid(dc, ab, r);
					bool active = bi == ActiveBoard;
					string lab = ab.Name + "   " + Geo.F(Math.Round(ab.W)) + " × " + Geo.F(Math.Round(ab.H));
					FormattedText ft = new FormattedText(lab, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, tf, 11.5, new SolidColorBrush(active ? Accent : (p == null ? Colors.Gray : p.SubText)));
					dc.DrawText(ft, new Point(r.X, r.Y - ft.Height - 5));
					// The active board gets an accent outline only when there are several boards.
					if (active && Doc.Boards.Count > 1) {
						dc.DrawRectangle(null, new Pen(new SolidColorBrush(Color.FromArgb(144, Accent.R, Accent.G, Accent.B)), 1), new Rect(r.X - 0.5, r.Y - 0.5, r.Width + 1, r.Height + 1));
					}
				}
			}
		}

		/// <summary>
		/// A 16 × 16 tile of white with two light grey 8 × 8 squares on the diagonal, tiled in
		/// absolute screen units so the checker size does not change with zoom.
		/// </summary>
		private void DrawChecker(DrawingContext dc, Rect r) {
			var tile = new DrawingBrush();
			var g = new GeometryGroup();
			g.Children.Add(new RectangleGeometry(new Rect(0, 0, 8, 8)));
			g.Children.Add(new RectangleGeometry(new Rect(8, 8, 8, 8)));
			var dg = new DrawingGroup();
			dg.Children.Add(new GeometryDrawing(Brushes.White, null, new RectangleGeometry(new Rect(0, 0, 16, 16))));
			dg.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromRgb(228, 228, 228)), null, g));
			tile.Drawing = dg; tile.TileMode = TileMode.Tile;
			tile.Viewport = new Rect(0, 0, 16, 16); tile.ViewportUnits = BrushMappingMode.Absolute;
			dc.DrawRectangle(tile, null, r);
		}

		/// <summary>
		/// Grid lines start at the board origin; the step doubles until lines are at least 7 screen
		/// px apart, e.g. GridSize 20 at zoom 0.1 is 2 px, then 40 gives 4 px and 80 gives 8 px, so
		/// 80 is used.
		/// </summary>
		private void DrawGrid(DrawingContext dc, Artboard ab, Rect r) {
			double step = GridSize;
			while (step * _zoom < 7) step *= 2;
			dc.PushClip(new RectangleGeometry(r));
			var minor = new Pen(new SolidColorBrush(Color.FromArgb(30, 64, 96, 128)), 1);
			var major = new Pen(new SolidColorBrush(Color.FromArgb(58, 64, 96, 128)), 1);
			minor.Freeze(); major.Freeze();
			int i = 0;
			// The tiny epsilon keeps the line on the far edge from being lost to floating-point
			// accumulation; every fifth line counted from the origin is drawn darker.
			for (double x = ab.X; x <= ab.X + ab.W + 0.000001; x += step, i++) {
				// Rounding and adding 0.5 centres a 1 px line on a pixel so it is drawn sharp
				// instead of blurred over two pixels.
				double sx = Math.Round(ToScreen(new Point(x, 0)).X) + 0.5;
				dc.DrawLine(i % 5 == 0 ? major : minor, new Point(sx, r.Top), new Point(sx, r.Bottom));
			}
			i = 0;
			for (double y = ab.Y; y <= ab.Y + ab.H + 0.000001; y += step, i++) {
				double sy = Math.Round(ToScreen(new Point(0, y)).Y) + 0.5;
				dc.DrawLine(i % 5 == 0 ? major : minor, new Point(r.Left, sy), new Point(r.Right, sy));
			}
			dc.Pop();
		}

		/// <summary>
		/// Everything is in screen coordinates; rulers are drawn last so they cover content, guides
		/// and labels.
		/// </summary>
		public void RenderOverlay() {
			Color acc = Accent;
			var bacc = new SolidColorBrush(acc);
			var handlePen = new Pen(bacc, 1);
			var outlinePen = new Pen(bacc, 1.6);
			using (var dc = _over.RenderOpen()) {
				// During a move, scale or rotate, DrawBox draws the frame without handles.
				bool moving = _mode == Mode.Move || _mode == Mode.Scale || _mode == Mode.Rotate;
				// hover outline (subtle)
				if (_hover != null && !Sel.Contains(_hover) && _mode == Mode.None && _editing == null)
					DrawOutline(dc, _hover, outlinePen);
				foreach (VObject o in Sel) if (o != _editing) DrawOutline(dc, o, handlePen);
				// flashes from paste
				for (int f = _flash.Count - 1; f >= 0; f--) {
					double t = (DateTime.Now - _flash[f].Value).TotalMilliseconds / 600.0;
					if (t >= 1) { _flash.RemoveAt(f); continue; }
					var p = new Pen(new SolidColorBrush(Color.FromArgb((byte)(255 * (1 - t)), acc.R, acc.G, acc.B)), 1 + 4 * (1 - t));
					DrawOutline(dc, _flash[f].Key, p);
				}
				// The box appears under the Select tool, and also during a Move, which the Direct
				// tool can start too, but not with Direct as the current tool.
				if (_tool == VTool.Select || _mode == Mode.Move) {
					if (Sel.Count > 0 && _editing == null && _pen == null && _tool != VTool.Direct)
						DrawBox(dc, CurrentBox(), acc, moving);
				}
				if (_tool == VTool.Direct) DrawAnchors(dc, acc);
				if (_pen != null) DrawPenPreview(dc, acc);
				if (_pencil != null && _pencil.Count > 1) {
					StreamGeometry sg = new StreamGeometry();
					using (StreamGeometryContext c = sg.Open()) {
						c.BeginFigure(ToScreen(_pencil[0]), false, false);
						for (int q = 1; q < _pencil.Count; q++) c.LineTo(ToScreen(_pencil[q]), true, true);
					}
					dc.DrawGeometry(null, new Pen(bacc, 1.5), sg);
				}
				if (_mode == Mode.Marquee || _mode == Mode.ZoomRect) {
					// The marquee spans from the press point to the latest pointer position.
					Rect rb = new Rect(_downS, ToScreen(_lastD));
					dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(24, acc.R, acc.G, acc.B)), new Pen(bacc, 1) { DashStyle = new DashStyle(new double[] { 3, 3 }, 0) }, rb);
				}
				// guides
				var gm = new Pen(new SolidColorBrush(GuideColor), 1);
				foreach (Guide g in _guides) {
					// Each guide extends 8 px beyond both ends of the span between the moving
					// rectangle and its target.
					if (g.Vertical) { double sx = Math.Round(ToScreen(new Point(g.Pos, 0)).X) + 0.5; dc.DrawLine(gm, new Point(sx, ToScreen(new Point(0, g.From)).Y - 8), new Point(sx, ToScreen(new Point(0, g.To)).Y + 8)); }
					else { double sy = Math.Round(ToScreen(new Point(0, g.Pos)).Y) + 0.5; dc.DrawLine(gm, new Point(ToScreen(new Point(g.From, 0)).X - 8, sy), new Point(ToScreen(new Point(g.To, 0)).X + 8, sy)); }
				}
				// live readout near the pointer
				if (_readout != null && _mode != Mode.None) {
					// The label is placed 16 px right of and 18 px below the pointer.
					DrawLabel(dc, _readout, ToScreen(_lastD) + new Vector(16, 18));
				}
				// an empty document gets a hint of what to do
				if (Doc.Items.Count == 0 && _editing == null && _mode == Mode.None) DrawEmptyHint(dc);
				// rulers
				if (ShowRulers) DrawRulers(dc);
			}
		}

		/// <summary>
		/// White semibold text on a dark, mostly opaque rounded rectangle with 6 px horizontal and
		/// 3 px vertical padding.
		/// </summary>
		private void DrawLabel(DrawingContext dc, string text, Point at) {
			FormattedText ft = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface(Theme.UiFont, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal), 11, System.Windows.Media.Brushes.White);
			Rect r = new Rect(at.X, at.Y, ft.Width + 12, ft.Height + 6);
			dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(224, 27, 24, 18)), null, r, 4, 4);
			dc.DrawText(ft, new Point(r.X + 6, r.Y + 3));
		}

		/// <summary>A faint note in the empty working area, drawn on the overlay
		/// while the document has no objects.</summary>
		private void DrawEmptyHint(DrawingContext dc) {
			Artboard ab = Board;
			Rect r = new Rect(ToScreen(new Point(ab.X, ab.Y)), ToScreen(new Point(ab.X + ab.W, ab.Y + ab.H)));
			// The hint is skipped when the board on screen is smaller than 260 × 120 px.
			if (r.Width < 260 || r.Height < 120) return;
			// A background counts as dark when it is not fully transparent and its average channel
			// is below 110, e.g. (40, 40, 60) averages 46, so the light text colours are used.
			bool dark = ab.Background.A > 0 && ((ab.Background.R + ab.Background.G + ab.Background.B) / 3) < 110;
			Brush head = new SolidColorBrush(dark ? Color.FromRgb(240, 236, 225) : Color.FromRgb(58, 54, 44));
			Brush body = new SolidColorBrush(dark ? Color.FromRgb(179, 171, 149) : Color.FromRgb(138, 132, 116));
			FormattedText top = new FormattedText("An empty artboard", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface(Theme.Serif, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), 26, head);
			FormattedText sub = new FormattedText("Draw a rectangle (M), an ellipse (L) or a path with the pen (P).\nYou can also drop an SVG or a picture here.", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface(Theme.UiFont, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), 13, body);
			sub.TextAlignment = TextAlignment.Center;
			sub.LineHeight = 20;
			double cy = r.Y + r.Height / 2;
			dc.DrawText(top, new Point(r.X + r.Width / 2 - top.Width / 2, cy - top.Height - 6));
			// The subtitle is centre-aligned, so its origin X is the board's centre rather than
			// its left edge.
			dc.DrawText(sub, new Point(r.X + r.Width / 2, cy + 4));
		}

		/// <summary>
		/// Recurses into groups; text and images are outlined by their transformed local box, every
		/// other shape by its world geometry with the view appended.
		/// </summary>
		private void DrawOutline(DrawingContext dc, VObject o, Pen pen) {
			if (o.Hidden) return;
			VGroup g = o as VGroup;
			if (g != null) { foreach (VObject c in g.Children) DrawOutline(dc, c, pen); return; }
			VShape s = o as VShape;
			if (s is VText || s is VImage) {
				Matrix m = s.Frame() * View;
				Rect b = s.LocalBox;
				StreamGeometry sg = new StreamGeometry();
				using (StreamGeometryContext c = sg.Open()) {
					c.BeginFigure(m.Transform(b.TopLeft), false, true);
					c.LineTo(m.Transform(b.TopRight), true, false);
					c.LineTo(m.Transform(b.BottomRight), true, false);
					c.LineTo(m.Transform(b.BottomLeft), true, false);
				}
				// Text also shows its baseline, except under the Select tool.
				if (s is VText && _tool != VTool.Select) {
					VText t = (VText)s;
					// The local box is centred on the origin, so its top is −H/2 and the baseline,
					// measured from the top, sits at −H/2 + Baseline.
					Point bl = m.Transform(new Point(-t.W / 2, -t.H / 2 + t.Baseline));
					Point br = m.Transform(new Point(t.W / 2, -t.H / 2 + t.Baseline));
					dc.DrawLine(pen, bl, br);
				}
				dc.DrawGeometry(null, pen, sg);
				return;
			}
			// The view is set on a clone so the geometry returned by WorldGeometry is not
			// modified; its own transform is kept and View is appended after it.
			Geometry geo = Geo.WorldGeometry(o).Clone();
			Matrix outer = geo.Transform != null ? geo.Transform.Value : Matrix.Identity;
			geo.Transform = new MatrixTransform(outer * View);
			dc.DrawGeometry(null, pen, geo);
		}

		private static readonly Color GuideColor = Color.FromRgb(226, 85, 122);

		/// <summary>Bounds of the current selection in document space, honouring the
		/// current angle.</summary>
		public SelBox CurrentBox() {
			SelBox b = new SelBox();
			if (Sel.Count == 0) return b;
			// One object is boxed in its own rotated frame, several in _multiAngle; each object's
			// bounds are measured at that angle and united.
			double ang = Sel.Count == 1 ? Sel[0].Rot : _multiAngle;
			Rect r = Rect.Empty;
			foreach (VObject o in Sel) r = Geo.Union(r, Geo.BoundsIn(o, ang));
			// When every object has empty bounds the returned box stays invalid and nothing is
			// drawn.
			if (r.IsEmpty) return b;
			b.R = r; b.Angle = ang; b.Valid = true;
			return b;
		}

		/// <summary>
		/// Draws the frame, then eight square handles and a rotation knob; handles are hidden while
		/// moving and when any selected object is locked.
		/// </summary>
		private void DrawBox(DrawingContext dc, SelBox b, Color acc, bool interacting) {
			if (!b.Valid) return;
			Point[] c = new Point[4];
			for (int i = 0; i < 4; i++) c[i] = ToScreen(b.Corner(i));
			// pop‑in glide on the overlay only
			if (_glideFrom != null) {
				// The glide lasts 160 ms with a cubic ease-out e = 1 − (1 − t)³; halfway through
				// (t = 0.5) e = 0.875, so the box covers most of the distance early.
				double t = (DateTime.Now - _glideStart).TotalMilliseconds / 160.0;
				if (t >= 1) _glideFrom = null; else {
					double e = 1 - Math.Pow(1 - t, 3);
					for (int i = 0; i < 4; i++) { Point s = ToScreen(_glideFrom[i]); c[i] = new Point(s.X + (c[i].X - s.X) * e, s.Y + (c[i].Y - s.Y) * e); }
				}
			}
			// The real box is stored, not the gliding corners, so the next glide starts from where
			// this box ends.
			_lastBox = b;
			var br = new SolidColorBrush(acc);
			var pen = new Pen(br, 1);
			StreamGeometry sg = new StreamGeometry();
			using (StreamGeometryContext x = sg.Open()) {
				x.BeginFigure(c[0], false, true); x.LineTo(c[1], true, false); x.LineTo(c[2], true, false); x.LineTo(c[3], true, false);
			}
			dc.DrawGeometry(null, pen, sg);
			if (interacting && _mode != Mode.Move) return;
			if (_mode == Mode.Move) return;
			foreach (VObject o in Sel) if (o.Locked) return;
			Point[] mids = HandlePoints(c);
			for (int i = 0; i < 8; i++) {
				// Handles are 7 × 7 squares snapped to whole pixels.
				Rect hr = new Rect(Math.Round(mids[i].X) - 3.5, Math.Round(mids[i].Y) - 3.5, 7, 7);
				dc.DrawRectangle(Brushes.White, pen, hr);
			}
			// rotation handle
			Point mt = mids[1];
			Point knob = RotHandle(c);
			dc.DrawLine(pen, mt, knob);
			dc.DrawEllipse(Brushes.White, pen, knob, 4.5, 4.5);
		}

		/// <summary>
		/// Even indices are the corners c0..c3 and odd indices the edge midpoints between them, so
		/// handle h's opposite is (h + 4) % 8 and index 1 is the midpoint of edge c0–c1 where the
		/// knob attaches.
		/// </summary>
		private static Point[] HandlePoints(Point[] c) {
			return new Point[] { c[0], Mid(c[0], c[1]), c[1], Mid(c[1], c[2]), c[2], Mid(c[2], c[3]), c[3], Mid(c[3], c[0]) };
		}
		private static Point Mid(Point a, Point b) { return new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2); }
		/// <summary>
		/// The knob sits 24 px beyond the top-edge midpoint, along the line from the bottom
		/// midpoint, so it follows rotation and flipping; a zero-height box falls back to straight
		/// up.
		/// </summary>
		private static Point RotHandle(Point[] c) {
			Point top = Mid(c[0], c[1]), bot = Mid(c[3], c[2]);
			Vector v = top - bot;
			if (v.Length < 1e-6) v = new Vector(0, -1);
			v.Normalize(); return top + v * 24;
		}

		// -----------------------------------------------------------------
		// path editing overlays
		// -----------------------------------------------------------------
		private void DrawAnchors(DrawingContext dc, Color acc) {
			// Every anchor of every selected object is drawn as a square, filled when selected;
			// handle lines appear only for selected anchors and their neighbours.
			var bacc = new SolidColorBrush(acc);
			var pen = new Pen(bacc, 1);
			foreach (VObject o in Sel) {
				var subs = AnchorsOf(o);
				if (subs == null) continue;
				for (int si = 0; si < subs.Count; si++) {
					SubPath sp = subs[si];
					for (int i = 0; i < sp.Pts.Count; i++) {
						Anchor a = sp.Pts[i];
						bool sel = IsAnchorSelected(o, si, i);
						Point ps = ToScreen(a.P);
						// handle lines for selected anchors and their neighbours
						if (sel || NeighbourSelected(o, si, i, sp)) {
							// A handle equal to its anchor point (within 1e-9) counts as absent,
							// so no line or dot is drawn.
							if (!Geo.Near(a.In, a.P, 1e-9)) { Point h = ToScreen(a.In); dc.DrawLine(pen, ps, h); dc.DrawEllipse(bacc, null, h, 3, 3); }
							if (!Geo.Near(a.Out, a.P, 1e-9)) { Point h = ToScreen(a.Out); dc.DrawLine(pen, ps, h); dc.DrawEllipse(bacc, null, h, 3, 3); }
						}
						Rect r = new Rect(Math.Round(ps.X) - 3, Math.Round(ps.Y) - 3, 6, 6);
						dc.DrawRectangle(sel ? bacc : Brushes.White, pen, r);
					}
				}
			}
		}

		/// <summary>
		/// Neighbours wrap around the ends only on closed subpaths: on an open path of 4 anchors,
		/// anchor 3 gets (3 + 1) % 4 = 0, but i + 1 &lt; n is false, so a selected anchor 0 does
		/// not count.
		/// </summary>
		private bool NeighbourSelected(VObject o, int si, int i, SubPath sp) {
			int n = sp.Pts.Count;
			if (IsAnchorSelected(o, si, (i + 1) % n) && (sp.Closed || i + 1 < n)) return true;
			if (IsAnchorSelected(o, si, (i - 1 + n) % n) && (sp.Closed || i > 0)) return true;
			return false;
		}

		/// <summary>
		/// Linear search over all picked anchors; called for every drawn anchor.
		/// </summary>
		private bool IsAnchorSelected(VObject o, int si, int i) {
			foreach (AnchorRef r in SelAnchors) if (r.Obj == o && r.Sub == si && r.Index == i) return true;
			return false;
		}

		/// <summary>
		/// Paths expose their own subpaths; other shapes return anchors from a fresh ToPath
		/// conversion, so editing them requires EnsurePath to put that path into the document; text
		/// and images have none.
		/// </summary>
		private List<SubPath> AnchorsOf(VObject o) {
			VPath p = o as VPath; if (p != null) return p.Subs;
			VShape s = o as VShape;
			if (s != null && !(s is VText) && !(s is VImage)) return s.ToPath().Subs;
			return null;
		}

		/// <summary>
		/// Works on the last subpath of the pen path; the rubber band is drawn only while idle
		/// between clicks and only for an open subpath.
		/// </summary>
		private void DrawPenPreview(DrawingContext dc, Color acc) {
			var bacc = new SolidColorBrush(acc);
			var pen = new Pen(bacc, 1);
			SubPath sub = _pen.Subs[_pen.Subs.Count - 1];
			DrawOutline(dc, _pen, pen);
			if (_penMouseValid && sub.Pts.Count > 0 && _mode == Mode.None && !sub.Closed) {
				// rubber band preview from the last anchor to the pointer,
				// including its outgoing handle
				Anchor last = sub.Pts[sub.Pts.Count - 1];
				Point mouse = _penMouse;
				StreamGeometry sg = new StreamGeometry();
				using (StreamGeometryContext x = sg.Open()) {
					x.BeginFigure(ToScreen(last.P), false, false);
					// With an outgoing handle the preview is a cubic curve using Out as the first
					// control point and the pointer as both the second control point and the end.
					if (Geo.Near(last.Out, last.P, 1e-9)) x.LineTo(ToScreen(mouse), true, false);
					else x.BezierTo(ToScreen(last.Out), ToScreen(mouse), ToScreen(mouse), true, false);
				}
				dc.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromArgb(160, acc.R, acc.G, acc.B)), 1), sg);
			}
			for (int i = 0; i < sub.Pts.Count; i++) {
				Anchor a = sub.Pts[i];
				Point ps = ToScreen(a.P);
				bool last = i == sub.Pts.Count - 1;
				// Handles are shown for the last anchor and, while a closing drag shapes it, for
				// the first anchor.
				if (last || (i == 0 && _penClosing)) {
					if (!Geo.Near(a.In, a.P, 1e-9)) { Point h = ToScreen(a.In); dc.DrawLine(pen, ps, h); dc.DrawEllipse(bacc, null, h, 3, 3); }
					if (!Geo.Near(a.Out, a.P, 1e-9)) { Point h = ToScreen(a.Out); dc.DrawLine(pen, ps, h); dc.DrawEllipse(bacc, null, h, 3, 3); }
				}
				dc.DrawRectangle(last ? bacc : Brushes.White, pen, new Rect(Math.Round(ps.X) - 3, Math.Round(ps.Y) - 3, 6, 6));
			}
			// close hint
			if (sub.Pts.Count >= 2 && _penMouseValid) {
				Point first = ToScreen(sub.Pts[0].P);
				if ((first - ToScreen(_penMouse)).Length < CloseSnapPx)
					dc.DrawEllipse(null, new Pen(bacc, 1.5), first, 7, 7);
			}
		}

		// -----------------------------------------------------------------
		// rulers
		// -----------------------------------------------------------------
		private void DrawRulers(DrawingContext dc) {
			// Ruler band thickness in screen pixels; tick values are measured from the active
			// board's origin, not from the document origin.
			const double T = 18;
			Palette p = Theme.Current;
			Brush bg = new SolidColorBrush(p != null ? p.Window : Colors.Black);
			Pen line = new Pen(new SolidColorBrush(p != null ? p.Border : Colors.Gray), 1);
			Brush txt = new SolidColorBrush(p != null ? p.SubText : Colors.Gray);
			Pen tick = new Pen(txt, 1);
			double w = ActualWidth, h = ActualHeight;
			// With the element smaller than two band widths in either direction no rulers are
			// drawn.
			if (w < T * 2 || h < T * 2) return;
			dc.DrawRectangle(bg, null, new Rect(0, 0, w, T));
			dc.DrawRectangle(bg, null, new Rect(0, 0, T, h));
			dc.DrawLine(line, new Point(0, T - 0.5), new Point(w, T - 0.5));
			dc.DrawLine(line, new Point(T - 0.5, 0), new Point(T - 0.5, h));
			// nice step: smallest of 1,2,5,10,20,25,50,100,...
			Artboard ab = Board;
			double[] nice = { 1, 2, 5, 10, 20, 25, 50, 100, 200, 250, 500, 1000, 2000, 5000, 10000 };
			double major = nice[nice.Length - 1];
			// The major step is the first value at least 56 screen px long: at zoom 0.5, 100 gives
			// 50 px and fails, 200 gives 100 px, so major is 200 and minor 40; if none qualifies,
			// 10000 is kept.
			foreach (double n in nice) if (n * _zoom >= 56) { major = n; break; }
			double minor = major / 5;
			Typeface tf = new Typeface(Theme.UiFont, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
			// horizontal
			dc.PushClip(new RectangleGeometry(new Rect(T, 0, w - T, T)));
			// Visible range in document units relative to the board, starting after the corner
			// square.
			double start = ToDoc(new Point(T, 0)).X - ab.X, end = ToDoc(new Point(w, 0)).X - ab.X;
			// The start is floored to a multiple of the minor step so ticks land on round values.
			for (double v = Math.Floor(start / minor) * minor; v <= end; v += minor) {
				double sx = Math.Round(ToScreen(new Point(v + ab.X, 0)).X) + 0.5;
				// A tick is major when its value is an integer multiple of the major step, with
				// 1e-6 tolerance for the error of repeated additions.
				bool isMajor = Math.Abs(v / major - Math.Round(v / major)) < 1e-6;
				dc.DrawLine(tick, new Point(sx, isMajor ? 4 : 12), new Point(sx, T));
				if (isMajor) dc.DrawText(new FormattedText(Geo.F(Math.Round(v)), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, tf, 9.5, txt), new Point(sx + 3, 1));
			}
			// live position line
			if (_lastD != default(Point)) {
				Point lp = ToScreen(_lastD);
				double sx = lp.X;
				dc.DrawLine(new Pen(new SolidColorBrush(Accent), 1), new Point(sx, 0), new Point(sx, T));
			}
			dc.Pop();
			// vertical
			dc.PushClip(new RectangleGeometry(new Rect(0, T, T, h - T)));
			start = ToDoc(new Point(0, T)).Y - ab.Y; end = ToDoc(new Point(0, h)).Y - ab.Y;
			for (double v = Math.Floor(start / minor) * minor; v <= end; v += minor) {
				double sy = Math.Round(ToScreen(new Point(0, v + ab.Y)).Y) + 0.5;
				bool isMajor = Math.Abs(v / major - Math.Round(v / major)) < 1e-6;
				dc.DrawLine(tick, new Point(isMajor ? 4 : 12, sy), new Point(T, sy));
				if (isMajor) {
					FormattedText ft = new FormattedText(Geo.F(Math.Round(v)), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, tf, 9.5, txt);
					// Labels on the vertical ruler are rotated −90° about their own origin so they
					// read upward along the band.
					dc.PushTransform(new RotateTransform(-90, 1, sy - 3));
					dc.DrawText(ft, new Point(1, sy - 3)); dc.Pop();
				}
			}
			if (_lastD != default(Point)) {
				double sy = ToScreen(_lastD).Y;
				dc.DrawLine(new Pen(new SolidColorBrush(Accent), 1), new Point(0, sy), new Point(T, sy));
			}
			dc.Pop();
			// corner square
			dc.DrawRectangle(bg, null, new Rect(0, 0, T, T));
		}

		// -----------------------------------------------------------------
		// view
		// -----------------------------------------------------------------
		public void FitBoard(bool animate) {
			// Fits the active board, clamped as in Board.
			Artboard ab = Board;
			FitRect(new Rect(ab.X, ab.Y, ab.W, ab.H), animate);
		}

		/// <summary>
		/// Zoom makes the rectangle fit inside a 56 px margin (74 px with rulers), clamped to
		/// 0.02..64: a 1920 × 1080 board in a 1200 × 800 view with rulers gives min(1052 / 1920,
		/// 652 / 1080) = 0.548.
		/// </summary>
		public void FitRect(Rect r, bool animate) {
			double w = Math.Max(100, ActualWidth), h = Math.Max(100, ActualHeight);
			double margin = 56 + (ShowRulers ? 18 : 0);
			double z = Math.Min((w - 2 * margin) / Math.Max(1, r.Width), (h - 2 * margin) / Math.Max(1, r.Height));
			z = Math.Max(0.02, Math.Min(64, z));
			// The centre is shifted by half a ruler band so the rectangle is centred in the area
			// beside the rulers.
			Point center = new Point(w / 2 + (ShowRulers ? 9 : 0), h / 2 + (ShowRulers ? 9 : 0));
			Point focus = new Point(r.X + r.Width / 2, r.Y + r.Height / 2);
			// The screen centre stays fixed while the document point shown there moves from its
			// current value to the rectangle's centre.
			StartZoom(z, center, ToDoc(center), focus, animate);
		}

		/// <summary>
		/// While an animation runs the factor applies to its target zoom, so quick wheel steps
		/// accumulate instead of starting from an intermediate value; the point under the pointer
		/// stays put.
		/// </summary>
		public void ZoomAt(double factor, Point screen, bool animate) {
			double cur = _zoomAnim ? _z1 : _zoom;
			double nz = Math.Max(0.02, Math.Min(64, cur * factor));
			Point d = ToDoc(screen);
			StartZoom(nz, screen, d, d, animate);
		}

		public void ZoomTo(double z, bool animate) {
			Point c = new Point(ActualWidth / 2, ActualHeight / 2);
			Point d = ToDoc(c);
			StartZoom(Math.Max(0.02, Math.Min(64, z)), c, d, d, animate);
		}

		public void ZoomCenter(double factor) { ZoomAt(factor, new Point(ActualWidth / 2, ActualHeight / 2), true); }

		/// <summary>
		/// Pan is solved so d1 lands on the given screen point: pan = screen − d1 × z, e.g. screen
		/// (400, 300), d1 (100, 50), z 2 gives pan (200, 200).
		/// </summary>
		private void StartZoom(double z, Point screen, Point d0, Point d1, bool animate) {
			if (!animate) {
				_zoomAnim = false; _zoom = z;
				_pan = (Vector)screen - new Vector(d1.X * z, d1.Y * z);
				RefreshView(); return;
			}
			// For an animated zoom only the endpoints are stored; OnTick interpolates them each
			// frame.
			_z0 = _zoom; _z1 = z; _anchorS = screen; _d0 = d0; _d1 = d1;
			_zoomStart = DateTime.Now; _zoomAnim = true;
			EnsureTicker();
		}

		/// <summary>
		/// Subscribes the frame callback at most once; OnTick removes it when nothing is left to
		/// animate.
		/// </summary>
		private void EnsureTicker() {
			if (_ticking) return;
			_ticking = true;
			CompositionTarget.Rendering += OnTick;
		}

		/// <summary>
		/// Zoom is interpolated in log space so each step scales by the same ratio: from 0.5 to 2
		/// at k = 0.5 it gives 1, the geometric mean, and the pan is re-solved each frame from the
		/// interpolated document point.
		/// </summary>
		private void OnTick(object sender, EventArgs e) {
			bool again = false;
			if (_zoomAnim) {
				double t = Math.Min(1, (DateTime.Now - _zoomStart).TotalMilliseconds / ZoomMs);
				double k = 1 - Math.Pow(1 - t, 3);
				_zoom = Math.Exp(Math.Log(_z0) + (Math.Log(_z1) - Math.Log(_z0)) * k);
				Point d = new Point(_d0.X + (_d1.X - _d0.X) * k, _d0.Y + (_d1.Y - _d0.Y) * k);
				_pan = (Vector)_anchorS - new Vector(d.X * _zoom, d.Y * _zoom);
				RefreshView();
				if (t >= 1) _zoomAnim = false; else again = true;
			}
			else if (_glideFrom != null || _flash.Count > 0) { RenderOverlay(); again = _glideFrom != null || _flash.Count > 0; }
			// Unsubscribing stops the per-frame callbacks once no zoom, glide or flash remains.
			if (!again) { CompositionTarget.Rendering -= OnTick; _ticking = false; }
		}

		/// <summary>
		/// Glides from the last drawn box only when both boxes are valid and something is selected.
		/// </summary>
		private void StartGlide() {
			SelBox to = CurrentBox();
			if (_lastBox.Valid && to.Valid && Sel.Count > 0) {
				_glideFrom = new Point[4];
				for (int i = 0; i < 4; i++) _glideFrom[i] = _lastBox.Corner(i);
				_glideStart = DateTime.Now; EnsureTicker();
			} else _glideFrom = null;
			// An invalid new box becomes _lastBox so the next selection appears without a glide; a
			// valid one is stored later by DrawBox.
			if (!to.Valid) _lastBox = to;
		}

		// -----------------------------------------------------------------
		// input
		// -----------------------------------------------------------------
		protected override void OnMouseWheel(MouseWheelEventArgs e) {
			// Ctrl or Alt zooms by 1.0015^Delta (one 120 notch ≈ 1.197); Shift pans horizontally
			// and no modifier pans vertically, 0.6 px per Delta unit, i.e. 72 px per notch.
			base.OnMouseWheel(e);
			Point p = e.GetPosition(this);
			ModifierKeys mk = Keyboard.Modifiers;
			if ((mk & (ModifierKeys.Alt | ModifierKeys.Control)) != 0) {
				double f = Math.Pow(1.0015, e.Delta);
				ZoomAt(f, p, true);
			} else if ((mk & ModifierKeys.Shift) != 0) { _pan.X += e.Delta * 0.6; RefreshView(); }
			else { _pan.Y += e.Delta * 0.6; RefreshView(); }
			e.Handled = true;
		}

		// -----------------------------------------------------------------
		// hit testing
		// -----------------------------------------------------------------
		/// <summary>Returns the topmost editable object under <paramref name="d"/>.
		/// When <paramref name="leaf"/> is false groups resolve to their root.</summary>
		public VObject HitTest(Point d, bool leaf) {
			// Items are tested from the last, which is treated as topmost, down to the first; leaf
			// mode returns the deepest hit object, otherwise the top-level item that contains it.
			for (int i = Doc.Items.Count - 1; i >= 0; i--) {
				VObject h = HitRec(Doc.Items[i], d, leaf);
				if (h != null) return leaf ? h : Doc.Items[i];
			}
			return null;
		}
		/// <summary>
		/// Hidden, locked and currently edited objects are never hit, and a hidden or locked group
		/// hides all its children from hits as well.
		/// </summary>
		private VObject HitRec(VObject o, Point d, bool leaf) {
			if (o.Hidden || o.Locked || o == _editing) return null;
			VGroup g = o as VGroup;
			if (g != null) {
				for (int i = g.Children.Count - 1; i >= 0; i--) {
					VObject h = HitRec(g.Children[i], d, leaf);
					if (h != null) return leaf ? h : g;
				}
				return null;
			}
			if (!HitObj(o, d)) return null;
			return o;
		}

		/// <summary>Geometry based hit test, in world coordinates.</summary>
		public bool HitObj(VObject o, Point d) {
			// The 4 px screen tolerance is converted to document units, e.g. 8 units at zoom 0.5;
			// it widens the stroke test on both sides.
			double tol = 4.0 / _zoom;
			VGroup g = o as VGroup;
			if (g != null) { foreach (VObject c in g.Children) if (!c.Hidden && HitObj(c, d)) return true; return false; }
			VPath p = o as VPath;
			if (p != null) {
				if (p.AnchorCount == 0) return false; // nothing to paint
				Geometry geo = PathOps.Build(p.Subs, p.Rule);
				if (!p.Fill.IsNone && geo.FillContains(d)) return true;
				double w = (p.Stroke.Visible && !OutlineMode ? p.Stroke.Width : 0) + 2 * tol;
				return geo.StrokeContains(new Pen(Brushes.Black, w), d);
			}
			VShape s = (VShape)o;
			// Shapes are tested in their local frame by mapping the point through the inverse of
			// Frame, which absorbs rotation and scaling.
			Matrix m = s.Frame(); m.Invert();
			Point local = m.Transform(d);
			if (s is VText || s is VImage) {
				Rect b = s.LocalBox; b.Inflate(tol, tol);
				return b.Contains(local);
			}
			Geometry geo2 = s.LocalGeometry();
			// For shapes the fill counts only outside outline mode; stroke width counts only when
			// the stroke is visible and outline mode is off.
			if (!s.Fill.IsNone && !OutlineMode && geo2.FillContains(local)) return true;
			double w2 = (s.Stroke.Visible && !OutlineMode ? s.Stroke.Width : 0) + 2 * tol;
			return geo2.StrokeContains(new Pen(Brushes.Black, w2), local);
		}

		/// <summary>
		/// True when the point is on any visible, unlocked selected object, regardless of z order,
		/// so pressing inside the selection can move it even under another object.
		/// </summary>
		private bool SelHit(Point d) {
			foreach (VObject o in Sel) if (!o.Hidden && !o.Locked && HitObj(o, d)) return true;
			return false;
		}

		/// <returns>0‑7 resize, 8 rotate, -1 none.</returns>
		private int HitHandle(Point s) {
			// Handles are tested in screen space against the current box; returns −1 whenever any
			// selected object is locked, matching DrawBox hiding the handles.
			SelBox b = CurrentBox();
			if (!b.Valid) return -1;
			foreach (VObject o in Sel) if (o.Locked) return -1;
			Point[] c = new Point[4];
			for (int i = 0; i < 4; i++) c[i] = ToScreen(b.Corner(i));
			Point knob = RotHandle(c);
			// The knob is tested first with a 7 px radius, so it wins over handle 1 when both are
			// close.
			if ((knob - s).Length <= 7) return 8;
			Point[] mids = HandlePoints(c);
			for (int i = 0; i < 8; i++) if ((mids[i] - s).Length <= 6) return i;
			return -1;
		}

		// -----------------------------------------------------------------
		// snapping
		// -----------------------------------------------------------------
		private struct Guide { public bool Vertical; public double Pos, From, To; }

		/// <summary>
		/// Collects snap targets from visible top-level items that are neither excluded nor groups
		/// containing an excluded object, plus every artboard; it must run before SnapBox or
		/// SnapPoint during a gesture since they only read the lists.
		/// </summary>
		private void PrepareSnap(ICollection<VObject> exclude) {
			_tx.Clear(); _ty.Clear();
			foreach (VObject o in Doc.Items) {
				if (o.Hidden || exclude.Contains(o) || ContainsAny(o, exclude)) continue;
				AddTargets(Geo.Bounds(o));
			}
			foreach (Artboard b in Doc.Boards) AddTargets(b.Bounds);
		}

		/// <summary>
		/// Recursive test of whether any descendant of a group is in the set.
		/// </summary>
		private bool ContainsAny(VObject o, ICollection<VObject> set) {
			VGroup g = o as VGroup; if (g == null) return false;
			foreach (VObject c in g.Children) if (set.Contains(c) || ContainsAny(c, set)) return true;
			return false;
		}

		/// <summary>
		/// Each rectangle contributes its two edges and its centre on each axis.
		/// </summary>
		private void AddTargets(Rect r) {
			if (r.IsEmpty) return;
			_tx.Add(new KeyValuePair<double, Rect>(r.Left, r)); _tx.Add(new KeyValuePair<double, Rect>(r.X + r.Width / 2, r)); _tx.Add(new KeyValuePair<double, Rect>(r.Right, r));
			_ty.Add(new KeyValuePair<double, Rect>(r.Top, r)); _ty.Add(new KeyValuePair<double, Rect>(r.Y + r.Height / 2, r)); _ty.Add(new KeyValuePair<double, Rect>(r.Bottom, r));
		}

		/// <summary>
		/// Rounds to the nearest grid multiple, e.g. with size 20, 33 becomes 40 and 29 becomes 20.
		/// </summary>
		private double GridSnap(double v) { return Math.Round(v / GridSize) * GridSize; }

		/// <summary>Snaps a moving rectangle in document space.  Returns the delta
		/// to apply, and fills the guide list.</summary>
		private Vector SnapBox(Rect m) {
			// Grid snapping aligns the top-left corner; smart guides then override each axis when
			// any of the box's three lines lies within 6 screen px of a target, picking the
			// smallest offset, e.g. at zoom 1 a left edge at 97 and a target at 100 give +3.
			_guides.Clear();
			Vector d = new Vector();
			if (SnapToGrid) { d.X = GridSnap(m.Left) - m.Left; d.Y = GridSnap(m.Top) - m.Top; }
			if (!SmartGuides) return d;
			double tol = 6.0 / _zoom;
			double[] mx = { m.Left, m.X + m.Width / 2, m.Right };
			double[] my = { m.Top, m.Y + m.Height / 2, m.Bottom };
			double sx = double.MaxValue, sy = double.MaxValue;
			foreach (var t in _tx) foreach (double v in mx) { double dd = t.Key - v; if (Math.Abs(dd) < tol && Math.Abs(dd) < Math.Abs(sx)) sx = dd; }
			foreach (var t in _ty) foreach (double v in my) { double dd = t.Key - v; if (Math.Abs(dd) < tol && Math.Abs(dd) < Math.Abs(sy)) sy = dd; }
			if (sx != double.MaxValue) d.X = sx;
			if (sy != double.MaxValue) d.Y = sy;
			// Guides are computed from the final snapped rectangle, so only lines that actually
			// coincide (within 0.01) are drawn.
			Rect fin = m; fin.Offset(d);
			double[] fx = { fin.Left, fin.X + fin.Width / 2, fin.Right };
			double[] fy = { fin.Top, fin.Y + fin.Height / 2, fin.Bottom };
			AddGuides(fx, fy, fin);
			return d;
		}

		/// <summary>
		/// Each guide spans from the smaller start to the larger end of the moving rectangle and
		/// the target rectangle along the guide's length.
		/// </summary>
		private void AddGuides(double[] xs, double[] ys, Rect fin) {
			const double eps = 0.01;
			foreach (var t in _tx) foreach (double v in xs) if (Math.Abs(t.Key - v) < eps)
				_guides.Add(new Guide { Vertical = true, Pos = v, From = Math.Min(fin.Top, t.Value.Top), To = Math.Max(fin.Bottom, t.Value.Bottom) });
			foreach (var t in _ty) foreach (double v in ys) if (Math.Abs(t.Key - v) < eps)
				_guides.Add(new Guide { Vertical = false, Pos = v, From = Math.Min(fin.Left, t.Value.Left), To = Math.Max(fin.Right, t.Value.Right) });
		}

		/// <summary>Snaps a single point (pencil, pen, create end).</summary>
		private Point SnapPoint(Point p) {
			// Same scheme as SnapBox for a single point; holding Ctrl suppresses smart guides but
			// not grid snapping, and guides are measured against a zero-size rectangle at the
			// point.
			_guides.Clear();
			if (SnapToGrid) p = new Point(GridSnap(p.X), GridSnap(p.Y));
			if (!SmartGuides || (Mods & ModifierKeys.Control) != 0) return p;
			double tol = 6.0 / _zoom;
			double sx = double.MaxValue, sy = double.MaxValue;
			foreach (var t in _tx) { double d = t.Key - p.X; if (Math.Abs(d) < tol && Math.Abs(d) < Math.Abs(sx)) sx = d; }
			foreach (var t in _ty) { double d = t.Key - p.Y; if (Math.Abs(d) < tol && Math.Abs(d) < Math.Abs(sy)) sy = d; }
			if (sx != double.MaxValue) p.X += sx;
			if (sy != double.MaxValue) p.Y += sy;
			AddGuides(new double[] { p.X }, new double[] { p.Y }, new Rect(p, p));
			return p;
		}

		/// <summary>
		/// The cursor is refreshed only when the state actually changes.
		/// </summary>
		public void SetSpaceHand(bool on) { if (_spaceHand != on) { _spaceHand = on; UpdateCursor(Mouse.GetPosition(this)); } }

		/// <summary>
		/// When SimMods is set it replaces the real keyboard state, and PointerDown then also skips
		/// mouse capture, so the Pointer methods can be driven without real input.
		/// </summary>
		private ModifierKeys Mods { get { return SimMods == null ? Keyboard.Modifiers : (ModifierKeys)SimMods; } }

		// -----------------------------------------------------------------
		// pointer down / move / up
		// -----------------------------------------------------------------
		public ModifierKeys? SimMods;

		/// <summary>
		/// The event is marked handled only when PointerDown consumed it.
		/// </summary>
		protected override void OnMouseDown(MouseButtonEventArgs e) {
			base.OnMouseDown(e);
			if (PointerDown(e.ChangedButton, e.GetPosition(this), e.ClickCount)) e.Handled = true;
		}

		/// <summary>
		/// Order matters: panning first, then the right button (finish pen, select under pointer,
		/// request a context menu), then only the left button proceeds to board activation, text
		/// commit and the tool dispatch.
		/// </summary>
		public bool PointerDown(MouseButton button, Point s, int clicks) {
			Focus();
			Point d = ToDoc(s);
			// All three positions reset to the press so moves and readouts measure from here.
			_downS = s; _downD = d; _lastD = d;
			_cancelClick = false; _pendingToggle = null;
			_readout = null;

			// The middle button always pans; the left button pans under the hand tool or while
			// space is held.
			if (button == MouseButton.Middle || (button == MouseButton.Left && (_tool == VTool.Hand || _spaceHand))) {
				_mode = Mode.Pan; _panStart = _pan;
				if (SimMods == null) CaptureMouse();
				Cursor = Cursors.ScrollAll; return true;
			}
			if (button == MouseButton.Right) {
				if (_pen != null) { FinishPen(); return true; }
				if (_tool == VTool.Select || _tool == VTool.Direct) {
					VObject h = HitTest(d, _tool == VTool.Direct);
					// A right-click on an unselected object selects it unless it lands on the
					// current selection, so a context menu acts on what was clicked.
					if (h != null && !Sel.Contains(h) && !SelHit(d)) SelectOne(h);
				}
				if (ContextRequested != null) ContextRequested(s);
				return true;
			}
			// Other buttons return false so the event stays unhandled.
			if (button != MouseButton.Left) return false;

			// any click makes the artboard it lands on the active one
			int at = BoardAt(d);
			// The zoom tool is exempt so zoom clicks do not switch the active board.
			if (at >= 0 && at != ActiveBoard && _tool != VTool.Zoom) {
				ActiveBoard = at;
				RenderBack();
				RaiseSel();
			}

			// A click during text editing commits it; under the text tool that click does nothing
			// else, so it does not start another text.
			if (_editing != null) { CommitText(); if (_tool == VTool.Text) return true; }

			if (SimMods == null) CaptureMouse();
			bool shift = (Mods & ModifierKeys.Shift) != 0, alt = (Mods & ModifierKeys.Alt) != 0;

			switch (_tool) {
				case VTool.Select: DownSelect(s, d, clicks, shift); break;
				case VTool.Direct: DownDirect(s, d, shift, alt); break;
				case VTool.Pen: DownPen(s, d); break;
				case VTool.Pencil: _pencil = new List<Point> { d }; _mode = Mode.Pencil; break;
				case VTool.Rect: case VTool.Ellipse: case VTool.Polygon: case VTool.Star: case VTool.Line:
					// Creation tools snap the press point; the exclusion list is empty because
					// nothing is being moved yet.
					PrepareSnap(new List<VObject>()); _downD = SnapPoint(d); _mode = Mode.Create; break;
				case VTool.Text: DownText(d); break;
				case VTool.Eyedropper: Eyedrop(d); break;
				case VTool.Zoom: _mode = Mode.ZoomRect; break;
			}
			RenderOverlay();
			return true;
		}

		// ---- Select tool -------------------------------------------------
		private void DownSelect(Point s, Point d, int clicks, bool shift) {
			// Priority: selection handles, then double-click actions, then the selection body,
			// then the object under the pointer, else a marquee.
			int h = Sel.Count > 0 ? HitHandle(s) : -1;
			if (h >= 0) {
				// Box and angle are captured before BeginTransform so every later move is measured
				// from them.
				_handle = h; _startBox = CurrentBox(); _multiAngle0 = _multiAngle;
				_mode = h == 8 ? Mode.Rotate : Mode.Scale;
				BeginTransform(); return;
			}
			if (clicks == 2) {
				// double click drills into groups
				VObject deep = HitTest(d, true);
				VText t = deep as VText;
				if (t != null && !t.Locked) { BeginTextEdit(t, false); return; }
				// A double-click inside a selected group selects the leaf under the pointer.
				if (deep != null && Sel.Count == 1 && Sel[0] is VGroup) { SelectOne(deep); _mode = Mode.MovePending; return; }
			}
			// Pressing the selection body without Shift keeps the selection and waits for a drag,
			// even if another object lies above.
			if (!shift && SelHit(d)) { _mode = Mode.MovePending; return; }
			VObject o = HitTest(d, false);
			if (o != null) {
				if (shift) {
					// Shift-clicking a selected object defers removal to release; a drag in
					// between clears _pendingToggle and moves the selection instead.
					if (Sel.Contains(o)) { _pendingToggle = o; _cancelClick = true; /* decide on up */ }
					else { List<VObject> l = new List<VObject>(Sel); l.Add(o); Select(l); _cancelClick = true; }
				} else if (!Sel.Contains(o)) SelectOne(o);
				_mode = Mode.MovePending;
			} else {
				// An empty click without Shift clears the selection; with Shift the marquee adds
				// to it.
				if (!shift && Sel.Count > 0) Select(new VObject[0]);
				_mode = Mode.Marquee;
			}
		}

		// ---- Direct selection --------------------------------------------
		private void DownDirect(Point s, Point d, bool shift, bool alt) {
			// handles on an already selected anchor take priority
			foreach (AnchorRef r in SelAnchors) {
				// Handles of picked anchors are checked first: a picked anchor's own In and Out
				// handles, the previous anchor's In handle and the next anchor's Out handle, each
				// within 6 screen px.
				List<SubPath> subs = AnchorsOf(r.Obj);
				if (subs == null || r.Sub >= subs.Count || r.Index >= subs[r.Sub].Pts.Count) continue;
				SubPath sp = subs[r.Sub];
				for (int dlt = -1; dlt <= 1; dlt++) {
					// Offsets −1, 0 and +1 give the previous, the same and the next anchor; closed
					// subpaths wrap and open ones skip indices out of range.
					int i = r.Index + dlt; if (sp.Closed) i = (i + sp.Pts.Count) % sp.Pts.Count;
					if (i < 0 || i >= sp.Pts.Count) continue;
					Anchor a = sp.Pts[i];
					bool ihot = dlt <= 0 && !Geo.Near(a.In, a.P, 1e-9) && (ToScreen(a.In) - s).Length <= 6;
					bool ohot = dlt >= 0 && !Geo.Near(a.Out, a.P, 1e-9) && (ToScreen(a.Out) - s).Length <= 6;
					// Only the grabbed handle is recorded here; conversion to a path and the
					// snapshot happen lazily on the first DoHandleDrag.
					if (ihot || ohot) { _dragHandleRef = new AnchorRef(r.Obj, r.Sub, i); _dragHandleIsIn = ihot; _mode = Mode.HandleDrag; return; }
				}
			}
			// Then anchors within 6 screen px are searched on the selected objects and on the leaf
			// under the pointer, so an unselected object's anchor can be picked in one click.
			List<VObject> src = new List<VObject>(Sel);
			VObject under = HitTest(d, true);
			if (under != null && !src.Contains(under)) src.Add(under);
			foreach (VObject o in src) {
				List<SubPath> subs = AnchorsOf(o); if (subs == null || o.Locked) continue;
				for (int si = 0; si < subs.Count; si++) {
					for (int i = 0; i < subs[si].Pts.Count; i++) {
						if ((ToScreen(subs[si].Pts[i].P) - s).Length > 6) continue;
						// Picking an anchor on an unselected object makes it the only selected
						// object and drops anchors picked elsewhere.
						if (!Sel.Contains(o)) { Sel.Clear(); Sel.Add(o); SelAnchors.Clear(); RaiseSel(); }
						AnchorRef r = new AnchorRef(o, si, i);
						// Alt toggles the anchor between corner and smooth at once, with no drag.
						if (alt) { ToggleSmooth(r); _mode = Mode.None; return; }
						if (shift) {
							// Shift toggles the anchor in or out of the picked set.
							int at = SelAnchors.FindIndex(delegate (AnchorRef x) { return x.Same(r); });
							if (at >= 0) SelAnchors.RemoveAt(at); else SelAnchors.Add(r);
						} else if (!IsAnchorSelected(o, si, i)) { SelAnchors.Clear(); SelAnchors.Add(r); }
						// A plain click on an already picked anchor keeps the whole picked set so
						// it can be dragged together.
						_mode = Mode.AnchorPending;
						return;
					}
				}
			}
			if (under != null) {
				if (shift) { List<VObject> l = new List<VObject>(Sel); if (!l.Contains(under)) l.Add(under); Select(l); }
				else if (!Sel.Contains(under)) SelectOne(under);
				SelAnchors.Clear(); _mode = Mode.MovePending;
				return;
			}
			// An empty click clears anchors and objects unless Shift is held, then starts a
			// marquee.
			if (!shift) { SelAnchors.Clear(); if (Sel.Count > 0) Select(new VObject[0]); }
			_mode = Mode.Marquee;
		}

		// ---- Pen ----------------------------------------------------------
		private void DownPen(Point s, Point d) {
			// The first click creates the path with the default stroke (or a 2-unit dark stroke
			// when the default is off) and no fill, adds it to the document, selects it and raises
			// BeforeEdit once for the whole path.
			if (_pen == null) {
				PrepareSnap(new List<VObject>());
				Point p = SnapPoint(d);
				if (BeforeEdit != null) BeforeEdit();
				_pen = new VPath(); _pen.Name = "Path";
				_pen.Stroke = DefStroke.Visible ? DefStroke.Clone() : StrokeStyle.Solid(Color.FromRgb(23, 21, 15), 2);
				_pen.Fill = Paint.None();
				SubPath sp = new SubPath(); sp.Pts.Add(new Anchor(p));
				_pen.Subs.Add(sp);
				Doc.Items.Add(_pen);
				Sel.Clear(); Sel.Add(_pen); RaiseSel();
				_penClosing = false;
				_mode = Mode.PenDrag;
				RenderContent(); return;
			}
			SubPath cur = _pen.Subs[_pen.Subs.Count - 1];
			// closing on the first anchor?
			if (cur.Pts.Count >= 2 && (ToScreen(cur.Pts[0].P) - s).Length < CloseSnapPx) {
				// Closing needs at least two anchors; the closed subpath then gets the default
				// fill when one is set, and the drag that follows shapes anchor 0.
				cur.Closed = true; _penClosing = true;
				if (!DefFill.IsNone) _pen.Fill = DefFill.Clone();
				_mode = Mode.PenDrag; RenderContent(); return;
			}
			// Each later click appends a snapped anchor and a drag from it shapes its handles.
			Point np = SnapPoint(d);
			cur.Pts.Add(new Anchor(np));
			_penClosing = false;
			_mode = Mode.PenDrag;
			RenderContent();
		}

		/// <summary>
		/// Ends the pen path; a path with fewer than two anchors is removed unless its first
		/// subpath is closed, and Edited is raised either way.
		/// </summary>
		public void FinishPen() {
			if (_pen == null) return;
			VPath p = _pen; _pen = null; _penClosing = false;
			if (p.AnchorCount < 2 && !(p.Subs.Count > 0 && p.Subs[0].Closed)) {
				Doc.Remove(p); Sel.Remove(p); RaiseSel();
			}
			_guides.Clear();
			Refresh();
			RaiseEdited();
		}

		// ---- Type ---------------------------------------------------------
		private void DownText(Point d) {
			// Clicking existing text edits it; elsewhere a new text object is started at the
			// pointer.
			VObject hit = HitTest(d, true);
			VText t = hit as VText;
			if (t != null) { BeginTextEdit(t, false); _mode = Mode.None; return; }
			if (BeforeEdit != null) BeforeEdit();
			VText nt = new VText();
			// Solid and gradient defaults are reused; other kinds and a fully transparent solid
			// fall back to dark ink.
			nt.Fill = DefFill.Kind == PaintKind.Solid || DefFill.IsGradient ? DefFill.Clone() : Paint.Solid(Color.FromRgb(23, 21, 15));
			if (nt.Fill.Kind == PaintKind.Solid && nt.Fill.Color.A == 0) nt.Fill = Paint.Solid(Color.FromRgb(23, 21, 15));
			// Size is one twentieth of the board's shorter side, at least 8: a 1920 × 1080 board
			// gives 54.
			nt.Size = Math.Max(8, Math.Round(Math.Min(Board.W, Board.H) / 20));
			nt.Text = "";
			nt.Relayout(false);
			// Cx and Cy are the box centre, so adding W/2 and H/2 − Baseline puts the left end of
			// the baseline on the click point.
			nt.Cx = d.X + nt.W / 2; nt.Cy = d.Y - nt.Baseline + nt.H / 2;
			Doc.Items.Add(nt);
			SelectOne(nt);
			// isNew keeps BeginTextEdit from raising BeforeEdit a second time and lets an empty
			// commit remove the text without Edited.
			BeginTextEdit(nt, true);
			_mode = Mode.None;
		}

		// ---- colour drop ---------------------------------------------------
		private void Eyedrop(Point d) {
			// With other objects selected, the clicked leaf's fill and stroke are copied onto
			// every leaf of them; with none, the picked style becomes the default; groups cannot
			// be sampled.
			_mode = Mode.None;
			VObject src = HitTest(d, true);
			if (src == null || src is VGroup) return;
			List<VObject> targets = new List<VObject>();
			// The sampled object is excluded so picking from inside the selection copies onto the
			// rest.
			foreach (VObject o in Sel) if (o != src) targets.Add(o);
			if (targets.Count > 0) {
				if (BeforeEdit != null) BeforeEdit();
				foreach (VObject o in targets) foreach (VObject leaf in Leaves(o)) {
					leaf.Fill = src.Fill.Clone(); leaf.Stroke = src.Stroke.Clone();
				}
				RenderContent(); RenderOverlay();
				if (Edited != null) Edited();
				Say("Applied the picked style to " + targets.Count + (targets.Count == 1 ? " object" : " objects"));
				return;
			}
			// Changing defaults is not a document edit, so no BeforeEdit or Edited; SelChanged is
			// raised instead.
			DefFill = src.Fill.Clone(); DefStroke = src.Stroke.Clone();
			RaiseSel();
			Say("Picked up the style of " + src.DisplayName);
		}

		/// <summary>
		/// Depth-first in child order; a non-group returns itself and an empty group yields an
		/// empty list.
		/// </summary>
		public static List<VObject> Leaves(VObject o) {
			List<VObject> r = new List<VObject>();
			VGroup g = o as VGroup;
			if (g == null) { r.Add(o); return r; }
			foreach (VObject c in g.Children) r.AddRange(Leaves(c));
			return r;
		}

		// -----------------------------------------------------------------
		// mouse move
		// -----------------------------------------------------------------
		protected override void OnMouseMove(MouseEventArgs e) {
			// The left-button state is passed so hover testing can be skipped while the button is
			// down.
			base.OnMouseMove(e);
			PointerMove(e.GetPosition(this), e.LeftButton == MouseButtonState.Pressed);
		}

		/// <summary>
		/// Dispatches on the mode; pending modes turn into drags once the pointer is farther than
		/// DragThreshold from the press.
		/// </summary>
		public void PointerMove(Point s, bool leftDown) {
			Point d = ToDoc(s);
			_lastD = d;
			if (PointerMoved != null) PointerMoved(d);
			ModifierKeys mk = Mods;
			bool shift = (mk & ModifierKeys.Shift) != 0, alt = (mk & ModifierKeys.Alt) != 0;
			bool far = (s - _downS).Length > DragThreshold;

			switch (_mode) {
				case Mode.None: {
					VObject h = null;
					if (_tool == VTool.Select || _tool == VTool.Direct || _tool == VTool.Eyedropper || _tool == VTool.Text) {
						// Hover is tested only with the button up; Direct, Eyedropper and Text
						// test leaves, Select tests top-level items.
						if (!leftDown) h = HitTest(d, _tool != VTool.Select);
					}
					// The text tool only highlights text objects.
					if (_tool == VTool.Text && !(h is VText)) h = null;
					bool dirty = h != _hover; _hover = h;
					// The pen rubber band follows the pointer, so it needs a redraw on every move.
					if (_pen != null) { _penMouse = d; _penMouseValid = true; dirty = true; }
					UpdateCursor(s);
					// With rulers shown the overlay is redrawn on every move because the position
					// markers follow the pointer.
					if (dirty || ShowRulers) RenderOverlay();
					break;
				}
				case Mode.Pan:
					// Pan is the start pan plus the total screen offset since the press, so no
					// drift accumulates.
					_pan = _panStart + (s - _downS); RefreshView(); break;
				case Mode.Marquee:
				case Mode.ZoomRect:
					RenderOverlay(); break;
				case Mode.MovePending:
					if (!far) break;
					// The drag starts here: a deferred shift-toggle is cancelled, and with Alt the
					// copies are dragged and the originals stay.
					_mode = Mode.Move; _pendingToggle = null;
					BeginTransform();
					if (alt) DuplicateForDrag();
					// Falls through so the first move past the threshold is applied immediately.
					goto case Mode.Move;
				case Mode.Move: {
					// Delta is measured from the press and applied to pristine copies, so Shift
					// can be pressed or released mid-drag without drift.
					Vector delta = d - _downD;
					if (shift) delta = Constrain(delta);
					// Snapping uses the union of the original bounds shifted by the delta and adds
					// the snap correction to the delta.
					Rect union = Geo.Bounds(_orig);
					if (!union.IsEmpty) {
						Rect moved = union; moved.Offset(delta);
						delta += SnapBox(moved);
					}
					Matrix m = Matrix.Identity; m.Translate(delta.X, delta.Y);
					ApplyLive(m);
					// The readout shows the position of the union's top-left corner relative to
					// the active board.
					_readout = "X " + Geo.F(Math.Round(union.X + delta.X - Board.X, 1)) +
						"   Y " + Geo.F(Math.Round(union.Y + delta.Y - Board.Y, 1));
					break;
				}
				case Mode.Scale: DoScale(d, shift, alt); break;
				case Mode.Rotate: DoRotate(d, shift); break;
				case Mode.Create: DoCreate(d, far, shift, alt); break;
				case Mode.Pencil:
					// A sample is added only after moving more than 1.5 screen px from the
					// previous one.
					if (_pencil != null && (d - _pencil[_pencil.Count - 1]).Length * _zoom > 1.5) { _pencil.Add(d); RenderOverlay(); }
					break;
				case Mode.PenDrag: {
					if (_pen == null) break;
					SubPath sp = _pen.Subs[_pen.Subs.Count - 1];
					Anchor a = _penClosing ? sp.Pts[0] : sp.Pts[sp.Pts.Count - 1];
					// Past the threshold, Out follows the pointer and In is mirrored through the
					// anchor: anchor (0, 0) and pointer (10, 5) give In (−10, −5); Alt leaves In
					// alone to make a cusp.
					if (far) {
						a.Out = d;
						if (!alt) a.In = a.P - (d - a.P);
						_readout = "Smooth point";
					}
					RenderContent(); RenderOverlay();
					break;
				}
				case Mode.AnchorPending:
					if (!far) break;
					BeginAnchorDrag();
					// The first move past the threshold converts shapes to paths, snapshots them
					// and then drags.
					goto case Mode.AnchorDrag;
				case Mode.AnchorDrag:
					DoAnchorDrag(d, shift); break;
				case Mode.HandleDrag:
					DoHandleDrag(d, alt); break;
			}
		}

		/// <summary>
		/// Snaps the direction to the nearest 45° and projects the vector onto it: (10, 3) is at
		/// 16.7°, which snaps to 0°, and its length 10.44 × cos 16.7° = 10 gives (10, 0).
		/// </summary>
		private static Vector Constrain(Vector v) {
			double ang = Math.Atan2(v.Y, v.X);
			double snap = Math.Round(ang / (Math.PI / 4)) * (Math.PI / 4);
			double len = v.Length * Math.Cos(ang - snap);
			return new Vector(Math.Cos(snap) * len, Math.Sin(snap) * len);
		}

		// -----------------------------------------------------------------
		// mouse up
		// -----------------------------------------------------------------
		protected override void OnMouseUp(MouseButtonEventArgs e) {
			// Forwards the release position; PointerUp decides what the release means from the
			// mode.
			base.OnMouseUp(e);
			PointerUp(e.GetPosition(this));
		}

		public void PointerUp(Point s) {
			Point d = ToDoc(s);
			// The mode is cleared before anything else so all code called below sees None.
			Mode m = _mode; _mode = Mode.None;
			if (IsMouseCaptured) ReleaseMouseCapture();
			bool shift = (Mods & ModifierKeys.Shift) != 0;
			_guides.Clear(); _readout = null;
			switch (m) {
				case Mode.Pan:
					UpdateCursor(s); break;
				case Mode.Marquee:
					// The marquee rectangle runs from the press to the release in document units;
					// Shift adds to the selection.
					FinishMarquee(new Rect(_downD, d), shift); break;
				case Mode.ZoomRect: {
					Vector drag = s - _downS;
					// Under 4 px it is a click: zoom in 2× at the pointer, or out 0.5× with Alt; a
					// larger drag fits the dragged rectangle.
					if (drag.Length < 4) ZoomAt((Mods & ModifierKeys.Alt) != 0 ? 0.5 : 2.0, s, true);
					else FitRect(new Rect(_downD, d), true);
					break; }
				case Mode.MovePending:
					// A release without a drag either removes a deferred shift-toggled object, or
					// a plain click on a member of a multi-selection narrows it to that member,
					// unless the press itself changed the selection.
					if (_pendingToggle != null) {
						List<VObject> l = new List<VObject>(Sel); l.Remove(_pendingToggle);
						_pendingToggle = null; Select(l);
					} else if (!shift && !_cancelClick && _tool == VTool.Select) {
						VObject h = HitTest(d, false);
						if (h != null && Sel.Count > 1 && Sel.Contains(h)) SelectOne(h);
					}
					break;
				case Mode.Move: case Mode.Scale: case Mode.Rotate:
				case Mode.AnchorDrag: case Mode.HandleDrag:
					// A finished drag drops its snapshots and raises Edited once, although
					// LiveEdited fired throughout the drag.
					_orig.Clear(); _origPaths.Clear();
					Refresh();
					RaiseEdited(); break;
				case Mode.Create:
					// The release counts as a drag when it is farther than DragThreshold from the
					// press.
					FinishCreate(d, (s - _downS).Length > DragThreshold); break;
				case Mode.Pencil:
					FinishPencil(); break;
				case Mode.PenDrag:
					// Releasing a pen drag finishes the path only when closing; otherwise the path
					// stays open for more clicks.
					if (_penClosing) FinishPen(); else RenderContent();
					break;
			}
			UpdateCursor(s);
			RenderOverlay();
		}

		protected override void OnMouseLeave(MouseEventArgs e) {
			base.OnMouseLeave(e);
			// Leaving the element clears hover and the pen rubber band.
			if (_hover != null || _penMouseValid) { _hover = null; _penMouseValid = false; RenderOverlay(); }
		}

		protected override void OnLostMouseCapture(MouseEventArgs e) {
			base.OnLostMouseCapture(e);
			// Losing capture mid-drag ends the drag with its current state and raises Edited, like
			// a normal release.
			if (_mode == Mode.Move || _mode == Mode.Scale || _mode == Mode.Rotate || _mode == Mode.AnchorDrag || _mode == Mode.HandleDrag) {
				_mode = Mode.None; _guides.Clear();
				Refresh();
				RaiseEdited();
			}
		}

		private void UpdateCursor(Point s) {
			if (_spaceHand || _tool == VTool.Hand) { Cursor = _mode == Mode.Pan ? Cursors.ScrollAll : Cursors.Hand; return; }
			switch (_tool) {
				case VTool.Select: {
					// A negative X means no pointer position, so the handle test is skipped.
					int h = s.X < 0 || Sel.Count == 0 ? -1 : HitHandle(s);
					if (h == 8) Cursor = Cursors.Hand;
					else if (h >= 0) {
						SelBox b = CurrentBox();
						// The handle index is turned into a screen direction, and rotating the box
						// shifts it. Taking the result modulo 180 makes opposite handles share a
						// cursor. For example, handle 3 (the right edge) at 0° gives (3*45+45) % 180 = 0,
						// the east-west sector, so the cursor is SizeWE.
						double a = ((h * 45 + 45) + b.Angle) % 180; if (a < 0) a += 180;
						// A corner such as handle 0 at 0° gives 45, the diagonal sector, so the
						// cursor is SizeNWSE; 90° sectors map to SizeNS.
						Cursor = a < 22.5 || a >= 157.5 ? Cursors.SizeWE : a < 67.5 ? Cursors.SizeNWSE : a < 112.5 ? Cursors.SizeNS : Cursors.SizeNESW;
					} else Cursor = Cursors.Arrow;
					break; }
				case VTool.Direct: Cursor = Cursors.Arrow; break;
				case VTool.Pen: case VTool.Pencil: Cursor = Cursors.Pen; break;
				case VTool.Text: Cursor = Cursors.IBeam; break;
				case VTool.Eyedropper: case VTool.Zoom: Cursor = Cursors.Cross; break;
				default: Cursor = Cursors.Cross; break;
			}
		}

		// -----------------------------------------------------------------
		// transform building
		// -----------------------------------------------------------------
		/// <summary>Selected objects whose parent is not also selected.</summary>
		private List<VObject> SelRoots() {
			List<VObject> r = new List<VObject>();
			foreach (VObject o in Sel) {
				bool nested = false;
				// An object counts as nested when another selected object is a group holding it at
				// any depth; the scan is quadratic in the selection size.
				foreach (VObject p in Sel) if (p != o && ((p is VGroup && Leaves(p).Contains(o)) || ContainsAny(p, new VObject[] { o }))) nested = true;
				if (!nested) r.Add(o);
			}
			return r;
		}

		/// <summary>
		/// Reduces Sel to unlocked roots so each object is transformed once, raises BeforeEdit,
		/// snapshots clones in Sel order and prepares snap targets that exclude the selection.
		/// </summary>
		private void BeginTransform() {
			List<VObject> roots = SelRoots();
			roots.RemoveAll(delegate (VObject o) { return o.Locked; });
			// Sel is rewritten only when something was dropped; SelRoots keeps Sel's order.
			if (roots.Count != Sel.Count) { Sel.Clear(); Sel.AddRange(roots); }
			if (BeforeEdit != null) BeforeEdit();
			_orig = new List<VObject>();
			foreach (VObject o in Sel) _orig.Add(o.Clone(false));
			PrepareSnap(Sel);
		}

		/// <summary>
		/// Each copy goes right after its object in the same parent list, the objects are reset to
		/// their snapshot, and the selection switches to the copies, which the drag then moves.
		/// </summary>
		private void DuplicateForDrag() {
			// put copies behind the originals and carry on dragging them
			List<VObject> copies = new List<VObject>();
			for (int i = 0; i < Sel.Count; i++) {
				VObject c = _orig[i].Clone(true);
				List<VObject> p = Doc.ParentList(Sel[i]) ?? Doc.Items;
				// Objects without a parent list are taken to live in Doc.Items.
				p.Insert(p.IndexOf(Sel[i]) + 1, c);
				copies.Add(c);
			}
			// reset originals to their pre‑drag state
			for (int i = 0; i < Sel.Count; i++) Doc.Replace(Sel[i], _orig[i].Clone(false));
			Sel.Clear(); Sel.AddRange(copies);
			_orig = new List<VObject>();
			foreach (VObject o in Sel) _orig.Add(o.Clone(false));
			RaiseSel();
		}

		/// <summary>Applies <paramref name="m"/> (in document units) to a pristine
		/// copy of the originals.</summary>
		private void ApplyLive(Matrix m) {
			// Each selected object is replaced by a transformed fresh clone of its snapshot, and
			// Sel[i] is updated to the new instance so the next move finds it.
			for (int i = 0; i < Sel.Count && i < _orig.Count; i++) {
				VObject o = Geo.Apply((VObject)_orig[i].Clone(false), m);
				Doc.Replace(Sel[i], o);
				Sel[i] = o;
			}
			RenderContent(); RenderOverlay();
			if (LiveEdited != null) LiveEdited();
		}

		// ---- scale -------------------------------------------------------
		private void DoScale(Point d, bool shift, bool alt) {
			// All measurements use the start box, so the pointer is rotated back into the box's
			// unrotated frame first.
			SelBox b = _startBox;
			Point lp = Geo.Rotation(-b.Angle).Transform(d);
			int h = _handle;
			// Edge handles 1 and 5 scale only Y, handles 3 and 7 only X, and corners both.
			bool useX = h != 1 && h != 5, useY = h != 3 && h != 7;
			// magnet: snap the moving edge to targets
			if (Math.Abs(b.Angle) < 1e-9) {
				// Edge snapping runs only for an unrotated box, where the local frame equals the
				// document frame.
				Point sp = SnapPoint(lp); if (useX) lp.X = sp.X; if (useY) lp.Y = sp.Y;
			}
			Point hp = SelBox.HandleLocal(b.R, h);
			// The fixed point is the opposite handle, or the box centre with Alt.
			Point opp = alt ? new Point(b.R.X + b.R.Width / 2, b.R.Y + b.R.Height / 2) : SelBox.HandleLocal(b.R, (h + 4) % 8);
			double sx = 1, sy = 1;
			// Factor = (pointer − fixed) / (handle − fixed): width 100 with the right handle at x
			// 100, fixed at 0 and pointer at 150 gives 1.5; crossing the fixed side gives a
			// negative factor, which flips.
			if (useX && Math.Abs(hp.X - opp.X) > 1e-9) sx = (lp.X - opp.X) / (hp.X - opp.X);
			if (useY && Math.Abs(hp.Y - opp.Y) > 1e-9) sy = (lp.Y - opp.Y) / (hp.Y - opp.Y);
			bool prop = shift;
			if (prop) {
				// With Shift, corners use the larger magnitude on both axes while keeping each
				// sign; edges copy the magnitude onto the other axis.
				if (useX && useY) { double k = Math.Max(Math.Abs(sx), Math.Abs(sy)); sx = k * (sx < 0 ? -1 : 1); sy = k * (sy < 0 ? -1 : 1); }
				else if (useX) sy = Math.Abs(sx); else sx = Math.Abs(sy);
			}
			// minimum size
			const double mind = 0.5;
			// The result never shrinks below 0.5 document units per axis, keeping the sign so a
			// flip still works.
			if (Math.Abs(sx * b.R.Width) < mind) sx = (sx < 0 ? -1 : 1) * mind / Math.Max(1e-9, b.R.Width);
			if (Math.Abs(sy * b.R.Height) < mind) sy = (sy < 0 ? -1 : 1) * mind / Math.Max(1e-9, b.R.Height);
			// Rotate into the box frame, move the fixed point to the origin, scale, move back,
			// rotate back.
			Matrix m = Matrix.Identity;
			m.Rotate(-b.Angle);
			m.Translate(-opp.X, -opp.Y);
			m.Scale(sx, sy);
			m.Translate(opp.X, opp.Y);
			m.Rotate(b.Angle);
			ApplyLive(m);
			_readout = "W " + Geo.F(Math.Round(Math.Abs(b.R.Width * sx), 1)) + "   H " + Geo.F(Math.Round(Math.Abs(b.R.Height * sy), 1));
		}

		/// <summary>
		/// The rotation is the angle swept around the start box centre between the press and the
		/// current pointer.
		/// </summary>
		private void DoRotate(Point d, bool shift) {
			SelBox b = _startBox;
			Point c = b.Center;
			double a0 = Math.Atan2(_downD.Y - c.Y, _downD.X - c.X);
			double a1 = Math.Atan2(d.Y - c.Y, d.X - c.X);
			double delta = Geo.Deg(a1 - a0);
			double total = b.Angle + delta;
			// Shift snaps the resulting angle to 15°: a box at 10° swept 27° gives 37°, which
			// snaps to 30°, so the applied delta is 20°.
			if (shift) { total = Math.Round(total / 15.0) * 15.0; delta = total - b.Angle; }
			Matrix m = Matrix.Identity; m.RotateAt(delta, c.X, c.Y);
			// The multi-selection angle follows so the box stays aligned with the rotated objects.
			_multiAngle = Geo.NormAngle(_multiAngle0 + delta);
			ApplyLive(m);
			_readout = Geo.F(Math.Round(Geo.NormAngle(total), 1)) + "°";
		}

		// ---- creation ------------------------------------------------------
		private void DoCreate(Point d, bool far, bool shift, bool alt) {
			// Nothing is created until the first move past the threshold; then the shape is
			// created once, added and selected.
			if (!far && _creating == null) return;
			Point end = SnapPoint(d);
			if (_creating == null) {
				if (BeforeEdit != null) BeforeEdit();
				_creating = NewShapeForTool();
				Doc.Items.Add(_creating);
				Sel.Clear(); Sel.Add(_creating); RaiseSel();
			}
			if (_tool == VTool.Line) {
				Vector v = end - _downD;
				if (shift) v = Constrain(v);
				VPath p = (VPath)_creating;
				// With Alt the line is centred on the press point; the readout shows full length
				// and the angle with Y pointing up.
				p.Subs[0].Pts[0] = new Anchor(alt ? _downD - v : _downD);
				p.Subs[0].Pts[1] = new Anchor(_downD + v);
				_readout = "L " + Geo.F(Math.Round(v.Length * (alt ? 2 : 1), 1)) + "   " + Geo.F(Math.Round(-Geo.Deg(Math.Atan2(v.Y, v.X)), 1)) + "°";
			} else {
				Vector v = end - _downD;
				double ratio = 1; VPolygon poly = _creating as VPolygon;
				if (poly != null) ratio = NaturalRatio(poly); // keep proportions only when shift
				// Shift makes the box follow the natural ratio: ratio 1 and v (80, −30) give s =
				// 80 and v = (80, −80).
				if (shift) { double s = Math.Max(Math.Abs(v.X), Math.Abs(v.Y) * ratio); v = new Vector(s * (v.X < 0 ? -1 : 1), s / ratio * (v.Y < 0 ? -1 : 1)); }
				// With Alt the press point is the centre rather than a corner; each side is kept
				// at least 0.5.
				Rect r = alt ? new Rect(_downD - v, _downD + v) : new Rect(_downD, _downD + v);
				((VShape)_creating).SetBox(new Rect(r.X, r.Y, Math.Max(0.5, r.Width), Math.Max(0.5, r.Height)));
				_readout = "W " + Geo.F(Math.Round(r.Width, 1)) + "   H " + Geo.F(Math.Round(r.Height, 1));
			}
			RenderContent(); RenderOverlay();
			if (LiveEdited != null) LiveEdited();
		}

		/// <summary>Width/height of a star‑ or‑n‑gon's vertex bounding box, used to
		/// restrict shift‑creation to the natural proportion.</summary>
		private static double NaturalRatio(VPolygon p) {
			// Vertices on a unit circle start at the top and alternate with the inner radius for
			// stars; a hexagon spans ±0.866 in X and −1..1 in Y, giving 1.732 / 2 = 0.866.
			VPolygon t = new VPolygon(); t.Sides = p.Sides; t.Star = p.Star; t.Inner = p.Inner;
			// unit vertices
			int n = Math.Max(3, p.Sides), k = p.Star ? n * 2 : n;
			double minx = 1e9, maxx = -1e9, miny = 1e9, maxy = -1e9;
			for (int i = 0; i < k; i++) {
				double a = -Math.PI / 2 + 2 * Math.PI * i / k;
				double r = p.Star && i % 2 == 1 ? p.Inner : 1;
				minx = Math.Min(minx, r * Math.Cos(a)); maxx = Math.Max(maxx, r * Math.Cos(a));
				miny = Math.Min(miny, r * Math.Sin(a)); maxy = Math.Max(maxy, r * Math.Sin(a));
			}
			return (maxx - minx) / Math.Max(1e-9, maxy - miny);
		}

		/// <summary>
		/// New shapes take the default fill and stroke; lines get only a stroke and start with both
		/// anchors on the press point.
		/// </summary>
		private VObject NewShapeForTool() {
			VObject o;
			switch (_tool) {
				case VTool.Ellipse: o = new VEllipse(); break;
				case VTool.Polygon: o = new VPolygon { Sides = PolySides }; break;
				case VTool.Star: o = new VPolygon { Sides = StarPoints, Star = true, Inner = StarInner }; break;
				case VTool.Line: {
					VPath line = new VPath(); SubPath sp = new SubPath();
					sp.Pts.Add(new Anchor(_downD)); sp.Pts.Add(new Anchor(_downD)); line.Subs.Add(sp);
					line.Name = "Line"; line.Stroke = DefStroke.Visible ? DefStroke.Clone() : StrokeStyle.Solid(Color.FromRgb(23, 21, 15), 2);
					return line; }
				default: o = new VRect(); break;
			}
			o.Fill = DefFill.Clone(); o.Stroke = DefStroke.Clone();
			// A shape with no fill and no visible stroke would be invisible, so it gets a 2-unit
			// dark stroke.
			if (o.Fill.IsNone && !o.Stroke.Visible) o.Stroke = StrokeStyle.Solid(Color.FromRgb(23, 21, 15), 2);
			return o;
		}

		/// <summary>
		/// A drag has already made the shape; a bare click instead creates a 100-unit shape centred
		/// on the press (width scaled by the natural ratio) or a 100-unit horizontal line.
		/// </summary>
		private void FinishCreate(Point d, bool dragged) {
			if (_creating == null) {
				// a bare click creates a default sized shape
				if (dragged) return;
				// A release counted as a drag with nothing created returns before this point, so
				// nothing is added.
				if (BeforeEdit != null) BeforeEdit();
				_creating = NewShapeForTool();
				if (_creating is VPath) {
					VPath p = (VPath)_creating;
					p.Subs[0].Pts[0] = new Anchor(new Point(_downD.X - 50, _downD.Y));
					p.Subs[0].Pts[1] = new Anchor(new Point(_downD.X + 50, _downD.Y));
				} else {
					VPolygon poly = _creating as VPolygon; double ratio = poly != null ? NaturalRatio(poly) : 1;
					((VShape)_creating).SetBox(new Rect(_downD.X - 50 * ratio, _downD.Y - 50, 100 * ratio, 100));
				}
				Doc.Items.Add(_creating);
			}
			VObject o = _creating; _creating = null;
			SelectOne(o);
			Refresh();
			RaiseEdited();
		}

		/// <summary>
		/// Turns the raw samples into a smoothed path; fewer than two samples leave nothing behind.
		/// </summary>
		private void FinishPencil() {
			List<Point> raw = _pencil; _pencil = null;
			if (raw == null || raw.Count < 2) { RenderOverlay(); return; }
			double tol = (0.4 + PencilSmooth * 0.45) / _zoom;
			// The stroke counts as closed with more than 6 samples and its ends within 12 screen
			// px of each other.
			bool closed = raw.Count > 6 && (raw[0] - raw[raw.Count - 1]).Length * _zoom < 12;
			List<Point> pts = PathOps.Simplify(raw, tol);
			// The last simplified point is dropped on a closed stroke because it nearly coincides
			// with the first.
			if (closed && pts.Count > 3) pts.RemoveAt(pts.Count - 1);
			SubPath sub = PathOps.SmoothThrough(pts, closed && pts.Count >= 3);
			if (BeforeEdit != null) BeforeEdit();
			VPath p = new VPath { Name = "Freehand" }; p.Subs.Add(sub);
			p.Stroke = DefStroke.Visible ? DefStroke.Clone() : StrokeStyle.Solid(Color.FromRgb(23, 21, 15), 3);
			p.Stroke.Cap = PenLineCap.Round; p.Stroke.Join = PenLineJoin.Round;
			// Round caps and joins are always set; fill is added only for a closed stroke with a
			// default fill.
			p.Fill = sub.Closed && !DefFill.IsNone ? DefFill.Clone() : Paint.None();
			Doc.Items.Add(p); SelectOne(p);
			Refresh();
			RaiseEdited();
		}

		// ---- marquee -------------------------------------------------------
		private void FinishMarquee(Rect r, bool add) {
			// A marquee smaller than 2 screen px in both directions is a click, so the selection
			// is left alone.
			if (r.Width * _zoom < 2 && r.Height * _zoom < 2) { RenderOverlay(); return; }
			// Direct tool: anchors inside the rectangle are picked on every leaf that is neither
			// hidden nor locked, itself or through an ancestor, and their objects join the
			// selection.
			if (_tool == VTool.Direct) {
				if (!add) SelAnchors.Clear();
				List<VObject> objs = new List<VObject>(add ? Sel : new List<VObject>());
				foreach (VObject o in Doc.All()) {
					if (o is VGroup || o.Hidden || o.Locked || IsHiddenOrLockedAncestor(o)) continue;
					List<SubPath> subs = AnchorsOf(o); if (subs == null) continue;
					bool any = false;
					for (int si = 0; si < subs.Count; si++)
						for (int i = 0; i < subs[si].Pts.Count; i++)
							if (r.Contains(subs[si].Pts[i].P) && !IsAnchorSelected(o, si, i)) { SelAnchors.Add(new AnchorRef(o, si, i)); any = true; }
					if (any && !objs.Contains(o)) objs.Add(o);
				}
				Sel.Clear(); Sel.AddRange(objs); RaiseSel(); RenderOverlay();
				return;
			}
			// Select tool: top-level items whose bounds touch or cross the rectangle are selected;
			// full containment is not needed.
			List<VObject> ns = new List<VObject>(add ? Sel : new List<VObject>());
			foreach (VObject o in Doc.Items) {
				if (o.Hidden || o.Locked) continue;
				Rect b = Geo.Bounds(o);
				if (!b.IsEmpty && b.IntersectsWith(r) && !ns.Contains(o)) ns.Add(o);
			}
			Select(ns);
		}

		/// <summary>
		/// Walks up through parent groups until one is hidden or locked, or the top is reached.
		/// </summary>
		private bool IsHiddenOrLockedAncestor(VObject o) {
			VGroup g = Doc.ParentGroup(o);
			while (g != null) { if (g.Hidden || g.Locked) return true; g = Doc.ParentGroup(g); }
			return false;
		}

		// ---- path point editing ---------------------------------------------
		private VPath EnsurePath(VObject o) {
			// Replaces a shape with its path form everywhere it is referenced: document, Sel,
			// picked anchors and the grabbed handle, so anchor indices taken from AnchorsOf stay
			// valid.
			VPath p = o as VPath; if (p != null) return p;
			VShape s = (VShape)o;
			VPath np = s.ToPath();
			Doc.Replace(s, np);
			int si = Sel.IndexOf(s); if (si >= 0) Sel[si] = np;
			foreach (AnchorRef r in SelAnchors) if (r.Obj == s) r.Obj = np;
			if (_dragHandleRef != null && _dragHandleRef.Obj == s) _dragHandleRef.Obj = np;
			Say(s.Kind + " converted to a path for point editing");
			return np;
		}

		/// <summary>
		/// Snapshot of each path touched by an anchor or handle drag, keyed by the live path.
		/// </summary>
		private Dictionary<VPath, VPath> _origPaths = new Dictionary<VPath, VPath>();
		/// <summary>
		/// The anchor whose handle is being dragged; _dragHandleIsIn says whether it is the In
		/// handle.
		/// </summary>
		private AnchorRef _dragHandleRef;
		/// <summary>
		/// _handleSmooth is decided once per handle drag and makes the opposite handle mirror the
		/// grabbed one.
		/// </summary>
		private bool _dragHandleIsIn, _handleSmooth;
		/// <summary>
		/// Length of the opposite handle at the start of the drag, kept while mirroring its
		/// direction.
		/// </summary>
		private double _oppLen;

		/// <summary>
		/// Converts picked shapes to paths before snapshotting so the snapshots are of the paths
		/// being edited; snap targets exclude those paths.
		/// </summary>
		private void BeginAnchorDrag() {
			if (BeforeEdit != null) BeforeEdit();
			_mode = Mode.AnchorDrag;
			_origPaths.Clear();
			// Iterates a copy of the list because EnsurePath rewrites entries in it.
			foreach (AnchorRef r in new List<AnchorRef>(SelAnchors)) EnsurePath(r.Obj);
			foreach (AnchorRef r in SelAnchors) {
				VPath p = (VPath)r.Obj;
				if (!_origPaths.ContainsKey(p)) _origPaths[p] = (VPath)p.Clone(false);
			}
			List<VObject> excl = new List<VObject>();
			foreach (VPath p in _origPaths.Keys) excl.Add(p);
			PrepareSnap(excl);
		}

		/// <summary>
		/// Only the first picked anchor is snapped; the others receive the same delta, each applied
		/// to its snapshot position so nothing accumulates.
		/// </summary>
		private void DoAnchorDrag(Point d, bool shift) {
			Vector delta = d - _downD;
			if (shift) delta = Constrain(delta);
			// snap the first selected anchor to targets
			if (SelAnchors.Count > 0) {
				AnchorRef r0 = SelAnchors[0];
				VPath op = _origPaths[(VPath)r0.Obj];
				Point sp = SnapPoint(op.Subs[r0.Sub].Pts[r0.Index].P + delta);
				delta = sp - op.Subs[r0.Sub].Pts[r0.Index].P;
			}
			foreach (AnchorRef r in SelAnchors) {
				VPath p = (VPath)r.Obj;
				VPath op = _origPaths[p];
				Anchor o = op.Subs[r.Sub].Pts[r.Index];
				Anchor n = o.Clone();
				n.Offset(delta);
				p.Subs[r.Sub].Pts[r.Index] = n;
			}
			_readout = "dX " + Geo.F(Math.Round(delta.X, 1)) + "   dY " + Geo.F(Math.Round(delta.Y, 1));
			RenderContent(); RenderOverlay();
			if (LiveEdited != null) LiveEdited();
		}

		/// <summary>
		/// The first call of a drag converts, snapshots and decides smoothness; every call moves
		/// the grabbed handle to the pointer.
		/// </summary>
		private void DoHandleDrag(Point d, bool alt) {
			if (_dragHandleRef == null) return;
			if (!(_dragHandleRef.Obj is VPath) || _origPaths.Count == 0) {
				if (BeforeEdit != null) BeforeEdit();
				VPath p = EnsurePath(_dragHandleRef.Obj); _origPaths.Clear();
				_origPaths[p] = (VPath)p.Clone(false);
				Anchor a0 = p.Subs[_dragHandleRef.Sub].Pts[_dragHandleRef.Index];
				Vector vin = a0.In - a0.P, vout = a0.Out - a0.P;
				// The anchor counts as smooth when both handles exist and point in opposite
				// directions within 3°; AngleBetween(−in, out) is 0 for a straight tangent.
				_handleSmooth = vin.Length > 1e-9 && vout.Length > 1e-9 && Math.Abs(Vector.AngleBetween(-vin, vout)) < 3;
				_oppLen = _dragHandleIsIn ? vout.Length : vin.Length;
			}
			VPath cur = (VPath)_dragHandleRef.Obj;
			Anchor a = cur.Subs[_dragHandleRef.Sub].Pts[_dragHandleRef.Index];
			if (_dragHandleIsIn) a.In = d; else a.Out = d;
			// Unless Alt is held, a smooth anchor's opposite handle points away from the pointer
			// at its original length.
			if (_handleSmooth && !alt) {
				Vector v = d - a.P;
				if (v.Length > 1e-9) { v.Normalize(); Point o = a.P - v * _oppLen; if (_dragHandleIsIn) a.Out = o; else a.In = o; }
			}
			RenderContent(); RenderOverlay();
			if (LiveEdited != null) LiveEdited();
		}

		/// <summary>Toggle between a corner (no handles) and a smooth point whose
		/// handles follow the neighbouring segment directions.</summary>
		private void ToggleSmooth(AnchorRef r) {
			// Smooth to corner collapses both handles onto the point; corner to smooth sets
			// handles along the chord from the previous to the next anchor.
			if (BeforeEdit != null) BeforeEdit();
			VPath p = EnsurePath(r.Obj); r.Obj = p;
			SubPath sp = p.Subs[r.Sub];
			Anchor a = sp.Pts[r.Index];
			if (!a.IsCorner) { a.In = a.P; a.Out = a.P; }
			else {
				int n = sp.Pts.Count;
				// At an open end the anchor itself replaces the missing neighbour, which halves
				// the handle length.
				Point prev = sp.Closed || r.Index > 0 ? sp.Pts[(r.Index - 1 + n) % n].P : a.P;
				Point next = sp.Closed || r.Index < n - 1 ? sp.Pts[(r.Index + 1) % n].P : a.P;
				// Each handle is a quarter of the chord: neighbours (0, 0) and (100, 40) give In =
				// P − (25, 10) and Out = P + (25, 10); coincident neighbours fall back to 20 units
				// horizontally.
				Vector t = (next - prev) / 4;
				if (t.Length < 1e-9) t = new Vector(20, 0);
				a.In = a.P - t; a.Out = a.P + t;
			}
			SelAnchors.Clear(); SelAnchors.Add(r);
			Refresh();
			RaiseEdited();
		}

		/// <summary>
		/// Only acts with the Direct tool and picked anchors; returning true tells DeleteSelection
		/// not to delete whole objects.
		/// </summary>
		public bool DeleteSelectedAnchors() {
			if (_tool != VTool.Direct || SelAnchors.Count == 0) return false;
			if (BeforeEdit != null) BeforeEdit();
			Dictionary<VPath, List<AnchorRef>> byPath = new Dictionary<VPath, List<AnchorRef>>();
			foreach (AnchorRef r in new List<AnchorRef>(SelAnchors)) {
				VPath p = EnsurePath(r.Obj);
				if (!byPath.ContainsKey(p)) byPath[p] = new List<AnchorRef>();
				byPath[p].Add(r);
			}
			foreach (var kv in byPath) {
				List<AnchorRef> l = kv.Value;
				// Deletion runs from the highest subpath and anchor index down so earlier indices
				// stay valid while removing.
				l.Sort(delegate (AnchorRef a, AnchorRef b) { return a.Sub != b.Sub ? b.Sub.CompareTo(a.Sub) : b.Index.CompareTo(a.Index); });
				foreach (AnchorRef r in l) if (r.Sub < kv.Key.Subs.Count && r.Index < kv.Key.Subs[r.Sub].Pts.Count) kv.Key.Subs[r.Sub].Pts.RemoveAt(r.Index);
				// Subpaths left with fewer than two anchors are dropped, and a path with none left
				// is removed from the document.
				kv.Key.Subs.RemoveAll(delegate (SubPath s) { return s.Pts.Count < 2; });
				if (kv.Key.Subs.Count == 0) { Doc.Remove(kv.Key); Sel.Remove(kv.Key); }
			}
			SelAnchors.Clear();
			Refresh();
			RaiseSel(); RaiseEdited();
			return true;
		}

		// -----------------------------------------------------------------
		// text editing
		// -----------------------------------------------------------------
		public void BeginTextEdit(VText t, bool isNew) {
			// Requires EditorLayer; commits any previous edit first and raises BeforeEdit only for
			// existing text, since new text raised it in DownText.
			if (EditorLayer == null) return;
			if (_editing != null) CommitText();
			if (!isNew && BeforeEdit != null) BeforeEdit();
			_editing = t; _editingNew = isNew;
			if (!Sel.Contains(t)) { Sel.Clear(); Sel.Add(t); RaiseSel(); }
			TextBox tb = new TextBox();
			tb.Text = t.Text;
			tb.AcceptsReturn = true;
			tb.BorderThickness = new Thickness(0); tb.Background = Brushes.Transparent;
			tb.Padding = new Thickness(0); tb.Margin = new Thickness(0);
			tb.FontFamily = new FontFamily(t.Font); tb.FontWeight = t.Bold ? FontWeights.Bold : FontWeights.Normal;
			tb.FontStyle = t.Italic ? FontStyles.Italic : FontStyles.Normal;
			tb.TextAlignment = t.Align;
			// A fill with alpha under 40 is shown in black so typed text stays visible.
			Color fc = t.Fill.MainColor; if (fc.A < 40) fc = Colors.Black;
			tb.Foreground = new SolidColorBrush(fc);
			tb.CaretBrush = new SolidColorBrush(Accent);
			tb.SelectionBrush = new SolidColorBrush(Accent);
			tb.MinWidth = 12;
			System.Windows.Controls.TextBlock.SetLineStackingStrategy(tb, LineStackingStrategy.BlockLineHeight);
			tb.PreviewKeyDown += delegate (object s, KeyEventArgs e) {
				// Escape and Ctrl+Enter commit and return focus to the canvas; a plain Enter
				// inserts a newline.
				if (e.Key == Key.Escape || (e.Key == Key.Return && (Keyboard.Modifiers & ModifierKeys.Control) != 0)) {
					CommitText(); Focus(); e.Handled = true;
				}
			};
			// Focus loss commits only if this TextBox is still the active editor, so a discarded
			// box cannot commit a later edit.
			tb.LostKeyboardFocus += delegate { if (_editor == tb) CommitText(); };
			_editor = tb;
			EditorLayer.Children.Add(tb);
			PlaceEditor();
			RenderContent(); RenderOverlay();
			tb.Focus();
			tb.SelectAll();
			// New text puts the caret at the end; existing text starts fully selected.
			if (isNew) tb.Select(tb.Text.Length, 0);
		}

		private void PlaceEditor() {
			if (_editor == null || _editing == null) return;
			VText t = _editing;
			// Font size follows the zoom with a minimum of 1, and line height is 1.2 times it.
			double fs = Math.Max(1, t.Size * _zoom);
			_editor.FontSize = fs;
			System.Windows.Controls.TextBlock.SetLineHeight(_editor, fs * 1.2);
			// anchor point of the layout at local (-W/2, -H/2)
			Point tl = ToScreen(t.Frame().Transform(new Point(-t.W / 2, -t.H / 2)));
			// Left-aligned text sizes itself; other alignments get the layout width on screen, at
			// least 40 px.
			if (t.Align == TextAlignment.Left) _editor.Width = double.NaN;
			else _editor.Width = Math.Max(40, t.LayoutWidth * _zoom);
			Canvas.SetLeft(_editor, tl.X - 2);
			Canvas.SetTop(_editor, tl.Y);
			// Stretch, flip and rotation are applied as a render transform, which WPF by default
			// applies around the box's top-left corner.
			TransformGroup g = new TransformGroup();
			g.Children.Add(new ScaleTransform(t.Stretch * (t.Flip ? -1 : 1), 1));
			g.Children.Add(new RotateTransform(t.Rot));
			_editor.RenderTransform = g;
		}

		public void CommitText() {
			if (_editing == null) return;
			VText t = _editing; TextBox tb = _editor;
			// Fields are cleared first so the focus loss caused by removing the TextBox finds no
			// editor and does not commit again.
			_editing = null; _editor = null;
			if (tb != null && EditorLayer != null) EditorLayer.Children.Remove(tb);
			// Windows line breaks are turned into single newlines before storing.
			string txt = tb != null ? tb.Text.Replace("\r\n", "\n") : t.Text;
			// Whitespace-only text removes the object; Edited is raised for that only when
			// existing text was emptied.
			if (txt.Trim().Length == 0) {
				Doc.Remove(t); Sel.Remove(t); RaiseSel();
				if (!_editingNew && Edited != null) Edited();
			} else {
				t.Text = txt;
				t.Relayout(true);
				if (Edited != null) Edited();
			}
			Refresh();
		}

		// =================================================================
		// public editing operations
		// =================================================================
		private void Done(bool structural) {
			// Full redraw, SelChanged for structural changes, then Edited.
			Refresh();
			if (structural) RaiseSel();
			if (Edited != null) Edited();
		}

		/// <summary>
		/// Selection roots that are not locked; most editing commands act on these.
		/// </summary>
		private List<VObject> Editable() {
			List<VObject> l = SelRoots();
			l.RemoveAll(delegate (VObject o) { return o.Locked; });
			return l;
		}

		private List<VObject> SortedByZ(List<VObject> objs) {
			List<VObject> all = Doc.All();
			List<VObject> r = new List<VObject>(objs);
			// Sorts by position in Doc.All; an object not found there gets −1 and sorts first.
			r.Sort(delegate (VObject a, VObject b) { return all.IndexOf(a).CompareTo(all.IndexOf(b)); });
			return r;
		}

		public bool HasSelection { get { return Sel.Count > 0; } }

		public void SelectAll() {
			if (_pen != null) FinishPen();
			List<VObject> l = new List<VObject>();
			// Only visible, unlocked top-level items are selected.
			foreach (VObject o in Doc.Items) if (!o.Hidden && !o.Locked) l.Add(o);
			Select(l);
		}

		public void Deselect() { SelAnchors.Clear(); Select(new VObject[0]); }

		public void DeleteSelection() {
			// With the Direct tool, picked anchors are deleted instead of objects.
			if (DeleteSelectedAnchors()) return;
			List<VObject> roots = Editable();
			if (roots.Count == 0) return;
			if (BeforeEdit != null) BeforeEdit();
			foreach (VObject o in roots) Doc.Remove(o);
			Sel.Clear();
			Done(true);
		}

		// ---- clipboard -----------------------------------------------------
		private static List<VObject> _clipboard = new List<VObject>();
		/// <summary>
		/// Offset multiplier for repeated pastes, reset by Copy: the first paste shifts 10 units,
		/// the second 20.
		/// </summary>
		private int _pasteCount;

		/// <summary>
		/// Clipboard clones are taken in z order, so later edits to the originals do not reach the
		/// clipboard.
		/// </summary>
		public void Copy() {
			List<VObject> src = SortedByZ(SelRoots());
			if (src.Count == 0) return;
			_clipboard = new List<VObject>();
			foreach (VObject o in src) _clipboard.Add(o.Clone(false));
			_pasteCount = 0;
			Say(src.Count == 1 ? "Copied " + src[0].DisplayName : "Copied " + src.Count + " objects");
		}

		/// <summary>
		/// Copies first, then deletes the unlocked roots; locked roots are copied but stay.
		/// </summary>
		public void Cut() {
			Copy();
			List<VObject> roots = Editable();
			if (roots.Count == 0) return;
			if (BeforeEdit != null) BeforeEdit();
			foreach (VObject o in roots) Doc.Remove(o);
			Sel.Clear();
			Done(true);
		}

		public bool CanPaste { get { return _clipboard.Count > 0; } }

		/// <summary>
		/// Pasted objects are appended at the top of the document, flashed and selected.
		/// </summary>
		public void Paste() {
			if (_clipboard.Count == 0) return;
			if (BeforeEdit != null) BeforeEdit();
			_pasteCount++;
			// Each paste moves 10 units further so copies do not stack exactly.
			Matrix m = Matrix.Identity; m.Translate(10 * _pasteCount, 10 * _pasteCount);
			List<VObject> l = new List<VObject>();
			foreach (VObject o in _clipboard) {
				VObject c = Geo.Apply(o.Clone(true), m);
				Doc.Items.Add(c); l.Add(c);
				Flash(c);
			}
			Sel.Clear(); Sel.AddRange(l);
			Done(true);
		}

		/// <summary>
		/// Each copy is shifted 10 units and inserted right after its source in the source's own
		/// parent list.
		/// </summary>
		public void Duplicate() {
			List<VObject> src = SortedByZ(Editable());
			if (src.Count == 0) return;
			if (BeforeEdit != null) BeforeEdit();
			Matrix m = Matrix.Identity; m.Translate(10, 10);
			List<VObject> l = new List<VObject>();
			foreach (VObject o in src) {
				VObject c = Geo.Apply(o.Clone(true), m);
				List<VObject> p = Doc.ParentList(o) ?? Doc.Items;
				int i = p.IndexOf(o);
				p.Insert(i + 1, c);
				l.Add(c);
				Flash(c);
			}
			Sel.Clear(); Sel.AddRange(l);
			Done(true);
		}

		/// <summary>
		/// With the Direct tool and picked anchors the anchors move, converting shapes to paths
		/// first; otherwise the unlocked roots are translated.
		/// </summary>
		public void Nudge(double dx, double dy) {
			if (_tool == VTool.Direct && SelAnchors.Count > 0) {
				if (BeforeEdit != null) BeforeEdit();
				foreach (AnchorRef r in new List<AnchorRef>(SelAnchors)) EnsurePath(r.Obj);
				foreach (AnchorRef r in SelAnchors) {
					VPath p = (VPath)r.Obj;
					p.Subs[r.Sub].Pts[r.Index].Offset(new Vector(dx, dy));
				}
				Done(false);
				return;
			}
			List<VObject> l = Editable();
			if (l.Count == 0) return;
			if (BeforeEdit != null) BeforeEdit();
			Matrix m = Matrix.Identity; m.Translate(dx, dy);
			TransformEach(l, m);
			Done(false);
		}

		/// <summary>
		/// Apply may return a new instance; only then are the document and the selection entry
		/// updated.
		/// </summary>
		private void TransformEach(List<VObject> l, Matrix m) {
			foreach (VObject o in l) {
				VObject n = Geo.Apply(o, m);
				if (n != o) {
					Doc.Replace(o, n);
					int i = Sel.IndexOf(o); if (i >= 0) Sel[i] = n;
				}
			}
		}

		// ---- groups & order ----------------------------------------------
		public void Group() {
			// The group is inserted after the frontmost source in that source's parent list, then
			// the sources move into it in z order.
			List<VObject> src = SortedByZ(Editable());
			if (src.Count < 1) return;
			if (BeforeEdit != null) BeforeEdit();
			VObject host = src[src.Count - 1];
			List<VObject> p = Doc.ParentList(host) ?? Doc.Items;
			int at = p.IndexOf(host);
			VGroup g = new VGroup { Name = "Group" };
			p.Insert(at + 1, g);
			foreach (VObject o in src) { Doc.Remove(o); g.Children.Add(o); }
			Sel.Clear(); Sel.Add(g);
			Done(true);
		}

		public void Ungroup() {
			List<VObject> roots = Editable();
			List<VObject> kept = new List<VObject>();
			bool did = false;
			foreach (VObject o in roots) if (o is VGroup) did = true;
			if (!did) return;
			if (BeforeEdit != null) BeforeEdit();
			foreach (VObject o in roots) {
				VGroup g = o as VGroup;
				if (g == null) { kept.Add(o); continue; }
				List<VObject> p = Doc.ParentList(g) ?? Doc.Items;
				int at = p.IndexOf(g); p.RemoveAt(at);
				foreach (VObject c in g.Children) {
					// Group opacity is folded into each child, e.g. a 0.5 group and a 0.8 child
					// give 0.4.
					if (g.Opacity < 1) c.Opacity *= g.Opacity;
					// Children take the group's place in their original order.
					p.Insert(at++, c);
					kept.Add(c);
				}
			}
			Sel.Clear(); Sel.AddRange(kept);
			Done(true);
		}

		/// <summary>
		/// Reordering happens only within each object's parent list; objects for which ParentList
		/// returns null stay where they are.
		/// </summary>
		public void Arrange(ArrangeMode mode) {
			List<VObject> src = SortedByZ(Editable());
			if (src.Count == 0) return;
			if (BeforeEdit != null) BeforeEdit();
			// Forward and Back process the frontmost first, so no object jumps over another
			// selected object that has not moved yet and the selection keeps its own order.
			if (mode == ArrangeMode.Forward || mode == ArrangeMode.Back) src.Reverse();
			foreach (VObject o in src) {
				List<VObject> p = Doc.ParentList(o);
				if (p == null) continue;
				int i = p.IndexOf(o); p.RemoveAt(i);
				int to;
				switch (mode) {
					// Front goes to the end of the list, Back to its start, Forward one place
					// later and Backward one place earlier, each clamped to the list.
					case ArrangeMode.Front: to = p.Count; break;
					case ArrangeMode.Back: to = 0; break;
					case ArrangeMode.Forward: to = Math.Min(p.Count, i + 1); break;
					default: to = Math.Max(0, i - 1); break;
				}
				p.Insert(to, o);
			}
			Done(true);
		}

		// ---- align / distribute --------------------------------------------
		public void Align(AlignMode mode) {
			List<VObject> l = Editable();
			if (l.Count == 0) return;
			// A single object aligns to the active board, several to their combined bounds.
			Rect sel = l.Count == 1 ? Board.Bounds : Geo.Bounds(l);
			if (BeforeEdit != null) BeforeEdit();
			foreach (VObject o in l) {
				Rect b = Geo.Bounds(o);
				double dx = 0, dy = 0;
				switch (mode) {
					case AlignMode.Left: dx = sel.Left - b.Left; break;
					case AlignMode.Center: dx = sel.X + sel.Width / 2 - (b.X + b.Width / 2); break;
					case AlignMode.Right: dx = sel.Right - b.Right; break;
					case AlignMode.Top: dy = sel.Top - b.Top; break;
					case AlignMode.Middle: dy = sel.Y + sel.Height / 2 - (b.Y + b.Height / 2); break;
					case AlignMode.Bottom: dy = sel.Bottom - b.Bottom; break;
				}
				Matrix m = Matrix.Identity; m.Translate(dx, dy);
				TransformEach(new List<VObject> { o }, m);
			}
			Done(false);
		}

		/// <summary>
		/// Needs three or more objects; they are sorted by centre, the two ends stay, and the inner
		/// ones are spaced evenly between them.
		/// </summary>
		public void Distribute(bool horizontal) {
			List<VObject> l = Editable();
			if (l.Count < 3) { Say("Select three or more objects to distribute"); return; }
			l.Sort(delegate (VObject a, VObject b) {
				Rect ra = Geo.Bounds(a), rb = Geo.Bounds(b);
				return horizontal ? (ra.X + ra.Width / 2).CompareTo(rb.X + rb.Width / 2) : (ra.Y + ra.Height / 2).CompareTo(rb.Y + rb.Height / 2);
			});
			Rect first = Geo.Bounds(l[0]), last = Geo.Bounds(l[l.Count - 1]);
			double c0 = horizontal ? first.X + first.Width / 2 : first.Y + first.Height / 2;
			double c1 = horizontal ? last.X + last.Width / 2 : last.Y + last.Height / 2;
			if (BeforeEdit != null) BeforeEdit();
			for (int i = 1; i < l.Count - 1; i++) {
				Rect b = Geo.Bounds(l[i]);
				// Target centres are evenly spaced: centres 0, 30 and 100 move the middle one to
				// 50.
				double target = c0 + (c1 - c0) * i / (l.Count - 1);
				double cur = horizontal ? b.X + b.Width / 2 : b.Y + b.Height / 2;
				Matrix m = Matrix.Identity;
				if (horizontal) m.Translate(target - cur, 0); else m.Translate(0, target - cur);
				TransformEach(new List<VObject> { l[i] }, m);
			}
			Done(false);
		}

		public void Flip(bool horizontal) {
			List<VObject> l = Editable();
			if (l.Count == 0) return;
			Rect b = Geo.Bounds(l);
			Point c = new Point(b.X + b.Width / 2, b.Y + b.Height / 2);
			if (BeforeEdit != null) BeforeEdit();
			// The flip mirrors about the centre of the selection bounds.
			Matrix m = Matrix.Identity; m.ScaleAt(horizontal ? -1 : 1, horizontal ? 1 : -1, c.X, c.Y);
			TransformEach(l, m);
			Done(false);
		}

		public void RotateBy(double deg) {
			List<VObject> l = Editable();
			if (l.Count == 0) return;
			// Rotation is about the current box centre, or the document origin when there is no
			// valid box.
			SelBox b = CurrentBox(); Point c = b.Valid ? b.Center : new Point();
			if (BeforeEdit != null) BeforeEdit();
			Matrix m = Matrix.Identity; m.RotateAt(deg, c.X, c.Y);
			TransformEach(l, m);
			// Only a multi-selection tracks the angle here; a single object's box uses its own
			// Rot.
			if (Sel.Count > 1) _multiAngle = Geo.NormAngle(_multiAngle + deg);
			Done(false);
		}

		// ---- boolean ops ---------------------------------------------------
		public void Boolean(BoolOp op) {
			// Needs two or more shapes; the result goes after the frontmost source (the backmost
			// for Subtract) and all sources are removed.
			List<VObject> src = SortedByZ(Editable());
			if (src.Count < 2) { Say("Select two or more shapes for a path operation"); return; }
			if (BeforeEdit != null) BeforeEdit();
			VPath r = PathOps.BooleanPath(src, op);
			VObject front = op == BoolOp.Subtract ? src[0] : src[src.Count - 1];
			List<VObject> p = Doc.ParentList(front) ?? Doc.Items;
			int at = p.IndexOf(front);
			p.Insert(at + 1, r);
			foreach (VObject o in src) Doc.Remove(o);
			// An empty result is removed again and nothing stays selected.
			if (r.Subs.Count == 0) { Doc.Remove(r); Sel.Clear(); Say("The shapes do not overlap: nothing is left"); }
			else { Sel.Clear(); Sel.Add(r); Flash(r); }
			Done(true);
		}

		/// <summary>Converts the shapes and text in the selection to editable
		/// paths; images are left as they are.</summary>
		public void ConvertToPath() {
			// Only shapes other than images are converted; if none qualify nothing happens and no
			// edit is raised.
			List<VObject> l = Editable();
			bool did = false;
			foreach (VObject o in l) if (o is VShape && !(o is VImage)) did = true;
			if (!did) return;
			if (BeforeEdit != null) BeforeEdit();
			foreach (VObject o in l) {
				VShape s = o as VShape;
				if (s == null || s is VImage) continue;
				VPath p = s.ToPath();
				// Converted text gets a default name when it has none and the nonzero fill rule.
				if (s is VText) { p.Name = string.IsNullOrEmpty(s.Name) ? "Outlined text" : s.Name; p.Rule = FillRule.Nonzero; }
				Doc.Replace(s, p);
				Sel[Sel.IndexOf(s)] = p;
			}
			Done(true);
		}

		public void ReversePath() {
			List<VObject> l = Editable();
			if (BeforeEdit != null) BeforeEdit();
			foreach (VObject o in l) {
				VPath p = o as VPath; if (p == null) continue;
				foreach (SubPath sp in p.Subs) {
					sp.Pts.Reverse();
					// Reversing the anchor order alone would swap handle roles, so In and Out are
					// exchanged to keep each curve's shape.
					foreach (Anchor a in sp.Pts) { Point t = a.In; a.In = a.Out; a.Out = t; }
				}
			}
			Done(false);
		}

		/// <summary>
		/// Each subpath of a multi-subpath path becomes its own path, copied from the original's
		/// properties and inserted at its place in order.
		/// </summary>
		public void BreakApart() {
			List<VObject> l = Editable();
			bool did = false;
			foreach (VObject o in l) if (o is VPath && ((VPath)o).Subs.Count > 1) did = true;
			if (!did) return;
			if (BeforeEdit != null) BeforeEdit();
			List<VObject> kept = new List<VObject>();
			foreach (VObject o in l) {
				VPath p = o as VPath;
				if (p == null || p.Subs.Count < 2) { kept.Add(o); continue; }
				List<VObject> r = Doc.ParentList(p) ?? Doc.Items;
				int at = r.IndexOf(p); r.RemoveAt(at);
				foreach (SubPath sp in p.Subs) {
					VPath np = (VPath)p.Clone(true);
					np.Subs = new List<SubPath> { sp.Clone() };
					r.Insert(at++, np);
					kept.Add(np);
				}
			}
			Sel.Clear(); Sel.AddRange(kept);
			Done(true);
		}

		// ---- lock / hide ---------------------------------------------------
		public void SetLocked(VObject o, bool locked) {
			// Locking or hiding also drops the object from the selection.
			if (BeforeEdit != null) BeforeEdit();
			o.Locked = locked;
			if (locked) Sel.Remove(o);
			Done(true);
		}
		public void SetHidden(VObject o, bool hidden) {
			if (BeforeEdit != null) BeforeEdit();
			o.Hidden = hidden;
			if (hidden) Sel.Remove(o);
			Done(true);
		}
		/// <summary>
		/// Locks the selection roots and clears the selection.
		/// </summary>
		public void LockSelection() {
			List<VObject> l = SelRoots();
			if (l.Count == 0) return;
			if (BeforeEdit != null) BeforeEdit();
			foreach (VObject o in l) o.Locked = true;
			Sel.Clear();
			Done(true);
		}
		/// <summary>
		/// Every locked object at any depth is unlocked and becomes the selection.
		/// </summary>
		public void UnlockAll() {
			if (BeforeEdit != null) BeforeEdit();
			List<VObject> l = new List<VObject>();
			foreach (VObject o in Doc.All()) if (o.Locked) { o.Locked = false; l.Add(o); }
			Sel.Clear(); Sel.AddRange(l);
			Done(true);
		}
		/// <summary>
		/// Every object at any depth is made visible.
		/// </summary>
		public void ShowAll() {
			if (BeforeEdit != null) BeforeEdit();
			foreach (VObject o in Doc.All()) o.Hidden = false;
			Done(true);
		}

		// ---- adding ----------------------------------------------------------
		public void AddObjects(List<VObject> objs, bool undo = true) {
			// With undo false BeforeEdit is not raised; added objects go on top, flash and become
			// the selection.
			if (objs.Count == 0) return;
			if (undo && BeforeEdit != null) BeforeEdit();
			foreach (VObject o in objs) { Doc.Items.Add(o); Flash(o); }
			Sel.Clear(); Sel.AddRange(objs);
			Done(true);
		}

		/// <summary>Applies a change to the actual drawing leaves of the selection,
		/// recursing into groups.</summary>
		public void EditLeaves(Action<VObject> change) {
			// BeforeEdit is raised once before any leaf changes, and Done(false) redraws
			// afterwards.
			List<VObject> roots = SelRoots();
			if (roots.Count == 0) return;
			if (BeforeEdit != null) BeforeEdit();
			foreach (VObject o in roots) foreach (VObject leaf in Leaves(o)) change(leaf);
			Done(false);
		}

		/// <summary>
		/// Applies the change to the selection roots themselves, groups included, without recursing
		/// and without skipping locked ones.
		/// </summary>
		public void EditSelection(Action<VObject> change) {
			List<VObject> roots = SelRoots();
			if (roots.Count == 0) return;
			if (BeforeEdit != null) BeforeEdit();
			foreach (VObject o in roots) change(o);
			Done(false);
		}

		// ---- exact geometry ---------------------------------------------------
		public void SetGeometry(double? x, double? y, double? w, double? h, double? rot, bool proportional) {
			// Applied in the order rotate, resize, move; each step reads the box left by the
			// previous one.
			List<VObject> l = Editable();
			if (l.Count == 0) return;
			if (BeforeEdit != null) BeforeEdit();
			if (rot != null) {
				// Rotation is relative: the box turns by the target minus its current angle around
				// its centre.
				SelBox b = CurrentBox(); double cur = b.Angle;
				Matrix m = Matrix.Identity; m.RotateAt(rot.Value - cur, b.Center.X, b.Center.Y);
				TransformEach(l, m);
				if (Sel.Count > 1) _multiAngle = Geo.NormAngle(rot.Value);
				// A single object's Rot is then set to the normalised target directly.
				foreach (VObject o in Sel) if (Sel.Count == 1) o.Rot = Geo.NormAngle(rot.Value);
			}
			if (w != null || h != null) {
				SelBox b = CurrentBox();
				// Width and height scale the box in its own rotated frame around its top-left,
				// each at least 0.01: width 50 and w 100 give sx 2.
				double sx = w != null && b.R.Width > 1e-9 ? Math.Max(0.01, w.Value) / b.R.Width : 1;
				double sy = h != null && b.R.Height > 1e-9 ? Math.Max(0.01, h.Value) / b.R.Height : 1;
				// Proportional mode copies the factor of whichever value was given, preferring
				// width.
				if (proportional) { if (w != null) sy = sx; else sx = sy; }
				Matrix m = Matrix.Identity; m.Rotate(-b.Angle);
				m.Translate(-b.R.X, -b.R.Y); m.Scale(sx, sy); m.Translate(b.R.X, b.R.Y);
				m.Rotate(b.Angle);
				TransformEach(l, m);
			}
			if (x != null || y != null) {
				Rect r = Geo.Bounds(l);
				Matrix m = Matrix.Identity;
				// X and Y are relative to the active board, e.g. x 0 puts the bounds' left edge on
				// the board's left edge.
				m.Translate(x != null ? x.Value + Board.X - r.X : 0, y != null ? y.Value + Board.Y - r.Y : 0);
				TransformEach(l, m);
			}
			Done(false);
		}

		// ---- artboards ---------------------------------------------------------
		public void AddArtboard(double w, double h, string name) {
			// A new board goes 100 units right of the rightmost board, aligned with the first
			// board's top, and becomes active.
			if (BeforeEdit != null) BeforeEdit();
			double right = 0;
			foreach (Artboard b in Doc.Boards) right = Math.Max(right, b.X + b.W);
			Artboard ab = new Artboard { Name = name ?? "Artboard " + (Doc.Boards.Count + 1),
				X = Doc.Boards.Count == 0 ? 0 : right + 100, Y = Doc.Boards.Count == 0 ? 0 : Doc.Boards[0].Y, W = w, H = h };
			Doc.Boards.Add(ab);
			ActiveBoard = Doc.Boards.Count - 1;
			Done(false);
			FitBoard(true);
		}

		public void ResizeBoard(double w, double h) {
			if (BeforeEdit != null) BeforeEdit();
			// Sizes below 1 are raised to 1.
			Board.W = Math.Max(1, w); Board.H = Math.Max(1, h);
			Done(false);
		}

		/// <summary>
		/// Applies the change to the active board between BeforeEdit and Edited.
		/// </summary>
		public void EditBoard(Action<Artboard> change) {
			if (BeforeEdit != null) BeforeEdit();
			change(Board);
			Done(false);
		}

		public void Rename(VObject o, string name) {
			if (BeforeEdit != null) BeforeEdit();
			// An empty name is stored as null.
			o.Name = string.IsNullOrEmpty(name) ? null : name;
			Done(true);
		}

		/// <summary>
		/// The last board cannot be deleted; after deletion the previous board becomes active.
		/// </summary>
		public void DeleteBoard() {
			if (Doc.Boards.Count < 2) { Say("A document needs at least one artboard"); return; }
			if (BeforeEdit != null) BeforeEdit();
			Doc.Boards.RemoveAt(ActiveBoard);
			ActiveBoard = Math.Max(0, ActiveBoard - 1);
			Done(false);
			FitBoard(true);
		}

		public void NextBoard(int dir) {
			if (Doc.Boards.Count < 2) return;
			// Wraps in both directions: with three boards, −1 from board 0 gives board 2.
			ActiveBoard = (ActiveBoard + dir + Doc.Boards.Count) % Doc.Boards.Count;
			RenderBack();
			FitBoard(true);
			RaiseSel();
		}

		/// <summary>Drag‑and‑drop reordering: put <paramref name="id"/> into or
		/// adjacent to <paramref name="target"/>.</summary>
		public void MoveInStack(int id, VObject target, int zone) {
			// Zone 1 on a group appends the object as its last child, zone 0 puts it after the
			// target and any other zone before it.
			VObject o = Doc.FindById(id);
			if (o == null || o == target) return;
			// reject drops into a descendant
			VGroup og = o as VGroup;
			// Dropping a group onto itself or its own descendant is ignored.
			if (og != null && (Leaves(og).Contains(target) || ContainsAny(og, new List<VObject> { target }))) return;
			if (BeforeEdit != null) BeforeEdit();
			Doc.Remove(o);
			VGroup into = target as VGroup;
			if (zone == 1 && into != null) into.Children.Add(o);
			else {
				List<VObject> p = Doc.ParentList(target) ?? Doc.Items;
				int at = p.IndexOf(target);
				p.Insert(zone == 0 ? at + 1 : at, o);
			}
			Sel.Clear(); Sel.Add(o);
			Done(true);
		}

		/// <summary>Which artboard is under a document point, topmost first.</summary>
		public int BoardAt(Point d) {
			// Later boards are tested first, so overlapping boards resolve to the last one; −1
			// when no board contains the point.
			for (int i = Doc.Boards.Count - 1; i >= 0; i--) if (Doc.Boards[i].Bounds.Contains(d)) return i;
			return -1;
		}

		/// <summary>
		/// MovePending and AnchorPending wait for the drag threshold before becoming Move or
		/// AnchorDrag.
		/// </summary>
		private enum Mode { None, Pan, Marquee, MovePending, Move, Scale, Rotate, Create, Pencil, PenDrag, AnchorPending, AnchorDrag, HandleDrag, ZoomRect }
	}
}
