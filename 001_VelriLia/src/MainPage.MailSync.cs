/*
 * Keeps each mail account's cache in step with its IMAP server and redraws the mail list from that
 * cache. Every folder sync goes through LoadCachedAndSyncFolderAsync, which holds the account's
 * semaphore while it writes new headers, flags and dates to the cache and filters new inbox mail,
 * then reloads the visible window on the main thread. SyncAllFoldersAsync,
 * SynchronizeSelectedFolderAsync, the five-minute periodic worker, pull-to-refresh and the outbox
 * migration all feed accounts into that method. BeginMailSync and EndMailSync share one counter
 * that drives the header indicator, and cancelling _mailLifetimeCancellation ends the linked
 * syncs.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using VelriLia.Models;
using VelriLia.Services;
using VelriLia.ViewModels;

namespace VelriLia;

public partial class MainPage
{
    /// <summary>One lock per account, shared by folder syncs, rule changes and undo moves.</summary>
    private SemaphoreSlim GetMailSyncLock(string accountEmail)
        => _mailSyncLocks.GetOrAdd(accountEmail.Trim(), _ => new SemaphoreSlim(1, 1));

    /// <summary>
    /// Called from worker threads, so the counter changes atomically and the indicator is updated
    /// through the main thread.
    /// </summary>
    private void BeginMailSync()
    {
        Interlocked.Increment(ref _activeMailSyncOperations);
        // The indicator only starts while the mail list is visible and the window is active.
        MainThread.BeginInvokeOnMainThread(() => AccountSyncIndicator.IsRunning = IsMailListVisible && _isWindowActive);
    }

    private void EndMailSync()
    {
        // An unmatched EndMailSync would push the count to -1; it is reset to 0 so a later
        // BeginMailSync still shows the indicator correctly.
        if (Interlocked.Decrement(ref _activeMailSyncOperations) < 0) Interlocked.Exchange(ref _activeMailSyncOperations, 0);
        // The indicator stays on while any other sync is still counted.
        MainThread.BeginInvokeOnMainThread(() => AccountSyncIndicator.IsRunning = Volatile.Read(ref _activeMailSyncOperations) > 0 && IsMailListVisible);
    }

    /// <summary>
    /// Syncs one folder of one account into the cache under the account's sync lock, applies the
    /// automation rules to new inbox mail and then redraws the visible list from the cache.
    /// </summary>
    private async Task LoadCachedAndSyncFolderAsync(MailProviderSettings provider, string folderId, string email, string password,
        bool showRefreshing = true, bool forceFullReconcile = false, CancellationToken cancellationToken = default,
        MailKit.Net.Imap.ImapClient? client = null)
    {
        // The sync stops when either the caller's token or the page lifetime token is cancelled.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _mailLifetimeCancellation.Token);
        var token = linked.Token;
        provider = provider with { AccountEmail = email.Trim().ToLowerInvariant() };
        var syncLock = GetMailSyncLock(email);
        // The counter and header spinner start only after the lock is held; a cancelled wait
        // leaves both untouched, and the finally below only runs once the lock was taken.
        await syncLock.WaitAsync(token);
        BeginMailSync();
        if (showRefreshing) await MainThread.InvokeOnMainThreadAsync(() => SetHeaderLoading(true));
        HashSet<uint> filtered = [];
        MailMessageSummary[] incoming = [];
        try
        {
            // A folder never synced before starts from an empty state for this account and folder.
            var state = await _mailCacheService.GetSyncStateAsync(email, folderId)
                ?? new MailSyncState { AccountEmail = provider.AccountEmail, FolderId = folderId };
            var known = await _mailCacheService.GetKnownUidsAsync(email, folderId);
            // Recorded before the sync adds anything: with cached UIDs {3, 7, 12} this is 12, and
            // the filters and the new-mail check later compare against it.
            var highestKnownUid = known.Count == 0 ? 0u : known.Max();
            // A folder whose dates were stored before internal dates were used gets one full pass.
            var fullReconcile = forceFullReconcile || !ProfileStorage.Get(InternalDateStorageKey(provider), false);
            var result = await LoadInboxForSyncAsync(provider, folderId, email, password, known, state,
                ProfileStorage.Get(DownloadAllStorageKey(provider), false), fullReconcile, token);
            // A changed UIDVALIDITY means the server renumbered the folder, so the old UIDs no
            // longer identify messages: the folder cache is emptied and the highest known UID
            // drops to 0.
            if (result.UidValidityChanged)
            {
                await _mailCacheService.ClearFolderAsync(email, folderId);
                known.Clear();
                highestKnownUid = 0;
            }
            // New headers are saved before the flag and date states are applied, so those states
            // can reach the just-saved messages too.
            await _mailCacheService.SaveMessagesAsync(email, result.NewMessages);
            await _mailCacheService.ApplySyncStatesAsync(email, folderId, result.UnreadStates, result.FlaggedStates, result.ReceivedDates);
            if (result.DidFullReconcile)
            {
                // Only a full reconcile returns the complete server UID list, so only then are
                // cached messages that the server no longer has removed.
                await _mailCacheService.RemoveMissingMessagesAsync(email, folderId, result.ServerUids);
                MarkInternalDateStored(provider);
            }
            // Adding the new UIDs keeps the missing-header load below from fetching them a second
            // time.
            known.UnionWith(result.NewMessages.Select(message => message.RemoteUid));
            // With download-all on, the remaining older headers are loaded once per folder;
            // setting AllHeadersLoaded stops later syncs from repeating it.
            if (ProfileStorage.Get(DownloadAllStorageKey(provider), false) && !state.AllHeadersLoaded)
            {
                await LoadMissingHeadersForSyncAsync(provider, folderId, email, password, known, token);
                state.AllHeadersLoaded = true;
            }
            // The key joins the normalized address and folder id as "address:folder".
            state.StateKey = $"{provider.AccountEmail}:{folderId}";
            state.UidValidity = result.UidValidity;
            state.HighestModSeq = result.HighestModSeq;
            // Max keeps the last seen UID from moving backwards when a sync reports a lower value.
            state.LastSeenUid = Math.Max(state.LastSeenUid, result.LastSeenUid);
            state.LastSyncUtcTicks = DateTime.UtcNow.Ticks;
            await _mailCacheService.SaveSyncStateAsync(state);
            // Automation rules run only on the inbox, over mail above the UID that was highest
            // before this sync.
            if (folderId == MailFolderIds.Inbox)
                filtered = await ApplyMailFiltersAsync(provider, email, password, result.UidValidity, highestKnownUid, token);
            // Only arrivals that are new and were not handled by a filter count for the antivirus
            // and notification steps below.
            incoming = result.NewMessages.Where(message => IsNewAndNotFiltered(message, highestKnownUid, filtered)).ToArray();
        }
        finally
        {
            // Releasing in finally keeps a failed sync from blocking the account's later syncs and
            // keeps the counter balanced.
            syncLock.Release();
            EndMailSync();
            if (showRefreshing) MainThread.BeginInvokeOnMainThread(() => SetHeaderLoading(false));
        }
        // Runs after the lock is released. The list is reloaded only while this folder is visible
        // and no search is shown, so search results are not replaced.
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            if (GetVisibleInboxViewModel(folderId) is not null && !SearchHeader.IsVisible)
                await LoadMailWindowAsync(showRefreshing: false);
            if (incoming.Length > 0) CreateAutomaticAntivirusStarter(incoming)();
        });
        // Runs after every folder sync; whether bodies are fetched depends on the account's
        // settings.
        StartMailBodyPrefetch(provider, email, password);
        // The badge is refreshed only when new unfiltered mail arrived.
        if (incoming.Length > 0) await RefreshNotificationBadgeAsync();
    }

    /// <summary>
    /// Syncs the inbox, sent and spam folders of an account; with discoverFolders the server's
    /// additional folders are read into the folder catalog first.
    /// </summary>
    private async Task SyncAllFoldersAsync(MailProviderSettings provider, string email, string password,
        bool showRefreshing = true, bool discoverFolders = false)
    {
        provider = provider with { AccountEmail = email.Trim().ToLowerInvariant() };
        if (discoverFolders)
        {
            // A discovery failure is logged and the fixed folders still sync; a cancellation is
            // not caught and ends the whole call.
            try { MailFolderCatalog.Save(provider.AccountEmail, await DiscoverAdditionalFoldersAsync(provider, email, password, _mailLifetimeCancellation.Token)); }
            catch (Exception error) when (error is not OperationCanceledException) { await ErrorLogService.LogAsync(error, "mail.folders.discovery", null, false); }
        }
        // Fixed folders plus the account's own incoming folders, with Distinct so a folder listed
        // in both is synced once; the folders run one after another.
        foreach (var folderId in MailFolderIds.All.Concat(MailFolderIds.IncomingFor(provider.AccountEmail)).Distinct())
            await LoadCachedAndSyncFolderAsync(provider, folderId, email, password, showRefreshing);
        await UpdateFolderCountsAsync();
    }

    /// <summary>Syncs the selected folder for every connected account after the cached list is shown.</summary>
    private async void SynchronizeSelectedFolderAsync(string folderId)
    {
        try
        {
            foreach (var provider in await _credentialService.GetAccountsAsync())
            {
                var credential = await _credentialService.GetAsync(provider);
                // Accounts without a stored password, or that need a new login, are skipped rather
                // than failing the loop.
                if (credential is null || string.IsNullOrWhiteSpace(credential.Password) || MailAccountHealth.NeedsLoginFor(provider.AccountId)) continue;
                // A server-bound folder id is synced only for the account that owns it; an id that
                // is not server-bound is synced for every account.
                foreach (var folder in MailFolderIds.ViewFolders(folderId).Where(id => !MailFolderIds.TryGetServer(id, out var owner, out _) || owner.Equals(credential.Email, StringComparison.OrdinalIgnoreCase)))
                    await LoadCachedAndSyncFolderAsync(provider, folder, credential.Email, credential.Password);
            }
            await UpdateFolderCountsAsync();
        }
        catch (OperationCanceledException) when (_mailLifetimeCancellation.IsCancellationRequested) { }
        catch (Exception error) { await ErrorLogService.LogAsync(error, "mail.folder.sync", null, false); }
    }

    /// <summary>
    /// Folder counts come from a refresh of the folder menu, which redraws the menu along with
    /// them.
    /// </summary>
    private Task UpdateFolderCountsAsync() => RequestFolderMenuRefreshAsync(true);

    private Task RefreshCurrentMessageListAfterSyncAsync() => MainThread.InvokeOnMainThreadAsync(async () =>
    {
        if (IsMailListVisible && !SearchHeader.IsVisible) await LoadMailWindowAsync(showRefreshing: false);
    });

    /// <summary>
    /// Loads the visible window of the selected folder from the cache, one keyset page per enabled
    /// account. keepCurrentItems appends the next page; preserveWindow reloads as many rows as
    /// were shown before.
    /// </summary>
    private async Task LoadMailWindowAsync(bool showRefreshing = true, bool keepCurrentItems = false, bool preserveWindow = true)
    {
        if (BindingContext is not InboxViewModel viewModel) return;
        // Starting a reload cancels the one before it, so only the newest reload writes to the
        // list.
        _mailCacheReloadCancellation?.Cancel();
        var cancellation = _mailCacheReloadCancellation = new CancellationTokenSource();
        var token = cancellation.Token;
        _mailPageLoading = true;
        if (showRefreshing) SetHeaderLoading(true);
        try
        {
            var scope = MailWindowScope(viewModel);
            var localFolder = _selectedLocalFolderId;
            var rules = localFolder is int id ? await _mailRuleService.GetFolderViewRulesAsync(id) : null;
            var query = new MailSearchQuery
            {
                FolderId = localFolder is null ? _selectedFolderId : MailFolderIds.Inbox,
                OnlyUnread = viewModel.OnlyUnread,
                OnlyFlagged = viewModel.OnlyFlagged,
                OnlyAttachments = viewModel.OnlyAttachments,
                OnlyUnscanned = viewModel.OnlyUnscanned,
            };
            var enabled = viewModel.EnabledAccounts;
            var batches = new List<(string ProviderName, string AccountEmail, string FolderId, IReadOnlyList<MailMessageSummary> Messages)>();
            // An empty enabled set means every connected account is shown.
            foreach (var account in _connectedAccounts.Where(a => enabled.Count == 0 || enabled.Contains(a.AccountEmail, StringComparer.OrdinalIgnoreCase)))
            {
                var key = scope + "|" + account.AccountEmail.ToLowerInvariant();
                _mailWindows.TryGetValue(key, out var window);
                MailCacheService.MessagePage page;
                if (keepCurrentItems && window is not null)
                {
                    // An account with no more pages keeps its current rows, so scrolling does not
                    // query it again.
                    if (!window.Page.HasMore) { batches.Add((account.ProviderName, account.AccountEmail, query.FolderId!, window.Page.Messages)); continue; }
                    // Fetches the next 30 rows after the stored keyset cursor and appends them to
                    // the rows already shown.
                    var next = await _mailCacheService.GetDisplayPageAsync(account.AccountEmail, query, 30, window.Page.Next, rules, token);
                    page = new MailCacheService.MessagePage([.. window.Page.Messages, .. next.Messages], next.Next, next.HasMore);
                }
                else
                {
                    // Keeps the previous length: a window that showed 75 rows reloads 75, and a
                    // first load or preserveWindow false loads 30.
                    var size = preserveWindow && window is not null ? Math.Max(30, window.Page.Messages.Count) : 30;
                    page = await _mailCacheService.GetDisplayPageAsync(account.AccountEmail, query, size, null, rules, token);
                }
                _mailWindows[key] = new MailWindow(account.ProviderName, account.AccountEmail, page);
                batches.Add((account.ProviderName, account.AccountEmail, query.FolderId!, page.Messages));
            }
            // Checked before any window or list changes, so a superseded reload leaves the newer
            // one's state alone.
            token.ThrowIfCancellationRequested();
            // Windows of other scopes are dropped, so returning to a folder later starts from a
            // fresh first page.
            foreach (var stale in _mailWindows.Keys.Where(k => !k.StartsWith(scope + "|", StringComparison.Ordinal)).ToArray())
                _mailWindows.Remove(stale);
            if (localFolder is int local)
                viewModel.SetVirtualFolder("local:" + local, batches.SelectMany(b => b.Messages), keepCurrentItems);
            else
                viewModel.ReplaceAccountMessageBatches(batches, removeMissing: true, aggregateInbox: _selectedFolderId == MailFolderIds.Inbox, preserveScroll: keepCurrentItems);
            // Bulk selection is checked against the rows now shown.
            ReconcileBulk();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        finally
        {
            // Only the reload that is still current clears the loading flag.
            if (ReferenceEquals(_mailCacheReloadCancellation, cancellation)) _mailPageLoading = false;
            if (showRefreshing) SetHeaderLoading(false);
        }
    }

    /// <summary>Loads the body of a message into the cache entry, through a body load of its own.</summary>
    private Task<bool> EnsureMessageBodyLoadedAsync(MailMessageSummary message, int requestVersion, CancellationToken cancellationToken)
        => LoadMessageBodyAsync(message, requestVersion, cancellationToken);

    private async Task<MailMessageSummary> DownloadMessageBodyAsync(MailProviderSettings provider, string password,
        MailMessageSummary message, MailSyncState? state, CancellationToken cancellationToken)
    {
        // Counted as a sync, so the header indicator runs while the body downloads.
        BeginMailSync();
        try { return await DownloadChangedMessageAsync(message, provider, password, state, cancellationToken); }
        finally { EndMailSync(); }
    }

    /// <summary>Keeps the body cache within the configured limits after bodies were added.</summary>
    private Task CheckBodyCacheAsync() => RunMailCacheMaintenanceAsync();

    /// <summary>
    /// Runs the periodic sync of every connected account, every five minutes while the page lives;
    /// a new start replaces a running worker.
    /// </summary>
    private void StartPeriodicSync()
    {
        // A new start cancels the running loop; the new token is also cancelled when the page
        // lifetime ends.
        _periodicSyncCancellation?.Cancel();
        var cancellation = _periodicSyncCancellation = CancellationTokenSource.CreateLinkedTokenSource(_mailLifetimeCancellation.Token);
        var token = cancellation.Token;
        _periodicSyncWorker = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                // Each round waits first, so the first periodic sync comes five minutes after the
                // start; a cancellation during the wait throws out of the loop and ends the
                // worker.
                await Task.Delay(TimeSpan.FromMinutes(5), token);
                // While the window is inactive the round is skipped and checked again after the
                // next wait.
                if (!_isWindowActive) continue;
                try
                {
                    // Due queued operations run before the folders are synced.
                    await _queueProcessor.ProcessDueAsync();
                    foreach (var provider in await _credentialService.GetAccountsAsync())
                    {
                        token.ThrowIfCancellationRequested();
                        var credential = await _credentialService.GetAsync(provider);
                        if (credential is null || string.IsNullOrWhiteSpace(credential.Password) || MailAccountHealth.NeedsLoginFor(provider.AccountId)) continue;
                        // One account's failure is logged under its provider key and the remaining
                        // accounts still sync.
                        try { await SyncAllFoldersAsync(provider, credential.Email, credential.Password, false); }
                        catch (Exception error) when (error is not OperationCanceledException) { await ErrorLogService.LogAsync(error, "mail.periodic-sync." + provider.Key, null, false); }
                    }
                    await RefreshCurrentMessageListAfterSyncAsync();
                    await RunMailCacheMaintenanceAsync();
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            }
        }, token);
    }

    /// <summary>Reloads the account list and syncs every account, as a pull-to-refresh does.</summary>
    private async Task RefreshConnectedAccountsAsync()
    {
        // The account rows are rebuilt on the main thread before any sync starts.
        await MainThread.InvokeOnMainThreadAsync(RefreshAccountRowsAsync);
        var accounts = await _credentialService.GetAccountsAsync();
        try
        {
            // Accounts sync in parallel here; the per-account lock still keeps two syncs of the
            // same account apart.
            await Task.WhenAll(accounts.Select(async provider =>
            {
                var credential = await _credentialService.GetAsync(provider);
                if (credential is null || string.IsNullOrWhiteSpace(credential.Password)) return;
                try
                {
                    await SyncAllFoldersAsync(provider, credential.Email, credential.Password, false);
                    // Only a completed sync marks the account's network as healthy again.
                    MailAccountHealth.NetworkSucceeded(provider.AccountId);
                }
                catch (Exception error) when (error is not OperationCanceledException && !MailConnectionRecovery.IsTransient(error))
                {
                    await ErrorLogService.LogAsync(error, "mail.refresh." + provider.Key, credential.Email, true);
                }
            }));
            await RefreshCurrentMessageListAfterSyncAsync();
            await RefreshNotificationBadgeAsync();
        }
        catch (OperationCanceledException) when (_mailLifetimeCancellation.IsCancellationRequested) { }
    }

    /// <summary>Renders the cached mail of the connected accounts as the first view after start.</summary>
    private async Task SendersViewAsync(InboxViewModel viewModel)
    {
        // When the credential store cannot be read, the page starts with no accounts instead of
        // failing.
        try { _connectedAccounts = await _credentialService.GetAccountsAsync(); }
        catch (Exception) when (_credentialService.HasUnreadableStores) { _connectedAccounts = []; }
        BindableLayout.SetItemsSource(AccountsList, _connectedAccounts);
        // An inbox view model that is already bound is kept and the given one is ignored.
        if (BindingContext is not InboxViewModel current)
        {
            BindingContext = viewModel;
            current = viewModel;
        }
        ApplyMailAccountVisibility();
        UpdateEmptyAccountsState();
        current.SetFolder(_selectedFolderId);
        // preserveWindow false makes the first view start from a 30-row page per account.
        await LoadMailWindowAsync(showRefreshing: false, preserveWindow: false);
        RebuildSenderRows();
    }

    /// <summary>
    /// Messages that older versions cached in a local outbox were appended to the server's sent
    /// folder when sent: the outbox cache is dropped and the sent folder synced in its place.
    /// </summary>
    private async Task MigrateOutgoingFoldersToSentAsync()
    {
        try
        {
            foreach (var provider in await _credentialService.GetAccountsAsync())
            {
                var credential = await _credentialService.GetAsync(provider);
                // Only accounts that still have cached outbox messages are migrated; the others
                // are skipped.
                if (credential is null || (await _mailCacheService.GetAccountFolderMessageCountAsync(credential.Email, "outbox")) == 0) continue;
                await _mailCacheService.ClearFolderAsync(credential.Email, "outbox");
                // The outbox cache is dropped even without a password; the sent folder is synced
                // only when one is stored.
                if (!string.IsNullOrWhiteSpace(credential.Password))
                    await LoadCachedAndSyncFolderAsync(provider, MailFolderIds.Sent, credential.Email, credential.Password, false);
            }
            await UpdateFolderCountsAsync();
        }
        catch (Exception error) { await ErrorLogService.LogAsync(error, "mail.sent-migration", null, false); }
    }

    /// <summary>Slides the account badge from one provider to the next and waits for the slide.</summary>
    private async Task RunAccountIconTransitionAsync(MailProviderSettings current, MailProviderSettings next, CancellationToken cancellationToken)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running inline when the
        // slide completes the task on the UI thread.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await MainThread.InvokeOnMainThreadAsync(() => StartTopAccountIconSlide(current, next, completion, cancellationToken));
        // Cancelling aborts the slide; the check after the wait keeps a cancelled slide from being
        // normalized to the next provider.
        using (cancellationToken.Register(AbortTopAccountIconSlide))
            await completion.Task;
        cancellationToken.ThrowIfCancellationRequested();
        await MainThread.InvokeOnMainThreadAsync(CreateTopAccountIconNormalizer(next));
    }

    /// <summary>Keeps the account rows and IDLE connections in step after accounts change.</summary>
    private void InitializeMailRecovery()
    {
        // The window lifecycle is attached once the page is loaded.
        Loaded += (_, _) => AttachWindowLifecycle();
        // Health changes can come from any thread, so the account rows and foreground connections
        // are refreshed on the main thread, rows first.
        MailAccountHealth.Changed += () => MainThread.BeginInvokeOnMainThread(async () =>
        {
            await RefreshAccountRowsAsync();
            await EnsureForegroundMailConnectionsAsync();
        });
    }
}
