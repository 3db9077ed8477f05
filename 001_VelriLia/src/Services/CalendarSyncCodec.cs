using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Ical.Net;
using Ical.Net.CalendarComponents;
using Ical.Net.DataTypes;
using Ical.Net.Serialization;
using VelriLia.Models;

namespace VelriLia.Services;

public static class CalendarSyncCodec
{
    public static long ModifiedAtUtcTicks(string ics)
    {
        var normalized = Normalize(ics);
        var lines = normalized.Split('\n');
        // The result is 0 unless the file holds exactly one event.
        if (lines.Count(l => l == "BEGIN:VEVENT") != 1 || lines.Count(l => l == "END:VEVENT") != 1) return 0;

        var eventLines = new List<string>();
        var depth = 0;
        foreach (var line in lines.SkipWhile(l => l != "BEGIN:VEVENT"))
        {
            // Nested components such as VALARM raise the depth, so their own stamps never reach
            // eventLines. Only lines directly inside the event are kept.
            if (line.StartsWith("BEGIN:", StringComparison.Ordinal)) { depth++; continue; }
            if (line.StartsWith("END:", StringComparison.Ordinal)) { if (--depth == 0) break; continue; }
            if (depth == 1) eventLines.Add(line);
        }

        var modified = eventLines.Where(l => l.Split(':')[0].Split(';')[0] == "LAST-MODIFIED").ToList();
        // DTSTAMP stands in for LAST-MODIFIED only when no METHOD line comes before the event. In
        // a message that carries a METHOD, DTSTAMP records when the message was made, not when the
        // event was last changed.
        if (modified.Count == 0 && !lines.TakeWhile(l => l != "BEGIN:VEVENT").Any(l => l.StartsWith("METHOD:", StringComparison.Ordinal)))
            modified = eventLines.Where(l => l.Split(':')[0].Split(';')[0] == "DTSTAMP").ToList();
        // Zero or more than one candidate stamp gives 0, meaning the time is unknown. A guess is
        // never made.
        if (modified.Count != 1) return 0;

        var value = modified[0][(modified[0].IndexOf(':') + 1)..];
        // Only a UTC basic-format stamp parses, for example "20240305T141500Z". A local or
        // date-only value gives 0.
        return DateTime.TryParseExact(value, "yyyyMMdd'T'HHmmss'Z'", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var modifiedAt)
            ? modifiedAt.Ticks : 0;
    }

    public static bool SameResource(string? left, string? right)
    {
        // Files that are identical after unfolding match without being parsed.
        if (Normalize(left) == Normalize(right)) return true;
        var sent = EventLines(right);
        var received = EventLines(left);
        if (sent == null || received == null) return false;
        bool own = sent.Any(l => l.StartsWith("UID:") && l.EndsWith("@velrilia")), noGuests = !sent.Concat(received).Any(l => l.StartsWith("ATTENDEE"));
        return Fingerprint(sent) == Fingerprint(received);

        // Stamps and sequence numbers differ with whoever wrote the file, as do
        // an empty description, location, URL or categories. For an item of our
        // own with no guests on either side, an organizer, URL, classification,
        // category or transparency counts only where the sent item sets it.
        string Fingerprint(List<string> lines)
        {
            var startLine = lines.FirstOrDefault(l => l.StartsWith("DTSTART"));
            var startValue = startLine?.Split(':').Last();
            // Only the date part of DTSTART is used. When there is no usable start, the result is
            // MinValue, which keeps every BYMONTH/BYMONTHDAY part in the rule.
            var start = DateTime.TryParseExact(startValue?.Length >= 8 ? startValue[..8] : "", "yyyyMMdd",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed)
                ? parsed : DateTime.MinValue;
            var filtered = new List<string>();
            foreach (var line in lines)
            {
                var colon = line.IndexOf(':');
                if (colon < 0) { filtered.Add(line); continue; }
                var name = line[..colon].Split(';')[0];
                var value = line[(colon + 1)..];
                if (name is "DTSTAMP" or "CREATED" or "LAST-MODIFIED" or "SEQUENCE" ||
                    (name is "DESCRIPTION" or "LOCATION" or "URL" or "CATEGORIES" && value.Length == 0) ||
                    (own && noGuests && name is "ORGANIZER" or "URL" or "CLASS" or "CATEGORIES" or "TRANSP") &&
                    !sent.Any(l => l.Split(':')[0].Split(';')[0] == name && l[(l.IndexOf(':') + 1)..].Length > 0))
                    continue;
                filtered.Add(name == "RRULE" ? "RRULE:" + NormalizeRule(value, start) : line);
            }
            // The lines are sorted, so a server that reorders properties still matches.
            return string.Join('\n', filtered.OrderBy(l => l, StringComparer.Ordinal));
        }
    }

