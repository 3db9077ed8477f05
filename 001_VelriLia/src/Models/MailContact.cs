using SQLite;

namespace VelriLia.Models;

/// <summary>
/// One known sender, keyed by the lower-cased address, with the time of the latest message.
/// </summary>
public sealed class MailContact
{
    [PrimaryKey] public string SenderAddress { get; set; } = string.Empty;
    public string SenderName { get; set; } = string.Empty;
    public long LastContactTicks { get; set; }
}
