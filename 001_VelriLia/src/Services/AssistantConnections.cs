/*
 * Keeps a per-owner list of assistant connections as JSON in ProfileStorage and each connection's
 * secret in SecureStorage. A built-in entry is always placed first and is never stored. Storage
 * keys come from a hash of the owner, so every method for one owner reads and writes the same
 * entries. One semaphore serializes the read-modify-write steps in MigrateAsync, SaveAsync and
 * RemoveAsync. MigrateAsync turns an older single provider key into a connection with the id
 * "legacy-sber", and it does this only once per owner.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VelriLia.Services;

/// <summary>
/// If not given, Scope and Model take these defaults and Folder is empty.
/// </summary>
public sealed record AssistantConnection(string Id, string Name, string Provider,
    string Scope = "GIGACHAT_API_PERS", string Folder = "",
    string Model = "yandexgpt/rc");

public static class AssistantConnections
{
    public static readonly AssistantConnection BuiltIn = new("builtin", L.Get("S1701"), "builtin", "GIGACHAT_API_PERS", "", "yandexgpt/rc");
    /// <summary>
    /// A single gate is shared by all owners.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// The owner is trimmed and lowercased before SHA-256, so " Alice " and "alice" map to the same
    /// keys, such as "...list", "...active" or "...secret.&lt;id&gt;".
    /// </summary>
    private static string Key(string owner, string suffix) =>
        "assistant.connections." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(owner.Trim().ToLowerInvariant()))) + "." + suffix;

    public static List<AssistantConnection> List(string owner)
    {
        // A missing list reads as "[]", and JSON null gives an empty list.
        var rows = JsonSerializer.Deserialize<List<AssistantConnection>>(ProfileStorage.Get(Key(owner, "list"), "[]")) ?? [];
        return [BuiltIn, .. rows];
    }

    public static AssistantConnection Selected(string owner)
    {
        var id = ProfileStorage.Get(Key(owner, "active"), "builtin");
        // If the stored active id is no longer in the list, BuiltIn is returned.
        return List(owner).FirstOrDefault(x => x.Id == id) ?? BuiltIn;
    }

    public static void Select(string owner, string id)
    {
        // Select does not take Gate. Gated methods call it, and SemaphoreSlim is not reentrant, so
        // taking Gate here would deadlock.
        if (!List(owner).Any(x => x.Id == id)) throw new InvalidOperationException(L.Get("S1151"));
        ProfileStorage.Set(Key(owner, "active"), id);
    }

    public static Task<string?> SecretAsync(string owner, AssistantConnection connection) =>
        SecureStorage.Default.GetAsync(Key(owner, "secret." + connection.Id));

    public static async Task MigrateAsync(string owner)
    {
        if (string.IsNullOrWhiteSpace(owner)) return;
        await Gate.WaitAsync();
        try
        {
            // The flag is set even when no legacy key exists, so later calls return here.
            if (ProfileStorage.Get(Key(owner, "migrated"), "") == "1") return;
            var key = await AssistantProviderSettings.GetKeyAsync(owner);
            if (!string.IsNullOrWhiteSpace(key))
            {
                var connection = new AssistantConnection("legacy-sber", L.Get("S0052"), "sber", AssistantProviderSettings.Scope(owner));
                await SecureStorage.Default.SetAsync(Key(owner, "secret." + connection.Id), key);
                // Any earlier legacy entry is replaced rather than duplicated. BuiltIn is dropped
                // because List adds it back.
                var rows = List(owner).Where(x => x.Id != BuiltIn.Id && x.Id != connection.Id).ToList();
                rows.Add(connection);
                ProfileStorage.Set(Key(owner, "list"), JsonSerializer.Serialize(rows));
                if (AssistantProviderSettings.IsSber(owner)) Select(owner, connection.Id);
            }
            ProfileStorage.Set(Key(owner, "migrated"), "1");
        }
        finally { Gate.Release(); }
    }

    public static async Task SaveAsync(string owner, AssistantConnection connection, string secret)
    {
        if (string.IsNullOrWhiteSpace(owner)) throw new InvalidOperationException(L.Get("S0241"));
        // An id must be a 32-hex-digit GUID in "N" format or the fixed legacy id.
        var safeId = Guid.TryParseExact(connection.Id, "N", out _) || connection.Id == "legacy-sber";
        if (!safeId) throw new InvalidOperationException(L.Get("S0835"));
        if (string.IsNullOrWhiteSpace(connection.Name) || connection.Name.Length > 60)
            throw new InvalidOperationException(L.Get("S0203"));
        if (connection.Provider == "sber")
        {
            // For "sber", the secret is replaced by what ValidateKey returns. Any provider other
            // than "sber" or "yandex" is rejected.
            secret = GigaChatClient.ValidateKey(secret);
            GigaChatClient.ValidateScope(connection.Scope);
        }
        else if (connection.Provider == "yandex") YandexAssistantClient.Validate(connection, secret);
        else throw new InvalidOperationException(L.Get("S0843"));
        await Gate.WaitAsync();
        try
        {
            var rows = List(owner).Where(x => x.Id != BuiltIn.Id && x.Id != connection.Id).ToList();
            // The count excludes the entry being saved. Updating an existing id at 20 stored
            // entries passes, but adding a new entry fails, so at most 20 are kept.
            if (rows.Count >= 20) throw new InvalidOperationException(L.Get("S0651"));
            // The secret is written before the list, so a listed connection already has its secret
            // stored.
            await SecureStorage.Default.SetAsync(Key(owner, "secret." + connection.Id), secret.Trim());
            rows.Add(connection);
            ProfileStorage.Set(Key(owner, "list"), JsonSerializer.Serialize(rows));
        }
        finally { Gate.Release(); }
    }

    public static async Task RemoveAsync(string owner, string id)
    {
        // The built-in entry cannot be removed.
        if (id == BuiltIn.Id) return;
        await Gate.WaitAsync();
        try
        {
            var rows = List(owner).Where(x => x.Id != BuiltIn.Id && x.Id != id).ToList();
            SecureStorage.Default.Remove(Key(owner, "secret." + id));
            // Removing the migrated entry also clears the older-format key it came from.
            if (id == "legacy-sber") AssistantProviderSettings.RemoveKey(owner);
            ProfileStorage.Set(Key(owner, "list"), JsonSerializer.Serialize(rows));
            // If the removed connection was active, the selection falls back to the built-in
            // entry.
            if (ProfileStorage.Get(Key(owner, "active"), "builtin") == id) Select(owner, BuiltIn.Id);
        }
        finally { Gate.Release(); }
    }
}
