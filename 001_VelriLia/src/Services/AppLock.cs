using VelriLia.Views;

namespace VelriLia.Services;

/// <summary>
/// The PIN lock of the app window. BackgroundVersion grows each time the window goes to the
/// background or the lock settings change, so work begun before that can tell it is stale.
/// </summary>
public static class AppLock
{
    static long _backgroundVersion;
    static Window? _window;
    static Page? _hidden;
    static bool _unlocked;

    public static long BackgroundVersion => Interlocked.Read(ref _backgroundVersion);

    /// <summary>Shows a page as the window's root, behind the PIN screen while a startup lock applies.</summary>
    public static void SetRoot(Page page)
    {
        var window = Application.Current?.Windows.FirstOrDefault() ?? throw new InvalidOperationException();
        if (!ReferenceEquals(_window, window))
        {
            _window = window;
            window.Stopped += (_, _) => { Interlocked.Increment(ref _backgroundVersion); if (AppPin.InBackground) Lock(window); };
        }
        if (_hidden is not null || (AppPin.AtStartup && !_unlocked)) { _hidden = page; Lock(window); }
        else window.Page = page;
    }

    /// <summary>Applies changed PIN settings: a lock that is no longer set is lifted.</summary>
    public static void SettingsChanged()
    {
        Interlocked.Increment(ref _backgroundVersion);
        if (!AppPin.Enabled && _window is { } window) Unlock(window);
    }

    static void Lock(Window window)
    {
        if (window.Page is PinUnlockPage) return;
        _hidden ??= window.Page;
        window.Page = new PinUnlockPage(() => Unlock(window));
    }

    static void Unlock(Window window)
    {
        _unlocked = true;
        if (_hidden is not { } page) return;
        _hidden = null;
        window.Page = page;
    }
}
