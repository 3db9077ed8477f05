/*
 * Keeps calendar notes, tasks and groups in a local SQLite database and merges them with events
 * mirrored from remote calendars through _syncClient. Reads go through GetAllAsync, which returns
 * every local entry plus one day entry per day of each remote event in a window, and OccursOn
 * expands recurrences day by day for the date, month, year and search queries. Writes take a
 * CloudDataGate lease and call InitializeAsync first; entries with negative ids stand for
 * CalendarSyncResource rows and are edited or deleted there instead of in CalendarEntry.
 * SynchronizeAsync discovers calendars per account, stores a CalendarSyncSelection for each and
 * runs ExchangeAsync, which reconciles every resource row against the server snapshot using ETags,
 * content and local fingerprint baselines. A static SyncGate lets one synchronization or sync
 * configuration run at a time across instances, and completion state is kept per occurrence under
 * the key entryId:ticks.
 */
using Ical.Net;
using Ical.Net.CalendarComponents;
using VelriLia.Models;

namespace VelriLia.Services
{
    public sealed partial class CalendarService
    {
        /// <summary>
        /// Opened once in the constructor with read-write, create and shared-cache flags; all six
        /// tables of this service live in this one database file.
        /// </summary>
        private readonly SQLite.SQLiteAsyncConnection _database;
        /// <summary>
        /// Set only after all tables have been created; InitializeAsync reads it without the lock
        /// as a fast path and again under _initializationLock before doing any work.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// Used only for discovery, snapshots and resource GET, PUT and DELETE calls during
        /// SynchronizeAsync, ExchangeAsync and AcceptServerVersionAsync; local reads never reach
        /// it.
        /// </summary>
        private readonly CalDavClient _syncClient;
        /// <summary>
        /// Finds the entry an assistant request created through the "assistant-" CloudId prefix
        /// that AddAssistantAsync writes, then asks GetForDateAsync for its start date so
        /// IsCompleted comes from the completion table. The start date passes OccursOn for every
        /// recurrence kind, so a null result means the entry was not found. Cancellation is checked
        /// before the lookup and after it, not during the database reads.
        /// </summary>
        public async Task<CalendarEntryOccurrence?> FindAssistantCreatedAsync(string requestId, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var entry = (await GetAllAsync()).FirstOrDefault(e => e.CloudId == "assistant-" + requestId);
            if (entry is null) return null;
            var occurrence = (await GetForDateAsync(entry.StartDate)).FirstOrDefault(e => e.Entry.Id == entry.Id);
            token.ThrowIfCancellationRequested();
            return occurrence;
        }
        /// <summary>
        /// Filters all entries, local and remote, by the plan's fields, then lists matching
        /// occurrences either one per entry at its display date or day by day across a date range.
        /// Add applies the status filter and the result cap to each candidate, so both ways stop as
        /// soon as the cap is reached.
        /// </summary>
        public async Task<IReadOnlyList<CalendarEntryOccurrence>> SearchAssistantAsync(AssistantPlan p, string groupId, CancellationToken token)
        {
            var entries = await GetAllAsync();
            // Completion keys of every occurrence, in the entryId:ticks form SetCompletedAsync
            // writes, so each candidate can be tested in memory without a query per day.
            var done = (await _database.Table<CalendarEntryCompletion>().ToListAsync()).Select(c => c.CompletionKey).ToHashSet();
            // The list_tasks and list_notes commands fix the kind; other commands take it from the
            // plan, where null or "any" turns the kind filter off.
            string? kind = p.Command == "list_tasks" ? "task" : p.Command == "list_notes" ? "note" : p.Get("kind");
            // The kind test reads as (kind == "task") == (entry is a task), so "task" keeps tasks
            // and every other kind value, "note" included, keeps all non-task entries such as
            // remote day marks. Color compares case-insensitively, and the recurrence text goes
            // through AssistantRecurrence, so an unknown value matches entries that occur once.
            entries = entries.Where(e => (kind is null or "any" || kind == "task" == (e.Kind == CalendarEntryKind.Task)) && (groupId is null || e.GroupId == groupId) && (p.Flag("ungrouped") != true || string.IsNullOrEmpty(e.GroupId)) && AssistantPlan.Contains(e.Title + " " + e.Text, p.Get("query")) && AssistantPlan.Contains(e.Title, p.Get("title")) && AssistantPlan.Contains(e.Text, p.Get("description")) && (p.Get("color") is not string c || e.ColorHex.Equals(c, StringComparison.OrdinalIgnoreCase)) && (p.Get("recurrence") is not string r || e.Recurrence == AssistantRecurrence(r))).ToArray();
            // A single date sets both ends, so it wins over dateFrom and dateTo and the search
            // covers exactly that day.
            DateTime? from = p.Date("date") ?? p.Date("dateFrom"), to = p.Date("date") ?? p.Date("dateTo");
            var result = new List<CalendarEntryOccurrence>();
            // Adds one occurrence unless the status filter rejects it and returns true once the
            // result holds as many items as p.Number gives for "limit", which tells both loops to
            // stop.
            bool Add(CalendarEntry e, DateTime date)
            {
                bool complete = done.Contains(e.Id + ":" + date.Ticks);
                // "pending" drops completed occurrences and "completed" drops open ones; any other
                // status keeps both.
                if (p.Get("status") == "pending" && complete || p.Get("status") == "completed" && !complete) return false;
                result.Add(new CalendarEntryOccurrence { Entry = e, Date = date, IsCompleted = complete });
                return result.Count >= p.Number("limit", 50, 100);
            }
            // Without dates, each entry appears once at CalendarGroupSchedule.DisplayDate for
            // today; date_desc sorts by negated ticks, so later dates come first.
            if (!from.HasValue && !to.HasValue)
            {
                foreach (var occurrence in entries.Select(e => (e, date: CalendarGroupSchedule.DisplayDate(e, DateTime.Today))).OrderBy(e => p.Get("sort") == "date_desc" ? -e.date.Ticks : e.date.Ticks))
                {
                    token.ThrowIfCancellationRequested();
                    if (Add(occurrence.e, occurrence.date)) break;
                }
                return result;
            }
            // A missing start falls back to the earliest entry start, or today when there are no
            // entries; a missing end is two years after the start. With only dateFrom given, the
            // scan covers two years from it.
            var start = from ?? (entries.Count == 0 ? DateTime.Today : entries.Min(e => e.StartDate));
            var finish = to ?? start.AddYears(2);
            // Caps the scan at 3660 days (about ten years), since every day in the range is tested
            // against every entry.
            if ((finish - start).TotalDays > 3660) throw new InvalidOperationException(L.Get("S1629"));
            bool desc = p.Get("sort") == "date_desc";
            // With date_desc the walk runs from finish back to start, so the cap keeps the latest
            // occurrences instead of the earliest.
            for (var date = desc ? finish : start; date >= start && date <= finish; date = date.AddDays(desc ? -1 : 1))
            {
                token.ThrowIfCancellationRequested();
                foreach (var e in entries)
                    if (OccursOn(e, date) && Add(e, date)) return result;
                // AddDays throws outside the DateTime range, so the walk stops on the first or
                // last representable day instead of stepping past it.
                if (date == DateTime.MinValue || date == DateTime.MaxValue.Date) break;
            }
            return result;
        }
        /// <summary>
        /// Maps the assistant's recurrence words to CalendarRecurrence; null or any unknown text
        /// becomes Once. The assistant search filter and the assistant create path both use this
        /// mapping.
        /// </summary>
        internal static CalendarRecurrence AssistantRecurrence(string value) => value switch { "weekly" => CalendarRecurrence.Weekly, "monthly" => CalendarRecurrence.Monthly, "yearly" => CalendarRecurrence.Yearly, "every_n_days" => CalendarRecurrence.EveryNDays, _ => CalendarRecurrence.Once };
        /// <summary>
        /// Creates one note or task from an assistant plan. Repeated calls with the same RequestId
        /// insert at most one entry, because the CloudId is derived from the request id and checked
        /// inside the transaction.
        /// </summary>
        public async Task AddAssistantAsync(AssistantPlan p, string groupId)
        {
            // Rejects any other command, a missing date or a blank title before any lease is
            // taken.
            if (p.Command is not ("create_note" or "create_task") || p.Date("date") is not DateTime date || string.IsNullOrWhiteSpace(p.Get("title"))) throw new InvalidOperationException(L.Get("S0842"));
            using var lease = await CloudDataGate.EnterAsync(); await InitializeAsync();
            await _database.RunInTransactionAsync(c =>
            {
                // The group is checked inside the same transaction as the insert; an empty groupId
                // leaves the entry ungrouped without a lookup.
                if (groupId.Length > 0 && c.Find<CalendarGroup>(groupId) is null) throw new InvalidOperationException(L.Get("S0343"));
                string cloudId = "assistant-" + p.RequestId;
                // An entry with this request's CloudId already exists, so the call returns without
                // inserting again.
                if (c.Table<CalendarEntry>().Where(e => e.CloudId == cloudId).Count() > 0) return;
                // Unlike AddAsync, the date keeps its time-of-day ticks and the interval and
                // repeat values come from p.Number for every recurrence kind.
                c.Insert(new CalendarEntry { CloudId = cloudId, GroupId = groupId, Kind = p.Command == "create_task" ? CalendarEntryKind.Task : CalendarEntryKind.Note, StartDateTicks = date.Ticks, Title = p.Get("title")!, Text = p.Get("text") ?? "", Recurrence = AssistantRecurrence(p.Get("recurrence")), IntervalDays = p.Number("intervalDays", 1, 3650), RepeatCount = p.Number("repeatCount", 1, 1000), ColorHex = "#6750A4", CreatedAtUtcTicks = DateTime.UtcNow.Ticks });
            });
        }
        /// <summary>
        /// Defaults to the shared CalendarAccounts client and the velrilia.db3 file in the profile
        /// data directory.
        /// </summary>
        public CalendarService(CalDavClient? syncClient = null) : this(syncClient ?? CalendarAccounts.Client, Path.Combine(ProfileStorage.DataDirectory, "velrilia.db3")) { }
        /// <summary>
        /// Lets only one caller create the tables; the others wait and then see _isInitialized set.
        /// </summary>
        private readonly SemaphoreSlim _initializationLock = new(1, 1);
        /// <summary>
        /// Starts with a localized initial text and is replaced by SynchronizeAsync results or by
        /// RemoteEntriesAsync when a stored event cannot be parsed.
        /// </summary>
        public string SyncStatus { get; private set; } = L.Get("S0429");
        /// <summary>
        /// Takes an explicit client and database path; the public constructor forwards its defaults
        /// here.
        /// </summary>
        internal CalendarService(
            CalDavClient syncClient,
            string databasePath)
        {
            _syncClient = syncClient;
            _database = LocalDatabase.Open(databasePath,
                SQLite.SQLiteOpenFlags.ReadWrite | SQLite.SQLiteOpenFlags.Create | SQLite.SQLiteOpenFlags.SharedCache);
        }

