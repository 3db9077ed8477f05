using VelriLia.Services;

namespace VelriLia.Models;

/// <summary>
/// The filters of a mail search. Text, Sender and Subject are split into terms that must all
/// occur; From is inclusive and Until exclusive. A null account or folder means all of them.
/// </summary>
public sealed record MailSearchQuery
{
    public string Text { get; init; } = "";
    public string Sender { get; init; } = "";
    public string Subject { get; init; } = "";
    public string? AccountEmail { get; init; }
    public string? FolderId { get; init; }
    public DateTimeOffset? From { get; init; }
    public DateTimeOffset? Until { get; init; }
    public bool OnlyUnread { get; init; }
    public bool OnlyFlagged { get; init; }
    public bool OnlyAttachments { get; init; }
    public bool OnlyUnscanned { get; init; }

    /// <summary>
    /// Runs of letters and digits, lower-cased and without repeats, as the full-text index splits
    /// words. For example "Invoice #12, invoice" gives "invoice" and "12".
    /// </summary>
    public static string[] Terms(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return [];
        var terms = new List<string>();
        int start = -1;
        for (int i = 0; i <= text.Length; i++)
        {
            bool word = i < text.Length && char.IsLetterOrDigit(text[i]);
            if (word && start < 0) start = i;
            else if (!word && start >= 0) { terms.Add(text[start..i].ToLowerInvariant()); start = -1; }
        }
        return terms.Distinct().ToArray();
    }

    /// <summary>
    /// True when every term of text occurs in at least one field, ignoring case. Blank text
    /// matches everything; text without terms must occur as a whole.
    /// </summary>
    public static bool ContainsTerms(string? text, params string?[] fields)
    {
        if (string.IsNullOrWhiteSpace(text)) return true;
        var terms = Terms(text);
        if (terms.Length == 0) terms = [text.Trim()];
        return terms.All(term => fields.Any(field => field?.Contains(term, StringComparison.OrdinalIgnoreCase) == true));
    }

    public bool Matches(MailMessageSummary message) =>
        (AccountEmail is null || message.AccountEmail.Equals(AccountEmail.Trim(), StringComparison.OrdinalIgnoreCase))
        && (FolderId is null || MailFolderIds.MatchesView(message.FolderId, FolderId))
        && MailServerSearchPolicy.MatchesMetadata(this, message)
        && ContainsTerms(Text, message.Subject, message.SenderName, message.SenderAddress, message.Preview, message.Body)
        && ContainsTerms(Sender, message.SenderName, message.SenderAddress)
        && ContainsTerms(Subject, message.Subject);
}
