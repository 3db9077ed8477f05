/*
 * A settings page of twelve privacy switches and cleanup buttons that keeps local preference
 * stores and a server-side privacy record in step. Apply reads the current values from static
 * settings classes and the cached _state, then writes them into the switches. ChangedAsync handles
 * a user toggle: it confirms, writes either to the local stores or to the cloud account, and
 * finishes with Apply. _busy stops operations from overlapping and locks the switches, while
 * _updating makes ChangedAsync ignore the Toggled events that Apply itself raises. ActivateAsync
 * subscribes to preference changes and fetches the server record again, and deactivation
 * unsubscribes.
 */
using VelriLia.Behaviors;
using VelriLia.Services;

namespace VelriLia.Views;

public sealed class PrivacySettingsPage : EmbeddedSettingsPage
{
    /// <summary>
    /// Server privacy record. It is null when not signed in, before a fetch completes, or after a
    /// failed fetch. While it is null, the Tokens, Calendar, Monitor and Connections switches are
    /// disabled and server cleanup is unavailable.
    /// </summary>
    CloudPrivacy? _state;
    /// <summary>
    /// Keyed by the names in the constructor's list. Apply looks up every key here in its value
    /// map, so each name added to that list also needs an entry there.
    /// </summary>
    readonly Dictionary<string, Switch> _switches = [];
    /// <summary>
    /// The button fields below start with empty text and do-nothing actions; the constructor sets
    /// their text and attaches the real work through Clicked.
    /// </summary>
    readonly Label _status = DocumentUi.Text(
        "",
        12,
        secondary: true);
    readonly Button _clearLogs = DocumentUi.Button(
        "",
        () => { });
    readonly Button _clearServer = DocumentUi.Button(
        "",
        () => { });
    /// <summary>
    /// True only while Apply runs, so the Toggled events caused by setting IsToggled are not
    /// treated as user changes.
    /// </summary>
    bool _updating;
    /// <summary>
    /// Set for the whole of any async operation. It blocks new operations and back navigation, and
    /// makes the switches ignore input without overwriting what they show.
    /// </summary>
    bool _busy;

