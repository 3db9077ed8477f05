/*
 * Moves messages into local folders with optional per-sender filters, records per-sender
 * automation actions, applies those actions to the inbox during sync, lists the actions for
 * deletion, toggles a message's flag on the server, and pages the cached mail list. Automation
 * changes, server moves and flag changes run inside the account's semaphore from GetMailSyncLock,
 * and each one releases it in a finally block. A move splits by location. Incoming messages are
 * only tagged in the cache. Other messages are moved to the server inbox, re-synced, and then
 * tagged by their new UIDs. Scrolling sets a request flag that the load-more handler consumes.
 */
using Microsoft.VisualBasic;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Dispatching;
using QRCoder;
using VelriLia.Models;
using VelriLia.Services;
using VelriLia.ViewModels;
using VelriLia.Views;
using static VelriLia.Views.AppDialogs;

namespace VelriLia;

public partial class MainPage
{
    /// <summary>
    /// The loader takes the preloaded folder task once and clears the field, so a later dialog
    /// fetches fresh folders. WaitAsync lets the dialog's token stop the wait without cancelling
    /// the fetch itself.
    /// </summary>
    private Task<(MoveFolder Folder, bool ApplyFilter)?> ChooseMoveFolderAsync(MailMessageSummary message) =>
        AppDialogs.MoveAsync(this, async (_, token) =>
        {
            var folders = _preloadedMoveFolders ?? _mailRuleService.GetFoldersAsync();
            _preloadedMoveFolders = null;
            return (await folders.WaitAsync(token))
                .Select(f => new MoveFolder(f.Name, f.Id))
                .ToArray();
        });

    private async Task MoveMessageWithDialogAsync(MailMessageSummary message)
    {
        // The method stops when the dialog yields no choice or the chosen folder has no LocalId.
        // MoveWithLocalFilterAsync looks that id up again in the stored folders.
        if (await ChooseMoveFolderAsync(message) is not { Folder.LocalId: { } id } choice) return;
        await UserActionLoading.RunAsync(this, () =>
            MoveWithLocalFilterAsync([message], new LocalMailFolder{Id=id,Name=choice.Folder.Name}, choice.ApplyFilter));
    }

    private async Task SaveActionFilterAsync(MailMessageSummary message, string action)
    {
        var syncLock = GetMailSyncLock(message.AccountEmail); await syncLock.WaitAsync(_mailLifetimeCancellation.Token);
        try
        {
            // The inbox sync state supplies the UidValidity and LastSeenUid stored with the new
            // action. Both default to 0 when the inbox has no state yet.
            var state = await _mailCacheService.GetSyncStateAsync(message.AccountEmail, "inbox");
            var provider = MailProviders.GetByProviderName(message.ProviderName);
            await _mailAutomation.AddAsync(provider.Key, message.AccountEmail, message.SenderAddress, action, state?.UidValidity ?? 0, state?.LastSeenUid ?? 0);
        }
        finally { syncLock.Release(); }
        // The rules list is rebuilt only while its panel is shown.
        if (MailRulesPanel.IsVisible) await RefreshMailRulesAsync();
    }

