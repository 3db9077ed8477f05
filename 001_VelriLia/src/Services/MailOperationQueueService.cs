/*
 * Holds mail operations waiting for the server in a local SQLite queue, with de-duplication,
 * exponential retry backoff and per-account cleanup. EnqueueAsync normalizes the account and
 * timestamps, and returns the row already queued when one has the same de-duplication key. Workers
 * pull due items oldest first through GetDueAsync, then remove them with CompleteAsync or
 * reschedule them with FailAsync. WaitForTerminalAsync polls a single item for either outcome.
 * Table creation and the busy timeout are set up once, under a lock, before the first query.
 */
using SQLite;
using VelriLia.Models;

namespace VelriLia.Services;

public sealed class MailOperationQueueService
{
    private readonly SQLiteAsyncConnection _database =
        LocalDatabase.Open(Path.Combine(ProfileStorage.DataDirectory,"velrilia.db3"),SQLiteOpenFlags.Create|SQLiteOpenFlags.ReadWrite|SQLiteOpenFlags.SharedCache);
    private readonly SemaphoreSlim _initializationLock=new(1,1);
    private bool _initialized;

    public async Task<PendingMailOperation> EnqueueAsync(PendingMailOperation operation)
    {
        await InitializeAsync();
        operation.AccountEmail=operation.AccountEmail.Trim().ToLowerInvariant();
        // A value of zero means unset and is replaced by now, so a new operation is due at once.
        operation.CreatedAtUtcTicks=operation.CreatedAtUtcTicks==0?DateTime.UtcNow.Ticks:operation.CreatedAtUtcTicks;
        operation.NextAttemptUtcTicks=operation.NextAttemptUtcTicks==0?DateTime.UtcNow.Ticks:operation.NextAttemptUtcTicks;
        // Without a key the Id is used, so only re-submissions of the same operation are merged.
        if (string.IsNullOrWhiteSpace(operation.DeduplicationKey)) operation.DeduplicationKey=operation.Id;
        var existing=(await _database.Table<PendingMailOperation>().Where(item=>item.DeduplicationKey==operation.DeduplicationKey).Take(1).ToListAsync()).FirstOrDefault();
        if (existing is not null) return existing;
        // If the insert fails, a row with the same key written meanwhile by another caller is
        // returned instead; if none exists, the exception is rethrown.
        try
        {
            await _database.InsertAsync(operation);
            return operation;
        }
        catch (SQLiteException)
        {
            existing=(await _database.Table<PendingMailOperation>().Where(item=>item.DeduplicationKey==operation.DeduplicationKey).Take(1).ToListAsync()).FirstOrDefault();
            if (existing is null) throw;
            return existing;
        }
    }

    public async Task<PendingMailOperation?> GetAsync(string id)
    {
        await InitializeAsync();
        return await _database.FindAsync<PendingMailOperation>(id);
    }

    public async Task<IReadOnlyList<PendingMailOperation>> GetDueAsync(int limit=50,bool readOnly=false)
    {
        await InitializeAsync();
        // Items whose last error code is "MAIL-UID" stay queued but are never returned here.
        // readOnly limits the result to "mark-read" items. The limit is clamped to 1–500, so 0
        // becomes 1.
        return await _database.Table<PendingMailOperation>()
            .Where(item=>item.NextAttemptUtcTicks<=DateTime.UtcNow.Ticks && item.LastErrorCode!="MAIL-UID" && (!readOnly||item.OperationType=="mark-read"))
            .OrderBy(item=>item.CreatedAtUtcTicks)
            .Take(Math.Clamp(limit,1,500))
            .ToListAsync();
    }

    public async Task CompleteAsync(string id)
    {
        await InitializeAsync();
        await _database.DeleteAsync<PendingMailOperation>(id);
    }

    public async Task CompleteReadFlagsAsync(string email,string folder,IEnumerable<uint> uids,uint validity)
    {
        await InitializeAsync();
        await _database.RunInTransactionAsync(connection =>
        {
            // Also removes mark-read entries queued with no known validity (0), not only those
            // under the current one.
            foreach (var uid in uids)
                connection.Execute("DELETE FROM PendingMailOperation WHERE AccountEmail=? AND FolderId=? AND RemoteUid=? AND OperationType=? AND (UidValidity=? OR UidValidity=0)",email.Trim().ToLowerInvariant(),folder,uid,"mark-read",validity);
        });
    }

    public async Task FailAsync(string id,AppError error)
    {
        await InitializeAsync();
        var operation=await _database.FindAsync<PendingMailOperation>(id);
        if (operation is null) return;
        operation.AttemptCount++;
        // Backoff in minutes is 1, 2, 4, 8, 16 and 32 for attempts 1 to 6. From attempt 7 on the
        // exponent stays at 6, giving 64, and the result is capped at 60.
        var minutes=Math.Min(60,Math.Pow(2,Math.Min(operation.AttemptCount-1,6)));
        operation.NextAttemptUtcTicks=DateTime.UtcNow.AddMinutes(minutes).Ticks;
        operation.LastErrorCode=error.Code;
        operation.LastErrorMessage=error.UserMessage;
        await _database.UpdateAsync(operation);
    }

    /// <summary>
    /// Waits until the operation has left the queue (done) or has recorded a failed attempt; true
    /// when it is done. Gives up after timeout.
    /// </summary>
    public async Task<bool> WaitForTerminalAsync(string id,TimeSpan timeout)
    {
        var deadline=DateTime.UtcNow+timeout;
        while (true)
        {
            var operation=await GetAsync(id);
            if (operation is null) return true;
            // Any recorded error counts as a failure here, even though FailAsync has already
            // scheduled a retry.
            if (operation.LastErrorCode.Length>0 || DateTime.UtcNow>=deadline) return false;
            await Task.Delay(250);
        }
    }

    /// <summary>
    /// Drops queued local searches, which are only worth running for the text they were made for.
    /// </summary>
    public async Task CancelLocalSearchesAsync()
    {
        await InitializeAsync();
        await _database.ExecuteAsync("DELETE FROM PendingMailOperation WHERE OperationType = ?","local-search");
    }

    public async Task<MailQueueStatistics> GetStatisticsAsync()
    {
        await InitializeAsync();
        var items=await _database.Table<PendingMailOperation>().ToListAsync();
        // Failed means at least one attempt was made, whether or not a retry is still pending.
        return new MailQueueStatistics(items.Count,items.Count(item=>item.AttemptCount>0));
    }

    public async Task DeleteAccountAsync(string accountEmail)
    {
        await InitializeAsync();
        await _database.ExecuteAsync("DELETE FROM PendingMailOperation WHERE AccountEmail = ?",accountEmail.Trim().ToLowerInvariant());
    }

    private async Task InitializeAsync()
    {
        if (_initialized) return;
        await _initializationLock.WaitAsync();
        try
        {
            if (_initialized) return;
            await _database.CreateTableAsync<PendingMailOperation>();
            // Tells SQLite to wait up to 5000 ms for a lock held by another connection to the
            // shared file before it reports busy.
            await _database.ExecuteScalarAsync<int>("PRAGMA busy_timeout=5000");
            _initialized=true;
        }
        finally { _initializationLock.Release(); }
    }
}

/// <summary>
/// Result of GetStatisticsAsync: the number of all queued operations and the number that have
/// failed at least once.
/// </summary>
public sealed record MailQueueStatistics(int PendingCount,int FailedCount);