    public PrivacySettingsPage()
    {
        Shell.SetNavBarIsVisible(this, false);
        DocumentUi.Surface(this);
        // Header row: a fixed 40-unit column for the back button, with the title filling the rest.
        var root = new Grid
        {
            Padding = DocumentUi.PageHeaderPadding,
            ColumnSpacing = 6,
            ColumnDefinitions =
            [
                new(40),
                new(GridLength.Star)
            ]
        };
        RegisterHeader(root);
        // Back is ignored while busy so the page is not closed in the middle of a save or fetch.
        root.Add(DocumentUi.IconButton(
            ThinIcon.Back,
            L.Get("S0664"),
            async () =>
            {
                if (!_busy)
                    await CloseSettingsAsync();
            }));
        root.Add(DocumentUi.PageTitle(L.Get("S0605")), 1);
        var list = new VerticalStackLayout
        {
            Padding = new Thickness(18, 8, 18, 24),
            Spacing = 10
        };
        // Each name is used in three places: the label key ("Privacy" + name), the dictionary key,
        // and the name passed to ChangedAsync.
        string[] names =
        [
            "Maximum",
            "Sync",
            "Connections",
            "Calendar",
            "Tokens",
            "Monitor",
            "Images",
            "Documents",
            "AI",
            "Logs",
            "Reports",
            "Performance"
        ];
        foreach (var name in names)
        {
            var toggle = new Switch
            {
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                WidthRequest = 44,
                MinimumWidthRequest = 0
            };
            toggle.SetAppThemeColor(
                Switch.OnColorProperty,
                Color.FromArgb("#0075A8"),
                Color.FromArgb("#00D9F5"));
            ClickableHover.SetIsEnabled(toggle, true);
            _switches.Add(name, toggle);
            // The foreach variable is captured fresh for each iteration, so each handler reports
            // its own switch name.
            toggle.Toggled += async (_, e) =>
                await ChangedAsync(name, e.Value);
            var row = new Grid
            {
                ColumnDefinitions =
                [
                    new(GridLength.Star),
                    new(GridLength.Auto)
                ],
                ColumnSpacing = 12
            };
            row.Add(DocumentUi.Text(
                L.Get("Privacy" + name),
                14,
                bold: false)
                .With(a => a.VerticalOptions = LayoutOptions.Center));
            row.Add(toggle, 1);
            list.Add(DocumentUi.Card(
                row,
                new Thickness(14, 12)));
        }
        _clearLogs.Text = L.Get("PrivacyClearLogs");
        _clearServer.Text = L.Get("PrivacyClearServer");
        // Busy is set and Apply run before the await, so the buttons are disabled during the
        // clear; finally restores them even when ClearAsync throws.
        _clearLogs.Clicked += async (_, _) =>
        {
            if (_busy)
                return;

            _busy = true;
            Apply();
            try
            {
                await ErrorLogService.ClearAsync();
                _status.Text = L.Get("S1490");
            }
            catch
            {
                _status.Text = L.Get("S0825");
            }
            finally
            {
                _busy = false;
                Apply();
            }
        };
        _clearServer.Clicked += async (_, _) =>
        {
            await ClearServerAsync();
        };
        // The external data page receives the current _state, which may be null.
        list.Add(DocumentUi.Button(
            L.Get("ExternalDataTitle"),
            async () =>
            {
                if (!_busy)
                    await ActiveNavigation.PushModalAsync(
                        new ExternalDataPage(_state));
            }));
        list.Add(DocumentUi.Button(
            L.Get("AccessTitle"),
            async () =>
            {
                if (!_busy)
                    await ActiveNavigation.PushModalAsync(new AccessHistoryPage());
            }));
        list.Add(_clearLogs);
        list.Add(_clearServer);
        list.Add(_status);
        Content = new Grid
        {
            MaximumWidthRequest = 520,
            HorizontalOptions = LayoutOptions.Start,
            RowDefinitions =
            [
                new(GridLength.Auto),
                new(GridLength.Star)
            ],
            Children =
            {
                root,
                new ScrollView
                {
                    Content = list,
                    Margin = new Thickness(0, 0, 6, 0)
                }.With(a =>
                    Grid.SetRow(a, 1))
            }
        };
        // First Apply runs before any fetch, so the server-backed switches show off and disabled
        // until ActivateAsync loads a record.
        Apply();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Activation runs again each time the page appears, so the server record is fetched again.
        await ActivateAsync();
    }

    internal override Task ActivateEmbeddedAsync()
    {
        return ActivateAsync();
    }

    async Task ActivateAsync()
    {
        // Removing the handler before adding it keeps repeated activations from stacking duplicate
        // handlers.
        PrivacyPreferences.Changed -=
            OnPreferencesChanged;
        PrivacyPreferences.Changed +=
            OnPreferencesChanged;
        _status.Text = L.Get("S0435");
        _busy = true;
        Apply();
        try
        {
            // Any earlier _state is dropped first, so it is only set again after a successful
            // fetch while signed in.
            _state = null;
            await CloudAccountService.Current.InitializeAsync();
            if (CloudAccountService.Current.IsSignedIn)
                _state =
                    await CloudAccountService.Current.GetPrivacyAsync();
            // PermissionGranted is called when the fetched record has any of the four server
            // scopes turned on.
            if (_state is { } remote &&
                (remote.Tokens || remote.Calendar || remote.Mail ||
                    remote.Connections))
                PrivacyPreferences.PermissionGranted();
            _status.Text = L.Get(_state is null
                ? "PrivacyLocalOnly"
                : "PrivacyScope");
        }
        catch
        {
            _status.Text = L.Get("PrivacyServerUnavailable");
        }
        finally
        {
            _busy = false;
            Apply();
        }
    }

    protected override void OnDisappearing()
    {
        DeactivateEmbedded();
        base.OnDisappearing();
    }

    internal override void DeactivateEmbedded()
    {
        PrivacyPreferences.Changed -=
            OnPreferencesChanged;
    }

