using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace SydaZa;

public partial class App : Application
{
    public const string AppUserModelId = "SydaZa";
    private const string ShowEventName = @"Local\SydaZa.Show";

    // Without an explicit AppUserModelID, Windows derives one from the launch command line, so
    // the manual taskbar pin and its window land on different IDs and the pin renders as a
    // duplicate button instead of merging.
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    /// <summary>
    /// Set by a second launch and waited on by the ShowSignal thread for the whole process
    /// lifetime.
    /// </summary>
    private EventWaitHandle? _showEvent;
    private MainWindow? _window;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        SetCurrentProcessExplicitAppUserModelID(AppUserModelId);

        // Single instance via a named event: a second launch only signals it; the first
        // instance shows its window and the second exits immediately.
        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName, out bool created);
        if (!created)
        {
            _showEvent.Set();
            Shutdown();
            return;
        }
        var signals = new Thread(() =>
        {
            // AutoReset releases one wait per Set, so each later launch brings the window forward
            // once; the thread never exits on its own and only the background flag lets the
            // process end.
            while (_showEvent.WaitOne())
                Dispatcher.BeginInvoke(() => _window?.ShowFromTray());
        })
        { IsBackground = true, Name = "ShowSignal" };
        signals.Start();

        // Quit on session end so logoff or shutdown closes the window instead of it hiding to the
        // tray.
        SessionEnding += (_, _) => _window?.Quit();

        _window = new MainWindow();
        if (Environment.GetCommandLineArgs().Contains("--minimized")) _window.StartInTray();
        else _window.Show();
    }
}
