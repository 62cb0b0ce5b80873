namespace Dratazo.Common
{
    /// <summary>
    /// Glyph strings for an icon font; each constant holds one private-use code point, so it
    /// renders as an icon only when the control's font family supplies that glyph.
    /// </summary>
    public static class Glyph
    {
        // https://learn.microsoft.com/en-us/windows/apps/design/style/segoe-fluent-icons-font — use char codes (e.g. \uE90D) for reliable rendering.

        /*  File */
        public const string New      = /* U+E8A5 Page */   "\uE8A5";
        /// <summary>
        /// Constants are compile-time, so other assemblies bake these values in and need a rebuild
        /// to see a change.
        /// </summary>
        public const string Open     = /* U+E8E5 ReadOutlineSolid */ "\uE8E5";
        public const string Save     = /* U+E74E Save */   "\uE74E";
        public const string SaveAs   = /* U+E792 Save as */  "\uE792";
        public const string Print    = /* U+E749 Print */  "\uE749";

        /*  Edit */
        public const string Undo     = /* U+E7A7 Undo */   "\uE7A7";
        public const string Redo     = /* U+E7A6 Redo */   "\uE7A6";
        public const string Cut      = /* U+E8C6 Cut */    "\uE8C6";
        public const string Copy     = /* U+E8C8 Copy */   "\uE8C8";
        public const string Paste    = /* U+E77F Paste */  "\uE77F";

        /*  Format */
        public const string Bold     = /* U+E8DD Bold */   "\uE8DD";
        public const string Italic   = /* U+E8DB Italic */ "\uE8DB";
        public const string Underline = /* U+E8DC Underline */ "\uE8DC";
        /// <summary>
        /// Font, TextBox and Text all hold U+E8D2, so these three commands look the same on screen.
        /// </summary>
        public const string Font     = /* U+E8D2 Font icon */ "\uE8D2";
        public const string FontColor = /* U+E8D3 Font color */ "\uE8D3";
        public const string FontSize = /* U+E8E9 Font size */ "\uE8E9";
        public const string FontIncrease = /* U+E8E8 Font increase */ "\uE8E8";
        public const string FontDecrease = /* U+E8E7 Font decrease */ "\uE8E7";
        public const string AlignLeft   = /* U+E8E4 Align left */ "\uE8E4";
        public const string AlignCenter = /* U+E8E3 Align center */ "\uE8E3";
        public const string AlignRight  = /* U+E8E2 Align right */ "\uE8E2";
        /// <summary>
        /// Same code point as AlignLeft, so Justify and AlignLeft show the same icon; changing one
        /// does not change the other.
        /// </summary>
        public const string Justify      = /* U+E8E4 Justify */ "\uE8E4";   // Justify
        public const string Bullets     = /* U+E8FD Bullets */ "\uE8FD";
        public const string Numbered    = /* U+E9D5 Numbered list */ "\uE9D5";
        /// <summary>
        /// Indent and Outdent sit below U+E700, unlike the other glyphs here, so check they exist
        /// in the font in use before relying on them.
        /// </summary>
        public const string Indent      = /* U+E291 Indent */ "\uE291";
        public const string Outdent     = /* U+E290 Outdent */ "\uE290";

        /*  Find & replace */
        public const string Find       = /* U+E721 Find */ "\uE721";
        public const string Replace    = /* U+E8AB Replace */ "\uE8AB";

        /*  Insert */
        public const string Picture    = /* U+EB9F Picture */ "\uEB9F";
        public const string Table      = /* U+E80A Table */ "\uE80A";
        public const string Link       = /* U+E71B Link */ "\uE71B";
        public const string Shape      = /* U+E7B8 Shape */ "\uE7B8";
        public const string TextBox    = /* U+E8D2 Text box */ "\uE8D2";
        
        /*  Slides / objects */
        public const string Add        = /* U+E710 Add */ "\uE710";
        public const string Delete     = /* U+E74D Delete */ "\uE74D";
        public const string Close      = /* U+E711 Close */ "\uE711";
        public const string Play       = /* U+E768 Play */ "\uE768";
        public const string Stop       = /* U+E71A Stop */ "\uE71A";
        public const string Zoom       = /* U+E71E Zoom */ "\uE71E";
        public const string ZoomIn     = /* U+E8A3 Zoom in */ "\uE8A3";
        public const string ZoomOut    = /* U+E71F Zoom out */ "\uE71F";
        public const string Brush      = /* U+E771 Brush */ "\uE771";
        public const string Pen        = /* U+EDFB Pen */ "\uEDFB";
        public const string Eraser     = /* U+E75C Eraser */ "\uE75C";
        public const string Fill       = /* U+E790 Fill / paint bucket */ "\uE790";
        /// <summary>
        /// Color reuses Fill's code point on purpose, per its comment, so both commands share the
        /// paint-bucket icon.
        /// </summary>
        public const string Color      = /* U+E790 Color (same as Fill / paint) */ "\uE790";
        public const string Crop       = /* U+E7A8 Crop */ "\uE7A8";
        public const string Rotate     = /* U+E7AD Rotate */ "\uE7AD";
        public const string Select     = /* U+E8B3 Select */ "\uE8B3";
        public const string Move       = /* U+E7C2 Move */ "\uE7C2";
        public const string Hand       = /* U+E7C9 Hand */ "\uE7C9";
        public const string Layers     = /* U+E81E Layers */ "\uE81E";
        public const string Settings   = /* U+E713 Settings */ "\uE713";
        public const string Info       = /* U+E946 Info */ "\uE946";
        public const string Chart      = /* U+E9D2 Chart */ "\uE9D2";
        public const string Sort       = /* U+E8CB Sort */ "\uE8CB";
        public const string Filter     = /* U+E71C Filter */ "\uE71C";
        public const string Sum        = /* U+E94D Sum / math */ "\uE94D";
        public const string Calendar   = /* U+E787 Calendar */ "\uE787";
        public const string Page       = /* U+E7C3 Page */ "\uE7C3";
        public const string Slide      = /* U+E7F4 Slide / present */ "\uE7F4";
        public const string Eye        = /* U+E7B3 Preview / eye */ "\uE7B3";
        public const string Lock       = /* U+E72E Lock */ "\uE72E";
        public const string Export     = /* U+EDE1 Export */ "\uEDE1";
        public const string Image      = /* U+E91B Image / photo */ "\uE91B";
        public const string Light      = /* U+E706 Light / brightness */ "\uE706";
        public const string Star       = /* U+E734 Star */ "\uE734";
        public const string Flag       = /* U+E7C1 Flag */ "\uE7C1";
        /// <summary>
        /// Same value as Table; Grid and Table show the same glyph.
        /// </summary>
        public const string Grid       = /* U+E80A Grid / table */ "\uE80A";
        /// <summary>
        /// Same value as Copy, so Duplicate and Copy buttons look the same.
        /// </summary>
        public const string Duplicate  = /* U+E8C8 Duplicate */ "\uE8C8";
        public const string Back       = /* U+E72B Back */ "\uE72B";
        public const string Forward    = /* U+E72A Forward */ "\uE72A";
        public const string Up         = /* U+E70E Chevron up */ "\uE70E";
        public const string Down       = /* U+E70D Chevron down */ "\uE70D";
        public const string Home       = /* U+E80F Home */ "\uE80F";
        public const string Edit       = /* U+E70F Edit */ "\uE70F";
        public const string Library    = /* U+E8F1 Library */ "\uE8F1";
        public const string Text       = /* U+E8D2 Text Fields */ "\uE8D2";
        public const string Line       = /* U+E738 Line Tool Fluent Icons */ "\uE738";
        /// <summary>
        /// Shares U+E8E3 with AlignCenter; a button using Merge cannot be told apart from centre
        /// alignment by its icon.
        /// </summary>
        public const string Merge      = /* U+E8E3 MergeCells Fluent Icons */ "\uE8E3";
    }
}