    /// <summary>
    /// Returning true while busy swallows the hardware back press.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        return _busy || base.OnBackButtonPressed();
    }

    void OnPreferencesChanged()
    {
        // The page's dispatcher runs the refresh. It is skipped while busy because the running
        // operation calls Apply in its finally block anyway.
        Dispatcher.Dispatch(() =>
        {
            if (!_busy)
                Apply();
        });
    }

    void Apply()
    {
        // PermissionGranted is called when Maximum is on while any of the listed settings is still
        // active.
        if (PrivacyPreferences.Maximum &&
            (PrivacyPreferences.CloudSync ||
                PrivacyPreferences.Documents ||
                PrivacyPreferences.AI ||
                PrivacyPreferences.SaveLogs ||
                MailContentSettings.LoadExternalImages ||
                ErrorReportingSettings.Mode != ErrorReportingMode.Off ||
                PerformanceSettings.Mode != PerformanceMode.Disabled))
            PrivacyPreferences.PermissionGranted();
        _updating = true;
        // Monitor maps to the record's Mail field. Reports shows on for any mode other than Off.
        // Performance shows on only for Send, so any other mode that is not Disabled still shows
        // off.
        var values = new Dictionary<string, bool>
        {
            ["Maximum"] = PrivacyPreferences.Maximum,
            ["Sync"] = PrivacyPreferences.CloudSync,
            ["Tokens"] = _state?.Tokens == true,
            ["Calendar"] = _state?.Calendar == true,
            ["Monitor"] = _state?.Mail == true,
            ["Connections"] = _state?.Connections == true,
            ["Images"] = MailContentSettings.LoadExternalImages,
            ["Documents"] = PrivacyPreferences.Documents,
            ["AI"] = PrivacyPreferences.AI,
            ["Logs"] = PrivacyPreferences.SaveLogs,
            ["Reports"] =
                ErrorReportingSettings.Mode !=
                    ErrorReportingMode.Off,
            ["Performance"] =
                PerformanceSettings.Mode ==
                    PerformanceMode.Send
        };
        foreach (var (name, toggle) in _switches)
        {
            // While busy, switches ignore touches and keep their current display, so the user's
            // pending toggle stays visible until the operation ends.
            toggle.InputTransparent = _busy;
            if (!_busy)
                toggle.IsToggled = values[name];
            // Server-backed switches are enabled only when a record exists; all others stay
            // enabled.
            toggle.IsEnabled = !(name is "Tokens" or "Calendar" or
                    "Monitor" or "Connections") ||
                _state is not null;
        }
        // Overrides the loop for Maximum: it is disabled only when signed in but no record was
        // loaded.
        _switches["Maximum"].IsEnabled =
            !CloudAccountService.Current.IsSignedIn ||
            _state is not null;
        _clearServer.IsEnabled = !_busy && _state is not null;
        _clearLogs.IsEnabled = !_busy;
        _updating = false;
    }

    Task<bool> ConfirmCleanupAsync()
    {
        return AppDialogs.AlertAsync(
            DialogOwner,
            L.Get("PrivacyClearServer"),
            L.Get("PrivacyCleanupDetails"),
            L.Get("PrivacyConfirmCleanup"),
            L.Get("S0994"));
    }

    Task<bool> ConfirmEnableAsync(string name)
    {
        var details = name switch
        {
            "Sync" => L.Get("PrivacyEnableSync"),
            "Calendar" => L.Get("PrivacyEnableCalendar"),
            "Tokens" => L.Get("PrivacyEnableTokens"),
            "Monitor" => L.Get("PrivacyEnableMonitor"),
            "Connections" => L.Get("PrivacyEnableConnections"),
            "Images" => L.Get("PrivacyEnableImages"),
            "Documents" => L.Get("PrivacyEnableDocuments"),
            "AI" => L.Get("PrivacyEnableAI"),
            "Reports" => L.Get("PrivacyEnableReports"),
            "Performance" => L.Get("PrivacyEnablePerformance"),
            _ => L.Get("PrivacyEnableTitle")
        };
        return AppDialogs.AlertAsync(
            DialogOwner,
            L.Get("PrivacyEnableTitle"),
            details,
            L.Get("PrivacyEnableConfirm"),
            L.Get("S0994"));
    }

    /// <summary>
    /// Does nothing when busy or without a record. The confirmation runs inside try, so declining
    /// returns through finally and clears busy.
    /// </summary>
    async Task ClearServerAsync()
    {
        if (_busy || _state is null)
            return;
        _busy = true;
        Apply();
        try
        {
            if (!await ConfirmCleanupAsync())
                return;
            _status.Text = L.Get("S1506");
            // Copies the record with the four scope flags set to false and keeps every other
            // field.
            var saved =
                await CloudAccountService.Current.SavePrivacyAsync(
                    _state with
                    {
                        Tokens = false,
                        Calendar = false,
                        Mail = false,
                        Connections = false
                    });
            _state = saved;
            _status.Text = L.Get("S1490");
        }
        catch
        {
            _status.Text = L.Get("S0825");
        }
        finally
        {
            _busy = false;
            Apply();
        }
    }

    async Task ChangedAsync(string name, bool enabled)
    {
        // Drops toggles raised by Apply and any toggle made while another operation runs.
        if (_updating || _busy)
            return;
        _busy = true;
        // Yield lets the Toggled handler return before Apply rewrites the switches.
        await Task.Yield();
        Apply();
        try
        {
            // Only turning on one of the listed names asks for confirmation; Maximum and Logs
            // never do, and neither does turning anything off. If the user declines, finally's
            // Apply moves the switch back to its stored value.
            if (enabled && name is "Sync" or "Calendar" or
                "Tokens" or "Images" or "Monitor" or "Reports" or
                "Connections" or "Performance" or "Documents" or
                "AI" &&
                !await ConfirmEnableAsync(name))
                return;
            // Maximum is cleared first and set again only at the end. If any step in between
            // throws, the catch also clears it, so Maximum stays off while earlier steps remain
            // applied.
            if (name == "Maximum")
            {
                if (!enabled)
                {
                    PrivacyPreferences.SetMaximum(false);
                    return;
                }
                // Cleanup confirmation is asked only when a server record exists.
                if (_state is not null &&
                    !await ConfirmCleanupAsync())
                    return;
                _status.Text = L.Get("S1506");
                PrivacyPreferences.SetMaximum(false);
                PrivacyPreferences.CloudSync = false;
                PrivacyPreferences.Documents = false;
                PrivacyPreferences.AI = false;
                PrivacyPreferences.SaveLogs = false;
                MailContentSettings.LoadExternalImages = false;
                ErrorReportingSettings.Mode =
                    ErrorReportingMode.Off;
                ErrorReportPrompt.SettingsChanged();
                PerformanceSettings.Mode =
                    PerformanceMode.Disabled;
                await PerformanceDiagnostics.ConfigureAsync();
                // Server-side steps run only when a record was loaded; local settings are reset
                // either way.
                if (_state is not null)
                {
                    await AccessHistory.SetEnabledAsync(false);
                    await PushNotificationService.DisableAsync();
                    var saved =
                        await CloudAccountService.Current.SavePrivacyAsync(
                            _state with
                            {
                                Tokens = false,
                                Calendar = false,
                                Mail = false,
                                Connections = false
                            });
                    _state = saved;
                    // An enabled Telegram setting is saved again with false alongside its existing
                    // zone; TimeSpan.Parse throws on a badly formatted time, which reaches the
                    // partial-failure path.
                    var telegram =
                        await TelegramNotificationService.GetAsync();
                    if (telegram.Enabled)
                        await TelegramNotificationService.SaveAsync(
                            telegram,
                            false,
                            TimeSpan.Parse(telegram.Time),
                            telegram.Zone);
                }
                PrivacyPreferences.SetMaximum(true);
            }
            else if (name is "Tokens" or "Calendar" or "Monitor" or
                "Connections")
            {
                if (_state is null)
                    return;
                // Builds a record that changes only the field for this switch; the Monitor switch
                // maps to Mail.
                var saved = _state with
                {
                    Tokens = name == "Tokens"
                        ? enabled
                        : _state.Tokens,
                    Calendar = name == "Calendar"
                        ? enabled
                        : _state.Calendar,
                    Mail = name == "Monitor"
                        ? enabled
                        : _state.Mail,
                    Connections = name == "Connections"
                        ? enabled
                        : _state.Connections
                };
                // Turning Tokens off also turns Mail off, while turning it on leaves Mail as it
                // was. Example: Tokens and Mail both on, user turns Tokens off, saved record has
                // both false.
                if (name == "Tokens")
                    saved = saved with
                    {
                        Mail = enabled &&
                            _state.Mail
                    };
                // Mail without Tokens is refused with a status message and nothing is saved.
                // Example: enabling Monitor while Tokens is off. The early return skips the
                // success status.
                if (saved.Mail && !saved.Tokens)
                {
                    _status.Text =
                        L.Get("S1677");
                    return;
                }
                // Turning Connections off has its own confirmation dialog.
                if (!enabled && name == "Connections" &&
                    !await AppDialogs.AlertAsync(
                        DialogOwner,
                        L.Get("PrivacyConnections"),
                        L.Get("CloudConnectionsDisable"),
                        L.Get("S0964"),
                        L.Get("S0994")))
                    return;
                // Turning Tokens or Calendar off asks the cleanup confirmation; Monitor and
                // Connections do not.
                if (!enabled &&
                    name is not ("Monitor" or "Connections") &&
                    !await ConfirmCleanupAsync())
                    return;
                _status.Text = L.Get("S1506");
                var updated =
                    await CloudAccountService.Current.SavePrivacyAsync(
                        saved);
                _state = updated;
            }
            else
            {
                // Local-only settings are written directly to their stores with no server call.
                if (name == "Sync")
                    PrivacyPreferences.CloudSync = enabled;
                else if (name == "Images")
                    MailContentSettings.LoadExternalImages = enabled;
                else if (name == "Documents")
                    PrivacyPreferences.Documents = enabled;
                else if (name == "AI")
                    PrivacyPreferences.AI = enabled;
                else if (name == "Logs")
                {
                    PrivacyPreferences.SaveLogs = enabled;
                    // Turning logs off also turns error reporting off, so reports are never on
                    // while logs are off.
                    if (!enabled)
                    {
                        ErrorReportingSettings.Mode =
                            ErrorReportingMode.Off;
                        ErrorReportPrompt.SettingsChanged();
                    }
                }
                else if (name == "Reports")
                {
                    ErrorReportingSettings.Mode = enabled
                        ? ErrorReportingMode.Automatic
                        : ErrorReportingMode.Off;
                    // Turning reports on forces logs on, which is the other half of the same rule.
                    if (enabled)
                        PrivacyPreferences.SaveLogs = true;
                    ErrorReportPrompt.SettingsChanged();
                }
                else if (name == "Performance")
                {
                    PerformanceSettings.Mode =
                        enabled
                            ? PerformanceMode.Send
                            : PerformanceMode.Disabled;
                    await PerformanceDiagnostics.ConfigureAsync();
                }
            }
            // Reached only when no branch returned early.
            _status.Text = L.Get("S1490");
            // After a Sync or Connections change, a sync runs if cloud sync is on. Otherwise, if
            // server Connections is on, the status says syncing is paused.
            if (name is "Connections" or "Sync")
            {
                if (PrivacyPreferences.CloudSync)
                    await CloudAccountService.Current.SyncAsync();
                else if (_state?.Connections == true)
                    _status.Text =
                        L.Get("CloudConnectionsSyncPaused");
            }
        }
        catch
        {
            // On any failure Maximum is cleared. Changes made before the failure are not undone.
            PrivacyPreferences.SetMaximum(false);
            _status.Text =
                L.Get("PrivacyPartialFailure");
        }
        finally
        {
            // Always clears busy and refreshes, so switches match the stores whether the operation
            // succeeded, was declined or failed.
            _busy = false;
            Apply();
        }
    }
}
