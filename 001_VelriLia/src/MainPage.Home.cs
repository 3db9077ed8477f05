using System.Text.Json;
using VelriLia.Models;
using VelriLia.Services;
using VelriLia.ViewModels;
using VelriLia.Views;

namespace VelriLia;

public partial class MainPage
{
    private void InitializeHome()
    {
        _homeRefresh = new UiRefreshCoordinator(
            action => MainThread.InvokeOnMainThreadAsync(action),
            () => _homeAttached && HomeDashboard.IsVisible,
            RefreshHomeOnUiThreadAsync);
        HomeDashboard.SettingsRequested += OpenWidgetSettings;
        HomeDashboard.NavigateRequested += section =>
        {
            switch (section)
            {
                case "mail": OnMailTabTapped(this, new TappedEventArgs(null)); break;
                case "calendar": OnCalendarTabTapped(this, new TappedEventArgs(null)); break;
                case "settings": OnMoreTabTapped(this, new TappedEventArgs(null)); break;
                case "documents": OnDocumentsTabTapped(this, new TappedEventArgs(null)); break;
                case "assistant": OnAssistantTabTapped(this, new TappedEventArgs(null)); break;
            }
        };
        HomeDashboard.MailRequested += OpenHomeMail;
        HomeDashboard.EntryRequested += async entry =>
        {
            try
            {
                LeaveAssistant();
                LeaveDocuments();
                CloseMessageDetail(resizeWindow: true);
                MailPanel.IsVisible = MorePanel.IsVisible = false;
                CalendarPanel.IsVisible = true;
                _isCalendarOpen = true;
                _isMoreOpen = false;
                _calendarGroupsMode = false;
                _selectedCalendarDate = entry.Date;
                // The displayed month is pinned to the first day so month building starts from the
                // entry's month.
                _displayedCalendarMonth = new DateTime(entry.Date.Year, entry.Date.Month, 1);
                SetCalendarModeAppearance();
                OpenCalendarDetail();
                await BuildCalendarMonthAsync();
                await LoadSelectedCalendarDayAsync();
            }
            catch (Exception ex)
            {
                await ErrorLogService.LogAsync(ex, "home.open-calendar", offerReport: true);
            }
        };
        HomeDashboard.CompleteRequested += async entry =>
        {
            // The flag blocks a second confirmation dialog while one is open; it is reset in
            // finally so a cancel or error never leaves completion locked.
            if (_calendarTaskConfirmationOpen)
                return;
            _calendarTaskConfirmationOpen = true;
            try
            {
                if (!await AppDialogs.AlertAsync(
                    this,
                    L.Get("S0329"),
                    entry.Title,
                    L.Get("S0327"),
                    L.Get("S0994")))
                {
                    return;
                }
                await _calendarService.SetCompletedAsync(entry.Entry.Id, entry.Date, true);
                await RefreshHomeAsync();
            }
            catch (Exception ex)
            {
                await ErrorLogService.LogAsync(ex, "home.complete-task", offerReport: true);
            }
            finally
            {
                _calendarTaskConfirmationOpen = false;
            }
        };
        var timer = Dispatcher.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(30);
        timer.Tick += async (_, _) =>
        {
            // The timer keeps ticking while hidden or inactive but skips the refresh, so no
            // background work runs for an invisible dashboard.
            if (HomeDashboard.IsVisible && _isWindowActive)
                await RefreshHomeSafelyAsync();
        };
        Loaded += (_, _) =>
        {
            _homeAttached = true;
            BottomNavigationLayout.HomeRequested += ShowHome;
            HomeWidgetSettings.Changed += HomeChanged;
            ThemeService.Changed += HomeChanged;
            timer.Start();
        };
        Unloaded += (_, _) =>
        {
            _homeAttached = false;
            // Bumping the generation on unload makes any refresh still awaiting data bail out
            // before it touches the detached dashboard.
            _homeGeneration++;
            BottomNavigationLayout.HomeRequested -= ShowHome;
            HomeWidgetSettings.Changed -= HomeChanged;
            ThemeService.Changed -= HomeChanged;
            timer.Stop();
        };
    }
    /// <summary>
    /// Settings and theme events may arrive off the UI thread, so the refresh is marshalled to the
    /// main thread before touching views.
    /// </summary>
    private void HomeChanged() => MainThread.BeginInvokeOnMainThread(async () => await RefreshHomeSafelyAsync());
    private async Task RefreshHomeSafelyAsync()
    {
        try { await RefreshHomeAsync(); }
        catch (Exception ex) { await ErrorLogService.LogAsync(ex, "ui.home.background", offerReport: true); }
    }
    private async void ShowHome()
    {
        DiagnosticTrail.Record(DiagnosticAction.OpenHome);
        LeaveAssistant();
        LeaveDocuments();
        CloseMessageDetail(resizeWindow: true);
        CloseCalendarDetail(resizeWindow: true);
        _isCalendarOpen = _isMoreOpen = false;
        MailPanel.IsVisible = CalendarPanel.IsVisible = MorePanel.IsVisible = false;
        CalendarEntryEditorPanel.IsVisible = CalendarMonthPickerPanel.IsVisible = SettingsSelectOverlay.IsVisible = false;
        HomeDashboard.IsVisible = true;
        await RefreshHomeAsync();
    }
    private async void OpenWidgetSettings()
    {
        DiagnosticTrail.Record(DiagnosticAction.WidgetSettingsOpened);
        // An already open modal blocks a second settings page from stacking on top of it.
        if (Navigation.ModalStack.Count != 0) return;
        try
        {
            var accounts = await WidgetAccountsAsync();
            await Navigation.PushModalAsync(new HomeWidgetsPage(accounts));
        }
        catch (Exception ex) { await ErrorLogService.LogAsync(ex, "home.settings", offerReport: true); }
    }

