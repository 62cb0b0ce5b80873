/*
 * Holds icon code points for the Segoe MDL2 Assets font as string constants, grouped into file and
 * clipboard commands, character formatting, paragraph formatting, insertion objects, and general
 * tools. Each value is a single UTF-16 character. It shows as the intended icon only when the
 * element displaying it uses that font; in any other font it appears as an ordinary private-use
 * character. Several names share one value, so they show the same icon.
 */
namespace Dratazo.Common
{
    /// <summary>Segoe MDL2 Assets yazı tipi kod noktaları.</summary>
    public static class Glyph
    {
        /// <summary>
        /// These are const, so the compiler copies the values into every assembly that uses them;
        /// after changing one, rebuild those assemblies or they keep the old character.
        /// </summary>
        public const string New = "\uE8A5";
        public const string Open = "\uE8E5";
        public const string Save = "\uE74E";
        public const string SaveAs = "\uE792";
        public const string Print = "\uE749";
        public const string Undo = "\uE7A7";
        public const string Redo = "\uE7A6";
        public const string Cut = "\uE8C6";
        public const string Copy = "\uE8C8";
        public const string Paste = "\uE77F";

        public const string Bold = "\uE8DD";
        public const string Italic = "\uE8DB";
        public const string Underline = "\uE8DC";
        /// <summary>
        /// Font, TextBox and Text hold the same value, so they show the same icon; changing one of
        /// them leaves the others as they are.
        /// </summary>
        public const string Font = "\uE8D2";
        public const string FontColor = "\uE8D3";
        public const string FontSize = "\uE8E9";
        public const string FontIncrease = "\uE8E8";
        public const string FontDecrease = "\uE8E7";

        public const string AlignLeft = "\uE8E4";
        /// <summary>
        /// Merge holds this same value as AlignCenter.
        /// </summary>
        public const string AlignCenter = "\uE8E3";
        public const string AlignRight = "\uE8E2";
        /// <summary>
        /// Justify holds the same value as AlignLeft, so the two buttons look identical.
        /// </summary>
        public const string Justify = "\uE8E4";
        public const string Bullets = "\uE8FD";
        public const string Numbered = "\uE9D5";
        public const string Indent = "\uE291";
        public const string Outdent = "\uE290";

        public const string Find = "\uE721";
        public const string Replace = "\uE8AB";
        public const string Picture = "\uEB9F";
        /// <summary>
        /// Grid holds this same value as Table.
        /// </summary>
        public const string Table = "\uE80A";
        public const string Link = "\uE71B";
        public const string Shape = "\uE7B8";
        public const string TextBox = "\uE8D2";

        public const string Add = "\uE710";
        public const string Delete = "\uE74D";
        public const string Close = "\uE711";
        public const string Play = "\uE768";
        public const string Stop = "\uE71A";
        public const string Zoom = "\uE71E";
        public const string ZoomIn = "\uE8A3";
        public const string ZoomOut = "\uE71F";
        public const string Brush = "\uE771";
        public const string Pen = "\uEDFB";
        public const string Eraser = "\uE75C";
        /// <summary>
        /// Color holds this same value as Fill, so the two are indistinguishable on screen.
        /// </summary>
        public const string Fill = "\uE790";
        public const string Color = "\uE790";
        public const string Crop = "\uE7A8";
        public const string Rotate = "\uE7AD";
        public const string Select = "\uE8B3";
        public const string Move = "\uE7C2";
        public const string Hand = "\uE7C9";
        public const string Layers = "\uE81E";
        public const string Settings = "\uE713";
        public const string Info = "\uE946";
        public const string Chart = "\uE9D2";
        public const string Sort = "\uE8CB";
        public const string Filter = "\uE71C";
        public const string Sum = "\uE94D";
        public const string Calendar = "\uE787";
        public const string Page = "\uE7C3";
        public const string Slide = "\uE7F4";
        public const string Eye = "\uE7B3";
        public const string Lock = "\uE72E";
        public const string Export = "\uEDE1";
        public const string Image = "\uE91B";
        public const string Light = "\uE706";
        public const string Star = "\uE734";
        public const string Flag = "\uE7C1";
        public const string Grid = "\uE80A";
        /// <summary>
        /// Duplicate holds the same value as Copy.
        /// </summary>
        public const string Duplicate = "\uE8C8";
        public const string Back = "\uE72B";
        public const string Forward = "\uE72A";
        public const string Up = "\uE70E";
        public const string Down = "\uE70D";
        public const string Home = "\uE80F";
        public const string Edit = "\uE70F";
        public const string Library = "\uE8F1";
        public const string Text = "\uE8D2";
        public const string Line = "\uE738";
        public const string Merge = "\uE8E3";
    }
}
