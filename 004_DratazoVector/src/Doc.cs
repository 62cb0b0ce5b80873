using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Dratazo.Vector
{
    /// <summary>
    /// One node on a bezier path.  <see cref="P"/> is the position in the
    /// object's own local coordinates; <see cref="In"/>/<see cref="Out"/> are
    /// the handle positions in the same coordinates.  A corner node has both
    /// handles sitting on <see cref="P"/>.
    /// </summary>
    public class Anchor
    {
        public Point P;
        public Point In;
        public Point Out;

        public Anchor(Point p) { P = p; In = p; Out = p; }
        public Anchor(Point p, Point i, Point o) { P = p; In = i; Out = o; }

        public Anchor Clone() { return new Anchor(P, In, Out); }

        /// <summary>
        /// Corner detection uses a tiny tolerance, so handles that drift by rounding still count as
        /// sitting on P.
        /// </summary>
        public bool IsCorner { get { return Geo.Near(In, P, 1e-9) && Geo.Near(Out, P, 1e-9); } }

        public void Transform(Matrix m)
        {
            // All three points go through the same matrix, so the handles keep their place
            // relative to the node.
            P = m.Transform(P);
            In = m.Transform(In);
            Out = m.Transform(Out);
        }

        public void Offset(System.Windows.Vector v) { P += v; In += v; Out += v; }
    }

    /// <summary>
    /// One contour of a compound path.  Each sub-path carries its own
    /// <see cref="Closed"/> flag.
    /// </summary>
    public class SubPath
    {
        public List<Anchor> Pts = new List<Anchor>();
        public bool Closed;

        public SubPath Clone()
        {
            SubPath sp = new SubPath { Closed = Closed };
            // Anchors are cloned so that editing the copy's nodes leaves this contour unchanged.
            foreach (Anchor a in Pts) sp.Pts.Add(a.Clone());
            return sp;
        }
    }
}
