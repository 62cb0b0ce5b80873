using System;
using System.Windows;
namespace Dratazo.Vector {
// сквозная точка: объект + под-путь + индекс точки ВНУТРИ под-пути
// (вставки/удаления в другом под-пути не смещают ссылку)
public class AnchorRef {
  public VObject Obj; public int Sub, Index;
  public AnchorRef(VObject o,int s,int i){ Obj=o;Sub=s;Index=i; }
  /// <summary>
  /// Equal only when object, sub-path and index all match; r must not be null.
  /// </summary>
  public bool Same(AnchorRef r){ return r.Obj==Obj&&r.Sub==Sub&&r.Index==Index; }
}
}
