using System;
using System.Windows;

namespace Quamera;

public partial class App : Application
{
    Tray? _tray;
    MainWindow? _main;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        AppState.Shared.Start();
        _tray = new Tray(this);

        var autostart = Array.Exists(e.Args, a => a == "--autostart");
        // First run always shows the window; otherwise only a signed-out launch without
        // --autostart does.
        if (Program.FirstRun || (!AppState.Shared.IsSignedIn && !autostart))
            ShowMainWindow();
    }

    public void ShowMainWindow()
    {
        // The signed-out notice survives only into a window that is already visible.
        AppState.Shared.SignedOutNotice = AppState.Shared.SignedOutNotice && _main is { IsVisible: true };
        if (_main == null)
        {
            _main = new MainWindow();
            _main.Closed += (_, _) => _main = null; // reopen the single window, never open a second one
        }
        _main.Show();
        if (_main.WindowState == WindowState.Minimized) _main.WindowState = WindowState.Normal;
        // Briefly topmost to pull the window in front of other apps.
        _main.Topmost = true; _main.Activate(); _main.Topmost = false; _main.Focus();
    }

    public void CloseMainWindow() => _main?.Close();

    public async void Quit()
    {
        AppState.Shared.StopRecording(); // flush partial chunk + end session before exit
        _tray?.Dispose();
        await AppState.Shared.Pending; // the queued uploads and the session end finish before exit
        Shutdown();
    }
}
