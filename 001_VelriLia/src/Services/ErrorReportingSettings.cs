/*
 * Stores the reporting mode in preferences as an integer and falls back to Ask when it is unset or
 * out of range. Choosing any mode other than Off also turns log saving back on.
 */
namespace VelriLia.Services;

public enum ErrorReportingMode { Off, Ask, Automatic }

public static class ErrorReportingSettings
{
    public static readonly string[] Labels = [L.Get("S0833"), L.Get("S1517"), L.Get("S1024")];
    public static readonly string PrivacyText = L.Get("S0171");

    public static ErrorReportingMode Mode
    {
        get
        {
            var value = Preferences.Default.Get("diagnostics.reporting.mode", (int)ErrorReportingMode.Ask);
            return Enum.IsDefined(typeof(ErrorReportingMode), value) ? (ErrorReportingMode)value : ErrorReportingMode.Ask;
        }
        set
        {
            Preferences.Default.Set("diagnostics.reporting.mode", (int)value);
            if (value != ErrorReportingMode.Off) PrivacyPreferences.SaveLogs = true;
        }
    }
    /// <summary>
    /// Labels must stay in enum order: Off, Ask, Automatic.
    /// </summary>
    public static string Label => Labels[(int)Mode];
}
