/*
 * Builds the visual stack for one document page, plus an overlay element that hands its rendering
 * to the viewer along with the slot that owns it. Each slot creates its own layer in its
 * constructor, so slot and overlay are always paired.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
namespace Dratazo.PDF {
 // One page: two shadow rectangles, then a rotatable host holding the paper, the raster and the overlay layer.
 internal class PageSlot : Grid {
  public PageItem Page; public readonly OverlayLayer Layer; public int ShownPx;
  public readonly Grid Host = new Grid(); public readonly Image Img = new Image();
  public readonly Border Paper = new Border(); public readonly RotateTransform Rot = new RotateTransform();
  public PageSlot(DocViewer v) {
   Layer = new OverlayLayer(v, this);
   // Negative margins let the shadow reach past the slot's edges, mostly downward.
   Rectangle sh = new Rectangle { Fill = new SolidColorBrush(Color.FromArgb(56,0,0,0)), Margin = new Thickness(-1,1,-1,-3), RadiusX = 2, RadiusY = 2 };
   Rectangle sh2 = new Rectangle { Fill = new SolidColorBrush(Color.FromArgb(24,0,0,0)), Margin = new Thickness(-3,2,-3,-7), RadiusX = 4, RadiusY = 4 };
   // sh2 is added first, so the wider, fainter shadow sits beneath the darker one.
   Children.Add(sh2); Children.Add(sh);
   // A LayoutTransform rather than a RenderTransform makes layout measure the rotated size, so a
   // 90° turn swaps the host's width and height.
   Host.LayoutTransform = Rot; Host.HorizontalAlignment = HorizontalAlignment.Left; Host.VerticalAlignment = VerticalAlignment.Top;
   Host.Children.Add(Paper);
   Img.Stretch = Stretch.Fill; RenderOptions.SetBitmapScalingMode(Img, BitmapScalingMode.HighQuality);
   // Child order sets the z-order: paper at the bottom, then the raster, with the overlay drawn
   // last on top.
   Host.Children.Add(Img); Host.Children.Add(Layer);
   Children.Add(Host);
  }
 }
 // One overlay per page; its drawing is delegated to the viewer.
 internal class OverlayLayer : FrameworkElement {
  readonly DocViewer _v; readonly PageSlot _slot;
  public OverlayLayer(DocViewer v, PageSlot s) { _v = v; _slot = s; }
  /// <summary>
  /// The layer draws nothing of its own; all of its content comes from the viewer's RenderOverlay
  /// for this slot.
  /// </summary>
  protected override void OnRender(DrawingContext dc) { _v.RenderOverlay(dc, _slot); }
 }
}
