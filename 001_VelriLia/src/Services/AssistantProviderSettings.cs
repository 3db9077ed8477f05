/*
 * Keeps each owner's assistant provider choice, its scope and its secret key. The secret goes to
 * platform SecureStorage and the other values to ProfileStorage, all under names derived from the
 * owner. When nothing is saved, the selection reads as yandex and the scope as GIGACHAT_API_PERS.
 */
using System.Security.Cryptography;
using Microsoft.Maui.Storage;

namespace VelriLia.Services;

public static class AssistantProviderSettings
{
    /// <summary>
    /// Hashes the trimmed, lowercased owner, so " Bob" and "bob" share the names
    /// "assistant.provider.&lt;64 hex chars&gt;.&lt;suffix&gt;".
    /// </summary>
    private static string Key(string owner, string suffix) => "assistant.provider." + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(owner.Trim().ToLowerInvariant()))) + "." + suffix;
    public static bool IsSber(string owner) => ProfileStorage.Get(Key(owner, "selected"), "yandex") == "sber";
    public static string Scope(string owner) => ProfileStorage.Get(Key(owner, "scope"), "GIGACHAT_API_PERS");
    public static string Caption(string owner) => IsSber(owner) ? L.Get("S0051") : "YandexGPT Lite · VelriLia";
    public static Task<string?> GetKeyAsync(string owner) => SecureStorage.Default.GetAsync(Key(owner, "secret"));
    /// <summary>
    /// A blank replacement keeps the stored key. Selecting sber fails when no key is stored
    /// afterwards, and in that case neither the scope nor the selection is written.
    /// </summary>
    public static async Task SaveAsync(string owner, bool sber, string scope, string replacement)
    {
        if (string.IsNullOrWhiteSpace(owner)) throw new InvalidOperationException(L.Get("S0241"));
        GigaChatClient.ValidateScope(scope);
        if (!string.IsNullOrWhiteSpace(replacement))
            await SecureStorage.Default.SetAsync(Key(owner, "secret"), GigaChatClient.ValidateKey(replacement));
        if (sber && string.IsNullOrWhiteSpace(await GetKeyAsync(owner))) throw new InvalidOperationException(L.Get("S0184"));
        ProfileStorage.Set(Key(owner, "scope"), scope);
        ProfileStorage.Set(Key(owner, "selected"), sber ? "sber" : "yandex");
    }
    public static void RemoveKey(string owner)
    {
        SecureStorage.Default.Remove(Key(owner, "secret"));
        // Resets the selection so IsSber is false once the key is gone.
        ProfileStorage.Set(Key(owner, "selected"), "yandex");
    }
}
