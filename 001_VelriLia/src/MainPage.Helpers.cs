/*
 * Partial MainPage helpers for opening mail attachments as documents, listing folders, syncing
 * bulk-read changes, counting notified messages, guarding assistant calendar writes and building
 * calendar month options. Several of them read page state: _mailLifetimeCancellation bounds folder
 * loads, _assistantGeneration and _isAssistantOpen decide whether an assistant request is still
 * current, _displayedCalendarMonth marks the selected month, and _bulkSuppressTapUntil opens a
 * window in which taps are ignored.
 */
using System.Globalization;
using VelriLia.Models;
using VelriLia.Services;

namespace VelriLia;

public partial class MainPage : ContentPage
{
    private async Task<RecentDocument> AddAttachmentDocumentAsync(
        MailAttachment attachment,
        RecentDocumentMailMetadata metadata,
        CancellationToken token)
    {
        // A size of zero or less skips the size check, so only a positive size reaches
        // ValidateSize.
        if (attachment.Size > 0)
        {
            DocumentPreviewPolicy.ValidateSize(attachment.FileName, attachment.Size);
        }

        // A stored document matching account, folder, message UID and attachment index is restored
        // rather than downloaded again; the first match wins if several exist.
        var existing = (await DocumentService.Store.ListAsync())
            .FirstOrDefault(d => d.AccountEmail == metadata.AccountEmail
                && d.FolderId == metadata.FolderId
                && d.MessageUid == metadata.MessageUid
                && d.AttachmentIndex == metadata.AttachmentIndex);
        return existing is not null
            ? await RestoreDocumentAsync(existing, token)
            : await DownloadDocumentAsync(metadata, token);
    }

    private async Task<IReadOnlyList<string>> LoadMailFoldersForAccountAsync(
        MailProviderSettings provider,
        string email,
        string password)
    {
        // Linking to the mail lifetime source means the folder request stops either when that
        // source is cancelled or after 20 seconds, whichever comes first.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_mailLifetimeCancellation.Token);
        deadline.CancelAfter(System.TimeSpan.FromSeconds(20));
        return await _mailOperationService.GetFoldersAsync(provider, email, password, deadline.Token);
    }

    // Runs the queued read operations, then re-syncs every folder that
    // held an accepted target so the cache and badge follow the server.
    private async Task SyncBulkReadAsync(
        List<string> operationIds,
        List<MailCacheService.UnreadTarget> rows,
        HashSet<string> accepted)
    {
        // Operations run one at a time and in order, and all finish before any folder is
        // re-synced.
        foreach (var operationId in operationIds)
        {
            await _queueProcessor.ProcessOneAsync(operationId, null, default);
        }

        // Only rows whose cache key was accepted are kept, and grouping by account and folder
        // syncs each folder once, however many messages it held.
        foreach (var group in rows
            .Where(r => accepted.Contains(r.CacheKey))
            .GroupBy(r => (r.AccountEmail, r.FolderId)))
        {
            try
            {
                // The account lookup ignores case; if no account or no credential is found, that
                // folder is skipped.
                var provider = (await _credentialService.GetAccountsAsync())
                    .FirstOrDefault(a => a.AccountEmail.Equals(group.Key.AccountEmail, StringComparison.OrdinalIgnoreCase));
                if (provider is null)
                {
                    continue;
                }

                var credential = await _credentialService.GetAsync(provider, null);
                if (credential is null)
                {
                    continue;
                }

                await LoadCachedAndSyncFolderAsync(
                    provider,
                    group.First().FolderId,
                    credential.Email,
                    credential.Password,
                    false,
                    false,
                    default,
                    null);
            }
            catch (Exception ex)
            {
                // A failure is logged and the loop moves on, so one folder's error does not stop
                // the others or the badge refresh.
                await ErrorLogService.LogAsync(ex, "mail.bulk-read.sync", null, true);
            }
        }

        await RefreshNotificationBadgeAsync();
    }

    /// <summary>
    /// In Folders mode, a folder outside the settings still counts messages matched by sender, e.g.
    /// 3 if matchedGroups holds that account, folder and sender, otherwise 0.
    /// </summary>
    private static int CountNotifiedMessages(
        MailNotificationSettings settings,
        HashSet<string> senders,
        Dictionary<(string, string, string), int> matchedGroups,
        MailCacheService.UnreadNotificationGroup group)
        => settings.Mode switch
        {
            MailNotificationMode.All => group.MessageCount,
            MailNotificationMode.Senders => senders.Contains(group.SenderAddress) ? group.MessageCount : 0,
            MailNotificationMode.Folders => settings.IncludesFolder(group.FolderId)
                ? group.MessageCount
                : matchedGroups.GetValueOrDefault((group.AccountEmail, group.FolderId, group.SenderAddress)),
            _ => 0,
        };

    /// <summary>
    /// A request is stale once the generation has moved on, the assistant closes, the user signs
    /// out or a different account is signed in.
    /// </summary>
    private bool IsAssistantRequestCurrent(int generation, string owner)
        => generation == _assistantGeneration
            && _isAssistantOpen
            && CloudAccountService.Current.IsSignedIn
            && owner == CloudAccountService.Current.Email;

    private async Task AddAssistantCalendarEntryAsync(int generation, string owner, AssistantPlan plan, string group)
    {
        if (!IsAssistantRequestCurrent(generation, owner))
        {
            throw new InvalidOperationException(L.Get("S0487"));
        }

        await _calendarService.AddAssistantAsync(plan, group);
        // The cloud sync is started but not awaited, so this method returns without waiting for
        // it.
        _ = CloudAccountService.Current.SyncAsync();
    }

    private CalendarMonthOption CreateCalendarMonthOption(
        string month,
        int index,
        CultureInfo culture,
        IReadOnlyList<int> counts,
        int year)
        => new CalendarMonthOption
        {
            Month = index + 1,
            Name = char.ToUpper(month[0], culture) + month.Substring(1),
            EntryCount = counts[index],
            IsSelected = year == _displayedCalendarMonth.Year && index + 1 == _displayedCalendarMonth.Month,
        };

    // A long press toggles bulk selection and swallows the tap that follows.
    private void ToggleBulkFromRow(Grid row)
    {
        if (row.BindingContext is MailMessageSummary message)
        {
            // Taps arriving within 700 ms after the long press are suppressed.
            _bulkSuppressTapUntil = DateTime.UtcNow.AddMilliseconds(700);
            ToggleBulk(message);
        }
    }

    /// <summary>
    /// The folder menu counts as showing only while its panel is visible over either the mail list
    /// or the More panel.
    /// </summary>
    private bool IsFolderMenuShowing()
        => FolderMenuPanel.IsVisible && (IsMailListVisible || MorePanel.IsVisible);
}
