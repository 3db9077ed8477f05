/*
 * Handles page-level events for the main page. On load it subscribes to theme changes and repaints
 * colors; on unload it unsubscribes and records a diagnostic entry. It also sizes the error banner
 * to the page and restarts the account icon animation when the icon's visibility changes. It
 * accepts an assistant result only for the account that started it.
 */
#pragma warning disable MAUIWEBVIEW003
using VelriLia.Models;
using VelriLia.Services;
using VelriLia.Views;
using Microsoft.Maui.Controls.Shapes;

namespace VelriLia;

public partial class MainPage : ContentPage
{
    private static readonly string[] RuleAttachmentNames = [L.Get("S0228"), L.Get("S1550"), L.Get("S1546")];
    private static readonly (string Name, string Hex)[] CalendarColors =
    [
        (L.Get("S1652"), "#6750A4"), (L.Get("S1393"), "#3478F6"), (L.Get("S0499"), "#2E9B61"), (L.Get("S0947"), "#E9852D"),
        (L.Get("S0615"), "#C94A58"), (L.Get("S0518"), "#635BE8"), (L.Get("S0334"), "#169BE8"), (L.Get("S0834"), "#40B9EE"),
        (L.Get("S0150"), "#00B8C8"), (L.Get("S0657"), "#00AF98"), (L.Get("S0514"), "#278A73"), (L.Get("S1357"), "#83B842"),
        (L.Get("S0619"), "#A6C64B"), (L.Get("S0431"), "#E4BD3E"), (L.Get("S1716"), "#DDA132"), (L.Get("S0610"), "#EE765E"),
        (L.Get("S1349"), "#E86BA5"), (L.Get("S0640"), "#D44489"), (L.Get("S1405"), "#AA70DC"), (L.Get("S0618"), "#9380CC"),
        (L.Get("S0140"), "#7D8DE0"), (L.Get("S1520"), "#618DB8"), (L.Get("S1391"), "#7591A6"), (L.Get("S1392"), "#79848D")
    ];

    /// <summary>
    /// Fails once the assistant closes, the user signs out, or another account signs in and its
    /// email no longer matches guard.owner.
    /// </summary>
    private bool CanHandleAssistantResult(ref AssistantChatGuard guard)
        => _isAssistantOpen && CloudAccountService.Current.IsSignedIn && guard.owner == CloudAccountService.Current.Email;

    private void PositionErrorBanner()
    {
        // Page width capped at MobilePaneWidth, never below 1; a 300-wide page with a 400 pane
        // gives 300.
        ErrorBanner.WidthRequest = Math.Min(MobilePaneWidth, Math.Max(1, PageRoot.Width));
        // Page height minus 160, clamped to 60..260: height 500 gives 260, height 200 gives 60.
        ErrorBanner.SetDetailsHeight(Math.Max(60, Math.Min(260, PageRoot.Height - 160)));
    }
    private void OnErrorHistoryChanged() => RefreshNotificationBadgeAsync();
    private void OnAccountIconPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs change)
    {
        // Reacts only to IsVisible changes; other property changes are ignored.
        if (change.PropertyName == VisualElement.IsVisibleProperty.PropertyName)
            RestartAccountIconAnimation();
    }
    private void OnForegroundActivated(object? sender, EventArgs e) =>
        SyncCalendarForegroundAsync();
    private void OnLoaded(object? sender, EventArgs args)
    {
        // Paired with the removal in OnUnloaded, so the static event does not keep calling an
        // unloaded page.
        ThemeService.Changed += RefreshThemeColors;
        RefreshThemeColors();
    }

    private void OnUnloaded(object? sender, EventArgs args)
    {
        ThemeService.Changed -= RefreshThemeColors;
        DiagnosticTrail.Record(DiagnosticAction.MainUnloaded);
    }
    private void FocusNewCalendarName() =>
        CalendarEntryTitleEntry.Focus();
}
