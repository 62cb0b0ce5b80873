/*
 * Builds two side panels for the vector canvas and defines the fill and stroke value types they
 * use. LayersPanel rebuilds every row from the canvas document, front object first, and walks down
 * into expanded groups. Its clicks, drags, renames and menu items go back to the canvas, and it
 * redraws selection highlights separately in UpdateSelection. SwatchesPanel applies built-in or
 * user colours to the selection, or to the canvas defaults when nothing is selected, and keeps the
 * user colours in a text file that it reads once and rewrites on each change. Paint, GradStop and
 * StrokeStyle are mutable, and their Clone methods copy the stop list and dash array so copies can
 * be edited on their own.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Shapes;
using Dratazo.Common;

namespace Dratazo.Vector
{
    /// <summary>
    /// Layers list.  Front object at the top.
    /// Click to select, double-click / right-click Rename to rename,
    /// drag a row onto another row's middle to re-parent it into that group, the
    /// top/bottom edge to reorder.
    /// </summary>
    public class LayersPanel : StackPanel
    {
        /// <summary>
        /// The canvas whose Doc, Sel and editing methods every row handler reads and calls.
        /// </summary>
        private readonly VectorCanvas _cv;
        /// <summary>
        /// Holds the ids of collapsed groups. It is keyed by id rather than by row, so collapse
        /// state survives each Rebuild.
        /// </summary>
        private readonly HashSet<int> _collapsed = new HashSet<int>();

        /// <summary>
        /// Refilled on every Rebuild. Objects inside collapsed groups have no entry, so RowCount
        /// counts only the rows on screen.
        /// </summary>
        private readonly Dictionary<VObject, Border> _rows = new Dictionary<VObject, Border>();
        private readonly StackPanel _list = new StackPanel();
        private readonly ScrollViewer _scroll = new ScrollViewer();
        private HashSet<int> _known = new HashSet<int>();   // ids seen before, to find rows that just appeared

        /// <summary>
        /// Puts the list in a scroll viewer capped at 300 high, with horizontal scrolling disabled
        /// so long names trim with an ellipsis. The first build happens right away.
        /// </summary>
        public LayersPanel(VectorCanvas cv)
        {
            _cv = cv;
            _scroll.Content = _list;
            _scroll.MaxHeight = 300;
            _scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            _scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            Children.Add(_scroll);
            Rebuild();
        }

        public int RowCount { get { return _rows.Count; } }

        /// <summary>
        /// Throws away every row and recreates them from the document. This runs after collapse
        /// toggles and after a rename is cancelled or left unchanged.
        /// </summary>
        public void Rebuild()
        {
            // The offset is saved before clearing, because emptying the list shrinks its extent
            // and would lose the scroll position. It is restored after the rows are rebuilt.
            double keep = _scroll.VerticalOffset;
            _list.Children.Clear();
            _rows.Clear();
            HashSet<int> now = new HashSet<int>();

            if (_cv.Doc.Items.Count == 0)
            {
                TextBlock t = Ui.Label("No objects yet. Shapes you draw are listed here, front to back.");
                t.TextWrapping = TextWrapping.Wrap;
                t.Margin = new Thickness(2, 2, 2, 6);
                _list.Children.Add(t);
            }
            // Goes from the last item to the first, so the frontmost object is listed at the top:
            // Items [A, B, C] shows C, B, A.
            for (int i = _cv.Doc.Items.Count - 1; i >= 0; i--)
            {
                AddRow(_cv.Doc.Items[i], 0, now);
            }

            // New rows ride in.  The panel is a noisy thing to watch
            // during constant use, so this stays small and never repeats.
            foreach (KeyValuePair<VObject, Border> kv in _rows)
            {
                // When _known is empty (the first build, or a document that was empty last time)
                // nothing animates, so a full list never slides in all at once.
                if (_known.Count > 0 && !_known.Contains(kv.Key.Id))
                {
                    Anim.SlideIn(kv.Value, -14, 0);
                }
            }
            // The new set holds only ids that got a row. Children of a collapsed group are left
            // out, so expanding that group later makes its children slide in as new.
            _known = now;

            _scroll.ScrollToVerticalOffset(keep);
            // AddRow gives every row a transparent background, so the selection tint has to be
            // painted again.
            UpdateSelection();
        }

        /// <summary>
        /// Builds one row for o at the given nesting depth and records its id. If o is an expanded
        /// group, it then recurses so the group's children are listed directly below it.
        /// </summary>
        private void AddRow(VObject o, int depth, HashSet<int> ids)
        {
            ids.Add(o.Id);
            Palette p = Theme.Current;
            Border row = new Border { CornerRadius = new CornerRadius(5), Background = Brushes.Transparent,
                                      Padding = new Thickness(0, 1, 0, 1), AllowDrop = true, Tag = o };
            DockPanel dp = new DockPanel { Height = 26 };

            // The first child docked Right takes the outermost right slot, so the lock button sits
            // at the far right and the visibility button sits to its left.
            Button eye = RibbonGroup.IconButton(o.Locked ? "\uE72E" : "\uE785", o.Locked ? "Unlock" : "Lock",
                delegate { _cv.SetLocked(o, !o.Locked); });
            eye.Width = 24; eye.Height = 24; eye.Focusable = false;
            // Unlocked rows show a faint lock icon, so the locked ones stand out.
            eye.Opacity = o.Locked ? 1.0 : 0.35;
            DockPanel.SetDock(eye, Dock.Right);
            dp.Children.Add(eye);

            Button vis = RibbonGroup.IconButton(o.Hidden ? "\uED1A" : "\uE890", o.Hidden ? "Show" : "Hide",
                delegate { _cv.SetHidden(o, !o.Hidden); });
            vis.Width = 24; vis.Height = 24; vis.Focusable = false;
            vis.Opacity = o.Hidden ? 0.45 : 0.85;
            DockPanel.SetDock(vis, Dock.Right);
            dp.Children.Add(vis);

            // Each nesting level adds 14 to a base of 4, so depth 2 gives an indent of 32.
            Border indent = new Border { Width = 4 + depth * 14 };
            DockPanel.SetDock(indent, Dock.Left);
            dp.Children.Add(indent);

            VGroup g = o as VGroup;
            if (g != null)
            {
                bool collapsed = _collapsed.Contains(o.Id);
                string glyph = collapsed ? "\uE76C" : "\uE70D";   // chevron right / down
                string hint = collapsed ? "Expand" : "Collapse";
                // Toggling flips the group's id in _collapsed and rebuilds the whole list.
                Button tw = RibbonGroup.IconButton(glyph, hint, delegate
                {
                    if (_collapsed.Contains(o.Id)) _collapsed.Remove(o.Id); else _collapsed.Add(o.Id);
                    Rebuild();
                });
                tw.Width = 18; tw.Height = 22; tw.Focusable = false;
                ((TextBlock)tw.Content).FontSize = 9;
                DockPanel.SetDock(tw, Dock.Left);
                dp.Children.Add(tw);
            }
            else
            {
                // Non-groups get an empty spacer as wide as the toggle button, so all names start
                // at the same x.
                Border pad = new Border { Width = 18 };
                DockPanel.SetDock(pad, Dock.Left);
                dp.Children.Add(pad);
            }

            Border swatch = new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(3),
                                         Background = Theme.B(Color.FromArgb(24, 255, 255, 255)), Margin = new Thickness(0, 0, 8, 0) };
            ImageSource thumb = null;
            // If the thumbnail fails to render, the error is swallowed and the swatch stays a
            // plain tinted square.
            try { thumb = Render.Thumb(o, 20); } catch { }
            if (thumb != null) swatch.Child = new Image { Source = thumb, Width = 20, Height = 20 };
            DockPanel.SetDock(swatch, Dock.Left);
            dp.Children.Add(swatch);

            // The name is added last and not docked, so it fills whatever width the docked parts
            // leave.
            TextBlock name = Theme.Text(o.DisplayName, 12.5, Theme.B(o.Hidden ? p.SubText : p.Text));
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            if (string.IsNullOrEmpty(o.Name)) name.FontStyle = FontStyles.Italic;   // an unnamed rect is still readable as "unnamed"
            dp.Children.Add(name);

            row.Child = dp;
            // Hover tints only unselected rows. Leaving restores only those, so the selection
            // colour is never overwritten.
            row.MouseEnter += delegate { if (!_cv.Sel.Contains(o)) row.Background = Theme.B(Color.FromArgb(20, 255, 255, 255)); };
            row.MouseLeave += delegate { if (!_cv.Sel.Contains(o)) row.Background = Brushes.Transparent; };

            row.MouseLeftButtonDown += delegate (object s, MouseButtonEventArgs e)
            {
                // A double-click starts a rename and returns before the drag start is recorded, so
                // it cannot also start a drag.
                if (e.ClickCount == 2)
                {
                    BeginRename(o, name, dp);
                    e.Handled = true;
                    return;
                }
                _dragStart = e.GetPosition(this);
                _dragObj = o;
                // Shift or Ctrl toggles this object in or out of the selection.
                bool shift = (Keyboard.Modifiers & (ModifierKeys.Shift | ModifierKeys.Control)) != 0;
                if (shift)
                {
                    List<VObject> nsel = new List<VObject>(_cv.Sel);
                    if (nsel.Contains(o)) nsel.Remove(o); else nsel.Add(o);
                    _cv.Select(nsel);
                }
                else if (!_cv.Sel.Contains(o) || _cv.Sel.Count > 1)
                {
                    // A plain click on a row that is already the only selection leaves the
                    // selection alone.
                    _cv.SelectOne(o);
                }
                e.Handled = true;
            };
            row.MouseMove += delegate (object s, MouseEventArgs e)
            {
                // Only the row that received the press can start the drag.
                if (e.LeftButton != MouseButtonState.Pressed || _dragObj != o) return;
                // The pointer must move 5 units first, so a slightly shaky click does not become a
                // drag.
                if ((e.GetPosition(this) - _dragStart).Length < 5) return;
                VObject obj = _dragObj;
                // _dragObj is cleared before DoDragDrop, which blocks until the drop ends, so
                // later MouseMove events cannot start a second drag.
                _dragObj = null;
                // The payload is the object's id under a custom format name. Drop reads it back as
                // an int, and DragOver ignores other data.
                DragDrop.DoDragDrop(row, new DataObject("CwVecObject", obj.Id), DragDropEffects.Move);
                ClearDrop();
            };

            row.DragOver += delegate (object s, DragEventArgs e)
            {
                if (!e.Data.GetDataPresent("CwVecObject")) return;
                e.Effects = DragDropEffects.Move;
                // The pointer height is scaled to 0..1. Math.Max stops a division by zero on a row
                // with no height yet.
                double y = e.GetPosition(row).Y / Math.Max(1, row.ActualHeight);
                // The top 30% means above and the bottom 30% means below. The middle means onto,
                // but only for groups; other rows split it at 0.5. For example, y = 0.6 gives 2 on
                // a rectangle and 1 on a group.
                int zone = y < 0.3 ? 0 : (y > 0.7 ? 2 : (o is VGroup ? 1 : (y < 0.5 ? 0 : 2)));
                ShowDrop(row, zone);
                e.Handled = true;
            };
            row.DragLeave += delegate { ClearDrop(); };
            row.Drop += delegate (object s, DragEventArgs e)
            {
                ClearDrop();
                if (!e.Data.GetDataPresent("CwVecObject")) return;
                int draggedId = (int)e.Data.GetData("CwVecObject");
                double y = e.GetPosition(row).Y / Math.Max(1, row.ActualHeight);
                // This must match the DragOver formula, otherwise the drop would land in a
                // different zone from the one highlighted.
                int zone = y < 0.3 ? 0 : (y > 0.7 ? 2 : (o is VGroup ? 1 : (y < 0.5 ? 0 : 2)));
                _cv.MoveInStack(draggedId, o, zone);
                e.Handled = true;
            };

            row.MouseRightButtonUp += delegate (object s, MouseButtonEventArgs e)
            {
                // A right-click on an unselected row selects it first, so Front, Back, Duplicate
                // and Delete act on this object. If it is already part of a larger selection, they
                // act on the whole selection.
                if (!_cv.Sel.Contains(o)) _cv.SelectOne(o);
                Menus.Show(row,
                    Menus.Item("Rename", delegate { BeginRename(o, name, dp); }),
                    Menus.Item(o.Hidden ? "Show" : "Hide", delegate { _cv.SetHidden(o, !o.Hidden); }),
                    Menus.Item(o.Locked ? "Unlock" : "Lock", delegate { _cv.SetLocked(o, !o.Locked); }),
                    new Separator(),
                    Menus.Item("Bring to front", delegate { _cv.Arrange(ArrangeMode.Front); }),
                    Menus.Item("Send to back", delegate { _cv.Arrange(ArrangeMode.Back); }),
                    Menus.Item("Duplicate", delegate { _cv.Duplicate(); }),
                    Menus.Item("Delete", delegate { _cv.DeleteSelection(); }));
                e.Handled = true;
            };

            _rows[o] = row;
            _list.Children.Add(row);

            if (g != null && !_collapsed.Contains(o.Id))
            {
                // Children are also walked from last to first, so the frontmost child is listed
                // first within its group.
                for (int i = g.Children.Count - 1; i >= 0; i--) AddRow(g.Children[i], depth + 1, ids);
            }
        }

        // --- drag state ---
        private Point _dragStart;
        private VObject _dragObj;
        /// <summary>
        /// The row showing the drop indicator, or null when none is shown.
        /// </summary>
        private Border _dropRow;
        private int _dropZone;                   // 0 = above, 1 = onto (group), 2 = below

        private void ShowDrop(Border row, int zone)
        {
            // DragOver fires over and over, so nothing is restyled unless the row or zone changed.
            if (_dropRow == row && _dropZone == zone) return;
            ClearDrop();
            _dropRow = row; _dropZone = zone;
            Color a = Theme.Current.Accent;
            row.BorderBrush = Theme.B(a);
            // Zone 0 draws a top line, zone 2 draws a bottom line, and zone 1 outlines the whole
            // row.
            row.BorderThickness = zone == 0 ? new Thickness(0, 2, 0, 0) : (zone == 2 ? new Thickness(0, 0, 0, 2) : new Thickness(1));
        }
        private void ClearDrop()
        {
            // Only the thickness is reset. The brush stays but is invisible at zero width.
            if (_dropRow != null) { _dropRow.BorderThickness = new Thickness(0); _dropRow = null; }
        }

        /// <summary>
        /// Swaps the name label for a text box in the same DockPanel. Both commit and cancel end
        /// with the row being rebuilt, which brings the label back.
        /// </summary>
        private void BeginRename(VObject o, TextBlock name, DockPanel dp)
        {
            TextBox tb = Ui.Box();
            tb.Text = o.Name ?? "";
            tb.Padding = new Thickness(2, 1, 2, 1);
            int at = dp.Children.IndexOf(name);
            dp.Children.Remove(name);
            // The text box is added last, so it takes the fill slot the label had.
            dp.Children.Add(tb);
            // Return commits, and Escape marks the rename done before rebuilding. Either way, the
            // focus loss caused by the rebuild cannot commit a second time.
            bool done = false;
            Action commit = delegate
            {
                if (done) return;
                done = true;
                // Take the field away again either way.
                string t = tb.Text.Trim();
                // A trimmed result equal to the current name (null counting as empty) just
                // rebuilds. Anything else, including an empty string, goes to the canvas's Rename.
                if (t != (o.Name ?? "")) _cv.Rename(o, t);
                else Rebuild();
            };
            tb.KeyDown += delegate (object s, KeyEventArgs e)
            {
                if (e.Key == Key.Return) { commit(); e.Handled = true; }
                else if (e.Key == Key.Escape) { done = true; Rebuild(); e.Handled = true; }
            };
            // Clicking or tabbing away from the box commits the text.
            tb.LostKeyboardFocus += delegate { commit(); };
            tb.Focus();
            tb.SelectAll();
        }

        /// <summary>
        /// Tints rows for objects in _cv.Sel and clears the rest. It keeps the first selected row
        /// it finds while enumerating _rows for scrolling.
        /// </summary>
        public void UpdateSelection()
        {
            Color a = Theme.Current.Accent;
            Border first = null;
            foreach (KeyValuePair<VObject, Border> kv in _rows)
            {
                bool on = _cv.Sel.Contains(kv.Key);
                kv.Value.Background = on ? Theme.B(Color.FromArgb(56, a.R, a.G, a.B)) : Brushes.Transparent;
                if (on && first == null) first = kv.Value;
            }

            // Bring a selected row into view.  Without this the list is the
            // only part of the UI where a click could visibly do nothing --
            // you could select something that you then couldn't see.
            if (first != null && _scroll.ViewportHeight > 0 && first.IsVisible)
            {
                // The row's top within _list is its offset in scroll-content coordinates. With top
                // 400, height 28, offset 100 and viewport 300, the bottom is at 428, past 400, so
                // the list scrolls to 128.
                double top = first.TransformToAncestor(_list).Transform(new Point(0, 0)).Y;
                if (top < _scroll.VerticalOffset) _scroll.ScrollToVerticalOffset(top);
                else if (top + first.ActualHeight > _scroll.VerticalOffset + _scroll.ViewportHeight)
                    _scroll.ScrollToVerticalOffset(top + first.ActualHeight - _scroll.ViewportHeight);
            }
        }
    }

    /// <summary>
    /// Dratazo palette + custom swatches.  Left-click applies to the selection
    /// (fill by default, Shift = stroke); right-click a custom one to remove it.
    /// </summary>
    public class SwatchesPanel : StackPanel
    {
        /// <summary>
        /// The canvas whose selection, defaults and editing methods the swatches act on.
        /// </summary>
        private readonly VectorCanvas _cv;
        /// <summary>
        /// Holds the chips for the user colours, refilled by RebuildUser.
        /// </summary>
        private readonly WrapPanel _user = new WrapPanel();
        /// <summary>
        /// In-memory copy of the saved colours, in order, one hex value per file line.
        /// </summary>
        private readonly List<Color> _userColors = new List<Color>();

        /// <summary>
        /// Fixed hex colours for the built-in solid swatches, shown in this order.
        /// </summary>
        private static readonly string[] Brand = new string[]
        {
            "#17150F", "#3A362C", "#6D675A", "#B3AB95", "#E1DCCD", "#F5F4EF", "#FFFFFF",
            "#C25E3A", "#E0825A", "#D4A24C", "#E3C567", "#9AA65A", "#3D7A55", "#4FB39A",
            "#6FA8C9", "#2F5F8F", "#8C7AE6", "#C77D9B", "#1F4E5A", "#0E2830", "#F6B860"
        };

        /// <summary>
        /// Adds the hint, the built-in solids, the gradients, and a header with the add button,
        /// then loads the user swatches into _user.
        /// </summary>
        public SwatchesPanel(VectorCanvas cv)
        {
            _cv = cv;

            TextBlock hint = Ui.Label("Dratazo palette  ·  click = fill, Shift+click = stroke");
            hint.Margin = new Thickness(0, 0, 0, 6);
            hint.TextWrapping = TextWrapping.Wrap;
            Children.Add(hint);
            WrapPanel wrap = new WrapPanel();
            foreach (string h in Brand) wrap.Children.Add(MakeSwatch(Paint.Solid(Theme.C(h)), false));
            Children.Add(wrap);

            TextBlock gh = Ui.Label("Gradients");
            gh.Margin = new Thickness(0, 8, 0, 6);
            Children.Add(gh);
            WrapPanel grads = new WrapPanel();
            grads.Children.Add(MakeSwatch(Paint.Linear(90, Theme.C("#FFD27A"), Theme.C("#F08A4B")), false));   // warm halo
            grads.Children.Add(MakeSwatch(Paint.Linear(90, Theme.C("#6FD6BE"), Theme.C("#1F5A50")), false));   // teal
            grads.Children.Add(MakeSwatch(Paint.Linear(90, Theme.C("#6FA8C9"), Theme.C("#2F3F8F")), false));   // blue
            grads.Children.Add(MakeSwatch(Paint.Linear(45, Theme.C("#C77D9B"), Theme.C("#8C7AE6")), false));   // magenta-violet
            grads.Children.Add(MakeSwatch(Paint.Linear(90, Theme.C("#F5F4EF"), Theme.C("#B3AB95")), false));   // light
            grads.Children.Add(MakeSwatch(Paint.Radial(Theme.C("#2B6B78"), Theme.C("#0E2830")), false));        // vignette
            // Three colours become stops at 0, 0.5 and 1. The last stop has alpha 0, so this
            // gradient fades out at its edge.
            grads.Children.Add(MakeSwatch(Paint.Radial(Theme.C("#FFF3C4"), Theme.C("#F6B860"),
                                                        Color.FromArgb(0, 246, 184, 96)), false));          // sun
            Children.Add(grads);

            DockPanel pad = new DockPanel { Margin = new Thickness(0, 8, 0, 6) };
            Button save = Ui.Small("\uE710", "Add current",
                "Save the selected object's fill colour as a swatch",
                delegate { AddCurrent(); });
            DockPanel.SetDock(save, Dock.Right);
            pad.Children.Add(save);
            pad.Children.Add(Ui.Label("Your swatches"));
            Children.Add(pad);
            Children.Add(_user);
            LoadUser();
        }

        /// <summary>
        /// Rebuilt on each access from the Vector data directory.
        /// </summary>
        private string FilePath { get { return System.IO.Path.Combine(Theme.DataDir("Vector"), "swatches.txt"); } }

        /// <summary>
        /// Lines that ParseColor rejects are skipped. Any I/O error is swallowed, keeping whatever
        /// colours were read before it.
        /// </summary>
        private void LoadUser()
        {
            _userColors.Clear();
            try
            {
                if (System.IO.File.Exists(FilePath))
                    foreach (string l in System.IO.File.ReadAllLines(FilePath))
                    {
                        Color? c = SvgImport.ParseColor(l.Trim());
                        if (c != null) _userColors.Add(c.Value);
                    }
            }
            catch { }
            // Runs even after a failure, so the panel always shows the list's current state.
            RebuildUser();
        }
        /// <summary>
        /// Rewrites the whole file from _userColors. Errors are ignored, so the file can fall
        /// behind the in-memory list.
        /// </summary>
        private void SaveUser()
        {
            try
            {
                List<string> lines = new List<string>();
                foreach (Color c in _userColors) lines.Add(NativeFile.Hex(c));
                System.IO.File.WriteAllLines(FilePath, lines.ToArray());
            }
            catch { }
        }
        private void RebuildUser()
        {
            _user.Children.Clear();
            if (_userColors.Count == 0)
            {
                TextBlock e = Ui.Label("Nothing saved yet.");
                e.FontStyle = FontStyles.Italic;
                _user.Children.Add(e);
            }
            // The placeholder shows only when the list is empty, and then the loop adds nothing.
            foreach (Color c in _userColors) _user.Children.Add(MakeSwatch(Paint.Solid(c), true));
        }

        /// <summary>
        /// Takes the fill colour of the first entry that VectorCanvas.Leaves returns for the first
        /// selected object, or black if it returns none. With nothing selected, it uses the default
        /// fill.
        /// </summary>
        public void AddCurrent()
        {
            Color c;
            if (_cv.Sel.Count > 0)
            {
                List<VObject> leaves = VectorCanvas.Leaves(_cv.Sel[0]);
                c = leaves.Count > 0 ? leaves[0].Fill.MainColor : Colors.Black;
            }
            else c = _cv.DefFill.MainColor;
            // A fully transparent colour is not saved. That includes the MainColor of a None
            // paint.
            if (c.A == 0) return;
            // A colour equal in every ARGB channel to a saved one is not added twice.
            foreach (Color ex in _userColors) if (ex == c) return;
            _userColors.Add(c);
            SaveUser();
            RebuildUser();
            // The eye lands on what you just added, not on where you clicked.
            if (_user.Children.Count > 0)
                Anim.PopIn(_user.Children[_user.Children.Count - 1], 200);
        }

        /// <summary>
        /// A solid paint gets its hex value as a tooltip, and anything else is labelled "Gradient".
        /// User swatches also get a right-click remove menu.
        /// </summary>
        private Button MakeSwatch(Paint p, bool user)
        {
            Paint paint = p;
            string tip = (paint.Kind == PaintKind.Solid ? ColorUtil.Hex6(paint.Color) : "Gradient") +
                         (user ? "  (right-click to remove)" : "");
            Button b = Ui.Chip(paint, 24, tip, null);
            b.Margin = new Thickness(0, 0, 4, 4);
            b.Click += delegate {
                bool stroke = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
                Apply(paint, stroke);
            };
            if (user)
                b.MouseRightButtonUp += delegate (object s, MouseButtonEventArgs e) {
                    // List.Remove drops the first entry equal to this colour, then the file and
                    // the chips are rewritten.
                    Color c = paint.Color;
                    Menus.Show(b, Menus.Item("\uE74D", "Remove swatch", delegate { _userColors.Remove(c); SaveUser(); RebuildUser(); }));
                    e.Handled = true;
                };
            Anim.HoverLift(b);
            return b;
        }

        /// <summary>
        /// With nothing selected, the swatch changes the canvas defaults in place and the canvas is
        /// notified.
        /// </summary>
        private void Apply(Paint p, bool stroke)
        {
            if (_cv.Sel.Count == 0)
            {
                // A stroke takes only MainColor, so shift-clicking a gradient strokes with its
                // first stop. A zero or negative width becomes 2 so the new stroke shows.
                if (stroke) { _cv.DefStroke.On = true; _cv.DefStroke.Color = p.MainColor; if (_cv.DefStroke.Width <= 0) _cv.DefStroke.Width = 2; }
                else _cv.DefFill = p.Clone();
                _cv.NotifyDefaultsChanged();
                return;
            }
            if (stroke)
            {
                // The delegate given to EditLeaves turns the stroke on with the swatch colour,
                // using the same width rule as the defaults.
                _cv.EditLeaves(delegate(VObject o) { o.Stroke.On = true; o.Stroke.Color = p.MainColor; if (o.Stroke.Width <= 0) o.Stroke.Width = 2; });
                return;
            }
            // Images keep their own fill; only the other leaves take it.
            _cv.EditLeaves(delegate(VObject o) { if (!(o is VImage)) o.Fill = p.Clone(); });
        }
    }

    /// <summary>Gradient colour stop.  <see cref="Offset"/> is 0..1.</summary>
    public class GradStop
    {
        /// <summary>
        /// Position along the gradient, from 0 at the start to 1 at the end.
        /// </summary>
        public double Offset;
        public Color Color;
        public GradStop(double offset, Color color) { Offset = offset; Color = color; }
        public GradStop Clone() { return new GradStop(Offset, Color); }
    }

    /// <summary>
    /// What fills a shape.  <see cref="Kind"/> selects between no fill, flat colour
    /// and a linear / radial gradient.
    /// </summary>
    public class Paint
    {
        public PaintKind Kind;
        public Color Color = Colors.Black;          // solid fill, or the start stop

        public List<GradStop> Stops = new List<GradStop>();   // >= 2 for a gradient
        public double Angle = 90;                   // linear, degrees
        public double Cx = 0.5, Cy = 0.5, R = 0.5;  // radial, as a fraction of the bounding box

        public static Paint None() { return new Paint(); }
        public static Paint Solid(Color c) { return new Paint { Kind = PaintKind.Solid, Color = c }; }

        /// <summary>
        /// Spaces the stops evenly, so three colours give offsets 0, 0.5 and 1. A single colour
        /// gets offset 0, which avoids dividing by zero. Color takes the first colour, or black if
        /// none is given.
        /// </summary>
        public static Paint Linear(double angle, params Color[] colors)
        {
            Paint p = new Paint { Kind = PaintKind.Linear, Angle = angle };
            for (int i = 0; i < colors.Length; i++)
                p.Stops.Add(new GradStop(colors.Length == 1 ? 0 : i / (double)(colors.Length - 1), colors[i]));
            p.Color = colors.Length > 0 ? colors[0] : Colors.Black;
            return p;
        }

        /// <summary>
        /// Reuses Linear's stop spacing and then switches the kind. Cx, Cy and R keep their 0.5
        /// defaults.
        /// </summary>
        public static Paint Radial(params Color[] colors) { Paint p = Linear(0, colors); p.Kind = PaintKind.Radial; return p; }

        public bool IsNone { get { return Kind == PaintKind.None; } }
        public bool IsGradient { get { return Kind == PaintKind.Linear || Kind == PaintKind.Radial; } }

        /// <summary>The colour to show in swatches and the Properties hex box.</summary>
        public Color MainColor
        {
            // Returns Transparent for a None paint or for a gradient without stops.
            get
            {
                if (Kind == PaintKind.Solid) return Color;
                if (IsGradient && Stops.Count > 0) return Stops[0].Color;
                return Colors.Transparent;
            }
        }

        /// <summary>
        /// Copies every field and clones each stop, so editing the copy's stops leaves this paint
        /// alone.
        /// </summary>
        public Paint Clone()
        {
            Paint p = new Paint
            {
                Kind = Kind, Color = Color, Angle = Angle, Cx = Cx, Cy = Cy, R = R
            };
            foreach (GradStop s in Stops) p.Stops.Add(s.Clone());
            return p;
        }

        /// <summary>A usable gradient always has two stops; pad a one-stop or empty one.</summary>
        public void EnsureStops()
        {
            // An empty list gets one stop at 0 from Color, or white for a None paint. The next
            // check then gives it a second stop, so an empty list ends with two.
            if (Stops.Count == 0) Stops.Add(new GradStop(0, Kind == PaintKind.None ? Colors.White : Color));
            if (Stops.Count == 1)
            {
                Color a = Stops[0].Color;
                // The second stop sits at offset 1, using the first stop's colour passed through
                // ColorUtil.Darken with 0.45.
                Stops.Add(new GradStop(1, ColorUtil.Darken(a, 0.45)));
            }
            // Kept sorted by offset.
            Stops.Sort(delegate(GradStop x, GradStop y) { return x.Offset.CompareTo(y.Offset); });
        }
    }

    /// <summary>
    /// Stroke rendering: colour, width, an optional dash pattern and the
    /// <see cref="Cap"/>/<see cref="Join"/> style.
    /// </summary>
    public class StrokeStyle
    {
        /// <summary>
        /// On alone does not make the stroke draw. Visible also needs a positive width and a
        /// non-zero alpha.
        /// </summary>
        public bool On;
        public Color Color = Colors.Black;
        public double Width = 1.0;
        public double[] Dash;                 // WPF DashArray (dash,gap... in stroke widths), null = solid
        public PenLineCap Cap;
        public PenLineJoin Join;

        public static StrokeStyle Off() { return new StrokeStyle(); }
        public static StrokeStyle Solid(Color c, double w) { return new StrokeStyle { On = true, Color = c, Width = w }; }

        public StrokeStyle Clone()
        {
            StrokeStyle s = new StrokeStyle
            {
                On = On, Color = Color, Width = Width, Cap = Cap, Join = Join
            };
            // The dash array is copied, so the clone's pattern can change without touching this
            // one.
            if (Dash != null) s.Dash = (double[])Dash.Clone();
            return s;
        }

        /// <summary>
        /// False if the stroke is off, the width is zero or less, or the colour is fully
        /// transparent.
        /// </summary>
        public bool Visible { get { return On && Width > 0 && Color.A > 0; } }
    }
}
