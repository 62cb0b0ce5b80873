/*
 * Two interactive display elements. The first draws a four-channel histogram (three translucent
 * colour fills and a luminance line) and blends from what it is currently showing toward each
 * newly set histogram. It also draws corner triangles that light up when the clip fractions pass a
 * threshold. The second edits a tone curve whose control points live in 0..1 space and map onto an
 * inset plot rectangle. Points are added by click, dragged within limits set by their neighbours,
 * and removed by double-click or by dragging them off the plot. Each edit sends the clamped,
 * visible point list through Changed, wrapped in BeginChange and EndChange.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using System.Collections.Generic;
using Dratazo.Common;

namespace Dratazo.Lens
{
    public class HistogramView : FrameworkElement {
        /// <summary>
        /// _from and _to are the start and target of the blend, and _shown is what OnRender draws:
        /// four 256-bin arrays in R, G, B, L order.
        /// </summary>
        private double[][] _from, _to;
        private readonly Tween _t;
        private double _clipLo, _clipHi;
        private double[][] _shown = { new double[256], new double[256], new double[256], new double[256] };
        public string Caption="";
        public HistogramView(){ Height=118; _t=new Tween(1,Step); SnapsToDevicePixels=true; }
        /// <summary>
        /// Normalizes against a peak taken only from bins 2..253 of R, G and B, with a floor of 1.
        /// Spikes at the extreme bins, or a taller L channel, therefore cannot shrink the rest of
        /// the graph.
        /// </summary>
        public void Set(Histogram h){ if(h==null)return;
            var sm=new double[4][]; var raw=new int[][]{h.R,h.G,h.B,h.L};
            double peak=1; for(int c=0;c<3;c++)for(int i=2;i<254;i++)peak=Math.Max(peak,raw[c][i]);
            // Applies a 3-tap box smooth with edge clamping, so bin 0 averages raw[0] twice plus
            // raw[1]. Values are capped at 1.05. For example, with peak 1000 and a tap sum of
            // 3300, the value is 1.1, which is capped to 1.05.
            for(int c=0;c<4;c++){ sm[c]=new double[256]; for(int i=0;i<256;i++){ double s=0; for(int k=-1;k<=1;k++) s+=raw[c][Math.Max(0,Math.Min(255,i+k))]; sm[c][i]=Math.Min(1.05,s/3.0/peak); } }
            _clipLo=h.ClipLow; _clipHi=h.ClipHigh;
            // Starts from a copy of the values currently drawn, so a new Set during a running
            // blend continues smoothly instead of jumping.
            _from=new double[4][]; for(int c=0;c<4;c++) _from[c]=(double[])_shown[c].Clone();
            _to=sm; _t.Snap(0); _t.To(1,160);
        }
        /// <summary>
        /// Linear blend by the tween's Value: k=0 shows _from, k=1 shows _to, and k=0.5 gives the
        /// midpoint of each bin.
        /// </summary>
        private void Step() { if(_from==null||_to==null)return; double k=_t.Value;
            for(int c=0;c<4;c++)for(int i=0;i<256;i++) _shown[c][i]=_from[c][i]+(_to[c][i]-_from[c][i])*k;
            InvalidateVisual();
        }
        protected override void OnRender(DrawingContext dc) {
            // The bottom 18 px are kept free for the caption.
            var P=Theme.Current; double w=ActualWidth,hb=ActualHeight-18; var r=new Rect(0,0,w,hb);
            dc.DrawRoundedRectangle(Theme.B(UI.Field), new Pen(Theme.B(P.Border),1),r,6,6);
            dc.PushClip(new RectangleGeometry(r,6,6));
            // Faint vertical guides at the quarter points of the width.
            for(int i=1;i<4;i++) dc.DrawRectangle(Theme.B(Color.FromArgb(20,255,255,255)),null,new Rect(w*i/4,0,1,hb));
            var cols=new Color[]{Color.FromArgb(136,232,80,72),Color.FromArgb(136,85,200,96),Color.FromArgb(136,76,134,232)};
            for(int c=0;c<3;c++) dc.DrawGeometry(Theme.B(cols[c]),null,Shape(_shown[c],w,hb));
            dc.DrawGeometry(null,new Pen(Theme.B(Color.FromArgb(144,240,236,225)),1),Line(_shown[3],w,hb));
            dc.Pop();
            // clipping triangles at corners
            var lo=_clipLo>0.004?Color.FromRgb(111,168,255):Color.FromArgb(80,255,255,255);
            var hi=_clipHi>0.004?Color.FromRgb(255,106,90):Color.FromArgb(80,255,255,255);
            dc.DrawGeometry(Theme.B(lo),null,Tri(new Point(6,6),1));
            dc.DrawGeometry(Theme.B(hi),null,Tri(new Point(w-6,6),-1));
            if(!string.IsNullOrEmpty(Caption)){ var ft=UI.FT(Caption,11,Theme.B(P.SubText),false); ft.MaxTextWidth=w;ft.MaxLineCount=1;ft.Trimming=TextTrimming.CharacterEllipsis; dc.DrawText(ft,new Point((w-ft.Width)/2,hb+3)); }
        }
        /// <summary>
        /// Right-angle triangle with 9 px legs. dir 1 extends right from the left corner, and -1
        /// extends left from the right corner.
        /// </summary>
        static Geometry Tri(Point corner,int dir){ var g=new StreamGeometry(); using(var c=g.Open()){ c.BeginFigure(corner,true,true); c.LineTo(new Point(corner.X+9*dir,corner.Y),true,true); c.LineTo(new Point(corner.X,corner.Y+9),true,true);} g.Freeze(); return g; }
        /// <summary>
        /// A value of 1 lands 8 px below the top, so values up to 1.05 still fit. The figure is
        /// closed back along the baseline to make a filled area.
        /// </summary>
        static Geometry Shape(double[] v,double w,double h){ var g=new StreamGeometry(); using(var c=g.Open()){ c.BeginFigure(new Point(0,h),true,true); for(int i=0;i<256;i++)c.LineTo(new Point(i*w/255,h-v[i]*(h-8)),true,false); c.LineTo(new Point(w,h),true,false);} g.Freeze(); return g; }
        static Geometry Line(double[] v,double w,double h){ var g=new StreamGeometry(); using(var c=g.Open()){ c.BeginFigure(new Point(0,h-v[0]*(h-8)),false,false); for(int i=1;i<256;i++)c.LineTo(new Point(i*w/255,h-v[i]*(h-8)),true,false);} g.Freeze(); return g; }
    }

    /// Interactive tone curve in 0..1 coordinates.
    public class CurveEditor : FrameworkElement {
        /// <summary>
        /// Control points sorted by X, with the first and last acting as fixed-X endpoints. _drag
        /// and _hover are indices into this list (-1 means none). _out marks an interior point
        /// being dragged off the plot.
        /// </summary>
        private const double M = 8;
        private List<Point> _pts = DevelopSettings.DefaultCurve();
        private int _drag=-1, _hover=-1; private bool _out;
        public Histogram Hist;
        public event Action BeginChange, EndChange;
        public event Action<List<Point>> Changed;
        public CurveEditor(){ Height=220; Cursor=Cursors.Cross; Focusable=false; }

        /// <summary>
        /// Returns a copy, so callers cannot mutate the internal list.
        /// </summary>
        public List<Point> Points { get { return new List<Point>(_pts); } }
        /// <summary>
        /// Ignored while a drag is active, so external updates cannot replace the points under the
        /// mouse.
        /// </summary>
        public void SetPoints(List<Point> pts){ if(_drag>=0)return; _pts=new List<Point>(pts); _pts.Sort((a,b)=>a.X.CompareTo(b.X)); InvalidateVisual(); }
        /// <summary>
        /// 8 px margin on each side, with a minimum size of 10 so the mappings never divide by
        /// zero.
        /// </summary>
        private Rect Plot { get { return new Rect(8,8,Math.Max(10,ActualWidth-16),Math.Max(10,ActualHeight-16)); } }
        /// <summary>
        /// Y is flipped. With Plot at (8,8) and size 200x200, the value (0.5,0.25) maps to the
        /// screen point (108,158).
        /// </summary>
        private Point ToScreen(Point v){ var p=Plot; return new Point(p.X+v.X*p.Width,p.Bottom-v.Y*p.Height); }
        private Point ToValue(Point s){ var p=Plot; return new Point((s.X-p.X)/p.Width,(p.Bottom-s.Y)/p.Height); }

        protected override void OnRender(DrawingContext dc) {
            var P=Theme.Current; var p=Plot;
            // A transparent fill makes the whole element hit-testable, so clicks on empty areas
            // reach the mouse handlers.
            dc.DrawRectangle(Brushes.Transparent,null,new Rect(0,0,ActualWidth,ActualHeight));
            // frame + grid
            var frame=p; frame.Inflate(1,1);
            dc.DrawRoundedRectangle(Theme.B(UI.Field), new Pen(Theme.B(P.Border),1),frame,4,4);
            // Backdrop of the luminance histogram, using a peak from bins 3..252 and topping out
            // at 90% of the plot height.
            if(Hist!=null){ double peak=1; for(int i=3;i<253;i++)peak=Math.Max(peak,Hist.L[i]);
                var hg=new StreamGeometry(); using(var c=hg.Open()){ c.BeginFigure(new Point(p.X,p.Bottom),true,true);
                    for(int i=0;i<256;i++)c.LineTo(new Point(p.X+i*p.Width/255,p.Bottom-Math.Min(1,Hist.L[i]/peak)*p.Height*0.9),true,false);
                    c.LineTo(new Point(p.Right,p.Bottom),true,false);} hg.Freeze();
                dc.DrawGeometry(Theme.B(Color.FromArgb(28,255,255,255)),null,hg); }
            var gp=new Pen(Theme.B(Color.FromArgb(24,255,255,255)),1);
            for(int i=1;i<4;i++){ dc.DrawLine(gp,new Point(p.X+p.Width*i/4,p.Y),new Point(p.X+p.Width*i/4,p.Bottom));
                dc.DrawLine(gp,new Point(p.X,p.Y+p.Height*i/4),new Point(p.Right,p.Y+p.Height*i/4)); }
            var diag=new Pen(Theme.B(Color.FromArgb(48,255,255,255)),1){DashStyle=new DashStyle(new[]{3.0,3.0},0)};
            dc.DrawLine(diag,new Point(p.X,p.Bottom),new Point(p.Right,p.Y));

            // curve
            var eff = Effective();
            // Samples the curve at 160 points, so sample i sits at x = i/159.
            double[] tab = Processor.CurveTable(eff,160);
            var cg=new StreamGeometry(); using(var c=cg.Open()){
                c.BeginFigure(ToScreen(new Point(0,tab[0])),false,false);
                for(int i=1;i<tab.Length;i++) c.LineTo(ToScreen(new Point(i/159.0,tab[i])),true,true);}
            cg.Freeze();
            // Clips to the frame so the curve cannot draw outside the box.
            dc.PushClip(new RectangleGeometry(frame));
            dc.DrawGeometry(null,new Pen(Theme.B(P.Text),1.6),cg);
            dc.Pop();
            // handles
            for(int i=0;i<_pts.Count;i++){ var s=ToScreen(new Point(_pts[i].X,Math.Max(-0.2,Math.Min(1.2,_pts[i].Y)))); bool act=i==_drag||i==_hover;
                bool outOfBounds=i==_drag&&_out;
                double r=act?5.5:4.2;
                dc.DrawEllipse(Theme.B(outOfBounds?Color.FromArgb(80,255,255,255):(act?P.Accent:P.Text)),new Pen(Theme.B(UI.Field),1.5),s,r,r); }
            // coordinate readout during drag
            if(_drag>=0 && !_out){ var pt=_pts[_drag]; var ft=UI.FT((Math.Round(pt.X*255))+" → "+Math.Round(Math.Max(0,Math.Min(1,pt.Y))*255),10.5,Theme.B(P.SubText),false);
                dc.DrawText(ft,new Point(p.X+6,p.Y+4)); }
        }
        // curve for display/sample excludes the dragging-off point
        private List<Point> Effective(){ var l=new List<Point>(); for(int i=0;i<_pts.Count;i++) if(!(i==_drag && _out)) l.Add(new Point(_pts[i].X,Math.Max(0,Math.Min(1,_pts[i].Y)))); return l; }

        /// <summary>
        /// The first point within 9 px wins.
        /// </summary>
        private int Hit(Point s){ for(int i=0;i<_pts.Count;i++){ var sp=ToScreen(_pts[i]); if((sp-s).Length<=9) return i; } return -1; }
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) {
            var s=e.GetPosition(this); int h=Hit(s);
            // Double-click deletes only interior points; endpoints cannot be removed.
            if(e.ClickCount==2){ if(h>0&&h<_pts.Count-1){ if(BeginChange!=null)BeginChange(); _pts.RemoveAt(h); Notify(); if(EndChange!=null)EndChange(); } e.Handled=true; return; }
            if(BeginChange!=null)BeginChange();
            if(h<0){ var v=ToValue(s);
                if(v.X<=0.01||v.X>=0.99||_pts.Count>=12){ if(EndChange!=null)EndChange(); return; } // endpoints stay; cap handles — silent no-op
                // snap to existing curve if close
                var t=Processor.CurveTable(_pts,256); double cy=t[(int)Math.Round(Math.Max(0,Math.Min(1,v.X))*255)];
                if(Math.Abs((cy-v.Y)*Plot.Height)<14) v.Y=cy;
                // Inserts before the first point with a larger X, which keeps the list sorted. The
                // new point then becomes the dragged one.
                int at=0; while(at<_pts.Count && _pts[at].X<v.X) at++;
                _pts.Insert(at,new Point(v.X,Math.Max(0,Math.Min(1,v.Y)))); h=at; Notify(); }
            _drag=h; _out=false; CaptureMouse(); InvalidateVisual(); e.Handled=true;
        }
        protected override void OnMouseMove(MouseEventArgs e) {
            var s=e.GetPosition(this);
            if(_drag<0){ int h=Hit(s); if(h!=_hover){_hover=h;InvalidateVisual();} return; }
            var v=ToValue(s); bool ep=_drag==0||_drag==_pts.Count-1;
            // Endpoints keep their X. Interior X stays at least 0.02 away from each neighbour:
            // with neighbours at 0.3 and 0.5, a cursor at X=0.55 gives 0.48.
            double x = ep ? _pts[_drag].X : Math.Max(_pts[_drag-1].X+0.02, Math.Min(_pts[_drag+1].X-0.02, v.X));
            // Interior Y is left unclamped during the drag; moving past the margins flags the
            // point for removal on release.
            _out = !ep && (v.Y<-0.15||v.Y>1.15||v.X<-0.1||v.X>1.1);
            _pts[_drag]=new Point(x, ep?Math.Max(0,Math.Min(1,v.Y)):v.Y); Notify();
        }
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) {
            if(_drag<0)return;
            // On release, a point that is off the plot is deleted; otherwise its Y is clamped into
            // 0..1.
            if(_out) _pts.RemoveAt(_drag); else _pts[_drag]=new Point(_pts[_drag].X,Math.Max(0,Math.Min(1,_pts[_drag].Y)));
            _drag=-1;_out=false; ReleaseMouseCapture(); Notify();
            if(EndChange!=null)EndChange();
        }
        protected override void OnMouseLeave(MouseEventArgs e){ if(_hover>=0){_hover=-1;InvalidateVisual();} }
        /// <summary>
        /// Listeners receive Effective(), which is a fresh list that leaves out the point being
        /// dragged off and has every Y clamped.
        /// </summary>
        private void Notify() { InvalidateVisual(); if(Changed!=null)Changed(Effective()); }
    }
}
