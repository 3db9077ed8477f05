/*
 * Wraps one CalendarEntry on one date and exposes the values an agenda row binds to: title,
 * subtitle, badge, countdown text and timeline marker flags. It raises PropertyChanged when any of
 * these may have changed. Timing values are computed against a minute-truncated _now stored in the
 * instance, which RefreshTiming sets together with whether this item is the next upcoming one.
 * ConfigureAgenda is the batch path: it picks the single next occurrence in a list, groups the
 * list by day, and calls RefreshTiming and SetTimeline on each item so the now markers and untimed
 * headings land on the right rows.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using VelriLia.Services;

namespace VelriLia.Models;

public sealed class CalendarEntryOccurrence : INotifyPropertyChanged
{
    public required CalendarEntry Entry { get; init; }
    public required DateTime Date { get; init; }
    public bool HasSection => SectionTitle.Length > 0;
    public bool IsCompleted
    {
        get => _isCompleted;
        set
        {
            // Setting the same value returns early, so no notification is raised and timing is not
            // recomputed.
            if (_isCompleted == value) return;
            _isCompleted = value;
            OnPropertyChanged();
            // Completion changes HasTiming, so timing values are re-raised using the stored _now.
            // The default argument also clears _next, and _clockNow takes the truncated minute.
            RefreshTiming(_now);
        }
    }
    public bool IsTask => Entry.Kind == CalendarEntryKind.Task;
    public string Title
    {
        get
        {
            // A blank Title falls back to Text, and Text then returns empty so the same string is
            // not shown twice. The first character is uppercased by the current culture, so
            // "dentist" becomes "Dentist".
            var title = string.IsNullOrWhiteSpace(Entry.Title) ? Entry.Text : Entry.Title;
            return string.IsNullOrEmpty(title) ? title : char.ToUpper(title[0], CultureInfo.CurrentCulture) + title[1..];
        }
    }
    public string Text => string.IsNullOrWhiteSpace(Entry.Title) ? string.Empty : Entry.Text;
    public string ColorHex => Entry.ColorHex;
    public string KindDisplayName => Entry.KindDisplayName;
    public string KindIcon => Entry.KindIcon;
    public string RecurrenceDisplay => Entry.RecurrenceDisplay;
    public string SourceLabel => Entry.SourceLabel;
    public bool HasSource => SourceLabel.Length > 0;
    public string DetailSummary => (Entry.HasTime ? Entry.TimeDisplay + " · " : "") + (IsTask ? L.Get("S0458") : L.Get("S1003")) + " · " + RecurrenceDisplay;
    public bool IsNextTask => _next && HasTiming;
    /// <summary>
    /// Overdue takes priority. Otherwise only the next item gets a badge: its TimingText with the
    /// L.Get("S1425") text removed, then lowercased.
    /// </summary>
    public string AgendaBadge => IsOverdue ? L.Get("S1319") : IsNextTask ? TimingText.Replace(L.Get("S1425"), "").ToLowerInvariant() : "";
    public bool HasAgendaBadge => AgendaBadge.Length > 0;
    public bool ShowTimeline { get; private set; }
    public bool IsGroupTimeline { get; private set; }
    public bool NowBefore { get; private set; }
    public bool NowAfter { get; private set; }
    public int UntimedCount { get; private set; }
    public bool HasUntimedHeading => UntimedCount > 0;
    public string NowLabel => L.F("S1356", string.Format(L.Culture, "{0:HH:mm:ss}", _clockNow));
    public void UpdateClock(DateTime now)
    {
        _clockNow = now;
        // Only items carrying a now marker raise NowLabel, so a per-second tick does not notify
        // every row.
        if (NowBefore || NowAfter) OnPropertyChanged(nameof(NowLabel));
    }
    public string AgendaTime => Entry.TimeDisplay;
    public string AgendaSubtitle => (!ShowTimeline && Entry.HasTime ? Entry.TimeDisplay + " · " : "")
        + (Text.Length > 0 ? Text : IsTask ? L.Get("S0458") : L.Get("S0473"));
    public void SetTimeline(bool show, bool before, bool after, int untimedCount)
    {
        // Each flag is compared before it is assigned, so only real changes notify. AgendaSubtitle
        // is re-raised with ShowTimeline because the subtitle drops the time when the timeline
        // already shows it.
        if (ShowTimeline != show)
        {
            ShowTimeline = show;
            OnPropertyChanged(nameof(ShowTimeline));
            OnPropertyChanged(nameof(AgendaSubtitle));
        }
        if (NowBefore != before) { NowBefore = before; OnPropertyChanged(nameof(NowBefore)); }
        if (NowAfter != after) { NowAfter = after; OnPropertyChanged(nameof(NowAfter)); }
        if (UntimedCount != untimedCount)
        {
            UntimedCount = untimedCount;
            OnPropertyChanged(nameof(UntimedCount));
            OnPropertyChanged(nameof(HasUntimedHeading));
        }
    }
    /// <summary>
    /// Completed tasks and untimed entries have no timing. Non-task entries lose timing once their
    /// start has passed. Past tasks keep timing, which is what lets IsOverdue be true.
    /// </summary>
    public bool HasTiming => Entry.HasTime && (!IsTask || !IsCompleted) && (IsTask || ScheduledTime >= _now);
    /// <summary>
    /// Midnight of Date plus TimeMinutes, so 570 gives 09:30. Untimed entries stay at midnight.
    /// </summary>
    public DateTime ScheduledTime => Date.Date.AddMinutes(Entry.HasTime ? Entry.TimeMinutes!.Value : 0);
    public bool IsOverdue => IsTask && HasTiming && ScheduledTime < _now;
    public string TimingText
    {
        get
        {
            if (!HasTiming) return "";
            // Positive means minutes until the start and negative means minutes past it. Both
            // times are whole minutes, so the difference is already integral.
            var minutes = (long)Math.Ceiling((ScheduledTime - _now).TotalMinutes);
            if (minutes == 0) return L.Get("S1376");
            var absolute = Math.Abs(minutes);
            // Examples: 1500 minutes gives 1 and 1 (days, then remaining hours); 125 gives 2 and
            // 5; 45 gives 45.
            var duration = absolute >= 1440 ? L.F("S0107", absolute / 1440, absolute % 1440 / 60) : absolute >= 60 ? L.F("S0112", absolute / 60, absolute % 60) : L.F("S0110", absolute);
            // Future times insert the L.Get("S1425") text only for the next item. Past times,
            // which only overdue tasks reach, use the other format.
            return minutes >= 0 ? L.F("S0115", _next ? L.Get("S1425") : "", duration) : L.F("S0945", duration);
        }
    }
    public void RefreshTiming(DateTime now, bool next = false)
    {
        _clockNow = now;
        // Seconds are dropped so comparisons and countdowns change once a minute, while _clockNow
        // keeps the seconds for NowLabel.
        _now = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);
        _next = next;
        OnPropertyChanged(nameof(HasTiming));
        OnPropertyChanged(nameof(IsOverdue));
        OnPropertyChanged(nameof(TimingText));
        OnPropertyChanged(nameof(IsNextTask));
        OnPropertyChanged(nameof(AgendaBadge));
        OnPropertyChanged(nameof(HasAgendaBadge));
        OnPropertyChanged(nameof(NowLabel));
    }
    public static void ConfigureAgenda(IReadOnlyList<CalendarEntryOccurrence> entries, DateTime now, bool timeline, bool grouped = false)
    {
        var current = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);
        // Across all days, only the earliest unfinished timed occurrence at or after the current
        // minute gets next = true.
        var next = entries.Where(e => (!e.IsTask || !e.IsCompleted) && e.Entry.HasTime && e.ScheduledTime >= current).OrderBy(e => e.ScheduledTime).FirstOrDefault();
        foreach (var day in entries.GroupBy(e => e.Date.Date))
        {
            // With timeline off, timed stays empty, so no row gets markers or an untimed count.
            var timed = timeline ? day.Where(e => e.Entry.HasTime).OrderBy(e => e.ScheduledTime).ToArray() : [];
            var untimed = day.Where(e => !e.Entry.HasTime).ToArray();
            // Now markers apply only to today's group, and only when it has timed items.
            var current_day = timed.Length > 0 && day.Key == now.Date;
            // NowBefore marks the first timed item not yet passed. If all have passed, first is
            // null and NowAfter marks the last timed item instead.
            var first = current_day ? timed.FirstOrDefault(e => e.ScheduledTime >= current) : null;
            foreach (var entry in day)
            {
                // The setter is private, so the notification is raised by hand.
                if (entry.IsGroupTimeline != grouped) { entry.IsGroupTimeline = grouped; entry.OnPropertyChanged(nameof(CalendarEntryOccurrence.IsGroupTimeline)); }
                entry.RefreshTiming(now, entry == next);
                // In grouped mode every row shows the timeline; otherwise only timed rows in a day
                // that has some do. The untimed count goes only on the first untimed row of a day
                // that also has timed rows.
                entry.SetTimeline(
                    timeline && (grouped || timed.Length > 0 && entry.Entry.HasTime),
                    current_day && entry == first,
                    current_day && first == null && entry == timed.LastOrDefault(),
                    !grouped && timed.Length > 0 && entry == untimed.FirstOrDefault() ? untimed.Length : 0);
            }
        }
    }
    public event PropertyChangedEventHandler? PropertyChanged;
    void OnPropertyChanged([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
    public string SectionTitle { get; set; } = "";
    bool _isCompleted;
    /// <summary>
    /// Both start at the unrounded construction time until RefreshTiming runs.
    /// </summary>
    DateTime _now = DateTime.Now, _clockNow = DateTime.Now;
    bool _next;
}
