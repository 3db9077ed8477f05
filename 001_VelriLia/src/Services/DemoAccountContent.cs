/*
 * Supplies a fixed demo mailbox for one test account from an embedded JSON fixture. MatchesAccount
 * gates all of the content. CreateMessages maps each fixture entry to a MailMessageSummary with
 * demo sender and provider details. AttachmentText exposes the attachment body that the summaries
 * size.
 */
using System.Text;
using System.Text.Json;
using VelriLia.Models;
namespace VelriLia.Services;

public static class DemoAccountContent
{
    public const string AccountEmail = "test@mail.example";
    public const string AttachmentName = "VelriLia-demo.txt";
    /// <summary>
    /// Lazy defers reading the resource until first use. A missing resource or a null result throws
    /// InvalidDataException, and the default Lazy mode caches that exception for every later
    /// access.
    /// </summary>
    private static readonly Lazy<Fixture> Content = new(() =>
    {
        using var stream = typeof(DemoAccountContent).Assembly
            .GetManifestResourceStream("VelriLia.Demo.account-v1.json")
            ?? throw new InvalidDataException("Missing demo fixture");
        return JsonSerializer.Deserialize<Fixture>(stream)
            ?? throw new InvalidDataException("Invalid demo fixture");
    });

    public static bool MatchesAccount(bool signedIn, string? email)
        => signedIn && string.Equals(email?.Trim(), AccountEmail, StringComparison.OrdinalIgnoreCase);

    public static string AttachmentText => Content.Value.AttachmentText;

    public static IReadOnlyList<MailMessageSummary> CreateMessages(bool signedIn, string? email)
    {
        // Any other account gets an empty list, so no demo mail appears outside the demo account.
        if (!MatchesAccount(signedIn, email))
        {
            return [];
        }

        // Position sets the state: the entry at index 1 is read and flagged, and all others are
        // unread and unflagged. Ids must be 32 hex digits without hyphens or ParseExact throws.
        // The preview is the body up to its first newline, or the whole body if it has none.
        return Content.Value.Mail.Select((item, index) => new MailMessageSummary
        {
            Id = Guid.ParseExact(item.Id, "N"),
            IsDemo = true,
            SenderName = "VelriLia · Демо",
            SenderAddress = "demo@mail.example",
            AccountEmail = AccountEmail,
            Subject = item.Subject,
            Body = item.Body,
            Preview = item.Body.Split('\n', StringSplitOptions.None)[0],
            ReceivedAt = item.ReceivedAt,
            ProviderName = "ДЕМО",
            ProviderColor = "#0075A8",
            AvatarColor = "#007D83",
            IsUnread = index != 1,
            IsFlagged = index == 1,
            BodyIsLoaded = true,
            RemoteUid = 0,
            Attachments = item.HasAttachment
                ? [new MailAttachmentInfo
                {
                    // The sole attachment gets index 0. Size is the UTF-8 byte count of
                    // AttachmentText rather than its character count, and reading it forces the
                    // fixture to load.
                    Index = 0,
                    FileName = AttachmentName,
                    ContentType = "text/plain",
                    Size = Encoding.UTF8.GetByteCount(AttachmentText)
                }]
                : Array.Empty<MailAttachmentInfo>()
        }).ToArray();
    }
    /// <summary>
    /// The default System.Text.Json options are case-sensitive, so the fixture's property names
    /// must match these parameter names exactly.
    /// </summary>
    private sealed record Fixture(List<DemoMail> Mail, string AttachmentText);
    /// <summary>
    /// ReceivedAt is parsed from the JSON as a DateTimeOffset, and HasAttachment decides whether
    /// the message lists the shared attachment.
    /// </summary>
    private sealed record DemoMail(
        string Id,
        string Subject,
        string Body,
        DateTimeOffset ReceivedAt,
        bool HasAttachment);
}
