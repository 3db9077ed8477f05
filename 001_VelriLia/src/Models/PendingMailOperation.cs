using SQLite;

namespace VelriLia.Models;

/// <summary>
/// A mail change waiting for the server, kept until it succeeds so it survives restarts and
/// offline periods. OperationType holds one of the MailOperationTypes wire names.
/// </summary>
public sealed class PendingMailOperation
{
    [PrimaryKey] public string Id { get; set; } = Guid.NewGuid().ToString("N");
    [Indexed] public string AccountEmail { get; set; } = string.Empty;
    public string ProviderKey { get; set; } = string.Empty;
    [Indexed] public string OperationType { get; set; } = string.Empty;
    public string FolderId { get; set; } = string.Empty;
    public uint RemoteUid { get; set; }
    public uint UidValidity { get; set; }
    public string DestinationFolder { get; set; } = string.Empty;
    public string PayloadJson { get; set; } = string.Empty;
    [Unique] public string DeduplicationKey { get; set; } = string.Empty;
    public long CreatedAtUtcTicks { get; set; }
    public long NextAttemptUtcTicks { get; set; }
    public int AttemptCount { get; set; }
    // Empty rather than null, so the queue's "<> 'MAIL-UID'" filter keeps rows that never failed.
    public string LastErrorCode { get; set; } = string.Empty;
    public string LastErrorMessage { get; set; } = string.Empty;
}
