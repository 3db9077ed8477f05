namespace VelriLia.Models;

/// <summary>
/// A search over the cached mail of the given accounts. SenderAddresses and Rules narrow it to
/// incoming mail of those senders or of a local folder's view; DateTo includes its whole day.
/// AllWords must all occur, ExcludeWords none. Limit is kept within 1..MaximumResults.
/// The cache drops deleted mail, so IncludeDeleted only matters to a source that keeps it.
/// </summary>
public sealed record MailSearchRequest(
    IReadOnlyCollection<string> Accounts,
    string? Sender,
    IReadOnlyCollection<string>? SenderAddresses,
    string? Query,
    bool UnreadOnly,
    int Limit,
    IReadOnlyList<string> AllWords,
    string? Subject,
    string? Body,
    string? FolderId,
    IReadOnlyList<MailRoutingRule>? Rules,
    bool IncludeDeleted,
    DateTime? DateFrom,
    DateTime? DateTo,
    IReadOnlyList<string> ExcludeWords,
    int MaximumResults);