    static List<string>? EventLines(string? ics)
    {
        var lines = Normalize(ics).Split('\n');
        if (lines.Count(l => l == "BEGIN:VEVENT") != 1 || lines.Count(l => l == "END:VEVENT") != 1) return null;
        // An item carrying an alarm is never taken as unchanged.
        if (lines.Any(l => l == "BEGIN:VALARM")) return null;
        return lines.SkipWhile(l => l != "BEGIN:VEVENT").Skip(1).TakeWhile(l => l != "END:VEVENT").ToList();
    }

    // Unifies line endings and unfolds, so a serializer that folds differently
    // compares as the same item.
    static string Normalize(string? ics) => ics!.Replace("\r\n", "\n").Replace("\n ", "").Replace("\n\t", "").Trim();

    // Drops the default INTERVAL=1 and WKST=MO and, for a yearly rule, a
    // BYMONTH/BYMONTHDAY that only repeats the start date, and orders the
    // parts, so equivalent rules compare equal.
    static string NormalizeRule(string rule, DateTime start) =>
        string.Join(';', rule.Split(';')
            .Where(p => p != "INTERVAL=1" && p != "WKST=MO" &&
                (start == DateTime.MinValue || !rule.Split(';').Contains("FREQ=YEARLY") || p != $"BYMONTH={start.Month}" && p != $"BYMONTHDAY={start.Day}"))
            .OrderBy(p => p, StringComparer.Ordinal));

