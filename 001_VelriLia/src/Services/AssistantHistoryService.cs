/*
 * Keeps each owner's assistant history in a local SQLite table and caps it at the 100 newest
 * entries per owner. Every public method first normalizes the owner, then holds a single-slot
 * semaphore while it creates the table on first use and runs its query. Operations therefore run
 * one at a time, and the table exists before any statement touches it.
 */
using System.IO;
using VelriLia.Models;
using SQLite;

namespace VelriLia.Services;

public sealed class AssistantHistoryService
{
    private readonly SQLiteAsyncConnection _db = LocalDatabase.Open(Path.Combine(ProfileStorage.DataDirectory, "assistant-history.db3"));
    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _initialized;
    /// <summary>
    /// Called only while _gate is held, so the plain flag check cannot race with another creation.
    /// </summary>
    private async Task InitializeAsync()
    {
        if (_initialized) return;
        await _db.CreateTableAsync<AssistantHistoryEntry>();
        _initialized = true;
    }
    /// <summary>
    /// Normalizes the owner so lookups ignore case and surrounding spaces, e.g. " Alice " becomes
    /// "alice"; a blank owner throws before the gate is taken.
    /// </summary>
    private static string Owner(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new InvalidOperationException(L.Get("S0243"));
        return value.Trim().ToLowerInvariant();
    }
    public async Task<List<AssistantHistoryEntry>> LoadAsync(string owner)
    {
        owner = Owner(owner);
        await _gate.WaitAsync();
        try
        {
            await InitializeAsync();
            // Oldest first; Id breaks ties between entries with equal CreatedTicks.
            return await _db.QueryAsync<AssistantHistoryEntry>("SELECT * FROM AssistantHistoryEntry WHERE Owner=? ORDER BY CreatedTicks, Id", owner);
        }
        finally { _gate.Release(); }
    }
    public async Task AddAsync(AssistantHistoryEntry entry)
    {
        entry.Owner = Owner(entry.Owner);
        await _gate.WaitAsync();
        try
        {
            await InitializeAsync();
            await _db.RunInTransactionAsync(c =>
            {
                c.Insert(entry);
                // Runs in the same transaction as the insert and keeps only the owner's 100 newest
                // rows by CreatedTicks, then Id. With 100 already stored, adding a newer entry
                // removes the oldest.
                c.Execute("DELETE FROM AssistantHistoryEntry WHERE Owner=? AND Id NOT IN (SELECT Id FROM AssistantHistoryEntry WHERE Owner=? ORDER BY CreatedTicks DESC, Id DESC LIMIT 100)", entry.Owner, entry.Owner);
            });
        }
        finally { _gate.Release(); }
    }
    public async Task<bool> UpdateAsync(AssistantHistoryEntry entry)
    {
        string owner = Owner(entry.Owner);
        await _gate.WaitAsync();
        try
        {
            await InitializeAsync();
            // Changes only these four columns; matching on owner as well as Id means an entry of
            // another owner is never changed, and false is returned when no row matched.
            return await _db.ExecuteAsync("UPDATE AssistantHistoryEntry SET Status=?, PlanJson=?, CreationStarted=?, CreationCompleted=? WHERE Owner=? AND Id=?",
                entry.Status, entry.PlanJson, entry.CreationStarted, entry.CreationCompleted, owner, entry.Id) > 0;
        }
        finally { _gate.Release(); }
    }
    public async Task DeleteAsync(string owner, string? id = null)
    {
        owner = Owner(owner);
        await _gate.WaitAsync();
        try
        {
            await InitializeAsync();
            // A null id clears the owner's whole history.
            if (id is null) await _db.ExecuteAsync("DELETE FROM AssistantHistoryEntry WHERE Owner=?", owner);
            else await _db.ExecuteAsync("DELETE FROM AssistantHistoryEntry WHERE Owner=? AND Id=?", owner, id);
        }
        finally { _gate.Release(); }
    }
}
