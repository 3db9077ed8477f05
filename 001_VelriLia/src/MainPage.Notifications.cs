/*
 * Keeps the main page's mail notifications in step with the stored settings. One method totals the
 * unread mail that notifications cover and shows it on the mail badge; the other fills the
 * notification settings section. Both read MailNotificationSettings afresh on each call.
 */
using Microsoft.Maui.ApplicationModel;
using VelriLia.Models;
using VelriLia.Services;

namespace VelriLia;

public partial class MainPage
{
    /// <summary>Counts the unread messages that notifications cover and shows them on the mail badge.</summary>
    private async Task RefreshNotificationBadgeAsync()
    {
        try
        {
            var settings = MailNotificationSettings.Load();
            var senders = settings.Senders.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Only accounts that still have stored credentials count, so groups and rules of other
            // accounts drop out.
            var accounts = (await _credentialService.GetAccountsAsync()).Select(a => a.AccountEmail).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Rules matter only in Folders mode, where a rule with no account applies to every
            // account. In any other mode the match table is empty.
            var rules = settings.Mode == MailNotificationMode.Folders
                ? (await _mailRuleService.GetRulesAsync()).Where(r => r.AccountEmail is null || accounts.Contains(r.AccountEmail)).ToList()
                : new List<MailRoutingRule>();
            // A repeated key makes ToDictionary throw. The catch logs it and the badge keeps its
            // old value.
            var matched = (await _mailCacheService.GetRuleUnreadGroupsAsync(rules))
                .ToDictionary(g => (g.AccountEmail, g.FolderId, g.SenderAddress), g => g.MessageCount);
            var count = (await _mailCacheService.GetUnreadNotificationGroupsAsync())
                .Where(g => accounts.Contains(g.AccountEmail))
                .Sum(g => CountNotifiedMessages(settings, senders, matched, g));
            // The badge is a UI control, so it is updated on the main thread.
            await MainThread.InvokeOnMainThreadAsync(() => DocumentLibrary.UpdateMailBadge(count));
        }
        catch (Exception error) { await ErrorLogService.LogAsync(error, "mail.notification-badge", null, false); }
    }

    /// <summary>Fills the notification section from the stored settings; its controls stay off until then.</summary>
    private async Task RefreshNotificationSettingsAsync()
    {
        // Stays true while the controls are filled. Finally clears it and enables the group even
        // when loading fails.
        _refreshingNotificationSettings = true;
        try
        {
            var settings = MailNotificationSettings.Load();
            ApplyNotificationSettings(settings);
            NotificationFoldersList.Children.Clear();
            // Built-in folders are listed first, then local folders under their settings key.
            foreach (var id in MailFolderIds.All) AddNotificationFolder(id, MailFolderIds.GetDisplayName(id), settings);
            foreach (var folder in await _mailRuleService.GetFoldersAsync())
                AddNotificationFolder(MailNotificationSettings.LocalFolderKey(folder.Id), folder.Name, settings);
            RefreshNotificationSenders();
            RefreshManagedFolderNotification();
        }
        finally
        {
            _refreshingNotificationSettings = false;
            _notificationSettingsReady = true;
            NotificationsSettingsGroup.IsEnabled = true;
        }
    }
}
