/*
 * Models a selection frame as an unrotated local rectangle plus an angle, and maps its corners,
 * eight handles and centre to the canvas by transforming local points with the matrix from
 * Geo.Rotation(Angle).
 */
using System.Windows;
using System.Windows.Media;
namespace Dratazo.Vector {
// рамка выделения: повёрнутый прямоугольник R (в локальных координатах объекта,
// до поворота) + угол; рамка на холсте = Corner(i) = rot(R.Corner(i))
public struct SelBox {
  public Rect R; public double Angle; public bool Valid;
  public Point Corner(int i){
    // Indices 0, 1 and 2 pick TL, TR and BR; 3 or any other value yields BottomLeft.
    Point p=i==0?R.TopLeft:i==1?R.TopRight:i==2?R.BottomRight:R.BottomLeft;
    return Geo.Rotation(Angle).Transform(p);
  }
  // 0..7: TL,T,TR,R,BR,B,BL,L — той же матрицей
  public Point Handle(int h){
    return Geo.Rotation(Angle).Transform(HandleLocal(R,h));
  }
  public static Point HandleLocal(Rect r,int h){
    double cx=r.X+r.Width/2,cy=r.Y+r.Height/2;
    switch(h){
      case 0: return r.TopLeft;            case 1: return new Point(cx,r.Top);
      case 2: return r.TopRight;           case 3: return new Point(r.Right,cy);
      case 4: return r.BottomRight;        case 5: return new Point(cx,r.Bottom);
      // Any h outside 0..6, negatives included, falls through to the left-edge midpoint.
      case 6: return r.BottomLeft;         default: return new Point(r.Left,cy);
    }
  }
  public Point Center { get { return Geo.Rotation(Angle).Transform(new Point(R.X+R.Width/2,R.Y+R.Height/2)); } }
}
}
