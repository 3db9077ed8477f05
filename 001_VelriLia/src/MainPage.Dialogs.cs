/*
 * Wraps AppDialogs' alert and action-sheet calls with this page as the owner, so the other partial
 * files can show dialogs with short calls; BindServicesToGrid only repositions the error banner.
 */
using VelriLia.Views;

namespace VelriLia;

public partial class MainPage
{
    private Task<bool> AlertAsync(string title, string message, string accept, string cancel) => AppDialogs.AlertAsync(this, title, message, accept, cancel);
    private Task AlertAsync(string title, string message, string cancel) => AppDialogs.AlertAsync(this, title, message, cancel);
    private Task<string?> ActionSheetAsync(string title, string? cancel, string? destruction, params string?[] buttons) => AppDialogs.ActionSheetAsync(this, title, cancel, destruction, buttons);

    /// <summary>Sizes the error banner to the page, as the services grid changes.</summary>
    private void BindServicesToGrid() => PositionErrorBanner();
}
