using System.Windows.Media;

namespace Dratazo.PDF
{
    /// <summary>How a tool draws its next mark: stroke colour, fill, pen width, opacity and text size.</summary>
    public class ToolStyle
    {
        public Color Color = Colors.Black;
        public Color Fill = Colors.Transparent;
        public double Width = 2;
        public double Opacity = 1;
        public double FontSize = 14;
    }
}
