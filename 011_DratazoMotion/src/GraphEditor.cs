/*
 * Builds the graph panel: a header row holding the Value/Speed toggles, the ease buttons, a fit
 * icon and a title, with a GraphCanvas filling the space below. The toggles set the public
 * SpeedMode flag and then refit the canvas. The panel subscribes to the editor's Changed event, so
 * every change refreshes the title and repaints the canvas, and structure or selection changes
 * also refit it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Dratazo.Common;

namespace Dratazo.Motion
{
    /// <summary>The graph editor: one animated property plotted as a curve.  Value mode plots the
    /// value itself; Speed mode plots how fast the value changes.</summary>
    public class GraphEditor : DockPanel
    {
        private readonly Editor _ed;
        private readonly GraphCanvas _canvas;
        private readonly TextBlock _title;
        private readonly ToggleButton _value, _speed;
        /// <summary>
        /// Starts false to match the Value toggle, which is created checked; only the two toggle
        /// handlers below assign it.
        /// </summary>
        public bool SpeedMode;

        public GraphEditor(Editor ed)
        {
            _ed = ed;
            Palette pal = Theme.Current;
            Background = Theme.B(pal.Panel);

            // LastChildFill lets the title area, added last, take whatever width remains after the
            // right-docked switcher.
            DockPanel head = new DockPanel { Height = 34, Margin = new Thickness(12, 0, 6, 0), LastChildFill = true };
            StackPanel switcher = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            _value = new ToggleButton { Content = "Value", Padding = new Thickness(9, 3, 9, 3), IsChecked = true, Focusable = false,
                ToolTip = "Value graph: the property's value over time" };
            _speed = new ToggleButton { Content = "Speed", Padding = new Thickness(9, 3, 9, 3), Focusable = false,
                ToolTip = "Speed graph: how fast the value changes" };
            // A ToggleButton flips its own IsChecked on click, so both states are set explicitly;
            // otherwise clicking the already-active Value button would leave it unchecked. These
            // handlers use _canvas, which is assigned further down, but they only run on a click
            // after the constructor has finished.
            _value.Click += delegate { SpeedMode = false; _value.IsChecked = true; _speed.IsChecked = false; _canvas.Fit(); };
            _speed.Click += delegate { SpeedMode = true; _value.IsChecked = false; _speed.IsChecked = true; _canvas.Fit(); };
            switcher.Children.Add(_value);
            switcher.Children.Add(_speed);
            switcher.Children.Add(new Border { Width = 1, Height = 18, Background = G.Line, Margin = new Thickness(8, 0, 8, 0) });
            switcher.Children.Add(EaseButton("╱", "Linear", "linear"));
            switcher.Children.Add(EaseButton("◞", "Ease in (slow arrival)", "easein"));
            switcher.Children.Add(EaseButton("◟", "Ease out (slow departure)", "easeout"));
            switcher.Children.Add(EaseButton("∿", "Ease in-out (F9)", "easeinout"));
            switcher.Children.Add(EaseButton("┐", "Hold", "hold"));
            switcher.Children.Add(G.Icon("\uE9A6", "Fit the curve", 11, delegate { _canvas.Fit(); }));
            // The switcher must be docked and added before titleWrap, because the DockPanel only
            // stretches its last child.
            DockPanel.SetDock(switcher, Dock.Right);
            head.Children.Add(switcher);
            StackPanel titleWrap = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            _title = Theme.Heading("Graph", 15);
            _title.TextTrimming = TextTrimming.CharacterEllipsis;
            titleWrap.Children.Add(_title);
            head.Children.Add(titleWrap);
            Border hb = new Border { Child = head, BorderBrush = G.Line, BorderThickness = new Thickness(0, 0, 0, 1) };
            DockPanel.SetDock(hb, Dock.Top);
            Children.Add(hb);

            // Added last, so the outer DockPanel's default LastChildFill gives the canvas all the
            // space below the header.
            _canvas = new GraphCanvas(this, ed);
            Children.Add(_canvas);

            // Only Structure and Selection changes refit the view; any other change keeps the
            // current zoom and just refreshes the title and redraws.
            ed.Changed += delegate(Change c)
            {
                if (c == Change.Structure || c == Change.Selection) _canvas.AutoFit();
                UpdateTitle();
                _canvas.InvalidateVisual();
            };
        }

        /// <summary>
        /// The type string goes unchanged to _ed.ApplyEase, and the button is not focusable, so
        /// clicking it does not take keyboard focus.
        /// </summary>
        private Button EaseButton(string sym, string tip, string type)
        {
            Button b = new Button
            {
                Width = 26, Height = 24, Padding = new Thickness(0),
                ToolTip = tip, Focusable = false
            };
            b.Content = G.Sym(sym, 12);
            b.Click += delegate { _ed.ApplyEase(type); };
            return b;
        }

        /// <summary>
        /// Shows the plain "Graph" title whenever either the graph layer or the graph property is
        /// null. For a key starting with "fx." the tooltip adds the property's group: with layer
        /// "L", group "G" and name "N", the title is "L › N" and the tooltip is "L  ›  G › N".
        /// </summary>
        private void UpdateTitle()
        {
            Layer l = _ed.GraphLayer;
            Prop p = _ed.GraphProp;
            _title.Text = l == null || p == null ? "Graph" : l.Name + " › " + p.Name;
            _title.ToolTip = l == null || p == null ? "Click a property name in the timeline"
                : l.Name + "  ›  " + (p.Key.StartsWith("fx.") ? p.Group + " › " : "") + p.Name;
        }
    }
}
