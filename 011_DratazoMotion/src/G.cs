/*
 * Glyph constants and static factories for small themed WPF controls: icon and text buttons,
 * toggle latches, captions, combo and text boxes, and label-plus-content rows. Colours come from
 * Theme.Current on every call, and the brush properties are rebuilt on each access, so controls
 * made after a theme change pick up the new palette. Callers pass plain Action delegates for
 * clicks, and each factory wires them to the control's Click event.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dratazo.Common;

namespace Dratazo.Motion {
    /// <summary>Shared glyphs and small factories for the editor UI.</summary>
    public static class G {
        // Segoe MDL2 codepoints.
        public const string Play = "\uE768", Pause = "\uE769", Prev = "\uE892", Next = "\uE893";
        public const string ChevDown = "\uE70D", ChevRight = "\uE76C", ChevLeft = "\uE76B", ChevUp = "\uE70E";
        public const string Stopwatch = "\uE916", Eye = "\uE7B3", Lock = "\uE72E", Unlock = "\uE785", Link = "\uE71B";
        public const string Graph = "\uE9D2", Repeat = "\uE8EE", Fit = "\uE9A6", Video = "\uE714";
        public const string Folder = "\uE8B7", Sparkle = "\uE945", Camera = "\uE722", Ruler = "\uECC6", Wand = "\uE771";

        /// <summary>
        /// Used only by Sym; the button factories get their glyphs from Theme.Icon instead.
        /// </summary>
        public static readonly FontFamily Symbol = new FontFamily("Segoe UI Symbol");

        /// <summary>
        /// Returns a glyph TextBlock centred in whatever holds it.
        /// </summary>
        public static TextBlock Sym(string ch, double size) {
            var t = new TextBlock {
                Text = ch, FontFamily = Symbol, FontSize = size,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            return t;
        }

        /// <summary>
        /// Each read builds the brush from the current palette, so none is cached here.
        /// </summary>
        public static Brush Accent => Theme.B(Theme.Current.Accent);
        public static Brush Sub => Theme.B(Theme.Current.SubText);
        public static Brush Line => Theme.B(Theme.Current.Border);

        /// <summary>Label colour for a palette index.</summary>
        public static System.Windows.Media.Color Label(int i) =>
            Theme.C(Layer.LabelColors[((i % Layer.LabelColors.Length) + Layer.LabelColors.Length) % Layer.LabelColors.Length]);

        /// <summary>Small flat icon button.</summary>
        public static Button Icon(string glyph, string tip, double size, Action click) {
            var b = new Button {
                Width = 26, Height = 24, Padding = new Thickness(0), ToolTip = tip, Focusable = false
            };
            b.Content = Theme.Icon(glyph, size);
            // A null click gives a button with no handler.
            if (click != null) b.Click += delegate { click(); };
            return b;
        }

        /// <summary>Icon button that can stay pressed (a latch).</summary>
        public static System.Windows.Controls.Primitives.ToggleButton IconToggle(string glyph, string tip, double size,
            bool on, Action<bool> changed) {
            var b = new System.Windows.Controls.Primitives.ToggleButton {
                Width = 26, Height = 24, Padding = new Thickness(0), ToolTip = tip, Focusable = false, IsChecked = on
            };
            b.Content = Theme.Icon(glyph, size);
            // Passes the state after the click; a null (indeterminate) IsChecked counts as off.
            b.Click += delegate { if (changed != null) changed(b.IsChecked == true); };
            return b;
        }

        /// <summary>Small text button.</summary>
        public static Button TextButton(string text, string tip, Action click) {
            // Sized by its text and padding, not by a fixed width as the icon buttons are.
            var b = new Button { Content = text, Padding = new Thickness(10, 4, 10, 4), ToolTip = tip, Focusable = false, BorderBrush = Line };
            if (click != null) b.Click += delegate { click(); };
            return b;
        }

        /// <summary>A small muted label.</summary>
        public static TextBlock Caption(string text) {
            // The 8-unit right margin spaces the caption from the control that follows it.
            var t = Theme.Text(text, 11.5, Sub);
            t.Margin = new Thickness(0, 0, 8, 0);
            return t;
        }

        /// <summary>A themed combo box.</summary>
        public static ComboBox Combo(System.Collections.Generic.IEnumerable<string> items, int selected, double width) {
            var c = new ComboBox { Width = width, Height = 26, FontSize = 12, VerticalContentAlignment = System.Windows.VerticalAlignment.Center };
            foreach (string s in items) c.Items.Add(s);
            // An out-of-range index leaves the box with no selection.
            if (selected >= 0 && selected < c.Items.Count) c.SelectedIndex = selected;
            return c;
        }

        /// <summary>A themed text box.</summary>
        public static TextBox Box(string text, double width) {
            var p = Theme.Current;
            // Colours are taken from the palette at creation and don't follow later theme changes.
            var t = new TextBox {
                Text = text, Width = width, Height = 26, Padding = new Thickness(5, 3, 5, 3), FontSize = 12.5,
                Background = Theme.B(p.Window), Foreground = Theme.B(p.Text), BorderBrush = Theme.B(p.Border),
                CaretBrush = Theme.B(p.Accent),
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center
            };
            return t;
        }

        /// <summary>A labelled row (caption + content).</summary>
        public static FrameworkElement Row(string label, double labelWidth, params UIElement[] items) {
            // Children dock left by default; turning LastChildFill off keeps the last item at its
            // own width instead of stretching.
            var dp = new DockPanel { Margin = new Thickness(0, 3, 0, 3), LastChildFill = false };
            TextBlock l = Caption(label);
            l.Width = labelWidth;
            dp.Children.Add(l);
            foreach (var c in items) {
                var fe = c as FrameworkElement;
                // Only items with a zero margin get the default 6-unit right gap; an item with its
                // own margin keeps it. The passed elements are changed in place.
                if (fe != null && fe.Margin == new Thickness(0)) fe.Margin = new Thickness(0, 0, 6, 0);
                dp.Children.Add(c);
            }
            return dp;
        }
    }
}
