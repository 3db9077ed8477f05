/*
 * Stores the diagnostics mode as an integer preference and exposes its display label.
 */
namespace VelriLia.Services;

public static class PerformanceSettings
{
    /// <summary>
    /// Labels are read once when the type is first used and are indexed by the mode's integer
    /// value.
    /// </summary>
    public static readonly string[] Labels = { L.Get("S0964"), L.Get("S1455"), L.Get("S1456") };
    public static PerformanceMode Mode
    {
        // A stored integer that is not a defined mode reads back as Disabled.
        get => Enum.IsDefined(typeof(PerformanceMode), Preferences.Default.Get("diagnostics.performance.mode", (int)PerformanceMode.Disabled))
            ? (PerformanceMode)Preferences.Default.Get("diagnostics.performance.mode", (int)PerformanceMode.Disabled) : PerformanceMode.Disabled;
        set
        {
            Preferences.Default.Set("diagnostics.performance.mode", (int)value);
            // Choosing any collecting mode also records privacy permission.
            if (value != PerformanceMode.Disabled) PrivacyPreferences.PermissionGranted();
        }
    }
    public static string Label => Labels[(int)Mode];
}
