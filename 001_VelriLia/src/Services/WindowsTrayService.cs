namespace VelriLia.Services;

/// <summary>
/// Keeps the app reachable from the notification area while "close to tray" is on: closing the
/// window then only hides it; with the setting off the window closes and the app ends.
/// </summary>
public static class WindowsTrayService
{
    static Window? _window;

    public static void Initialize(Window window)
    {
        if (ReferenceEquals(_window, window)) return;
        _window = window;
        window.Destroying += (_, _) => { if (ReferenceEquals(_window, window)) _window = null; };
        // The native window may come after the page loads: attach to its frame once it is there.
        void Attach()
        {
            if (window.Handler?.PlatformView is Microsoft.UI.Xaml.Window native)
                native.AppWindow.Closing += (frame, e) =>
                {
                    if (!WindowCloseSettings.CloseToTray) return;
                    e.Cancel = true;
                    frame.Hide();
                };
        }
        if (window.Handler is null) window.HandlerChanged += (_, _) => Attach(); else Attach();
    }
}
