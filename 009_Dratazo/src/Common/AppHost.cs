/*
 * Starts the WPF application: picks the render mode, installs the theme, shows errors in a dialog,
 * then runs the main window until it closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Dratazo.Common
{
    public static class AppHost
    {
        // boot: create Application, apply theme, build main window, run
        public static int Run(Palette palette, Func<Window> createMain)
        {
            // Any set value forces software rendering; it runs before any window exists.
            if (Environment.GetEnvironmentVariable("DRATAZO_SOFTWARE") != null)
                RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
            var app = new Application();
            app.ShutdownMode = ShutdownMode.OnMainWindowClose;
            Theme.Install(app, palette);
            app.DispatcherUnhandledException += delegate(object s, DispatcherUnhandledExceptionEventArgs e)
            {
                MessageBox.Show("Something went wrong:\n\n" + e.Exception.Message, "Dratazo Office",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                // Marking it handled keeps the message loop running after the dialog.
                e.Handled = true;
            };
            // Created after Theme.Install so the window can use the theme from the start.
            var win = createMain();
            return app.Run(win);
        }
    }
}