    private async Task<bool> MoveWithLocalFilterAsync(
        IReadOnlyList<MailMessageSummary> messages,
        LocalMailFolder folder,
        bool applyFilter)
    {
        // Re-resolving by Id gives the stored Name and CloudId used below. An id that has since
        // vanished aborts before anything changes.
        var folders = await _mailRuleService.GetFoldersAsync();
        folder = folders.FirstOrDefault(f => f.Id == folder.Id)
            ?? throw new InvalidOperationException(L.Get("S1059"));
        // Sender validation runs before any rule is saved, so one bad address aborts the whole
        // batch.
        if (applyFilter && messages.Any(m => !MailAutomationRuleService.IsAddress(m.SenderAddress)))
            throw new InvalidOperationException(L.Get("MailFilterInvalid"));

        // Groups are keyed by the (account, sender) pair. Two messages from a@x in account A and
        // one in account B give two groups. The existence check ignores the account, so the B
        // group finds the rule the A group just saved and does not save it again.
        foreach (var group in messages.GroupBy(m => (m.AccountEmail, m.SenderAddress)))
        {
            var first = group.First();
            var exists = (await _mailRuleService.GetRulesForFolderAsync(folder.Id)).Any(r =>
                r.IsSimple &&
                r.SenderAddresses.Contains(first.SenderAddress, StringComparer.OrdinalIgnoreCase));
            if (applyFilter && !exists)
                await _mailRuleService.SaveConditionsAsync(null, folder.Name, new MailRoutingRule { SenderAddress = first.SenderAddress }, folder.Id);
            var filterLock = GetMailSyncLock(first.AccountEmail);
            await filterLock.WaitAsync(_mailLifetimeCancellation.Token);
            try
            {
                // With a filter applied, the account's automation entry for this sender is
                // removed.
                if (applyFilter)
                    await _mailAutomation.RemoveSenderAsync(first.AccountEmail, first.SenderAddress);
            }
            finally { filterLock.Release(); }
        }
        // Incoming messages stay where they are on the server and only get the folder's CloudId in
        // the cache.
        foreach (var local in messages.Where(m => MailFolderIds.IsIncoming(m.FolderId)))
            await _mailCacheService.AssignLocalFolderAsync(local.AccountEmail, local.FolderId, local.RemoteUid, folder.CloudId);

        var restoredUids = new List<(string Account, uint Uid)>();
        // These messages are moved back to the server inbox, which assigns them new UIDs. Each one
        // needs the account password, and a missing password aborts the loop.
        foreach (var message in messages.Where(m => !MailFolderIds.IsIncoming(m.FolderId)))
        {
            var provider = MailProviders.GetByProviderName(message.ProviderName) with { AccountEmail = message.AccountEmail };
            var password = await _credentialService.GetPasswordAsync(provider) ?? throw new InvalidOperationException(L.Get("S1169"));
            var filterLock = GetMailSyncLock(message.AccountEmail);
            await filterLock.WaitAsync(_mailLifetimeCancellation.Token);
            try
            {
                var state = await _mailCacheService.GetSyncStateAsync(message.AccountEmail, message.FolderId);
                var movedUid = await _mailOperationService.MoveToInboxAsync(
                    provider, message.AccountEmail, password, message.FolderId, message.RemoteUid,
                    state?.UidValidity ?? 0, _mailLifetimeCancellation.Token);
                await RemoveMessageLocallyAsync(message);
                restoredUids.Add((message.AccountEmail, movedUid));
            }
            finally { filterLock.Release(); }
            // The inbox re-sync runs after the lock is released, so the moved message is in the
            // inbox cache before it is tagged below.
            await LoadCachedAndSyncFolderAsync(provider, "inbox", message.AccountEmail, password);
        }
        // Tagging waits until every move and re-sync is done and uses the UIDs returned by the
        // server moves.
        foreach (var restored in restoredUids)
            await _mailCacheService.AssignLocalFolderAsync(restored.Account, "inbox", restored.Uid, folder.CloudId);
        if (MailRulesPanel.IsVisible) await RefreshMailRulesAsync();
        await UpdateFolderCountsAsync();
        await RefreshCurrentMessageListAfterSyncAsync();
        // Only true is ever returned, and failures surface as exceptions.
        return true;
    }

