using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using BriroNor.UI.Views;

namespace BriroNor.UI;

/// <summary>Starts a tool: the splash first, then its main window.</summary>
public static class ToolStartup
{
    public static void ShowWithSplash(IClassicDesktopStyleApplicationLifetime desktop, Branding brand, Window mainWindow)
    {
        var splash = new SplashWindow(brand);
        desktop.MainWindow = splash;
        splash.Show();
        DispatcherTimer.RunOnce(() =>
        {
            // The main window is shown before the splash closes, so the app never has no window.
            desktop.MainWindow = mainWindow;
            mainWindow.Icon ??= splash.Icon;
            mainWindow.Show();
            splash.Close();
        }, TimeSpan.FromSeconds(1.5));
    }
}
