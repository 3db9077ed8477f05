/*
 * Maps a folder id to a MailKit folder: ids recognised by MailFolderIds.TryGetServer open by full
 * name, "inbox", "sent" and "spam" map to well-known folders, and any other id throws.
 */
using MailKit;
using MailKit.Net.Imap;
using VelriLia.Models;

namespace VelriLia.Services;

internal static class ImapFolderResolver
{
    public static IMailFolder Resolve(ImapClient client, string id)
    {
        if (MailFolderIds.TryGetServer(id, out _, out var full))
            return client.GetFolder(full);
        var folder = id switch
        {
            "inbox" => client.Inbox,
            "sent" => client.GetFolder(SpecialFolder.Sent),
            "spam" => client.GetFolder(SpecialFolder.Junk),
            _ => throw new InvalidOperationException(L.Get("S0845"))
        };
        // GetFolder(SpecialFolder) returns null when the server does not advertise that folder,
        // which throws here.
        return folder ?? throw new InvalidOperationException(L.F("S1047", MailFolderIds.GetDisplayName(id)));
    }
}
