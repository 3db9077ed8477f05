/*
 * Chooses the date on which a calendar entry is shown relative to today. A start date of today or
 * later, or a non-repeating entry, keeps its start date; otherwise the result is the first repeat
 * on or after today. Day-interval recurrences are computed arithmetically, and the rest are found
 * by scanning months.
 */
namespace VelriLia.Models;

public static class CalendarGroupSchedule
{
    public static DateTime DisplayDate(CalendarEntry entry, DateTime today)
    {
        var original = entry.StartDate.Date;
        today = today.Date;
        if (original >= today || entry.Recurrence == CalendarRecurrence.Once) return original;
        if (entry.Recurrence is CalendarRecurrence.EveryNDays or CalendarRecurrence.Weekly)
        {
            var interval = entry.Recurrence == CalendarRecurrence.Weekly ? 7 : Math.Max(1, entry.IntervalDays);
            // Ceiling division picks the first step on or after today. Starting 10 days ago with
            // interval 7 gives (10 + 6) / 7 = 2 steps, which is 14 days after the start.
            long offset = ((today - original).Days + interval - 1) / interval;
            if (entry.Recurrence == CalendarRecurrence.EveryNDays)
                offset = Math.Min(offset, Math.Max(1, entry.RepeatCount) - 1);
            // Clamped so AddDays cannot pass DateTime.MaxValue.
            long days = Math.Min(offset * interval, (DateTime.MaxValue.Date - original).Days);
            return original.AddDays(days);
        }
        // Yearly only accepts the start month, while other recurrences accept any month. Months
        // too short for the start day, such as the 31st, are skipped.
        for (var year = today.Year; year <= 9999; ++year)
            for (var month = year == today.Year ? today.Month : 1; month <= 12; ++month)
            {
                if (entry.Recurrence == CalendarRecurrence.Yearly && month != original.Month) continue;
                if (original.Day > DateTime.DaysInMonth(year, month)) continue;
                var candidate = new DateTime(year, month, original.Day);
                if (candidate >= today) return candidate;
            }
        return original;
    }
}
