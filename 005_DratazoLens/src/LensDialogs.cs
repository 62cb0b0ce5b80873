/*
 * Builds the modal export and settings-sync dialogs, plus the options object that export edits and
 * stores. Make supplies a shared frameless frame with a draggable title bar, a body stack and a
 * right-aligned button row. ExportDialog and SyncDialog fill that frame and wire live updates
 * between controls. They read their controls only when the accept button fires, and return nothing
 * on any other close. ExportOptions round-trips through an XML file in the data folder, clamping
 * quality and long edge to the ranges the export dialog offers or checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;
using Dratazo.Common;

namespace Dratazo.Lens
{
    public static class LensDialogs
    {
        /// <summary>
        /// Returns the window with empty body and footer panels for the caller to fill. The close
        /// button and Esc both set DialogResult to false, which closes a window shown with
        /// ShowDialog.
        /// </summary>
        static Window Make(Window owner, string title, double width, out StackPanel body, out StackPanel footer)
        {
            var p = Theme.Current;
            var w = new Window {
                Title = title, Width = width, SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize, WindowStyle = WindowStyle.None,
                WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = owner,
                ShowInTaskbar = false,
                Background = Theme.B(UI.Raised), Foreground = Theme.B(p.Text), FontFamily = Theme.UiFont,
                BorderBrush = Theme.B(Theme.Mix(p.Border, Colors.White, 0.08)), BorderThickness = new Thickness(1),
            };
            // Header (top) and footer (bottom) are added before the body, so the body, as the last
            // child, fills the space between them.
            var root = new DockPanel();
            var header = new DockPanel {
                Background = Brushes.Transparent, Margin = new Thickness(22, 16, 10, 0)
            };
            var close = UI.IconButton("\uE711", "Close (Esc)", () => w.DialogResult = false);
            close.VerticalAlignment = VerticalAlignment.Top;
            DockPanel.SetDock(close, Dock.Right);
            header.Children.Add(close);
            header.Children.Add(Theme.Heading(title, 22));
            // Dragging the header moves the borderless window. DragMove throws if the left button
            // is no longer down, and that error is ignored.
            header.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) {
                try { w.DragMove(); } catch { }
            };
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);
            footer = new StackPanel {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(22, 6, 22, 18)
            };
            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(footer);
            body = new StackPanel { Margin = new Thickness(22, 6, 22, 8) };
            root.Children.Add(body);
            w.Content = root;
            // Uses the preview event so Escape is caught before a focused control, such as a text
            // box, can handle it.
            w.PreviewKeyDown += delegate(object s, KeyEventArgs e) {
                if (e.Key == Key.Escape) { w.DialogResult = false; e.Handled = true; }
            };
            w.Loaded += delegate { Anim.PopIn(root, 220, 0); };
            return w;
        }

        /// <summary>
        /// Small uppercase caption whose top margin separates groups in the body.
        /// </summary>
        static TextBlock Section(string t)
        {
            var tb = UI.Caps(t.ToUpperInvariant());
            tb.FontSize = 10.5;
            tb.Margin = new Thickness(0, 14, 0, 6);
            return tb;
        }

        /// <summary>Full export configuration. Returns null when cancelled.</summary>
        public static ExportOptions ExportDialog(Window owner, List<Photo> photos, ExportOptions start)
        {
            // Controls start from the values in start, which is never modified. A new
            // ExportOptions is built only when Export is pressed with valid input.
            var p = Theme.Current;
            StackPanel body, footer;
            // The title is pluralized: 1 gives "Export 1 photo", 3 gives "Export 3 photos".
            var w = Make(owner, "Export " + photos.Count + " photo" + (photos.Count == 1 ? "" : "s"), 520, out body, out footer);

            var note = Theme.Text("New files are written with your edits applied. Originals are never changed.",
                12.5, Theme.B(p.SubText));
            note.TextWrapping = TextWrapping.Wrap;
            body.Children.Add(note);

            body.Children.Add(Section("Destination"));
            var dest = new DockPanel();
            var browse = UI.TextButton("\uE8E5", "Browse…", "Choose the export folder", null);
            browse.Margin = new Thickness(8, 0, 0, 0);
            DockPanel.SetDock(browse, Dock.Right);
            dest.Children.Add(browse);
            var folder = new TextBox { Text = start.Folder };
            dest.Children.Add(folder);
            // The picker opens at the typed folder; a null result leaves the box unchanged.
            browse.Click += delegate {
                string f = FolderPicker.Pick(w, "Export to folder", folder.Text);
                if (f != null) folder.Text = f;
            };
            body.Children.Add(dest);

            body.Children.Add(Section("File"));
            var fmt = new Segmented(90, "JPEG", "PNG");
            fmt.HorizontalAlignment = HorizontalAlignment.Left;
            // Index 0 is JPEG and 1 is PNG; elsewhere fmt.Selected == 1 means PNG.
            fmt.Select(start.Png ? 1 : 0, false);
            body.Children.Add(fmt);
            // The 10 to 100 range matches the clamp that FromXml applies to a stored quality.
            var quality = new LensSlider("Quality", 10, 100, 90, 0);
            quality.SetValue(start.Quality, false, false);
            quality.Margin = new Thickness(0, 8, 0, 0);
            body.Children.Add(quality);
            // Quality applies only to JPEG, so the slider is hidden for PNG. It runs once right
            // away so the first view matches start.Png.
            Action fmtChanged = delegate {
                quality.Visibility = fmt.Selected == 0 ? Visibility.Visible : Visibility.Collapsed;
            };
            fmt.Changed += delegate { fmtChanged(); };
            fmtChanged();

            body.Children.Add(Section("Size"));
            var sizeRow = new StackPanel { Orientation = Orientation.Horizontal };
            var resize = new CheckBox { Content = "Resize to fit", IsChecked = start.Resize, VerticalAlignment = VerticalAlignment.Center };
            sizeRow.Children.Add(resize);
            var edge = new TextBox {
                Text = start.LongEdge.ToString(CultureInfo.InvariantCulture),
                Width = 74, Margin = new Thickness(12, 0, 8, 0), TextAlignment = TextAlignment.Right
            };
            sizeRow.Children.Add(edge);
            sizeRow.Children.Add(Theme.Text("px on the long edge", 12.5, Theme.B(p.SubText)));
            // The edge box is greyed out while resizing is off, but its text is kept and still
            // read on accept.
            Action sizeChanged = delegate {
                edge.IsEnabled = resize.IsChecked == true;
                edge.Opacity = edge.IsEnabled ? 1.0 : 0.45;
            };
            resize.Checked += delegate { sizeChanged(); };
            resize.Unchecked += delegate { sizeChanged(); };
            sizeChanged();
            body.Children.Add(sizeRow);

            body.Children.Add(Section("File names"));
            var tpl = new TextBox { Text = start.Template };
            body.Children.Add(tpl);
            var tokens = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            foreach (string tok in ExportOptions.Tokens)
            {
                // Copies the loop variable so each chip inserts its own token; under older C#
                // rules, every closure would share one foreach variable.
                string t = tok;
                var chip = UI.Chip(tok, null, delegate {
                    // Inserts at the caret and moves the caret past the token. For example, caret
                    // 6 in "photo_" plus "{seq}" gives "photo_{seq}" with the caret at 11.
                    // TextChanged then refreshes the example.
                    int at = tpl.CaretIndex;
                    tpl.Text = tpl.Text.Insert(at, t);
                    tpl.CaretIndex = at + t.Length;
                    tpl.Focus();
                });
                chip.Background = Brushes.Transparent;
                tokens.Children.Add(chip);
            }
            body.Children.Add(tokens);
            var example = Theme.Text("", 12, Theme.B(p.SubText));
            example.TextTrimming = TextTrimming.CharacterEllipsis;
            body.Children.Add(example);
            // The preview runs the first photo with seq 1 through the same BaseName that export
            // uses, so it matches the first file's name unless a clash suffix is added.
            Action updateExample = delegate {
                var o = new ExportOptions { Template = tpl.Text, Png = fmt.Selected == 1 };
                example.Text = "Example:  " + ExportEngine.BaseName(photos[0], o, 1) + (o.Png ? ".png" : ".jpg");
            };
            tpl.TextChanged += delegate { updateExample(); };
            fmt.Changed += delegate { updateExample(); };
            updateExample();

            ExportOptions result = null;
            var cancel = UI.TextButton(null, "Cancel", null, delegate { w.DialogResult = false; });
            cancel.Margin = new Thickness(0, 0, 10, 0);
            footer.Children.Add(cancel);
            var go = UI.AccentButton("Export " + photos.Count + " photo" + (photos.Count == 1 ? "" : "s"), delegate {
                int edgePx;
                // The 64 to 20000 range is checked only when resizing. Otherwise any integer is
                // accepted, and unparseable text falls back to start.LongEdge on the next line.
                if (resize.IsChecked == true && (!int.TryParse(edge.Text.Trim(), out edgePx) || edgePx < 64 || edgePx > 20000))
                {
                    MessageBox.Show(w, "Enter a long edge between 64 and 20000 pixels.", "Export");
                    return;
                }
                if (!int.TryParse(edge.Text.Trim(), out edgePx)) edgePx = start.LongEdge;
                string f = folder.Text.Trim();
                // Rejects an empty folder or invalid path characters. GetFullPath then turns a
                // relative path into a full one and throws for other malformed paths.
                if (f.Length == 0 || f.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                {
                    MessageBox.Show(w, "Choose a folder to export to.", "Export");
                    return;
                }
                try { f = Path.GetFullPath(f); }
                catch { MessageBox.Show(w, "That folder path isn't valid.", "Export"); return; }
                // A blank template is stored as "{name}", and the slider value is truncated to an
                // int.
                result = new ExportOptions {
                    Folder = f, Png = fmt.Selected == 1, Quality = (int)quality.Value,
                    Resize = resize.IsChecked == true, LongEdge = edgePx,
                    Template = tpl.Text.Trim().Length == 0 ? "{name}" : tpl.Text.Trim()
                };
                // Closes the window. result stays null on every other close path, and it is
                // returned only when ShowDialog reports true.
                w.DialogResult = true;
            });
            go.IsDefault = true;
            footer.Children.Add(go);

            return w.ShowDialog() == true ? result : null;
        }

        /// <summary>Which settings groups to copy. Returns 0 when cancelled.</summary>
        public static int SyncDialog(Window owner, Photo source, int count)
        {
            // Returns a bitmask in which bit g is set when group g of DevelopSettings.GroupNames
            // is checked. Unchecking every box also yields 0, the same as cancelling.
            var p = Theme.Current;
            StackPanel body, footer;
            var w = Make(owner, "Sync settings", 420, out body, out footer);

            var lead = Theme.Text("Copy the chosen settings from " + source.Name + " to " + count +
                " other photo" + (count == 1 ? "" : "s") + ".", 12.5, Theme.B(p.SubText));
            lead.TextWrapping = TextWrapping.Wrap;
            lead.Margin = new Thickness(0, 0, 0, 10);
            body.Children.Add(lead);

            var boxes = new List<CheckBox>();
            for (int g = 0; g < DevelopSettings.GroupNames.Length; g++)
            {
                // Every group starts checked except index 5, which is bit value 32.
                var cb = new CheckBox {
                    Content = DevelopSettings.GroupNames[g],
                    IsChecked = (1 << g) != 32,
                    Margin = new Thickness(0, 4, 0, 4)
                };
                boxes.Add(cb);
                body.Children.Add(cb);
            }

            int result = 0;
            var cancel = UI.TextButton(null, "Cancel", null, delegate { w.DialogResult = false; });
            cancel.Margin = new Thickness(0, 0, 10, 0);
            footer.Children.Add(cancel);
            var go = UI.AccentButton("Sync " + count + " photo" + (count == 1 ? "" : "s"), delegate {
                for (int g = 0; g < boxes.Count; g++)
                    if (boxes[g].IsChecked == true) result |= 1 << g;
                w.DialogResult = true;
            });
            go.IsDefault = true;
            footer.Children.Add(go);
            return w.ShowDialog() == true ? result : 0;
        }
    }

    /// <summary>How the Export dialog is configured. Persisted as the last-used settings.</summary>
    public class ExportOptions
    {
        /// <summary>
        /// An empty Folder means unset. LoadLast supplies a default folder only when no saved file
        /// could be read.
        /// </summary>
        public string Folder = "";
        public bool Png;
        public int Quality = 90;
        public bool Resize;
        public int LongEdge = 2048;
        public string Template = "{name}";

        /// <summary>
        /// These are shown as insertable chips; each one has a matching replacement in
        /// ExportEngine.BaseName.
        /// </summary>
        public static readonly string[] Tokens = { "{name}", "{seq}", "{date}", "{rating}", "{camera}" };

        /// <summary>
        /// Booleans are written as "1" or "0", which FromXml compares exactly. Null strings are
        /// written as their defaults.
        /// </summary>
        public XElement ToXml()
        {
            return new XElement("export",
                new XAttribute("folder", Folder ?? ""),
                new XAttribute("png", Png ? "1" : "0"),
                new XAttribute("q", Quality),
                new XAttribute("resize", Resize ? "1" : "0"),
                new XAttribute("edge", LongEdge),
                new XAttribute("template", Template ?? "{name}"));
        }

        /// <summary>
        /// A null element returns defaults, and each missing attribute defaults on its own. Quality
        /// is clamped to 10 to 100 and edge to 64 to 20000, so q=150 becomes 100 and edge=10
        /// becomes 64. A non-numeric q or edge throws from the int? cast.
        /// </summary>
        public static ExportOptions FromXml(XElement e)
        {
            var o = new ExportOptions();
            if (e == null) return o;
            o.Folder = (string)e.Attribute("folder") ?? "";
            o.Png = (string)e.Attribute("png") == "1";
            o.Quality = Math.Max(10, Math.Min(100, (int?)e.Attribute("q") ?? 90));
            o.Resize = (string)e.Attribute("resize") == "1";
            o.LongEdge = Math.Max(64, Math.Min(20000, (int?)e.Attribute("edge") ?? 2048));
            o.Template = (string)e.Attribute("template") ?? "{name}";
            return o;
        }

        /// <summary>
        /// Recomputed on each access from LensPaths.DataDir.
        /// </summary>
        static string File { get { return Path.Combine(LensPaths.DataDir, "export.xml"); } }

        /// <summary>
        /// Any read or parse failure, including a non-numeric attribute, falls back to defaults
        /// with "Lens exports" inside the user's Pictures folder.
        /// </summary>
        public static ExportOptions LoadLast()
        {
            try
            {
                if (System.IO.File.Exists(File)) return FromXml(XDocument.Load(File).Root);
            }
            catch { }
            return new ExportOptions {
                Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Lens exports")
            };
        }

        public void SaveAsLast()
        {
            // Write errors, such as a missing data folder, are ignored.
            try { new XDocument(ToXml()).Save(File); }
            catch { }
        }
    }
}
