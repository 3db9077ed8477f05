using System.Text.Json;
using System.Text.RegularExpressions;
using SQLite;
using VelriLia.Models;

namespace VelriLia.Services;

public sealed class MailCacheService
{
    /// <summary>
    /// One async connection, opened in the constructor and shared by every method; schema work on
    /// it is deferred to InitializeAsync.
    /// </summary>
    private readonly SQLiteAsyncConnection _database;
    /// <summary>
    /// Binary semaphore so concurrent first callers run schema setup only once; it pairs with the
    /// _isInitialized double check.
    /// </summary>
    private readonly SemaphoreSlim _initializationLock = new(1, 1);
    /// <summary>
    /// Set only at the end of a setup run that got that far; if setup throws earlier it stays false
    /// and the next call retries the whole setup.
    /// </summary>
    private bool _isInitialized;
    /// <summary>
    /// True only when the FTS5 table and its triggers were created; SearchMessagesAsync reads it to
    /// choose between a MATCH query and a row-by-row scan.
    /// </summary>
    private bool _ftsAvailable;
    public const int InboxPageSize = 30;

    /// <summary>
    /// Runs an assistant plan against the cache in two stages. SQL narrows by account, folder, date
    /// range, read state and attachment flag. Sender lists, rules, text words, categories and
    /// attachment names are then checked in C# per row, over 150-row pages, until the plan's limit
    /// is reached or the rows run out. Results are lightweight summaries in received order, newest
    /// first unless the plan's sort is "oldest".
    /// </summary>
    public async Task<IReadOnlyList<MailMessageSummary>> SearchAssistantAsync(AssistantPlan p,
        IReadOnlyCollection<string> accounts, IReadOnlyCollection<string>? ruleSenders,
        CancellationToken token, IReadOnlyList<MailRoutingRule>? rules = null)
    {
        await InitializeAsync();
        string[] selectedAccounts = accounts.Select(a => a.Trim().ToLowerInvariant()).Where(a =>
            p.Get("account") is not { } wanted || a.Equals(wanted, StringComparison.OrdinalIgnoreCase)).ToArray();
        // With no account left, an empty list is returned before any SQL is built.
        if (selectedAccounts.Length == 0) return [];
        // The clauses in where are joined with AND. This first clause has one placeholder per
        // account, and args starts with the same accounts in the same order.
        var where = new List<string> { "AccountEmail IN (" + string.Join(",", selectedAccounts.Select(_ => "?")) + ")" };
        var args = selectedAccounts.Cast<object>().ToList();
        // Keeps a clause and its parameter together so placeholder order always matches args
        // order; ViewPredicate clauses inline their identifiers and add no parameters.
        void add(string sql, object value) { where.Add(sql); args.Add(value); }
        // The folder expands to every identifier MailFolderIds.ViewFolders maps to that view.
        if (p.Get("folder") is { } folder) where.Add(ViewPredicate(folder));
        // When a sender list or rules are given, the search is confined to the inbox view; the
        // exact sender or rule check happens later per row.
        if (ruleSenders != null) where.Add(ViewPredicate("inbox"));
        if (rules != null) where.Add(ViewPredicate("inbox"));
        // Inclusive lower bound, converted to UTC ticks to match ReceivedAtUtcTicks.
        if (p.Date("dateFrom") is { } from) add("ReceivedAtUtcTicks >= ?", from.ToUniversalTime().Ticks);
        // The end date is widened to the last tick of that day so the whole day is included; a
        // dateTo at midnight becomes 23:59:59.9999999 of the same day before conversion to UTC.
        if (p.Date("dateTo") is { } to) add("ReceivedAtUtcTicks <= ?", to.AddDays(1).AddTicks(-1).ToUniversalTime().Ticks);
        // Only the values "read" and "unread" add a filter; any other value leaves read state
        // unrestricted. The bound value is true for "unread".
        string read = p.Get("readStatus");
        if (read is "read" or "unread") add("IsUnread = ?", p.Get("readStatus") == "unread");
        // Adds a filter only when the plan supplies a value; otherwise attachment presence is not
        // restricted.
        if (p.Flag("hasAttachments") is { } attach) add("HasAttachments = ?", attach);
        // Keyword fragments per category. A message matches a category when any fragment appears
        // in its subject, preview, body or attachment file names. A category name missing from
        // this table filters nothing.
        var categories = new Dictionary<string, string[]>
        {
            ["invoice"] = ["счет", "счёт", "на оплату", "invoice"], ["receipt"] = ["чек", "квитанц", "receipt"],
            ["contract"] = ["договор", "соглашение", "контракт", "contract"],
            ["booking"] = ["бронирован", "бронь", "reservation", "booking"],
            ["delivery"] = ["доставк", "отправлен", "трек-номер", "shipment", "delivery"]
        };
        var result = new List<MailMessageSummary>();
        // Maximum number of results. The loop below returns as soon as this many rows have passed
        // every filter.
        int limit = p.Number("limit", 20, 50);
        // Offset paging in steps of 150. Because most filtering runs in C#, a page can contribute
        // no matches, and scanning goes on until a page comes back empty.
        for (int offset = 0; ; offset += 150)
        {
            // Cancellation is checked once per page and again per row, so a long scan stops
            // promptly.
            token.ThrowIfCancellationRequested();
            // CacheKey is a secondary sort key, so rows with equal timestamps keep a fixed order
            // across OFFSET pages.
            var rows = await _database.QueryAsync<CachedMailMessage>(
                $"SELECT * FROM CachedMailMessage WHERE {string.Join(" AND ", where)} ORDER BY ReceivedAtUtcTicks {(p.Get("sort") == "oldest" ? "ASC" : "DESC")}, CacheKey LIMIT ? OFFSET ?",
                [.. args, 150, offset]);
            if (rows.Count == 0) break;
            foreach (var m in rows)
            {
                token.ThrowIfCancellationRequested();
                // Combined subject, preview and body text, shared by the query, word and category
                // checks.
                string content = m.Subject + " " + m.Preview + " " + m.Body;
                // The sender must be in the list by exact address, compared case-insensitively.
                if (ruleSenders != null && !ruleSenders.Contains(m.SenderAddress, StringComparer.OrdinalIgnoreCase)) continue;
                // A message is kept when any rule matches. Body text is passed only when
                // ContentVersion is at least 3, otherwise an empty string, so body conditions see
                // no text for header-only or plain prefetched rows.
                if (rules != null && !rules.Any(r => r.Matches(m.SenderAddress, m.Subject,
                        m.ContentVersion >= 3 ? RuleBody(m.Body, m.BodyIsHtml) : "", m.HasAttachments))) continue;
                // Each text criterion goes through AssistantPlan.Contains. "query" also searches
                // the sender fields, every allWords entry must appear, and any excludeWords entry
                // rejects the row.
                if (!AssistantPlan.Contains(m.SenderName + " " + m.SenderAddress, p.Get("sender"))
                    || !AssistantPlan.Contains(content + " " + m.SenderName + " " + m.SenderAddress, p.Get("query"))
                    || !AssistantPlan.Contains(m.Subject, p.Get("subject"))
                    || !AssistantPlan.Contains(m.Body + " " + m.Preview, p.Get("body"))
                    || p.Words("allWords").Any(w => !AssistantPlan.Contains(content, w))
                    || p.Words("excludeWords").Any(w => AssistantPlan.Contains(content, w))) continue;
                // When anyWords is non-empty, at least one of its words must appear in the
                // content.
                string[] any = p.Words("anyWords");
                if (any.Length > 0 && !any.Any(w => AssistantPlan.Contains(content, w))) continue;
                List<MailAttachmentInfo> attachments;
                // Malformed JSON is treated as no attachments rather than failing the search; a
                // JSON null also becomes an empty list.
                try { attachments = JsonSerializer.Deserialize<List<MailAttachmentInfo>>(m.AttachmentsJson) ?? []; }
                catch (JsonException) { attachments = []; }
                // The category check also looks at attachment file names, so an attachment named
                // like an invoice can satisfy the invoice category.
                if (p.Get("category") is { } category && categories.TryGetValue(category, out var words)
                    && !words.Any(w => AssistantPlan.Contains(content + " " + string.Join(" ", attachments.Select(a => a.FileName)), w))) continue;
                // At least one attachment must satisfy both the name criterion and the extension.
                // The extension is compared with a leading dot, case-insensitively, so "pdf"
                // matches "report.PDF".
                if (p.Get("attachmentName") is not null || p.Get("attachmentExtension") is not null)
                    if (!attachments.Any(a => AssistantPlan.Contains(a.FileName, p.Get("attachmentName"))
                        && (p.Get("attachmentExtension") is not { } ext || Path.GetExtension(a.FileName)
                            .Equals("." + ext, StringComparison.OrdinalIgnoreCase)))) continue;
                // Lightweight summary, so no body goes back to the caller.
                result.Add(ToLightweightSummary(m));
                // Returns as soon as the limit is reached, which also stops any further page
                // queries.
                if (result.Count >= limit) return result;
            }
        }
        return result;
    }
    /// <summary>
    /// Restores the saved folder placement into MailFolderIds before opening the database, so the
    /// first view query classifies folders the same way the last sync did.
    /// </summary>
    public MailCacheService()
    {
        // Load the persisted placement so the list's first query already classifies every
        // folder exactly like the sync that produced it (no footer/list disagreement).
        try
        {
            // The default "{}" deserializes to an empty dictionary, so nothing is restored when no
            // placement was stored; a null array value is passed on as an empty one.
            var folders = JsonSerializer.Deserialize<Dictionary<string, string[]>>(
                ProfileStorage.Get("mail.incoming-folders.v1", "{}"));
            if (folders is not null)
                foreach (var entry in folders)
                    MailFolderIds.SetIncomingFolders(entry.Key, entry.Value ?? []);
        }
        catch (JsonException) { /* no/corrupt placement yet: built-ins decide until sync */ }

        // The database file lives in the profile data directory under a fixed file name.
        string databasePath = Path.Combine(ProfileStorage.DataDirectory, "velrilia.db3");

        _database = LocalDatabase.Open(
            databasePath,
            SQLiteOpenFlags.Create
            | SQLiteOpenFlags.ReadWrite
            | SQLiteOpenFlags.SharedCache);
    }

