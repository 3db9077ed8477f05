namespace VelriLia.Models;

/// <summary>
/// Een afspraak op de server (verzameld uit de kalenders die via CalDAV bereikbaar zijn).
/// Url en ETag zijn al ingevuld zodat de afspraak direct bij te werken is.
/// </summary>
public sealed record RemoteCalendarEvent(
    string Url,
    string ETag,
    string Ics,
    string Title,
    string Description,
    string Location,
    DateTime Start,
    DateTime End,
    bool AllDay,
    bool CanEdit);

/// <summary>
/// Fields of a new appointment before it exists on the server, so it has no Url, ETag or Ics yet.
/// </summary>
public sealed record CalendarEventDraft(
    string Title,
    string Description,
    string Location,
    DateTime Start,
    DateTime End,
    bool AllDay);

/// <summary>
/// Raw stored calendar item: its Url, ETag and iCalendar text.
/// </summary>
public sealed record CalendarResource(string Url, string ETag, string Ics);
