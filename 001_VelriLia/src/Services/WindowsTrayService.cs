using H.NotifyIcon.Core;

namespace VelriLia.Services;

/// <summary>
/// Keeps the app reachable from the notification area while "close to tray" is on: closing the
/// window then only hides it, and a click on the app's notification-area icon shows it again; with
/// the setting off the window closes and the app ends.
/// </summary>
public static class WindowsTrayService
{
    static Window? _window;
    static TrayIcon? _icon;

    public static void Initialize(Window window)
    {
        if (ReferenceEquals(_window, window)) return;
        _window = window;
        window.Destroying += (_, _) => { if (ReferenceEquals(_window, window)) { _window = null; _icon?.Dispose(); _icon = null; } };
        // The native window may come after the page loads: attach to its frame once it is there.
        void Attach()
        {
            if (window.Handler?.PlatformView is not Microsoft.UI.Xaml.Window native) return;
            native.AppWindow.Closing += (frame, e) =>
            {
                if (!WindowCloseSettings.CloseToTray) return;
                e.Cancel = true;
                frame.Hide();
            };
            _icon = new TrayIcon { ToolTip = "VelriLia" };
            _icon.MessageWindow.MouseEventReceived += (_, e) => { if (e.MouseEvent == MouseEvent.IconLeftMouseUp) native.AppWindow.Show(); };
            _icon.Create();
        }
        if (window.Handler is null) window.HandlerChanged += (_, _) => Attach(); else Attach();
    }
}
