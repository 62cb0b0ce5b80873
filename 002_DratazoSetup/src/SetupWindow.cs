using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Dratazo.Common;

namespace Dratazo.Setup
{
    /// <summary>The installer's window: install into a folder, or (with --uninstall-run) remove an installation.</summary>
    public class SetupWindow : AppWindow
    {
        private readonly bool _uninstall;
        private readonly StackPanel _options = new StackPanel();
        private readonly TextBox _dir = new TextBox();
        private readonly CheckBox _desktop = new CheckBox { Content = "Create a desktop shortcut", IsChecked = true, Margin = new Thickness(0, 12, 0, 0) };
        private readonly CheckBox _associate = new CheckBox { Content = "Open Dratazo files with these programs", IsChecked = true, Margin = new Thickness(0, 8, 0, 0) };
        private readonly ProgressBar _bar = new ProgressBar { Height = 6, Maximum = 1, Margin = new Thickness(0, 22, 0, 6), Visibility = Visibility.Collapsed };
        private readonly TextBlock _status;
        private readonly Button _go = new Button { MinWidth = 120, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 20, 0, 0) };
        private bool _busy, _done;

        public SetupWindow(bool uninstall, string dir)
            : base("Dratazo Setup", false)
        {
            _uninstall = uninstall;
            Width = 640;
            Height = 560;
            DocumentName = Program.Product + " " + Program.Version;
            var p = Theme.Current;
            _status = Theme.Text("", 12.5, Theme.B(p.SubText));
            _status.TextWrapping = TextWrapping.Wrap;
            _go.Style = (Style)Application.Current.FindResource("AccentButton");

            var root = new StackPanel { Margin = new Thickness(36, 28, 36, 28) };
            root.Children.Add(Theme.Heading((uninstall ? "Uninstall " : "Install ") + Program.Product, 28));
            if (uninstall)
            {
                _dir.Text = dir;
                var t = Theme.Text("This removes the programs, their shortcuts and file types from " + dir + ".", 13, Theme.B(p.SubText));
                t.TextWrapping = TextWrapping.Wrap;
                t.Margin = new Thickness(0, 10, 0, 0);
                root.Children.Add(t);
                _go.Content = "Uninstall";
            }
            else
            {
                var apps = Installer.PayloadApps();
                var intro = Theme.Text(apps.Count + " programs will be installed:", 13, Theme.B(p.SubText));
                intro.Margin = new Thickness(0, 10, 0, 8);
                _options.Children.Add(intro);
                var list = new WrapPanel();
                foreach (var a in apps)
                {
                    var row = new StackPanel { Width = 180, Margin = new Thickness(0, 0, 8, 8) };
                    row.Children.Add(Theme.Text(a.Name, 13.5, Theme.B(p.Text)));
                    row.Children.Add(Theme.Text(a.Description, 11.5, Theme.B(p.SubText)));
                    list.Children.Add(row);
                }
                _options.Children.Add(list);
                var label = Theme.Text("Install folder", 11.5, Theme.B(p.SubText));
                label.Margin = new Thickness(0, 12, 0, 4);
                _options.Children.Add(label);
                var folder = new DockPanel();
                var change = new Button { Content = "Change…", Margin = new Thickness(8, 0, 0, 0), BorderBrush = Theme.B(p.Border) };
                change.Click += delegate
                {
                    var d = new Microsoft.Win32.OpenFolderDialog { Title = "Install folder", InitialDirectory = _dir.Text };
                    if (d.ShowDialog(this) == true) _dir.Text = System.IO.Path.Combine(d.FolderName, Program.Product);
                };
                DockPanel.SetDock(change, Dock.Right);
                folder.Children.Add(change);
                _dir.Text = Installer.DefaultDir;
                folder.Children.Add(_dir);
                _options.Children.Add(folder);
                _options.Children.Add(_desktop);
                _options.Children.Add(_associate);
                root.Children.Add(_options);
                _go.Content = "Install";
                _go.IsEnabled = apps.Count > 0;
                if (apps.Count == 0) _status.Text = "This installer is incomplete (no payload).";
            }
            root.Children.Add(_go);
            root.Children.Add(_bar);
            root.Children.Add(_status);
            Body = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

            _go.Click += delegate { if (_done) Close(); else Run(); };
            Closing += (s, e) => { if (_busy) e.Cancel = true; };
        }

        private void Run()
        {
            string dir = _dir.Text.Trim();
            if (dir.Length == 0) return;
            if (_uninstall && MessageBox.Show(this, "Remove " + Program.Product + " from " + dir + "?", AppName,
                    MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            var running = Installer.RunningApps(dir);
            if (running.Count > 0 && MessageBox.Show(this, "Please close these programs first:\n\n" +
                    string.Join("\n", running.Select(r => r.ProcessName).Distinct()) + "\n\nContinue anyway?", AppName,
                    MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;

            bool desktop = _desktop.IsChecked == true, associate = _associate.IsChecked == true;
            _busy = true;
            _go.IsEnabled = false;
            _options.IsEnabled = false;
            _bar.Visibility = Visibility.Visible;
            Action<double, string> progress = (v, text) => Dispatcher.BeginInvoke(new Action(delegate { _bar.Value = v; _status.Text = text; }));
            Task.Run(delegate
            {
                if (_uninstall) Installer.Uninstall(dir, progress);
                else Installer.Install(dir, desktop, associate, progress);
            }).ContinueWith(t => Dispatcher.BeginInvoke(new Action(delegate
            {
                _busy = false;
                if (t.Exception != null)
                {
                    _status.Text = (_uninstall ? "Uninstall" : "Installation") + " failed: " + t.Exception.GetBaseException().Message;
                    _go.IsEnabled = true;
                    _options.IsEnabled = true;
                    return;
                }
                _status.Text = _uninstall ? Program.Product + " has been removed." : Program.Product + " is installed. Find it in the Start menu.";
                _done = true;
                _go.Content = "Close";
                _go.IsEnabled = true;
            })));
        }
    }
}