        /// <summary>
        /// Inserts a new local entry under a fresh GUID CloudId, which later serves as the key that
        /// links it to a server resource.
        /// </summary>
        public async Task AddAsync(
            CalendarEntryKind kind,
            DateTime startDate,
            string title,
            string text,
            CalendarRecurrence recurrence,
            int intervalDays,
            int repeatCount,
            string colorHex,
            string groupId = "",
            int? timeMinutes = null)
        {
            using var cloudLease = await CloudDataGate.EnterAsync();
            await InitializeAsync();
            // Rejects a time outside one day before the group lookup or the insert takes place.
            ValidateTime(timeMinutes);
            // A time of 0 minutes is stored as null, so midnight and no time are the same.
            // Interval and repeat count are clamped to at least 1 for EveryNDays and forced to 1
            // otherwise; an unknown group id becomes ungrouped through ResolveGroupAsync.
            var entry = new CalendarEntry
            {
                CloudId = Guid.NewGuid().ToString("N"),
                GroupId = await ResolveGroupAsync(groupId),
                Kind = kind,
                StartDateTicks = startDate.Date.Ticks,
                TimeMinutes = timeMinutes == 0 ? null : timeMinutes,
                Title = title.Trim(),
                Text = text.Trim(),
                Recurrence = recurrence,
                IntervalDays = recurrence == CalendarRecurrence.EveryNDays
                    ? Math.Max(1, intervalDays)
                    : 1,
                RepeatCount = recurrence == CalendarRecurrence.EveryNDays
                    ? Math.Max(1, repeatCount)
                    : 1,
                ColorHex = string.IsNullOrWhiteSpace(colorHex)
                    ? "#6750A4"
                    : colorHex,
                CreatedAtUtcTicks = DateTime.UtcNow.Ticks,
                ModifiedAtUtcTicks = DateTime.UtcNow.Ticks
            };

            await _database.InsertAsync(entry);
        }

        /// <summary>
        /// Updates a local entry, or, for a negative id, the remote event behind the
        /// CalendarSyncResource row with id -id.
        /// </summary>
        public async Task UpdateAsync(
            int id,
            CalendarEntryKind kind,
            DateTime startDate,
            string title,
            string text,
            CalendarRecurrence recurrence,
            int intervalDays,
            int repeatCount,
            string colorHex,
            string groupId = "",
            int? timeMinutes = null)
        {
            using var cloudLease = await CloudDataGate.EnterAsync();
            await InitializeAsync();
            // Remote edits only rewrite the row's PendingIcs, color and group; kind, recurrence,
            // interval and repeat count are ignored for them.
            if (id < 0)
            {
                ValidateTime(timeMinutes);
                await UpdateRemoteAsync(id, startDate, title, text, timeMinutes, colorHex, groupId);
                return;
            }
            // A missing local entry throws instead of being recreated.
            var entry = await _database.FindAsync<CalendarEntry>(id)
                        ?? throw new InvalidOperationException(L.Get("S0480"));
            ValidateTime(timeMinutes);
            // Applies the same normalizations as AddAsync so an edited entry and a fresh one hold
            // values in the same ranges.
            entry.TimeMinutes = timeMinutes == 0 ? null : timeMinutes;
            entry.Kind = kind;
            entry.GroupId = await ResolveGroupAsync(groupId);
            entry.StartDateTicks = startDate.Date.Ticks;
            entry.Title = title.Trim();
            entry.Text = text.Trim();
            entry.Recurrence = recurrence;
            entry.IntervalDays = recurrence == CalendarRecurrence.EveryNDays
                ? Math.Max(1, intervalDays)
                : 1;
            entry.RepeatCount = recurrence == CalendarRecurrence.EveryNDays
                ? Math.Max(1, repeatCount)
                : 1;
            entry.ColorHex = string.IsNullOrWhiteSpace(colorHex) ? "#6750A4" : colorHex;
            // Keeps the modification stamp strictly increasing even if the clock is behind the
            // stored value: a stored value of 1000 and a clock reading of 900 give 1001.
            entry.ModifiedAtUtcTicks = Math.Max(DateTime.UtcNow.Ticks, entry.ModifiedAtUtcTicks + 1);
            await _database.UpdateAsync(entry);
        }

        /// <summary>
        /// Accepts null (no time) or 0 through 1439 minutes after midnight; 1440 and above and
        /// negatives throw.
        /// </summary>
        private static void ValidateTime(int? minutes)
        {
            if (minutes is < 0 or >= 1440) throw new ArgumentOutOfRangeException(nameof(minutes));
        }

