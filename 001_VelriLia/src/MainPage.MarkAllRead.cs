/*
 * Marks every unread message in the current folder as read, resets the calendar editor for a new
 * entry, and debounces search input before starting a backend search. Mark-all-read updates the
 * local cache and the view at once, then queues one operation per enabled account and synced
 * physical folder, and processes those operations in the background. The _markAllBusy flag keeps
 * two bulk runs from overlapping. The _searchCancellation field always holds the newest pending
 * search delay.
 */
using VelriLia.Services;
using VelriLia.ViewModels;
using VelriLia.Models;
using VelriLia.Views;
using System.Linq;
using System.Text.Json;
using Color = Microsoft.Maui.Graphics.Color;
using TextChangedEventArgs = Microsoft.Maui.Controls.TextChangedEventArgs;

namespace VelriLia;

public partial class MainPage : ContentPage
{
    private async void MarkCurrentFolderReadAsync()
    {
        // Reentrancy guard; finally clears it even when the run returns early or throws, and also
        // refreshes the banner.
        if (_markAllBusy) return;
        _markAllBusy = true;
        try
        {
            var folder = _selectedFolderId;
            var localFolder = _selectedLocalFolderId;
            var rows = await CurrentUnreadAsync(folder, localFolder);
            if (rows.Count == 0) return;
            // A non-simple rule on a local folder view changes the dialog text to one that
            // includes the unread count.
            var normalRules = localFolder.HasValue
                ? (await _mailRuleService.GetFolderViewRulesAsync(localFolder.Value)).Any(r => !r.IsSimple)
                : false;
            if (!await AppDialogs.AlertAsync(this, L.Get("S1325"), normalRules ? L.F("S1002", rows.Count, CurrentFolderTitleLabel.Text) : L.F("S1001", CurrentFolderTitleLabel.Text), L.Get("S1323"), L.Get("S0994")))
                return;
            // If the user switched folders while the dialog was open, nothing is queued.
            if (folder != _selectedFolderId) return;

            var operationIds = new List<string>();
            // Local folder views are built over the inbox physical folders.
            var viewFolder = localFolder.HasValue ? "inbox" : folder;
            var viewRules = localFolder.HasValue ? await _mailRuleService.GetFolderViewRulesAsync(localFolder.Value) : null;
            var hasNormalRules = viewRules?.Any(r => !r.IsSimple) == true;
            // When every rule is simple, the request filters by sender addresses. With any
            // non-simple rule, senders are null and exact remote UIDs from the unread rows are
            // sent instead. With no rules, neither filter is sent.
            var viewSenders = viewRules is null || hasNormalRules
                ? null
                : viewRules.SelectMany(r => r.SenderAddresses).ToArray();
            // Only enabled connected accounts get operations; the account email comparison ignores
            // case.
            var activeEmails = _connectedAccounts
                .Where(a => a.IsEnabled)
                .Select(a => a.AccountEmail)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var provider in await _credentialService.GetAccountsAsync())
            {
                if (!activeEmails.Contains(provider.AccountEmail)) continue;
                foreach (var physicalFolder in MailFolderIds.ViewFolders(viewFolder).Where(f => f != MailFolderIds.Outbox))
                {
                    var state = await _mailCacheService.GetSyncStateAsync(provider.AccountEmail, physicalFolder);
                    // Folders with no sync state or no seen UID are skipped. The request carries
                    // that state's UidValidity and LastSeenUid.
                    if (state is null || state.LastSeenUid == 0) continue;
                    var op = await _operationQueue.EnqueueAsync(new PendingMailOperation
                    {
                        AccountEmail = provider.AccountEmail,
                        ProviderKey = provider.Key,
                        FolderId = physicalFolder,
                        OperationType = "mark-folder-read",
                        DeduplicationKey = "bulk-read:" + Guid.NewGuid().ToString("N"),
                        PayloadJson = JsonSerializer.Serialize(new MailOperationService.FolderReadRequest(
                            state.UidValidity, state.LastSeenUid,
                            viewSenders, hasNormalRules ? rows.Where(r => r.FolderId == physicalFolder && string.Equals(r.AccountEmail, provider.AccountEmail, StringComparison.OrdinalIgnoreCase)).Select(r => r.RemoteUid).ToArray() : null))
                    });
                    operationIds.Add(op.Id);
                }
            }
            // Only the rows the cache accepted are marked read in the view model.
            var accepted = await _mailCacheService.QueueReadTargetsAsync(rows);
            if (BindingContext is InboxViewModel inbox) inbox.MarkCachedMessagesRead(accepted);
            MarkAllReadBanner.IsVisible = false;
            await RefreshNotificationBadgeAsync();
            // Fire and forget: the operations are sent, and unread counts are refreshed after each
            // operation finishes or its 30-second wait runs out, without blocking the UI.
            _ = Task.Run(async () =>
            {
                foreach (var id in operationIds) await _queueProcessor.ProcessOneAsync(id);
                // The waits run one after another, so three operations that each time out delay
                // the refresh by up to 90 seconds.
                foreach (var id in operationIds) await _operationQueue.WaitForTerminalAsync(id, TimeSpan.FromSeconds(30));
                await _mailBackgroundService.RefreshUnreadCountsAsync();
            });
        }
        catch (Exception ex) { await ErrorLogService.LogAsync(ex, "mail.bulk-read"); }
        finally { _markAllBusy = false; await RefreshMarkAllReadBannerAsync(); }
    }

    private async void OnOpenCalendarEntryEditor(object? sender, EventArgs e)
    {
        // Clearing the id and external flag puts the editor in create mode, with recurrence
        // editable.
        _editingCalendarEntryId = null;
        _editingExternalCalendar = false;
        CalendarRecurrencePicker.IsEnabled = true;
        var kind = (sender as Button)?.CommandParameter as string;
        // Only the "mark" parameter selects an unread-mail entry; any other value, or a sender
        // that is not a button, gives a user event.
        _editingCalendarEntryKind = kind == "mark" ? CalendarEntryKind.UnreadMail : CalendarEntryKind.UserEvent;
        CalendarEntryEditorTitle.Text = _editingCalendarEntryKind == CalendarEntryKind.UserEvent ? L.Get("S0882") : L.Get("S1000");
        CalendarSaveButton.Text = L.Get("S1491");
        CalendarEntryDatePicker.Date = _selectedCalendarDate;
        SetCalendarTime(null);
        CalendarEntryTitleEntry.Text = string.Empty;
        CalendarEntryTextEditor.Text = string.Empty;
        CalendarRecurrencePicker.SelectedIndex = 0;
        // Default repeat count and interval; the interval panel stays hidden until a recurrence
        // needs it.
        CalendarRepeatCountEntry.Text = "5"; CalendarIntervalEntry.Text = "2"; CalendarIntervalPanel.IsVisible = false;
        CalendarColorPicker.SelectedIndex = 0;
        CalendarColorPreview.BackgroundColor = Color.FromArgb(CalendarColors[0].Hex);
        CalendarEntryEditorStatus.IsVisible = false;
        CalendarEntryEditorPanel.IsVisible = true;
        RenderCalendarPalette();
        await SetCalendarGroupAsync("");
        // Focus is dispatched so it runs after the panel has become visible.
        Dispatcher.Dispatch(() => CalendarEntryTitleEntry.Focus());
    }

    private async void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressSearch) return; try
        {
            // Each keystroke cancels the previous pending delay, so only the latest text can start
            // a search.
            if (_searchCancellation is not null) { _searchCancellation.Cancel(); _searchCancellation.Dispose(); }
            // The local copy lets the later check tell whether a newer keystroke replaced this
            // token.
            var debounceCancellation = _searchCancellation = new CancellationTokenSource(); var text = e.NewTextValue;
            try
            {
                await Task.Delay(TimeSpan.FromMilliseconds(600), debounceCancellation.Token);
            }
            catch (TaskCanceledException)
            {
                return;
            }
            // Typing "ab" and then "abc" within 600 ms cancels the first delay, and only "abc"
            // continues. A text mismatch also drops stale input.
            if (debounceCancellation.IsCancellationRequested || _searchCancellation != debounceCancellation || !string.Equals(SearchEntry.Text, text, StringComparison.Ordinal)) return;
            _searchCancellation = null;
            debounceCancellation.Dispose();
            // Blank text hides results and cancels queued local searches instead of searching.
            if (string.IsNullOrWhiteSpace(text)) { HideSearchResult(); await _operationQueue.CancelLocalSearchesAsync(); return; }
            await StartBackendSearchAsync();
        }
        catch (Exception ex) { SearchStatus.Text = "Suche fehlgeschlagen"; SearchStatus.IsVisible = true; _ = ErrorLogService.LogAsync(ex, "search.backend"); }
    }
}
