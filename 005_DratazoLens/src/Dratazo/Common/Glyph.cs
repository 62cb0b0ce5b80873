/*
 * Gives each toolbar or menu icon a name by storing it as a one-character string constant written
 * as a Unicode escape, grouped by the kind of command it serves. Every member is a const, so its
 * value is copied into each calling assembly at compile time, and a changed code point reaches
 * those callers only after they are rebuilt. Several names share one value, some by referring to
 * another constant and some by repeating the same escape.
 */
namespace Dratazo.Common
{
    /// <summary>
    /// Segoe MDL2 Assets code points, looked up by name. This class is the
    /// single point where a name turns into a code point: one mapping, one
    /// place to correct.
    /// </summary>
    public static class Glyph
    {
        // -- File
        public const string New = "\uE8A5";   // page with sparkle
        public const string Open = "\uE8E5";  // open folder
        public const string Save = "\uE74E";
        public const string SaveAs = "\uE792";
        public const string Print = "\uE749";
        public const string Undo = "\uE7A7";
        public const string Redo = "\uE7A6";
        public const string Cut = "\uE8C6";
        public const string Copy = "\uE8C8";
        public const string Paste = "\uE77F";

        // -- Format
        public const string Bold = "\uE8DD";
        public const string Italic = "\uE8DB";
        public const string Underline = "\uE8DC";
        public const string Font = "\uE8D2";
        public const string FontColor = "\uE8D3";
        public const string FontSize = "\uE8E9";     // Aa
        public const string FontIncrease = "\uE8E8"; // AA
        public const string FontDecrease = "\uE8E7"; // aA
        public const string AlignLeft = "\uE8E4";
        public const string AlignCenter = "\uE8E3";
        public const string AlignRight = "\uE8E2";
        /// <summary>
        /// Justify refers to AlignLeft instead of repeating an escape, so any change to AlignLeft
        /// moves Justify with it.
        /// </summary>
        public const string Justify = AlignLeft;
        public const string Bullets = "\uE8FD";
        public const string Numbered = "\uE9D5";
        public const string Indent = "\uE291";
        public const string Outdent = "\uE290";

        // -- Insert / Review
        public const string Find = "\uE721";
        public const string Replace = "\uE8AB";
        public const string Picture = "\uEB9F";
        public const string Table = "\uE80A";
        public const string Link = "\uE71B";
        public const string Shape = "\uE7B8";
        /// <summary>
        /// TextBox repeats the escape used by Font, and Text repeats it again, each as its own
        /// literal, so editing one of the three leaves the other two unchanged.
        /// </summary>
        public const string TextBox = "\uE8D2";

        // -- Slides
        public const string Add = "\uE710";
        public const string Delete = "\uE74D";
        public const string Close = "\uE711";
        public const string Play = "\uE768";
        public const string Stop = "\uE71A";      // stop button

        // -- Raw
        public const string Zoom = "\uE71E";
        public const string ZoomIn = "\uE8A3";
        public const string ZoomOut = "\uE71F";
        public const string Brush = "\uE771";
        public const string Pen = "\uEDFB";
        public const string Eraser = "\uE75C";
        public const string Fill = "\uE790";
        /// <summary>
        /// Color and Fill hold the same escape as separate literals, so both draw one icon and must
        /// be edited together to stay alike.
        /// </summary>
        public const string Color = "\uE790";     // paint bucket
        public const string Crop = "\uE7A8";
        public const string Rotate = "\uE7AD";
        public const string Select = "\uE8B3";
        public const string Move = "\uE7C2";
        public const string Hand = "\uE7C9";
        public const string Layers = "\uE81E";
        public const string Settings = "\uE713";
        public const string Info = "\uE946";

        // -- Data / Sound
        public const string Chart = "\uE9D2";     // bar chart
        public const string Sort = "\uE8CB";      // up/down arrows
        public const string Filter = "\uE71C";
        public const string Sum = "\uE94D";       // sigma
        public const string Calendar = "\uE787";

        // -- Present
        public const string Page = "\uE7C3";      // single page
        public const string Slide = "\uE7F4";     // person at podium
        public const string Eye = "\uE7B3";
        public const string Lock = "\uE72E";
        public const string Export = "\uEDE1";    // export (square with arrow)

        // -- Also
        public const string Image = "\uE91B";     // picture
        public const string Light = "\uE706";
        public const string Star = "\uE734";
        public const string Flag = "\uE7C1";
        /// <summary>
        /// Grid repeats Table's escape as its own literal, so the two names show the same icon
        /// until one of them is edited.
        /// </summary>
        public const string Grid = "\uE80A";      // table / grid
        /// <summary>
        /// Duplicate repeats Copy's escape as a literal, not as a reference to Copy, so the two can
        /// drift apart if only one is changed.
        /// </summary>
        public const string Duplicate = "\uE8C8";
        public const string Back = "\uE72B";
        public const string Forward = "\uE72A";
        public const string Up = "\uE70E";
        public const string Down = "\uE70D";
        public const string Home = "\uE80F";
        public const string Edit = "\uE70F";      // pencil
        public const string Library = "\uE8F1";
        public const string Text = "\uE8D2";
        public const string Line = "\uE738";
        /// <summary>
        /// Merge copies AlignCenter's escape as a literal, unlike Justify, so changing AlignCenter
        /// does not change Merge.
        /// </summary>
        public const string Merge = "\uE8E3";     // align center
    }
}