        /// <summary>
        /// Deletes a local entry with its completions, or for a negative id only flags the remote
        /// row as Deleted so ExchangeAsync removes the server copy on the next exchange.
        /// </summary>
        public async Task DeleteAsync(int id)
        {
            using var cloudLease = await CloudDataGate.EnterAsync();
            await InitializeAsync();
            // The row id is -id, the inverse of the negation RemoteEntriesAsync uses when it
            // builds remote entries.
            if (id < 0)
            {
                var remote = await _database.FindAsync<CalendarSyncResource>(-id);
                if (remote is not null) { remote.Deleted = true; await _database.UpdateAsync(remote); }
                return;
            }
            var entry = await _database.FindAsync<CalendarEntry>(id);
            // Flags every sync row linked to this entry, so the server copies are removed at the
            // next exchange even though the entry itself is gone.
            if (entry is not null)
                await _database.ExecuteAsync("UPDATE CalendarSyncResource SET Deleted = 1 WHERE LocalCloudId = ?", entry.CloudId);
            // Completions go first so none stay behind referring to a deleted id.
            await _database.ExecuteAsync(
                "DELETE FROM CalendarEntryCompletion WHERE EntryId = ?",
                id);
            await _database.DeleteAsync<CalendarEntry>(id);
        }

        /// <summary>
        /// Returns the entries that occur on one day, sorted by time key, then kind, then creation,
        /// each marked with whether that day's occurrence is done.
        /// </summary>
        public async Task<IReadOnlyList<CalendarEntryOccurrence>> GetForDateAsync(
            DateTime date)
        {
            // The window [date, date+1) limits which remote events are expanded; local entries are
            // always loaded in full and then filtered by OccursOn.
            var entries = await GetAllAsync(date.Date, date.Date.AddDays(1));
            var occurrenceDate = date.Date;
            var matches = entries
                .Where(entry => OccursOn(entry, date.Date))
                .OrderBy(entry => entry.TimeSortKey)
                .ThenBy(entry => entry.Kind)
                .ThenBy(entry => entry.CreatedAtUtcTicks)
                .ToList();
            // No matches means the completion query is skipped.
            if (matches.Count == 0) return [];
            // Completions are looked up by date here and then matched by EntryId, not by the
            // composite key used elsewhere.
            var completions = await _database.Table<CalendarEntryCompletion>()
                .Where(completion => completion.OccurrenceDateTicks == occurrenceDate.Ticks)
                .ToListAsync();
            var completedIds = completions
                .Select(completion => completion.EntryId)
                .ToHashSet();
            return matches
                .Select(entry => new CalendarEntryOccurrence
                {
                    Entry = entry,
                    Date = occurrenceDate,
                    IsCompleted = completedIds.Contains(entry.Id)
                })
                .ToList();
        }

        /// <summary>
        /// Marks or unmarks one occurrence of an entry, identified by the entry id and the day.
        /// </summary>
        public async Task SetCompletedAsync(
            int entryId,
            DateTime occurrenceDate,
            bool isCompleted)
        {
            using var cloudLease = await CloudDataGate.EnterAsync();
            await InitializeAsync();
            var ticks = occurrenceDate.Date.Ticks;
            // The key joins the id and the midnight ticks of the day, e.g. entry 5 on a date with
            // midnight ticks T gives "5:T"; the search, overview, year and widget queries build
            // the same string to test completion.
            var key = $"{entryId}:{ticks}";
            if (isCompleted)
            {
                // Insert-or-replace keyed by CompletionKey, so marking an occurrence complete
                // twice leaves one row.
                await _database.InsertOrReplaceAsync(
                    new CalendarEntryCompletion
                    {
                        CompletionKey = key,
                        EntryId = entryId,
                        OccurrenceDateTicks = ticks
                    });
                return;
            }
            // Deleting by primary key; unmarking an occurrence that was never completed removes
            // nothing.
            await _database.DeleteAsync<CalendarEntryCompletion>(key);
        }

        /// <summary>
        /// Returns each day in the inclusive range on which at least one entry occurs.
        /// </summary>
        public async Task<HashSet<DateTime>> GetDatesWithEntriesAsync(
            DateTime rangeStart,
            DateTime rangeEnd)
        {
            // The end is pushed one day forward because the remote window is exclusive at its end,
            // so events on rangeEnd are still expanded.
            var entries = await GetAllAsync(
                rangeStart.Date,
                rangeEnd.Date.AddDays(1));
            var dates = new HashSet<DateTime>();

            for (var date = rangeStart.Date; date <= rangeEnd.Date; date = date.AddDays(1))
            {
                if (entries.Any(entry => OccursOn(entry, date)))
                {
                    dates.Add(date);
                }
            }

            return dates;
        }

