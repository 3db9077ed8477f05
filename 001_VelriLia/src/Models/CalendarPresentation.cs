/*
 * Display helpers for the calendar month view: a month option for pickers, the cell count of a
 * Monday-first month grid, and count text whose word form follows the count's last digits.
 */
using VelriLia.Services;

namespace VelriLia.Models;

public sealed class CalendarMonthOption
{
    public required int Month { get; init; }
    public string Name { get; init; } = "";
    /// <summary>
    /// Title and EventCount are aliases sharing storage with Name and EntryCount.
    /// </summary>
    public string Title { get => Name; init => Name = value; }
    public int EntryCount { get; init; }
    public int EventCount { get => EntryCount; init => EntryCount = value; }
    public bool IsSelected { get; init; }
    public bool HasEntries => EntryCount > 0;
    public string EntryCountText => HasEntries ? EntryCount.ToString("N0") : string.Empty;
}

public static class CalendarPresentation
{
    public static int VisibleDayCount(DateTime month)
    {
        var first = new DateTime(month.Year, month.Month, 1);
        // Shifts DayOfWeek so Monday is 0 and Sunday is 6.
        int offset = ((int)first.DayOfWeek + 6) % 7;
        int days = DateTime.DaysInMonth(first.Year, first.Month);
        // Rounds up to whole weeks. A 31-day month starting on a Sunday gives (6 + 31 + 6) / 7 × 7
        // = 42 cells.
        return (offset + days + 6) / 7 * 7;
    }

    public static string EntryCountText(int count)
    {
        // When L.Language is "en", only one versus any other count matters.
        if (L.Language == "en") return $"{count} {L.Get(count == 1 ? "S1737" : "S1735")}";
        int tens = count % 100, units = count % 10;
        // Otherwise 11–14 use S1735, an ending of 1 uses S1737, endings 2–4 use S1736, and the
        // rest use S1735. For example, 21 gives S1737, 12 gives S1735 and 23 gives S1736.
        string unit = tens is >= 11 and <= 14 ? L.Get("S1735")
            : units == 1 ? L.Get("S1737")
            : units is >= 2 and <= 4 ? L.Get("S1736")
            : L.Get("S1735");
        return $"{count} {unit}";
    }
}
