/*
 * Holds one mailbox sync pass's result: new message summaries, unread and received-date maps keyed
 * by UID, the server's UID set, and the UIDVALIDITY, mod-sequence and last UID values.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using VelriLia.Models;

namespace VelriLia.Services;

public sealed record MailSyncResult(
    IReadOnlyList<MailMessageSummary> NewMessages,
    IReadOnlyDictionary<uint, bool> UnreadStates,
    IReadOnlyDictionary<uint, DateTimeOffset> ReceivedDates,
    IReadOnlySet<uint> ServerUids,
    uint UidValidity,
    long HighestModSeq,
    uint LastSeenUid,
    bool UidValidityChanged,
    bool DidFullReconcile)
{
    /// <summary>
    /// Defaults to an empty dictionary when the creator does not set it.
    /// </summary>
    public IReadOnlyDictionary<uint, bool> FlaggedStates { get; init; } = new Dictionary<uint, bool>();
}
