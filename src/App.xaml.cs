using System.Windows;

namespace TeldaDor.Companion;

/// <summary>
/// The start: the main window and its tray icon. Closing the main window only hides it, so the
/// application shuts down explicitly from the tray.
/// </summary>
public partial class App : System.Windows.Application
{
    private System.Windows.Forms.NotifyIcon? _trayIcon;

    private void App_Startup(object sender, StartupEventArgs e)
    {
        var mainWindow = new MainWindow();
        MainWindow = mainWindow;

        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("显示", null, (_, _) => mainWindow.ShowFromTray());
        menu.Items.Add("退出", null, (_, _) => mainWindow.ExitFromTray());
        _trayIcon = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "TeldaDor 窗口伴随器",
            ContextMenuStrip = menu,
            Visible = true
        };
        _trayIcon.DoubleClick += (_, _) => mainWindow.ShowFromTray();

        mainWindow.Show();
    }

    private void App_Exit(object sender, ExitEventArgs e)
    {
        _trayIcon?.Dispose();
    }
}
