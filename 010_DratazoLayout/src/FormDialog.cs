/*
 * Builds a modal WPF window with a themed heading, a Body panel for callers to fill, and a
 * right-aligned OK/Cancel row. Callers construct it, append content through Row and Section in
 * display order, and may register a validator before showing it. Box, Combo and Field only build
 * controls, which callers then pass to Row.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Collections.Generic;
using Dratazo.Common;
namespace Dratazo.Layout
{
    // Shared modal dialog chrome: themed, heading, OK/Cancel,
    // plus helpers for label/control form rows.
    public class FormDialog : Window
    {
        /// <summary>
        /// Set to true by the OK handler once validation passes; Cancel leaves it false.
        /// </summary>
        public bool Ok;
        private Func<bool> _validate;

        public readonly StackPanel Body = new StackPanel();

        public FormDialog(Window owner, string title, double width)
        {
            var p = Theme.Current;
            this.Title = title;
            this.Width = width;
            // Width stays fixed while height grows with each row added to Body.
            SizeToContent = System.Windows.SizeToContent.Height;
            ResizeMode = System.Windows.ResizeMode.NoResize;
            WindowStartupLocation = owner != null ? System.Windows.WindowStartupLocation.CenterOwner
                                                  : System.Windows.WindowStartupLocation.CenterScreen;
            Owner = owner;
            ShowInTaskbar = false;
            Background = Theme.B(p.Panel);
            Foreground = Theme.B(p.Text);
            FontFamily = Theme.UiFont;

            var root = new StackPanel { Margin = new Thickness(22, 18, 22, 18) };
            var head = Theme.Heading(title, 22);
            head.Margin = new Thickness(0, 0, 0, 12);
            root.Children.Add(head);
            root.Children.Add(Body);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
            var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 84, Margin = new Thickness(0, 0, 8, 0) };
            // FindResource throws if no resource with this key exists in the application's
            // resources.
            ok.Style = (Style)System.Windows.Application.Current.FindResource("AccentButton");
            // Setting DialogResult closes a dialog opened with ShowDialog; a validator returning
            // false keeps it open with Ok unchanged.
            ok.Click += (_, __) => { if (_validate == null || _validate()) { Ok = true; DialogResult = true; } };
            var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 84,
                BorderBrush = Theme.B(p.Border), Padding = new Thickness(10, 5, 10, 5) };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            root.Children.Add(buttons);

            Content = root;
            Loaded += (_, __) => Anim.PopIn(root, 200, 0);
        }

        // Optional validator run before OK closes; return true to allow closing.
        public void Validate(Func<bool> v) { _validate = v; }

        public static TextBox Box(string text)
        {
            var p = Theme.Current;
            return new TextBox { Text = text, Background = Theme.B(p.Window), Foreground = Theme.B(p.Text),
                BorderBrush = Theme.B(p.Border), Padding = new Thickness(5, 3, 5, 3), CaretBrush = Theme.B(p.Text) };
        }

        public static ComboBox Combo(IEnumerable<string> items, string sel)
        {
            var c = new ComboBox { Padding = new Thickness(5, 3, 5, 3) };
            foreach (var it in items) c.Items.Add(it);
            // If sel is not among the items, the combo box starts with no selection.
            c.SelectedItem = sel;
            return c;
        }

        /// <summary>
        /// Returns the labelled panel without adding it to Body. Its right and bottom margins space
        /// out neighbouring cells inside a Row grid.
        /// </summary>
        public FrameworkElement Field(string label, FrameworkElement control)
        {
            var s = new StackPanel { Margin = new Thickness(0, 0, 10, 10) };
            s.Children.Add(Theme.Text(label, 11.5, Theme.B(Theme.Current.SubText)));
            control.Margin = new Thickness(0, 4, 0, 0);
            s.Children.Add(control);
            return s;
        }

        /// <summary>
        /// Items fill the grid left to right, wrapping after cols cells. For example, two columns
        /// and three items give two rows, the second holding one cell.
        /// </summary>
        public UniformGrid Row(int cols, params FrameworkElement[] items)
        {
            var g = new UniformGrid { Columns = cols };
            foreach (var it in items) g.Children.Add(it);
            Body.Children.Add(g);
            return g;
        }

        public TextBlock Section(string text)
        {
            var t = UI.Label(text);
            t.Margin = new Thickness(0, 6, 0, 8);
            Body.Children.Add(t);
            return t;
        }
    }
}
