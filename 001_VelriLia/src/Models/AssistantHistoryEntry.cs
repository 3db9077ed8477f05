using SQLite;

namespace VelriLia.Models;

/// <summary>One assistant request of a user, kept with its plan and how far its creation got.</summary>
public sealed class AssistantHistoryEntry
{
    [PrimaryKey] public string Id { get; set; } = Guid.NewGuid().ToString("N");
    [Indexed] public string Owner { get; set; } = "";
    public long CreatedTicks { get; set; } = DateTime.UtcNow.Ticks;
    public string Message { get; set; } = "";
    public string PlanJson { get; set; } = "";
    public string Status { get; set; } = "";
    public bool CreationStarted { get; set; }
    public bool CreationCompleted { get; set; }
}
