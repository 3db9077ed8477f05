/*
 * Stores the phone-or-tablet layout choice as an integer preference and reads it back, pulling any
 * stored value outside the Mobile–Tablet range to the nearer end.
 */
using Microsoft.Maui.Storage;

namespace VelriLia.Services;

/// <summary>Whether the UI uses the phone or tablet (wider) layout.</summary>
public static class DisplayFormatSettings
{
    private const string Key="appearance.display-format";
    public static DisplayFormat Current=>(DisplayFormat)Math.Clamp(Preferences.Default.Get(Key,(int)DisplayFormat.Mobile),(int)DisplayFormat.Mobile,(int)DisplayFormat.Tablet);
    public static bool IsTablet=>Current==DisplayFormat.Tablet;
    public static string Label=>IsTablet?L.Get("DisplayFormatTablet"):L.Get("DisplayFormatMobile");
    public static void Select(int selection)
    {
        // Values other than the two formats, and re-selecting the current one, write nothing.
        if(selection is not (int)DisplayFormat.Mobile and not (int)DisplayFormat.Tablet || selection==(int)Current)return;
        Preferences.Default.Set(Key,selection);
    }
}
