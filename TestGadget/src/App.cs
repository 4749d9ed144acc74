/*
 * Starts a WPF app whose one window is borderless, transparent, centred, sized to a Window1 grid
 * and shown modally, so OnStartup blocks until it closes.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace TestGadget
{
    public class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            MainWindow = new Window();
            MainWindow.Background = Brushes.Transparent;
            // WPF allows transparency only with WindowStyle.None, which is set next.
            MainWindow.AllowsTransparency = true;
            MainWindow.WindowStyle = WindowStyle.None;
            MainWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            MainWindow.Content = new Window1();
            MainWindow.SizeToContent = SizeToContent.WidthAndHeight;
            // Without a title bar, a left-button press anywhere drags the window.
            MainWindow.MouseLeftButtonDown += (_, _) => MainWindow.DragMove();
            MainWindow.ShowDialog();
        }

        [STAThread]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        public static void Main()
        {
            App app = new();
            app.Run();
        }
    }
}
