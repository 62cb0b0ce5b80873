/*
 * Holds one look's colours as plain fields and builds them through two factories, Dark and Light.
 * Each factory sets the base colours, parses the caller's accent with Theme.C, and then derives
 * Hover and Pressed from the window colour.
 */
using System.Windows.Media;

namespace Dratazo.Common
{
    /// <summary>
    /// The colours of one program's look: a dark or light base around its accent.
    /// </summary>
    public class Palette
    {
        public Color Window;
        public Color Panel;
        public Color Canvas;
        public Color Border;
        public Color Text;
        public Color SubText;
        public Color Accent;
        public Color Hover;
        public Color Pressed;
        /// <summary>
        /// Theme reads IsDark to pick the field, hot-accent and on-accent colours, and the ribbon
        /// reads it for its panel, so it must match the base the factory used.
        /// </summary>
        public bool IsDark;

        public static Palette Dark(string accentHex)
        {
            var p = new Palette
            {
                IsDark = true,
                Window = Theme.C("#1F1D18"),
                Panel = Theme.C("#2A2721"),
                Canvas = Theme.C("#14120D"),
                Border = Theme.C("#3B372F"),
                Text = Theme.C("#ECE8DF"),
                SubText = Theme.C("#A39D90"),
                Accent = Theme.C(accentHex)
            };
            // Hover moves each window channel 8% toward white, and Pressed moves it 28% toward the
            // accent, so a pressed fill carries the accent's hue.
            p.Hover = Theme.Mix(p.Window, Colors.White, 0.08);
            p.Pressed = Theme.Mix(p.Window, p.Accent, 0.28);
            return p;
        }

        public static Palette Light(string accentHex)
        {
            var p = new Palette
            {
                IsDark = false,
                Window = Theme.C("#F5F4EF"),
                Panel = Theme.C("#FFFFFF"),
                Canvas = Theme.C("#E8E5DC"),
                Border = Theme.C("#DCD6C8"),
                Text = Theme.C("#17150F"),
                SubText = Theme.C("#6B6558"),
                Accent = Theme.C(accentHex)
            };
            // The light base darkens slightly for hover and takes a smaller share of the accent
            // for pressed than the dark base does.
            p.Hover = Theme.Mix(p.Window, Colors.Black, 0.06);
            p.Pressed = Theme.Mix(p.Window, p.Accent, 0.22);
            return p;
        }
    }
}
