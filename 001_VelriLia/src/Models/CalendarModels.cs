namespace VelriLia.Models;

public enum CalendarEntryKind { Task, DayMark }

/// <summary>
/// How often a calendar entry repeats.
/// </summary>
public enum CalendarRecurrence
{
    Once,
    EveryNDays,
    Yearly,
    Weekly,
    Monthly
}
