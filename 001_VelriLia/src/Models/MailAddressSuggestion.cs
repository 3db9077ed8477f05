namespace VelriLia.Models;

/// <summary>
/// A row of the sender suggestions read from MailContact.
/// </summary>
public sealed class MailAddressSuggestion
{
    public string SenderAddress { get; set; } = string.Empty;
    public string SenderName { get; set; } = string.Empty;
    public long LastContactTicks { get; set; }
}
