/*
 * Handles the page's mail connection lifecycle: starting, checking and stopping per-account IMAP
 * idle listeners, stopping the periodic sync worker, and refreshing the account list, header icon
 * and settings status labels. Idle services live in the shared `_idleServices` map under
 * provider-key, lowercased-email and folder keys, and each one calls back into the folder sync
 * when the inbox changes. Window events drive the flow: activation re-checks connections, resume
 * stops every listener, refreshes accounts, then restarts listeners and periodic sync, and
 * destroying cancels the mail lifetime token before shutting everything down in order.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Dispatching;
using VelriLia.Services;
using VelriLia.Models;
using VelriLia.ViewModels;
using System.Collections.Concurrent;
using System.Text.Json;

namespace VelriLia;

public partial class MainPage
{
    private async Task StopPeriodicSyncAsync()
    {
        // Cancel first so the worker's loop sees the token, then await it so no sync is still
        // running when the reference is cleared; cancellation surfacing from the await is expected
        // and swallowed.
        _periodicSyncCancellation?.Cancel();
        if (_periodicSyncWorker is not null)
        {
            try
            {
                await _periodicSyncWorker;
            }
            catch (OperationCanceledException)
            {
            }
        }
        _periodicSyncWorker = null;
    }

    private void SetHeaderLoading(bool isLoading)
    {
        // The spinner and search icon share one slot, so exactly one of them is visible at a time.
        StartupActivityIndicator.IsVisible = isLoading;
        StartupActivityIndicator.IsRunning = isLoading;
        SearchIconLabel.IsVisible = !isLoading;
    }

    private async Task MarkMessageAsReadAsync(MailMessageSummary message)
    {
        // Queue the read flag in the local cache first so the badge count drops at once,
        // independent of whether the server operation below can be queued.
        try { await _mailCacheService.QueueMarkAsReadAsync(message.AccountEmail, message.FolderId, message.RemoteUid); await RefreshNotificationBadgeAsync(); } catch (Exception ex) { await ErrorLogService.LogAsync(ex, "mail.mark-read.queue"); }
        try
        {
            // The provider template is copied with this message's account email so the queued
            // operation targets the right mailbox.
            var provider = MailProviders.GetByProviderName(message.ProviderName) with { AccountEmail = message.AccountEmail };
            await QueueMessageOperationAsync(provider, message, "mark-read");
            await MainThread.InvokeOnMainThreadAsync(() => message.IsUnread = false);
        }
        catch (Exception ex)
        {
            await ErrorLogService.LogAsync(ex, "mail.mark-read");
            // The unread flag is cleared locally even when queuing fails, so the list does not
            // keep showing the message as unread.
            await MainThread.InvokeOnMainThreadAsync(() => message.IsUnread = false);
        }
    }

    /// <summary>
    /// Converts the megabyte setting to bytes, e.g. 500 MB becomes 500 × 1024 × 1024 = 524,288,000;
    /// the long literals keep large settings from overflowing int.
    /// </summary>
    private Task EnforceMailCacheLimitsAsync()
        => _mailCacheService.EnforceLimitsAsync(MailCacheSettings.MaximumMessages, MailCacheSettings.MaximumMegabytes * 1024L * 1024L);

    private void StartIdle(MailProviderSettings provider, string email, string password)
    {
        var normalizedEmail = email.Trim().ToLowerInvariant();
        var connectionKey = provider.Key + ":" + normalizedEmail;
        // Accounts the user has explicitly disconnected are never re-attached, even when called
        // from resume or foreground checks.
        if (_disconnectedAccounts.ContainsKey(connectionKey)) return;
        var key = IdleServiceKey(provider, normalizedEmail);
        // GetOrAdd reuses an existing service for this account, so a restart calls Start on the
        // same instance rather than creating a second listener.
        var service = _idleServices.GetOrAdd(key, _ => new ImapIdleService());
        service.Start(provider, "inbox", email, password, async (client, requiresFullReconcile, token) =>
        {
            // On each idle notification the inbox is resynced over the idle client itself, then
            // folder counts and any visible rule folder are refreshed.
            await LoadCachedAndSyncFolderAsync(provider, "inbox", email, password, true, requiresFullReconcile, token, client);
            await UpdateFolderCountsAsync();
            await RefreshVisibleRuleFolderAsync();
        });
    }

    /// <summary>
    /// Trimming and lowercasing the email lets "User@X" and "user@x " map to the same listener.
    /// </summary>
    private static string IdleServiceKey(MailProviderSettings provider, string email)
        => $"{provider.Key}:{email.Trim().ToLowerInvariant()}:inbox";

    private async Task StopIdleAsync(MailProviderSettings provider)
    {
        var prefix = provider.AccountId + ":";
        var services = _idleServices.Where(item => item.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).Select(item => item.Value).ToList();
        await Task.WhenAll(services.Select(service => service.StopAsync()));
    }

    private Task StopAllIdleAsync()
        => Task.WhenAll(_idleServices.Values.Select(service => service.StopAsync()));

    private async Task EnsureForegroundMailConnectionsAsync()
    {
        // WaitAsync(0) does not block: if another check is already running, this call simply
        // returns. The gate is released in finally only after it was actually taken.
        if (_mailLifetimeCancellation.IsCancellationRequested || !await _foregroundMailConnectionGate.WaitAsync(0)) return;
        try
        {
            foreach (var provider in await _credentialService.GetAccountsAsync())
            {
                var email = await _credentialService.GetEmailAsync(provider);
                var password = await _credentialService.GetPasswordAsync(provider);
                // Accounts missing credentials or flagged as needing a fresh login are skipped
                // rather than retried here.
                if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password) || MailAccountHealth.NeedsLoginFor(provider.AccountId)) continue;
                var key = IdleServiceKey(provider, email);
                // A connected listener is left alone; a disconnected one is stopped first so
                // StartIdle can restart the same instance cleanly.
                if (_idleServices.TryGetValue(key, out var service) && service.IsConnected) continue;
                if (service is not null) await service.StopAsync();
                StartIdle(provider, email, password);
            }
        }
        catch (OperationCanceledException) when (_mailLifetimeCancellation.IsCancellationRequested) { }
        catch (Exception ex) { await ErrorLogService.LogAsync(ex, "mail.foreground-connection", offerReport: false); }
        finally { _foregroundMailConnectionGate.Release(); }
    }

    private async Task StartAllIdleServicesAsync()
    {
        foreach (var provider in await _credentialService.GetAccountsAsync())
        {
            try
            {
                var email = await _credentialService.GetEmailAsync(provider);
                var password = await _credentialService.GetPasswordAsync(provider);
                // Each account is tried separately so one account's credential failure is logged
                // without stopping the others from resuming.
                if (!string.IsNullOrWhiteSpace(email) && !string.IsNullOrWhiteSpace(password))
                    StartIdle(provider, email, password);
            }
            catch (Exception ex) { await ErrorLogService.LogAsync(ex, "mail.resume-account"); }
        }
    }

    private async Task RefreshAfterResumeAsync()
    {
        // A transient failure gets exactly one retry after one second; the delay throws if the
        // mail lifetime is cancelled in the meantime, and a second failure propagates.
        try { await RefreshConnectedAccountsAsync(); }
        catch (Exception error) when (!_mailLifetimeCancellation.IsCancellationRequested && MailConnectionRecovery.IsTransient(error))
        {
            await ErrorLogService.LogAsync(error, "mail.resume-retry", offerReport: false);
            await Task.Delay(1_000, _mailLifetimeCancellation.Token);
            await RefreshConnectedAccountsAsync();
        }
    }

    private async Task RefreshAccountRowsAsync()
    {
        _connectedAccounts = await _credentialService.GetAccountsAsync();
        BindableLayout.SetItemsSource(AccountsList, _connectedAccounts);
        if (BindingContext is InboxViewModel) ApplyMailAccountVisibility();
        UpdateEmptyAccountsState();
        // The overview scan is fire-and-forget so the account list updates without waiting for it.
        _ = _accountsOverview?.ScanAccountsAsync();
    }


    private void UpdateEmptyAccountsState()
    {
        EmptyAccountsState.IsVisible = _connectedAccounts.Count == 0;
        _ = RefreshNotificationBadgeAsync();
    }

    private void RestartAccountIconAnimation()
    {
        StopAccountIconAnimation();
        if (!IsMailListVisible || !_isWindowActive) return;
        AccountSyncIndicator.IsRunning = Volatile.Read(ref _activeMailSyncOperations) > 0;
        // Keeps one account per provider key, in list order, so two accounts of the same provider
        // show one icon.
        var providers = _connectedAccounts.GroupBy(account => account.Key).Select(group => group.First()).ToList();
        if (providers.Count == 0) { ApplyTopAccountIcon(null); return; }
        ApplyTopAccountIcon(providers[0]);
        // Animation only runs with at least two distinct providers; with one, the static icon set
        // above is final.
        if (providers.Count == 1 || !_isWindowActive) return;
        var cancellation = new CancellationTokenSource();
        _accountIconAnimationCancellation = cancellation;
        _ = AnimateAccountIconAsync(providers, cancellation.Token);
    }

    private async Task AnimateAccountIconAsync(IReadOnlyList<MailProviderSettings> providers, CancellationToken cancellationToken)
    {
        var index = 0;
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(2.5), cancellationToken);
                // Cycles through the providers, e.g. with three: 0→1, 1→2, 2→0, one transition
                // every 2.5 seconds until cancelled.
                var nextIndex = (index + 1) % providers.Count;
                await RunAccountIconTransitionAsync(providers[index], providers[nextIndex], cancellationToken);
                index = nextIndex;
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void StopAccountIconAnimation()
    {
        AccountSyncIndicator.IsRunning = false;
        _accountIconAnimationCancellation?.Cancel();
        _accountIconAnimationCancellation?.Dispose();
        _accountIconAnimationCancellation = null;
        // Aborting the named animation and resetting offsets puts the current icon back in place
        // and parks the incoming one 46 units to the side, the same rest state ApplyTopAccountIcon
        // sets.
        TopAccountIconBorder.AbortAnimation("AccountIconSlide");
        TopAccountIconContent.TranslationX = 0;
        TopAccountIncomingContent.TranslationX = 46;
    }

    private void ApplyTopAccountIcon(MailProviderSettings? provider)
    {
        TopAccountIconLabel.Text = GetProviderLetter(provider);
        // The generic mail icon appears only when the provider has no letter, which covers null
        // and unknown provider keys.
        TopAccountMailIcon.IsVisible = string.IsNullOrEmpty(TopAccountIconLabel.Text);
        TopAccountIconContent.TranslationX = 0;
        TopAccountIncomingLabel.Text = string.Empty;
        TopAccountIncomingMailIcon.IsVisible = false;
        TopAccountIncomingContent.TranslationX = 46;
        // With no provider the border uses the theme accent; otherwise the provider's own color
        // string is parsed.
        TopAccountIconBorder.BackgroundColor = provider is null ? ThemeService.Accent : Color.FromArgb(provider.ProviderColor);
    }

    private void NormalizeTopAccountIcon(MailProviderSettings? provider)
    {
        ApplyTopAccountIcon(provider);
    }

    private static string GetProviderLetter(MailProviderSettings? provider) => provider?.Key switch
    {
        "google" => "G",
        "mail" => "M",
        "yandex" => L.Get("S1695"),
        _ => string.Empty
    };

    private void ShowConnectionStatus(string message, bool error)
    {
        AccountConnectionStatus.Text = message;
        // SetAppThemeColor takes the light-theme color then the dark-theme one; the error flag
        // picks which pair is used.
        AccountConnectionStatus.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb(error ? "#B73B4A" : "#405F87"), Color.FromArgb(error ? "#FF6B6B" : "#B8CEE0"));
        AccountConnectionStatus.IsVisible = true;
    }

    /// <summary>
    /// Settings keys combine provider key and account email as stored, so each account keeps its
    /// own download preferences.
    /// </summary>
    private static string DownloadAllStorageKey(MailProviderSettings provider)
        => $"mail.{provider.Key}.{provider.AccountEmail}.download-all";

    private static string DownloadBodiesStorageKey(MailProviderSettings provider)
        => $"mail.{provider.Key}.{provider.AccountEmail}.download-bodies";

    private static string InternalDateStorageKey(MailProviderSettings provider)
        => $"mail.{provider.Key}.{provider.AccountEmail}.internal-date-v1";

    private void ShowSettingsStatus(string message, bool error)
    {
        AccountSettingsStatus.Text = message;
        AccountSettingsStatus.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb(error ? "#B73B4A" : "#405F87"), Color.FromArgb(error ? "#FF6B6B" : "#B8CEE0"));
        AccountSettingsStatus.IsVisible = true;
    }

    private async Task UpdateCleanupEstimateAsync(MailProviderSettings provider, string email)
    {
        // The provider is checked before and after the await so a result arriving after the user
        // switched to another account's settings is dropped.
        if (_settingsProvider != provider) return;
        CleanupDescriptionLabel.Text = L.Get("S1342");
        // The clear button stays disabled until an estimate with at least one message arrives,
        // including when the estimate fails.
        ClearHistoryButton.IsEnabled = false;
        try
        {
            var estimate = await _mailCacheService.GetCleanupEstimateAsync(email, 100);
            if (_settingsProvider != provider) return;
            _cleanupEstimate = estimate;
            CleanupDescriptionLabel.Text = _cleanupEstimate.MessageCount == 0
                ? L.Get("S1377")
                : L.F("S0159", _cleanupEstimate.MessageCount.ToString("N0", L.Culture), FormatDataSize(_cleanupEstimate.ApproximateBytes));
            ClearHistoryButton.IsEnabled = _cleanupEstimate.MessageCount > 0;
        }
        catch
        {
            if (_settingsProvider != provider) return;
            _cleanupEstimate = new(0, 0);
            CleanupDescriptionLabel.Text = L.Get("S0806");
        }
    }

    private static string FormatDataSize(long bytes)
    {
        string[] units = { L.Get("S0138"), L.Get("S0547"), L.Get("S0635"), L.Get("S0332") };
        // Negative sizes are clamped to zero. Example: 1536 divides once to 1.5 with unit index 1,
        // giving "1.5" plus the second unit; 500 stays at index 0 and prints with no decimals.
        double number = Math.Max(0, bytes); var unit = 0;
        // Division stops at the last unit, so very large sizes show as a large number of the
        // biggest unit.
        while (number >= 1024 && unit < units.Length - 1) { number /= 1024; unit++; }
        return unit == 0 ? $"{number:0} {units[unit]}" : $"{number:0.#} {units[unit]}";
    }

    private async void OnAccountVisibilityChanged(object? sender, CheckedChangedEventArgs e)
    {
        // Returns when the checkbox already matches the provider's state, so binding updates that
        // echo the same value do not trigger a reload.
        if (sender is not CheckBox { BindingContext: MailProviderSettings provider } || provider.IsEnabled == e.Value) return;
        DiagnosticTrail.Record(DiagnosticAction.AccountFilterChanged);
        // Leaving the home scope restores the plain folder title before the scope is cleared.
        if (_homeMailScope is not null) CurrentFolderTitleLabel.Text = MailFolderIds.GetDisplayName(_selectedFolderId);
        _homeMailScope = null;
        ProfileStorage.Set("mail.account." + provider.AccountId + ".visible", e.Value);
        _ = RefreshMarkAllReadBannerAsync();
        if (BindingContext is InboxViewModel) ApplyMailAccountVisibility();
        try
        {
            await ReloadSelectedFolderFromCacheAsync();
        }
        catch (Exception ex) { await ErrorLogService.LogAsync(ex, "mail.cache.accounts", offerReport: false); }
    }

    private void AttachWindowLifecycle()
    {
        // ReferenceEquals keeps handlers from being attached twice to the same window on repeated
        // page appearances.
        if (Window is null || ReferenceEquals(_applicationWindow, Window)) return;
        _applicationWindow = Window;
        _applicationWindow.Activated += OnWindowActivated;
        _applicationWindow.Deactivated += OnWindowDeactivated;
        _applicationWindow.Resumed += OnWindowResumed;
        _applicationWindow.Destroying += OnWindowDestroying;
        WindowsTrayService.Initialize(_applicationWindow);
    }

    private void OnWindowActivated(object? sender, EventArgs e)
    {
        DiagnosticTrail.Record(DiagnosticAction.WindowActive);
        // Connections are only re-checked on a real inactive-to-active transition, and only once
        // any idle listener has been created.
        var wasInactive = !_isWindowActive;
        _isWindowActive = true;
        RestartAccountIconAnimation();
        CloudAccountService.Current.SyncAsync();
        if (wasInactive && _idleServices.Count > 0) _ = EnsureForegroundMailConnectionsAsync();
    }

    private void OnWindowDeactivated(object? sender, EventArgs e)
    {
        DiagnosticTrail.Record(DiagnosticAction.WindowInactive);
        _isWindowActive = false;
        StopAccountIconAnimation();
    }

    private async void OnWindowResumed(object? sender, EventArgs e)
    {
        await RefreshAndRestartIdleAsync();
    }

    private async void OnWindowDestroying(object? sender, EventArgs e)
    {
        // The lifetime token is cancelled first so resume, foreground checks and retries stop
        // starting new work while shutdown proceeds.
        _mailLifetimeCancellation.Cancel();
        AppUpdateService.Current.Changed -= OnUpdateServiceChanged;
        _bodyLoadCancellation?.Cancel();
        _cloudTimer?.Stop();
        CloudAccountService.Current.DataApplied -= OnCloudDataAppliedAsync;
        CloudAccountService.Current.Changed -= OnCloudStatusChanged;
        _isWindowActive = false;
        StopAccountIconAnimation();
        // Listeners and periodic sync are stopped before diagnostics are flushed and the IMAP
        // service is disposed last, since both may still use it.
        await StopAllIdleAsync();
        await StopPeriodicSyncAsync();
        await ImapDiagnostics.FlushAsync();
        await _imapMailService.DisposeAsync();
    }

    private async Task RefreshAndRestartIdleAsync()
    {
        // Overlapping resume events are skipped rather than queued, using the same non-blocking
        // gate pattern as the foreground check.
        if (!await _resumeSyncGate.WaitAsync(0)) return;
        try
        {
            // All listeners are stopped before the refresh so it does not compete with them for
            // connections.
            await StopAllIdleAsync();
            if (_mailLifetimeCancellation.IsCancellationRequested) return;
            try { await RefreshAfterResumeAsync(); }
            finally
            {
                // Listeners are restarted in finally so a failed refresh still leaves accounts
                // listening, unless the page is shutting down.
                if (!_mailLifetimeCancellation.IsCancellationRequested) await StartAllIdleServicesAsync();
            }
        }
        catch (Exception ex) { await ErrorLogService.LogAsync(ex, "mail.resume-sync"); }
        finally
        {
            // Periodic sync restarts whenever the resume ran and the page is still alive, even
            // after a logged failure.
            if (!_mailLifetimeCancellation.IsCancellationRequested) StartPeriodicSync();
            _resumeSyncGate.Release();
        }
    }
}
