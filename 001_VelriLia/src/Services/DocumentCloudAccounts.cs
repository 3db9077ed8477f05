/*
 * Keeps the list of document cloud accounts as JSON in secure storage under a profile-scoped key,
 * and exposes two shared cloud clients. Every read-modify-write of that list runs under one
 * semaphore so concurrent saves, removals and imports cannot overwrite each other. SaveAsync and
 * RemoveAsync also hold CloudDataGate and trigger an account sync afterwards, while
 * ImportCloudAsync clears the document index when the stored list actually changes.
 */
namespace VelriLia.Services;

public static class DocumentCloudAccounts
{
    static string Key => ProfileStorage.Key("documents.cloud-accounts.v1");
    /// <summary>
    /// Single-slot semaphore; ListAsync and every writer hold it around ReadAsync so readers never
    /// see a half-applied update.
    /// </summary>
    static readonly SemaphoreSlim Gate = new(1, 1);
    static readonly HttpClient Http = new(new HttpClientHandler
    {
        AllowAutoRedirect = false
    })
    {
        Timeout = TimeSpan.FromSeconds(90)
    };
    /// <summary>
    /// Same no-redirect setup as Http but with a 15-minute timeout instead of 90 seconds, used by
    /// Transfers for long uploads and downloads.
    /// </summary>
    static readonly HttpClient TransferHttp = new(new HttpClientHandler
    {
        AllowAutoRedirect = false
    })
    {
        Timeout = TimeSpan.FromMinutes(15)
    };

    public static DocumentCloudClient Client { get; } = new(
        Http,
        new ElratraCloudClient(),
        new RemoteStorageTransport());

    public static DocumentCloudClient Transfers { get; } = new(
        TransferHttp,
        new ElratraCloudClient(),
        new RemoteStorageTransport());

    public static async Task<List<Models.DocumentCloudAccount>> ListAsync()
    {
        await Gate.WaitAsync();
        try
        {
            return await ReadAsync();
        }
        finally
        {
            Gate.Release();
        }
    }

    static async Task<List<Models.DocumentCloudAccount>> ReadAsync()
    {
        // A missing key is treated as an empty JSON array, so a first run yields an empty list.
        var json = await SecureStorage.Default.GetAsync(Key) ?? "[]";
        return System.Text.Json.JsonSerializer.Deserialize<List<Models.DocumentCloudAccount>>(json)
               ?? [];
    }

    public static async Task SaveAsync(Models.DocumentCloudAccount account)
    {
        // CloudDataGate is taken before Gate here and in RemoveAsync, keeping one lock order for
        // both.
        using var data = await CloudDataGate.EnterAsync();
        await Gate.WaitAsync();
        try
        {
            var accounts = await ReadAsync();
            // Dropping entries with the same Id or the same account makes a re-save replace the
            // old record rather than add a duplicate.
            accounts.RemoveAll(x => x.Id == account.Id ||
                                    RemoteStoragePolicy.SameAccount(x, account));
            accounts.Add(account);
            await SecureStorage.Default.SetAsync(
                Key,
                System.Text.Json.JsonSerializer.Serialize(accounts));
        }
        finally
        {
            Gate.Release();
        }
        // Sync starts only after Gate is released.
        CloudAccountService.Current.SyncAsync();
    }

    public static async Task RemoveAsync(string id)
    {
        using var data = await CloudDataGate.EnterAsync();
        await Gate.WaitAsync();
        try
        {
            var accounts = await ReadAsync();
            accounts.RemoveAll(x => x.Id == id);
            await SecureStorage.Default.SetAsync(
                Key,
                System.Text.Json.JsonSerializer.Serialize(accounts));
        }
        finally
        {
            Gate.Release();
        }
        CloudAccountService.Current.SyncAsync();
    }

    public static async Task ImportCloudAsync(
        IEnumerable<Models.DocumentCloudAccount> accounts)
    {
        var imported = accounts.ToList();
        foreach (var account in imported) CloudConnectionRecords.Validate(account);
        await Gate.WaitAsync();
        try
        {
            var current = await ReadAsync();
            // Keeps only existing "sovacloud" entries and replaces all others with the import; for
            // example current [sovacloud A, other B] plus imported [C] gives [A, C].
            var next = current.Where(x => x.Provider == "sovacloud")
                .Concat(imported)
                .ToList();
            // Comparing serialized forms skips the write and the index clear when nothing changed.
            if (System.Text.Json.JsonSerializer.Serialize(current) !=
                System.Text.Json.JsonSerializer.Serialize(next))
            {
                await SecureStorage.Default.SetAsync(
                    Key,
                    System.Text.Json.JsonSerializer.Serialize(next));
                await DocumentCloudIndex.ClearAsync(null);
            }
        }
        finally
        {
            Gate.Release();
        }
    }
}