        /// <summary>
        /// For each day in the inclusive range, lists the distinct colors of its entries, sorted;
        /// days without entries get no key.
        /// </summary>
        public async Task<IReadOnlyDictionary<DateTime, IReadOnlyList<string>>> GetDateMarkerColorsAsync(DateTime rangeStart, DateTime rangeEnd)
        {
            var entries = await GetAllAsync(rangeStart.Date, rangeEnd.Date.AddDays(1));
            var result = new Dictionary<DateTime, IReadOnlyList<string>>();
            for (var date = rangeStart.Date; date <= rangeEnd.Date; date = date.AddDays(1))
            {
                // Blank colors fall back to the default, and "#ABCDEF" and "#abcdef" count as one
                // color because both the distinct and the sort ignore case.
                var colors = entries.Where(entry => OccursOn(entry, date))
                    .Select(entry => string.IsNullOrWhiteSpace(entry.ColorHex) ? "#6750A4" : entry.ColorHex)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(color => color, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (colors.Count > 0) result[date] = colors;
            }
            return result;
        }

        /// <summary>
        /// Returns twelve counts, index 0 for January, where each occurrence counts once: a weekly
        /// entry adds one for every matching day in that month.
        /// </summary>
        public async Task<IReadOnlyList<int>> GetMonthEntryCountsAsync(int year)
        {
            var entries = await GetAllAsync(new DateTime(year, 1, 1), new DateTime(year + 1, 1, 1));
            var counts = new int[12];
            // Walks every day of the year and adds the occurrences found on it to that day's
            // month.
            for (var date = new DateTime(year, 1, 1); date <= new DateTime(year, 12, 31); date = date.AddDays(1))
            {
                counts[date.Month - 1] += entries.Count(entry => OccursOn(entry, date));
            }
            return counts;
        }

        /// <summary>
        /// Lists each entry once, placed at its CalendarGroupSchedule display date for today, with
        /// completion checked for that date.
        /// </summary>
        public async Task<List<CalendarEntryOccurrence>> GetGroupOverviewAsync()
        {
            var entries = await GetAllAsync();
            var completions = (await _database.Table<CalendarEntryCompletion>().ToListAsync()).Select(c => c.CompletionKey).ToHashSet();
            return entries.Select(e =>
            {
                var date = CalendarGroupSchedule.DisplayDate(e, DateTime.Today);
                return new CalendarEntryOccurrence { Entry = e, Date = date, IsCompleted = completions.Contains($"{e.Id}:{date.Ticks}") };
            }).ToList();
        }


        /// <summary>
        /// Expands every entry into all its occurrences within one calendar year, in day order and,
        /// within a day, in entry load order.
        /// </summary>
        public async Task<List<CalendarEntryOccurrence>> GetYearOccurrencesAsync(int year)
        {
            var entries = await GetAllAsync(
                new DateTime(year, 1, 1),
                new DateTime(year + 1, 1, 1));

            var completed = (await _database.Table<CalendarEntryCompletion>().ToListAsync()).Select(c => c.CompletionKey).ToHashSet();
            // The day-by-entry loop runs on the thread pool after the database reads, so the
            // expansion does not hold the calling context.
            return await Task.Run(() =>
            {
                var result = new List<CalendarEntryOccurrence>();
                var start = new DateTime(year, 1, 1);
                // 366 days in leap years so the loop reaches the last day of the year.
                var count = DateTime.IsLeapYear(year) ? 366 : 365;
                for (var offset = 0; offset < count; offset++)
                {
                    var date = start.AddDays(offset);
                    foreach (var entry in entries)
                    {
                        if (!OccursOn(entry, date)) continue;
                        result.Add(new CalendarEntryOccurrence
                        {
                            Entry = entry,
                            Date = date,
                            IsCompleted = completed.Contains($"{entry.Id}:{date.Ticks}")
                        });
                    }
                }
                return result;
            });
        }

        /// <summary>
        /// Returns all local entries plus the remote events of [from, to), each remote day as its
        /// own entry; without bounds the window spans one year before and one year after today.
        /// </summary>
        private async Task<IReadOnlyList<CalendarEntry>> GetAllAsync(DateTime? from = null, DateTime? to = null)
        {
            await InitializeAsync();
            var entries = await _database.Table<CalendarEntry>().ToListAsync();
            // Entries that are copies made from a conflict get a localized source label for
            // display.
            foreach (var entry in entries.Where(e => e.ConflictCopyOf.Length > 0)) entry.SourceLabel = L.Get("CalendarConflictCopy");
            // Keyed by selection key; enabled or not, an existing selection is enough to mark a
            // linked entry as synchronized.
            var selections = (await GetSyncSelectionsAsync()).ToDictionary(s => s.Key);
            foreach (var link in await _database.Table<CalendarSyncResource>().ToListAsync())
            {
                // A row with a LocalCloudId mirrors a local entry, so that entry is flagged
                // IsSynchronized for the UI.
                if (link.LocalCloudId.Length > 0 && selections.TryGetValue(link.SelectionKey, out _))
                {
                    var local = entries.FirstOrDefault(e => e.CloudId == link.LocalCloudId);
                    if (local is not null) local.IsSynchronized = true;
                }
            }
            // Remote entries carry negative ids and are appended after the local ones.
            entries = [.. entries, .. await RemoteEntriesAsync(
                from ?? DateTime.Today.AddYears(-1),
                to ?? DateTime.Today.AddYears(1))];
            return entries;
        }

        /// <summary>
        /// Decides whether an entry has an occurrence on a day; no date before the start ever
        /// matches, and the start day always does.
        /// </summary>
        private static bool OccursOn(CalendarEntry entry, DateTime date)
        {
            var start = entry.StartDate.Date;
            if (date < start) return false;
            // EveryNDays with interval 3 and repeat count 4 matches days 0, 3, 6 and 9 after the
            // start; day 12 gives 12 / 3 = 4, which is not below 4. Monthly compares only the day
            // of month, so a start on the 31st matches only months that have a 31st; Yearly needs
            // the same month and day.
            return entry.Recurrence switch
            {
                CalendarRecurrence.EveryNDays => (date - start).Days % Math.Max(1, entry.IntervalDays) == 0 &&
                    (date - start).Days / Math.Max(1, entry.IntervalDays) < Math.Max(1, entry.RepeatCount),
                CalendarRecurrence.Weekly => (date - start).Days % 7 == 0,
                CalendarRecurrence.Monthly => date.Day == start.Day,
                CalendarRecurrence.Yearly => date.Month == start.Month && date.Day == start.Day,
                _ => date == start
            };
        }

        public async Task<List<CalendarGroup>> GetGroupsAsync()
        {
            await InitializeAsync();
            return (await _database.Table<CalendarGroup>().ToListAsync()).OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Returns the id only when a group with it exists, else an empty string, so entries never
        /// point at a group that is not stored.
        /// </summary>
        private async Task<string> ResolveGroupAsync(string? id) =>
            !string.IsNullOrEmpty(id) && await _database.FindAsync<CalendarGroup>(id) is not null ? id : "";

        /// <summary>
        /// Creates a group with a fresh GUID id after validating the trimmed name.
        /// </summary>
        public async Task<CalendarGroup> AddGroupAsync(string name)
        {
            using var lease = await CloudDataGate.EnterAsync();
            name = name.Trim();
            // Names must be 1 to 80 characters after trimming.
            if (name.Length is < 1 or > 80) throw new InvalidOperationException(L.Get("S0670"));
            // Duplicate names are refused ignoring case; GetGroupsAsync also runs InitializeAsync,
            // so the table exists before the insert.
            if ((await GetGroupsAsync()).Any(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException(L.Get("S0342"));
            var group = new CalendarGroup { Id = Guid.NewGuid().ToString("N"), Name = name };
            await _database.InsertAsync(group);
            return group;
        }

        /// <summary>
        /// Removes a group and moves its entries to no group, both in one transaction.
        /// </summary>
        public async Task DeleteGroupAsync(string id)
        {
            using var lease = await CloudDataGate.EnterAsync();
            await InitializeAsync();
            await _database.RunInTransactionAsync(db =>
            {
                // Clearing the group bumps ModifiedAtUtcTicks with the same strictly increasing
                // rule as UpdateAsync.
                db.Execute("UPDATE CalendarEntry SET GroupId = '', ModifiedAtUtcTicks = max(ModifiedAtUtcTicks + 1, ?) WHERE GroupId = ?", DateTime.UtcNow.Ticks, id);
                db.Delete<CalendarGroup>(id);
            });
        }


        /// <summary>
        /// Creates all tables once per instance; every public path calls this before touching the
        /// database.
        /// </summary>
        private async Task InitializeAsync()
        {
            if (_isInitialized) return;
            await _initializationLock.WaitAsync();
            try
            {
                // Checked again under the lock because another caller may have finished while this
                // one waited.
                if (_isInitialized) return;
                await _database.CreateTableAsync<CalendarEntry>();
                await _database.CreateTableAsync<CalendarGroup>();
                await _database.CreateTableAsync<CalendarEntryCompletion>();
                await _database.CreateTableAsync<CalendarSyncSelection>();
                await _database.CreateTableAsync<CalendarSyncOptions>();
                await _database.CreateTableAsync<CalendarSyncResource>();
                _isInitialized = true;
            }
            finally { _initializationLock.Release(); }
        }
        /// <summary>
        /// Static, so a single synchronization, sync configuration or server-version acceptance
        /// runs at a time across all instances.
        /// </summary>
        private static readonly SemaphoreSlim SyncGate = new(1, 1);
        /// <summary>
        /// Static gate that serializes SaveSyncOptionsAsync and SetSyncUploadCutoffAsync, both of
        /// which read row 1 before writing it.
        /// </summary>
        private static readonly SemaphoreSlim SyncSettingsGate = new(1, 1);
        /// <summary>
        /// True only from the moment SynchronizeAsync holds SyncGate until its finally block.
        /// </summary>
        public bool IsSynchronizing { get; private set; }
        /// <summary>
        /// Replaced after every completed cycle with what the trace builds, and after a failed
        /// cycle with the trace holding that failure.
        /// </summary>
        public CalendarSyncFailureException? LastSyncFailure { get; private set; }
        /// <summary>
        /// Returns the single options row with id 1, creating it on first use and filling in a
        /// missing upload cutoff on older rows.
        /// </summary>
        public async Task<CalendarSyncOptions> GetSyncOptionsAsync()
        {
            await InitializeAsync();
            var options = await _database.FindAsync<CalendarSyncOptions>(1);
            if (options is not null)
            {
                // A row saved before the cutoff existed takes the UploadAfter of the first upload
                // destination, or now when there is none.
                if (!options.UploadCutoffSet)
                {
                    options.UploadAfter = (await GetSyncSelectionsAsync()).FirstOrDefault(s => s.UploadNew)?.UploadAfter ?? DateTime.UtcNow.Ticks;
                    options.UploadCutoffSet = true;
                    await _database.UpdateAsync(options);
                }
                return options;
            }
            // A new row turns receiving, writing and deletions on only if some selection is
            // already enabled.
            var enabled = (await GetSyncSelectionsAsync()).Any(s => s.Enabled);
            options = new()
            {
                Receive = enabled, Write = enabled, Deletions = enabled, UploadCutoffSet = true,
                UploadAfter = (await GetSyncSelectionsAsync()).FirstOrDefault(s => s.UploadNew)?.UploadAfter ?? DateTime.UtcNow.Ticks
            };
            // OR IGNORE skips the insert if the row already exists, and the read-back returns
            // whatever row 1 holds, falling back to the built object.
            await _database.InsertAsync(options, "OR IGNORE");
            return await _database.FindAsync<CalendarSyncOptions>(1) ?? options;
        }

        /// <summary>
        /// Saves the caller's options as row 1 but keeps the stored upload cutoff; the cutoff
        /// changes only through SetSyncUploadCutoffAsync and ConfigureSyncAsync.
        /// </summary>
        public async Task SaveSyncOptionsAsync(CalendarSyncOptions options)
        {
            await SyncSettingsGate.WaitAsync();
            try
            {
                await InitializeAsync();
                var previous = await GetSyncOptionsAsync();
                options.Id = 1;
                options.UploadAfter = previous.UploadAfter;
                options.UploadCutoffSet = true;
                await _database.InsertOrReplaceAsync(options);
            }
            finally
            {
                SyncSettingsGate.Release();
            }
        }

        /// <summary>
        /// A cutoff of 0 lets every entry with CreatedAtUtcTicks of 0 or more be uploaded; now
        /// allows only entries created from this point on.
        /// </summary>
        public async Task SetSyncUploadCutoffAsync(bool uploadExisting)
        {
            await SyncSettingsGate.WaitAsync();
            try
            {
                await InitializeAsync();
                var options = await GetSyncOptionsAsync();
                options.UploadAfter = uploadExisting ? 0 : DateTime.UtcNow.Ticks;
                options.UploadCutoffSet = true;
                // The options row and the upload destination's selection change together so both
                // cutoffs stay equal.
                await _database.RunInTransactionAsync(db =>
                {
                    db.Update(options);
                    db.Execute("UPDATE CalendarSyncSelection SET UploadAfter = ? WHERE UploadNew = 1", options.UploadAfter);
                });
            }
            finally
            {
                SyncSettingsGate.Release();
            }
        }

        public async Task<List<CalendarSyncSelection>> GetSyncSelectionsAsync()
        {
            await InitializeAsync();
            return await _database.Table<CalendarSyncSelection>().ToListAsync();
        }

        /// <summary>
        /// Stores one selection, taking SyncGate so it cannot change while a synchronization is
        /// running.
        /// </summary>
        public async Task ConfigureSyncAsync(CalendarSyncSelection selection, bool uploadExisting)
        {
            await SyncGate.WaitAsync();
            try
            {
                using var cloudLease = await CloudDataGate.EnterAsync();
                await InitializeAsync();
                var current = await _database.FindAsync<CalendarSyncSelection>(selection.Key);
                // With uploadExisting the cutoff is 0; otherwise an existing selection keeps its
                // cutoff and a new one starts now.
                selection.UploadAfter = uploadExisting ? 0 : current?.UploadAfter ?? DateTime.UtcNow.Ticks;
                await _database.RunInTransactionAsync(db =>
                {
                    // Making this selection the destination clears UploadNew on the others and
                    // copies its cutoff into the options row.
                    if (selection.UploadNew)
                    {
                        db.Execute("UPDATE CalendarSyncSelection SET UploadNew = 0");
                        db.Execute("UPDATE CalendarSyncOptions SET UploadAfter = ?, UploadCutoffSet = 1 WHERE Id = 1", selection.UploadAfter);
                    }
                    db.InsertOrReplace(selection);
                });
            }
            finally
            {
                SyncGate.Release();
            }
        }
        /// <summary>
        /// Rows whose last exchange stored an error, including those waiting for a resolution.
        /// </summary>
        public async Task<List<CalendarSyncResource>> GetSyncProblemsAsync()
        {
            await InitializeAsync();
            return (await _database.Table<CalendarSyncResource>().ToListAsync()).Where(r => r.Error.Length > 0).ToList();
        }

        /// <summary>
        /// Settles a row by taking the server's copy: the row, its selection, the account and the
        /// calendar are resolved in turn, any missing link throwing, and the fresh snapshot decides
        /// the outcome.
        /// </summary>
        public async Task AcceptServerVersionAsync(int resourceId, CancellationToken token)
        {
            await SyncGate.WaitAsync(token);
            try
            {
                await InitializeAsync();
                var row = await _database.FindAsync<CalendarSyncResource>(resourceId)
                          ?? throw new InvalidOperationException(L.Get("S1369"));
                var selection = await _database.FindAsync<CalendarSyncSelection>(row.SelectionKey)
                                ?? throw new InvalidOperationException(L.Get("S0706"));
                var account = (await CalendarAccounts.ListAsync()).FirstOrDefault(a => a.Id == selection.AccountId)
                              ?? throw new InvalidOperationException(L.Get("S1447"));
                // Discovery and the snapshot run before the data gate is taken, so local edits are
                // not blocked during the network calls.
                var calendar = (await _syncClient.DiscoverAsync(account, token))
                    .FirstOrDefault(c => c.Url == selection.Url)
                               ?? throw new InvalidOperationException(L.Get("S0571"));
                var snapshot = await _syncClient.SnapshotAsync(account, calendar, token);
                var remote = snapshot.FirstOrDefault(r => r.Url == row.Url);
                using var dataLease = await CloudDataGate.EnterAsync();
                var entries = await _database.Table<CalendarEntry>().ToListAsync();
                var entry = entries.FirstOrDefault(e => row.LocalCloudId.Length > 0 && e.CloudId == row.LocalCloudId);
                // The resource is gone on the server, so the linked entry, its completions and the
                // row are removed.
                if (remote is null)
                {
                    if (entry is not null)
                    {
                        await _database.ExecuteAsync("DELETE FROM CalendarEntryCompletion WHERE EntryId = ?", entry.Id);
                        await _database.DeleteAsync(entry);
                    }
                    await _database.DeleteAsync(row);
                    return;
                }
                // The server copy overwrites the entry and its fingerprint becomes the new
                // baseline, so the next exchange sees no change on either side.
                if (entry is not null)
                {
                    CalendarSyncCodec.Apply(remote.Ics, entry);
                    await _database.UpdateAsync(entry);
                    row.LocalBaseline = CalendarSyncCodec.Fingerprint(entry);
                }
                else row.LocalCloudId = "";
                row.Ics = remote.Ics;
                row.ETag = remote.ETag;
                // Clearing pending state, errors, Deleted and RequiresResolution makes the row an
                // ordinary in-sync row; a row without an entry is unlinked and then shown as a
                // remote event.
                row.PendingLocalFingerprint = row.Error = row.PendingIcs = "";
                row.Deleted = false;
                row.RequiresResolution = false;
                await _database.UpdateAsync(row);
            }
            finally
            {
                SyncGate.Release();
            }
        }

        /// <summary>
        /// Runs one full cycle over all accounts and calendars; a call made while another cycle
        /// holds SyncGate returns at once without waiting.
        /// </summary>
        public async Task SynchronizeAsync(
            CancellationToken token = default)
        {
            if (!await SyncGate.WaitAsync(0, token)) return;
            IsSynchronizing = true;
            using var trace = new CalendarSyncTrace();
            try
            {
                await InitializeAsync();
                var accounts = await CalendarAccounts.ListAsync();
                var options = await GetSyncOptionsAsync();
                trace.Options(
                    options.Receive,
                    options.Write,
                    options.Deletions,
                    options.Automatic,
                    accounts.Count);
                // With both receiving and writing off the cycle only sets the status; the finally
                // block still releases the gate.
                if (!options.Receive && !options.Write)
                {
                    SyncStatus = L.Get("S1396");
                    return;
                }
                var failures = new List<string>();
                var selections = await GetSyncSelectionsAsync();
                var discovered = new List<(CalendarAccount Account, RemoteCalendar Calendar)>();
                foreach (var account in accounts)
                {
                    // A discovery failure for one account is recorded and the other accounts go
                    // on; cancellation is rethrown only when the caller's token asked for it.
                    try
                    {
                        foreach (var calendar in await _syncClient.DiscoverAsync(
                                     account,
                                     token))
                        {
                            discovered.Add((account, calendar));
                        }
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (Exception error)
                    {
                        trace.Failure(
                            "discovery",
                            error,
                            false,
                            false,
                            false);
                        failures.Add(account.Label + L.Get("S0025"));
                    }
                }
                // The upload destination is the selection marked UploadNew, or else the first
                // writable discovered calendar, keyed as accountId|url.
                var destination = selections.FirstOrDefault(s => s.UploadNew)?.Key;
                if (destination is null)
                {
                    var local = discovered.FirstOrDefault(d => d.Calendar.CanWrite);
                    if (local.Account is not null)
                        destination = local.Account.Id + "|" + local.Calendar.Url;
                }
                foreach (var item in discovered)
                {
                    var account = item.Account;
                    var calendar = item.Calendar;
                    token.ThrowIfCancellationRequested();
                    var key = account.Id + "|" + calendar.Url;
                    // Unknown calendars get a new selection that starts with the global upload
                    // cutoff.
                    var selection = selections.FirstOrDefault(s => s.Key == key) ?? new CalendarSyncSelection
                    {
                        Key = key,
                        AccountId = account.Id,
                        Url = calendar.Url,
                        Provider = account.Provider,
                        UploadAfter = options.UploadAfter
                    };
                    try
                    {
                    // Every discovered calendar is marked enabled and refreshed from the server's
                    // rights, color and name before its snapshot is taken.
                    selection.Enabled = true;
                    selection.UploadNew = key == destination;
                    if (selection.UploadNew)
                    {
                        selection.UploadAfter = options.UploadAfter;
                    }
                    selection.CanWrite = calendar.CanWrite;
                    selection.CanDelete = calendar.CanDelete;
                    selection.Color = calendar.Color;
                    selection.Name = calendar.Name;
                    await _database.InsertOrReplaceAsync(selection);
                    var snapshot = await _syncClient.SnapshotAsync(
                        account,
                        calendar,
                        token);
                    await ExchangeAsync(
                        selection,
                        account,
                        calendar,
                        snapshot,
                        options,
                        token,
                        trace);
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (Exception error)
                    {
                        trace.Failure(
                            "exchange",
                            error,
                            false,
                            false,
                            false);
                        // Validation and data errors show their own message; any other exception
                        // shows a generic localized text.
                        failures.Add(selection.Name + ": " +
                            (error is InvalidOperationException or InvalidDataException
                                ? error.Message : L.Get("S1755")));
                    }
                }
                // Success shows a localized prefix and the local time as day.month hour:minute;
                // failures are shown one per line.
                SyncStatus = failures.Count == 0
                    ? L.Get("S0917") + DateTime.Now.ToString("dd.MM HH:mm")
                    : string.Join("\n", failures);
                // Logged only when the trace holds something to report.
                LastSyncFailure = trace.Build();
                if (LastSyncFailure is not null)
                    await ErrorLogService.LogAsync(
                        LastSyncFailure,
                        "calendar.sync");
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception error)
            {
                trace.Failure(
                    "cycle",
                    error,
                    false,
                    false,
                    false);
                LastSyncFailure = trace.Build();
                SyncStatus = L.Get("S0726");
                await ErrorLogService.LogAsync(
                    LastSyncFailure,
                    "calendar.sync");
            }
            finally
            {
                IsSynchronizing = false;
                SyncGate.Release();
            }
        }

        /// <summary>
        /// Two-way exchange of one calendar with its snapshot. Each CalendarSyncResource row is one
        /// server resource: a row with LocalCloudId mirrors a local entry whose fingerprint at the
        /// last exchange is LocalBaseline; other rows are remote events, edited through PendingIcs
        /// and removed through Deleted. A change on both sides is left to the user
        /// (RequiresResolution), whom AcceptServerVersionAsync settles.
        /// </summary>
        private async Task ExchangeAsync(CalendarSyncSelection selection, CalendarAccount account, RemoteCalendar calendar,
            List<CalendarResource> snapshot, CalendarSyncOptions options, CancellationToken token, CalendarSyncTrace trace)
        {
            // ToDictionary throws if the snapshot holds the same URL twice, which then fails the
            // whole calendar in SynchronizeAsync.
            var byUrl = snapshot.ToDictionary(r => r.Url);
            // Server resources not matched by any row; what is left at the end becomes new remote
            // rows.
            var unclaimed = new Dictionary<string, CalendarResource>(byUrl);
            var rows = await _database.Table<CalendarSyncResource>().Where(r => r.SelectionKey == selection.Key).ToListAsync();
            var entries = await _database.Table<CalendarEntry>().ToListAsync();
            // Writing needs both the option and the calendar's write right; receiving depends only
            // on the option.
            bool write = options.Write && calendar.CanWrite, receive = options.Receive;
            Exception? firstFailure = null;
            // Uploads ics to url, conditional on etag when given, then stores the saved URL, ETag
            // and copy in the row.
            async Task StoreAsync(CalendarSyncResource row, string url, string ics, string? etag)
            {
                // PUT does not return the new ETag, so the stored copy is read back for later
                // If-Match requests.
                var saved = await _syncClient.GetResourceAsync(account, calendar,
                    await _syncClient.PutResourceAsync(account, calendar, url, ics, etag, token), token);
                unclaimed.Remove(saved.Url);
                (row.Url, row.ETag, row.Ics) = (saved.Url, saved.ETag, saved.Ics);
            }
            // Local writes hold the data gate and first read the entry again: an edit made during
            // the network calls wins and is met by the next exchange.
            async Task<bool> ChangeLocalAsync(CalendarEntry entry, string baseline, Func<CalendarEntry, Task> change)
            {
                using var lease = await CloudDataGate.EnterAsync();
                var current = await _database.FindAsync<CalendarEntry>(entry.Id);
                // The entry was deleted or edited since it was read, so the change is skipped and
                // false tells the caller to leave the row as it was.
                if (current is null || CalendarSyncCodec.Fingerprint(current) != baseline) return false;
                await change(current);
                return true;
            }
            // Runs one row's step; a failure is traced, stored on the row and remembered, and the
            // remaining rows still go on.
            async Task RunAsync(CalendarSyncResource row, Func<Task> step)
            {
                try { await step(); }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                catch (Exception error)
                {
                    trace.Failure("resource", error, row.LocalCloudId.Length > 0,
                        row.PendingIcs.Length > 0 || row.PendingLocalFingerprint.Length > 0, row.Deleted);
                    firstFailure ??= error;
                    row.Error = error is InvalidOperationException or InvalidDataException ? error.Message : L.Get("S1755");
                    await _database.UpdateAsync(row);
                }
            }
            // Each stored row of this selection is matched with its local entry and its server
            // resource by URL.
            foreach (var row in rows)
            {
                token.ThrowIfCancellationRequested();
                var entry = row.LocalCloudId.Length > 0 ? entries.FirstOrDefault(e => e.CloudId == row.LocalCloudId) : null;
                var server = byUrl.GetValueOrDefault(row.Url);
                if (server is not null) unclaimed.Remove(server.Url);
                // Rows waiting for a user decision are left as they are until
                // AcceptServerVersionAsync settles them.
                if (row.RequiresResolution) continue;
                await RunAsync(row, async () =>
                {
                    // The error is cleared first; if the step fails, RunAsync stores the new error
                    // instead.
                    row.Error = "";
                    // An upload whose answer was lost is found again by its UID, wherever the
                    // server stored it.
                    if (server is null && row.PendingLocalFingerprint.Length > 0 && entry is not null
                        && FindUploadedResource(snapshot, CalendarSyncCodec.Write(entry, null)) is { } uploaded)
                        unclaimed.Remove((server = uploaded).Url);
                    // The server side changed only if the ETag differs and the content also
                    // differs by SameResource, so a new ETag with the same content is not a
                    // change.
                    bool changedThere = server is not null && server.ETag != row.ETag && !CalendarSyncCodec.SameResource(server.Ics, row.Ics);
                    // Deleted here, by the Deleted flag or because the linked entry is gone: a row
                    // whose server copy is also gone is dropped; otherwise the server copy is
                    // deleted with its ETag, unless it changed there, which needs a decision.
                    if (row.Deleted || row.LocalCloudId.Length > 0 && entry is null)
                    {
                        row.Deleted = true;
                        if (server is null) { await _database.DeleteAsync(row); return; }
                        // Without deletion rights or options the row stays flagged Deleted and is
                        // retried on later exchanges.
                        if (options.Deletions && write && calendar.CanDelete)
                        {
                            if (changedThere) (row.RequiresResolution, row.Error) = (true, L.Get("S1460"));
                            else
                            {
                                await _syncClient.DeleteResourceAsync(account, calendar, server.Url, server.ETag, token);
                                await _database.DeleteAsync(row);
                                return;
                            }
                        }
                    }
                    else if (row.PendingLocalFingerprint.Length > 0)
                    {
                        // The upload arrived, either at its URL or found by UID: the server copy
                        // is adopted and the fingerprint taken at upload time becomes the
                        // baseline.
                        if (server is not null)
                            (row.Url, row.ETag, row.Ics, row.LocalBaseline, row.PendingLocalFingerprint) = (server.Url, server.ETag, server.Ics, row.PendingLocalFingerprint, "");
                        else if (write)
                        {
                            // Otherwise the upload is repeated without an ETag, taking the entry's
                            // current fingerprint as the baseline.
                            row.LocalBaseline = CalendarSyncCodec.Fingerprint(entry!);
                            await StoreAsync(row, row.Url, CalendarSyncCodec.Write(entry!, null), null);
                            row.PendingLocalFingerprint = "";
                        }
                    }
                    else if (entry is not null)
                    {
                        // A linked entry compares its current fingerprint with the baseline to see
                        // whether it was edited locally.
                        var fingerprint = CalendarSyncCodec.Fingerprint(entry);
                        bool changedHere = fingerprint != row.LocalBaseline;
                        // Server copy gone: unless the rules below allow it, the row needs a
                        // decision; a successful local delete drops the row as well.
                        if (server is null)
                        {
                            // Removed on the server: the local entry follows only when deletions
                            // are received and it was not edited here.
                            if (!receive || !options.Deletions || changedHere) (row.RequiresResolution, row.Error) = (true, L.Get("S0569"));
                            else if (await ChangeLocalAsync(entry, row.LocalBaseline, async current =>
                                     {
                                         await _database.ExecuteAsync("DELETE FROM CalendarEntryCompletion WHERE EntryId = ?", current.Id);
                                         await _database.DeleteAsync(current);
                                     }))
                            { await _database.DeleteAsync(row); return; }
                        }
                        else if (changedHere && changedThere) (row.RequiresResolution, row.Error) = (true, L.Get("S1460"));
                        else if (changedThere && receive)
                        {
                            // Only a change on the server: the server copy is applied to the
                            // entry, provided the entry still matches the baseline, and the new
                            // fingerprint becomes the baseline.
                            string? baseline = null;
                            if (await ChangeLocalAsync(entry, row.LocalBaseline, current =>
                                {
                                    CalendarSyncCodec.Apply(server.Ics, current);
                                    baseline = CalendarSyncCodec.Fingerprint(current);
                                    return _database.UpdateAsync(current);
                                }))
                                (row.ETag, row.Ics, row.LocalBaseline) = (server.ETag, server.Ics, baseline!);
                        }
                        else if (changedHere && write)
                        {
                            // Only a local change: the entry is written over the server copy with
                            // If-Match on its ETag and the current fingerprint becomes the
                            // baseline.
                            await StoreAsync(row, server.Url, CalendarSyncCodec.Write(entry, server.Ics), server.ETag);
                            row.LocalBaseline = fingerprint;
                        }
                        else if (!changedHere && !changedThere) (row.ETag, row.Ics) = (server.ETag, server.Ics);
                    }
                    else if (server is null)
                    {
                        // A remote event gone from the server: pending local edits need a
                        // decision, otherwise the row is dropped when receiving.
                        if (row.PendingIcs.Length > 0) (row.RequiresResolution, row.Error) = (true, L.Get("S0569"));
                        else if (receive) { await _database.DeleteAsync(row); return; }
                    }
                    else if (row.PendingIcs.Length > 0)
                    {
                        // A remote event with pending edits: uploaded with If-Match unless the
                        // server changed it too.
                        if (changedThere) (row.RequiresResolution, row.Error) = (true, L.Get("S1460"));
                        else if (write) { await StoreAsync(row, server.Url, row.PendingIcs, server.ETag); row.PendingIcs = ""; }
                    }
                    else if (receive) (row.ETag, row.Ics) = (server.ETag, server.Ics);
                    // Each branch that does not return saves the row, with its cleared or new
                    // error and any updated fields.
                    await _database.UpdateAsync(row);
                });
            }
            // New local entries go only to the upload destination, from its cutoff on. The row is
            // written before the PUT, so an answer lost to a crash is recovered on the next run; an
            // event of ours already on the server (written from another device) is taken over.
            if (write && selection.UploadNew)
            {
                // CloudIds already linked to any row in any selection, so an entry is never
                // uploaded twice.
                var linked = (await _database.Table<CalendarSyncResource>().ToListAsync()).Select(r => r.LocalCloudId).ToHashSet();
                // Maps the UID of each resource's first event to that resource, keeping only UIDs
                // that occur once, so an ambiguous UID is never taken over.
                var byUid = snapshot.Select(r => (Resource: r, Uid: Calendar.Load(r.Ics)?.Events.FirstOrDefault()?.Uid ?? ""))
                    .GroupBy(r => r.Uid).Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single().Resource);
                // Read again: entries removed above, following the server, must not go back up.
                foreach (var entry in (await _database.Table<CalendarEntry>().ToListAsync()).Where(e => e.CloudId.Length > 0 && !linked.Contains(e.CloudId) && e.CreatedAtUtcTicks >= selection.UploadAfter))
                {
                    token.ThrowIfCancellationRequested();
                    // Looked up by the UID built from the entry's CloudId with a fixed suffix; a
                    // match is overwritten with its ETag instead of a new resource being created.
                    var existing = byUid.GetValueOrDefault(entry.CloudId + "@velrilia");
                    // A new resource goes to the calendar URL followed by the escaped CloudId and
                    // ".ics".
                    var row = new CalendarSyncResource
                    {
                        SelectionKey = selection.Key, LocalCloudId = entry.CloudId, PendingLocalFingerprint = CalendarSyncCodec.Fingerprint(entry),
                        Url = existing?.Url ?? calendar.Url.TrimEnd('/') + "/" + Uri.EscapeDataString(entry.CloudId) + ".ics"
                    };
                    // Inserted before the upload, holding the pending fingerprint, so a run that
                    // breaks off is met by the pending branch above.
                    await _database.InsertAsync(row);
                    await RunAsync(row, async () =>
                    {
                        await StoreAsync(row, row.Url, CalendarSyncCodec.Write(entry, existing?.Ics), existing?.ETag);
                        (row.LocalBaseline, row.PendingLocalFingerprint) = (row.PendingLocalFingerprint, "");
                        await _database.UpdateAsync(row);
                        // Drops any remote-only row of this selection at the same URL, so the
                        // event is not shown a second time through RemoteEntriesAsync.
                        await _database.ExecuteAsync("DELETE FROM CalendarSyncResource WHERE SelectionKey = ? AND Url = ? AND LocalCloudId = ''", selection.Key, row.Url);
                    });
                }
            }
            // Server events not seen before become remote rows, shown through RemoteEntriesAsync.
            if (receive)
                foreach (var resource in unclaimed.Values)
                    await _database.InsertAsync(new CalendarSyncResource { SelectionKey = selection.Key, Url = resource.Url, ETag = resource.ETag, Ics = resource.Ics });
            // Rows keep their own errors; the first one is rethrown once all rows are done so
            // SynchronizeAsync records this calendar as failed.
            if (firstFailure is not null)
                throw new InvalidOperationException(firstFailure is InvalidOperationException or InvalidDataException ? firstFailure.Message : L.Get("S1755"), firstFailure);
        }

        /// <summary>
        /// Finds the resource carrying the same event UID as the pending copy: none gives null, two
        /// or more throw, since which copy is the upload cannot be told.
        /// </summary>
        private static CalendarResource? FindUploadedResource(List<CalendarResource> resources,
            string pending)
        {
            var uid = Calendar.Load(pending)?.Events.FirstOrDefault()?.Uid;
            if (string.IsNullOrEmpty(uid)) return null;
            // Every resource is parsed, but the search stops after two matches because that is
            // enough to tell ambiguity.
            var matches = resources.Where(r => Calendar.Load(r.Ics)?.Events.FirstOrDefault()?.Uid == uid).Take(2).ToList();
            if (matches.Count > 1) throw new InvalidOperationException(L.Get("S0683"));
            return matches.SingleOrDefault();
        }

        /// <summary>
        /// Builds display entries from remote rows, one per day an event covers within [from, to).
        /// </summary>
        private async Task<List<CalendarEntry>> RemoteEntriesAsync(DateTime from, DateTime to)
        {
            // Only enabled selections are shown; rows of other selections are skipped below.
            var selections = (await GetSyncSelectionsAsync()).Where(s => s.Enabled).ToDictionary(s => s.Key);
            var localIds = (await _database.Table<CalendarEntry>().ToListAsync()).Select(e => e.CloudId).ToHashSet();
            var result = new List<CalendarEntry>();
            var links = await _database.Table<CalendarSyncResource>().ToListAsync();
            // (selection, URL) pairs held by rows that mirror an existing local entry.
            var linked = links
                .Where(r => r.LocalCloudId.Length > 0 && localIds.Contains(r.LocalCloudId))
                .Select(r => (r.SelectionKey, r.Url))
                .ToHashSet();
            foreach (var link in links)
            {
                // A remote-only row at the same URL as a linked row would show the local entry a
                // second time.
                if (link.LocalCloudId.Length == 0 && linked.Contains((link.SelectionKey, link.Url))) continue;
                if (link.Deleted) continue;
                // Rows mirroring an existing local entry are skipped because GetAllAsync already
                // returns that entry.
                if (link.LocalCloudId.Length > 0 && localIds.Contains(link.LocalCloudId)) continue;
                if (!selections.TryGetValue(link.SelectionKey, out var selection)) continue;
                // Pending local edits are shown before they are uploaded.
                var ics = link.PendingIcs.Length > 0 ? link.PendingIcs : link.Ics;
                List<RemoteCalendarEvent> events;
                try
                {
                    events = CalendarEventCodec.Read(link.Url, link.ETag, ics, from, to);
                }
                catch
                {
                    // An unreadable resource is skipped and noted in SyncStatus instead of failing
                    // the whole list.
                    SyncStatus = L.Get("S0772");
                    continue;
                }
                foreach (var item in events)
                {
                    // Starts at the later of the event start and the window start. An all-day
                    // event from midnight to midnight two days later yields two days, since the
                    // end day is left out once day reaches End; an event from 22:00 to 02:00 the
                    // next day yields both days.
                    for (var day = item.Start.Date < from.Date ? from.Date : item.Start.Date;
                         day < to && day <= item.End.Date;
                         day = day.AddDays(1))
                    {
                        if (day > item.Start.Date && day >= item.End) break;
                        // The negated row id lets UpdateAsync and DeleteAsync route edits back to
                        // the row; only the first day carries a time, the following days are
                        // untimed. One provider value gets a localized source label, all others a
                        // fixed one.
                        result.Add(new CalendarEntry
                        {
                            Id = -link.Id,
                            IsExternal = true,
                            ExternalEditable = item.CanEdit && selection.CanWrite,
                            ExternalDeletable = selection.CanDelete,
                            ExternalStartDateTicks = item.Start.Date.Ticks,
                            ExternalTimeMinutes = item.AllDay ? null : item.Start.Hour * 60 + item.Start.Minute,
                            SourceLabel = (selection.Provider == "yandex" ? L.Get("S1699") : "Mail") + " · " + selection.Name,
                            Kind = CalendarEntryKind.DayMark,
                            Title = item.Title,
                            Text = item.Description,
                            StartDateTicks = day.Ticks,
                            TimeMinutes = !item.AllDay && day == item.Start.Date
                                ? item.Start.Hour * 60 + item.Start.Minute
                                : null,
                            ColorHex = link.ColorOverride.Length > 0 ? link.ColorOverride : selection.Color,
                            GroupId = link.LocalGroupId,
                            Recurrence = CalendarRecurrence.Once
                        });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Rewrites a remote event as PendingIcs with a new date, time, title and text, and keeps
        /// color and group only locally on the row.
        /// </summary>
        private async Task UpdateRemoteAsync(int id, DateTime date, string title, string text, int? minutes, string color, string group)
        {
            var row = await _database.FindAsync<CalendarSyncResource>(-id)
                      ?? throw new InvalidOperationException(L.Get("S1458"));
            var ics = row.PendingIcs.Length > 0 ? row.PendingIcs : row.Ics;
            // The event is read around its own start day so that CalendarEventCodec.Read returns
            // it whatever date is being set.
            var originalStart = Calendar.Load(ics).Events.First().Start
                                ?? throw new InvalidDataException(L.Get("S1555"));
            // Floating or date-only starts are taken as they stand; timed UTC starts are converted
            // to local time.
            var localStart = originalStart.IsFloating || !originalStart.HasTime
                ? originalStart.Value
                : originalStart.AsUtc.ToLocalTime();
            var item = CalendarEventCodec.Read(row.Url, row.ETag, ics, localStart.Date, localStart.Date.AddDays(1)).First();
            if (!item.CanEdit) throw new InvalidOperationException(L.Get("S1140"));
            // No time places the event at midnight, as an all-day event.
            var start = date.Date.AddMinutes(minutes ?? 0);
            // Timed events keep their length, or one hour when it is not positive; all-day events
            // keep their length rounded up to whole days, at least 1, so 36 hours becomes 2 days.
            var end = minutes.HasValue
                ? start.Add(item.End > item.Start ? item.End - item.Start : TimeSpan.FromHours(1))
                : start.AddDays(Math.Max(1d, Math.Ceiling((item.End - item.Start).TotalDays)));
            // Written over the event's existing copy; the server receives it at the next exchange
            // through the pending branch.
            row.PendingIcs = CalendarEventCodec.Write(
                new CalendarEventDraft(title, text, item.Location, start, end, !minutes.HasValue),
                item.Ics,
                null);
            row.ColorOverride = color;
            row.LocalGroupId = await ResolveGroupAsync(group);
            await _database.UpdateAsync(row);
        }

        /// <summary>
        /// Gives the occurrences for a home widget from the default one-year window and all
        /// completion keys.
        /// </summary>
        public async Task<List<CalendarEntryOccurrence>> GetWidgetOccurrencesAsync(HomeWidget widget, DateTime today)
        {
            var entries = await GetAllAsync();
            var completed = (await _database.Table<CalendarEntryCompletion>().ToListAsync()).Select(x => x.CompletionKey).ToHashSet();
            // The selection runs on the thread pool after the database reads.
            return await Task.Run(() => WidgetCalendarQuery.Select(entries, completed, widget, today));
        }
    }
}
