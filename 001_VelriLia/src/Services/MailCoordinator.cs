using VelriLia.Models;

namespace VelriLia.Services;

/// <summary>
/// Resolves a message named by account, folder and UID and hands it to the page's normal open
/// path. The row already in the list is preferred, so selection and unread state stay on it.
/// </summary>
public sealed class MailCoordinator(MailCacheService cache, Func<IEnumerable<MailMessageSummary>> shownMessages, Func<MailMessageSummary, Task> openMessage)
{
    public async Task OpenNotificationMessageRequestedAsync(string accountEmail, string folderId, uint uid)
    {
        var message = shownMessages().FirstOrDefault(m => m.RemoteUid == uid && m.FolderId == folderId &&
                                                         m.AccountEmail.Equals(accountEmail, StringComparison.OrdinalIgnoreCase))
                      ?? await cache.GetMessageAsync(accountEmail, folderId, uid);
        // A message no longer cached (deleted or trimmed) opens nothing.
        if (message is not null)
            await openMessage(message);
    }
}
