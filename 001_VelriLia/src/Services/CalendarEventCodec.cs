/*
 * Converts between iCalendar text and the app's event models. Read expands a calendar's
 * occurrences into local-time events for a window. Write turns a draft into iCalendar, either as a
 * new single-event calendar or by editing the only event of an existing one. RebasePending
 * reapplies a pending local edit on top of a newer server copy by going through Write. IsSeries
 * flags recurring or exception events, which Write and RebasePending refuse to edit.
 */
using Ical.Net;
using Ical.Net.Serialization;
using Ical.Net.DataTypes;
using Ical.Net.CalendarComponents;
using Ical.Net.Evaluation;
using VelriLia.Models;

namespace VelriLia.Services;

public static class CalendarEventCodec
{
    /// <summary>
    /// Timed UTC or zoned values become local clock time. All-day and floating values keep their
    /// wall-clock value with unspecified kind.
    /// </summary>
    private static DateTime Local(CalDateTime value)
        => value.HasTime && !value.IsFloating ? value.AsUtc.ToLocalTime() : DateTime.SpecifyKind(value.Value, DateTimeKind.Unspecified);

    public static List<RemoteCalendarEvent> Read(string url, string etag, string ics, DateTime from, DateTime to)
    {
        var source = Calendar.Load(ics) ?? throw new InvalidDataException(L.Get("S1329"));
        // Marks the resource as editable only when it holds one non-recurring event with no
        // attendees, organizer, to-dos or journals.
        var simple = source.Events.Count == 1 && source.Todos.Count == 0 && source.Journals.Count == 0
            && source.Events.All(e => !IsSeries(e) && e.Attendees.Count == 0 && e.Organizer == null);
        var result = new List<RemoteCalendarEvent>();
        var enumerated = 0;
        // Expansion starts one day before the window, in UTC, so occurrences that began earlier
        // but still overlap it are found. The counter below throws once more than 5000 occurrences
        // have been enumerated.
        foreach (var occurrence in source.GetOccurrences<CalendarEvent>(new CalDateTime(from.ToUniversalTime().AddDays(-1), true), new EvaluationOptions { MaxUnmatchedIncrementsLimit = 10000 }))
        {
            if (++enumerated > 5000) throw new InvalidDataException(L.Get("S1434"));
            var begin = Local(occurrence.Period.StartTime);
            if (begin >= to)
                break;
            var end = Local(occurrence.Period.EffectiveEndTime ?? occurrence.Period.StartTime);
            // Drops occurrences that end before the window. One ending exactly at from is dropped
            // only if it began earlier, so a zero-length event at from is kept.
            if (end < from || (end == from && begin < from)) continue;
            var e = (CalendarEvent)occurrence.Source;
            if (string.Equals(e.Status, "CANCELLED", StringComparison.OrdinalIgnoreCase)) continue;
            result.Add(new RemoteCalendarEvent(url, etag, ics, e.Summary ?? L.Get("S0144"), e.Description ?? "", e.Location ?? "", begin, end,
                !occurrence.Period.StartTime.HasTime, simple));
        }
        return result;
    }

    public static string Write(CalendarEventDraft draft, string? original = null, string? creationId = null)
    {
        if (string.IsNullOrWhiteSpace(draft.Title) || draft.Title.Length > 300 || draft.Description.Length > 10000 || draft.Location.Length > 500 || draft.End <= draft.Start)
            throw new InvalidOperationException(L.Get("S1612"));
        if (!draft.AllDay && (TimeZoneInfo.Local.IsInvalidTime(draft.Start) || TimeZoneInfo.Local.IsInvalidTime(draft.End)))
            throw new InvalidOperationException(L.Get("S1686"));
        var calendar = original == null ? new Calendar() : Calendar.Load(original) ?? throw new InvalidDataException(L.Get("S0803"));
        CalendarEvent e;
        if (original == null)
        {
            e = new CalendarEvent { Uid = (creationId ?? Guid.NewGuid().ToString("N")) + "@velrilia" };
            calendar.Events.Add(e);
        }
        else
        {
            // Editing is refused for anything but a single non-recurring event without attendees.
            // An organizer is tolerated only on an event whose UID was built from the same
            // creationId.
            if (calendar.Events.Count != 1 || calendar.Events.Any(x => IsSeries(x) || x.Attendees.Count != 0 || (x.Organizer != null && (creationId == null || x.Uid != creationId + "@velrilia"))))
                throw new InvalidOperationException(L.Get("S1125"));
            e = calendar.Events.Single();
        }
        e.Summary = draft.Title.Trim();
        e.Description = draft.Description;
        e.Location = draft.Location.Trim();
        // All-day drafts store only the date, as a floating value. Timed drafts are stored in UTC.
        e.Start = draft.AllDay
            ? new CalDateTime(DateTime.SpecifyKind(draft.Start.Date, DateTimeKind.Unspecified), false)
            : new CalDateTime(draft.Start.ToUniversalTime(), true);
        e.End = draft.AllDay
            ? new CalDateTime(DateTime.SpecifyKind(draft.End.Date, DateTimeKind.Unspecified), false)
            : new CalDateTime(draft.End.ToUniversalTime(), true);
        e.DtStamp = new CalDateTime(DateTime.UtcNow, true);
        e.LastModified = e.DtStamp;
        e.Sequence++;
        return new CalendarSerializer().SerializeToString(calendar) ?? throw new InvalidDataException(L.Get("S0823"));
    }

    /// <summary>
    /// Rebuilds the desired edit as a draft and writes it over the remote copy. The remote UID and
    /// the remote sequence plus one carry over, while the title, text and times come from desired.
    /// The timestamps are then set to the pending edit's own time rather than now.
    /// </summary>
    public static string RebasePending(string desired, string remote)
    {
        var old = Calendar.Load(desired)?.Events.Single()
            ?? throw new InvalidDataException(L.Get("S0851"));
        if (old.Start == null || old.End == null || IsSeries(old))
            throw new InvalidOperationException(L.Get("S1463"));
        var rebased = Calendar.Load(Write(new CalendarEventDraft(
            old.Summary ?? "", old.Description ?? "", old.Location ?? "",
            Local(old.Start), Local(old.End), !old.Start.HasTime), remote));
        rebased!.Events.Single().LastModified = old.LastModified ?? old.DtStamp;
        rebased.Events.Single().DtStamp = old.LastModified ?? old.DtStamp;
        return new CalendarSerializer().SerializeToString(rebased!);
    }

    private static bool IsSeries(CalendarEvent e)
        => e.Properties.Any(p => p.Name is "RRULE" or "RDATE" or "RECURRENCE-ID" or "EXDATE");
}
