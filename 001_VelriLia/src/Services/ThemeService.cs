/*
 * Persists the user's light, dark or follow-system theme choice in profile storage and applies it
 * to the running application. Initialize should run once, after Application.Current exists: it
 * applies the stored choice and forwards system theme changes as Changed. The colour properties
 * are recomputed from IsDark on each read. BindSettingsPage walks a visual tree once and attaches
 * light/dark colour pairs, which then follow later theme switches on their own.
 */
using Microsoft.Maui.Controls;
using GraphicsColor=Microsoft.Maui.Graphics.Color;
using Colors=Microsoft.Maui.Graphics.Colors;

namespace VelriLia.Services;

public static class ThemeService
{
    private const string PreferenceKey="appearance.theme";
    /// <summary>
    /// AppTheme values run Unspecified 0, Light 1, Dark 2, so a stored value out of range is pulled
    /// to the nearer end.
    /// </summary>
    public static int Selection=>Math.Clamp(ProfileStorage.Get(PreferenceKey,(int)AppTheme.Unspecified),(int)AppTheme.Unspecified,(int)AppTheme.Dark);
    /// <summary>
    /// An explicit user choice wins, while Unspecified defers to the system's requested theme.
    /// </summary>
    public static bool IsDark=>(Application.Current!.UserAppTheme==AppTheme.Unspecified
        ?Application.Current.RequestedTheme:Application.Current.UserAppTheme)==AppTheme.Dark;
    public static event Action? Changed;

    public static void Initialize()
    {
        Apply();
        Application.Current!.RequestedThemeChanged+=(_,_)=>Changed?.Invoke();
    }

    public static void Select(int selection)
    {
        // Anything outside 0–2 is ignored, with nothing saved and no Changed event raised.
        if(selection is not ((int)AppTheme.Unspecified or (int)AppTheme.Light or (int)AppTheme.Dark)) return;
        ProfileStorage.Set(PreferenceKey,selection);
        Apply();
        Changed?.Invoke();
    }

    private static void Apply()
    {
        Application.Current!.UserAppTheme=Selection switch
        {
            (int)AppTheme.Light=>AppTheme.Light,
            (int)AppTheme.Dark=>AppTheme.Dark,
            _=>AppTheme.Unspecified,
        };
    }

    public static GraphicsColor Accent=>GraphicsColor.FromArgb(IsDark?"#00D9F5":"#0075A8");
    public static GraphicsColor Text=>IsDark?Colors.White:Colors.Black;
    public static GraphicsColor Muted=>GraphicsColor.FromArgb(IsDark?"#B8CEE0":"#405F87");
    public static GraphicsColor OnAccent=>GraphicsColor.FromArgb(IsDark?"#102B40":"#FFFFFF");
    public static GraphicsColor SelectionBackground=>GraphicsColor.FromArgb(IsDark?"#173C49":"#DEF5FE");

    public static void BindSettingsPage(Element element)
    {
        if(element is VisualElement visual)
        {
            // Fixed background literals are rebound to light/dark theme colors.
            var hex=visual.BackgroundColor?.ToArgbHex(false).ToUpperInvariant();
            // ToArgbHex without alpha gives #RRGGBB, so an opaque FF prefix is added to match the
            // literals below, and a null background skips every match. Example: #201F25 becomes
            // #FF201F25 and is rebound to #EFF8FD in light mode and #1A232B in dark mode, the
            // latter one of the colours DarkTextureBackground textures.
            if(hex?.Length==7)hex="#FF"+hex[1..];
            if(hex=="#FF201F25")visual.SetAppThemeColor(VisualElement.BackgroundColorProperty,GraphicsColor.FromArgb("#EFF8FD"),GraphicsColor.FromArgb("#1A232B"));
            if(hex=="#FF302D35")visual.SetAppThemeColor(VisualElement.BackgroundColorProperty,GraphicsColor.FromArgb("#E2F3FC"),GraphicsColor.FromArgb("#243440"));
            // Accent backgrounds use #0075A8 in light mode and #00D9F5 in dark mode.
            bool accent=hex=="#FF6750A4"||hex=="#FF0075A8"||hex=="#FF00D9F5";
            if(accent)visual.SetAppThemeColor(VisualElement.BackgroundColorProperty,GraphicsColor.FromArgb("#0075A8"),GraphicsColor.FromArgb("#00D9F5"));
            if(visual is Label label)label.SetAppThemeColor(Label.TextColorProperty,Colors.Black,Colors.White);
            if(visual is Entry entry)
            {
                entry.SetAppThemeColor(Entry.TextColorProperty,Colors.Black,Colors.White);
                entry.SetAppThemeColor(Entry.PlaceholderColorProperty,GraphicsColor.FromArgb("#405F87"),GraphicsColor.FromArgb("#B8CEE0"));
            }
            // Button text contrasts with its background: white or dark-blue text on accent
            // buttons, and dark or near-white text on all others.
            if(visual is Button button)button.SetAppThemeColor(Button.TextColorProperty,GraphicsColor.FromArgb(accent?"#FFFFFF":"#0B2854"),GraphicsColor.FromArgb(accent?"#102B40":"#F4F8FC"));
            if(visual is ActivityIndicator indicator)indicator.SetAppThemeColor(ActivityIndicator.ColorProperty,GraphicsColor.FromArgb("#0075A8"),GraphicsColor.FromArgb("#00D9F5"));
            if(visual is ProgressBar progress)progress.SetAppThemeColor(ProgressBar.ProgressColorProperty,GraphicsColor.FromArgb("#0075A8"),GraphicsColor.FromArgb("#00D9F5"));
        }
        if(element is IVisualTreeElement tree)
            foreach(var child in tree.GetVisualChildren().OfType<Element>())BindSettingsPage(child);
    }
}
