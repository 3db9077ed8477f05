/*
 * Chooses the calendar occurrences a home widget shows. It filters entries by the widget's kind
 * and walks each entry's dates from today to the end of the widget's period using Next. It drops
 * dates marked completed and returns at most 100, sorted by date, time key, kind and creation
 * time.
 */
using VelriLia.Services;

namespace VelriLia.Models;

public static class WidgetCalendarQuery
{
    public static List<CalendarEntryOccurrence> Select(
        IEnumerable<CalendarEntry> entries,
        ISet<string> completed,
        HomeWidget widget,
        DateTime today)
    {
        var start = today.Date;
        // The window is inclusive: "week" covers today plus six days, "month" ends the day before
        // the same date next month, and any other period shows today only.
        var end = widget.Period switch
        {
            "week" => start.AddDays(6),
            "month" => start.AddMonths(1).AddDays(-1),
            "upcoming" => DateTime.MaxValue.Date,
            _ => start
        };

        var result = new List<CalendarEntryOccurrence>();
        // A "task" widget keeps only task entries, and any kind other than "all" or "task" keeps
        // only non-task entries.
        foreach (var entry in entries.Where(x => widget.Kind == "all" || widget.Kind == "task" == (x.Kind == CalendarEntryKind.Task)))
        {
            var current = Next(entry, start);
            // At most 100 kept occurrences are gathered per entry, so endless recurrences in an
            // "upcoming" window still stop.
            for (var count = 0; current is not null && current <= end && count < 100;)
            {
                var date = current.Value;
                if (!completed.Contains(entry.Id + ":" + date.Ticks))
                {
                    result.Add(new() { Entry = entry, Date = date });
                    count++;
                }
                // Stepping past the last representable day would make AddDays throw.
                if (date == DateTime.MaxValue.Date) break;
                current = Next(entry, date.AddDays(1));
            }
        }

        return result
            .OrderBy(x => x.Date)
            .ThenBy(x => x.Entry.TimeSortKey)
            .ThenBy(x => x.Entry.Kind)
            .ThenBy(x => x.Entry.CreatedAtUtcTicks)
            .Take(100)
            .ToList();
    }

    private static DateTime? Next(CalendarEntry entry, DateTime from)
    {
        var first = entry.StartDate.Date;
        if (from < first) from = first;
        switch (entry.Recurrence)
        {
            case CalendarRecurrence.Once:
                return first >= from ? first : null;
            case CalendarRecurrence.EveryNDays:
            case CalendarRecurrence.Weekly:
                var step = entry.Recurrence == CalendarRecurrence.Weekly ? 7L : Math.Max(1, entry.IntervalDays);
                // Ceiling division finds the first occurrence on or after from. For example, with
                // a start of Jan 1, from of Jan 10 and a step of 7, (9+6)/7 = 2, which gives Jan
                // 15.
                var steps = ((from - first).Days + step - 1) / step;
                // steps counts from zero, so a RepeatCount of 3 allows steps 0 to 2.
                if (entry.Recurrence == CalendarRecurrence.EveryNDays && steps >= Math.Max(1, entry.RepeatCount)) return null;
                var candidate = steps * step;
                return candidate <= (DateTime.MaxValue.Date - first).Days ? first.AddDays(candidate) : null;
            default:
                for (var year = from.Year; year <= 9999; year++)
                {
                    var firstMonth = entry.Recurrence == CalendarRecurrence.Yearly ? first.Month : year == from.Year ? from.Month : 1;
                    var lastMonth = entry.Recurrence == CalendarRecurrence.Yearly ? first.Month : 12;
                    for (var month = firstMonth; month <= lastMonth; month++)
                    {
                        // Months too short for the start day are skipped, so an entry on the 31st
                        // never falls in April.
                        if (first.Day > DateTime.DaysInMonth(year, month)) continue;
                        var date = new DateTime(year, month, first.Day);
                        if (date >= from) return date;
                    }
                }
                return null;
        }
    }
}
