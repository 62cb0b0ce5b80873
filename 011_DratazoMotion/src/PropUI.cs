/*
 * Builds the inline editor for one layer property, evaluated at the editor's current time
 * converted to the layer's local time. Colour properties get a Swatch and a hex label; every other
 * kind gets one ScrubField per component of the value array. Drags write through ed.SetValue and
 * call onLive, while commits call onCommit with a text describing the change. Each returned panel
 * keeps a refresh action in Tag, which Refresh runs to re-read the value at the current time.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Dratazo.Common;

namespace Dratazo.Motion {
    /// <summary>Builds the editing controls for a property by its kind.</summary>
    public static class PropUI {
        /// <summary>
        /// Percent and Size show "%", Angle shows a degree sign, and every other kind shows
        /// nothing.
        /// </summary>
        public static string Suffix(Prop p) {
            switch (p.Kind) {
                case PropKind.Percent: case PropKind.Size: return "%";
                case PropKind.Angle: return "°";
                default: return "";
            }
        }

        /// <summary>Editor for one prop, returning a control and a binder for live refresh.</summary>
        public static FrameworkElement Editors(Editor ed, Layer l, Prop p, Action onLive, Action<string> onCommit,
                                               double fieldWidth) {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            double lt = l.LocalTime(ed.Time);
            // The length of this array decides how many fields are built.
            double[] v = p.At(lt);

            if (p.Kind == PropKind.Color) {
                Color c = p.AtColor(lt);
                var sw = new Swatch(c, 30, 14);
                sw.Picked += delegate(Color nc) {
                    // Re-reads the value at pick time, since the time may have moved since the
                    // editor was built.
                    double[] vv = p.At(l.LocalTime(ed.Time));
                    double[] nv = Prop.FromColor(nc);
                    // Component 3 of the current value is kept over the picked one, so picking
                    // changes only the RGB part.
                    nv[3] = vv[3];
                    ed.SetValue(l, p, nv);
                    onCommit("Change colour");
                };
                panel.Children.Add(sw);
                var hex = Theme.Text(Fmt.Hex(c), 11.5, G.Sub);
                hex.Margin = new Thickness(6, 0, 0, 0);
                panel.Children.Add(hex);
                // Refresh runs this to update the swatch and hex text without rebuilding the
                // editor.
                panel.Tag = new Action(delegate {
                    Color cc = p.AtColor(l.LocalTime(ed.Time));
                    sw.Color = cc;
                    hex.Text = Fmt.Hex(cc);
                });
                return panel;
            }

            var fields = new List<ScrubField>();
            for (int i = 0; i < v.Length; i++) {
                // A per-iteration copy, so each handler below edits its own component and not the
                // final loop index.
                int dim = i;
                var f = new ScrubField(v[i], fieldWidth);
                // Percent, Size and Angle step by 0.5; other kinds use the property's own step.
                f.Step = p.Kind == PropKind.Percent || p.Kind == PropKind.Size ? 0.5 : p.Step;
                if (p.Kind == PropKind.Angle) f.Step = 0.5;
                f.Min = p.Min; f.Max = p.Max;
                f.Suffix = Suffix(p);
                f.Decimals = 1;
                f.Margin = new Thickness(0, 0, 4, 0);
                // Scale-type size properties move all components together by the same ratio.
                bool linked = p.Kind == PropKind.Size && p.Key.EndsWith("scale");
                f.Changing += delegate(double nv) {
                    // Cloned so the edit doesn't write into the array At returned.
                    double[] vv = (double[])p.At(l.LocalTime(ed.Time)).Clone();
                    // Holding Alt edits one component alone; a zero component has no ratio, so it
                    // also falls back. E.g. [100, 50] with component 0 dragged to 150 gives r =
                    // 1.5 and [150, 75].
                    if (linked && Keyboard.Modifiers != ModifierKeys.Alt && vv[dim] != 0) {
                        double r = nv / vv[dim];
                        for (int k = 0; k < vv.Length; k++) vv[k] = (k == dim) ? nv : vv[k] * r;
                    } else vv[dim] = nv;
                    ed.SetValue(l, p, vv);
                    // Re-reads after SetValue so the other fields show the linked values.
                    foreach (var ff in fields) if (ff != f) ff.Value = p.At(l.LocalTime(ed.Time))[fields.IndexOf(ff)];
                    onLive();
                };
                f.Committed += delegate(double nv) {
                    double[] vv = (double[])p.At(l.LocalTime(ed.Time)).Clone();
                    // After a drag the live value already matches, so nothing is written; a typed
                    // value is written and linked regardless of Alt. onCommit runs either way.
                    if (Math.Abs(vv[dim] - nv) > 1e-9) {
                        if (linked && vv[dim] != 0) {
                            double r = nv / vv[dim];
                            for (int k = 0; k < vv.Length; k++) vv[k] = (k == dim) ? nv : vv[k] * r;
                        } else vv[dim] = nv;
                        ed.SetValue(l, p, vv);
                    }
                    onCommit("Change " + p.Name.ToLowerInvariant());
                };
                fields.Add(f);
                panel.Children.Add(f);
            }
            panel.Tag = new Action(delegate {
                double[] vv = p.At(l.LocalTime(ed.Time));
                // Bounded by both counts in case the value's length changed.
                for (int i = 0; i < fields.Count && i < vv.Length; i++) fields[i].Value = vv[i];
            });
            return panel;
        }

        public static void Refresh(FrameworkElement editors) {
            // An editor whose Tag holds no Action is left unchanged.
            Action a = editors.Tag as Action;
            if (a != null) a();
        }
    }
}
