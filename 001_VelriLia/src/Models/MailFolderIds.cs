/*
 * Builds and parses folder ids: fixed names for built-in folders, and "imap:" ids that encode an
 * account email and a server folder name, each percent-escaped so neither can contain the ':'
 * separator. A process-wide concurrent map records which server folders count as incoming for each
 * account, and the unified Inbox view merges all of them with the built-in inbox.
 */
using System.Collections.Concurrent;
using VelriLia.Services;

namespace VelriLia.Models;

public static class MailFolderIds
{
    public const string Inbox = "inbox", Sent = "sent", Spam = "spam", Outbox = "outbox";
    public static IReadOnlyList<string> All { get; } = [Inbox, Sent, Spam];

    /// <summary>
    /// Keys are stored trimmed and lowercased, and the comparer ignores case, so IncomingFor finds
    /// an entry whatever casing the caller passes.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string[]> Incoming = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Ids that are not server ids or that belong to another account are dropped and duplicates
    /// removed; the result replaces any earlier list for that account.
    /// </summary>
    public static void SetIncomingFolders(string email, IEnumerable<string> ids) =>
        Incoming[email.Trim().ToLowerInvariant()] = ids.Where(id => TryGetServer(id, out var e, out _) && e.Equals(email.Trim(), StringComparison.OrdinalIgnoreCase)).Distinct().ToArray();
    public static Dictionary<string, string[]> IncomingSnapshot() => Incoming.ToDictionary(p => p.Key, p => p.Value);
    public static IReadOnlyList<string> IncomingFor(string email) => Incoming.TryGetValue(email.Trim(), out var ids) ? ids : [];
    public static bool IsIncoming(string id) => id == Inbox || (TryGetServer(id, out var e, out _) && IncomingFor(e).Contains(id));
    public static bool MatchesView(string actual, string selected) => actual == selected || (selected == Inbox && IsIncoming(actual));
    /// <summary>
    /// For the Inbox view this returns "inbox" plus every account's incoming ids, deduplicated; any
    /// other selection returns only itself.
    /// </summary>
    public static string[] ViewFolders(string selected) => selected == Inbox ? Incoming.Values.SelectMany(ids => ids).Prepend(Inbox).Distinct().ToArray() : [selected];
    public static string Server(string email, string fullName) => "imap:" + Uri.EscapeDataString(email.Trim().ToLowerInvariant()) + ":" + Uri.EscapeDataString(fullName);
    public static bool TryGetServer(string id, out string email, out string fullName)
    {
        email = fullName = string.Empty;
        if (!id.StartsWith("imap:", StringComparison.Ordinal)) return false;
        var s = id.Split(':');
        if (s.Length != 3) return false;
        email = Uri.UnescapeDataString(s[1]); fullName = Uri.UnescapeDataString(s[2]);
        return email.Length > 0 && fullName.Length > 0;
    }
    /// <summary>
    /// Built-in ids do not parse as server ids, so they count as belonging to every account.
    /// </summary>
    public static bool BelongsTo(string id, string email) => !TryGetServer(id, out var e, out _) || e.Equals(email.Trim(), StringComparison.OrdinalIgnoreCase);
    public static string GetDisplayName(string folderId) => folderId switch
    {
        Inbox => L.Get("S0285"),
        Sent => L.Get("S1021"),
        Spam => L.Get("S1509"),
        _ => TryGetServer(folderId, out _, out var n) ? n : folderId
    };
}