    private async Task InitializeAsync()
    {
        // Fast path with no semaphore once setup has completed.
        if (_isInitialized) return;

        await _initializationLock.WaitAsync();
        try
        {
            // Checked again inside the lock because another caller may have finished setup while
            // this one was waiting.
            if (_isInitialized) return;

            // Remembered before CreateTableAsync adds the column: a fresh database has
            // nothing cached, so there is no flag state to reconcile.
            int columnCount = await _database.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM pragma_table_info('CachedMailMessage') WHERE name='IsFlagged'");
            bool hadFlags = columnCount > 0;
            // CreateTableAsync creates each table or adds any columns the model has but the table
            // lacks, which is how IsFlagged reaches upgraded databases.
            await _database.CreateTableAsync<CachedMailMessage>(CreateFlags.None);
            await _database.CreateTableAsync<MailContact>(CreateFlags.None);
            await _database.CreateTableAsync<MailSyncState>(CreateFlags.None);
            if (!hadFlags)
            {
                // Upgraded install: old cached headers carry no IsFlagged value (always
                // false). Forcing every folder through one initial sync reconciles them.
                await _database.ExecuteAsync("UPDATE MailSyncState SET HighestModSeq=0");
            }
            // Indexes serve the account plus folder by UID order and the account plus date order
            // with CacheKey as tie-break used by the list and paging queries.
            await _database.ExecuteAsync("CREATE INDEX IF NOT EXISTS IX_Mail_AccountFolderUid ON CachedMailMessage (AccountEmail, FolderId, RemoteUid DESC)");
            await _database.ExecuteAsync("CREATE INDEX IF NOT EXISTS IX_Mail_AccountDateKey ON CachedMailMessage (AccountEmail, ReceivedAtUtcTicks DESC, CacheKey)");
            // Incremental auto-vacuum lets RunLightMaintenanceAsync and EnforceLimitsAsync return
            // free pages with incremental_vacuum. In SQLite, changing this mode on an existing
            // database only takes effect after a VACUUM, which KeepLatestMessagesAsync runs.
            await _database.ExecuteAsync("PRAGMA auto_vacuum=INCREMENTAL");
            await _database.ExecuteScalarAsync<string>("PRAGMA journal_mode=WAL");
            await _database.ExecuteScalarAsync<int>("PRAGMA busy_timeout=5000");
            await _database.ExecuteScalarAsync<int>("PRAGMA synchronous=NORMAL");

            try
            {
                // Checked before CREATE so the index is rebuilt only when it is new; an existing
                // index is already kept current by the triggers.
                int exists = await _database.ExecuteScalarAsync<int>(
                    "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'MailSearchIndex'");
                // External-content FTS5 table: it stores only the index and reads column values
                // from CachedMailMessage through the shared rowid.
                await _database.ExecuteAsync("CREATE VIRTUAL TABLE IF NOT EXISTS MailSearchIndex USING fts5(SenderName, SenderAddress, Subject, Preview, Body, content='CachedMailMessage', content_rowid='rowid', tokenize='unicode61')");
                await _database.ExecuteAsync("CREATE TRIGGER IF NOT EXISTS CachedMailMessage_fts_ai AFTER INSERT ON CachedMailMessage BEGIN INSERT INTO MailSearchIndex(rowid, SenderName, SenderAddress, Subject, Preview, Body) VALUES (new.rowid, new.SenderName, new.SenderAddress, new.Subject, new.Preview, new.Body); END");
                // External-content tables must be told what to remove; the FTS5 'delete' command
                // is given the old row's values.
                await _database.ExecuteAsync("CREATE TRIGGER IF NOT EXISTS CachedMailMessage_fts_ad AFTER DELETE ON CachedMailMessage BEGIN INSERT INTO MailSearchIndex(MailSearchIndex, rowid, SenderName, SenderAddress, Subject, Preview, Body) VALUES ('delete', old.rowid, old.SenderName, old.SenderAddress, old.Subject, old.Preview, old.Body); END");
                // The update trigger is dropped and created again on each setup, so whatever
                // definition the database holds is replaced by the one below.
                await _database.ExecuteAsync("DROP TRIGGER IF EXISTS CachedMailMessage_fts_au");
                // Fires only when an indexed text column really changes; IS NOT compares NULLs as
                // values. Read, flag and antivirus updates therefore leave the index alone.
                await _database.ExecuteAsync("CREATE TRIGGER CachedMailMessage_fts_au AFTER UPDATE OF SenderName, SenderAddress, Subject, Preview, Body ON CachedMailMessage WHEN new.SenderName IS NOT old.SenderName OR new.SenderAddress IS NOT old.SenderAddress OR new.Subject IS NOT old.Subject OR new.Preview IS NOT old.Preview OR new.Body IS NOT old.Body BEGIN INSERT INTO MailSearchIndex(MailSearchIndex, rowid, SenderName, SenderAddress, Subject, Preview, Body) VALUES ('delete', old.rowid, old.SenderName, old.SenderAddress, old.Subject, old.Preview, old.Body); INSERT INTO MailSearchIndex(rowid, SenderName, SenderAddress, Subject, Preview, Body) VALUES (new.rowid, new.SenderName, new.SenderAddress, new.Subject, new.Preview, new.Body); END");
                // Fills a newly created index from rows cached before it existed.
                if (exists == 0) await _database.ExecuteAsync("INSERT INTO MailSearchIndex(MailSearchIndex) VALUES ('rebuild')");
                _ftsAvailable = true;
            }
            catch { _ftsAvailable = false; } // Searches fall back to a row-by-row scan.
            // Indexes for sender lookups and for the account plus folder by date listing.
            await _database.ExecuteAsync("CREATE INDEX IF NOT EXISTS IX_CachedMailMessage_SenderAddress ON CachedMailMessage (SenderAddress)");
            await _database.ExecuteAsync("CREATE INDEX IF NOT EXISTS IX_Mail_AccountFolderDate ON CachedMailMessage (AccountEmail, FolderId, ReceivedAtUtcTicks DESC)");
            // Backfills MailContact from cached messages only when it is empty: one row per
            // lower-cased address, the greatest sender name and the latest received ticks. INSERT
            // OR IGNORE skips rows that would conflict.
            if (await _database.Table<MailContact>().CountAsync() == 0)
                await _database.ExecuteAsync("INSERT OR IGNORE INTO MailContact (SenderAddress, SenderName, LastContactTicks) SELECT lower(SenderAddress), MAX(SenderName), MAX(ReceivedAtUtcTicks) FROM CachedMailMessage WHERE SenderAddress <> '' GROUP BY lower(SenderAddress)");
            // Rows with a null or empty FolderId are assigned to "inbox", the same fallback
            // ToSummary applies when reading.
            await _database.ExecuteAsync(
                "UPDATE CachedMailMessage SET FolderId = ? WHERE FolderId IS NULL OR FolderId = ''",
                "inbox");
            _isInitialized = true;
            await _database.ExecuteScalarAsync<string>("PRAGMA optimize");
        }
        finally
        {
            // Released in finally so a failed setup does not block later callers.
            _initializationLock.Release();
        }
    }
    /// <summary>
    /// Removes every cached message and sync state of the account; MailContact rows stay. The two
    /// deletes run as separate statements, not in one transaction.
    /// </summary>
    public async Task DeleteAccountAsync(string accountEmail)
    {
        await InitializeAsync();
        string normalizedEmail = accountEmail.Trim().ToLowerInvariant();

        await _database.ExecuteAsync(
            "DELETE FROM CachedMailMessage WHERE AccountEmail = ?",
            normalizedEmail);

        await _database.ExecuteAsync(
            "DELETE FROM MailSyncState WHERE AccountEmail = ?",
            normalizedEmail);
    }

    public async Task DeleteMessageAsync(string accountEmail, string folderId, uint remoteUid)
    {
        await InitializeAsync();
        // Same key format as ToCacheRow; folderId is not normalized and must match the stored
        // value exactly.
        string key = $"{accountEmail.Trim().ToLowerInvariant()}:{folderId}:{remoteUid}";
        await _database.ExecuteAsync(
            "DELETE FROM CachedMailMessage WHERE CacheKey = ?",
            key);
    }

    /// <summary>
    /// Keeps the newest count messages in each folder of the account and deletes the rest, then
    /// compacts the file. ROW_NUMBER numbers each folder's rows newest first; with count 2 and five
    /// messages in a folder, rows 3 to 5 are deleted. A negative count is clamped to 0, which
    /// deletes every row of the account.
    /// </summary>
    public async Task KeepLatestMessagesAsync(string accountEmail, int count)
    {
        await InitializeAsync();
        string normalizedEmail = accountEmail.Trim().ToLowerInvariant();

        var rowsToDelete = await _database.QueryAsync<MessageStateRow>(
            """
            SELECT CacheKey FROM (
                SELECT CacheKey,
                       ROW_NUMBER() OVER (PARTITION BY FolderId ORDER BY ReceivedAtUtcTicks DESC) AS RowNumber
                FROM CachedMailMessage
                WHERE AccountEmail = ?
            ) WHERE RowNumber > ?
            """,
            normalizedEmail,
            Math.Max(0, count));

        if (rowsToDelete.Count == 0) return;

        // All deletions run in one transaction.
        await _database.RunInTransactionAsync(connection =>
        {
            foreach (var row in rowsToDelete)
                connection.Execute(
                    "DELETE FROM CachedMailMessage WHERE CacheKey = ?",
                    row.CacheKey);
        });

        // SQLite can remain arbitrarily large until the freelist is rebuilt.
        await _database.ExecuteScalarAsync<int>("PRAGMA wal_checkpoint(TRUNCATE)");
        // VACUUM rewrites the whole database file, which can take a long time on a large cache.
        await _database.ExecuteAsync("VACUUM");
        // Folders of this account no longer hold every header, so AllHeadersLoaded is cleared on
        // all of their sync states.
        await ResetAllHeadersLoadedAsync(normalizedEmail);
    }

    // Retention keep-count: drop a synchronized folder's cache to the newest `count`
    // messages locally (rows past that lazily refetch from the server), so retention
    // genuinely frees local storage. Rows assigned to a local folder (LocalFolderCloudId)
    // are never auto-removed.
    public async Task TrimFolderAsync(string accountEmail, string folderId, int count)
    {
        await InitializeAsync();
        string normalizedEmail = accountEmail.Trim().ToLowerInvariant();

        // LIMIT -1 means no limit in SQLite, so this returns every eligible row after the newest
        // count; with count 100 and 130 eligible rows, 30 keys come back. Unlike
        // KeepLatestMessagesAsync, no vacuum or AllHeadersLoaded reset follows.
        var rowsToDelete = await _database.QueryAsync<MessageStateRow>(
            "SELECT CacheKey FROM CachedMailMessage WHERE AccountEmail = ? AND FolderId = ? AND LocalFolderCloudId = '' " +
            "ORDER BY ReceivedAtUtcTicks DESC LIMIT -1 OFFSET ?",
            normalizedEmail,
            folderId,
            Math.Max(0, count));

        if (rowsToDelete.Count == 0) return;

        await _database.RunInTransactionAsync(connection =>
        {
            foreach (var row in rowsToDelete)
                connection.Execute(
                    "DELETE FROM CachedMailMessage WHERE CacheKey = ?",
                    row.CacheKey);
        });
    }

    /// <summary>
    /// Previews what KeepLatestMessagesAsync would remove for the same keep count: the same
    /// per-folder ROW_NUMBER selection, returning the row count and an estimate of 128 bytes per
    /// row plus the byte lengths of the text columns. CAST AS BLOB makes length count bytes rather
    /// than characters, and COALESCE gives 0 bytes when nothing qualifies. A row whose columns
    /// total 900 bytes counts as 1028.
    /// </summary>
    public async Task<CleanupEstimate> GetCleanupEstimateAsync(string accountEmail, int keepCount)
    {
        await InitializeAsync();
        string normalized = accountEmail.Trim().ToLowerInvariant();
        var row = (await _database.QueryAsync<CleanupEstimateRow>(
                """
                SELECT
                    COUNT(*) AS MessageCount,
                    COALESCE(SUM(
                        128 +
                        length(CAST(CacheKey AS BLOB)) +
                        length(CAST(AccountEmail AS BLOB)) +
                        length(CAST(ProviderName AS BLOB)) +
                        length(CAST(SenderName AS BLOB)) +
                        length(CAST(SenderAddress AS BLOB)) +
                        length(CAST(Subject AS BLOB)) +
                        length(CAST(Preview AS BLOB)) +
                        length(CAST(Body AS BLOB)) +
                        length(CAST(AvatarColor AS BLOB)) +
                        length(CAST(ProviderColor AS BLOB))
                    ), 0) AS ApproximateBytes
                FROM CachedMailMessage
                WHERE AccountEmail = ?
                  AND CacheKey IN (
                      SELECT CacheKey FROM (
                          SELECT CacheKey,
                                 ROW_NUMBER() OVER (PARTITION BY FolderId ORDER BY ReceivedAtUtcTicks DESC) AS RowNumber
                          FROM CachedMailMessage
                          WHERE AccountEmail = ?
                      )
                      WHERE RowNumber > ?
                  )
                """,
                normalized,
                normalized,
                keepCount))
            .FirstOrDefault();
        // An aggregate query yields one row; the null branch covers an empty result list and
        // reports zero messages and zero bytes.
        return row is null
            ? new CleanupEstimate(0, 0)
            : new CleanupEstimate(row.MessageCount, row.ApproximateBytes);
    }

    public async Task RunLightMaintenanceAsync()
    {
        await InitializeAsync();
        await _database.ExecuteScalarAsync<string>("PRAGMA optimize");
        await _database.ExecuteScalarAsync<int>("PRAGMA incremental_vacuum(256)");
    }

