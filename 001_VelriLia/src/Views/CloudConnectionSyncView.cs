/*
 * Shows a card with a switch that reads and writes the signed-in account's connections privacy
 * setting. RefreshAsync loads the setting, ChangeAsync asks for confirmation and saves a change,
 * and both end in Apply, which copies the cached _state onto the switch. The _busy flag keeps
 * loads and saves from overlapping, and _updating keeps Apply's own writes to the switch from
 * being treated as user changes.
 */
namespace VelriLia.Views;

using VelriLia.Services;

/// <summary>The account-backed connections preference switch.</summary>
internal sealed class CloudConnectionSyncView : ContentView
{
    private readonly Label _hint;
    private readonly Switch _toggle;
    /// <summary>
    /// Null when signed out or when loading failed; Apply then shows the switch off and disabled.
    /// </summary>
    private CloudPrivacy? _state;
    private bool _busy;
    /// <summary>
    /// True only while Apply runs; setting IsToggled raises Toggled, and ChangeAsync's first check
    /// ignores that echo.
    /// </summary>
    private bool _updating;

    public CloudConnectionSyncView()
    {
        _toggle = new Switch { WidthRequest = 44, MinimumWidthRequest = 0,
            VerticalOptions = LayoutOptions.Center };
        _hint = DocumentUi.Text(L.Get("CloudConnectionsSyncHint"), 12, false, true);
        var row = new Grid { ColumnDefinitions =
        {
            new ColumnDefinition(GridLength.Star), new ColumnDefinition(44)
        }, ColumnSpacing = 12 };
        var title = DocumentUi.Text(L.Get("PrivacyConnections"), 14, true, false);
        title.VerticalOptions = LayoutOptions.Center;
        row.Add(title);
        row.Add(_toggle, 1, 0);
        _toggle.SetAppThemeColor(Switch.OnColorProperty,
            Color.FromArgb("#0075A8"), Color.FromArgb("#00D9F5"));
        SemanticProperties.SetDescription(_toggle, L.Get("PrivacyConnections"));
        var body = new VerticalStackLayout { Spacing = 6, Children = { row, _hint } };
        Content = DocumentUi.Card(body, new Thickness(14, 12));
        _toggle.Toggled += async (_, e) => await ChangeAsync(e.Value);
        Apply();
    }

    public async Task RefreshAsync()
    {
        // A load already running or a pending save turns this call into a no-op.
        if (_busy) return;
        _busy = true;
        try
        {
            await CloudAccountService.Current.InitializeAsync();
            _state = CloudAccountService.Current.IsSignedIn
                ? await CloudAccountService.Current.GetPrivacyAsync() : null;
            // Three outcomes: signed out gives the sign-in hint, connections on while local cloud
            // sync is off gives the paused hint, and anything else gives the normal hint.
            _hint.Text = _state is null
                ? L.Get("CloudConnectionsSignIn")
                : (_state.Connections && !PrivacyPreferences.CloudSync
                    ? L.Get("CloudConnectionsSyncPaused") : L.Get("CloudConnectionsSyncHint"));
        }
        catch
        {
            // Clearing the state makes Apply disable the switch until a later refresh succeeds.
            _state = null;
            _hint.Text = L.Get("PrivacyServerUnavailable");
        }
        finally
        {
            _busy = false;
            Apply();
        }
    }

    private void Apply()
    {
        _updating = true;
        // While busy the switch ignores taps and keeps the position the user just flipped, so the
        // change stays visible during the confirmation dialog.
        _toggle.InputTransparent = _busy;
        if (!_busy)
        {
            _toggle.IsToggled = _state?.Connections ?? false;
            _toggle.IsEnabled = _state is not null;
        }
        _updating = false;
    }

    private async Task ChangeAsync(bool enabled)
    {
        if (_updating || _busy || _state is null) return;
        _busy = true;
        // Yielding lets the Toggled event finish before Apply changes the switch.
        await Task.Yield();
        Apply();
        try
        {
            // Cancelling returns through finally, where Apply snaps the switch back to the saved
            // value; flipping on and then cancelling shows off again.
            if (!await AppDialogs.AlertAsync(Application.Current!.Windows[0].Page!,
                    L.Get("PrivacyConnections"),
                    L.Get(enabled ? "PrivacyEnableConnections" : "CloudConnectionsDisable"),
                    L.Get(enabled ? "PrivacyEnableConfirm" : "S0964"), L.Get("S0994")))
                return;
            // _state is replaced only when the save succeeds; a failed save keeps the old value,
            // which Apply restores. If SyncAsync then fails, the new value stays shown with the
            // partial-failure hint.
            _state = await CloudAccountService.Current.SavePrivacyAsync(_state with { Connections = enabled });
            if (PrivacyPreferences.CloudSync) await CloudAccountService.Current.SyncAsync();
            _hint.Text = (enabled && !PrivacyPreferences.CloudSync)
                ? L.Get("CloudConnectionsSyncPaused") : L.Get("CloudConnectionsSyncHint");
        }
        catch { _hint.Text = L.Get("PrivacyPartialFailure"); }
        finally { _busy = false; Apply(); }
    }
}
