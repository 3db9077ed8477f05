/*
 * Keeps the user's calendar accounts as one JSON list in secure storage under a profile-scoped
 * key, and exposes one shared CalDAV client. Every public method holds the single-slot semaphore
 * for its whole read-modify-write, so concurrent saves and removals cannot overwrite each other's
 * changes.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.Maui.Storage;
using VelriLia.Models;

namespace VelriLia.Services;

public static class CalendarAccounts
{
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(40)
    };
    private static string Key => ProfileStorage.Key("calendar.accounts.v1");
    public static CalDavClient Client { get; } = new(Http);

    /// <summary>
    /// Missing storage reads as an empty list. Callers must already hold Gate.
    /// </summary>
    private static async Task<List<CalendarAccount>> Read()
        => JsonSerializer.Deserialize<List<CalendarAccount>>(await SecureStorage.Default.GetAsync(Key) ?? "[]") ?? new();

    public static async Task<List<CalendarAccount>> ListAsync()
    { await Gate.WaitAsync(); try { return await Read(); } finally { Gate.Release(); } }
    public static async Task SaveAsync(CalendarAccount account)
    {
        await Gate.WaitAsync();
        // A saved account replaces any entry with the same Id, or with the same provider and a
        // case-insensitive match on login, so re-adding a login updates the entry instead of
        // duplicating it.
        try { var v = await Read(); v.RemoveAll(a => a.Id == account.Id || (a.Provider == account.Provider && a.Login.Equals(account.Login, StringComparison.OrdinalIgnoreCase))); v.Add(account); await SecureStorage.Default.SetAsync(Key, JsonSerializer.Serialize(v)); }
        finally { Gate.Release(); }
    }
    public static async Task RemoveAsync(string id)
    {
        await Gate.WaitAsync();
        try { var v = await Read(); v.RemoveAll(a => a.Id == id); await SecureStorage.Default.SetAsync(Key, JsonSerializer.Serialize(v)); }
        finally { Gate.Release(); }
    }
}
