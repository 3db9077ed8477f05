/*
 * Stores one unsent message as a SQLite row keyed by a random 32-character GUID string, holding
 * recipients, plain and HTML bodies, attachments serialized as a JSON array, and the remote UID
 * and folder of the message it relates to.
 */
using SQLite;
using VelriLia.Services;

namespace VelriLia.Models;

public sealed class MailDraft
{
    [PrimaryKey] public string Id { get; set; } = Guid.NewGuid().ToString("N");
    [Indexed] public string AccountEmail { get; set; } = string.Empty;
    public string ProviderKey { get; set; } = string.Empty;
    public string To { get; set; } = string.Empty;
    public string Cc { get; set; } = string.Empty;
    public string Bcc { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public string BodyHtml { get; set; } = string.Empty;
    public string AttachmentsJson { get; set; } = "[]";
    public int RelatedKind { get; set; } = -1;
    public uint SourceRemoteUid { get; set; }
    public string SourceFolderId { get; set; } = string.Empty;
    public long UpdatedAtUtcTicks { get; set; }
    /// <summary>
    /// A blank or whitespace-only subject falls back to a localized placeholder title.
    /// </summary>
    [Ignore] public string DisplayTitle => string.IsNullOrWhiteSpace(Subject) ? L.Get("S0147") : Subject;
}
