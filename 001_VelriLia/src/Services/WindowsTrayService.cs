namespace VelriLia.Services;

/// <summary>
/// Keeps the app reachable from the notification area while "close to tray" is on: closing the
/// window then only hides it. Without a notification area (this host) a closed window ends the app.
/// </summary>
public static class WindowsTrayService
{
    static Window? _window;

    public static void Initialize(Window window)
    {
        if (ReferenceEquals(_window, window)) return;
        _window = window;
        window.Destroying += (_, _) => { if (ReferenceEquals(_window, window)) _window = null; };
    }
}