    /// <summary>
    /// Reports the row count, an estimated table size and the attachment cache size. The estimate
    /// uses 256 bytes of overhead per row and a different column set from the cleanup estimate: it
    /// includes FolderId and AttachmentsJson and leaves out the colour columns.
    /// </summary>
    public async Task<CacheStatistics> GetCacheStatisticsAsync()
    {
        await InitializeAsync();
        int count = await _database.Table<CachedMailMessage>().CountAsync();
        long approximateBytes = await _database.ExecuteScalarAsync<long>(
            """
            SELECT COALESCE(SUM(
                256 + length(CAST(CacheKey AS BLOB)) + length(CAST(AccountEmail AS BLOB)) +
                length(CAST(ProviderName AS BLOB)) + length(CAST(FolderId AS BLOB)) +
                length(CAST(SenderName AS BLOB)) + length(CAST(SenderAddress AS BLOB)) +
                length(CAST(Subject AS BLOB)) + length(CAST(Preview AS BLOB)) +
                length(CAST(Body AS BLOB)) + length(CAST(AttachmentsJson AS BLOB))
            ), 0) FROM CachedMailMessage
            """);
        long attachmentBytes = MailOperationService.GetAttachmentCacheSize().Bytes;
        return new CacheStatistics(count, approximateBytes, attachmentBytes);
    }

    /// <summary>
    /// Brings the cache under a message count and byte budget in stages. Attachment files are
    /// trimmed first; then the oldest rows beyond the message count are marked; then bodies of old
    /// loaded messages are cleared; and only if that is still not enough are further old rows
    /// deleted. All database changes run in one transaction, followed by an incremental vacuum.
    /// </summary>
    public async Task EnforceLimitsAsync(int maximumMessages, long maximumBytes)
    {
        await InitializeAsync();
        // A message limit of 50 becomes 100, and a byte budget of 10 MiB becomes the 50 MiB floor
        // of 52,428,800 bytes.
        maximumMessages = Math.Clamp(maximumMessages, 100, 500_000);
        maximumBytes = Math.Max(50L * 1024 * 1024, maximumBytes);
        // Every row's key, content version and estimated size is loaded, oldest first, so Take and
        // the loops below always start with the oldest messages.
        var rows = await _database.QueryAsync<CacheTrimRow>(
            """
            SELECT CacheKey, ContentVersion,
                256 + length(CAST(CacheKey AS BLOB)) + length(CAST(AccountEmail AS BLOB)) +
                length(CAST(ProviderName AS BLOB)) + length(CAST(FolderId AS BLOB)) +
                length(CAST(SenderName AS BLOB)) + length(CAST(SenderAddress AS BLOB)) +
                length(CAST(Subject AS BLOB)) + length(CAST(Preview AS BLOB)) +
                length(CAST(Body AS BLOB)) + length(CAST(AttachmentsJson AS BLOB)) AS ApproximateBytes
            FROM CachedMailMessage
            ORDER BY ReceivedAtUtcTicks ASC
            """);
        // The total covers the estimated row sizes plus the attachment files on disk.
        long totalBytes = rows.Sum(row => row.ApproximateBytes);
        long attachmentBytes = MailOperationService.GetAttachmentCacheSize().Bytes;
        totalBytes += attachmentBytes;

        // Attachment files are trimmed only when over budget and some exist; they are asked to
        // free the overage. TrimAttachmentCache returns the bytes left in the directory, which
        // replaces attachmentBytes in the recomputed total.
        if (totalBytes > maximumBytes && attachmentBytes > 0)
        {
            attachmentBytes = TrimAttachmentCache(totalBytes - maximumBytes);
            totalBytes = rows.Sum(row => row.ApproximateBytes) + attachmentBytes;
        }

        // With 1,200 rows and a limit of 1,000, the oldest 200 are marked for deletion.
        int deleteByCount = Math.Max(0, rows.Count - maximumMessages);
        var rowsToDelete = new HashSet<string>(rows.Take(deleteByCount).Select(row => row.CacheKey));
        // Marked rows no longer count toward the total.
        totalBytes -= rows.Where(row => rowsToDelete.Contains(row.CacheKey)).Sum(row => row.ApproximateBytes);

        // First reclaim bodies of old already-synchronized messages. Metadata remains in the inbox.
        var bodiesToClear = new List<string>();
        // Only rows with ContentVersion 2 or higher hold a loaded body, so header-only rows at
        // version 1 are skipped here.
        if (totalBytes > maximumBytes)
        {
            foreach (var row in rows.Where(row => !rowsToDelete.Contains(row.CacheKey) && row.ContentVersion >= 2))
            {
                bodiesToClear.Add(row.CacheKey);
                // Each cleared row is assumed to keep about 512 bytes of metadata; a row estimated
                // at 3,000 bytes counts as 2,488 bytes freed, and a row under 512 bytes counts as
                // freeing nothing.
                totalBytes -= Math.Max(0, row.ApproximateBytes - 512);
                if (totalBytes <= maximumBytes) break;
            }
        }

        // Metadata rows are deleted only after their body has failed to free enough space.
        if (totalBytes > maximumBytes)
        {
            // Deletes the oldest rows that are not already marked, subtracting their full
            // estimate, until the budget is met or every row is marked.
            foreach (var row in rows.Where(row => !rowsToDelete.Contains(row.CacheKey)))
            {
                rowsToDelete.Add(row.CacheKey);
                totalBytes -= row.ApproximateBytes;
                if (totalBytes <= maximumBytes) break;
            }
        }

        // Nothing to clear or delete: returns without a transaction or vacuum.
        if (rowsToDelete.Count == 0 && bodiesToClear.Count == 0) return;

        await _database.RunInTransactionAsync(connection =>
        {
            // Body clearing is skipped for keys that are also being deleted. A cleared row drops
            // back to ContentVersion 1 with empty attachments JSON, so GetMissingBodyTargetsAsync
            // lists it again for refetching.
            foreach (var key in bodiesToClear.Where(key => !rowsToDelete.Contains(key)))
                connection.Execute(
                    "UPDATE CachedMailMessage SET Body = '', BodyIsHtml = 0, ContentVersion = 1, AttachmentsJson = '[]' WHERE CacheKey = ?",
                    key);
            foreach (string key in rowsToDelete)
                connection.Execute("DELETE FROM CachedMailMessage WHERE CacheKey = ?", key);
        });
        // Returns up to 512 free pages to the file system after the deletions.
        await _database.ExecuteScalarAsync<int>("PRAGMA incremental_vacuum(512)");
    }

    /// <summary>
    /// Deletes files from the mail-attachments cache directory, least recently accessed first,
    /// until at least bytesToFree bytes have been counted as freed, and returns the bytes its own
    /// tally says remain. A missing directory returns 0. Paths whose FileInfo cannot be created are
    /// skipped, and errors from Delete are caught so the loop moves on.
    /// </summary>
    private static long TrimAttachmentCache(long bytesToFree)
    {
        string directory = Path.Combine(ProfileStorage.CacheDirectory, "mail-attachments");
        if (!Directory.Exists(directory)) return 0;
        var files = Directory.EnumerateFiles(directory)
            .Select(path => { try { return new FileInfo(path); } catch { return null; } })
            .Where(file => file is not null)!
            .Cast<FileInfo>()
            .OrderBy(file => file.LastAccessTimeUtc)
            .ToList();
        long currentBytes = files.Sum(file => file.Length);
        long freedBytes = 0;
        foreach (var file in files)
        {
            // With bytesToFree of 10 MB and three files of 4 MB each, the loop stops after the
            // third file, having counted 12 MB.
            if (freedBytes >= bytesToFree) break;
            try
            {
                currentBytes -= file.Length;
                freedBytes += file.Length;
                file.Delete();
            }
            catch { }
        }
        return currentBytes;
    }

    /// <summary>
    /// Builds a cache row from a summary: the key and account are normalized, and attachments are
    /// stored as JSON. ContentVersion is 4 for a loaded body and 1 for a header only.
    /// LocalFolderCloudId, PendingMarkAsRead and the antivirus scan time are left at defaults here;
    /// SaveMessagesAsync copies them from any existing row.
    /// </summary>
    private static CachedMailMessage ToCacheRow(string accountEmail, MailMessageSummary message)
    {
        return new CachedMailMessage
        {
            CacheKey = $"{accountEmail.Trim().ToLowerInvariant()}:{message.FolderId}:{message.RemoteUid}",
            AccountEmail = accountEmail.Trim().ToLowerInvariant(),
            ProviderName = message.ProviderName,
            FolderId = message.FolderId,
            RemoteUid = message.RemoteUid,
            SenderName = message.SenderName,
            SenderAddress = message.SenderAddress,
            Subject = message.Subject,
            Preview = message.Preview,
            Body = message.Body,
            BodyIsHtml = message.BodyIsHtml,
            ContentVersion = message.BodyIsLoaded ? 4 : 1,
            ReceivedAtUtcTicks = message.ReceivedAt.UtcTicks,
            AvatarColor = message.AvatarColor,
            ProviderColor = message.ProviderColor,
            HasAttachments = message.HasAttachments,
            AttachmentsJson = JsonSerializer.Serialize(message.Attachments),
            IsUnread = message.IsUnread,
            IsFlagged = message.IsFlagged,
            AuthenticatedDomain = message.AuthenticatedDomain,
            IsDomainAuthenticationChecked = message.IsDomainAuthenticationChecked,
            AntivirusStatus = message.AntivirusStatus
        };
    }

    /// <summary>
    /// Full conversion including the body. For HTML bodies the preview is regenerated from the body
    /// text. BodyIsLoaded needs ContentVersion 4 for HTML or 2 for plain text, and, when the
    /// message has attachments, a non-empty stored attachment list. So a plain prefetched row at
    /// version 2 with no attachments counts as loaded, while an HTML prefetched row at version 3
    /// does not. An empty FolderId reads as "inbox".
    /// </summary>
    private static MailMessageSummary ToSummary(CachedMailMessage row)
    {
        return new MailMessageSummary
        {
            Id = Guid.TryParse(row.CacheKey, out var id) ? id : Guid.NewGuid(),
            AccountEmail = row.AccountEmail,
            RemoteUid = row.RemoteUid,
            SenderName = row.SenderName,
            SenderAddress = row.SenderAddress,
            Subject = row.Subject,
            Preview = row.BodyIsHtml ? CreateHtmlPreview(row.Body) : row.Preview,
            Body = row.Body,
            BodyIsHtml = row.BodyIsHtml,
            BodyIsLoaded = row.ContentVersion >= (row.BodyIsHtml ? 4 : 2)
                && (!row.HasAttachments || DeserializeAttachments(row.AttachmentsJson).Count > 0),
            ReceivedAt = new DateTimeOffset(row.ReceivedAtUtcTicks, TimeSpan.Zero),
            AvatarColor = row.AvatarColor,
            ProviderName = row.ProviderName,
            FolderId = string.IsNullOrWhiteSpace(row.FolderId)
                ? "inbox"
                : row.FolderId,
            ProviderColor = row.ProviderColor,
            HasAttachments = row.HasAttachments,
            Attachments = DeserializeAttachments(row.AttachmentsJson),
            IsUnread = row.IsUnread,
            IsFlagged = row.IsFlagged,
            AuthenticatedDomain = row.AuthenticatedDomain,
            IsDomainAuthenticationChecked = row.IsDomainAuthenticationChecked,
            AntivirusStatus = row.AntivirusStatus
        };
    }

