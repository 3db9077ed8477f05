/*
 * Calendar enums where Note and UnreadMail equal DayMark and UserEvent equals Task.
 */
namespace VelriLia.Models;

public enum CalendarEntryKind { Task, DayMark, Note = DayMark, UserEvent = Task, UnreadMail = DayMark }

public enum CalendarRecurrence
{
    Once,
    EveryNDays,
    Yearly,
    Weekly,
    Monthly
}
