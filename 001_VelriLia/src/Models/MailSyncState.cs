using SQLite;

namespace VelriLia.Models;

/// <summary>
/// Per account and folder sync position. StateKey is "email:folder" (see MailCacheService); a
/// zero UidValidity means the folder has never been synchronized.
/// </summary>
public sealed class MailSyncState
{
    [PrimaryKey] public string StateKey { get; set; } = "";
    [Indexed] public string AccountEmail { get; set; } = "";
    public string FolderId { get; set; } = "";
    public uint UidValidity { get; set; }
    public long HighestModSeq { get; set; }
    public uint LastSeenUid { get; set; }
    public long LastSyncUtcTicks { get; set; }
    public bool AllHeadersLoaded { get; set; }
}