    /// <summary>
    /// List-view conversion that reads none of the body columns, so it works on rows selected with
    /// LightweightColumns. Body is a localized placeholder text, BodyIsLoaded is false and
    /// Attachments is not filled, so opening a message needs GetMessageAsync.
    /// </summary>
    private static MailMessageSummary ToLightweightSummary(CachedMailMessage row)
    {
        return new MailMessageSummary
        {
            Id = Guid.TryParse(row.CacheKey, out var id) ? id : Guid.NewGuid(),
            AccountEmail = row.AccountEmail,
            RemoteUid = row.RemoteUid,
            SenderName = row.SenderName,
            SenderAddress = row.SenderAddress,
            Subject = row.Subject,
            Preview = row.Preview,
            Body = L.Get("S0452"),
            BodyIsHtml = false,
            BodyIsLoaded = false,
            ReceivedAt = new DateTimeOffset(row.ReceivedAtUtcTicks, TimeSpan.Zero),
            AvatarColor = row.AvatarColor,
            ProviderName = row.ProviderName,
            FolderId = string.IsNullOrWhiteSpace(row.FolderId) ? "inbox" : row.FolderId,
            ProviderColor = row.ProviderColor,
            HasAttachments = row.HasAttachments,
            IsUnread = row.IsUnread,
            IsFlagged = row.IsFlagged,
            AuthenticatedDomain = row.AuthenticatedDomain,
            IsDomainAuthenticationChecked = row.IsDomainAuthenticationChecked,
            AntivirusStatus = row.AntivirusStatus
        };
    }
    /// <summary>
    /// Column list for list queries, leaving out Body, BodyIsHtml, ContentVersion and
    /// AttachmentsJson. The prefix serves table aliases; "m." gives "m.CacheKey, m.AccountEmail,
    /// ...".
    /// </summary>
    private static string LightweightColumns(string prefix = "") =>
        string.Join(", ", new[]
        {
            "CacheKey", "AccountEmail", "ProviderName", "FolderId", "RemoteUid", "SenderName", "SenderAddress",
            "Subject", "Preview", "ReceivedAtUtcTicks", "AvatarColor", "ProviderColor", "HasAttachments",
            "IsUnread", "IsFlagged", "AuthenticatedDomain", "IsDomainAuthenticationChecked", "AntivirusStatus",
            "LocalFolderCloudId"
        }.Select(column => prefix + column));
    /// <summary>
    /// Plain-text preview of an HTML body: style, script and head blocks are removed, then all
    /// tags, entities are decoded and whitespace is collapsed. Text longer than 180 characters is
    /// cut to 177 plus "...", so a preview is never longer than 180. Unlike RuleBody, these regexes
    /// run without a timeout.
    /// </summary>
    private static string CreateHtmlPreview(string html)
    {
        string withoutInvisibleContent = Regex.Replace(
            html, "<(style|script|head)\\b[^>]*>.*?</\\1>", " ",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        string withoutTags = Regex.Replace(withoutInvisibleContent, "<[^>]+>", " ");
        string decoded = System.Net.WebUtility.HtmlDecode(withoutTags);
        string normalized = Regex.Replace(decoded, "\\s+", " ").Trim();
        return normalized.Length > 180 ? normalized[..177] + "..." : normalized;
    }

    /// <summary>
    /// A null, blank or unparsable value, or a JSON null, yields an empty list.
    /// </summary>
    private static IReadOnlyList<MailAttachmentInfo> DeserializeAttachments(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        try { return JsonSerializer.Deserialize<List<MailAttachmentInfo>>(json) ?? []; }
        catch { return []; }
    }
    /// <summary>
    /// Primary key of MailSyncState: the normalized account, a colon, and the folder id exactly as
    /// given.
    /// </summary>
    private static string SyncStateKey(string accountEmail, string folderId) =>
        accountEmail.Trim().ToLowerInvariant() + ":" + folderId;
    /// <summary>
    /// Result of GetCleanupEstimateAsync: rows KeepLatestMessagesAsync would delete and their
    /// estimated byte size.
    /// </summary>
    public sealed record CleanupEstimate(int MessageCount, long ApproximateBytes);
    /// <summary>
    /// Row shape for the cleanup estimate query, filled by matching column aliases to property
    /// names.
    /// </summary>
    private sealed class CleanupEstimateRow
    {
        public int MessageCount { get; set; }
        public long ApproximateBytes { get; set; }
    }
    /// <summary>
    /// Result of GetCacheStatisticsAsync; AttachmentBytes comes from the attachment file cache, not
    /// the database.
    /// </summary>
    public sealed record CacheStatistics(int MessageCount, long ApproximateBytes, long AttachmentBytes);

    /// <summary>
    /// Single-column projection used by GetKnownUidsAsync.
    /// </summary>
    private sealed class UidRow
    {
        public uint RemoteUid { get; set; }
    }

    /// <summary>
    /// Projection used by GetMissingBodyTargetsAsync.
    /// </summary>
    private sealed class MissingBodyRow
    {
        public string FolderId { get; set; } = "";
        public uint RemoteUid { get; set; }
    }
    /// <summary>
    /// Shared projection for key lookups; each query fills only the columns it selects, CacheKey
    /// alone or CacheKey with RemoteUid.
    /// </summary>
    private sealed class MessageStateRow
    {
        public string CacheKey { get; set; } = string.Empty;
        public uint RemoteUid { get; set; }
        public bool IsUnread { get; set; }
        public bool PendingMarkAsRead { get; set; }
        public long ReceivedAtUtcTicks { get; set; }
    }
    /// <summary>
    /// Per-row key, version and estimated size loaded by EnforceLimitsAsync.
    /// </summary>
    private sealed class CacheTrimRow
    {
        public string CacheKey { get; set; } = string.Empty;
        public long ApproximateBytes { get; set; }
        public int ContentVersion { get; set; }
    }
    /// <summary>
    /// Position in the newest-first list order, ReceivedAtUtcTicks descending then CacheKey
    /// ascending; the next page starts strictly after it.
    /// </summary>
    public sealed record MessageCursor(long ReceivedAtUtcTicks, string CacheKey);
    /// <summary>
    /// One page of lightweight summaries, the cursor to continue from, and whether more rows exist
    /// past the page.
    /// </summary>
    public sealed record MessagePage(
        IReadOnlyList<MailMessageSummary> Messages,
        MessageCursor? Next,
        bool HasMore);
    /// <summary>
    /// Keyset paging for the mailbox list. Without rules or a retain cursor, one query fetches size
    /// + 1 rows and the extra row only signals HasMore. With rules, or when rows up to
    /// retainThrough must stay, it reads 64-row batches and filters each row until the page is full
    /// or rows run out. Passing rules forces the inbox view.
    /// </summary>
    public async Task<MessagePage> GetDisplayPageAsync(
        string email, MailSearchQuery filters,
        int size = 30, MessageCursor? after = null,
        IReadOnlyList<MailRoutingRule>? rules = null,
        CancellationToken token = default, MessageCursor? retainThrough = null)
    {
        token.ThrowIfCancellationRequested();
        await InitializeAsync().ConfigureAwait(false);
        // A size of zero or less is raised to 1.
        size = Math.Max(1, size);
        // An empty rule list matches nothing, so an empty page is returned with the cursor
        // unchanged.
        if (rules is not null && rules.Count == 0)
            return new MessagePage([], after, false);

        var args = new List<object> { email.Trim().ToLowerInvariant() };
        // With rules the view is always the inbox; otherwise the filter's folder is used,
        // defaulting to "inbox".
        var where = new List<string> { "AccountEmail = ?", ViewPredicate(rules is not null ? "inbox" : filters.FolderId ?? "inbox") };
        // Unread excludes messages already queued as read locally, which are stored as read but
        // still pending on the server.
        if (filters.OnlyUnread) where.Add("IsUnread = 1 AND PendingMarkAsRead = 0");
        if (filters.OnlyFlagged) where.Add("IsFlagged = 1");
        if (filters.OnlyAttachments) where.Add("HasAttachments = 1");
        // Excludes rows whose AntivirusStatus is 2 or 3.
        if (filters.OnlyUnscanned) where.Add("AntivirusStatus NOT IN (2,3)");
        // SQL prefiltering works only when every rule is a simple sender rule or a manual-folder
        // rule: the clause ORs a sender IN list with a LocalFolderCloudId IN list, and becomes
        // "0=1" when both lists are empty. If any rule is more complex, no prefilter is added and
        // every inbox row is checked in C#.
        if (rules is not null
            && rules.All(r => r.IsSimple || r.ManualFolderCloudId.Length > 0))
        {
            var senders = rules.Where(r => r.IsSimple)
                .SelectMany(r => r.SenderAddresses).Select(s => s.ToLowerInvariant()).Distinct().ToArray();
            var folders = rules.Select(r => r.ManualFolderCloudId).Where(s => s.Length > 0).Distinct().ToArray();
            var match = new List<string>();
            if (senders.Length > 0)
            {
                match.Add("lower(SenderAddress) IN (" + string.Join(",", senders.Select(_ => "?")) + ")");
                args.AddRange(senders);
            }
            if (folders.Length > 0)
            {
                match.Add("LocalFolderCloudId IN (" + string.Join(",", folders.Select(_ => "?")) + ")");
                args.AddRange(folders);
            }
            where.Add(match.Count > 0 ? "(" + string.Join(" OR ", match) + ")" : "0=1");
        }
        // Body columns are selected only when some rule tests body text, keeping list queries
        // light otherwise.
        var body = rules?.Any(r => r.BodyContains.Length > 0) == true;
        string columns = LightweightColumns() + (body ? ", Body, BodyIsHtml, ContentVersion" : "");
        var found = new List<CachedMailMessage>();
        MessageCursor? cursor = after;
        bool hasMore = false;
        int batchSize;
        List<CachedMailMessage> rows;
        do
        {
            token.ThrowIfCancellationRequested();
            var pageArgs = new List<object>(args);
            string cursorWhere = "";
            if (cursor is not null)
            {
                // Strictly after the cursor in list order: an older time, or the same time with a
                // greater key. A cursor at ticks 500 with key "a:inbox:9" continues with rows
                // below 500, or at 500 with keys after "a:inbox:9".
                cursorWhere = " AND (ReceivedAtUtcTicks < ? OR (ReceivedAtUtcTicks = ? AND CacheKey > ?))";
                pageArgs.Add(cursor.ReceivedAtUtcTicks);
                pageArgs.Add(cursor.ReceivedAtUtcTicks);
                pageArgs.Add(cursor.CacheKey);
            }
            // size + 1 lets a single query show whether more rows exist; the fixed 64 applies when
            // rule filtering may drop rows or retained rows may push the page past size.
            batchSize = rules is null && retainThrough is null
                ? size + 1 : 64;
            pageArgs.Add(batchSize);
            rows = await _database.QueryAsync<CachedMailMessage>(
                $"SELECT {columns} FROM CachedMailMessage WHERE {string.Join(" AND ", where)}{cursorWhere} " +
                "ORDER BY ReceivedAtUtcTicks DESC, CacheKey LIMIT ?",
                pageArgs.ToArray()).ConfigureAwait(false);
            foreach (var row in rows)
            {
                token.ThrowIfCancellationRequested();
                // The cursor moves over every examined row, rejected ones included, so the next
                // batch continues after them.
                cursor = new MessageCursor(row.ReceivedAtUtcTicks, row.CacheKey);
                if (rules is not null)
                {
                    string text = body && row.ContentVersion >= 3 ? RuleBody(row.Body, row.BodyIsHtml) : "";
                    if (!rules.Any(r => r.ManualFolderCloudId.Length > 0
                        ? r.ManualFolderCloudId == row.LocalFolderCloudId
                        : r.Matches(row.SenderAddress, row.Subject, text, row.HasAttachments))) continue;
                }
                // Rows up to the retained cursor stay in the page even past the requested size.
                bool beyondRetained = retainThrough is null
                    || row.ReceivedAtUtcTicks < retainThrough.ReceivedAtUtcTicks
                    || (row.ReceivedAtUtcTicks == retainThrough.ReceivedAtUtcTicks
                        && string.Compare(row.CacheKey, retainThrough.CacheKey, StringComparison.Ordinal) > 0);
                // With size 30 and no rules, the query fetches 31 rows; at the 31st, found already
                // holds 30, so HasMore becomes true and that row is not added.
                if (found.Count >= size && beyondRetained)
                {
                    hasMore = true;
                    break;
                }
                // The body is not needed in a mailbox list; it is loaded only when the
                // message is opened.
                row.Body = "";
                found.Add(row);
            }
        } while (rows.Count >= batchSize && !hasMore);
        token.ThrowIfCancellationRequested();
        var rowsToReturn = found.ToArray();
        // Next is built from the last returned row, not the last examined one; with nothing
        // returned, the incoming cursor is handed back.
        var next = rowsToReturn.LastOrDefault();
        return new MessagePage(
            rowsToReturn.Select(ToLightweightSummary).ToArray(),
            next is null ? after : new MessageCursor(next.ReceivedAtUtcTicks, next.CacheKey),
            hasMore);
    }
    /// <summary>
    /// Lists one folder by exact FolderId, unlike the view-based queries, newest first with an
    /// optional limit. excludeAssigned drops rows assigned to a local folder. The timing scope ends
    /// when the method returns.
    /// </summary>
    public async Task<IReadOnlyList<MailMessageSummary>> GetMessagesAsync(
        string accountEmail,
        string folderId = "inbox",
        int? limit = null,
        bool excludeAssigned = false)
    {
        using var _cacheTiming = PerformanceTrace.Measure(PerformanceOperation.CacheRead);
        await InitializeAsync();

        string normalizedEmail = accountEmail.Trim().ToLowerInvariant();
        var arguments = new List<object> { normalizedEmail, folderId };
        string limitClause = limit.HasValue ? " LIMIT ?" : string.Empty;
        if (limit.HasValue) arguments.Add(limit.Value);
        var rows = await _database.QueryAsync<CachedMailMessage>(
            $"SELECT {LightweightColumns()} FROM {nameof(CachedMailMessage)} " +
            $"WHERE {nameof(CachedMailMessage.AccountEmail)} = ? AND {nameof(CachedMailMessage.FolderId)} = ? " +
            (excludeAssigned ? "AND LocalFolderCloudId = '' " : "") +
            "ORDER BY ReceivedAtUtcTicks DESC" + limitClause,
            arguments.ToArray());

        return rows.Select(ToLightweightSummary).ToList();
    }

    // Account views match any identifier stored under the same logical name, so a
    // mailbox that uses another provider's folder identifier still lists its folder.
    private static string ViewPredicate(string folder, string column = nameof(CachedMailMessage.FolderId)) =>
        column + " IN (" +
        string.Join(",", MailFolderIds.ViewFolders(folder)
            .Select(id => "'" + id.Replace("'", "''") + "'")) + ")";

    // Global rail views match any identifier stored under the same logical folder.
    public async Task<IReadOnlyList<MailMessageSummary>> GetDisplayMessagesAsync(
        string email, string folder, int? limit = 100)
    {
        using var _cacheTiming = PerformanceTrace.Measure(PerformanceOperation.CacheRead);
        await InitializeAsync();
        // The limit is inlined into the SQL and raised to at least 1; a null limit returns every
        // matching row. The account is normalized before binding.
        return (await _database.QueryAsync<CachedMailMessage>(
                $"SELECT {LightweightColumns()} FROM CachedMailMessage WHERE AccountEmail=? AND {ViewPredicate(folder)} ORDER BY ReceivedAtUtcTicks DESC" +
                (limit is null ? "" : " LIMIT " + Math.Max(1, limit.Value)), email.Trim().ToLowerInvariant()))
            .Select(ToLightweightSummary).ToList();
    }

    /// <summary>
    /// Primary-key lookup returning the full summary with body and attachments, or null when the
    /// message is not cached.
    /// </summary>
    public async Task<MailMessageSummary?> GetMessageAsync(
        string accountEmail, string folderId, uint remoteUid)
    {
        await InitializeAsync();
        string key = $"{accountEmail.Trim().ToLowerInvariant()}:{folderId}:{remoteUid}";
        CachedMailMessage? row = await _database.FindAsync<CachedMailMessage>(key);
        return row is null ? null : ToSummary(row);
    }
    /// <summary>
    /// Messages whose ContentVersion is 1 or lower, meaning header-only or bodies cleared by
    /// EnforceLimitsAsync, newest first, with the limit clamped to 1..500.
    /// </summary>
    public async Task<IReadOnlyList<(string FolderId, uint RemoteUid)>> GetMissingBodyTargetsAsync(
        string accountEmail, int limit = 100)
    {
        await InitializeAsync();
        var rows = await _database.QueryAsync<MissingBodyRow>(
            "SELECT FolderId, RemoteUid FROM CachedMailMessage WHERE AccountEmail=? AND ContentVersion<=1 " +
            "ORDER BY ReceivedAtUtcTicks DESC LIMIT ?",
            accountEmail.Trim().ToLowerInvariant(), Math.Clamp(limit, 1, 500));
        return rows.Select(row => (row.FolderId, row.RemoteUid)).ToArray();
    }

    /// <summary>
    /// A blank text returns an empty list; otherwise the text is trimmed and wrapped into a query
    /// on the given folder, and the limit defaults to 500 here.
    /// </summary>
    public async Task<IReadOnlyList<MailMessageSummary>> SearchMessagesAsync(
        string text, string folderId, IReadOnlyCollection<string> enabledAccounts,
        int limit = 500) =>
        string.IsNullOrWhiteSpace(text)
            ? []
            : await SearchMessagesAsync(new MailSearchQuery { Text = text.Trim(), FolderId = folderId },
                enabledAccounts, limit);

    /// <summary>
    /// Counts messages of every account whose FolderId belongs to the view.
    /// </summary>
    public async Task<int> GetFolderMessageCountAsync(string folderId)
    {
        await InitializeAsync();
        return await _database.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM CachedMailMessage WHERE " + ViewPredicate(folderId));
    }

    /// <summary>
    /// Inbox-view messages of all accounts from the given senders, newest first. Addresses are
    /// trimmed, lower-cased, de-duplicated and blanks dropped; with none left, an empty list is
    /// returned without a query. Stored addresses are compared through lower().
    /// </summary>
    public async Task<IReadOnlyList<MailMessageSummary>> GetInboxMessagesFromSendersAsync(
        IEnumerable<string> senderAddresses,
        int? limit = 100)
    {
        await InitializeAsync();
        var senders = senderAddresses.Select(address => address.Trim().ToLowerInvariant())
            .Where(address => address.Length > 0).Distinct().ToList();
        if (senders.Count == 0) return [];

        string placeholders = string.Join(",", senders.Select(_ => "?"));
        var arguments = new List<object>();
        arguments.AddRange(senders);
        string limitClause = limit.HasValue ? " LIMIT ?" : string.Empty;
        if (limit.HasValue) arguments.Add(limit.Value);
        var rows = await _database.QueryAsync<CachedMailMessage>(
            $"SELECT {LightweightColumns()} FROM {nameof(CachedMailMessage)} " +
            $"WHERE {ViewPredicate("inbox")} AND lower({nameof(CachedMailMessage.SenderAddress)}) IN ({placeholders}) " +
            $"ORDER BY {nameof(CachedMailMessage.ReceivedAtUtcTicks)} DESC{limitClause}",
            arguments.ToArray());

        return rows.Select(ToLightweightSummary).ToList();
    }

    // Counts the rule's actual matching set, independent of how many rows
    // the list query's LIMIT pulled — the badge must reflect the criteria,
    // never the loaded page size.
    public async Task<int> GetInboxMessageCountFromSendersAsync(
        IEnumerable<string> senderAddresses)
    {
        // Same sender normalization as the list query; no usable address gives 0 without a query.
        await InitializeAsync();
        var senders = senderAddresses.Select(address => address.Trim().ToLowerInvariant())
            .Where(address => address.Length > 0).Distinct().ToList();
        if (senders.Count == 0) return 0;

        string placeholders = string.Join(",", senders.Select(_ => "?"));
        var arguments = new List<object>();
        arguments.AddRange(senders);
        return await _database.ExecuteScalarAsync<int>(
            $"SELECT COUNT(*) FROM {nameof(CachedMailMessage)} " +
            $"WHERE {ViewPredicate("inbox")} AND lower({nameof(CachedMailMessage.SenderAddress)}) IN ({placeholders})",
            arguments.ToArray());
    }

    /// <summary>
    /// Address completion from MailContact, most recent contact first. A non-blank prefix becomes a
    /// lower-case "prefix%" LIKE pattern, which matches the lower-cased addresses stored there. The
    /// limit is clamped to 1..20.
    /// </summary>
    public async Task<IReadOnlyList<MailAddressSuggestion>> GetSenderSuggestionsAsync(string? prefix, int limit = 8)
    {
        await InitializeAsync();
        string value = prefix?.Trim().ToLowerInvariant() ?? string.Empty;
        var arguments = new List<object>();
        if (value.Length > 0) arguments.Add(value + "%");
        arguments.Add(Math.Clamp(limit, 1, 20));
        return await _database.QueryAsync<MailAddressSuggestion>(
            "SELECT SenderAddress, SenderName, LastContactTicks FROM MailContact " +
            (value.Length == 0 ? string.Empty : "WHERE SenderAddress LIKE ? ") +
            "ORDER BY LastContactTicks DESC LIMIT ?", arguments.ToArray());
    }

    // Count BEFORE any rows are loaded (no hydration).
    public async Task<int> GetAccountFolderMessageCountAsync(string accountEmail, string folderId)
    {
        await InitializeAsync();
        string normalizedEmail = accountEmail.Trim().ToLowerInvariant();

        // Matches FolderId exactly, so only rows stored under this very identifier are counted,
        // not the other identifiers of the same view.
        return await _database.Table<CachedMailMessage>()
            .Where(message => message.AccountEmail == normalizedEmail && message.FolderId == folderId)
            .CountAsync();
    }

    // Lightweight UID read for the background fetch (no body/attachments, no hydration).
    public async Task<HashSet<uint>> GetKnownUidsAsync(string accountEmail, string folderId = "inbox", int? limit = null)
    {
        await InitializeAsync();

        string normalizedEmail = accountEmail.Trim().ToLowerInvariant();
        // The limit is inlined; null becomes int.MaxValue. Highest UIDs come first, so a limit of
        // 200 keeps the 200 highest known UIDs.
        var rows = await _database.QueryAsync<UidRow>(
            $"SELECT {nameof(CachedMailMessage.RemoteUid)} FROM {nameof(CachedMailMessage)} " +
            $"WHERE {nameof(CachedMailMessage.AccountEmail)} = ? AND {nameof(CachedMailMessage.FolderId)} = ? " +
            $"ORDER BY RemoteUid DESC LIMIT {Math.Max(1, limit ?? int.MaxValue)}",
            normalizedEmail, folderId);
        return rows.Select(message => message.RemoteUid).ToHashSet();
    }

    /// <summary>
    /// Records a local folder assignment on the cached row. Assigned rows are skipped by
    /// TrimFolderAsync and GetMessagesAsync with excludeAssigned, and matched by manual-folder
    /// rules. When no row changed, it throws a localized InvalidOperationException.
    /// </summary>
    public async Task AssignLocalFolderAsync(string account, string folder, uint uid, string cloudId)
    {
        await InitializeAsync();
        int changed = await _database.ExecuteAsync(
            "UPDATE CachedMailMessage SET LocalFolderCloudId=? WHERE AccountEmail=? AND FolderId=? AND RemoteUid=?",
            cloudId, account.Trim().ToLowerInvariant(), folder, uid);
        if (changed == 0) throw new InvalidOperationException(L.Get("MailFilterMailboxChanged"));
    }

    // Rules can hold arbitrary conditions, so SQLite only pre-filters the simple
    // sender and manual-folder cases. The exact rule check runs per row over
    // bounded 64-row batches, newest first.
    private async Task ScanRulesAsync(IReadOnlyList<MailRoutingRule> rules, Action<CachedMailMessage> accept,
        int? limit = null, bool unread = false)
    {
        // With no rules the callback is never called. limit caps accepted rows; unread limits the
        // scan to unread rows not already queued as read.
        if (rules.Count == 0) return;
        await InitializeAsync();
        bool body = rules.Any(r => r.BodyContains.Length > 0);
        int count = 0;
        var arguments = new List<object>();
        string restriction = "";
        if (rules.All(r => r.IsSimple || r.ManualFolderCloudId.Length > 0))
        {
            var senders = rules.Where(r => r.IsSimple).SelectMany(r => r.SenderAddresses)
                .Select(s => s.ToLowerInvariant()).Distinct().ToArray();
            var folders = rules.Select(r => r.ManualFolderCloudId).Where(s => s.Length > 0).Distinct().ToArray();
            var match = new List<string>();
            if (senders.Length > 0)
            {
                match.Add("lower(SenderAddress) IN (" + string.Join(",", senders.Select(_ => "?")) + ")");
                arguments.AddRange(senders);
            }
            if (folders.Length > 0)
            {
                match.Add("LocalFolderCloudId IN (" + string.Join(",", folders.Select(_ => "?")) + ")");
                arguments.AddRange(folders);
            }
            // Same prefilter as GetDisplayPageAsync, here as an SQL fragment appended after the
            // inbox view predicate.
            restriction = match.Count > 0 ? " AND (" + string.Join(" OR ", match) + ")" : " AND 0=1";
        }
        // Offset paging in 64-row steps; the scan ends only on an empty page or once limit rows
        // have been accepted.
        for (int offset = 0; ; offset += 64)
        {
            string columns = LightweightColumns() + (body ? ", Body, BodyIsHtml, ContentVersion" : "");
            var rows = await _database.QueryAsync<CachedMailMessage>(
                $"SELECT {columns} FROM CachedMailMessage WHERE {ViewPredicate("inbox")} {restriction} {(unread ? "AND IsUnread=1 AND PendingMarkAsRead=0" : "")} " +
                "ORDER BY ReceivedAtUtcTicks DESC, CacheKey LIMIT 64 OFFSET ?", [.. arguments, offset]);
            if (rows.Count == 0) return;
            // Rule evaluation for each batch runs on the thread pool, so RuleBody regex work stays
            // off the caller's context; accept is called after the await, back on the caller's
            // context.
            foreach (var m in await Task.Run(() =>
                rows.Where(m =>
                {
                    string text = body && m.ContentVersion >= 3 ? RuleBody(m.Body, m.BodyIsHtml) : "";
                    return rules.Any(r => r.ManualFolderCloudId.Length > 0
                        ? r.ManualFolderCloudId == m.LocalFolderCloudId
                        : r.Matches(m.SenderAddress, m.Subject, text, m.HasAttachments));
                }).ToArray()))
            {
                accept(m);
                // The count rises only for accepted rows, so the limit applies to matches, not to
                // scanned rows.
                if (limit is not null && ++count >= limit.Value) return;
            }
        }
    }

    // HTML bodies match against their searchable text: markup is never a match
    // target. Each regex carries a hard timeout so a pathological mail cannot
    // stall a folder load.
    internal static string RuleBody(string body, bool html)
    {
        // Plain-text bodies are matched as stored.
        if (!html) return body;
        try
        {
            // The inner replace removes script, style and head blocks, the outer one removes the
            // remaining tags, and each has its own 150 ms limit.
            string text = Regex.Replace(Regex.Replace(body, "<(script|style|head)\\b[^>]*>.*?</\\1>",
                " ", RegexOptions.IgnoreCase | RegexOptions.Singleline, TimeSpan.FromMilliseconds(150)),
                "<[^>]+>", " ", RegexOptions.None, TimeSpan.FromMilliseconds(150));
            return Regex.Replace(System.Net.WebUtility.HtmlDecode(text), @"\s+", " ",
                RegexOptions.None, TimeSpan.FromMilliseconds(150));
        }
        catch (RegexMatchTimeoutException)
        {
            // On a timeout the body counts as empty, so body conditions find no text in that
            // message.
            return "";
        }
    }

    /// <summary>
    /// When every rule is simple, the indexed sender query serves the list; otherwise
    /// ScanRulesAsync checks rules row by row. An empty rule list takes the sender path, which has
    /// no addresses and returns an empty list.
    /// </summary>
    public async Task<IReadOnlyList<MailMessageSummary>> GetInboxMessagesFromRulesAsync(
        IReadOnlyList<MailRoutingRule> rules, int? limit = 100)
    {
        if (rules.All(r => r.IsSimple))
            return await GetInboxMessagesFromSendersAsync(
                rules.SelectMany(r => r.SenderAddresses), limit);
        var result = new List<MailMessageSummary>();
        await ScanRulesAsync(rules, m => result.Add(ToLightweightSummary(m)), limit);
        return result;
    }

    // Exact count over the rule's real matching set (full scan) — never the
    // page size the list query happened to load.
    public async Task<int> GetInboxMessageCountFromRulesAsync(
        IReadOnlyList<MailRoutingRule> rules)
    {
        // An empty rule list also takes the sender path and yields 0.
        if (rules.All(r => r.IsSimple))
            return await GetInboxMessageCountFromSendersAsync(
                rules.SelectMany(r => r.SenderAddresses));
        int count = 0;
        await ScanRulesAsync(rules, _ => count++);
        return count;
    }
    /// <summary>
    /// Cache keys of unread inbox messages matched by the rules. Simple rules filter
    /// GetUnreadTargetsAsync by sender, case-insensitively; that query joins MailSyncState, so only
    /// folders with a sync state contribute. Other rule sets use ScanRulesAsync in unread mode.
    /// </summary>
    public async Task<HashSet<string>> GetRuleUnreadKeysAsync(IReadOnlyList<MailRoutingRule> rules)
    {
        if (rules.Count == 0) return [];
        if (rules.All(r => r.IsSimple))
        {
            var senders = rules.SelectMany(r => r.SenderAddresses)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            return (await GetUnreadTargetsAsync("inbox"))
                .Where(r => senders.Contains(r.SenderAddress))
                .Select(r => r.CacheKey).ToHashSet();
        }
        var keys = new HashSet<string>();
        await ScanRulesAsync(rules, m => keys.Add(m.CacheKey), null, true);
        return keys;
    }
    /// <summary>
    /// Unread counts per account, folder and sender for messages matched by the rules. Simple rules
    /// filter the global groups to incoming folders and listed senders. Other rule sets group
    /// scanned rows by lower-cased account, folder and lower-cased sender, leaving SenderName and
    /// ModifiedUtc at their defaults.
    /// </summary>
    public async Task<IReadOnlyList<UnreadNotificationGroup>> GetRuleUnreadGroupsAsync(
        IReadOnlyList<MailRoutingRule> rules)
    {
        if (rules.Count == 0) return [];
        if (rules.All(r => r.IsSimple))
        {
            var senders = rules.SelectMany(r => r.SenderAddresses)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            return (await GetUnreadNotificationGroupsAsync())
                .Where(g => MailFolderIds.IsIncoming(g.FolderId) && senders.Contains(g.SenderAddress))
                .ToList();
        }
        var result = new Dictionary<(string Account, string Folder, string Sender), UnreadNotificationGroup>();
        await ScanRulesAsync(rules, m =>
        {
            var key = (Account: m.AccountEmail.ToLowerInvariant(), Folder: m.FolderId, Sender: m.SenderAddress.ToLowerInvariant());
            if (!result.TryGetValue(key, out var group))
                result[key] = group = new UnreadNotificationGroup
                {
                    AccountEmail = key.Account, FolderId = key.Folder, SenderAddress = key.Sender
                };
            group.MessageCount++;
        }, null, true);
        return result.Values.ToList();
    }
    /// <summary>
    /// Stores headers found by a server search without overwriting rows already cached. Validity
    /// must be non-zero and equal the stored sync state; a missing state is created with it. For
    /// rows already cached, the passed summaries take the cached antivirus status and queued read
    /// state, and every summary gets SearchUidValidity. Any exception inside the transaction rolls
    /// back every insert.
    /// </summary>
    public async Task SaveSearchHeadersAsync(string email, string folder, uint validity,
        IReadOnlyList<MailMessageSummary> messages, CancellationToken token = default)
    {
        if (validity == 0) throw new InvalidOperationException("Missing mailbox generation.");
        token.ThrowIfCancellationRequested();
        await InitializeAsync().ConfigureAwait(false);
        email = email.Trim().ToLowerInvariant();
        await _database.RunInTransactionAsync(connection =>
        {
            token.ThrowIfCancellationRequested();
            var state = connection.Find<MailSyncState>(SyncStateKey(email, folder));
            // A different UidValidity means the server's UIDs no longer match the cached ones, so
            // the search results must not be stored.
            if (state != null && state.UidValidity != validity) throw new InvalidOperationException("Mailbox changed; synchronize before searching again.");
            if (state == null) connection.Insert(new MailSyncState { StateKey = SyncStateKey(email, folder), AccountEmail = email, FolderId = folder, UidValidity = validity });
            foreach (var value in messages)
            {
                token.ThrowIfCancellationRequested();
                // Every message must belong to this account and folder; one mismatch aborts the
                // whole batch.
                if (!value.AccountEmail.Equals(email, StringComparison.OrdinalIgnoreCase) || value.FolderId != folder) throw new InvalidOperationException("Search header identity mismatch.");
                var row = ToCacheRow(email, value);
                value.SearchUidValidity = validity;
                var existing = connection.Find<CachedMailMessage>(row.CacheKey);
                if (existing == null) connection.Insert(row);
                else
                {
                    value.AntivirusStatus = existing.AntivirusStatus;
                    if (existing.PendingMarkAsRead) value.IsUnread = false;
                }
            }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Searches across enabled accounts. Account, folder, dates and flags go into SQL. Text, sender
    /// and subject use the FTS5 index when it exists and every part can be expressed in it;
    /// otherwise, or when the MATCH query fails, 64-row pages are scanned and checked with
    /// MailSearchQuery.ContainsTerms.
    /// </summary>
    public async Task<IReadOnlyList<MailMessageSummary>> SearchMessagesAsync(
        MailSearchQuery query, IReadOnlyCollection<string> enabledAccounts,
        int limit = 501, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // From must lie before Until; equal bounds are rejected.
        if (query.From is not null && query.Until is not null && query.From >= query.Until)
            throw new ArgumentException("Invalid search date range.", nameof(query));
        // When the query names an account, only that enabled account is searched; the list is
        // normalized and de-duplicated.
        var accounts = enabledAccounts.Select(a => a.Trim().ToLowerInvariant()).Where(a =>
            query.AccountEmail is null || a.Equals(query.AccountEmail.Trim(), StringComparison.OrdinalIgnoreCase)).Distinct().ToArray();
        if (accounts.Length == 0) return [];
        await InitializeAsync().ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // The limit is kept within 1..2001.
        limit = Math.Clamp(limit, 1, 2001);

        var args = new List<object>(accounts);
        var where = new List<string> { "m.AccountEmail IN (" + string.Join(",", accounts.Select(_ => "?")) + ")" };
        // The folder expands to all of its view identifiers, qualified with the m alias.
        if (query.FolderId is not null) where.Add(ViewPredicate(query.FolderId, "m.FolderId"));
        // From is inclusive, Until exclusive.
        if (query.From is not null) { where.Add("m.ReceivedAtUtcTicks >= ?"); args.Add(query.From.Value.UtcTicks); }
        if (query.Until is not null) { where.Add("m.ReceivedAtUtcTicks < ?"); args.Add(query.Until.Value.UtcTicks); }
        if (query.OnlyUnread) where.Add("m.IsUnread = 1 AND m.PendingMarkAsRead = 0");
        if (query.OnlyFlagged) where.Add("m.IsFlagged = 1");
        if (query.OnlyAttachments) where.Add("m.HasAttachments = 1");
        if (query.OnlyUnscanned) where.Add("m.AntivirusStatus NOT IN (2,3)");
        string predicate = string.Join(" AND ", where);

        var search = new List<string>();
        // Turns one criterion into an FTS5 expression. Blank text adds nothing and returns true.
        // Each term is quoted with inner quotes doubled and given a prefix star, and the terms are
        // ANDed; a column filter is prefixed when given. If Terms yields "inv" and "2" for a
        // subject, the clause is Subject : ("inv"* AND "2"*). Non-blank text that yields no terms
        // returns false, forcing the scan path.
        bool WriteSearch(string? text, string? columns = null)
        {
            if (string.IsNullOrWhiteSpace(text)) return true;
            var terms = MailSearchQuery.Terms(text); if (terms.Length == 0) return false;
            string ftsText = string.Join(" AND ", terms.Select(t => "\"" + t.Replace("\"", "\"\"") + "\"*"));
            search.Add(columns == null ? "(" + ftsText + ")" : columns + " : (" + ftsText + ")");
            return true;
        }
        // The non-short-circuit & runs all three calls even when one returns false.
        bool ftsQuery = WriteSearch(query.Text) & WriteSearch(query.Sender, "{SenderName SenderAddress}") & WriteSearch(query.Subject, "Subject");

        // The indexed query runs when every part was expressible and FTS exists, or when there are
        // no text criteria at all, in which case plain SQL needs no index.
        if (ftsQuery && (_ftsAvailable || search.Count == 0))
        {
            bool hasText = search.Count > 0;
            // The index is joined through the rowid it shares with the content table.
            string sql = "SELECT " + LightweightColumns("m.") + " FROM CachedMailMessage m " + (hasText ? "JOIN MailSearchIndex f ON f.rowid=m.rowid " : "") +
                "WHERE " + predicate + (hasText ? " AND MailSearchIndex MATCH ?" : "") + " ORDER BY m.ReceivedAtUtcTicks DESC, m.CacheKey LIMIT ?";
            var ffsArgs = new List<object>(args); if (hasText) ffsArgs.Add(string.Join(" AND ", search)); ffsArgs.Add(limit);
            try
            {
                var rows = await _database.QueryAsync<CachedMailMessage>(sql, ffsArgs.ToArray()).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                return rows.Select(ToLightweightSummary).ToArray();
            }
            catch (SQLiteException) when (hasText) { /* exact fallback below */ }
        }

        // Exact scan: bodies are selected so query text can match them; it ends on an empty page
        // or when the limit is reached.
        var results = new List<MailMessageSummary>();
        for (int offset = 0; ; offset += 64)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var rows = await _database.QueryAsync<CachedMailMessage>($"SELECT {LightweightColumns("m.")}, m.Body FROM CachedMailMessage m WHERE {predicate} " +
                "ORDER BY m.ReceivedAtUtcTicks DESC, m.CacheKey LIMIT 64 OFFSET ?", [.. args, offset]).ConfigureAwait(false);
            if (rows.Count == 0) return results;
            foreach (var row in rows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (MailSearchQuery.ContainsTerms(query.Text, row.Subject, row.SenderName, row.SenderAddress, row.Preview, row.Body)
                    && MailSearchQuery.ContainsTerms(query.Sender, row.SenderName, row.SenderAddress)
                    && MailSearchQuery.ContainsTerms(query.Subject, row.Subject))
                {
                    results.Add(ToLightweightSummary(row));
                    if (results.Count == limit) return results;
                }
            }
        }
    }
    /// <summary>
    /// Unread, not queued rows in the folder view, joined with MailSyncState to carry each folder's
    /// UidValidity; rows in folders without a sync state are left out.
    /// </summary>
    public async Task<List<UnreadTarget>> GetUnreadTargetsAsync(string folder)
    {
        await InitializeAsync();
        return await _database.QueryAsync<UnreadTarget>("SELECT m.CacheKey,m.AccountEmail,m.FolderId,m.SenderAddress,m.RemoteUid,s.UidValidity FROM CachedMailMessage m JOIN MailSyncState s ON s.AccountEmail=m.AccountEmail AND s.FolderId=m.FolderId WHERE " +
            ViewPredicate(folder, "m.FolderId") + " AND m.IsUnread=1 AND m.PendingMarkAsRead=0");
    }
    /// <summary>
    /// Marks targets read locally and queues them for the server in one transaction, but only rows
    /// still unread whose folder still has the captured UidValidity. Returns the keys actually
    /// changed.
    /// </summary>
    public async Task<HashSet<string>> QueueReadTargetsAsync(IEnumerable<UnreadTarget> targets)
    {
        await InitializeAsync(); var accepted = new HashSet<string>(StringComparer.Ordinal);
        await _database.RunInTransactionAsync(c => { foreach (var item in targets) if (c.Execute("UPDATE CachedMailMessage SET IsUnread=0,PendingMarkAsRead=1 WHERE CacheKey=? AND IsUnread=1 AND EXISTS (SELECT 1 FROM MailSyncState WHERE AccountEmail=? AND FolderId=? AND UidValidity=?)", item.CacheKey, item.AccountEmail, item.FolderId, item.UidValidity) > 0) accepted.Add(item.CacheKey); });
        return accepted;
    }
    /// <summary>
    /// A zero validity returns false without writing. The scan time is stamped only for Clean or
    /// Infected, otherwise stored as 0. The update applies only while the folder's stored
    /// UidValidity equals the expected one, and the result is true when a row changed.
    /// </summary>
    public async Task<bool> SetAntivirusStatusAsync(string accountEmail, string folderId, uint remoteUid,
        MailAntivirusStatus status, uint expectedUidValidity)
    {
        await InitializeAsync();
        if (expectedUidValidity == 0) return false;
        return await _database.ExecuteAsync(
            "UPDATE CachedMailMessage SET AntivirusStatus=?, AntivirusScannedAtUtcTicks=? WHERE lower(AccountEmail)=? AND FolderId=? AND RemoteUid=? AND EXISTS " +
            "(SELECT 1 FROM MailSyncState WHERE AccountEmail=? AND FolderId=? AND UidValidity=?)",
            (int)status, status is MailAntivirusStatus.Clean or MailAntivirusStatus.Infected ? DateTimeOffset.UtcNow.UtcTicks : 0,
            accountEmail.Trim().ToLowerInvariant(), folderId, remoteUid,
            accountEmail.Trim().ToLowerInvariant(), folderId, expectedUidValidity) > 0;
    }
    /// <summary>
    /// Unread counts grouped by lower-cased account, folder and lower-cased sender across all
    /// accounts, excluding queued-read rows and the folder id "spam".
    /// </summary>
    public async Task<IReadOnlyList<UnreadNotificationGroup>> GetUnreadNotificationGroupsAsync()
    {
        await InitializeAsync();
        return await _database.QueryAsync<UnreadNotificationGroup>(
            """
            SELECT LOWER(AccountEmail) AS AccountEmail, FolderId, LOWER(SenderAddress) AS SenderAddress,
                   COUNT(*) AS MessageCount
            FROM CachedMailMessage
            WHERE IsUnread = 1 AND PendingMarkAsRead = 0 AND FolderId <> 'spam'
            GROUP BY LOWER(AccountEmail), FolderId, LOWER(SenderAddress)
            """);
    }
    /// <summary>
    /// Returns null when the folder has no stored state.
    /// </summary>
    public async Task<MailSyncState?> GetSyncStateAsync(string accountEmail, string folderId)
    {
        await InitializeAsync();
        return await _database.FindAsync<MailSyncState>(SyncStateKey(accountEmail, folderId));
    }
    /// <summary>
    /// Latest sync time over the account's folders; 0 when the account has no sync state.
    /// </summary>
    public async Task<long> GetLatestSyncUtcTicksAsync(string accountEmail)
    {
        await InitializeAsync();
        return await _database.ExecuteScalarAsync<long>(
            "SELECT COALESCE(MAX(LastSyncUtcTicks), 0) FROM MailSyncState WHERE AccountEmail = ?",
            accountEmail.Trim().ToLowerInvariant());
    }
    /// <summary>
    /// Normalizes the account and recomputes the key so callers cannot store a mismatched key, then
    /// replaces the whole row.
    /// </summary>
    public async Task SaveSyncStateAsync(MailSyncState state)
    {
        await InitializeAsync();
        state.AccountEmail = state.AccountEmail.Trim().ToLowerInvariant();
        state.StateKey = SyncStateKey(state.AccountEmail, state.FolderId);
        await _database.InsertOrReplaceAsync(state);
    }
    /// <summary>
    /// Marks every folder of the account as no longer holding all headers.
    /// </summary>
    public async Task ResetAllHeadersLoadedAsync(string accountEmail)
    {
        await InitializeAsync();

        await _database.ExecuteAsync(
            "UPDATE MailSyncState SET AllHeadersLoaded = 0 WHERE AccountEmail = ?",
            accountEmail.Trim().ToLowerInvariant());
    }
    /// <summary>
    /// Deletes one folder's cached rows by exact FolderId; its sync state is kept.
    /// </summary>
    public async Task ClearFolderAsync(string accountEmail, string folderId)
    {
        await InitializeAsync();
        string normalizedEmail = accountEmail.Trim().ToLowerInvariant();
        await _database.ExecuteAsync(
            "DELETE FROM CachedMailMessage WHERE AccountEmail = ? AND FolderId = ?",
            normalizedEmail, folderId);
    }

    /// <summary>
    /// Upserts headers in one transaction while keeping the cache's own columns, and updates
    /// MailContact for each sender.
    /// </summary>
    public async Task SaveMessagesAsync(
        string accountEmail,
        IEnumerable<MailMessageSummary> messages)
    {
        using var _cacheTiming = PerformanceTrace.Measure(PerformanceOperation.CacheSave);
        await InitializeAsync();
        var rows = messages.Select(message => ToCacheRow(accountEmail, message)).ToList();
        if (rows.Count == 0) return;

        await _database.RunInTransactionAsync(connection =>
        {
            foreach (var row in rows)
            {
                // InsertOrReplace writes the whole row, so local-only values are read first and
                // carried over; otherwise a header refresh would drop the folder assignment and
                // antivirus result.
                var existingColumns = connection.Query<CachedMailMessage>(
                    "SELECT LocalFolderCloudId, AntivirusStatus, AntivirusScannedAtUtcTicks, PendingMarkAsRead FROM CachedMailMessage WHERE CacheKey=? LIMIT 1", row.CacheKey).FirstOrDefault();
                if (existingColumns != null) { row.LocalFolderCloudId = existingColumns.LocalFolderCloudId; row.AntivirusStatus = existingColumns.AntivirusStatus; row.AntivirusScannedAtUtcTicks = existingColumns.AntivirusScannedAtUtcTicks; }
                // A queued mark-as-read keeps the message read locally even when the server header
                // still says unread.
                if (existingColumns is { PendingMarkAsRead: true }) { row.PendingMarkAsRead = true; row.IsUnread = false; }
                connection.InsertOrReplace(row);
                // Contact upsert keyed by lower-cased address: an empty new name keeps the old
                // one, and the contact time only moves forward; existing ticks 900 with a new 800
                // stay 900.
                if (row.SenderAddress.Length > 0)
                    connection.Execute(
                        "INSERT INTO MailContact (SenderAddress, SenderName, LastContactTicks) VALUES (?, ?, ?) " +
                        "ON CONFLICT(SenderAddress) DO UPDATE SET SenderName = CASE WHEN excluded.SenderName <> '' THEN excluded.SenderName ELSE SenderName END, " +
                        "LastContactTicks = MAX(LastContactTicks, excluded.LastContactTicks)",
                        row.SenderAddress.Trim().ToLowerInvariant(), row.SenderName, row.ReceivedAtUtcTicks);
            }
        });
    }

    /// <summary>
    /// Applies server read, flag and date changes in one transaction and reports whether anything
    /// changed. Each update is guarded by a "&lt;&gt;" test so unchanged rows are not counted, and
    /// read updates skip rows queued as read. All-empty input returns false before initialization.
    /// </summary>
    public async Task<bool> ApplySyncStatesAsync(
        string accountEmail, string folderId,
        IReadOnlyDictionary<uint, bool> unread, IReadOnlyDictionary<uint, bool> flagged,
        IReadOnlyDictionary<uint, DateTimeOffset> dates)
    {
        using var timing = PerformanceTrace.Measure(PerformanceOperation.CacheUpdate);
        if (unread.Count + flagged.Count + dates.Count == 0) return false;
        await InitializeAsync(); string email = accountEmail.Trim().ToLowerInvariant(); int changed = 0;
        await _database.RunInTransactionAsync(c =>
        {
            foreach (var (uid, value) in unread)
                changed += c.Execute("UPDATE CachedMailMessage SET IsUnread=? WHERE CacheKey=? AND PendingMarkAsRead=0 AND IsUnread<>?", value, $"{email}:{folderId}:{uid}", value);
            foreach (var (uid, value) in flagged)
                changed += c.Execute("UPDATE CachedMailMessage SET IsFlagged=? WHERE CacheKey=? AND IsFlagged<>?", value, $"{email}:{folderId}:{uid}", value);
            foreach (var (uid, date) in dates)
                changed += c.Execute("UPDATE CachedMailMessage SET ReceivedAtUtcTicks=? WHERE CacheKey=? AND ReceivedAtUtcTicks<>?", date.UtcTicks, $"{email}:{folderId}:{uid}", date.UtcTicks);
        });
        return changed > 0;
    }
    
    /// <summary>
    /// Sets flags by account, folder and UID without comparing to the current value.
    /// </summary>
    public async Task UpdateFlaggedStatesAsync(
        string accountEmail, string folderId,
        IReadOnlyDictionary<uint, bool> states)
    {
        await InitializeAsync();
        string email = accountEmail.Trim().ToLowerInvariant();
        await _database.RunInTransactionAsync(c =>
        {
            foreach (var kvp in states)
                c.Execute(
                    "UPDATE CachedMailMessage SET IsFlagged=? WHERE AccountEmail=? AND FolderId=? AND RemoteUid=?",
                    kvp.Value, email, folderId, kvp.Key);
        });
    }

    /// <summary>
    /// The same guarded unread update as ApplySyncStatesAsync, without reporting changes; rows
    /// queued as read are left as they are.
    /// </summary>
    public async Task UpdateUnreadStatesAsync(
        string accountEmail,
        string folderId,
        IReadOnlyDictionary<uint, bool> unreadStates)
    {
        if (unreadStates.Count == 0) return;
        await InitializeAsync();
        string normalizedEmail = accountEmail.Trim().ToLowerInvariant();
        await _database.RunInTransactionAsync(connection =>
        {
            foreach (var (remoteUid, isUnread) in unreadStates)
            {
                connection.Execute(
                    "UPDATE CachedMailMessage SET IsUnread = ? WHERE CacheKey = ? AND PendingMarkAsRead = 0 AND IsUnread <> ?",
                    isUnread,
                    $"{normalizedEmail}:{folderId}:{remoteUid}",
                    isUnread);
            }
        });
    }

    /// <summary>
    /// Deletes the folder's cached rows whose UID is not in the server set. An empty server set
    /// deletes every cached row of that folder.
    /// </summary>
    public async Task RemoveMissingMessagesAsync(
        string accountEmail,
        string folderId,
        IReadOnlySet<uint> serverUids)
    {
        await InitializeAsync();
        string normalizedEmail = accountEmail.Trim().ToLowerInvariant();

        var rows = await _database.QueryAsync<MessageStateRow>(
            "SELECT CacheKey, RemoteUid FROM CachedMailMessage WHERE AccountEmail = ? AND FolderId = ?",
            normalizedEmail,
            folderId);

        var missing = rows.Where(row => !serverUids.Contains(row.RemoteUid)).ToList();
        if (missing.Count == 0) return;

        await _database.RunInTransactionAsync(connection =>
        {
            foreach (var row in missing)
                connection.Execute(
                    "DELETE FROM CachedMailMessage WHERE CacheKey = ?",
                    row.CacheKey);
        });
    }

    /// <summary>
    /// Updates received times only where they differ from the stored value.
    /// </summary>
    public async Task UpdateReceivedDatesAsync(
        string accountEmail,
        string folderId,
        IReadOnlyDictionary<uint, DateTimeOffset> receivedDates)
    {
        if (receivedDates.Count == 0) return;
        await InitializeAsync();
        string normalizedEmail = accountEmail.Trim().ToLowerInvariant();
        await _database.RunInTransactionAsync(connection =>
        {
            foreach (var (remoteUid, receivedAt) in receivedDates)
            {
                connection.Execute(
                    "UPDATE CachedMailMessage SET ReceivedAtUtcTicks = ? WHERE CacheKey = ? AND ReceivedAtUtcTicks <> ?",
                    receivedAt.UtcTicks,
                    $"{normalizedEmail}:{folderId}:{remoteUid}",
                    receivedAt.UtcTicks);
            }
        });
    }

    /// <summary>
    /// Stores a fully loaded body at ContentVersion 4, only while the folder's sync state has the
    /// given UidValidity; with a missing row or mismatched validity, nothing is written and nothing
    /// reports it.
    /// </summary>
    public async Task SaveBodyAsync(MailMessageSummary message, uint uidValidity)
    {
        await InitializeAsync();
        string email = message.AccountEmail.Trim().ToLowerInvariant();
        await _database.ExecuteAsync(
            "UPDATE CachedMailMessage SET Preview=?, Body=?, BodyIsHtml=?, ContentVersion=4, HasAttachments=?, AttachmentsJson=?, AuthenticatedDomain=?, IsDomainAuthenticationChecked=? WHERE CacheKey=? AND EXISTS " +
            "(SELECT 1 FROM MailSyncState WHERE StateKey=? AND UidValidity=?)",
            message.Preview, message.Body, message.BodyIsHtml, message.HasAttachments, JsonSerializer.Serialize(message.Attachments), message.AuthenticatedDomain, message.IsDomainAuthenticationChecked,
            $"{email}:{message.FolderId}:{message.RemoteUid}",
            SyncStateKey(email, message.FolderId), uidValidity);
    }

    /// <summary>
    /// Fills only rows still at version 1 or lower, so a prefetch never overwrites a full body; it
    /// stores version 3 for HTML and 2 for plain text, under the same validity check as
    /// SaveBodyAsync.
    /// </summary>
    public async Task SavePrefetchedBodyAsync(MailMessageSummary message, uint uidValidity)
    {
        await InitializeAsync();
        string email = message.AccountEmail.Trim().ToLowerInvariant();
        await _database.ExecuteAsync(
            "UPDATE CachedMailMessage SET Preview=?, Body=?, BodyIsHtml=?, ContentVersion=?, HasAttachments=?, AttachmentsJson=?, AuthenticatedDomain=?, IsDomainAuthenticationChecked=? WHERE CacheKey=? AND ContentVersion<=1 AND EXISTS " +
            "(SELECT 1 FROM MailSyncState WHERE StateKey=? AND UidValidity=?)",
            message.Preview, message.Body, message.BodyIsHtml, message.BodyIsHtml ? 3 : 2, message.HasAttachments, JsonSerializer.Serialize(message.Attachments), message.AuthenticatedDomain, message.IsDomainAuthenticationChecked,
            $"{email}:{message.FolderId}:{message.RemoteUid}",
            SyncStateKey(email, message.FolderId), uidValidity);
    }

    /// <summary>
    /// Stores the authentication result and marks it checked, under the same validity check.
    /// </summary>
    public async Task SaveAuthenticationAsync(MailMessageSummary message, uint uidValidity)
    {
        await InitializeAsync();
        string email = message.AccountEmail.Trim().ToLowerInvariant();
        await _database.ExecuteAsync(
            "UPDATE CachedMailMessage SET AuthenticatedDomain=?, IsDomainAuthenticationChecked=1 WHERE CacheKey=? AND EXISTS " +
            "(SELECT 1 FROM MailSyncState WHERE StateKey=? AND UidValidity=?)",
            message.AuthenticatedDomain,
            $"{email}:{message.FolderId}:{message.RemoteUid}",
            SyncStateKey(email, message.FolderId), uidValidity);
    }

    /// <summary>
    /// Sets the unread flag directly, with no pending-read or validity condition.
    /// </summary>
    public async Task SetUnreadStateAsync(string accountEmail, string folderId, uint remoteUid, bool isUnread)
    {
        await InitializeAsync();
        string key = $"{accountEmail.Trim().ToLowerInvariant()}:{folderId}:{remoteUid}";
        await _database.ExecuteAsync(
            "UPDATE CachedMailMessage SET IsUnread = ? WHERE CacheKey = ?",
            isUnread,
            key);
    }

    /// <summary>
    /// Marks read locally and queues the change; PendingMarkAsRead shields IsUnread from server
    /// updates until CompleteMarkAsReadAsync clears it.
    /// </summary>
    public async Task QueueMarkAsReadAsync(string accountEmail, string folderId, uint remoteUid)
    {
        await InitializeAsync();
        string key = $"{accountEmail.Trim().ToLowerInvariant()}:{folderId}:{remoteUid}";
        await _database.ExecuteAsync(
            "UPDATE CachedMailMessage SET IsUnread = 0, PendingMarkAsRead = 1 WHERE CacheKey = ?",
            key);
    }

    /// <summary>
    /// UIDs of the folder still waiting to be marked read on the server.
    /// </summary>
    public async Task<IReadOnlyList<uint>> GetPendingMarkAsReadUidsAsync(string accountEmail, string folderId)
    {
        await InitializeAsync();
        string normalizedEmail = accountEmail.Trim().ToLowerInvariant();
        var rows = await _database.Table<CachedMailMessage>()
            .Where(message => message.AccountEmail == normalizedEmail
                              && message.FolderId == folderId
                              && message.PendingMarkAsRead)
            .ToListAsync();
        return rows.Select(message => message.RemoteUid).ToList();
    }

    /// <summary>
    /// Clears the pending flag only for the given UIDs that are still pending; other queued rows
    /// stay queued. An empty UID set returns early.
    /// </summary>
    public async Task CompleteMarkAsReadAsync(
        string accountEmail, string folderId, IEnumerable<uint> remoteUids)
    {
        await InitializeAsync();
        var uidSet = remoteUids.ToHashSet();
        if (uidSet.Count == 0) return;

        string normalizedEmail = accountEmail.Trim().ToLowerInvariant();
        var rows = await _database.Table<CachedMailMessage>()
            .Where(message => message.AccountEmail == normalizedEmail
                              && message.FolderId == folderId
                              && message.PendingMarkAsRead)
            .ToListAsync();
        var completedRows = rows.Where(row => uidSet.Contains(row.RemoteUid)).ToList();
        await _database.RunInTransactionAsync(connection =>
        {
            foreach (var row in completedRows)
                connection.Execute(
                    "UPDATE CachedMailMessage SET IsUnread = 0, PendingMarkAsRead = 0 WHERE CacheKey = ?",
                    row.CacheKey);
        });
    }
    /// <summary>
    /// Row of GetUnreadTargetsAsync; the captured UidValidity is passed back to
    /// QueueReadTargetsAsync to detect a changed mailbox.
    /// </summary>
    public sealed class UnreadTarget
    {
        public string CacheKey { get; set; } = "";
        public string AccountEmail { get; set; } = "";
        public string FolderId { get; set; } = "";
        public string SenderAddress { get; set; } = "";
        public uint RemoteUid { get; set; }
        public uint UidValidity { get; set; }
    }
    /// <summary>
    /// One unread group per account, folder and sender; SenderName and ModifiedUtc are not filled
    /// by the queries in this class.
    /// </summary>
    public sealed record UnreadNotificationGroup
    {
        public string AccountEmail { get; set; } = "";
        public string FolderId { get; set; } = "";
        public string SenderAddress { get; set; } = "";
        public string? SenderName { get; set; }
        public DateTime ModifiedUtc { get; set; }
        public int MessageCount { get; set; }
    }
}
