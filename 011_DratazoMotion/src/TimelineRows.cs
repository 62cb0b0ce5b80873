using System;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Effects;
using WpfPoint = System.Windows.Point;
using WpfBrush = System.Windows.Media.Brush;
using WpfColor = System.Windows.Media.Color;
using WpfPen = System.Windows.Media.Pen;
using WpfSize = System.Windows.Size;

namespace Dratazo.Motion {
    // ---------------- timeline (right side) ----------------

    // The time→pixel transform shared by the ruler, track rows, key editor and playhead.
    // x = Pad + (t - Start) * PxPerSec.
    public class TimeView {
        /// <summary>
        /// Keeps a key at t == Start fully visible instead of half-clipped at the lane edge.
        /// </summary>
        public const Double Pad = 14;          // horizontal padding inside every lane
        public Double Start;                   // the time at the left edge of the lane area
        public Double PxPerSec = 120;
        /// <summary>
        /// With Start 2 and 120 px/s, t = 3.5 maps to (1.5 × 120) + 14 = 194. T is the exact
        /// inverse, so X(T(x)) == x. PxPerSec must stay non-zero for T.
        /// </summary>
        public Double X(Double t) { return (t - Start) * PxPerSec + Pad; }
        public Double T(Double x) { return (x - Pad) / PxPerSec + Start; }
    }

    /// <summary>
    /// One timeline row. Kind decides which of P, Group and Fx is meaningful; the others stay
    /// unset.
    /// </summary>
    public class RowInfo {
        public RowKind Kind;
        public Layer L;
        public Prop P;          // for Prop rows
        public String Group;    // for Group and Prop rows
        public Effect Fx;       // for the Group row of an effect
        public Grid Grid;               // two-column host (name | lanes)
        public Border Left;             // column-0 name panel
        public TrackRow Track;          // column-1 lane (key diamonds)
        public FrameworkElement Editors; // in-lane value editors (point grids), else null
        public ToggleButton Watch;      // the stopwatch (if any)
        public TextBlock KeyDiamond;    // the keyframe indicator
        public Double Height;
    }

    /// <summary>A timeline lane (right half of a layer row) drawn in one OnRender.</summary>
    public class TrackRow : FrameworkElement {
        public readonly RowInfo Row;
        readonly TimelinePanel _tl;
        public TrackRow(TimelinePanel tl, RowInfo row) {
            // Clipping keeps diamonds scrolled past the lane edges from drawing over neighbouring
            // rows.
            _tl = tl; Row = row; ClipToBounds = true;
            Height = row.Height;
            Focusable = false;
        }
        /// <summary>
        /// The row holds no drawing or input logic of its own; rendering and mouse handling go back
        /// to the owning TimelinePanel, which holds the shared TimeView.
        /// </summary>
        protected override void OnRender(DrawingContext dc) { _tl.RenderTrack(this, dc); }
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) { _tl.TrackDown(this, e); }
        protected override void OnMouseMove(MouseEventArgs e) { _tl.TrackMove(this, e); }
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) { _tl.TrackUp(this, e); }
        protected override void OnMouseRightButtonUp(MouseButtonEventArgs e) { _tl.TrackRight(this, e); }
    }

    public class Ruler : FrameworkElement {
        readonly TimelinePanel _tl;
        /// <summary>
        /// Fixed 34 px height; the ruler is drawn and hit-tested by the panel, like the track rows.
        /// </summary>
        public Ruler(TimelinePanel tl) { _tl = tl; Height = 34; ClipToBounds = true; }
        protected override void OnRender(DrawingContext dc) { _tl.RenderRuler(this, dc); }
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) { _tl.RulerDown(this, e); }
        protected override void OnMouseMove(MouseEventArgs e) { _tl.RulerMove(this, e); }
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) { _tl.RulerUp(this, e); }
    }
}
