using System.Windows;

namespace Dratazo.Write
{
    /// <summary>Paper size and margins in 96-dpi pixels; A4 portrait with 2.54 cm margins by default.</summary>
    public class PageSetup
    {
        public double Width = 794, Height = 1123;
        public Thickness Margins = new Thickness(96);
    }
}
