using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Dratazo.Common;

namespace Dratazo.Setup
{
    /// <summary>
    /// DrabeBex.exe, the suite's main exe that the Start menu, the desktop link and the uninstall
    /// entry point at: lists the programs installed beside it and starts the one chosen.
    /// </summary>
    public static class Launcher
    {
        [STAThread]
        static int Main()
        {
            return AppHost.Run(Palette.Light("#C25E3A"), () => new LauncherWindow());
        }
    }

    public class LauncherWindow : AppWindow
    {
        public LauncherWindow()
            : base(Program.Product, false)
        {
            Width = 720;
            Height = 480;
            DocumentName = "Programs";
            var p = Theme.Current;
            string dir = Path.GetDirectoryName(Environment.ProcessPath);
            var root = new StackPanel { Margin = new Thickness(32, 24, 32, 24) };
            root.Children.Add(Theme.Heading("Dratazo", 28));
            var tiles = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) };
            foreach (var a in Installer.Known)
            {
                string exe = Path.Combine(dir, a.Exe);
                if (!File.Exists(exe)) continue;
                var sp = new StackPanel();
                sp.Children.Add(Theme.Text(a.Name, 14, Theme.B(p.Text)));
                sp.Children.Add(Theme.Text(a.Description, 11.5, Theme.B(p.SubText)));
                var b = new Button { Content = sp, Width = 200, Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 10, 10),
                    HorizontalContentAlignment = HorizontalAlignment.Left, BorderBrush = Theme.B(p.Border) };
                b.Click += delegate { Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = dir }); };
                tiles.Children.Add(b);
            }
            if (tiles.Children.Count == 0) root.Children.Add(Theme.Text("No programs are installed beside " + dir + ".", 13, Theme.B(p.SubText)));
            root.Children.Add(tiles);
            Body = root;
        }
    }
}
