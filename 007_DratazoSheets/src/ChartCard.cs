/*
 * A movable, resizable chart card that sits on the sheet canvas. It stacks a white bordered frame,
 * a clipped Canvas that ChartRender draws into, a transparent Thumb covering the whole card for
 * moving and the context menu, and a corner Thumb and delete button shown only while the card is
 * selected. Drags change Model live in document units and call Place and Redraw, then Commit puts
 * the starting geometry back and passes the final geometry to _view.ChartEdited as an action.
 * Title, type and range edits also go through ChartEdited.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Dratazo.Common;

namespace Dratazo.Sheets
{
    /// <summary>An embedded chart on the sheet: a card with a drawn plot. A selected card shows a
    /// grip that resizes the chart and a button that deletes it.</summary>
    public class ChartCard : Grid
    {
        /// <summary>
        /// The chart's stored state in document units; every drag and menu edit reads or changes
        /// this object.
        /// </summary>
        public readonly ChartModel Model;
        private readonly SheetView _view;
        private readonly Canvas _plot = new Canvas();
        private readonly Border _frame = new Border();
        private readonly Thumb _move = new Thumb();
        private readonly Thumb _grip = new Thumb();
        private readonly Button _del;
        private bool _selected;
        /// <summary>
        /// _before is a clone taken when a drag starts and _changed records whether any DragDelta
        /// followed; Commit needs both.
        /// </summary>
        private bool _changed;
        private ChartModel _before;

        /// <summary>
        /// Builds a Thumb template that is only a Border filled with bg; a Transparent fill still
        /// takes mouse input, so the invisible move thumb catches clicks across the card.
        /// </summary>
        private static ControlTemplate SimpleTemplate(Brush bg)
        {
            var t = new ControlTemplate(typeof(Thumb));
            var f = new FrameworkElementFactory(typeof(Border));
            f.SetValue(Border.BackgroundProperty, bg);
            t.VisualTree = f;
            return t;
        }

        public ChartCard(SheetView view, ChartModel m)
        {
            _view = view;
            Model = m;
            Palette p = Theme.Current;
            Focusable = true;
            FocusVisualStyle = null;

            _frame.Background = Brushes.White;
            _frame.BorderBrush = Theme.B(p.Border);
            _frame.BorderThickness = new Thickness(1);
            // Children are added bottom to top, so the move thumb covers the frame and plot, and
            // the grip and delete button, added later, sit above the move thumb.
            Children.Add(_frame);

            // Drawn shapes never take mouse input, and clipping keeps them inside the card.
            _plot.IsHitTestVisible = false;
            _plot.ClipToBounds = true;
            Children.Add(_plot);

            // move thumb covers the whole card
            _move.Template = SimpleTemplate(Brushes.Transparent);
            _move.Cursor = Cursors.SizeAll;
            _move.DragStarted += (s, e) =>
            {
                _view.SelectChart(this);
                Focus();
                _before = Model.Clone();
                _changed = false;
            };
            _move.DragDelta += (s, e) =>
            {
                double zm = _view.Zoom;
                // Screen pixels are divided by zoom to get document units: at zoom 2 a 30 pixel
                // drag moves the chart 15 units; Max keeps it from going left of or above zero.
                Model.Left = System.Math.Max(0, Model.Left + (e.HorizontalChange / zm));
                Model.Top = System.Math.Max(0, Model.Top + (e.VerticalChange / zm));
                _changed = true;
                Place();
            };
            _move.DragCompleted += (s, e) => Commit();
            _move.MouseDoubleClick += (s, e) => EditTitle();
            Children.Add(_move);

            _grip.Template = SimpleTemplate(Theme.B(p.Accent));
            _grip.Width = 10;
            _grip.Height = 10;
            _grip.HorizontalAlignment = HorizontalAlignment.Right;
            _grip.VerticalAlignment = VerticalAlignment.Bottom;
            _grip.Cursor = Cursors.SizeNWSE;
            _grip.Visibility = Visibility.Collapsed;
            _grip.DragStarted += (s, e) =>
            {
                _before = Model.Clone();
                _changed = false;
            };
            _grip.DragDelta += (s, e) =>
            {
                double zm = _view.Zoom;
                // Resizing has a floor of 180 by 130 document units; Redraw follows because the
                // plot depends on the size, while a move only needs Place.
                Model.Width = System.Math.Max(180, Model.Width + (e.HorizontalChange / zm));
                Model.Height = System.Math.Max(130, Model.Height + (e.VerticalChange / zm));
                _changed = true;
                Place();
                Redraw();
            };
            _grip.DragCompleted += (s, e) => Commit();
            Children.Add(_grip);

            _del = RibbonGroup.IconButton("\uE711", "Delete chart", (s, e) => _view.DeleteChart(this));
            _del.Focusable = false;
            _del.HorizontalAlignment = HorizontalAlignment.Right;
            _del.VerticalAlignment = VerticalAlignment.Top;
            _del.Margin = new Thickness(0, 3, 3, 0);
            _del.Background = Theme.B(p.Window);
            _del.Visibility = Visibility.Collapsed;
            Children.Add(_del);

            var menu = new ContextMenu();
            menu.Items.Add(Menus.Item("\uE9D2", "Column chart", () => SetType("Column")));
            menu.Items.Add(Menus.Item("\uE738", "Line chart", () => SetType("Line")));
            menu.Items.Add(Menus.Item("\uEB05", "Pie chart", () => SetType("Pie")));
            menu.Items.Add(new Separator());
            menu.Items.Add(Menus.Item("\uE70F", "Edit title...", () => EditTitle()));
            menu.Items.Add(Menus.Item("\uE80A", "Change data range...", () => EditRange()));
            menu.Items.Add(new Separator());
            menu.Items.Add(Menus.Item("\uE74D", "Delete chart", () => _view.DeleteChart(this)));
            _move.ContextMenu = menu;
            // Selects the card before the context menu opens, so the menu acts on a selected
            // chart.
            _move.PreviewMouseRightButtonDown += (s, e) => _view.SelectChart(this);
        }

        private void Commit()
        {
            // A click with no movement, or a second completion after _before was cleared, records
            // nothing.
            if (!_changed || _before == null)
                return;
            ChartModel after = Model.Clone();
            ChartModel before = _before;
            // restore the starting values; ChartEdited applies the new ones
            Model.Left = before.Left;
            Model.Top = before.Top;
            Model.Width = before.Width;
            Model.Height = before.Height;
            _view.ChartEdited(Model, () =>
            {
                Model.Left = after.Left;
                Model.Top = after.Top;
                Model.Width = after.Width;
                Model.Height = after.Height;
            });
            _before = null;
        }

        private void SetType(string t)
        {
            // Changes the type through ChartEdited, then asks the view to animate the redrawn
            // chart.
            _view.ChartEdited(Model, () => Model.Type = t);
            _view.AnimateChart(Model);
        }

        private void EditTitle()
        {
            string s = Dialogs.Prompt(Window.GetWindow(this), "Chart title", "Title (leave empty for automatic):", Model.Title);
            // A null answer is treated as cancel; an empty string is stored, which the prompt
            // offers for an automatic title.
            if (s != null)
                _view.ChartEdited(Model, () => Model.Title = s);
        }

        private void EditRange()
        {
            string s = Dialogs.Prompt(Window.GetWindow(this), "Chart data", "Data range (e.g. A1:C7):", Model.Range);
            if (s == null)
                return;
            CellRange rg;
            if (!Addr.TryParseRange(s.Trim(), out rg))
            {
                Dialogs.Info(Window.GetWindow(this), "Chart data", "That is not a valid range.");
                return;
            }
            // Stores the parsed range's ToString rather than the typed text, so surrounding spaces
            // and the user's spelling do not reach the model.
            _view.ChartEdited(Model, () => Model.Range = rg.ToString());
        }

        public bool Selected
        {
            get
            {
                return _selected;
            }
            set
            {
                _selected = value;
                Palette p = Theme.Current;
                // Selection thickens the border to 2 in the accent colour and shows the grip and
                // delete button.
                _frame.BorderBrush = Theme.B(value ? p.Accent : p.Border);
                _frame.BorderThickness = new Thickness(value ? 2 : 1);
                _del.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                _grip.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Delete or Backspace removes the chart; Escape drops the selection and returns focus
            // to the grid.
            if (e.Key == Key.Delete || e.Key == Key.Back)
            {
                _view.DeleteChart(this);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                Selected = false;
                _view.FocusGrid();
                e.Handled = true;
            }
        }

        /// <summary>Positions and sizes the card (document coordinates x current zoom, rounded).</summary>
        public void Place()
        {
            Sheet s = _view.Wb.Current;
            SheetGrid g = _view.Surface;
            double z = g.Zoom;
            // Position is relative to the top-left visible cell, scaled by zoom: Left 300 with
            // that column starting at 200 and zoom 1.5 gives 150.
            Canvas.SetLeft(this, Math.Round((Model.Left - s.ColLeft(g.LeftCol)) * z));
            Canvas.SetTop(this, Math.Round((Model.Top - s.RowTop(g.TopRow)) * z));
            double w = Math.Round(Model.Width * z), h = Math.Round(Model.Height * z);
            // Width and Height start as NaN when never set; after that they are reassigned only
            // when the rounded size differs by more than half a pixel.
            if (double.IsNaN(Width) || double.IsNaN(Height) || Math.Abs(Width - w) > 0.5 || Math.Abs(Height - h) > 0.5)
            {
                Width = w;
                Height = h;
            }
        }

        public void Redraw()
        {
            Redraw(false);
        }

        public void Redraw(bool animate)
        {
            CellRange rg;
            // An unparsable range draws with an empty ChartData instead of failing; width and
            // height are rounded the same way as in Place so the plot matches the card.
            ChartData data = Addr.TryParseRange(Model.Range, out rg) ? ChartData.From(_view.Wb, _view.Wb.Current, rg) : new ChartData();
            double zm = _view.Zoom;
            ChartRender.Draw(_plot, Model, data, Math.Round(Model.Width * zm), Math.Round(Model.Height * zm), zm, animate);
        }
    }
}
