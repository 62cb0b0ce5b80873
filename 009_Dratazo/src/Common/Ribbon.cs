/*
 * Builds a vertical ribbon: a left rail of tab buttons beside one scrollable panel that shows the
 * selected tab's groups. Ribbon owns the tabs, each RibbonTab holds a stack of RibbonGroups, and
 * each group adds buttons to itself and records the labelled ones in the owning Ribbon's Commands
 * for the palette. Rail clicks go through Show or SetOpen, and both end in Highlight, so the rail
 * colours follow the current tab and whether the panel is open. Theme.Current must be set before
 * any of these are built.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Dratazo.Common
{
    /// <summary>One command as the Ctrl+/ palette lists and runs it.</summary>
    public class CommandInfo
    {
        public string Glyph;
        public string Label;
        public string Section;
        public Action Action;
        public ButtonBase Button;
        public RibbonTab Tab;

        /// <summary>
        /// Action takes precedence; otherwise the recorded button is driven as if clicked. Raising
        /// ClickEvent alone does not flip a ToggleButton, so its check state is flipped first (null
        /// or false becomes true, true becomes false), and the click handlers then see the new
        /// state.
        /// </summary>
        public void Run()
        {
            if (Action != null) { Action(); return; }
            if (Button == null) return;
            var t = Button as ToggleButton;
            if (t != null) t.IsChecked = t.IsChecked != true;
            Button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }
    }

    /// <summary>
    /// The side ribbon: a rail of tab buttons (File first) beside a panel that shows the groups of
    /// the open tab. A click on the open tab's button folds the panel away.
    /// </summary>
    public class Ribbon : DockPanel
    {
        public event Action FileClicked;
        /// <summary>
        /// Filled by RibbonGroup.Add for every labelled button in any tab, in the order they are
        /// added.
        /// </summary>
        public readonly List<CommandInfo> Commands = new List<CommandInfo>();

        private readonly StackPanel _rail = new StackPanel();
        private readonly Border _panel = new Border();
        private readonly ScrollViewer _scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        private readonly List<RibbonTab> _tabs = new List<RibbonTab>();
        private readonly List<Button> _tabButtons = new List<Button>();
        /// <summary>
        /// _current and _open together decide which rail button is lit. The panel starts open, and
        /// the first tab added becomes current.
        /// </summary>
        private RibbonTab _current;
        private bool _open = true;

        public Ribbon()
        {
            var p = Theme.Current;
            _rail.Width = 68;
            _rail.Background = Theme.B(p.Window);
            // The File button is not in _tabs, so Highlight never lights it, and its click only
            // raises FileClicked.
            var file = RailButton("File", Header("\uE8A5", "File"));
            file.Margin = new Thickness(5, 7, 5, 7);
            file.Click += delegate { if (FileClicked != null) FileClicked(); };
            _rail.Children.Add(file);
            DockPanel.SetDock(_rail, Dock.Left);
            Children.Add(_rail);

            // The panel is the DockPanel's last child, so it fills the space to the right of the
            // left-docked rail.
            _panel.Width = 268;
            _panel.Background = Theme.B(p.IsDark ? p.Panel : Colors.White);
            _panel.BorderBrush = Theme.B(p.Border);
            _panel.BorderThickness = new Thickness(1, 0, 1, 0);
            _panel.Child = _scroll;
            Children.Add(_panel);
        }

        public RibbonTab AddTab(string name)
        {
            // Names other than Home, Insert and View share one default glyph.
            string glyph = name == "Home" ? "\uE80F" : name == "Insert" ? "\uE710" : name == "View" ? "\uE890" : "\uE8A9";
            var tab = new RibbonTab(this, name, Header(glyph, name));
            var b = RailButton(name, tab.Header);
            b.Click += delegate
            {
                // A click on the lit tab folds the panel away. A click on any other tab, or on the
                // current tab while the panel is folded, selects that tab and opens the panel.
                if (tab == _current && _open) SetOpen(false);
                else Show(tab);
            };
            _tabs.Add(tab);
            _tabButtons.Add(b);
            _rail.Children.Add(b);
            // Only the first tab is selected here. Select leaves the open state alone, so no slide
            // runs at start-up.
            if (_current == null) Select(tab);
            return tab;
        }

        public void Show(RibbonTab tab)
        {
            Select(tab);
            SetOpen(true);
        }

        public void SetOpen(bool open, bool animate = true)
        {
            // Collapsing the panel frees its width in the DockPanel, and the slide runs only when
            // opening.
            _open = open;
            _panel.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            if (open && animate) Anim.SlideIn(_panel, -12, 0, 200);
            Highlight();
        }

        void Select(RibbonTab tab)
        {
            _current = tab;
            // Clearing Content first detaches the previous tab's stack before the new one is
            // attached. Scrolling to the top makes each tab open at its beginning.
            _scroll.Content = null;
            _scroll.Content = tab.Content;
            _scroll.ScrollToTop();
            Highlight();
        }

        void Highlight()
        {
            var p = Theme.Current;
            // AddTab fills _tabs and _tabButtons together, so index i refers to the same tab in
            // both. Only the current tab is lit, and only while the panel is open.
            for (int i = 0; i < _tabs.Count; i++)
            {
                bool on = _tabs[i] == _current && _open;
                _tabButtons[i].Background = on ? Theme.B(p.Pressed) : Brushes.Transparent;
                _tabButtons[i].Foreground = Theme.B(on ? p.Text : p.SubText);
            }
        }

        static ContentControl Header(string glyph, string name)
        {
            var sp = new StackPanel();
            sp.Children.Add(Theme.Icon(glyph, 17));
            var label = Theme.Text(name, 10.5);
            label.HorizontalAlignment = HorizontalAlignment.Center;
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            label.Margin = new Thickness(0, 3, 0, 0);
            sp.Children.Add(label);
            return new ContentControl { Content = sp, Focusable = false };
        }

        /// <summary>
        /// A rail button keeps the tab's name as its Content and shows the header held in Tag, so
        /// code that looks for a tab by name finds it.
        /// </summary>
        Button RailButton(string name, ContentControl header)
        {
            // The template's ContentPresenter shows Tag rather than Content. The Border takes the
            // button's Background and Padding, which Highlight and the initialiser set.
            var bd = new FrameworkElementFactory(typeof(Border));
            bd.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            bd.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            var cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(FrameworkElement.TagProperty));
            bd.AppendChild(cp);
            var b = new Button
            {
                Content = name,
                Tag = header,
                ToolTip = name,
                Template = new ControlTemplate(typeof(Button)) { VisualTree = bd },
                Padding = new Thickness(2, 8, 2, 7),
                Margin = new Thickness(5, 1, 5, 1),
                Focusable = false,
                Background = Brushes.Transparent,
                Foreground = Theme.B(Theme.Current.SubText)
            };
            // Highlight gives a lit button a Pressed brush, so only buttons still holding
            // Brushes.Transparent brighten on hover. This is a reference comparison, and it holds
            // because Highlight assigns that same static brush.
            b.MouseEnter += delegate { if (b.Background == Brushes.Transparent) b.Foreground = Theme.B(Theme.Current.Text); };
            // Leaving resets the text colour, and then Highlight restores the lit colour if this
            // button belongs to the current open tab.
            b.MouseLeave += delegate { b.Foreground = Theme.B(Theme.Current.SubText); Highlight(); };
            return b;
        }
    }

    public class RibbonTab
    {
        public readonly string Name;
        public readonly ContentControl Header;
        public readonly StackPanel Content = new StackPanel { Margin = new Thickness(0, 4, 0, 12) };
        /// <summary>
        /// Groups reach the Ribbon through Owner to register their buttons in its Commands.
        /// </summary>
        internal readonly Ribbon Owner;

        internal RibbonTab(Ribbon owner, string name, ContentControl header)
        {
            Owner = owner;
            Name = name;
            Header = header;
        }

        public RibbonGroup AddGroup(string name)
        {
            var g = new RibbonGroup(this, name);
            Content.Children.Add(g);
            return g;
        }
    }

    /// <summary>
    /// A titled block of commands in a tab: large and small buttons down the panel, rows of
    /// controls, and columns side by side.
    /// </summary>
    public class RibbonGroup : StackPanel
    {
        private readonly RibbonTab _tab;
        /// <summary>
        /// _columns is the horizontal strip that AddToColumn fills, and _column is that strip's
        /// last column. Both stay null until a column is needed, and every Add and AddRow resets
        /// them, so columns only share a strip when they follow one another directly.
        /// </summary>
        private StackPanel _columns;
        private StackPanel _column;

        internal RibbonGroup(RibbonTab tab, string name)
        {
            _tab = tab;
            Margin = new Thickness(12, 8, 12, 4);
            var head = Theme.Text(name.ToUpperInvariant(), 10, Theme.B(Theme.Current.SubText));
            head.FontWeight = FontWeights.SemiBold;
            head.Margin = new Thickness(2, 0, 0, 5);
            Children.Add(head);
        }

        public Button AddLarge(string glyph, string label, string tip, RoutedEventHandler click)
        {
            return Add(new Button(), glyph, label, tip, click, 16, 13, new Thickness(8, 6, 8, 6));
        }

        public Button AddSmall(string glyph, string label, string tip, RoutedEventHandler click)
        {
            return Add(new Button(), glyph, label, tip, click, 13, 12, new Thickness(8, 3, 8, 3));
        }

        public ToggleButton AddToggle(string glyph, string label, string tip, RoutedEventHandler click = null)
        {
            return Add(new ToggleButton(), glyph, label, tip, click, 13, 12, new Thickness(8, 3, 8, 3));
        }

        T Add<T>(T b, string glyph, string label, string tip, RoutedEventHandler click, double iconSize, double textSize, Thickness pad) where T : ButtonBase
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            // A null glyph becomes empty text. The fixed icon width of 20 keeps the labels in a
            // group aligned even when glyph widths differ.
            var ic = Theme.Icon(glyph ?? "", iconSize);
            ic.Width = 20;
            ic.Margin = new Thickness(0, 0, 8, 0);
            sp.Children.Add(ic);
            sp.Children.Add(Theme.Text(label, textSize));
            b.Content = sp;
            b.Padding = pad;
            b.Margin = new Thickness(0, 0, 0, 1);
            b.HorizontalContentAlignment = HorizontalAlignment.Left;
            if (tip != null) b.ToolTip = tip;
            if (click != null) b.Click += click;
            Children.Add(b);
            // Any button ends the current column strip, so a later AddToColumn starts a new strip
            // below it.
            _columns = null;
            _column = null;
            // Unlabelled buttons stay out of the palette. Labelled ones are listed with their
            // tab's name as Section.
            if (!string.IsNullOrEmpty(label))
                _tab.Owner.Commands.Add(new CommandInfo { Glyph = glyph, Label = label, Section = _tab.Name, Button = b, Tab = _tab });
            return b;
        }

        public void AddRow(params UIElement[] items)
        {
            var row = new WrapPanel { Margin = new Thickness(0, 2, 0, 3) };
            foreach (var e in items) row.Children.Add(e);
            Children.Add(row);
            _columns = null;
            _column = null;
        }

        /// <summary>
        /// Example: AddToColumn(a), AddToColumn(b), NewColumn(), AddToColumn(c) puts a over b in
        /// the first column and c beside them in a second column, all in one strip.
        /// </summary>
        public void NewColumn()
        {
            if (_columns == null)
            {
                // Columns wider than the panel (a gallery) scroll sideways within their group.
                _columns = new StackPanel { Orientation = Orientation.Horizontal };
                Children.Add(new ScrollViewer { Content = _columns, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Disabled });
            }
            _column = new StackPanel { Margin = new Thickness(0, 0, 10, 0) };
            _columns.Children.Add(_column);
        }

        public void AddToColumn(UIElement e)
        {
            if (_column == null) NewColumn();
            _column.Children.Add(e);
        }

        /// <summary>
        /// These buttons are neither added to a group nor registered as commands; callers place
        /// them, for example through AddRow or AddToColumn.
        /// </summary>
        public static Button IconButton(string glyph, string tip, RoutedEventHandler click)
        {
            return Icon(new Button(), glyph, tip, click);
        }

        public static ToggleButton IconToggle(string glyph, string tip, RoutedEventHandler click)
        {
            return Icon(new ToggleButton(), glyph, tip, click);
        }

        static T Icon<T>(T b, string glyph, string tip, RoutedEventHandler click) where T : ButtonBase
        {
            b.Width = 30;
            b.Height = 28;
            b.Padding = new Thickness(0);
            b.Content = Theme.Icon(glyph ?? "", 14);
            if (tip != null) b.ToolTip = tip;
            if (click != null) b.Click += click;
            return b;
        }
    }
}
