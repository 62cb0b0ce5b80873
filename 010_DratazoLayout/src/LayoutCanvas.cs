/*
 * Hosts a zoomable, scrollable board that lays out the document's pages, or the master being
 * edited, as slots, with rulers along the top and left. It turns pointer input into layout edits:
 * selecting, moving, resizing and rotating items with snapping, drawing new frames, threading text
 * frames, dragging guides, panning and zooming. Page content is painted into each slot's own
 * visual, while handles, ports, guides, snap lines and readouts are repainted on a separate
 * overlay by DrawOverlay. Item coordinates are slot-local, and a board point becomes slot-local by
 * subtracting Slot.Origin, so hit tests only work after Rebuild has placed the slots. Pointer
 * handling is a small state machine in _drag: OnDown picks a mode and captures the mouse, OnMove
 * advances it from snapshotted originals, and OnUp or Escape ends it, with edits bracketed by
 * W.BeginChange and W.EndChange or W.CancelChange.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Anim = Dratazo.Common.Anim;
using Theme = Dratazo.Common.Theme;

namespace Dratazo.Layout
{
    /// <summary>
    /// A 2 × 2 grid: a 20-pixel corner square, the horizontal ruler in the top row, the vertical
    /// ruler in the left column, and the scroll viewer holding the board in the remaining cell.
    /// </summary>
    public class LayoutCanvas : Grid
    {
        /// <summary>
        /// Pointer modes. Pending means the button went down on an item but the pointer has not yet
        /// moved 3 screen pixels, and no change is begun until it does, so a plain click never
        /// edits. Guide drags an existing guide; NewGuide drags one pulled out of a ruler.
        /// </summary>
        private enum Drag { None, Pending, Move, Resize, Rotate, Marquee, Create, Pan, Guide, NewGuide }
        /// <summary>
        /// Rebuild uses this as the top and left margin of the board, and the board width adds
        /// twice this (280) to the spread width.
        /// </summary>
        private const double Pad = 140;     // pasteboard around a spread
        private const double Gap = 56;      // between spreads

        public readonly LayoutWindow W;
        public readonly Board Board = new Board();
        public readonly ScrollViewer Scroll = new ScrollViewer();
        public readonly Ruler HRuler = new Ruler(false);
        public readonly Ruler VRuler = new Ruler(true);
        /// <summary>
        /// Applied as the board's LayoutTransform, so zooming changes the board's laid-out size and
        /// the scroll extent, not just its rendering; every screen-constant size is therefore
        /// written as n / _zoom in board units.
        /// </summary>
        private readonly ScaleTransform _scale = new ScaleTransform(1, 1);
        /// <summary>
        /// Filled by Rebuild in layout order; each slot pairs a page with its board origin, and
        /// master slots carry Index -1.
        /// </summary>
        public readonly List<Slot> Slots = new List<Slot>();
        public readonly List<Item> Selection = new List<Item>();
        /// <summary>
        /// Slot that owns the current selection. ClearSelection leaves it set, and Select only
        /// replaces it when the new selection is non-empty, so it can outlive the selection.
        /// </summary>
        public Slot SelSlot;
        public Tool Tool = Tool.Select;
        /// <summary>
        /// Preview turns off guides, frame edges, bleed and page captions, and clips drawing to the
        /// page.
        /// </summary>
        public bool ShowGuides = true, ShowEdges = true, ShowThreads = true, Snap = true, Preview;
        public bool SpaceDown;
        private double _zoom = 1;
        // interaction state
        private Drag _drag = Drag.None;
        /// <summary>
        /// _down and _last are board coordinates of the press and of the latest rubber-band point;
        /// _downScreen is in scroll-viewer coordinates, so the 3-pixel drag threshold and panning
        /// are measured in screen pixels at any zoom.
        /// </summary>
        private Point _down, _downScreen, _last;
        /// <summary>
        /// Handle being dragged, as returned by HandleAt; 8 is the rotate handle.
        /// </summary>
        private int _handle = -1;
        /// <summary>
        /// _altCopy records whether Alt was held at press, so the first real move duplicates
        /// instead of moving; _changed becomes true once a drag has altered something and gates the
        /// live readout.
        /// </summary>
        private bool _altCopy, _changed;
        /// <summary>
        /// Original X, Y, W, H and Rotation of each selected item and every nested child at drag
        /// start. Move, resize and rotate call Restore first and reapply the whole transform from
        /// these values on every pointer move, so snapping and rounding never accumulate across
        /// mouse events.
        /// </summary>
        private Dictionary<Item, double[]> _orig = new Dictionary<Item, double[]>();
        private Rect _origBounds;
        /// <summary>
        /// _origAngle is the first selected item's rotation; _pivot is the single item's centre or
        /// the centre of the selection bounds, both slot-local.
        /// </summary>
        private double _origAngle;
        private Point _pivot;
        private Rect _marquee;
        /// <summary>
        /// State of one guide drag: the slot it belongs to, its axis, its index in the page's guide
        /// list, and its current board position along the axis.
        /// </summary>
        private Slot _guideSlot;
        private bool _guideVertical;
        private int _guideIndex;
        private double _guidePos;
        /// <summary>
        /// Each entry is a line x1, y1, x2, y2 in board coordinates, added by SnapAxis during a
        /// drag and painted by DrawOverlay.
        /// </summary>
        private List<double[]> _snapLines = new List<double[]>();
        private Item _hover;
        private Item _linkFrom;       // pending threading source
        /// <summary>
        /// Slot holding _linkFrom, needed to place its out port in board space.
        /// </summary>
        private Slot _linkSlot;
        /// <summary>
        /// Latest pointer position in board coordinates, used for the link line, hover tests while
        /// threading and readout badges.
        /// </summary>
        private Point _mouse;
        // glide — selection handles slide to their new place instead of jumping
        private Rect _glideFrom = Rect.Empty;
        /// <summary>
        /// The glide runs for 160 ms from _glideStart; _glideFrom is the old selection box in board
        /// coordinates.
        /// </summary>
        private DateTime _glideStart;
        private bool _gliding;
        /// <summary>
        /// Scroll offsets captured when a pan starts.
        /// </summary>
        private double _panH, _panV;
        /// <summary>
        /// True once the current resize or rotate has called W.BeginChange, so OnUp ends only a
        /// change that was begun; pressing a handle without moving leaves no change behind.
        /// </summary>
        private bool _resizeStarted;
        public event Action SelectionChanged, ViewChanged;
        public event Action<Point> MouseMoved;

        /// <summary>
        /// Board gets the left-button handlers, the rulers get their own so a drag starting on them
        /// becomes a new guide, and the scroll viewer's preview wheel handler sees the wheel before
        /// the viewer scrolls.
        /// </summary>
        public LayoutCanvas(LayoutWindow w)
        {
            W = w;
            var t = Theme.Current;
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            ColumnDefinitions.Add(new ColumnDefinition());
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) });
            RowDefinitions.Add(new RowDefinition());
            // corner square
            var corner = new Border { Background = Theme.B(t.Window),
                BorderBrush = Theme.B(Theme.Mix(t.SubText, t.Window, 0.45)), BorderThickness = new Thickness(0, 0, 1, 1) };
            corner.ToolTip = "Rulers: drag from a ruler to add a guide";
            Children.Add(corner);
            Grid.SetColumn(HRuler, 1); Children.Add(HRuler);
            Grid.SetRow(VRuler, 1); Children.Add(VRuler);
            Board.Paste = Theme.B(t.Canvas);
            Board.LayoutTransform = _scale;
            Board.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            Board.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            Scroll.Content = Board;
            Scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            Scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            Scroll.Background = Theme.B(t.Canvas);
            Scroll.Focusable = false;
            Grid.SetRow(Scroll, 1); Grid.SetColumn(Scroll, 1);
            Children.Add(Scroll);
            ClipToBounds = true;

            // Scrolling shifts where the slot origin falls on the rulers, so they are re-laid on
            // every scroll.
            Scroll.ScrollChanged += (_, __) => { UpdateRulers(); if (ViewChanged != null) ViewChanged(); };
            Scroll.PreviewMouseWheel += OnWheel;
            Board.MouseLeftButtonDown += OnDown;
            Board.MouseMove += OnMove;
            Board.MouseLeftButtonUp += OnUp;
            Board.MouseRightButtonUp += OnRightUp;
            // NaN tells the rulers there is no pointer to mark; the overlay repaints to drop the
            // hover outline.
            Board.MouseLeave += (_, __) => { _hover = null; HRuler.Mouse = VRuler.Mouse = double.NaN; HRuler.InvalidateVisual(); VRuler.InvalidateVisual(); DrawOverlay(); };
            // Preview events catch the middle button ahead of the tool handlers, so panning works
            // under any tool; the release only ends a drag that is still a pan.
            Board.PreviewMouseDown += (s, e) => { if (e.ChangedButton == MouseButton.Middle) { StartPan(e); e.Handled = true; } };
            Board.PreviewMouseUp += (s, e) => { if (e.ChangedButton == MouseButton.Middle && _drag == Drag.Pan) { _drag = Drag.None; Board.ReleaseMouseCapture(); UpdateCursor(); e.Handled = true; } };
            // dragging out of a ruler makes a guide
            HRuler.MouseLeftButtonDown += (s, e) => StartNewGuide(false, e);
            // HRuler passes false and VRuler true: the top ruler yields a horizontal guide and the
            // left ruler a vertical one.
            VRuler.MouseLeftButtonDown += (s, e) => StartNewGuide(true, e);
            // Ruler moves and releases are ignored unless a NewGuide drag is in progress.
            HRuler.MouseMove += RulerMove; VRuler.MouseMove += RulerMove;
            HRuler.MouseLeftButtonUp += RulerUp; VRuler.MouseLeftButtonUp += RulerUp;
            SizeChanged += (_, __) => UpdateRulers();
            // Runs on every rendered frame for the control's life; OnFrame only does work while a
            // glide or zoom animation is active.
            CompositionTarget.Rendering += OnFrame;
        }

        private LayDoc Doc { get { return W.Doc; } }
        private DocLayout Lay { get { return W.Lay; } }
        public double Zoom { get { return _zoom; } }
        /// <summary>
        /// Hit tolerance of 5 screen pixels expressed in board units: at zoom 2 it is 2.5, at zoom
        /// 0.5 it is 10.
        /// </summary>
        private double Tol { get { return 5 / _zoom; }  } // hit tolerance in board units

        /// <summary>Rebuild every spread visual.</summary>
        public void Rebuild()
        {
            // Slot objects are recreated each time, so anything holding old ones must be
            // re-matched, as SelSlot is below. In master mode one row holds the left master page
            // (facing documents only) and the right one, both with Index -1; otherwise each spread
            // from Doc.Spreads becomes a row.
            Slots.Clear();
            var doc = Doc;
            var spreads = new List<List<Slot>>();
            if (W.EditingMaster != null)
            {
                var m = W.EditingMaster;
                var row = new List<Slot>();
                if (doc.Facing) row.Add(new Slot { Page = m.Left, Index = -1, Right = false });
                row.Add(new Slot { Page = m.Right, Index = -1, Right = true });
                spreads.Add(row);
            }
            else
                foreach (var sp in doc.Spreads())
                {
                    var row = new List<Slot>();
                    foreach (var i in sp) row.Add(new Slot { Page = doc.Pages[i], Index = i, Right = doc.IsRightPage(i) });
                    spreads.Add(row);
                }
            // Board width is one page, or two for facing documents, plus Pad on each side.
            double w = doc.Facing ? 2 * doc.PageW : doc.PageW;
            double y = Pad;
            foreach (var row in spreads)
            {
                // For facing documents x is the spine: right pages start at it and left pages end
                // at it, so with PageW 600 a right page sits at X 740 and a left page at 140.
                // Single-sided pages all sit at Pad, and each row moves down by PageH + Gap.
                double x = Pad + (doc.Facing ? doc.PageW : 0);
                foreach (var s in row)
                {
                    double ox = doc.Facing ? (s.Right ? x : x - doc.PageW) : Pad;
                    s.Origin = new Point(ox, y);
                    Slots.Add(s);
                }
                y += doc.PageH + Gap;
            }
            // Height ends Pad below the last row, with the trailing Gap added by the loop
            // subtracted, and never goes under 200.
            Board.Extent = new Size(w + 280, Math.Max(y - Gap + Pad, 200));
            Board.SetSlots(Slots);
            if (SelSlot != null)
            {
                Slot found = null;
                // Matches by page reference, and without a break the last matching slot wins. If
                // the page is no longer shown, the selection is dropped along with it.
                foreach (var s in Slots) if (s.Page == SelSlot.Page) found = s;
                SelSlot = found;
                if (found == null) Selection.Clear();
            }
            RedrawAll();
        }

        private RenderOpts ScreenOpts()
        {
            var o = new RenderOpts { Screen = true, Guides = ShowGuides && !Preview, FrameEdges = ShowEdges && !Preview, ShowBleed = !Preview };
            if (Preview) o.ClipToPage = true;
            return o;
        }

        public void RedrawAll()
        {
            foreach (var s in Slots) RedrawSlot(s);
            DrawOverlay();
            UpdateRulers();
        }

        public void RedrawPage(Page p)
        {
            foreach (var s in Slots) if (s.Page == p) RedrawSlot(s);
            DrawOverlay();
        }

        /// <summary>
        /// Page content is drawn in slot-local coordinates translated to the slot origin; document
        /// slots render by page index, master slots (Index &lt; 0) by master page and side.
        /// </summary>
        private void RedrawSlot(Slot s)
        {
            using (var dc = s.Visual.RenderOpen())
            {
                dc.PushTransform(new TranslateTransform(s.Origin.X, s.Origin.Y));
                var o = ScreenOpts();
                if (s.Index >= 0) Renderer.DrawPage(dc, Lay, s.Index, o);
                else Renderer.DrawMaster(dc, Lay, s.Page, s.Right, o);
                dc.Pop();
            }
        }

        /// <summary>
        /// A slot that contains the point is returned at once in either mode. With loose set, a
        /// point outside every slot picks the nearest by squared distance to the slot rectangle: a
        /// point 10 units left of and 5 above a page scores 125. Without loose, a point outside all
        /// pages gives null.
        /// </summary>
        public Slot SlotAt(Point b, bool loose)
        {
            Slot best = null; double bestd = double.MaxValue;
            foreach (var s in Slots)
            {
                Rect r = s.Rect(Doc);
                if (r.Contains(b)) return s;
                if (loose)
                {
                    double dx = Math.Max(0, Math.Max(r.Left - b.X, b.X - r.Right));
                    double dy = Math.Max(0, Math.Max(r.Top - b.Y, b.Y - r.Bottom));
                    double d = dx * dx + dy * dy;
                    if (d < bestd) { bestd = d; best = s; }
                }
            }
            return best;
        }

        public Slot SlotOf(Page p) { foreach (var s in Slots) if (s.Page == p) return s; return null; }

        // ───────── hit testing ─────────

        private static Point Unrotate(Item it, Point p)
        {
            // Rotating by minus the item's rotation about its centre takes the point into the
            // item's unrotated frame, so the tests in Hit can be axis-aligned; near-zero rotations
            // skip the matrix.
            if (Math.Abs(it.Rotation) < 0.001) return p;
            var m = Matrix.Identity;
            m.RotateAt(-it.Rotation, it.X + it.W / 2, it.Y + it.H / 2);
            return m.Transform(p);
        }

        /// <summary>Walk groups; returns true if the point is inside this item.</summary>
        private bool Hit(Item it, Point local, double tol)
        {
            // Hidden items never hit. A group passes the point, already in its own unrotated
            // frame, to its children from last to first, and each child applies its own rotation
            // in turn.
            if (it.Hidden) return false;
            var p = Unrotate(it, local);
            if (it.Kind == ItemKind.Group)
            {
                for (int i = it.Children.Count - 1; i >= 0; i--) if (Hit(it.Children[i], p, tol)) return true;
                return false;
            }
            if (it.Kind == ItemKind.Line)
            {
                // LineUp lines run from bottom-left to top-right of their box, others from
                // top-left to bottom-right. The hit band is the tolerance plus half the stroke, so
                // with Tol 5 and stroke 2 a point within 6 units of the segment hits.
                Point a = it.LineUp ? new Point(it.X, it.Y + it.H) : new Point(it.X, it.Y);
                Point b = it.LineUp ? new Point(it.X + it.W, it.Y) : new Point(it.X + it.W, it.Y + it.H);
                return DistToSeg(p, a, b) <= tol + it.StrokeWidth / 2;
            }
            // other shapes are hit anywhere inside their bounds — drag a filled
            // box by its middle without losing it behind an empty one
            var r = it.Bounds;
            // Bounds grow by half the tolerance on each side: 2.5 units at zoom 1.
            r.Inflate(tol * 0.5, tol * 0.5);
            return r.Contains(p);
        }

        /// <summary>
        /// Projects p onto AB, clamps the parameter to 0..1 and measures to that point. For a =
        /// (0,0), b = (10,0), p = (15,3) the parameter 1.5 clamps to 1, giving about 5.83. A
        /// zero-length segment measures to a.
        /// </summary>
        private static double DistToSeg(Point p, Point a, Point b)
        {
            Vector ab = b - a;
            double l2 = ab.LengthSquared;
            double t = l2 < 1e-9 ? 0 : Math.Max(0, Math.Min(1, (p - a) * ab / l2));
            return (p - (a + t * ab)).Length;
        }

        private List<Item> Ordered(Page p)
        {
            // SortByLayer gives drawing order; reversing it puts the topmost item first, so the
            // first hit in ItemAt is the one drawn on top.
            var list = Renderer.SortByLayer(Doc, p.Items);
            list.Reverse(); // topmost first
            return list;
        }

        private bool Selectable(Item it)
        {
            // Items whose layer cannot be found count as selectable; on a known layer, the layer
            // must be visible and unlocked.
            Layer l = Doc.FindLayer(it.LayerId);
            return !it.Hidden && (l == null || (l.Visible && !l.Locked));
        }

        /// <summary>Topmost non-master item under a board point on the given slot.</summary>
        public Item ItemAt(Slot s, Point board)
        {
            // Only the page's top-level items are tested, so a point inside a group returns the
            // group itself.
            if (s == null) return null;
            var local = new Point(board.X - s.Origin.X, board.Y - s.Origin.Y);
            foreach (var it in Ordered(s.Page))
                if (Selectable(it) && Hit(it, local, Tol)) return it;
            return null;
        }

        /// <summary>Hit test across all slots, preferring the slot under the pointer.</summary>
        private Item ItemAtAny(Point board, out Slot slot)
        {
            // The slot under the pointer is tried first, then every other slot, since items can
            // reach past their page into the pasteboard. When nothing is hit, slot is still set,
            // falling back to the nearest slot so callers have a page to act on.
            slot = SlotAt(board, false);
            Item hit = ItemAt(slot, board);
            if (hit != null) return hit;
            foreach (var s in Slots)
                if (s != slot && (hit = ItemAt(s, board)) != null) { slot = s; return hit; }
            if (slot == null) slot = SlotAt(board, true);
            return null;
        }

        // ───────── selection handles ─────────

        public Rect SelectionBounds()
        {
            // Union of rotated bounds in slot-local coordinates; Rect.Empty when nothing is
            // selected, which Offset and Lerp pass through.
            Rect r = Rect.Empty;
            foreach (var it in Selection) r.Union(it.RotatedBounds);
            return r;
        }

        /// <summary>
        /// Only a lone non-group item gets handles that turn with it; groups and multiple items use
        /// an axis-aligned box.
        /// </summary>
        private bool SingleRotatable { get { return Selection.Count == 1 && Selection[0].Kind != ItemKind.Group; } }

        // 0-3 corners (0 TL,1 TR,2 BR,3 BL), 4-7 edges (4 T,5 R,6 B,7 L), 8 rotate
        private Point[] Handles()
        {
            var pts = new Point[9];
            // Offsets from the centre in half-sizes, going clockwise from the top-left: index 0 is
            // (-1,-1), 2 is (1,-1), 4 is (1,1), 6 is (-1,1), and odd indices are edge midpoints.
            // DoResize and CursorForHandle rely on this same order.
            double[] fx = { -1, 0, 1, 1, 1, 0, -1, -1 }, fy = { -1, -1, -1, 0, 1, 1, 1, 0 };
            if (SingleRotatable)
            {
                var it = Selection[0];
                // Handles are placed on the unrotated box and then turned with it, and the rotate
                // handle sits 22 screen pixels above the top edge's midpoint. For an unrotated 100
                // × 50 item at (0,0) and zoom 1, handle 2 is (100,0) and handle 8 is (50,-22).
                Point c = it.Center; var m = Matrix.Identity; m.RotateAt(it.Rotation, c.X, c.Y);
                for (int i = 0; i < 8; i++)
                    pts[i] = m.Transform(new Point(c.X + fx[i] * it.W / 2, c.Y + fy[i] * it.H / 2));
                pts[8] = m.Transform(new Point(c.X, it.Y - 22 / _zoom));
            }
            else
            {
                Rect r = SelectionBounds();
                var c = new Point(r.X + r.Width / 2, r.Y + r.Height / 2);
                for (int i = 0; i < 8; i++) pts[i] = new Point(c.X + fx[i] * r.Width / 2, c.Y + fy[i] * r.Height / 2);
                pts[8] = new Point(c.X, r.Y - 22 / _zoom);
            }
            return pts;
        }

        /// <summary>
        /// Returns the handle within 6 screen pixels of the point, or -1, and a locked item
        /// anywhere in the selection disables every handle. Searching from 8 down lets the rotate
        /// handle win over a corner it overlaps, and a single line offers only its corner handles.
        /// </summary>
        private int HandleAt(Point board)
        {
            if (Selection.Count == 0 || SelSlot == null) return -1;
            foreach (var it in Selection) if (it.Locked) return -1;
            var p = new Point(board.X - SelSlot.Origin.X, board.Y - SelSlot.Origin.Y);
            var hs = Handles();
            double tol = 6 / _zoom;
            for (int i = hs.Length - 1; i >= 0; i--)
            {
                if (Selection.Count == 1 && Selection[0].Kind == ItemKind.Line && (i == 1 || i == 3 || i == 5 || i == 7)) continue;
                if ((hs[i] - p).Length <= tol) return i;
            }
            return -1;
        }

        // threading ports: left = the story comes in here, right = it goes on
        private Point PortPoint(Item f, bool outPort)
        {
            // Port radius is 12 screen pixels but never more than a third of the frame height. The
            // in port sits on the left edge r below the top and the out port on the right edge r
            // above the bottom, both turned with the frame: at zoom 1, a 200 × 30 frame at (0,0)
            // has r = 10, in port (0,10) and out port (200,20).
            double r = Math.Min(12 / _zoom, f.H / 3);
            Point local = outPort ? new Point(f.X + f.W, f.Y + f.H - r) : new Point(f.X, f.Y + r);
            if (Math.Abs(f.Rotation) < .001) return local;
            var m = Matrix.Identity;
            m.RotateAt(f.Rotation, f.X + f.W / 2, f.Y + f.H / 2);
            return m.Transform(local);
        }

        // ───────── selection & state ─────────

        public void Select(Slot s, IEnumerable<Item> items, bool glide)
        {
            // The old box is captured in board coordinates before the list changes, so the glide
            // can start there even when the new selection is on another slot. An empty items list
            // clears the selection but keeps SelSlot; choosing a document slot also makes its page
            // current.
            Rect before = Selection.Count > 0 && SelSlot != null ? Offset(SelectionBounds(), SelSlot) : Rect.Empty;
            Selection.Clear();
            if (items != null) Selection.AddRange(items);
            if (Selection.Count > 0) { SelSlot = s; }
            if (glide && !before.IsEmpty && Selection.Count > 0)
            {
                _glideFrom = before; _glideStart = DateTime.Now; _gliding = true;
            }
            if (s != null && s.Index >= 0) W.CurrentPage = s.Index;
            DrawOverlay(); UpdateRulers();
            if (SelectionChanged != null) SelectionChanged();
        }

        public void ClearSelection()
        {
            // Returns early when already empty, so SelectionChanged is only raised when something
            // was actually deselected.
            if (Selection.Count == 0) return;
            Selection.Clear();
            DrawOverlay();
            if (SelectionChanged != null) SelectionChanged();
        }

        /// <summary>Board position of a selection bound (items live in slot space).</summary>
        private static Rect Offset(Rect r, Slot s)
        {
            // Converts a slot-local rectangle to board coordinates; Rect.Empty is returned as is,
            // since WPF throws when offsetting an empty Rect.
            if (r.IsEmpty) return r;
            r.Offset(s.Origin.X, s.Origin.Y);
            return r;
        }

        public void SelectAll()
        {
            // Targets the selection's slot, or the current one; only top-level items are gathered,
            // skipping hidden ones and those on hidden or locked layers.
            Slot s = SelSlot ?? CurrentSlot();
            if (s == null) return;
            var list = new List<Item>();
            foreach (var it in s.Page.Items) if (Selectable(it)) list.Add(it);
            Select(s, list, false);
        }

        public Slot CurrentSlot()
        {
            // In master mode Rebuild adds the right master page last, so that slot is current.
            // Otherwise the slot for W.CurrentPage is used, then the first slot, then null for an
            // empty board.
            if (W.EditingMaster != null) return Slots.Count > 0 ? Slots[Slots.Count - 1] : null;
            foreach (var s in Slots) if (s.Index == W.CurrentPage) return s;
            return Slots.Count > 0 ? Slots[0] : null;
        }

        /// <summary>Re-select items by id after undo/redo.</summary>
        public void Reselect(int slotPage, bool master, List<string> ids)
        {
            // With master set every master slot is searched, and when slotPage is also negative
            // every slot is; without it only the slot whose Index equals slotPage. Top-level items
            // whose Id is in ids are selected, SelSlot ends as the last slot that matched, and no
            // glide starts.
            Selection.Clear(); SelSlot = null;
            foreach (var s in Slots)
            {
                if (!(master && s.Index < 0 || !master && s.Index == slotPage || master && slotPage < 0)) continue;
                foreach (var it in s.Page.Items)
                    if (ids.Contains(it.Id)) { Selection.Add(it); SelSlot = s; }
            }
            DrawOverlay();
            if (SelectionChanged != null) SelectionChanged();
        }

        // ───────── overlay (selection, handles, guides, marquee) ─────────

        public void DrawOverlay()
        {
            // Repaints the whole overlay on each call. Pen widths and text sizes are divided by
            // zoom because the overlay scales with the board, keeping them a fixed screen size:
            // 1.2 / z is 1.2 pixels at any zoom.
            var t = Theme.Current;
            var ac = t.Accent;
            double z = _zoom;
            var dc = Board.Overlay.RenderOpen();
            var pen = new Pen(new SolidColorBrush(ac), 1.2 / z);
            var thin = new Pen(new SolidColorBrush(ac), 1.0 / z);
            var guide = new Pen(new SolidColorBrush(Color.FromArgb(176, ac.R, ac.G, ac.B)), 1.5 / z);
            Brush handle = Brushes.White;

            // frame captions: L / R or page numbers
            if (!Preview)
            foreach (var s in Slots)
            {
                // The caption is the 1-based page number, or L or R on master slots; pages with a
                // master get its prefix in front, and master slots show the master label and side.
                string cap = s.Index >= 0 ? (s.Index + 1).ToString(CultureInfo.InvariantCulture) : (s.Right ? "R" : "L");
                // master pages show the letter of their source
                Master m = s.Index >= 0 ? Doc.FindMaster(s.Page.MasterId) : W.EditingMaster;
                if (m != null && s.Index >= 0) cap = m.Prefix + "  ·  " + cap;
                if (s.Index < 0 && m != null) cap = m.Label + "  ·  " + (s.Right ? "right" : "left");
                var ft = new FormattedText(cap, CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight,
                    TextEngine.Face("Segoe UI", false, false), 11 / z, Theme.B(t.SubText));
                // Right pages and single-sided pages align the caption to the page's right edge;
                // it sits 6 pixels below the bleed.
                double x = (s.Right || !Doc.Facing) ? s.Origin.X + Doc.PageW - ft.Width : s.Origin.X;
                dc.DrawText(ft, new Point(x, s.Origin.Y + Doc.PageH + Doc.Bleed + 6 / z));
            }

            // overset indicators at thread ends
            foreach (var s in Slots)
            {
                // Overset markers go on every visible text frame, including frames inside groups,
                // whether selected or not.
                var frames = new List<Item>();
                foreach (var it in LayDoc.Walk(s.Page.Items))
                    if (it.Kind == ItemKind.Text && !it.Hidden) frames.Add(it);
                foreach (var f in frames)
                    if (Lay.IsOversetFrame(f, s.Index))
                    {
                        Point port = PortPoint(f, true);
                        port.Offset(s.Origin.X, s.Origin.Y);
                        DrawPort(dc, port, z, true, false, true);
                    }
            }

            // hover outline
            if (_hover != null && !Selection.Contains(_hover) && _drag == Drag.None)
            {
                // The hover item's slot is found by scanning each page's top-level items.
                Slot ho = null;
                foreach (var s in Slots) foreach (var it in s.Page.Items) if (it == _hover) ho = s;
                if (ho != null) DrawOutline(dc, _hover, ho, guide);
            }

            if (Selection.Count > 0 && SelSlot != null)
            {
                Slot s = SelSlot;
                foreach (var it in Selection) DrawOutline(dc, it, s, pen);
                bool anyLocked = false;
                foreach (var it in Selection) if (it.Locked) anyLocked = true;
                // Several items, or a group, get one box around them all; during a glide it slides
                // from the old box.
                if (!SingleRotatable && Selection.Count > 1 ||
                    (Selection.Count == 1 && Selection[0].Kind == ItemKind.Group))
                {
                    Rect r = Offset(SelectionBounds(), s);
                    if (_gliding) r = Lerp(_glideFrom, r, GlideT());
                    dc.DrawRectangle(null, thin, r);
                }
                else if (_gliding && Selection.Count == 1)
                {
                    // single rotated selection — ghost the old quad behind the real outline
                    Rect r = Offset(Selection[0].RotatedBounds, s);
                    // As u runs to 1 the ghost fades from alpha 160 to clear, and it stops being
                    // drawn at 1.
                    double u = GlideT();
                    if (u < 1)
                        dc.DrawRectangle(null, new Pen(new SolidColorBrush(Color.FromArgb((byte)(160 * (1 - u)), ac.R, ac.G, ac.B)), 1.0 / z), Lerp(_glideFrom, r, u));
                }

                // A locked selection shows a badge at the top-right of its bounds instead of
                // handles.
                if (anyLocked)
                {
                    // lock badge at the corner
                    Rect r = Offset(SelectionBounds(), s);
                    var lockIcon = new FormattedText("\uE72E", CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight,
                        new Typeface("Segoe MDL2 Assets"), 12 / z, new SolidColorBrush(ac));
                    dc.DrawRectangle(Brushes.White, null, new Rect(r.Right - 16 / z, r.Top - 18 / z, 16 / z, 16 / z));
                    dc.DrawText(lockIcon, new Point(r.Right - 14 / z, r.Top - 16 / z));
                }
                else if (_drag != Drag.Move && _drag != Drag.Rotate)
                {
                    // Handles are hidden during move and rotate drags but stay visible while
                    // resizing; a single line skips the odd, edge-midpoint handles.
                    var hs = Handles();
                    double ds = 7 / z;
                    bool lineSel = Selection.Count == 1 && Selection[0].Kind == ItemKind.Line;
                    for (int i = 0; i < 8; i++)
                    {
                        if (lineSel && (i % 2 == 1)) continue;
                        Point c = new Point(hs[i].X + s.Origin.X, hs[i].Y + s.Origin.Y);
                        dc.DrawRectangle(handle, thin, new Rect(c.X - ds / 2, c.Y - ds / 2, ds, ds));
                    }
                    Point neck = new Point(hs[8].X + s.Origin.X, hs[8].Y + s.Origin.Y);
                    // The midpoint of handles 0 and 2 is the top edge's centre, so the stalk joins
                    // the box to the rotate knob.
                    Point top = new Point((hs[0].X + hs[2].X) / 2 + s.Origin.X, (hs[0].Y + hs[2].Y) / 2 + s.Origin.Y);
                    dc.DrawLine(thin, top, neck);
                    dc.DrawEllipse(handle, thin, neck, 4 / z, 4 / z);
                }

                // text threading ports on every selected text frame
                foreach (var it in Selection)
                    if (it.Kind == ItemKind.Text)
                    {
                        // Each selected text frame shows both ports: the in port carries an arrow
                        // when a previous frame exists, the out port when a next one does, and the
                        // out port shows the overset mark when the frame overflows.
                        Item prev = Ops.PrevInChain(Doc, it), next = Ops.NextInChain(Doc, it);
                        Point pin = PortPoint(it, false), pout = PortPoint(it, true);
                        pin.Offset(s.Origin.X, s.Origin.Y); pout.Offset(s.Origin.X, s.Origin.Y);
                        DrawPort(dc, pin, z, false, prev != null, false);
                        DrawPort(dc, pout, z, true, next != null, Lay.IsOversetFrame(it, s.Index));
                        if (ShowThreads) DrawThreads(dc, it, z);
                    }
            }

            // story being extended
            if (_linkFrom != null && _linkSlot != null)
            {
                // While threading, a dashed line runs from the source's out port to the pointer,
                // and a text frame under the pointer, other than the source, is outlined with a
                // thick pen.
                Point start = PortPoint(_linkFrom, true);
                start.Offset(_linkSlot.Origin.X, _linkSlot.Origin.Y);
                var link = new Pen(new SolidColorBrush(t.Accent), 1.4 / z) { DashStyle = new DashStyle(new double[] { 4, 3 }, 0) };
                dc.DrawLine(link, start, _mouse);
                Slot ht; Item hover = ItemAtAny(_mouse, out ht);
                if (hover != null && hover.Kind == ItemKind.Text && hover != _linkFrom && ht != null)
                    DrawOutline(dc, hover, ht, new Pen(new SolidColorBrush(t.Accent), 2.5 / z));
                DrawLinkCursor(dc, _mouse, z, hover != null && hover.Kind == ItemKind.Text);
            }

            // marquee / creation rubber band
            if (_drag == Drag.Marquee)
                dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(34, ac.R, ac.G, ac.B)), thin, _marquee);
            // Zero-size bands are skipped. The band takes the new item's shape, and the badge
            // shows its size in the document unit; board units equal slot-local units because
            // slots are only translated.
            if (_drag == Drag.Create && _marquee.Width + _marquee.Height > 0)
            {
                var dash = new Pen(new SolidColorBrush(t.Accent), 1.0 / z) { DashStyle = new DashStyle(new double[] { 3, 3 }, 0) };
                if (Tool == Tool.Line) dc.DrawLine(new Pen(new SolidColorBrush(t.Accent), 1.5 / z), _down, _last);
                else if (Tool == Tool.Ellipse)
                    dc.DrawEllipse(null, dash, new Point(_marquee.X + _marquee.Width / 2, _marquee.Y + _marquee.Height / 2), _marquee.Width / 2, _marquee.Height / 2);
                else dc.DrawRectangle(null, dash, _marquee);
                var ft = new FormattedText(Units.Fmt(_marquee.Width, Doc.Unit) + " × " +
                    Units.Fmt(_marquee.Height, Doc.Unit) + " " + Doc.Unit,
                    CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight, TextEngine.Face("Segoe UI", false, false), 11 / z, Brushes.White);
                Rect badge = new Rect(_last.X + 12 / z, _last.Y + 12 / z, ft.Width + 10 / z, ft.Height + 4 / z);
                dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(224, 23, 21, 15)), null, badge, 3 / z, 3 / z);
                dc.DrawText(ft, new Point(badge.X + 5 / z, badge.Y + 2 / z));
            }

            // dragging a guide
            if (_drag == Drag.Guide || _drag == Drag.NewGuide)
            {
                // A guide being dragged spans the whole board along its axis, not just one page.
                var gp = new Pen(new SolidColorBrush(Color.FromRgb(0x2e, 0xb8, 0xd6)), 1 / z);
                if (_guideVertical) dc.DrawLine(gp, new Point(_guidePos, 0), new Point(_guidePos, Board.Extent.Height));
                else dc.DrawLine(gp, new Point(0, _guidePos), new Point(Board.Extent.Width, _guidePos));
            }

            // snap lines
            if (_snapLines.Count > 0)
            {
                var sp = new Pen(new SolidColorBrush(Color.FromRgb(0xe8, 0x4c, 0x8a)), 1 / z);
                foreach (var l in _snapLines) dc.DrawLine(sp, new Point(l[0], l[1]), new Point(l[2], l[3]));
            }

            // live readout while moving
            if ((_drag == Drag.Move || _drag == Drag.Resize || _drag == Drag.Rotate) && _changed && Selection.Count > 0 && SelSlot != null)
            {
                // Move shows the selection bounds' top-left in slot-local units; resize shows a
                // single item's own unrotated width and height, or the bounds for several; rotate
                // shows the first item's angle to one decimal.
                Rect r = SelectionBounds();
                string txt = _drag == Drag.Rotate ? Math.Round(Selection[0].Rotation, 1).ToString(CultureInfo.InvariantCulture) + "°" :
                    (_drag == Drag.Move ? "X " + Units.Fmt(r.X, Doc.Unit) + "  Y " + Units.Fmt(r.Y, Doc.Unit) :
                       "W " + Units.Fmt(Selection.Count == 1 ? Selection[0].W : r.Width, Doc.Unit) + "  H " + Units.Fmt(Selection.Count == 1 ? Selection[0].H : r.Height, Doc.Unit));
                var ft = new FormattedText(txt, CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight, TextEngine.Face("Segoe UI", false, false), 11 / z, Brushes.White);
                Rect badge = new Rect(_mouse.X + 14 / z, _mouse.Y + 14 / z, ft.Width + 10 / z, ft.Height + 4 / z);
                dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(224, 23, 21, 15)), null, badge, 3 / z, 3 / z);
                dc.DrawText(ft, new Point(badge.X + 5 / z, badge.Y + 2 / z));
            }
            dc.Close();
        }

        // ease-out cubic over the glide duration; ends the animation once done
        private double GlideT()
        {
            // Elapsed time over 160 ms, eased out cubically: at 80 ms u is 0.5 and the result
            // 0.875. Reaching the end clears _gliding, which stops OnFrame repainting.
            double u = (DateTime.Now - _glideStart).TotalMilliseconds / 160;
            if (u >= 1) { _gliding = false; return 1; }
            return 1 - Math.Pow(1 - u, 3);
        }

        /// <summary>
        /// An empty start means no glide, so the target is returned as is; interpolated sizes are
        /// clamped at zero.
        /// </summary>
        private static Rect Lerp(Rect a, Rect b, double t)
        {
            if (a.IsEmpty) return b;
            return new Rect(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t,
                Math.Max(0, a.Width + (b.Width - a.Width) * t), Math.Max(0, a.Height + (b.Height - a.Height) * t));
        }

        /// <summary>
        /// Called on every rendered frame; the overlay repaints only while gliding, and the zoom
        /// steps only while animating.
        /// </summary>
        private void OnFrame(object sender, EventArgs e)
        {
            if (_gliding) DrawOverlay();
            if (_zoomAnim) StepZoom();
        }

        /// <summary>
        /// Draws in slot space, turned about the item's centre when rotated; lines follow their
        /// diagonal, every other kind gets its bounding rectangle.
        /// </summary>
        private void DrawOutline(DrawingContext dc, Item it, Slot s, Pen pen)
        {
            dc.PushTransform(new TranslateTransform(s.Origin.X, s.Origin.Y));
            if (Math.Abs(it.Rotation) > .001) dc.PushTransform(new RotateTransform(it.Rotation, it.X + it.W / 2, it.Y + it.H / 2));
            if (it.Kind == ItemKind.Line)
            {
                if (it.LineUp) dc.DrawLine(pen, new Point(it.X, it.Y + it.H), new Point(it.X + it.W, it.Y));
                else dc.DrawLine(pen, new Point(it.X, it.Y), new Point(it.X + it.W, it.Y + it.H));
            }
            else if (it.Kind == ItemKind.Ellipse && it.Kind != ItemKind.Group)
                dc.DrawRectangle(null, pen, it.Bounds);
            else dc.DrawRectangle(null, pen, it.Bounds);
            if (Math.Abs(it.Rotation) > .001) dc.Pop();
            dc.Pop();
        }

        /// <summary>
        /// A 9-pixel square centred on c. Overset ports are filled and marked with a plus;
        /// otherwise a linked port carries a filled arrow and an unlinked one stays plain white.
        /// </summary>
        private void DrawPort(DrawingContext dc, Point c, double z, bool outPort, bool linked, bool overset)
        {
            double r = 9 / z;
            Rect port = new Rect(c.X - r / 2, c.Y - r / 2, r, r);
            Color ac = Theme.Current.Accent;
            Brush fill = overset ? new SolidColorBrush(Color.FromRgb(0xe0, 0x3a, 0x2e)) : (Brush)Brushes.White;
            var rim = new Pen(overset ? Brushes.White : (Brush)new SolidColorBrush(ac), 1 / z);
            dc.DrawRectangle(fill, rim, port);
            if (overset)
            {
                var mark = new Pen(Brushes.White, 1.4 / z);
                dc.DrawLine(mark, new Point(c.X - r * .3, c.Y), new Point(c.X + r * .3, c.Y));
                dc.DrawLine(mark, new Point(c.X, c.Y - r * .3), new Point(c.X, c.Y + r * .3));
            }
            else if (linked)
            {
                var g = new StreamGeometry();
                using (var gc = g.Open())
                { gc.BeginFigure(new Point(c.X - r * .22, c.Y - r * .28), true, true); gc.LineTo(new Point(c.X + r * .28, c.Y), true, false); gc.LineTo(new Point(c.X - r * .22, c.Y + r * .28), true, false); }
                dc.DrawGeometry(new SolidColorBrush(ac), null, g); // filled arrow = threaded
            }
        }

        /// <summary>Thread lines for a selected frame so the story path shows.</summary>
        private void DrawThreads(DrawingContext dc, Item frame, double z)
        {
            // Walks the story's chain in order, finding each frame by Id across all slots. A curve
            // joins the previous frame's out port to this frame's in port; a chain frame found on
            // no slot resets prev, so no curve spans the gap.
            Story story = Doc.GetStory(frame.StoryId);
            if (story == null) return;
            var pen = new Pen(new SolidColorBrush(Theme.Current.Accent), 1.2 / z);
            Point? prev = null;
            foreach (var id in story.Chain)
            {
                Item f = null; Slot fs = null;
                foreach (var s in Slots) foreach (var it in LayDoc.Walk(s.Page.Items))
                    if (it.Id == id) { f = it; fs = s; }
                if (f == null) { prev = null; continue; }
                Point a = PortPoint(f, false); a.Offset(fs.Origin.X, fs.Origin.Y);
                if (prev != null)
                {
                    // bezier from the previous frame's exit to this one's entry
                    Point from = prev.Value, to = a;
                    var geo = new StreamGeometry();
                    using (var gc = geo.Open())
                    {
                        gc.BeginFigure(from, false, false);
                        // Control points pull horizontally by k, at least 30 screen pixels or 40%
                        // of the horizontal gap: from (100,0) to (400,50) at zoom 1, k is 120, so
                        // the curve leaves rightward and enters from the left.
                        double k = Math.Max(30 / z, Math.Abs(to.X - from.X) * .4);
                        gc.BezierTo(new Point(from.X + k, from.Y), new Point(to.X - k, to.Y), to, true, true);
                    }
                    dc.DrawGeometry(null, pen, geo);
                    dc.DrawEllipse(new SolidColorBrush(Theme.Current.Accent), null, to, 2.5 / z, 2.5 / z);
                }
                Point b = PortPoint(f, true); b.Offset(fs.Origin.X, fs.Origin.Y);
                prev = b;
            }
        }

        /// <summary>The cursor while extending a story: a text badge, and a ring when over a frame.</summary>
        private void DrawLinkCursor(DrawingContext dc, Point m, double z, bool overFrame)
        {
            // A badge 10 × 8 pixels right of and below the pointer, with three bars, the last one
            // shorter; a ring beside it signals a text frame under the pointer.
            Brush ink = new SolidColorBrush(Theme.Current.Accent);
            double x = m.X + 10 / z, y = m.Y + 8 / z;
            dc.DrawRoundedRectangle(Brushes.White, new Pen(ink, 1 / z), new Rect(x, y, 18 / z, 16 / z), 2 / z, 2 / z);
            for (int i = 0; i < 3; i++)
                dc.DrawRectangle(ink, null, new Rect(x + 3 / z, y + (3 + i * 4) / z, (i == 2 ? 7 : 12) / z, 1.6 / z));
            if (overFrame)
            {
                var pen = new Pen(ink, 1.4 / z);
                dc.DrawEllipse(null, pen, new Point(x + 24 / z, y + 8 / z), 4 / z, 4 / z);
            }
        }

        // ───────── zoom & view ─────────

        public void SetZoom(double z, Point? anchorScreen)
        {
            // Zoom is clamped to 0.05..16. The anchor, in scroll-viewer coordinates, defaults to
            // the viewport centre; the board point under it is found before scaling, UpdateLayout
            // applies the new scale, and the offsets move by how far that point drifted, so it
            // stays under the anchor.
            z = Math.Max(.05, Math.Min(16.0, z));
            Point anchor = anchorScreen ?? new Point(Scroll.ViewportWidth / 2, Scroll.ViewportHeight / 2);
            Point bp = Scroll.TranslatePoint(anchor, Board);
            _zoom = z;
            _scale.ScaleX = _scale.ScaleY = z;
            // keep the board point under the anchor fixed
            Scroll.UpdateLayout();
            Point now = Board.TranslatePoint(bp, Scroll);
            Scroll.ScrollToHorizontalOffset(Scroll.HorizontalOffset + (now.X - anchor.X));
            Scroll.ScrollToVerticalOffset(Scroll.VerticalOffset + (now.Y - anchor.Y));
            DrawOverlay(); UpdateRulers();
            if (ViewChanged != null) ViewChanged();
        }

        /// <summary>
        /// Eased zoom state, advanced by StepZoom from OnFrame.
        /// </summary>
        private bool _zoomAnim;
        private double _zoomFrom, _zoomTo;
        private DateTime _zoomStart;
        private Point? _zoomAnchor;
        /// <summary>Smooth zoom — ease-out over ~170 ms.</summary>
        public void AnimateZoom(double to, Point? anchor)
        {
            // Only records the target; StepZoom does the work on each frame. A new call restarts
            // from the zoom reached so far.
            to = Math.Max(.05, Math.Min(16, to));
            _zoomFrom = _zoom; _zoomTo = to; _zoomStart = DateTime.Now; _zoomAnchor = anchor; _zoomAnim = true;
        }
        private void StepZoom()
        {
            // Interpolates geometrically: zoom = from × (to / from)^k, so halfway from 1 to 4 is
            // 2, not 2.5. The ease is cubic over 170 ms, and the last step forces u to 1 and stops
            // the animation.
            double u = (DateTime.Now - _zoomStart).TotalMilliseconds / 170;
            if (u >= 1) { _zoomAnim = false; u = 1; }
            double k = 1 - Math.Pow(1 - u, 3);
            SetZoom(_zoomFrom * Math.Pow(_zoomTo / _zoomFrom, k), _zoomAnchor);
        }

        public void ZoomStep(int dir)
        {
            double[] steps = { .1, .15, .25, .33, .5, .66, .75, 1, 1.25, 1.5, 2, 3, 4, 6, 8, 12, 16 };
            // Starts from the animation's target when one is running, so repeated presses keep
            // stepping. The next preset must differ by more than 0.001: from 1.1, up gives 1.25
            // and down gives 1. At either end of the list the zoom stays put.
            double cur = _zoomAnim ? _zoomTo : _zoom;
            double next = cur;
            if (dir > 0) { foreach (var s in steps) { if (s > cur + .001) { next = s; break; } } }
            else { for (int i = steps.Length - 1; i >= 0; i--) { if (steps[i] < cur - .001) { next = steps[i]; break; } } }
            AnimateZoom(next, null);
        }

        private void OnWheel(object sender, MouseWheelEventArgs e)
        {
            // Ctrl zooms by 1.25 or 0.8 about the pointer, multiplying any pending target so fast
            // wheel turns compound. Shift scrolls sideways by the wheel delta. Other wheel input
            // is left unhandled for the scroll viewer.
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                double f = (_zoomAnim ? _zoomTo : _zoom) * (e.Delta > 0 ? 1.25 : 0.8);
                AnimateZoom(f, e.GetPosition(Scroll));
                e.Handled = true;
            }
            else if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
            {
                Scroll.ScrollToHorizontalOffset(Scroll.HorizontalOffset - e.Delta);
                e.Handled = true;
            }
            // plain wheel scrolls naturally
        }

        /// <summary>Zoom to fit an index (or the master editor's single pasteboard) in view.</summary>
        public void FitPage(int index, bool spread, bool animate)
        {
            // With a negative index master slots match, and the loop keeps going until a
            // right-side one is found. With spread set, every slot on the same row, found by equal
            // origin Y, is added.
            Slot s = null;
            foreach (var x in Slots)
                if (x.Index == index || (index < 0 && x.Index < 0)) { s = x; if (index >= 0 || x.Right) break; }
            if (s == null && Slots.Count > 0) s = Slots[0];
            if (s == null) return;
            Rect r = s.Rect(Doc);
            if (spread) foreach (var x in Slots) if (Math.Abs(x.Origin.Y - s.Origin.Y) < .5) r.Union(x.Rect(Doc));
            double fitW = Math.Max(100, Scroll.ActualWidth - 40), fitH = Math.Max(100, Scroll.ActualHeight - 40);
            // Fits with a 40-pixel viewport margin plus bleed and extra room around the page,
            // capped at 8 rather than 16. For a 1000 × 800 viewer and a 600 × 800 page without
            // bleed: 960 / 640 = 1.5 and 760 / 850 ≈ 0.894, so zoom is about 0.894.
            double z = Math.Min(fitW / (r.Width + 2 * Doc.Bleed + 40), fitH / (r.Height + 2 * Doc.Bleed + 50));
            z = Math.Max(.05, Math.Min(8, z));
            // Any running zoom animation is cancelled so it cannot replace this zoom on the next
            // frame; the view is then centred on the rectangle, 6 units below its middle.
            _zoomAnim = false; _zoom = z; _scale.ScaleX = _scale.ScaleY = z;
            Scroll.UpdateLayout();
            Point c = new Point(r.X + r.Width / 2, r.Y + r.Height / 2 + 6);
            Point p = Board.TranslatePoint(c, Scroll);
            Scroll.ScrollToHorizontalOffset(Scroll.HorizontalOffset + p.X - Scroll.ViewportWidth / 2);
            Scroll.ScrollToVerticalOffset(Scroll.VerticalOffset + p.Y - Scroll.ViewportHeight / 2);
            if (animate) Dratazo.Common.Anim.FadeIn(Board, 160, 0);
            DrawOverlay(); UpdateRulers();
            if (ViewChanged != null) ViewChanged();
        }

        /// <summary>Bring a page (by document index, -1 for masters) into view.</summary>
        public void ScrollToPage(int index)
        {
            // Puts the page's top 30 pixels below the viewport top and centres it horizontally; an
            // index with no slot does nothing.
            foreach (var s in Slots)
                if (s.Index == index)
                {
                    Point p = Board.TranslatePoint(new Point(s.Origin.X + Doc.PageW / 2, s.Origin.Y), Scroll);
                    Scroll.ScrollToVerticalOffset(Scroll.VerticalOffset + p.Y - 30);
                    Scroll.ScrollToHorizontalOffset(Scroll.HorizontalOffset + p.X - Scroll.ViewportWidth / 2);
                    return;
                }
        }

        public int PageInView()
        {
            // Reports the slot nearest the viewport centre; a master slot gives -1 and an empty
            // board gives 0.
            Point mid = Scroll.TranslatePoint(new Point(Scroll.ViewportWidth / 2, Scroll.ViewportHeight / 2), Board);
            var s = SlotAt(mid, true);
            return s != null ? s.Index : 0;
        }

        // ───────── rulers ─────────

        public void UpdateRulers()
        {
            // Rulers measure from the top-left of the selection's slot, or the current slot,
            // converted into each ruler's coordinates. Nothing happens until the control is
            // loaded.
            Slot s = SelSlot ?? CurrentSlot();
            if (s == null || !IsLoaded) return;
            Point o1 = Board.TranslatePoint(s.Origin, HRuler);
            Point o2 = Board.TranslatePoint(s.Origin, VRuler);
            HRuler.Origin = o1.X; VRuler.Origin = o2.Y;
            HRuler.Zoom = VRuler.Zoom = _zoom;
            HRuler.Unit = VRuler.Unit = Doc.Unit;
            HRuler.InvalidateVisual(); VRuler.InvalidateVisual();
        }

        // ───────── snapping ─────────

        private class SnapCand { public double V; public double A, B; /* perpendicular extent */ }

        /// <summary>
        /// Candidate positions along one axis in slot-local units, where vertical means x
        /// positions. Page edges, centre and bleed edges span the full page plus bleed on the other
        /// axis; columns add x candidates and top and bottom margins add y ones. Guides come from
        /// the page and, for document pages, its master page. Each visible, unselected top-level
        /// item adds its two edges and its centre with its own extent.
        /// </summary>
        private List<SnapCand> SnapTargets(Slot s, bool vertical)
        {
            var res = new List<SnapCand>();
            var doc = Doc;
            double len = vertical ? doc.PageH : doc.PageW;
            Action<double> add = v => res.Add(new SnapCand { V = v, A = -doc.Bleed, B = (vertical ? doc.PageH : doc.PageW) + doc.Bleed });
            add(0); add(len); add(len / 2); add(-doc.Bleed); add(len + doc.Bleed);
            var m = doc.MarginsFor(s.Right);
            if (vertical)
            {
                foreach (var c in doc.ColumnsFor(s.Right)) { add(c[0]); add(c[1]); }
            }
            else { add(m.Top); add(doc.PageH - m.Bottom); }
            var srcs = new List<Page> { s.Page };
            Page msp = s.Index >= 0 ? doc.MasterPageFor(s.Index) : null;
            if (msp != null) srcs.Add(msp);
            foreach (var p in srcs)
                foreach (var x in vertical ? p.GuidesX : p.GuidesY) add(x);
            foreach (var it in s.Page.Items)
            {
                if (Selection.Contains(it) || it.Hidden) continue;
                var r = it.RotatedBounds;
                if (vertical)
                {
                    res.Add(new SnapCand { V = r.Left, A = r.Top, B = r.Bottom });
                    res.Add(new SnapCand { V = r.Right, A = r.Top, B = r.Bottom });
                    res.Add(new SnapCand { V = r.Left + r.Width / 2, A = r.Top, B = r.Bottom });
                }
                else
                {
                    res.Add(new SnapCand { V = r.Top, A = r.Left, B = r.Right });
                    res.Add(new SnapCand { V = r.Bottom, A = r.Left, B = r.Right });
                    res.Add(new SnapCand { V = r.Top + r.Height / 2, A = r.Left, B = r.Right });
                }
            }
            return res;
        }

        /// <summary>Snap candidate edges (page-local doc units) along one axis; returns adjust delta.</summary>
        private double SnapAxis(Slot s, bool vertical, double[] edges, Rect moving)
        {
            // Off when Snap is false or Ctrl is held. Every candidate is compared with every
            // moving edge; the closest pair wins, the first on ties, and if it is within 6 screen
            // pixels its signed distance is returned. At zoom 1, a left edge at 103 and a guide at
            // 100 give -3, moving the selection 3 units left.
            if (!Snap || (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) != 0) return 0;
            double tol = 6 / _zoom;
            double best = 0, bd = tol + 1;
            SnapCand bestC = null;
            foreach (var c in SnapTargets(s, vertical))
                foreach (var e in edges)
                {
                    double d = c.V - e;
                    if (Math.Abs(d) < Math.Abs(bd)) { bd = d; best = d; bestC = c; }
                }
            if (bestC == null || Math.Abs(bd) > tol) return 0;
            // The snap line covers both the target's extent and the moving box's, plus 8 pixels
            // past each end, stored in board coordinates.
            double a = Math.Min(bestC.A, vertical ? moving.Top : moving.Left);
            double b = Math.Max(bestC.B, vertical ? moving.Bottom : moving.Right);
            if (vertical) _snapLines.Add(new[] { s.Origin.X + bestC.V, s.Origin.Y + a - 8 / _zoom, s.Origin.X + bestC.V, s.Origin.Y + b + 8 / _zoom });
            else _snapLines.Add(new[] { s.Origin.X + a - 8 / _zoom, s.Origin.Y + bestC.V, s.Origin.X + b + 8 / _zoom, s.Origin.Y + bestC.V });
            return best;
        }

        // collapse the above into a single-value helper for resize (point coordinates)
        private double SnapValue(Slot s, bool vertical, double v)
        {
            // Snaps one coordinate by treating it as a single edge with a zero-size box.
            double delta = SnapAxis(s, vertical, new[] { v }, new Rect(v, v, 0, 0));
            return v + delta;
        }

        // ───────── cursors & tools ─────────

        public void SetTool(Tool t)
        {
            // Changing tool abandons any threading in progress.
            CancelLink();
            Tool = t; UpdateCursor();
        }

        private void UpdateCursor()
        {
            // Priority: a hand while Space is held or the Hand tool is active (scroll-all during a
            // pan), then the pen while threading, an I-beam for text, a cross for other creation
            // tools, else the arrow.
            Cursor c = Cursors.Arrow;
            if (SpaceDown || Tool == Tool.Hand) c = _drag == Drag.Pan ? Cursors.ScrollAll : Cursors.Hand;
            else if (_linkFrom != null) c = Cursors.Pen;
            else if (Tool == Tool.Text) c = Cursors.IBeam;
            else if (Tool != Tool.Select) c = Cursors.Cross;
            Board.Cursor = c;
        }

        public void SpaceChanged(bool down)
        {
            // Ignores repeated key states, so the cursor only resets on a real change.
            if (SpaceDown == down) return;
            SpaceDown = down;
            UpdateCursor();
        }

        private void StartPan(MouseButtonEventArgs e)
        {
            // Stores the offsets at press; OnMove subtracts the pointer's screen travel from them
            // so the content follows the pointer.
            _drag = Drag.Pan;
            _downScreen = e.GetPosition(Scroll);
            _panH = Scroll.HorizontalOffset; _panV = Scroll.VerticalOffset;
            Board.CaptureMouse(); Board.Cursor = Cursors.ScrollAll;
        }

        // cursor per handle, turned with the frame's rotation
        private System.Windows.Input.Cursor CursorForHandle(int h)
        {
            // Each handle's base direction in degrees is reduced by the frame's rotation, folded
            // into 0..180 and mapped by 45° sectors to one of four cursors. For handle 3 (right
            // edge, 0°) with rotation 90, -90 folds to 90, giving SizeNS.
            if (h == 8) return Cursors.Hand;
            double rot = SingleRotatable ? Selection[0].Rotation : 0;
            double[] dirs = { 135, 90, 45, 0, 135, 90, 45, 0 };
            double ang = ((dirs[h] - rot) % 180 + 180) % 180;
            if (ang < 22.5 || ang >= 157.5) return Cursors.SizeWE;
            if (ang < 67.5) return Cursors.SizeNESW;
            if (ang < 112.5) return Cursors.SizeNS;
            return Cursors.SizeNWSE;
        }

        // ───────── mouse ─────────

        private void OnDown(object sender, MouseButtonEventArgs e)
        {
            // Order matters: panning, then threading, then creation tools, then ports of a
            // selected text frame, overset ports anywhere, handles, items, guides, and finally an
            // empty-space marquee; each branch returns once it claims the press. Open editors are
            // committed first.
            Board.Focus();
            W.CommitEditors();
            Point b = e.GetPosition(Board);
            _down = _last = _mouse = b;
            _downScreen = e.GetPosition(Scroll);
            _changed = false;
            _snapLines.Clear();

            if (SpaceDown || Tool == Tool.Hand) { StartPan(e); e.Handled = true; return; }

            // extending a story: the clicked frame continues it
            if (_linkFrom != null)
            {
                // While threading, a click on another text frame links it inside one change, and a
                // link error cancels that change; a click on the source ends threading; an empty
                // spot begins drawing a frame, which FinishCreate makes a text frame and links.
                Slot ls; Item hit = ItemAtAny(b, out ls);
                if (hit != null)
                {
                    if (hit.Kind != ItemKind.Text) { W.Toast("Click a text frame to continue the story"); return; }
                    if (hit == _linkFrom) { CancelLink(); return; }
                    W.BeginChange();
                    string err = Ops.Link(Doc, _linkFrom, hit);
                    if (err != null) { W.CancelChange(); W.Toast(err); return; }
                    CancelLink();
                    W.EndChange(true);
                    Select(ls, new[] { hit }, true);
                    W.Toast("Story continues in the new frame");
                }
                else
                {
                    // empty board — draw the frame
                    _drag = Drag.Create; _marquee = new Rect(b, b);
                    Board.CaptureMouse();
                }
                return;
            }

            if (Tool != Tool.Select)
            {
                _drag = Drag.Create; _marquee = new Rect(b, b);
                Board.CaptureMouse();
                return;
            }

            // the out port starts threading; the in port breaks the thread
            if (Selection.Count == 1 && Selection[0].Kind == ItemKind.Text && SelSlot != null)
            {
                // Ports are compared in board space within 7 screen pixels. The out port starts
                // threading; the in port breaks the link from the previous frame, and does nothing
                // when there is none.
                Item f = Selection[0];
                Point outPort = PortPoint(f, true);
                Point inPort = PortPoint(f, false);
                outPort.Offset(SelSlot.Origin.X, SelSlot.Origin.Y);
                inPort.Offset(SelSlot.Origin.X, SelSlot.Origin.Y);
                if ((outPort - b).Length <= 7 / _zoom)
                {
                    StartLink(f, SelSlot);
                    e.Handled = true; return;
                }
                if ((inPort - b).Length <= 7 / _zoom)
                {
                    // pop the link — text ends at the previous frame
                    Item prev = Ops.PrevInChain(Doc, f);
                    if (prev != null)
                    {
                        W.BeginChange();
                        Ops.BreakAfter(Doc, prev);
                        W.EndChange(true);
                        W.Toast("Thread broken — the text stops at the previous frame");
                    }
                    return;
                }
            }

            // an overset port starts extending straight away
            foreach (var s in Slots)
                foreach (var it in LayDoc.Walk(s.Page.Items))
                    if (it.Kind == ItemKind.Text && Selectable(it) && Lay.IsOversetFrame(it, s.Index))
                    {
                        // Any selectable overset frame on any slot can be picked up by its out
                        // port, even when not selected; it is selected and threading begins.
                        Point port = PortPoint(it, true);
                        port.Offset(s.Origin.X, s.Origin.Y);
                        if ((port - b).Length <= 7 / _zoom)
                        {
                            Select(s, new[] { it }, true);
                            StartLink(it, s);
                            return;
                        }
                    }

            int h = HandleAt(b);
            if (h >= 0)
            {
                // A handle press snapshots originals now; W.BeginChange waits for the first move.
                _handle = h;
                _drag = h == 8 ? Drag.Rotate : Drag.Resize;
                Snapshot();
                Board.CaptureMouse();
                return;
            }

            Slot slot;
            Item hit2 = ItemAtAny(b, out slot);
            if (e.ClickCount == 2 && hit2 != null)
            {
                // double-click drills into a group to reach what's inside it
                Item picked = hit2;
                // On a double-click, a group is searched for the child under the point in the
                // group's unrotated frame, and a found child is selected. Otherwise text frames
                // open the story editor and image frames go to W.PlaceImage.
                if (hit2.Kind == ItemKind.Group)
                {
                    var lp = Unrotate(hit2, new Point(b.X - slot.Origin.X, b.Y - slot.Origin.Y));
                    for (int i = hit2.Children.Count - 1; i >= 0; i--)
                        if (Hit(hit2.Children[i], lp, Tol)) { picked = hit2.Children[i]; break; }
                    if (picked != hit2) { Select(slot, new[] { picked }, true); return; }
                }
                if (picked.Kind == ItemKind.Text) { W.OpenStoryEditor(picked); return; }
                if (picked.Kind == ItemKind.Image) { W.PlaceImage(picked); }
                return;
            }
            if (hit2 != null)
            {
                bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
                // Shift toggles the item only when it is on the selection's slot; on another slot
                // the click replaces the selection.
                if (shift && slot == SelSlot)
                {
                    var list = new List<Item>(Selection);
                    if (list.Contains(hit2)) list.Remove(hit2); else list.Add(hit2);
                    Select(slot, list, false);
                    return;
                }
                // Pressing an item that is already selected keeps the rest of the selection, so
                // several items can be dragged together.
                if (!Selection.Contains(hit2) || slot != SelSlot) Select(slot, new[] { hit2 }, true);
                // Pending captures the mouse but begins no change until the pointer travels 3
                // screen pixels.
                _drag = Drag.Pending;
                _altCopy = (Keyboard.Modifiers & ModifierKeys.Alt) != 0;
                Board.CaptureMouse();
                return;
            }
            if (ShowGuides && !Preview && TryGrabGuide(b))
            {
                Board.CaptureMouse();
                return;
            }
            // Without Shift, empty space clears the selection; with Shift it is kept and the
            // marquee adds to it on release. The nearest document page also becomes current.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) == 0) ClearSelection();
            Slot page = SlotAt(b, true);
            if (page != null && page.Index >= 0) W.CurrentPage = page.Index;
            _drag = Drag.Marquee; _marquee = new Rect(b, b);
            Board.CaptureMouse();
        }

        /// <summary>
        /// Searches slots whose rectangle, grown by bleed plus 12, contains the point, with a
        /// 4-pixel tolerance; vertical guides are checked before horizontal ones, and the first
        /// match starts a Guide drag.
        /// </summary>
        private bool TryGrabGuide(Point b)
        {
            double tol = 4 / _zoom;
            var doc = Doc;
            foreach (var s in Slots)
            {
                var r = s.Rect(doc); r.Inflate(doc.Bleed + 12, doc.Bleed + 12);
                if (!r.Contains(b)) continue;
                for (int i = 0; i < s.Page.GuidesX.Count; i++)
                    if (Math.Abs(s.Origin.X + s.Page.GuidesX[i] - b.X) < tol)
                    { _guideSlot = s; _guideVertical = true; _guideIndex = i; _guidePos = b.X; _drag = Drag.Guide; return true; }
                for (int i = 0; i < s.Page.GuidesY.Count; i++)
                    if (Math.Abs(s.Origin.Y + s.Page.GuidesY[i] - b.Y) < tol)
                    { _guideSlot = s; _guideVertical = false; _guideIndex = i; _guidePos = b.Y; _drag = Drag.Guide; return true; }
            }
            return false;
        }

        /// <summary>
        /// Enters threading mode, which OnDown, OnMove, UpdateCursor and DrawOverlay all read from
        /// _linkFrom.
        /// </summary>
        private void StartLink(Item f, Slot s)
        {
            _linkFrom = f; _linkSlot = s;
            UpdateCursor();
            W.Toast("Click another text frame to thread the story — or drag out a new one. Esc cancels.");
            DrawOverlay();
        }

        /// <summary>
        /// Returns early when not threading, so SetTool and Escape can call it unconditionally.
        /// </summary>
        public void CancelLink()
        {
            if (_linkFrom == null) return;
            _linkFrom = null; _linkSlot = null;
            UpdateCursor(); DrawOverlay();
        }

        public bool LinkMode { get { return _linkFrom != null; } }

        /// <summary>
        /// Must run before a move, resize or rotate so Restore has values to return to.
        /// </summary>
        private void Snapshot()
        {
            _orig.Clear();
            foreach (var it in Selection) SnapItem(it);
            _origBounds = SelectionBounds();
            _origAngle = Selection.Count > 0 ? Selection[0].Rotation : 0;
            _pivot = Selection.Count == 1 ? Selection[0].Center : new Point(_origBounds.X + _origBounds.Width / 2, _origBounds.Y + _origBounds.Height / 2);
        }

        /// <summary>
        /// Children are recorded recursively, so Restore also puts back anything nested that a
        /// transform changed.
        /// </summary>
        private void SnapItem(Item it)
        {
            _orig[it] = new[] { it.X, it.Y, it.W, it.H, it.Rotation };
            foreach (var c in it.Children) SnapItem(c);
        }

        private void Restore()
        {
            foreach (var kv in _orig)
            { kv.Key.X = kv.Value[0]; kv.Key.Y = kv.Value[1]; kv.Key.W = kv.Value[2]; kv.Key.H = kv.Value[3]; kv.Key.Rotation = kv.Value[4]; }
        }

        /// <summary>
        /// True when any selected item or any descendant is a text frame or has a wrap mode; Live
        /// and Nudge then treat the edit as affecting text.
        /// </summary>
        private bool AffectsText()
        {
            foreach (var it in Selection)
                foreach (var x in LayDoc.Walk(new[] { it }))
                    if (x.Kind == ItemKind.Text || x.Wrap != WrapMode.None) return true;
            return false;
        }

        private void OnMove(object sender, MouseEventArgs e)
        {
            Point b = e.GetPosition(Board);
            _mouse = b;
            // rulers track the pointer on both axes
            Point r1 = e.GetPosition(HRuler), r2 = e.GetPosition(VRuler);
            // Rulers mark the pointer on both axes in their own coordinates.
            HRuler.Mouse = r1.X; VRuler.Mouse = r2.Y;
            HRuler.InvalidateVisual(); VRuler.InvalidateVisual();
            // MouseMoved reports the pointer relative to the selection's slot, or the current one.
            var cur = SelSlot ?? CurrentSlot();
            if (cur != null && MouseMoved != null)
                MouseMoved(new Point(b.X - cur.Origin.X, b.Y - cur.Origin.Y));

            switch (_drag)
            {
                case Drag.Pan:
                {
                    // Offsets are set from the press values each time rather than changed
                    // incrementally.
                    Point d = e.GetPosition(Scroll);
                    Scroll.ScrollToHorizontalOffset(_panH - (d.X - _downScreen.X));
                    Scroll.ScrollToVerticalOffset(_panV - (d.Y - _downScreen.Y));
                    break;
                }
                case Drag.Pending:
                {
                    // Movement under 3 screen pixels is ignored, so a click stays a click.
                    var d = e.GetPosition(Scroll) - _downScreen;
                    if (d.Length < 3) return;
                    // A locked item anywhere in the selection ends the drag with no change.
                    foreach (var it in Selection) if (it.Locked) { _drag = Drag.None; W.Toast("Locked — unlock it in Properties to move it"); return; }
                    // The change begins before duplication so the copies and the move form one
                    // change, and Snapshot follows so the originals are the copies' values; goto
                    // applies the first move in this same event.
                    W.BeginChange();
                    if (_altCopy) DuplicateInPlace();
                    Snapshot();
                    _drag = Drag.Move; _changed = true;
                    goto case Drag.Move;
                }
                case Drag.Move:
                {
                    // Each event restores originals and applies the whole offset from the press.
                    // Shift keeps only the larger axis, so (12,-5) becomes (12,0). Left, centre
                    // and right of the offset bounds snap on x; top, middle and bottom on y.
                    Restore();
                    double dx = b.X - _down.X, dy = b.Y - _down.Y;
                    if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
                    {
                        if (Math.Abs(dx) > Math.Abs(dy)) dy = 0; else dx = 0;
                    }
                    _snapLines.Clear();
                    Rect r = _origBounds; r.Offset(dx, dy);
                    dx += SnapAxis(SelSlot, true, new[] { r.Left, r.Left + r.Width / 2, r.Right }, r);
                    dy += SnapAxis(SelSlot, false, new[] { r.Top, r.Top + r.Height / 2, r.Bottom }, r);
                    foreach (var it in Selection) Ops.Move(it, dx, dy);
                    // Groups that contain moved children are refitted around them.
                    FitParents();
                    Live();
                    break;
                }
                case Drag.Resize:
                    _changed = true;
                    // The change begins on the first actual move.
                    if (_orig.Count > 0 && !_resizeStarted) { W.BeginChange(); _resizeStarted = true; }
                    DoResize(b); Live();
                    break;
                case Drag.Rotate:
                    // Rotation also begins its change on the first move, sharing the same flag.
                    if (!_resizeStarted) { W.BeginChange(); _resizeStarted = true; }
                    _changed = true; DoRotate(b); Live();
                    break;
                case Drag.Marquee:
                case Drag.Create:
                {
                    _last = b;
                    Point anchor = _down;
                    // shift locks new shapes to a square, and lines to 45-degree steps
                    if (_drag == Drag.Create && (Keyboard.Modifiers & ModifierKeys.Shift) != 0 && Tool != Tool.Line)
                    {
                        // Shift squares the band on its larger side, keeping each direction's
                        // sign: a drag of (30,-10) becomes (30,-30). Lines are excluded here.
                        double side = Math.Max(Math.Abs(b.X - anchor.X), Math.Abs(b.Y - anchor.Y));
                        b = new Point(anchor.X + Math.Sign(b.X - anchor.X) * side, anchor.Y + Math.Sign(b.Y - anchor.Y) * side);
                        _last = b;
                    }
                    if (_drag == Drag.Create && Tool == Tool.Line && (Keyboard.Modifiers & ModifierKeys.Shift) != 0)
                    {
                        Vector d = b - anchor;
                        // Lines snap to the nearest 45° with the dragged length kept: an angle of
                        // 50° becomes 45°.
                        double ang = Math.Round(Math.Atan2(d.Y, d.X) / (Math.PI / 4)) * (Math.PI / 4);
                        b = anchor + new Vector(Math.Cos(ang), Math.Sin(ang)) * d.Length;
                        _last = b;
                    }
                    // snap new shapes like guides do
                    if (_drag == Drag.Create)
                    {
                        // The free corner then snaps within the slot nearest the press.
                        Slot ss = SlotAt(_down, true);
                        _snapLines.Clear();
                        if (ss != null)
                        {
                            Point lp = new Point(b.X - ss.Origin.X, b.Y - ss.Origin.Y);
                            lp.X = SnapValue(ss, true, lp.X);
                            lp.Y = SnapValue(ss, false, lp.Y);
                            b = new Point(lp.X + ss.Origin.X, lp.Y + ss.Origin.Y);
                            _last = b;
                        }
                    }
                    // Rect(anchor, b) normalises the corners, so dragging up or left still gives a
                    // positive size.
                    _marquee = new Rect(anchor, b);
                    DrawOverlay();
                    break;
                }
                case Drag.Guide:
                case Drag.NewGuide:
                {
                    // The guide follows the pointer and snaps within the nearest slot; snap lines
                    // are cleared afterwards so none are drawn for guides.
                    _guidePos = _guideVertical ? b.X : b.Y;
                    Slot s = SlotAt(b, true);
                    if (s != null)
                    {
                        _snapLines.Clear();
                        double local = _guideVertical ? _guidePos - s.Origin.X : _guidePos - s.Origin.Y;
                        double ds = SnapValue(s, _guideVertical, local);
                        _snapLines.Clear();
                        _guidePos = ds + (_guideVertical ? s.Origin.X : s.Origin.Y);
                    }
                    DrawOverlay();
                    break;
                }
                default:
                {
                    Slot hovSlot;
                    // Hovering is tracked only with the Select tool outside threading.
                    Item hov = _linkFrom != null || Tool != Tool.Select ? null : ItemAtAny(b, out hovSlot);
                    int h = Tool == Tool.Select && _linkFrom == null ? HandleAt(b) : -1;
                    if (h >= 0) Board.Cursor = CursorForHandle(h);
                    else if (Tool == Tool.Select && _linkFrom == null && !SpaceDown)
                    {
                        // a threading port under the pointer is a hand
                        bool port = false;
                        if (Selection.Count == 1 && Selection[0].Kind == ItemKind.Text && SelSlot != null)
                        {
                            Point po = PortPoint(Selection[0], true), pi = PortPoint(Selection[0], false);
                            po.Offset(SelSlot.Origin.X, SelSlot.Origin.Y); pi.Offset(SelSlot.Origin.X, SelSlot.Origin.Y);
                            port = (po - b).Length <= 7 / _zoom || (pi - b).Length <= 7 / _zoom;
                        }
                        // Cursor priority: handle direction, then a hand over a port of a single
                        // selected text frame, then size-all over an item or near a guide.
                        Board.Cursor = port ? Cursors.Hand : hov != null ? Cursors.SizeAll : NearGuide(b) ? Cursors.SizeAll : Cursors.Arrow;
                    }
                    // The overlay repaints only when the hovered item changes, but always while
                    // threading so the link line follows the pointer.
                    if (hov != _hover || _linkFrom != null) { _hover = hov; DrawOverlay(); }
                    break;
                }
            }
        }

        /// <summary>
        /// A guide counts as near within 4 screen pixels across it and up to 20 units beyond the
        /// page along it.
        /// </summary>
        private bool NearGuide(Point b)
        {
            if (!ShowGuides || Preview) return false;
            foreach (var s in Slots)
            {
                foreach (var d in s.Page.GuidesX) { if (Math.Abs(s.Origin.X + d - b.X) < 4 / _zoom && b.Y > s.Origin.Y - 20 && b.Y < s.Origin.Y + Doc.PageH + 20) return true; }
                foreach (var d in s.Page.GuidesY) { if (Math.Abs(s.Origin.Y + d - b.Y) < 4 / _zoom && b.X > s.Origin.X - 20 && b.X < s.Origin.X + Doc.PageW + 20) return true; }
            }
            return false;
        }

        /// <summary>
        /// Text-affecting edits call Doc.Touch and repaint every slot; others repaint only the
        /// selection's page. W.LiveProperties is called only while a drag is under way and
        /// SelectionChanged has a listener.
        /// </summary>
        private void Live()
        {
            if (AffectsText()) { Doc.Touch(); RedrawAll(); }
            else if (SelSlot != null) RedrawPage(SelSlot.Page);
            if (SelectionChanged != null && _drag != Drag.None) W.LiveProperties();
        }

        /// <summary>
        /// Walks up from each selected item through every enclosing group and refits each unrotated
        /// one; rotated groups keep their frame.
        /// </summary>
        private void FitParents()
        {
            // keep group frames snug around children as they move
            if (SelSlot == null) return;
            foreach (var it in Selection)
            {
                Item parent = ParentOf(SelSlot.Page.Items, it);
                while (parent != null)
                {
                    if (Math.Abs(parent.Rotation) < .001) Ops.FitGroup(parent);
                    parent = ParentOf(SelSlot.Page.Items, parent);
                }
            }
        }

        /// <summary>
        /// Depth-first search returning the group that directly contains child, or null for a
        /// top-level item.
        /// </summary>
        private static Item ParentOf(List<Item> items, Item child)
        {
            foreach (var it in items)
                if (it.Kind == ItemKind.Group)
                {
                    if (it.Children.Contains(child)) return it;
                    Item deeper = ParentOf(it.Children, child);
                    if (deeper != null) return deeper;
                }
            return null;
        }

        private void DoResize(Point b)
        {
            // Works from the snapshot each time, in slot-local coordinates. dx and dy are the
            // handle's sides as -1, 0 or 1, where 0 means that axis is not resized by this handle.
            Restore();
            _snapLines.Clear();
            var p = new Point(b.X - SelSlot.Origin.X, b.Y - SelSlot.Origin.Y);
            double[] fx = { -1, 0, 1, 1, 1, 0, -1, -1 }, fy = { -1, -1, -1, 0, 1, 1, 1, 0 };
            double dx = fx[_handle], dy = fy[_handle];
            // shift keeps proportion
            bool keep = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;

            // For one item, the opposite handle, found from the original centre turned by the
            // original rotation, stays fixed. The pointer is taken into the frame's unrotated axes
            // relative to it, so the width is dx times its x distance, at least 2 (0 for lines).
            if (SingleRotatable)
            {
                var it = Selection[0];
                var o = _orig[it];
                double w0 = o[2], h0 = o[3], rot = o[4];
                Point c0 = new Point(o[0] + w0 / 2, o[1] + h0 / 2);
                Matrix m = Matrix.Identity; m.Rotate(rot);
                Matrix inv = Matrix.Identity; inv.Rotate(-rot);
                // the opposite handle stays put
                Vector dv = m.Transform(new Vector(-dx * w0 / 2, -dy * h0 / 2));
                Point moved = c0 + dv;
                // snap only on untilted frames
                if (Math.Abs(rot) < .001 && !keep)
                {
                    // Snapping applies only when the frame is untilted and Shift is off.
                    if (dx != 0) p.X = SnapValue(SelSlot, true, p.X);
                    if (dy != 0) p.Y = SnapValue(SelSlot, false, p.Y);
                }
                Vector d2 = inv.Transform(p - moved);
                bool isLine = it.Kind == ItemKind.Line;
                double min = isLine ? 0 : 2;
                double nw = dx != 0 ? Math.Max(min, dx * d2.X) : w0;
                double nh = dy != 0 ? Math.Max(min, dy * d2.Y) : h0;
                // With Shift on a corner, the larger scale wins for both sides: dragging a 100 ×
                // 50 box to 150 × 60 gives ratio 1.5 and 150 × 75.
                if (keep && dx != 0 && dy != 0 && w0 > 0 && h0 > 0)
                {
                    double r = Math.Max(nw / w0, nh / h0);
                    nw = w0 * r; nh = h0 * r;
                }
                // The new centre lies half the new size from the fixed handle along the rotated
                // axes. For an unrotated 100 × 50 box at (0,0) with handle 4 dragged to (150,80),
                // the fixed point is (0,0), the size 150 × 80 and the centre (75,40), so X and Y
                // stay 0.
                Vector shift = m.Transform(new Vector(dx * nw / 2, dy * nh / 2));
                Point ncenter = moved + shift;
                if (dx == 0) { Vector sh2 = m.Transform(new Vector(0, dy * nh / 2)); ncenter = moved + sh2; }
                if (dy == 0) { Vector sh3 = m.Transform(new Vector(dx * nw / 2, 0)); ncenter = moved + sh3; }
                it.W = nw; it.H = nh;
                it.X = ncenter.X - nw / 2; it.Y = ncenter.Y - nh / 2;
            }
            else
            {
                // For several items, the union box's dragged edges move to the pointer, each kept
                // at least 2 units from the opposite edge; Shift on a corner scales uniformly from
                // the opposite corner. Each item is then passed the old and new boxes through
                // Ops.MapRect.
                Rect r0 = _origBounds;
                double nx = r0.Left, nxr = r0.Right, ny = r0.Top, nyb = r0.Bottom;
                if (!keep)
                {
                    if (dx != 0) p.X = SnapValue(SelSlot, true, p.X);
                    if (dy != 0) p.Y = SnapValue(SelSlot, false, p.Y);
                }
                if (dx < 0) nx = Math.Min(p.X, nxr - 2);
                if (dx > 0) nxr = Math.Max(p.X, nx + 2);
                if (dy < 0) ny = Math.Min(p.Y, nyb - 2);
                if (dy > 0) nyb = Math.Max(p.Y, ny + 2);
                Rect nr = new Rect(nx, ny, nxr - nx, nyb - ny);
                if (keep && dx != 0 && dy != 0)
                {
                    double r = Math.Max(nr.Width / r0.Width, nr.Height / r0.Height);
                    double nw = r0.Width * r, nh = r0.Height * r;
                    nr = new Rect(dx < 0 ? r0.Right - nw : r0.Left, dy < 0 ? r0.Bottom - nh : r0.Top, nw, nh);
                }
                foreach (var it in Selection) Ops.MapRect(it, r0, nr);
            }
            FitParents();
        }

        private void DoRotate(Point b)
        {
            // The angle swept around the pivot from the press point to the pointer, in degrees. A
            // single item gets an absolute angle normalised by Ops.Norm: Shift rounds to 15°
            // steps, otherwise within 2° of a multiple of 90 it locks there (88.5 becomes 90); it
            // is then turned back into a delta from the original.
            Restore();
            var p = new Point(b.X - SelSlot.Origin.X, b.Y - SelSlot.Origin.Y);
            var c = new Point(_down.X - SelSlot.Origin.X, _down.Y - SelSlot.Origin.Y);
            double a0 = Math.Atan2(c.Y - _pivot.Y, c.X - _pivot.X);
            double a1 = Math.Atan2(p.Y - _pivot.Y, p.X - _pivot.X);
            double ang = (a1 - a0) * 180 / Math.PI;
            if (Selection.Count == 1)
            {
                ang = Ops.Norm(_origAngle + ang);
                if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) ang = Math.Round(ang / 15) * 15;
                else if (Math.Abs(ang % 90) < 2 || Math.Abs(ang % 90) > 88) ang = Math.Round(ang / 90) * 90;
                ang -= _origAngle;
            }
            else if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
                ang = Math.Round(ang / 15) * 15;
            // Each item's centre orbits the pivot by the angle and its own rotation grows by the
            // same amount, so several items turn as one.
            var m = Matrix.Identity;
            m.RotateAt(ang, _pivot.X, _pivot.Y);
            foreach (var it in Selection)
            {
                var nc = m.Transform(it.Center);
                Ops.Move(it, nc.X - it.Center.X, nc.Y - it.Center.Y);
                it.Rotation = Ops.Norm(it.Rotation + ang);
            }
        }

        /// <summary>
        /// Each clone goes just after its original in the page list, or at the end when the
        /// original is not a top-level item. The selection switches to the clones, so the drag
        /// carries them and leaves the originals in place.
        /// </summary>
        private void DuplicateInPlace()
        {
            var made = new List<Item>();
            foreach (var it in Selection)
            {
                var c = Ops.Clone(Doc, Lay, it, SelSlot.Index);
                int at = SelSlot.Page.Items.IndexOf(it);
                SelSlot.Page.Items.Insert(at < 0 ? SelSlot.Page.Items.Count : at + 1, c);
                made.Add(c);
            }
            Doc.Touch();
            Selection.Clear(); Selection.AddRange(made);
            RedrawPage(SelSlot.Page);
        }

        private void OnUp(object sender, MouseButtonEventArgs e)
        {
            Point b = e.GetPosition(Board);
            // State is reset before the outcome is handled. A Pending press that never moved needs
            // nothing more, since OnDown already selected.
            var was = _drag;
            _drag = Drag.None;
            Board.ReleaseMouseCapture();
            bool resized = _resizeStarted;
            _resizeStarted = false;
            _snapLines = new List<double[]>();
            switch (was)
            {
                case Drag.Move:
                    MoveAcrossPages();
                    // Items that crossed onto another page are moved there first, then the change
                    // closes.
                    W.EndChange(true);
                    break;
                case Drag.Resize:
                case Drag.Rotate:
                    if (resized) W.EndChange(true);
                    break;
                case Drag.Marquee:
                {
                    Rect r = _marquee;
                    // A band under 2 units in both directions counts as a click on empty space.
                    // Otherwise the slot nearest the band's centre is used, and top-level items
                    // whose rotated bounds touch the band are selected; Shift adds them to a
                    // selection already on that slot.
                    if (r.Width < 2 && r.Height < 2) { DrawOverlay(); break; }
                    Slot s = SlotAt(new Point(r.X + r.Width / 2, r.Y + r.Height / 2), true);
                    if (s != null)
                    {
                        r.Offset(-s.Origin.X, -s.Origin.Y);
                        var got = new List<Item>();
                        if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0 && SelSlot == s) got.AddRange(Selection);
                        foreach (var it in s.Page.Items)
                            if (Selectable(it) && r.IntersectsWith(it.RotatedBounds) && !got.Contains(it)) got.Add(it);
                        Select(s, got, false);
                    }
                    break;
                }
                case Drag.Create:
                    FinishCreate(b);
                    break;
                case Drag.Guide:
                case Drag.NewGuide:
                    FinishGuide(was == Drag.NewGuide, b);
                    break;
            }
            UpdateCursor();
            DrawOverlay();
        }

        private void MoveAcrossPages()
        {
            // The selection's centre picks the target slot, which must contain it. Moves between a
            // master slot and a document slot are refused, as are selections holding nested
            // children. Coordinates shift by the origin difference so items stay put on screen:
            // going from origin (140,140) to (740,140) turns X 650 into 50.
            if (SelSlot == null || Selection.Count == 0) return;
            Rect r = SelectionBounds();
            Point mid = new Point(SelSlot.Origin.X + r.X + r.Width / 2, SelSlot.Origin.Y + r.Y + r.Height / 2);
            Slot dst = SlotAt(mid, false);
            if (dst == null || dst == SelSlot) return;
            if ((dst.Index < 0) != (SelSlot.Index < 0)) return;
            foreach (var it in Selection) if (!SelSlot.Page.Items.Contains(it)) return; // skip group children
            double dx = SelSlot.Origin.X - dst.Origin.X, dy = SelSlot.Origin.Y - dst.Origin.Y;
            foreach (var it in Selection)
            {
                SelSlot.Page.Items.Remove(it);
                Ops.Move(it, dx, dy);
                dst.Page.Items.Add(it);
            }
            Doc.Touch();
            SelSlot = dst;
            if (dst.Index >= 0) W.CurrentPage = dst.Index;
        }

        private void FinishCreate(Point b)
        {
            // The slot nearest the press receives the item, and both corners become slot-local. A
            // band under 3 units both ways is a click. In threading mode the new item is a text
            // frame whatever the tool.
            Slot s = SlotAt(_down, true);
            if (s == null) return;
            Point p0 = new Point(_down.X - s.Origin.X, _down.Y - s.Origin.Y);
            Point p1 = new Point(_last.X - s.Origin.X, _last.Y - s.Origin.Y);
            Rect r = new Rect(p0, p1);
            bool click = r.Width < 3 && r.Height < 3;
            Tool k = _linkFrom != null ? Tool.Text : Tool;
            if (click)
            {
                // single click: sensible default sizes
                if (k == Tool.Text)
                {
                    // a click fills the text column at that height
                    var m = Doc.MarginsFor(s.Right);
                    // A click inside a column spans that column, with 2 units of slack each side;
                    // elsewhere a 60 mm wide frame starts at the click. The top is clamped between
                    // the top margin and 40 units above the bottom margin, and the frame reaches
                    // down to the bottom margin, at least 40 tall.
                    double x = p0.X, xr = p0.X + Units.ToPx(60, "mm");
                    foreach (var c in Doc.ColumnsFor(s.Right))
                        if (p0.X >= c[0] - 2 && p0.X <= c[1] + 2) { x = c[0]; xr = c[1]; }
                    double top = Math.Max(m.Top, Math.Min(p0.Y, Doc.PageH - m.Bottom - 40));
                    r = new Rect(x, top, xr - x, Math.Max(40, Doc.PageH - m.Bottom - top));
                }
                else if (k == Tool.Line) r = new Rect(p0.X, p0.Y, Units.ToPx(50, "mm"), 0);
                else r = new Rect(p0.X, p0.Y, Units.ToPx(40, "mm"), Units.ToPx(30, "mm"));
            }
            // Clicks make a 50 mm horizontal line or a 40 × 30 mm shape. Shapes other than lines
            // that are thinner than 4 units are dropped with no change begun.
            if (k != Tool.Line && (r.Width < 4 || r.Height < 4)) return;
            var kind = k == Tool.Text ? ItemKind.Text : k == Tool.Image ? ItemKind.Image :
                       k == Tool.Ellipse ? ItemKind.Ellipse : k == Tool.Line ? ItemKind.Line : ItemKind.Rect;
            W.BeginChange();
            var it = Doc.NewItem(kind, r, W.ActiveLayerId);
            if (kind == ItemKind.Line && !click) // line: a drag against the diagonal slopes up
            {
                // A drag whose x and y run in opposite directions makes a line that slopes up:
                // from (10,50) to (60,20) gives LineUp with X 10, Y 20, W 50, H 30.
                it.LineUp = (p1.X - p0.X) * (p1.Y - p0.Y) < 0;
                it.X = Math.Min(p0.X, p1.X); it.Y = Math.Min(p0.Y, p1.Y);
                it.W = Math.Abs(p1.X - p0.X); it.H = Math.Abs(p1.Y - p0.Y);
            }
            s.Page.Items.Add(it);
            Doc.Touch();
            // When threading, the new frame is linked to the source inside the same change; a link
            // error is only reported.
            Item from = _linkFrom;
            if (from != null)
            {
                // the new frame continues the story
                string err = Ops.Link(Doc, from, it);
                CancelLink();
                if (err != null) W.Toast(err);
            }
            W.EndChange(true);
            Select(s, new[] { it }, false);
            Dratazo.Common.Anim.FadeIn(Board, 1, 0);
            // A fresh text frame that does not continue a story opens the story editor. The tool
            // returns to Select afterwards unless Shift is held or the item is a line, rectangle
            // or ellipse.
            if (kind == ItemKind.Text && from == null) W.OpenStoryEditor(it);
            if (Tool != Tool.Select && (Keyboard.Modifiers & ModifierKeys.Shift) == 0 && kind != ItemKind.Line && kind != ItemKind.Rect && kind != ItemKind.Ellipse)
                W.SetTool(Tool.Select);
        }

        // ───────── guides ─────────

        private void StartNewGuide(bool vertical, MouseButtonEventArgs e)
        {
            // Refused while guides are hidden. The pressed ruler captures the mouse, so RulerMove
            // and RulerUp receive the rest of the drag.
            if (!ShowGuides || Preview) { W.Toast("Guides are hidden — turn them on in View"); return; }
            _drag = Drag.NewGuide; _guideVertical = vertical;
            Point b = e.GetPosition(Board); _guidePos = vertical ? b.X : b.Y;
            ((UIElement)e.Source).CaptureMouse();
            e.Handled = true;
        }

        /// <summary>
        /// Forwards ruler moves to OnMove only during a NewGuide drag; OnMove reads positions
        /// relative to the board.
        /// </summary>
        private void RulerMove(object sender, MouseEventArgs e) { if (_drag != Drag.NewGuide) return; OnMove(sender, e); }

        private void RulerUp(object sender, MouseButtonEventArgs e)
        {
            // A new guide pulled from a ruler is finished here, since the ruler holds the capture
            // and receives the release.
            if (_drag != Drag.NewGuide) return;
            ((UIElement)sender).ReleaseMouseCapture();
            _drag = Drag.None;
            FinishGuide(true, e.GetPosition(Board));
            DrawOverlay();
        }

        /// <summary>
        /// A release left of or above the scroll viewer, back over a ruler, discards the guide. An
        /// existing guide is removed at its index and re-added at the new place; a new guide goes
        /// to the nearest slot. The slot-local value is rounded to hundredths, so 123.456 becomes
        /// 123.46.
        /// </summary>
        private void FinishGuide(bool isNew, Point b)
        {
            Point onScreen = Board.TranslatePoint(b, Scroll);
            bool dropped = onScreen.X < 0 || onScreen.Y < 0;
            Slot s = isNew ? SlotAt(b, true) : _guideSlot;
            if (s == null) return;
            double local = _guideVertical ? _guidePos - s.Origin.X : _guidePos - s.Origin.Y;
            var list = _guideVertical ? s.Page.GuidesX : s.Page.GuidesY;
            W.BeginChange();
            if (!isNew) list.RemoveAt(_guideIndex);
            if (!dropped) list.Add(Math.Round(local * 100) / 100);
            Doc.Touch();
            // EndChange is passed false here, while item edits pass true or AffectsText.
            W.EndChange(false);
            if (dropped && !isNew) W.Toast("Guide removed");
        }

        // ───────── context menu & keys ─────────

        private void OnRightUp(object sender, MouseButtonEventArgs e)
        {
            // A right-click on an unselected item selects it first so the menu acts on it;
            // right-clicking a selected item keeps the whole selection.
            Point b = e.GetPosition(Board);
            Slot s;
            Item hit = ItemAtAny(b, out s);
            if (hit != null && (!Selection.Contains(hit) || s != SelSlot)) Select(s, new[] { hit }, true);
            W.ShowContextMenu(hit != null);
            e.Handled = true;
        }

        /// <summary>Arrow-key nudge (+shift for big steps, handled in the window).</summary>
        public void Nudge(double dx, double dy)
        {
            // Refused with no selection or with any locked item; the nudge is one change, and
            // AffectsText decides what EndChange is told.
            if (Selection.Count == 0 || SelSlot == null) return;
            foreach (var it in Selection) if (it.Locked) { W.Toast("Locked"); return; }
            W.BeginChange();
            foreach (var it in Selection) Ops.Move(it, dx, dy);
            FitParents();
            W.EndChange(AffectsText());
        }

        public void Escape()
        {
            // Escape unwinds one level per press: threading first, then an active drag, where
            // move, resize and rotate are restored and their change cancelled, then a creation
            // tool, then the selection.
            if (_linkFrom != null) { CancelLink(); return; }
            if (_drag != Drag.None)
            {
                if (_drag == Drag.Move || _drag == Drag.Resize || _drag == Drag.Rotate) { Restore(); W.CancelChange(); }
                _drag = Drag.None;
                Board.ReleaseMouseCapture();
                _snapLines.Clear();
                RedrawAll();
                return;
            }
            if (Tool != Tool.Select) { W.SetTool(Tool.Select); return; }
            ClearSelection();
        }
    }
}
