/*
 * Stores whether the desktop close button hides the window to the tray, defaulting to true, and
 * supplies the matching localized label.
 */
using Microsoft.Maui.Storage;

namespace VelriLia.Services;

/// <summary>User preference for the desktop close button.</summary>
public static class WindowCloseSettings
{
    private const string Key="window.closeToTray";
    public static bool CloseToTray
    {
        get=>Preferences.Default.Get(Key,true);
        set=>Preferences.Default.Set(Key,value);
    }
    public static string Label=>CloseToTray?L.Get("S1368"):L.Get("S0331");
}