    /// <summary>
    /// Returns the inbox UIDs moved by automation. The set is empty when the account has no
    /// actions, and it holds only the UIDs moved before an error or timeout.
    /// </summary>
    private async Task<HashSet<uint>> ApplyMailFiltersAsync(MailProviderSettings provider, string email, string password, uint uidValidity, uint lastSeenUid, CancellationToken token)
    {
        var moved = new HashSet<uint>();
        try
        {
            // The account match ignores case, so actions stored as Me@x still apply to me@x.
            if (!(await _mailAutomation.ListAsync()).Any(r => r.AccountEmail.Equals(email, StringComparison.OrdinalIgnoreCase))) return moved;
            var cached = await _mailCacheService.GetMessagesAsync(email, "inbox", null, true);
            var rules = await _mailAutomation.PrepareAsync(email, uidValidity, lastSeenUid,
                cached.Select(m => new MailAutomationCandidate(m.RemoteUid, m.SenderAddress)));
            // A 45-second deadline is linked to the caller's token. Either one cancels the server
            // pass.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(TimeSpan.FromSeconds(45));
            // The first callback asks whether a target is still current before it is acted on. The
            // second records each moved UID and drops it from the inbox cache.
            await _mailOperationService.ApplyFiltersAsync(provider, email, password, uidValidity, rules,
                target => _mailAutomation.IsCurrentAsync(target, email, uidValidity),
                async uid => { moved.Add(uid); await _mailCacheService.DeleteMessageAsync(email, "inbox", uid); },
                deadline.Token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception error) { await ErrorLogService.LogAsync(error, "mail.filters.apply", null, true); }
        return moved;
    }

    private async Task<int> RefreshAutomationRulesAsync()
    {
        var rules = await _mailAutomation.ListAsync();
        MailAutomationRulesList.Clear();
        // The hint appears only when at least one action exists.
        if (rules.Count > 0)
            MailAutomationRulesList.Add(DocumentUi.Text(L.Get("MailFilterLocalHint"), 12, false, true));
        // Each action value gets one card, titled by the ActionText of its first rule.
        foreach (var group in rules.GroupBy(r => r.Action))
        {
            var card = new VerticalStackLayout { Spacing = 10 };
            card.Add(DocumentUi.Text(group.First().ActionText, 15, true, false));
            foreach (var rule in group)
            {
                var row = new Grid
                {
                    ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                    ColumnSpacing = 8
                };
                var senderStack = new VerticalStackLayout { Spacing = 3, VerticalOptions = LayoutOptions.Center };
                senderStack.Add(DocumentUi.Text(rule.SenderAddress, 14, false, false));
                senderStack.Add(DocumentUi.Text(rule.AccountEmail, 12, false, true));
                row.Add(senderStack);
                // The delete button sits in column 1. After confirmation it deletes the rule under
                // the account lock and then rebuilds the list.
                row.Add(DocumentUi.IconButton(ThinIcon.Delete, L.Get("S1572"), async () =>
                {
                    if (!await AppDialogs.AlertAsync(this, L.Get("MailFilterRemove"), rule.Description, L.Get("S1572"), L.Get("S0994"))) return;
                    var syncLock = GetMailSyncLock(rule.AccountEmail); await syncLock.WaitAsync(_mailLifetimeCancellation.Token);
                    try { await _mailAutomation.DeleteAsync(rule.Id); } finally { syncLock.Release(); }
                    await RefreshMailRulesAsync();
                }), 1, 0);
                card.Add(row);
            }
            MailAutomationRulesList.Add(DocumentUi.Card(card));
        }
        return rules.Count;
    }

    private async void OnMailFlagTapped(object sender, TappedEventArgs e)
    {
        DiagnosticTrail.Record(DiagnosticAction.FlagTapped);
        // Bulk-selection taps are suppressed for 500 ms whether or not the flag change goes ahead.
        _bulkSuppressTapUntil = DateTime.UtcNow.AddMilliseconds(500);
        if (e.Parameter is not MailMessageSummary message || _bulkBusy) return;
        // Demo messages are toggled in memory only, and only for the demo account.
        if (message.IsDemo)
        {
            if (!IsDemoAccount) return;
            message.IsFlagged = !message.IsFlagged;
            if (BindingContext is InboxViewModel demoViewModel) demoViewModel.RefreshUnreadFilter();
            return;
        }
        if (message.RemoteUid == 0) return;
        var key = $"{message.AccountEmail}:{message.FolderId}:{message.RemoteUid}";
        // The account:folder:uid key blocks a second toggle of the same message while one is
        // running. The finally block always frees the key.
        if (!_changingMailFlags.Add(key)) return;
        var syncLock = GetMailSyncLock(message.AccountEmail);
        var original = message.IsFlagged;
        var flagged = !original;
        var confirmed = false;
        try
        {
            // The 25-second timeout covers both the lock wait and the server call.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(25));
            await syncLock.WaitAsync(timeout.Token);
            try
            {
                var accounts = await _credentialService.GetAccountsAsync();
                var provider = accounts.FirstOrDefault(a => a.AccountEmail.Equals(message.AccountEmail, StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidOperationException(L.Get("S0129"));
                var credential = await _credentialService.GetAsync(provider) ?? throw new InvalidOperationException(L.Get("S0245"));
                var folder = await _mailCacheService.GetSyncStateAsync(message.AccountEmail, message.FolderId) ?? throw new InvalidOperationException(L.Get("S0907"));
                // The flag is shown optimistically before the server call.
                message.IsFlagged = flagged;
                // A search result whose UidValidity no longer matches the folder is rejected
                // before the server is touched.
                if (message.SearchUidValidity != 0 && message.SearchUidValidity != folder.UidValidity) throw new InvalidOperationException(L.Get("S1052"));
                await _imapMailService.SetFlaggedAsync(provider, message.FolderId, credential.Email,
                credential.Password, message.RemoteUid, folder.UidValidity, flagged, timeout.Token);
                // Once the server accepts the change, a later cache failure keeps the new flag and
                // shows the confirmed-variant message instead of reverting.
                confirmed = true;
                await _mailCacheService.UpdateFlaggedStatesAsync(message.AccountEmail, message.FolderId,
                    new Dictionary<uint, bool> { [message.RemoteUid] = flagged });
                message.IsFlagged = flagged;
                if (BindingContext is InboxViewModel viewModel) viewModel.RefreshUnreadFilter();
            }
            finally { syncLock.Release(); }
        }
        catch (Exception error)
        {
            // Before confirmation, the original flag is restored.
            message.IsFlagged = confirmed ? flagged : original;
            await ErrorLogService.LogAsync(error, "mail.flag", null, true);
            await AppDialogs.AlertAsync(this, confirmed ? L.Get("S1653") : L.Get("S1654"), confirmed ? L.Get("S0505") : L.Get("S0780"), L.Get("S1226"));
        }
        finally { _changingMailFlags.Remove(key); }
    }

    private void InitializeMailPaging()
    {
        ((InboxViewModel)BindingContext).PropertyChanged += async (_, e) =>
        {
            // Only an OnlyUnscanned change reloads the window, and not while search is shown.
            if (e.PropertyName != nameof(InboxViewModel.OnlyUnscanned) || SearchHeader.IsVisible) return;
            try { await LoadMailWindowAsync(); }
            catch (Exception error) { await ErrorLogService.LogAsync(error, "mail.cache.filter"); }
        };
        // Unloading cancels any pending cache reload.
        Unloaded += (_, _) => _mailCacheReloadCancellation?.Cancel();
    }

    /// <summary>
    /// Builds a key for the current list window. Folder "inbox", no local folder, only OnlyUnread
    /// set, and accounts "B" and "a" give "inbox||True|False|False|False|a,B". A null joins as
    /// empty, and accounts are sorted ignoring case.
    /// </summary>
    private string MailWindowScope(InboxViewModel vm) => string.Join('|',
        _selectedFolderId, _selectedLocalFolderId, vm.OnlyUnread, vm.OnlyFlagged, vm.OnlyAttachments,
        vm.OnlyUnscanned, string.Join(",", vm.EnabledAccounts.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)));

    private void OnInboxScrolled(object sender, ItemsViewScrolledEventArgs e)
    {
        // Upward or zero scrolls do nothing. A downward scroll arms the request flag.
        if (_mailPageLoading || SearchHeader.IsVisible || e.VerticalDelta <= 0) return;
        _mailPageScrollRequested = true;
        // Loading is triggered once the last visible index reaches the final item.
        if (BindingContext is InboxViewModel vm && e.LastVisibleItemIndex >= vm.Messages.Count - 1)
            OnInboxLoadMore(sender, EventArgs.Empty);
    }

    private async void OnInboxLoadMore(object sender, EventArgs e)
    {
        if (!_mailPageScrollRequested || _mailPageLoading || SearchHeader.IsVisible || !IsMailListVisible ||
            !_mailWindows!.Values.Any(w => w.Page.HasMore)) return;
        // The flag is cleared before loading, so one scroll yields at most one page.
        _mailPageScrollRequested = false;
        try { await LoadMailWindowAsync(keepCurrentItems: true); }
        catch (Exception error) { await ErrorLogService.LogAsync(error, "mail.cache.next-page"); }
    }
}
