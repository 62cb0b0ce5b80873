using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Dratazo.Common
{
    public static class Menus
    {
        public static MenuItem Item(string header, Action click)
        {
            var m = new MenuItem { Header = header };
            if (click != null) m.Click += delegate { click(); };
            else
            {
                // A submenu's popup keeps the system's light background; its items stand on the
                // palette's panel instead, so their themed text stays readable.
                var panel = new FrameworkElementFactory(typeof(StackPanel));
                panel.SetValue(Panel.BackgroundProperty, Theme.B(Theme.Current.Panel));
                m.ItemsPanel = new ItemsPanelTemplate(panel);
            }
            return m;
        }

        /// <summary>With no click the item is the parent of a submenu.</summary>
        public static MenuItem Item(string glyph, string header, Action click = null)
        {
            var m = Item(header, click);
            if (!string.IsNullOrEmpty(glyph)) m.Icon = Theme.Icon(glyph, 13);
            return m;
        }

        /// <summary>Opens a menu of the items (MenuItem, Separator) below the target.</summary>
        public static ContextMenu Show(FrameworkElement target, params object[] items)
        {
            var cm = new ContextMenu { PlacementTarget = target, Placement = PlacementMode.Bottom };
            foreach (object o in items) if (o != null) cm.Items.Add(o);
            cm.IsOpen = true;
            return cm;
        }

        /// <summary>Builds the items anew on each click, from the state of that moment.</summary>
        public static void Attach(ButtonBase target, Func<object[]> build)
        {
            target.Click += delegate { Show(target, build()); };
        }
    }
}
