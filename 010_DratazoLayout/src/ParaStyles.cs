using System.Windows;
using System.Windows.Media;

namespace Dratazo.Layout
{
    public class ParaStyle
    {
        public string Name;
        public string Font = "Georgia";
        public double Size = 10;
        public string Color = "sw:Ink";
        public bool Bold, Italic, Caps;
        public TextAlignment Align = TextAlignment.Left;
        /// <summary>
        /// Multiplies Size; 10 with 1.3 gives a 13 px line.
        /// </summary>
        public double Leading = 1.3;        // line height multiplier
        public double SpaceBefore, SpaceAfter;   // px
        public double Indent;                    // px, hanging
        /// <summary>
        /// A name equal to Name keeps the same style after a Return.
        /// </summary>
        public string Next;        // style name to apply after a Return; own name = this one
        public bool KeepNext;      // never let a frame break between this and the following paragraph

        /// <summary>
        /// Shallow copy; every field is a value type or string, so the clone shares no mutable
        /// state.
        /// </summary>
        public ParaStyle Clone() { return (ParaStyle)MemberwiseClone(); }
    }

    public class CharStyle
    {
        public string Name;
        public bool Bold, Italic, Underline;
        public string Color;        // null = inherit

        public CharStyle Clone() { return (CharStyle)MemberwiseClone(); }
    }
}