    /// <summary>
    /// The hash covers only the fields that are synced. It changes when any one of them changes,
    /// and it ignores the modification time.
    /// </summary>
    public static string Fingerprint(CalendarEntry e) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(
            new { e.Title, e.Text, e.StartDateTicks, e.TimeMinutes, e.Recurrence, e.IntervalDays, e.RepeatCount }))));

    /// <summary>
    /// Renders the entry as a single event. Given the file for this resource as
    /// last seen on the remote, keeps its location and, where the kind of start
    /// agrees, the event's length, and passes the file on to be merged. A file
    /// holding more than one event, guests, another organizer or exceptions is
    /// refused rather than overwritten.
    /// </summary>
    public static string Write(CalendarEntry entry, string? original)
    {
        // An entry with no time starts at midnight. A time of 570 minutes gives 09:30.
        var start = entry.StartDate.Date.AddMinutes(entry.HasTime ? entry.TimeMinutes!.Value : 0);
        var span = TimeSpan.FromHours(1);
        var location = "";

        if (!string.IsNullOrEmpty(original))
        {
            var merged = Calendar.Load(original) ?? throw new InvalidDataException(L.Get("S0851"));
            // Guests, a foreign organizer, several events or exceptions would be lost on rewrite,
            // so the write is refused instead.
            if (merged.Events.Count != 1 || merged.Events.Any(e => e.Attendees.Count > 0 || e.Organizer != null && e.Uid != entry.CloudId + "@velrilia" || e.Properties.Any(p => p.Name is "EXDATE" or "RDATE" or "RECURRENCE-ID")))
                throw new InvalidOperationException(L.Get("S1463"));
            var received = merged.Events.Single();
            // The remote length is reused only when its start is of the same kind (timed or
            // all-day) and its end falls after its start. Otherwise one hour is kept.
            if (received.End != null && received.Start != null && received.Start.HasTime == entry.HasTime && received.End.Value > received.Start.Value)
                span = received.End.Value - received.Start.Value;
            location = received.Location ?? "";
            // The remote rule is cleared before the file is passed on for merging. The rule built
            // from the entry below then replaces it, and an entry that is Once carries no rule at
            // all.
            received.RecurrenceRule = null;
            original = new CalendarSerializer().SerializeToString(merged);
        }

        // An all-day end is rounded up to whole days and is at least one. A 1-hour span ends the
        // next day, and a 36-hour span ends two days later.
        var end = entry.HasTime ? start.Add(span) : start.Date.AddDays(Math.Max(1, Math.Ceiling(span.TotalDays)));
        var calendar = Calendar.Load(CalendarEventCodec.Write(
            new CalendarEventDraft(entry.Title, entry.Text, location, start, end, !entry.HasTime), original, entry.CloudId));

        var recurrence = entry.Recurrence switch
        {
            CalendarRecurrence.Weekly => new RecurrencePattern(FrequencyType.Weekly),
            CalendarRecurrence.Monthly => new RecurrencePattern(FrequencyType.Monthly),
            CalendarRecurrence.Yearly => new RecurrencePattern(FrequencyType.Yearly),
            CalendarRecurrence.EveryNDays => new RecurrencePattern(FrequencyType.Daily) { Interval = Math.Max(1, entry.IntervalDays), Count = Math.Max(1, entry.RepeatCount) },
            _ => null,
        };
        calendar.Events.Single().RecurrenceRule = recurrence;
        var written = calendar.Events.Single();
        // The stamps are set from the entry's own modification time, so rewriting an unchanged
        // entry does not make it look newly edited on the next read.
        if (entry.ModifiedAtUtcTicks > 0)
            written.LastModified = written.DtStamp = new CalDateTime(new DateTime(entry.ModifiedAtUtcTicks, DateTimeKind.Utc), true);

        return new CalendarSerializer().SerializeToString(calendar);
    }

    /// <summary>
    /// The inverse of Write: what others changed remotely. Fails before
    /// touching anything when the resource is not a plain, self-contained
    /// single event Write produces — many events, exceptions of a repeating
    /// one, a recurrence that is not "forever, or for a number of occurrences"
    /// — because a lossy read-back is a lost event.
    /// </summary>
    public static void Apply(string ics, CalendarEntry entry)
    {
        var calendar = Calendar.Load(ics);
        if (calendar == null) throw new InvalidDataException(L.Get("S0851"));
        if (calendar.Events.Count != 1) throw new InvalidOperationException(L.Get("S0504"));
        var e = calendar.Events.Single();
        if (e.Start == null || e.Properties.Count(p => p.Name == "RRULE") > 1 || e.Properties.Any(p => p.Name is "RDATE" or "EXDATE" or "RECURRENCE-ID"))
            throw new InvalidOperationException(L.Get("S1439"));

        // Floating and date-only starts are taken as written. A start anchored to UTC or a zone is
        // moved to local time.
        var start = e.Start.HasTime && !e.Start.IsFloating ? e.Start.AsUtc.ToLocalTime() : e.Start.Value;
        var recurrence = CalendarRecurrence.Once;
        var intervalDays = 1;
        var repeatCount = 1;
        if (e.RecurrenceRule is { } rule)
        {
            // Only the shapes the write path produces are accepted; a BY* part
            // or UNTIL left after normalizing is refused.
            var normalized = NormalizeRule(rule.ToString() ?? "", start);
            if (normalized.Contains("BY", StringComparison.OrdinalIgnoreCase) || normalized.Contains("UNTIL", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(L.Get("S1123"));
            (recurrence, intervalDays, repeatCount) = (rule.Frequency, rule.Interval, rule.Count) switch
            {
                (FrequencyType.Daily, _, > 0) => (CalendarRecurrence.EveryNDays, rule.Interval, rule.Count!.Value),
                (FrequencyType.Weekly, 1, null) => (CalendarRecurrence.Weekly, 1, 1),
                (FrequencyType.Monthly, 1, null) => (CalendarRecurrence.Monthly, 1, 1),
                (FrequencyType.Yearly, 1, null) => (CalendarRecurrence.Yearly, 1, 1),
                _ => throw new InvalidOperationException(L.Get("S1124")),
            };
        }

        // An event with no summary gets a placeholder title rather than null.
        entry.Title = e.Summary ?? L.Get("S0144");
        entry.Text = e.Description ?? "";
        entry.StartDateTicks = start.Date.Ticks;
        entry.TimeMinutes = e.Start.HasTime ? start.Hour * 60 + start.Minute : null;
        entry.Recurrence = recurrence;
        entry.IntervalDays = intervalDays;
        entry.RepeatCount = repeatCount;
        // This is 0 when the file has no single usable stamp.
        entry.ModifiedAtUtcTicks = ModifiedAtUtcTicks(ics);
    }
}
