using System.Windows.Media;

namespace Dratazo.Layout
{
    public class Swatch
    {
        public string Name;
        public Color Color;
        /// <summary>Brand swatches cannot be renamed or deleted, only recoloured.</summary>
        public bool Brand;

        public Swatch() { }
        /// <summary>
        /// Throws if hex cannot be parsed as a colour.
        /// </summary>
        public Swatch(string name, string hex, bool brand) { Name = name; Color = (Color)ColorConverter.ConvertFromString(hex); Brand = brand; }
    }
}
