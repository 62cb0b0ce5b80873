/*
 * Holds one fixed, fully opaque colour for each clip kind, and For picks the colour for a given
 * ClipKind.
 */
using System.Windows.Media;

namespace Dratazo.Cut {
    public static class CutColors {
        public static readonly Color Video = Color.FromRgb(94, 118, 176);
        public static readonly Color Image = Color.FromRgb(62, 142, 135);
        public static readonly Color Title = Color.FromRgb(201, 142, 62);
        public static readonly Color Audio = Color.FromRgb(76, 154, 104);
        /// <summary>
        /// Any kind other than Image, Title or Audio, including an undefined value cast to
        /// ClipKind, falls through to Video.
        /// </summary>
        public static Color For(ClipKind k) {
            switch (k) { case ClipKind.Image: return Image; case ClipKind.Title: return Title; case ClipKind.Audio: return Audio; default: return Video; }
        }
    }
}
