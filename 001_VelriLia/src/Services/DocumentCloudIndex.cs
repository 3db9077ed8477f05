/*
 * Keeps a local SQLite cache of cloud folder listing pages, keyed by account and path, each entry
 * valid for ten minutes. Profile settings decide whether cached pages keep file items or only
 * folders. One semaphore serializes all cache reads and writes. A generation counter, bumped by
 * ClearAsync, makes PutAsync drop writes from a preload that started before the clear.
 * PreloadAsync walks folders breadth-first from account roots, using cached first pages or
 * fetching and storing them, and WarmStartupAsync runs it with a 30-second limit.
 */
using System.Text.Json;
using System.Threading.Channels;
using VelriLia.Models;
using SQLite;

namespace VelriLia.Services;

public static class DocumentCloudIndex
{
    /// <summary>
    /// Expires holds UTC ticks; Files records whether the stored page kept file items or only
    /// folders.
    /// </summary>
    [Table("CloudPages")]
    public sealed class PageRow { [PrimaryKey] public string Key { get; set; } = ""; [Indexed] public string Account { get; set; } = ""; public string Json { get; set; } = ""; public long Expires { get; set; } public bool Files { get; set; } }
    /// <summary>
    /// Gate guards every database access; Worker allows only one preload at a time.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1), Worker = new(1, 1);
    private static SQLiteAsyncConnection? _db;
    /// <summary>
    /// Callers capture this value, and PutAsync skips the write if it has changed since.
    /// </summary>
    private static int _generation;
    public static bool Folders => ProfileStorage.Get("documents.cloud-preload", false);
    public static bool Files => ProfileStorage.Get("documents.cloud-preload-files", false);
    public static bool Enabled => Folders || Files;
    /// <summary>
    /// Opens lazily without its own lock; every caller already holds Gate.
    /// </summary>
    private static async Task<SQLiteAsyncConnection> DatabaseAsync()
    {
        if (_db is not null) return _db;
        var db = LocalDatabase.Open(Path.Combine(ProfileStorage.CacheDirectory, "cloud-index.db3"), SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex);
        await db.CreateTableAsync<PageRow>();
        return _db = db;
    }
    /// <summary>
    /// A JSON array keeps pairs apart, so ("a", "b/c") and ("a/b", "c") produce different keys.
    /// </summary>
    private static string Key(string account, string path) => JsonSerializer.Serialize(new[] { account, path });
    public static async Task<DocumentCloudPage?> GetAsync(DocumentCloudAccount account, string path, bool requireFiles = true)
    {
        // Returns null when file items are required but only folders are being stored.
        if (!Enabled || requireFiles && !Files) return null;
        await Gate.WaitAsync();
        // Expired rows, folder-only rows when files are required, and any error all count as a
        // miss.
        try { var row = await (await DatabaseAsync()).FindAsync<PageRow>(Key(account.Id, path)); return row is not null && row.Expires > DateTime.UtcNow.Ticks && (!requireFiles || row.Files) ? JsonSerializer.Deserialize<DocumentCloudPage>(row.Json) : null; }
        catch { return null; }
        finally { Gate.Release(); }
    }
    public static async Task PutAsync(DocumentCloudAccount account, string path, DocumentCloudPage page, int? generation = null)
    {
        if (!Enabled) return;
        bool files = Files;
        // With file preloading off, only folder items are kept, and NextOffset is unchanged.
        var stored = files ? page : new DocumentCloudPage(page.Items.Where(x => x.IsFolder).ToArray(), page.NextOffset);
        var json = JsonSerializer.Serialize(stored);
        if (json.Length > 262144) return;
        await Gate.WaitAsync();
        // Settings are checked again under the lock because they may change while waiting. After
        // the insert, expired rows are deleted and only the 128 rows with the latest expiry are
        // kept.
        try { if (generation is not null && generation != _generation || !Enabled || files != Files) return; var db = await DatabaseAsync(); await db.InsertOrReplaceAsync(new PageRow { Key = Key(account.Id, path), Account = account.Id, Expires = DateTime.UtcNow.AddMinutes(10).Ticks, Files = files, Json = json }); await db.ExecuteAsync("DELETE FROM CloudPages WHERE Expires<=?", DateTime.UtcNow.Ticks); await db.ExecuteAsync("DELETE FROM CloudPages WHERE Key NOT IN (SELECT Key FROM CloudPages ORDER BY Expires DESC LIMIT 128)"); }
        catch { }
        finally { Gate.Release(); }
    }
    public static async Task ClearAsync(string? account = null)
    {
        // Incremented before waiting on Gate, so a pending PutAsync with an older generation sees
        // the change.
        Interlocked.Increment(ref _generation);
        await Gate.WaitAsync();
        try { var db = await DatabaseAsync(); if (account is null) await db.DeleteAllAsync<PageRow>(); else await db.ExecuteAsync("DELETE FROM CloudPages WHERE Account=?", account); }
        finally { Gate.Release(); }
    }
    public static async Task PreloadAsync(IEnumerable<(DocumentCloudAccount Account, string Root)> roots, CancellationToken token)
    {
        if (!Enabled) return;
        // A zero timeout makes an overlapping call return at once instead of queuing.
        try { if (!await Worker.WaitAsync(0, token)) return; } catch (OperationCanceledException) { return; }
        try
        {
            var generation = _generation;
            // Work is bounded: at most 8 roots, 16 loop turns including skipped duplicates, and a
            // queue capped at 128.
            var queue = new Queue<(DocumentCloudAccount Account, string Path, int Offset)>(roots.Take(8).Select(x => (x.Account, x.Root, 0)));
            var visited = new HashSet<string>();
            int requests = 0;
            while (requests < 16 && queue.Count > 0 && Enabled)
            {
                token.ThrowIfCancellationRequested();
                if (generation != _generation) return;
                var folder = queue.Dequeue();
                // The offset is part of the key, so each page of a folder is visited once.
                if (!visited.Add(Key(folder.Account.Id, folder.Path) + ":" + folder.Offset)) { requests++; continue; }
                // Only first pages use the cache; later offsets always go to the client.
                var page = folder.Offset == 0 ? await GetAsync(folder.Account, folder.Path, Files) : null;
                if (page is null)
                {
                    page = await DocumentCloudAccounts.Client.ListAsync(folder.Account, folder.Path, folder.Offset, token, false);
                    token.ThrowIfCancellationRequested();
                    if (folder.Offset == 0) await PutAsync(folder.Account, folder.Path, page, generation);
                }
                // Subfolders are queued only when folder preloading is on, limited to the room
                // left under 128.
                if (Folders) { foreach (var item in page.Items.Where(x => x.IsFolder).Take(Math.Max(0, 128 - queue.Count))) queue.Enqueue((folder.Account, item.Path, 0)); if (page.NextOffset is int next && queue.Count < 128) queue.Enqueue((folder.Account, folder.Path, next)); }
                requests++;
            }
        }
        catch { }
        finally { Worker.Release(); }
    }
    public static async Task WarmStartupAsync()
    {
        if (!Enabled) return;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // Errors and the timeout are swallowed.
        try { await PreloadAsync((await DocumentCloudAccounts.ListAsync()).Select(a => (a, DocumentCloudClient.Root(a.Provider))), timeout.Token); }
        catch { }
    }
}
