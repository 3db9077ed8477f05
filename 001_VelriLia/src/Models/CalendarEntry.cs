/*
 * Defines the SQLite-mapped records for calendar groups, calendar entries and per-occurrence
 * completions. Properties marked Ignore are not stored as columns; they are either computed from
 * stored values or set at run time.
 */
using SQLite;

namespace VelriLia.Models;

public sealed class CalendarGroup
{
    [PrimaryKey]
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    // DeleteGroupAsync removes a group's row outright, so a stored group is never a deleted one.
    [Ignore]
    public bool IsDeleted => false;
}

public sealed class CalendarEntry
{
    [PrimaryKey]
    [AutoIncrement]
    public int Id { get; set; }

    public string GroupId { get; set; } = string.Empty;

    public string CloudId { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public CalendarEntryKind Kind { get; set; }

    [Indexed]
    public long StartDateTicks { get; set; }

    public string Text { get; set; } = string.Empty;

    public CalendarRecurrence Recurrence { get; set; }

    public int IntervalDays { get; set; } = 1;

    public int RepeatCount { get; set; } = 1;

    public string ColorHex { get; set; } = "#6750A4";

    /// <summary>
    /// Minutes after midnight; null or 0 mean no time for a local entry.
    /// </summary>
    public int? TimeMinutes { get; set; }

    public long CreatedAtUtcTicks { get; set; }

    public long ModifiedAtUtcTicks { get; set; }

    [Ignore]
    public bool IsSynchronized { get; set; }

    [Ignore]
    public bool IsExternal { get; set; }

    [Ignore]
    public string SourceLabel { get; set; } = "";

    [Ignore]
    public bool ExternalEditable { get; set; } = true;

    [Ignore]
    public bool ExternalDeletable { get; set; } = true;

    [Ignore]
    public long ExternalStartDateTicks { get; set; }

    [Ignore]
    public int? ExternalTimeMinutes { get; set; }

    public string ConflictCopyOf { get; set; } = "";

    [Ignore]
    public DateTime StartDate => new(StartDateTicks, DateTimeKind.Local);

    /// <summary>
    /// For example, 545 minutes shows as "09:05".
    /// </summary>
    [Ignore]
    public string TimeDisplay => HasTime ? $"{TimeMinutes!.Value / 60:00}:{TimeMinutes.Value % 60:00}" : "";

    /// <summary>
    /// Only 1 to 1439 count as a time, except that an external entry at 0 counts as midnight.
    /// </summary>
    [Ignore]
    public bool HasTime => TimeMinutes is > 0 and < 1440 || (IsExternal && TimeMinutes == 0);

    /// <summary>
    /// Untimed entries get 1440, so they sort after every timed entry.
    /// </summary>
    [Ignore]
    public int TimeSortKey => HasTime ? TimeMinutes!.Value : 24 * 60;

    [Ignore]
    public string KindDisplayName => Kind == CalendarEntryKind.Task ? Services.L.Get("S0458") : Services.L.Get("S1004");

    [Ignore]
    public string KindIcon => Kind == CalendarEntryKind.Task ? "✓" : "●";

    [Ignore]
    public string RecurrenceDisplay => Recurrence switch
    {
        CalendarRecurrence.EveryNDays => Services.L.F("S0111", Math.Max(1, RepeatCount), Math.Max(1, IntervalDays)),
        CalendarRecurrence.Weekly => Services.L.Get("S0548"),
        CalendarRecurrence.Monthly => Services.L.Get("S0550"),
        CalendarRecurrence.Yearly => Services.L.Get("S0549"),
        _ => Services.L.Get("S0937")
    };
}

public sealed class CalendarEntryCompletion
{
    [PrimaryKey]
    public string CompletionKey { get; set; } = string.Empty;

    [Indexed]
    public int EntryId { get; set; }

    [Indexed]
    public long OccurrenceDateTicks { get; set; }
}