    private async Task OpenWidgetSettingsEmbeddedAsync()
    {
        var section = SettingsCatalog.Sections.First(item => item.Id == "widgets");
        var title = section.Title;
        var accounts = await WidgetAccountsAsync();
        await OpenEmbeddedSettingsAsync("widgets", title, new HomeWidgetsPage(accounts));
    }

    private async Task<IReadOnlyList<string>> WidgetAccountsAsync()
    {
        var accounts = new List<string>();
        foreach (var profile in await _credentialService.GetAccountsAsync())
        {
            var account = await _credentialService.GetEmailAsync(profile);
            if (!string.IsNullOrWhiteSpace(account)) accounts.Add(account);
        }
        return accounts;
    }
    private void OnWidgetSettingsTapped(object sender, TappedEventArgs e) => OpenWidgetSettings();
    private async void OpenHomeMail(string account)
    {
        try
        {
            LeaveAssistant();
            LeaveDocuments();
            CloseMessageDetail(resizeWindow: true);
            CloseCalendarDetail(resizeWindow: true);
            _isCalendarOpen = _isMoreOpen = false;
            MailPanel.IsVisible = true;
            CalendarPanel.IsVisible = CalendarEntryEditorPanel.IsVisible = CalendarMonthPickerPanel.IsVisible = MorePanel.IsVisible = false;
            _selectedLocalFolderId = null;
            _selectedFolderId = "inbox";
            _homeMailScope = account;
            ApplyMailAccountVisibility();
            // An empty account means all accounts, shown under the generic title.
            CurrentFolderTitleLabel.Text = account.Length == 0 ? L.Get("S0285") : account;
            SearchEntry.Text = "";
            if (BindingContext is InboxViewModel model) model.SetFolder("inbox");
            UpdateFolderSelection();
            await ReloadSelectedFolderFromCacheAsync();
        }
        catch (Exception ex) { await ErrorLogService.LogAsync(ex, "home.open-mail", offerReport: true); }
    }
    private Task RefreshHomeAsync() => _homeRefresh.RequestAsync();
    private async Task RefreshHomeOnUiThreadAsync()
    {
        using var trace = PerformanceTrace.Measure(PerformanceOperation.HomeRefresh);
        if (!_homeAttached || !HomeDashboard.IsVisible) return;
        // Each pass takes a new generation so any earlier pass still awaiting data discards itself
        // at the check after loading.
        var generation = ++_homeGeneration;
        try
        {
            var widgets = HomeWidgetSettings.Load();
            var accounts = new List<string>();
            var providers = new Dictionary<string, MailProviderSettings>(StringComparer.OrdinalIgnoreCase);
            if (widgets.Any(x => x.Type == "mail"))
            {
                foreach (var provider in await _credentialService.GetAccountsAsync())
                {
                    var account = await _credentialService.GetEmailAsync(provider);
                    if (string.IsNullOrWhiteSpace(account)) continue;
                    accounts.Add(account);
                    providers[account] = provider;
                }
            }
            // Two profiles resolving to the same address differing only in case collapse to one
            // entry; the providers map keeps the last profile seen for that address.
            accounts = accounts.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var hasMail = widgets.Any(x => x.Type == "mail");
            var groups = hasMail ? await _mailCacheService.GetUnreadNotificationGroupsAsync() : Array.Empty<MailCacheService.UnreadNotificationGroup>();
            var settings = MailNotificationSettings.Load();
            var senders = settings.Senders.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Rules are loaded only in folder mode and kept when global or bound to a configured
            // account, so rules of removed accounts do not inflate counts.
            var rules = hasMail && settings.Mode == MailNotificationMode.Folders
                ? (await _mailRuleService.GetRulesAsync()).Where(r => r.AccountEmail is null || accounts.Contains(r.AccountEmail, StringComparer.OrdinalIgnoreCase)).ToList()
                : new List<MailRoutingRule>();
            var matchedGroups = (await _mailCacheService.GetRuleUnreadGroupsAsync(rules)).ToDictionary(
                g => (g.AccountEmail, g.FolderId, g.SenderAddress),
                g => g.MessageCount);
            var calendar = new Dictionary<string, List<CalendarEntryOccurrence>>();
            foreach (var widget in widgets.Where(x => x.Type == "calendar"))
                calendar[widget.Id] = await _calendarService.GetWidgetOccurrencesAsync(widget, DateTime.Today);
            // Awaits above can let a newer refresh start or the page detach; the generation bump
            // at the top makes this stale pass drop its results instead of overwriting a newer
            // render.
            if (generation != _homeGeneration || !_homeAttached || !HomeDashboard.IsVisible) return;
            var mail = widgets.Where(w => w.Type == "mail").ToDictionary(w => w.Id, w =>
            {
                // A widget bound to an account shows all its groups; an unbound widget shows every
                // group when it has a sender mode, otherwise only senders listed in notification
                // settings or on the widget.
                var rows = groups.Where(g => (w.Account.Length == 0 || g.AccountEmail.Equals(w.Account, StringComparison.OrdinalIgnoreCase)) &&
                                             (w.Account.Length > 0 || w.SenderMode != MailWidgetSenderMode.None || senders.Contains(g.SenderAddress) || w.SenderAddresses.Contains(g.SenderAddress, StringComparer.OrdinalIgnoreCase)));
                // Where a routing rule matched the same account, folder and sender with a positive
                // count, that count replaces the group's own count; zero or missing keeps the
                // group's count.
                return rows.Select(g => matchedGroups.TryGetValue((g.AccountEmail, g.FolderId, g.SenderAddress), out var matched) && matched > 0
                    ? g with { MessageCount = matched }
                    : g).ToList();
            });
            var snapshot = JsonSerializer.Serialize(new
            {
                Widgets = widgets,
                Dark = ThemeService.IsDark,
                Today = DateTime.Today,
                Mail = mail.Select(p => new
                {
                    WidgetId = p.Key,
                    Rows = p.Value.Select(g => new
                    {
                        g.AccountEmail,
                        g.MessageCount,
                        ModifiedTicks = g.ModifiedUtc.Ticks,
                        SenderAddress = g.SenderAddress.ToLowerInvariant(),
                        SenderName = g.SenderName ?? ""
                    })
                }),
                Calendar = calendar.Select(p => new
                {
                    WidgetId = p.Key,
                    Entries = p.Value
                })
            });
            // The serialized snapshot covers widgets, theme, date, mail rows and calendar entries;
            // if none changed the render is skipped to avoid rebuilding identical views every 30
            // seconds.
            if (_homeSnapshot.Matches(snapshot)) return;
            DiagnosticTrail.Record(DiagnosticAction.HomeRenderStart);
            HomeDashboard.BeginRender();
            foreach (var widget in widgets)
            {
                // Every non-calendar widget is treated as mail; mail only has keys for type
                // "mail", so any other type would throw here and fall into the failure view.
                if (widget.Type == "calendar") HomeDashboard.Calendar(widget, calendar[widget.Id]);
                else HomeDashboard.Mail(widget, mail[widget.Id], providers);
            }
            if (widgets.Count == 0) HomeDashboard.Empty();
            _homeSnapshot.Commit(snapshot);
            DiagnosticTrail.Record(DiagnosticAction.HomeRenderEnd);
        }
        catch (Exception ex)
        {
            // Clearing the snapshot forces the next refresh to render fully, even if its data
            // equals what was last committed before the failure.
            _homeSnapshot.Invalidate();
            await ErrorLogService.LogAsync(ex, "home.widgets", offerReport: true);
            try
            {
                // The error view is shown only if this pass is still current and visible, so a
                // stale failure cannot replace a newer successful render.
                if (generation == _homeGeneration && _homeAttached && HomeDashboard.IsVisible) HomeDashboard.Failure();
            }
            catch (Exception fallbackEx) { await ErrorLogService.LogAsync(fallbackEx, "home.widgets.error-view", offerReport: true); }
        }
    }
    private void OnCloseDetailTapped(object sender, EventArgs e)
    {
        CloseMessageDetail(resizeWindow: false);
        if (_isAssistantOpen) LayoutAssistant();
        else { if (_isCalendarOpen) _rememberCalendarDetail = false; CloseCalendarDetail(resizeWindow: true); }
    }
    private async Task<List<MailCacheService.UnreadTarget>> CurrentUnreadAsync(string folder, int? localFolder)
    {
        var enabled = await MainThread.InvokeOnMainThreadAsync(() => _connectedAccounts.Where(a => a.IsEnabled).Select(a => a.AccountEmail).ToHashSet(StringComparer.OrdinalIgnoreCase));
        var keys = localFolder is null ? null : await _mailCacheService.GetRuleUnreadKeysAsync(await _mailRuleService.GetFolderViewRulesAsync(localFolder.Value));
        // A local folder view filters the inbox by its rule keys; otherwise the selected server
        // folder is used directly.
        return (await _mailCacheService.GetUnreadTargetsAsync(localFolder is null ? folder : "inbox"))
            .Where(r => enabled.Contains(r.AccountEmail) && (keys is null || keys.Contains(r.CacheKey)))
            .ToList();
    }
    private async Task RefreshMarkAllReadBannerAsync()
    {
        // Each call takes a newer version; the UI update below applies only if no later call
        // started and the folder selection is unchanged.
        var version = Interlocked.Increment(ref _markAllVersion);
        if (!await MainThread.InvokeOnMainThreadAsync(() => IsMailListVisible)) return;
        try
        {
            var folder = _selectedFolderId;
            var local = _selectedLocalFolderId;
            var rows = await CurrentUnreadAsync(folder, local);
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // The unread query ran off the UI thread, so the folder or view may have changed
                // meanwhile; a stale result must not toggle the banner.
                if (version != _markAllVersion || folder != _selectedFolderId || local != _selectedLocalFolderId || !IsMailListVisible) return;
                // The banner stays hidden while a mark-all or bulk operation runs or a selection
                // exists, even with unread rows.
                MarkAllReadBanner.IsVisible = !_markAllBusy && !_bulkBusy && _bulkSelection.Count == 0 && rows.Count > 0;
            });
        }
        catch (Exception ex) { await ErrorLogService.LogAsync(ex, "mail.bulk-read.count", offerReport: true); }
    }
    private void StartMailBodyPrefetch(MailProviderSettings provider, string email, string password)
    {
        // Normalizing the email first gives the same account id for differently cased or padded
        // input, so the dedup key below matches.
        provider = provider with { AccountEmail = email.Trim().ToLowerInvariant() };
        var key = provider.AccountId;
        // Only one prefetch runs per account; the entry is removed in finally so a later call can
        // start again after this one ends.
        if (!_mailBodyPrefetchAccounts.TryAdd(key, 0)) return;
        _ = Task.Run(async () =>
        {
            try
            {
                if (_mailLifetimeCancellation.IsCancellationRequested || !ProfileStorage.Get(DownloadBodiesStorageKey(provider), false)) return;
                var targets = await _mailCacheService.GetMissingBodyTargetsAsync(email, 100);
                foreach (var target in targets)
                {
                    // The setting is rechecked per message so turning off body download stops the
                    // loop promptly.
                    if (_mailLifetimeCancellation.IsCancellationRequested || !ProfileStorage.Get(DownloadBodiesStorageKey(provider), false)) return;
                    try
                    {
                        var state = await _mailCacheService.GetSyncStateAsync(email, target.FolderId);
                        if (state is null || state.UidValidity == 0) continue; // preserve the invariant: no UIDVALIDITY means no UID identity
                        var loaded = await MailNetworkRecovery.ReadAsync(
                            provider.AccountId + ":body-prefetch:" + target.FolderId,
                            ct => _imapMailService.LoadMessageAsync(provider, target.FolderId, email, password, target.RemoteUid, ct, state.UidValidity, markAsRead: false),
                            _mailLifetimeCancellation.Token);
                        // Ignore the result if sync changed UIDVALIDITY while it was loaded.
                        if ((await _mailCacheService.GetSyncStateAsync(email, target.FolderId))?.UidValidity != state.UidValidity) continue;
                        await _mailCacheService.SavePrefetchedBodyAsync(loaded, state.UidValidity);
                        await MainThread.InvokeOnMainThreadAsync(() =>
                        {
                            if (BindingContext is InboxViewModel model)
                                model.UpdateCachedPreview(email, target.FolderId, target.RemoteUid, loaded.Preview);
                        });
                        // Leave read-connection capacity for user clicks and real-time updates.
                        await Task.Delay(100, _mailLifetimeCancellation.Token);
                    }
                    catch (OperationCanceledException) when (_mailLifetimeCancellation.IsCancellationRequested) { return; }
                    catch (Exception ex) when (MailConnectionRecovery.IsTransient(ex))
                    {
                        // A transient network error ends the whole run rather than retrying each
                        // remaining message against a failing connection; other errors skip only
                        // that message.
                        await ErrorLogService.LogAsync(ex, "mail.body-prefetch.network", offerReport: false);
                        return;
                    }
                    catch (Exception ex) { await ErrorLogService.LogAsync(ex, "mail.body-prefetch.message", offerReport: false); }
                }
                // Limits are enforced after the batch so newly saved bodies count against the
                // cache size.
                await EnforceMailCacheLimitsAsync();
            }
            catch (OperationCanceledException) when (_mailLifetimeCancellation.IsCancellationRequested) { }
            catch (Exception ex)
            {
                await ErrorLogService.LogAsync(ex, "mail.body-prefetch", offerReport: false);
            }
            finally
            {
                _mailBodyPrefetchAccounts.TryRemove(key, out _);
            }
        });
    }
    private void PreloadMoveFolders() => _preloadedMoveFolders = _mailRuleService.GetFoldersAsync();

}
