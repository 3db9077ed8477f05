/*
 * Holds the steps the mail sync flow calls on the main page. Most are thin wrappers that pass sync
 * arguments to the IMAP, cache and operation services, plus UID filter predicates and the top
 * account icon slide animation. Folder menu refreshes go through one coordinator, created lazily,
 * that runs work on the main thread. Folder discovery runs under network recovery with a 20-second
 * limit. The icon slide reports completion through a TaskCompletionSource, and a separate method
 * aborts it by name.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using VelriLia.Models;
using VelriLia.Services;
using VelriLia.ViewModels;

namespace VelriLia;

public partial class MainPage
{
    private async Task RequestFolderMenuRefreshAsync(bool refreshBadge)
    {
        // The badge refresh is started but not awaited, so the menu refresh does not wait for it.
        if (refreshBadge) _ = RefreshNotificationBadgeAsync();
        // The coordinator is built on the first request and reused, so every later request goes
        // through the same instance.
        _folderMenuRefresh ??= new UiRefreshCoordinator(
            action => MainThread.InvokeOnMainThreadAsync(action),
            () => true,
            RefreshLocalFolderMenuCoreAsync);
        await _folderMenuRefresh.RequestAsync();
    }

    private static void MarkInternalDateStored(MailProviderSettings provider)
    {
        ProfileStorage.Set(InternalDateStorageKey(provider), true);
    }

    private InboxViewModel? GetVisibleInboxViewModel(string folderId)
    {
        // Returns null unless the mail list is showing and the folder matches the selected view,
        // so callers only update the bound view model for the folder on screen.
        if (!IsMailListVisible || !MailFolderIds.MatchesView(folderId, _selectedFolderId))
            return null;
        return BindingContext as InboxViewModel;
    }

    private Task<MailSyncResult> LoadInboxForSyncAsync(
        MailProviderSettings provider, string folderId, string email, string password,
        HashSet<uint> known, MailSyncState syncState, bool downloadAll, bool forceFullReconcile, CancellationToken ct)
    {
        return _imapMailService.ConnectAndLoadInboxAsync(provider, folderId, email, password, known, syncState, downloadAll, forceFullReconcile, 100, ct);
    }

    private static bool IsNotFiltered(MailMessageSummary message, HashSet<uint> filteredUids)
    {
        return !filteredUids.Contains(message.RemoteUid);
    }

    private static bool IsNewAndNotFiltered(MailMessageSummary message, uint highestKnownUid, HashSet<uint> filteredUids)
    {
        // Only UIDs strictly above the highest known one count as new: with 40 known, UID 41
        // qualifies unless filtered, while UID 40 does not.
        return message.RemoteUid > highestKnownUid && !filteredUids.Contains(message.RemoteUid);
    }

    private Action CreateAutomaticAntivirusStarter(MailMessageSummary[] antivirusCandidates)
    {
        // The candidate array is captured now, but the background scan only starts when the
        // returned action is invoked.
        return () => StartAutomaticAntivirusInBackground(antivirusCandidates);
    }

    private Task<IReadOnlyList<MailMessageSummary>> LoadMissingHeadersForSyncAsync(
        MailProviderSettings provider, string folderId, string email, string password,
        HashSet<uint> updatedKnownUids, CancellationToken ct)
    {
        // Each batch of headers is saved to the cache under the account email as it arrives, not
        // only after the whole load ends.
        return _imapMailService.LoadMissingHeadersAsync(provider, folderId, email, password, updatedKnownUids, ct,
            batch => _mailCacheService.SaveMessagesAsync(email, batch));
    }

    private Task<IReadOnlyList<string>> DiscoverAdditionalFoldersAsync(
        MailProviderSettings provider, string email, string password, CancellationToken cancellationToken)
    {
        return MailNetworkRecovery.ReadAsync<IReadOnlyList<string>>(provider.AccountId + ":catalog", async ct =>
        {
            // The linked token cancels when the caller cancels or when 20 seconds pass, whichever
            // comes first.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            try
            {
                return await _mailOperationService.GetAdditionalFoldersAsync(provider, email, password, timeout.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // This runs only when the caller's token is not cancelled, so the cancellation
                // came from the timer. The caller's own cancellation still surfaces as
                // OperationCanceledException.
                throw new TimeoutException("Mail folder discovery timed out");
            }
        }, cancellationToken);
    }

    private Task<MailMessageSummary> DownloadChangedMessageAsync(
        MailMessageSummary message, MailProviderSettings provider, string password, MailSyncState? state,
        CancellationToken cancellationToken)
    {
        // Prefers the message's own UID validity and falls back to the sync state's value, then to
        // 0. For example, a search value of 0 with a state value of 7 gives 7.
        var uidValidity = message.SearchUidValidity == 0u ? state?.UidValidity ?? 0u : message.SearchUidValidity;
        return _imapMailService.LoadMessageAsync(provider, message.FolderId, message.AccountEmail, password,
            message.RemoteUid, cancellationToken, uidValidity, true);
    }

    private async Task RunMailCacheMaintenanceAsync()
    {
        // Failures are logged and swallowed, so cache maintenance never throws into its caller.
        try { await EnforceMailCacheLimitsAsync(); }
        catch (Exception exception) { await ErrorLogService.LogAsync(exception, "mail.cache.maintenance", null, true); }
    }

    private void StartTopAccountIconSlide(
        MailProviderSettings currentProvider, MailProviderSettings nextProvider,
        TaskCompletionSource completion, CancellationToken cancellationToken)
    {
        // Completes at once without animating, so awaiting code never hangs when the slide cannot
        // be shown.
        if (cancellationToken.IsCancellationRequested || !IsMailListVisible || !_isWindowActive)
        {
            completion.TrySetResult();
            return;
        }
        var startColor = Color.FromArgb(currentProvider.ProviderColor);
        var endColor = Color.FromArgb(nextProvider.ProviderColor);
        TopAccountIconContent.TranslationX = 0;
        TopAccountIncomingLabel.Text = GetProviderLetter(nextProvider);
        // The mail icon stands in only when the provider has no letter.
        TopAccountIncomingMailIcon.IsVisible = string.IsNullOrEmpty(TopAccountIncomingLabel.Text);
        TopAccountIncomingContent.TranslationX = 46;
        var animation = new Animation(progress =>
        {
            TopAccountIconContent.TranslationX = -46 * progress;
            TopAccountIncomingContent.TranslationX = 46 * (1 - progress);
            // Blends each colour channel linearly with progress, so at 0.5 each channel sits
            // halfway; alpha stays 1.
            TopAccountIconBorder.BackgroundColor = new Color(
                (float)(startColor.Red + (endColor.Red - startColor.Red) * progress),
                (float)(startColor.Green + (endColor.Green - startColor.Green) * progress),
                (float)(startColor.Blue + (endColor.Blue - startColor.Blue) * progress),
                1f);
        }, 0, 1, Easing.CubicInOut);
        // Runs for 560 ms at 16 ms steps. The finished callback ignores the cancelled flag and
        // always completes the source.
        animation.Commit(TopAccountIconBorder, "AccountIconSlide", 16, 560, null, (_, _) => completion.TrySetResult());
    }

    private void AbortTopAccountIconSlide()
    {
        // The name must match the one used in Commit, or nothing is aborted.
        MainThread.BeginInvokeOnMainThread(() => TopAccountIconBorder.AbortAnimation("AccountIconSlide"));
    }

    private Action CreateTopAccountIconNormalizer(MailProviderSettings nextProvider)
    {
        return () => NormalizeTopAccountIcon(nextProvider);
    }
}
